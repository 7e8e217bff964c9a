/*
 * Builds one modal dialog whose XAML panels are shown one at a time by static prompt methods. Each
 * method creates a window, makes one panel visible, fills it and calls ShowDialog. OK and Cancel
 * set DialogResult, which closes the window and becomes ShowDialog's return value. Each prompt
 * therefore returns its values on true and null or default otherwise. The exclusive-option prompt
 * hides those buttons and lets each generated button close the dialog, passing its tag through a
 * private field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace ModbusApp2
{
    /// <summary>
    /// Interaction logic for RangeDialog.xaml
    /// </summary>
    public partial class RangeDialog : Window
    {
        /// <summary>
        /// Holds the Tag of the option button that closed the dialog. It is written by
        /// excOptionButton_Clicked and read by PromptExclusiveOption after ShowDialog returns true.
        /// </summary>
        object selectedExcOption = null;

        public RangeDialog()
        {
            InitializeComponent();
        }
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult on a modal window closes it, and ShowDialog hands true back to
            // the prompt method.
            this.DialogResult = true;
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        private static void FocusAndSelectAll(TextBox textBox)
        {
            textBox.Focus();
            textBox.SelectAll();
        }

        /// <summary>
        /// Returns a two-element array {from, to} once both boxes parse as int, or null on cancel.
        /// For example, "12" and "x" show the To message and reopen with "12" and "x" kept, while
        /// "12" and "30" return {12, 30}.
        /// </summary>
        public static int[] PromptInt(string prompt, int min, int max, int defaultFrom, int defaultTo, string title = "")
        {

            RangeDialog dlg = new RangeDialog();
            dlg.Title = title;
            dlg.gridText.Visibility = Visibility.Visible;
            dlg.lblPrompt.Text = prompt;

            dlg.txtFrom.Text = defaultFrom.ToString();
            dlg.txtTo.Text = defaultTo.ToString();

            FocusAndSelectAll(dlg.txtFrom);

            // The loop shows the dialog again, with the typed text, after a parse error. Only two
            // parsable fields or a cancel end it.
            while (dlg.ShowDialog() == true)
            {
                int from, to;
                if (int.TryParse(dlg.txtFrom.Text, out from))
                {
                    if (int.TryParse(dlg.txtTo.Text, out to))
                    {
                        return new int[] { from, to };
                    }
                    else
                    {
                        MessageBox.Show("Field \"To\" cannot be converted to number");
                    }
                }
                else
                {
                    MessageBox.Show("Field \"From\" cannot be converted to number");
                }
                // A closed window cannot be shown again, so a new one takes the prompt and the text.
                RangeDialog retry = new RangeDialog();
                retry.Title = title;
                retry.gridText.Visibility = Visibility.Visible;
                retry.lblPrompt.Text = prompt;
                retry.txtFrom.Text = dlg.txtFrom.Text;
                retry.txtTo.Text = dlg.txtTo.Text;
                FocusAndSelectAll(retry.txtFrom);
                dlg = retry;
            }
            return null;
        }

        /// <summary>
        /// Both combos share the items array and preselect the given values through SelectedItem.
        /// The result is {from, to} cast from the two selections, or null on cancel.
        /// </summary>
        internal static T[] PromptCombo<T>(string prompt, T[] items, T from, T to, string title = "")
        {
            RangeDialog dlg = new RangeDialog();
            dlg.Title = title;
            dlg.lblPrompt.Text = prompt;
            dlg.gridCombo.Visibility = Visibility.Visible;

            dlg.cboFrom.ItemsSource = items;
            dlg.cboTo.ItemsSource = items;

            dlg.cboFrom.SelectedItem = from;
            dlg.cboTo.SelectedItem = to;

            dlg.cboFrom.Focus();

            if (dlg.ShowDialog() == true)
            {
                return new T[] { (T)dlg.cboFrom.SelectedItem, (T)dlg.cboTo.SelectedItem };
            }
            return null;
        }

        /// <summary>
        /// Each item becomes a check box whose Tag holds the item itself, so the result is made of
        /// items, not of their translated text. A box starts checked when checkedItems has an equal
        /// item. The result keeps the order of items, is empty if nothing is checked, and is null
        /// on cancel.
        /// </summary>
        internal static T[] PromptCheck<T>(string prompt, T[] items, T[] checkedItems, string title = "")
        {
            RangeDialog dlg = new RangeDialog();
            dlg.Title = title;
            dlg.lblPrompt.Text = prompt;
            dlg.stackCheck.Visibility = Visibility.Visible;

            foreach (T item in items)
            {
                CheckBox cb = new CheckBox()
                {
                    Content = Settings.Translate(item.ToString()),
                    IsChecked = checkedItems.Any(x => x.Equals(item)),
                    Tag = item,
                    Margin = new Thickness(3,2,3,2)
                };
                dlg.stackCheck.Children.Add(cb);
            }

            // At least one item is needed, since First() throws on an empty panel.
            dlg.stackCheck.Children.Cast<CheckBox>().First().Focus();

            if (dlg.ShowDialog() == true)
            {
                List<T> checkedList = new List<T>();
                foreach (CheckBox chk in dlg.stackCheck.Children.Cast<CheckBox>())
                {
                    if (chk.IsChecked == true)
                        checkedList.Add((T)chk.Tag);
                }
                return checkedList.ToArray();
            }
            return null;
        }

        /// <summary>
        /// Returns the text as typed, possibly empty, or null on cancel, so callers can tell the
        /// two apart.
        /// </summary>
        internal static string PromptText(string prompt, string defaultValue = "", string title = "")
        {
            RangeDialog dlg = new RangeDialog();
            dlg.Title = title;
            dlg.lblPrompt.Text = prompt;
            dlg.gridSingleText.Visibility = Visibility.Visible;

            dlg.txtSingleText.Text = defaultValue;

            FocusAndSelectAll(dlg.txtSingleText);

            if (dlg.ShowDialog() == true)
            {
                return dlg.txtSingleText.Text;
            }
            return null;
        }

        /// <summary>
        /// Returns the option whose button was clicked. Closing the window any other way leaves
        /// DialogResult unset, so ShowDialog returns false and the result is null, as T is a
        /// reference type.
        /// </summary>
        internal static T PromptExclusiveOption<T>(string prompt, T[] options, string title = "") where T : class
        {
            RangeDialog dlg = new RangeDialog();
            dlg.Title = title;
            dlg.lblPrompt.Text = prompt;
            dlg.SetupExclusiveOptions(options);

            // At least one option is needed, since First() throws when the panel has no buttons.
            dlg.stackExcOptions.Children.Cast<Button>().First().Focus();

            if (dlg.ShowDialog() == true)
            {
                return (T)dlg.selectedExcOption;
            }
            return default(T);
        }

        private void SetupExclusiveOptions<T>(T[] options)
        {

            foreach (T option in options)
            {
                Button btn = new Button()
                {
                    Content = option.ToString(),
                    Tag = option,
                    Padding = new Thickness(5,2,5,2),
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(2),
                    MinWidth = 75,
                };
                btn.Click += excOptionButton_Clicked;
                this.stackExcOptions.Children.Add(btn);
            }
            this.stackExcOptions.Visibility = Visibility.Visible;
            // With the OK and Cancel row hidden, only an option button or closing the window ends
            // the dialog. Hidden keeps the row's layout space, unlike Collapsed.
            this.gridButtons.Visibility = Visibility.Hidden;
        }

        private void excOptionButton_Clicked(object sender, RoutedEventArgs e)
        {
            // The Tag is the option object itself, so the caller gets it back rather than the
            // ToString text shown on the button.
            selectedExcOption = ((Button)sender).Tag;
            this.DialogResult = true;   
            
        }
    }
}
