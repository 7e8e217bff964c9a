/*
 * Formats a value can be decoded as, each with an explicit numeric code.
 */
using System;

namespace ModbusApp2
{
    public enum DataType
    {
        Float32_IEEE754 = 0, Int16 = 1, UInt16 = 2, Double64_IEEE754 = 3, Bit = 4
    }
}
