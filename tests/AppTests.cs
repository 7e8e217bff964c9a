/*
 * Tests the application's non-UI logic. This covers Modbus RTU frame interpretation against a
 * small sample configuration, the eavesdrop byte-stream parser, value decoding through byte
 * layouts and expressions, and save/load round trips of configuration elements, including an older
 * format without preamble. It also covers translation and the permutation and endianness helpers.
 * Frames come from DriverTests.Rtu, and the test that switches the global language restores
 * English before it ends.
 */
using ModbusApp2;
using ModbusDriver2;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace ModbusTests
{
    //The App's logic that needs no WPF type at run time. One class, so the global Settings.language is not shared between threads.
    public class AppTests
    {
        /// <summary>
        /// One slave at address 1, one two-register holding block at 0x10, and an Int16 value at
        /// register 0x11 scaled by x/10; the frame assertions depend on these numbers.
        /// </summary>
        static DeviceConfig Config()
        {
            var config = new DeviceConfig(5);
            config.Slaves.Add(new DeviceConfig_Slave { Name = "Kotel", Address = 1 });
            config.Jobs.Add(new DeviceConfig_Job_v2 { SlaveIndex = 0, RegisterAddress = 0x10, RegisterCount = 2, Type = JobType.HoldingReg });
            config.Values.Add(new DeviceConfig_Value_v2 { JobIndex = 0, Offset = 0x11, Name = "Teplota", DataType = DataType.Int16, Layout = Layout.FromReversals(2, false, false), Expression = "x/10" });
            return config;
        }

        [Fact]
        public void ModbusFrameParsing()
        {
            var config = Config();
            var request = ModbusFrame.Parse(DriverTests.Rtu(1, 3, 0, 0x10, 0, 2), config, null);
            Assert.True(request.IsRequest);
            Assert.Equal(ModbusFrameError.None, request.Error);
            Assert.Equal("Requested 2 regs, starting with 0x10", request.InterpretedPayload);

            // The reply is interpreted against the request before it, which supplies the start
            // register. Data 00 07 00 FB make register 16 = 7 and register 17 = 251, and Teplota
            // at 0x11 gives 251/10 = 25.1.
            var reply = ModbusFrame.Parse(DriverTests.Rtu(1, 3, 4, 0, 7, 0, 0xFB), config, request);
            Assert.False(reply.IsRequest);
            Assert.Equal(ModbusFrameError.None, reply.Error);
            Assert.Equal(new[] { "Reg 16 -> 7", "Reg 17 -> 251", "Teplota -> 25.1" }, reply.InterpretedPayload.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));

            // Function 5 with FF 00 switches coil 9 on.
            var coil = ModbusFrame.Parse(DriverTests.Rtu(1, 5, 0, 9, 0xFF, 0), config, reply);
            Assert.Null(coil.IsRequest); //a single write and its echo look the same
            Assert.Equal("Coil 9 -> True", coil.InterpretedPayload);

            // 0x83 is function 3 with the high bit set, an exception reply, here carrying code 2.
            var exception = ModbusFrame.Parse(DriverTests.Rtu(1, 0x83, 2), config, null);
            Assert.Equal(ModbusFrameError.ResponseException, exception.Error);
            Assert.Equal((byte)2, exception.ExceptionCode);

            // Flipping a bit of the byte right after the six payload bytes spoils the CRC. The
            // next two frames are too short (two bytes) and of unknown function (0x41).
            var badCrc = DriverTests.Rtu(1, 3, 0, 0x10, 0, 2);
            badCrc[6] ^= 1;
            Assert.Equal(ModbusFrameError.CRC, ModbusFrame.Parse(badCrc, config, null).Error);
            Assert.Equal(ModbusFrameError.FrameLength, ModbusFrame.Parse(new byte[] { 1, 3 }, config, null).Error);
            Assert.Equal(ModbusFrameError.UnknownFunction, ModbusFrame.Parse(DriverTests.Rtu(1, 0x41), config, null).Error);

            //a two-register value at the last register of a read reply or a write request falls back to the raw register
            config.Values.Add(new DeviceConfig_Value_v2 { JobIndex = 0, Offset = 0x10, Name = "Výkon", Expression = "" });
            // Výkon sets no DataType, so it takes the four-byte default (Float32, as ValueDecoding
            // shows) and needs registers 0x10 and 0x11; this request asks for 0x10 only.
            var oneReg = ModbusFrame.Parse(DriverTests.Rtu(1, 3, 0, 0x10, 0, 1), config, null);
            // The reply holds just 3F C0 = 16320, and Teplota at 0x11 lies outside it. The listing
            // therefore has the register line and Výkon's fallback, both for register 16.
            var lastReg = ModbusFrame.Parse(DriverTests.Rtu(1, 3, 2, 0x3F, 0xC0), config, oneReg);
            // Function 16 writes one register, 3F C0, at 0x10, and the same fallback applies.
            var write = ModbusFrame.Parse(DriverTests.Rtu(1, 0x10, 0, 0x10, 0, 1, 2, 0x3F, 0xC0), config, null);
            foreach (var frame in new[] { lastReg, write })
                Assert.Equal(new[] { "Reg 16 -> 16320", "Reg 16 -> 16320" }, frame.InterpretedPayload.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));
        }

        [Fact]
        public void EavesdropStreamParsing()
        {
            var frames = new List<byte[]>();
            var pauses = new List<uint>();
            var parser = new EavesDataParser();
            parser.FrameReceived += frames.Add;
            parser.PauseReceived += pauses.Add;
            // 0xFE 1 stands for 0xFF and 0xFE 2 for 0xFE, so the first frame is 1 3 FF FE. 0xFF 1
            // then ends the frame and starts a pause whose four bytes 10 27 00 00, read
            // little-endian, give 10000.
            parser.PushRawData(new byte[] { 1, 3, 0xFE, 1, 0xFE, 2, 0xFF, 1, 0x10, 0x27 });
            parser.PushRawData(new byte[] { 0, 0, 5, 6 }); //the pause's parameter goes on in the next chunk
            //an invalid escape drops the bytes up to the next 0xFF, which ends the frame; an unknown function is dropped the same way
            parser.PushRawData(new byte[] { 7, 0xFE, 9, 8, 0xFF, 2, 4, 4, 0xFF, 1, 0x10, 0x27, 0, 0 });
            // The push runs on another task and must return within five seconds; Finish then emits
            // the pending frame 3 4.
            Assert.True(System.Threading.Tasks.Task.Run(() => parser.PushRawData(new byte[] { 3, 4, 0xFE, 7 })).Wait(5000)); //no 0xFF after the invalid escape
            parser.Finish();
            Assert.Equal(new[] { new byte[] { 1, 3, 0xFF, 0xFE }, new byte[] { 5, 6, 7 }, new byte[] { 3, 4 } }, frames);
            Assert.Equal(new[] { 10000u, 10000u }, pauses);
        }

        [Fact]
        public void ValueDecoding()
        {
            Assert.Equal(new[] { 1, 0, 3, 2 }, Layout.FromReversals(4, false, false).Positions.Take(4));
            Assert.Equal(new[] { 3, 2, 1, 0 }, Layout.FromReversals(4, true, false).Positions.Take(4));
            Assert.Equal(new[] { 0, 1, 2, 3 }, Layout.FromReversals(4, false, true).Positions.Take(4));

            var value = new DeviceConfig_Value_v2 { Expression = "" }; //Float32, register 0 holding the low word
            // 3F C0 00 00 is 1.5 as a big-endian IEEE float. With the default layout the two
            // registers arrive swapped, as 00 00 3F C0, while the reversed layout below takes the
            // bytes in that order.
            Assert.Equal(1.5f, value.FromBytes(new byte[] { 0, 0, 0x3F, 0xC0 }));
            value.Layout = Layout.FromReversals(4, true, false);
            Assert.Equal(1.5f, value.FromBytes(new byte[] { 0x3F, 0xC0, 0, 0 }));
            // The expression is applied after decoding: 1.5 × 2 + 1 = 4.
            value.Expression = "x*2+1";
            Assert.Equal(4.0, Convert.ToDouble(value.FromBytes(new byte[] { 0x3F, 0xC0, 0, 0 })));
            value.Expression = "x*";
            Assert.Equal("", value.FromBytes(new byte[] { 0x3F, 0xC0, 0, 0 })); //a broken expression gives ""

            var int16 = new DeviceConfig_Value_v2 { DataType = DataType.Int16, Layout = Layout.FromReversals(2, false, false) };
            // FF FE reads as -2 for Int16 and as 65534 for UInt16.
            Assert.Equal((short)-2, int16.FromBytes(new byte[] { 0xFF, 0xFE }));
            int16.DataType = DataType.UInt16;
            Assert.Equal((ushort)65534, int16.FromBytes(new byte[] { 0xFF, 0xFE }));
            var double64 = new DeviceConfig_Value_v2 { DataType = DataType.Double64_IEEE754, Layout = Layout.FromReversals(8, true, false) };
            // The input is BitConverter's bytes reversed, and the reversed eight-byte layout gives
            // 3.25 back.
            Assert.Equal(3.25, double64.FromBytes(BitConverter.GetBytes(3.25).Reverse().ToArray()));

            // Offset 10 selects bit 2 of the second byte. 0x04 has that bit set and gives the
            // first word of "on|off", and 0xFB has it clear and gives the second; with no
            // expression, true prints as "1".
            var bit = new DeviceConfig_Value_v2 { DataType = DataType.Bit, Offset = 10, Expression = "on|off", Layout = new Layout(new[] { 0, 1 }) };
            Assert.Equal("on", bit.FromBytes(new byte[] { 0, 0x04 }));
            Assert.Equal("off", bit.FromBytes(new byte[] { 0xFF, 0xFB }));
            Assert.Equal("off", bit.PostprocessValue(false));
            bit.Expression = "";
            Assert.Equal("1", bit.PostprocessValue(true));
        }

        /// <summary>
        /// Saves the element, rewinds, loads into a fresh instance, and asserts that Load read
        /// exactly as many bytes as Save wrote.
        /// </summary>
        static T RoundTrip<T>(T element, uint preamble) where T : I_AVR_Streamable, new()
        {
            var stream = new MemoryStream();
            element.Save(stream);
            stream.Position = 0;
            var loaded = new T();
            loaded.Load(stream, preamble);
            Assert.Equal(stream.Length, stream.Position);
            return loaded;
        }

        [Fact]
        public void ConfigurationRoundTrips()
        {
            var slave = RoundTrip(new DeviceConfig_Slave { Name = "Čerpadlo", Address = 7, Bypassed = true }, DeviceConfig.preamble);
            Assert.Equal("Čerpadlo [7] - BYPASSED", slave.ToString());

            var job = RoundTrip(new DeviceConfig_Job_v2 { SlaveIndex = 1, RegisterAddress = 0x1234, RegisterCount = 3, Timeout = 300, Delay = 40, Type = JobType.Coil }, DeviceConfig.preamble);
            Assert.Equal(new object[] { 1, 0x1234, 3, 300, 40, JobType.Coil }, new object[] { job.SlaveIndex, job.RegisterAddress, job.RegisterCount, job.Timeout, job.Delay, job.Type });

            var value = RoundTrip(new DeviceConfig_Value_v2 { JobIndex = 2, Offset = 0x1020, Descriptor = 177, Name = "Tlak", DataType = DataType.Double64_IEEE754, Layout = Layout.FromReversals(8, true, false), Expression = "x/10" }, DeviceConfig.preamble);
            Assert.Equal(new object[] { 2, 0x1020, 177u, "Tlak", DataType.Double64_IEEE754, "x/10", 8 }, new object[] { value.JobIndex, value.Offset, value.Descriptor, value.Name, value.DataType, value.Expression, value.Layout.Size });
            Assert.Equal(Layout.FromReversals(8, true, false), value.Layout);
            Assert.Equal("1032", value.GetLayout());

            // Dates survive the round trip down to the second.
            var plan = RoundTrip(new DeviceConfig_Plan { From = new DateTime(2025, 1, 2, 3, 4, 5), To = new DateTime(2025, 6, 7, 8, 9, 10) }, DeviceConfig.preamble);
            Assert.Equal(new DateTime(2025, 1, 2, 3, 4, 5), plan.From);
            Assert.Equal(new DateTime(2025, 6, 7, 8, 9, 10), plan.To);

            //a configuration without a preamble stored the value's offset in one byte
            var old = new MemoryStream(new byte[] { 1, 0x22, 0, 0, 0, 0, 2, 1, 0, 1, 0, 0, 0, (byte)'v', 2, 0, 0, 0, 0 });
            var oldValue = new DeviceConfig_Value_v2();
            // Preamble 0 selects the older reading, and the assertions check job 1, offset 0x22,
            // name "v" and type UInt16.
            oldValue.Load(old, 0);
            Assert.Equal(new object[] { 1, 0x22, "v", DataType.UInt16 }, new object[] { oldValue.JobIndex, oldValue.Offset, oldValue.Name, oldValue.DataType });
            // This is not a plain unsigned comparison, since 0xFFFFFFFF counts as lower than
            // 0xFEF1FEF1.
            Assert.True(DeviceConfig.PreambleGreaterOrEqualThan(0xFEF1FEF2, 0xFEF1FEF1));
            Assert.False(DeviceConfig.PreambleGreaterOrEqualThan(0xFFFFFFFF, 0xFEF1FEF1));
        }

        [Fact]
        public void TranslationToCzech()
        {
            try
            {
                // Settings.language is static and shared by every test, so finally sets it back to
                // English even when an assert fails.
                Settings.language = ModbusApp2.Language.Cs;
                Assert.Equal("Diagnostika sběrnice", Settings.Translate("Bus diagnostics"));
                Assert.Equal("Sudá", Settings.Translate(Settings.parityToString[2]));
                // A string with no translation comes back unchanged.
                Assert.Equal("Not in the map", Settings.Translate("Not in the map"));
            }
            finally
            {
                Settings.language = ModbusApp2.Language.En;
            }
            Assert.Equal("Bus diagnostics", Settings.Translate("Bus diagnostics"));
        }

        [Fact]
        public void PermutationsAndEndian()
        {
            // Permutate lists permutations in ascending order whatever the input order. Equal
            // elements give each distinct arrangement once, so 2 1 1 yields three instead of six.
            Assert.Equal(new[] { "123", "132", "213", "231", "312", "321" }, new[] { 3, 1, 2 }.Permutate().Select(p => string.Concat(p)));
            Assert.Equal(new[] { "112", "121", "211" }, new[] { 2, 1, 1 }.Permutate().Select(p => string.Concat(p)));

            // Big to little reverses the bytes, and native to the machine's own order leaves them
            // as they are. ToNative from big-endian reverses only on a little-endian machine.
            Assert.Equal(new byte[] { 2, 1 }, Endian.Convert(Endianness.Big, Endianness.Little, new byte[] { 1, 2 }));
            Assert.Equal(new byte[] { 1, 2 }, Endian.Convert(Endianness.Native, Endian.NativeEndianness(), new byte[] { 1, 2 }));
            Assert.Equal(BitConverter.IsLittleEndian ? new byte[] { 2, 1 } : new byte[] { 1, 2 }, Endian.ToNative(new byte[] { 1, 2 }, Endianness.Big));
        }
    }
}
