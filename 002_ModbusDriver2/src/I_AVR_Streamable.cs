using System.IO;

namespace ModbusDriver2
{
    public interface I_AVR_Streamable
    {
        void Save(Stream stream);

        /// <summary>
        /// Load receives a preamble value that the caller has already read from the stream.
        /// </summary>
        void Load(Stream stream, uint preamble);
    }
}
