/*
 * Shared enums for job kinds, frame error causes, UI languages and Modbus function codes, plus a
 * parity constant.
 */
namespace ModbusApp2
{
    public enum JobType
    {
        InputReg = 0, HoldingReg = 1, Coil = 2, Input = 3
    }


    public enum ModbusFrameError
    {
        /// <summary>
        /// Members after None are numbered implicitly from 1 to 6 in declaration order, so
        /// inserting or reordering members changes their codes.
        /// </summary>
        None = 0, FrameLength, UnknownFunction, ResponseException, CRC ,UnknownError, UnexpectedBytesToFollow
    }

    public enum Language
    {
        En, Cs
    }

    public enum ModbusFunction
    {
        /// <summary>
        /// The values are the Modbus function code bytes, so gaps such as 7 to 14 simply have no
        /// member here.
        /// </summary>
        ReadCoilStatus = 1, ReadInputStatus = 2, ReadHoldingRegisters = 3, ReadInputRegisters = 4,
        WriteSingleOutputBit = 5, WriteSingleRegister = 6, WriteMultipleCoils = 15, WriteMultipleRegisters = 16
    }

    /// <summary>
    /// Bus parity codes as stored in DeviceConfig.BusParity (see Settings.parityToString).
    /// </summary>
    public static class Parity
    {
        public const int None = 0;
    }
}
