/*
 * Hosts the bus-diagnostics window that LiveEaves fills with frame visuals; it translates its
 * labels and records when it was opened. The clear button raises ClearScreenRequested instead of
 * clearing the stack itself, leaving the subscriber to clear under its own lock. The collapse
 * toggle expands or collapses every frame visual already shown. The export button writes each
 * displayed frame, with its raw bytes, inferred direction and the visual's texts, to a text file
 * the user picks.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using ModbusDriver2;

namespace ModbusApp2
{
    /// <summary>
    /// Interaction logic for LiveEavesWindow.xaml
    /// </summary>
    public partial class LiveEavesWindow : Window
    {
        private Driver driver;

        public LiveEavesWindow(Driver driver)
        {
            InitializeComponent();

            this.driver = driver;
            pauseText.Text = Settings.Translate("Pause");
            clearScreenText.Text = Settings.Translate("Clear\nscreen");
            collapseText.Text = Settings.Translate("Collapse");

            // start is the beginning of the capture period written in the export header.
            start = DateTime.Now;
            Title = Settings.Translate("Bus diagnostics");
        }

        private DateTime start;

        public event Action ClearScreenRequested;

        private void pause_Copy_Click(object sender, RoutedEventArgs e)
        {
            // Only raises the request; with no subscriber nothing is cleared.
            ClearScreenRequested?.Invoke();
        }

        private void collapse_Checked(object sender, RoutedEventArgs e)
        {
            // Reads IsChecked instead of assuming it is checked, so frames get Expanded = false
            // when it is checked and true otherwise.
            bool collapsed = (sender as ToggleButton).IsChecked == true;
            // OfType skips the pause TextBlocks that share the stack with the frames.
            foreach (var x in stack.Children.OfType<ModbusFrameVisual>())
            {
                x.Expanded = !collapsed;
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.SaveFileDialog saveFileDialog1 = new System.Windows.Forms.SaveFileDialog();
            saveFileDialog1.Filter = "Text File (*.txt)|*.txt|All Files (*.*)|*.*";
            if (saveFileDialog1.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                try
                {
                    using (StreamWriter sw = new StreamWriter(saveFileDialog1.FileName))
                    {
                        sw.WriteLine("JALVATIA ModbusRTU Datalogger");
                        // Only frames currently on screen are exported, so after a clear the count
                        // written is the number shown, not every frame received.
                        var frames = stack.Children.OfType<ModbusFrameVisual>().ToArray();
                        sw.WriteLine(Settings.Translate("Bus diagnostics") + " " + Settings.Translate("from") + " " + start.ToString() + " " + Settings.Translate("to") + " " + DateTime.Now.ToString());
                        sw.WriteLine(Settings.Translate("Total frames") + ": " + frames.Length);
                        sw.WriteLine();
                        foreach (var frame in frames)
                        {
                            var x = frame.DataContext as ModbusFrame;
                            // E.g. an 8-byte frame with Id 3 prints "Frame #3 (8 bytes)".
                            sw.WriteLine(Settings.Translate("Frame") + " #" + x.Id + " (" + x.RawData.Length + " " + Settings.Translate("bytes") + ")");
                            sw.WriteLine(x.ReceptionDate.ToString());
                            // Bytes are written as two-digit uppercase hex separated by two
                            // spaces, e.g. 01  03  00  0A.
                            sw.WriteLine(string.Join("  ", x.RawData.Select(b => b.ToString("X2")).ToArray()));

                            var inferredDir = new Dictionary<bool?, string>()
                            {
                                [true] = "Master -> Slave",
                                [false] = "Slave -> Master",
                            };

                            // IsRequest is a nullable bool: null prints "?", and the null check
                            // keeps the dictionary from being indexed with a null key.
                            sw.WriteLine("{0}: {1}", Settings.Translate("Inferred frame direction"), x.IsRequest == null ? "?" : inferredDir[x.IsRequest]);
                            sw.WriteLine(frame.status.Text);
                            sw.WriteLine(frame.header.Text);
                            sw.WriteLine(Settings.Translate("Raw payload") + ":");
                            sw.WriteLine(frame.rawdata.Text);
                            sw.WriteLine(Settings.Translate("Interpreted payload") + ":");
                            sw.WriteLine(frame.values.Text);
                            sw.WriteLine("_____________________________");
                            sw.WriteLine("");
                        }
                    }
                }
                catch
                {
                    // Any failure while opening or writing the file ends in this message, after
                    // the using block has closed the writer.
                    MessageBox.Show(Settings.Translate("Application was unable to export CSV file"), "Export", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
            }
        }
    }
}
