/*
 * A user control of three toggles for the driver's run state. ShowRunState checks the toggle for a
 * given state. Checking a toggle sets that state on the Driver and raises RunStateChanged with the
 * state it replaced.
 */
using ModbusDriver2;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace ModbusApp2
{
    /// <summary>
    /// Interaction logic for RunController.xaml
    /// </summary>
    public partial class RunController : UserControl
    {
        public RunController()
        {
            InitializeComponent(); 
        }

        public event EventHandler<RunStateChangedEventArgs> RunStateChanged;

        public Driver Driver { get; set; }

        public void ShowRunState(RunState state)
        {
            switch (state)
            {

                case RunState.Stopped: logControl_Stop.IsChecked = true; break;
                case RunState.Started: logControl_Start.IsChecked = true; break;
                case RunState.Auto: logControl_Auto.IsChecked = true; break;
            }
        }

        private void logControl_Checked(object sender, RoutedEventArgs e)
        {
            // Maps each toggle to its state; the indexer below throws KeyNotFoundException for any
            // other sender.
            Dictionary<object, RunState> mapping = new Dictionary<object, RunState>()
            {
                { this.logControl_Auto, RunState.Auto },
                { this.logControl_Start, RunState.Started },
                { this.logControl_Stop, RunState.Stopped }

            };

            RunState selectedState = mapping[sender];
            if (Driver != null)
            {
                // The old state is read before SetRunState so the event can report both ends of
                // the change. With no Driver, nothing is set and no event is raised.
                RunState oldState = Driver.GetRunState();
                Driver.SetRunState(selectedState);
                if (RunStateChanged != null)
                    RunStateChanged(this, new RunStateChangedEventArgs() { OldState = oldState, NewState = selectedState });
            }


        }
    }

    public class RunStateChangedEventArgs: EventArgs
    {
        public RunState OldState { get; set; }
        public RunState NewState { get; set; }
    }
}
