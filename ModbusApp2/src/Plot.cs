/*
 * Draws a live line chart of numbered series in a WPF window. Push stores finite values under a
 * lock on series and moves the X window to the 20 seconds ending at the new time. It then
 * recomputes the Y range from the enabled series, rescales every existing segment, and joins the
 * series' two newest points with a Line. Segments live in serieLines, keyed by their newer point.
 * Legend checkboxes hide or show a series and rescale the chart. Series indices must lie in 0..49,
 * the size of colors and curveEnabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace ModbusApp2
{
    public partial class Plot : Window
    {
        /// <summary>
        /// Gives the legend label for a series index and is called when a series first gets a
        /// legend, so it must be set before that Push.
        /// </summary>
        public Func<int, string> GetName;

        System.Random rnd = new Random();
        Brush[] colors = new Brush[50];
        /// <summary>
        /// Counts colors handed out, whether they came from colorStash or were made at random.
        /// </summary>
        int assigned = 0;
        List<Brush> colorStash = new List<Brush>();

        /// <summary>
        /// One sample, used by reference as a serieLines key, since the class defines no equality
        /// of its own.
        /// </summary>
        class DataPoint
        {
            public bool Assigned;
            public DateTime Time;
            public double Value;
            public int Serie;
        }

        private byte rndByte()
        {
            // Scales NextDouble's [0,1) range and rounds it, so 0.5 gives 128 and 0.99999 gives
            // 255.49, which becomes 255; the cast never exceeds a byte.
            return (byte)(rnd.NextDouble() * 255 + 0.5);
        }

        List<int> serieIndices = new List<int>();

        Dictionary<int, List<DataPoint>> series = new Dictionary<int, List<DataPoint>>();
        /// <summary>
        /// Maps a segment's newer point to its older point and to the Line drawn between them.
        /// </summary>
        Dictionary<DataPoint, Tuple<DataPoint, Line>> serieLines = new Dictionary<DataPoint, Tuple<DataPoint, Line>>();

        bool[] curveEnabled = Enumerable.Repeat(true, 50).ToArray();
        double[] yextremes = new double[] { 10000000.0, -10000000.0 };
        DateTime[] xrange = new DateTime[2];
        double[] yrange = new double[] { 0.0, 1.0 };

        public Plot()
        {
            InitializeComponent();

            Title = Settings.language == ModbusApp2.Language.En ? "ModBus Logger::Current values and plot" : "ModBus Logger::Graf aktuálních hodnot";
            label.Content = Settings.language == ModbusApp2.Language.En ? "Values will be updated with the next log" : "Hodnoty budou aktualizovány při dalším logu";

            colorStash.Add(Brushes.Black);
            colorStash.Add(Brushes.Green);
            colorStash.Add(Brushes.Red);
            colorStash.Add(Brushes.DarkGoldenrod);
            colorStash.Add(Brushes.Violet);
            colorStash.Add(Brushes.Gray);
            colorStash.Add(Brushes.Blue);
            colorStash.Add(Brushes.Cyan);
            colorStash.Add(Brushes.Brown);
            colorStash.Add(Brushes.Salmon);
        }

        private void AssignColor(int index)
        {
            // Stash colors are taken in order, so the first ten legends get black, green, red and
            // so on, and from the eleventh on each series gets a random RGB color.
            if (assigned < 10)
            {
                colors[index] = colorStash.First();
                colorStash.RemoveAt(0);
            }
            else
            {
                colors[index] = new SolidColorBrush(Color.FromRgb(rndByte(), rndByte(), rndByte()));
            }
            ++assigned;
        }

        /// <summary>
        /// Handles both Checked and Unchecked of a legend checkbox, switching the visibility of
        /// every segment in that series.
        /// </summary>
        private void C_Checked(object sender, RoutedEventArgs e)
        {
            // The legend is found two Parents up from the checkbox, so this relies on the
            // CurveLegend layout of CheckBox inside StackPanel.
            int index = (int)(((sender as CheckBox).Parent as StackPanel).Parent as CurveLegend).Tag;
            // IsChecked is nullable, and an indeterminate state counts as disabled.
            curveEnabled[index] = (sender as CheckBox).IsChecked == true;

            if (!curveEnabled[index])
            {
                foreach (Line l in serieLines.Keys.Where(x => serieLines[x].Item1.Serie == index).Select(x => serieLines[x].Item2))
                    l.Visibility = System.Windows.Visibility.Hidden;
            }
            else
            {
                foreach (Line l in serieLines.Keys.Where(x => serieLines[x].Item1.Serie == index).Select(x => serieLines[x].Item2))
                    l.Visibility = System.Windows.Visibility.Visible;
            }

            // Hidden series are left out of the Y range, so the axis rescales to the visible
            // curves, and the lines and labels are redrawn on that scale.
            AdaptRange();
            AdaptToRange();
            RefreshLimitLabels();
        }

        public void Push(int serie, DateTime time, double value)
        {
            // Invoke blocks the calling thread until the legend update has run on the UI thread.
            // The return inside only leaves the lambda, so points of a disabled series are still
            // stored and linked, with hidden lines.
            Dispatcher.Invoke(new Action(() =>
                {
                    label.Visibility = System.Windows.Visibility.Hidden;
                    var cLegend = valuestack.Children.Cast<CurveLegend>().FirstOrDefault(x => (int)x.Tag == serie);
                    if (cLegend != null)
                        cLegend.lblValue.Text = value.ToString("F5");
                    if (!curveEnabled[serie]) return;

                    if (!valuestack.Children.Cast<CurveLegend>().Any(x => (int)x.Tag == serie))
                    {
                        var legend = new CurveLegend() { ValueName = GetName(serie), Tag = serie, Value = value, Enabled = true };
                        AssignColor(serie);
                        legend.colorIndicator.Fill = colors[serie];
                        valuestack.Children.Add(legend);
                        legend.chkName.Checked += new RoutedEventHandler(C_Checked);
                        legend.chkName.Unchecked += new RoutedEventHandler(C_Checked);
                    }
                }));

            // Non-finite values still reach the legend text above, but they are never stored or
            // plotted.
            if (double.IsInfinity(value) || double.IsNaN(value) || double.IsNegativeInfinity(value) || double.IsPositiveInfinity(value)) return;

            // The legend's checkboxes read the series on the UI thread, so they change under the
            // same lock. The new point is stored before the range is computed, which includes it.
            lock (series)
            {
                if (!serieIndices.Contains(serie)) serieIndices.Add(serie);

                if (!series.ContainsKey(serie))
                {
                    series[serie] = new List<DataPoint>();
                }

                series[serie].Add(new DataPoint() { Serie = serie, Assigned = true, Time = time, Value = value });
            }

            // The window follows the newest time from any series, so older segments slide left and
            // AdaptToRange prunes them.
            xrange[0] = time.AddSeconds(-20.0);
            xrange[1] = time;
            AdaptRange();
            AdaptToRange();
            
            // A segment needs two points, so the first value of a series draws nothing.
            if (series[serie].Count >= 2)
            {
                Link(serie);
            }

            Dispatcher.Invoke(new Action(() =>
                {
                    RefreshLimitLabels();
                }));
        }
                
        /// <summary>
        /// Pads the enabled series' min and max by 10% of their span, with at least 0.1. For
        /// example, values from 2 to 12 give a range of 1 to 13, and a flat 5 gives 4.9 to 5.1.
        /// </summary>
        private void AdaptRange()
        {
            double min, max;
            lock (series)
            {
                try
                {
                    min = serieIndices.Where(x => curveEnabled[x]).Min(x => series[x].Min(y => y.Value));
                    max = serieIndices.Where(x => curveEnabled[x]).Max(x => series[x].Max(y => y.Value));
                    yextremes[0] = yrange[0] = min - Math.Max(0.1, Math.Abs(max - min) * 0.1);
                    yextremes[1] = yrange[1] = max + Math.Max(0.1, Math.Abs(max - min) * 0.1);
                }
                catch
                {
                    // Min throws on an empty sequence when no series is enabled or stored, which
                    // lands here and resets the range to 0 to 1.
                    yextremes[0] = yrange[0] = 0.0;
                    yextremes[1] = yrange[1] = 1.0;
                }
            }
        }

        private void AdaptToRange()
        {
            Dispatcher.Invoke(new Action(() =>
            {
                List<DataPoint> remove = new List<DataPoint>();

                foreach (var dp in serieLines.Keys)
                {
                    var l = serieLines[dp].Item2;
                    l.X1 = calcX(dp.Time);
                    l.X2 = calcX(serieLines[dp].Item1.Time);
                    l.Y1 = calcY(dp.Value);
                    l.Y2 = calcY(serieLines[dp].Item1.Value);
                    // X1 is the newer end, so a segment is dropped only once its newer point
                    // passes the left edge. Removal waits until after the loop because the
                    // dictionary cannot change while it is being enumerated.
                    if (l.X1 < 0.0)
                    {
                        remove.Add(dp);
                    }
                }

                foreach (var p in remove)
                {
                    canvas.Children.Remove(serieLines[p].Item2);
                    serieLines.Remove(p);
                }
            }));
        }

        private void Link(int serie)
        {
            // Joins the newest point to the one before it, which needs at least two points in the
            // series.
            Link(series[serie][series[serie].Count - 1], series[serie][series[serie].Count - 2]);
        }

        private double calcX(DateTime time)
        {
            // Maps the X window linearly onto the canvas width: with a 20 s window and a width of
            // 400, a point 10 s after xrange[0] lands at 200, and earlier times go negative.
            return canvas.ActualWidth * (time - xrange[0]).TotalMilliseconds / (xrange[1] - xrange[0]).TotalMilliseconds;
        }

        private double calcY(double val)
        {
            // Flipped because canvas Y grows downward: with yrange 0..10 and a height of 200, the
            // value 7.5 gives (1 - 0.75) * 200 = 50.
            return (1.0 - ((val - yrange[0]) / (yrange[1] - yrange[0]))) * canvas.ActualHeight;
        }
        

        private void Link(DataPoint dp1, DataPoint dp2)
        {
            Dispatcher.Invoke(new Action(() =>
            {
                Line l = new Line()
                {
                    X1 = calcX(dp1.Time),
                    X2 = calcX(dp2.Time),
                    Y1 = calcY(dp1.Value),
                    Y2 = calcY(dp2.Value),
                    Stroke = colors[dp1.Serie],
                    StrokeThickness = 1.0,
                    Visibility = curveEnabled[dp1.Serie] ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden
                };

                // Keyed by the newer point, which matches AdaptToRange reading X1 as the newer
                // end.
                serieLines[dp1] = new Tuple<DataPoint, Line>(dp2, l);

                canvas.Children.Add(l);
            }));
        }
        
        /// <summary>
        /// Touches controls, so it must run on the UI thread, as Push ensures through Invoke.
        /// </summary>
        private void RefreshLimitLabels()
        {
            if (serieLines.Count() != 0)
            {
                lblMinX.Text = xrange[0].ToString("HH:mm:ss");
                lblMaxX.Text = xrange[1].ToString("HH:mm:ss");
                lblMinY.Text = yrange[0].ToString("F3");
                lblMaxY.Text = yrange[1].ToString("F3");
            }
            else
            {
                lblMinX.Text = lblMaxX.Text = lblMinY.Text = lblMaxY.Text = "";
            }
        }

        private void button_Click(object sender, RoutedEventArgs e)
        {
            AdaptRange();
            AdaptToRange();
            RefreshLimitLabels();
        }

        /// <summary>
        /// Volatile so other threads can read it; it is set only when the window closes.
        /// </summary>
        public volatile bool terminated = false;

        private void Window_Closed(object sender, EventArgs e)
        {
            terminated = true;
        }
    }
}
