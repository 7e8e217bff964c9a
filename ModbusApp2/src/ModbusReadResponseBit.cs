/*
 * Response frame that carries the bit values read back, built either empty or from a template
 * frame passed to the base constructor.
 */
using System.Collections.Generic;
using System.Windows.Controls;

namespace ModbusApp2
{
    public class ModbusReadResponseBit : ModbusFrame
    {

        /// <summary>
        /// Starts as an empty list, so reading it before it is filled gives no values rather than
        /// null.
        /// </summary>
        public List<bool> Values
        {
            get;
            set;
        } = new List<bool>();

        public ModbusReadResponseBit()
            : base()
        {
        }

        public ModbusReadResponseBit(ModbusFrame template)
            : base(template)
        {
        }

    }
}
