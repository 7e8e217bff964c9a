namespace ModbusApp2
{
    public enum JobType
    {
        InputReg = 0, HoldingReg = 1, Coil = 2, Input = 3
    }


    public enum ModbusFrameError
    {
        /// <summary>
        /// Members after None count up from 1 in the order written.
        /// </summary>
        None = 0, FrameLength, UnknownFunction, ResponseException, CRC ,UnknownError, UnexpectedBytesToFollow
    }

    public enum Language
    {
        En, Cs
    }
}
