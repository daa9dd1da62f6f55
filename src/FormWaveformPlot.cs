/*
 * Shows a live trace for each station and fills the per-station sample buffers that other parts of
 * the program read. InitializeWaveformPlots sets the station list. It builds one
 * WaveformStationBuffer per station, reusing buffers for stations that stay, and builds the plot
 * controls for the same index. A background acquisition task writes samples into those buffers,
 * either from a SEEDLink stream callback or by polling a wave server in rounds. A UI timer redraws
 * each station every second, using the same index, from a snapshot of the buffers. stationLock
 * guards the station list and the buffer array, which the UI thread, the acquisition task and
 * outside readers all share. Records for a station that is not in the current list are dropped.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using BelriFen.Model;
using ScottPlot;
using ScottPlot.Plottable;

namespace BelriFen
{
    /// <summary>
    /// Waveform Monitor: one realtime trace per station, with an optional spectrogram beside it.
    /// It also owns the realtime acquisition (SEEDLink stream or wave_serverV polling) that fills
    /// one WaveformStationBuffer per station; the SSAM/RSAM loop, the helicorder, the detail viewer
    /// and DataConnector read recent samples from these buffers. Acquisition keeps running while
    /// the window is hidden; the display is only refreshed while it is visible.
    /// </summary>
    public class FormWaveformPlot : Form
    {
        /// <summary>
        /// May be null. Every settings read goes through null-conditional chains, so missing
        /// settings fall back to built-in defaults such as 60 s, Counts, localhost and port 16022.
        /// </summary>
        private readonly MainForm? mainForm;

        /// <summary>
        /// Station list in the main form's order, so StationBuffers[i] and WavePlotters[i] belong to
        /// SCNLList[i] and i is also the station grid row.
        /// </summary>
        public List<EarthwormSCNL> SCNLList = new List<EarthwormSCNL>();
        /// <summary>
        /// Set again at the end of each rebuild. Entry i is the plot of SCNLList[i].
        /// </summary>
        public Plot[]? WavePlotters;
        public WaveformStationBuffer[]? StationBuffers;

        /// <summary>
        /// Raised when the amplitude unit, its factors or the physical unit label change.
        /// </summary>
        public event EventHandler? UnitCalibrationChanged;
        /// <summary>
        /// Compared without case to "Counts", "Physical", "Voltage" and "mm" in YAxisLabel and
        /// GetScaleFactorForStation. Any other value is labelled "Counts" but still goes through
        /// the station factor lookup.
        /// </summary>
        public string AmplitudeUnit { get; private set; } = "Counts";
        /// <summary>
        /// Used only in the Y label when the unit is "Physical".
        /// </summary>
        public string PhysicalUnitLabel { get; private set; } = "m/s";
        /// <summary>
        /// Keys have the form "STA:CHA:NET:LOC". The dictionary is always replaced by a new copy,
        /// never edited in place, so a reader that took the old reference keeps a consistent map.
        /// </summary>
        private Dictionary<string, double> stationScaleFactors = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

        // Guards the swap of SCNLList/StationBuffers, which are read from acquisition and other
        // background threads.
        private readonly object stationLock = new object();

        /// <summary>
        /// The arrays from here down to windowData are parallel arrays indexed like SCNLList. They
        /// are rebuilt together in InitializeWaveformPlots.
        /// </summary>
        private FormsPlot[] tracePlots = Array.Empty<FormsPlot>();
        /// <summary>
        /// The scatter line of each trace plot. RefreshPlots replaces its points every tick.
        /// </summary>
        private ScatterPlot[] traceLines = Array.Empty<ScatterPlot>();
        /// <summary>
        /// Null for stations that show no spectrogram. LayoutPlots creates and disposes these.
        /// </summary>
        private FormsPlot?[] spectrogramPlots = Array.Empty<FormsPlot?>();
        /// <summary>
        /// Scratch arrays that ExtractWindowData fills. They only grow, and they are reused on
        /// every tick so the timer does not allocate the full window each time.
        /// </summary>
        private double[][] windowTimes = Array.Empty<double[]>();
        private double[][] windowData = Array.Empty<double[]>();
        // Time-zone offset (days) used by the last refresh, to turn a clicked X back into UTC.
        private double lastTzOffsetDays;

        // Display settings (FormPosition.Waveform)
        private int timeSpanSeconds = 60;
        /// <summary>
        /// Unchecking Auto Scale fixes the Y range to ±fixedScale.
        /// </summary>
        private bool autoScale = true;
        /// <summary>
        /// Half-height of the Y range in manual scale mode, in display units. It is always
        /// positive, because ApplyFixedScaleText and LoadFormSettings reject values ≤ 0.
        /// </summary>
        private double fixedScale = 1000;
        /// <summary>
        /// Passed to ExtractWindowData on every refresh.
        /// </summary>
        private bool removeBias = true;
        /// <summary>
        /// Station keys whose spectrogram is shown. The set is saved as a ';'-joined string.
        /// </summary>
        private readonly HashSet<string> secondaryViews = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Its order matches the filter combo items, so the selected index casts straight to this
        /// enum.
        /// </summary>
        private SeismicFilterType filterType = SeismicFilterType.Raw;

        // RSAM reads a whole 10-minute window from the buffers; the extra 5 minutes covers latency.
        private const int RsamWindowSeconds = 600;
        /// <summary>
        /// A new buffer holds max(600, span) + 300 seconds. With a span of 60 s that is 900 s, and
        /// a saved span of 1200 s gives 1500 s.
        /// </summary>
        private const int BufferMarginSeconds = 300;
        /// <summary>
        /// The pause between wave-server polling rounds while the connection is up. DelayInterval
        /// applies after a failure.
        /// </summary>
        private const int PollIntervalMs = 1000;
        /// <summary>
        /// Toolbar choices. LoadFormSettings appends a saved span that is not in this list.
        /// </summary>
        private static readonly int[] TimeSpanOptions = { 30, 60, 120, 300, 600 };
        /// <summary>
        /// Offered by the spectrogram dialog. An unknown name falls back to Turbo in
        /// AddSpectrogram.
        /// </summary>
        private static readonly string[] ColormapList = { "Turbo", "Viridis", "Plasma", "Magma", "Jet" };

        // Acquisition
        private Task? acquisitionTask;
        /// <summary>
        /// Linked to the caller's token, so both that token and StopAcquisition end the loop.
        /// </summary>
        private CancellationTokenSource? acquisitionCts;
        /// <summary>
        /// The token the caller passed. A repeat start with the same token keeps the running loop.
        /// </summary>
        private CancellationToken acquisitionToken;

        /// <summary>
        /// At most one viewer is open. Opening a new one closes the previous one.
        /// </summary>
        private FormWaveDetailViewer? detailViewer;

        /// <summary>
        /// Fields marked null! are assigned in InitializeComponent, which the constructor calls
        /// before anything else uses them.
        /// </summary>
        private ToolStrip topToolbar = null!;
        private ToolStripComboBox cmbTimeSpan = null!;
        private ToolStripButton btnAutoScale = null!;
        private ToolStripTextBox txtFixedScale = null!;
        private ToolStripButton btnRemoveBias = null!;
        private ToolStripComboBox cmbFilter = null!;
        private TableLayoutPanel PlotLayout = null!;
        private System.Windows.Forms.Timer RefreshTimer = null!;

        /// <summary>
        /// The icon is taken from the main form if it has one; otherwise from the executable.
        /// </summary>
        public FormWaveformPlot(MainForm mainForm)
        {
            this.mainForm = mainForm;
            InitializeComponent();
            if (mainForm?.Icon != null)
            {
                this.Icon = mainForm.Icon;
            }
            else
            {
                // If the icon cannot be extracted, the form keeps its default icon.
                try { this.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            }
        }

        /// <summary>
        /// Builds the toolbar, the two-column plot grid and the 1 s refresh timer. The initial
        /// selections are set before the handlers are attached, so building the form triggers no
        /// redraw. The handlers only change fields and call RefreshPlots, which does nothing until
        /// the form is visible and buffers exist. The time-span handler parses the item text, so
        /// "120 s" becomes 120. Text that does not parse keeps the old span.
        /// </summary>
        private void InitializeComponent()
        {
            topToolbar = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden, Dock = DockStyle.Top };
            cmbTimeSpan = new ToolStripComboBox { DropDownStyle = ComboBoxStyle.DropDownList, AutoSize = false, Width = 70 };
            foreach (int s in TimeSpanOptions) cmbTimeSpan.Items.Add(s + " s");
            cmbTimeSpan.SelectedIndex = 1;
            cmbTimeSpan.SelectedIndexChanged += (_, _) =>
            {
                if (int.TryParse(cmbTimeSpan.SelectedItem?.ToString()?.Replace(" s", ""), out int s) && s > 0) timeSpanSeconds = s;
                RefreshPlots();
            };
            btnAutoScale = new ToolStripButton("Auto Scale") { CheckOnClick = true, Checked = true };
            btnAutoScale.CheckedChanged += (_, _) => { autoScale = btnAutoScale.Checked; txtFixedScale.Enabled = !autoScale; RefreshPlots(); };
            txtFixedScale = new ToolStripTextBox { AutoSize = false, Width = 70, Text = "1000", Enabled = false, ToolTipText = "Fixed scale (± amplitude)" };
            txtFixedScale.Leave += (_, _) => ApplyFixedScaleText();
            txtFixedScale.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) ApplyFixedScaleText(); };
            btnRemoveBias = new ToolStripButton("Remove Bias") { CheckOnClick = true, Checked = true };
            btnRemoveBias.CheckedChanged += (_, _) => { removeBias = btnRemoveBias.Checked; RefreshPlots(); };
            cmbFilter = new ToolStripComboBox { DropDownStyle = ComboBoxStyle.DropDownList, AutoSize = false, Width = 110 };
            cmbFilter.Items.AddRange(new object[] { "Raw", "HP 0.1 Hz", "BP 0.5-5 Hz", "BP 1-10 Hz" });
            cmbFilter.SelectedIndex = 0;
            cmbFilter.SelectedIndexChanged += (_, _) => { filterType = (SeismicFilterType)Math.Max(0, cmbFilter.SelectedIndex); RefreshPlots(); };
            var btnSpectrogram = new ToolStripButton("Spectrogram Settings...");
            btnSpectrogram.Click += (_, _) => OpenSpectrogramConfig(null);

            topToolbar.Items.AddRange(new ToolStripItem[]
            {
                new ToolStripLabel("Time Span:"), cmbTimeSpan, new ToolStripSeparator(),
                btnAutoScale, new ToolStripLabel("Fixed ±"), txtFixedScale, new ToolStripSeparator(),
                btnRemoveBias, new ToolStripSeparator(),
                new ToolStripLabel("Filter:"), cmbFilter, new ToolStripSeparator(),
                btnSpectrogram
            });
            Theme.ApplyStrip(topToolbar);

            PlotLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = Theme.Bg };

            RefreshTimer = new System.Windows.Forms.Timer { Interval = 1000 };
            RefreshTimer.Tick += (_, _) => RefreshPlots();

            SuspendLayout();
            BackColor = Theme.Bg;
            ForeColor = Theme.Text;
            ClientSize = new Size(840, 680);
            Controls.Add(PlotLayout);
            Controls.Add(topToolbar);
            Name = "FormWaveformPlot";
            StartPosition = FormStartPosition.Manual;
            Text = "Waveform Monitor";
            FormClosing += FormWaveformPlot_FormClosing;
            ResumeLayout(false);
            PerformLayout();
        }

        #region Stations and plots

        /// <summary>
        /// Null or blank becomes "--"; anything else is trimmed, so " 00 " becomes "00".
        /// </summary>
        private static string NormalizeLocation(string? loc) => string.IsNullOrWhiteSpace(loc) ? "--" : loc!.Trim();

        /// <summary>
        /// "STA:CHA:NET:LOC" with a blank location written as "--", the key shape used by the unit
        /// calibration settings.
        /// </summary>
        private static string StationKey(EarthwormSCNL s) =>
            $"{s.StationName?.Trim()}:{s.ChannelCode?.Trim()}:{s.NetworkCode?.Trim()}:{NormalizeLocation(s.LocationCode)}";

        /// <summary>
        /// Compares keys without case, so "abc:ehz:xx:" and "ABC:EHZ:XX:--" are the same station.
        /// </summary>
        private static bool SameStation(EarthwormSCNL a, EarthwormSCNL b) =>
            string.Equals(StationKey(a), StationKey(b), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Builds one plot and one buffer per station. Buffers of stations kept from the previous
        /// list are reused so their samples survive a station change; the others are disposed.
        /// </summary>
        public void InitializeWaveformPlots(List<EarthwormSCNL> scnlList)
        {
            // Creates controls and touches the layout, so a call from another thread is marshalled
            // to the UI thread. Invoke blocks the caller until the rebuild is done.
            if (InvokeRequired)
            {
                // Re-entering through Invoke runs the whole rebuild on the UI thread with the same
                // list.
                Invoke(new Action(() => InitializeWaveformPlots(scnlList)));
                return;
            }

            // The list is copied, so later edits by the caller do not change SCNLList. A null list
            // becomes an empty one.
            var stations = new List<EarthwormSCNL>(scnlList ?? new List<EarthwormSCNL>());
            // Applies only to newly created buffers. A reused buffer keeps the length it was
            // created with.
            int bufferSeconds = Math.Max(RsamWindowSeconds, timeSpanSeconds) + BufferMarginSeconds;

            // The previous generation. It is empty on the first call, so every station gets a new
            // buffer.
            var oldBuffers = StationBuffers ?? Array.Empty<WaveformStationBuffer>();
            var newBuffers = new WaveformStationBuffer[stations.Count];
            for (int i = 0; i < stations.Count; i++)
            {
                // Takes the first old buffer with the same key that no earlier station has already
                // claimed. If the list holds a station twice, the second entry gets a fresh buffer
                // instead of sharing one.
                newBuffers[i] = oldBuffers.FirstOrDefault(b => b != null && SameStation(b.SCNL, stations[i]) && !newBuffers.Contains(b))
                                ?? new WaveformStationBuffer(stations[i], bufferSeconds);
            }

            // The list and the buffers are swapped together under the lock, so a reader never
            // pairs a list from one generation with buffers from another.
            lock (stationLock)
            {
                SCNLList = stations;
                StationBuffers = newBuffers;
            }
            // Only buffers that were not carried over are disposed, and this happens after the
            // swap, outside the lock.
            foreach (var old in oldBuffers)
            {
                if (old != null && !newBuffers.Contains(old)) old.Dispose();
            }

            // Controls.Clear removes the old plot controls without disposing them, so they are
            // disposed first.
            PlotLayout.SuspendLayout();
            foreach (var fp in tracePlots) fp.Dispose();
            foreach (var fp in spectrogramPlots) fp?.Dispose();
            PlotLayout.Controls.Clear();

            tracePlots = new FormsPlot[stations.Count];
            traceLines = new ScatterPlot[stations.Count];
            spectrogramPlots = new FormsPlot?[stations.Count];
            windowTimes = new double[stations.Count][];
            windowData = new double[stations.Count][];
            // Built locally and published to WavePlotters only after every plot is set up.
            var plotters = new Plot[stations.Count];

            for (int i = 0; i < stations.Count; i++)
            {
                var scnl = stations[i];
                var fp = CreatePlotControl(scnl);
                var plot = fp.Plot;
                // X values are OLE Automation dates. RefreshPlots shifts them by the time-zone
                // offset, so the labels show local time when that setting is on.
                plot.XAxis.DateTimeFormat(true);
                plot.XAxis.TickLabelFormat("HH:mm:ss", true);
                var annotation = plot.AddAnnotation($"{scnl.StationName} {scnl.ChannelCode} {scnl.NetworkCode} {NormalizeLocation(scnl.LocationCode)}", ScottPlot.Alignment.UpperLeft);
                annotation.BackgroundColor = Color.FromArgb(220, 255, 255, 255);
                annotation.BorderColor = Theme.Line;
                annotation.Shadow = false;
                // Starts empty. With Gap behaviour, the NaN values that mark missing samples break
                // the line instead of bridging it.
                traceLines[i] = plot.AddScatterLines(Array.Empty<double>(), Array.Empty<double>(), Color.FromArgb(37, 99, 235), 1.0f, LineStyle.Solid);
                traceLines[i].OnNaN = ScatterPlot.NanBehavior.Gap;
                windowTimes[i] = Array.Empty<double>();
                windowData[i] = Array.Empty<double>();

                // A left click passes the display X, which is in shifted OA days, to
                // OpenDetailViewer. OpenDetailViewer removes the offset again. The lambda captures
                // this iteration's scnl and fp.
                fp.MouseDown += (_, e) =>
                {
                    if (e.Button == MouseButtons.Left) OpenDetailViewer(scnl, fp.GetMouseCoordinates().x);
                };
                tracePlots[i] = fp;
                plotters[i] = plot;
            }
            WavePlotters = plotters;
            PlotLayout.ResumeLayout(false);
            // Layout comes before the first draw, so the spectrogram controls exist when
            // RefreshPlots looks for them.
            LayoutPlots();
            RefreshPlots();
        }

        /// <summary>
        /// Shared by trace and spectrogram controls. All mouse pan and zoom is turned off, because
        /// the timer sets the axis limits every second and would undo it anyway. A left click is
        /// therefore free for the detail viewer.
        /// </summary>
        private FormsPlot CreatePlotControl(EarthwormSCNL scnl)
        {
            var fp = new FormsPlot { Dock = DockStyle.Fill, Margin = new Padding(1) };
            fp.Configuration.Pan = false;
            fp.Configuration.Zoom = false;
            fp.Configuration.ScrollWheelZoom = false;
            fp.Configuration.LeftClickDragPan = false;
            fp.Configuration.RightClickDragZoom = false;
            fp.Configuration.MiddleClickDragZoom = false;
            fp.Configuration.DoubleClickBenchmark = false;
            // The default right-click menu is removed before the station menu is attached, so only
            // the station menu opens.
            fp.RightClicked -= fp.DefaultRightClickEvent;
            fp.RightClicked += (_, _) => ShowStationMenu(scnl, System.Windows.Forms.Cursor.Position);
            fp.Plot.Style(Color.White, Color.White);
            fp.Plot.Grid(color: Theme.Line, lineStyle: LineStyle.Dot);
            fp.Plot.XAxis.Color(Theme.Text);
            fp.Plot.YAxis.Color(Theme.Text);
            return fp;
        }

        /// <summary>
        /// One row per station. A station listed in SecondaryViews shows its spectrogram in the
        /// second column; otherwise its trace spans both columns.
        /// </summary>
        private void LayoutPlots()
        {
            // Uses SCNLList directly. InitializeWaveformPlots has already assigned it to match
            // tracePlots.
            int n = tracePlots.Length;
            // If no station shows a spectrogram, the second column gets 0%, so traces use the full
            // width.
            bool anySpectrogram = SCNLList.Any(s => secondaryViews.Contains(StationKey(s)));

            PlotLayout.SuspendLayout();
            PlotLayout.Controls.Clear();
            PlotLayout.RowStyles.Clear();
            PlotLayout.ColumnStyles.Clear();
            PlotLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, anySpectrogram ? 65F : 100F));
            PlotLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, anySpectrogram ? 35F : 0F));
            // Kept at least 1, so an empty station list still leaves a valid grid.
            PlotLayout.RowCount = Math.Max(1, n);
            for (int i = 0; i < n; i++)
            {
                // Rows share the height equally: four stations get 25% each.
                PlotLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F / n));
                PlotLayout.Controls.Add(tracePlots[i], 0, i);
                if (secondaryViews.Contains(StationKey(SCNLList[i])))
                {
                    // Created on first use and reused by later layouts while the station keeps its
                    // spectrogram.
                    spectrogramPlots[i] ??= CreatePlotControl(SCNLList[i]);
                    PlotLayout.SetColumnSpan(tracePlots[i], 1);
                    PlotLayout.Controls.Add(spectrogramPlots[i], 1, i);
                }
                else
                {
                    // A hidden spectrogram is disposed, and the trace spans both columns again.
                    spectrogramPlots[i]?.Dispose();
                    spectrogramPlots[i] = null;
                    PlotLayout.SetColumnSpan(tracePlots[i], 2);
                }
            }
            PlotLayout.ResumeLayout(true);
        }

        /// <summary>
        /// A new menu is built on every right-click, so the check mark reflects secondaryViews at
        /// that moment.
        /// </summary>
        private void ShowStationMenu(EarthwormSCNL scnl, Point screenPt)
        {
            var menu = new ContextMenuStrip();
            Theme.ApplyStrip(menu);
            string key = StationKey(scnl);
            var spectroItem = new ToolStripMenuItem("Show Spectrogram") { Checked = secondaryViews.Contains(key) };
            spectroItem.Click += (_, _) =>
            {
                // Remove returns false when the key was absent, so the one line toggles the
                // station on or off.
                if (!secondaryViews.Remove(key)) secondaryViews.Add(key);
                LayoutPlots();
                RefreshPlots();
            };
            var settingsItem = new ToolStripMenuItem("Spectrogram Settings...");
            settingsItem.Click += (_, _) => OpenSpectrogramConfig(scnl);
            menu.Items.Add(spectroItem);
            menu.Items.Add(settingsItem);
            menu.Show(screenPt);
        }

        #endregion

        #region Display

        /// <summary>
        /// The timer only runs while the form is shown. Showing the form also redraws at once
        /// instead of waiting for the first tick.
        /// </summary>
        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            // Drawing only happens while the window is shown; acquisition is not affected.
            if (Visible)
            {
                RefreshTimer.Start();
                RefreshPlots();
            }
            else
            {
                RefreshTimer.Stop();
            }
        }

        /// <summary>
        /// True only when the setting exists and is set to true. A missing setting means UTC.
        /// </summary>
        private bool UseLocalTime => mainForm?.ApplicationSettings?.settingParameters?.General?.UseLocalTime == true;

        /// <summary>
        /// Parses with the invariant culture, so "1.5e3" is accepted. Empty, invalid or
        /// non-positive text restores the previous value. The box is then rewritten in G form, so
        /// "1500.0" shows as "1500".
        /// </summary>
        private void ApplyFixedScaleText()
        {
            if (double.TryParse(txtFixedScale.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) && v > 0)
                fixedScale = v;
            txtFixedScale.Text = fixedScale.ToString("G", CultureInfo.InvariantCulture);
            RefreshPlots();
        }

        /// <summary>
        /// The unit names are matched without case. Any unit not listed here is labelled "Counts".
        /// </summary>
        private string YAxisLabel()
        {
            if (string.Equals(AmplitudeUnit, "Physical", StringComparison.OrdinalIgnoreCase)) return "Amplitude (" + PhysicalUnitLabel + ")";
            if (string.Equals(AmplitudeUnit, "Voltage", StringComparison.OrdinalIgnoreCase)) return "Amplitude (V)";
            if (string.Equals(AmplitudeUnit, "mm", StringComparison.OrdinalIgnoreCase)) return "Amplitude (mm)";
            return "Counts";
        }

        /// <summary>
        /// Redraws every station with its last timeSpanSeconds of buffered samples.
        /// </summary>
        private void RefreshPlots()
        {
            // Skips all work while hidden or minimized. Acquisition keeps filling the buffers
            // meanwhile.
            if (IsDisposed || !Visible || WindowState == FormWindowState.Minimized) return;

            WaveformStationBuffer[]? buffers;
            List<EarthwormSCNL> stations;
            // Only the references are read under the lock. Drawing uses this snapshot, so a
            // concurrent rebuild cannot swap arrays in the middle of the loop.
            lock (stationLock)
            {
                buffers = StationBuffers;
                stations = SCNLList;
            }
            if (buffers == null) return;

            // The window is [now − span, now] in UTC OA days. A 60 s span is 60/86400 ≈ 0.000694
            // days wide.
            DateTime nowUtc = DateTime.UtcNow;
            double maxOA = nowUtc.ToOADate();
            double minOA = maxOA - timeSpanSeconds / 86400.0;
            // For a local zone at UTC+7 the offset is 7/24 ≈ 0.2917 days. The same offset goes to
            // ExtractWindowData and to the axis limits, so both agree.
            double tzOffsetDays = UseLocalTime ? TimeZoneInfo.Local.GetUtcOffset(nowUtc).TotalDays : 0.0;
            // Kept so that a later click can be turned back into UTC with the offset used for this
            // drawing.
            lastTzOffsetDays = tzOffsetDays;
            string yLabel = YAxisLabel();

            // The smallest of the three lengths, so a rebuild that ran after the snapshot cannot
            // push an index out of range.
            int n = Math.Min(Math.Min(buffers.Length, tracePlots.Length), stations.Count);
            for (int i = 0; i < n; i++)
            {
                try
                {
                    var buf = buffers[i];
                    // A buffer that has no sample rate yet is sized as if it ran at 100 Hz.
                    double rate = buf.SampleRate > 0 ? buf.SampleRate : 100.0;
                    // 10% headroom plus 16 points. For 60 s at 100 Hz: 60 × 100 × 1.1 + 16 = 6616
                    // slots.
                    int needed = (int)(timeSpanSeconds * rate * 1.1) + 16;
                    if (windowTimes[i].Length < needed)
                    {
                        windowTimes[i] = new double[needed];
                        windowData[i] = new double[needed];
                    }

                    // The per-station calibration factor. It is 1 when the unit is Counts.
                    double scale = GetScaleFactorForStation(StationKey(stations[i]));
                    // Fills the scratch arrays and returns the number of points written, together
                    // with their min and max, which autoscale uses.
                    int count = buf.ExtractWindowData(minOA, maxOA, tzOffsetDays, windowTimes[i], windowData[i], removeBias, scale, out double minVal, out double maxVal);

                    // Fresh arrays of exactly count points, so the plot does not get the scratch
                    // arrays that the next tick overwrites.
                    var xs = new double[count];
                    var ys = new double[count];
                    Array.Copy(windowTimes[i], xs, count);
                    Array.Copy(windowData[i], ys, count);
                    // Filtering changes the amplitudes, so min and max are computed again from the
                    // filtered values, skipping gap NaNs.
                    if (filterType != SeismicFilterType.Raw && count > 0)
                    {
                        ApplyFilterPerSegment(ys, rate);
                        minVal = double.MaxValue;
                        maxVal = double.MinValue;
                        foreach (double v in ys)
                        {
                            if (double.IsNaN(v)) continue;
                            if (v < minVal) minVal = v;
                            if (v > maxVal) maxVal = v;
                        }
                        // If every value is NaN, min stays above max. Both are then set to 0, and
                        // autoscale gives a ±1 range.
                        if (minVal > maxVal) { minVal = 0; maxVal = 0; }
                    }

                    traceLines[i].Update(xs, ys);
                    var plot = tracePlots[i].Plot;
                    plot.YAxis.Label(yLabel);
                    double yMin, yMax;
                    if (autoScale)
                    {
                        // Adds 5% padding. For min −200 and max 300 the padding is 25, so Y runs
                        // from −225 to 325.
                        double pad = (maxVal - minVal) * 0.05;
                        // A flat trace at −40 gets padding 2 (from −42 to −38). An all-zero trace
                        // gets ±1.
                        if (pad <= 0) pad = maxVal != 0 ? Math.Abs(maxVal) * 0.05 : 1.0;
                        yMin = minVal - pad;
                        yMax = maxVal + pad;
                    }
                    else
                    {
                        yMin = -fixedScale;
                        yMax = fixedScale;
                    }
                    // The X limits carry the same time-zone shift as the points, so the newest
                    // sample sits at the right edge.
                    plot.SetAxisLimits(minOA + tzOffsetDays, maxOA + tzOffsetDays, yMin, yMax);
                    tracePlots[i].Refresh();

                    var sp = spectrogramPlots[i];
                    // The spectrogram uses the same filtered and scaled samples as the trace.
                    if (sp != null) RenderSpectrogram(sp, stations[i], xs, ys, rate, minOA + tzOffsetDays, maxOA + tzOffsetDays);
                }
                catch
                {
                    // One station failing to draw must not stop the others.
                }
            }
        }

        /// <summary>
        /// Filters each gap-free piece on its own (the NaN markers split the pieces), so a filter
        /// never runs across a gap.
        /// </summary>
        private void ApplyFilterPerSegment(double[] ys, double sampleRate)
        {
            // Example: [1, 2, NaN, NaN, 3, 4, 5] is filtered as [1, 2] and as [3, 4, 5]. The NaNs
            // are left as they are, so the trace still shows the gap.
            int start = 0;
            while (start < ys.Length)
            {
                while (start < ys.Length && double.IsNaN(ys[start])) start++;
                // end starts at the first non-NaN index. The inner scan stops at the next NaN or
                // at the end of the array.
                int end = start;
                while (end < ys.Length && !double.IsNaN(ys[end])) end++;
                if (end > start)
                {
                    var piece = new double[end - start];
                    Array.Copy(ys, start, piece, 0, piece.Length);
                    // Each piece goes to SeismicFilter with the current filterType. The result is
                    // written back over the same indices.
                    var filtered = SeismicFilter.ApplyFilter(piece, sampleRate, filterType);
                    Array.Copy(filtered, 0, ys, start, piece.Length);
                }
                start = end;
            }
        }

        /// <summary>
        /// Looks up the full station key first, then the bare station name, then the window-wide
        /// settings, and finally the defaults.
        /// </summary>
        private SpectrogramSettings GetSpectrogramSettings(EarthwormSCNL scnl)
        {
            var sp = mainForm?.ApplicationSettings?.settingParameters;
            if (sp == null) return new SpectrogramSettings();
            if (sp.StationSpectrograms != null &&
                (sp.StationSpectrograms.TryGetValue(StationKey(scnl), out var cfg) || sp.StationSpectrograms.TryGetValue(scnl.StationName, out cfg)) &&
                cfg != null)
            {
                return cfg;
            }
            return sp.WaveformPlotSpectrogram ?? new SpectrogramSettings();
        }

        /// <summary>
        /// Power spectrogram (dB) of the shown window, from SSAM.ComputeSpecgram, drawn as a heatmap
        /// with frequency upwards.
        /// </summary>
        private void RenderSpectrogram(FormsPlot fp, EarthwormSCNL scnl, double[] xs, double[] ys, double sampleRate, double xMin, double xMax)
        {
            // The plot is cleared each time, so the previous heatmap and any "insufficient data"
            // note are removed first.
            var plot = fp.Plot;
            plot.Clear();
            plot.XAxis.DateTimeFormat(true);
            plot.XAxis.TickLabelFormat("HH:mm:ss", true);
            var heatmap = AddSpectrogram(plot, GetSpectrogramSettings(scnl), xs, ys, sampleRate);
            // Without a heatmap only the time axis is set, which keeps this plot aligned with the
            // trace beside it.
            if (heatmap == null) plot.SetAxisLimitsX(xMin, xMax);
            else plot.SetAxisLimits(xMin, xMax, heatmap.YMin, heatmap.YMax);
            fp.Refresh();
        }

        /// <summary>
        /// Adds the trace's spectrogram with the given settings to the plot, placed on the trace's
        /// X values; the Waveform Picker draws its spectrograms through this too. Returns null,
        /// with a note on the plot, when the trace is too short.
        /// </summary>
        internal static Heatmap? AddSpectrogram(Plot plot, SpectrogramSettings cfg, double[] xs, double[] ys, double sampleRate)
        {
            // The label is set even when the function returns early.
            plot.YAxis.Label("Frequency (Hz)");

            // A setting of 0 or less means 256.
            int nfft = cfg.Nfft > 0 ? cfg.Nfft : 256;
            // A shorter trace uses the largest power of two that fits. 200 samples give floor(log2
            // 200) = 7, so nfft is 128.
            if (ys.Length < nfft) nfft = (int)Math.Pow(2, Math.Floor(Math.Log(Math.Max(1, ys.Length), 2)));
            // Fewer than 32 points (20 samples give nfft 16), or fewer than two X values, gives no
            // spectrogram.
            if (nfft < 32 || xs.Length < 2)
            {
                plot.AddAnnotation("Insufficient data for Spectrogram", ScottPlot.Alignment.MiddleCenter);
                return null;
            }

            var data = new double[ys.Length];
            // Gap NaNs become zeros so the spectrum is computed over defined values. A gap
            // therefore shows as low power.
            for (int i = 0; i < ys.Length; i++) data[i] = double.IsNaN(ys[i]) ? 0.0 : ys[i];
            // The spectrum is computed with nfft and half of it (256 and 128). The returned power
            // is indexed [frame, frequency bin].
            var (freqs, power, _) = SSAM.ComputeSpecgram(data, sampleRate, nfft, nfft / 2);

            double nyquist = sampleRate / 2.0;
            // With automatic range the band runs from 0 Hz to the Nyquist frequency. Otherwise the
            // configured band is used, with the top capped at Nyquist.
            double fMin = cfg.AutoFreqRange ? 0.0 : Math.Max(0.0, cfg.MinFreq);
            // At 100 Hz the Nyquist frequency is 50 Hz, so a MaxFreq of 80 is capped at 50. A
            // MaxFreq of 0 or less also means Nyquist.
            double fMax = cfg.AutoFreqRange || cfg.MaxFreq <= 0 ? nyquist : Math.Min(cfg.MaxFreq, nyquist);
            var rows = Enumerable.Range(0, freqs.Length).Where(k => freqs[k] >= fMin && freqs[k] <= fMax).ToArray();
            // If no bin falls inside the band, every bin is shown rather than an empty heatmap.
            if (rows.Length == 0) rows = Enumerable.Range(0, freqs.Length).ToArray();

            int frames = power.GetLength(0);
            // Laid out as [frequency row, time frame], the shape AddHeatmap takes.
            var intensities = new double[rows.Length, frames];
            double minDb = double.MaxValue, maxDb = double.MinValue;
            for (int r = 0; r < rows.Length; r++)
            {
                for (int c = 0; c < frames; c++)
                {
                    // Power is floored at 1e-20, so a zero bin becomes −200 dB instead of negative
                    // infinity.
                    double dB = 10.0 * Math.Log10(Math.Max(1e-20, power[c, rows[r]]));
                    intensities[r, c] = dB;
                    if (dB < minDb) minDb = dB;
                    if (dB > maxDb) maxDb = dB;
                }
            }
            if (!cfg.AutoScalePower)
            {
                minDb = cfg.MinDb;
                // A maximum that does not exceed the minimum is replaced with a 50 dB range. MinDb
                // −120 with MaxDb −130 gives −120 to −70.
                maxDb = cfg.MaxDb > cfg.MinDb ? cfg.MaxDb : cfg.MinDb + 50.0;
            }
            else if (maxDb - minDb < 10.0)
            {
                // The automatic range is at least 10 dB wide. A spread from −80 to −75 becomes −80
                // to −70, so a near-flat spectrum is not stretched across the whole colormap.
                maxDb = minDb + 10.0;
            }

            var colormap = ScottPlot.Drawing.Colormap.GetColormapByName(cfg.ColormapName, false) ?? ScottPlot.Drawing.Colormap.Turbo;
            var heatmap = plot.AddHeatmap(intensities, colormap);
            // The update sets the colour limits to the chosen dB range, so values outside it clip.
            heatmap.Update(intensities, colormap, minDb, maxDb);
            // Flipped so that row 0, the lowest frequency, is drawn at the bottom.
            heatmap.FlipVertically = true;
            // The heatmap spans the first to the last X of the trace, so its columns line up in
            // time with the trace plot.
            heatmap.XMin = xs[0];
            heatmap.XMax = xs[xs.Length - 1];
            // The Y extent comes from the first and last selected bins, so the axis shows the band
            // that is actually drawn.
            heatmap.YMin = freqs[rows[0]];
            heatmap.YMax = freqs[rows[rows.Length - 1]];
            return heatmap;
        }

        /// <summary>
        /// A null scnl edits the common settings; otherwise it edits that station's settings. The
        /// dialog gets the sample rate of the station's buffer, or of the first buffer, with 100 Hz
        /// as fallback.
        /// </summary>
        private void OpenSpectrogramConfig(EarthwormSCNL? scnl)
        {
            var sp = mainForm?.ApplicationSettings?.settingParameters;
            if (sp == null) return;

            double rate = 100.0;
            var buf = scnl != null ? GetStationBuffer(scnl) : StationBuffers?.FirstOrDefault();
            if (buf != null && buf.SampleRate > 0) rate = buf.SampleRate;
            // The dialog edits a clone, so the stored settings change only when the callback
            // applies them.
            var current = scnl != null ? GetSpectrogramSettings(scnl) : (sp.WaveformPlotSpectrogram ?? new SpectrogramSettings());

            using var dlg = new SpectrogramConfigForm(current.Clone(), rate, scnl != null ? $"{scnl.StationName} {scnl.ChannelCode}" : null, ColormapList,
                (settings, applyAll) =>
                {
                    // Choosing "apply to all", or opening the dialog without a station, replaces
                    // the common settings.
                    if (applyAll || scnl == null)
                    {
                        sp.WaveformPlotSpectrogram = settings.Clone();
                        // Station overrides of this window's stations give way to the common settings.
                        foreach (var s in SCNLList)
                        {
                            // Overrides can be stored under the full key or under the bare station
                            // name, so both are removed.
                            sp.StationSpectrograms?.Remove(StationKey(s));
                            sp.StationSpectrograms?.Remove(s.StationName);
                        }
                    }
                    else
                    {
                        sp.StationSpectrograms ??= new Dictionary<string, SpectrogramSettings>(StringComparer.OrdinalIgnoreCase);
                        // A station edit is always stored under the full key. The full key is
                        // looked up before the bare name.
                        sp.StationSpectrograms[StationKey(scnl)] = settings.Clone();
                    }
                    // sp came from mainForm's settings, so mainForm is not null here.
                    mainForm!.ApplicationSettings.SaveSettings();
                    RefreshPlots();
                });
            dlg.ShowDialog(this);
        }

        /// <summary>
        /// Opens the detail viewer centred on the clicked time; a centre closer to now than half
        /// the window is moved back so the window ends at the present.
        /// </summary>
        private void OpenDetailViewer(EarthwormSCNL scnl, double clickedX)
        {
            // The viewer always shows 120 s.
            const int windowSeconds = 120;
            DateTime nowUtc = DateTime.UtcNow;
            DateTime centreUtc;
            // Removes the offset of the last drawing to get back to UTC. An X outside the OA date
            // range makes FromOADate throw, and the click is then ignored.
            try { centreUtc = DateTime.SpecifyKind(DateTime.FromOADate(clickedX - lastTzOffsetDays), DateTimeKind.Utc); }
            catch { return; }
            // If the click is within the last 60 s, the centre moves to now − 60 s. A click 10 s
            // ago therefore opens the window from now − 120 s to now.
            if (centreUtc > nowUtc.AddSeconds(-windowSeconds / 2.0)) centreUtc = nowUtc.AddSeconds(-windowSeconds / 2.0);

            // The active profile comes first, then the data source settings, then localhost and
            // port 16022.
            string host = mainForm?.ApplicationSettings?.ActiveProfile?.Host ?? mainForm?.ApplicationSettings?.settingParameters.DataSource.IPAddress ?? "localhost";
            int port = mainForm?.ApplicationSettings?.ActiveProfile?.Port ?? mainForm?.ApplicationSettings?.settingParameters.DataSource.Port ?? 16022;

            // Closes any viewer that is still open before the new one is created.
            if (detailViewer != null && !detailViewer.IsDisposed) detailViewer.Close();
            detailViewer = new FormWaveDetailViewer(scnl, host, port, centreUtc, windowSeconds, this, UseLocalTime);
            detailViewer.StartPosition = FormStartPosition.Manual;
            detailViewer.AlignTo(this, null);
            detailViewer.Show(this);
        }

        #endregion

        #region Settings

        /// <summary>
        /// Applies the saved display settings to the fields and to the toolbar. Setting the combo
        /// and the buttons fires their handlers, which store the same values again and redraw.
        /// </summary>
        public void LoadFormSettings()
        {
            var ui = mainForm?.ApplicationSettings?.FormPosition?.Waveform;
            if (ui == null) return;

            timeSpanSeconds = ui.TimeSpan is int ts && ts > 0 ? ts : 60;
            string tsText = timeSpanSeconds + " s";
            // A saved span such as 900 is added as "900 s", so SelectedItem can match it.
            if (!cmbTimeSpan.Items.Contains(tsText)) cmbTimeSpan.Items.Add(tsText);
            cmbTimeSpan.SelectedItem = tsText;

            autoScale = ui.AutoScale ?? true;
            btnAutoScale.Checked = autoScale;
            // A fixed scale of zero, a negative value or a missing value falls back to 1000.
            fixedScale = ui.FixedScale is decimal fs && fs > 0 ? (double)fs : 1000;
            txtFixedScale.Text = fixedScale.ToString("G", CultureInfo.InvariantCulture);
            txtFixedScale.Enabled = !autoScale;
            removeBias = ui.RemoveBias ?? true;
            btnRemoveBias.Checked = removeBias;

            secondaryViews.Clear();
            // Entries are split on ';' and trimmed, and empty entries are dropped. Station keys
            // use ':' and so survive the join in SaveFormSettings.
            foreach (var key in (ui.SecondaryViews ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                secondaryViews.Add(key.Trim());
            }
            // The layout is redone only when plots exist; otherwise the next
            // InitializeWaveformPlots reads the set.
            if (tracePlots.Length > 0) LayoutPlots();
        }

        /// <summary>
        /// Writes the values into the in-memory settings object only. The caller persists it.
        /// </summary>
        public void SaveFormSettings()
        {
            var ui = mainForm?.ApplicationSettings?.FormPosition?.Waveform;
            if (ui == null) return;
            ui.TimeSpan = timeSpanSeconds;
            ui.AutoScale = autoScale;
            ui.FixedScale = (decimal)fixedScale;
            ui.RemoveBias = removeBias;
            ui.SecondaryViews = string.Join(";", secondaryViews);
        }

        /// <summary>
        /// Only a user-initiated close hides the window, so acquisition and buffers live on until
        /// the application exits.
        /// </summary>
        private void FormWaveformPlot_FormClosing(object? sender, FormClosingEventArgs e)
        {
            // When the application exits, Windows shuts down or the owner closes, the close goes
            // ahead. Only the timer is stopped here; Dispose ends acquisition.
            if ((mainForm != null && mainForm.IsExiting) ||
                e.CloseReason == CloseReason.WindowsShutDown ||
                e.CloseReason == CloseReason.FormOwnerClosing ||
                e.CloseReason == CloseReason.ApplicationExitCall)
            {
                RefreshTimer.Stop();
                return;
            }

            // Any other close is cancelled and turned into Hide.
            e.Cancel = true;

            var fp = mainForm?.ApplicationSettings?.FormPosition;
            if (fp == null)
            {
                Hide();
                return;
            }

            SaveFormSettings();
            // RestoreBounds gives the normal-state rectangle while the window is maximized or
            // minimized, so the saved size is the one to restore to.
            Rectangle currentBounds = (WindowState == FormWindowState.Normal) ? Bounds : RestoreBounds;
            fp.Waveform.Left = currentBounds.Left;
            fp.Waveform.Top = currentBounds.Top;
            fp.Waveform.Width = currentBounds.Width;
            fp.Waveform.Height = currentBounds.Height;
            fp.Waveform.WindowState = (WindowState == FormWindowState.Maximized) ? "Maximized" : "Normal";
            fp.Waveform.Visible = false;
            Hide();
            // The position and the display settings saved above are written out together.
            mainForm?.ApplicationSettings?.WriteUIPosition(fp);
        }

        #endregion

        #region Units

        /// <summary>
        /// Reloads the unit and factors from the saved settings. The event is raised only when the
        /// unit (compared without case) or the label (compared with case) changed. The factors are
        /// replaced and the plots redrawn either way.
        /// </summary>
        public void LoadCalibrationSettings()
        {
            var cal = mainForm?.ApplicationSettings?.settingParameters?.WaveformCalibration;
            if (cal == null) return;

            string unit = string.IsNullOrWhiteSpace(cal.Unit) ? "Counts" : cal.Unit;
            string label = string.IsNullOrWhiteSpace(cal.PhysicalUnitLabel) ? "m/s" : cal.PhysicalUnitLabel;
            bool changed = !string.Equals(unit, AmplitudeUnit, StringComparison.OrdinalIgnoreCase) || label != PhysicalUnitLabel;

            AmplitudeUnit = unit;
            PhysicalUnitLabel = label;
            stationScaleFactors = new Dictionary<string, double>(cal.StationScaleFactors ?? new Dictionary<string, double>(), StringComparer.OrdinalIgnoreCase);

            if (changed) UnitCalibrationChanged?.Invoke(this, EventArgs.Empty);
            RefreshPlots();
        }

        /// <summary>
        /// Takes values from the unit dialog, filling in defaults for blanks. It always raises
        /// UnitCalibrationChanged and redraws.
        /// </summary>
        public void ApplyUnitCalibration(string unit, Dictionary<string, double> factors, string physicalUnitLabel)
        {
            AmplitudeUnit = string.IsNullOrWhiteSpace(unit) ? "Counts" : unit;
            PhysicalUnitLabel = string.IsNullOrWhiteSpace(physicalUnitLabel) ? "m/s" : physicalUnitLabel;
            stationScaleFactors = new Dictionary<string, double>(factors ?? new Dictionary<string, double>(), StringComparer.OrdinalIgnoreCase);

            // The unit dialog saves the unit and factors itself but not the label; keep it, or the
            // next LoadCalibrationSettings would bring back the old one.
            var cal = mainForm?.ApplicationSettings?.settingParameters?.WaveformCalibration;
            if (cal != null && cal.PhysicalUnitLabel != PhysicalUnitLabel)
            {
                cal.PhysicalUnitLabel = PhysicalUnitLabel;
                mainForm!.ApplicationSettings.SaveSettings();
            }

            UnitCalibrationChanged?.Invoke(this, EventArgs.Empty);
            RefreshPlots();
        }

        /// <summary>
        /// Counts per display unit for "STA:CHA:NET:LOC" (a blank location matches "--", and "--"
        /// and "00" stand in for each other as in the unit dialog). 1 for Counts or an unknown
        /// station.
        /// </summary>
        public double GetScaleFactorForStation(string stationKey)
        {
            // With Counts, every station is 1, whatever factors are stored.
            if (string.Equals(AmplitudeUnit, "Counts", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(stationKey))
                return 1.0;

            var parts = stationKey.Split(':');
            // A four-part key is trimmed, and its location is normalized, so "ABC:EHZ:XX: "
            // becomes "ABC:EHZ:XX:--". Keys with any other number of parts are looked up
            // unchanged.
            if (parts.Length == 4) stationKey = $"{parts[0].Trim()}:{parts[1].Trim()}:{parts[2].Trim()}:{NormalizeLocation(parts[3])}";

            var factors = stationScaleFactors;
            // Only positive factors are used; zero or negative entries fall through to 1.
            if (factors.TryGetValue(stationKey, out double f) && f > 0) return f;
            // Swaps the last two characters between "--" and "00". "ABC:EHZ:XX:--" is tried again
            // as "ABC:EHZ:XX:00", and the other way round.
            string alt = stationKey.EndsWith(":--") ? stationKey.Substring(0, stationKey.Length - 2) + "00" :
                         stationKey.EndsWith(":00") ? stationKey.Substring(0, stationKey.Length - 2) + "--" : stationKey;
            if (factors.TryGetValue(alt, out f) && f > 0) return f;
            return 1.0;
        }

        #endregion

        #region Acquisition

        /// <summary>
        /// The buffer of the station with the same station, channel, network and location (a blank
        /// location and "--" are the same), or null. Safe from any thread.
        /// </summary>
        public WaveformStationBuffer? GetStationBuffer(EarthwormSCNL scnl)
        {
            // The lookup happens under the lock. The buffer returned can still be disposed by a
            // later rebuild.
            if (scnl == null) return null;
            lock (stationLock)
            {
                int idx = IndexOfStation(scnl);
                return idx >= 0 ? StationBuffers![idx] : null;
            }
        }

        // Caller holds stationLock.
        private int IndexOfStation(EarthwormSCNL scnl)
        {
            // Returns the first match. Scanning only up to the shorter length keeps the index
            // valid in StationBuffers.
            if (StationBuffers == null) return -1;
            int n = Math.Min(SCNLList.Count, StationBuffers.Length);
            for (int i = 0; i < n; i++)
            {
                if (SameStation(SCNLList[i], scnl)) return i;
            }
            return -1;
        }

        /// <summary>
        /// Starts the acquisition loop for the active source type and returns at once. A loop
        /// already running on the same token is kept; one on another token is stopped first.
        /// </summary>
        public Task StartRealtimeAcquisitionAsync(CancellationToken token)
        {
            // The same lock as the station data guards the task fields, so that concurrent start
            // calls cannot launch two loops.
            lock (stationLock)
            {
                // Returns the running task if it is still alive, was started with the same token
                // and has not been stopped.
                if (acquisitionTask != null && !acquisitionTask.IsCompleted && acquisitionToken == token && acquisitionCts?.IsCancellationRequested == false)
                    return acquisitionTask;

                // Ends any older loop before the new one starts, so only one loop writes to the
                // buffers.
                acquisitionCts?.Cancel();
                acquisitionCts = CancellationTokenSource.CreateLinkedTokenSource(token);
                acquisitionToken = token;
                var loopToken = acquisitionCts.Token;

                // The source type is read once. A profile change takes effect only when
                // acquisition is started again.
                bool isSeedLink = string.Equals(mainForm?.ApplicationSettings?.ActiveProfile?.SourceType,
                    "SEEDLink Server", StringComparison.OrdinalIgnoreCase);
                // Task.Run takes the async loop, and the returned task completes when the loop
                // ends.
                acquisitionTask = Task.Run(() => isSeedLink ? SeedLinkAcquisitionAsync(loopToken) : EarthwormAcquisitionAsync(loopToken));
                return acquisitionTask;
            }
        }

        /// <summary>
        /// Restarts the loop with the main form's global token if it has finished, faulted or been
        /// stopped.
        /// </summary>
        public void EnsureAcquisitionRunning()
        {
            if (mainForm == null) return;
            bool alive;
            lock (stationLock)
            {
                alive = acquisitionTask != null && !acquisitionTask.IsCompleted && acquisitionCts?.IsCancellationRequested == false;
            }
            if (!alive) StartRealtimeAcquisitionAsync(mainForm.GlobalCancellationTokenSource.Token);
        }

        /// <summary>
        /// Cancels the loop without waiting for it, and stops the redraw timer.
        /// </summary>
        public void StopAcquisition()
        {
            lock (stationLock)
            {
                acquisitionCts?.Cancel();
            }
            RefreshTimer.Stop();
        }

        /// <summary>
        /// Floors of 100 ms for the retry delay and 1000 ms for the TCP timeout. Both are read
        /// again each time they are used.
        /// </summary>
        private int DelayInterval => Math.Max(100, mainForm?.ApplicationSettings?.settingParameters?.DataSource?.DelayInterval ?? 1000);
        private int TcpTimeout => Math.Max(1000, mainForm?.ApplicationSettings?.settingParameters?.DataSource?.TCPTimeout ?? 5000);
        /// <summary>
        /// Acquisition reads host and port only from the data source settings. The detail viewer
        /// looks at the active profile first.
        /// </summary>
        private string SourceHost => mainForm?.ApplicationSettings?.settingParameters?.DataSource?.IPAddress ?? "localhost";
        private int SourcePort => mainForm?.ApplicationSettings?.settingParameters?.DataSource?.Port ?? 16022;

        /// <summary>
        /// Returns false instead of throwing on cancellation, so the loops can simply break.
        /// </summary>
        private static async Task<bool> DelayAsync(int ms, CancellationToken token)
        {
            try { await Task.Delay(ms, token).ConfigureAwait(false); return true; }
            catch (OperationCanceledException) { return false; }
        }

        /// <summary>
        /// Streams all stations from the SEEDLink server; each record goes to its station's buffer.
        /// When the stream ends or fails, it reconnects after DelayInterval.
        /// </summary>
        private async Task SeedLinkAcquisitionAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                List<EarthwormSCNL> stations;
                // The station list is copied once per connection. Stations added later are
                // streamed only after the next reconnect.
                lock (stationLock) stations = new List<EarthwormSCNL>(SCNLList);

                if (stations.Count > 0)
                {
                    string host = SourceHost;
                    int port = SourcePort;
                    // Created inside the loop body, so each connection attempt gets a new client,
                    // which is disposed at the end of the iteration.
                    using var client = new SeedLinkClient();
                    try
                    {
                        if (await client.ConnectAsync(host, port, TcpTimeout, token).ConfigureAwait(false))
                        {
                            await client.HelloAsync(TcpTimeout, token).ConfigureAwait(false);
                            mainForm?.Logit($"Waveform: SEEDLink stream started from {host}:{port} ({stations.Count} stations).");
                            // Blocks for as long as the stream runs. Each record comes back
                            // through OnSeedLinkRecord on this background thread.
                            await client.StartStreamAsync(stations, OnSeedLinkRecord, token).ConfigureAwait(false);
                        }
                        else
                        {
                            mainForm?.Logit($"Waveform: cannot connect to SEEDLink server {host}:{port}, retrying in {DelayInterval / 1000.0} seconds...");
                        }
                    }
                    catch (Exception ex) when (!token.IsCancellationRequested)
                    {
                        mainForm?.Logit($"Waveform: SEEDLink stream ended ({ex.Message}), reconnecting in {DelayInterval / 1000.0} seconds...");
                    }
                    catch
                    {
                        break;
                    }
                }

                // Also runs after a clean end of the stream and while the station list is empty,
                // so an empty list is checked again every DelayInterval.
                if (!await DelayAsync(DelayInterval, token).ConfigureAwait(false)) break;
            }
        }

        private void OnSeedLinkRecord(MiniSeedRecord record)
        {
            // Null records and records without samples are ignored.
            if (record?.Samples == null || record.Samples.Length == 0) return;
            WaveformStationBuffer? buf;
            int idx;
            lock (stationLock)
            {
                // The record is matched to a station by key under the lock. The append itself
                // happens outside it, so the UI is not blocked.
                idx = IndexOfStation(record.ToSCNL());
                buf = idx >= 0 ? StationBuffers![idx] : null;
            }
            if (buf == null) return;
            buf.AddSamples(record.StartTimeEpoch, record.SampleRate, record.Samples);
            // MainForm refreshes no Last Update cell for SEEDLink sources.
            if (buf.LastSampleEpoch > 0) mainForm?.UpdateStationLatestTime(idx, buf.LastSampleEpoch);
        }

        /// <summary>
        /// Polls the wave server with GETSCNLRAW for every station, from the buffer's newest sample
        /// (or one shown time span back for an empty buffer, at most the buffer's length) to now.
        /// </summary>
        private async Task EarthwormAcquisitionAsync(CancellationToken token)
        {
            // One connection is kept across polling rounds and replaced only after a failure.
            using var client = new WaveServerRealtimeClient();
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // A failed connect waits DelayInterval and tries again.
                    if (!client.IsConnected && !await client.ConnectAsync(SourceHost, SourcePort, TcpTimeout, token).ConfigureAwait(false))
                    {
                        if (!await DelayAsync(DelayInterval, token).ConfigureAwait(false)) break;
                        continue;
                    }

                    WaveformStationBuffer[] buffers;
                    // The buffer array is read again every round, so station changes take effect
                    // on the next round.
                    lock (stationLock) buffers = StationBuffers ?? Array.Empty<WaveformStationBuffer>();

                    foreach (var buf in buffers)
                    {
                        if (token.IsCancellationRequested) break;
                        double now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;
                        double earliest = now - (Math.Max(RsamWindowSeconds, timeSpanSeconds) + BufferMarginSeconds);
                        // Resumes from the newest sample, but never reaches back past the buffer
                        // length. A buffer last fed 1000 s ago, with a 900 s length, restarts at
                        // now − 900. An empty buffer starts at now − span.
                        double start = buf.LastSampleEpoch > 0 ? Math.Max(buf.LastSampleEpoch, earliest) : now - timeSpanSeconds;
                        // Nothing is requested when the buffer already reaches within 1 ms of now.
                        if (now - start < 0.001) continue;
                        if (!await FetchIntoBufferAsync(client, buf, start, now, token).ConfigureAwait(false))
                        {
                            // A failed request ends the round and drops the connection. The next
                            // round reconnects.
                            client.Disconnect();
                            break;
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch
                {
                    client.Disconnect();
                }

                // While connected the loop polls every PollIntervalMs (1 s); after a failure it
                // waits DelayInterval.
                if (!await DelayAsync(client.IsConnected ? PollIntervalMs : DelayInterval, token).ConfigureAwait(false)) break;
            }
        }

        /// <summary>
        /// One GETSCNLRAW request. False means the connection is unusable; a reply without data
        /// (FL, FR, FG, FN) is a success.
        /// </summary>
        private static async Task<bool> FetchIntoBufferAsync(WaveServerRealtimeClient client, WaveformStationBuffer buf, double startEpoch, double endEpoch, CancellationToken token)
        {
            // The request id is "WFM" plus a number below 10000.
            try
            {
                var scnl = buf.SCNL;
                string cmd = $"GETSCNLRAW: WFM{Environment.TickCount % 10_000} {scnl.StationName} {scnl.ChannelCode} {scnl.NetworkCode} {NormalizeLocation(scnl.LocationCode)} " +
                             $"{startEpoch.ToString("F3", CultureInfo.InvariantCulture)} {endEpoch.ToString("F3", CultureInfo.InvariantCulture)}\n";
                await client.SendAsciiCommandAsync(cmd, token).ConfigureAwait(false);
                string? header = await client.ReadAsciiLineAsync(8000, token).ConfigureAwait(false);
                string[] tok = (header ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                // A reply with fewer than seven tokens, or with no line at all, counts as a broken
                // connection.
                if (tok.Length < 7) return false;
                // The seventh token is the flag. Only "F" carries data; any other flag is a
                // success with nothing to add.
                if (!tok[6].Equals("F", StringComparison.OrdinalIgnoreCase)) return true;
                // The last token is the payload length in bytes. A missing or non-positive length
                // means there is no data.
                if (!int.TryParse(tok[tok.Length - 1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int len) || len <= 0) return true;

                byte[] payload = await client.ReadExactBytesAsync(len, 8000, token).ConfigureAwait(false);
                // Packets are added in start-time order, so each buffer receives its samples in
                // time order.
                foreach (var pack in Trace2Parser.ParsePackets(payload).OrderBy(p => p.header.starttime))
                {
                    if (pack.data == null || pack.data.Length == 0) continue;
                    buf.AddSamples(pack.header.starttime, pack.header.samprate, pack.data);
                }
                return true;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is passed on, so the polling loop's handler ends acquisition
                // instead of reconnecting.
                throw;
            }
            catch
            {
                // Any other error, such as a timeout or a parse failure, tells the caller to drop
                // the connection.
                return false;
            }
        }

        #endregion

        /// <summary>
        /// Cancels acquisition, disposes the timer and disposes the current buffers. The buffers
        /// are read under the lock so a rebuild in progress cannot swap them at the same moment.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                StopAcquisition();
                RefreshTimer.Dispose();
                WaveformStationBuffer[]? buffers;
                lock (stationLock) buffers = StationBuffers;
                if (buffers != null)
                {
                    foreach (var b in buffers) b?.Dispose();
                }
            }
            base.Dispose(disposing);
        }
    }
}
