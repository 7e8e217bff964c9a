using System;
using System.Collections.Generic;
using System.Linq;


namespace ModbusDriver2
{
    //Called when data has been detected- allow you to get it out as fast as possible
    public delegate void FrameDetectedDelegate(bool valid, List<byte> data); //valid tells whether the crc check passed

    //This decodes frames that encapsulate raw data. The frames are
    //FRAME_HEADER, (encoded data + 2-byte check) and FRAME_TERMINATOR
    public class FrameDecoder
    {
        public FrameDetectedDelegate frameDetected;


        bool escaped = false;
        List<byte> data = new List<byte>();
        List<byte> unescaped = new List<byte>();

        /// <summary>
        /// Only data is cleared per frame; crcleft, crcValues and lastPush are never read when
        /// decoding.
        /// </summary>
        int crcleft = -1;


        ////////////////////////////////
        //computed at end
        ushort[] crcValues = new ushort[3]; //for the meantime we consider the crc computing code to be itself one big rule

        //internal logic
        DateTime lastPush = DateTime.MinValue;

        //When decoding is complete, use these. Previously it was called at every state-absorbing opeation. Now only when the frame is fully decoded
        public void Start()
        {
            // data is replaced rather than cleared, because a list handed to a callback may still
            // be held.
            escaped = false; data = new List<byte>(); unescaped.Clear();            
            crcleft = -1;
        }

        private void appendByte(byte b)
        {
                data.Add(b);
        }

        //Puts a byte into the decoder's internal state-machine
        public void PushByte(byte b)
        {
            lastPush = DateTime.Now;

            if (escaped) //FRAME_ESCAPE seen
            {
                /* @cond */
                if (b == FrameConstants.FRAME_ESCAPE_HEADER) appendByte(FrameConstants.FRAME_HEADER); else
                    if (b == FrameConstants.FRAME_ESCAPE_TERMINATOR) appendByte(FrameConstants.FRAME_TERMINATOR); else
                        if (b == FrameConstants.FRAME_ESCAPE_ESCAPE) appendByte(FrameConstants.FRAME_ESCAPE);
                        else { }//unknown escape sequence is ignored
                /* @endcond */
                escaped = false;
            }
            else
            {
                if (b == FrameConstants.FRAME_HEADER)
                {
                    // Each FRAME_HEADER restarts the frame, so the encoder's four leading headers
                    // collapse into one start.
                    Start();
                }
                else if (b == FrameConstants.FRAME_TERMINATOR) //end of frame --> check crc 
                {
                    // The last two bytes are the CRC, high byte first. Frames of 3 bytes or fewer
                    // fail the check.
                    var mydata = data.Take(data.Count - 2).ToArray(); //data without the crc
                    if (data.Count > 3 && ModbusCRC.crc(mydata) == (data[data.Count - 2] << 8 | data[data.Count - 1] & 0xFF))
                    {
                        //notify that you have valid data
                        //we need a callback method for the end frame event
                        if (frameDetected!=null)
                            frameDetected(true, mydata.ToList());
                        Start();
                    }
                    else
                    {
                        if (frameDetected != null)
                            frameDetected(false, mydata.ToList());                                         
                        //discard the data
                        Start();
                    }
                }
                else if (b == FrameConstants.FRAME_ESCAPE)
                {
                    escaped = true;
                }
                else appendByte(b);
            }
        }

        public static byte[] Decode(byte[] data, int startIndex)            
        {
            var decoder = new FrameDecoder();


            //The following expects the thing to be a frame...
            byte[] result=null;
            // Decode returns the first completed frame whether or not its CRC is valid, or null if
            // none completes.
            decoder.frameDetected = delegate(bool valid, List<byte> input)
            {
                result=input.ToArray();
            };
            for (var i = startIndex; i < data.Length; i++)
            {
                decoder.PushByte(data[i]);
                if (result!=null) break;
            }

            return result;
        }
    }
}
/* @endcond */
