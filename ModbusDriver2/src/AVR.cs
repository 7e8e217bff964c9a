using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;

namespace ModbusDriver2
{
    //add some stuff enabling enhanced serialization on AVR
    public static class AVR
    {
        //loading/saving strings
        public static byte[] ToBytes(string text)
        {
            var data = Encoding.UTF8.GetBytes(text);
            // A string is stored as a 4-byte little-endian length followed by its UTF-8 bytes.
            return ToBytes((uint)data.Length).Concat(data).ToArray();
        }
        //startindex determines the offset to find the first char in the first buffer unit
        public static string ToString(byte[] bytes, int startIndex = 0)
        {
            // The length prefix is read at startIndex, and the text follows it.
            return Encoding.UTF8.GetString(bytes, startIndex + 4, (int)ToUInt(bytes, startIndex));
        }

        /// <summary>
        /// These shared static buffers make the loaders unsafe to call from several threads at
        /// once.
        /// </summary>
        static byte[] intbuf = new byte[4];
        static byte[] buf1 = new byte[128];
        public static string LoadString(Stream stream)
        {
            stream.Read(intbuf, 0, intbuf.Length);
            var len = ToUInt(intbuf);
            // buf1 grows for strings longer than it, which the writer stores as they are.
            if (len > buf1.Length) buf1 = new byte[len];
            stream.Read(buf1, 0, (int)len);
            return Encoding.UTF8.GetString(buf1, 0, (int)len);
        }

        public static void WriteStream(DateTime date, Stream stream)
        {
            // The year is kept modulo 100 and read back with 2000 added, so only 2000 to 2099
            // round-trip.
            WriteStream((byte)(date.Year%100), stream);
            WriteStream((byte)date.Month, stream);
            WriteStream((byte)date.Day, stream);
            WriteStream((byte)date.Hour, stream);
            WriteStream((byte)date.Minute, stream);
            WriteStream((byte)date.Second, stream);
        }

        public static DateTime LoadDateTime(Stream stream)
        {
            // The arguments are evaluated left to right, so the bytes are read in year, month,
            // day, hour, minute, second order.
            return new DateTime(LoadByte(stream)+2000, LoadByte(stream), LoadByte(stream), LoadByte(stream), LoadByte(stream), LoadByte(stream));
        }

        public static void WriteStream(string str, Stream stream)
        {
            var bytes = ToBytes(str);
            stream.Write(bytes, 0, bytes.Length);
        }

        //Sequnce of bytes in little-endian order, indicating some piece of data
        public static byte[] ToBytes(this uint x)
        {
            var bytes = BitConverter.GetBytes(x);
            return (!BitConverter.IsLittleEndian) ? bytes.Reverse().ToArray() : bytes;
        }
        public static byte[] ToBytes(this byte x)
        {
            return new byte[] { x };
        }
        public static void WriteStream(UInt32 num, Stream stream)
        {
            var bytes = ToBytes(num);
            stream.Write(bytes, 0, bytes.Length);
        }

        public static UInt32 LoadUInt(Stream stream)
        {
            stream.Read(intbuf, 0, 4);
            return ToUInt(intbuf);
        }

        public static UInt32 ToUInt(byte[] LEbytes,int startIndex=0)
        {
            // The whole array is reversed here, not the 4 bytes at startIndex, so on big-endian
            // hosts a startIndex other than 0 reads the wrong bytes.
            var bytes = (!BitConverter.IsLittleEndian) ? LEbytes.Reverse().ToArray() : LEbytes;
            return BitConverter.ToUInt32(bytes, startIndex);
        }
        public static byte[] ToBytes(UInt16 x)
        {
            var bytes = BitConverter.GetBytes(x);
            return (!BitConverter.IsLittleEndian) ? bytes.Reverse().ToArray() : bytes;
        }
        public static void WriteStream(UInt16 num, Stream stream)
        {
            var bytes = ToBytes(num);
            stream.Write(bytes, 0, bytes.Length);
        }
        public static UInt16 LoadUShort(Stream stream)
        {
            stream.Read(intbuf, 0, 2);
            return ToUShort(intbuf);
        }

        public static UInt16 ToUShort(byte[] LEbytes,int startIndex=0)
        {
            var bytes = (!BitConverter.IsLittleEndian) ? LEbytes.Reverse().ToArray() : LEbytes;
            return BitConverter.ToUInt16(bytes,startIndex);
        }

        //just put one byte into the stream, always OK
        public static void WriteStream(byte b, Stream s)
        {
            s.WriteByte(b);
        }
        public static byte LoadByte(Stream s)
        {
            return (byte)s.ReadByte();
        }

        //must all be instances of  I_AVR_Streamable
        //The storage first stores the length of the array, then the contents of each item serialized
        //exactly as defined by the Load and Save methods of I_AVR_Streamable
        public static void WriteStream(object[] array, Stream s)
        {
            if (!array.All(x => x is I_AVR_Streamable)) throw new Exception("Array items must be I_AVR_Streamable");

            WriteStream((uint)array.Length, s);
            for (var i = 0; i < array.Length; i++)
            {
                (array[i] as I_AVR_Streamable).Save(s);
            }
        }

        //preamble is by packet
        public static IEnumerable<T> LoadArray<T>(Stream stream, UInt32 preamble) where T : I_AVR_Streamable, new()
        {            
            // The count is a 4-byte little-endian prefix, matching what WriteStream(object[])
            // writes.
            var n = LoadUInt(stream);
            var result = new T[n];
            for (int i = 0; i < n; i++)
            {
                var item = new T();
                item.Load(stream, preamble);
                result[i]=item;
            }

            return result;
        }        
    }
}
/* @cond */
