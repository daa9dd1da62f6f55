// Stand-in for the ScottPlot 4 API, for running the program here.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using ScottPlot.Ticks;
using GdiFont = System.Drawing.Font;
using SDColor = System.Drawing.Color;

namespace ScottPlot.Ticks
{
    /// <summary>
    /// Holds one axis's label, colour, tick and label-format settings, which Plot reads while it
    /// lays out and draws. MakeTicks turns the limits and the pixel length into major ticks, placed
    /// at tidy multiples or at manual positions, with four minor ticks between neighbours. Labels
    /// come out as plain numbers or as OLE Automation dates.
    /// </summary>
    public enum DateTimeUnit { Minute }
}

namespace ScottPlot.Renderable
{
    internal struct Tick
    {
        public double Position;
        public string Label;
        public bool Major;
    }

    public class Axis
    {
        private readonly bool isX;
        internal string LabelText = "";
        private float labelSize = 14;
        private string? labelFontName;
        internal SDColor AxisColor = SDColor.Black;
        private bool isDateTime;
        private string? format;
        private Func<double, string>? formatter;
        private double? spacing;
        private DateTimeUnit? spacingUnit;
        private double[]? manualPositions;
        private string[]? manualLabels;
        internal bool MajorTicks = true, MinorTicks = true, MajorLabels = true;
        internal float MinSize;

        internal Axis(bool isX) { this.isX = isX; }

        public void Label(string label, float? size = null, string? fontName = null)
        {
            LabelText = label ?? "";
            if (size.HasValue) labelSize = size.Value;
            if (fontName != null) labelFontName = fontName;
        }

        public void Color(SDColor color) => AxisColor = color;

        public void DateTimeFormat(bool enable) => isDateTime = enable;

        public void TickLabelFormat(string format, bool dateTimeFormat)
        {
            this.format = string.IsNullOrEmpty(format) ? null : format;
            formatter = null;
            isDateTime = dateTimeFormat;
        }

        /// <summary>A null formatter restores the default labels.</summary>
        public void TickLabelFormat(Func<double, string>? tickFormatter)
        {
            formatter = tickFormatter;
            format = null;
        }

        public void ManualTickSpacing(double manualSpacing)
        {
            spacing = manualSpacing; spacingUnit = null; manualPositions = null;
        }

        /// <summary>
        /// Only Minute is converted here, from minutes to days; ScottPlot's DateTimeUnit also
        /// offers other units for this spacing.
        /// </summary>
        public void ManualTickSpacing(double manualSpacing, DateTimeUnit manualSpacingDateTimeUnit)
        {
            spacing = manualSpacing; spacingUnit = manualSpacingDateTimeUnit; manualPositions = null;
        }

        public void ManualTickPositions(double[] positions, string[] labels)
        {
            manualPositions = positions; manualLabels = labels; spacing = null;
        }

        public void AutomaticTickPositions()
        {
            manualPositions = null; manualLabels = null; spacing = null; spacingUnit = null;
        }

        public void Ticks(bool major, bool minor = true, bool majorLabels = true)
        {
            MajorTicks = major; MinorTicks = minor; MajorLabels = majorLabels;
        }

        /// <summary>
        /// Here only the bottom axis uses this minimum, and only in the automatic layout; in
        /// ScottPlot it sets the minimum size of whichever axis it is called on.
        /// </summary>
        public void SetSizeLimit(float min) => MinSize = min;

        internal GdiFont MakeLabelFont()
            => new GdiFont(labelFontName ?? FontFamily.GenericSansSerif.Name, labelSize, FontStyle.Regular, GraphicsUnit.Pixel);

        /// <summary>Pixels the ticks and their labels take perpendicular to the axis.</summary>
        internal float TickAreaSize(List<Tick> ticks, Func<string, SizeF> measure, float tickLength)
        {
            float max = 0;
            if (MajorLabels)
                foreach (var t in ticks)
                    if (t.Major && t.Label.Length > 0)
                    {
                        var s = measure(t.Label);
                        max = Math.Max(max, isX ? s.Height : s.Width);
                    }
            if (max == 0) max = isX ? measure("0").Height : 0;
            return tickLength + 3 + max;
        }

        // ---- tick positions and labels ----

        private static readonly double[] DateStepsSeconds =
        {
            0.001, 0.002, 0.005, 0.01, 0.02, 0.05, 0.1, 0.2, 0.5, 1, 2, 5, 10, 15, 30,
            60, 120, 300, 600, 900, 1800, 3600, 7200, 10800, 21600, 43200,
            86400, 172800, 604800, 1209600, 2592000, 7776000, 15552000, 31536000,
        };

        internal List<Tick> MakeTicks(double min, double max, float pixels, Func<string, SizeF> measure)
        {
            var ticks = new List<Tick>();
            double span = max - min;
            if (!(span > 0) || double.IsInfinity(span) || pixels < 1) return ticks;

            if (manualPositions != null)
            {
                for (int i = 0; i < manualPositions.Length; i++)
                {
                    double p = manualPositions[i];
                    if (p < min - span * 1e-9 || p > max + span * 1e-9) continue;
                    string label = manualLabels != null && i < manualLabels.Length ? manualLabels[i] ?? "" : Format(p, span);
                    ticks.Add(new Tick { Position = p, Label = label, Major = true });
                }
                return ticks;
            }

            double step = 0;
            if (spacing is double sp && sp > 0)
            {
                step = spacingUnit == DateTimeUnit.Minute ? sp / 1440.0 : sp;
                if (span / step > 1000) step = 0;
            }
            if (step == 0) step = AutoStep(min, max, pixels, measure);

            foreach (double p in Multiples(min, max, step))
                ticks.Add(new Tick { Position = p, Label = Format(p, step), Major = true });
            if (MinorTicks && span / step * 5 <= 2000)
            {
                double minor = step / 5;
                long k0 = (long)Math.Ceiling(min / minor - 1e-9), k1 = (long)Math.Floor(max / minor + 1e-9);
                for (long k = k0; k <= k1; k++)
                    if (k % 5 != 0) ticks.Add(new Tick { Position = k * minor, Label = "", Major = false });
            }
            return ticks;
        }

        private static IEnumerable<double> Multiples(double min, double max, double step)
        {
            long k0 = (long)Math.Ceiling(min / step - 1e-9), k1 = (long)Math.Floor(max / step + 1e-9);
            for (long k = k0; k <= k1; k++)
            {
                double v = k * step;
                yield return Math.Abs(v) < step * 1e-9 ? 0 : v;
            }
        }

        /// <summary>The smallest tidy step whose labels fit beside each other.</summary>
        private double AutoStep(double min, double max, float pixels, Func<string, SizeF> measure)
        {
            double span = max - min;
            float fontH = measure("0").Height;
            double minStep = span / Math.Max(1, pixels / (isX ? 20.0 : fontH * 1.2));
            if (isDateTime && format != null)
            {
                if (format.IndexOf('f') < 0) minStep = Math.Max(minStep, 1 / 86400.0);
                if (format.IndexOf('s') < 0) minStep = Math.Max(minStep, 60 / 86400.0);
            }
            double last = span;
            int tried = 0;
            foreach (double s in Candidates(minStep))
            {
                last = s;
                if (++tried > 60 || span / s < 1) return s;
                double pxPerTick = pixels / (span / s);
                double need = fontH * 2.5;
                if (isX)
                {
                    need = 0;
                    int n = 0;
                    foreach (double p in Multiples(min, max, s))
                    {
                        need = Math.Max(need, measure(Format(p, s)).Width);
                        if (++n >= 50) break;
                    }
                    need += 12;
                }
                if (pxPerTick >= need) return s;
            }
            return last;
        }

        private IEnumerable<double> Candidates(double minStep)
        {
            if (isDateTime)
            {
                foreach (double sec in DateStepsSeconds)
                    if (sec / 86400.0 >= minStep * (1 - 1e-9)) yield return sec / 86400.0;
                minStep = Math.Max(minStep, 366);
            }
            double e = Math.Pow(10, Math.Floor(Math.Log10(minStep)));
            for (int k = 0; k < 40; k++, e *= 10)
                foreach (int m in new[] { 1, 2, 5 })
                    if (m * e >= minStep * (1 - 1e-9)) yield return m * e;
        }

        private string Format(double v, double step)
        {
            if (formatter != null) return formatter(v);
            if (isDateTime)
            {
                if (v < -657434 || v > 2958465) return "";
                string f = format ?? (step < 1 / 86400.0 ? "HH:mm:ss.fff" : step < 1 / 1440.0 ? "HH:mm:ss" : step < 1 ? "HH:mm" : "yyyy-MM-dd");
                return DateTime.FromOADate(v).ToString(f, CultureInfo.InvariantCulture);
            }
            if (format != null) return v.ToString(format, CultureInfo.CurrentCulture);
            int decimals = (int)Math.Max(0, Math.Ceiling(-Math.Log10(step) - 1e-9));
            if (Math.Abs(v) >= 1e7 || decimals > 6) return v.ToString("0.###E+0", CultureInfo.CurrentCulture);
            return v.ToString("F" + decimals, CultureInfo.CurrentCulture);
        }
    }
}
