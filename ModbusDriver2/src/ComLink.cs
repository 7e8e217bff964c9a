using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;


namespace ModbusDriver2
{
    //Implements a simple message passing interface using frames and modbus on top of bytestreams.
    //Interface with the device supporting such protocol.
    public class ComLink
    {
        private FTD2XX_NET.FTDI ftdi;
        byte[] rxFrame;

        public void Init(string ftdiChipDescription,int baudrate=500000)
        {
            //www.ftdichip.com/Support/SoftwareExamples/CodeExamples/CSharp/HID_UART.htm
            //Non-Windows - www.ftdichip.com/Support/SoftwareExamples/CodeExamples/CS/C_Sharp_(Mono).htm
            //https://code.google.com/p/ftdi-csharp-wrapper/
            ftdi = new FTD2XX_NET.FTDI();
            ftdi.OpenByDescription(ftdiChipDescription);                        
            ftdi.SetBaudRate((uint)baudrate);
            ftdi.SetDataCharacteristics(8, 0, 0);
            ftdi.SetLatency(1);
            new Thread(Receive) { IsBackground = true }.Start();
        }
        public void Init(FTD2XX_NET.FTDI ftdi,int baudrate=500000)
        {
            this.ftdi = ftdi;
            new Thread(Receive) { IsBackground = true }.Start();
        }


        public Action<byte[]> Emit {get;set;} 
            //this event is activated when the device emits a message to us. Leave empty if you don't want to check.
            //It passes an array with the (valid) message as the parameter
        public bool Log { get; set; }

        object ftdiLock = new object(); //only touch ftdi if calling SendMessage or receiving
        volatile bool closerq = false;
        volatile bool closed = false;

        volatile bool relayMode = false;
        Action<byte[]> relayReceiveCallback = null;

        void Receive()
        {
            var buf = new byte[512];            
            //Modbus decoder state machine- for frames
            FrameDecoder decoder = new FrameDecoder();
            decoder.frameDetected = this.FrameReceived;
            while (!closerq)
            {
                uint numRead=0;
                uint numAvail=0;

                lock (ftdiLock)
                {
                    // The count is read first and exactly that many bytes are requested, so Read
                    // never waits for bytes that have not arrived.
                    ftdi.GetRxBytesAvailable(ref numAvail); //must not be too early - otherwise End frame is detected before we have several values available.
                    ftdi.Read(buf, numAvail, ref numRead);
                }
                if (numRead != 0)
                {
                    // In relay mode raw bytes go to the callback and are not decoded, so
                    // SendMessage acks cannot arrive.
                    if (!relayMode)
                    {
                        //process bytes one by one
                        for (var i = 0; i < numRead; i++)
                        {
                            if (Log) Console.Write(buf[i] + " ");
                            decoder.PushByte(buf[i]);
                        }
                    }
                    else
                    {
                        relayReceiveCallback?.Invoke(buf.Take((int)numRead).ToArray());
                    }
                    if (Log) Console.WriteLine();
                }
            }
            closed=true; //acknowledge our exit.
        }

        //For debugging purposes
        string FormatBytes(IEnumerable<byte> response)
        {
            return String.Join("-",response.Select(x => x.ToString()).ToArray());
        }

        //This gets called by low-level byte receiving routines, when we have a fully valid framed message waiting for us.
        void FrameReceived(bool valid,List<byte> data)
        {
            // Frames with a bad CRC are dropped, so a pending ReadMessage goes on waiting for a
            // good one.
            if (!valid) return;
            rxFrame = data.ToArray(); //save for usage
            var message = Encoding.ASCII.GetString(rxFrame);
            // Frames starting with "INFO:" are printed and never complete a pending ReadMessage.
            if (message.StartsWith("INFO:")) //debug msg? print
            {
                Console.WriteLine(message.Substring("INFO:".Length));
                Console.WriteLine(" >> " + FormatBytes(data.Skip(5)));
            }
            else
            {
                waitRxFrame.Set(); //signal that we got a frame - note that we discard Emit frames... (maybe we shouldn't?)
            }
        }

        object linkLock = new Object();
        //wait until we get an avr-driver connected
        //wait until the command you sent is finished
        EventWaitHandle waitRxFrame = new EventWaitHandle(false, EventResetMode.AutoReset);

        //Sends a message as bytes, returns a framed byte-string response
        public byte[] SendMessage(byte[] msg, bool waitAck = false,int timeoutMs=2000)
        {
            //only one thread can access this routine at once
            lock (linkLock)
            {
                // The encoded frame must fit in 255 bytes. Escaping can double the payload and
                // adds 4 headers, 2 CRC bytes and a terminator, so large messages overflow
                // Array.Copy.
                var data = new byte[255];
                int framesize;
                FrameEncoder.Encode(data, msg, out framesize);
                uint numWritten = 0;

                lock (ftdiLock)
                {
                    // Flags 2 and 1 are the TX and RX purges. RX is cleared only when a reply is
                    // awaited, so a stale frame is not taken as the answer.
                    ftdi.Purge(2); //delete all TX buffers
                    if (waitAck)
                    {
                        ftdi.Purge(1); //space for RX buffer
                        // Resetting the event before writing means only a frame that arrives after
                        // this send can satisfy ReadMessage.
                        ClearInput(); //delete old state
                    }

                    ftdi.Write(data, framesize, ref numWritten); //currently blocking
                }

                if (waitAck) return ReadMessage(timeoutMs);

                return null;
            }
        }

        //Releases resources
        //Call befor application termination        
        internal void Close()
        {
            // This waits for the receive thread to leave its loop before closing the handle it
            // reads from.
            closerq = true;
            while (!closed) Thread.Sleep(10);
            ftdi.Close();
        }

        public byte[] ReadMessage(int timeoutMs=2000)
        {
            var result = waitRxFrame.WaitOne(timeoutMs);  //wait until we got a response
            //we cannot block the avr status here if decoding takes a long time
            ClearInput(); 
            if (result) return this.rxFrame;
            else return new byte[]{};
            
        }

        public void ClearInput()
        {
            this.waitRxFrame.Reset();
        }

        public void EnterRelayMode(Action<byte[]> receiveCallback)
        {
            // The device is told to switch before the local mode changes, so the ack is still
            // decoded as a frame.
            this.SendMessage(new byte[] { (byte)'A', (byte)'G' }, true, 2000);
            relayReceiveCallback = receiveCallback;
            relayMode = true;
        }

        public void ExitRelayMode()
        {
            this.SendMessage(new byte[] { (byte)'A', (byte)'L' }); //switches it to online (but closed) state

            relayReceiveCallback = null;
            relayMode = false;
        }
    }

}
