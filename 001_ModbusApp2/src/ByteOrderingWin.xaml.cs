using System.Windows;
using System.Windows.Controls;

namespace ModbusApp2
{
    /// <summary>
    /// Interaction logic for ByteOrderingWin.xaml
    /// </summary>
    public partial class ByteOrderingWin : Window
    {
        public ByteOrderingWin()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Each array index becomes one row, passed in order together with its value.
        /// </summary>
        public void Fill(int[] layout)
        {
            for(int i=0;i<layout.Length;i++)
            {
                AddRow(i, layout[i]);
            }
        }

        private void AddRow(int i, int order)
        {
        }
    }
}
