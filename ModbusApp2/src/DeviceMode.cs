/*
 * Operating modes, numbered from 1, so the value 0 has no name.
 */
namespace ModbusApp2
{
    public enum DeviceMode
    {
         Log = 1, Eavesdrop = 2
    }

}
