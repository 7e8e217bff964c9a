/*
 * Models a device configuration of bus slaves, read jobs, decoded values and time plans, and
 * stores it in a binary stream through the AVR helpers and the Save/Load pair of I_AVR_Streamable.
 * DeviceConfig.Save writes its fields in a fixed order. Load reads them back in the same order and
 * picks the base or v2 job and value classes from DeviceSoftwareVersion. Raw job bytes become
 * values in two steps: a Layout reorders the device bytes into little-endian order, then DataTypes
 * converts them. A v2 value then applies its expression or its bit labels. Editor windows exchange
 * fields through FillForm and LoadForm, and EavesDataParser separately splits an escaped byte
 * stream into frames and pause markers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using ModbusDriver2;
using System.Diagnostics;
using System.Globalization;
using System.Xml.XPath;
using System.Windows.Controls;
using System.Windows;

namespace ModbusApp2
{
    public class DeviceConfig : I_AVR_Streamable
    {
        /// <summary>
        /// These are the known header values. When the first uint of a stream matches one of them
        /// the stream has a header, and value loaders then read a four-byte offset instead of a
        /// one-byte offset.
        /// </summary>
        internal static uint[] allPreambles = { 0xFEF1FEF1, 0xFEF1FEF2 };

        public List<DeviceConfig_Slave> Slaves { get; set; }
        public List<DeviceConfig_Job> Jobs { get; set; }
        public List<DeviceConfig_Value> Values { get; set; }
        public List<DeviceConfig_Plan> Plans { get; set; }

        public string DeviceName { get; set; }
        public int BusBaud { get; set; }
        public int BusParity { get; set; }
        public int BusStopBits { get; set; }
        public int CycleInterval { get; set; }
        public DeviceMode Mode { get; set; }
        public uint DeviceSoftwareVersion { get; set; }

        /// <summary>
        /// Save writes this value. It is the higher of the two known preambles, so newly saved
        /// files pass PreambleGreaterOrEqualThan against either reference.
        /// </summary>
        public static uint preamble = 0xFEF1FEF2;
        /// <summary>
        /// The lists start empty rather than null. DeviceSoftwareVersion later decides which job
        /// and value formats Load reads and whether Mode is read at all.
        /// </summary>
        public DeviceConfig(uint deviceSoftwareVersion)
        {
            Slaves = new List<DeviceConfig_Slave>();
            Jobs = new List<DeviceConfig_Job>();
            Values = new List<DeviceConfig_Value>();
            Plans = new List<DeviceConfig_Plan>();

            DeviceSoftwareVersion = deviceSoftwareVersion;
        }

        /// <summary>
        /// Returns true only for a known preamble at or above the reference. For example,
        /// 0xFFFFFFFF is numerically larger than both known preambles but still returns false.
        /// </summary>
        public static bool PreambleGreaterOrEqualThan(uint tested, uint referencePreamble)
        {
            return allPreambles.Contains(tested) && tested >= referencePreamble;
        }
        /// <summary>
        /// Fields are written in the order Load reads them: the preamble, the slave, job and value
        /// arrays, the name, baud, parity, stop bits, cycle interval, plans and mode. A null name
        /// is written as an empty string. Each byte cast keeps only the low eight bits, so a cycle
        /// interval of 300 is stored as 44.
        /// </summary>
        public void Save(Stream stream)
        {
            AVR.WriteStream(DeviceConfig.preamble, stream);
            AVR.WriteStream(Slaves.ToArray(), stream);
            AVR.WriteStream(Jobs.ToArray(), stream);
            AVR.WriteStream(Values.ToArray(), stream);
            AVR.WriteStream(DeviceName == null ? "" : DeviceName, stream);
            AVR.WriteStream((uint)BusBaud, stream);
            AVR.WriteStream((byte)BusParity, stream);
            AVR.WriteStream((byte)BusStopBits, stream);
            AVR.WriteStream((byte)CycleInterval, stream);
            AVR.WriteStream(Plans.ToArray(), stream);
            AVR.WriteStream((uint)Mode, stream);
        }

        /// <summary>
        /// The preamble argument is replaced by the first uint in the stream. That value is then
        /// passed to every element loader, where it selects the offset width of values.
        /// </summary>
        public void Load(Stream stream, uint preamble)
        {
            try
            {
                preamble = AVR.LoadUInt(stream);

                // Any software version below 3 shows the warning and then ends the whole process
                // with exit code 0.
                if (DeviceSoftwareVersion < 3)
                {
                    MessageBox.Show(Settings.Translate("You are running software for newer hardware. Please use the version 1."), "", MessageBoxButton.OK, MessageBoxImage.Warning);
                    Environment.Exit(0);
                }

                // A headerless stream begins directly with the slave array, so the stream is
                // rewound to read those four bytes again. This needs a seekable stream. The
                // unknown value is still passed on as the preamble, which makes values read
                // one-byte offsets.
                if (!allPreambles.Contains(preamble))
                {
                    stream.Position = 0;
                }

                Slaves = new List<DeviceConfig_Slave>(AVR.LoadArray<DeviceConfig_Slave>(stream, preamble));

                if (DeviceSoftwareVersion == 1)
                {
                    Jobs = new List<DeviceConfig_Job>(AVR.LoadArray<DeviceConfig_Job>(stream, preamble));
                    Values = new List<DeviceConfig_Value>(AVR.LoadArray<DeviceConfig_Value>(stream, preamble));
                }
                else
                {
                    // The v2 formats add a type byte to each job, and a data type and an
                    // expression to each value. The objects keep their v2 runtime type inside the
                    // base-typed lists, so their overrides still apply.
                    Jobs = new List<DeviceConfig_Job>(AVR.LoadArray<DeviceConfig_Job_v2>(stream, preamble).Cast<DeviceConfig_Job>());
                    Values = new List<DeviceConfig_Value>(AVR.LoadArray<DeviceConfig_Value_v2>(stream, preamble).Cast<DeviceConfig_Value>());
                }
                DeviceName = AVR.LoadString(stream);
                BusBaud = (int)AVR.LoadUInt(stream);
                BusParity = AVR.LoadByte(stream);
                BusStopBits = AVR.LoadByte(stream);
                CycleInterval = AVR.LoadByte(stream);
                Plans = new List<DeviceConfig_Plan>(AVR.LoadArray<DeviceConfig_Plan>(stream, preamble));

                if (DeviceSoftwareVersion >= 4)
                {
                    try
                    {
                        // Mode is present only from version 4 on. If reading it throws, Log is
                        // used and the load still counts as complete.
                        Mode = (DeviceMode)AVR.LoadUInt(stream);
                    }
                    catch
                    {
                        Mode = DeviceMode.Log;
                    }
                }
                else
                {
                    Mode = DeviceMode.Log;
                }
            }
            catch (Exception ex)
            {
                // On any other failure, fields loaded before it keep their new values and the rest
                // keep their old ones, and the user is told that the configuration is incomplete.
                if (ex.Message == "Configuration reset")
                    throw;
                MessageBox.Show(Settings.Translate("The configuration could not be read completely."), "", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }

    /// <summary>
    /// One bus slave: a name, an address stored as one byte and a bypass flag. GUIItem links the
    /// slave to its tree node and is never saved.
    /// </summary>
    public class DeviceConfig_Slave : I_AVR_Streamable
    {
        public string Name { get; set; }
        public int Address { get; set; }
        public bool Bypassed { get; set; }

        public TreeViewItem GUIItem { get; set; }

        public void Save(Stream stream)
        {
            AVR.WriteStream(Name, stream);
            // The address goes out as one raw byte, so only values 0 to 255 round-trip.
            stream.WriteByte((byte)Address);
            AVR.WriteStream(Bypassed ? (byte)1 : (byte)0, stream);
        }
        public void Load(Stream stream, uint preamble)
        {
            Name = AVR.LoadString(stream);
            // At the end of the stream ReadByte returns -1, so Address would become -1 and
            // Bypassed would become false.
            Address = stream.ReadByte();
            Bypassed = stream.ReadByte() == 1;
        }

        public void FillForm(ModbusApp2.SlaveEditor win)
        {
            win.txtAddress.Text = Address.ToString();
            win.txtName.Text = Name;
            win.chkUse.IsChecked = !Bypassed;
        }
        /// <summary>
        /// If the address text is not a decimal number, Int32.Parse throws before Name or Bypassed
        /// change. An unchecked box and an indeterminate (null) box both count as bypassed.
        /// </summary>
        public void LoadForm(ModbusApp2.SlaveEditor win)
        {
            Address = Int32.Parse(win.txtAddress.Text);
            Name = win.txtName.Text;
            Bypassed = win.chkUse.IsChecked != true;
        }
        public override string ToString()
        {
            // The bypass suffix is in English or Czech, depending on Settings.language.
            return Name + " [" + Address + "]" + (Bypassed ? (Settings.language == Language.En ? " - BYPASSED" : " - NEPOUŽÍVÁNO") : "");
        }
    }
    /// <summary>
    /// One block read from a slave: a start address, a count, a timeout and a delay. Index, Data
    /// and GUIItem are not part of Save or Load.
    /// </summary>
    public class DeviceConfig_Job : I_AVR_Streamable
    {
        public int SlaveIndex { get; set; }
        public int RegisterAddress { get; set; }
        public int RegisterCount { get; set; }
        public int Timeout { get; set; }
        public int Delay { get; set; }
        public int Index { get; set; }
        public byte[] Data { get; set; }

        public TreeViewItem GUIItem { get; set; }

        public DeviceConfig_Job()
        {
            // New jobs default to a 200 timeout, a 50 delay and one register.
            Timeout = 200;
            Delay = 50;
            RegisterCount = 1;
        }

        /// <summary>
        /// Writes seven bytes: the slave index as a byte, the address as a ushort, the count as a
        /// byte, and the timeout and delay as ushorts. Load must read them in this same order.
        /// </summary>
        public virtual void Save(Stream stream)
        {
            AVR.WriteStream((byte)SlaveIndex, stream);
            AVR.WriteStream((ushort)RegisterAddress, stream);
            AVR.WriteStream((byte)RegisterCount, stream);
            AVR.WriteStream((ushort)Timeout, stream);
            AVR.WriteStream((ushort)Delay, stream);
        }

        public virtual void Load(Stream stream, uint preamble)
        {
            SlaveIndex = AVR.LoadByte(stream);
            RegisterAddress = AVR.LoadUShort(stream);
            RegisterCount = AVR.LoadByte(stream);
            Timeout = AVR.LoadUShort(stream);
            Delay = AVR.LoadUShort(stream);
        }

        /// <summary>
        /// The address is shown as hex with at least two digits, and LoadForm parses it back as
        /// hex. For example, 26 is shown as "1A" and read back as 26.
        /// </summary>
        public virtual void FillForm(BlockEditor win)
        {
            win.txtSlave.Text = SlaveIndex.ToString();
            win.txtFrom.Text = RegisterAddress.ToString("X2");
            win.txtCount.Text = RegisterCount.ToString();
            win.txtTimeout.Text = Timeout.ToString();
            win.txtDelay.Text = Delay.ToString();
        }
        public virtual void LoadForm(BlockEditor win)
        {
            SlaveIndex = Int32.Parse(win.txtSlave.Text);
            RegisterAddress = Int32.Parse(win.txtFrom.Text, System.Globalization.NumberStyles.HexNumber);
            RegisterCount = Int32.Parse(win.txtCount.Text);
            Timeout = Int32.Parse(win.txtTimeout.Text);
            Delay = Int32.Parse(win.txtDelay.Text);
        }
        public override string ToString()
        {
            // The range is inclusive. Address 0x10 with count 4 gives "Registers <0x10:0x13>", and
            // a count of 0 gives an end one below the start.
            return (Settings.language == Language.Cs ? (RegisterCount <= 1 ? "Registr" : "Registry") : (RegisterCount <= 1 ? "Register" : "Registers"))
                + " <0x" + RegisterAddress.ToString("X2") + ":0x" + ((RegisterAddress + RegisterCount - 1).ToString("X2")) + ">";
        }

        /// <summary>
        /// Each register holds two bytes, so a count of 4 gives 8 bytes.
        /// </summary>
        internal int TotalByteLength()
        {
            return RegisterCount * 2;
        }
    }

    /// <summary>
    /// Adds a JobType byte after the base fields. Coil and input jobs show and edit their address
    /// in decimal, and every other type uses hex.
    /// </summary>
    public class DeviceConfig_Job_v2 : DeviceConfig_Job, I_AVR_Streamable
    {
        public JobType Type { get; set; }

        public override void Save(Stream stream)
        {
            base.Save(stream);
            AVR.WriteStream((byte)Type, stream);
        }

        public override void Load(Stream stream, uint preamble)
        {
            base.Load(stream, preamble);
            Type = (JobType)AVR.LoadByte(stream);
        }

        public override void FillForm(BlockEditor win)
        {
            win.txtSlave.Text = SlaveIndex.ToString();
            if (Type == JobType.Coil || Type == JobType.Input)
            {
                win.txtFrom.Text = RegisterAddress.ToString();
                win.lblHexPrefix.Visibility = Visibility.Collapsed;
            }
            else
            {
                win.txtFrom.Text = RegisterAddress.ToString("X2");
                win.lblHexPrefix.Visibility = Visibility.Visible;
            }

            win.txtCount.Text = RegisterCount.ToString();
            win.txtTimeout.Text = Timeout.ToString();
            win.txtDelay.Text = Delay.ToString();

            // Every JobType value is appended to the combo box, and then the current type is
            // selected.
            foreach (object item in Enum.GetValues(typeof(JobType)))
            {
                win.cboJobTypes.Items.Add(item);
            }
            win.cboJobTypes.SelectedItem = Type;
        }
        public override void LoadForm(BlockEditor win)
        {
            SlaveIndex = Int32.Parse(win.txtSlave.Text);
            // The address base follows the type just chosen in the combo box. If the type is
            // switched to Coil or Input, the text "10" is read as 10 instead of 16.
            Type = (JobType)win.cboJobTypes.SelectedItem;
            if (Type == JobType.Coil || Type == JobType.Input)
                RegisterAddress = Int32.Parse(win.txtFrom.Text);
            else
                RegisterAddress = Int32.Parse(win.txtFrom.Text, System.Globalization.NumberStyles.HexNumber);
            RegisterCount = Int32.Parse(win.txtCount.Text);
            Timeout = Int32.Parse(win.txtTimeout.Text);
            Delay = Int32.Parse(win.txtDelay.Text);
        }

        public override string ToString()
        {
            if (Type == JobType.Coil)
                return (Settings.language == Language.Cs ? (RegisterCount <= 1 ? "Coil" : "Coils") : (RegisterCount <= 1 ? "Coil" : "Coils"))
                    + " <" + RegisterAddress.ToString() + ":" + ((RegisterAddress + RegisterCount - 1).ToString()) + ">";
            else if (Type == JobType.Input)
                return (Settings.language == Language.Cs ? (RegisterCount <= 1 ? "Vstup" : "Vstupy") : (RegisterCount <= 1 ? "Input" : "Inputs"))
                    + " <" + RegisterAddress.ToString() + ":" + ((RegisterAddress + RegisterCount - 1).ToString()) + ">";
            else
                return (Settings.language == Language.Cs ? (RegisterCount <= 1 ? "Registr" : "Registry") : (RegisterCount <= 1 ? "Register" : "Registers"))
                    + " <0x" + RegisterAddress.ToString("X2") + ":0x" + ((RegisterAddress + RegisterCount - 1).ToString("X2")) + ">";
        }
    }

    /// <summary>
    /// Byte widths and conversions for the supported data types. Bit counts as one byte, and any
    /// other type throws NotImplementedException.
    /// </summary>
    public static class DataTypes
    {
        public static int GetByteCount(DataType type)
        {
            switch (type)
            {
                case DataType.Double64_IEEE754:
                    return 8;
                case DataType.Float32_IEEE754:
                    return 4;
                case DataType.Int16:
                    return 2;
                case DataType.UInt16:
                    return 2;
                case DataType.Bit:
                    return 1;
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Expects the bytes already in little-endian order, as OrderBytesToLittleEndian produces
        /// them. Numeric types are read from index 0 with BitConverter.
        /// </summary>
        public static object ConvertBytesToValue(DeviceConfig_Value val, byte[] bytes)
        {
            DataType type = val.GetDataType();

            if (type == DataType.Double64_IEEE754)
            {
                return BitConverter.ToDouble(bytes, 0);
            }
            else if (type == DataType.Float32_IEEE754)
            {
                return BitConverter.ToSingle(bytes, 0);
            }
            else if (type == DataType.UInt16)
            {
                return BitConverter.ToUInt16(bytes, 0);
            }
            else if (type == DataType.Int16)
            {
                return BitConverter.ToInt16(bytes, 0);
            }
            else if (type == DataType.Bit)
            {
                // The base GetDataType returns Float32, so only a v2 value can reach this branch
                // and the cast yields an object.
                DeviceConfig_Value_v2 v2 = val as DeviceConfig_Value_v2;
                // Offset counts bits across the whole array. Offset 10 tests byte 1, bit 2 (mask
                // 0x04).
                bool state = (bytes[v2.Offset / 8] & (1 << (v2.Offset % 8))) != 0;
                if (v2.Expression.Split('|').Length < 2)
                {
                    return state ? "1" : "0";
                }
                else
                {
                    // An expression "On|Off" gives "On" when the bit is set and "Off" when it is
                    // clear.
                    return state ? v2.Expression.Split('|')[0] : v2.Expression.Split('|')[1];
                }
            }
            else
            {
                throw new NotImplementedException();
            }
        }
    }

    /// <summary>
    /// One decoded quantity: the job whose bytes it reads, a byte offset, a one-byte descriptor, a
    /// Layout for reordering bytes, and a name.
    /// </summary>
    public class DeviceConfig_Value : I_AVR_Streamable
    {
        /// <summary>
        /// Reads the low byte as four 2-bit fields, lowest first, and writes each field as a digit.
        /// For example, 0xB1 (binary 10 11 00 01) gives "1032".
        /// </summary>
        protected string DescriptorToLayout(uint d)
        {
            int v = ((int)d) & 0xFF;
            string s = "";
            for (int i = 0; i != 4; i++)
            {
                s += ((v >> (i * 2)) & 3);
            }
            return s;
        }


        public int GUIIndex { get; set; }
        public int JobIndex { get; set; }
        public int Offset { get; set; }
        public uint Descriptor { get; set; }
        public Layout Layout { get; set; }
        public string Name { get; set; }

        public DeviceConfig_Value()
        {
        }

        public TreeViewItem GUIItem { get; set; }

        /// <summary>
        /// Writes the job index as a byte, the offset as a four-byte uint, the descriptor, the
        /// layout and the name. The v2 subclass appends its own fields after these.
        /// </summary>
        public virtual void Save(Stream stream)
        {
            AVR.WriteStream((byte)JobIndex, stream);
            AVR.WriteStream((uint)Offset, stream);
            AVR.WriteStream(Descriptor, stream);
            Layout.Save(stream);
            AVR.WriteStream(Name, stream);
        }

        public virtual void Load(Stream stream, uint preamble)
        {
            JobIndex = AVR.LoadByte(stream);
            // Headerless streams store the offset in one byte, and streams with a known preamble
            // store it in four.
            if (!DeviceConfig.allPreambles.Contains(preamble))
                Offset = AVR.LoadByte(stream);
            else
                Offset = (int)AVR.LoadUInt(stream);
            Descriptor = AVR.LoadUInt(stream);
            // The placeholder size 0 is replaced by Layout.Load, which sets Size and resizes
            // Positions to match.
            Layout = new Layout(0);
            Layout.Load(stream, preamble);
            Name = AVR.LoadString(stream);
        }

        public virtual void FillForm(ValueEditor win)
        {
            // nothing to fill
        }

        public string GetLayout()
        {
            return DescriptorToLayout(Descriptor);
        }


        /// <summary>
        /// The offset is parsed as hex. The descriptor is the editor's layout packed by ToByte, so
        /// only its first four positions are kept.
        /// </summary>
        public virtual void LoadForm(ValueEditor win)
        {
            JobIndex = Int32.Parse(win.txtIndex.Text);
            Name = win.txtName.Text;
            Offset = Int32.Parse(win.txtOffset.Text, System.Globalization.NumberStyles.HexNumber);
            Descriptor = win.GetLayout().ToByte();
        }

        /// <summary>
        /// The inverse of DescriptorToLayout. The text is padded to four digits with '0', so "1032"
        /// gives 177 (0xB1) and "1" gives 1.
        /// </summary>
        protected uint LayoutToDescriptor(string text)
        {
            text = text.PadRight(4, '0');
            int d = 0;
            for (int i = 0; i != 4; i++)
            {
                int v = text[i] - '0';
                d += v << (i * 2);
            }
            return (uint)d;
        }
        public override string ToString()
        {
            return Name + " [0x" + Offset.ToString("X2") + "]";
        }

        /// <summary>
        /// A base value is always treated as a 32-bit float.
        /// </summary>
        public virtual DataType GetDataType()
        {
            return DataType.Float32_IEEE754;
        }

        /// <summary>
        /// Any failure in reordering or converting, such as input that is shorter than the layout
        /// or a null Layout, makes the result "". An empty string therefore means no value could be
        /// read.
        /// </summary>
        public virtual object FromBytes(byte[] data)
        {
            try
            {
                return DataTypes.ConvertBytesToValue(this, Layout.OrderBytesToLittleEndian(data));
            }
            catch
            {
                return "";
            }
        }
    }

    /// <summary>
    /// Splits a byte stream into frames. A 0xFF byte ends the current frame and introduces a
    /// function code, and function 1 reports a pause. The pair 0xFE 0x01 stands for the data byte
    /// 0xFF, and 0xFE 0x02 stands for 0xFE. State is kept between PushRawData calls, so frames,
    /// escapes and parameters may span several chunks, and Finish flushes the last frame.
    /// </summary>
    public class EavesDataParser
    {
        /// <summary>
        /// dataEscape means the previous byte was 0xFE. functionEscape means a 0xFF was seen and a
        /// function code or its parameters are still being read.
        /// </summary>
        bool dataEscape = false, functionEscape = false;
        int function = 0;
        List<byte> functionParam = new List<byte>();
        List<byte> frame = new List<byte>();


        public event Action<byte[]> FrameReceived;
        public event Action<uint> PauseReceived;

        /// <summary>
        /// The frame buffer is not cleared here. Bytes collected before a reset are emitted with
        /// the next frame.
        /// </summary>
        public void Reset()
        {
            functionParam.Clear();
            dataEscape = false;
            functionEscape = false;
            function = 0;
        }
        public void PushRawData(byte[] data)
        {
            for (int i = 0; i != data.Length; i++)
            {
                try
                {
                    var b = data[i];
                    if (!dataEscape)
                    {
                        if (!functionEscape)
                        {
                            // Any non-empty frame is emitted before the function code that follows
                            // is read.
                            if (b == 0xFF)
                            {
                                EmitFrame();
                                functionEscape = true;
                            }
                            else if (b == 0xFE)
                            {
                                dataEscape = true;
                            }
                            else
                            {
                                BufferFrame(b);
                            }
                        }
                        else // function escape
                        {
                            if (function == 0)
                            {
                                // Function code 0 is invalid and throws, which sends control to
                                // the resync handler below.
                                if (b == 0)
                                    throw new NotImplementedException();
                                else
                                    function = b;
                            }
                            else // parsing parameters
                            {
                                // Function 1 is a pause that takes four parameter bytes, least
                                // significant first. For example, 10 27 00 00 gives 10000.
                                functionParam.Add(b);
                                if (function == 1)
                                {
                                    if (functionParam.Count == 4)
                                    {
                                        // The bytes are reversed on big-endian hosts, so the
                                        // stream order means the same value on any platform.
                                        uint us = BitConverter.ToUInt32(BitConverter.IsLittleEndian ? functionParam.ToArray() : functionParam.AsEnumerable().Reverse().ToArray(), 0);
                                        function = 0;
                                        functionEscape = false;
                                        functionParam.Clear();
                                        EmitPause(us);
                                    }
                                }
                                else
                                {
                                    // Any function other than 1 is unsupported and triggers a
                                    // resync.
                                    throw new NotImplementedException();
                                }
                            }
                        }
                    }
                    else
                    {
                        // The escape always ends after one byte. Only 0x01 and 0x02 are valid
                        // after 0xFE.
                        dataEscape = false;
                        if (b == 0x01)
                            BufferFrame(0xFF);
                        else if (b == 0x02)
                            BufferFrame(0xFE);
                        else
                            throw new NotImplementedException();
                    }
                }
                catch
                {
                    // On any malformed input, the escape and function state is reset and the rest
                    // of the chunk up to the next 0xFF is dropped; that 0xFF is then read as usual.
                    Reset();
                    while (i + 1 < data.Length && data[i + 1] != 0xFF)
                        i++; // ignore rest of frame and resync
                }
            }
        }

        private void BufferFrame(byte b)
        {
            frame.Add(b);
        }

        /// <summary>
        /// Call this at the end of input: a final frame with no trailing 0xFF is otherwise never
        /// emitted.
        /// </summary>
        public void Finish()
        {
            EmitFrame();
        }

        /// <summary>
        /// Empty frames raise no event. The handler gets a new array, and the buffer is then
        /// reused.
        /// </summary>
        private void EmitFrame()
        {
            if (frame.Count > 0)
            {
                if (FrameReceived != null)
                    FrameReceived.Invoke(frame.ToArray());
                frame.Clear();
            }
        }
        private void EmitPause(uint duration)
        {
            if (PauseReceived != null)
                PauseReceived.Invoke(duration);
        }
    }

    /// <summary>
    /// A value with an explicit data type and an expression. For numbers the expression is a
    /// formula in x, and for Bit it is "true label|false label".
    /// </summary>
    public class DeviceConfig_Value_v2 : DeviceConfig_Value, I_AVR_Streamable
    {
        public DataType DataType { get; set; }
        public string Expression { get; set; }

        public DeviceConfig_Value_v2()
        {
            DataType = ModbusApp2.DataType.Float32_IEEE754;
            // The default is a float with FromReversals(4, false, false), whose Positions are
            // {1,0,3,2}: the two bytes of each register are swapped and the registers keep their
            // order.
            Layout = Layout.FromReversals(DataTypes.GetByteCount(DataType), false, false);
        }

        /// <summary>
        /// The data type byte and the expression follow the base fields, in the order Load reads
        /// them.
        /// </summary>
        public override void Save(Stream stream)
        {
            base.Save(stream);
            AVR.WriteStream((byte)DataType, stream);
            AVR.WriteStream(Expression, stream);
        }

        public override void Load(Stream stream, uint preamble)
        {
            base.Load(stream, preamble);
            DataType = (DataType)AVR.LoadByte(stream);
            Expression = AVR.LoadString(stream);
        }

        public override void FillForm(ValueEditor win)
        {
            win.txtIndex.Text = JobIndex.ToString();
            win.txtName.Text = Name;

            win.cboDataType.Items.Clear();
            foreach (DataType type in Enum.GetValues(typeof(DataType)).Cast<DataType>())
            {
                win.cboDataType.Items.Add(type);
            }
            win.cboDataType.SelectedItem = DataType;

            if (DataType == DataType.Bit)
            {
                // For Bit, the offset is a bit number shown in decimal. For other types it is a
                // byte offset shown in hex.
                win.txtOffset.Text = Offset.ToString();
                if (Expression.Split('|').Length < 2)
                {
                    win.txtTrue.Text = "1";
                    win.txtFalse.Text = "0";
                }
                else
                {
                    win.txtTrue.Text = Expression.Split('|')[0];
                    win.txtFalse.Text = Expression.Split('|')[1];
                }
            }
            else
            {
                win.txtOffset.Text = Offset.ToString("X2");
            }
            // The layout decoded from Descriptor is passed first and the stored Layout second, in
            // this order.
            win.SetLayout(Layout.FromByte((byte)Descriptor, DataTypes.GetByteCount(DataType.Float32_IEEE754)));
            win.SetLayout(Layout);
            win.txtExpression.Text = Expression;
        }
        public override void LoadForm(ValueEditor win)
        {
            JobIndex = Int32.Parse(win.txtIndex.Text);
            Name = win.txtName.Text;


            DataType = (DataType)win.cboDataType.SelectedItem;

            if (DataType == DataType.Bit)
            {
                Offset = Int32.Parse(win.txtOffset.Text);
                // The labels are joined with '|'. A label that itself contains '|' shifts the
                // split, so true "A|B" with false "C" later shows "A" and "B".
                Expression = win.txtTrue.Text + "|" + win.txtFalse.Text;
            }
            else
            {
                Offset = Int32.Parse(win.txtOffset.Text, System.Globalization.NumberStyles.HexNumber);
                Expression = win.txtExpression.Text;
            }
            DataType = (DataType)win.cboDataType.SelectedItem;
            Layout = win.GetLayout();
        }



        public override DataType GetDataType()
        {
            return DataType;
        }

        /// <summary>
        /// For Bit, the label from ConvertBytesToValue is returned as it is. For numbers, "" and an
        /// empty expression pass through unchanged. Any evaluation error gives "".
        /// </summary>
        public override object FromBytes(byte[] data)
        {
            object val = base.FromBytes(data);
            if (DataType == DataType.Bit)
            {
                return val;
            }
            else
            {
                if (val is string && (string)val == "") return val;

                if (String.IsNullOrEmpty(Expression)) return val;
                try
                {
                    // Every variable x, not an x inside a function name such as Max, is replaced by
                    // the number in invariant culture. For example, "x*0.1" with 123 evaluates
                    // "123*0.1".
                    return new NCalc.Expression(System.Text.RegularExpressions.Regex.Replace(Expression, @"\bx\b", Convert.ToSingle(val).ToString(CultureInfo.InvariantCulture))).Evaluate();
                }
                catch
                {
                    return "";
                }
            }
        }

        /// <summary>
        /// Applies the same expression or labels to a value that has already been decoded. For Bit,
        /// val must be a boxed bool. The cast is outside any try, so another type throws here.
        /// </summary>
        public object PostprocessValue(object val)
        {
            if (DataType == DataType.Bit)
            {
                bool state = (bool)val;

                if (Expression.Split('|').Length < 2)
                {
                    return state ? "1" : "0";
                }
                else
                {
                    return state ? Expression.Split('|')[0] : Expression.Split('|')[1];
                }
            }
            else
            {
                if (val is string && (string)val == "") return val;

                if (String.IsNullOrEmpty(Expression)) return val;
                try
                {
                    return new NCalc.Expression(System.Text.RegularExpressions.Regex.Replace(Expression, @"\bx\b", Convert.ToSingle(val).ToString(CultureInfo.InvariantCulture))).Evaluate();
                }
                catch
                {
                    return "";
                }
            }
        }
        /// <summary>
        /// A Bit value shows its bit offset in decimal, and other types show their byte offset in
        /// hex.
        /// </summary>
        public override string ToString()
        {
            if (DataType == DataType.Bit)
                return Name + " [" + Offset + "]";
            else
                return Name + " [0x" + Offset.ToString("X2") + "]";
        }
    }

    /// <summary>
    /// A time window from From to To, stored as two DateTime values through the AVR helpers.
    /// </summary>
    public class DeviceConfig_Plan : I_AVR_Streamable
    {
        public DateTime From { get; set; }
        public DateTime To { get; set; }

        public void Save(Stream stream)
        {
            AVR.WriteStream(From, stream);
            AVR.WriteStream(To, stream);
        }
        public void Load(Stream stream, uint preamble)
        {
            From = AVR.LoadDateTime(stream);
            To = AVR.LoadDateTime(stream);
        }
    }

    /// <summary>
    /// Maps device byte order to little-endian order. Positions[i] is the index of the device byte
    /// that goes to little-endian position i, and Size is the number of bytes in use.
    /// </summary>
    public class Layout : I_AVR_Streamable
    {
        public int[] Positions { get; protected set; }
        public string CurrentValue { get; set; }
        public int Size { get; set; }
        /// <summary>
        /// A byte is reversed when the second position is higher than the first. For example,
        /// {0,1,2,3} is reversed and {1,0,3,2} is not.
        /// </summary>
        public bool ByteReversal { get { return Positions[1] > Positions[0]; } }
        public bool RegReversal { get { if (Positions.Length > 2) return Positions[0] > Positions[2]; else return false; } }

        /// <summary>
        /// Positions always has eight zeroed entries whatever the size, so any type up to 8 bytes
        /// fits.
        /// </summary>
        public Layout(int size)
        {
            Positions = new int[8];
            CurrentValue = null;
            Size = size;
        }
        public Layout(int[] order)
        {
            Size = order.Length;
            CurrentValue = null;
            // The given array is stored as it is, so later changes to the caller's array show
            // through.
            Positions = order;
        }
        /// <summary>
        /// Each pair is printed swapped. For example, {1,0,3,2} prints "0 1 2 3". Sizes other than
        /// 2, 4 and 8 throw NotImplementedException.
        /// </summary>
        public override string ToString()
        {
            string result = "";
            if (Size == 4)
            {
                result = string.Format("{1} {0} {3} {2}", Positions[0], Positions[1], Positions[2], Positions[3]);
            }
            else if (Size == 2)
            {
                result = string.Format("LSB MSB={1} {0}", Positions[0], Positions[1]);
            }
            else if (Size == 8)
            {
                result = string.Format("{1} {0} {3} {2} {5} {4} {7} {6}", Positions[0], Positions[1], Positions[2], Positions[3], Positions[4], Positions[5], Positions[6], Positions[7]);
            }
            else
                throw new NotImplementedException();
            return result + (string.IsNullOrEmpty(CurrentValue) ? "" : " -> " + CurrentValue);
        }
        /// <summary>
        /// Each character is a one-based digit. "2143" gives {1,0,3,2}, and a non-digit throws
        /// FormatException.
        /// </summary>
        public static Layout FromString(string text)
        {
            return new Layout(text.Length)
            {
                Positions = text.Select(x => Int32.Parse(x.ToString()) - 1).ToArray()
            };
        }
        /// <summary>
        /// Packs the first four positions into 2-bit fields, lowest first, so {1,0,3,2} gives 177
        /// (0xB1). Positions above 3 do not fit their field, so only layouts of up to four bytes
        /// with positions 0 to 3 round-trip.
        /// </summary>
        public byte ToByte()
        {
            int v = 0;
            for (int i = 0; i != 4; i++)
            {
                var pos = Positions[i];
                v += pos << (i * 2);
            }
            return (byte)v;
        }
        /// <summary>
        /// The inverse of ToByte. Positions 4 to 7 stay 0.
        /// </summary>
        public static Layout FromByte(byte value, int size)
        {
            Layout result = new Layout(size);
            int v = value & 0xFF;
            for (int i = 0; i != 4; i++)
            {
                result.Positions[i] = ((v >> (i * 2)) & 3);
            }
            return result;
        }

        /// <summary>
        /// Works on two-byte registers. Without revBytes the two bytes of each register are
        /// swapped, and revRegs fills the registers from the end. For size 4, (false,false) gives
        /// {1,0,3,2} and (true,false) gives {3,2,1,0}.
        /// </summary>
        public static Layout FromReversals(int size, bool revRegs, bool revBytes)
        {
            Layout result = new Layout(size);
            for (int i = 0; i < size; i += 2)
            {
                if (!revRegs)
                {
                    if (revBytes)
                    {
                        result.Positions[i] = i;
                        result.Positions[i + 1] = i + 1;
                    }
                    else
                    {
                        result.Positions[i] = i + 1;
                        result.Positions[i + 1] = i;
                    }
                }
                else
                {
                    if (revBytes)
                    {
                        result.Positions[size - 2 - i] = i;
                        result.Positions[size - 2 - i + 1] = i + 1;
                    }
                    else
                    {
                        result.Positions[size - 2 - i] = i + 1;
                        result.Positions[size - 2 - i + 1] = i;
                    }
                }
            }
            return result;
        }

        public override bool Equals(object obj)
        {
            // Only the first min(Size, other Size) positions are compared. If obj is not a Layout,
            // the cast yields null and the call throws.
            return Enumerable.Range(0, Math.Min(Size, (obj as Layout).Size)).All(x => (obj as Layout).Positions[x] == Positions[x]);
        }

        /// <summary>
        /// Picks device byte Positions[i] for each output slot i. Device bytes 12 34 56 78 with
        /// {1,0,3,2} give 34 12 78 56. On a big-endian host the result is reversed, so BitConverter
        /// still reads the same value.
        /// </summary>
        public byte[] OrderBytesToLittleEndian(byte[] devOrderedBytes)
        {
            // This check runs only in debug builds. Shorter input otherwise throws
            // IndexOutOfRangeException in the loop below.
            Debug.Assert(devOrderedBytes.Length == Size);
            byte[] orderedBytes = new byte[Size];

            for (int i = 0; i != Size; i++)
            {
                int j = Positions[i];
                orderedBytes[i] = devOrderedBytes[j];
            }
            return BitConverter.IsLittleEndian ? orderedBytes : orderedBytes.Reverse().ToArray();
        }
        /// <summary>
        /// Writes the size byte, then exactly Size positions as one byte each. Load reads them in
        /// the same order.
        /// </summary>
        public void Save(Stream stream)
        {
            AVR.WriteStream((byte)Size, stream);
            for (int i = 0; i < Size; i++)
            {
                AVR.WriteStream((byte)Positions[i], stream);
            }
        }
        public void Load(Stream stream, uint preamble)
        {
            Size = AVR.LoadByte(stream);
            // After loading, Positions has exactly Size entries rather than eight.
            Positions = new int[Size];
            for (int i = 0; i < Positions.Length; i++)
            {
                Positions[i] = AVR.LoadByte(stream);
            }
        }
    }
}
