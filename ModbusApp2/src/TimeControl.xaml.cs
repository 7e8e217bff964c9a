/*
 * A focusable control that recolors its child text blocks. A mouse press gives it keyboard focus,
 * and gaining focus turns its background lime. Each typed character calls Refresh, which
 * highlights the block at the index held in focused.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ModbusApp2
{
    /// <summary>
    /// Interaction logic for TimeControl.xaml
    /// </summary>
    public partial class TimeControl : UserControl
    {
        public TimeControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Index into stack's children of the block drawn with a blue background; 0 highlights the
        /// first block.
        /// </summary>
        int focused = 0;

        private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
     
        }

        private void UserControl_TextInput(object sender, TextCompositionEventArgs e)
        {
            string text = e.Text;
            foreach(char c in text)
            {
                // A composition can hold more than one character, and each one calls CharInput
                // once.
                CharInput(c);
            }
        }

        private void CharInput(char c)
        {
           Refresh();
        }

        private void Refresh()
        {
            // The Cast throws if stack holds anything other than TextBlocks.
            TextBlock[] blocks = stack.Children.Cast<TextBlock>().ToArray();

            for (int i = 0; i < blocks.Length; i++)
            {
                if (i == focused)
                {
                    blocks[i].Background = Brushes.Blue;
                }
                else
                {
                    blocks[i].Background = Brushes.Transparent;
                }
            }
        }

        private void UserControl_GotFocus(object sender, RoutedEventArgs e)
        {
            this.Background = Brushes.Lime;
        }

        private void UserControl_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            this.Focus();
        }
    }
}
