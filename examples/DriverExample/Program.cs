/*
 * Console walk-through of the driver. It opens the first logger listed, starts logging, and prints
 * the run state and clock. It then writes 1234 to register 0x10 of Modbus slave 1 at 9600 baud and
 * reads it back, writes and reads four SD bytes at 500, and finally stops logging and closes.
 */
using System;
using System.Linq;
using ModbusDriver2;

namespace DriverExample
{
    //Connects to the first TC_MODLOG_v1 logger found and exercises the driver.
    class Program
    {
        static void Main()
        {
            Driver.MessageBox = Console.WriteLine;
            var serial = Driver.ListLoggers().FirstOrDefault();
            if (serial == null)
            {
                Console.WriteLine("No logger found");
                return;
            }
            var driver = new Driver();
            driver.InitBySerial(serial);
            Console.WriteLine("Logger " + serial + ", version " + driver.GetDeviceVersion());

            driver.SetRunState(RunState.Started);
            Console.WriteLine("Run state: " + driver.GetRunState());
            Console.WriteLine("Clock: " + driver.GetTime());

            driver.modbus.WriteReg(1, 0x10, 1234, 9600, 500);
            var reg = driver.modbus.ReadReg(1, 0x10, 1, 9600, 500);
            // The register comes back high byte first, so 04 D2 gives 1234; a null or short reply
            // prints "no answer".
            Console.WriteLine("Slave 1, holding register 0x10: " + (reg == null || reg.Length < 2 ? "no answer" : (reg[0] << 8 | reg[1]).ToString()));

            driver.sd.Write(500, new byte[] { 10, 20, 30, 40 });
            Console.WriteLine("SD bytes at 500: " + string.Join(" ", driver.sd.Read(500, 4)));

            driver.StopLogging();
            driver.Close();
        }
    }
}
