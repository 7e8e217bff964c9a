using System;
using System.IO;

namespace ModbusDriver2
{
    //Contains a set of properties mapped to a stream of bytes as defined by a stream of bytes.
    //Used to save/load data corresponding to the memory-mapping style used in C.
    //[Deprecated]- you could probably just use AVR types between a and z
    public interface I_AVR_Streamable
    {
        void Load(Stream stream, uint preamble); // This is an instance method, for types like String that can be of varying size in the AVR implementation.
        void Save(Stream stream);       
    }
    //ok ok, it's assumed that these map onto different memory eserver implementations much easier now.
    public class AVRByte: I_AVR_Streamable
    {
        public byte Value { get; set; }
        public void Load(Stream stream, uint preamble)
        {
            Value = (byte)stream.ReadByte();
        }
        public void Save(Stream stream)
        {
            stream.WriteByte(Value);
        }
    }

    //These synchronize with what exists in comm_protocol in accordance with frame_demo.c
    //every frame starts and ends with FRAME_HEADER
    //Sequences of four FRAME_HEADER's indicate the beginning of data
    //These values must not appear in any of the inner bytes
    public class FrameConstants
    {
        /// <summary>
        /// These byte values delimit frames. Payload bytes equal to 1, 2 or 3 are sent as escape
        /// pairs.
        /// </summary>
        public static readonly byte FRAME_HEADER = 1;
        public static readonly byte FRAME_TERMINATOR = 2;
        public static readonly byte FRAME_ESCAPE = 3;
        public static readonly byte FRAME_ESCAPE_HEADER = 4;
        public static readonly byte FRAME_ESCAPE_TERMINATOR = 5;
        public static readonly byte FRAME_ESCAPE_ESCAPE = 6;
    }

    //this is how the AVR computes the crc for modbus. This computes CRC according to alg on Wikipedia
    public static class ModbusCRC
    {
        public static UInt16 crc(byte[] buf)
        {
            // This is CRC-16/Modbus: initial value 0xFFFF, reflected polynomial 0xA001, processing
            // the least significant bit first.
            UInt16 crc = 0xFFFF;
            for (int pos = 0; pos < buf.Length; pos++)
            {
                crc ^= buf[pos];

                for (int i = 8; i != 0; i--)
                {
                    if ((crc & 0x0001) != 0)
                    {
                        crc >>= 1;
                        crc ^= 0xA001;
                    }
                    else crc >>= 1;
                }
            }
            return crc;
        }
    }
}
/* @endcond */
