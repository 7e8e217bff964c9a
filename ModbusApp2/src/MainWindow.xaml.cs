/*
 * Main window of the logger configurator. On load it finds a datalogger through the driver, reads
 * the logger's configuration from FeRAM into a DeviceConfig, and shows the bus fields and the
 * slave, block and value lists bound to that object. The bus fields go back into the config only
 * through LoadBusSettings, which every action that needs current bus settings calls first. List
 * items are edited in place through modal editors, and RefreshLists redraws the lists afterwards.
 * Writing serializes the whole config and writes it to FeRAM on a worker thread behind a progress
 * dialog, while plotting reads registers live on another thread until the plot closes.
 */
using ModbusDriver2;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace ModbusApp2
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Both stay null until Window_Loaded has opened a logger, and Window_Closing checks driver
        /// for the case where loading ended early.
        /// </summary>
        Driver driver;
        DeviceConfig config;

        public MainWindow()
        {
            // The saved language is read before any text is set; any value other than "Cs" leaves
            // Settings.language as it is.
            if (Settings.GetSetting("Language") == "Cs")
                Settings.language = ModbusApp2.Language.Cs;
            // Messages raised inside the driver pass through the same translation as the window's
            // own texts.
            Driver.MessageBox = text => MessageBox.Show(Settings.Translate(text));

            InitializeComponent();

            // Texts are fixed here, so a language chosen below applies from the next start.
            bool en = Settings.language == ModbusApp2.Language.En;
            btnRead.Content = en ? "Read configuration" : "Načíst konfiguraci";
            btnWrite.Content = en ? "Write configuration" : "Zapsat konfiguraci";
            btnEaves.Content = Settings.Translate("Bus diagnostics");
            btnPlot.Content = en ? "Plot" : "Graf";
            grpBus.Header = Settings.Translate("Bus settings");
            lblName.Content = en ? "Device name" : "Název zařízení";
            lblParity.Content = en ? "Parity" : "Parita";
            lblCycle.Content = en ? "Cycle [s]" : "Cyklus [s]";
            lblMode.Content = en ? "Mode" : "Režim";
            lblSlaves.Content = en ? "Slave devices" : "Slave zařízení";
            lblJobs.Content = en ? "Blocks of registers" : "Bloky registrů";
            lblValues.Content = en ? "Values" : "Hodnoty";
            btnAddSlave.Content = btnAddJob.Content = btnAddValue.Content = en ? "Add" : "Přidat";
            btnEditSlave.Content = btnEditJob.Content = btnEditValue.Content = en ? "Edit" : "Upravit";

            // Parity and stop-bit choices are listed in their dictionaries' order, so a combo
            // index maps back to a key by position (ReadConfig and LoadBusSettings rely on this);
            // only the parity names are translated.
            cboParity.ItemsSource = Settings.parityToString.Values.Select(Settings.Translate).ToList();
            cboStopBits.ItemsSource = Settings.stopbitsToString.Values.ToList();
            cboMode.ItemsSource = Enum.GetValues(typeof(DeviceMode));
            cboLanguage.ItemsSource = Enum.GetValues(typeof(ModbusApp2.Language));
            cboLanguage.SelectedItem = Settings.language;
        }

        private void cboLanguage_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Stores the enum's name, e.g. "Cs", which is the exact string the constructor
            // compares at the next start.
            Settings.SetSetting("Language", cboLanguage.SelectedItem.ToString());
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // With no logger the window closes at once, and with exactly one logger it is taken
            // without asking. With several the user picks one; cancelling returns null, which also
            // closes the window and leaves driver null.
            var serials = Driver.ListLoggers().ToArray();
            if (serials.Length == 0)
            {
                MessageBox.Show(Settings.Translate("No device found"));
                Close();
                return;
            }
            var serial = serials.Length == 1 ? serials[0] : RangeDialog.PromptExclusiveOption(Settings.language == ModbusApp2.Language.En ? "Choose a datalogger" : "Vyberte datalogger", serials);
            if (serial == null)
            {
                Close();
                return;
            }

            driver = new Driver();
            driver.InitBySerial(serial);
            config = new DeviceConfig(driver.GetDeviceVersion());
            ReadConfig();
            // The state is shown before the Driver is set, so showing it does not push it back.
            runController.ShowRunState(driver.GetRunState());
            runController.Driver = driver;
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // When loading ended early nothing was opened, so there is no state to show and no
            // connection to close.
            if (driver == null) return;
            // The run state is shown in a modal dialog before the connection is closed, and this
            // handler never cancels the closing.
            new InfoStopped { RunState = driver.GetRunState() }.ShowDialog();
            driver.Close();
        }

        // The logger takes its configuration from its FeRAM and reloads it on ReloadConfig.
        void ReadConfig()
        {
            // Parses 1998 bytes from FeRAM address 0 with the current preamble. The style selector
            // then gets the config, and the form fields and the three lists are filled from it
            // again.
            config.Load(new MemoryStream(driver.feram.Read(0, 1998)), DeviceConfig.preamble);
            ((ConfigElementStyleSelector)Resources["styleSelector"]).Config = config;

            txtDeviceName.Text = config.DeviceName;
            txtBaud.Text = config.BusBaud.ToString();
            // Finds the combo position of the stored parity. A value that is not in the dictionary
            // gives -1, which leaves the combo empty; LoadBusSettings later refuses an empty
            // combo.
            cboParity.SelectedIndex = Settings.parityToString.Keys.ToList().IndexOf(config.BusParity);
            cboStopBits.SelectedIndex = Settings.stopbitsToString.Keys.ToList().IndexOf(config.BusStopBits);
            txtCycle.Text = config.CycleInterval.ToString();
            cboMode.SelectedItem = config.Mode;

            lstSlaves.ItemsSource = config.Slaves;
            lstJobs.ItemsSource = config.Jobs;
            lstValues.ItemsSource = config.Values;
        }

        /// <summary>
        /// Copies the bus settings back into the configuration; a field that does not parse gets a
        /// message and false.
        /// </summary>
        bool LoadBusSettings()
        {
            // Every field is checked before any is assigned, so a failure leaves the config
            // unchanged.
            int baud, cycle;
            if (!int.TryParse(txtBaud.Text, out baud) || !int.TryParse(txtCycle.Text, out cycle) || cboParity.SelectedIndex < 0 || cboStopBits.SelectedIndex < 0 || cboMode.SelectedItem == null)
            {
                MessageBox.Show(Settings.language == ModbusApp2.Language.En ? "Bus settings are not complete or not numbers" : "Nastavení sběrnice není úplné nebo nejsou zadána čísla");
                return false;
            }
            config.DeviceName = txtDeviceName.Text;
            config.BusBaud = baud;
            // ElementAt reverses ReadConfig's IndexOf, and both follow dictionary order; e.g.
            // index 2 selects the third key.
            config.BusParity = Settings.parityToString.Keys.ElementAt(cboParity.SelectedIndex);
            config.BusStopBits = Settings.stopbitsToString.Keys.ElementAt(cboStopBits.SelectedIndex);
            config.CycleInterval = cycle;
            config.Mode = (DeviceMode)cboMode.SelectedItem;
            return true;
        }

        private void btnRead_Click(object sender, RoutedEventArgs e)
        {
            ReadConfig();
        }

        private void btnWrite_Click(object sender, RoutedEventArgs e)
        {
            // The bus fields are taken into the config first, so an invalid field stops the write
            // before logging is stopped.
            if (!LoadBusSettings()) return;
            driver.StopLogging();
            var stream = new MemoryStream();
            config.Save(stream);
            var bytes = stream.ToArray();

            // The progress bar counts bytes: its maximum is the serialized length, and the write
            // callback reports how many bytes are done.
            var progress = new ProgressDialog { Owner = this, Title = btnWrite.Content.ToString() };
            progress.ProgressBar.Maximum = bytes.Length;
            // The worker reaches the dialog through Dispatcher.Invoke, and those calls run in the
            // message loop that ShowDialog starts below. The last call closes the dialog, which is
            // what lets ShowDialog return.
            new Thread(() =>
            {
                driver.feram.Write(0, bytes, done => progress.Dispatcher.Invoke(() => progress.ProgressBar.Value = done));
                // The logger is told to reload only after the whole image is in FeRAM.
                driver.ReloadConfig();
                progress.Dispatcher.Invoke(progress.Close);
            }) { IsBackground = true }.Start();
            progress.ShowDialog();
            // Logging was stopped above, so the displayed run state is read again after the write.
            runController.ShowRunState(driver.GetRunState());
        }

        /// <summary>
        /// Redraws all three lists from the config's collections; the add handlers call it even
        /// when the editor was cancelled.
        /// </summary>
        void RefreshLists()
        {
            lstSlaves.Items.Refresh();
            lstJobs.Items.Refresh();
            lstValues.Items.Refresh();
        }

        /// <summary>
        /// The editor is filled from the object and its result is copied back only on OK, so Cancel
        /// leaves the object unchanged. The return value tells the caller whether to add or
        /// refresh.
        /// </summary>
        bool EditSlave(DeviceConfig_Slave slave)
        {
            var win = new SlaveEditor { Owner = this };
            slave.FillForm(win);
            if (win.ShowDialog() != true) return false;
            slave.LoadForm(win);
            return true;
        }

        bool EditJob(DeviceConfig_Job job)
        {
            // Works as EditSlave does; the block editor also receives the device software version.
            var win = new BlockEditor(config.DeviceSoftwareVersion) { Owner = this };
            job.FillForm(win);
            if (win.ShowDialog() != true) return false;
            job.LoadForm(win);
            return true;
        }

        bool EditValue(DeviceConfig_Value value)
        {
            // The value editor receives the bus settings, so the form is copied into the config
            // first and an invalid field cancels the edit. The value's JobIndex and that job's
            // SlaveIndex must point into the lists.
            if (!LoadBusSettings()) return false;
            var job = config.Jobs[value.JobIndex];
            var win = new ValueEditor(job, config.Slaves[job.SlaveIndex], config.BusBaud, (byte)config.BusParity, (byte)config.BusStopBits) { Owner = this, driver = driver };
            value.FillForm(win);
            if (win.ShowDialog() != true) return false;
            value.LoadForm(win);
            return true;
        }

        private void btnAddSlave_Click(object sender, RoutedEventArgs e)
        {
            // A new slave starts at address 1 and is added only if its editor returns OK.
            var slave = new DeviceConfig_Slave { Name = "", Address = 1 };
            if (EditSlave(slave)) config.Slaves.Add(slave);
            RefreshLists();
        }

        private void btnEditSlave_Click(object sender, RoutedEventArgs e)
        {
            if (lstSlaves.SelectedItem != null && EditSlave((DeviceConfig_Slave)lstSlaves.SelectedItem)) RefreshLists();
        }

        private void btnAddJob_Click(object sender, RoutedEventArgs e)
        {
            // Devices with software version 2 or later get the v2 job. The selected slave is
            // preset; with nothing selected, SelectedIndex is -1 and Math.Max turns it into slave
            // 0.
            var job = config.DeviceSoftwareVersion >= 2 ? new DeviceConfig_Job_v2() : new DeviceConfig_Job();
            job.SlaveIndex = Math.Max(0, lstSlaves.SelectedIndex);
            if (EditJob(job)) config.Jobs.Add(job);
            RefreshLists();
        }

        private void btnEditJob_Click(object sender, RoutedEventArgs e)
        {
            if (lstJobs.SelectedItem != null && EditJob((DeviceConfig_Job)lstJobs.SelectedItem)) RefreshLists();
        }

        private void btnAddValue_Click(object sender, RoutedEventArgs e)
        {
            // Without a selected block nothing happens; the selected block's index becomes the new
            // value's JobIndex.
            if (lstJobs.SelectedIndex < 0) return;
            var value = new DeviceConfig_Value_v2 { JobIndex = lstJobs.SelectedIndex, Name = "", Expression = "" };
            if (EditValue(value)) config.Values.Add(value);
            RefreshLists();
        }

        private void btnEditValue_Click(object sender, RoutedEventArgs e)
        {
            if (lstValues.SelectedItem != null && EditValue((DeviceConfig_Value)lstValues.SelectedItem)) RefreshLists();
        }

        private void btnAdmin_Click(object sender, RoutedEventArgs e)
        {
            new Admin { Driver = driver, Owner = this }.ShowDialog();
        }

        private void btnEaves_Click(object sender, RoutedEventArgs e)
        {
            if (!LoadBusSettings()) return;
            // The form is read first so the baud check sees the typed value; e.g. 230400 is
            // refused.
            if (config.BusBaud > 115200)
            {
                MessageBox.Show(Settings.Translate("Live eavesdropping is only available for baudrate 115200 or lower."));
                return;
            }
            new LiveEaves(driver, config).Run();
        }

        private void btnPlot_Click(object sender, RoutedEventArgs e)
        {
            if (!LoadBusSettings()) return;
            // The plot asks for series names by their index in config.Values, which is the same
            // index FeedPlot pushes with.
            var plot = new Plot { GetName = i => config.Values[i].Name, Owner = this };
            // The feeder checks plot.terminated once per cycle. As a background thread it does not
            // keep the process alive, and ShowDialog blocks here meanwhile.
            new Thread(() => FeedPlot(plot)) { IsBackground = true }.Start();
            plot.ShowDialog();
        }

        /// <summary>
        /// Reads every register block of a slave in use each cycle and pushes its values, by their
        /// index in config.Values, until the plot is closed.
        /// </summary>
        void FeedPlot(Plot plot)
        {
            while (!plot.terminated)
            {
                for (int jobIndex = 0; jobIndex < config.Jobs.Count; jobIndex++)
                {
                    var job = config.Jobs[jobIndex];
                    // Jobs older than v2 carry no type and are read as holding registers.
                    var type = job is DeviceConfig_Job_v2 ? ((DeviceConfig_Job_v2)job).Type : JobType.HoldingReg;
                    var slave = config.Slaves[job.SlaveIndex];
                    // Bypassed slaves and bit-sized blocks (coils and inputs) are skipped, so only
                    // register blocks are plotted.
                    if (slave.Bypassed || type == JobType.Coil || type == JobType.Input) continue;

                    // Holding registers are requested when the type is HoldingReg, otherwise the
                    // other register kind. A null reply or one whose length differs from the
                    // block's skips the block for this cycle.
                    var data = driver.modbus.ReadReg((byte)slave.Address, (uint)job.RegisterAddress, job.RegisterCount, config.BusBaud, job.Timeout, type == JobType.HoldingReg, (byte)config.BusParity, (byte)config.BusStopBits);
                    if (data == null || data.Length != job.TotalByteLength()) continue;

                    foreach (var value in config.Values.Where(x => x.JobIndex == jobIndex && x.GetDataType() != DataType.Bit))
                    {
                        // Offsets are register numbers of two bytes each. A block at 0x10 with an
                        // Int16 value at 0x11 gives offset 2 and count 2, the block's third and
                        // fourth bytes; a value that reaches past the block is skipped.
                        int offset = (value.Offset - job.RegisterAddress) * 2, count = DataTypes.GetByteCount(value.GetDataType());
                        if (offset < 0 || offset + count > data.Length) continue;
                        var result = value.FromBytes(data.Skip(offset).Take(count).ToArray());
                        // A string result, such as the "" that a broken expression gives, cannot
                        // be plotted and is dropped; any other result is converted to double.
                        if (!(result is string)) plot.Push(config.Values.IndexOf(value), DateTime.Now, Convert.ToDouble(result));
                    }
                }
                // Waits the configured cycle in seconds, and at least one second when the cycle is
                // zero or negative.
                Thread.Sleep(Math.Max(1, config.CycleInterval) * 1000);
            }
        }
    }
}
