/*
 * Reads and writes the SD card through two-letter commands on the command link, each carrying the
 * card address. Read breaks a long read into ReadAtomic calls of at most 110 bytes. It treats the
 * card as circular, so a read that runs past SDSize continues at address 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ModbusDriver2
{
    //SD card access
    //DR = read, DW = write, DY = write safe
    public class SD
    {
        ComLink comlink;

        public SD()
        {
        }

        public SD(ComLink comlink)
        {
            this.comlink = comlink;
        }

        public const uint SDSize = 4000000000; //4 G

        public void Write(uint address, byte[] data)
        {
            // The reply to this command is not read.
            comlink.SendMessage(Encoding.ASCII.GetBytes("DW")
                .Concat(address.ToBytes())
                .Concat(data).ToArray(), 
                true, 2000);
        }

        public void WriteSafe(uint address, byte[] data)
        {
            comlink.SendMessage(Encoding.ASCII.GetBytes("DY")
                .Concat(address.ToBytes())
                .Concat(data).ToArray(), true, 2000);
        }

        public byte[] Read(uint address, int len)
        {
            uint curAddr = address;
            uint remaining = (uint)len;
            var bytes = new List<byte>();
            while (remaining != 0)
            {
                uint curLen;
                // A chunk stops at the end of the card so that the next one starts at 0. From
                // 3,999,999,950, a 200-byte read takes 50 bytes, then 110 and 40 from address 0.
                if ((curAddr + 110) > SDSize)
                    curLen = SDSize - curAddr;
                else
                    curLen = 110;
                if (curLen > remaining)
                    curLen = remaining;
                bytes.AddRange(ReadAtomic(curAddr, (int)curLen));
                remaining -= curLen;
                curAddr = Wraparound.Add(curAddr, curLen, SDSize);
            }

            return bytes.ToArray();
        }

        public byte[] ReadAtomic(uint address, int len)
        {
            if (len > 110) throw new Exception("len maximum = 110");

            var reply = comlink.SendMessage(Encoding.ASCII.GetBytes("DR")
                .Concat(address.ToBytes())
                .Concat(new byte[] { (byte)len }).ToArray(),
                true, 2000);
            // A reply must start with DR, and the rest is the data; anything else gives null.
            if (reply != null && reply.Length >= 2 && reply[0] == (byte)'D' && reply[1] == (byte)'R')
            {
                return reply.Skip(2).ToArray();
            }
            else
                return null; //fail
        }
    }
}
