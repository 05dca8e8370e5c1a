// Stand-in for System.Windows.Forms.DataVisualization (the WinForms chart), which no registry
// here serves: chart areas, axes, series and data points, written from what the callers use.
using System.Collections.ObjectModel;
using System.Drawing;
using System.Runtime.Versioning;

namespace System.Windows.Forms.DataVisualization.Charting
{
    public enum SeriesChartType
    {
        Line
    }

    [SupportedOSPlatform("windows")]
    public class ChartArea
    {
        public string Name { get; set; } = "";

        public Axis AxisX { get; } = new Axis();

        public Axis AxisY { get; } = new Axis();

        internal Chart? Chart { get; set; }

        /// <summary>Works out the automatic axis limits from the data and repaints.</summary>
        public void RecalculateAxesScale()
        {
            Scale();
            Chart?.Invalidate();
        }

        /// <summary>
        /// Sets the axes' limits from this area's series (those naming it, plus unassigned ones
        /// when it is the first area) and returns those series.
        /// </summary>
        internal List<Series> Scale()
        {
            var first = Chart?.ChartAreas.IndexOf(this) == 0;
            var series = Chart?.Series.Where(s => s.ChartArea == Name || (first && string.IsNullOrEmpty(s.ChartArea))).ToList() ?? new List<Series>();
            var points = series.SelectMany(s => s.Points).ToList();
            AxisX.Scale(points.Select(p => p.XValue));
            AxisY.Scale(points.Select(p => p.YValues[0]));
            return series;
        }
    }

    /// <summary>Minimum and Maximum are fixed limits; NaN means taken from the data.</summary>
    [SupportedOSPlatform("windows")]
    public class Axis
    {
        public double Minimum { get; set; } = double.NaN;

        public double Maximum { get; set; } = double.NaN;

        public LabelStyle LabelStyle { get; } = new LabelStyle();

        internal double Low { get; private set; }

        internal double High { get; private set; } = 1;

        internal void Scale(IEnumerable<double> values)
        {
            var finite = values.Where(double.IsFinite).DefaultIfEmpty(0).ToList();
            Low = double.IsNaN(Minimum) ? finite.Min() : Minimum;
            High = double.IsNaN(Maximum) ? finite.Max() : Maximum;
            if (!(High > Low))
            {
                High = Low + 1;
            }
        }

        internal string Label(double value) => value.ToString(LabelStyle.Format);
    }

    [SupportedOSPlatform("windows")]
    public class LabelStyle
    {
        public string Format { get; set; } = "";
    }

    [SupportedOSPlatform("windows")]
    public class Series
    {
        public string Name { get; set; } = "";

        public string ChartArea { get; set; } = "";

        public SeriesChartType ChartType { get; set; } = SeriesChartType.Line;

        public Color Color { get; set; } = Color.Empty;

        /// <summary>Kept only; this stand-in shows no tooltips.</summary>
        public string ToolTip { get; set; } = "";

        public DataPointCollection Points { get; } = new DataPointCollection();
    }

    [SupportedOSPlatform("windows")]
    public class DataPointCollection : Collection<DataPoint>
    {
        public void AddXY(double x, double y)
        {
            Add(new DataPoint(x, y));
        }
    }

    [SupportedOSPlatform("windows")]
    public class DataPoint
    {
        public DataPoint(double x, double y)
        {
            XValue = x;
            YValues = new[] { y };
        }

        public double XValue { get; set; }

        public double[] YValues { get; set; }
    }
}
