/*
 * Reorders byte arrays between byte orders, resolving Native to the order BitConverter reports for
 * this machine. Convert reverses the whole array when the resolved orders differ and otherwise
 * returns the same array instance, so callers should not assume they get a copy.
 */
using System;
using System.Linq;

namespace ModbusApp2
{
    public class Endian
    {
        public static byte[] ToNative(byte[] data, Endianness dataEndianness)
        {
            return Convert(dataEndianness, Endianness.Native, data);
        }

        public static Endianness NativeEndianness()
        {
            if (BitConverter.IsLittleEndian) return Endianness.Little;
            else return Endianness.Big;
        }

        /// <summary>
        /// Convert between endianness formats
        /// </summary>
        public static byte[] Convert(Endianness source, Endianness target, byte[] data)
        {
            source = ResolveEndianness(source);
            target = ResolveEndianness(target);

            if (source != target)
            {
                // The whole array is treated as one multi-byte value, e.g. big-endian {0x12, 0x34}
                // becomes {0x34, 0x12} on a little-endian machine.
                return data.Reverse().ToArray();
            }
            else return data;
        }

        private static Endianness ResolveEndianness(Endianness source)
        {
            if (source == Endianness.Native) return NativeEndianness();
            else return source;
        }
    }
}
