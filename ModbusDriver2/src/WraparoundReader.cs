using System.Collections.Generic;
using System.Linq;

namespace ModbusDriver2
{
    //Due to memory wraparound at some EEPROM address <4294967296,
    //some addresses may appear smaller than others even while the pour time was earlier.
    //In that case, we should read from the EEPROM address in two portions:
    //from the higher address to memory end, then from zero to the lower address.
    public class WraparoundReader
    {
        public delegate byte[] ReadFunction(uint address, int length);
        public ReadFunction readLinear;
        public uint wraparoundMax; //max unwrapped address, e.g. 4000000000u, NOT 256*256*256
        /// <summary>
        /// When address+length passes wraparoundMax the read is split in two: first up to
        /// wraparoundMax, then from zero. With max 100, address 90 and length 20, that is 10 bytes
        /// at 90 and then 10 bytes at 0.
        /// </summary>
        public byte[] Read(uint address, int length)
        {
            List<byte> result = new List<byte>();
            if (address+length>wraparoundMax) //outside range -- read the portion from address till the end first
            {
                result.AddRange(readLinear(address, (int)(wraparoundMax - address)));
                length -= (int)(wraparoundMax - address);
                address = 0;//for the next loop
            }
            result.AddRange(readLinear(address, length));
            return result.ToArray();
        }
    }
}
