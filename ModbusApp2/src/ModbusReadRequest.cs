/*
 * Read request frame holding an optional start address and an optional count, built either empty
 * or from a template frame passed to ModbusFrame's constructor.
 */
using System.Windows.Controls;

namespace ModbusApp2
{
    class ModbusReadRequest : ModbusFrame
    {
        /// <summary>
        /// Nullable, so an unset address is distinct from address zero.
        /// </summary>
        public ushort? First
        {
            get;
            set;
        }

        public ushort? Count
        {
            get;
            set;
        }

        public ModbusReadRequest()
            : base()
        {
        }

        public ModbusReadRequest(ModbusFrame template)
            : base(template)
        {
        }
    }
}
