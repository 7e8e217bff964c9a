/*
 * Sends Modbus requests through a command link to a board that does the serial transfer. ReadReg
 * asks the board to read the registers itself. The two write methods build complete RTU frames,
 * with big-endian fields and a CRC, and pass them through TransferRaw. A write counts as done only
 * when the reply matches the frame the slave is expected to echo. Each call carries its own baud
 * rate, timeout, parity and stop bits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ModbusDriver2
{
    /*
     * Modbus controller
     * read holding or input registers
     * write holding registers (single or multiple)
     * 
     * AVR commands:
     * MI - read input regs
     * MR - read holding regs
     * MX - raw transfer of a frame; response = reply frame
     */
    public class Modbus
    {
        ComLink comlink;

        public Modbus()
        {
        }

        public Modbus(ComLink comlink)
        {
            this.comlink = comlink;
        }

        public byte[] ReadReg(byte slaveAddr, uint regAddr, int regCnt, int baudrate, int timeoutMs, bool isHoldingReg = true, byte parity = 0, byte stopbits = 1)
        {
            string cmd = isHoldingReg ? "MR" : "MI";

            // Request layout: command, slave address, register address, count as one byte, baud
            // rate, timeout, parity, stop bits. The host waits at least 200 ms longer than the
            // device-side timeout, so the board has time to report back.
            var reply = comlink.SendMessage(
                Encoding.ASCII.GetBytes(cmd)
                    .Concat(new byte[] { slaveAddr })
                    .Concat(regAddr.ToBytes())
                    .Concat(new byte[] { (byte)regCnt })
                    .Concat(((uint)baudrate).ToBytes())
                    .Concat(((uint)timeoutMs).ToBytes())
                    .Concat(new byte[] { parity })
                    .Concat(new byte[] { stopbits })
                    .ToArray(), 
                    true, Math.Max(2000, timeoutMs + 200));

            // A valid reply starts with the same two command letters, and the rest is returned as
            // the register data. A missing, short or mismatched reply gives null.
            if (reply != null && reply.Length >= 2 && Encoding.ASCII.GetString(reply.Take(2).ToArray()) == cmd)
            {
                return reply.Skip(2).ToArray();
            }
            else
                return null;
        }

        public bool WriteReg(byte slaveAddr, uint regAddr, uint regVal, int baudrate, int timeoutMs, byte parity = 0, byte stopbits = 1)
        {
            // A function 6 frame holds the slave, the function, then the register address and the
            // value as two big-endian bytes each, then the CRC, 8 bytes in all. The address and
            // the value are cut to 16 bits.
            List<byte> commandFrame = new List<byte>();
            commandFrame.Add(slaveAddr);
            commandFrame.Add(0x06);
            commandFrame.AddRange(GetBEBytes((ushort)regAddr));
            commandFrame.AddRange(GetBEBytes((ushort)regVal));
            AppendCRC(commandFrame);

            var reply = TransferRaw(slaveAddr, commandFrame.ToArray(), (byte)commandFrame.Count, baudrate, timeoutMs, parity, stopbits, 0xff);

            // The slave echoes a single-register write unchanged, so the reply must equal the sent
            // frame byte for byte.
            return reply != null && reply.SequenceEqual(commandFrame);
        }

        public bool WriteRegMultiple(byte slaveAddr, uint regAddr, uint[] regVals, int baudrate, int timeoutMs, byte parity = 0, byte stopbits = 1)
        {
            List<byte> commandFrame = new List<byte>();
            commandFrame.Add(slaveAddr);
            commandFrame.Add(0x10);
            commandFrame.AddRange(GetBEBytes((ushort)regAddr));
            commandFrame.AddRange(GetBEBytes((ushort)regVals.Length));
            // The byte count is two per register, so for three registers the frame is 7 header
            // bytes, 6 data bytes and 2 CRC bytes, 15 in all.
            commandFrame.Add((byte)(regVals.Length * 2));
            foreach (var val in regVals)
                commandFrame.AddRange(GetBEBytes((ushort)val));
            AppendCRC(commandFrame);

            var reply = TransferRaw(slaveAddr, commandFrame.ToArray(), (byte)commandFrame.Count, baudrate, timeoutMs, parity, stopbits, 0xff);

            // The slave answers with slave, function, start address and count plus CRC.
            var expected = commandFrame.Take(6).ToList();
            AppendCRC(expected);
            return reply != null && reply.SequenceEqual(expected);
        }

        private void AppendCRC(List<byte> msg)
        {
            var crc = ModbusCRC.crc(msg.ToArray());
            // The CRC goes low byte first, as Modbus RTU sends it.
            msg.Add((byte)(crc & 0xff));
            msg.Add((byte)(crc >> 8));
        }

        private byte[] GetBEBytes(ushort value)
        {
            var ret = BitConverter.GetBytes(value);
            // Reversing the machine order on little-endian hosts gives big-endian, so 0x1234
            // becomes 0x12, 0x34.
            if (!BitConverter.IsLittleEndian) return ret;
            return ret.Reverse().ToArray();
        }

        public byte[] TransferRaw(byte slaveAddr, byte[] data, byte dataSize, int baudrate, int timeoutMs, byte parity = 0, byte stopbits = 1, byte expectedResponseBytes = 0xff)
        {
            var bytes = Encoding.ASCII.GetBytes("MX")
                .Concat(new byte[] { slaveAddr })
                .Concat(((uint)baudrate).ToBytes())
                .Concat(((uint)timeoutMs).ToBytes())
                .Concat(new byte[] { parity })
                .Concat(new byte[] { stopbits })
                .Concat(dataSize.ToBytes())
                .Concat(new byte[] { expectedResponseBytes })
                .Concat(data)
                .ToArray();

            // Unlike ReadReg, the reply is returned as it is, with no prefix check and no 2000 ms
            // floor on the wait.
            return comlink.SendMessage(bytes, true, timeoutMs + 200);
        }
    }
}
