using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;

namespace OS.OBDII.Models
{
    /// <summary>
    /// A live plot of one PID: time along Axes[0], the value along Axes[1].
    /// </summary>
    public class DataPlotModel : PlotModel
    {
        private readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();

        public DataPlotModel() : this("Time")
        {
        }

        public DataPlotModel(string xAxisTitle)
        {
            Axes.Add(new LinearAxis { Position = AxisPosition.Bottom, Title = xAxisTitle });
            Axes.Add(new LinearAxis { Position = AxisPosition.Left });
            Series.Add(new LineSeries { ItemsSource = Points });
        }

        public uint Id { get; set; }

        public string PlotLabel
        {
            get => Axes[1].Title;
            set => Axes[1].Title = value;
        }

        public List<DataPoint> Points { get; } = new List<DataPoint>();

        /// <summary>
        /// Adds a value at the seconds since the plot was reset.
        /// </summary>
        public void AddDataPoint(double y) => AddDataPoint(clock.Elapsed.TotalSeconds, y);

        public void AddDataPoint(double x, double y)
        {
            lock (Points)
                Points.Add(new DataPoint(x, y));
        }

        public void ResetData()
        {
            lock (Points)
                Points.Clear();
            clock.Restart();
        }
    }
}
