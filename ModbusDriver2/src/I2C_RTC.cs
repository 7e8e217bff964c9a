/*
 * Talks to a realtime clock chip over an I2C bus. Each register access is a start, the device
 * address and a register number, then either a data byte or a repeated start and a read, and
 * finally a stop. GetTime reads seven registers from register 0 in one burst and turns their BCD
 * fields into a DateTime. SetTime writes the fields back one register at a time.
 */
using System;

namespace ModbusDriver2
{
    /*
     * Internal realtime clock
     */
    public class I2C_RTC
    {
        public I2CBusInterface Bus { get; set; }
        public byte Address { get; set; }

        public I2C_RTC()
        {
        }

        public I2C_RTC(I2CBusInterface bus, byte address)
        {
            Bus = bus;
            Address = address;
        }

        public void WriteReg(int reg, int value)
        {
            Bus.Start();
            Bus.Write(Address);
            Bus.Write((byte)reg);
            Bus.Write((byte)value);
            Bus.Stop();
        }

        public byte ReadReg(int reg)
        {
            Bus.Start();
            Bus.Write(Address);
            Bus.Write((byte)reg);
            Bus.Start();
            // Under I2C the read address is the write address with its low bit set, so Address is
            // taken to be the even write form.
            Bus.Write((byte)(Address + 1));
            byte value = (byte)Bus.Read(false);
            Bus.Stop();
            return value;
        }

        public DateTime GetTime()
        {
            Bus.Start();
            Bus.Write(Address);
            Bus.Write((byte)0); //reg 0
            Bus.Start();
            Bus.Write((byte)(Address + 1));

            var value = new int[7];
            for (int i = 0; i < 6; i++)
                value[i] = Bus.Read(true);
            value[6] = Bus.Read(false);
            Bus.Stop();

            // The masks drop bits above each field, such as the top bit of register 0 that SetTime
            // sets: 0xD9 masked to 7 bits is 0x59, which decodes to 59. Register 3 is read but not
            // used.
            int s = DecodeBCD(value[0], 7);
            int mm = DecodeBCD(value[1], 7);
            int hh = DecodeBCD(value[2], 6);
            int MM = DecodeBCD(value[5], 5);
            int DD = DecodeBCD(value[4], 6);
            int YY = 2000 + DecodeBCD(value[6], 8);

            return new DateTime(YY, MM, DD, hh, mm, s);
        }

        int DecodeBCD(int value, int bits)
        {
            value = value & ((1 << bits) - 1);
            return (value >> 4) * 10 + (value & 0xf);
        }

        internal void SetTime(DateTime dateTime)
        {
            WriteReg(0, 0); //make sure it's running
            WriteReg(1, EncodeBCD(dateTime.Minute));
            WriteReg(2, EncodeBCD(dateTime.Hour));
            WriteReg(4, EncodeBCD(dateTime.Day));
            WriteReg(5, EncodeBCD(dateTime.Month));
            WriteReg(6, EncodeBCD(dateTime.Year - 2000));
            // Seconds are written last, with 0x80 added, after the other fields are in place, so
            // 45 becomes 0x45 + 0x80 = 0xC5. The year is stored as two BCD digits, which covers
            // 2000 to 2099.
            WriteReg(0, EncodeBCD(dateTime.Second) + 0x80); //set clock timer
        }

        int EncodeBCD(int bcd)
        {
            return bcd % 10 | (bcd / 10) << 4;
        }
    }
}
