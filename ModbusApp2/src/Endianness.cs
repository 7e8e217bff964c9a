/*
 * Byte order options; Little is 0, so it is the default.
 */
namespace ModbusApp2
{
    public enum Endianness
    {
        Little = 0, Big = 1, Native = 2
    }

}
