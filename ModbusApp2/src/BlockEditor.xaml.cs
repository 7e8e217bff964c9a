/*
 * Dialog for editing one block of registers, coils or inputs. The constructor labels it in English
 * or Czech and hides the request-type row for older devices. On confirm, an optional
 * caller-supplied check runs first, then each numeric field is test-parsed. The dialog closes with
 * a true result only if all fields pass; the Back button closes it with false. The parsed numbers
 * are not kept; the handler only decides whether the dialog may close.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Globalization;

namespace ModbusApp2
{
    /// <summary>
    /// Interaction logic for BlockEditor.xaml
    /// </summary>
    public partial class BlockEditor : Window
    {
        public DataType ValueType { get; set; }
        /// <summary>
        /// Returning false keeps the dialog open without any message from this class; when null,
        /// only the parse checks apply.
        /// </summary>
        public Func<BlockEditor, bool> Validate { get; set; }
        public BlockEditor(uint deviceVersion)
        {
            InitializeComponent();
            if (Settings.language == ModbusApp2.Language.En)
            {
                Title = "Edit block of registers";
                lblSlaveDeviceIndex.Content = "Slave device index";
                lblDelayMs.Content = "Delay [ms]";
                lblFirstRegisterHex.Content = "First register/coil/input";
                lblNumberOfRegisters.Content = "Number of registers/coils/inputs";
                btnBack.Content = "Back";
                lblRegType.Content = "Request type";
            }else if (Settings.language == ModbusApp2.Language.Cs)
            {
                Title = "Editovat blok registrů";
                lblSlaveDeviceIndex.Content = "Index slave zařízení";
                lblDelayMs.Content = "Prodleva po vyčtení [ms]";
                lblFirstRegisterHex.Content = "První registr/coil/vstup";
                lblNumberOfRegisters.Content = "Počet registrů/coils/vstupů";
                btnBack.Content = "Zpět";
                lblRegType.Content = "Typ dotazu";
            }
            // For device version 0 or 1 the request-type row is hidden.
            if(deviceVersion < 2)
            {
                regTypeGrid.Visibility = Visibility.Collapsed;
            }
        }

        private void button_Click(object sender, RoutedEventArgs e)
        {
            if (Validate != null)
            {
                if (Validate(this) == false) return;
            }
            ushort dr;
            // Coil and input start addresses are plain decimal digits with no sign or spaces;
            // register addresses are hex. So "10" means 10 for a coil but 0x10 = 16 for a
            // register.
            if(((JobType)cboJobTypes.SelectedItem) == JobType.Coil || ((JobType)cboJobTypes.SelectedItem) == JobType.Input)
            {
                if(!ushort.TryParse(txtFrom.Text, NumberStyles.None, CultureInfo.InvariantCulture, out dr))
                {
                    MessageBox.Show(Settings.language == ModbusApp2.Language.En ? "Field \"First register\" must be a number" : "Pole \"První registr\" musí být číslo");
                    return;
                }
            }else
            {
                if (!ushort.TryParse(txtFrom.Text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out dr))
                {
                    MessageBox.Show(Settings.language == ModbusApp2.Language.En ? "Field \"First register\" must be a number in hexadecimal notation from 0000 to FFFF" : "Pole \"První registr\" musí být číslo v hexadecimálním zápisu od 0000 do FFFF");
                    return;
                }
            }
            // Count, timeout and delay reuse the scratch variable and must each fit in 0–65535, so
            // "70000" is rejected.
            if(!ushort.TryParse(txtCount.Text, out dr))
            {
                MessageBox.Show(Settings.language == ModbusApp2.Language.En ? "Field \"Number of registers\" must be a number" : "Pole \"Počet registrů\" musí být číslo");
                return;
            }
            
            if (!ushort.TryParse(txtTimeout.Text, out dr))
            {
                MessageBox.Show(Settings.language == ModbusApp2.Language.En ? "Field \"Timeout\" must be a number" : "Pole \"Timeout\" musí být číslo");
                return;
            }
            if (!ushort.TryParse(txtDelay.Text, out dr))
            {
                MessageBox.Show(Settings.language == ModbusApp2.Language.En ? "Field \"Delay\" must be a number" : "Pole \"Prodleva po vyčtení\" musí být číslo");
                return;
            }
            // Setting the result closes the dialog when it was shown modally.
            DialogResult = true;
        }

        private void button_Copy_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        /// <summary>
        /// The hex prefix label is shown only for register types, matching the hex parsing of the
        /// start address on confirm.
        /// </summary>
        private void cboJobTypes_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (((JobType)cboJobTypes.SelectedItem) == JobType.Coil || ((JobType)cboJobTypes.SelectedItem) == JobType.Input)
            {
                lblHexPrefix.Visibility = Visibility.Collapsed;
            }else
            {
                lblHexPrefix.Visibility = Visibility.Visible;
            }
        }

        
    }
}
