namespace ModbusDriver2
{
    /// <summary>
    /// Run mode of the logger, as GetRunState reads it and SetRunState sends it.
    /// </summary>
    public enum RunState { Stopped, Started, Auto };
}
