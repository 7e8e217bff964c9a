/*
 * Admin window whose controls stay hidden behind a password check, then let the user work directly
 * with the device through the shared Driver. The user can read and write RTC registers, get and
 * set two cursor values, and read and write SD and FeRAM byte ranges. The user can also issue
 * Modbus register reads and writes, compute and store a crystal trim, and send a hand-built framed
 * message over a raw transfer. The action handlers parse text boxes, call one Driver member and
 * show results as space-separated decimal bytes. Any parse or driver exception is caught and
 * reported only as "Error".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using ModbusDriver2;

namespace ModbusApp2
{
    /// <summary>
    /// Interaction logic for Admin.xaml
    /// </summary>
    public partial class Admin : Window
    {
        /// <summary>
        /// Must be assigned before any action button is used; if it is null, each handler's catch
        /// turns the exception into the "Error" box.
        /// </summary>
        public Driver Driver { get; set; }

        /// <summary>
        /// Starts with the password wall shown and the controls collapsed; only a matching password
        /// swaps them.
        /// </summary>
        public Admin()
        {
            InitializeComponent();
            wall.Visibility = Visibility.Visible;
            content.Visibility = Visibility.Collapsed;
        }

        private void button_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Driver.rtc.WriteReg(int.Parse(txtRTCReg.Text), int.Parse(txtRTCVal.Text));
            }
            catch
            {
                MessageBox.Show("Error");
            }
        }

        private void button_Copy_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                txtRTCVal.Text = Driver.rtc.ReadReg(int.Parse(txtRTCReg.Text)).ToString();
            }
            catch
            {
                MessageBox.Show("Error");
            }
        }

        private void button1_Click(object sender, RoutedEventArgs e)
        {
            // A wrong password does nothing: there is no else branch and no message.
            if(txtPassword.Password == "ADMIN_PASSWORD_PLACEHOLDER"){
                wall.Visibility = Visibility.Collapsed;
                content.Visibility = Visibility.Visible;
            }
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            try
            {
                // Both cursors are parsed before the call, so a bad value in either box stops the
                // call and neither cursor is written.
                Driver.SetCursors(uint.Parse(txtCurWr.Text), uint.Parse(txtCurRd.Text));
            }
            catch
            {
                MessageBox.Show("Error");
            }
        }

        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
            try
            {
                uint wr, rd;
                Driver.GetCursors(out wr, out rd);
                txtCurWr.Text = wr.ToString();
                txtCurRd.Text = rd.ToString();

            }
            catch
            {
                MessageBox.Show("Error");
            }
        }

        private void Button_Click_3(object sender, RoutedEventArgs e)
        {
            try
            {
                // Expects decimal bytes separated by single spaces, such as "1 2 255". A double
                // space yields an empty entry that byte.Parse rejects.
                byte[] data = txtSDData.Text.Split(' ').Select(x=>byte.Parse(x)).ToArray();
                Driver.sd.Write(uint.Parse(txtSDAddr.Text), data);
            }
            catch
            {
                MessageBox.Show("Error");
            }
        }

        private void Button_Click_4(object sender, RoutedEventArgs e)
        {
            try
            {
                var data = Driver.sd.Read(uint.Parse(txtSDAddr.Text), int.Parse(txtSDLen.Text));
                // Shows the result in the same space-separated decimal format the write handler
                // parses, so a read result can be edited and written back.
                txtSDData.Text = string.Join(" ", data.Select(x=>x.ToString()).ToArray());
            }
            catch
            {
                MessageBox.Show("Error");
            }
        }

        private void Button_Click_5(object sender, RoutedEventArgs e)
        {
            try
            {
                byte[] data = txtFERAMData.Text.Split(' ').Select(x => byte.Parse(x)).ToArray();
                Driver.feram.Write(int.Parse(txtFERAMAddr.Text), data);
            }
            catch
            {
                MessageBox.Show("Error");
            }
        }

        private void Button_Click_6(object sender, RoutedEventArgs e)
        {
            try
            {
                var data = Driver.feram.Read(int.Parse(txtFERAMAddr.Text), int.Parse(txtFERAMLen.Text));
                txtFERAMData.Text = string.Join(" ", data.Select(x=>x.ToString()).ToArray());
            }
            catch
            {
                MessageBox.Show("Error");
            }
        }

        private void txtRTCReg_Copy_TextChanged(object sender, TextChangedEventArgs e)
        {

        }

        private void btnCrystalCalib_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var xf = double.Parse(txtCrystalFreq.Text);
                // Offset is the frequency error in Hz times 60. For example, 32767.5 Hz gives
                // (32768 - 32767.5) * 60 = 30.
                var offset = (32768.0 - xf) * 60;
                // Bit 7 of reg0 marks the sign: it is 128 when the crystal is at or below 32768 Hz
                // (offset >= 0) and 0 when the crystal is faster.
                byte reg0 = (byte)((offset < 0.0) ? 0: 128);
                bool fsel;
                byte fine;
                // Offsets beyond ±254 take the coarse path and set fsel. For 32760 Hz, offset 480
                // gives round(480/60/128/2) = 0. For 32767.5 Hz, offset 30 takes the fine path:
                // fine = 15 and reg0 = 128|15 = 143.
                if (Math.Abs(offset) > 254.0)
                {
                    fsel = true;
                    fine = (byte) Math.Round(Math.Min(127, Math.Abs(offset) / 60 / 128 / 2));
                }
                else
                {
                    fsel = false;
                    fine =(byte) Math.Round(Math.Min(127, Math.Abs(offset) / 2));
                }
                // Fine is capped at 127, so it fits in bits 0–6 and never touches the sign bit.
                reg0 |= fine;
                if(MessageBox.Show(String.Format("Budou zapsány následující hodnoty:\r\nRegistr 0x08 := {0}\r\nRegistr 0x07{{bit 2 CRSTRIM}} := {1}",reg0,fsel?1u:0u),"Potvrďte",MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    // Stores the flag as 255 or 0 at FeRAM address 1998 and reg0 at 1999, only
                    // after the user confirms. The closing message asks for the datalogger to be
                    // switched off and on.
                    Driver.feram.Write(1998, new byte[1] { fsel ? (byte)255u : (byte)0u });
                    Driver.feram.Write(1999, new byte[1] { reg0 });
                    MessageBox.Show("Zapsáno. Vypni a zapni datalogger");
                }
            }
            catch
            {
                MessageBox.Show("Error");
            }
        }

        private void Button_Click_7(object sender, RoutedEventArgs e)
        {
            try
            {
                // Slave and start address are parsed as byte, so addresses above 255 fail. The
                // timeout is fixed at 1000, and the checkbox picks holding registers.
                var data = Driver.modbus.ReadReg(byte.Parse(txtModbusSlave.Text), byte.Parse(txtModbusAddr.Text), int.Parse(txtModbusLen.Text), int.Parse(txtModbusBaud.Text),1000, chkHoldingReg.IsChecked == true);
                txtModbusData.Text = string.Join(" ", data.Select(x => x.ToString()).ToArray());
            }
            catch
            {
                MessageBox.Show("Error");
            }
        }

        private void Button_Click_9(object sender, RoutedEventArgs e)
        {
            try
            {
                // The data box holds bytes as Read fills it; each two bytes, high byte first, make
                // one register. An odd byte count throws and shows "Error".
                var data = txtModbusData.Text.Split(' ').Select(x => byte.Parse(x)).ToArray();
                // For example, "1 2 3 4" becomes registers 0x0102 = 258 and 0x0304 = 772.
                var regs = Enumerable.Range(0, (data.Length + 1) / 2).Select(i => (uint)(data[2 * i] << 8 | data[2 * i + 1])).ToArray();
                // A false return from the driver shows the same "Error" as an exception.
                if (!Driver.modbus.WriteRegMultiple(byte.Parse(txtModbusSlave.Text), byte.Parse(txtModbusAddr.Text), regs, int.Parse(txtModbusBaud.Text), 1000))
                    MessageBox.Show("Error");
            }
            catch
            {
                MessageBox.Show("Error");
            }
        }

        private void txtPassword_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // Enter in the password box runs the same check as the button; the handler ignores
                // its arguments, so nulls are passed.
                button1_Click(null, null);
            }
        }

        /// <summary>
        /// Sequence byte placed in each frame. It is incremented as the frame is built, so it
        /// advances even when the transfer then fails.
        /// </summary>
        byte spinelSig = 0;
        private void Button_Click_8(object sender, RoutedEventArgs e)
        {
            try
            {
                var adr = byte.Parse(txtSpinelAdr.Text);
                // Unlike the other byte boxes, repeated spaces are tolerated here because empty
                // entries are removed.
                var payload = txtSpinelPayload.Text.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries).Select(x => byte.Parse(x)).ToArray();

                List<byte> data = new List<byte>();
                data.Add(0x2A);
                data.Add(0x61);
                // The length counts address, sequence, checksum and end byte plus the payload. A
                // 2-byte payload gives 6, sent big-endian as 0x00 0x06.
                var msgLen = 4 + payload.Length;
                data.Add((byte)((msgLen >> 8) & 0xFF));
                data.Add((byte)(msgLen & 0xFF));
                data.Add(adr);
                data.Add(spinelSig++);
                data.AddRange(payload);
                int checksum = 0;
                for(int i=0;i<data.Count;i++)
                {
                    checksum += data[i];
                }
                // Checksum is 255 minus the byte sum mod 256 of everything before it. For address
                // 1, sequence 0 and no payload: 0x2A+0x61+0+4+1+0 = 144, so the checksum is 111.
                checksum = 0xFF - (checksum % 256);
                data.Add((byte)checksum);
                data.Add(0x0D);   

                // The frame length is cast to byte, so a frame longer than 255 bytes would pass a
                // truncated count. Bad input or a driver failure shows "Error".
                var res = Driver.modbus.TransferRaw(0x00, data.ToArray(), (byte)data.Count, int.Parse(txtSpinelBaud.Text),1500);
                txtSpinelResponse.Text =string.Join(" ", res.Select(x => x.ToString()));
            }
            catch
            {
                MessageBox.Show("Error");
            }
        }

    }
}
