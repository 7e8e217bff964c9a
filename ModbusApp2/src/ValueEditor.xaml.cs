/*
 * A WPF dialog that edits one value inside a Modbus slave's register, coil or input block, checks
 * it against that block and can test-read it from the device. The constructor copies the block's
 * address and count into working fields and sets the captions in the selected language. Changing
 * the data type switches the form between bit mode and register mode and drops any bytes read
 * earlier. The Read button runs Validate, fetches data through driver, keeps this value's bytes in
 * recBytes and calls RefreshTestBox, which decodes them with the layout, the type conversion and
 * an NCalc expression. OK runs Validate again, writes the working range back to the block and
 * closes with true; Back closes with false.
 */
using ModbusDriver2;
using NCalc;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Navigation;
using System.Diagnostics;
using System.Globalization;

namespace ModbusApp2 {
    public partial class ValueEditor : Window {

        /// <summary>
        /// Has the same signature as GetJobParams, so that method can be used wherever this
        /// delegate type is expected.
        /// </summary>
        public delegate bool GetJobParamsDelegate(int blockindex, out byte slave, out int regstart, out int regcnt, out int baudrate, out bool holdingReg);

        /// <summary>
        /// The block being edited and its slave; the block's RegisterAddress and RegisterCount are
        /// written only when the dialog is accepted.
        /// </summary>
        DeviceConfig_Job parentJob;
        DeviceConfig_Slave parentSlave;
        /// <summary>
        /// Working copy of the block's register range, taken in the constructor and written back to
        /// parentJob by the OK handler; register reads and validation use these values.
        /// </summary>
        int workRegStart, workRegCount;

        /// <summary>
        /// Must be assigned by the caller before the Read button is used, since the test read calls
        /// driver.modbus directly.
        /// </summary>
        internal ModbusDriver2.Driver driver;
        /// <summary>
        /// Filled by GetJobParams at each test read; Parity and Stopbits come from the constructor
        /// and are passed to every transfer.
        /// </summary>
        internal byte Slave;
        internal int RegStart;
        internal int Baudrate;
        internal byte Parity;
        internal byte Stopbits;
        internal bool HoldingReg;
        /// <summary>
        /// Data bytes from the last successful test read, already cut down to the value being
        /// edited; null when nothing valid has been read or the data type has changed since.
        /// </summary>
        private byte[] recBytes;

        /// <summary>
        /// Copies the block range into the working fields before InitializeComponent, then sets
        /// every caption either in English or in the other language, according to
        /// Settings.language.
        /// </summary>
        public ValueEditor(DeviceConfig_Job parentJob, DeviceConfig_Slave parentSlave, int baudrate, byte parity, byte stopbits)
        {
            this.parentJob = parentJob;
            workRegStart = parentJob.RegisterAddress;
            workRegCount = parentJob.RegisterCount;
            this.parentSlave = parentSlave;
            Baudrate = baudrate;
            Parity = parity;
            Stopbits = stopbits;
            InitializeComponent();

            this.Title = Settings.language== ModbusApp2.Language.En ? "Edit value" : "Editovat vyčítanou hodnotu";
            lblAddressHex.Content = Settings.language == ModbusApp2.Language.En ? "Address (hex)" : "Adresa (hex)";
            lblBlockIndex.Content = Settings.language == ModbusApp2.Language.En ? "Block index" : "Index bloku";
            lblName.Content = Settings.language == ModbusApp2.Language.En ? "Name" : "Název";
            lblType.Content = Settings.language == ModbusApp2.Language.En ? "Type" : "Typ";
            btnBack.Content = Settings.language == ModbusApp2.Language.En ? "Back" : "Zpět";
            btnTest.Content = Settings.language == ModbusApp2.Language.En ? "Read" : "Vyčíst";
            lblExpr.Content = Settings.language == ModbusApp2.Language.En ? "Expression (with variable x)" : "Výpočet (s proměnnou x)";
            chkReverseRegisters.Content = Settings.Translate("Reverse ord.of regs");
            chkReverseBytes.Content = Settings.Translate("Reverse ord.of bytes in reg");
            byteOrderingTooltip.ToolTip = Settings.Translate("Normal byte ordering from least significant is \"Reg0-LSB Reg0-MSB Reg1-LSB Reg1-MSB...\". You can reverse register precedence or LSB/MSB precedence or both");
            lblValueText.Content = Settings.Translate("Text for value");
            lblTrueValueText.Content = Settings.Translate("Active") + ":";
            lblFalseValueText.Content = Settings.Translate("Inactive") + ":";
            txbReadoutRaw.Text = Settings.Translate("You can read value from the device by pressing Read");
            label_Copy1.Content = Settings.Translate("Ordering of bytes");
        }

        /// <summary>
        /// Ignores blockindex and describes the single parent block: slave address, working range
        /// and baud rate. A plain DeviceConfig_Job counts as holding registers, a
        /// DeviceConfig_Job_v2 only when its Type is HoldingReg, and any other subclass throws. It
        /// returns true whenever it does not throw, so the callers' failure branches are not
        /// reached through it.
        /// </summary>
        bool GetJobParams(int blockindex, out byte slave, out int regstart, out int regcnt, out int baudrate, out bool holdingReg) {
            slave = (byte)parentSlave.Address;
            regstart = workRegStart;
            regcnt = workRegCount;
            baudrate = Baudrate;
            if (parentJob.GetType() == typeof(DeviceConfig_Job)) {
                holdingReg = true;
            }else if (parentJob.GetType() == typeof(DeviceConfig_Job_v2)) {
                holdingReg = (parentJob as DeviceConfig_Job_v2).Type == JobType.HoldingReg;
            }else
                throw new NotImplementedException();

            return true;
        }

        /// <summary>
        /// Replaces the working range that the OK handler will copy into the block.
        /// </summary>
        void SetJobRegisterRange(int regstart, int regcnt) {
            this.workRegStart = regstart;
            this.workRegCount = regcnt;
        }

        /// <summary>
        /// Clears the last read bytes so they are not decoded under a different selection.
        /// </summary>
        private void CboType_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            recBytes = null;
        }

        

        /// <summary>
        /// OK handler: the working range is copied to the block and the dialog closed with true
        /// only after Validate passes; a failed check leaves the block unchanged and the dialog
        /// open.
        /// </summary>
        private void button_Click(object sender, RoutedEventArgs e) {
            if (!Validate()) {
                return;
            }
            parentJob.RegisterAddress = workRegStart;
            parentJob.RegisterCount = workRegCount;
            this.DialogResult = true;
        }

        /// <summary>
        /// Checks the form against the parent block and shows a message for the first problem
        /// found. Bit values need a Coil or Input block and a decimal index; other types need a
        /// register block and a hex address. The two branches exclude each other, so once Validate
        /// passes, a Bit value always sits in a coil or input block and every other type in a
        /// register block.
        /// </summary>
        private bool Validate() {
            switch ((DataType)cboDataType.SelectedItem) {
                // Example: a block at address 10 with count 16 accepts bit indices 10 through 25;
                // NumberStyles.None rejects signs, spaces and hex letters.
                case DataType.Bit:
                    if ((parentJob as DeviceConfig_Job_v2).Type != JobType.Coil && (parentJob as DeviceConfig_Job_v2).Type != JobType.Input) {
                        MessageBox.Show(Settings.Translate("Parent block doesn't support this type of value. Reconfigure the parent block to either Coil or Input request type."));
                        return false;
                    }
                    ushort bitofs;
                    if (!ushort.TryParse(txtOffset.Text, NumberStyles.None, CultureInfo.InvariantCulture, out bitofs)) {
                        MessageBox.Show(Settings.language == ModbusApp2.Language.En ? "Field \"Address\" must be a number" : "Pole \"Adresa\" musí být číslo");
                        return false;
                    }
                    if (bitofs < parentJob.RegisterAddress || bitofs >= parentJob.RegisterAddress + parentJob.RegisterCount) {
                        MessageBox.Show(Settings.Translate("The specified index isn't covered by parent block"));
                        return false;
                    }
                    return true;
                default:
                    if ((parentJob as DeviceConfig_Job_v2).Type == JobType.Coil || (parentJob as DeviceConfig_Job_v2).Type == JobType.Input) {
                        MessageBox.Show(Settings.Translate("Parent block doesn't support this type of value. Reconfigure the parent block to either Holding register or Input register."));
                        return false;
                    }
                    ushort offset;
                    // HexNumber accepts 0 to FFFF without a 0x prefix; anything larger fails the
                    // ushort parse.
                    if (!ushort.TryParse(txtOffset.Text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out offset)) {
                        MessageBox.Show(Settings.language == ModbusApp2.Language.En ? "Field \"Address\" must be a number in hexadecimal notation from 0000 to FFFF" : "Pole \"Adresa\" musí být číslo v hexadecimálním zápisu od 0000 do FFFF");
                        return false;
                    }

                    int blockind = int.Parse(txtIndex.Text);
                    int regaddr = int.Parse(txtOffset.Text, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                    // Registers the value needs, two bytes each: a four-byte type needs two
                    // registers.
                    int regcnt = DataTypes.GetByteCount((DataType)cboDataType.SelectedItem) / 2;
                    byte slaveAddress;
                    int blockStart, blockCnt;
                    int blockBaud;
                    bool blockHoldingReg;

                    if (!GetJobParams(blockind, out slaveAddress, out blockStart, out blockCnt, out blockBaud, out blockHoldingReg)) {
                        MessageBox.Show(Settings.language == ModbusApp2.Language.En ? "Block of index " + blockind + " doesn't exist" : "Blok s indexem " + blockind + " neexistuje");
                        return false;
                    }

                    // Example: block 0x0F with count 3 covers 0x0F to 0x11, so a two-register
                    // value at 0x10 passes (0x12 <= 0x12) but one at 0x11 fails.
                    if (!RegistersInBlock(regaddr, regcnt, blockStart, blockCnt)) {
                        // Placeholder 0, the block index, is passed but used by neither text; the
                        // end addresses shown are inclusive, hence the minus one.
                        MessageBox.Show(string.Format(Settings.language == ModbusApp2.Language.En ? "Parent block, spanning from 0x{1:X4} to 0x{2:X4}, doesn't cover registers for the specified value (from 0x{3:X4} to 0x{4:X4})." : "Nadřazený blok, rozkládající se od 0x{1:X4} do 0x{2:X4}, nepokrývá registry pro zadanou hodnotu (od 0x{3:X4} do 0x{4:X4}).", blockind,
                            blockStart, blockStart + blockCnt - 1, regaddr, regaddr + regcnt - 1), "", MessageBoxButton.OK);

                        return false;
                    }

                    return true;
            }
        }

        /// <summary>
        /// Half-open containment test: the value's range [regStart, regStart+regCnt) must lie
        /// inside [blockStart, blockStart+blockCnt).
        /// </summary>
        bool RegistersInBlock(int regStart, int regCnt, int blockStart, int blockCnt) {
            bool ok1 = regStart >= blockStart;
            bool ok2 = regStart + regCnt <= blockStart + blockCnt;
            return ok1 && ok2;
        }

        /// <summary>
        /// Cancel handler: closes the dialog with false, leaving the block unchanged.
        /// </summary>
        private void button_Copy_Click(object sender, RoutedEventArgs e) {
            this.DialogResult = false;
        }


        /// <summary>
        /// Loads the two reversal checkboxes from a stored layout; byte reversal is read for
        /// layouts of two or more positions and register reversal only for four or more, since a
        /// single register has no register order.
        /// </summary>
        internal void SetLayout(Layout layout) {
            if (layout.Positions.Length >= 2) {
                chkReverseBytes.IsChecked = layout.ByteReversal;
            }
            if (layout.Positions.Length >= 4) {
                chkReverseRegisters.IsChecked = layout.RegReversal;
            }
        }

        /// <summary>
        /// Takes four bytes at index and reorders them so that result position i holds source byte
        /// layout[i]-'0', then reads them as least significant byte first. Example: layout "1032"
        /// turns b0 b1 b2 b3 into b1 b0 b3 b2. The layout is expected to be four digits from 0 to
        /// 3.
        /// </summary>
        public static float GetFloat(string layout, byte[] data, int index) {
            if (data.Length < index + 4)
                throw new Exception("Error converting float");

            byte[] rawFloat = data.Skip(index).Take(4).ToArray();
            byte[] sortedFloat = new byte[4];
            for (int i = 0, l = layout.Length; i < l; i++) {
                int srcIndex = layout[i] - '0';
                sortedFloat[i] = rawFloat[srcIndex];
            }
            // BitConverter uses host byte order, so on a big-endian host the LSB-first bytes are
            // reversed before conversion.
            if (BitConverter.IsLittleEndian)
                return BitConverter.ToSingle(sortedFloat, 0);
            else
                return BitConverter.ToSingle(sortedFloat.Reverse().ToArray(), 0);
        }

        /// <summary>
        /// For Bit values the layout is an identity over the coil bytes, one position per eight
        /// bits: a count of 10 gives 9/8+1 = 2 positions, [0, 1]. Other types build the layout from
        /// the byte count and both checkboxes.
        /// </summary>
        internal Layout GetLayout() {
            if ((DataType)cboDataType.SelectedItem == DataType.Bit)
                return new Layout(Enumerable.Range(0, (parentJob.RegisterCount - 1) / 8 + 1).ToArray());
            int byteCount = DataTypes.GetByteCount((DataType)cboDataType.SelectedItem);
            return Layout.FromReversals(byteCount,
                chkReverseRegisters.IsChecked == true,
                chkReverseBytes.IsChecked == true);
        }

        void addLayout(Layout layout) {
        }


        /// <summary>
        /// Read button: validates, fetches the block from the device, keeps this value's bytes in
        /// recBytes and refreshes the preview; a failed or short transfer clears recBytes and shows
        /// a message.
        /// </summary>
        private void button1_Click(object sender, RoutedEventArgs e) {
            if (!Validate())
                return;

            // GetJobParams ignores the index, so zero only fills the argument.
            int blockindex = 0;

            int totalRegCnt;
            // This parse follows Validate, which has already accepted the hex address. A Bit's
            // decimal index, read here as hex, can pass 0xFFFF, so it is parsed as an int; the coil
            // and input branch does not use it.
            int offset = int.Parse(txtOffset.Text, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            // Fills the Slave, RegStart, Baudrate and HoldingReg fields used by the transfer
            // below.
            if (!GetJobParams(blockindex, out this.Slave, out this.RegStart, out totalRegCnt, out this.Baudrate, out this.HoldingReg)){
                MessageBox.Show(Settings.language == ModbusApp2.Language.En ? "Block cannot be read. Check the block's parameters and bus parameters" : "Nelze vyčíst blok. Zkontrolujte nastavení");
                return;
            }

            var jobv2 = parentJob as DeviceConfig_Job_v2;
            // Coils and inputs are fetched with a hand-built Modbus RTU frame: slave, function,
            // then start address and count, each high byte first.
            if (jobv2.Type == JobType.Coil || jobv2.Type == JobType.Input) {
                DeviceConfig_Value_v2 reg = new DeviceConfig_Value_v2();
                reg.LoadForm(this);

                // Coil data is packed eight per byte: 10 coils need 9/8+1 = 2 bytes.
                int byteCount = ((jobv2.RegisterCount - 1) /8 + 1);
                byte jobType = jobv2.Type == JobType.Coil ? (byte)ModbusFunction.ReadCoilStatus : (byte)ModbusFunction.ReadInputStatus;
                List<byte> request = new List<byte>(new byte[]{ 
                    Slave, 
                    jobType, 
                    (byte)(jobv2.RegisterAddress >> 8), 
                    (byte)(jobv2.RegisterAddress & 255), 
                    (byte)(jobv2.RegisterCount >> 8), 
                    (byte)(jobv2.RegisterCount & 255) });
                // The CRC covers the six header bytes and is appended low byte first, as Modbus
                // RTU sends it.
                ushort crc = ModbusCRC.crc(request.ToArray());
                request.Add((byte)(crc & 255));
                request.Add((byte)(crc >> 8));

                // The expected reply is slave, function, byte count, the data bytes and a two-byte
                // CRC, so 5 + byteCount bytes; the same length is checked below.
                byte[] response = driver.modbus.TransferRaw(Slave, request.ToArray(), (byte)request.Count, Baudrate, 2000, Parity, Stopbits, (byte)(5 + byteCount));
                if (response != null && response.Length >= 5 + byteCount) {
                    // Skipping the three header bytes leaves only the coil data for
                    // RefreshTestBox.
                    recBytes = response.Skip(3).Take(byteCount).ToArray();
                    RefreshTestBox();
                } else {
                    recBytes = null;
                    MessageBox.Show(Settings.language == ModbusApp2.Language.En ? @"Datalogger cannot read the slave value. Check that the slave is connected. Also check that register block is set up correctly" : @"Datalogger nemůže vyčíst hodnotu ze zařízení. Zkontrolujte, zda je zařízení připojené. Zároveň zkontrolujte, zda je správně nastaven vyčítaný blok registrů");
                }

            } else {
                int byteCount = DataTypes.GetByteCount((DataType)cboDataType.SelectedItem);
                // Register branch: the whole working range is read, and the reply must hold
                // exactly two bytes per register before it is sliced.
                recBytes = driver.modbus.ReadReg(Slave, (uint)workRegStart, workRegCount, Baudrate, 2000, HoldingReg, Parity, Stopbits);
                if (recBytes == null || recBytes.Length != workRegCount * 2) {
                    recBytes = null;
                    MessageBox.Show(Settings.language == ModbusApp2.Language.En ? @"Datalogger cannot read the slave value. Check that the slave is connected. Also check that register block is set up correctly" : @"Datalogger nemůže vyčíst hodnotu ze zařízení. Zkontrolujte, zda je zařízení připojené. Zároveň zkontrolujte, zda je správně nastaven vyčítaný blok registrů");
                } else {
                    // Example: a range starting at 0x100 and a four-byte value at 0x102 skips 2*2
                    // = 4 bytes and keeps the next 4.
                    recBytes = recBytes.Skip((offset - workRegStart) * 2).Take(byteCount).ToArray();
                    RefreshTestBox();
                }
            }
        }

        /// <summary>
        /// Parses txtLayout as expectedPositionCount space-separated integers, each from 0 to
        /// expectedPositionCount-1 and each used once; on any failure it shows a message and
        /// returns false with order set to null.
        /// </summary>
        private bool GetCustomByteOrder(int expectedPositionCount, out int[] order) {
            // Takes the non-English text first and the English one second.
            Action<string, string> errorHandler = (cz, en) => {
                MessageBox.Show((Settings.language == ModbusApp2.Language.En ? en : cz), "", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            };
            string[] fields = txtLayout.Text.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
            if (fields.Length != expectedPositionCount) {
                string cz = "Pořadí bytů: Je očekáváno " + expectedPositionCount + " čísel, oddělených mezerou";
                string en = "Byte order: Expected " + expectedPositionCount + " numbers, separated by a blank space";
                errorHandler(cz, en);
                order = null;
                return false;
            }
            int[] numbers = null;
            try {
                numbers = fields.Select(x => int.Parse(x)).ToArray();
            } catch {
                string cz = "Pořadí bytů: Ne všechny pozice lze převést na číslo";
                string en = "Byte order: Not all positions can be converted to a number";
                errorHandler(cz, en);
                order = null;
                return false;
            }
            for (int i = 0; i < numbers.Length; i++) {
                if (numbers[i] < 0 || numbers[i] >= expectedPositionCount) {
                    string cz = "Pořadí bytů: Některé z čísel není v rozsahu 0-7";
                    string en = "Byte order: Some of the numbers is not in range 0-7";
                    errorHandler(cz, en);
                    order = null;
                    return false;
                }
            }
            // Intersect yields distinct values, so a duplicate drops the count below the expected
            // one and is rejected; out-of-range numbers were already refused above.
            if (Enumerable.Range(0, expectedPositionCount).Intersect(numbers).Count() != expectedPositionCount) {
                string cz = "Pořadí bytů: Každé z čísel 0-" + (expectedPositionCount - 1) + " musí být použito právě jednou";
                string en = "Byte order: Every number from range 0-" + (expectedPositionCount - 1) + " must be used once";
                errorHandler(cz, en);
                order = null;
                return false;
            }
            // Swaps each adjacent pair of the accepted positions: "0 1 2 3" gives [1, 0, 3, 2].
            // The loop reads numbers[i + 1], so it expects an even count.
            order = new int[numbers.Length];
            for (int i = 0; i < numbers.Length; i += 2) {
                order[i + 1] = numbers[i];
                order[i] = numbers[i + 1];
            }
            return true;
        }

        /// <summary>
        /// Shows the raw data, the ordered bytes, the converted value and the expression result for
        /// recBytes; when recBytes is null nothing is updated.
        /// </summary>
        private void RefreshTestBox() {
            if (recBytes != null) {
                if((parentJob as DeviceConfig_Job_v2).Type== JobType.Coil || (parentJob as DeviceConfig_Job_v2).Type == JobType.Input) {

                    var measureRecord = new StringBuilder();
                    measureRecord.Append(Settings.Translate("Received bytes: "));
                    measureRecord.AppendLine(String.Join(" ", recBytes.Select(x => "0x" + x.ToString("X2")) ));
                    txbReadoutRaw.Text = measureRecord.ToString();

                    // The bit's address is absolute; the bytes read start at the block's first address.
                    int offset = int.Parse(txtOffset.Text) - parentJob.RegisterAddress;
                    // Bits are packed least significant first within each byte: offset 11 reads
                    // byte 1 with mask 0x08.
                    bool state = (recBytes[offset / 8] & (1 << (offset % 8) )) != 0;
                    txbReadoutOrdered.Text = Settings.Translate("Bit value: ") + (state ? "1" : "0") + " (" + (state ? txtTrue.Text : txtFalse.Text) + ")";
                } else {
                    // Register data comes as two bytes per register; the assert checks this only
                    // in debug builds.
                    Debug.Assert(recBytes.Length % 2 == 0);

                    var measureRecord = new StringBuilder();
                    measureRecord.Append((Settings.language == ModbusApp2.Language.En ? "Register values" : "Obsah registrů") + ": ");
                    for (int i = 0; i < recBytes.Length; i += 2) {
                        // Each register is shown with its first received byte as the high byte,
                        // the Modbus word order.
                        UInt16 iVal = (UInt16)(recBytes[i] << 8 | recBytes[i + 1]);
                        measureRecord.Append("0x");
                        measureRecord.Append(iVal.ToString("X4"));
                        measureRecord.Append(" ");
                    }
                    txbReadoutRaw.Text = measureRecord.ToString();
                    if ((DataType)cboDataType.SelectedItem != DataType.Bit) {
                        // Reorders the raw register bytes according to the current checkboxes; the
                        // result is shown as least significant byte first.
                        byte[] orderedBytes = GetLayout().OrderBytesToLittleEndian(recBytes);

                        txbReadoutOrdered.Text = (Settings.language == ModbusApp2.Language.En ? "Bytes after ordering (LSB->MSB)" : "Byty po seřazení (LSB->MSB)") + ": " + ByteListToString(orderedBytes);

                        // A temporary value definition, filled from this form, is passed with the
                        // ordered bytes to ConvertBytesToValue, and the result is shown as a
                        // float.
                        DeviceConfig_Value_v2 val = new DeviceConfig_Value_v2();
                        val.LoadForm(this);
                        var result = Convert.ToSingle(DataTypes.ConvertBytesToValue(val, orderedBytes));
                        txbReadoutValue.Text = (Settings.language == ModbusApp2.Language.En ? "Value" : "Hodnota") + ": " + result.ToString();

                        string expr = txtExpression.Text;
                        // An empty expression stands for x, so its result equals the converted
                        // value.
                        if (string.IsNullOrEmpty(expr))
                            expr = "x";
                        try {
                            // Every variable x in the expression, not an x inside a function name,
                            // is replaced with the value text. The invariant culture keeps the
                            // decimal point a period, which NCalc parses.
                            NCalc.Expression ex = new NCalc.Expression(System.Text.RegularExpressions.Regex.Replace(expr, @"\bx\b", result.ToString(CultureInfo.InvariantCulture)));
                            //evaluate the expression
                            txbReadoutExpression.Text = (Settings.language == ModbusApp2.Language.En ? "Expression result" : "Výsledek výpočtu") + ": " + ex.Evaluate().ToString();
                        } catch {
                            // Any parse or evaluation error ends here and shows an error text
                            // instead of propagating.
                            txbReadoutExpression.Text = Settings.language == ModbusApp2.Language.En ? "Expression result: Error" : "Výsledek výpočtu: Chyba";
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Formats bytes as two-digit hex with a 0x prefix, separated by spaces, for example "0x0A
        /// 0xFF".
        /// </summary>
        private string ByteListToString(byte[] orderedBytes) {
            return String.Join(" ", orderedBytes.Select(x => "0x" + x.ToString("X2")).ToArray() );
        }

        private void cboType_SelectionChanged_1(object sender, SelectionChangedEventArgs e) {

        }

        /// <summary>
        /// Switches the form between bit mode (index field, active/inactive texts) and register
        /// mode (hex address, byte ordering, expression) and drops read bytes sized for the
        /// previous type.
        /// </summary>
        private void cboDataType_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            recBytes = null;
            if (cboDataType.SelectedItem != null) {
                if ((DataType)cboDataType.SelectedItem == DataType.Bit) {
                    ordering.Visibility = Visibility.Collapsed;
                    expr.Visibility = Visibility.Collapsed;
                    lblHexPrefix.Visibility = Visibility.Collapsed;
                    trueFalseLabels.Visibility = Visibility.Visible;
                    lblAddressHex.Content = (Settings.language == ModbusApp2.Language.En ? "Bit index [First=0]" : "Index bitu [První=0]");
                }else {
                    ordering.Visibility = Visibility.Visible;
                    expr.Visibility = Visibility.Visible;
                    lblHexPrefix.Visibility = Visibility.Visible;
                    trueFalseLabels.Visibility = Visibility.Collapsed;
                    lblAddressHex.Content = (Settings.language == ModbusApp2.Language.En ? "Address (hex)" : "Adresa (hex)");
                }
                // No removed item means there was no earlier selection, so the address field is
                // cleared only on the first selection, not when switching types.
                if (e.RemovedItems.Count == 0) {
                    txtOffset.Text = "";
                }
            }
        }

        /// <summary>
        /// Shows the sender's tooltip text in a message box; the sender is expected to be a
        /// FrameworkElement with a tooltip set.
        /// </summary>
        private void Image_MouseDown(object sender, MouseButtonEventArgs e) {
            MessageBox.Show((sender as FrameworkElement).ToolTip.ToString(), "Info", MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }

        /// <summary>
        /// Opens the byte-ordering window modally, filled with a fixed order array.
        /// </summary>
        private void BytesOrdering_RequestNavigate(object sender, RequestNavigateEventArgs e) {
            ByteOrderingWin win = new ByteOrderingWin();
            win.Fill(new int[] { 3, 1, 0, 2 });
            win.ShowDialog();
        }


        /// <summary>
        /// Shows the sender's tooltip in a message box, the same way Image_MouseDown does.
        /// </summary>
        private void readRecordsTooltip_MouseDown(object sender, MouseButtonEventArgs e) {
            MessageBox.Show((sender as FrameworkElement).ToolTip.ToString(), "Info", MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }
    }
}
