/*
 * Frame for writing a single bit, holding the output address and the bit value, built either empty
 * or from a template frame passed to the base constructor.
 */
using System.Windows.Controls;

namespace ModbusApp2
{
    public class ModbusWriteBitFrame : ModbusFrame
    {
        public ushort OutputAddress
        {
            get;
            set;
        }

        public bool Value
        {
            get;
            set;
        }

        public ModbusWriteBitFrame()
            : base()
        {
        }

        public ModbusWriteBitFrame(ModbusFrame template)
            : base(template)
        {
        }

    }

}
