/*
 * Computes per-minute RSAM values from waveform traces, stores them as comma-separated lines in
 * per-station text files, and draws them in a stack of ScottPlot charts, one row per entry of the
 * wave server's SCNL list. GenerateRSAMChart must run first, because it creates the plotters,
 * viewers and plot buffers. CustomizeRSAMPlot then adds the line series and file directories and
 * calls LoadHistoricalRSAMData, which reads the files back into the buffers.
 * BackfillRSAMHistoryAsync finds minutes missing on disk, fetches them from a SEEDLink or wave
 * server source, runs CalculateRSAM, appends lines and reloads the plot. Every array on
 * FormRSAMPlot is indexed in parallel with scnlList, and the static _fileLock guards all file
 * reads and writes.
 */
using MathNet.Numerics;
using MathNet.Numerics.LinearAlgebra.Double;
using ScottPlot;
using ScottPlot.Control;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;


namespace BelriFen.Model
{
    /// <summary>
    /// Holds no chart state of its own: every method reads or writes the arrays of the FormRSAMPlot
    /// it is given, and uses the main form for logging, settings, the station grid and the
    /// Earthworm data source.
    /// </summary>
    public class RSAM
    {
        /// <summary>
        /// Keeps the two forms for later calls; nothing is built until GenerateRSAMChart is called.
        /// </summary>
        public RSAM(MainForm _mainForm, SettingForm _settingForm)
        {
            mainForm = _mainForm;
            ApplicationSettings = _settingForm;
        }
        /// <summary>
        /// Used for logging, for the station grid updated in LoadHistoricalRSAMDataForStation, for
        /// the Earthworm connection used during backfill, and as the settings source in
        /// GenerateRSAMChart and CustomizeRSAMPlot.
        /// </summary>
        public MainForm mainForm;
        /// <summary>
        /// Settings source for the loading, backfill and timestamp-lookup methods, which read it
        /// directly rather than through mainForm.
        /// </summary>
        public SettingForm ApplicationSettings;

        /// <summary>
        /// One parsed line of a 1-minute RSAM file. Timestamp keeps the wall-clock text of the
        /// line, in local time or UTC depending on the setting in force when it was written.
        /// </summary>
        public class RSAMRecord
        {
            public DateTime Timestamp { get; set; }
            public double RSAMValue { get; set; }
            public int RSAM_Max { get; set; }
            public int RSAM_Min { get; set; }
            public uint SampleCount { get; set; }
            public int DCOffset { get; set; }
        }

        /// <summary>
        /// Static, so it is shared by every RSAM instance: appends, sorts and the reads in the
        /// loading and lookup methods never overlap on the files.
        /// </summary>
        private static readonly object _fileLock = new object();

        /// <summary>
        /// The caller supplies the full line, including its trailing newline; this method adds no
        /// separator.
        /// </summary>
        public static void AppendRSAMRecord(string filePath, string line)
        {
            lock (_fileLock)
            {
                // A bare file name gives an empty directory, so creation is skipped and the file
                // goes to the working directory.
                var dir = Path.GetDirectoryName(filePath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                File.AppendAllText(filePath, line);
            }
        }

        /// <summary>
        /// Rewrites a whole file with one line per timestamp in ascending order. Lines that
        /// ParseRSAMLine rejects are dropped from the rewritten file, and any IO or parse error
        /// leaves the file as it was.
        /// </summary>
        public static void SortRSAMFile(string filePath)
        {
            try
            {
                lock (_fileLock)
                {
                    if (!File.Exists(filePath)) return;

                    // GroupBy keeps the source order inside each group, so Last() keeps the line
                    // that appears later in the file. For example, two lines for the same second
                    // with values 5 and then 7 keep 7.
                    var records = File.ReadAllLines(filePath)
                        .Select(ParseRSAMLine)
                        .Where(x => x != null)
                        .GroupBy(x => x.Timestamp)
                        .Select(g => g.Last())
                        .OrderBy(x => x.Timestamp)
                        .ToList();

                    // Uses the same layout as the backfill writer, formatted with the invariant
                    // culture so ParseRSAMLine reads it back. A value of 42 becomes 000042 and -5
                    // becomes -000005; the double RSAMValue is rounded to a whole number by the
                    // zero-digit format.
                    var lines = records.Select(r => FormattableString.Invariant(
                        $"{r.Timestamp:yyyy-MM-dd HH:mm:ss}, {r.RSAMValue:000000;-000000}, {r.RSAM_Max:000000;-000000}, {r.RSAM_Min:000000;-000000}, {r.SampleCount}, {r.DCOffset}")).ToList();

                    File.WriteAllLines(filePath, lines);
                }
            }
            catch
            {
                // Best effort sort, ignore errors
            }
        }

        /// <summary>
        /// Returns null for blank lines, lines with fewer than two comma fields, or an unparsable
        /// timestamp or value. Max, Min, SampleCount and DCOffset are optional, so a two-field line
        /// "timestamp, 000123" gives a value of 123 with the other fields at 0.
        /// </summary>
        public static RSAMRecord ParseRSAMLine(string line)
        {
            if (string.IsNullOrWhiteSpace(line)) return null;
            var parts = line.Split(',');
            if (parts.Length < 2) return null;

            // The timestamp must match this exact pattern. Because DateTimeStyles.None is used,
            // the result has DateTimeKind.Unspecified, which the callers rely on when converting
            // to UTC.
            if (!DateTime.TryParseExact(parts[0].Trim(), "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime ts))
                return null;
            
            // NumberStyles.Any accepts the leading sign and surrounding spaces, so both "000123"
            // and " -000005" parse.
            if (!double.TryParse(parts[1].Trim(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double val))
                return null;

            int max = 0, min = 0, offset = 0;
            uint samples = 0;

            // A failed TryParse sets its output to 0, so a malformed optional field reads as 0
            // instead of rejecting the line.
            if (parts.Length > 2) int.TryParse(parts[2].Trim(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out max);
            if (parts.Length > 3) int.TryParse(parts[3].Trim(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out min);
            if (parts.Length > 4) uint.TryParse(parts[4].Trim(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out samples);
            if (parts.Length > 5) int.TryParse(parts[5].Trim(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out offset);

            return new RSAMRecord
            {
                Timestamp = ts,
                RSAMValue = val,
                RSAM_Max = max,
                RSAM_Min = min,
                SampleCount = samples,
                DCOffset = offset
            };
        }
        /// <summary>
        /// Holds the output of CalculateRSAM and the latest value per station. DateTimeMillisecond
        /// is Unix time in UTC milliseconds, and RSAMFileDirectory is filled in by
        /// CustomizeRSAMPlot.
        /// </summary>
        public class RSAMData
        {
            public long DateTimeMillisecond { get; set; }
            /// <summary>
            /// Whole counts: CalculateRSAM truncates the deviation toward zero before storing it.
            /// </summary>
            public int RSAMValue { get; set; }
            public int RSAM_Max { get; set; }
            public int RSAM_Min { get; set; }
            public int DCOffset { get; set; }
            public uint SampleCount {  get; set; }
            public string RSAMFileDirectory { get; set; } = "";
        }
        /// <summary>
        /// Rebuilds the chart grid from scratch with one plot per station, the X axis spanning the
        /// window chosen in settings and ending now. Returns true when there are no stations, false
        /// after logging if anything throws.
        /// </summary>
        public bool GenerateRSAMChart(WaveServer_V.WaveServer_V waveServer_V, FormRSAMPlot RSAMPlotForm)
        {
            try
            {
                int count = waveServer_V.scnlList.Count;

                // With no stations the existing layout and arrays are left untouched.
                if (count == 0)
                {
                    return true;
                }
                // The viewers below are forms added to the layout, so the whole build runs on the
                // UI thread.
                if (RSAMPlotForm.RSAMLayout.InvokeRequired)
                    return (bool)RSAMPlotForm.RSAMLayout.Invoke(new Func<bool>(() => GenerateRSAMChart(waveServer_V, RSAMPlotForm)));

                if (RSAMPlotForm.RSAMLayout.InvokeRequired)
                {
                    RSAMPlotForm.RSAMLayout.Invoke(new Action(() =>
                    {
                        RSAMPlotForm.RSAMLayout.SuspendLayout();

                        while (RSAMPlotForm.RSAMLayout.Controls.Count > 0)
                        {
                            System.Windows.Forms.Control c = RSAMPlotForm.RSAMLayout.Controls[0];
                            RSAMPlotForm.RSAMLayout.Controls.RemoveAt(0);
                            c.Dispose();
                        }

                        RSAMPlotForm.RSAMLayout.RowStyles.Clear();
                        RSAMPlotForm.RSAMLayout.RowCount = count;
                        for (int i = 0; i < count; i++)
                        {
                            RSAMPlotForm.RSAMLayout.RowStyles.Add(
                                new RowStyle(SizeType.Percent, 100f / count)
                            );
                        }

                        RSAMPlotForm.RSAMLayout.ResumeLayout(false);
                    }));
                }
                else
                {
                    // Runs on the UI thread; layout is suspended while old viewers are removed and
                    // rows redefined, so the table lays out once.
                    RSAMPlotForm.RSAMLayout.SuspendLayout();

                    // Removes index 0 until the table is empty and disposes each old viewer, so
                    // old plots do not stay alive after their row is gone.
                    while (RSAMPlotForm.RSAMLayout.Controls.Count > 0)
                    {
                        System.Windows.Forms.Control c = RSAMPlotForm.RSAMLayout.Controls[0];
                        RSAMPlotForm.RSAMLayout.Controls.RemoveAt(0);
                        c.Dispose();
                    }

                    // Gives every station an equal share of the height; with 4 stations each row
                    // gets 25 percent.
                    RSAMPlotForm.RSAMLayout.RowStyles.Clear();
                    RSAMPlotForm.RSAMLayout.RowCount = count;
                    for (int i = 0; i < count; i++)
                    {
                        RSAMPlotForm.RSAMLayout.RowStyles.Add(
                            new RowStyle(SizeType.Percent, 100f / count)
                        );
                    }

                    RSAMPlotForm.RSAMLayout.ResumeLayout(false);
                }

                // Replaces all per-station arrays, so any earlier plotters, series and buffers are
                // no longer referenced by the form.
                RSAMPlotForm.RSAMPlotter = new ScottPlot.Plot[count];
                RSAMPlotForm.RSAMPlotViewer = new ScottPlot.FormsPlotViewer[count];
                RSAMPlotForm.RSAMScatterPlot = new ScottPlot.Plottable.ScatterPlot[count];

                // Only the arrays are created here; their elements stay null.
                RSAMPlotForm.WaveServerRequestList_1Minute = new WaveServerRequest[count];
                RSAMPlotForm.WaveServerRequestList_10Minute = new WaveServerRequest[count];

                RSAMPlotForm.PlotBufferList_1Minute = new FormRSAMPlot.PlotBuffer[count];
                for (int i = 0; i < count; i++)
                {
                    RSAMPlotForm.PlotBufferList_1Minute[i] = new FormRSAMPlot.PlotBuffer();
                }
                // Maps the setting's display text to minutes. Any text not listed falls back to
                // 60.
                long rsamWindowMins = 60; // default 1 Hour
                switch (mainForm.ApplicationSettings.settingParameters.General.RSAMPlot)
                {
                    case "5 Minutes": rsamWindowMins = 5; break;
                    case "1 Hour": rsamWindowMins = 60; break;
                    case "3 Hours": rsamWindowMins = 180; break;
                    case "6 Hours": rsamWindowMins = 360; break;
                    case "12 Hours": rsamWindowMins = 720; break;
                    case "1 Day": rsamWindowMins = 1440; break;
                    default: rsamWindowMins = 60; break;
                }

                // The same local-versus-UTC choice decides how timestamps are written to and read
                // from the RSAM files.
                DateTime now = mainForm.ApplicationSettings.settingParameters.General.UseLocalTime
                    ? DateTime.Now
                    : DateTime.UtcNow;

                // Buffer holds twice the window in points, with a floor of 120. For example, 5
                // minutes gives 120 and 1 day gives 2880.
                int bufferSize = Math.Max(120, (int)rsamWindowMins * 2);
                // About ten X ticks per window: 5 minutes gives a tick every 1 minute, 60 gives 6,
                // 180 gives 18 and 1440 gives 144.
                int tickSpacing = Math.Max(1, (int)Math.Ceiling(rsamWindowMins / 10.0));

                for (int i = 0; i < count; i++)
                {
                    RSAMPlotForm.RSAMPlotter[i] = new ScottPlot.Plot();
                    RSAMPlotForm.RSAMPlotViewer[i] = new ScottPlot.FormsPlotViewer(RSAMPlotForm.RSAMPlotter[i]);
                    RSAMPlotForm.RSAMPlotViewer[i].Dock = DockStyle.Fill;
                    // A non-top-level, borderless form can be placed as a child control inside the
                    // table layout.
                    RSAMPlotForm.RSAMPlotViewer[i].TopLevel = false;
                    RSAMPlotForm.RSAMPlotViewer[i].FormBorderStyle = FormBorderStyle.None;
                    RSAMPlotForm.RSAMPlotViewer[i].Parent = RSAMPlotForm.RSAMLayout;

                    // Interaction is turned off so the X range set in code stays fixed, and the
                    // default right-click menu is removed.
                    RSAMPlotForm.RSAMPlotViewer[i].formsPlot1.Configuration.Pan = false;
                    RSAMPlotForm.RSAMPlotViewer[i].formsPlot1.Configuration.Zoom = false;
                    RSAMPlotForm.RSAMPlotViewer[i].formsPlot1.Configuration.ScrollWheelZoom = false;
                    RSAMPlotForm.RSAMPlotViewer[i].formsPlot1.RightClicked -= RSAMPlotForm.RSAMPlotViewer[i].formsPlot1.DefaultRightClickEvent;
                    RSAMPlotForm.RSAMPlotViewer[i].formsPlot1.Configuration.DoubleClickBenchmark = false;

                    // A fixed data area gives every row the same padding, so the time axes of all
                    // stations line up.
                    PixelPadding padding = new PixelPadding(100, 25, 28, 10);

                    RSAMPlotForm.RSAMPlotter[i].ManualDataArea(padding);
                    RSAMPlotForm.RSAMPlotter[i].Style(ScottPlot.Style.Monospace);

                    // The X values are OLE Automation dates, matching the ToOADate values stored
                    // in the plot buffers.
                    RSAMPlotForm.RSAMPlotter[i].BottomAxis.DateTimeFormat(true);

                    RSAMPlotForm.RSAMPlotter[i].XAxis.TickLabelFormat("HH:mm:ss", true);

                    RSAMPlotForm.PlotBufferList_1Minute[i].PlotWindowSizeInMinute = rsamWindowMins;
                    // The window spans window-minus-one minutes back from now, so with 60 minutes
                    // it starts 59 minutes before now and the last minute sits at the right edge.
                    RSAMPlotForm.PlotBufferList_1Minute[i].PlotStartTime = now.AddMinutes(-(rsamWindowMins - 1));
                    RSAMPlotForm.PlotBufferList_1Minute[i].PlotEndTime = now;
                    RSAMPlotForm.PlotBufferList_1Minute[i].StartDateTimeOA = RSAMPlotForm.PlotBufferList_1Minute[i].PlotStartTime.ToOADate();
                    RSAMPlotForm.PlotBufferList_1Minute[i].EndDateTimeOA = RSAMPlotForm.PlotBufferList_1Minute[i].PlotEndTime.ToOADate();
                    // Circular buffers of bufferSize points receive the X and Y values rebuilt by
                    // LoadHistoricalRSAMDataForStation.
                    RSAMPlotForm.PlotBufferList_1Minute[i].DataYBuffer = new GenericCircularBuffer<double>(bufferSize);
                    RSAMPlotForm.PlotBufferList_1Minute[i].DataXBuffer = new GenericCircularBuffer<double>(bufferSize);
                    // Zero-filled arrays with one slot per minute; CustomizeRSAMPlot binds the
                    // first series to them, and loading replaces them with the buffer contents.
                    RSAMPlotForm.PlotBufferList_1Minute[i].PlotXData = new double[rsamWindowMins];
                    RSAMPlotForm.PlotBufferList_1Minute[i].PlotYData = new double[rsamWindowMins];

                    RSAMPlotForm.RSAMPlotter[i].SetAxisLimitsX(RSAMPlotForm.PlotBufferList_1Minute[i].StartDateTimeOA, RSAMPlotForm.PlotBufferList_1Minute[i].EndDateTimeOA);
                    RSAMPlotForm.RSAMPlotter[i].XAxis.ManualTickSpacing(tickSpacing, ScottPlot.Ticks.DateTimeUnit.Minute);
                    RSAMPlotForm.RSAMPlotter[i].Grid(color: System.Drawing.Color.DarkGray);
                    RSAMPlotForm.RSAMPlotter[i].Grid(lineStyle: LineStyle.Dot);
                    RSAMPlotForm.RSAMPlotter[i].Style(figureBackground: System.Drawing.Color.White, dataBackground: System.Drawing.Color.White);
                    RSAMPlotForm.RSAMPlotter[i].XAxis.Label("");
                    RSAMPlotForm.RSAMPlotter[i].YAxis.Label("RSAM Count", size: 12, fontName: "Arial");

                    RSAMPlotForm.RSAMPlotViewer[i].formsPlot1.Configuration.AllowDroppedFramesWhileDragging = true;
                    RSAMPlotForm.RSAMPlotViewer[i].formsPlot1.Configuration.Quality = QualityMode.Low;

                    // Column 0, row i, so the row order matches scnlList.
                    RSAMPlotForm.RSAMLayout.Controls.Add(RSAMPlotForm.RSAMPlotViewer[i], 0, i);


                    // Draws the empty axes at once so every row is visible before data arrives.
                    RSAMPlotForm.RSAMPlotter[i].Render(lowQuality: false);
                    RSAMPlotForm.RSAMPlotViewer[i].formsPlot1.Refresh(lowQuality: false, skipIfCurrentlyRendering: false);
                    RSAMPlotForm.RSAMPlotViewer[i].Show();
                }
                return true;
            }
            catch (Exception ex)
            {
                mainForm.Logit("Failed to generate RSAM chart! " + ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Completes the charts made by GenerateRSAMChart, which must have run first because
        /// RSAMPlotter and PlotBufferList_1Minute are used here. It creates the latest-value
        /// holders and per-station file folders, adds the line series and label to each plot, then
        /// loads history. Returns false if the folders are missing or anything throws.
        /// </summary>
        public bool CustomizeRSAMPlot(WaveServer_V.WaveServer_V waveServer_V, FormRSAMPlot RSAMPlotForm)
        {
            try
            {

                RSAMPlotForm.LatestRSAMData_1Minute = new RSAMData[waveServer_V.scnlList.Count];
                RSAMPlotForm.LatestRSAMData_10Minute = new RSAMData[waveServer_V.scnlList.Count];
                for (int i = 0; i < waveServer_V.scnlList.Count; i++)
                {
                    RSAMPlotForm.LatestRSAMData_1Minute[i] = new RSAMData();
                    RSAMPlotForm.LatestRSAMData_10Minute[i] = new RSAMData();

                    // Files live under <RSAMDirectory>/60/<station> for 1-minute and
                    // /600/<station> for 10-minute data; channels of one station share a folder
                    // and are told apart by file name.
                    String rsamDir60 = Path.Combine(mainForm.ApplicationSettings.settingParameters.RSAM.RSAMDirectory, "60", waveServer_V.scnlList[i].StationName);
                    String rsamDir600 = Path.Combine(mainForm.ApplicationSettings.settingParameters.RSAM.RSAMDirectory, "600", waveServer_V.scnlList[i].StationName);

                    if (!Directory.Exists(rsamDir60))
                    {
                        Directory.CreateDirectory(rsamDir60);
                    }

                    if (!Directory.Exists(rsamDir600))
                    {
                        Directory.CreateDirectory(rsamDir600);
                    }

                    // Returns false only when neither folder exists after the creation attempts.
                    if (!Directory.Exists(rsamDir60) && !Directory.Exists(rsamDir600))
                    {
                        mainForm.Logit($"Failed to customize RSAM plot! {rsamDir60} or {rsamDir600} does not exist!");
                        return false;
                    }

                    // The backfill writer reads this path; when it is empty it rebuilds the same
                    // path itself.
                    RSAMPlotForm.LatestRSAMData_1Minute[i].RSAMFileDirectory = rsamDir60;
                    RSAMPlotForm.LatestRSAMData_10Minute[i].RSAMFileDirectory = rsamDir600;

                    RSAMPlotForm.RSAMPlotter[i].XAxis.TickLabelFormat("dd-MM\nHH:mm:ss", true);

                    // The series starts on the zero arrays from GenerateRSAMChart; loading later
                    // swaps in the real data through Update.
                    RSAMPlotForm.RSAMScatterPlot[i] = RSAMPlotForm.RSAMPlotter[i].AddScatterLines(RSAMPlotForm.PlotBufferList_1Minute[i].PlotXData, RSAMPlotForm.PlotBufferList_1Minute[i].PlotYData, System.Drawing.Color.Blue, 1, LineStyle.Solid, "RSAM 60s");
                    // NaN values mark missing minutes: loading inserts a NaN after a gap, and this
                    // setting breaks the line there instead of drawing across it.
                    RSAMPlotForm.RSAMScatterPlot[i].OnNaN = ScottPlot.Plottable.ScatterPlot.NanBehavior.Gap;

                    // Label text is station, channel, network and location, separated by spaces.
                    string StationInfo = waveServer_V.scnlList[i].StationName + " " + waveServer_V.scnlList[i].ChannelCode + " " + waveServer_V.scnlList[i].NetworkCode + " " + waveServer_V.scnlList[i].LocationCode;

                    ScottPlot.Plottable.Annotation annotation = RSAMPlotForm.RSAMPlotter[i].AddAnnotation(StationInfo);
                    annotation.BackgroundColor = System.Drawing.Color.Transparent;
                    annotation.Font.Bold = true;
                    annotation.Font.Size = 16;
                    annotation.Shadow = false;
                    annotation.Font.Name = "Arial";

                    RSAMPlotForm.RSAMPlotter[i].YAxis.TickLabelFormat("0.00", false);
                    RSAMPlotForm.RSAMPlotter[i].SetAxisLimitsX(RSAMPlotForm.PlotBufferList_1Minute[i].StartDateTimeOA, RSAMPlotForm.PlotBufferList_1Minute[i].EndDateTimeOA);
                    // Same rule as in GenerateRSAMChart: about ten ticks per window, never less
                    // than one minute apart.
                    int rsamMins = (int)RSAMPlotForm.PlotBufferList_1Minute[i].PlotWindowSizeInMinute;
                    int ticks = Math.Max(1, (int)Math.Ceiling(rsamMins / 10.0));
                    RSAMPlotForm.RSAMPlotter[i].XAxis.ManualTickSpacing(ticks, ScottPlot.Ticks.DateTimeUnit.Minute);

                    RSAMPlotForm.RSAMPlotViewer[i].formsPlot1.Refresh(lowQuality: false, skipIfCurrentlyRendering: false);
                }

                // Runs only after every row has its series, because loading updates
                // RSAMScatterPlot entries.
                LoadHistoricalRSAMData(RSAMPlotForm, waveServer_V);

                return true;
            }
            catch (Exception ex)
            {
                mainForm.Logit("Failed to customize RSAM plot! " + ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Loads each station in list order; an error for one station is logged inside the
        /// per-station call and does not stop the others.
        /// </summary>
        public void LoadHistoricalRSAMData(FormRSAMPlot RSAMPlotForm, WaveServer_V.WaveServer_V waveServer_V)
        {
            if (waveServer_V == null || RSAMPlotForm == null) return;

            for (int i = 0; i < waveServer_V.scnlList.Count; i++)
            {
                LoadHistoricalRSAMDataForStation(RSAMPlotForm, i, waveServer_V.scnlList[i]);
            }
        }

        /// <summary>
        /// Rebuilds one station's plot from its 1-minute files. Lines inside the current window
        /// plus one minute on each side are kept, duplicates are removed, and the points are placed
        /// in the circular buffers with NaN gaps. The plot is then redrawn on the UI thread, and
        /// the newest record goes to the latest-value holder and the station grid. Also called
        /// repeatedly by backfill to show progress.
        /// </summary>
        public void LoadHistoricalRSAMDataForStation(FormRSAMPlot RSAMPlotForm, int stationIndex, EarthwormSCNL scnl)
        {
            try
            {
                if (RSAMPlotForm == null || RSAMPlotForm.IsDisposed) return;
                // Guards against a station list longer than the buffers built by
                // GenerateRSAMChart.
                if (stationIndex >= RSAMPlotForm.PlotBufferList_1Minute.Length) return;

                string rsamDir60 = Path.Combine(ApplicationSettings.settingParameters.RSAM.RSAMDirectory, "60", scnl.StationName);
                if (!Directory.Exists(rsamDir60)) Directory.CreateDirectory(rsamDir60);

                bool useLocalTime = ApplicationSettings.settingParameters.General.UseLocalTime;
                DateTime now = useLocalTime ? DateTime.Now : DateTime.UtcNow;
                var plotBuffer = RSAMPlotForm.PlotBufferList_1Minute[stationIndex];

                // The window is recomputed from the current time, so each reload slides the plot
                // forward. With a 60-minute window ending at 10:30 it starts at 09:31.
                long windowMins = plotBuffer.PlotWindowSizeInMinute;
                DateTime windowEnd = now;
                DateTime windowStart = windowEnd.AddMinutes(-(windowMins - 1));

                // Read all existing RSAM .DAT files for this station, filter entries within window
                string[] files = System.IO.Directory.GetFiles(rsamDir60, "*RSAM1Min.DAT");
                // Only this channel's files are read; the station folder also holds the files of
                // its other channels.
                var dailyFiles = files.Where(f => f.Contains("_" + scnl.ChannelCode + "RSAM1Min.DAT", StringComparison.OrdinalIgnoreCase)).ToList();

                // Reads under the shared lock, so a file is never read while an append or sort is
                // rewriting it.
                var records = new List<RSAMRecord>();
                lock (_fileLock)
                {
                    foreach (string f in dailyFiles)
                    {
                        try
                        {
                            foreach (string l in File.ReadLines(f))
                            {
                                var r = ParseRSAMLine(l);
                                // Timestamps are compared as wall-clock values, matching how they
                                // were written under the current local or UTC setting. The
                                // one-minute margin keeps points at the window edges.
                                if (r != null && r.Timestamp >= windowStart.AddMinutes(-1) && r.Timestamp <= windowEnd.AddMinutes(1))
                                    records.Add(r);
                            }
                        }
                        catch { }
                    }
                }

                // Files can overlap or repeat a minute; one point per timestamp remains, the last
                // one read, sorted in time order.
                var sortedRecords = records
                    .GroupBy(r => r.Timestamp)
                    .Select(g => g.Last())
                    .OrderBy(r => r.Timestamp)
                    .ToList();

                // Populate buffer cleanly by clearing and appending
                plotBuffer.DataXBuffer.Clear();
                // Both buffers are emptied and refilled in full, so a reload never mixes old and
                // new points.
                plotBuffer.DataYBuffer.Clear();

                DateTime? lastTime = null;
                foreach (var rec in sortedRecords)
                {
                    if (lastTime.HasValue)
                    {
                        // Consecutive minutes differ by 60 s; anything over 90 s counts as a gap.
                        // Records at 10:00 and 10:05 get a NaN at 10:01 between them, while a step
                        // of exactly 90 s adds none.
                        if ((rec.Timestamp - lastTime.Value).TotalSeconds > 90)
                        {
                            plotBuffer.DataXBuffer.Enqueue(lastTime.Value.AddSeconds(60).ToOADate());
                            plotBuffer.DataYBuffer.Enqueue(double.NaN);
                        }
                    }
                    plotBuffer.DataXBuffer.Enqueue(rec.Timestamp.ToOADate());
                    plotBuffer.DataYBuffer.Enqueue(rec.RSAMValue);

                    lastTime = rec.Timestamp;
                }

                plotBuffer.PlotEndTime = windowEnd;
                plotBuffer.PlotStartTime = windowStart;
                plotBuffer.StartDateTimeOA = windowStart.ToOADate();
                plotBuffer.EndDateTimeOA = windowEnd.ToOADate();

                // Arrays are copied out of the buffers, and the copies are what both the plot
                // buffer and the series use.
                var xs = plotBuffer.DataXBuffer.ToArray();
                var ys = plotBuffer.DataYBuffer.ToArray();
                plotBuffer.PlotXData = xs;
                plotBuffer.PlotYData = ys;

                if (stationIndex < RSAMPlotForm.RSAMPlotViewer.Length && RSAMPlotForm.RSAMPlotViewer[stationIndex] != null)
                {
                    if (RSAMPlotForm.RSAMPlotViewer[stationIndex].InvokeRequired)
                    {
                        RSAMPlotForm.RSAMPlotViewer[stationIndex].Invoke(new Action(() => { RefreshPlotElements(); }));
                    }
                    else
                    {
                        RefreshPlotElements();
                    }

                    // Does all plot work on the UI thread; it reads the copied arrays, so the
                    // buffers are not touched there.
                    void RefreshPlotElements()
                    {
                        if (stationIndex < RSAMPlotForm.RSAMScatterPlot.Length && RSAMPlotForm.RSAMScatterPlot[stationIndex] != null)
                        {
                            if (xs.Length > 0)
                            {
                                RSAMPlotForm.RSAMScatterPlot[stationIndex].Update(xs, ys);
                                // Limits drawing to the points just supplied.
                                RSAMPlotForm.RSAMScatterPlot[stationIndex].MaxRenderIndex = xs.Length - 1;

                                // Y limits cover the finite values with headroom of half the
                                // largest magnitude, at least 1. Values 10 to 40 give 0 to 60;
                                // values -20 to 30 give -30 to 45. All-NaN data keeps 0 to 1.
                                double minY = 0.0;
                                double maxY = 1.0;
                                double dataMin = double.PositiveInfinity;
                                double dataMax = double.NegativeInfinity;

                                for (int i = 0; i < ys.Length; i++)
                                {
                                    double val = ys[i];
                                    if (!double.IsNaN(val) && !double.IsInfinity(val))
                                    {
                                        if (val < dataMin) dataMin = val;
                                        if (val > dataMax) dataMax = val;
                                    }
                                }

                                if (dataMin != double.PositiveInfinity && dataMax != double.NegativeInfinity)
                                {
                                    double padTop = Math.Max(1.0, Math.Abs(dataMax) / 2.0);
                                    double padBottom = dataMin >= 0.0 ? 0.0 : Math.Max(1.0, Math.Abs(dataMin) / 2.0);

                                    maxY = dataMax + padTop;
                                    // Non-negative data is always drawn from zero, so RSAM levels
                                    // are compared from a common baseline.
                                    minY = dataMin >= 0.0 ? 0.0 : dataMin - padBottom;

                                    // Guards against an empty or inverted range, which the axis
                                    // cannot draw.
                                    if (maxY <= minY) maxY = minY + 1.0;
                                }

                                // Three intervals across the range, at least 1 apart; the range
                                // -30 to 45 gives a spacing of 25.
                                RSAMPlotForm.RSAMPlotter[stationIndex].YAxis.ManualTickSpacing(Math.Max(1.0, (maxY - minY) / 3.0));
                                RSAMPlotForm.RSAMPlotter[stationIndex].SetAxisLimitsY(minY, maxY);
                            }
                            else
                            {
                                // With no points the Y axis shows a fixed 0 to 100 range instead
                                // of an empty one.
                                RSAMPlotForm.RSAMPlotter[stationIndex].SetAxisLimitsY(0, 100);
                            }

                            RSAMPlotForm.RSAMPlotter[stationIndex].SetAxisLimitsX(plotBuffer.StartDateTimeOA, plotBuffer.EndDateTimeOA);
                        RSAMPlotForm.RSAMPlotViewer[stationIndex].formsPlot1.Refresh(lowQuality: false, skipIfCurrentlyRendering: false);

                            // Invalidate and Update force an immediate repaint, but only once the
                            // control has a window handle.
                            if (RSAMPlotForm.RSAMPlotViewer[stationIndex].formsPlot1.IsHandleCreated)
                            {
                                RSAMPlotForm.RSAMPlotViewer[stationIndex].formsPlot1.Invalidate();
                                RSAMPlotForm.RSAMPlotViewer[stationIndex].formsPlot1.Update();
                            }
                        }
                    }
                }

                // Set station list immediately with the last record, don't wait for next timer tick
                if (sortedRecords.Count > 0 && stationIndex < RSAMPlotForm.LatestRSAMData_1Minute.Length && RSAMPlotForm.LatestRSAMData_1Minute[stationIndex] != null)
                {
                    // The list is sorted, so the last record is the newest minute.
                    var lastRec = sortedRecords.Last();
                    // The parsed time has no kind; ToUniversalTime treats it as local when local
                    // time is in use, otherwise it is marked as UTC before conversion to Unix
                    // milliseconds.
                    DateTime utc = useLocalTime ? lastRec.Timestamp.ToUniversalTime() : DateTime.SpecifyKind(lastRec.Timestamp, DateTimeKind.Utc);
                    RSAMPlotForm.LatestRSAMData_1Minute[stationIndex].DateTimeMillisecond = new DateTimeOffset(utc).ToUnixTimeMilliseconds();
                    // Truncated toward zero to fit the integer field.
                    RSAMPlotForm.LatestRSAMData_1Minute[stationIndex].RSAMValue = (int)lastRec.RSAMValue;
                    RSAMPlotForm.LatestRSAMData_1Minute[stationIndex].RSAM_Max = lastRec.RSAM_Max;
                    RSAMPlotForm.LatestRSAMData_1Minute[stationIndex].RSAM_Min = lastRec.RSAM_Min;
                    RSAMPlotForm.LatestRSAMData_1Minute[stationIndex].SampleCount = lastRec.SampleCount;
                    RSAMPlotForm.LatestRSAMData_1Minute[stationIndex].DCOffset = lastRec.DCOffset;

                    // Update station list RSAM cell immediately (between 1-min timer ticks)
                    if (mainForm != null && mainForm.StationList != null && !mainForm.StationList.IsDisposed)
                    {
                        // Copies to locals so the queued delegate does not depend on values
                        // changed later.
                        int bIdx = stationIndex;
                        double rVal = lastRec.RSAMValue;
                        if (mainForm.StationList.InvokeRequired)
                        {
                            // BeginInvoke queues the update without waiting. The row count is
                            // checked inside the delegate, because rows can change before it runs.
                            mainForm.StationList.BeginInvoke(new Action(() =>
                            {
                                if (mainForm.StationList.Rows.Count > bIdx)
                                    mainForm.StationList.Rows[bIdx].Cells[4].Value = rVal;
                            }));
                        }
                        else
                        {
                            if (mainForm.StationList.Rows.Count > bIdx)
                                mainForm.StationList.Rows[bIdx].Cells[4].Value = rVal;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                mainForm.Logit("Error loading historical RSAM data for station " + scnl.StationName + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Collects the minutes already stored for one channel, as minute-aligned Unix seconds
        /// within startUnix to endUnix inclusive. Backfill uses the set to skip minutes it already
        /// has. Returns an empty set when the folder does not exist.
        /// </summary>
        private HashSet<long> GetExistingMinuteTimestamps(EarthwormSCNL scnl, long startUnix, long endUnix)
        {
            var minutes = new HashSet<long>();
            string rsamDir = Path.Combine(ApplicationSettings.settingParameters.RSAM.RSAMDirectory, "60", scnl.StationName);
            if (!Directory.Exists(rsamDir)) return minutes;

            bool useLocalTime = ApplicationSettings.settingParameters.General.UseLocalTime;
            var files = Directory.GetFiles(rsamDir, "*RSAM1Min.DAT");
            var dailyFiles = files.Where(f => f.Contains("_" + scnl.ChannelCode + "RSAM1Min.DAT", StringComparison.OrdinalIgnoreCase)).ToList();

            lock (_fileLock)
            {
                foreach (string f in dailyFiles)
                {
                    try
                    {
                        foreach (string l in File.ReadLines(f))
                        {
                            var rec = ParseRSAMLine(l);
                            if (rec != null)
                            {
                                long unixSec;
                                if (useLocalTime)
                                {
                                    // File times are wall-clock values, so they are converted with
                                    // the local offset or as UTC to match how they were written.
                                    unixSec = new DateTimeOffset(DateTime.SpecifyKind(rec.Timestamp, DateTimeKind.Local)).ToUnixTimeSeconds();
                                }
                                else
                                {
                                    unixSec = new DateTimeOffset(DateTime.SpecifyKind(rec.Timestamp, DateTimeKind.Utc)).ToUnixTimeSeconds();
                                }
                                // Floors to the minute: 125 becomes 120, so a line stamped at
                                // 12:34:56 counts as the 12:34 minute.
                                unixSec = unixSec - (unixSec % 60);

                                // Both ends are inclusive, unlike the half-open loop in backfill.
                                if (unixSec >= startUnix && unixSec <= endUnix)
                                {
                                    minutes.Add(unixSec);
                                }
                            }
                        }
                    }
                    catch { }
                }
            }
            return minutes;
        }

        /// <summary>
        /// Fills gaps in the 1-minute files for the current plot window, one station at a time. For
        /// each station it finds the server's time range, works out the whole minutes both in the
        /// window and on the server, skips those already on disk, then fetches data, runs
        /// CalculateRSAM and appends a line per minute. The plot is reloaded as it goes, and the
        /// last file written is sorted at the end. Cancellation ends the run quietly; other errors
        /// are logged and stop the run for all stations.
        /// </summary>
        public async Task BackfillRSAMHistoryAsync(WaveServer_V.WaveServer_V waveServer_V,
            FormRSAMPlot RSAMPlotForm, CancellationToken cancellationToken)
        {
            try
            {
                if (waveServer_V == null || RSAMPlotForm == null) return;
                // The initial pause throws OperationCanceledException if cancelled, which ends the
                // method through the catch below.
                await Task.Delay(1000, cancellationToken);

                bool isSeedLink = string.Equals(ApplicationSettings?.ActiveProfile?.SourceType, "SEEDLink Server", StringComparison.OrdinalIgnoreCase);

                for (int stationIdx = 0; stationIdx < waveServer_V.scnlList.Count; stationIdx++)
                {
                    if (cancellationToken.IsCancellationRequested) break;
                    // A lost wave server connection stops the loop for all remaining stations, not
                    // only the current one.
                    if (!isSeedLink && !mainForm.EarthwormDataSource.IsConnected) break;

                    EarthwormSCNL scnl = waveServer_V.scnlList[stationIdx];

                    // Step 1: Get latest available time on the server for this station
                    double serverStart = 0, serverEnd = 0;

                    if (isSeedLink)
                    {
                        // When the server reports no start time, use the local display
                        // buffer's LastSampleEpoch (or the current time) as the end time.
                        MenuListItem latestUpdate = await waveServer_V.GetLatestUpdateTime(scnl);
                        // Uses the server's reported range when it gives a start time above zero.
                        if (latestUpdate != null && latestUpdate.StartTime > 0)
                        {
                            serverStart = latestUpdate.StartTime;
                            serverEnd = latestUpdate.EndTime;
                        }
                        else
                        {
                            var wfBuf = mainForm.WaveformPlotForm?.GetStationBuffer(scnl);
                            if (wfBuf != null && wfBuf.SampleCount > 0)
                                serverEnd = wfBuf.LastSampleEpoch;
                            else
                                serverEnd = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

                            // Falls back to one plot window before the chosen end time, or 60
                            // minutes if the station has no buffer.
                            long rsamWinMins = stationIdx < RSAMPlotForm.PlotBufferList_1Minute.Length
                                ? RSAMPlotForm.PlotBufferList_1Minute[stationIdx].PlotWindowSizeInMinute : 60;
                            serverStart = serverEnd - (rsamWinMins * 60);
                        }
                    }
                    else
                    {
                        MenuListItem latestUpdate = await waveServer_V.GetLatestUpdateTime(scnl);
                        // A station with no server range is skipped.
                        if (latestUpdate == null) continue;
                        serverStart = latestUpdate.StartTime;
                        serverEnd = latestUpdate.EndTime;
                    }

                    // An empty or reversed range leaves nothing to fetch.
                    if (serverEnd <= serverStart) continue;

                    // Step 2: Determine the minute-aligned range we want, clamped to actual data
                    if (stationIdx >= RSAMPlotForm.PlotBufferList_1Minute.Length) continue;
                    long windowMins = RSAMPlotForm.PlotBufferList_1Minute[stationIdx].PlotWindowSizeInMinute;
                    long nowUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                    // All range arithmetic is in UTC Unix seconds, whatever the display time
                    // setting.
                    long desiredStart = nowUnix - (windowMins * 60);

                    // Align to minute boundaries
                    long alignedWindowStart = desiredStart - (desiredStart % 60);
                    long alignedNow = nowUnix - (nowUnix % 60);

                    // Clamp to actual data on the server
                    long backfillStart = Math.Max(alignedWindowStart, (long)Math.Ceiling(serverStart));
                    // Floors to the minute and then moves up one minute if that lands before the
                    // server's data, so the first minute is fully on the server. Server start
                    // 1000.4 and window start 960 give 1001, then 960, then 1020.
                    backfillStart = backfillStart - (backfillStart % 60);
                    if (backfillStart < (long)Math.Ceiling(serverStart))
                        backfillStart += 60;

                    // Ends at the start of the current minute or the last full minute on the
                    // server. A server end of 1199.9 gives 1199, then 1140, so an incomplete
                    // minute is never requested.
                    long backfillEnd = Math.Min(alignedNow, (long)Math.Floor(serverEnd));
                    backfillEnd = backfillEnd - (backfillEnd % 60);

                    // No complete minute is available to fetch.
                    if (backfillStart >= backfillEnd) continue;

                    // Step 3: Find which minutes are already on disk
                    var existing = GetExistingMinuteTimestamps(scnl, backfillStart, backfillEnd);

                    // Step 4: Build list of missing minutes
                    var missingMinutes = new List<long>();
                    // Half-open range: start 1020 and end 1200 give minutes 1020, 1080 and 1140.
                    for (long ts = backfillStart; ts < backfillEnd; ts += 60)
                    {
                        if (!existing.Contains(ts))
                            missingMinutes.Add(ts);
                    }

                    
                    if (missingMinutes.Count == 0) 
                    {
                        mainForm.Logit("RSAM: Station " + scnl.StationName + " data is already up to date.");
                        continue;
                    }

                    string sourceName = isSeedLink ? "SEEDLink Server" : "Wave Server";
                    mainForm.Logit($"RSAM: Backfilling {missingMinutes.Count} missing minute(s) for station {scnl.StationName} from {sourceName}...");
                    int backfilledCount = 0;
                    string lastWrittenFile = "";

                    // SEEDLink data is fetched in batches of up to 60 missing minutes; the wave
                    // server is asked once per minute.
                    if (isSeedLink)
                    {
                        // SeedLink: batch into 60-minute (1-hour) windows
                        string host = ApplicationSettings?.settingParameters?.DataSource?.IPAddress ?? "";
                        // Defaults are used when the settings are missing: no host, port 18000 and
                        // a 5000 ms timeout.
                        int port = ApplicationSettings?.settingParameters?.DataSource?.Port ?? 18000;
                        int timeout = ApplicationSettings?.settingParameters?.DataSource?.TCPTimeout ?? 5000;

                        // Missing minutes need not be contiguous, so one batch window runs from
                        // its first minute to one minute past its last and may cover minutes
                        // already on disk. Only the batch's own minutes are computed.
                        for (int i = 0; i < missingMinutes.Count; i += 60)
                        {
                            if (cancellationToken.IsCancellationRequested) break;

                            var batch = missingMinutes.Skip(i).Take(60).ToList();
                            long startTs = batch.First();
                            long endTs = batch.Last() + 60;
                            DateTime batchStartUtc = DateTimeOffset.FromUnixTimeSeconds(startTs).UtcDateTime;
                            DateTime batchEndUtc = DateTimeOffset.FromUnixTimeSeconds(endTs).UtcDateTime;

                            List<MiniSeedRecord> records;
                            try
                            {
                                records = await SeedLinkClient.FetchTimeWindowAsync(
                                    host, port, scnl, batchStartUtc, batchEndUtc, timeout, cancellationToken);
                            }
                            catch (Exception ex)
                            {
                                mainForm.Logit("RSAM: Fetch error for " + scnl.StationName + ": " + ex.Message);
                                // A failed fetch counts as an empty batch, so the loop moves on to
                                // the next batch.
                                records = new List<MiniSeedRecord>();
                            }

                            if (records == null || records.Count == 0)
                            {
                                mainForm.Logit($"RSAM: No records returned for {scnl.StationName} [{batchStartUtc:yyyy-MM-dd HH:mm:ss} - {batchEndUtc:yyyy-MM-dd HH:mm:ss}]");
                                // Skips the reload at the end of the batch, since nothing was
                                // written.
                                continue;
                            }

                            // Process each minute in the batch
                            foreach (long ts in batch)
                            {
                                if (cancellationToken.IsCancellationRequested) break;

                                long winStart = ts;
                                long winEnd = ts + 60;

                                // Carries only the minute's window; CalculateRSAM uses it to cut
                                // the trace down to that minute.
                                var fakeRequest = new WaveServerRequest
                                {
                                    StartTime = winStart,
                                    EndTime = winEnd
                                };

                                // Builds one trace for this minute from the whole batch's records;
                                // minutes with no samples are skipped.
                                var trace = MiniSeedRecord.CombineToTrace2Pack(records, scnl, winStart, winEnd);
                                if (trace == null || trace.data == null || trace.data.Length == 0) continue;

                                var rsamData = CalculateRSAM(trace, fakeRequest);
                                if (rsamData == null) continue;

                                // DateTimeMillisecond is UTC. The kind-less DateTime from the
                                // offset is treated as UTC by ToLocalTime, so local mode gets the
                                // correct local wall-clock time.
                                DateTime utcTime = DateTimeOffset.FromUnixTimeMilliseconds(rsamData.DateTimeMillisecond).DateTime;
                                DateTime localRsamDateTime = ApplicationSettings.settingParameters.General.UseLocalTime
                                    ? utcTime.ToLocalTime() : utcTime;

                                string rsamDir = RSAMPlotForm.LatestRSAMData_1Minute[stationIdx].RSAMFileDirectory;
                                if (string.IsNullOrEmpty(rsamDir))
                                    rsamDir = Path.Combine(ApplicationSettings.settingParameters.RSAM.RSAMDirectory, "60", scnl.StationName);
                                if (!Directory.Exists(rsamDir)) Directory.CreateDirectory(rsamDir);

                                // The file name must end in "_<channel>RSAM1Min.DAT" so the
                                // loading and lookup methods can find it again.
                                string rsamFileName = RSAMPlotForm.GenerateRSAMFileName_1Minute(localRsamDateTime, scnl);
                                string rsamFilePath = Path.Combine(rsamDir, rsamFileName);
                                lastWrittenFile = rsamFilePath;

                                string timestampStr = localRsamDateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                                string rsamValStr = rsamData.RSAMValue.ToString("000000;-000000");
                                string maxStr = rsamData.RSAM_Max.ToString("000000;-000000");
                                string minStr = rsamData.RSAM_Min.ToString("000000;-000000");
                                // The layout matches SortRSAMFile's output and ParseRSAMLine's
                                // input: timestamp, value, max and min padded to six digits (42
                                // becomes 000042), then sample count and DC offset.
                                string lineToWrite = $"{timestampStr}, {rsamValStr}, {maxStr}, {minStr}, {rsamData.SampleCount}, {rsamData.DCOffset}\n";
                                AppendRSAMRecord(rsamFilePath, lineToWrite);
                                backfilledCount++;

                                // Reloading every 30 minutes written shows the gaps filling in
                                // without reloading after each line.
                                if (backfilledCount % 30 == 0)
                                {
                                    LoadHistoricalRSAMDataForStation(RSAMPlotForm, stationIdx, scnl);
                                }
                            }

                            // Reload after every batch that returned records, so each hour appears
                            // on the plot as it is done.
                            LoadHistoricalRSAMDataForStation(RSAMPlotForm, stationIdx, scnl);
                        }
                    }
                    else
                    {
                        // Wave Server: per-minute backfill loop
                        foreach (long ts in missingMinutes)
                        {
                            if (cancellationToken.IsCancellationRequested) break;
                            // Stops this station's loop once the connection drops; the outer loop
                            // then stops too.
                            if (!mainForm.EarthwormDataSource.IsConnected) break;

                            long winStart = ts;
                            long winEnd = ts + 60;

                            var request = new WaveServerRequest { StartTime = winStart, EndTime = winEnd };
                            // One request for exactly this minute; CalculateRSAM slices the result
                            // to the same window.
                            var trace = await mainForm.EarthwormDataSource.GetWaveData(
                                scnl, request, waveServer_V, ApplicationSettings);

                    if (trace != null && trace.data != null && trace.data.Length > 0)
                    {
                        var rsamData = CalculateRSAM(trace, request);
                        if (rsamData != null)
                        {
                            DateTime utcTime = DateTimeOffset.FromUnixTimeMilliseconds(rsamData.DateTimeMillisecond).DateTime;
                            DateTime localRsamDateTime = ApplicationSettings.settingParameters.General.UseLocalTime
                                ? utcTime.ToLocalTime() : utcTime;

                            string rsamDir = RSAMPlotForm.LatestRSAMData_1Minute[stationIdx].RSAMFileDirectory;
                            if (string.IsNullOrEmpty(rsamDir))
                                rsamDir = Path.Combine(ApplicationSettings.settingParameters.RSAM.RSAMDirectory, "60", scnl.StationName);
                            if (!Directory.Exists(rsamDir)) Directory.CreateDirectory(rsamDir);

                            string rsamFileName = RSAMPlotForm.GenerateRSAMFileName_1Minute(localRsamDateTime, scnl);
                            string rsamFilePath = Path.Combine(rsamDir, rsamFileName);
                            lastWrittenFile = rsamFilePath;

                            string timestampStr = localRsamDateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                            string rsamValStr = rsamData.RSAMValue.ToString("000000;-000000");
                            string maxStr = rsamData.RSAM_Max.ToString("000000;-000000");
                            string minStr = rsamData.RSAM_Min.ToString("000000;-000000");
                            string lineToWrite = $"{timestampStr}, {rsamValStr}, {maxStr}, {minStr}, {rsamData.SampleCount}, {rsamData.DCOffset}\n";
                            AppendRSAMRecord(rsamFilePath, lineToWrite);
                            backfilledCount++;

                            if (backfilledCount % 30 == 0)
                            {
                                LoadHistoricalRSAMDataForStation(RSAMPlotForm, stationIdx, scnl);
                            }
                        }
                    }

                            // A short pause between minute requests; cancellation here ends the
                            // whole run.
                            await Task.Delay(25, cancellationToken);
                        }
                    }

                    if (backfilledCount > 0)
                    {
                        // Only the file holding the last minute written is re-sorted. Loading
                        // sorts records in memory, so append order does not change the plot.
                        if (!string.IsNullOrEmpty(lastWrittenFile))
                        {
                            SortRSAMFile(lastWrittenFile);
                        }
                        mainForm.Logit($"RSAM: Backfilled {backfilledCount} minute(s) for station {scnl.StationName}.");
                        // A final reload shows every minute backfilled for this station.
                        LoadHistoricalRSAMDataForStation(RSAMPlotForm, stationIdx, scnl);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Normal disconnect cancellation
            }
            catch (Exception ex)
            {
                mainForm.Logit("RSAM: Backfill error: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns RSAM figures for a trace, optionally cut to a request window, or null after
        /// logging for missing or empty data. RSAM is the mean absolute deviation from the mean;
        /// Max and Min are the sample extremes clamped to include zero; DCOffset is the truncated
        /// mean. The timestamp is the start of the samples used, in whole seconds, as UTC Unix
        /// milliseconds.
        /// </summary>
        public RSAMData CalculateRSAM(EarthwormTrace.Trace2Pack trace2Pack, WaveServerRequest requestWindow = null)
        {
            try
            {
                if (trace2Pack == null)
                {
                    mainForm?.Logit("Trace2Pack is null\nFailed to calculate RSAM!");
                    return null;
                }

                if (trace2Pack.data == null || trace2Pack.data.Length == 0)
                {
                    mainForm?.Logit("Trace2Pack data is empty\nFailed to calculate RSAM!");
                    return null;
                }

                RSAMData rsamData = new RSAMData();
                // The record time is the start time of the samples used, rounded to whole seconds:
                // the trace header start time, moved below to the slice start when a window is cut.
                rsamData.DateTimeMillisecond = (long)(Math.Round(trace2Pack.header.starttime) * 1000);

                // Samples are integers, so sums and extremes are exact before the conversions to
                // double.
                int[] trace = trace2Pack.data;
                double sampleRate = trace2Pack.header.samprate;
                int traceCount = trace.Length;

                // Slice data to the requested time window
                int startIdx = 0;
                int sliceLength = traceCount;

                if (requestWindow != null && sampleRate > 0)
                {
                    double tStart = trace2Pack.header.starttime;
                    // A 60-second window at 100 Hz needs 6001 samples, because both window ends
                    // are counted.
                    int requestSamples = (int)Math.Round(sampleRate * (requestWindow.EndTime - requestWindow.StartTime)) + 1; // +1 to include both boundaries

                    if (traceCount < requestSamples)
                    {
                        // Buffer is shorter than a full window (partial data at startup) — use all of it
                        startIdx = 0;
                        sliceLength = traceCount;
                    }
                    else
                    {
                        // sliceLength is the number of samples taken
                        // from startIdx. Example: 100 Hz, 8000 samples, trace starting 70 s before
                        // EndTime gives lastIdx 7000, startIdx 1000 and sliceLength 6001.
                        int lastIdx = (int)Math.Floor((requestWindow.EndTime - tStart) * sampleRate);
                        // Clamped to the trace, so a window ending past the data uses the last
                        // sample and one before the data uses the first.
                        lastIdx = Math.Min(traceCount - 1, Math.Max(0, lastIdx));
                        startIdx = Math.Max(0, lastIdx - requestSamples + 1);
                        sliceLength = Math.Max(0, lastIdx - startIdx + 1);
                        // With the trace starting at 1000.0 s, 100 Hz and startIdx 1000, the time
                        // becomes 1010 s, stored as 1010000 ms.
                        rsamData.DateTimeMillisecond = (long)(Math.Round(tStart + startIdx / sampleRate) * 1000);
                    }
                }

                // Guards against an empty slice; no statistics are computed without samples.
                if (sliceLength <= 0)
                {
                    mainForm?.Logit("Trace slice is empty, failed to calculate RSAM!");
                    return null;
                }

                // Calculate mean from the sliced window
                double sum = 0;
                // These sentinels are always replaced, because sliceLength is at least 1 here.
                int rMax = int.MinValue;
                int rMin = int.MaxValue;

                for (int i = 0; i < sliceLength; i++)
                {
                    int val = trace[startIdx + i];
                    sum += val;
                    if (val > rMax) rMax = val;
                    if (val < rMin) rMin = val;
                }

                double mean = sum / sliceLength;
                // Max is never below zero and Min never above it. Samples from 5 to 20 give Max 20
                // and Min 0.
                double dMax = Math.Max(rMax, 0);
                double dMin = Math.Min(rMin, 0);

                // Calculate Absolute Deviation
                double sumAbsDev = 0;
                for (int i = 0; i < sliceLength; i++)
                {
                    double val = trace[startIdx + i];
                    // Adds mean plus the distance from the mean in both branches; subtracting the
                    // mean after averaging leaves the mean absolute deviation. Samples 2, 4 and 6
                    // (mean 4) add 6, 4 and 6, so 16/3 - 4 = 1.333.
                    sumAbsDev += (val < mean) ? (2 * mean - val) : val;
                }

                double meanAbsDev = (sumAbsDev / sliceLength) - mean;

                // Truncation toward zero, so 1.333 is stored as 1.
                rsamData.RSAMValue = (int)meanAbsDev;
                rsamData.RSAM_Max = (int)dMax;
                rsamData.RSAM_Min = (int)dMin;
                rsamData.DCOffset = (int)mean;
                // Number of samples actually used, after slicing.
                rsamData.SampleCount = (uint)sliceLength;

                return rsamData;
            }
            catch (Exception ex)
            {
                mainForm.Logit("Error during RSAM calculation: " + ex.Message + "\nFailed to calculate RSAM!");
                return null;
            }
        }
    }
}
