// Stand-in for System.Windows.Forms.DataVisualization.Charting, which Mono leaves unimplemented.
// It holds only the members Form1 uses and draws each series as a filled area over time.
using System;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Linq;

namespace System.Windows.Forms.DataVisualization.Charting
{
    public enum SeriesChartType { SplineArea }

    public enum ChartValueType { Time }

    public class ElementPosition
    {
        public float X, Y, Width, Height;

        public ElementPosition(float x, float y, float width, float height)
        {
            X = x; Y = y; Width = width; Height = height;
        }
    }

    public class LabelStyle
    {
        public string Format { get; set; } = "";
    }

    public class Axis
    {
        public LabelStyle LabelStyle { get; } = new LabelStyle();
        public double Minimum { get; set; } = double.NaN;
        public double Maximum { get; set; } = double.NaN;
    }

    public class ChartArea
    {
        public string Name { get; }
        public Axis AxisX { get; } = new Axis();
        public ElementPosition InnerPlotPosition { get; set; } = new ElementPosition(0, 0, 100, 100);

        public ChartArea(string name) { Name = name; }
    }

    public class DataPoint
    {
        public double XValue { get; set; }
        public double[] YValues { get; set; }
    }

    public class DataPointCollection : Collection<DataPoint>
    {
        public void AddXY(DateTime xValue, double yValue)
        {
            Add(new DataPoint { XValue = xValue.ToOADate(), YValues = new[] { yValue } });
        }
    }

    public class Series
    {
        public string Name { get; }
        public SeriesChartType ChartType { get; set; }
        public Color Color { get; set; }
        public ChartValueType XValueType { get; set; }
        public DataPointCollection Points { get; } = new DataPointCollection();

        public Series(string name) { Name = name; }
    }

    public class SeriesCollection : Collection<Series>
    {
        public Series this[string name] => this.First(s => s.Name == name);
    }

    public class Chart : Control
    {
        public Collection<ChartArea> ChartAreas { get; } = new Collection<ChartArea>();
        public SeriesCollection Series { get; } = new SeriesCollection();

        public Chart()
        {
            DoubleBuffered = true;
            BackColor = Color.White;
        }

        // The axes are worked out from the points on every paint, so resetting them only asks for one.
        public void ResetAutoValues() => Invalidate();

        /// <summary>
        /// Unlike the library chart, which draws SplineArea as smooth curves over every chart area
        /// and labels the Y axis, this stub ignores ChartType and XValueType, paints each series as
        /// a straight-edged polygon from its points down to the zero line in the first chart area
        /// only, and labels just the X axis, with five dates at even steps.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var points = Series.SelectMany(s => s.Points).ToList();
            if (ChartAreas.Count == 0 || points.Count == 0) return;

            Axis axisX = ChartAreas[0].AxisX;
            ElementPosition p = ChartAreas[0].InnerPlotPosition;
            var plot = new RectangleF(Width * p.X / 100, Height * p.Y / 100, Width * p.Width / 100, Height * p.Height / 100);
            double xMin = double.IsNaN(axisX.Minimum) ? points.Min(d => d.XValue) : axisX.Minimum;
            double xMax = double.IsNaN(axisX.Maximum) ? points.Max(d => d.XValue) : axisX.Maximum;
            double yMin = Math.Min(0, points.Min(d => d.YValues[0]));
            double yMax = Math.Max(0, points.Max(d => d.YValues[0]));
            double xSpan = xMax > xMin ? xMax - xMin : 1, ySpan = yMax > yMin ? yMax - yMin : 1;
            Func<double, float> toX = x => (float)(plot.Left + (x - xMin) / xSpan * plot.Width);
            Func<double, float> toY = y => (float)(plot.Bottom - (y - yMin) / ySpan * plot.Height);

            foreach (var s in Series.Where(s => s.Points.Count > 0))
            {
                var outline = s.Points.Select(d => new PointF(toX(d.XValue), toY(d.YValues[0]))).ToList();
                outline.Add(new PointF(outline.Last().X, toY(0)));
                outline.Insert(0, new PointF(outline[0].X, toY(0)));
                using (var brush = new SolidBrush(s.Color))
                    e.Graphics.FillPolygon(brush, outline.ToArray());
            }

            e.Graphics.DrawRectangle(Pens.Gray, plot.X, plot.Y, plot.Width, plot.Height);
            for (int i = 0; i <= 4; i++)
            {
                double x = xMin + xSpan * i / 4;
                string label = DateTime.FromOADate(x).ToString(axisX.LabelStyle.Format);
                SizeF size = e.Graphics.MeasureString(label, Font);
                e.Graphics.DrawString(label, Font, Brushes.Black, toX(x) - size.Width / 2, plot.Bottom + 4);
            }
        }
    }
}
