/*
 * Exercises the driver end to end. Each connected test opens the single attached logger through
 * Connect, drives one feature (run state, clock, FeRAM, SD card, cursors, Modbus forwarding, relay
 * mode, stored-log search and read-back), asserts the board's answers and then calls Close.
 * Wraparound arithmetic, frame encoding and decoding, the CRC and AVR serialization are checked
 * without any connection. Driver.MessageBox is static, so replacing it in one test also captures
 * messages raised later by other tests.
 */
using ModbusDriver2;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace ModbusTests
{
    //The driver's jobs, through Driver as the program joins it, talking to the board stand-in (stubs/FTD2XX_NET).
    public class DriverTests
    {
        /// <summary>
        /// Single throws if no logger or more than one logger is listed, so every connected test
        /// fails at this point when the board count is not exactly one.
        /// </summary>
        static Driver Connect()
        {
            var driver = new Driver();
            driver.InitBySerial(Driver.ListLoggers().Single());
            return driver;
        }

        [Fact]
        public void FindsConnectsAndCloses()
        {
            var driver = Connect();
            Assert.Equal(5u, driver.GetDeviceVersion());
            driver.Close();

            driver = new Driver();
            driver.Init();
            Assert.Equal(5u, driver.GetDeviceVersion());
            driver.Close();
        }

        /// <summary>
        /// An unknown serial does not throw: later commands get no answer and fall back to version
        /// 1 and Stopped.
        /// </summary>
        [Fact]
        public void UnknownSerialTimesOut()
        {
            var driver = new Driver();
            driver.InitBySerial("NO_SUCH_LOGGER");
            Assert.Equal(1u, driver.GetDeviceVersion());
            Assert.Equal(RunState.Stopped, driver.GetRunState());
            driver.Close();
        }

        [Fact]
        public void RunControl()
        {
            var driver = Connect();
            var messages = new List<string>();
            // The hook is never restored after the test, so it keeps collecting messages from
            // later tests in the same run.
            Driver.MessageBox = messages.Add;

            driver.SetRunState(RunState.Auto);
            Assert.Equal(RunState.Auto, driver.GetRunState());
            driver.SetRunState(RunState.Started);
            Assert.Equal(RunState.Started, driver.GetRunState());

            // Only a move out of a running state raises the notice, so the second StopLogging adds
            // nothing and the list below holds exactly one entry.
            driver.StopLogging();
            Assert.Equal(RunState.Stopped, driver.GetRunState());
            driver.StopLogging(); //already stopped: nothing to tell
            Assert.Equal(new[] { "Logging was paused. You can start logging again manually." }, messages);
            driver.Close();
        }

        [Fact]
        public void SwitchesAreAcknowledged()
        {
            var driver = Connect();
            var time = new DateTime(2031, 5, 6, 7, 8, 9);
            // The time set here comes back at the end through GetEmitData, after the acknowledged
            // switches have run.
            driver.SetTime(time);
            var watch = Stopwatch.StartNew();
            driver.EnableSdWrite();
            driver.ReloadConfig();
            driver.EnterEavesdropping();
            driver.ExitEavesdropping();
            driver.DisableSdWrite(); //sent without waiting for its answer
            // DisableSdWrite returns at once, so the pause gives its command time to reach the
            // board before the emit data is read.
            System.Threading.Thread.Sleep(100);
            var emit = driver.GetEmitData();
            Assert.True(watch.ElapsedMilliseconds < 1500); //no command waited for a time-out
            // The expected bytes are "CE" followed by the time set above: the year minus 2000,
            // then month, day, hour, minute and second, giving 31, 5, 6, 7, 8, 9.
            Assert.Equal(Encoding.ASCII.GetBytes("CE").Concat(new byte[] { 31, 5, 6, 7, 8, 9 }), emit);
            driver.Close();
        }

        [Fact]
        public void Clock()
        {
            var driver = Connect();
            var time = new DateTime(2029, 12, 31, 23, 59, 58);
            driver.SetTime(time);
            Assert.Equal(time, driver.GetTime());
            Assert.Equal(0x80 | 0x58, driver.rtc.ReadReg(0)); //running, 58 s in BCD

            // Register 7 is written and read back unchanged, with no BCD conversion.
            driver.rtc.WriteReg(7, 0x43);
            Assert.Equal(0x43, driver.rtc.ReadReg(7));
            driver.Close();
        }

        [Fact]
        public void FeramPagesAndChunks()
        {
            var driver = Connect();
            var data = Enumerable.Range(0, 150).Select(i => (byte)(i + 7)).ToArray();
            // Address 300 is page 1 with low byte 44, so the 150 bytes run from 300 to 449.
            driver.feram.Write(300, data);
            Assert.Equal(data, driver.feram.Read(300, 150));
            Assert.Equal(new byte[10], driver.feram.Read(44, 10)); //the same low byte on page 0 is untouched
            // A one-byte read at the start returns 7, the first value of i + 7.
            Assert.Equal(new byte[] { 7 }, driver.feram.Read(300, 1));
            driver.Close();
        }

        [Fact]
        public void SdCard()
        {
            var driver = Connect();
            var data = Enumerable.Range(0, 200).Select(i => (byte)(i * 3)).ToArray();
            driver.sd.Write(1000, data);
            driver.sd.WriteSafe(1200, new byte[] { 9, 8 });
            // The 203 bytes are the 200 written, the two from WriteSafe at 1200 and 1201, and a
            // zero at 1202; they come back in chunks of 110 and 93.
            Assert.Equal(data.Concat(new byte[] { 9, 8, 0 }), driver.sd.Read(1000, 203)); //chunks of 110

            // 50 bytes go at the card's last 50 addresses and the next 70 at address 0, so the
            // 120-byte read below must continue from 0 after the end.
            driver.sd.Write(SD.SDSize - 50, data.Take(50).ToArray());
            driver.sd.Write(0, data.Skip(50).Take(70).ToArray());
            Assert.Equal(data.Take(120), driver.sd.Read(SD.SDSize - 50, 120)); //wraps at the end of the card

            Assert.Equal(data.Take(5), driver.sd.ReadAtomic(1000, 5));
            // 111 bytes is one more than a single chunk of 110, so an atomic read fails.
            // Assert.Throws requires exactly Exception, not a subclass.
            Assert.Throws<Exception>(() => driver.sd.ReadAtomic(1000, 111));
            driver.Close();
        }

        [Fact]
        public void Cursors()
        {
            var driver = Connect();
            // 3999999999 is above int.MaxValue, so the write cursor must make the round trip as an
            // unsigned 32-bit value.
            driver.SetCursors(3999999999, 45);
            Assert.True(driver.GetCursors(out var wcur, out var rcur));
            Assert.Equal(3999999999u, wcur);
            Assert.Equal(45u, rcur);
            driver.Close();
        }

        [Fact]
        public void ModbusThroughTheBoard()
        {
            var driver = Connect();
            var modbus = driver.modbus;
            Assert.True(modbus.WriteReg(1, 0x1234, 0xBEEF, 9600, 500));
            // Reading two registers yields four big-endian bytes; the second register was never
            // written and reads as zero.
            Assert.Equal(new byte[] { 0xBE, 0xEF, 0, 0 }, modbus.ReadReg(1, 0x1234, 2, 9600, 500));
            Assert.Equal(new byte[] { 0xBE, 0xEF }, modbus.ReadReg(1, 0x1234, 1, 9600, 500, false));


            //force coil 9 on, then read coils 8..10 raw: one data byte, bit 1 set
            Assert.Equal(Rtu(1, 5, 0, 9, 0xFF, 0), modbus.TransferRaw(1, Rtu(1, 5, 0, 9, 0xFF, 0), 8, 9600, 500));
            Assert.Equal(Rtu(1, 1, 1, 2), modbus.TransferRaw(1, Rtu(1, 1, 0, 8, 0, 3), 8, 9600, 500));
            driver.Close();
        }

        [Fact]
        public void ModbusFailures()
        {
            var driver = Connect();
            var modbus = driver.modbus;
            Assert.Empty(modbus.ReadReg(2, 0, 1, 9600, 500)); //absent slave: the command echo alone
            Assert.False(modbus.WriteReg(2, 0, 1, 9600, 500));
            Assert.False(modbus.WriteRegMultiple(2, 0, new uint[] { 1 }, 9600, 500));

            // The final byte is the CRC's high byte; flipping it makes the slave ignore the
            // request, so only an empty reply comes back.
            var badCrc = Rtu(1, 3, 0, 0, 0, 1);
            badCrc[7] ^= 0xFF;
            Assert.Empty(modbus.TransferRaw(1, badCrc, 8, 9600, 500));
            // 0x87 is function 7 with bit 0x80 set, and exception code 1 follows it.
            Assert.Equal(Rtu(1, 0x87, 1), modbus.TransferRaw(1, Rtu(1, 7), 4, 9600, 500)); //unsupported function: exception reply
            driver.Close();
        }

        [Fact]
        public void MultipleRegisterWrite()
        {
            var driver = Connect();
            // Values are passed as uint, and each one goes out as a 16-bit big-endian register:
            // 0x0302 becomes 3, 2 and 0xFFFF becomes 0xFF, 0xFF.
            Assert.True(driver.modbus.WriteRegMultiple(1, 20, new uint[] { 1, 0x0302, 0xFFFF }, 9600, 500));
            Assert.Equal(new byte[] { 0, 1, 3, 2, 0xFF, 0xFF }, driver.modbus.ReadReg(1, 20, 3, 9600, 500));
            driver.Close();
        }

        //A Modbus RTU frame with its CRC, low byte first
        internal static byte[] Rtu(params byte[] frame)
        {
            // Modbus RTU puts the CRC low byte first; FrameEncoder in Framing puts it high byte
            // first.
            var crc = ModbusCRC.crc(frame);
            return frame.Concat(new[] { (byte)crc, (byte)(crc >> 8) }).ToArray();
        }

        [Fact]
        public void RelayMode()
        {
            var driver = Connect();
            driver.SetCursors(7, 8);
            var raw = new List<byte>();
            // The relay callback and Snapshot both lock raw, so the test never copies the list
            // while bytes are being added.
            driver.comlink.EnterRelayMode(bytes => { lock (raw) raw.AddRange(bytes); });
            driver.comlink.SendMessage(Encoding.ASCII.GetBytes("GC"));
            var watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < 2000 && FrameDecoder.Decode(Snapshot(raw), 0) == null) System.Threading.Thread.Sleep(5);
            // The decoded reply is the "GC" echo followed by the write cursor 7 and read cursor 8
            // in AVR encoding.
            Assert.Equal(Encoding.ASCII.GetBytes("GC").Concat(AVR.ToBytes(7u)).Concat(AVR.ToBytes(8u)), FrameDecoder.Decode(Snapshot(raw), 0));

            driver.comlink.ExitRelayMode();
            System.Threading.Thread.Sleep(100); //the board's answer to AL, sent without waiting for it, is taken in first
            Assert.True(driver.GetCursors(out var wcur, out _)); //frames are decoded again
            Assert.Equal(7u, wcur);
            driver.Close();
        }

        static byte[] Snapshot(List<byte> raw) { lock (raw) return raw.ToArray(); }

        [Fact]
        public void WraparoundArithmeticAndSplitReads()
        {
            // 95 + 10 = 105, and 105 − 100 = 5. In the next case, 90 + 10 lands on 100 itself and
            // wraps to 0, so the valid range is 0 to 99.
            Assert.Equal(5u, Wraparound.Add(95, 10, 100));
            Assert.Equal(0u, Wraparound.Add(90, 10, 100));
            // 5 − 10 wraps to 95. Diff(5, 95) is the forward distance from 95 to 5, which is 10.
            Assert.Equal(95u, Wraparound.Sub(5, 10, 100));
            Assert.Equal(10u, Wraparound.Diff(5, 95, 100));
            // Greater compares around the ring, so 5 counts as ahead of 95.
            Assert.True(Wraparound.Greater(5, 95, 100));
            Assert.False(Wraparound.Greater(95, 5, 100));
            Assert.True(Wraparound.GreaterOrEqual(5, 5, 100));

            var memory = Enumerable.Range(0, 100).Select(i => (byte)i).ToArray();
            var calls = new List<string>();
            var reader = new WraparoundReader
            {
                wraparoundMax = 100,
                readLinear = (address, length) => { calls.Add(address + "+" + length); return memory.Skip((int)address).Take(length).ToArray(); }
            };
            Assert.Equal(new byte[] { 90, 91, 92, 93, 94, 95, 96, 97, 98, 99, 0, 1 }, reader.Read(90, 12));
            Assert.Equal(new byte[] { 3, 4 }, reader.Read(3, 2));
            // The 12-byte read from 90 splits at 100 into 90+10 and 0+2, while the short read from
            // 3 needs one call.
            Assert.Equal(new[] { "90+10", "0+2", "3+2" }, calls);
        }

        [Fact]
        public void Framing()
        {
            // 0x4B37 is the standard CRC-16/MODBUS check value for "123456789".
            Assert.Equal(0x4B37, ModbusCRC.crc(Encoding.ASCII.GetBytes("123456789")));

            var payload = new byte[] { 0x41, 1, 2, 3, 0x42 };
            var frame = new byte[255];
            FrameEncoder.Encode(frame, payload, out var size);
            var crc = ModbusCRC.crc(payload);
            // The frame is four header bytes of 1, then the payload with each 1, 2 or 3 sent as 3
            // followed by the value plus 3, then the CRC of the unescaped payload, then the end
            // byte 2.
            var expected = new byte[] { 1, 1, 1, 1, 0x41, 3, 4, 3, 5, 3, 6, 0x42, (byte)(crc >> 8), (byte)crc, 2 };
            Assert.Equal(expected, frame.Take(size)); //four headers, escaped 1, 2 and 3, CRC high byte first
            Assert.Equal(payload, FrameDecoder.Decode(frame.Take(size).ToArray(), 0));
            var second = new byte[255];
            FrameEncoder.Encode(second, new byte[] { 0x43, 0x44 }, out var size2);
            // The start index makes Decode skip the first frame and return the one after it.
            Assert.Equal(new byte[] { 0x43, 0x44 }, FrameDecoder.Decode(expected.Concat(second.Take(size2)).ToArray(), expected.Length)); //the frame at the start index

            var results = new List<bool>();
            // PushByte decodes a byte stream and reports every frame it finds, valid or not.
            var decoder = new FrameDecoder { frameDetected = (valid, data) => results.Add(valid) };
            frame[4] ^= 0x10; //corrupted payload byte
            foreach (var b in frame.Take(size)) decoder.PushByte(b);
            foreach (var b in new byte[] { 1, 0x41, 2 }) decoder.PushByte(b); //too short to hold a CRC
            // Both the corrupted frame and the frame too short to hold a CRC are reported as
            // invalid.
            Assert.Equal(new[] { false, false }, results);
        }

        [Fact]
        public void AvrSerialization()
        {
            var stream = new MemoryStream();
            AVR.WriteStream("Kotel č.1", stream);
            AVR.WriteStream(new DateTime(2024, 2, 29, 13, 14, 15), stream);
            AVR.WriteStream(0xA1B2C3D4u, stream);
            AVR.WriteStream((ushort)0xBEEF, stream);
            AVR.WriteStream(new object[] { new AVRByte { Value = 7 }, new AVRByte { Value = 9 } }, stream);
            AVR.WriteStream(new string('č', 100), stream); //200 bytes of UTF-8
            // A string is written as a 4-byte little-endian byte count, then its UTF-8 bytes;
            // "Kotel č.1" has 9 characters, but č takes two bytes, so the count is 10.
            Assert.Equal(new byte[] { 10, 0, 0, 0, (byte)'K' }, stream.ToArray().Take(5));

            stream.Position = 0;
            Assert.Equal("Kotel č.1", AVR.LoadString(stream));
            Assert.Equal(new DateTime(2024, 2, 29, 13, 14, 15), AVR.LoadDateTime(stream));
            Assert.Equal(0xA1B2C3D4u, AVR.LoadUInt(stream));
            Assert.Equal(0xBEEF, AVR.LoadUShort(stream));
            // The array is read back with AVRByte as its element type.
            Assert.Equal(new byte[] { 7, 9 }, AVR.LoadArray<AVRByte>(stream, 0).Select(x => x.Value));
            Assert.Equal(new string('č', 100), AVR.LoadString(stream));

            Assert.Equal("Kotel", AVR.ToString(AVR.ToBytes("Kotel")));
            // ToUInt reads four little-endian bytes from offset 1: 1, 2, 0, 0 gives 0x0201.
            Assert.Equal(0x0201u, AVR.ToUInt(new byte[] { 9, 1, 2, 0, 0 }, 1));
            // Only AVR types and the supported primitives can be streamed, so a plain string
            // inside an array throws.
            Assert.Throws<Exception>(() => AVR.WriteStream(new object[] { "not streamable" }, stream));
        }
    
        /// <summary>
        /// Frame k carries minute k, which makes the dates of the frames strictly increasing.
        /// </summary>
        static DateTime FrameDate(int k) { return new DateTime(2024, 3, 1, 10, k, 0); }

        //A date frame: anchor 0xFF, six date bytes, then data
        static byte[] DateFrame(int k)
        {
            var d = FrameDate(k);
            return new byte[] { 0xFF, (byte)(d.Year - 2000), (byte)d.Month, (byte)d.Day, (byte)d.Hour, (byte)d.Minute, (byte)d.Second }
                .Concat(Enumerable.Range(0, 13).Select(j => (byte)(k * 7 + j))).ToArray();
        }

        [Fact]
        public void FindDateInStorage()
        {
            var driver = Connect();
            const uint max = 10000;
            var reader = new WraparoundReader { readLinear = driver.sd.Read, wraparoundMax = max };
            foreach (var start in new uint[] { 1000, 9790 }) //the second storage wraps past wraparoundMax
            {
                for (var k = 0; k < 30; k++)
                {
                    var address = Wraparound.Add(start, (uint)(20 * k), max);
                    var frame = DateFrame(k == 21 ? 20 : k); //frames 20 and 21 hold the same date
                    // Starting at 9790, frame 10 lands at 9990; its first 10 bytes go there and
                    // the other 10 go to address 0.
                    var first = (int)Math.Min(frame.Length, max - address);
                    driver.sd.Write(address, frame.Take(first).ToArray());
                    if (first < frame.Length) driver.sd.Write(0, frame.Skip(first).ToArray());
                }
                // The 600-byte window covers all 30 frames at 20 bytes each.
                var search = new DateSearch { start = start, end = Wraparound.Add(start, 600, max), read = reader.Read, wraparoundMax = max };
                foreach (var k in new[] { 3, 10, 17, 20, 29 }) //20: the first of two frames with its date
                {
                    // FindDate returns the address of the frame holding the date; frame 21 repeats
                    // frame 20's date, and the search must still return frame 20's address.
                    var cursor = search.FindDate(FrameDate(k));
                    Assert.Equal(Wraparound.Add(start, (uint)(20 * k), max), cursor);
                    Assert.Equal(FrameDate(k), search.Date(cursor));
                }
            }
            driver.Close();
        }

        [Fact]
        public void LogReadBack()
        {
            var driver = Connect();
            //frames FF FE FD FC + date + data holding 0xFC, spread over three 50000-byte portions, two across their borders;
            //frame 3's data ends in 0xFF and frame 4's header follows it directly
            var addresses = new uint[] { 1000, 15000, 20090, 40000, 40020, 70098, 90000, 120000 };
            for (var k = 0; k < addresses.Length; k++)
            {
                var d = FrameDate(k);
                // After the FF FE FD FC header come six date bytes. The data is full of 0xFC, so
                // the reader must not take these bytes as the start of a frame.
                driver.sd.Write(addresses[k], new byte[] { 0xFF, 0xFE, 0xFD, 0xFC, (byte)(d.Year - 2000), (byte)d.Month, (byte)d.Day, (byte)d.Hour, (byte)d.Minute, (byte)d.Second,
                    0xFC, (byte)k, 0xFC, 0xFC, 0xFE, 0xFC, 0x10, 0xFC, 0x20, (byte)(k == 3 ? 0xFF : 0xFC) });
            }
            // The write cursor 120100 lies past the last frame, which ends at 120020, and the read
            // cursor 100 lies before the first.
            driver.SetCursors(120100, 100);
            driver.GetCursors(out var wcur, out var rcur);
            // The stringizer receives the frame after its header, so bytes 0 to 5 hold the date
            // and byte 7 holds k.
            Func<byte[], object[]> stringizer = data => new object[] { "frame " + data[7], new DateTime(data[0] + 2000, data[1], data[2], data[3], data[4], data[5]) };

            // DateTime.MinValue puts no date limit on the read, so all eight frames are expected
            // back, joined with line breaks.
            var all = driver.ReadUntil(rcur, wcur, DateTime.MinValue, 16, stringizer);
            Assert.Equal(Enumerable.Range(0, 8).Select(k => "frame " + k), string.Concat(all).Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));

            var recent = driver.ReadUntil(rcur, wcur, FrameDate(4), 16, stringizer); //frame 3 is older: its portion is the last read
            Assert.Equal(Enumerable.Range(3, 5).Select(k => "frame " + k), string.Concat(recent).Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));
            driver.Close();
        }
    }
}
