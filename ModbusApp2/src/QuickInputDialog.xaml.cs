/*
 * Small prompt window where one button sets DialogResult to true and the other to false, which
 * closes the window when it was opened with ShowDialog. The cancel caption is translated when the
 * window is built.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace ModbusApp2
{
    public partial class QuickInputDialog : Window
    {
        public QuickInputDialog()
        {
            InitializeComponent();
            cancel.Content = Settings.Translate("Cancel");
        }
        
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        public string Hint
        {
            get
            {
                return hint.Text;
            }
            set
            {
                hint.Text = value;
                // Once the hint is shown, setting an empty hint later does not hide it again.
                if (hint.Text.Length != 0) hint.Visibility = System.Windows.Visibility.Visible;
            }
        }

        private void Window_Activated(object sender, EventArgs e)
        {
            // Selecting all the text on every activation lets typing replace the current text.
            text.SelectAll();
        }
    }
}
