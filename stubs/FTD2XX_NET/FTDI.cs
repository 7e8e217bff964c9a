// Stand-in for FTDI's managed D2XX wrapper (FTD2XX_NET.dll) and the TC_MODLOG_v1 logger board behind it.
// There is no FTDI chip or logger board on the build machines; this lets the driver's own code run unchanged.
// With real hardware FTDI's FTD2XX_NET.dll takes the place of this project. Only the members the driver calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace FTD2XX_NET
{
    public class FTDI
    {
        public class FT_DEVICE_INFO_NODE
        {
            public string Description { get; set; }
            public string SerialNumber { get; set; }
        }

        const string BoardDescription = "TC_MODLOG_v1";
        const string BoardSerial = "TM000001";

        Board board; //null while nothing is open: requests then time out as on real hardware

        /// <summary>
        /// Always reports exactly one device in slot 0 and returns nothing, unlike FTDI's
        /// GetDeviceList, which fills the array with every attached device and returns an
        /// FT_STATUS.
        /// </summary>
        public void GetDeviceList(FT_DEVICE_INFO_NODE[] devicelist)
        {
            devicelist[0] = new FT_DEVICE_INFO_NODE { Description = BoardDescription, SerialNumber = BoardSerial };
        }

        /// <summary>
        /// An unknown description or serial here just leaves nothing open, without any error,
        /// whereas FTDI's open methods return a failing FT_STATUS such as device not found.
        /// </summary>
        public void OpenByDescription(string description)
        {
            board = description == BoardDescription ? new Board() : null;
        }

        public void OpenBySerialNumber(string serialnumber)
        {
            board = serialnumber == BoardSerial ? new Board() : null;
        }

        /// <summary>
        /// The line settings are ignored and the board answers at any baud rate, data format or
        /// latency, unlike FTDI's calls, which configure the chip.
        /// </summary>
        public void SetBaudRate(uint baudRate) { }
        public void SetDataCharacteristics(byte dataBits, byte stopBits, byte parity) { }
        public void SetLatency(byte latency) { }

        long lastWrite;

        public void GetRxBytesAvailable(ref uint rxQueue)
        {
            //an idle link waits a millisecond, so the receive loop does not spin a core; the caller holds its lock
            //meanwhile, so it does not wait while the host is talking
            if ((board == null || board.Output.Count == 0) && Environment.TickCount64 - lastWrite > 100) Thread.Sleep(1);
            rxQueue = board == null ? 0u : (uint)board.Output.Count;
        }

        /// <summary>
        /// Returns at once with only the bytes already queued, whereas FTDI's Read waits until the
        /// requested count arrives or the read timeout passes.
        /// </summary>
        public void Read(byte[] dataBuffer, uint numBytesToRead, ref uint numBytesRead)
        {
            numBytesRead = 0;
            while (board != null && numBytesRead < numBytesToRead && numBytesRead < dataBuffer.Length && board.Output.Count != 0)
                dataBuffer[numBytesRead++] = board.Output.Dequeue();
        }

        public void Write(byte[] dataBuffer, int numBytesToWrite, ref uint numBytesWritten)
        {
            lastWrite = Environment.TickCount64;
            for (var i = 0; i < numBytesToWrite; i++)
                board?.PushByte(dataBuffer[i]);
            numBytesWritten = (uint)numBytesToWrite;
        }

        /// <summary>
        /// Only the receive bit is honoured; FTDI's Purge also clears the transmit buffer for bit
        /// 2, which has no counterpart here.
        /// </summary>
        public void Purge(uint purgemask)
        {
            if ((purgemask & 1) != 0) board?.Output.Clear(); //1 = RX
        }

        public void Close()
        {
            board = null;
        }

        //The logger board: decodes the host's frames and queues one framed reply per valid frame.
        class Board
        {
            public Queue<byte> Output = new Queue<byte>();

            List<byte> frame = new List<byte>();
            bool escaped;

            char runState = 'T';
            uint wcur, rcur;
            Dictionary<uint, byte> sd = new Dictionary<uint, byte>();

            byte[] rtc = new byte[32];
            byte[] feram = new byte[2048];
            int i2cIndex; //bytes written since the last start
            byte i2cDevice;
            int i2cPointer;

            ushort[] registers = new ushort[65536];
            bool[] bits = new bool[65536];

            public Board()
            {
                var now = DateTime.Now;
                rtc[0] = (byte)(BCD(now.Second) | 0x80);
                rtc[1] = BCD(now.Minute);
                rtc[2] = BCD(now.Hour);
                rtc[3] = (byte)((int)now.DayOfWeek + 1);
                rtc[4] = BCD(now.Day);
                rtc[5] = BCD(now.Month);
                rtc[6] = BCD(now.Year - 2000);
            }

            static byte BCD(int value) { return (byte)(value / 10 << 4 | value % 10); }
            static int FromBCD(int value) { return (value >> 4) * 10 + (value & 0xF); }

            public void PushByte(byte b)
            {
                if (escaped)
                {
                    if (b >= 4 && b <= 6) frame.Add((byte)(b - 3)); //4,5,6 stand for 1,2,3
                    escaped = false;
                }
                else if (b == 1) frame.Clear();
                else if (b == 3) escaped = true;
                else if (b == 2)
                {
                    var payload = frame.Take(frame.Count - 2).ToArray();
                    if (frame.Count >= 2 && CRC(payload) == (frame[frame.Count - 2] << 8 | frame[frame.Count - 1]))
                        Reply(Handle(payload));
                    frame.Clear();
                }
                else frame.Add(b);
            }

            //CRC-16/Modbus
            static ushort CRC(IEnumerable<byte> data)
            {
                ushort crc = 0xFFFF;
                foreach (var b in data)
                {
                    crc ^= b;
                    for (var i = 0; i < 8; i++)
                        crc = (crc & 1) != 0 ? (ushort)(crc >> 1 ^ 0xA001) : (ushort)(crc >> 1);
                }
                return crc;
            }

            void Reply(byte[] payload)
            {
                var crc = CRC(payload);
                Output.Enqueue(1);
                foreach (var b in payload.Concat(new byte[] { (byte)(crc >> 8), (byte)crc }))
                {
                    if (b >= 1 && b <= 3) { Output.Enqueue(3); Output.Enqueue((byte)(b + 3)); }
                    else Output.Enqueue(b);
                }
                Output.Enqueue(2);
            }

            static uint UInt(byte[] p, int index) { return BitConverter.ToUInt32(p, index); }
            static byte[] Bytes(uint value) { return BitConverter.GetBytes(value); }

            byte[] Handle(byte[] p)
            {
                var cmd = p.Take(2).ToArray();
                var command = new string(cmd.Select(x => (char)x).ToArray());
                switch (command)
                {
                    case "AV": return cmd.Concat(Bytes(5)).ToArray();
                    case "CR": return cmd.Concat(new[] { (byte)runState }).ToArray();
                    case "CS": case "CT": case "CA": runState = command[1]; break;
                    case "CE":
                        return cmd.Concat(new[] { rtc[6], rtc[5] & 0x1F, rtc[4] & 0x3F, rtc[2] & 0x3F, rtc[1] & 0x7F, rtc[0] & 0x7F }.Select(x => (byte)FromBCD(x))).ToArray();
                    case "GC": return cmd.Concat(Bytes(wcur)).Concat(Bytes(rcur)).ToArray();
                    case "SC": wcur = UInt(p, 2); rcur = UInt(p, 6); break;
                    case "DR":
                        return cmd.Concat(Enumerable.Range(0, p[6]).Select(i => sd.TryGetValue(UInt(p, 2) + (uint)i, out var b) ? b : (byte)0)).ToArray();
                    case "DW": case "DY":
                        for (var i = 6; i < p.Length; i++) sd[UInt(p, 2) + (uint)(i - 6)] = p[i];
                        break;
                    case "2S": i2cIndex = 0; break;
                    case "2W":
                        foreach (var b in p.Skip(2)) I2CWrite(b);
                        break;
                    case "2R": return cmd.Concat(Enumerable.Range(0, p[2]).Select(i => I2CRead())).ToArray();
                    case "MR": case "MI":
                        if (p[2] != 1) return cmd;
                        return cmd.Concat(RegisterBytes((int)UInt(p, 3), p[7])).ToArray();
                    case "MX": return Rtu(p.Skip(15).Take(p[13]).ToArray());
                }
                return cmd;
            }

            //count registers from first, each high byte first
            IEnumerable<byte> RegisterBytes(int first, int count)
            {
                return Enumerable.Range(first, count).SelectMany(r => new[] { (byte)(registers[r & 0xFFFF] >> 8), (byte)registers[r & 0xFFFF] });
            }

            bool IsRtc { get { return (i2cDevice & 0xFE) == 0xDE; } }

            void I2CWrite(byte b)
            {
                if (i2cIndex == 0)
                {
                    i2cDevice = b;
                    if ((b & 0xF0) == 0xA0 && (b & 1) == 0) i2cPointer = (b >> 1 & 7) << 8; //FeRAM address bits 8-10
                }
                else if (i2cIndex == 1) i2cPointer = IsRtc ? b : (i2cPointer & 0x700) | b;
                else if (IsRtc) rtc[i2cPointer++ & 31] = b;
                else feram[i2cPointer++ & 2047] = b;
                i2cIndex++;
            }

            byte I2CRead()
            {
                return IsRtc ? rtc[i2cPointer++ & 31] : feram[i2cPointer++ & 2047];
            }

            //The Modbus slave at address 1: the raw RTU reply with CRC, or nothing
            byte[] Rtu(byte[] request)
            {
                if (request.Length < 4 || request[0] != 1 || CRC(request.Take(request.Length - 2)) != (request[request.Length - 1] << 8 | request[request.Length - 2]))
                    return new byte[0];
                int function = request[1], first = 0, count = 0;
                if (function >= 1 && function <= 16 && request.Length >= 8) { first = request[2] << 8 | request[3]; count = request[4] << 8 | request[5]; }
                var reply = request.Take(2).ToList();
                switch (function)
                {
                    case 1: case 2:
                        reply.Add((byte)((count + 7) / 8));
                        reply.AddRange(Enumerable.Range(0, (count + 7) / 8).Select(n => (byte)Enumerable.Range(0, 8).Sum(i => n * 8 + i < count && bits[(first + n * 8 + i) & 0xFFFF] ? 1 << i : 0)));
                        break;
                    case 3: case 4:
                        reply.Add((byte)(count * 2));
                        reply.AddRange(RegisterBytes(first, count));
                        break;
                    case 5: bits[first] = count == 0xFF00; reply = request.Take(6).ToList(); break;
                    case 6: registers[first] = (ushort)count; reply = request.Take(6).ToList(); break;
                    case 15:
                        for (var i = 0; i < count; i++) bits[(first + i) & 0xFFFF] = (request[7 + i / 8] & 1 << i % 8) != 0;
                        reply = request.Take(6).ToList();
                        break;
                    case 16:
                        for (var i = 0; i < count; i++) registers[(first + i) & 0xFFFF] = (ushort)(request[7 + 2 * i] << 8 | request[8 + 2 * i]);
                        reply = request.Take(6).ToList();
                        break;
                    default: reply = new List<byte> { 1, (byte)(function | 0x80), 1 }; break;
                }
                var crc = CRC(reply);
                reply.Add((byte)crc);
                reply.Add((byte)(crc >> 8));
                return reply.ToArray();
            }
        }
    }
}
