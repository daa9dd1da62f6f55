// Stand-in for the ScottPlot 4 API, for running the program here.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using GdiFont = System.Drawing.Font;

namespace ScottPlot.Styles
{
    public interface IStyle { }
}

namespace ScottPlot.Drawing
{
    public class Font
    {
        public string Name { get; set; } = "Segoe UI";
        public float Size { get; set; } = 12;
        public bool Bold { get; set; }
    }

    public class Colormap
    {
        private readonly int[] lut = new int[256];

        private Colormap(params (double at, int r, int g, int b)[] stops)
        {
            for (int i = 0; i < 256; i++)
            {
                double f = i / 255.0;
                int k = 1;
                while (k < stops.Length - 1 && stops[k].at < f) k++;
                var a = stops[k - 1];
                var b = stops[k];
                double t = b.at > a.at ? Math.Max(0, Math.Min(1, (f - a.at) / (b.at - a.at))) : 0;
                lut[i] = Color.FromArgb((int)(a.r + (b.r - a.r) * t), (int)(a.g + (b.g - a.g) * t), (int)(a.b + (b.b - a.b) * t)).ToArgb();
            }
        }

        /// <summary>ARGB for a fraction 0..1 of the colour range (clamped).</summary>
        internal int GetArgb(double fraction)
        {
            if (double.IsNaN(fraction)) return 0;
            return lut[(int)Math.Round(Math.Max(0, Math.Min(1, fraction)) * 255)];
        }

        /// <summary>
        /// The colours are straight-line blends between a few stops, so they only approximate the
        /// 256-entry tables that ScottPlot 4 uses for these colormaps.
        /// </summary>
        public static Colormap Turbo { get; } = new Colormap((0, 48, 18, 59), (0.13, 70, 117, 237), (0.25, 27, 207, 212),
            (0.38, 97, 252, 108), (0.5, 164, 252, 60), (0.63, 225, 221, 55), (0.75, 254, 155, 45), (0.88, 223, 68, 10), (1, 122, 4, 3));
        private static readonly Colormap viridis = new Colormap((0, 68, 1, 84), (0.25, 59, 82, 139), (0.5, 33, 145, 140), (0.75, 94, 201, 98), (1, 253, 231, 37));
        private static readonly Colormap plasma = new Colormap((0, 13, 8, 135), (0.25, 126, 3, 168), (0.5, 204, 71, 120), (0.75, 248, 149, 64), (1, 240, 249, 33));
        private static readonly Colormap magma = new Colormap((0, 0, 0, 4), (0.25, 81, 18, 124), (0.5, 183, 55, 121), (0.75, 252, 137, 97), (1, 252, 253, 191));
        private static readonly Colormap jet = new Colormap((0, 0, 0, 143), (0.125, 0, 0, 255), (0.375, 0, 255, 255), (0.625, 255, 255, 0), (0.875, 255, 0, 0), (1, 128, 0, 0));

        /// <summary>
        /// This stub knows only these five names, while ScottPlot 4 recognises many more colormaps.
        /// A name that is valid there throws or gives null here.
        /// </summary>
        public static Colormap? GetColormapByName(string name, bool throwIfNotFound = true)
        {
            switch ((name ?? "").Trim().ToLowerInvariant())
            {
                case "turbo": return Turbo;
                case "viridis": return viridis;
                case "plasma": return plasma;
                case "magma": return magma;
                case "jet": return jet;
            }
            if (throwIfNotFound) throw new ArgumentException("Colormap not found: " + name);
            return null;
        }
    }
}

namespace ScottPlot.Plottable
{
    public interface IPlottable { }

    internal sealed class Bounds
    {
        public double XMin = double.PositiveInfinity, XMax = double.NegativeInfinity;
        public double YMin = double.PositiveInfinity, YMax = double.NegativeInfinity;

        public void AddX(double x) { if (Ok(x)) { XMin = Math.Min(XMin, x); XMax = Math.Max(XMax, x); } }
        public void AddY(double y) { if (Ok(y)) { YMin = Math.Min(YMin, y); YMax = Math.Max(YMax, y); } }
        public static bool Ok(double v) => !double.IsNaN(v) && !double.IsInfinity(v);
    }

    internal interface IDrawable
    {
        void AddBounds(Bounds b);
        void Render(Graphics g, Mapping map);
    }

    internal static class PixelUtil
    {
        /// <summary>Keeps pixel coordinates within what GDI+ draws safely.</summary>
        public static float Px(double v) => (float)Math.Max(-1e6, Math.Min(1e6, v));
    }

    public class ScatterPlot : IPlottable, IDrawable
    {
        /// <summary>
        /// Gap is the only value and the only behaviour in this stub, so a non-finite point always
        /// splits the line. ScottPlot 4 also offers Throw, which is its default, and Ignore.
        /// </summary>
        public enum NanBehavior { Gap }

        private sealed class Data
        {
            public readonly double[] Xs, Ys;
            public Data(double[]? xs, double[]? ys) { Xs = xs ?? new double[0]; Ys = ys ?? new double[0]; }
        }

        private volatile Data data;
        private readonly Color color;
        private readonly float lineWidth;
        private readonly LineStyle lineStyle;

        /// <summary>NaN always breaks the line (Gap).</summary>
        public NanBehavior OnNaN { get; set; } = NanBehavior.Gap;

        /// <summary>Last point index drawn (inclusive); null draws all points.</summary>
        public int? MaxRenderIndex { get; set; }

        internal ScatterPlot(double[] xs, double[] ys, Color color, float lineWidth, LineStyle lineStyle)
        {
            data = new Data(xs, ys);
            this.color = color; this.lineWidth = lineWidth; this.lineStyle = lineStyle;
        }

        public void Update(double[] xs, double[] ys) => data = new Data(xs, ys);

        private int Count(Data d)
        {
            int n = Math.Min(d.Xs.Length, d.Ys.Length);
            if (MaxRenderIndex is int m) n = Math.Min(n, Math.Max(0, m + 1));
            return n;
        }

        void IDrawable.AddBounds(Bounds b)
        {
            var d = data;
            int n = Count(d);
            for (int i = 0; i < n; i++)
                if (Bounds.Ok(d.Xs[i]) && Bounds.Ok(d.Ys[i])) { b.AddX(d.Xs[i]); b.AddY(d.Ys[i]); }
        }

        /// <summary>
        /// Only the connecting line is drawn, and a zero line width draws nothing. This stub has no
        /// markers, whereas a ScottPlot 4 scatter plot can also draw a marker at each point.
        /// </summary>
        void IDrawable.Render(Graphics g, Mapping map)
        {
            var d = data;
            int n = Count(d);
            if (n < 2 || lineWidth <= 0) return;
            double lo = map.Data.Left - 2, hi = map.Data.Right + 2;
            using var pen = Plot.MakePen(color, lineWidth, lineStyle);
            pen.LineJoin = LineJoin.Round;
            // Points that share a pixel column are thinned to four: first, lowest, highest and
            // last. ScottPlot 4's scatter plot draws every point, but the outline here matches it
            // closely.
            var line = new Polyline(g, pen);
            var smoothing = g.SmoothingMode;
            if (n > 2 * map.Data.Width) g.SmoothingMode = SmoothingMode.None; // dense: anti-aliasing costs much, shows little
            bool havePrev = false;
            double px = 0, py = 0;
            for (int i = 0; i < n; i++)
            {
                double x = map.X(d.Xs[i]), y = map.Y(d.Ys[i]);
                if (!Bounds.Ok(x) || !Bounds.Ok(y)) { line.Flush(); havePrev = false; continue; }
                if (havePrev)
                {
                    double ax = px, ay = py, bx = x, by = y;
                    if ((ax < lo && bx < lo) || (ax > hi && bx > hi)) line.Flush();
                    else
                    {
                        bool aClip = Clip(ref ax, ref ay, bx, by, lo, hi);
                        bool bClip = Clip(ref bx, ref by, ax, ay, lo, hi);
                        if (line.Empty || aClip) { line.Flush(); line.Add(ax, ay); }
                        line.Add(bx, by);
                        if (bClip) line.Flush();
                    }
                }
                px = x; py = y; havePrev = true;
            }
            line.Flush();
            g.SmoothingMode = smoothing;
        }

        /// <summary>Moves (x, y) along the segment towards (ox, oy) into lo..hi on X.</summary>
        private static bool Clip(ref double x, ref double y, double ox, double oy, double lo, double hi)
        {
            double edge = x < lo ? lo : x > hi ? hi : double.NaN;
            if (double.IsNaN(edge)) return false;
            y += (oy - y) * (edge - x) / (ox - x);
            x = edge;
            return true;
        }

        /// <summary>Connected points; within one pixel column only the first, lowest, highest and last are kept.</summary>
        private sealed class Polyline
        {
            private readonly Graphics g;
            private readonly Pen pen;
            private readonly List<PointF> points = new List<PointF>();
            private bool inColumn;
            private int column;
            private PointF first, low, high, last;
            private bool lowFirst;

            public Polyline(Graphics g, Pen pen) { this.g = g; this.pen = pen; }

            public bool Empty => !inColumn && points.Count == 0;

            public void Add(double x, double y)
            {
                var p = new PointF(PixelUtil.Px(x), PixelUtil.Px(y));
                int col = (int)Math.Floor(p.X);
                if (inColumn && col == column)
                {
                    if (p.Y < low.Y) { low = p; lowFirst = false; }
                    if (p.Y > high.Y) { high = p; lowFirst = true; }
                    last = p;
                    return;
                }
                EndColumn();
                inColumn = true; column = col; first = low = high = last = p; lowFirst = true;
            }

            private void EndColumn()
            {
                if (!inColumn) return;
                Put(first);
                Put(lowFirst ? low : high);
                Put(lowFirst ? high : low);
                Put(last);
                inColumn = false;
            }

            private void Put(PointF p)
            {
                if (points.Count == 0 || points[points.Count - 1] != p) points.Add(p);
            }

            public void Flush()
            {
                EndColumn();
                if (points.Count >= 2) g.DrawLines(pen, points.ToArray());
                points.Clear();
            }
        }
    }

    public class VLine : IPlottable, IDrawable
    {
        private readonly double x;
        private readonly Color color;
        private readonly float lineWidth;
        private readonly LineStyle lineStyle;

        internal VLine(double x, Color color, float lineWidth, LineStyle lineStyle)
        {
            this.x = x; this.color = color; this.lineWidth = lineWidth; this.lineStyle = lineStyle;
        }

        void IDrawable.AddBounds(Bounds b) => b.AddX(x);

        void IDrawable.Render(Graphics g, Mapping map)
        {
            if (!(x >= map.XMin && x <= map.XMax)) return;
            float px = (float)map.X(x);
            using var pen = Plot.MakePen(color, lineWidth, lineStyle);
            g.DrawLine(pen, px, map.Data.Top, px, map.Data.Bottom);
        }
    }

    /// <summary>Area between a curve and a horizontal baseline.</summary>
    public class Polygon : IPlottable, IDrawable
    {
        private readonly double[] xs, ys;
        private readonly double baseline;
        private readonly Color color;
        private readonly float lineWidth;

        internal Polygon(double[] xs, double[] ys, double baseline, Color color, float lineWidth)
        {
            this.xs = xs ?? new double[0]; this.ys = ys ?? new double[0];
            this.baseline = baseline; this.color = color; this.lineWidth = lineWidth;
        }

        void IDrawable.AddBounds(Bounds b)
        {
            int n = Math.Min(xs.Length, ys.Length);
            for (int i = 0; i < n; i++)
                if (Bounds.Ok(xs[i]) && Bounds.Ok(ys[i])) { b.AddX(xs[i]); b.AddY(ys[i]); }
            if (n > 0) b.AddY(baseline);
        }

        void IDrawable.Render(Graphics g, Mapping map)
        {
            int n = Math.Min(xs.Length, ys.Length);
            var pts = new List<PointF>();
            float yBase = PixelUtil.Px(map.Y(baseline));
            for (int i = 0; i < n; i++)
            {
                if (!Bounds.Ok(xs[i]) || !Bounds.Ok(ys[i])) continue;
                float x = PixelUtil.Px(map.X(xs[i]));
                if (pts.Count == 0) pts.Add(new PointF(x, yBase));
                pts.Add(new PointF(x, PixelUtil.Px(map.Y(ys[i]))));
            }
            if (pts.Count < 3) return;
            pts.Add(new PointF(pts[pts.Count - 1].X, yBase));
            using (var brush = new SolidBrush(color)) g.FillPolygon(brush, pts.ToArray());
            if (lineWidth > 0)
                using (var pen = new Pen(color, lineWidth)) g.DrawPolygon(pen, pts.ToArray());
        }
    }

    /// <summary>Text box in a corner (or the middle) of the data area.</summary>
    public class Annotation : IPlottable, IDrawable
    {
        private readonly string label;
        private readonly Alignment alignment;

        public Color BackgroundColor { get; set; } = Color.FromArgb(150, 255, 255, 180);
        public Color BorderColor { get; set; } = Color.Black;
        public bool Shadow { get; set; } = true;
        public Drawing.Font Font { get; set; } = new Drawing.Font();

        internal Annotation(string label, Alignment alignment)
        {
            this.label = label ?? ""; this.alignment = alignment;
        }

        void IDrawable.AddBounds(Bounds b) { }

        void IDrawable.Render(Graphics g, Mapping map)
        {
            var f = Font ?? new Drawing.Font();
            using var font = new GdiFont(f.Name, Math.Max(1, f.Size), f.Bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel);
            var size = g.MeasureString(label, font);
            var d = map.Data;
            const float margin = 8, pad = 3;
            float w = size.Width + 2 * pad, h = size.Height + 2 * pad;
            // Only UpperLeft and MiddleCenter get their own place here, and every other alignment
            // lands at top centre. ScottPlot 4 places the box at whichever of its nine positions
            // is asked for.
            float x = alignment == Alignment.UpperLeft ? d.Left + margin : d.Left + (d.Width - w) / 2;
            float y = alignment == Alignment.MiddleCenter ? d.Top + (d.Height - h) / 2 : d.Top + margin;
            if (Shadow && BackgroundColor.A > 0)
                using (var sb = new SolidBrush(Color.FromArgb(40, 0, 0, 0))) g.FillRectangle(sb, x + 3, y + 3, w, h);
            using (var bg = new SolidBrush(BackgroundColor)) g.FillRectangle(bg, x, y, w, h);
            if (BorderColor.A > 0)
                using (var pen = new Pen(BorderColor)) g.DrawRectangle(pen, x, y, w, h);
            // Text is always black because this stub's Font has no colour, whereas ScottPlot 4's
            // font carries a colour that the annotation uses.
            using var text = new SolidBrush(Color.Black);
            g.DrawString(label, font, text, x + pad, y + pad);
        }
    }

    /// <summary>Grid of cells coloured by a colormap; rows run along Y, columns along X.</summary>
    public class Heatmap : IPlottable, IDrawable
    {
        private readonly object sync = new object();
        private double[,]? values;
        private Drawing.Colormap colormap = Drawing.Colormap.Turbo;
        private double? min, max;
        private bool flip, dirty = true;
        private int[]? cells; // ARGB per cell, top image row first

        /// <summary>True puts row 0 at the bottom; false puts it at the top.</summary>
        public bool FlipVertically { get => flip; set { if (flip != value) { flip = value; dirty = true; } } }
        public double? XMin { get; set; }
        public double? XMax { get; set; }
        public double? YMin { get; set; }
        public double? YMax { get; set; }

        internal Heatmap() { }

        public void Update(double[,] intensities, Drawing.Colormap? colormap = null, double? min = null, double? max = null)
        {
            lock (sync)
            {
                values = intensities;
                if (colormap != null) this.colormap = colormap;
                this.min = min; this.max = max;
                dirty = true;
            }
        }

        private int Rows => values?.GetLength(0) ?? 0;
        private int Cols => values?.GetLength(1) ?? 0;

        void IDrawable.AddBounds(Bounds b)
        {
            if (values == null) return;
            b.AddX(XMin ?? 0); b.AddX(XMax ?? Cols);
            b.AddY(YMin ?? 0); b.AddY(YMax ?? Rows);
        }

        private int[]? BuildCells()
        {
            int rows = Rows, cols = Cols;
            if (rows == 0 || cols == 0) return null;
            var v = values!;
            double lo = double.PositiveInfinity, hi = double.NegativeInfinity;
            foreach (double x in v) if (Bounds.Ok(x)) { lo = Math.Min(lo, x); hi = Math.Max(hi, x); }
            lo = min ?? lo; hi = max ?? hi;
            if (!(hi > lo)) hi = lo + 1;
            var argb = new int[rows * cols];
            for (int r = 0; r < rows; r++)
            {
                int row = flip ? rows - 1 - r : r;
                for (int c = 0; c < cols; c++)
                    argb[row * cols + c] = colormap.GetArgb((v[r, c] - lo) / (hi - lo));
            }
            return argb;
        }

        void IDrawable.Render(Graphics g, Mapping map)
        {
            int[]? argb;
            int rows, cols;
            lock (sync)
            {
                if (dirty) { cells = BuildCells(); dirty = false; }
                argb = cells; rows = Rows; cols = Cols;
            }
            if (argb == null || argb.Length != rows * cols) return;
            double x0 = XMin ?? 0, x1 = XMax ?? cols, y0 = YMin ?? 0, y1 = YMax ?? rows;
            if (!(x1 > x0) || !(y1 > y0)) return;
            // Only the visible part is drawn, one bitmap pixel per screen pixel, each taking its cell's colour.
            int left = (int)Math.Round(map.X(Math.Max(x0, map.XMin))), right = (int)Math.Round(map.X(Math.Min(x1, map.XMax)));
            int top = (int)Math.Round(map.Y(Math.Min(y1, map.YMax))), bottom = (int)Math.Round(map.Y(Math.Max(y0, map.YMin)));
            int w = right - left, h = bottom - top;
            if (w <= 0 || h <= 0) return;
            var colOf = new int[w];
            for (int i = 0; i < w; i++)
                colOf[i] = Math.Max(0, Math.Min(cols - 1, (int)Math.Floor((map.XData(left + i + 0.5) - x0) / (x1 - x0) * cols)));
            var px = new int[w * h];
            for (int j = 0; j < h; j++)
            {
                int row = Math.Max(0, Math.Min(rows - 1, (int)Math.Floor((y1 - map.YData(top + j + 0.5)) / (y1 - y0) * rows)));
                for (int i = 0; i < w; i++) px[j * w + i] = argb[row * cols + colOf[i]];
            }
            using var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
            var bd = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            try
            {
                for (int j = 0; j < h; j++)
                    Marshal.Copy(px, j * w, new IntPtr(bd.Scan0.ToInt64() + (long)j * bd.Stride), w);
            }
            finally { bmp.UnlockBits(bd); }
            g.DrawImageUnscaled(bmp, left, top);
        }
    }
}
