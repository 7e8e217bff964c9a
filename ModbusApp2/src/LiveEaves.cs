/*
 * Shows a live view of bus traffic captured by the driver's comlink in relay mode, splitting the
 * byte stream into frames by the silent gaps between characters. Run opens the window and routes
 * received data to LiveEaves_DataReceived until the dialog closes. That handler decodes
 * timing-tagged bytes into frameBuffer, and EmitFrame parses the buffer, numbers the frame and
 * appends a visual on the UI thread. emitLock serializes frame emission with screen clearing.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using ModbusDriver2;
using System.Windows;
using System.Windows.Controls;

namespace ModbusApp2
{
    public class LiveEaves
    {
        private Driver driver;
        private DeviceConfig config;
        private EavesDataParser dataParser;
        private System.Timers.Timer frameCommitTimer;
        /// <summary>
        /// Holds the current partial group of three bytes (two gap bytes, then one data byte); it
        /// persists between callbacks so a group can span two received chunks.
        /// </summary>
        private List<byte> charBuffer;
        /// <summary>
        /// Bytes of the frame being assembled; they are added and cleared under emitLock.
        /// </summary>
        private List<byte> frameBuffer;
        private object emitLock = new object();

        public LiveEaves(Driver driver, DeviceConfig config)
        {
            this.driver = driver;
            this.config = config;
        }

        private void FrameCommitTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            lock (emitLock) { EmitFrame(); }
        }

        int frameId = 0;
        /// <summary>
        /// Passed to ModbusFrame.Parse as the preceding frame when the next one is parsed.
        /// </summary>
        ModbusFrame lastFrame = null;

        private void EmitFrame()
        {
            // While Pause is checked the buffer is still cleared below, so bytes received during a
            // pause are dropped and not counted.
            if (frameBuffer.Count != 0 && !WindowPaused())
            {
                var bufferedData = frameBuffer.ToArray();
                var frame = ModbusFrame.Parse(bufferedData, config, lastFrame);
                frame.ReceptionDate = DateTime.Now;
                // Pre-increment numbers frames from 1; Win_ClearScreenRequested resets the counter
                // to 0.
                frame.Id = ++frameId;
                lastFrame = frame;

                win.Dispatcher.Invoke(new Action(() =>
                {
                    var children = win.stack.Children;
                    children.Add(new ModbusFrameVisual()
                    {
                        DataContext = frame,
                        Expanded = win.collapse.IsChecked != true,
                    });
                    
                    win.scrollViewer.ScrollToBottom();
                }));
                RefreshWinStats();
            }
            frameBuffer.Clear();
        }


        private bool WindowPaused()
        {
            // The toggle belongs to the UI thread, so it is read through a synchronous Invoke that
            // blocks the calling thread until the UI answers.
            return (bool)win.Dispatcher.Invoke(new Func<bool>(() => win.pause.IsChecked == true));
        }

        private void EmitPause(uint duration)
        {
            if (!WindowPaused())
            {
                win.Dispatcher.Invoke(new Action(() =>
                {
                    // No pause marker is shown on an empty screen, e.g. before the first frame or
                    // right after a clear.
                    if (win.stack.Children.Count == 0) return;

                    // duration is in microseconds and shown in milliseconds: 1600 gives "PAUSE 1.6
                    // ms", and gaps that round to 1000 ms or more get the fixed capped text.
                    win.stack.Children.Add(new TextBlock()
                    {
                        Text = Math.Round(duration / 1000.0, 3) >= 1000 ? "PAUSE ≥ 1000 ms" : "PAUSE " + (duration / 1000.0).ToString("0.###") + " ms",
                        HorizontalAlignment = HorizontalAlignment.Center
                    });
                    win.scrollViewer.ScrollToBottom();
                }));
            }
        }

        LiveEavesWindow win;

        public void Run()
        {
            win = new LiveEavesWindow(driver);

            win.ClearScreenRequested += Win_ClearScreenRequested;
            RefreshWinStats();

            charBuffer = new List<byte>();
            frameBuffer = new List<byte>();
            // Registers LiveEaves_DataReceived as the receiver of relayed bytes; both buffers must
            // exist before this call.
            driver.comlink.EnterRelayMode(LiveEaves_DataReceived);

            // ShowDialog blocks until the window closes, so relay mode lasts as long as the window
            // is open.
            win.ShowDialog();

            driver.comlink.ExitRelayMode();

        }

        private void RefreshWinStats()
        {
            win.Dispatcher.Invoke(new Action(() =>
            {
                win.totalFrames.Text = Settings.Translate("Total frames") + ": " + frameId;
                win.busSettings.Text = (Settings.Translate("Bus settings") + ": ") +
                    string.Format("Baudrate: {0} / Parity: {1} / Stopbits: {2}", config.BusBaud, Settings.Translate(Settings.parityToString[config.BusParity]), Settings.stopbitsToString[config.BusStopBits]);
            }));
        }

        private void Win_ClearScreenRequested()
        {
            // The receive thread dispatches to the UI thread while it holds emitLock, so the UI
            // thread must not wait for the lock: a worker takes it and dispatches the clear.
            System.Threading.Tasks.Task.Run(() =>
            {
                lock (emitLock)
                {
                    win.Dispatcher.Invoke(new Action(() =>
                    {
                        win.stack.Children.Clear();
                        frameId = 0;
                        RefreshWinStats();
                    }));
                }
            });
        }

        private void LiveEaves_DataReceived(byte[] data)
        {
            // 9 counts the start bit and 8 data bits, plus one parity bit if any and the stop
            // bits; e.g. 9600 baud, no parity, 1 stop bit gives 10 bits, bitTime ≈ 104.17 µs and
            // charTime ≈ 1041.7 µs.
            int charBits = 9 + (config.BusParity == Parity.None ? 0 : 1) + config.BusStopBits;
            double bitTime = 1000000.0 / config.BusBaud;
            double charTime = charBits * bitTime;

            for (int i = 0; i < data.Length; i++)
            {
                #region FILTER

                // A 0xFF that arrives where a new group would begin is a marker, not data: it ends
                // the current frame and is not buffered, while inside a group 0xFF is an ordinary
                // byte.
                if (charBuffer.Count == 0 && data[i] == 0xFF)
                {
                    lock (emitLock)
                    {
                        EmitFrame();
                    }
                }
                else
                {
                    charBuffer.Add(data[i]);

                    if (charBuffer.Count == 3)
                    {
                        // The first two bytes of the group are a big-endian gap count in 16 µs
                        // units, e.g. 0x00 0x64 is 100 × 16 = 1600 µs.
                        int pauseMicroseconds = 16 * BitConverter.ToUInt16(Endian.Convert(Endianness.Big, Endianness.Native, charBuffer.Take(2).ToArray()), 0);

                        // Gaps of at least 1.5 character times close the current frame; at 9600
                        // baud with no parity and one stop bit the limit is about 1562.5 µs, so
                        // the 1600 µs gap above splits frames.
                        if (pauseMicroseconds >= 1.5 * charTime)
                        {
                            lock (emitLock)
                            {
                                EmitFrame();
                                EmitPause((uint)pauseMicroseconds);
                                // The data byte after the gap opens the new frame, so it is added
                                // only after the old frame has been emitted.
                                frameBuffer.Add(data[i]);
                            }
                        }
                        else
                        {
                            lock (emitLock)
                            {
                                frameBuffer.Add(data[i]);
                            }
                        }
                        // Emptying the group makes the next byte the first gap byte of a new
                        // group.
                        charBuffer.Clear();
                    }
                }
                #endregion FILTER
            }
        }
    }
}
