// Stand-in for the ScottPlot.WPF 4 plotting control (a renderer, not served here). It holds the
// series, limits and labels that DashboardPage hands it and shows the title and the newest value
// of each series as text; it draws no chart.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;

namespace ScottPlot
{
    public class WpfPlot : UserControl
    {
        private readonly TextBlock _text = new TextBlock { Margin = new System.Windows.Thickness(5) };

        public WpfPlot()
        {
            Content = _text;
        }

        public Plot Plot { get; } = new Plot();

        public Configuration Configuration { get; } = new Configuration();

        public event EventHandler RightClicked;

        /// <summary>
        /// The body is empty here; in ScottPlot 4 this handler opens the control's default
        /// right-click menu.
        /// </summary>
        public void DefaultRightClickEvent(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Writes the title and the last value of every series.
        /// </summary>
        public void Refresh(bool lowQuality = false)
        {
            var lines = new List<string> { Plot.TitleText };
            foreach (var series in Plot.Series)
            {
                lines.Add($"{series.Label}: {series.Ys.LastOrDefault()}");
            }
            _text.Text = string.Join(Environment.NewLine, lines.Where(l => l != null));
        }
    }

    public class Configuration
    {
        public Control.QualityMode Quality { get; set; }
        public bool ScrollWheelZoom { get; set; } = true;
        public bool LockVerticalAxis { get; set; }
    }

    public static class Style
    {
        public static readonly string Light1 = "Light1";
    }

    public class Series
    {
        public double[] Xs { get; set; }
        public double[] Ys { get; set; }
        public string Label { get; set; }
        public bool ShowValuesAboveBars { get; set; }
    }

    public class Axis
    {
        public bool Locked { get; private set; }
        public bool ShowTicks { get; private set; } = true;
        public bool ShowLine { get; private set; } = true;
        public string Format { get; private set; }

        public void LockLimits(bool locked = true) => Locked = locked;
        public void Ticks(bool show) => ShowTicks = show;
        public void Line(bool show) => ShowLine = show;
        public void TickLabelFormat(string format, bool dateTimeFormat) => Format = format;
    }

    public class Plot
    {
        public List<Series> Series { get; } = new List<Series>();
        public string TitleText { get; private set; }
        public string StyleName { get; private set; }
        public bool ShowLegend { get; private set; }
        public (double Min, double Max) LimitsX { get; private set; }
        public (double Min, double Max) LimitsY { get; private set; }
        public Axis XAxis { get; } = new Axis();
        public Axis YAxis { get; } = new Axis();
        public Axis YAxis2 { get; } = new Axis();

        public void SetAxisLimitsX(double min, double max) => LimitsX = (min, max);
        public void SetAxisLimitsY(double min, double max) => LimitsY = (min, max);
        public void Style(string style) => StyleName = style;
        public void Legend(bool enable = true) => ShowLegend = enable;
        public void Title(string title) => TitleText = title;
        /// <summary>
        /// The positions are ignored and the labels are only stored, joined by commas, as the X
        /// axis format; ScottPlot places each label at its position.
        /// </summary>
        public void XTicks(double[] positions, string[] labels) => XAxis.TickLabelFormat(string.Join(",", labels), false);

        /// <summary>
        /// lineWidth and markerSize are ignored and only the arrays and label are stored, unlike
        /// ScottPlot, which draws with them.
        /// </summary>
        public Series AddScatter(double[] xs, double[] ys, double lineWidth = 1, float markerSize = 5, string label = null)
        {
            var series = new Series { Xs = xs, Ys = ys, Label = label };
            Series.Add(series);
            return series;
        }

        public Series AddBar(double[] values, double[] positions)
        {
            var series = new Series { Xs = positions, Ys = values };
            Series.Add(series);
            return series;
        }
    }
}

namespace ScottPlot.Control
{
    public enum QualityMode
    {
        Low,
        High,
        LowWhileDragging
    }
}
