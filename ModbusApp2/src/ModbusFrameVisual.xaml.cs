/*
 * A WPF user control that renders one decoded Modbus frame. When its DataContext is set to a
 * ModbusFrame, the change handler fills the title, status, header, payload and timestamp text
 * blocks. It also colours the title by frame direction and the status by error kind. The Expanded
 * dependency property carries the control's open or closed state for bindings to use.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace ModbusApp2
{
    /// <summary>
    /// Interaction logic for ModbusFrameVisual.xaml
    /// </summary>
    public partial class ModbusFrameVisual : UserControl
    {
        public ModbusFrameVisual()
        {
            // This must run before the named elements below are touched, since they are created by
            // the generated XAML loading.
            InitializeComponent();
            // Frames start expanded; the live view then overrides this from the collapse button.
            Expanded = true;

            // These section labels do not depend on the frame, so they are set once here rather
            // than in the DataContext handler.
            rawDataText.Text = Settings.Translate("Raw data");
            rawPayloadText.Text = Settings.Translate("Raw payload");
            payloadIntText.Text = Settings.Translate("Interpreted payload");
        }

        /// <summary>
        /// Runs on every DataContext change. When the new context is not a ModbusFrame, null
        /// included, nothing is reset, so the previous frame's text stays on screen.
        /// </summary>
        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var x = DataContext as ModbusFrame;
            if (x != null)
            {
                try
                {
                    // Comparing with true and with false separately leaves a third case, shown in
                    // grey, for a frame whose direction is neither.
                    if (x.IsRequest == true)
                    {
                        title.Text = $"#{x.Id} {Settings.Translate("Frame")}: {Settings.Translate("Master")} ➔ {Settings.Translate("Slave")}";
                        titleBackground.Background = Brushes.LightYellow;
                    }
                    else if (x.IsRequest == false)
                    {
                        title.Text = $"#{x.Id} {Settings.Translate("Frame")}: {Settings.Translate("Slave")} ➔ {Settings.Translate("Master")}";
                        titleBackground.Background = Brushes.LightBlue;
                    }
                    else
                    {
                        title.Text = $"#{x.Id} {Settings.Translate("Frame")}: {Settings.Translate("Direction unrecognizable")}";
                        titleBackground.Background = Brushes.LightGray;
                    }

                    status.Text = "Status: ";
                    if (x.Error == ModbusFrameError.None)
                    {
                        status.Text += "OK";
                        status.Background = Brushes.Lime;
                        status.Foreground = Brushes.Black;
                    }
                    else
                    {
                        // Exception responses are marked orange, set apart from the red used for
                        // every other error kind.
                        if (x.Error == ModbusFrameError.ResponseException)
                        {
                            status.Background = Brushes.Orange;
                            status.Foreground = Brushes.White;
                        }
                        else
                        {
                            status.Background = Brushes.Red;
                            status.Foreground = Brushes.White;
                        }

                        // Keys map to English phrases that are then passed through
                        // Settings.Translate, so the translation table needs entries for these
                        // exact strings.
                        var errors = new Dictionary<ModbusFrameError, string>()
                        {
                            [ModbusFrameError.CRC] = "Checksum",
                            [ModbusFrameError.FrameLength] = "Frame byte count",
                            [ModbusFrameError.UnexpectedBytesToFollow] = "Insufficient frame bytes",
                            [ModbusFrameError.UnknownError] = "Unknown error",
                            [ModbusFrameError.UnknownFunction] = "Unknown Modbus function",
                            [ModbusFrameError.ResponseException] = "Exception response"
                        };

                        // Every ModbusFrameError other than None needs an entry here, or the
                        // lookup throws and the remaining fields stay empty.
                        status.Text += Settings.Translate("Error") + " - " + Settings.Translate(errors[x.Error]);
                    }

                    string function;
                    // Enum.IsDefined gets the boxed value, so Function must box to the enum's
                    // underlying type, or it throws and the empty catch below leaves the rest of
                    // the fields blank.
                    if (x.Function != null && Enum.IsDefined(typeof(ModbusFunction), x.Function))
                    {
                        // Function has a defined ModbusFunction value, so its name is shown with
                        // the code in hex. For example, a Function of 3 that the enum defines
                        // gives its name followed by " (0x03)".
                        function = Enum.GetName(typeof(ModbusFunction), (ModbusFunction)Enum.ToObject(typeof(ModbusFunction), x.Function));
                        function += string.Format(" (0x{0:X2})", x.Function);
                    }
                    else if (x.Function != null && Enum.IsDefined(typeof(ModbusFunction), x.Function - 0x80))
                    {
                        // Modbus exception responses set the high bit of the function code, so
                        // subtracting 0x80 recovers the requested function. For example, 0x83
                        // becomes 0x03 and is shown as "Exception" plus that name and "(0x83)".
                        function = "Exception " + Enum.GetName(typeof(ModbusFunction), (ModbusFunction)Enum.ToObject(typeof(ModbusFunction), x.Function - 0x80));
                        function += string.Format(" (0x{0:X2})", x.Function);
                        // The exception code goes on its own line, or reads the translated
                        // "Unknown" when the frame carries none.
                        function += System.Environment.NewLine + "Exception code: " + (x.ExceptionCode != null ? x.ExceptionCode.Value.ToString() : Settings.Translate("Unknown"));
                    }
                    else
                    {
                        // Reached when Function is null or when neither the code nor the code
                        // minus 0x80 is a defined ModbusFunction.
                        function = "Unknown";
                    }

                    // The slave address falls back to the translated "Unknown" when absent, and
                    // the function text follows on a second line.
                    header.Text = Settings.Translate("Address") + ": " + (x.Slave != null ? x.Slave.Value.ToString() : Settings.Translate("Unknown")) + System.Environment.NewLine + Settings.Translate("Function") + ": " + function;
                    

                    string sRawPayload = "";
                    if (x.RawPayload != null)
                    {
                        // Each byte becomes two uppercase hex digits separated by spaces, so bytes
                        // 0x01 and 0x0A give "01 0A". A null payload leaves the empty string.
                        sRawPayload = string.Join(" ", x.RawPayload.Select(b => b.ToString("X2")).ToArray());
                    }

                    rawdata.Text = sRawPayload;
                    values.Text = x.InterpretedPayload;
                    // A fixed format, so dates here ignore the user's culture, unlike the export.
                    date.Text = x.ReceptionDate.ToString("d.M.yyyy HH:mm:ss");

                    // The whole frame is rendered in the same hex format as the payload above.
                    txtRawData.Text = string.Join(" ", x.RawData.Select(b => b.ToString("X2")).ToArray());
                }
                catch { }
                
            }
        }

        /// <summary>
        /// The getter and setter go through ExpandedProperty, so bindings and code read the same
        /// stored value.
        /// </summary>
        public bool Expanded
        {
            get => (bool)GetValue(ExpandedProperty);
            set => SetValue(ExpandedProperty, value);
        }

        /// <summary>
        /// A dependency property so the header checkbox and the content visibility can bind to it
        /// both ways.
        /// </summary>
        public static readonly DependencyProperty ExpandedProperty =
                DependencyProperty.Register("Expanded", typeof(bool), typeof(ModbusFrameVisual));

        private void chkExpand_Checked(object sender, RoutedEventArgs e)
        {

        }
    }
}
