using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;


namespace ModbusDriver2
{
    public class I2CBusInterface {
        public ComLink ComLink { get; set; }
        public I2CBusInterface() { }

        public I2CBusInterface(ComLink comlink)
        {
            ComLink = comlink;
        }

        //Send START_CONDITION to I2C
        public void Start()
        {
            ComLink.SendMessage(Encoding.ASCII.GetBytes("2S"),true,2000);
        }

        //Send STOP_CONDITION to I2C
        public void Stop()
        {
            ComLink.SendMessage(Encoding.ASCII.GetBytes("2T"),true,2000);
        }

        //Send BYTE to I2C
        public void Write(char data)
        {
            Write((byte)data);
        }

        public void Write(byte[] data, Action<int> progressUpdate=null)
        {
            // Writes are split into messages of at most 64 bytes. 150 bytes go out as 64, 64 and
            // 22.
            for (var i = 0; i < data.Length; i += 64)
            {
                if (progressUpdate != null)
                    progressUpdate(i);
                ComLink.SendMessage
                    (
                        Encoding.ASCII.GetBytes("2W")
                        .Concat(data.Skip(i).Take(Math.Min(data.Length - i, 64)))
                        .ToArray()
                        , true,2000
                    );
            }
        }

        //Send BYTE to I2C
        public void Write(byte data)
        {
            Write(new byte[] { data });
        }

        //Read BYTE from I2C
        public int Read(bool withAck = false)
        {
            return Read(1,withAck)[0];
        }

        public byte[] Read(int num,bool withAck=false,Action<int> progressUpdate=null)
        {
            var list=new List<byte>();
            // Each request asks for at most 64 bytes. The count is one byte, and the ack flag is
            // sent as the character '1' or '0'.
            for (int i = 0; i < num; i += 64)
            {
                if (progressUpdate != null)
                    progressUpdate(i);
                var response = ComLink.SendMessage
                    (
                        Encoding.ASCII.GetBytes("2R")
                        .Concat(new byte[] { (byte)Math.Min((num-i), 64) })
                        .Concat(new byte[] { (byte)((withAck) ? '1' : '0') })
                        .ToArray()
                        , true,2000
                    );
                // Any reply without payload (2 echo bytes or fewer) aborts the whole read and
                // returns null.
                if (response.Length<3) return null;
                list.AddRange(response.Skip(2));
            }

            return list.ToArray();
        }
    }

    public class I2C_FERAM
    {
        //exclude sing bit; address must not exceed 256*256
        public I2CBusInterface Bus { get; set; }
        public byte Address { get; set; }
        public I2C_FERAM() { }
        public I2C_FERAM(I2CBusInterface bus,byte address)
        {
            Bus = bus; Address = address;
        }
        public void Write(int address, byte[] data, Action<int> progressUpdate = null)
        {           

            Bus.Start(); //STAART
            // Address bits above the low 8 are carried in the device-select byte, shifted left by
            // one. This holds for addresses below 65536.
            Bus.Write((byte)((Address) + (address / 256 << 1))); //device select    
            Bus.Write((byte)(address % 256)); //mem location
            Bus.Write(data,progressUpdate);
            Bus.Stop(); //STOOP
        }

        public byte[] Read(int address,int len)
        {
            Bus.Start(); //STAART
            Bus.Write((byte)((Address) + (address / 256 << 1) )); //device select  (write mode)    
            Bus.Write((byte)(address % 256)); //mem location            

            // A repeated start with the read bit (Address+1) switches to reading at the address
            // just set.
            Bus.Start();
            Bus.Write((byte)((Address+1) + (address / 256 << 1))); //continue reading (read mode)
            // All bytes except the last are read with ack and the final byte without one, so len
            // must be at least 1.
            // A part that fails makes the whole read return null, as Bus.Read reports a failure.
            var result=Bus.Read(len-1,true);
            var last = result == null ? null : Bus.Read(1); //this device gets garbage when the 'withAck' bit is set
            result = last == null ? null : result.Concat(last).ToArray();
            Bus.Stop(); //STOOP
            return result;
        }
    }
}
