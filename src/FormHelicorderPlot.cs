/*
 * Displays one seismic channel as a helicorder: a stack of fixed-length time rows, each drawn as a
 * min/max envelope from a HelicorderModel. Picking a station, span or line length rebuilds the
 * model, loads cached rows and starts a cancellable pool-thread backfill. For SEEDLink profiles
 * the backfill reads the local station buffer and then a history stream; otherwise it reads a wave
 * server in 10-minute GETSCNLRAW slices. Once the backfill sets _historyDone, a one-second UI
 * timer starts a refresh of the last 180 seconds, at most every 10 seconds. The mouse wheel moves
 * a time anchor and re-fetches after a 350 ms pause, and a click opens or retargets a detail
 * viewer with a matching highlight box. Combo choices, window bounds and cached rows are saved
 * through the main form and HelicorderCache.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using BelriFen.Model;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using static BelriFen.Model.EarthwormTrace;

namespace BelriFen
{
    /// <summary>
    /// Form that owns one HelicorderModel at a time in _model; UI-thread handlers replace or
    /// realign it, while pool-thread workers receive the instance as a parameter, so a later
    /// rebuild does not redirect their ingest.
    /// </summary>
    public class FormHelicorderPlot : Form
    {
        /// <summary>
        /// Supplies settings, logging, the exiting flag and the waveform form whose station buffers
        /// feed the SEEDLink path; the constructor reads its Icon through a null-conditional, but
        /// the settings methods dereference it directly.
        /// </summary>
        private readonly MainForm _mainForm;
        /// <summary>
        /// Set only by cmbStation_SelectedIndexChanged; while it is null, rebuild, scroll, anchor,
        /// debounce, timer and click handlers return early.
        /// </summary>
        private EarthwormSCNL _currentSCNL;
        public EarthwormSCNL CurrentSCNL => _currentSCNL;
        /// <summary>
        /// Backs cmbStation, and the combo index is used directly as the list index, so the two
        /// must be filled together as InitializeStations does.
        /// </summary>
        public List<EarthwormSCNL> SCNLList { get; private set; } = new List<EarthwormSCNL>();

        /// <summary>
        /// Null before the first station selection, and after Clear Cache when no station is
        /// selected; paint then shows the placeholder text.
        /// </summary>
        private HelicorderModel _model;
        /// <summary>
        /// True while the anchor follows the wall clock; scrolling into the past clears it, and a
        /// forward scroll reaching now, GoToLive or a rebuild sets it again.
        /// </summary>
        private bool _isLiveMode = true;

        // Async data-fetching worker
        private CancellationTokenSource _workerCts;
        /// <summary>
        /// One-second UI-thread timer driving RealtimeTimer_Tick; the tick itself throttles network
        /// work to RealtimeIntervalSeconds.
        /// </summary>
        private readonly System.Windows.Forms.Timer _realtimeTimer;
        /// <summary>
        /// Restarted on every scroll step, so a burst of wheel notches produces a single backfill
        /// run 350 ms after the last notch.
        /// </summary>
        private readonly System.Windows.Forms.Timer _scrollDebounceTimer;
        /// <summary>
        /// Anchor passed to Realign while not live; the wheel handler keeps it no earlier than 30
        /// days before now.
        /// </summary>
        private DateTime _customAnchorUtc = DateTime.UtcNow;
        /// <summary>
        /// Only changes text (range label, hover label, detail viewer); the canvas always draws
        /// local times on the left and UTC on the right.
        /// </summary>
        private bool _isLocalTime = false;

        // Interactive highlight, hover coordinates, zoom gain, and real-time slow background backfill
        private float _gainMultiplier = 1.0f;
        /// <summary>
        /// Last mouse position inside the plot area, or null; paint draws the dashed crosshair from
        /// it.
        /// </summary>
        private Point? _hoverPoint = null;
        private DateTime? _hoverTimeUtc = null;
        /// <summary>
        /// Row index and absolute pixel span of the amber box; because the X values are pixels,
        /// UpdateHighlight recomputes them after resize, realign or a window change.
        /// </summary>
        private (int Row, float X1, float X2)? _activeHighlight = null;
        /// <summary>
        /// Detail window length in seconds from cmbWindow; in Full Trace mode it is the clicked
        /// row's own length, e.g. 1800 for a finished 30-minute line.
        /// </summary>
        private int _windowSeconds = 60; // default 1 min window
        /// <summary>
        /// Single detail window reused across clicks; _detailScnl records which channel it was
        /// opened for, so a station change makes the next click open a new viewer.
        /// </summary>
        private FormWaveDetailViewer _detailViewer;
        private EarthwormSCNL _detailScnl;
        /// <summary>
        /// Click position within its row as a 0..1 fraction, used to center the highlight box.
        /// </summary>
        private double _lastClickNorm;
        /// <summary>
        /// UTC time of the click; ApplyTimeAnchor maps it back to a row after realigning, so the
        /// highlight follows the data rather than the screen position.
        /// </summary>
        private DateTime _lastClickTimeUtc;
        /// <summary>
        /// -1 means no highlight; UpdateHighlight, ApplyTimeAnchor and AlignDetailViewer check it
        /// before using the row.
        /// </summary>
        private int _lastClickRow = -1;
        /// <summary>
        /// Volatile because pool-thread workers write it while the UI timer reads it.
        /// </summary>
        private volatile bool _historyDone; // set true once the startup history backfill finishes
        private bool _loadingSettings; // true while LoadHelicorderSettings sets the combos
        /// <summary>
        /// 0 while idle, 1 while a realtime fetch runs; the tick claims it with CompareExchange and
        /// RealtimeFetchAsync releases it in finally, so fetches never overlap.
        /// </summary>
        private int _rtBusy; // Interlocked guard: in-flight realtime fetch
        /// <summary>
        /// MinValue makes the elapsed-seconds test pass on the first tick after history completes,
        /// so the first realtime fetch starts at once.
        /// </summary>
        private DateTime _lastRtFetchUtc = DateTime.MinValue;

        // ==================================================================
        //  Painting engine cache. Min/max envelope per pixel column is O(N)
        //  per row where N = samples-per-row (millions in the default 12 h
        //  view), far too slow to recompute on every WM_PAINT (mouse
        //  hover, cursor blink, resize). We therefore cache, per Model.Version,
        //  the per-row median baseline and the global reference amplitude.
        //  Anything not dependent on samples stays O(1).
        // ==================================================================
        private HelicorderModel _statsModel;      // which Model the cache belongs to
        /// <summary>
        /// Together with _statsModel and the row count, decides whether EnsureDisplayStats can
        /// reuse _rowCenters and _refAmplitude.
        /// </summary>
        private int _statsVersion = -1;            // Model.Version when cached
        /// <summary>
        /// Median of each row's bin midpoints, indexed like the painted rows; paint uses it as that
        /// row's zero line.
        /// </summary>
        private float[] _rowCenters = Array.Empty<float>();
        /// <summary>
        /// 98th-percentile deviation from the row centers across all rows, floored at 1 so the
        /// paint scale never divides by zero.
        /// </summary>
        private float _refAmplitude = 1f;

        // Real-time fetch cadence. History is fetched ONCE on start/config-change,
        // then fast offset-only fetches keep the tail fresh.
        private const int RealtimeIntervalSeconds = 10;   // fast offset fetch cadence
        /// <summary>
        /// Each realtime fetch covers now-180 s to now+5 s, so with a 10 s cadence every second of
        /// the tail is requested about 18 times.
        /// </summary>
        private const int RealtimeLookbackSeconds = 180;   // window re-fetched each cycle
        /// <summary>
        /// History queries advance 10 minutes (600,000 ms) at a time, so a 30-minute row takes
        /// three requests.
        /// </summary>
        private const int ChunkMinutes = 10;   // backfetch chunk width

        // Canvas layout margins
        private const int MarginLeft    = 115;  // 75 + 40
        /// <summary>
        /// The plot area is the canvas minus these margins; paint, hover, click, highlight and
        /// viewer alignment all recompute it the same way, so changing a margin moves every hit
        /// test with it.
        /// </summary>
        private const int MarginRight   = 115;
        private const int MarginTop     = 30;
        private const int MarginBottom  = 25;

        // Helicorder Theme colors (Light)
        private static readonly Color BgColor                  = Color.White;
        private static readonly Color GridLineColor             = Color.FromArgb(226, 232, 240); // slate-200
        private static readonly Color RowBaseLineColor          = Color.FromArgb(241, 245, 249); // slate-100
        /// <summary>
        /// Even and odd rows use different ink so neighbouring traces can be told apart where their
        /// deflections overlap.
        /// </summary>
        private static readonly Color TraceEvenColor            = Color.FromArgb(31, 35, 40);    // near-black ink
        private static readonly Color TraceOddColor             = Color.FromArgb(154, 52, 18);   // dark copper/sienna
        private static readonly Color HoverCrosshairColor       = Color.FromArgb(148, 163, 184); // slate-400
        /// <summary>
        /// Alpha 60 keeps the highlight translucent over the trace beneath it.
        /// </summary>
        private static readonly Color HighlightBoxColor         = Color.FromArgb(60, 217, 119, 6); // amber highlight
        private static readonly Color HighlightBorderColor      = Color.FromArgb(217, 119, 6);

        private IContainer components = null;
        private ToolStrip topToolbar;
        private ToolStripLabel lblStationLabel;
        private ToolStripComboBox cmbStation;
        private ToolStripSeparator sep1;
        private ToolStripLabel lblDuration;
        private ToolStripComboBox cmbDuration;
        private ToolStripSeparator sep2;
        private ToolStripLabel lblInterval;
        private ToolStripComboBox cmbInterval;
        private ToolStripSeparator sep3;
        private ToolStripLabel lblGain;
        private ToolStripComboBox cmbGain;
        private ToolStripSeparator sep4;
        private ToolStripLabel lblTimeMode;
        private ToolStripComboBox cmbTimeMode;
        private ToolStripSeparator sep5;
        private ToolStripLabel lblWindow;
        private ToolStripComboBox cmbWindow;
        private ToolStripSeparator sep7;
        private ToolStripLabel lblScrollStep;
        private ToolStripComboBox cmbScrollStep;
        private ToolStripButton btnGoLive;
        private ToolStripSeparator sep8;
        private ToolStripButton btnRefresh;
        private ToolStripButton btnClearCache;
        private ToolStripSeparator sep6;
        private ToolStripLabel lblProgress;
        /// <summary>
        /// Drawn entirely in helicorderCanvas_Paint and receives all mouse input.
        /// </summary>
        private DoubleBufferedPanel helicorderCanvas;
        private StatusStrip statusStrip1;
        private ToolStripStatusLabel lblStatus;
        private ToolStripStatusLabel lblHoverTime;
        private ToolStripStatusLabel lblDataRange;
        private ToolStripStatusLabel lblLiveStatus;
        private ToolStripStatusLabel statusSpring;
        private ToolStripStatusLabel lblHint;

        /// <summary>
        /// Builds the controls, restores the saved combo choices and only then creates the timers,
        /// leaving both stopped; nothing is fetched until a station is selected through
        /// InitializeStations or SetStations.
        /// </summary>
        public FormHelicorderPlot(MainForm mainForm)
        {
            InitializeComponent();
            _mainForm = mainForm;

            if (_mainForm?.Icon != null)
                this.Icon = _mainForm.Icon;
            else
            {
                // Falls back to the executable's associated icon; any failure keeps the default
                // form icon.
                try { this.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            }

            ApplyThemeStyles();
            // Runs before the timers exist. The combo handlers it triggers reach
            // RebuildModelAndReload with _currentSCNL still null, which returns before touching
            // the timers.
            LoadHelicorderSettings();

            // Initialize timers
            _realtimeTimer = new System.Windows.Forms.Timer { Interval = 1000 };
            _realtimeTimer.Tick += RealtimeTimer_Tick;

            _scrollDebounceTimer = new System.Windows.Forms.Timer { Interval = 350 };
            _scrollDebounceTimer.Tick += ScrollDebounceTimer_Tick;
        }

        /// <summary>
        /// Selects each saved combo entry by exact text; empty or unknown values keep the designer
        /// default, and the saved station entry is not read here.
        /// </summary>
        public void LoadHelicorderSettings()
        {
            // The combo change handlers save the settings; that waits until every combo is restored.
            _loadingSettings = true;
            try
            {
                // When Helicorder is null, only the derived state below is recomputed from the
                // current combo selections.
                var hc = _mainForm.ApplicationSettings.FormPosition.Helicorder;
                if (hc != null)
                {
                    if (!string.IsNullOrEmpty(hc.Duration))
                    {
                        // FindStringExact returns -1 for text not among the items, so an
                        // unrecognised saved value leaves the selection unchanged.
                        int idx = cmbDuration.FindStringExact(hc.Duration);
                        if (idx >= 0) cmbDuration.SelectedIndex = idx;
                    }
                    if (!string.IsNullOrEmpty(hc.Interval))
                    {
                        int idx = cmbInterval.FindStringExact(hc.Interval);
                        if (idx >= 0) cmbInterval.SelectedIndex = idx;
                    }
                    if (!string.IsNullOrEmpty(hc.Gain))
                    {
                        int idx = cmbGain.FindStringExact(hc.Gain);
                        if (idx >= 0) cmbGain.SelectedIndex = idx;
                    }
                    if (!string.IsNullOrEmpty(hc.TimeMode))
                    {
                        int idx = cmbTimeMode.FindStringExact(hc.TimeMode);
                        if (idx >= 0) cmbTimeMode.SelectedIndex = idx;
                    }
                    if (!string.IsNullOrEmpty(hc.Window))
                    {
                        int idx = cmbWindow.FindStringExact(hc.Window);
                        if (idx >= 0) cmbWindow.SelectedIndex = idx;
                    }
                    if (!string.IsNullOrEmpty(hc.ScrollStep))
                    {
                        int idx = cmbScrollStep.FindStringExact(hc.ScrollStep);
                        if (idx >= 0) cmbScrollStep.SelectedIndex = idx;
                    }
                }

                // Restore derived state
                _gainMultiplier = cmbGain.SelectedIndex switch
                {
                    0 => 0.5f,
                    1 => 1.0f,
                    2 => 2.0f,
                    3 => 5.0f,
                    4 => 10.0f,
                    5 => 20.0f,
                    _ => 1.0f
                };
                // Setting SelectedIndex above already ran the combo handlers, and the
                // _loadingSettings flag kept them from saving; the derived values are also
                // recomputed here directly from the final selections.
                _isLocalTime = (cmbTimeMode.SelectedIndex == 1);
                // Passes _lastClickRow, which is -1 at startup, so Full Trace falls back to
                // MinutesPerLine*60, or 1800 when no model exists.
                _windowSeconds = GetWindowSeconds(_lastClickRow);
            }
            catch (Exception ex)
            {
                _mainForm.Logit($"Error loading Helicorder settings: {ex.Message}");
            }
            finally
            {
                // Cleared in finally so an exception cannot leave saving disabled for the rest of
                // the form's life.
                _loadingSettings = false;
            }
        }

        /// <summary>
        /// Copies the current combo texts into the in-memory settings object only; WriteUIPosition
        /// in FormClosing writes them out. Any exception is swallowed.
        /// </summary>
        public void SaveHelicorderSettings()
        {
            if (_loadingSettings) return;
            try
            {
                var pos = _mainForm.ApplicationSettings.FormPosition;
                if (pos.Helicorder != null)
                {
                    // The fallback strings apply only when a combo has no selection.
                    pos.Helicorder.Duration = cmbDuration.SelectedItem?.ToString() ?? "12 Hours";
                    pos.Helicorder.Interval = cmbInterval.SelectedItem?.ToString() ?? "30 Minutes";
                    pos.Helicorder.Gain = cmbGain.SelectedItem?.ToString() ?? "1.0x";
                    pos.Helicorder.TimeMode = cmbTimeMode.SelectedItem?.ToString() ?? "UTC";
                    pos.Helicorder.Window = cmbWindow.SelectedItem?.ToString() ?? "1 min";
                    pos.Helicorder.ScrollStep = cmbScrollStep.SelectedItem?.ToString() ?? "1 Line";
                    if (_currentSCNL != null)
                    {
                        // Stored as Station:Channel:Network:Location, the colon form SetStations
                        // accepts; SetStations matches on the first three parts only.
                        pos.Helicorder.Station = $"{_currentSCNL.StationName}:{_currentSCNL.ChannelCode}:{_currentSCNL.NetworkCode}:{_currentSCNL.LocationCode}";
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Applies the shared Theme colours to the form and both strips, and gives the station
        /// label the accent colour.
        /// </summary>
        private void ApplyThemeStyles()
        {
            this.BackColor = Theme.Bg;
            this.ForeColor = Theme.Text;
            Theme.ApplyStrip(topToolbar);
            Theme.ApplyStrip(statusStrip1);
            lblStationLabel.ForeColor = Theme.Accent;
        }

        /// <summary>
        /// Pushes a fresh SCNL list into an already-open viewer (called by MainForm).
        /// Overload dengan targetScnlString memilih stasiun spesifik setelah list diatur.
        /// </summary>
        public void SetStations(List<EarthwormSCNL> stations, string targetScnlString = null)
        {
            // A null list becomes empty; that clears the combo but leaves _currentSCNL and the
            // model unchanged.
            SCNLList = stations ?? new List<EarthwormSCNL>();
            // Defaults to the current station, so a refreshed list keeps the same selection when
            // no target string is given.
            EarthwormSCNL target = _currentSCNL;
            if (!string.IsNullOrEmpty(targetScnlString))
            {
                // Example: "ABC:BHZ:XX:00" splits into four parts; the first three are trimmed and
                // compared case-insensitively, and an unmatched target keeps the current station.
                var parts = targetScnlString.Split(':');
                if (parts.Length >= 3)
                {
                    var found = SCNLList.FirstOrDefault(s =>
                        string.Equals(s.StationName,  parts[0].Trim(), StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(s.ChannelCode,  parts[1].Trim(), StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(s.NetworkCode,  parts[2].Trim(), StringComparison.OrdinalIgnoreCase));
                    if (found != null) target = found;
                }
            }
            InitializeStations(SCNLList, target);
        }

        /// <summary>
        /// Rebuilds the combo from the list and selects the entry whose station, channel and
        /// network equal the given station (case-sensitive), or index 0; when several entries
        /// match, the last one wins.
        /// </summary>
        public void InitializeStations(List<EarthwormSCNL> stations, EarthwormSCNL selectedStation = null)
        {
            SCNLList = stations ?? new List<EarthwormSCNL>();
            cmbStation.Items.Clear();
            int targetIndex = 0;
            for (int i = 0; i < SCNLList.Count; i++)
            {
                var s = SCNLList[i];
                // Trim drops the trailing space left by an empty location code.
                string name = $"{s.StationName} {s.ChannelCode} {s.NetworkCode} {s.LocationCode}".Trim();
                cmbStation.Items.Add(name);
                if (selectedStation != null)
                {
                    if (s.StationName == selectedStation.StationName &&
                        s.ChannelCode == selectedStation.ChannelCode &&
                        s.NetworkCode == selectedStation.NetworkCode)
                    {
                        targetIndex = i;
                    }
                }
            }

            if (cmbStation.Items.Count > 0)
            {
                // After Items.Clear the selection has been reset, so this assignment raises
                // cmbStation_SelectedIndexChanged, which rebuilds the model and starts loading.
                cmbStation.SelectedIndex = targetIndex;
            }
        }

        /// <summary>
        /// Ignores -1 and any index beyond SCNLList, then saves the new station and starts a fresh
        /// model.
        /// </summary>
        private void cmbStation_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (cmbStation.SelectedIndex < 0 || cmbStation.SelectedIndex >= SCNLList.Count) return;
            _currentSCNL = SCNLList[cmbStation.SelectedIndex];
            SaveHelicorderSettings();
            RebuildModelAndReload();
        }

        /// <summary>
        /// Shared by the span and line-length combos; both change the row layout, so the model is
        /// rebuilt rather than realigned.
        /// </summary>
        private void cmbConfig_SelectedIndexChanged(object sender, EventArgs e)
        {
            SaveHelicorderSettings();
            RebuildModelAndReload();
        }

        /// <summary>
        /// Gain only changes the drawing scale, so it repaints without refetching; e.g. index 3
        /// multiplies the trace deflection by 5.
        /// </summary>
        private void cmbGain_SelectedIndexChanged(object sender, EventArgs e)
        {
            _gainMultiplier = cmbGain.SelectedIndex switch
            {
                0 => 0.5f,
                1 => 1.0f,
                2 => 2.0f,
                3 => 5.0f,
                4 => 10.0f,
                5 => 20.0f,
                _ => 1.0f
            };
            SaveHelicorderSettings();
            helicorderCanvas.Invalidate();
        }

        private void cmbTimeMode_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Index 1 is the local entry; only labels depend on it, so a repaint is enough.
            _isLocalTime = (cmbTimeMode.SelectedIndex == 1);
            SaveHelicorderSettings();
            // Keep an open detail viewer's time labels in sync with the toggle.
            if (_detailViewer != null && !_detailViewer.IsDisposed)
                _detailViewer.UseLocalTime = _isLocalTime;
            helicorderCanvas.Invalidate();
        }

        private void cmbScrollStep_SelectedIndexChanged(object sender, EventArgs e)
        {
            SaveHelicorderSettings();
        }

        private void btnGoLive_Click(object sender, EventArgs e)
        {
            GoToLive();
        }

        /// <summary>
        /// Kembali ke mode Live (real-time). Dipicu klik LIVE atau tombol "L"
        /// di WaveformPlot. No-op jika sudah live.
        /// </summary>
        public void GoToLive()
        {
            if (_isLiveMode) return;
            _isLiveMode = true;
            _customAnchorUtc = DateTime.UtcNow;
            // Realigns the rows to the present and arms the debounce timer, so the backfill for
            // the live span starts 350 ms later.
            ApplyTimeAnchor(triggerFetch: true);
        }

        private void btnRefresh_Click(object sender, EventArgs e)
        {
            RebuildModelAndReload();
        }

        /// <summary>
        /// After confirmation, cancels the running backfill and stops the timer, then clears the
        /// cache and rebuilds, which restarts both; with no station the canvas is blanked instead.
        /// </summary>
        private void btnClearCache_Click(object sender, EventArgs e)
        {
            var res = MessageBox.Show(this,
                "Delete all cached helicorder data (memory and disk) and reload from the wave server?\r\n\r\n" +
                "This may take a while for long spans.",
                "Clear Cache", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (res != DialogResult.Yes) return;

            _workerCts?.Cancel();
            _realtimeTimer.Stop();
            // The number of deleted files returned here is shown in the status label.
            int removed = HelicorderCache.ClearAll();
            if (_currentSCNL == null)
            {
                _model = null;
                helicorderCanvas.Invalidate();
            }
            else
            {
                RebuildModelAndReload();
            }
            lblStatus.Text = $"● Cache cleared ({removed} file(s) deleted)";
        }

        /// <summary>
        /// Discards the old model and any running backfill, creates a model for the chosen span and
        /// line length aligned to now, loads cached rows, and starts a new backfill plus the
        /// realtime timer. The timer runs at once but only rolls rows and repaints until
        /// _historyDone turns true.
        /// </summary>
        private void RebuildModelAndReload()
        {
            if (_currentSCNL == null) return;

            _workerCts?.Cancel();
            _workerCts?.Dispose();
            _workerCts = new CancellationTokenSource();
            _realtimeTimer.Stop();
            _historyDone = false;        // gate realtime until history fills
            // Lets the first realtime fetch after history start on the very next tick.
            _lastRtFetchUtc = DateTime.MinValue;

            // The same span and line-length mappings are repeated in ApplyTimeAnchor and
            // RealtimeTimer_Tick, so all three must change together.
            int durationHours = cmbDuration.SelectedIndex == 1 ? 24 : 12;
            int intervalMinutes = cmbInterval.SelectedIndex switch
            {
                0 => 15,
                1 => 30,
                2 => 60,
                _ => 30
            };

            // New model starts in Live mode: real-time data is empty (no buffer yet)
            // but the history backfill below will fill the historical rows first.
            _isLiveMode = true;
            _customAnchorUtc = DateTime.UtcNow;

            _model = new HelicorderModel(_currentSCNL, durationHours, intervalMinutes, 2);
            // Realign follows construction so the row times come from the current UTC time before
            // cached rows are loaded into them.
            _model.Realign(DateTime.UtcNow, durationHours, intervalMinutes);

            // Hydrate any cached rows (memory + disk) so reopening / re-config
            // does not re-download data that's already cached.
            HelicorderCache.Load(_model);

            UpdateLiveStatusUI();
            UpdateDataRangeLabel();
            helicorderCanvas.Invalidate();

            // Start historical gap backfill worker
            var localToken = _workerCts.Token;
            // The model is passed as an argument, so if a later rebuild replaces _model this
            // worker keeps writing only into the discarded model; the token also goes to Task.Run,
            // so a cancel before start skips the run.
            _ = Task.Run(() => FetchHistoricalGapsWorkerAsync(_model, localToken), localToken);

            // Start real-time background fetching timer
            _realtimeTimer.Start();
        }

        /// <summary>
        /// Shows the first row's start to the last row's end in the chosen zone and mirrors it in
        /// the window title; when both ends fall on the same date only the end time follows the
        /// dash, e.g. "&lt;date&gt; 02:30 - 14:30 UTC".
        /// </summary>
        private void UpdateDataRangeLabel()
        {
            if (_model == null || _model.Rows.Count == 0)
            {
                lblDataRange.Text = "Range: --";
                Text = "Helicorder";
                return;
            }

            DateTime start = _isLocalTime
                ? _model.Rows[0].StartTimeUtc.ToLocalTime()
                : _model.Rows[0].StartTimeUtc;
            DateTime end = _isLocalTime
                ? _model.Rows[^1].EndTimeUtc.ToLocalTime()
                : _model.Rows[^1].EndTimeUtc;
            // The suffix is a fixed label, while ToLocalTime uses the machine's own time zone.
            string tz = _isLocalTime ? "WIB" : "UTC";

            string rangeText = start.Date == end.Date
                ? $"{start:yyyy-MM-dd HH:mm} - {end:HH:mm} {tz}"
                : $"{start:yyyy-MM-dd HH:mm} - {end:yyyy-MM-dd HH:mm} {tz}";

            lblDataRange.Text = $"Range: {rangeText}";
            string stn = _currentSCNL != null ? $"{_currentSCNL.StationName}.{_currentSCNL.ChannelCode}" : "";
            Text = string.IsNullOrEmpty(stn) ? $"Helicorder [{rangeText}]" : $"Helicorder - {stn} [{rangeText}]";
        }

        /// <summary>
        /// Re-posts itself to the UI thread when called from a worker; BeginInvoke failures, such
        /// as after the handle is gone, are ignored.
        /// </summary>
        private void UpdateLiveStatusUI()
        {
            if (InvokeRequired)
            {
                try { BeginInvoke(new Action(UpdateLiveStatusUI)); } catch { }
                return;
            }

            if (_isLiveMode)
            {
                btnGoLive.Text = "🟢 LIVE";
                btnGoLive.ToolTipText = "Currently tracking real-time data. Scroll UP on canvas to navigate to historical data.";
                btnGoLive.ForeColor = Color.FromArgb(22, 101, 52);
                lblLiveStatus.Text = "🟢 Live (Tracking)";
                lblLiveStatus.ForeColor = Color.FromArgb(22, 101, 52);
            }
            else
            {
                // Age of the anchor: 26.5 h shows "1d 2h ago", 3 h 20 m shows "3h 20m ago", and
                // anything under a minute shows "1m ago".
                var diff = DateTime.UtcNow - _customAnchorUtc;
                string diffStr = diff.TotalHours >= 24 ? $"{(int)diff.TotalDays}d {diff.Hours}h ago" :
                                diff.TotalHours >= 1 ? $"{(int)diff.TotalHours}h {diff.Minutes}m ago" :
                                $"{Math.Max(1, (int)diff.TotalMinutes)}m ago";

                btnGoLive.Text = "⏩ Go Live (-" + diffStr + ")";
                btnGoLive.ToolTipText = $"Helicorder is paused at historical time ({_customAnchorUtc:yyyy-MM-dd HH:mm} UTC). Click to resume real-time Live tracking.";
                btnGoLive.ForeColor = Color.FromArgb(194, 65, 12);
                lblLiveStatus.Text = "⏸ Historical (-" + diffStr + ")";
                lblLiveStatus.ForeColor = Color.FromArgb(194, 65, 12);
            }
        }

        /// <summary>
        /// Index 0 follows the current line length so one notch moves exactly one row, e.g. 60
        /// minutes with 60-minute lines; the other indexes are fixed minute counts up to 1440 (24
        /// h).
        /// </summary>
        private int GetScrollStepMinutes()
        {
            // Line duration (minutes)
            int lineMinutes = cmbInterval.SelectedIndex switch
            {
                0 => 15,
                1 => 30,
                2 => 60,
                _ => 30
            };

            // Scroll step selection
            return cmbScrollStep.SelectedIndex switch
            {
                0 => lineMinutes,
                1 => 15,
                2 => 30,
                3 => 60,
                4 => 120,
                5 => 360,
                6 => 720,
                7 => 1440,
                _ => lineMinutes
            };
        }

        /// <summary>
        /// Moves the anchor one step per event whatever the size of Delta; a positive Delta goes
        /// back in time and leaves Live mode, a negative one moves forward and snaps to live once
        /// it reaches the present.
        /// </summary>
        private void helicorderCanvas_MouseWheel(object sender, MouseEventArgs e)
        {
            if (_model == null || _currentSCNL == null) return;
            if (e.Delta == 0) return;

            int shiftMinutes = GetScrollStepMinutes();

            // Ctrl modifier: x2 multiplier
            if (Control.ModifierKeys.HasFlag(Keys.Control))
            {
                // Example: with 30-minute lines and the "1 Line" step, Ctrl gives 60 minutes per
                // notch.
                shiftMinutes *= 2;
            }

            // In live mode the step starts from now, so the first upward notch lands one step
            // before the current time.
            DateTime now = _isLiveMode ? DateTime.UtcNow : _customAnchorUtc;
            DateTime newAnchor;

            if (e.Delta > 0)
            {
                // Scroll up => Go to past
                newAnchor = now.AddMinutes(-shiftMinutes);
                _isLiveMode = false;
            }
            else
            {
                // Scroll down => Go to future
                newAnchor = now.AddMinutes(shiftMinutes);

                // If reaches or exceeds current real-time thresholds, resume Live Mode
                if (newAnchor >= DateTime.UtcNow)
                {
                    newAnchor = DateTime.UtcNow;
                    _isLiveMode = true;
                }
            }

            // Clamp maximum historic lookback to 30 days
            DateTime maxLookback = DateTime.UtcNow.AddDays(-30);
            // Example: an anchor 29.9 days back plus a 6-hour upward notch is pulled back to
            // exactly 30 days before now.
            if (newAnchor < maxLookback) newAnchor = maxLookback;

            _customAnchorUtc = newAnchor;

            // Repaints at once with cached data and defers the network work to the debounce timer.
            ApplyTimeAnchor(triggerFetch: true);
        }

        /// <summary>
        /// Saves the current rows, realigns the same model to the anchor, reloads cached rows for
        /// the new span, remaps the click highlight, refreshes the labels and repaints; with
        /// triggerFetch it restarts the 350 ms debounce instead of fetching directly.
        /// </summary>
        public void ApplyTimeAnchor(bool triggerFetch = false)
        {
            if (_model == null || _currentSCNL == null) return;

            // Save the rows we are about to leave so returning to this window
            // hydrates them from the cache instead of refetching.
            HelicorderCache.Save(_model);

            int durationHours = cmbDuration.SelectedIndex == 1 ? 24 : 12;
            int intervalMinutes = cmbInterval.SelectedIndex switch
            {
                0 => 15,
                1 => 30,
                2 => 60,
                _ => 30
            };

            // Live mode ignores _customAnchorUtc and aligns to the current time.
            DateTime anchor = _isLiveMode ? DateTime.UtcNow : _customAnchorUtc;
            _model.Realign(anchor, durationHours, intervalMinutes);
            HelicorderCache.Load(_model);

            // Update highlight row mapping if highlight is active
            if (_lastClickRow >= 0)
            {
                // The click time is mapped instead of keeping the row index, because realigning
                // changes which row holds a given time; if the time is no longer in the span, the
                // highlight is dropped.
                var mapped = _model.GetRowAndNormalizedX(_lastClickTimeUtc);
                if (mapped.HasValue)
                {
                    _lastClickRow = mapped.Value.Row;
                    _lastClickNorm = mapped.Value.NormalizedX;
                    UpdateHighlight();
                }
                else
                {
                    ClearHighlight();
                }
            }

            UpdateLiveStatusUI();
            UpdateDataRangeLabel();
            helicorderCanvas.Invalidate();

            if (triggerFetch)
            {
                // Stop followed by Start restarts the interval, so each call pushes the fetch
                // another 350 ms out.
                _scrollDebounceTimer.Stop();
                _scrollDebounceTimer.Start();
            }
        }

        private void ScrollDebounceTimer_Tick(object sender, EventArgs e)
        {
            // Fires once per scroll burst: stops itself so it does not repeat, then replaces the
            // backfill worker for the realigned model.
            _scrollDebounceTimer.Stop();
            if (_model == null || _currentSCNL == null) return;

            _workerCts?.Cancel();
            _workerCts?.Dispose();
            _workerCts = new CancellationTokenSource();
            var token = _workerCts.Token;
            _historyDone = false;   // re-gate realtime until this window's gaps are filled
            // _model is read here on the UI thread and passed in, so the worker keeps this
            // instance even if a later rebuild swaps it.
            _ = Task.Run(() => FetchHistoricalGapsWorkerAsync(_model, token), token);
        }

        /// <summary>
        /// Runs on a pool thread and fills history for the given model. SEEDLink profiles first
        /// copy from the local station buffer and then stream what is still missing. Other profiles
        /// fetch rows from the wave server, newest first, in 10-minute slices. Either path sets
        /// _historyDone and saves the cache only if it was not cancelled; a failed wave server
        /// fetch sets _historyDone too, so realtime fetches still start.
        /// </summary>
        private async Task FetchHistoricalGapsWorkerAsync(HelicorderModel model, CancellationToken token)
        {
            // Check source type of active profile
            if (string.Equals(_mainForm.ApplicationSettings.ActiveProfile?.SourceType, "SEEDLink Server", StringComparison.OrdinalIgnoreCase))
            {
                // SEEDLink flow
                if (_currentSCNL == null) return;

                SafeUpdateStatus("● Checking local buffer...", "Loading available history from local memory buffer...");

                // Step 1: Fill from memory buffer
                var buffer = _mainForm.WaveformPlotForm?.GetStationBuffer(_currentSCNL);
                // The buffer pass runs only when the waveform form holds a non-empty buffer for
                // this station; rows are visited newest first.
                if (buffer != null && buffer.SampleCount > 0)
                {
                    var rows = model.GetRowsSnapshot();
                    long nowMs = new DateTimeOffset(DateTime.UtcNow, TimeSpan.Zero).ToUnixTimeMilliseconds();

                    for (int i = rows.Count - 1; i >= 0; i--)
                    {
                        if (token.IsCancellationRequested) break;

                        var row = rows[i];
                        // Rows starting after now are skipped, and the end is capped at now so the
                        // current row asks only for elapsed time; e.g. a 14:00-14:30 row at 14:12
                        // requests 14:00-14:12.
                        if (row.StartEpochMs > nowMs) continue;

                        double startEpoch = row.StartEpochMs / 1000.0;
                        double endEpoch = Math.Min(row.EndEpochMs, nowMs) / 1000.0;
                        if (endEpoch <= startEpoch) continue;

                        // Checked first, so rows outside the span the buffer holds skip extraction
                        // entirely.
                        if (buffer.HasDataInRange(startEpoch, endEpoch))
                        {
                            var pack = buffer.ExtractTrace2Pack(startEpoch, endEpoch);
                            if (pack != null && pack.data != null && pack.data.Length > 0)
                            {
                                // Packet start seconds become rounded whole milliseconds, the unit
                                // IngestSamples is given on every path here.
                                long startMs = (long)Math.Round(pack.header.starttime * 1000.0);
                                model.IngestSamples(startMs, pack.header.samprate, pack.data);
                            }
                        }
                    }

                    // One repaint after the whole buffer pass rather than one per row.
                    SafeInvalidate();
                }

                // Step 2: Calculate earliest unresolved epoch across all rows
                var snapshot = model.GetRowsSnapshot();
                long nowMsGlobal = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                long earliestGapMs = long.MaxValue;

                foreach (var row in snapshot)
                {
                    if (row.StartEpochMs > nowMsGlobal) continue;
                    // Example: 1300 filled bins out of 1800 gives 0.72, below 0.80, so the row
                    // counts as a gap.
                    int count = row.HasData.Count(x => x);
                    double fillRatio = (double)count / row.BinCount;
                    if (fillRatio < 0.80)
                    {
                        if (row.StartEpochMs < earliestGapMs)
                        {
                            earliestGapMs = row.StartEpochMs;
                        }
                    }
                }

                // earliestGapMs stays long.MaxValue when every past row is at least 80% full,
                // which fails this test and skips the server request.
                if (earliestGapMs < nowMsGlobal && !token.IsCancellationRequested)
                {
                    // Request backfill from SEEDLink Server
                    string host = _mainForm.ApplicationSettings.settingParameters.DataSource.IPAddress;
                    int port = _mainForm.ApplicationSettings.settingParameters.DataSource.Port;

                    DateTime startUtc = DateTimeOffset.FromUnixTimeMilliseconds(earliestGapMs).UtcDateTime;
                    DateTime endUtc = DateTime.UtcNow;

                    SafeUpdateStatus("● Connecting to SEEDLink...", "Requesting history from SEEDLink server...");

                    try
                    {
                        int receivedCount = 0;
                        // The record callback checks the token itself and ingests into the
                        // captured model; the progress callback only repaints and updates the
                        // status text.
                        await SeedLinkClient.FetchHistoryStreamAsync(host, port, _currentSCNL, startUtc, endUtc,
                            (record) =>
                            {
                                if (token.IsCancellationRequested) return;

                                long startMs = (long)Math.Round(record.StartTimeEpoch * 1000.0);
                                model.IngestSamples(startMs, record.SampleRate, record.Samples);
                                receivedCount++;
                            },
                            (count, curTime) =>
                            {
                                SafeInvalidate();
                                SafeUpdateStatus("● Downloading history (SEEDLink)...", $"Loading history: {count} packets ({curTime:yyyy-MM-dd HH:mm:ss} UTC)");
                            },
                            token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancelled
                    }
                    catch (Exception ex)
                    {
                        // Other stream errors are reported but not rethrown, so the run still goes
                        // on to mark history done.
                        SafeUpdateStatus("● SEEDLink history warning", "History stream ended: " + ex.Message);
                    }
                }

                // A cancelled run returns before setting _historyDone, leaving realtime gated
                // until the run that replaced it finishes.
                if (token.IsCancellationRequested) return;

                // We are finished initial load
                _historyDone = true;
                SafeInvalidate();
                HelicorderCache.Save(model);
                SafeUpdateStatus("● Realtime Active", "Realtime streaming active (SEEDLink)");
                return;
            }

            // WaveServer flow
            string Host = _mainForm.ApplicationSettings.settingParameters.DataSource.IPAddress;
            int Port = _mainForm.ApplicationSettings.settingParameters.DataSource.Port;
            try
            {
                SafeUpdateStatus("Connecting to wave server...", "Connecting...");

                // using disposes the connection when the run ends, including when it is cancelled.
                using var client = new WaveServerRealtimeClient();
                bool ok = await client.ConnectAsync(Host, Port, 5000, token).ConfigureAwait(false);
                if (!ok)
                {
                    SafeUpdateStatus("● Wave server unreachable", "Connection failed");
                    // Realtime fetches connect on their own, so they start even without history.
                    if (!token.IsCancellationRequested) _historyDone = true;
                    return;
                }
                SafeUpdateStatus("● Connected to wave server", "Checking history...");

                // Snapshot current rows (rebuilt on config change → the new
                // multi-hour blank span is now visible to this loop's scan)
                var rows = model.GetRowsSnapshot();
                int totalRows = rows.Count;
                DateTime now = DateTime.UtcNow;
                long nowMs = new DateTimeOffset(now, TimeSpan.Zero).ToUnixTimeMilliseconds();

                // Newest row first. A row is skipped once its fill ratio
                // reaches the target, so re-running the backfill does not
                // re-walk history that is already loaded.
                for (int r = totalRows - 1; r >= 0; r--)
                {
                    if (token.IsCancellationRequested) break;

                    var row = rows[r];
                    // Only fetch rows that are in the past (not future rows)
                    if (row.StartEpochMs > nowMs) continue;

                    // Skip rows already filled (≥85% bins have data)
                    {
                        int filled = 0;
                        for (int i = 0; i < row.HasData.Length; i++) if (row.HasData[i]) filled++;
                        double ratio = totalRows > 0 ? (double)filled / row.BinCount : 0;
                        // Example: 1600 of 1800 bins (0.89) skips an older row, while the newest
                        // past row is fetched again whatever its fill.
                        if (ratio >= 0.85 && r != totalRows - 1) continue; // always refresh the newest row
                    }

                    // Step 10 min at a time so each query stays bounded
                    const long stepMs = ChunkMinutes * 60_000L;
                    // rowIndex counts from the newest row, so progress reads Row 1 first; pct is
                    // the share of rows already passed, e.g. the 12th of 24 rows shows 45%.
                    int rowIndex = totalRows - 1 - r;
                    int pct = (int)((rowIndex / (double)totalRows) * 100);

                    SafeUpdateStatus(
                        "● Downloading history...",
                        $"Loading history: {pct}% (Row {rowIndex + 1}/{totalRows})");

                    long cur = row.StartEpochMs;
                    // Slices run forward from the row start; a 30-minute row is requested as 0-10,
                    // 10-20 and 20-30 minutes, and a current row at 14:12 ends with the
                    // 14:10-14:12 slice.
                    long rowEndMs = Math.Min(row.EndEpochMs, nowMs);
                    while (cur < rowEndMs)
                    {
                        if (token.IsCancellationRequested) break;
                        long sliceEnd = Math.Min(cur + stepMs, rowEndMs);
                        // A remainder shorter than one second ends the row instead of being
                        // requested.
                        if (sliceEnd - cur < 1000) break;

                        bool fetched = await FetchRangeAsync(client, model, cur / 1000.0, sliceEnd / 1000.0, token).ConfigureAwait(false);
                        // A failed slice is not retried: the loop reconnects and moves on to the
                        // next slice. If reconnecting fails, the rest of the row is abandoned, and
                        // later rows try again through the same client.
                        if (!fetched)
                        {
                            // Reconnect and continue
                            ok = await client.ConnectAsync(Host, Port, 5000, token).ConfigureAwait(false);
                            if (!ok) break;
                        }

                        cur += stepMs;
                    }

                    // Update UI after each row
                    SafeInvalidate();
                }

                // Cancelled runs return without setting _historyDone or saving, so a superseded
                // model is not written to the cache.
                if (token.IsCancellationRequested) return;

                // Initial history backfill complete: enable (and start) the
                // fast real-time loop so realtime data waits for history.
                _historyDone = true;
                SafeInvalidate();
                HelicorderCache.Save(model);
                SafeUpdateStatus("● Realtime Active", "Realtime streaming active");
            }
            catch (OperationCanceledException)
            {
                // Cancelled by user
            }
            catch (Exception ex)
            {
                SafeUpdateStatus("● Error", "Error: " + ex.Message);
                // Non-cancel errors still release the realtime fetches; a cancelled run leaves the
                // flag to the run that replaced it.
                if (!token.IsCancellationRequested) _historyDone = true;
            }
        }

        /// <summary>
        /// Sends one GETSCNLRAW request for the given epoch range and ingests every parsed packet.
        /// Returns true when the server answers, with or without data, and false on transport or
        /// parse failures or a header with fewer than seven tokens; cancellation is rethrown so
        /// callers stop.
        /// </summary>
        private async Task<bool> FetchRangeAsync(
            WaveServerRealtimeClient client,
            HelicorderModel model,
            double startEpoch,
            double endEpoch,
            CancellationToken token)
        {
            try
            {
                var scnl = model.SCNL;
                // The command is space-separated, so an empty location field would shift every
                // later token; a two-dash placeholder is sent instead.
                string location = string.IsNullOrWhiteSpace(scnl.LocationCode) ? "--" : scnl.LocationCode;
                // Request id is HEL plus the tick count modulo 10,000, e.g. tick 1234567 gives
                // HEL4567; the reply is not checked against it.
                string reqId = "HEL" + (Environment.TickCount % 10_000);

                // Times use three decimals in the invariant culture, so a comma decimal separator
                // from the user's locale cannot enter the command.
                string cmd =
                    $"GETSCNLRAW: {reqId} {scnl.StationName} {scnl.ChannelCode} {scnl.NetworkCode} {location} {startEpoch.ToString("F3", CultureInfo.InvariantCulture)} {endEpoch.ToString("F3", CultureInfo.InvariantCulture)}\n";

                await client.SendAsciiCommandAsync(cmd, token).ConfigureAwait(false);
                string header = await client.ReadAsciiLineAsync(8000, token).ConfigureAwait(false);
                // Token 6 of the reply header is the flag where F means data follows; the last
                // token is the payload length in bytes.
                string[] tok = header.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (tok.Length < 7) return false;

                bool found = tok[6].Equals("F", StringComparison.OrdinalIgnoreCase);
                if (!found) return true; // No data, but command succeeded

                // A missing or non-positive length means there is nothing to read, which still
                // counts as success.
                if (!int.TryParse(tok[^1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int len) || len <= 0)
                    return true;

                // Reads exactly len bytes, so the stream is positioned at the next reply for the
                // following command on this connection.
                byte[] packetBytes = await client.ReadExactBytesAsync(len, 8000, token).ConfigureAwait(false);
                var packets = Trace2Parser.ParsePackets(packetBytes);

                foreach (var pack in packets)
                {
                    if (pack.data == null || pack.data.Length == 0) continue;
                    long startMs = (long)Math.Round(pack.header.starttime * 1000.0);
                    model.IngestSamples(startMs, pack.header.samprate, pack.data);
                }

                return true;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Callable from any thread; BeginInvoke posts the repaint without making the worker wait,
        /// and calls after disposal or before the handle exists are dropped.
        /// </summary>
        private void SafeInvalidate()
        {
            if (IsDisposed || !IsHandleCreated) return;
            try
            {
                BeginInvoke(new Action(() => helicorderCanvas.Invalidate()));
            }
            catch { }
        }

        /// <summary>
        /// One realtime refresh of now-180 s to now+5 s, either from the station buffer (SEEDLink)
        /// or over a fresh wave server connection. Every error is swallowed, and the finally block
        /// releases _rtBusy so the next eligible tick can fetch.
        /// </summary>
        private async Task RealtimeFetchAsync(HelicorderModel model, CancellationToken token)
        {
            try
            {
                if (string.Equals(_mainForm.ApplicationSettings.ActiveProfile?.SourceType, "SEEDLink Server", StringComparison.OrdinalIgnoreCase))
                {
                    // SEEDLink flow: extract from local memory buffer
                    var buffer = _mainForm.WaveformPlotForm?.GetStationBuffer(_currentSCNL);
                    if (buffer != null)
                    {
                        double nowEpoch = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;
                        // The range extends 5 s past the local clock, so samples stamped slightly
                        // after now are included too.
                        var pack = buffer.ExtractTrace2Pack(nowEpoch - RealtimeLookbackSeconds, nowEpoch + 5);
                        if (pack != null && pack.data != null && pack.data.Length > 0)
                        {
                            long startMs = (long)(pack.header.starttime * 1000.0);
                            model.IngestSamples(startMs, pack.header.samprate, pack.data);
                            SafeInvalidate();
                        }
                    }
                    return;
                }

                // WaveServer flow
                string host = _mainForm.ApplicationSettings.settingParameters.DataSource.IPAddress;
                int port = _mainForm.ApplicationSettings.settingParameters.DataSource.Port;

                // A new connection per fetch, disposed when it ends; a failed connect just
                // returns, and the next eligible tick tries again.
                using var client = new WaveServerRealtimeClient();
                bool ok = await client.ConnectAsync(host, port, 4000, token).ConfigureAwait(false);
                if (!ok) return;

                double now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;
                // Re-fetch the last 180 seconds to keep the newest row up to date.
                await FetchRangeAsync(client, model, now - RealtimeLookbackSeconds, now + 5, token).ConfigureAwait(false);
                SafeInvalidate();
            }
            catch
            {
                // Silent catch for background real-time sync loop
            }
            finally
            {
                // Released here rather than in the tick because the fetch outlives the tick; if it
                // stayed 1, no further realtime fetch would ever start.
                Interlocked.Exchange(ref _rtBusy, 0);
            }
        }

        /// <summary>
        /// Uses synchronous Invoke, so the calling worker waits until the labels are set;
        /// exceptions, such as the form closing mid-call, are ignored.
        /// </summary>
        private void SafeUpdateStatus(string status, string progress)
        {
            if (IsDisposed || !IsHandleCreated) return;
            try
            {
                Invoke(new Action(() =>
                {
                    lblStatus.Text = status;
                    lblProgress.Text = progress;
                }));
            }
            catch { }
        }

        // Timer to continuously update real-time tail rows when in Live Mode
        // ------------------------------------------------------------------
        //  Fast real-time loop — offset-only fetch for the tail, last 3 min.
        //  History is owned by the startup backfill, NOT by this timer, so a
        //  slow/stuck history fetch can no longer starve or block realtime.
        // ------------------------------------------------------------------
        private void RealtimeTimer_Tick(object sender, EventArgs e)
        {
            // Runs every second on the UI thread; with no model or station it does nothing, not
            // even repaint.
            if (_model == null || _currentSCNL == null) return;
            DateTime now = DateTime.UtcNow;

            if (_isLiveMode)
            {
                // Once the newest row has ended, roll the model forward so the
                // Live Edge bar keeps advancing.
                if (_model.Rows.Count > 0 && now >= _model.Rows[^1].EndTimeUtc)
                {
                    // Uses the same span and line mapping as RebuildModelAndReload; the existing
                    // model is realigned in place, so the running worker and its token stay
                    // attached, then it is saved and the range label updated.
                    int durationHours = cmbDuration.SelectedIndex == 1 ? 24 : 12;
                    int intervalMinutes = cmbInterval.SelectedIndex switch
                    {
                        0 => 15,
                        1 => 30,
                        2 => 60,
                        _ => 30
                    };
                    _model.Realign(now, durationHours, intervalMinutes);
                    HelicorderCache.Save(_model);
                    UpdateDataRangeLabel();
                }

                // Realtime fetches wait for the initial history backfill to finish;
                // they are rate-limited and guarded against overlap.
                if (_historyDone
                    && (now - _lastRtFetchUtc).TotalSeconds >= RealtimeIntervalSeconds
                    && Interlocked.CompareExchange(ref _rtBusy, 1, 0) == 0)
                {
                    // The timestamp is set when the fetch is launched, so starts are spaced 10 s
                    // apart; e.g. after a start at t=0, the ticks at t=1 through t=9 skip
                    // fetching.
                    _lastRtFetchUtc = now;
                    // Model and token are copied to locals, so the pool task keeps the values from
                    // this tick even if a rebuild replaces them.
                    var model = _model;
                    // With no worker source the fetch runs with a token that never cancels.
                    var token = _workerCts?.Token ?? CancellationToken.None;
                    _ = Task.Run(() => RealtimeFetchAsync(model, token), token);
                }
            }
            else
            {
                // While paused, only the "ago" text is refreshed each second.
                UpdateLiveStatusUI();
            }

            // Repaints every second in both modes, so the live tail and the hover crosshair stay
            // current.
            helicorderCanvas.Invalidate();
        }

        // Cache helper: per-row median baseline + global reference amplitude.
        // Recomputing this O(N) per row on every WM_PAINT would cause visible
        // mouse-hover lag. Cache invalidation is keyed by Model + Version,
        // so any Realign / Ingest bumps Version → next paint rebuilds.
        private void EnsureDisplayStats(List<HelicorderRow> rows)
        {
            if (_model == null) return;
            if (ReferenceEquals(_statsModel, _model)
                && _statsVersion == _model.Version
                && _rowCenters.Length == rows.Count)
                return;

            float[] centers = new float[rows.Count];
            List<float> amplitudes = new List<float>();
            List<float> centerList = new List<float>();
            for (int r = 0; r < rows.Count; r++)
            {
                var row = rows[r];
                centerList.Clear();
                for (int i = 0; i < row.BinCount; i++)
                    if (row.HasData[i])
                        centerList.Add((row.MinValues[i] + row.MaxValues[i]) * 0.5f);

                if (centerList.Count == 0)
                {
                    centers[r] = 0f;
                    continue;
                }
                centerList.Sort();
                // Takes the upper median: sorted midpoints [1, 2, 5, 9] give index 2, i.e. 5; rows
                // without data get 0.
                centers[r] = centerList[centerList.Count / 2];
            }

            for (int r = 0; r < rows.Count; r++)
            {
                var row = rows[r];
                for (int i = 0; i < row.BinCount; i++)
                {
                    if (!row.HasData[i]) continue;
                    // A bin's deviation is the larger distance of its max or min from the row
                    // center; e.g. min -3, max 7 and center 2 give max(5, 5) = 5.
                    amplitudes.Add(Math.Max(Math.Abs(row.MaxValues[i] - centers[r]), Math.Abs(row.MinValues[i] - centers[r])));
                }
            }

            float referenceAmplitude = 1f;
            if (amplitudes.Count > 0)
            {
                amplitudes.Sort();
                // The index is 98% of the count, capped at the last element; e.g. 1000 values pick
                // index 980, so the largest 2% of deviations do not set the scale.
                referenceAmplitude = amplitudes[Math.Min(amplitudes.Count - 1, (int)(amplitudes.Count * 0.98))];
            }

            _rowCenters    = centers;
            // Flooring at 1 stops near-flat data from being magnified without bound and keeps the
            // paint scale finite.
            _refAmplitude  = Math.Max(1f, referenceAmplitude);
            _statsModel    = _model;
            _statsVersion  = _model.Version;
        }

        /// <summary>
        /// Draws the minute grid, row labels (local at left, UTC at right), each row's min/max
        /// envelope per pixel column, then the highlight box and crosshair on top; all layout comes
        /// from the current canvas size and margins on every paint.
        /// </summary>
        private void helicorderCanvas_Paint(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BgColor);

            if (_model == null || _model.Rows.Count == 0)
            {
                using var font = new Font("Segoe UI", 12, FontStyle.Italic);
                using var brush = new SolidBrush(Color.Gray);
                g.DrawString("No data loaded. Select a station above.", font, brush, 100, 100);
                return;
            }

            int w = helicorderCanvas.ClientSize.Width;
            int h = helicorderCanvas.ClientSize.Height;

            int effectiveWidth  = w - MarginLeft - MarginRight;
            int effectiveHeight = h - MarginTop - MarginBottom;

            // When the plot area is this small, nothing is drawn beyond the cleared background.
            if (effectiveWidth <= 10 || effectiveHeight <= 10) return;

            // The snapshot is iterated instead of _model.Rows, and the same list goes to
            // EnsureDisplayStats, so the cached centers line up with the rows being painted.
            var paintRows = _model.GetRowsSnapshot();
            int rowCount = paintRows.Count;
            float rowHeight = (float)effectiveHeight / rowCount;

            using var headerFont = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            using var axisFont   = new Font("Segoe UI", 8.5f, FontStyle.Regular);
            using var dateFont   = new Font("Segoe UI", 7.5f, FontStyle.Bold);
            using var mutedBrush = new SolidBrush(Theme.Muted);
            using var textBrush  = new SolidBrush(Theme.Text);

            using var gridPen     = new Pen(GridLineColor, 1.0f);
            using var basePen     = new Pen(RowBaseLineColor, 1.0f);
            using var evenLinePen = new Pen(TraceEvenColor, 1.0f);
            using var oddLinePen  = new Pen(TraceOddColor, 1.0f);
            using var chipBrush   = new SolidBrush(Color.FromArgb(248, 250, 252));
            using var chipBorder  = new Pen(Color.FromArgb(203, 213, 225), 1.0f);
            using var chipText    = new SolidBrush(Color.FromArgb(30, 41, 59));
            using var dateChip    = new SolidBrush(Color.FromArgb(241, 245, 249));
            using var dateBorder  = new Pen(Color.FromArgb(203, 213, 225), 1.0f);
            using var dateText    = new SolidBrush(Color.FromArgb(71, 85, 105));

            // Draw Time Axis top/bottom headers (tick step depends on line length)
            int step = _model.MinutesPerLine switch { 15 => 1, 30 => 5, 60 => 10, _ => 5 };
            for (int m = 0; m <= _model.MinutesPerLine; m += step)
            {
                // Example: minute 10 of 30 on a 950-pixel plot sits about 316.7 px right of
                // MarginLeft.
                float xPos = MarginLeft + (float)m / _model.MinutesPerLine * effectiveWidth;
                g.DrawLine(gridPen, xPos, MarginTop, xPos, MarginTop + effectiveHeight);

                string label = $"{m}m";
                var sz = g.MeasureString(label, axisFont);
                g.DrawString(label, axisFont, mutedBrush, xPos - sz.Width / 2, MarginTop - sz.Height - 4);
                g.DrawString(label, axisFont, mutedBrush, xPos - sz.Width / 2, MarginTop + effectiveHeight + 4);
            }

            // Top-left corner: Local time header (right aligned to margin).
            var localLabelSz = g.MeasureString("Local", headerFont);
            g.DrawString("Local", headerFont, textBrush, MarginLeft - localLabelSz.Width - 8, MarginTop - localLabelSz.Height - 4);

            // Top-right corner: UTC time header (left aligned to margin).
            g.DrawString("UTC", headerFont, mutedBrush, MarginLeft + effectiveWidth + 8, MarginTop - localLabelSz.Height - 4);

            // Resolve reference amplitude (cached — see EnsureDisplayStats).
            EnsureDisplayStats(paintRows);
            var rowCenters = _rowCenters;
            float refAmplitude = _refAmplitude;

            // Rows are drawn top to bottom in snapshot order; row r occupies MarginTop +
            // r*rowHeight to the next row's top.
            for (int r = 0; r < rowCount; r++)
            {
                var row = paintRows[r];
                float lineY = MarginTop + r * rowHeight;
                // baseY is the vertical middle of the row, where the row's center value is drawn.
                float baseY = MarginTop + r * rowHeight + rowHeight / 2;

                // Check if local date changed
                DateTime localStart = row.StartTimeUtc.ToLocalTime();
                // A date chip appears on the first row and wherever the date differs from the
                // previous row's; local and UTC dates are tested separately because they can
                // change on different rows.
                DateTime localPrev = r > 0 ? paintRows[r - 1].StartTimeUtc.ToLocalTime() : DateTime.MinValue;
                bool isNewLocalDay = r == 0 || localStart.Date != localPrev.Date;

                DateTime utcStart = row.StartTimeUtc;
                DateTime utcPrev = r > 0 ? paintRows[r - 1].StartTimeUtc : DateTime.MinValue;
                bool isNewUtcDay = r == 0 || utcStart.Date != utcPrev.Date;

                // Draw horizontal separator line at the top of the row
                g.DrawLine(gridPen, MarginLeft, lineY, MarginLeft + effectiveWidth, lineY);

                // Draw horizontal row base (zero) guide exactly at baseY
                g.DrawLine(basePen, MarginLeft, baseY, MarginLeft + effectiveWidth, baseY);

                // Left labels (Local)
                string leftLabel = $"{localStart:HH:mm}";
                var leftTSz = g.MeasureString(leftLabel, headerFont);
                float leftXPos = MarginLeft - leftTSz.Width - 8.0f;
                g.DrawString(leftLabel, headerFont, textBrush, leftXPos, baseY - leftTSz.Height / 2);

                // Draw Left Local Date if it's the first row of the day
                if (isNewLocalDay)
                {
                    string dateLabel = $"{localStart:yyyy-MM-dd}";
                    var dateSz = g.MeasureString(dateLabel, dateFont);
                    float dateX = leftXPos - dateSz.Width - 6.0f;
                    g.FillRectangle(chipBrush, dateX - 2, baseY - dateSz.Height / 2 - 1, dateSz.Width + 4, dateSz.Height + 2);
                    g.DrawRectangle(chipBorder, dateX - 2, baseY - dateSz.Height / 2 - 1, dateSz.Width + 4, dateSz.Height + 2);
                    g.DrawString(dateLabel, dateFont, chipText, dateX, baseY - dateSz.Height / 2);
                }

                // Right labels (UTC)
                string rightLabel = $"{utcStart:HH:mm}";
                var rightTSz = g.MeasureString(rightLabel, headerFont);
                float rightXPos = MarginLeft + effectiveWidth + 8.0f;
                g.DrawString(rightLabel, headerFont, mutedBrush, rightXPos, baseY - rightTSz.Height / 2);

                // Draw Right UTC Date if it's the first row of the day
                if (isNewUtcDay)
                {
                    string dateLabel = $"{utcStart:yyyy-MM-dd}";
                    var dateSz = g.MeasureString(dateLabel, dateFont);
                    float dateX = rightXPos + rightTSz.Width + 6.0f;
                    g.FillRectangle(dateChip, dateX - 2, baseY - dateSz.Height / 2 - 1, dateSz.Width + 4, dateSz.Height + 2);
                    g.DrawRectangle(dateBorder, dateX - 2, baseY - dateSz.Height / 2 - 1, dateSz.Width + 4, dateSz.Height + 2);
                    g.DrawString(dateLabel, dateFont, dateText, dateX, baseY - dateSz.Height / 2);
                }

                // Draw seismic trace
                Pen linePen = (r % 2 == 0) ? evenLinePen : oddLinePen;
                int binCount = row.BinCount;
                if (binCount <= 0) continue;

                // The cached center becomes this row's zero line; the length check covers a cache
                // built for a different row count.
                float baseLine = rowCenters.Length > r ? rowCenters[r] : 0f;

                // Default scale: peaks reach about half the row height at 1.0x gain.
                float scale = (rowHeight * 0.45f) * _gainMultiplier / refAmplitude;
                // Deflection is clamped to 1.5 row heights each side, so a large signal spills
                // into neighbouring rows by at most that much.
                float maxDev = rowHeight * 1.5f;

                int pixelCount = Math.Max(1, effectiveWidth);
                for (int x = 0; x < pixelCount; x++)
                {
                    // Column x covers bins from x*binCount/pixelCount up to
                    // (x+1)*binCount/pixelCount, widened to at least one bin; e.g. 1800 bins on
                    // 900 px give two bins per column, while 600 bins on 900 px make some
                    // neighbouring columns share a bin. The long products avoid int overflow.
                    int startBin = (int)((long)x * binCount / pixelCount);
                    int endBin = Math.Min(binCount, Math.Max(startBin + 1, (int)((long)(x + 1) * binCount / pixelCount)));
                    float binMin = float.MaxValue;
                    float binMax = float.MinValue;
                    bool hasBinData = false;

                    for (int bin = startBin; bin < endBin; bin++)
                    {
                        if (!row.HasData[bin]) continue;

                        hasBinData = true;
                        if (row.MinValues[bin] < binMin) binMin = row.MinValues[bin];
                        if (row.MaxValues[bin] > binMax) binMax = row.MaxValues[bin];
                    }

                    // Columns without data are left blank, which is how gaps show on the plot.
                    if (!hasBinData) continue;

                    // The half-pixel offset puts the 1-px line on the center of the pixel column.
                    float px = MarginLeft + x + 0.5f;
                    float y1 = Math.Clamp(baseY - (binMax - baseLine) * scale, baseY - maxDev, baseY + maxDev);
                    float y2 = Math.Clamp(baseY - (binMin - baseLine) * scale, baseY - maxDev, baseY + maxDev);
                    // Spans under 1 px are widened to exactly 1 px around their middle, so flat
                    // stretches still leave a visible mark.
                    if ((y2 - y1) < 1.0f)
                    {
                        float midY = (y1 + y2) / 2.0f;
                        y1 = midY - 0.5f;
                        y2 = midY + 0.5f;
                    }

                    g.DrawLine(linePen, px, y1, px, y2);
                }
            }

            // Draw bottom horizontal boundary line
            g.DrawLine(gridPen, MarginLeft, MarginTop + effectiveHeight, MarginLeft + effectiveWidth, MarginTop + effectiveHeight);

            // Draw Active Highlight Box if present
            if (_activeHighlight.HasValue)
            {
                var hl = _activeHighlight.Value;
                // The row is checked again because the highlight may have been set for a different
                // row count.
                if (hl.Row >= 0 && hl.Row < rowCount)
                {
                    float hlY = MarginTop + hl.Row * rowHeight;
                    // Clamping keeps the box inside the plot when the window is near a row edge or
                    // wider than the row.
                    float x1 = Math.Max(MarginLeft, hl.X1);
                    float x2 = Math.Min(MarginLeft + effectiveWidth, hl.X2);

                    using var hlBrush = new SolidBrush(HighlightBoxColor);
                    using var hlPen = new Pen(HighlightBorderColor, 1.5f);
                    g.FillRectangle(hlBrush, x1, hlY, x2 - x1, rowHeight);
                    g.DrawRectangle(hlPen, x1, hlY, x2 - x1, rowHeight);
                }
            }

            // Draw Hover Guide Crosshair if mouse is over the canvas
            if (_hoverPoint.HasValue)
            {
                var p = _hoverPoint.Value;
                // Drawn only inside the plot, matching the area MouseMove uses to set the point.
                if (p.X >= MarginLeft && p.X <= MarginLeft + effectiveWidth &&
                    p.Y >= MarginTop && p.Y <= MarginTop + effectiveHeight)
                {
                    using var hoverPen = new Pen(HoverCrosshairColor, 1.0f) { DashStyle = DashStyle.Dash };
                    g.DrawLine(hoverPen, MarginLeft, p.Y, MarginLeft + effectiveWidth, p.Y);
                    g.DrawLine(hoverPen, p.X, MarginTop, p.X, MarginTop + effectiveHeight);
                }
            }
        }

        /// <summary>
        /// Maps the pointer to a row and a 0..1 position, asks the model for the time there and
        /// shows it with the row number; outside the plot it clears the crosshair and label. It
        /// repaints on every move, which the cached display stats keep cheap.
        /// </summary>
        private void helicorderCanvas_MouseMove(object sender, MouseEventArgs e)
        {
            if (_model == null || _model.Rows.Count == 0) return;

            int w = helicorderCanvas.ClientSize.Width;
            int h = helicorderCanvas.ClientSize.Height;

            int effectiveWidth  = w - MarginLeft - MarginRight;
            int effectiveHeight = h - MarginTop - MarginBottom;

            if (effectiveWidth <= 0 || effectiveHeight <= 0) return;

            if (e.X >= MarginLeft && e.X <= MarginLeft + effectiveWidth &&
                e.Y >= MarginTop && e.Y <= MarginTop + effectiveHeight)
            {
                _hoverPoint = e.Location;

                float rowHeight = (float)effectiveHeight / _model.Rows.Count;
                // Example: a 480 px plot with 24 rows gives 20 px rows, so Y = MarginTop + 45
                // falls in row 2; the clamp covers the bottom edge, where the offset equals the
                // full height.
                int rowIndex = (int)((e.Y - MarginTop) / rowHeight);
                rowIndex = Math.Clamp(rowIndex, 0, _model.Rows.Count - 1);

                double normX = (double)(e.X - MarginLeft) / effectiveWidth;
                _hoverTimeUtc = _model.GetTimeFromRowAndX(rowIndex, normX);

                if (_hoverTimeUtc.HasValue)
                {
                    DateTime displayTime = _isLocalTime ? _hoverTimeUtc.Value.ToLocalTime() : _hoverTimeUtc.Value;
                    string tz = _isLocalTime ? "WIB" : "UTC";
                    lblHoverTime.Text = $"Cursor: {displayTime:yyyy-MM-dd HH:mm:ss} {tz} (Row {rowIndex + 1}/{_model.Rows.Count})";
                }

                helicorderCanvas.Invalidate();
            }
            else
            {
                _hoverPoint = null;
                _hoverTimeUtc = null;
                lblHoverTime.Text = "Cursor: --";
                helicorderCanvas.Invalidate();
            }
        }

        private void helicorderCanvas_MouseLeave(object sender, EventArgs e)
        {
            _hoverPoint = null;
            _hoverTimeUtc = null;
            lblHoverTime.Text = "Cursor: --";
            helicorderCanvas.Invalidate();
        }

        /// <summary>
        /// A left click turns a plot position into a detail time range, sets the highlight, and
        /// either retargets the existing detail viewer or opens a new one owned by this form.
        /// </summary>
        private void helicorderCanvas_MouseClick(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left || _model == null || _currentSCNL == null) return;

            int w = helicorderCanvas.ClientSize.Width;
            int h = helicorderCanvas.ClientSize.Height;

            int effectiveWidth  = w - MarginLeft - MarginRight;
            int effectiveHeight = h - MarginTop - MarginBottom;

            if (effectiveWidth <= 0 || effectiveHeight <= 0) return;
            if (e.X < MarginLeft || e.X > MarginLeft + effectiveWidth ||
                e.Y < MarginTop || e.Y > MarginTop + effectiveHeight) return;

            float rowHeight = (float)effectiveHeight / _model.Rows.Count;
            int rowIndex = (int)((e.Y - MarginTop) / rowHeight);
            rowIndex = Math.Clamp(rowIndex, 0, _model.Rows.Count - 1);

            double normX = (double)(e.X - MarginLeft) / effectiveWidth;
            // Nothing happens when the model returns no time for the position.
            DateTime? clickedTimeUtc = _model.GetTimeFromRowAndX(rowIndex, normX);
            if (!clickedTimeUtc.HasValue) return;

            // Determine window seconds and start/end
            DateTime start;
            DateTime end;
            DateTime nowUtc = DateTime.UtcNow;

            // Full trace: whole time column (one row = one screen wide).
            if (IsFullTraceWindow && rowIndex >= 0 && rowIndex < _model.Rows.Count)
            {
                var cRow = _model.Rows[rowIndex];
                start = cRow.StartTimeUtc;
                end = cRow.EndTimeUtc > nowUtc ? nowUtc : cRow.EndTimeUtc;
                if (end <= start) end = start.AddSeconds(1);
                // _windowSeconds then holds the row's length, e.g. 1800 for a finished 30-minute
                // row or 720 for a current row 12 minutes in.
                _windowSeconds = Math.Max(1, (int)(end - start).TotalSeconds);
                _lastClickRow = rowIndex;
                _lastClickNorm = 0.5;
                _lastClickTimeUtc = start.AddSeconds(_windowSeconds / 2.0);
            }
            else
            {
                // Otherwise the window is centered on the click and shifted back if it would end
                // in the future; e.g. a 60 s window clicked 10 s before now ends at now and starts
                // 60 s earlier.
                DateTime clickUtc = clickedTimeUtc.Value > nowUtc ? nowUtc : clickedTimeUtc.Value;
                _windowSeconds = GetWindowSeconds(rowIndex);
                start = clickUtc.AddSeconds(-_windowSeconds / 2.0);
                end = start.AddSeconds(_windowSeconds);
                if (end > nowUtc)
                {
                    end = nowUtc;
                    start = end.AddSeconds(-_windowSeconds);
                }

                // Set highlight for single-click selection
                _lastClickRow = rowIndex;
                _lastClickNorm = normX;
                _lastClickTimeUtc = clickUtc;
            }

            UpdateHighlight();

            // Redirect detail viewer (FormWaveDetailViewer) to the clicked SCNL + time block
            string host = _mainForm.ApplicationSettings?.ActiveProfile?.Host ?? _mainForm.ApplicationSettings?.settingParameters.DataSource.IPAddress ?? "localhost";
            int port = _mainForm.ApplicationSettings?.ActiveProfile?.Port ?? _mainForm.ApplicationSettings?.settingParameters.DataSource.Port ?? 16022;

            var capturedScnl = _currentSCNL;

            // Reuse the existing detail viewer whenever its SCNL still matches
            // the helicorder's current station.
            bool reuseExisting =
                _detailViewer != null &&
                !_detailViewer.IsDisposed &&
                _detailScnl != null &&
                string.Equals(_detailScnl.StationName, capturedScnl.StationName, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(_detailScnl.ChannelCode, capturedScnl.ChannelCode, StringComparison.OrdinalIgnoreCase);

            // Reuse keeps the same window and moves it to the new range and the clicked row,
            // instead of closing and reopening it.
            if (reuseExisting)
            {
                _detailViewer.UpdateServerConfig(host, port);
                _detailViewer.UseLocalTime = _isLocalTime;
                _detailViewer.SetTimeRange(start, end);
                AlignDetailViewer(_detailViewer);
                _detailViewer.BringToFront();
                return;
            }

            // CloseDetailViewer clears the click state, so row, position and time are set again
            // and the highlight redrawn before the new viewer opens.
            CloseDetailViewer();
            _lastClickRow = rowIndex;
            _lastClickNorm = IsFullTraceWindow ? 0.5 : normX;
            _lastClickTimeUtc = IsFullTraceWindow ? start.AddSeconds(_windowSeconds / 2.0) : clickedTimeUtc.Value;
            UpdateHighlight();
            var detailForm = new FormWaveDetailViewer(capturedScnl, host, port, start, end, _mainForm.WaveformPlotForm, _isLocalTime);
            // Clears state only if this viewer is still the tracked one; CloseDetailViewer
            // detaches first, so an old viewer closing here leaves the new viewer's highlight
            // intact.
            detailForm.FormClosed += (_, _) =>
            {
                if (ReferenceEquals(_detailViewer, detailForm))
                {
                    _detailViewer = null;
                    _detailScnl = null;
                    ClearHighlight();
                }
            };
            _detailViewer = detailForm;
            _detailScnl = capturedScnl;
            // Aligner supplies absolute screen coordinates while the form is Normal.
            detailForm.StartPosition = FormStartPosition.Manual;
            // Aligned both before and after Show; the second call places it again once the window
            // is showing.
            AlignDetailViewer(detailForm);
            detailForm.Show(this);   // owned, but NOT DialogResult-bound
            AlignDetailViewer(detailForm);
        }

        // Position the detail viewer relative to the clicked row's screen rectangle
        private void AlignDetailViewer(FormWaveDetailViewer viewer)
        {
            if (viewer == null || viewer.IsDisposed) return;

            if (_model == null || _lastClickRow < 0 || _model.Rows.Count == 0)
            {
                // No clicked row — align without a row reference.
                viewer.AlignTo(this, null);
                return;
            }

            int effectiveHeight = helicorderCanvas.ClientSize.Height - MarginTop - MarginBottom;
            if (effectiveHeight <= 0)
            {
                viewer.AlignTo(this, null);
                return;
            }

            float rowHeight = (float)effectiveHeight / _model.Rows.Count;
            int rowTopClient = (int)(MarginTop + (_lastClickRow * rowHeight));
            int rowBottomClient = (int)(MarginTop + ((_lastClickRow + 1) * rowHeight));

            // Canvas occupies the full client area — convert once to screen coords.
            Rectangle rowScreen = helicorderCanvas.RectangleToScreen(
                new Rectangle(0, rowTopClient, helicorderCanvas.ClientSize.Width, Math.Max(1, rowBottomClient - rowTopClient)));
            // True when the row's middle is at or below half the row count; e.g. with 24 rows, row
            // 12 (12.5 ≥ 12) counts as lower and row 11 (11.5) does not.
            bool isLower = (_lastClickRow + 0.5) >= (_model.Rows.Count / 2.0);

            viewer.AlignTo(this, rowScreen, isLower);
        }

        /// <summary>
        /// Index 0 of cmbWindow is the Full Trace entry.
        /// </summary>
        private bool IsFullTraceWindow => cmbWindow.SelectedIndex == 0;

        /// <summary>
        /// Full Trace returns the given row's length, or the line length in seconds when the row is
        /// invalid, or 1800 when no model exists; the other entries map to 30 s through 10 min,
        /// with 60 as the fallback.
        /// </summary>
        private int GetWindowSeconds(int rowIndex = -1)
        {
            // Full trace: the whole time column displayed at once (one row tall).
            if (IsFullTraceWindow)
            {
                if (_model != null && rowIndex >= 0 && rowIndex < _model.Rows.Count)
                {
                    var cRow = _model.Rows[rowIndex];
                    return Math.Max(1, (int)(cRow.EndTimeUtc - cRow.StartTimeUtc).TotalSeconds);
                }
                return _model != null ? _model.MinutesPerLine * 60 : 1800;
            }
            return cmbWindow.SelectedIndex switch
            {
                1 => 30,
                2 => 60,
                3 => 120,
                4 => 300,
                5 => 600,
                _ => 60
            };
        }

        /// <summary>
        /// Turns the click position and window length into absolute pixel X values for paint, so it
        /// has to run again whenever the canvas width, window length or row mapping changes.
        /// </summary>
        private void UpdateHighlight()
        {
            if (_model == null || _lastClickRow < 0) return;

            int w = helicorderCanvas.ClientSize.Width;
            int effectiveWidth = w - MarginLeft - MarginRight;
            if (effectiveWidth <= 0) return;

            if (IsFullTraceWindow)
            {
                _activeHighlight = (_lastClickRow, MarginLeft, MarginLeft + effectiveWidth);
                helicorderCanvas.Invalidate();
                return;
            }

            int minutesPerLine = _model.MinutesPerLine;
            // Example: 60 s on 30-minute lines over 900 px gives 60/1800*900 = 30 px, split 15 px
            // each side of the click.
            float windowWidthPixels = (float)(_windowSeconds / (minutesPerLine * 60.0)) * effectiveWidth;

            float halfWidth = windowWidthPixels / 2.0f;
            float centerPixel = MarginLeft + (float)(_lastClickNorm * effectiveWidth);

            float x1 = centerPixel - halfWidth;
            float x2 = centerPixel + halfWidth;

            _activeHighlight = (_lastClickRow, x1, x2);
            helicorderCanvas.Invalidate();
        }

        /// <summary>
        /// Also resets _lastClickRow to -1, which stops ApplyTimeAnchor and AlignDetailViewer from
        /// using the old row; the repaint is skipped once the form is disposed, e.g. when a
        /// viewer's FormClosed runs during shutdown.
        /// </summary>
        private void ClearHighlight()
        {
            _activeHighlight = null;
            _lastClickRow = -1;
            if (!IsDisposed)
            {
                helicorderCanvas.Invalidate();
            }
        }

        /// <summary>
        /// Recomputes the window length and, if a detail viewer is open, moves it to the new range
        /// around the last click; LoadHelicorderSettings also raises this handler, before any
        /// viewer exists.
        /// </summary>
        private void cmbWindow_SelectedIndexChanged(object sender, EventArgs e)
        {
            _windowSeconds = GetWindowSeconds(_lastClickRow);
            SaveHelicorderSettings();

            if (_detailViewer != null && !_detailViewer.IsDisposed)
            {
                UpdateHighlight();

                DateTime nowUtc = DateTime.UtcNow;

                // Full trace: detail viewer shows the whole clicked time column.
                if (IsFullTraceWindow && _lastClickRow >= 0 && _model != null && _lastClickRow < _model.Rows.Count)
                {
                    var cRow = _model.Rows[_lastClickRow];
                    DateTime fEnd = cRow.EndTimeUtc > nowUtc ? nowUtc : cRow.EndTimeUtc;
                    if (fEnd <= cRow.StartTimeUtc) fEnd = cRow.StartTimeUtc.AddSeconds(1);
                    _detailViewer.SetTimeRange(cRow.StartTimeUtc, fEnd);
                    return;
                }

                // default means no click time is recorded, so the viewer only receives the new
                // length.
                if (_lastClickTimeUtc != default)
                {
                    DateTime start = _lastClickTimeUtc.AddSeconds(-_windowSeconds / 2.0);
                    DateTime end = start.AddSeconds(_windowSeconds);
                    if (end > nowUtc)
                    {
                        end = nowUtc;
                        start = end.AddSeconds(-_windowSeconds);
                    }
                    _detailViewer.SetTimeRange(start, end);
                }
                else
                {
                    _detailViewer.SetWindowSeconds(_windowSeconds);
                }
            }
        }

        /// <summary>
        /// Wired to both LocationChanged and SizeChanged so the viewer follows this window; a null
        /// viewer returns at once.
        /// </summary>
        private void FormHelicorderPlot_Moved(object sender, EventArgs e) => AlignDetailViewer(_detailViewer);

        /// <summary>
        /// Closes the tracked viewer and clears the click state; with no open viewer it only clears
        /// the state.
        /// </summary>
        private void CloseDetailViewer()
        {
            // Detach first so the FormClosed handler sees a different viewer
            // and leaves the state alone.
            var dv = _detailViewer;
            _detailViewer = null;
            _detailScnl = null;
            ClearHighlight();
            if (dv != null && !dv.IsDisposed)
            {
                try { dv.Close(); } catch { /* caller may already be shutting down */ }
            }
        }

        /// <summary>
        /// Highlight pixels depend on the canvas width, so they are recomputed before the repaint.
        /// </summary>
        private void helicorderCanvas_Resize(object sender, EventArgs e)
        {
            if (_activeHighlight.HasValue)
            {
                UpdateHighlight();
            }
            helicorderCanvas.Invalidate();
        }

        /// <summary>
        /// On a user close, stores the bounds, window state and hidden flag and writes them out;
        /// that block is skipped for application-exit, owner and shutdown closes. In every case it
        /// then stops the worker and timers and saves the model to the cache.
        /// </summary>
        private void FormHelicorderPlot_FormClosing(object sender, FormClosingEventArgs e)
        {
            SaveHelicorderSettings();

            if (!(_mainForm.IsExiting ||
                  e.CloseReason == CloseReason.ApplicationExitCall ||
                  e.CloseReason == CloseReason.FormOwnerClosing ||
                  e.CloseReason == CloseReason.WindowsShutDown))
            {
                try
                {
                    var pos = _mainForm.ApplicationSettings.FormPosition;
                    // RestoreBounds gives the normal-size rectangle while maximized or minimized,
                    // so the stored size is the restored one.
                    Rectangle r = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;

                    pos.Helicorder.Left   = r.Left;
                    pos.Helicorder.Top    = r.Top;
                    pos.Helicorder.Width  = r.Width;
                    pos.Helicorder.Height = r.Height;
                    pos.Helicorder.WindowState = WindowState == FormWindowState.Maximized ? "Maximized" : "Normal";
                    pos.Helicorder.Visible = false;

                    SaveHelicorderSettings();
                    _mainForm.ApplicationSettings.WriteUIPosition(pos);
                }
                catch { }
            }

            // The worker is cancelled and the timers stopped before the final save, so no new
            // fetches are started.
            _workerCts?.Cancel();
            _workerCts?.Dispose();
            _workerCts = null;
            _realtimeTimer.Stop();
            _realtimeTimer.Dispose();
            _scrollDebounceTimer.Stop();
            _scrollDebounceTimer.Dispose();

            // Flush any open segments to the disk cache so the next session reloads instantly.
            if (_model != null) HelicorderCache.Save(_model);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates and wires all controls; each default SelectedIndex is set before its handler is
        /// attached, so setting the defaults (12 h, 30-minute lines, 1.0x, UTC, 1 min, 1 Line)
        /// raises no handler.
        /// </summary>
        private void InitializeComponent()
        {
            topToolbar = new ToolStrip();
            lblStationLabel = new ToolStripLabel();
            cmbStation = new ToolStripComboBox();
            sep1 = new ToolStripSeparator();
            lblDuration = new ToolStripLabel();
            cmbDuration = new ToolStripComboBox();
            sep2 = new ToolStripSeparator();
            lblInterval = new ToolStripLabel();
            cmbInterval = new ToolStripComboBox();
            sep3 = new ToolStripSeparator();
            lblGain = new ToolStripLabel();
            cmbGain = new ToolStripComboBox();
            sep4 = new ToolStripSeparator();
            lblTimeMode = new ToolStripLabel();
            cmbTimeMode = new ToolStripComboBox();
            sep5 = new ToolStripSeparator();
            lblWindow = new ToolStripLabel();
            cmbWindow = new ToolStripComboBox();
            sep7 = new ToolStripSeparator();
            lblScrollStep = new ToolStripLabel();
            cmbScrollStep = new ToolStripComboBox();
            btnGoLive = new ToolStripButton();
            sep8 = new ToolStripSeparator();
            btnRefresh = new ToolStripButton();
            btnClearCache = new ToolStripButton();
            sep6 = new ToolStripSeparator();
            lblProgress = new ToolStripLabel();
            helicorderCanvas = new DoubleBufferedPanel();
            statusStrip1 = new StatusStrip();
            lblStatus = new ToolStripStatusLabel();
            lblHoverTime = new ToolStripStatusLabel();
            lblDataRange = new ToolStripStatusLabel();
            lblLiveStatus = new ToolStripStatusLabel();
            statusSpring = new ToolStripStatusLabel();
            lblHint = new ToolStripStatusLabel();
            topToolbar.SuspendLayout();
            statusStrip1.SuspendLayout();
            SuspendLayout();
            //
            // topToolbar
            //
            topToolbar.GripStyle = ToolStripGripStyle.Hidden;
            topToolbar.RenderMode = ToolStripRenderMode.Professional;
            topToolbar.Items.AddRange(new ToolStripItem[]
            {
                lblStationLabel, cmbStation, sep1, lblDuration, cmbDuration, sep2,
                lblInterval, cmbInterval, sep3, lblGain, cmbGain, sep4,
                lblTimeMode, cmbTimeMode, sep5, lblWindow, cmbWindow, sep7,
                lblScrollStep, cmbScrollStep, btnGoLive, sep8, btnRefresh, btnClearCache, sep6, lblProgress
            });
            topToolbar.Location = new Point(0, 0);
            topToolbar.Name = "topToolbar";
            topToolbar.Size = new Size(1180, 31);
            topToolbar.TabIndex = 0;
            //
            // lblStationLabel
            //
            lblStationLabel.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            lblStationLabel.Name = "lblStationLabel";
            lblStationLabel.Text = "Station:";
            //
            // cmbStation
            //
            cmbStation.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbStation.Name = "cmbStation";
            cmbStation.Size = new Size(180, 25);
            cmbStation.SelectedIndexChanged += cmbStation_SelectedIndexChanged;
            //
            // lblDuration
            //
            lblDuration.Name = "lblDuration";
            lblDuration.Text = "Span:";
            //
            // cmbDuration
            //
            cmbDuration.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbDuration.Items.AddRange(new object[] { "12 Hours", "24 Hours" });
            cmbDuration.SelectedIndex = 0;
            cmbDuration.Size = new Size(100, 25);
            cmbDuration.SelectedIndexChanged += cmbConfig_SelectedIndexChanged;
            //
            // lblInterval
            //
            lblInterval.Name = "lblInterval";
            lblInterval.Text = "Line:";
            //
            // cmbInterval
            //
            cmbInterval.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbInterval.Items.AddRange(new object[] { "15 Minutes", "30 Minutes", "60 Minutes" });
            cmbInterval.SelectedIndex = 1;
            cmbInterval.Size = new Size(110, 25);
            cmbInterval.SelectedIndexChanged += cmbConfig_SelectedIndexChanged;
            //
            // lblGain
            //
            lblGain.Name = "lblGain";
            lblGain.Text = "Gain:";
            //
            // cmbGain
            //
            cmbGain.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbGain.Items.AddRange(new object[] { "0.5x", "1.0x", "2.0x", "5.0x", "10.0x", "20.0x", "Auto" });
            cmbGain.SelectedIndex = 1;
            cmbGain.Size = new Size(80, 25);
            cmbGain.SelectedIndexChanged += cmbGain_SelectedIndexChanged;
            //
            // lblTimeMode
            //
            lblTimeMode.Name = "lblTimeMode";
            lblTimeMode.Text = "Time:";
            //
            // cmbTimeMode
            //
            cmbTimeMode.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbTimeMode.Items.AddRange(new object[] { "UTC", "Local (WIB)" });
            cmbTimeMode.SelectedIndex = 0;
            cmbTimeMode.Size = new Size(95, 25);
            cmbTimeMode.SelectedIndexChanged += cmbTimeMode_SelectedIndexChanged;
            //
            // lblWindow
            //
            lblWindow.Name = "lblWindow";
            lblWindow.Text = "Window:";
            lblWindow.ToolTipText = "Length of the detail trace window when clicking the helicorder";
            //
            // cmbWindow
            //
            cmbWindow.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbWindow.Items.AddRange(new object[] { "Full Trace", "30 s", "1 min", "2 min", "5 min", "10 min" });
            cmbWindow.SelectedIndex = 2;
            cmbWindow.Size = new Size(88, 25);
            cmbWindow.SelectedIndexChanged += cmbWindow_SelectedIndexChanged;
            //
            // lblScrollStep
            //
            lblScrollStep.Name = "lblScrollStep";
            lblScrollStep.Text = "Step:";
            lblScrollStep.ToolTipText = "Time shift per mouse scroll. Scroll UP on canvas to navigate to the past; scroll DOWN to advance.";
            //
            // cmbScrollStep
            //
            cmbScrollStep.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbScrollStep.Items.AddRange(new object[] { "1 Line", "15 Minutes", "30 Minutes", "1 Hour", "2 Hours", "6 Hours", "12 Hours", "24 Hours" });
            cmbScrollStep.SelectedIndex = 0;
            cmbScrollStep.Size = new Size(95, 25);
            cmbScrollStep.ToolTipText = "Time shift per mouse wheel notch. (Hold Ctrl to double the step)";
            cmbScrollStep.SelectedIndexChanged += cmbScrollStep_SelectedIndexChanged;
            //
            // btnGoLive
            //
            btnGoLive.Name = "btnGoLive";
            btnGoLive.Text = "🟢 LIVE";
            btnGoLive.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            btnGoLive.ForeColor = Color.FromArgb(22, 101, 52);
            btnGoLive.ToolTipText = "Currently tracking real-time data. Scroll up on canvas to navigate to historical data.";
            btnGoLive.Click += btnGoLive_Click;
            //
            // btnRefresh
            //
            btnRefresh.Text = "🔄 Refresh";
            btnRefresh.Click += btnRefresh_Click;
            //
            // btnClearCache
            //
            btnClearCache.Name = "btnClearCache";
            btnClearCache.Text = "🗑 Clear Cache";
            btnClearCache.ToolTipText = "Delete cached helicorder data (memory and disk) and reload from the wave server";
            btnClearCache.Click += btnClearCache_Click;
            //
            // lblProgress
            //
            lblProgress.Font = new Font("Segoe UI", 8.5f, FontStyle.Italic);
            lblProgress.ForeColor = Color.FromArgb(75, 85, 99);
            lblProgress.Text = "Ready";
            //
            // helicorderCanvas
            //
            helicorderCanvas.Dock = DockStyle.Fill;
            helicorderCanvas.Location = new Point(0, 31);
            helicorderCanvas.Name = "helicorderCanvas";
            helicorderCanvas.Size = new Size(1180, 680);
            helicorderCanvas.TabIndex = 1;
            helicorderCanvas.Paint += helicorderCanvas_Paint;
            helicorderCanvas.MouseMove += helicorderCanvas_MouseMove;
            helicorderCanvas.MouseLeave += helicorderCanvas_MouseLeave;
            helicorderCanvas.MouseClick += helicorderCanvas_MouseClick;
            helicorderCanvas.MouseWheel += helicorderCanvas_MouseWheel;
            helicorderCanvas.Resize += helicorderCanvas_Resize;
            //
            // statusStrip1
            //
            statusStrip1.Items.AddRange(new ToolStripItem[] { lblStatus, lblHoverTime, lblDataRange, lblLiveStatus, statusSpring, lblHint });
            statusStrip1.Location = new Point(0, 711);
            statusStrip1.Name = "statusStrip1";
            statusStrip1.Size = new Size(1180, 24);
            statusStrip1.TabIndex = 2;
            //
            // lblStatus
            //
            lblStatus.Name = "lblStatus";
            lblStatus.Text = "● Ready";
            lblStatus.BorderSides = ToolStripStatusLabelBorderSides.Right;
            //
            // lblHoverTime
            //
            lblHoverTime.Name = "lblHoverTime";
            lblHoverTime.Text = "Cursor: --";
            lblHoverTime.BorderSides = ToolStripStatusLabelBorderSides.Right;
            //
            // lblDataRange
            //
            lblDataRange.Name = "lblDataRange";
            lblDataRange.Text = "Range: --";
            lblDataRange.BorderSides = ToolStripStatusLabelBorderSides.Right;
            //
            // lblLiveStatus
            //
            lblLiveStatus.Name = "lblLiveStatus";
            lblLiveStatus.Text = "🟢 Live (Tracking)";
            lblLiveStatus.BorderSides = ToolStripStatusLabelBorderSides.Right;
            lblLiveStatus.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            lblLiveStatus.ForeColor = Color.FromArgb(22, 101, 52);
            //
            // statusSpring
            //
            statusSpring.Name = "statusSpring";
            statusSpring.Spring = true;
            //
            // lblHint
            //
            lblHint.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            lblHint.ForeColor = Color.FromArgb(180, 83, 9);
            lblHint.Text = "💡 Click on a trace to open Waveform Detail";
            //
            // FormHelicorderPlot
            //
            AutoScaleDimensions = new SizeF(7f, 15f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(1180, 735);
            Controls.Add(helicorderCanvas);
            Controls.Add(topToolbar);
            Controls.Add(statusStrip1);
            Font = new Font("Segoe UI", 9f);
            Name = "FormHelicorderPlot";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Helicorder";
            FormClosing += FormHelicorderPlot_FormClosing;
            LocationChanged += FormHelicorderPlot_Moved;
            SizeChanged += FormHelicorderPlot_Moved;
            topToolbar.ResumeLayout(false);
            topToolbar.PerformLayout();
            statusStrip1.ResumeLayout(false);
            statusStrip1.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
