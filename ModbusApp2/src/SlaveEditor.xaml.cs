/*
 * A modal window for one slave device whose captions are set in English or Czech from
 * Settings.language when it is built. OK closes with DialogResult true only for a valid address,
 * and Back closes with false.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace ModbusApp2
{
    /// <summary>
    /// Interaction logic for SlaveEditor.xaml
    /// </summary>
    public partial class SlaveEditor : Window
    {
        public SlaveEditor()
        {
            InitializeComponent();
            // Any language other than En gets the Czech text, here and in the lines below.
            this.Title = Settings.language == ModbusApp2.Language.En ? "Edit slave device" : "Editovat slave zařízení";
            this.lblAddress.Content = Settings.language == ModbusApp2.Language.En ? "Address (dec):" : "Adresa (dec):";
            this.lblName.Content = Settings.language == ModbusApp2.Language.En ? "Name:" : "Název:";
            this.btnBack.Content = Settings.language == ModbusApp2.Language.En ? "Back" : "Zpět";
            this.chkUse.Content = Settings.language == ModbusApp2.Language.En ? "Use this device" : "Používat toto zařízení";
        }

        /// <summary>
        /// byte.TryParse accepts 0 to 255 in decimal, and 255 is refused, as the message says 0 to
        /// 254. The parsed value is discarded, and callers read txtAddress themselves.
        /// </summary>
        private void button_Click(object sender, RoutedEventArgs e)
        {
            byte num;
            // Example: "300" fails to parse as a byte, "255" parses but is refused, and "254"
            // passes. On either failure the window stays open.
            if (!byte.TryParse(this.txtAddress.Text, out num) || num == 255)
            {
                MessageBox.Show(Settings.language == ModbusApp2.Language.En ? "Address must be a number from 0 to 254" : "Adresa musí být číslo od 0 do 254");
                return;
            }
            this.DialogResult = true;
        }

        private void button_Copy_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        private void chkUse_Checked(object sender, RoutedEventArgs e)
        {

        }
    }
}
