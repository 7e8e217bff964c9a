using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ModbusDriver2
{
    ///Front-end to communicate with TC_MODLOG_v1, via the UART interface.
    public class Driver
    {
        public ComLink comlink; //this is another approach, which is better - we create stuff that are implemented using lower-level stuff
        public I2CBusInterface i2c;
        public I2C_RTC rtc;
        public I2C_FERAM feram;
        public SD sd;
        public Modbus modbus;

        //This is a kind of abstraction layer to let the Driver class to communicate with anyone using the UI.
        public static Action<string> MessageBox;

        public void Init()
        {
            comlink = new ComLink();
            comlink.Init("TC_MODLOG_v1", 500000);
            i2c = new I2CBusInterface(comlink);
            rtc = new I2C_RTC(i2c, 222);
            feram = new I2C_FERAM(i2c, 160);
            sd = new SD(comlink);
            modbus = new Modbus(comlink);
        }
        public RunState GetRunState()
        {
            var dict = new Dictionary<char, RunState>();
            dict['S'] = RunState.Started;
            dict['T'] = RunState.Stopped;
            dict['A'] = RunState.Auto;
            try
            {
                // The reply's byte at index 2 selects the state. A timeout (empty reply) or an
                // unknown letter falls into the catch and reports Stopped.
                return dict[(char)comlink.SendMessage(new byte[] { (byte)'C', (byte)'R' },true,2000)[2]];
            }
            catch
            {
                return RunState.Stopped;
            }
        }
        public void SetRunState(RunState state)
        {
            var dict = new Dictionary<RunState, char>();
            dict[RunState.Started] = 'S';
            dict[RunState.Stopped] = 'T';
            dict[RunState.Auto] = 'A';
            
            comlink.SendMessage(new byte[] { (byte)'C', (byte)dict[state] },true,2000);
            // The state is read back after setting it, so the device sees a follow-up query; the
            // result is not used.
            GetRunState();
        }
        public void EnableSdWrite()
        {
            comlink.SendMessage(new byte[] { (byte)'C', (byte)'W' },true,2000);
        }
        public void DisableSdWrite()
        {
            // This is sent without waiting for an acknowledgement, unlike the other commands.
            comlink.SendMessage(new byte[] { (byte)'C', (byte)'x' }, false, 2000);
        }
        public void ReloadConfig()
        {
            comlink.SendMessage(new byte[] { (byte)'C', (byte)'L' },true, 2000);
        }

        //Request the AVR module to emit a packet of data to us
        public byte[] GetEmitData()
        {
            return comlink.SendMessage(new byte[] { (byte)'C', (byte)'E' },true,2000);
        }

        //returns date as timestamp.
        public DateTime GetTime()
        {
            return rtc.GetTime();
        }

        //Set the date to AVR module.
        //Similar to SYNCTIME command, but has no effect on the final timestamp,
        //which you would be able to adjust after.
        public void SetTime(DateTime dateTime)
        {
            rtc.SetTime(dateTime);
        }

        //Get current cursors from AVR module: 
        //wcur=write cursor and rcur=read cursor
        public bool GetCursors(out uint wcur, out uint rcur)
        {
            var data = comlink.SendMessage(new byte[] { (byte)'G', (byte)'C' },true, 2000);
            // The reply needs 2 echo bytes plus two 4-byte little-endian cursors, at offsets 2 and
            // 6.
            if (data.Length>=10)
            {
                wcur = AVR.ToUInt(data, 2);
                rcur = AVR.ToUInt(data, 6);
                return true;
            } else
            {
                wcur = rcur = 0;
                return false;
            }
        }

        //Stops logging if it is active and tells the user about it.
        public void StopLogging()
        {
            if (GetRunState() != RunState.Stopped)
            {
                SetRunState(RunState.Stopped);
                MessageBox("Logging was paused. You can start logging again manually.");
            }
        }

        public static IEnumerable<string> ListLoggers()
        {
            List<string> result = new List<string>();
            var ftdi = new FTD2XX_NET.FTDI();
            FTD2XX_NET.FTDI.FT_DEVICE_INFO_NODE[] list = new FTD2XX_NET.FTDI.FT_DEVICE_INFO_NODE[30];
            ftdi.GetDeviceList(list);

            // The scan stops at the first null slot. If every one of the 30 slots is filled,
            // indexing past the end throws.
            for (var i = 0; list[i]!=null; i++)
            {
                var node = list[i];
                if (node.Description == "TC_MODLOG_v1")
                {
                    result.Add(node.SerialNumber);
                }
            }

            return result;
        }

        public void Close()
        {
            comlink.Close();
        }

        /// <summary>
        /// The FTDI handle is opened and configured here, then handed to ComLink, which then owns
        /// it and closes it.
        /// </summary>
        public void InitBySerial(string serial,uint baudrate = 500000)
        {
            var ftdi = new FTD2XX_NET.FTDI();
            ftdi.OpenBySerialNumber(serial);
            //the following should be repeated
            ftdi.SetBaudRate(baudrate);
            ftdi.SetDataCharacteristics(8, 0, 0);
            ftdi.SetLatency(1);

            comlink = new ComLink();
            comlink.Init(ftdi, (int)baudrate);
            i2c = new I2CBusInterface(comlink);
            rtc = new I2C_RTC(i2c, 222);
            feram = new I2C_FERAM(i2c, 160);
            sd = new SD(comlink);
            modbus = new Modbus(comlink);
        }

        //Set read/write eeprom cursor cursors
        public void SetCursors(uint wcur, uint rcur)
        {
            comlink.SendMessage
                (
                    //slow
                    new byte[] { (byte)'S', (byte)'C' }.Concat(AVR.ToBytes(wcur)).Concat(AVR.ToBytes(rcur)).ToArray(),
                    true,2000
                );
        }


        //read from SD card backwards the wcur until rcur
        //use 'stringizer' to convert any data frame into a string - delegate(byte[] dataframe)->string.
        //the higher segment (indexes) will appear first in the result
        //stopreading is set when the date is before the given date or time is exhausted.
        private volatile bool stopreading = false;

        public IEnumerable<string> ReadUntil(uint rcur, uint wcur, DateTime date, int chunkSize, Func<byte[], object[]> stringizer)
        {
            byte[] leftOverBytes = new byte[] { }; //leftover bytes from the preceding chunk
            List<string> result = new List<string>();


            var portionSize = 50000u; //Len of each transmision     
            stopreading = false;

            for (;;)
            {                
                // Reading runs backwards in 50000-byte portions ending at wcur, with addresses
                // wrapping at SD.SDSize.
                var start = Wraparound.Sub(wcur, portionSize, SD.SDSize);
                // Header bytes left over from the previous, later portion are appended, so a frame
                // that straddles two portions can still be parsed.
                var chunk = sd.Read(start, (int)portionSize).Concat(leftOverBytes).ToArray();

                if (Wraparound.Greater(rcur,start,SD.SDSize))
                {
                    // The portion that reaches back past rcur is trimmed so only bytes after rcur
                    // are kept.
                    chunk = chunk.Skip((int)Wraparound.Diff(rcur, start,SD.SDSize)).ToArray(); //skip the bytes at the beginning            
                }

                var sb = new StringBuilder(); //builds the current output string  
                var i = 0; //ranges over all bytes in the dump, from start until there's no room for this frame  
                // The frame header here is the byte run FF FE FD FC, matched in order; a
                // mismatch resets to state 0, or to state 1 when the byte is 0xFF.
                var state = 0; //this counts which FRAME_HEADER byte (255,254,253,252) we're aiming for 

                var leftOverIndex = -1;

                while (i < chunk.Length)
                {
                    //Find FRAME_HEADER bytes
                    if (state == 0)
                    {
                        if (chunk[i] == 0xFF) state = 1; else state = 0;
                    }
                    else if (state == 1)
                    {
                        if (chunk[i] == 0xFE) state = 2; else state = chunk[i] == 0xFF ? 1 : 0;
                    }
                    else if (state == 2)
                    {
                        if (chunk[i] == 0xFD) state = 3; else state = chunk[i] == 0xFF ? 1 : 0;
                    }
                    else if (state == 3)
                    {
                        state = chunk[i] == 0xFF ? 1 : 0;
                        if (chunk[i] == 0xFC)
                        {
                            //A complete FRAME_HEADER was detected. check if we have enough room to finish this thing
                            i++;
                            // This records where the first header in the chunk starts. Bytes
                            // before it go into leftOverBytes for the next, earlier portion.
                            if (leftOverIndex == -1) leftOverIndex = i - 4;
                            // A frame is decoded only when chunkSize bytes follow its header;
                            // shorter tails are skipped.
                            if (!(chunk.Length - i < chunkSize))
                            {
                                
                                var data = new byte[chunkSize];

                                Array.Copy(chunk, i, data, 0, chunkSize);
                                var out0=stringizer(data);
                                sb.AppendLine((string)out0[0]);
                                // stringizer must return a string at index 0 and a DateTime at
                                // index 1. One frame older than date makes this the last portion
                                // read.
                                if ((DateTime)out0[1]<date)
                                    stopreading=true; //no more feasible
                            }
                        }
                    }
                    i++;
                }
                // If no header was found, leftOverIndex stays -1 and Take(-1) returns an empty
                // array.
                leftOverBytes = chunk.Take(leftOverIndex).ToArray(); //these could be saved from overwriting accidentally - higher prio
                result.Add(sb.ToString()); //enough for low-resolution
                if (stopreading) break;
                if (Wraparound.Greater(rcur,start,SD.SDSize)) break;

                wcur= start;

            }

            // Portions were collected newest first, so they are reversed into chronological order.
            result.Reverse(); //since we were reading backwards, we reserve the data-chunks it in the end

 
            return result;
        }

        public uint GetDeviceVersion()
        {
            var data = comlink.SendMessage(Encoding.ASCII.GetBytes("AV"),true,2000);
            // An empty reply (timeout) is reported as version 1.
            if (data.Length == 0) return 1;
            return AVR.ToUInt(data, 2);
        }

        public void EnterEavesdropping()
        {            
            comlink.SendMessage(Encoding.ASCII.GetBytes("CD"),true,2000);
        }
        public void ExitEavesdropping()
        {
            comlink.SendMessage(Encoding.ASCII.GetBytes("CG"),true,2000);
        }
    }
}
