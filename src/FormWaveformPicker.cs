/*
 * Loads one shared UTC time window for each checked station, from the Waveform Monitor's buffer or
 * from a wave or SEEDLink server, and stacks one plot per station for zooming and P/S picking. The
 * station list drives SyncPlots, which keeps one StationTrace per checked key in _traces.
 * btnFetch_Click fills each trace's Segments through LoadTraceAsync, LoadPacksAsync and
 * BuildSegments, and RenderAll redraws every checked trace from those segments. Filter, bias, unit
 * and spectrogram changes only rebuild the display arrays and never fetch again. Picks and plotted
 * lines live on each trace; _syncingAxes and _pickJustPlaced keep the zoom sync and the context
 * menu from reacting to the form's own actions.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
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
    /// Historical waveform analysis and phase picking. One time window is loaded for every checked
    /// station and drawn on a shared time axis, with filter, bias removal, display unit,
    /// spectrogram view and P/S picks placed as in FormWaveDetailViewer.
    /// </summary>
    public class FormWaveformPicker : Form
    {
        /// <summary>
        /// Per-station spectrogram settings of this window live in StationSpectrograms under this
        /// prefix plus the station key; stations without one use WaveformPickerSpectrogram.
        /// </summary>
        private const string SpecKeyPrefix = "WaveformPicker_Spec_";
        /// <summary>
        /// Colormap names offered by the spectrogram settings dialog, which is opened from a plot's
        /// context menu.
        /// </summary>
        private static readonly string[] Colormaps = { "Turbo", "Viridis", "Plasma", "Magma", "Jet" };
        /// <summary>
        /// Window lengths in minutes. The same array fills cmbWindow, so a combo index maps
        /// straight to an entry here, and WindowSeconds multiplies that entry by 60.
        /// </summary>
        private static readonly int[] WindowMinutes = { 1, 2, 5, 10, 30, 60 };

        /// <summary>
        /// Read by almost every member for settings, the station list, the monitor's buffers and
        /// the exit state.
        /// </summary>
        private readonly MainForm mainForm;
        /// <summary>
        /// Working copy of the main form's station list, replaced by ReloadStations;
        /// PopulateStationList builds one list row per entry.
        /// </summary>
        private List<EarthwormSCNL> _stations = new();
        /// <summary>
        /// One entry per checked station, keyed by StationKey.
        /// </summary>
        private readonly Dictionary<string, StationTrace> _traces = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Token source of the fetch in progress. Every new fetch cancels and replaces it, so only
        /// the latest fetch writes the status line.
        /// </summary>
        private CancellationTokenSource? _loadCts;
        /// <summary>
        /// Bounds of the last fetched window. Both stay at their default until the first fetch, and
        /// RenderTrace sets the X range only when the end is after the start.
        /// </summary>
        private DateTime _windowStartUtc;
        private DateTime _windowEndUtc;
        /// <summary>
        /// Set while PopulateStationList rebuilds the rows, so check events raised during the
        /// rebuild do not run SyncPlots once per row.
        /// </summary>
        private bool _updatingList;
        /// <summary>
        /// True while this form itself sets axis limits, so Plot_AxesChanged does not answer its
        /// own changes and recurse across the plots.
        /// </summary>
        private bool _syncingAxes;
        /// <summary>
        /// Set when a right press places a pick, so the right-click event of that same click opens
        /// no context menu.
        /// </summary>
        private bool _pickJustPlaced;

        /// <summary>
        /// Display unit taken from the calibration. Only Physical, Voltage/Volt/V and mm scale the
        /// traces; any other value leaves counts.
        /// </summary>
        private string _unit = "Counts";
        /// <summary>
        /// Counts-per-unit factors keyed by StationKey, held in a copy that uses a case-insensitive
        /// comparer.
        /// </summary>
        private Dictionary<string, double> _factors = new(StringComparer.OrdinalIgnoreCase);
        private string _physicalUnitLabel = "m/s";

        private ToolStrip topToolbar = null!;
        private ToolStripTextBox txtStart = null!;
        private ToolStripComboBox cmbWindow = null!;
        private ToolStripButton btnFetch = null!;
        private ToolStripComboBox cmbFilter = null!;
        private ToolStripButton btnRemoveBias = null!;
        private ToolStripButton btnPickP = null!;
        private ToolStripButton btnPickS = null!;
        private ToolStripButton btnClearPicks = null!;
        private ToolStripButton btnSpectrogram = null!;
        private ToolStripButton btnResetZoom = null!;
        private SplitContainer splitMain = null!;
        private ListView lvStations = null!;
        private TableLayoutPanel plotLayout = null!;
        private StatusStrip statusStrip1 = null!;
        private ToolStripStatusLabel lblPickStation = null!;
        private ToolStripStatusLabel lblPTime = null!;
        private ToolStripStatusLabel lblSTime = null!;
        private ToolStripStatusLabel lblTsMinusTp = null!;
        private ToolStripStatusLabel lblDistance = null!;
        private ToolStripStatusLabel lblStatus = null!;

        public FormWaveformPicker(MainForm mainForm)
        {
            this.mainForm = mainForm;
            InitializeComponent();
            if (mainForm?.Icon != null)
            {
                Icon = mainForm.Icon;
            }
            else
            {
                // If the icon lookup fails, the failure is ignored and the form keeps its default
                // icon.
                try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            }
            ApplyThemeStyles();

            var ui = mainForm?.ApplicationSettings?.FormPosition?.WaveformPicker;
            // Bias removal is on when nothing has been saved.
            btnRemoveBias.Checked = ui?.RemoveBias ?? true;
            _stations = mainForm?.StationSCNLList?.ToList() ?? new List<EarthwormSCNL>();
            // Both ';' and ',' are split on, blank entries are dropped and each key is trimmed
            // before matching the list rows.
            var saved = (ui?.CheckedStations ?? "").Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim());
            // Building the list also creates the plots for the restored check marks, so the form
            // opens with its stations already laid out.
            PopulateStationList(new HashSet<string>(saved, StringComparer.OrdinalIgnoreCase));
            // Runs after the rows exist, because it fills the SOH and Factor columns of each row.
            UpdateUnitStatus();
        }

        // ===================================================================
        //  MEMBERS CALLED BY MainForm AND WaveformUnitSettingForm
        // ===================================================================

        /// <summary>
        /// Takes unit, station factors and physical unit label from the saved calibration.
        /// </summary>
        public void LoadUnitCalibration()
        {
            // Missing calibration falls back to Counts, no factors and m/s, which leaves every
            // trace in counts.
            var cal = mainForm.ApplicationSettings?.settingParameters?.WaveformCalibration;
            ApplyUnitCalibration(cal?.Unit ?? "Counts",
                cal?.StationScaleFactors ?? new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase),
                cal?.PhysicalUnitLabel ?? "m/s");
        }

        /// <summary>
        /// Redraws what is loaded in the new unit; nothing is fetched again.
        /// </summary>
        public void ApplyUnitCalibration(string unit, Dictionary<string, double> factors, string physicalUnitLabel)
        {
            if (InvokeRequired)
            {
                // Invoke waits for the UI thread, so the new unit is drawn before a caller on
                // another thread continues.
                Invoke(new Action(() => ApplyUnitCalibration(unit, factors, physicalUnitLabel)));
                return;
            }
            _unit = string.IsNullOrWhiteSpace(unit) ? "Counts" : unit;
            // A copy is taken, so later changes to the caller's dictionary do not reach the plots
            // until this method runs again; a null dictionary gives no factors.
            _factors = new Dictionary<string, double>(factors ?? new Dictionary<string, double>(), StringComparer.OrdinalIgnoreCase);
            _physicalUnitLabel = string.IsNullOrWhiteSpace(physicalUnitLabel) ? "m/s" : physicalUnitLabel;
            // Only the display arrays are rebuilt from the already loaded segments.
            RenderAll();
            UpdateUnitStatus();
        }

        /// <summary>
        /// Rebuilds the list and the plots for mainForm.StationSCNLList. Stations that stay keep
        /// their check mark and their loaded data.
        /// </summary>
        public void ReloadStations()
        {
            if (InvokeRequired)
            {
                Invoke(new Action(ReloadStations));
                return;
            }
            // Check marks are carried over by key. A station whose key is unchanged stays checked,
            // and SyncPlots keeps its trace and data.
            var keep = new HashSet<string>(CheckedKeys(), StringComparer.OrdinalIgnoreCase);
            _stations = mainForm.StationSCNLList?.ToList() ?? new List<EarthwormSCNL>();
            PopulateStationList(keep);
        }

        /// <summary>
        /// Shows per station the newest sample time held by the Waveform Monitor's buffer (or
        /// "--") and its unit factor (or "--" when it has none).
        /// </summary>
        public void UpdateUnitStatus()
        {
            if (InvokeRequired)
            {
                // BeginInvoke posts without waiting; a failure to post, such as before the window
                // handle exists, is ignored.
                try { BeginInvoke(new Action(UpdateUnitStatus)); } catch { }
                return;
            }
            foreach (ListViewItem item in lvStations.Items)
            {
                var scnl = (EarthwormSCNL)item.Tag;
                // LastSampleEpoch is in seconds, and 0 means no buffer or no sample, which shows
                // "--". The seconds are multiplied by 1000 for FromUnixTimeMilliseconds, so
                // fractions below a millisecond are dropped.
                double last = mainForm.WaveformPlotForm?.GetStationBuffer(scnl)?.LastSampleEpoch ?? 0;
                item.SubItems[1].Text = last > 0
                    ? DateTimeOffset.FromUnixTimeMilliseconds((long)(last * 1000)).UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                    : "--";
                // The row text is the station key, so the same lookup that GetScaleFactor uses
                // fills the Factor column.
                item.SubItems[2].Text = TryGetFactor(item.Text, out double f) ? f.ToString("G6", CultureInfo.InvariantCulture) : "--";
            }
        }

        /// <summary>
        /// Writes RemoveBias and CheckedStations into FormPosition.WaveformPicker; MainForm writes
        /// the layout file.
        /// </summary>
        public void SavePickerSettings()
        {
            var ui = mainForm.ApplicationSettings?.FormPosition?.WaveformPicker;
            // Without a layout section nothing is stored.
            if (ui == null) return;
            ui.RemoveBias = btnRemoveBias.Checked;
            ui.CheckedStations = string.Join(";", CheckedKeys());
        }

        // ===================================================================
        //  STATIONS AND PLOTS
        // ===================================================================

        /// <summary>
        /// "STA:CHA:NET:LOC" with "--" for a blank location, the key of the unit factors.
        /// </summary>
        private static string StationKey(EarthwormSCNL s) =>
            $"{s.StationName}:{s.ChannelCode}:{s.NetworkCode}:{(string.IsNullOrWhiteSpace(s.LocationCode) ? "--" : s.LocationCode)}";

        /// <summary>
        /// Row text is the StationKey, so these keys index _traces and the saved check list
        /// directly; list order is kept.
        /// </summary>
        private List<string> CheckedKeys() => lvStations.Items.Cast<ListViewItem>().Where(i => i.Checked).Select(i => i.Text).ToList();

        private void PopulateStationList(HashSet<string> checkedKeys)
        {
            _updatingList = true;
            try
            {
                // BeginUpdate and EndUpdate hold off redrawing the list until all rows are in.
                lvStations.BeginUpdate();
                lvStations.Items.Clear();
                foreach (var s in _stations)
                {
                    string key = StationKey(s);
                    // Each row carries its SCNL in Tag, which SyncPlots and UpdateUnitStatus read
                    // back; the Station column shows the key, for example STA:CHA:NET:-- for a
                    // blank location.
                    var item = new ListViewItem(new[] { key, "--", "--" }) { Tag = s, Checked = checkedKeys.Contains(key) };
                    lvStations.Items.Add(item);
                }
                lvStations.EndUpdate();
            }
            finally
            {
                // The flag is cleared in finally, so a failure during the rebuild cannot leave
                // check events ignored for good.
                _updatingList = false;
            }
            // One SyncPlots after the rebuild adds plots for newly checked keys and disposes those
            // no longer checked.
            SyncPlots();
        }

        private void lvStations_ItemChecked(object? sender, ItemCheckedEventArgs e)
        {
            // Check changes made by the user reshape the plot panel at once, with no fetch.
            if (!_updatingList) SyncPlots();
        }

        /// <summary>
        /// One plot per checked station, in list order. A station that stays keeps its plot and
        /// data; an unchecked or removed one loses both.
        /// </summary>
        private void SyncPlots()
        {
            // Each SCNL is read from the row's Tag, in list order, which becomes the row order of
            // the plots.
            var wanted = lvStations.Items.Cast<ListViewItem>().Where(i => i.Checked).Select(i => (EarthwormSCNL)i.Tag).ToList();
            var wantedKeys = new HashSet<string>(wanted.Select(StationKey), StringComparer.OrdinalIgnoreCase);
            // ToList takes a snapshot of the keys so entries can be removed inside the loop. A
            // dropped plot is disposed together with its data and picks.
            foreach (var key in _traces.Keys.Where(k => !wantedKeys.Contains(k)).ToList())
            {
                _traces[key].Plot.Dispose();
                _traces.Remove(key);
            }

            plotLayout.SuspendLayout();
            // Controls.Clear only detaches the plots; the kept ones are added back below in the
            // new list order.
            plotLayout.Controls.Clear();
            plotLayout.RowStyles.Clear();
            // At least one row stays defined when nothing is checked.
            plotLayout.RowCount = Math.Max(1, wanted.Count);
            for (int i = 0; i < wanted.Count; i++)
            {
                string key = StationKey(wanted[i]);
                if (!_traces.TryGetValue(key, out var t))
                {
                    t = CreateTrace(wanted[i]);
                    _traces[key] = t;
                }
                // After ReloadStations the same key can arrive with a new SCNL object, so the
                // trace takes the current one.
                t.Scnl = wanted[i];
                // Rows share the height equally; for example, three stations get 33.3 % each.
                plotLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f / wanted.Count));
                plotLayout.Controls.Add(t.Plot, 0, i);
            }
            plotLayout.ResumeLayout();
            // Kept and newly created traces are all redrawn, so a new plot shows its empty or
            // loading state at once.
            RenderAll();
        }

        private List<StationTrace> CheckedTraces() =>
            CheckedKeys().Where(k => _traces.ContainsKey(k)).Select(k => _traces[k]).ToList();

        private StationTrace CreateTrace(EarthwormSCNL scnl)
        {
            var fp = new FormsPlot { Dock = DockStyle.Fill, Margin = new Padding(0), Name = "plot_" + StationKey(scnl) };
            var t = new StationTrace { Scnl = scnl, Plot = fp };
            // The library's default right-click menu is removed and replaced by Plot_RightClicked.
            // Each handler captures this trace, so every plot reports its own station.
            fp.RightClicked -= fp.DefaultRightClickEvent;
            fp.RightClicked += (_, _) => Plot_RightClicked(t);
            fp.MouseDown += (_, e) => Plot_MouseDown(t, e);
            fp.AxesChanged += (_, _) => Plot_AxesChanged(t);
            // Panning and drag zoom are off so that presses stay free for picks. Only the wheel
            // zooms, and Plot_AxesChanged carries that zoom to the other plots.
            fp.Configuration.LeftClickDragPan = false;
            fp.Configuration.RightClickDragZoom = false;
            fp.Configuration.MiddleClickDragZoom = false;
            fp.Configuration.DoubleClickBenchmark = false;
            fp.Configuration.ScrollWheelZoom = true;
            fp.Plot.Layout(padding: 0);
            // A fixed minimum height for the time axis keeps the stacked plots aligned.
            fp.Plot.XAxis.SetSizeLimit(min: 22);
            fp.Plot.XAxis.Color(Theme.Text);
            fp.Plot.YAxis.Color(Theme.Text);
            return t;
        }

        // ===================================================================
        //  FETCH
        // ===================================================================

        private int WindowSeconds => WindowMinutes[Math.Max(0, cmbWindow.SelectedIndex)] * 60;

        private async void btnFetch_Click(object? sender, EventArgs e)
        {
            // The text is read as UTC: AssumeUniversal together with AdjustToUniversal yields a
            // DateTime of kind Utc without shifting the entered clock time.
            if (!DateTime.TryParseExact(txtStart.Text.Trim(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var startUtc))
            {
                lblStatus.Text = "Start time must be yyyy-MM-dd HH:mm:ss (UTC)";
                return;
            }
            var traces = CheckedTraces();
            if (traces.Count == 0)
            {
                lblStatus.Text = "Check at least one station";
                return;
            }

            // A fetch that is still running is cancelled first. Its LoadTraceAsync calls then stop
            // before writing segments, and its handler returns at the token check below without
            // touching the status line.
            _loadCts?.Cancel();
            _loadCts?.Dispose();
            _loadCts = new CancellationTokenSource();
            var token = _loadCts.Token;
            _windowStartUtc = startUtc;
            // WindowSeconds comes from the combo; for example, index 2 selects 5 min, so the end
            // is 300 s after the start.
            _windowEndUtc = startUtc.AddSeconds(WindowSeconds);

            // Picks of the previous window are dropped so they are not drawn on the new one.
            ClearPicks();
            foreach (var t in traces)
            {
                t.Segments.Clear();
                t.Message = "Loading waveform...";
            }
            // This draw shows the loading message in each plot title while the data arrives.
            RenderAll();
            lblStatus.Text = $"Fetching {traces.Count} station(s)...";

            // All stations load at once. ConfigureAwait(true) returns to the UI thread, which the
            // drawing below needs. Load errors do not escape here, because LoadTraceAsync turns
            // them into the trace's message.
            await Task.WhenAll(traces.Select(t => LoadTraceAsync(t, _windowStartUtc, _windowEndUtc, token))).ConfigureAwait(true);
            // IsDisposed stops work after the form is gone; a cancelled token means a newer fetch
            // or shutdown now owns the status line.
            if (IsDisposed || token.IsCancellationRequested) return;

            RenderAll();
            UpdateUnitStatus();
            // A station counts as loaded when it has at least one segment; the others show their
            // message in the plot title.
            int loaded = traces.Count(t => t.Segments.Count > 0);
            lblStatus.Text = $"Loaded {loaded}/{traces.Count} station(s): {_windowStartUtc:yyyy-MM-dd HH:mm:ss} - {_windowEndUtc:HH:mm:ss} UTC";
        }

        private async Task LoadTraceAsync(StationTrace t, DateTime startUtc, DateTime endUtc, CancellationToken token)
        {
            try
            {
                var packs = await LoadPacksAsync(t.Scnl, startUtc, endUtc, token).ConfigureAwait(true);
                // A cancelled load leaves the trace as it is, so a newer fetch is not overwritten
                // with stale data.
                if (token.IsCancellationRequested) return;
                // Empty packets and packets without a positive sample rate are dropped, because
                // BuildSegments divides by the rate. Sorting by start time lets it find gaps and
                // overlaps.
                packs = packs.Where(p => p?.data != null && p.data.Length > 0 && p.header.samprate > 0).OrderBy(p => p.header.starttime).ToList();
                t.Segments = BuildSegments(packs);
                // The first packet's rate is used for the whole trace; when nothing came back, the
                // previous rate is kept.
                t.SampleRate = packs.Count > 0 ? packs[0].header.samprate : t.SampleRate;
                t.Message = t.Segments.Count > 0 ? "" : "No data returned for selected window";
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // The error text shows in the plot title in place of the sample rate.
                t.Message = "Error: " + ex.Message;
            }
        }

        /// <summary>
        /// The same sources, in the same order, as FormWaveDetailViewer: the Waveform Monitor's
        /// buffer when it holds the whole window, else the server of the active profile.
        /// </summary>
        private async Task<List<EarthwormTrace.Trace2Pack>> LoadPacksAsync(EarthwormSCNL scnl, DateTime startUtc, DateTime endUtc, CancellationToken token)
        {
            // Epoch seconds with millisecond precision, used both for the buffer checks and for
            // the request line.
            double startEpoch = new DateTimeOffset(startUtc, TimeSpan.Zero).ToUnixTimeMilliseconds() / 1000.0;
            double endEpoch = new DateTimeOffset(endUtc, TimeSpan.Zero).ToUnixTimeMilliseconds() / 1000.0;

            var stationBuffer = mainForm.WaveformPlotForm?.GetStationBuffer(scnl);
            // The buffer is used only when it covers the whole window; a partial buffer falls
            // through to the server.
            if (stationBuffer != null && stationBuffer.HasDataFullyInRange(startEpoch, endEpoch))
            {
                var localData = stationBuffer.ExtractTrace2Pack(startEpoch, endEpoch);
                if (localData?.data != null && localData.data.Length > 0)
                {
                    return new List<EarthwormTrace.Trace2Pack> { localData };
                }
            }

            var settings = mainForm.ApplicationSettings;
            var profile = settings.ActiveProfile;
            // The active profile's host and port take precedence over the DataSource defaults.
            string host = profile?.Host ?? settings.settingParameters.DataSource.IPAddress;
            int port = profile?.Port ?? settings.settingParameters.DataSource.Port;

            if (string.Equals(profile?.SourceType, "SEEDLink Server", StringComparison.OrdinalIgnoreCase))
            {
                // Records without samples or without a positive rate are dropped; a null result
                // becomes an empty list, which the caller reports as no data.
                var records = await SeedLinkClient.FetchTimeWindowAsync(host, port, scnl, startUtc, endUtc, timeoutMs: 8000, token: token).ConfigureAwait(true);
                return records?
                    .Where(r => r != null && r.Samples != null && r.Samples.Length > 0 && r.SampleRate > 0)
                    .Select(r => r.ToTrace2Pack())
                    .ToList() ?? new List<EarthwormTrace.Trace2Pack>();
            }

            // Any other source type goes to the wave server; the using declaration disposes the
            // client on every path out of this method.
            using var client = new WaveServerRealtimeClient();
            if (!await client.ConnectAsync(host, port, timeoutMs: 5000, token: token).ConfigureAwait(true))
            {
                // Thrown errors reach LoadTraceAsync, which shows them in the plot title.
                throw new IOException("Wave server unreachable");
            }

            // The request needs a location token, so a blank location is sent as "--", matching
            // StationKey.
            string locCode = string.IsNullOrWhiteSpace(scnl.LocationCode) ? "--" : scnl.LocationCode;
            // Environment.TickCount modulo 10000 gives a short id; TickCount can be negative, and
            // then so is the remainder.
            string requestId = "PCK" + (Environment.TickCount % 10000);
            // The request line carries the id, station, channel, network and location, then start
            // and end in epoch seconds with three decimals in invariant culture, and ends with a
            // newline.
            string cmd = $"GETSCNLRAW: {requestId} {scnl.StationName} {scnl.ChannelCode} {scnl.NetworkCode} {locCode} {startEpoch.ToString("F3", CultureInfo.InvariantCulture)} {endEpoch.ToString("F3", CultureInfo.InvariantCulture)}\n";
            await client.SendAsciiCommandAsync(cmd, token).ConfigureAwait(true);

            string header = await client.ReadAsciiLineAsync(timeoutMs: 5000, token: token).ConfigureAwait(true) ?? "";
            // The header is split on spaces. The seventh token is the status, and with status F
            // the last token is the payload byte count.
            var parts = header.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 7)
            {
                throw new InvalidDataException("Invalid header response from wave server");
            }
            string status = parts[6].ToUpperInvariant();
            if (status == "FN")
            {
                throw new InvalidDataException("Station not found in wave server tank");
            }
            // Only "F" carries a payload, whose byte count is the last token; FL, FR and FG mean
            // no data for this window.
            if (status != "F" || !int.TryParse(parts[parts.Length - 1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int packetLen) || packetLen <= 0)
            {
                return new List<EarthwormTrace.Trace2Pack>();
            }
            // Exactly the announced number of bytes is read and parsed into packets;
            // LoadTraceAsync then deals with their order and overlaps.
            var payload = await client.ReadExactBytesAsync(packetLen, timeoutMs: 5000, token: token).ConfigureAwait(true);
            return Trace2Parser.ParsePackets(payload);
        }

        /// <summary>
        /// Splits the packets into gap-free segments, as the detail viewer does: a jump of more
        /// than 1.8 sample intervals starts a new segment, and samples at or before the last one
        /// taken (overlapping packets) are dropped. Times are UTC OADates.
        /// </summary>
        private static List<WaveSegment> BuildSegments(List<EarthwormTrace.Trace2Pack> packs)
        {
            var segments = new List<WaveSegment>();
            var times = new List<double>();
            var counts = new List<double>();
            // Starting at negative infinity lets every sample of the first packet pass the overlap
            // test.
            double prevTimeAbs = double.NegativeInfinity;
            foreach (var pkt in packs)
            {
                // dt is taken per packet, so a rate change between packets applies to that
                // packet's own samples.
                double dt = 1.0 / pkt.header.samprate;
                // At 100 Hz (dt 0.01 s), a packet whose last sample is at 0.99 followed by one
                // starting at 1.00 gives a step of 0.01, not above 0.018, so both join one
                // segment. A start at 1.50 gives 0.51 and closes the segment. The count check
                // means no empty segment is ever added.
                if (counts.Count > 0 && pkt.header.starttime - prevTimeAbs > 1.8 * dt)
                {
                    segments.Add(new WaveSegment { OADatesUtc = times.ToArray(), Counts = counts.ToArray() });
                    times.Clear();
                    counts.Clear();
                }
                for (int j = 0; j < pkt.data.Length; j++)
                {
                    double tAbs = pkt.header.starttime + j * dt;
                    // With the last kept time 0.99 and a packet starting at 0.95, its samples up
                    // to 0.99 fail this test and only those from 1.00 on are kept. The 0.00001 s
                    // margin absorbs rounding in start + j*dt.
                    if (tAbs > prevTimeAbs + 0.00001)
                    {
                        // Seconds are turned into days (86400 per day) on the OADate scale that
                        // the plots use.
                        times.Add(25569.0 + tAbs / 86400.0);
                        counts.Add(pkt.data[j]);
                        prevTimeAbs = tAbs;
                    }
                }
            }
            // The last open segment is closed here; with no packets the result is an empty list.
            if (counts.Count > 0)
            {
                segments.Add(new WaveSegment { OADatesUtc = times.ToArray(), Counts = counts.ToArray() });
            }
            return segments;
        }

        // ===================================================================
        //  DRAWING
        // ===================================================================

        private bool IsPhysical => string.Equals(_unit, "Physical", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Three spellings select the voltage unit, and all three draw with the label V.
        /// </summary>
        private bool IsVoltage => string.Equals(_unit, "Voltage", StringComparison.OrdinalIgnoreCase)
                                  || string.Equals(_unit, "Volt", StringComparison.OrdinalIgnoreCase)
                                  || string.Equals(_unit, "V", StringComparison.OrdinalIgnoreCase);
        private bool IsMm => string.Equals(_unit, "mm", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Counts are divided by the station's factor in a calibrated unit. A station without a
        /// factor, or the Counts unit, stays in counts (label null).
        /// </summary>
        private double GetScaleFactor(EarthwormSCNL scnl, out string? unitLabel)
        {
            unitLabel = null;
            // Counts, or any unit other than the three calibrated ones, draws raw counts with
            // factor 1.
            if (!IsPhysical && !IsVoltage && !IsMm) return 1.0;
            if (!TryGetFactor(StationKey(scnl), out double f)) return 1.0;
            // For example, a factor of 2000 with unit V turns a sample of 4000 counts into 2.0 V.
            unitLabel = IsPhysical ? _physicalUnitLabel : (IsVoltage ? "V" : "mm");
            return f;
        }

        /// <summary>
        /// A positive factor for the key, where locations "--" and "00" stand in for each other as
        /// in the unit dialog.
        /// </summary>
        private bool TryGetFactor(string key, out double factor)
        {
            // Key STA:CHA:NET:-- also tries STA:CHA:NET:00, and the reverse; any other location
            // has no alternate. Only the last two characters are replaced.
            string alt = key.EndsWith(":--") ? key.Substring(0, key.Length - 2) + "00" :
                         key.EndsWith(":00") ? key.Substring(0, key.Length - 2) + "--" : key;
            // The exact key is tried first, and a zero or negative factor counts as missing. When
            // both lookups fail, factor holds whatever the last lookup left, so callers use it
            // only when this returns true.
            return (_factors.TryGetValue(key, out factor) && factor > 0) || (_factors.TryGetValue(alt, out factor) && factor > 0);
        }

        private void RenderAll()
        {
            // Setting each plot's limits here must not start the shared-zoom sync.
            _syncingAxes = true;
            try
            {
                // Only checked traces are drawn, in list order.
                foreach (var t in CheckedTraces()) RenderTrace(t);
            }
            finally
            {
                _syncingAxes = false;
            }
        }

        private void RenderTrace(StationTrace t)
        {
            var plot = t.Plot.Plot;
            // Clear drops every plottable, including the pick lines, so the references are reset
            // and the lines are redrawn from the stored pick times.
            plot.Clear();
            t.LineP = null;
            t.LineS = null;
            plot.Style(Color.White, Color.White);
            plot.Grid(color: Theme.Line, lineStyle: ScottPlot.LineStyle.Dot);
            plot.BottomAxis.DateTimeFormat(true);
            plot.XAxis.TickLabelFormat("HH:mm:ss", true);

            double scale = GetScaleFactor(t.Scnl, out string? unitLabel);
            // The display arrays are rebuilt on every draw, so filter, bias and unit changes take
            // effect without a fetch.
            BuildDisplayData(t, scale);

            if (btnSpectrogram.Checked)
            {
                RenderSpectrogram(t);
            }
            else
            {
                plot.YAxis.Label(unitLabel != null ? "Amplitude (" + unitLabel + ")" : "Counts");
                var scatter = plot.AddScatterLines(t.Xs, t.Ys, Color.FromArgb(37, 99, 235), 1.0f, ScottPlot.LineStyle.Solid);
                // The NaN inserted between segments leaves a gap instead of drawing a line across
                // missing data.
                scatter.OnNaN = ScatterPlot.NanBehavior.Gap;
                if (t.PPick.HasValue)
                    t.LineP = plot.AddVerticalLine(t.PPick.Value.ToOADate(), Color.FromArgb(202, 138, 4), lineWidth: 2, lineStyle: ScottPlot.LineStyle.Solid);
                if (t.SPick.HasValue)
                    t.LineS = plot.AddVerticalLine(t.SPick.Value.ToOADate(), Color.FromArgb(220, 38, 38), lineWidth: 2, lineStyle: ScottPlot.LineStyle.Solid);
            }

            string title = $"{t.Scnl.StationName} {t.Scnl.ChannelCode} {t.Scnl.NetworkCode} {t.Scnl.LocationCode}";
            // A loading, empty or error message replaces the sample rate in the title.
            if (!string.IsNullOrEmpty(t.Message)) title += "  |  " + t.Message;
            else if (t.Segments.Count > 0) title += $"  |  Fs: {t.SampleRate:F1} Hz";
            var label = plot.AddAnnotation(title, ScottPlot.Alignment.UpperLeft);
            label.BackgroundColor = Color.FromArgb(220, 255, 255, 255);
            label.BorderColor = Color.FromArgb(180, 195, 210);
            label.Font.Bold = true;
            label.Font.Size = 9f;

            // Until a fetch sets the window, the plot keeps the library's own limits.
            if (_windowEndUtc > _windowStartUtc)
            {
                plot.SetAxisLimitsX(_windowStartUtc.ToOADate(), _windowEndUtc.ToOADate());
            }
            // Y is fitted after X is set, because the fit only looks at samples inside the current
            // X range.
            if (!btnSpectrogram.Checked) FitYToVisibleX(t);
            t.Plot.Refresh(lowQuality: false, skipIfCurrentlyRendering: false);
        }

        /// <summary>
        /// Each segment is filtered on its own (no filter runs across a gap), with bias removal
        /// when no filter is chosen (a filter always removes it), then divided by the unit factor.
        /// A NaN between segments breaks the line.
        /// </summary>
        private void BuildDisplayData(StationTrace t, double scale)
        {
            // The combo index is cast to SeismicFilterType, so the combo's item order must match
            // the enum.
            var filterType = (SeismicFilterType)Math.Max(0, cmbFilter.SelectedIndex);
            var xs = new List<double>();
            var ys = new List<double>();
            foreach (var seg in t.Segments)
            {
                double[] y = filterType != SeismicFilterType.Raw
                    ? SeismicFilter.ApplyFilter(seg.Counts, t.SampleRate, filterType)
                    : btnRemoveBias.Checked ? SeismicFilter.Demean(seg.Counts.AsSpan()) : seg.Counts;
                // A NaN sample goes between two segments, at the midpoint of the last x and the
                // next start; for example, between 0.30 and 0.40 it goes at 0.35.
                if (xs.Count > 0)
                {
                    xs.Add((xs[xs.Count - 1] + seg.OADatesUtc[0]) * 0.5);
                    ys.Add(double.NaN);
                }
                xs.AddRange(seg.OADatesUtc);
                // Every value, filtered or not, is divided by the unit factor; with factor 1 the
                // counts stay as they are.
                ys.AddRange(y.Select(v => v / scale));
            }
            t.Xs = xs.ToArray();
            t.Ys = ys.ToArray();
        }

        private void FitYToVisibleX(StationTrace t)
        {
            var limits = t.Plot.Plot.GetAxisLimits();
            double ymin = double.MaxValue, ymax = double.MinValue;
            for (int i = 0; i < t.Xs.Length; i++)
            {
                double v = t.Ys[i];
                // Only finite samples inside the visible X range count, so after a wheel zoom Y
                // fits what is on screen.
                if (t.Xs[i] < limits.XMin || t.Xs[i] > limits.XMax || double.IsNaN(v) || double.IsInfinity(v)) continue;
                if (v < ymin) ymin = v;
                if (v > ymax) ymax = v;
            }
            // With no visible sample, ymin stays above ymax; then -100 to 100 is used, which the
            // padding widens to -120 to 120.
            if (ymin > ymax)
            {
                ymin = -100;
                ymax = 100;
            }
            double span = ymax - ymin;
            // Padding is 10 % of the span, so -50 to 150 becomes -70 to 170. A flat trace at 5
            // gets 10 % of its level, giving 4.5 to 5.5, and a flat zero trace gets 1 on each
            // side.
            double pad = span > 0 ? span * 0.10 : (ymax != 0 ? Math.Abs(ymax) * 0.10 : 1.0);
            t.Plot.Plot.SetAxisLimitsY(ymin - pad, ymax + pad);
        }

        private SpectrogramSettings GetSpectrogramSettings(EarthwormSCNL scnl)
        {
            var sp = mainForm.ApplicationSettings.settingParameters;
            // Lookup order: this station's entry under SpecKeyPrefix, then the shared
            // WaveformPickerSpectrogram, then new default settings.
            return sp.StationSpectrograms != null && sp.StationSpectrograms.TryGetValue(SpecKeyPrefix + StationKey(scnl), out var cfg) && cfg != null
                ? cfg
                : sp.WaveformPickerSpectrogram ?? new SpectrogramSettings();
        }

        private void RenderSpectrogram(StationTrace t)
        {
            // A trace with no display data draws no heatmap and keeps the library's Y range.
            if (t.Ys.Length == 0) return;
            // A sample rate of 0 or less falls back to 100 Hz; the NaN gap markers are passed
            // along with the samples.
            var heatmap = FormWaveformPlot.AddSpectrogram(t.Plot.Plot, GetSpectrogramSettings(t.Scnl), t.Xs, t.Ys, t.SampleRate > 0 ? t.SampleRate : 100.0);
            // The Y range is set to the heatmap's own extent, with 0 for a missing bound.
            if (heatmap != null) t.Plot.Plot.SetAxisLimitsY(heatmap.YMin ?? 0, heatmap.YMax ?? 0);
        }

        private void OpenSpectrogramSettings(StationTrace t)
        {
            string key = StationKey(t.Scnl);
            var sp = mainForm.ApplicationSettings.settingParameters;
            // The stored settings are clones of what the dialog passes to the callback, so the
            // dialog's object is not kept.
            using var dlg = new SpectrogramConfigForm(GetSpectrogramSettings(t.Scnl), t.SampleRate, key, Colormaps, (cfg, applyToAll) =>
            {
                sp.StationSpectrograms ??= new Dictionary<string, SpectrogramSettings>(StringComparer.OrdinalIgnoreCase);
                if (applyToAll)
                {
                    // The shared settings replace every per-station setting of this window.
                    sp.WaveformPickerSpectrogram = cfg.Clone();
                    // Only keys with this window's prefix are removed, so entries of other windows
                    // stay; ToList snapshots the keys before the removal.
                    foreach (var k in sp.StationSpectrograms.Keys.Where(k => k.StartsWith(SpecKeyPrefix, StringComparison.OrdinalIgnoreCase)).ToList())
                    {
                        sp.StationSpectrograms.Remove(k);
                    }
                }
                else
                {
                    sp.StationSpectrograms[SpecKeyPrefix + key] = cfg.Clone();
                }
                // Settings are written at once; while the waveform view is shown, nothing needs
                // redrawing.
                mainForm.ApplicationSettings.SaveSettings();
                if (btnSpectrogram.Checked) RenderAll();
            });
            dlg.ShowDialog(this);
        }

        // ===================================================================
        //  INTERACTION: SHARED ZOOM, PICKS, CONTEXT MENU
        // ===================================================================

        /// <summary>
        /// A wheel zoom on one plot moves every plot to the same time range.
        /// </summary>
        private void Plot_AxesChanged(StationTrace source)
        {
            if (_syncingAxes) return;
            _syncingAxes = true;
            try
            {
                // The source's limits after the wheel zoom are the range copied to the others.
                var limits = source.Plot.Plot.GetAxisLimits();
                foreach (var t in CheckedTraces())
                {
                    // The source keeps its own X range and only the other plots are moved; every
                    // plot, the source included, refits Y to its new range.
                    if (!ReferenceEquals(t, source)) t.Plot.Plot.SetAxisLimitsX(limits.XMin, limits.XMax);
                    if (!btnSpectrogram.Checked) FitYToVisibleX(t);
                    // skipIfCurrentlyRendering avoids piling up redraws while the wheel fires
                    // repeatedly.
                    t.Plot.Refresh(lowQuality: false, skipIfCurrentlyRendering: true);
                }
            }
            finally
            {
                _syncingAxes = false;
            }
        }

        /// <summary>
        /// RenderAll restores each plot to the fetched window and refits Y, undoing any wheel zoom.
        /// </summary>
        private void btnResetZoom_Click(object? sender, EventArgs e) => RenderAll();

        private void btnPickP_Click(object? sender, EventArgs e)
        {
            // CheckOnClick has already toggled the button when Click runs, so arming P disarms S,
            // and clicking an armed button disarms it.
            if (btnPickP.Checked) btnPickS.Checked = false;
        }

        private void btnPickS_Click(object? sender, EventArgs e)
        {
            if (btnPickS.Checked) btnPickP.Checked = false;
        }

        private void btnClearPicks_Click(object? sender, EventArgs e)
        {
            ClearPicks();
            RenderAll();
        }

        private void ClearPicks()
        {
            // Picks are cleared on every trace in _traces, which after SyncPlots holds only the
            // checked stations.
            foreach (var t in _traces.Values)
            {
                t.PPick = null;
                t.SPick = null;
            }
            lblPickStation.Text = "Picks: --";
            lblPTime.Text = "P: --";
            lblSTime.Text = "S: --";
            lblTsMinusTp.Text = "Ts-p: -- s";
            lblDistance.Text = "Dist: ~-- km";
        }

        /// <summary>
        /// A right press places the armed pick on this station's plot; it always records the
        /// clicked time for the context menu.
        /// </summary>
        private void Plot_MouseDown(StationTrace t, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Right) return;
            var (x, _) = t.Plot.GetMouseCoordinates();
            // The time is stored before the checks below, so the context menu gets it even when no
            // pick is armed.
            t.ClickedX = x;
            if ((!btnPickP.Checked && !btnPickS.Checked) || btnSpectrogram.Checked) return;
            // NaN and values outside 2 to 2958465 are rejected before DateTime.FromOADate converts
            // them.
            if (double.IsNaN(x) || x < 2.0 || x > 2958465.0) return;

            var tUtc = DateTime.SpecifyKind(DateTime.FromOADate(x), DateTimeKind.Utc);
            var plot = t.Plot.Plot;
            if (btnPickP.Checked)
            {
                t.PPick = tUtc;
                // Only this line is replaced, without a full redraw; each station holds one pick
                // of each kind.
                if (t.LineP != null) plot.Remove(t.LineP);
                t.LineP = plot.AddVerticalLine(x, Color.FromArgb(202, 138, 4), lineWidth: 2, lineStyle: ScottPlot.LineStyle.Solid);
                // The pick button is disarmed after one placement, so each pick needs its own
                // button press.
                btnPickP.Checked = false;
            }
            else
            {
                t.SPick = tUtc;
                if (t.LineS != null) plot.Remove(t.LineS);
                t.LineS = plot.AddVerticalLine(x, Color.FromArgb(220, 38, 38), lineWidth: 2, lineStyle: ScottPlot.LineStyle.Solid);
                btnPickS.Checked = false;
            }
            // Consumed by Plot_RightClicked, which follows the same right click.
            _pickJustPlaced = true;
            ShowPickStatus(t);
            t.Plot.Refresh(false, true);
        }

        /// <summary>
        /// Picks of the station picked last; the distance uses the detail viewer's 8 km per second
        /// of S-P time.
        /// </summary>
        private void ShowPickStatus(StationTrace t)
        {
            lblPickStation.Text = $"Picks: {t.Scnl.StationName} {t.Scnl.ChannelCode}";
            lblPTime.Text = t.PPick.HasValue ? $"P: {t.PPick.Value:HH:mm:ss.ff} UTC" : "P: --";
            lblSTime.Text = t.SPick.HasValue ? $"S: {t.SPick.Value:HH:mm:ss.ff} UTC" : "S: --";
            if (t.PPick.HasValue && t.SPick.HasValue)
            {
                // S minus P in seconds; for example, P at 12:00:03.20 and S at 12:00:08.45 give
                // 5.25 s and about 42.0 km.
                double dtp = (t.SPick.Value - t.PPick.Value).TotalSeconds;
                if (dtp < 0)
                {
                    lblTsMinusTp.Text = $"Ts-p: {dtp:F2} s (S < P!)";
                    lblDistance.Text = "Dist: Error (S < P)";
                }
                else
                {
                    lblTsMinusTp.Text = $"Ts-p: {dtp:F2} s";
                    lblDistance.Text = $"Dist: ~{dtp * 8.0:F1} km";
                }
            }
            else
            {
                lblTsMinusTp.Text = "Ts-p: -- s";
                lblDistance.Text = "Dist: ~-- km";
            }
        }

        private void Plot_RightClicked(StationTrace t)
        {
            // The release that ends a pick placement opens no menu.
            if (_pickJustPlaced)
            {
                _pickJustPlaced = false;
                return;
            }

            var menu = new ContextMenuStrip();
            Theme.ApplyStrip(menu);
            menu.Items.Add(new ToolStripMenuItem($"📌 {t.Scnl.StationName} {t.Scnl.ChannelCode} ({t.Scnl.NetworkCode}.{t.Scnl.LocationCode})") { Enabled = false });
            menu.Items.Add(new ToolStripSeparator());

            // The clicked time is copied here, so the menu item keeps it even if a later press
            // changes ClickedX.
            double x = t.ClickedX;
            bool clickedTimeValid = !double.IsNaN(x) && x >= 2.0 && x <= 2958465.0;
            var openAtClick = new ToolStripMenuItem("🔍 Open in Detail Viewer at clicked time") { Enabled = clickedTimeValid };
            openAtClick.Click += (_, _) => OpenDetailViewer(t, DateTime.SpecifyKind(DateTime.FromOADate(x), DateTimeKind.Utc));
            menu.Items.Add(openAtClick);
            // Items for missing picks are disabled, which is what keeps the ! on the pick values
            // from being reached with no value.
            var openAtP = new ToolStripMenuItem("🟡 Open in Detail Viewer at P pick") { Enabled = t.PPick.HasValue };
            openAtP.Click += (_, _) => OpenDetailViewer(t, t.PPick!.Value);
            menu.Items.Add(openAtP);
            var openAtS = new ToolStripMenuItem("🔴 Open in Detail Viewer at S pick") { Enabled = t.SPick.HasValue };
            openAtS.Click += (_, _) => OpenDetailViewer(t, t.SPick!.Value);
            menu.Items.Add(openAtS);
            menu.Items.Add(new ToolStripSeparator());

            var specItem = new ToolStripMenuItem("🌈 Spectrogram Settings...");
            specItem.Click += (_, _) => OpenSpectrogramSettings(t);
            menu.Items.Add(specItem);
            var resetZoomItem = new ToolStripMenuItem("🔍 Reset Zoom");
            resetZoomItem.Click += (_, _) => RenderAll();
            menu.Items.Add(resetZoomItem);

            menu.Show(System.Windows.Forms.Cursor.Position);
        }

        /// <summary>
        /// Opens the station in the detail viewer, 120 s centred on the given time, placed by the
        /// station's plot as the helicorder places it by a row.
        /// </summary>
        private void OpenDetailViewer(StationTrace t, DateTime centerUtc)
        {
            var settings = mainForm.ApplicationSettings;
            // The active profile's server is used, with DataSource and then localhost:16022 as
            // fallbacks.
            string host = settings?.ActiveProfile?.Host ?? settings?.settingParameters.DataSource.IPAddress ?? "localhost";
            int port = settings?.ActiveProfile?.Port ?? settings?.settingParameters.DataSource.Port ?? 16022;
            var viewer = new FormWaveDetailViewer(t.Scnl, host, port, centerUtc, 120, mainForm.WaveformPlotForm, false);
            Rectangle rowScreen = t.Plot.RectangleToScreen(t.Plot.ClientRectangle);
            // The plot counts as lower when its vertical centre lies below the form's client
            // centre. For example, client top 100 and height 700 give 450, and a plot from 500 to
            // 700, centred at 600, is lower.
            bool isLower = rowScreen.Top + rowScreen.Height / 2 > RectangleToScreen(ClientRectangle).Top + ClientSize.Height / 2;
            viewer.AlignTo(this, rowScreen, isLower);
            viewer.Show(this);
        }

        // ===================================================================
        //  WINDOW
        // ===================================================================

        /// <summary>
        /// Only a user-initiated close hides the window, saving its bounds and settings first.
        /// </summary>
        private void FormWaveformPicker_FormClosing(object? sender, FormClosingEventArgs e)
        {
            // When the application is exiting or the owner closes, the close proceeds after any
            // fetch is cancelled.
            if (mainForm.IsExiting ||
                e.CloseReason == CloseReason.WindowsShutDown ||
                e.CloseReason == CloseReason.FormOwnerClosing ||
                e.CloseReason == CloseReason.ApplicationExitCall)
            {
                _loadCts?.Cancel();
                return;
            }

            // Any other close is cancelled and the window is only hidden, so its loaded traces and
            // picks remain for the next show.
            e.Cancel = true;
            var fp = mainForm.ApplicationSettings?.FormPosition;
            if (fp == null)
            {
                return;
            }
            // RestoreBounds gives the normal-state bounds when the window is maximised or
            // minimised, so the saved size is the one to restore to.
            Rectangle r = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            fp.WaveformPicker.Left = r.Left;
            fp.WaveformPicker.Top = r.Top;
            fp.WaveformPicker.Width = r.Width;
            fp.WaveformPicker.Height = r.Height;
            fp.WaveformPicker.WindowState = WindowState == FormWindowState.Maximized ? "Maximized" : "Normal";
            fp.WaveformPicker.Visible = false;
            // Bias removal and check marks are stored together with the bounds before the layout
            // is written.
            SavePickerSettings();
            Hide();
            mainForm.ApplicationSettings?.WriteUIPosition(fp);
        }

        private void ApplyThemeStyles()
        {
            BackColor = Theme.Bg;
            ForeColor = Theme.Text;
            Theme.ApplyStrip(topToolbar);
            Theme.ApplyStrip(statusStrip1);
            lvStations.BackColor = Theme.Surface;
            lvStations.ForeColor = Theme.Text;
            plotLayout.BackColor = Theme.Surface;
        }

        protected override void Dispose(bool disposing)
        {
            // The fetch is cancelled before the controls are disposed, so LoadTraceAsync stops at
            // its next token check and btnFetch_Click returns on IsDisposed.
            if (disposing)
            {
                _loadCts?.Cancel();
                _loadCts?.Dispose();
                _loadCts = null;
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the toolbar, station list, plot panel and status strip in code. splitMain is
        /// added to Controls first, so the toolbar and status strip added after it take their edges
        /// before the Fill split takes what remains. Activated refreshes the SOH and Factor columns
        /// each time the window gets focus.
        /// </summary>
        private void InitializeComponent()
        {
            topToolbar = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden, RenderMode = ToolStripRenderMode.Professional, Name = "topToolbar" };
            // The default window starts ten minutes before the current whole minute (UTC). Under
            // Mono a text given after the box joins the strip is not drawn, hence the initializer.
            var now = DateTime.UtcNow;
            txtStart = new ToolStripTextBox
            {
                Name = "txtStart", AutoSize = false, Size = new Size(165, 23), ToolTipText = "Window start, yyyy-MM-dd HH:mm:ss (UTC)",
                Text = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0).AddMinutes(-10).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
            };
            cmbWindow = new ToolStripComboBox { Name = "cmbWindow", DropDownStyle = ComboBoxStyle.DropDownList, Size = new Size(70, 25) };
            cmbWindow.Items.AddRange(WindowMinutes.Select(m => (object)$"{m} min").ToArray());
            cmbWindow.SelectedIndex = 2;
            btnFetch = new ToolStripButton { Name = "btnFetch", Text = "⬇ Fetch", ToolTipText = "Load the window for every checked station" };
            btnFetch.Click += btnFetch_Click;
            cmbFilter = new ToolStripComboBox { Name = "cmbFilter", DropDownStyle = ComboBoxStyle.DropDownList, Size = new Size(100, 25) };
            // Same order as SeismicFilterType.
            cmbFilter.Items.AddRange(new object[] { "Raw", "HP 0.1 Hz", "BP 0.5-5 Hz", "BP 1-10 Hz" });
            cmbFilter.SelectedIndex = 0;
            cmbFilter.SelectedIndexChanged += (_, _) => RenderAll();
            btnRemoveBias = new ToolStripButton { Name = "btnRemoveBias", Text = "Remove Bias", CheckOnClick = true, Checked = true };
            btnRemoveBias.CheckedChanged += (_, _) => RenderAll();
            btnPickP = new ToolStripButton { Name = "btnPickP", Text = "🟡 Pick P", CheckOnClick = true };
            btnPickP.Click += btnPickP_Click;
            btnPickS = new ToolStripButton { Name = "btnPickS", Text = "🔴 Pick S", CheckOnClick = true };
            btnPickS.Click += btnPickS_Click;
            btnClearPicks = new ToolStripButton { Name = "btnClearPicks", Text = "✖ Clear Picks" };
            btnClearPicks.Click += btnClearPicks_Click;
            btnSpectrogram = new ToolStripButton { Name = "btnSpectrogram", Text = "🌈 Spectrogram", CheckOnClick = true };
            btnSpectrogram.CheckedChanged += (_, _) =>
            {
                // Picks are placed on the waveform only, as in the detail viewer.
                btnPickP.Enabled = btnPickS.Enabled = !btnSpectrogram.Checked;
                RenderAll();
            };
            btnResetZoom = new ToolStripButton { Name = "btnResetZoom", Text = "🔍 Reset Zoom" };
            btnResetZoom.Click += btnResetZoom_Click;
            topToolbar.Items.AddRange(new ToolStripItem[]
            {
                new ToolStripLabel("Start (UTC):"), txtStart, new ToolStripLabel("Window:"), cmbWindow, btnFetch,
                new ToolStripSeparator(), new ToolStripLabel("Filter:"), cmbFilter, btnRemoveBias,
                new ToolStripSeparator(), btnPickP, btnPickS, btnClearPicks,
                new ToolStripSeparator(), btnSpectrogram, btnResetZoom
            });

            lvStations = new ListView
            {
                Name = "lvStations", Dock = DockStyle.Fill, View = View.Details, CheckBoxes = true,
                FullRowSelect = true, HideSelection = false, BorderStyle = BorderStyle.None
            };
            lvStations.Columns.Add("Station", 115);
            lvStations.Columns.Add("SOH (last sample UTC)", 125);
            lvStations.Columns.Add("Factor", 55);
            lvStations.ItemChecked += lvStations_ItemChecked;

            plotLayout = new TableLayoutPanel { Name = "plotLayout", Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 1, Margin = new Padding(0) };
            plotLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

            // The size comes before SplitterDistance, which must fit inside it.
            splitMain = new SplitContainer { Size = new Size(1000, 660), Dock = DockStyle.Fill, FixedPanel = FixedPanel.Panel1, SplitterDistance = 300 };
            splitMain.Panel1.Controls.Add(lvStations);
            splitMain.Panel2.Controls.Add(plotLayout);

            statusStrip1 = new StatusStrip { Name = "statusStrip1" };
            lblPickStation = new ToolStripStatusLabel("Picks: --") { BorderSides = ToolStripStatusLabelBorderSides.Right };
            lblPTime = new ToolStripStatusLabel("P: --") { BorderSides = ToolStripStatusLabelBorderSides.Right };
            lblSTime = new ToolStripStatusLabel("S: --") { BorderSides = ToolStripStatusLabelBorderSides.Right };
            lblTsMinusTp = new ToolStripStatusLabel("Ts-p: -- s") { BorderSides = ToolStripStatusLabelBorderSides.Right, Font = new Font("Segoe UI", 9F, FontStyle.Bold) };
            lblDistance = new ToolStripStatusLabel("Dist: ~-- km") { BorderSides = ToolStripStatusLabelBorderSides.Right, Font = new Font("Segoe UI", 9F, FontStyle.Bold) };
            lblStatus = new ToolStripStatusLabel("Check stations, set the start time and press Fetch") { Name = "lblStatus", Spring = true, TextAlign = ContentAlignment.MiddleRight };
            statusStrip1.Items.AddRange(new ToolStripItem[] { lblPickStation, lblPTime, lblSTime, lblTsMinusTp, lblDistance, lblStatus });

            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(1000, 720);
            Font = new Font("Segoe UI", 9F);
            Name = "FormWaveformPicker";
            StartPosition = FormStartPosition.Manual;
            Text = "Waveform Picker - Historical Waveform Analysis and Phase Picking";
            Controls.Add(splitMain);
            Controls.Add(topToolbar);
            Controls.Add(statusStrip1);
            FormClosing += FormWaveformPicker_FormClosing;
            Activated += (_, _) => UpdateUnitStatus();
        }

        /// <summary>
        /// One gap-free run of samples: times as UTC OADates and raw counts, the two arrays equal
        /// in length.
        /// </summary>
        private sealed class WaveSegment
        {
            public double[] OADatesUtc { get; set; } = Array.Empty<double>();
            public double[] Counts { get; set; } = Array.Empty<double>();
        }

        /// <summary>
        /// What is loaded and drawn for one checked station.
        /// </summary>
        private sealed class StationTrace
        {
            public EarthwormSCNL Scnl = null!;
            public FormsPlot Plot = null!;
            /// <summary>
            /// Used for filtering, the spectrogram and the title; it stays 100, or at the previous
            /// value, when a load returns no packets.
            /// </summary>
            public double SampleRate = 100;
            public List<WaveSegment> Segments = new();
            /// <summary>
            /// Loading, empty or error text shown in the title; an empty message means data is
            /// loaded.
            /// </summary>
            public string Message = "";
            /// <summary>
            /// Display arrays: UTC OADates and amplitudes in the display unit, NaN between
            /// segments.
            /// </summary>
            public double[] Xs = Array.Empty<double>();
            public double[] Ys = Array.Empty<double>();
            /// <summary>
            /// Pick times in UTC, kept across redraws and cleared by ClearPicks.
            /// </summary>
            public DateTime? PPick;
            public DateTime? SPick;
            /// <summary>
            /// Lines currently drawn for the picks, so a new pick can remove the old line; every
            /// RenderTrace resets them.
            /// </summary>
            public VLine? LineP;
            public VLine? LineS;
            /// <summary>
            /// OADate of the last right press on this plot, NaN until the first one.
            /// </summary>
            public double ClickedX = double.NaN;
        }
    }
}
