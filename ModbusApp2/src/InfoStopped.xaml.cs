/*
 * Shows a dialog that reports whether the datalogger is stopped, started or in auto mode, with a
 * translated message and a Close button. The constructor collapses all three state icons, and
 * setting RunState reveals the matching icon and then fills the labels through SetText. RunState
 * is write-only, and values outside the three states throw.
 */
using ModbusDriver2;
using System;
using System.Windows;
using System.Windows.Controls;

namespace ModbusApp2
{
    /// <summary>
    /// Interaction logic for InfoStopped.xaml
    /// </summary>
    public partial class InfoStopped : Window
    {
        public InfoStopped()
        {
            InitializeComponent();

            // The setter only ever makes icons visible, so collapsing them all here lets one
            // RunState assignment show a single icon.
            auto.Visibility = play.Visibility = stop.Visibility = Visibility.Collapsed;
        }

        private void close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        public RunState RunState
        {
            set
            {
                if (value == RunState.Started)
                    play.Visibility = Visibility.Visible;
                else if (value == RunState.Auto)
                    auto.Visibility = Visibility.Visible;
                else if (value == RunState.Stopped)
                    stop.Visibility = Visibility.Visible;
                else throw new ArgumentOutOfRangeException("value");

                SetText(value);
            }
        }
        private void SetText(RunState runState)
        {
            string ds;
            switch (runState)
            {
                case RunState.Stopped: ds = Settings.Translate("STOPPED"); break;
                case RunState.Started: ds = Settings.Translate("STARTED"); break;
                case RunState.Auto: ds = Settings.Translate("AUTO"); break;
                default: throw new ArgumentOutOfRangeException("runState");
            }

            // The state word is translated on its own and then inserted into the translated
            // template, so every translation of the template must keep its {0} placeholder.
            label1.Text = string.Format(Settings.Translate("Datalogger is {0}"), ds);
            label2.Text = Settings.Translate("Press Close to exit application");
            close.Content = Settings.Translate("Close");
        }        
    }
}
