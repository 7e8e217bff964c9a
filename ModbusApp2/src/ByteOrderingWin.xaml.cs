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

        /// <summary>
        /// One line per byte: its position and the byte it takes.
        /// </summary>
        private void AddRow(int i, int order)
        {
            stackPanel.Children.Add(new TextBlock
            {
                Text = string.Format(Settings.language == ModbusApp2.Language.En ? "Position {0}: byte {1}" : "Pozice {0}: byte {1}", i, order),
                Margin = new Thickness(5, 2, 5, 2)
            });
        }
    }
}
