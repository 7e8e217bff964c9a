/*
 * A DataGrid text column that only commits hexadecimal integers. On commit the text is parsed as
 * base 16 and written back as at least four uppercase hex digits. Text that is not valid hex, or
 * that overflows, makes commit return false.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace ModbusApp2
{
    public class DataGridNumericColumnHex : DataGridTextColumn
    {
        protected override object PrepareCellForEdit(System.Windows.FrameworkElement editingElement, System.Windows.RoutedEventArgs editingEventArgs)
        {
            var textbox = editingElement as TextBox;
            textbox.PreviewTextInput += OnPreviewTextInput;
            return base.PrepareCellForEdit(editingElement, editingEventArgs);
        }

        void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
        }

        protected override bool CommitCellEdit(FrameworkElement editingElement)
        {
            var textBox = editingElement as TextBox;
            string s = textBox.Text;
            try
            {
                // Base 16 accepts an optional "0x" prefix; "FFFFFFFF" parses to -1.
                int i = Convert.ToInt32(s, 16);
                // X4 pads but never truncates: "a" becomes "000A", while "12345" stays "12345".
                textBox.Text = i.ToString("X4");
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
