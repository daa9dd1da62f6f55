// Stand-in for the ScottPlot 4 API, for running the program here.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using ScottPlot.Plottable;
using ScottPlot.Renderable;
using ScottPlot.Styles;
using GdiFont = System.Drawing.Font;

namespace ScottPlot
{
    /// <summary>
    /// A Plot keeps its plottables under a lock, along with axis limits set by code, and fits any
    /// bound left unset to the data. Each render snapshots the plottables, resolves the limits, and
    /// sizes the data area from the tick labels or from manual padding. It then fills that area and
    /// draws the grid, the plottables clipped to the area, and finally the axes. It returns the
    /// Mapping, which the control reuses to turn mouse positions into data coordinates.
    /// </summary>
    public enum LineStyle { Solid, Dot }

    public enum Alignment { UpperLeft, UpperCenter, MiddleCenter }

    public struct PixelPadding
    {
        public float Left { get; set; }
        public float Right { get; set; }
        public float Bottom { get; set; }
        public float Top { get; set; }

        public PixelPadding(float left, float right, float bottom, float top)
        {
            Left = left; Right = right; Bottom = bottom; Top = top;
        }
    }

    public struct AxisLimits
    {
        public double XMin { get; }
        public double XMax { get; }
        public double YMin { get; }
        public double YMax { get; }

        public AxisLimits(double xMin, double xMax, double yMin, double yMax)
        {
            XMin = xMin; XMax = xMax; YMin = yMin; YMax = yMax;
        }
    }

    public static class Style
    {
        public static IStyle Monospace { get; } = new MonospaceStyle();
    }

    internal sealed class MonospaceStyle : IStyle { }

    /// <summary>Data-to-pixel mapping of one render; the pixel functions and their inverses.</summary>
    internal sealed class Mapping
    {
        public readonly RectangleF Data;
        public readonly double XMin, XMax, YMin, YMax;

        public Mapping(RectangleF data, AxisLimits l)
        {
            Data = data; XMin = l.XMin; XMax = l.XMax; YMin = l.YMin; YMax = l.YMax;
        }

        public double X(double x) => Data.Left + (x - XMin) / (XMax - XMin) * Data.Width;
        public double Y(double y) => Data.Bottom - (y - YMin) / (YMax - YMin) * Data.Height;
        public double XData(double px) => XMin + (px - Data.Left) / Data.Width * (XMax - XMin);
        public double YData(double py) => YMin + (Data.Bottom - py) / Data.Height * (YMax - YMin);
    }

    public class Plot
    {
        private readonly object sync = new object();
        private readonly List<IPlottable> plottables = new List<IPlottable>();
        private double? xMin, xMax, yMin, yMax;
        private Color figureBackground = Color.White, dataBackground = Color.White;
        private Color gridColor = Color.FromArgb(230, 230, 230);
        private LineStyle gridStyle = LineStyle.Solid;
        private float padding = 8;
        private PixelPadding? manualPadding;
        private bool monospaceTicks;

        internal int Width, Height;

        public Axis XAxis { get; } = new Axis(true);
        public Axis BottomAxis => XAxis;
        public Axis YAxis { get; } = new Axis(false);

        public Plot(int width = 800, int height = 600)
        {
            Width = Math.Max(1, width);
            Height = Math.Max(1, height);
        }

        internal void Resize(int width, int height)
        {
            Width = Math.Max(1, width);
            Height = Math.Max(1, height);
        }

        // ---- plottables ----

        private T Add<T>(T p) where T : IPlottable
        {
            lock (sync) plottables.Add(p);
            return p;
        }

        public void Clear() { lock (sync) plottables.Clear(); }

        public void Remove(IPlottable plottable) { lock (sync) plottables.Remove(plottable); }

        /// <summary>
        /// The label is ignored and nothing here draws a legend; in ScottPlot the label names this
        /// series in the legend.
        /// </summary>
        public ScatterPlot AddScatterLines(double[] xs, double[] ys, Color? color = null, float lineWidth = 1,
            LineStyle lineStyle = LineStyle.Solid, string? label = null)
            => Add(new ScatterPlot(xs, ys, color ?? Color.FromArgb(31, 119, 180), lineWidth, lineStyle));

        public VLine AddVerticalLine(double x, Color? color = null, float lineWidth = 1, LineStyle lineStyle = LineStyle.Solid)
            => Add(new VLine(x, color ?? Color.Black, lineWidth, lineStyle));

        public Annotation AddAnnotation(string label, Alignment alignment = Alignment.UpperLeft)
            => Add(new Annotation(label, alignment));

        public Heatmap AddHeatmap(double[,] intensities, Drawing.Colormap? colormap = null)
        {
            var h = new Heatmap();
            h.Update(intensities, colormap);
            return Add(h);
        }

        public Polygon AddFill(double[] xs, double[] ys, double baseline = 0, Color? color = null, double lineWidth = 0)
            => Add(new Polygon(xs, ys, baseline, color ?? Color.FromArgb(80, 31, 119, 180), (float)lineWidth));

        // ---- axis limits ----

        private static double? Finite(double? v) => v.HasValue && !double.IsNaN(v.Value) && !double.IsInfinity(v.Value) ? v : null;

        /// <summary>
        /// The axis indices are ignored, so there is a single x axis and a single y axis; ScottPlot
        /// uses them to choose among additional axes.
        /// </summary>
        public void SetAxisLimits(double? xMin = null, double? xMax = null, double? yMin = null, double? yMax = null,
            int xAxisIndex = 0, int yAxisIndex = 0)
        {
            if (Finite(xMin) is double a) this.xMin = a;
            if (Finite(xMax) is double b) this.xMax = b;
            if (Finite(yMin) is double c) this.yMin = c;
            if (Finite(yMax) is double d) this.yMax = d;
        }

        public void SetAxisLimitsX(double xMin, double xMax, int xAxisIndex = 0) => SetAxisLimits(xMin, xMax, null, null);

        public void SetAxisLimitsY(double yMin, double yMax, int yAxisIndex = 0) => SetAxisLimits(null, null, yMin, yMax);

        public AxisLimits GetAxisLimits(int xAxisIndex = 0, int yAxisIndex = 0) => ResolveLimits(Snapshot());

        /// <summary>
        /// Does nothing here; in ScottPlot, enabling it keeps the same units per pixel on both
        /// axes.
        /// </summary>
        public void AxisScaleLock(bool enable) { }

        private IPlottable[] Snapshot() { lock (sync) return plottables.ToArray(); }

        /// <summary>Limits set by code; a bound not set is fitted to the data.</summary>
        private AxisLimits ResolveLimits(IPlottable[] items)
        {
            double x0 = double.NaN, x1 = double.NaN, y0 = double.NaN, y1 = double.NaN;
            if (xMin == null || xMax == null || yMin == null || yMax == null)
            {
                var b = new Bounds();
                foreach (var p in items) (p as IDrawable)?.AddBounds(b);
                Fit(b.XMin, b.XMax, 0.05, out x0, out x1);
                Fit(b.YMin, b.YMax, 0.10, out y0, out y1);
            }
            Order(xMin ?? x0, xMax ?? x1, out x0, out x1);
            Order(yMin ?? y0, yMax ?? y1, out y0, out y1);
            return new AxisLimits(x0, x1, y0, y1);
        }

        private static void Fit(double lo, double hi, double margin, out double min, out double max)
        {
            if (double.IsInfinity(lo) || double.IsInfinity(hi) || lo > hi) { min = -10; max = 10; return; }
            double span = hi - lo;
            if (span == 0) span = lo == 0 ? 1 : Math.Abs(lo) * 0.1;
            min = lo - span * margin;
            max = hi + span * margin;
        }

        private static void Order(double a, double b, out double min, out double max)
        {
            if (a > b) { var t = a; a = b; b = t; }
            if (!(b - a > Math.Abs(a) * 1e-13)) { a -= 0.5; b += 0.5; }
            min = a; max = b;
        }

        // ---- style and layout ----

        public void Style(IStyle style) { if (style is MonospaceStyle) monospaceTicks = true; }

        public void Style(Color? figureBackground = null, Color? dataBackground = null)
        {
            if (figureBackground.HasValue) this.figureBackground = figureBackground.Value;
            if (dataBackground.HasValue) this.dataBackground = dataBackground.Value;
        }

        public void Grid(Color? color = null, LineStyle? lineStyle = null)
        {
            if (color.HasValue) gridColor = color.Value;
            if (lineStyle.HasValue) gridStyle = lineStyle.Value;
        }

        public void Layout(float padding) => this.padding = Math.Max(0, padding);

        public void ManualDataArea(PixelPadding padding) => manualPadding = padding;

        // ---- rendering ----

        public Bitmap Render(bool lowQuality = false) => RenderBitmap(Width, Height, lowQuality, out _);

        internal Bitmap RenderBitmap(int width, int height, bool lowQuality, out Mapping map)
        {
            var bmp = new Bitmap(Math.Max(1, width), Math.Max(1, height));
            using (var g = Graphics.FromImage(bmp))
                map = Draw(g, bmp.Width, bmp.Height, lowQuality);
            return bmp;
        }

        internal static Pen MakePen(Color color, float width, LineStyle style)
            => new Pen(color, width) { DashStyle = style == LineStyle.Dot ? DashStyle.Dot : DashStyle.Solid };

        private const float TickLength = 5;

        private Mapping Draw(Graphics g, int w, int h, bool lowQuality)
        {
            var items = Snapshot();
            var lim = ResolveLimits(items);
            g.SmoothingMode = lowQuality ? SmoothingMode.None : SmoothingMode.AntiAlias;
            g.TextRenderingHint = lowQuality ? TextRenderingHint.SingleBitPerPixelGridFit : TextRenderingHint.AntiAliasGridFit;
            g.Clear(figureBackground);

            string tickFamily = monospaceTicks ? FontFamily.GenericMonospace.Name : FontFamily.GenericSansSerif.Name;
            using var tickFont = new GdiFont(tickFamily, 12, FontStyle.Regular, GraphicsUnit.Pixel);
            using var xLabelFont = XAxis.MakeLabelFont();
            using var yLabelFont = YAxis.MakeLabelFont();
            Func<string, SizeF> measure = s => g.MeasureString(s, tickFont);
            float xLabelH = XAxis.LabelText.Length > 0 ? g.MeasureString(XAxis.LabelText, xLabelFont).Height : 0;
            float yLabelH = YAxis.LabelText.Length > 0 ? g.MeasureString(YAxis.LabelText, yLabelFont).Height : 0;

            RectangleF data;
            List<Tick> xTicks, yTicks;
            if (manualPadding is PixelPadding mp)
            {
                data = Rect(mp.Left, mp.Top, w - mp.Left - mp.Right, h - mp.Top - mp.Bottom);
                yTicks = YAxis.MakeTicks(lim.YMin, lim.YMax, data.Height, measure);
                xTicks = XAxis.MakeTicks(lim.XMin, lim.XMax, data.Width, measure);
            }
            else
            {
                float top = padding, right = padding;
                yTicks = YAxis.MakeTicks(lim.YMin, lim.YMax, h - top - padding - 30, measure);
                float left = padding + (yLabelH > 0 ? yLabelH + 2 : 0) + YAxis.TickAreaSize(yTicks, measure, TickLength);
                xTicks = XAxis.MakeTicks(lim.XMin, lim.XMax, w - left - right, measure);
                float bottomAxis = XAxis.TickAreaSize(xTicks, measure, TickLength) + (xLabelH > 0 ? xLabelH + 2 : 0);
                float bottom = padding + Math.Max(XAxis.MinSize, bottomAxis);
                data = Rect(left, top, w - left - right, h - top - bottom);
                yTicks = YAxis.MakeTicks(lim.YMin, lim.YMax, data.Height, measure);
            }
            var map = new Mapping(data, lim);

            using (var b = new SolidBrush(dataBackground)) g.FillRectangle(b, data);
            g.SetClip(data);
            using (var gridPen = MakePen(gridColor, 1, gridStyle))
            {
                foreach (var t in xTicks) if (t.Major) { float x = (float)map.X(t.Position); g.DrawLine(gridPen, x, data.Top, x, data.Bottom); }
                foreach (var t in yTicks) if (t.Major) { float y = (float)map.Y(t.Position); g.DrawLine(gridPen, data.Left, y, data.Right, y); }
            }
            foreach (var p in items)
                (p as IDrawable)?.Render(g, map);
            g.ResetClip();
            g.SmoothingMode = SmoothingMode.None;

            DrawXAxis(g, map, xTicks, tickFont, xLabelFont, xLabelH, w, h);
            DrawYAxis(g, map, yTicks, tickFont, yLabelFont, yLabelH, h);
            return map;
        }

        private static RectangleF Rect(float x, float y, float w, float h) => new RectangleF(x, y, Math.Max(1, w), Math.Max(1, h));

        private void DrawXAxis(Graphics g, Mapping map, List<Tick> ticks, GdiFont font, GdiFont labelFont, float labelH, int w, int h)
        {
            var d = map.Data;
            using var pen = new Pen(XAxis.AxisColor);
            using var brush = new SolidBrush(XAxis.AxisColor);
            using var center = new StringFormat { Alignment = StringAlignment.Center };
            g.DrawLine(pen, d.Left, d.Bottom, d.Right, d.Bottom);
            g.DrawLine(pen, d.Left, d.Top, d.Right, d.Top);
            float maxH = 0;
            foreach (var t in ticks)
            {
                float x = (float)map.X(t.Position);
                if (t.Major ? XAxis.MajorTicks : XAxis.MinorTicks)
                    g.DrawLine(pen, x, d.Bottom, x, d.Bottom + (t.Major ? TickLength : TickLength / 2));
                if (!t.Major || !XAxis.MajorLabels || t.Label.Length == 0) continue;
                var s = g.MeasureString(t.Label, font);
                maxH = Math.Max(maxH, s.Height);
                float lx = Math.Max(0, Math.Min(w - s.Width, x - s.Width / 2));
                float ty = Math.Max(d.Bottom + 1, Math.Min(d.Bottom + TickLength + 1, h - s.Height));
                g.DrawString(t.Label, font, brush, new RectangleF(lx, ty, s.Width + 1, s.Height + 1), center);
            }
            if (labelH <= 0) return;
            var ls = g.MeasureString(XAxis.LabelText, labelFont);
            float ly = Math.Min(h - ls.Height, d.Bottom + TickLength + 2 + maxH);
            g.DrawString(XAxis.LabelText, labelFont, brush, d.Left + d.Width / 2 - ls.Width / 2, ly);
        }

        private void DrawYAxis(Graphics g, Mapping map, List<Tick> ticks, GdiFont font, GdiFont labelFont, float labelH, int h)
        {
            var d = map.Data;
            using var pen = new Pen(YAxis.AxisColor);
            using var brush = new SolidBrush(YAxis.AxisColor);
            g.DrawLine(pen, d.Left, d.Top, d.Left, d.Bottom);
            g.DrawLine(pen, d.Right, d.Top, d.Right, d.Bottom);
            foreach (var t in ticks)
            {
                float y = (float)map.Y(t.Position);
                if (t.Major ? YAxis.MajorTicks : YAxis.MinorTicks)
                    g.DrawLine(pen, d.Left - (t.Major ? TickLength : TickLength / 2), y, d.Left, y);
                if (!t.Major || !YAxis.MajorLabels || t.Label.Length == 0) continue;
                var s = g.MeasureString(t.Label, font);
                float ly = Math.Max(0, Math.Min(h - s.Height, y - s.Height / 2));
                g.DrawString(t.Label, font, brush, d.Left - TickLength - 2 - s.Width, ly);
            }
            if (labelH <= 0) return;
            var state = g.Save();
            g.TranslateTransform(padding + labelH / 2, d.Top + d.Height / 2);
            g.RotateTransform(-90);
            using var center = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            g.DrawString(YAxis.LabelText, labelFont, brush, 0, 0, center);
            g.Restore(state);
        }
    }
}
