namespace ModbusDriver2
{
    /// <summary>
    /// Run mode shared by the streamable types.
    /// </summary>
    public enum RunState { Stopped, Started, Auto };
}
