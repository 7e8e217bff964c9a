/*
 * Holds a named raw request together with the bus settings to send it with, plus a small holder
 * for bus parameters. Clone gives a copy whose Data array is separate from the original's, and
 * ToString returns Name so lists can show the request by name.
 */
using System;
using System.Xml.Serialization;

namespace ModbusApp2
{
    [Serializable()]
    class CustomRequest : ICloneable
    {
        public string Name { get; set; }
        public byte[] Data { get; set; }
        public int Slave { get; set; }
        public int Baudrate { get; set; }
        public int Timeout { get; set; }
        public int Parity { get; set; }
        public int Stopbits { get; set; }

        public object Clone()
        {
            CustomRequest r = new CustomRequest();
            r.Name = this.Name;
            // The array is cloned so that editing the copy's bytes leaves the original unchanged;
            // a null Data makes this line throw.
            r.Data = this.Data.Clone() as byte[];
            r.Slave = this.Slave;
            r.Baudrate = this.Baudrate;
            r.Timeout = this.Timeout;
            r.Parity = this.Parity;
            r.Stopbits = this.Stopbits;
            return r;
        }

        public override string ToString()
        {
            return Name;
        }
    }

    class BusCharacteristics
    {
        public int Baudrate { get; set; }
        public byte Parity { get; set; }
        public byte Stopbits { get; set; }
    }
}
