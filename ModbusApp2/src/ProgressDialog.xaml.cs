/*
 * Progress window with a status text and a progress bar that callers can reach. Its button only
 * sets CancelRequest, which stops nothing by itself and matters only where the flag is read.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace ModbusApp2
{
    public partial class ProgressDialog : Window
    {
        /// <summary>
        /// Volatile so a thread other than the UI thread sees the change.
        /// </summary>
        public volatile bool CancelRequest = false;

        public ProgressDialog()
        {
            InitializeComponent();
        }

        public string Status
        {
            set
            {
                label.Text = value;
            }
        }

        public ProgressBar ProgressBar
        {
            get
            {
                return progressBar;
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            CancelRequest = true;
        }
    }
}
