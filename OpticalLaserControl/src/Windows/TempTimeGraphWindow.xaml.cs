/*
 * Records temperature and power samples and plots both against the sample index, with temperature
 * on the left axis, power on the right, and the bottom axis labelled with each sample's time
 * string. Samples are accepted only while GraphGoing is true; the toggle button flips it, reset
 * empties everything and stops, and download writes the samples to a CSV file once stopped. The
 * three reading lists, the two series and GraphCount are shared state that grow together, one
 * entry per accepted sample. The window is its own DataContext, so XAML bindings read these
 * properties directly.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;

namespace OpticalLaserControl.Windows
{
    /// <summary>
    /// Interaction logic for TempTimeGraphWindow.xaml
    /// </summary>
    public partial class TempTimeGraphWindow : Window, INotifyPropertyChanged
    {
        // Property changed event to notify UI
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// With no argument, CallerMemberName fills in the calling member's name; the GraphGoing
        /// setter passes names explicitly because it also has to notify for GraphString.
        /// </summary>
        protected void NotifyPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private bool _graphGoing;
        public bool GraphGoing
        {
            get => _graphGoing;
            // GraphString has no storage of its own and is computed from GraphGoing, so its change
            // is raised here; otherwise a label bound to it would keep showing the old Start/Stop
            // text. Both notifications fire even when the value is unchanged.
            set
            {
                _graphGoing = value;
                NotifyPropertyChanged(nameof(GraphGoing));
                NotifyPropertyChanged(nameof(GraphString));
            }
        }

        public string GraphString
        {
            get
            {
                if (GraphGoing)
                {
                    return "Stop";
                }
                else
                {
                    return "Start";
                }
            }
        }

        // Interval between measurments in milliseconds
        public int Interval { get; set; }

        /// <summary>
        /// Number of accepted samples: it is the x coordinate given to the next point and the row
        /// count written by DownloadGraph, and it matches the length of each reading list.
        /// </summary>
        public int GraphCount { get; set; }
        public PlotModel TempTimePlotModel { get; set; }
        public LineSeries TempTimeSeries { get; set; }
        public LineSeries PowerTimeSeries { get; set; }
        public List<double> TempReadings { get; set; }
        public List<double> PowerReadings { get; set; }
        public List<string> TimeReadings { get; set; }
        public PlotController TempTimePlotController { get; set; }
        public TempTimeGraphWindow()
        {
            InitializeComponent();
            this.DataContext = this;
            Interval = 100;
            GraphCount = 0;
            GraphGoing = false;

            TempReadings = new List<double>();
            PowerReadings = new List<double>();
            TimeReadings = new List<string>();

            TempTimePlotModel = new PlotModel { };
            // Points are plotted at x = sample index, so this axis uses Formatter to show the
            // recorded time strings in place of the numbers.
            TempTimePlotModel.Axes.Add(new LinearAxis
            {
                Position = AxisPosition.Bottom,
                Key = "txAxis",
                Title = "Time",
                MajorGridlineStyle = OxyPlot.LineStyle.Automatic,
                LabelFormatter=Formatter
            });
            // The keys given to these two axes are the ones the series name in YAxisKey, which is
            // how each line is tied to its own vertical scale.
            TempTimePlotModel.Axes.Add(new LinearAxis
            { 
                Position = AxisPosition.Left,
                Key = "tempAxis",
                Title = "Temp (°C)",
            });
            TempTimePlotModel.Axes.Add(new LinearAxis
            { 
                Position = AxisPosition.Right,
                Key = "powerAxis",
                Title = "Percent (%)",
            });

            TempTimeSeries = new LineSeries
            {
                YAxisKey="tempAxis",
                Color=OxyColor.FromRgb(25,118,210),
                RenderInLegend = false,
                Title = "Temp"
            };
            PowerTimeSeries = new LineSeries
            {
                YAxisKey = "powerAxis",
                Color = OxyColor.FromRgb(255, 171, 0),
                RenderInLegend = false,
                Title = "Power"
            };

            TempTimePlotModel.Series.Add(TempTimeSeries);
            TempTimePlotModel.Series.Add(PowerTimeSeries);

            TempTimePlotController = new PlotController();
            TempTimeGraphPlot.Controller = TempTimePlotController;
            
            // Zooming and what not.

            // Zoom the axes with the mouse wheel using the Shift key
            TempTimePlotController.BindMouseWheel(OxyModifierKeys.Shift, PlotCommands.ZoomWheel);
            // Zoom a rectangle with the middle mouse button using the Ctrl and Alt keys
            TempTimePlotController.BindMouseDown(OxyMouseButton.Middle, OxyModifierKeys.Control | OxyModifierKeys.Alt, PlotCommands.ZoomRectangle);
            // Reset the zoom with the middle mouse button
            TempTimePlotController.BindMouseDown(OxyMouseButton.Middle, OxyModifierKeys.None, PlotCommands.ResetAt);
            // Pan the axes with the left mouse button dragging the plot
            TempTimePlotController.BindMouseDown(OxyMouseButton.Left, PlotCommands.PanAt);
            // Track mouse position with left mouse button and hold ctrl
            TempTimePlotController.BindMouseDown(OxyMouseButton.Left, OxyModifierKeys.Control, PlotCommands.Track);
            // Track only points and display other axes with left mouse hold shift
            TempTimePlotController.BindMouseDown(OxyMouseButton.Left, OxyModifierKeys.Shift, PlotCommands.PointsOnlyTrack);
            // Track by snapping to points with left mouse hold alt
            TempTimePlotController.BindMouseDown(OxyMouseButton.Left, OxyModifierKeys.Alt, PlotCommands.SnapTrack);
            // Zoom a rectangle with the right mouse button
            TempTimePlotController.BindMouseDown(OxyMouseButton.Right, PlotCommands.ZoomRectangle);
            // Track mouse position with right mouse button and hold ctrl
            TempTimePlotController.BindMouseDown(OxyMouseButton.Right, OxyModifierKeys.Control, PlotCommands.Track);
            // Track only points and display other axes with right mouse hold shift
            TempTimePlotController.BindMouseDown(OxyMouseButton.Right, OxyModifierKeys.Shift, PlotCommands.PointsOnlyTrack);
            // Track by snapping to points with right mouse hold alt
            TempTimePlotController.BindMouseDown(OxyMouseButton.Right, OxyModifierKeys.Alt, PlotCommands.SnapTrack);
        }

        /// <summary>
        /// Returns a time label only for a tick at a whole-number index that has a reading. With
        /// three readings, 2.0 gives TimeReadings[2]; 2.5 truncates to 2, but 2 - 2.5 is not 0, so
        /// it gives "-"; 3.0 is out of range and gives "-"; -0.5 truncates to 0 but fails the
        /// whole-number check.
        /// </summary>
        private string Formatter(double d)
        {
            int index = (int)d;
            if (index >= TimeReadings.Count || index-d!=0 || index < 0)
            {
                return "-";
            }
            else
            {
                return TimeReadings[index];
            }
        }

        public void StartGraph()
        {
            GraphGoing = true;
        }

        public void StopGraph()
        {
            GraphGoing = false;
        }

        /// <summary>
        /// Lists and series are cleared together and GraphCount is reset to 0, so the next sample
        /// lands at x = 0 and index 0 again; InvalidatePlot(true) redraws the emptied plot.
        /// Recording is left stopped.
        /// </summary>
        public void ResetGraph()
        {
            TempReadings.Clear();
            PowerReadings.Clear();
            TimeReadings.Clear();
            TempTimeSeries.Points.Clear();
            PowerTimeSeries.Points.Clear();

            GraphCount = 0;
            TempTimePlotModel.InvalidatePlot(true);
            GraphGoing = false;
        }

        /// <summary>
        /// Refuses to save while recording. Otherwise writes a header and then one row per sample,
        /// taken by index from the three lists, with values formatted using Globals.GlobalCulture.
        /// </summary>
        public void DownloadGraph()
        {
            // Check if the graph is going
            if (GraphGoing)
            {
                MuiMessageBox.Show("Please stop graph before saving", "Woah", MessageBoxButton.OK, MuiMessageBoxImage.Warning);
                return;
            }
            using (System.Windows.Forms.SaveFileDialog dialog = new System.Windows.Forms.SaveFileDialog{
                Filter = "CSV Files (*.csv)|*.csv|All files (*.*)|*.*",
                DefaultExt="csv",
                OverwritePrompt=true,
                FileName = "temptime.csv"
            })
            {
                // If the dialog is cancelled, nothing is written; OverwritePrompt makes the dialog
                // ask before an existing file is chosen.
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    // This constructor creates the file or replaces its whole contents, and the
                    // using block closes it even if a write throws.
                    using (StreamWriter writer = new StreamWriter(dialog.FileName))
                    {
                        writer.WriteLine("Time,Temp,Power");
                        for (int i = 0; i < GraphCount; i++)
                        {
                            writer.WriteLine(string.Format(Globals.GlobalCulture, "{0},{1},{2}", TimeReadings[i], TempReadings[i], PowerReadings[i]));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Calls made while stopped are dropped. Otherwise each value goes into its list and its
        /// series at x = GraphCount before the increment, so the first sample sits at x = 0 and the
        /// second at x = 1, matching the TimeReadings index that Formatter looks up.
        /// </summary>
        public void Graph(string time,double temp, double power)
        {
            if (GraphGoing)
            {
                TimeReadings.Add(time);
                TempReadings.Add(temp);
                PowerReadings.Add(power);
                TempTimeSeries.Points.Add(new DataPoint(GraphCount, temp));
                PowerTimeSeries.Points.Add(new DataPoint(GraphCount, power));
                // The plot is redrawn with updated data after every accepted sample.
                TempTimePlotModel.InvalidatePlot(true);
                GraphCount++;
            }
        }

        private void ResetGraph_Click(object sender, RoutedEventArgs e)
        {
            ResetGraph();
        }

        /// <summary>
        /// Uses the current state to choose the action, so one button both starts and stops
        /// recording, and its text follows through GraphString.
        /// </summary>
        private void ToggleGraph_Click(object sender, RoutedEventArgs e)
        {
            if (GraphGoing)
            {
                StopGraph();
            }
            else
            {
                StartGraph();
            }
        }

        private void Download_Click(object sender, RoutedEventArgs e)
        {
            DownloadGraph();
        }
    }
}
