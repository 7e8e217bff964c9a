using System;
using System.Collections.Generic;
using System.Linq;


namespace ModbusDriver2
{
    //Assembles a frame into data. In contrast to decoding, you must explicitly call the End function
    class FrameEncoder
    {
        List<byte> data = new List<byte>(); //holds frame-less encoded data
        List<byte> unescdata = new List<byte>();

        public void Start()
        {
            data = new List<byte>();
            // Four headers are sent, although the decoder needs only one to start a frame.
            data.Add(FrameConstants.FRAME_HEADER);
            data.Add(FrameConstants.FRAME_HEADER);
            data.Add(FrameConstants.FRAME_HEADER);
            data.Add(FrameConstants.FRAME_HEADER);
        }
        public void PushByte(byte b)
        {
            // The CRC covers the unescaped bytes, which is what the decoder checks after
            // unescaping.
            unescdata.Add(b);
            if (b == FrameConstants.FRAME_HEADER) {
                data.Add(FrameConstants.FRAME_ESCAPE); data.Add(FrameConstants.FRAME_ESCAPE_HEADER);
            } else if (b == FrameConstants.FRAME_TERMINATOR) {
                data.Add(FrameConstants.FRAME_ESCAPE); data.Add(FrameConstants.FRAME_ESCAPE_TERMINATOR);
            } else if (b == FrameConstants.FRAME_ESCAPE) {
                data.Add(FrameConstants.FRAME_ESCAPE); data.Add(FrameConstants.FRAME_ESCAPE_ESCAPE);
            } else {
                data.Add(b);
            }
        }

        //return final data
        public List<byte> Finish()
        {
            var crc = ModbusCRC.crc(unescdata.ToArray());
            var crc1 = (byte)(crc & 0xFF);
            var crc2 = (byte)(crc >> 8);
            // The CRC goes out high byte first, so a CRC of 0x1234 is sent as 12 34. unescdata is
            // never cleared, so each encoder instance supports only one frame.
            PushByte(crc2);
            PushByte(crc1);

            data.Add(FrameConstants.FRAME_TERMINATOR);
            var result = data;
            // Start() replaces data with a new list, so the list returned here is not reused.
            Start();
            return result; //negative: destructive operation - avoid copying...
        }

        //OK, let me grab the raw encoded frame into an array
        //This disturbs the current encodater
        internal static void Encode(byte[] frame, byte[] data, out int framesize)
        {
            FrameEncoder encoder = new FrameEncoder();
            encoder.Start();
            for (int i = 0; i < data.Length; i++)
            {
                encoder.PushByte(data[i]);
            }
            var result = encoder.Finish().ToArray();
            Array.Copy(result, frame, result.Length);
            framesize = result.Length;

        }
    }
}
/* @endcond */
