/*
 * Shows one station channel's seismogram over a chosen UTC window in a pop-out form, as a time
 * series, a spectrogram or an FFT amplitude spectrum. LoadWaveformDataAsync takes the window from
 * the owning form's rolling buffer, a SEEDLink server or a wave server, and splits the samples
 * into gap-free WaveSegment runs. RefreshPlotData filters and scales those runs and joins them
 * with NaN breaks into shared arrays. The three Render methods draw those arrays for the current
 * mode, while FitAxes and FitYToVisibleX set the view. Unit scaling comes from the optional source
 * form and is applied again whenever that form raises UnitCalibrationChanged, and each new load
 * cancels the previous one through a shared token source.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using MathNet.Numerics;
using MathNet.Numerics.IntegralTransforms;
using BelriFen.Model;
using ScottPlot;
using ScottPlot.Plottable;

namespace BelriFen
{
    /// <summary>
    /// Detailed seismogram viewer popped out from a Wave Form tile.
    /// Supports a configurable time window, independent server connection,
    /// filter controls, zoom, and interactive P/S pickers.
    /// </summary>
    public class FormWaveDetailViewer : Form
    {
        /// <summary>
        /// Identifies the channel shown; its four codes build the station label, the window title,
        /// the scale-factor key and the server request.
        /// </summary>
        private readonly EarthwormSCNL _scnl;
        /// <summary>
        /// Host and port are used only when the local buffer cannot cover the window;
        /// UpdateServerConfig may change them for later loads.
        /// </summary>
        private string _serverHost;
        private int _serverPort;
        /// <summary>
        /// Midpoint kept so SetWindowSeconds can resize around it; it is recomputed from the start
        /// whenever the range changes.
        /// </summary>
        private DateTime _centerTimeUtc;
        private DateTime _windowStartUtc;
        private DateTime _windowEndUtc;
        /// <summary>
        /// Window length in whole seconds, never below 1, rounded from the difference between start
        /// and end.
        /// </summary>
        private int _windowSeconds = 120;

        /// <summary>
        /// Set while FitYToVisibleX changes the axes, so formsPlot1_AxesChanged ignores those
        /// changes instead of fitting again.
        /// </summary>
        private bool _fittingY;

        /// <summary>
        /// The current waveform plottable; it is null in the other view modes and after a range
        /// change or clear.
        /// </summary>
        private ScottPlot.Plottable.ScatterPlot _waveformPlot;
        private VLine? _lineP;
        private VLine? _lineS;
        /// <summary>
        /// Picked arrival times, always held in UTC; they outlive re-renders so RenderWaveformPlot
        /// can redraw the lines after a filter or mode change.
        /// </summary>
        private DateTime? _pPickTime;
        private DateTime? _sPickTime;
        /// <summary>
        /// Gap-free runs of samples from the last load, in time order; RefreshPlotData rebuilds
        /// everything shown from these.
        /// </summary>
        private List<WaveSegment> _segments = new();
        /// <summary>
        /// Parallel arrays of equal length: x positions in OA days already shifted to the display
        /// time zone, raw counts, and filtered, unit-scaled values. One NaN entry sits between
        /// consecutive segments.
        /// </summary>
        private double[] _rawOADates = Array.Empty<double>();
        private double[] _rawCounts = Array.Empty<double>();
        private double[] _displayData = Array.Empty<double>();
        /// <summary>
        /// Taken from the first packet of each load; it also sets the Nyquist limit that the filter
        /// corners are checked against.
        /// </summary>
        private double _sampleRate = 100;
        /// <summary>
        /// Replaced at the start of every load and cancelled on close, so a stale request stops
        /// touching the form.
        /// </summary>
        private CancellationTokenSource? _loadCts;
        /// <summary>
        /// Optional owning plot form that supplies the amplitude unit, the per-station scale
        /// factors and the rolling buffer.
        /// </summary>
        private readonly FormWaveformPlot? _unitSource;

        // View mode controls
        private ToolStripDropDownButton btnViewMode = new();
        /// <summary>
        /// These menu items are replaced with new, wired instances in SetupViewModeControls.
        /// </summary>
        private ToolStripMenuItem mnuViewWaveform = new();
        private ToolStripMenuItem mnuViewSpectrogram = new();
        private ToolStripMenuItem mnuViewFft = new();
        /// <summary>
        /// Starts in Waveform; SetViewMode returns early when asked for the mode already shown.
        /// </summary>
        private DetailViewMode _currentViewMode = DetailViewMode.Waveform;

        // Params for STFT
        private int _specNfft = 256;
        /// <summary>
        /// Spectrogram settings changed from the plot context menu; the dB limits apply only when
        /// automatic scaling is off.
        /// </summary>
        private string _specColormap = "Turbo";
        private bool _specAutoScale = true;
        private double _specMinDb = -40.0;
        private double _specMaxDb = 20.0;

        // Params for FFT
        private int _fftNfft = 1024;
        /// <summary>
        /// FFT display option toggled from the context menu; FitAxes also reads it to choose the x
        /// range.
        /// </summary>
        private bool _fftLogScale = false;
        /// <summary>
        /// When true, every x coordinate is shifted by the local UTC offset at the window start and
        /// times are labelled WIB.
        /// </summary>
        private bool _useLocalTime = false;

        /// <summary>
        /// Created in SetupViewModeControls rather than in InitializeComponent.
        /// </summary>
        private ToolStripButton btnTimeMode;

        private System.ComponentModel.IContainer components = null;
        private ToolStrip topToolbar;
        private ToolStripLabel lblStation;
        private ToolStripSeparator sep1;
        private ToolStripLabel lblFilter;
        private ToolStripComboBox cmbFilter;
        private ToolStripLabel lblFcLow;
        private ToolStripTextBox txtFcLow;
        private ToolStripLabel lblFcHigh;
        private ToolStripTextBox txtFcHigh;
        private ToolStripSeparator sep3;
        private ToolStripButton btnPickP;
        private ToolStripButton btnPickS;
        private ToolStripButton btnClearPicks;
        private ToolStripSeparator sep4;
        private ToolStripButton btnResetZoom;
        private ScottPlot.FormsPlot formsPlot1;
        private StatusStrip statusStrip1;
        private ToolStripStatusLabel lblCursor;
        private ToolStripStatusLabel lblPTime;
        private ToolStripStatusLabel lblSTime;
        private ToolStripStatusLabel lblTsMinusTp;
        private ToolStripStatusLabel lblDistance;
        private ToolStripStatusLabel statusSpring;
        private ToolStripStatusLabel lblPeakToPeak;
        private ToolStripStatusLabel lblSampleRate;

        /// <summary>
        /// Takes the window as UTC start and end, derives its length and center, adds the extra
        /// toolbar items and plot settings, subscribes to the source form's calibration changes,
        /// and starts the first load without awaiting it. The icon is copied from the main form,
        /// else from the source form, else from the executable, and any failure there is ignored.
        /// </summary>
        public FormWaveDetailViewer(EarthwormSCNL scnl, string serverHost, int serverPort, DateTime windowStartUtc, DateTime windowEndUtc, FormWaveformPlot? unitSource = null, bool useLocalTime = false)
        {
            InitializeComponent();

            try
            {
                var mainForm = Application.OpenForms.OfType<MainForm>().FirstOrDefault();
                if (mainForm?.Icon != null)
                {
                    this.Icon = mainForm.Icon;
                }
                else if (unitSource?.Icon != null)
                {
                    this.Icon = unitSource.Icon;
                }
                else
                {
                    this.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
                }
            }
            catch { }

            _unitSource = unitSource;
            _scnl = scnl;
            _serverHost = serverHost;
            _serverPort = serverPort;
            _windowStartUtc = windowStartUtc;
            _windowEndUtc = windowEndUtc;
            // Rounded to whole seconds with a floor of 1: a 119.6 s span gives 120, and equal
            // start and end give 1.
            _windowSeconds = (int)Math.Max(1, Math.Round((_windowEndUtc - _windowStartUtc).TotalSeconds));
            // With a start of 12:00:00 and 120 s, the center is 12:01:00.
            _centerTimeUtc = _windowStartUtc.AddSeconds(_windowSeconds / 2.0);

            _useLocalTime = useLocalTime;

            // Shown as Station.Channel.Network.Location.
            lblStation.Text = $"{_scnl.StationName}.{_scnl.ChannelCode}.{_scnl.NetworkCode}.{_scnl.LocationCode}";
            UpdateWindowTitle();

            // Must run before the time button text is set below, because that button is created
            // here.
            SetupViewModeControls();

            if (btnTimeMode != null)
            {
                btnTimeMode.Text = _useLocalTime ? "🕒 WIB" : "🕒 UTC";
                btnTimeMode.ToolTipText = _useLocalTime ? "Displaying Local Time (WIB). Click to switch to UTC." : "Displaying UTC. Click to switch to Local Time (WIB).";
            }

            // Theme and plot configuration come before the load, so the first render uses them.
            ApplyThemeStyles();
            ConfigurePlot();

            if (_unitSource != null)
            {
                _unitSource.UnitCalibrationChanged += UnitSource_UnitCalibrationChanged;
            }

            // Closing cancels any pending load and unsubscribes, so the source form no longer
            // calls into this closed form.
            FormClosed += (_, _) =>
            {
                _loadCts?.Cancel();
                _loadCts?.Dispose();
                _loadCts = null;
                if (_unitSource != null)
                {
                    _unitSource.UnitCalibrationChanged -= UnitSource_UnitCalibrationChanged;
                }
            };

            UpdatePlotUnitLabel();
            UpdateFilterControls();
            // The task is discarded because LoadWaveformDataAsync catches its own errors and shows
            // them on the status bar.
            _ = LoadWaveformDataAsync();
        }

        // Alternate ctor using a center-time + fixed window length (defaults to 120 seconds).
        public FormWaveDetailViewer(EarthwormSCNL scnl, string serverHost, int serverPort, DateTime centerTimeUtc, int windowSeconds = 120, FormWaveformPlot? unitSource = null, bool useLocalTime = false)
            : this(scnl, serverHost, serverPort, centerTimeUtc.AddSeconds(-windowSeconds / 2.0), centerTimeUtc.AddSeconds(windowSeconds / 2.0), unitSource, useLocalTime)
        {
        }

        public int WindowSeconds => _windowSeconds;
        public DateTime WindowStartUtc => _windowStartUtc;
        public DateTime WindowEndUtc => _windowEndUtc;
        public DetailViewMode CurrentViewMode => _currentViewMode;
        /// <summary>
        /// Changing the mode redraws from the stored segments, because the x positions in the
        /// arrays depend on the offset, and then refits the full window. Setting the same value
        /// does nothing.
        /// </summary>
        public bool UseLocalTime
        {
            get => _useLocalTime;
            set
            {
                if (_useLocalTime != value)
                {
                    _useLocalTime = value;
                    if (btnTimeMode != null)
                    {
                        btnTimeMode.Text = _useLocalTime ? "🕒 WIB" : "🕒 UTC";
                        btnTimeMode.ToolTipText = _useLocalTime ? "Displaying Local Time (WIB). Click to switch to UTC." : "Displaying UTC. Click to switch to Local Time (WIB).";
                    }
                    UpdateWindowTitle();
                    RefreshPlotData(true);
                    FitAxes(render: true);
                }
            }
        }

        /// <summary>
        /// Only stores the new address; the next load uses it, and a load in progress does not
        /// restart.
        /// </summary>
        public void UpdateServerConfig(string host, int port)
        {
            _serverHost = host;
            _serverPort = port;
        }

        /// <summary>
        /// Adds the view-mode drop-down and the UTC/WIB toggle after the toolbar items built in
        /// InitializeComponent. Each menu item calls SetViewMode, and the toggle flips
        /// UseLocalTime.
        /// </summary>
        private void SetupViewModeControls()
        {
            btnViewMode.Text = "📈 Waveform";
            btnViewMode.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);

            mnuViewWaveform = new ToolStripMenuItem("📈 Waveform (Time Series)", null, (_, _) => SetViewMode(DetailViewMode.Waveform)) { Checked = true };
            mnuViewSpectrogram = new ToolStripMenuItem("🌈 Spectrogram (Time-Frequency)", null, (_, _) => SetViewMode(DetailViewMode.Spectrogram));
            mnuViewFft = new ToolStripMenuItem("📊 FFT Spectrum (Frequency Domain)", null, (_, _) => SetViewMode(DetailViewMode.FFT));

            btnViewMode.DropDownItems.AddRange(new ToolStripItem[] { mnuViewWaveform, mnuViewSpectrogram, mnuViewFft });

            btnTimeMode = new ToolStripButton();
            btnTimeMode.Text = _useLocalTime ? "🕒 WIB" : "🕒 UTC";
            btnTimeMode.ToolTipText = "Toggle Time Display (UTC / Local WIB)";
            btnTimeMode.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
            btnTimeMode.Click += (_, _) =>
            {
                UseLocalTime = !UseLocalTime;
            };

            topToolbar.Items.Add(new ToolStripSeparator());
            topToolbar.Items.Add(btnViewMode);
            topToolbar.Items.Add(new ToolStripSeparator());
            topToolbar.Items.Add(btnTimeMode);
        }

        /// <summary>
        /// Switches between time series, spectrogram and FFT and keeps the menu checks and button
        /// text in step. It then rebuilds the plot from the stored segments and fits the axes for
        /// the new mode.
        /// </summary>
        public void SetViewMode(DetailViewMode mode)
        {
            if (_currentViewMode == mode) return;
            _currentViewMode = mode;

            mnuViewWaveform.Checked = mode == DetailViewMode.Waveform;
            mnuViewSpectrogram.Checked = mode == DetailViewMode.Spectrogram;
            mnuViewFft.Checked = mode == DetailViewMode.FFT;

            btnViewMode.Text = mode switch
            {
                DetailViewMode.Spectrogram => "🌈 Spectrogram",
                DetailViewMode.FFT => "📊 FFT Spectrum",
                _ => "📈 Waveform"
            };

            // Picking works only on the time series, so its buttons are disabled in the frequency
            // views.
            bool isWaveform = mode == DetailViewMode.Waveform;
            btnPickP.Enabled = isWaveform;
            btnPickS.Enabled = isWaveform;
            btnClearPicks.Enabled = isWaveform;

            RefreshPlotData(true);
            FitAxes(render: true);
        }

        /// <summary>
        /// The end shows only its clock time, so a window that crosses midnight shows only the
        /// start date.
        /// </summary>
        private void UpdateWindowTitle()
        {
            var start = _useLocalTime ? _windowStartUtc.ToLocalTime() : _windowStartUtc;
            var end = _useLocalTime ? _windowEndUtc.ToLocalTime() : _windowEndUtc;
            var tzLabel = _useLocalTime ? "WIB" : "UTC";
            this.Text = $"Waveform Detail - {_scnl.StationName} {_scnl.ChannelCode} @ {start:yyyy-MM-dd HH:mm:ss} - {end:HH:mm:ss} {tzLabel}";
        }

        /// <summary>
        /// Amplitude unit name from the source form; without a source form the viewer stays in
        /// counts.
        /// </summary>
        private string ActiveUnit => _unitSource?.AmplitudeUnit ?? "Counts";
        private bool IsPhysical => string.Equals(ActiveUnit, "Physical", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Any of "Voltage", "Volt" or "V", ignoring case, counts as voltage.
        /// </summary>
        private bool IsVoltage => string.Equals(ActiveUnit, "Voltage", StringComparison.OrdinalIgnoreCase)
                                  || string.Equals(ActiveUnit, "Volt", StringComparison.OrdinalIgnoreCase)
                                  || string.Equals(ActiveUnit, "V", StringComparison.OrdinalIgnoreCase);
        private bool IsMm => string.Equals(ActiveUnit, "mm", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Returns 1.0, meaning no scaling, when there is no source form or the unit is counts.
        /// Otherwise it returns the source form's factor for a key shaped
        /// Station:Channel:Network:Location. Counts are divided by this factor for display.
        /// </summary>
        private double GetScaleFactor()
        {
            if (_unitSource == null || (!IsMm && !IsPhysical && !IsVoltage))
            {
                return 1.0;
            }

            var stationKey = $"{_scnl.StationName}:{_scnl.ChannelCode}:{_scnl.NetworkCode}:{_scnl.LocationCode}";
            return _unitSource.GetScaleFactorForStation(stationKey);
        }

        /// <summary>
        /// Physical uses the source form's label and falls back to m/s; any unit not recognised
        /// falls to counts.
        /// </summary>
        private string UnitLabel => IsPhysical ? (_unitSource?.PhysicalUnitLabel ?? "m/s") : (IsVoltage ? "V" : (IsMm ? "mm" : "counts"));

        /// <summary>
        /// Picks a number format by unit and size. Physical values are always E2; voltage and mm
        /// get more decimals as values shrink; counts are whole numbers with thousands separators.
        /// For example, a voltage of 0.0123 gives "0.0123", 2.5 gives "2.500", and a count of
        /// 12345.6 gives "12,346".
        /// </summary>
        private string FormatAmp(double v)
        {
            if (IsPhysical) return v.ToString("E2", CultureInfo.InvariantCulture);
            if (IsVoltage)
            {
                double av = Math.Abs(v);
                if (av == 0) return "0.00";
                if (av >= 1.0) return v.ToString("F3", CultureInfo.InvariantCulture);
                if (av >= 0.001) return v.ToString("F4", CultureInfo.InvariantCulture);
                if (av >= 0.00001) return v.ToString("F6", CultureInfo.InvariantCulture);
                return v.ToString("E2", CultureInfo.InvariantCulture);
            }
            if (IsMm)
            {
                double av = Math.Abs(v);
                if (av == 0) return "0.00";
                if (av >= 0.01) return v.ToString("F2", CultureInfo.InvariantCulture);
                if (av >= 0.0001) return v.ToString("F4", CultureInfo.InvariantCulture);
                return v.ToString("E2", CultureInfo.InvariantCulture);
            }
            return v.ToString("N0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Only the time-series view has an amplitude Y axis; the other views set their own labels
        /// when they render.
        /// </summary>
        private void UpdatePlotUnitLabel()
        {
            if (_currentViewMode == DetailViewMode.Waveform)
            {
                formsPlot1.Plot.YAxis.Label((IsPhysical || IsVoltage || IsMm) ? "Amplitude (" + UnitLabel + ")" : "Counts");
            }
        }

        /// <summary>
        /// The event may arrive off the UI thread, so the update is posted with BeginInvoke. A
        /// failure to post, such as when the handle is gone, is ignored.
        /// </summary>
        private void UnitSource_UnitCalibrationChanged(object? sender, EventArgs e)
        {
            if (IsDisposed) return;
            if (InvokeRequired)
            {
                try { BeginInvoke(new Action(ApplyUnitChange)); } catch { }
            }
            else
            {
                ApplyUnitChange();
            }
        }

        /// <summary>
        /// Rebuilds the scaled data without drawing, then refits. In the time series only Y is
        /// fitted, so the user's x zoom stays; the other views get a full fit.
        /// </summary>
        private void ApplyUnitChange()
        {
            if (IsDisposed) return;
            UpdatePlotUnitLabel();
            RefreshPlotData(render: false);

            if (_currentViewMode == DetailViewMode.Waveform)
            {
                FitYToVisibleX(render: true);
            }
            else
            {
                FitAxes(render: true);
            }
        }

        /// <summary>
        /// Keeps the current center: asking for 60 s around 12:01:00 gives 12:00:30 to 12:01:30.
        /// Zero, negative or unchanged lengths are ignored.
        /// </summary>
        public void SetWindowSeconds(int seconds)
        {
            if (seconds <= 0 || seconds == _windowSeconds) return;
            var startUtc = _centerTimeUtc.AddSeconds(-seconds / 2.0);
            var endUtc = startUtc.AddSeconds(seconds);
            SetTimeRange(startUtc, endUtc);
        }

        /// <summary>
        /// Replaces the window and clears picks, data and plottables. It shows the new x range at
        /// once on the empty plot, then starts a fresh load. An end at or before the start is
        /// ignored.
        /// </summary>
        public void SetTimeRange(DateTime startUtc, DateTime endUtc)
        {
            if (endUtc <= startUtc) return;

            _windowStartUtc = startUtc;
            _windowEndUtc = endUtc;
            _windowSeconds = (int)Math.Max(1, Math.Round((_windowEndUtc - _windowStartUtc).TotalSeconds));
            _centerTimeUtc = _windowStartUtc.AddSeconds(_windowSeconds / 2.0);
            UpdateWindowTitle();

            // Called with a null sender to reuse the clearing logic, which also resets the pick
            // labels.
            btnClearPicks_Click(null, EventArgs.Empty);
            _segments.Clear();
            _rawOADates = Array.Empty<double>();
            _rawCounts = Array.Empty<double>();
            _displayData = Array.Empty<double>();
            formsPlot1.Plot.Clear();
            _waveformPlot = null;
            _lineP = null;
            _lineS = null;

            lblPeakToPeak.Text = "Loading waveform...";
            lblSampleRate.Text = "Fs: -- (Loading...)";

            // Local offset in days at the window start, added to every OA date so the axis reads
            // local time; for example, +2 h gives 2/24 ≈ 0.0833.
            double offsetDays = _useLocalTime ? TimeZoneInfo.Local.GetUtcOffset(_windowStartUtc).TotalDays : 0.0;
            formsPlot1.Plot.SetAxisLimitsX(_windowStartUtc.ToOADate() + offsetDays, _windowEndUtc.ToOADate() + offsetDays, xAxisIndex: 0);
            formsPlot1.Refresh(lowQuality: true, skipIfCurrentlyRendering: false);

            _ = LoadWaveformDataAsync();
        }

        // ---- Alignment relative to the anchor form ----

        private Rectangle? _rowScreenRect;
        /// <summary>
        /// Remembered with the row rectangle so that OnResizeEnd can re-align to the same row and
        /// side.
        /// </summary>
        private bool _placeAbove;

        /// <summary>
        /// Positions this detail viewer under (or above) the anchor form with gaps that
        /// leave the main station list clearly visible.
        /// StartPosition is set to Manual to prevent the brief flash at (0,0) before the
        /// first use of Bounds.
        /// </summary>
        public void AlignTo(Form anchor, Rectangle? rowScreenRect = null, bool above = false)
        {
            // Does nothing for a missing, disposed or minimized anchor, and in that case the
            // stored row is left as it was.
            if (anchor == null || anchor.IsDisposed || anchor.WindowState == FormWindowState.Minimized) return;
            _rowScreenRect = rowScreenRect;
            _placeAbove = above;

            var screen = Screen.FromControl(anchor).WorkingArea;
            // Height starts from the current height if that is at least 220, else from 300. It is
            // then held between 220 and a third of the working area, so on a 900 px tall area a
            // 500 px form becomes 300.
            int h = Height >= 220 ? Height : 300;      // keep tiles readable
            h = Math.Max(220, Math.Min(h, screen.Height / 3));

            int top;
            if (rowScreenRect is Rectangle r)
            {
                top = above ? (r.Top - 28 - h) : (r.Bottom + 28);   // 28px gap from the row
            }
            else
            {
                top = anchor.Bottom;               // fallback: beneath main form
            }
            // Clamped so the whole form stays inside the working area, which can push it over the
            // row when there is no room above or below.
            top = Math.Max(screen.Top, Math.Min(top, screen.Bottom - h));

            // The left edge follows the anchor but stays on screen with at least 100 px showing.
            // The width is the anchor width cut at the screen's right edge; if that leaves less
            // than 300 px, the width becomes the anchor width capped by the screen width.
            int left = Math.Max(screen.Left, Math.Min(anchor.Left, screen.Right - 100));
            int width = Math.Min(anchor.Width, screen.Right - left);
            if (width < 300) width = Math.Min(anchor.Width, screen.Width); // fit small screens

            StartPosition = FormStartPosition.Manual;
            Bounds = new Rectangle(left, top, width, h);
        }

        /// <summary>
        /// Re-snaps the tile to its row after the user finished resizing it,
        /// so the viewer stays flush with the row rather than following the mouse.
        /// </summary>
        protected override void OnResizeEnd(EventArgs e)
        {
            base.OnResizeEnd(e);
            // Re-aligns only when the form has an owner; otherwise the new size stands.
            if (Owner != null) AlignTo(Owner, _rowScreenRect, _placeAbove);
        }

        private const int WM_SYSCOMMAND = 0x112, SC_MOVE = 0xF010;

        /// <summary>
        /// Blocks the OS native window-move action so the viewer cannot be dragged
        /// away from its aligned position.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            // The low four bits of the system-command parameter are masked off before comparing
            // with SC_MOVE; every other message goes through.
            if (m.Msg == WM_SYSCOMMAND && ((int)m.WParam & 0xFFF0) == SC_MOVE) return;
            base.WndProc(ref m);
        }

        /// <summary>
        /// Updates the time window to be centered around the specified UTC time while preserving the current window duration.
        /// </summary>
        public void SetCenterTime(DateTime centerTimeUtc)
        {
            // Unlike SetTimeRange, this keeps the old segments on screen until the new load
            // replaces them. The length is kept and only the window moves.
            _centerTimeUtc = centerTimeUtc;
            _windowStartUtc = _centerTimeUtc.AddSeconds(-_windowSeconds / 2.0);
            _windowEndUtc = _windowStartUtc.AddSeconds(_windowSeconds);
            UpdateWindowTitle();
            btnClearPicks_Click(null, EventArgs.Empty);
            _ = LoadWaveformDataAsync();
        }

        /// <summary>
        /// Applies the shared theme colours to the form, both strips and the station label.
        /// </summary>
        private void ApplyThemeStyles()
        {
            BackColor = Theme.Bg;
            ForeColor = Theme.Text;
            Theme.ApplyStrip(topToolbar);
            Theme.ApplyStrip(statusStrip1);
            lblStation.ForeColor = Theme.Accent;
        }

        /// <summary>
        /// Replaces the library's default right-click menu with ShowPlotContextMenu. It turns off
        /// drag panning and drag zooms so only the scroll wheel zooms, and hooks AxesChanged so a
        /// wheel zoom refits Y.
        /// </summary>
        private void ConfigurePlot()
        {
            var plot = formsPlot1.Plot;

            formsPlot1.RightClicked -= formsPlot1.DefaultRightClickEvent;
            formsPlot1.RightClicked += formsPlot1_RightClicked;

            formsPlot1.Configuration.LeftClickDragPan = false;
            formsPlot1.Configuration.RightClickDragZoom = false;
            formsPlot1.Configuration.MiddleClickDragZoom = false;
            formsPlot1.Configuration.DoubleClickBenchmark = false;
            formsPlot1.Configuration.ScrollWheelZoom = true;
            formsPlot1.Configuration.Quality = ScottPlot.Control.QualityMode.High;
            formsPlot1.Configuration.AllowDroppedFramesWhileDragging = true;

            plot.Style(Color.White, Color.White);
            plot.Grid(color: Theme.Line, lineStyle: ScottPlot.LineStyle.Dot);
            plot.XAxis.TickLabelFormat("HH:mm:ss", true);
            plot.XAxis.Label("");
            plot.XAxis.SetSizeLimit(min: 22);
            plot.Layout(padding: 0);

            // Remove outer padding whitespace between the UI form panels
            this.formsPlot1.Padding = new Padding(0);

            // Y axis default label (updated dynamically by ActiveUnit)
            plot.YAxis.Label("Counts");

            plot.XAxis.Color(Theme.Text);
            plot.YAxis.Color(Theme.Text);

            formsPlot1.AxesChanged += formsPlot1_AxesChanged;
        }

        /// <summary>
        /// Opens the menu at the current screen position of the cursor.
        /// </summary>
        private void formsPlot1_RightClicked(object? sender, EventArgs e)
        {
            var screenPt = System.Windows.Forms.Cursor.Position;
            ShowPlotContextMenu(screenPt);
        }

        /// <summary>
        /// Builds a fresh menu each time: first the view choices, then options for the active mode
        /// only, then reset zoom and copy image. Each option updates a field and redraws only that
        /// view.
        /// </summary>
        private void ShowPlotContextMenu(Point screenPt)
        {
            var menu = new ContextMenuStrip();
            Theme.ApplyStrip(menu);

            var titleItem = new ToolStripMenuItem($"📌 {_scnl.StationName} {_scnl.ChannelCode} ({_scnl.NetworkCode}.{_scnl.LocationCode})")
            {
                Enabled = false,
                Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold)
            };
            menu.Items.Add(titleItem);
            menu.Items.Add(new ToolStripSeparator());

            var waveformItem = new ToolStripMenuItem("📈 Waveform (Time Series)") { Checked = _currentViewMode == DetailViewMode.Waveform };
            waveformItem.Click += (_, _) => SetViewMode(DetailViewMode.Waveform);
            menu.Items.Add(waveformItem);

            var spectroItem = new ToolStripMenuItem("🌈 Spectrogram (Time-Frequency)") { Checked = _currentViewMode == DetailViewMode.Spectrogram };
            spectroItem.Click += (_, _) => SetViewMode(DetailViewMode.Spectrogram);
            menu.Items.Add(spectroItem);

            var fftItem = new ToolStripMenuItem("📊 FFT Spectrum (Frequency Domain)") { Checked = _currentViewMode == DetailViewMode.FFT };
            fftItem.Click += (_, _) => SetViewMode(DetailViewMode.FFT);
            menu.Items.Add(fftItem);

            menu.Items.Add(new ToolStripSeparator());

            if (_currentViewMode == DetailViewMode.Spectrogram)
            {
                var colormapItem = new ToolStripMenuItem("🎨 Colormap");
                foreach (var cm in new[] { "Turbo", "Viridis", "Plasma", "Magma", "Jet" })
                {
                    var item = new ToolStripMenuItem(cm) { Checked = _specColormap == cm };
                    // Each loop pass has its own cm, so each item sets its own colormap name.
                    // RenderSpectrogramPlot redraws from the data already prepared.
                    item.Click += (_, _) => { _specColormap = cm; RenderSpectrogramPlot(render: true); };
                    colormapItem.DropDownItems.Add(item);
                }
                menu.Items.Add(colormapItem);

                var nfftItem = new ToolStripMenuItem("⚡ Spectrogram NFFT");
                foreach (var nf in new[] { 128, 256, 512, 1024 })
                {
                    var item = new ToolStripMenuItem($"{nf}") { Checked = _specNfft == nf };
                    item.Click += (_, _) => { _specNfft = nf; RenderSpectrogramPlot(render: true); };
                    nfftItem.DropDownItems.Add(item);
                }
                menu.Items.Add(nfftItem);

                menu.Items.Add(new ToolStripSeparator());
            }
            else if (_currentViewMode == DetailViewMode.FFT)
            {
                var fftSizeItem = new ToolStripMenuItem("⚡ FFT Resolution");
                foreach (var nf in new[] { 512, 1024, 2048, 4096, 8192 })
                {
                    var item = new ToolStripMenuItem($"{nf} pts") { Checked = _fftNfft == nf };
                    // The new point count takes effect on this render; when the data is shorter
                    // than that count, RenderFftPlot picks a smaller size.
                    item.Click += (_, _) => { _fftNfft = nf; RenderFftPlot(render: true); };
                    fftSizeItem.DropDownItems.Add(item);
                }
                menu.Items.Add(fftSizeItem);

                var logScaleItem = new ToolStripMenuItem("📐 Log Frequency Scale") { Checked = _fftLogScale };
                logScaleItem.Click += (_, _) => { _fftLogScale = !_fftLogScale; RenderFftPlot(render: true); };
                menu.Items.Add(logScaleItem);

                menu.Items.Add(new ToolStripSeparator());
            }

            var resetZoomItem = new ToolStripMenuItem("🔍 Reset Zoom");
            resetZoomItem.Click += (_, _) => FitAxes(render: true);
            menu.Items.Add(resetZoomItem);

            var copyImageItem = new ToolStripMenuItem("📋 Copy Plot Image");
            copyImageItem.Click += (_, _) =>
            {
                try
                {
                    // Renders a full-quality bitmap, copies it and disposes it; clipboard failures
                    // are ignored.
                    using var bmp = formsPlot1.Plot.Render(lowQuality: false);
                    Clipboard.SetImage(bmp);
                }
                catch { }
            };
            menu.Items.Add(copyImageItem);

            // Each right-click builds a new menu, so it and its title font are released once it
            // has closed and its item's click has run.
            menu.Closed += (_, _) => menu.BeginInvoke(new Action(() => { menu.Dispose(); titleItem.Font.Dispose(); }));
            menu.Show(screenPt);
        }

        /// <summary>
        /// Ignored while a fit is in progress and outside the time series, so only zooms by the
        /// user refit Y.
        /// </summary>
        private void formsPlot1_AxesChanged(object? sender, EventArgs e)
        {
            if (_fittingY) return;
            if (_currentViewMode == DetailViewMode.Waveform)
            {
                FitYToVisibleX(render: true);
            }
        }

        /// <summary>
        /// Fits Y to the finite values inside the current x range, with 10% padding. It falls back
        /// to -100..100 when there is no data, when the arrays differ in length, or when every
        /// visible value is NaN.
        /// </summary>
        private void FitYToVisibleX(bool render = true)
        {
            if (_displayData.Length == 0 || _rawOADates.Length != _displayData.Length)
            {
                _fittingY = true;
                try
                {
                    formsPlot1.Plot.SetAxisLimitsY(-100, 100, yAxisIndex: 0);
                    if (render) formsPlot1.Refresh(lowQuality: false, skipIfCurrentlyRendering: true);
                }
                finally
                {
                    _fittingY = false;
                }
                return;
            }

            var limits = formsPlot1.Plot.GetAxisLimits(xAxisIndex: 0, yAxisIndex: 0);
            double xMin = limits.XMin;
            double xMax = limits.XMax;

            // The binary search needs _rawOADates in ascending order, which holds because each
            // breaker time is the midpoint of its neighbours. A miss returns the complement of the
            // insertion point, so iStart becomes the first sample at or after xMin.
            int iStart = Array.BinarySearch(_rawOADates, xMin);
            if (iStart < 0) iStart = ~iStart;

            int iEnd = Array.BinarySearch(_rawOADates, xMax);
            // For xMax a miss steps back one, giving the last sample at or before it.
            if (iEnd < 0) iEnd = ~iEnd - 1;

            iStart = Math.Clamp(iStart, 0, _displayData.Length - 1);
            iEnd = Math.Clamp(iEnd, 0, _displayData.Length - 1);
            // When the view holds no samples, for example when zoomed into a gap, the whole record
            // is used instead.
            if (iEnd < iStart)
            {
                iStart = 0;
                iEnd = _displayData.Length - 1;
            }

            double ymin = double.MaxValue;
            double ymax = double.MinValue;
            for (int i = iStart; i <= iEnd; i++)
            {
                double val = _displayData[i];
                if (!double.IsNaN(val) && !double.IsInfinity(val))
                {
                    if (val < ymin) ymin = val;
                    if (val > ymax) ymax = val;
                }
            }

            if (ymin > ymax)
            {
                _fittingY = true;
                try
                {
                    formsPlot1.Plot.SetAxisLimitsY(-100, 100, yAxisIndex: 0);
                    if (render) formsPlot1.Refresh(lowQuality: false, skipIfCurrentlyRendering: true);
                }
                finally
                {
                    _fittingY = false;
                }
                return;
            }

            double span = ymax - ymin;
            // Padding is 10% of the span, so -200..300 becomes -250..350. A flat trace gets 10% of
            // its value or at least 1, so a line at 0 shows -1..1.
            double pad = span > 0 ? (span * 0.10) : Math.Max(Math.Abs(ymax) * 0.10, 1.0);
            _fittingY = true;
            try
            {
                formsPlot1.Plot.SetAxisLimits(yMin: ymin - pad, yMax: ymax + pad, yAxisIndex: 0);
                if (render) formsPlot1.Refresh(lowQuality: false, skipIfCurrentlyRendering: true);
            }
            finally
            {
                _fittingY = false;
            }
        }

        /// <summary>
        /// Empties all data and plottables, drops the references to the pick lines, shows the
        /// message on the status bar and redraws. With no data, FitAxes leaves the time-series Y
        /// axis at -100..100.
        /// </summary>
        private void ClearPlotCanvas(string message)
        {
            _segments.Clear();
            _rawOADates = Array.Empty<double>();
            _rawCounts = Array.Empty<double>();
            _displayData = Array.Empty<double>();
            formsPlot1.Plot.Clear();
            _waveformPlot = null;
            _lineP = null;
            _lineS = null;

            lblPeakToPeak.Text = message;
            lblSampleRate.Text = "Fs: -- (0 pts, gap)";
            FitAxes(render: false);
            formsPlot1.Refresh(lowQuality: false, skipIfCurrentlyRendering: false);
        }

        /// <summary>
        /// Loads the current window in one pass. It uses the local rolling buffer if that covers
        /// the whole range, else SEEDLink or a wave server depending on the active profile's source
        /// type. Packets are then cut into gap-free segments and handed to RefreshPlotData. Any
        /// earlier load is cancelled first. After every await, the form's disposal and the token
        /// are checked, so a closed form or a newer load wins.
        /// </summary>
        private async Task LoadWaveformDataAsync()
        {
            _loadCts?.Cancel();
            _loadCts?.Dispose();
            _loadCts = new CancellationTokenSource();
            var token = _loadCts.Token;

            // Epoch seconds with millisecond precision, as used by the buffer check and the
            // wave-server request.
            double startEpoch = new DateTimeOffset(_windowStartUtc, TimeSpan.Zero).ToUnixTimeMilliseconds() / 1000.0;
            double endEpoch = new DateTimeOffset(_windowEndUtc, TimeSpan.Zero).ToUnixTimeMilliseconds() / 1000.0;

            if (IsDisposed) return;

            lblPeakToPeak.Text = "Loading waveform...";
            lblSampleRate.Text = "Fs: -- (Loading...)";

            try
            {
                var main = Application.OpenForms.OfType<MainForm>().FirstOrDefault();
                // The source type of the main form's active profile chooses SEEDLink; any other
                // value, or no main form, uses the wave-server protocol.
                bool isSeedLink = string.Equals(main?.ApplicationSettings?.ActiveProfile?.SourceType, "SEEDLink Server", StringComparison.OrdinalIgnoreCase);

                List<EarthwormTrace.Trace2Pack> validPacks = new();

                // First try the local rolling buffer
                var stationBuffer = _unitSource?.GetStationBuffer(_scnl) ?? main?.WaveformPlotForm?.GetStationBuffer(_scnl);
                // A range the buffer covers only in part falls through to the remote server. The
                // source form's buffer is preferred over the main form's plot.
                if (stationBuffer != null && stationBuffer.HasDataFullyInRange(startEpoch, endEpoch))
                {
                    var localData = stationBuffer.ExtractTrace2Pack(startEpoch, endEpoch);
                    if (localData != null && localData.data != null && localData.data.Length > 0)
                    {
                        validPacks.Add(localData);
                    }
                }

                // If no valid local data, query the remote server
                if (validPacks.Count == 0)
                {
                    if (isSeedLink)
                    {
                        lblPeakToPeak.Text = "Fetching from SEEDLink...";
                        // ConfigureAwait(true) resumes on the UI thread, which the later label
                        // updates and plot calls need.
                        var records = await SeedLinkClient.FetchTimeWindowAsync(_serverHost, _serverPort, _scnl, _windowStartUtc, _windowEndUtc, timeoutMs: 8000, token: token).ConfigureAwait(true);
                        if (IsDisposed || token.IsCancellationRequested) return;
                        
                        // Null records, empty records and records without a positive rate are
                        // dropped, and the rest are ordered by start time as the segment builder
                        // needs.
                        validPacks = records?
                            .Where(r => r != null && r.Samples != null && r.Samples.Length > 0 && r.SampleRate > 0)
                            .OrderBy(r => r.StartTimeEpoch)
                            .Select(r => r.ToTrace2Pack())
                            .ToList() ?? new List<EarthwormTrace.Trace2Pack>();

                        if (validPacks.Count == 0)
                        {
                            ClearPlotCanvas("No data available in local buffer or SEEDLink server for this window");
                            return;
                        }
                    }
                    else
                    {
                        // A new connection is made for each load and disposed when this branch
                        // ends.
                        using var client = new WaveServerRealtimeClient();
                        bool connected = await client.ConnectAsync(_serverHost, _serverPort, timeoutMs: 5000, token: token).ConfigureAwait(true);
                        if (IsDisposed || token.IsCancellationRequested) return;
                        if (!connected)
                        {
                            ClearPlotCanvas("Wave server unreachable");
                            return;
                        }

                        // An empty location code is sent as "--".
                        string locCode = string.IsNullOrWhiteSpace(_scnl.LocationCode) ? "--" : _scnl.LocationCode;
                        string requestId = "DET" + (Environment.TickCount % 10000);
                        // The request line holds the command, a request id, the four codes, and
                        // start and end in epoch seconds with three decimals, ended by a newline.
                        string cmd = $"GETSCNLRAW: {requestId} {_scnl.StationName} {_scnl.ChannelCode} {_scnl.NetworkCode} {locCode} {startEpoch.ToString("F3", CultureInfo.InvariantCulture)} {endEpoch.ToString("F3", CultureInfo.InvariantCulture)}\n";
                        await client.SendAsciiCommandAsync(cmd, token).ConfigureAwait(true);
                        if (IsDisposed || token.IsCancellationRequested) return;

                        string header = await client.ReadAsciiLineAsync(timeoutMs: 5000, token: token).ConfigureAwait(true);
                        if (IsDisposed || token.IsCancellationRequested) return;
                        // The header is split on spaces. Fewer than seven fields counts as a bad
                        // reply; the seventh field is a status, and the last field is the byte
                        // count of the raw data that follows.
                        var parts = header.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        if (parts.Length < 7)
                        {
                            ClearPlotCanvas("Invalid header response from wave server");
                            return;
                        }

                        string status = parts[6].ToUpperInvariant();
                        // "FN" is reported as station not found.
                        if (status == "FN")
                        {
                            ClearPlotCanvas("Station not found in wave server tank");
                            return;
                        }

                        // When the last field is not a positive number, no payload is read and
                        // validPacks stays empty, which ends in the no-data message below.
                        if (int.TryParse(parts[parts.Length - 1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int packetLen) && packetLen > 0)
                        {
                            var payload = await client.ReadExactBytesAsync(packetLen, timeoutMs: 5000, token: token).ConfigureAwait(true);
                            if (IsDisposed || token.IsCancellationRequested) return;
                            var packets = Trace2Parser.ParsePackets(payload);
                            // Packets without samples or with a zero rate are dropped, and the
                            // rest are sorted by start time.
                            validPacks = packets.Where(p => p.data != null && p.data.Length > 0 && p.header.samprate > 0).OrderBy(p => p.header.starttime).ToList();
                        }
                    }
                }

                if (IsDisposed || token.IsCancellationRequested) return;

                if (validPacks.Count > 0)
                {
                    // The first packet's rate stands for the whole window, but each packet still
                    // uses its own rate for its sample times.
                    _sampleRate = validPacks[0].header.samprate;
                    double nominalDt = 1.0 / _sampleRate;

                    var parsedSegments = new List<WaveSegment>();
                    var currentOadUtc = new List<double>();
                    var currentCounts = new List<double>();
                    // Time of the last kept sample, in epoch seconds; negative infinity means
                    // nothing has been kept yet.
                    double prevTimeAbs = double.NegativeInfinity;

                    foreach (var pkt in validPacks)
                    {
                        double pktDt = pkt.header.samprate > 0 ? (1.0 / pkt.header.samprate) : nominalDt;
                        double pktStart = pkt.header.starttime;

                        if (!double.IsNegativeInfinity(prevTimeAbs))
                        {
                            double gap = pktStart - prevTimeAbs;
                            // A packet that starts more than 1.8 sample intervals after the last
                            // kept sample opens a new segment. At 100 Hz, a start 0.05 s later
                            // splits and a start 0.01 s later continues.
                            if (gap > 1.8 * pktDt)
                            {
                                if (currentCounts.Count > 0)
                                {
                                    parsedSegments.Add(new WaveSegment
                                    {
                                        OADatesUtc = currentOadUtc.ToArray(),
                                        Counts = currentCounts.ToArray()
                                    });
                                    currentOadUtc = new List<double>();
                                    currentCounts = new List<double>();
                                }
                            }
                        }

                        for (int j = 0; j < pkt.data.Length; j++)
                        {
                            double tAbs = pktStart + (j * pktDt);
                            // Samples not later than the last kept one by more than 0.00001 s are
                            // dropped, so overlapping or repeated packets add each time only once.
                            if (double.IsNegativeInfinity(prevTimeAbs) || tAbs > prevTimeAbs + 0.00001)
                            {
                                // 25569 is the OA date of the Unix epoch, so adding epoch seconds
                                // divided by 86400 gives a UTC OA date.
                                currentOadUtc.Add(25569.0 + tAbs / 86400.0);
                                currentCounts.Add(pkt.data[j]);
                                prevTimeAbs = tAbs;
                            }
                        }
                    }

                    if (currentCounts.Count > 0)
                    {
                        parsedSegments.Add(new WaveSegment
                        {
                            OADatesUtc = currentOadUtc.ToArray(),
                            Counts = currentCounts.ToArray()
                        });
                    }

                    _segments = parsedSegments;

                    int totalPoints = _segments.Sum(s => s.Counts.Length);
                    // Starts with the gaps between segments, then adds one each for missing data
                    // at the start and at the end of the request.
                    int interSegGaps = Math.Max(0, _segments.Count - 1);

                    if (_segments.Count > 0)
                    {
                        double nominalDtBoundary = _sampleRate > 0 ? 1.0 / _sampleRate : 0.01;
                        double reqStartUtc = _windowStartUtc.ToOADate();
                        double reqEndUtc = _windowEndUtc.ToOADate();

                        // A first sample more than two intervals after the requested start counts
                        // as a leading gap; at 100 Hz that is 0.02 s.
                        if ((_segments[0].OADatesUtc[0] - reqStartUtc) * 86400.0 > 2.0 * nominalDtBoundary)
                        {
                            interSegGaps++;
                        }

                        var lastSeg = _segments[_segments.Count - 1].OADatesUtc;
                        if ((reqEndUtc - lastSeg[lastSeg.Length - 1]) * 86400.0 > 2.0 * nominalDtBoundary)
                        {
                            interSegGaps++;
                        }
                    }

                    if (interSegGaps > 0)
                    {
                        lblSampleRate.Text = $"Fs: {_sampleRate:F1} Hz ({totalPoints} pts, {interSegGaps} gap{(interSegGaps > 1 ? "s" : "")})";
                    }
                    else
                    {
                        lblSampleRate.Text = $"Fs: {_sampleRate:F1} Hz ({totalPoints} pts)";
                    }

                    // Rendering is deferred so FitAxes can set the full window before a single
                    // refresh.
                    RefreshPlotData(render: false);

                    FitAxes(render: false);
                    formsPlot1.Refresh(lowQuality: false, skipIfCurrentlyRendering: false);
                }
                else
                {
                    if (IsDisposed || token.IsCancellationRequested) return;
                    ClearPlotCanvas("No data returned for selected window");
                }
            }
            catch (OperationCanceledException) { }
            catch (ObjectDisposedException) { }
            catch (Exception ex)
            {
                // Other errors show their message unless the form is closing or a newer load has
                // taken over.
                if (!IsDisposed && !token.IsCancellationRequested)
                {
                    ClearPlotCanvas("Error: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Turns the stored segments into the shared arrays. Each segment is filtered and scaled on
        /// its own, and the results are joined with one NaN entry between segments. It then updates
        /// the peak-to-peak label and draws the active view. A corner frequency that fails
        /// validation falls back to a demeaned raw trace and puts a warning on the status bar in
        /// place of the peak-to-peak.
        /// </summary>
        private void RefreshPlotData(bool render = true)
        {
            if (_segments.Count == 0) return;

            string? filterError = null;
            // Filter index: 0 is raw; 1 is low-pass using the LPF box; 2 is high-pass using the
            // HPF box; 3 is band-pass, which also needs the HPF corner below the LPF corner.
            int filterMode = cmbFilter.SelectedIndex;
            bool fcHighOk = TryGetCorner(txtFcHigh, out double fcHigh);
            bool fcLowOk = TryGetCorner(txtFcLow, out double fcLow);
            bool bpOk = fcHighOk && fcLowOk && fcLow < fcHigh;

            if (filterMode == 1 && !fcHighOk) filterError = InvalidCornerMsg();
            else if (filterMode == 2 && !fcLowOk) filterError = InvalidCornerMsg();
            else if (filterMode == 3 && !bpOk) filterError = InvalidCornerMsg();

            double scale = GetScaleFactor();

            double offsetDays = _useLocalTime ? TimeZoneInfo.Local.GetUtcOffset(_windowStartUtc).TotalDays : 0.0;

            // Filter and scale each segment SEPARATELY (no filtering across gaps)
            var segData = new List<double[]>(_segments.Count);
            // Segments shorter than four samples are only demeaned whatever the filter, and every
            // path at least removes the mean.
            for (int i = 0; i < _segments.Count; i++)
            {
                var seg = _segments[i];
                double[] filtered;
                switch (filterMode)
                {
                    case 1: // LPF
                        if (fcHighOk)
                            filtered = seg.Counts.Length >= 4 ? SeismicFilter.Lowpass(seg.Counts, _sampleRate, fcHigh) : SeismicFilter.Demean(seg.Counts.AsSpan());
                        else
                            filtered = SeismicFilter.Demean(seg.Counts.AsSpan());
                        break;
                    case 2: // HPF
                        if (fcLowOk)
                            filtered = seg.Counts.Length >= 4 ? SeismicFilter.Highpass(seg.Counts, _sampleRate, fcLow) : SeismicFilter.Demean(seg.Counts.AsSpan());
                        else
                            filtered = SeismicFilter.Demean(seg.Counts.AsSpan());
                        break;
                    case 3: // BPF
                        if (bpOk)
                            filtered = seg.Counts.Length >= 4 ? SeismicFilter.Bandpass(seg.Counts, _sampleRate, fcLow, fcHigh) : SeismicFilter.Demean(seg.Counts.AsSpan());
                        else
                            filtered = SeismicFilter.Demean(seg.Counts.AsSpan());
                        break;
                    default: // Raw
                        filtered = SeismicFilter.Demean(seg.Counts.AsSpan());
                        break;
                }

                // Dividing by the scale converts counts to the active unit; a factor of 1 leaves
                // counts.
                if (scale != 1.0)
                {
                    for (int j = 0; j < filtered.Length; j++) filtered[j] /= scale;
                }
                segData.Add(filtered);
            }

            // One slot per sample plus one breaker per gap, so segments of 500 and 300 samples
            // need 801 slots. The arrays are reallocated only when that size changes.
            int totalCombined = _segments.Sum(s => s.Counts.Length) + Math.Max(0, _segments.Count - 1);
            if (_rawOADates.Length != totalCombined)
            {
                _rawOADates = new double[totalCombined];
                _rawCounts = new double[totalCombined];
                _displayData = new double[totalCombined];
            }

            int outIdx = 0;
            for (int s = 0; s < _segments.Count; s++)
            {
                var seg = _segments[s];
                var filtered = segData[s];

                // Insert NaN breaker between segments
                if (s > 0)
                {
                    var prevOadUtc = _segments[s - 1].OADatesUtc;
                    var currentOadUtc = seg.OADatesUtc;
                    // The breaker sits halfway between its neighbouring samples so the dates stay
                    // ascending for the binary search in FitYToVisibleX. Its NaN value makes the
                    // line break there.
                    double midTimeUtc = (prevOadUtc[prevOadUtc.Length - 1] + currentOadUtc[0]) * 0.5;
                    double midTimeDisplay = midTimeUtc + offsetDays;
                    _rawOADates[outIdx] = midTimeDisplay;
                    _rawCounts[outIdx] = double.NaN;
                    _displayData[outIdx] = double.NaN;
                    outIdx++;
                }

                for (int j = 0; j < seg.Counts.Length; j++)
                {
                    _rawOADates[outIdx] = seg.OADatesUtc[j] + offsetDays;
                    _rawCounts[outIdx] = seg.Counts[j];
                    _displayData[outIdx] = filtered[j];
                    outIdx++;
                }
            }

            // Peak-to-peak across all finite data
            double min = double.MaxValue, max = double.MinValue;
            // Peak-to-peak of the finite display values; with no finite values it shows 0.
            for (int i = 0; i < _displayData.Length; i++)
            {
                double v = _displayData[i];
                if (!double.IsNaN(v) && !double.IsInfinity(v))
                {
                    if (v < min) min = v; if (v > max) max = v;
                }
            }
            double pp = min <= max ? max - min : 0.0;
            // With scaling the count equivalent is shown as well: a 0.5 mm peak-to-peak at a
            // factor of 2000 shows 1,000 Cts.
            string ppStatus = (scale != 1.0)
                ? "P-P: " + FormatAmp(pp) + " " + UnitLabel + " (" + (pp * scale).ToString("N0") + " Cts)"
                : "P-P: " + FormatAmp(pp) + " " + UnitLabel;
            lblPeakToPeak.Text = filterError ?? ppStatus;

            if (_currentViewMode == DetailViewMode.Waveform) RenderWaveformPlot(render);
            else if (_currentViewMode == DetailViewMode.Spectrogram) RenderSpectrogramPlot(render);
            else if (_currentViewMode == DetailViewMode.FFT) RenderFftPlot(render);
        }

        /// <summary>
        /// Rebuilds the time-series plot from the shared arrays and draws NaN entries as gaps. Any
        /// P and S pick lines are restored from their UTC times, shifted to the display zone.
        /// </summary>
        private void RenderWaveformPlot(bool render = true)
        {
            var plot = formsPlot1.Plot;
            plot.Clear();
            _lineP = null;
            _lineS = null;

            plot.Style(Color.White, Color.White);
            plot.Grid(color: Theme.Line, lineStyle: ScottPlot.LineStyle.Dot);

            plot.BottomAxis.DateTimeFormat(true);
            plot.XAxis.TickLabelFormat("HH:mm:ss", true);
            plot.XAxis.Label("");
            plot.XAxis.Ticks(true, true, true);
            plot.XAxis.AutomaticTickPositions();

            plot.YAxis.Ticks(true, true, true);
            plot.YAxis.Label((IsPhysical || IsVoltage || IsMm) ? "Amplitude (" + UnitLabel + ")" : "Counts");
            plot.YAxis.TickLabelFormat((Func<double, string>?)null);
            plot.YAxis.AutomaticTickPositions();

            _waveformPlot = plot.AddScatterLines(_rawOADates, _displayData, Color.FromArgb(37, 99, 235), 1.0f, LineStyle.Solid);
            _waveformPlot.OnNaN = ScottPlot.Plottable.ScatterPlot.NanBehavior.Gap;

            double offsetDays = _useLocalTime ? TimeZoneInfo.Local.GetUtcOffset(_windowStartUtc).TotalDays : 0.0;

            if (_pPickTime.HasValue)
            {
                _lineP = plot.AddVerticalLine(_pPickTime.Value.ToOADate() + offsetDays, Color.FromArgb(202, 138, 4), lineWidth: 2, lineStyle: ScottPlot.LineStyle.Solid);
            }

            if (_sPickTime.HasValue)
            {
                _lineS = plot.AddVerticalLine(_sPickTime.Value.ToOADate() + offsetDays, Color.FromArgb(220, 38, 38), lineWidth: 2, lineStyle: ScottPlot.LineStyle.Solid);
            }

            // The X range (the user's zoom) is kept; callers that load a new window fit it after.
            FitYToVisibleX(render);
        }

        /// <summary>
        /// Draws a short-time spectrum of the display data as a heatmap in dB, across the window's
        /// time span and from 0 Hz to Nyquist. It needs at least 64 values, and NaN breakers count
        /// as zeros in each frame.
        /// </summary>
        private void RenderSpectrogramPlot(bool render = true)
        {
            var plot = formsPlot1.Plot;
            plot.Clear();
            _waveformPlot = null;
            _lineP = null;
            _lineS = null;

            if (_displayData.Length < 64)
            {
                plot.Style(Color.White, Color.White);
                plot.AddAnnotation("Insufficient data for Spectrogram", ScottPlot.Alignment.MiddleCenter);
                if (render) formsPlot1.Refresh(false, true);
                return;
            }

            double fs = (_sampleRate > 0) ? _sampleRate : 100.0;
            double nyquist = fs / 2.0;
            int N = _displayData.Length;

            // If the record is shorter than the chosen size, the largest power of two not above
            // its length is used, but never less than 64; for example, 200 values give 128.
            int nfft = _specNfft > 0 ? _specNfft : 256;
            if (N < nfft)
            {
                nfft = Math.Max(64, (int)Math.Pow(2, Math.Floor(Math.Log(N, 2))));
            }

            // Frame starts move by overlap samples, a quarter of nfft: with 12000 values and nfft
            // 256 the step is 64, giving 184 frames.
            int overlap = Math.Max(1, nfft / 4);
            int numSegments = Math.Max(1, (N - nfft) / overlap + 1);

            // More than 400 frames widens the step to hold the column count near 400: 119744 spare
            // values give a step of 299 and 401 frames.
            if (numSegments > 400)
            {
                overlap = Math.Max(1, (N - nfft) / 400);
                numSegments = Math.Max(1, (N - nfft) / overlap + 1);
            }

            int numUniqueFreqs = nfft / 2 + 1;

            int numRows = numUniqueFreqs;
            int numCols = numSegments;

            var psd = new double[numRows, numCols];
            // Rented arrays can be longer than nfft; only the first nfft entries are written and
            // read.
            double[] hann = ArrayPool<double>.Shared.Rent(nfft);
            Complex32[] buffer = ArrayPool<Complex32>.Shared.Rent(nfft);

            try
            {
                for (int n = 0; n < nfft; n++)
                {
                    // Hann window of length nfft.
                    hann[n] = 0.5 * (1.0 - Math.Cos((2.0 * Math.PI * n) / (nfft - 1)));
                }

                for (int seg = 0; seg < numSegments; seg++)
                {
                    int start = seg * overlap;

                    // Each frame's mean over its finite values is removed before windowing;
                    // positions past the end of the data are zero.
                    double mean = 0;
                    int valid = 0;
                    for (int i = 0; i < nfft; i++)
                    {
                        int idx = start + i;
                        double val = (idx < N) ? _displayData[idx] : 0.0;
                        if (!double.IsNaN(val) && !double.IsInfinity(val))
                        {
                            mean += val;
                            valid++;
                        }
                    }
                    mean = valid > 0 ? mean / valid : 0;

                    for (int i = 0; i < nfft; i++)
                    {
                        int idx = start + i;
                        double val = (idx < N) ? _displayData[idx] : 0.0;
                        if (double.IsNaN(val) || double.IsInfinity(val)) val = 0.0;

                        buffer[i] = new Complex32((float)((val - mean) * hann[i]), 0f);
                    }

                    // Unscaled forward transform; bins 0 to nfft/2 hold the one-sided power stored
                    // for each column.
                    Fourier.Forward(buffer, FourierOptions.NoScaling);

                    for (int k = 0; k < numUniqueFreqs; k++)
                    {
                        double re = buffer[k].Real;
                        double im = buffer[k].Imaginary;
                        psd[k, seg] = (re * re) + (im * im);
                    }
                }
            }
            finally
            {
                ArrayPool<double>.Shared.Return(hann);
                ArrayPool<Complex32>.Shared.Return(buffer);
            }

            double minDb = double.MaxValue;
            double maxDb = double.MinValue;

            for (int r = 0; r < numRows; r++)
            {
                for (int c = 0; c < numCols; c++)
                {
                    double p = psd[r, c];
                    // Power in dB with a floor of 1e-12, so an empty bin reads -120 dB rather than
                    // minus infinity.
                    double dB = 10.0 * Math.Log10(Math.Max(1e-12, p));

                    if (double.IsNaN(dB) || double.IsInfinity(dB)) dB = 0.0;
                    psd[r, c] = dB;

                    if (dB < minDb) minDb = dB;
                    if (dB > maxDb) maxDb = dB;
                }
            }

            // The automatic scale spans at least 10 dB, so a nearly flat spectrum is not stretched
            // over the whole colormap.
            if ((maxDb - minDb) < 10.0)
            {
                maxDb = minDb + 10.0;
            }

            // Fixed limits replace the automatic ones; if the maximum is not above the minimum,
            // the range becomes the minimum plus 50 dB.
            if (!_specAutoScale)
            {
                minDb = _specMinDb;
                maxDb = _specMaxDb > _specMinDb ? _specMaxDb : _specMinDb + 50.0;
            }

            double offsetDays = _useLocalTime ? TimeZoneInfo.Local.GetUtcOffset(_windowStartUtc).TotalDays : 0.0;
            double xMin = _windowStartUtc.ToOADate() + offsetDays;
            double xMax = _windowEndUtc.ToOADate() + offsetDays;

            // A colormap name not found falls back to Turbo.
            var colormap = ScottPlot.Drawing.Colormap.GetColormapByName(_specColormap, false) ?? ScottPlot.Drawing.Colormap.Turbo;
            var heatmap = plot.AddHeatmap(psd, colormap);

            heatmap.Update(psd, colormap, minDb, maxDb);
            // Row 0 holds 0 Hz, so the image is flipped to put low frequencies at the bottom.
            heatmap.FlipVertically = true;
            heatmap.XMin = xMin;
            heatmap.XMax = xMax;
            heatmap.YMin = 0.0;
            heatmap.YMax = nyquist;

            plot.AxisScaleLock(false);
            plot.Style(Color.White, Color.White);
            plot.Grid(color: Theme.Line, lineStyle: ScottPlot.LineStyle.Dot);

            plot.BottomAxis.DateTimeFormat(true);
            plot.XAxis.TickLabelFormat("HH:mm:ss", true);
            plot.XAxis.Label("");
            plot.XAxis.Ticks(true, true, true);
            plot.XAxis.AutomaticTickPositions();

            plot.YAxis.Ticks(true, true, true);
            plot.YAxis.Label("Frequency (Hz)");
            plot.YAxis.TickLabelFormat((Func<double, string>?)null);
            plot.YAxis.AutomaticTickPositions();

            plot.SetAxisLimitsX(xMin, xMax);
            plot.SetAxisLimitsY(0.0, nyquist);

            string dbRange = _specAutoScale ? $"Auto [{minDb:0}-{maxDb:0} dB]" : $"{minDb:0}-{maxDb:0} dB";
            var title = plot.AddAnnotation($"🌈 Spectrogram [{_specColormap}] NFFT={nfft}  0.0-{nyquist:F1} Hz ({dbRange})", ScottPlot.Alignment.UpperLeft);
            title.BackgroundColor = Color.FromArgb(220, 255, 255, 255);
            title.BorderColor = Color.FromArgb(180, 195, 210);
            title.Font.Bold = true;
            title.Font.Size = 9f;
            title.Font.Name = "Segoe UI";

            lblPeakToPeak.Text = $"Spectrogram: 0-{nyquist:F1} Hz ({dbRange})";

            if (render) formsPlot1.Refresh(false, true);
        }

        /// <summary>
        /// Draws one amplitude spectrum from a window of up to nfft display values taken from the
        /// middle of the record. The strongest non-zero bin is shown in the annotation and on the
        /// status bar. It needs at least 16 values.
        /// </summary>
        private void RenderFftPlot(bool render = true)
        {
            var plot = formsPlot1.Plot;
            plot.Clear();
            _waveformPlot = null;
            _lineP = null;
            _lineS = null;

            if (_displayData.Length < 16)
            {
                plot.Style(Color.White, Color.White);
                plot.AddAnnotation("Insufficient data for FFT", ScottPlot.Alignment.MiddleCenter);
                if (render) formsPlot1.Refresh(false, true);
                return;
            }

            double fs = (_sampleRate > 0) ? _sampleRate : 100.0;
            double nyquist = fs / 2.0;
            int N = _displayData.Length;

            int nfft = _fftNfft;
            // When the data is shorter than the chosen size, the largest of 1024, 512, 256, 128 or
            // 64 not above its length is used, so 700 values give 512. Below 64 values the size
            // stays 64 and the tail is zero.
            if (N < nfft)
            {
                nfft = 1024;
                if (N < 1024) nfft = 512;
                if (N < 512) nfft = 256;
                if (N < 256) nfft = 128;
                if (N < 128) nfft = 64;
            }

            int win = Math.Min(N, nfft);
            // The window is centered, so with 3000 values and nfft 1024 it starts at index 988.
            int startWin = (N - win) / 2;

            double mean = 0;
            int valid = 0;
            for (int i = 0; i < win; i++)
            {
                double val = _displayData[startWin + i];
                if (!double.IsNaN(val) && !double.IsInfinity(val))
                {
                    mean += val;
                    valid++;
                }
            }
            mean = valid > 0 ? mean / valid : 0;

            var buffer = ArrayPool<Complex32>.Shared.Rent(nfft);
            var hann = ArrayPool<double>.Shared.Rent(nfft);

            int numFreqs = nfft / 2;
            double[] freqs = new double[numFreqs];
            double[] ampls = new double[numFreqs];
            double maxAmpl = 0.0;
            double peakFreq = 0.0;
            // Bin spacing is fs/nfft, so 100 Hz with 1024 points gives about 0.0977 Hz.
            double df = fs / nfft;

            try
            {
                for (int k = 0; k < nfft; k++)
                {
                    hann[k] = 0.5 * (1.0 - Math.Cos((2.0 * Math.PI * k) / (nfft - 1)));

                    double val = (k < win) ? _displayData[startWin + k] : 0.0;
                    if (double.IsNaN(val) || double.IsInfinity(val)) val = 0.0;

                    buffer[k] = new Complex32((float)((val - mean) * hann[k]), 0f);
                }

                Fourier.Forward(buffer, FourierOptions.NoScaling);

                for (int k = 0; k < numFreqs; k++)
                {
                    double f = k * df;
                    // Magnitude times 2/nfft gives a one-sided amplitude. Bin 0 is skipped when
                    // finding the peak, since the mean was removed.
                    double ampl = buffer[k].Magnitude * (2.0 / Math.Max(1, nfft));
                    freqs[k] = f;
                    ampls[k] = ampl;
                    if (k > 0 && ampl > maxAmpl)
                    {
                        maxAmpl = ampl;
                        peakFreq = f;
                    }
                }
            }
            finally
            {
                ArrayPool<Complex32>.Shared.Return(buffer);
                ArrayPool<double>.Shared.Return(hann);
            }

            plot.Style(Color.White, Color.White);
            plot.Grid(color: Theme.Line, lineStyle: ScottPlot.LineStyle.Dot);
            plot.BottomAxis.DateTimeFormat(false);
            plot.XAxis.TickLabelFormat((Func<double, string>?)null);

            // Log mode plots log10 of frequency, leaves out the 0 Hz bin, and draws its own tick
            // labels at round frequencies.
            if (_fftLogScale)
            {
                // Compute log10 frequency (skip DC bin at index 0 which is zero anyway)
                int n = numFreqs - 1; // skip DC
                var logF = new double[n];
                var logA = new double[n];
                for (int i = 0; i < n; i++)
                {
                    logF[i] = Math.Log10(Math.Max(0.0001, freqs[i + 1])); // skip DC
                    logA[i] = ampls[i + 1];
                }

                plot.AddScatterLines(logF, logA, Color.FromArgb(220, 38, 38), 1.5f, LineStyle.Solid);
                plot.AddFill(xs: logF, ys: logA, baseline: 0.0, color: Color.FromArgb(35, 220, 38, 38), lineWidth: 0.0);

                plot.XAxis.Label("");
                plot.XAxis.SetSizeLimit(min: 22);

                // Custom log-frequency ticks: 0.05, 0.1, 0.2, 0.5, 1, 2, 5, 10, 20, 50, 100 Hz...
                double[] candidates = { 0.05, 0.1, 0.2, 0.5, 1.0, 2.0, 5.0, 10.0, 20.0, 50.0, 100.0 };
                // The ticks kept run from 0.8 bin spacings up to 1.05 times Nyquist; at 100 Hz and
                // 1024 points that is 0.1 Hz up to 50 Hz.
                double minF = df;
                double maxF = nyquist;
                var tickPos = new List<double>();
                var tickLabels = new List<string>();
                foreach (var c in candidates)
                {
                    if (c >= (minF * 0.8) && c <= (maxF * 1.05))
                    {
                        tickPos.Add(Math.Log10(c));
                        tickLabels.Add(c < 1.0 ? c.ToString("0.##", CultureInfo.InvariantCulture) : c.ToString("0", CultureInfo.InvariantCulture));
                    }
                }
                if (tickPos.Count > 0)
                {
                    plot.XAxis.ManualTickPositions(tickPos.ToArray(), tickLabels.ToArray());
                }

                // Y runs from 0 to 20% above the peak, or to 100 when the spectrum is all zero.
                plot.SetAxisLimits(xMin: Math.Log10(Math.Max(0.0001, minF)), xMax: Math.Log10(maxF), yMin: 0.0, yMax: maxAmpl > 0 ? maxAmpl * 1.2 : 100.0);
            }
            else
            {
                plot.AddScatterLines(freqs, ampls, Color.FromArgb(220, 38, 38), 1.5f, LineStyle.Solid);
                plot.AddFill(xs: freqs, ys: ampls, baseline: 0.0, color: Color.FromArgb(35, 220, 38, 38), lineWidth: 0.0);

                plot.XAxis.Label("");
                plot.XAxis.SetSizeLimit(min: 22);
                plot.XAxis.AutomaticTickPositions();
                plot.SetAxisLimits(xMin: 0.0, xMax: nyquist, yMin: 0.0, yMax: maxAmpl > 0 ? maxAmpl * 1.2 : 100.0);
            }

            plot.YAxis.Label((IsPhysical || IsVoltage || IsMm) ? "Spectral Amplitude (" + UnitLabel + ")" : "Spectral Amplitude (Counts)");
            plot.YAxis.TickLabelFormat((Func<double, string>?)null);
            plot.YAxis.AutomaticTickPositions();

            // Annotation for dominant frequency
            string scaleStr = _fftLogScale ? "Log" : "Linear";
            var annotation = plot.AddAnnotation($"📊 FFT Spectrum [{scaleStr}]  |  Peak: {peakFreq:F2} Hz ({FormatAmp(maxAmpl)} {UnitLabel})  |  Fs: {fs:F1} Hz  NFFT={nfft}", ScottPlot.Alignment.UpperCenter);
            annotation.BackgroundColor = Color.FromArgb(220, 255, 255, 255);
            annotation.BorderColor = Color.FromArgb(180, 195, 210);
            annotation.Font.Bold = true;
            annotation.Font.Size = 9f;
            annotation.Font.Name = "Segoe UI";

            lblPeakToPeak.Text = $"FFT Peak: {peakFreq:F2} Hz (Amp: {FormatAmp(maxAmpl)} {UnitLabel})";

            if (render) formsPlot1.Refresh(false, true);
        }

        /// <summary>
        /// Accepts a comma or a point as the decimal separator and requires 0 &lt; fc &lt; Nyquist.
        /// At 100 Hz, "1,5" gives 1.5 but "60" fails. On failure fc is set to 0.
        /// </summary>
        private bool TryGetCorner(ToolStripTextBox box, out double fc)
        {
            var text = box.Text.Trim().Replace(',', '.');
            double nyquist = _sampleRate * 0.5;
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out fc) && fc > 0 && fc < nyquist)
            {
                return true;
            }
            fc = 0;
            return false;
        }

        /// <summary>
        /// At 100 Hz the message reads 0 &lt; fc &lt; 50 Hz.
        /// </summary>
        private string InvalidCornerMsg() => $"Invalid corner (0 < fc < {_sampleRate * 0.5:0.##} Hz, HPF < LPF) - showing raw";

        /// <summary>
        /// Enables only the corner boxes that the selected filter uses.
        /// </summary>
        private void UpdateFilterControls()
        {
            int mode = cmbFilter.SelectedIndex;
            bool needsFcLow = mode == 2 || mode == 3;  // HPF, BPF
            bool needsFcHigh = mode == 1 || mode == 3; // LPF, BPF
            lblFcLow.Enabled = txtFcLow.Enabled = needsFcLow;
            lblFcHigh.Enabled = txtFcHigh.Enabled = needsFcHigh;
        }

        /// <summary>
        /// Enter applies the corners at once, and the key press is suppressed.
        /// </summary>
        private void txtFc_KeyDown(object? sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Enter) return;
            e.SuppressKeyPress = true;
            RefreshPlotData(true);
        }

        /// <summary>
        /// Leaving a corner box also applies it, so typed values take effect without pressing
        /// Enter.
        /// </summary>
        private void txtFc_Leave(object? sender, EventArgs e) => RefreshPlotData(true);
        private void cmbFilter_SelectedIndexChanged(object? sender, EventArgs e) { UpdateFilterControls(); RefreshPlotData(true); }

        /// <summary>
        /// The P and S buttons toggle on click; arming one disarms the other, so a right-click sets
        /// only one pick.
        /// </summary>
        private void btnPickP_Click(object? sender, EventArgs e)
        {
            if (btnPickP.Checked) btnPickS.Checked = false;
        }

        private void btnPickS_Click(object? sender, EventArgs e)
        {
            if (btnPickS.Checked) btnPickP.Checked = false;
        }

        /// <summary>
        /// Removes both pick lines and times and resets all pick labels; it redraws only in the
        /// time series, where the lines are shown.
        /// </summary>
        private void btnClearPicks_Click(object? sender, EventArgs e)
        {
            var plot = formsPlot1.Plot;
            if (_lineP != null) plot.Remove(_lineP);
            if (_lineS != null) plot.Remove(_lineS);
            _lineP = null;
            _lineS = null;
            _pPickTime = null;
            _sPickTime = null;
            lblPTime.Text = "P: --";
            lblSTime.Text = "S: --";
            lblTsMinusTp.Text = "Ts-p: -- s";
            lblDistance.Text = "Dist: ~-- km";
            if (_currentViewMode == DetailViewMode.Waveform) formsPlot1.Refresh(false, true);
        }

        private void btnResetZoom_Click(object? sender, EventArgs e) => FitAxes(true);

        /// <summary>
        /// Sets the axes to the whole window for the current mode. The time series spans the window
        /// and fits Y to its data, and the spectrogram spans the window and 0 Hz to Nyquist. The
        /// FFT sets only x, which on a log scale runs from fs divided by the larger of 16 and the
        /// chosen FFT size up to Nyquist.
        /// </summary>
        private void FitAxes(bool render = true)
        {
            double offsetDays = _useLocalTime ? TimeZoneInfo.Local.GetUtcOffset(_windowStartUtc).TotalDays : 0.0;

            if (_currentViewMode == DetailViewMode.Waveform)
            {
                formsPlot1.Plot.SetAxisLimitsX(_windowStartUtc.ToOADate() + offsetDays, _windowEndUtc.ToOADate() + offsetDays, xAxisIndex: 0);
                FitYToVisibleX(render);
            }
            else if (_currentViewMode == DetailViewMode.Spectrogram)
            {
                formsPlot1.Plot.SetAxisLimitsX(_windowStartUtc.ToOADate() + offsetDays, _windowEndUtc.ToOADate() + offsetDays, xAxisIndex: 0);
                double nyquist = ((_sampleRate > 0) ? _sampleRate : 100.0) / 2.0;
                formsPlot1.Plot.SetAxisLimitsY(0.0, nyquist, yAxisIndex: 0);
                if (render) formsPlot1.Refresh(false, true);
            }
            else if (_currentViewMode == DetailViewMode.FFT)
            {
                double nyquist = ((_sampleRate > 0) ? _sampleRate : 100.0) / 2.0;
                if (_fftLogScale)
                {
                    double minF = ((_sampleRate > 0) ? _sampleRate : 100.0) / Math.Max(16, _fftNfft);
                    formsPlot1.Plot.SetAxisLimitsX(Math.Log10(Math.Max(0.0001, minF)), Math.Log10(nyquist), xAxisIndex: 0);
                }
                else
                {
                    formsPlot1.Plot.SetAxisLimitsX(0.0, nyquist, xAxisIndex: 0);
                }
                if (render) formsPlot1.Refresh(false, true);
            }
        }

        /// <summary>
        /// Shows time and amplitude, time and frequency, or frequency and amplitude, depending on
        /// the mode. x is turned back from display OA days to UTC before formatting.
        /// </summary>
        private void formsPlot1_MouseMove(object? sender, MouseEventArgs e)
        {
            var (x, y) = formsPlot1.GetMouseCoordinates();

            if (double.IsNaN(x) || double.IsNaN(y))
            {
                lblCursor.Text = "Cursor: --";
                return;
            }

            if (_currentViewMode == DetailViewMode.Waveform)
            {
                // These bounds keep FromOADate within the range a DateTime can hold.
                if (_rawOADates.Length == 0 || x < 2.0 || x > 2958465.0)
                {
                    lblCursor.Text = "Cursor: --";
                    return;
                }

                double offsetDays = _useLocalTime ? TimeZoneInfo.Local.GetUtcOffset(_windowStartUtc).TotalDays : 0.0;
                var tUtc = DateTime.SpecifyKind(DateTime.FromOADate(x - offsetDays), DateTimeKind.Utc);
                var displayTime = _useLocalTime ? tUtc.ToLocalTime() : tUtc;
                string tzLabel = _useLocalTime ? "WIB" : "UTC";
                lblCursor.Text = $"{displayTime:yyyy-MM-dd HH:mm:ss.fff} {tzLabel} | Amp: {FormatAmp(y)} {UnitLabel}";
            }
            else if (_currentViewMode == DetailViewMode.Spectrogram)
            {
                if (x < 2.0 || x > 2958465.0)
                {
                    lblCursor.Text = "Cursor: --";
                    return;
                }
                double offsetDays = _useLocalTime ? TimeZoneInfo.Local.GetUtcOffset(_windowStartUtc).TotalDays : 0.0;
                var tUtc = DateTime.SpecifyKind(DateTime.FromOADate(x - offsetDays), DateTimeKind.Utc);
                var displayTime = _useLocalTime ? tUtc.ToLocalTime() : tUtc;
                string tzLabel = _useLocalTime ? "WIB" : "UTC";
                lblCursor.Text = $"{displayTime:yyyy-MM-dd HH:mm:ss} {tzLabel} | Freq: {Math.Max(0.0, y):F2} Hz";
            }
            else if (_currentViewMode == DetailViewMode.FFT)
            {
                // In log mode x is log10 of frequency, so it is raised back to Hz.
                double displayX = _fftLogScale ? Math.Pow(10.0, x) : x;
                lblCursor.Text = $"Freq: {Math.Max(0.0, displayX):F2} Hz | Amp: {FormatAmp(y)} {UnitLabel}";
            }
        }

        private void formsPlot1_MouseLeave(object? sender, EventArgs e) => lblCursor.Text = "Cursor: --";

        /// <summary>
        /// A right-click places the armed pick at the cursor in the time series. The pick button is
        /// then disarmed, so each pick needs a fresh click.
        /// </summary>
        private void formsPlot1_MouseDown(object? sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Right) return;
            if (!btnPickP.Checked && !btnPickS.Checked) return;
            if (_currentViewMode != DetailViewMode.Waveform) return;

            var (x, _) = formsPlot1.GetMouseCoordinates();
            if (double.IsNaN(x) || x < 2.0 || x > 2958465.0) return;

            // Convert displayed Local/UTC timeline coordinate back to absolute UTC OADate
            double offsetDays = _useLocalTime ? TimeZoneInfo.Local.GetUtcOffset(_windowStartUtc).TotalDays : 0.0;
            var tUtc = DateTime.SpecifyKind(DateTime.FromOADate(x - offsetDays), DateTimeKind.Utc);
            var displayTime = _useLocalTime ? tUtc.ToLocalTime() : tUtc;
            string tzLabel = _useLocalTime ? "WIB" : "UTC";

            var plot = formsPlot1.Plot;

            if (btnPickP.Checked)
            {
                _pPickTime = tUtc; // Always store absolute pick time in UTC
                if (_lineP != null) plot.Remove(_lineP);
                // The line goes at the display coordinate x while the stored time is UTC, so later
                // redraws put it in the same place.
                _lineP = plot.AddVerticalLine(x, Color.FromArgb(202, 138, 4), lineWidth: 2, lineStyle: ScottPlot.LineStyle.Solid);
                lblPTime.Text = $"P: {displayTime:HH:mm:ss.ff} {tzLabel}";
                btnPickP.Checked = false;
            }
            else if (btnPickS.Checked)
            {
                _sPickTime = tUtc; // Always store absolute pick time in UTC
                if (_lineS != null) plot.Remove(_lineS);
                _lineS = plot.AddVerticalLine(x, Color.FromArgb(220, 38, 38), lineWidth: 2, lineStyle: ScottPlot.LineStyle.Solid);
                lblSTime.Text = $"S: {displayTime:HH:mm:ss.ff} {tzLabel}";
                btnPickS.Checked = false;
            }

            // With both picks, the S-minus-P time is shown. Each second of it adds 8 km to the
            // distance estimate, so 5.00 s shows ~40.0 km. If S comes before P, an error is shown
            // in place of a distance.
            if (_pPickTime.HasValue && _sPickTime.HasValue)
            {
                double dtp = (_sPickTime.Value - _pPickTime.Value).TotalSeconds;
                if (dtp < 0)
                {
                    lblTsMinusTp.Text = $"Ts-p: {dtp:F2} s (S < P!)";
                    lblDistance.Text = "Dist: Error (S < P)";
                }
                else
                {
                    lblTsMinusTp.Text = $"Ts-p: {dtp:F2} s";
                    double dist = dtp * 8.0;
                    lblDistance.Text = $"Dist: ~{dist:F1} km";
                }
            }

            formsPlot1.Refresh(false, true);
        }

        /// <summary>
        /// Disposes only the component container.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Lays out a toolbar with the station label, filter choice, corner boxes, and pick and
        /// zoom buttons, then the plot filling the rest, then a status strip for cursor, picks,
        /// peak-to-peak and sample rate. The filter starts as Raw with corners of 1.0 and 10.0 Hz.
        /// </summary>
        private void InitializeComponent()
        {
            this.topToolbar = new ToolStrip();
            this.lblStation = new ToolStripLabel();
            this.sep1 = new ToolStripSeparator();
            this.lblFilter = new ToolStripLabel();
            this.cmbFilter = new ToolStripComboBox();
            this.lblFcLow = new ToolStripLabel();
            this.txtFcLow = new ToolStripTextBox();
            this.lblFcHigh = new ToolStripLabel();
            this.txtFcHigh = new ToolStripTextBox();
            this.sep3 = new ToolStripSeparator();
            this.btnPickP = new ToolStripButton();
            this.btnPickS = new ToolStripButton();
            this.btnClearPicks = new ToolStripButton();
            this.sep4 = new ToolStripSeparator();
            this.btnResetZoom = new ToolStripButton();
            this.formsPlot1 = new ScottPlot.FormsPlot();
            this.statusStrip1 = new StatusStrip();
            this.lblPTime = new ToolStripStatusLabel();
            this.lblCursor = new ToolStripStatusLabel();
            this.lblSTime = new ToolStripStatusLabel();
            this.lblTsMinusTp = new ToolStripStatusLabel();
            this.lblDistance = new ToolStripStatusLabel();
            this.statusSpring = new ToolStripStatusLabel();
            this.lblPeakToPeak = new ToolStripStatusLabel();
            this.lblSampleRate = new ToolStripStatusLabel();
            this.topToolbar.SuspendLayout();
            this.statusStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // topToolbar
            // 
            this.topToolbar.GripStyle = ToolStripGripStyle.Hidden;
            this.topToolbar.RenderMode = ToolStripRenderMode.Professional;
            this.topToolbar.Items.AddRange(new ToolStripItem[] {
                this.lblStation, this.sep1, this.lblFilter, this.cmbFilter,
                this.lblFcLow, this.txtFcLow, this.lblFcHigh, this.txtFcHigh,
                this.sep3, this.btnPickP, this.btnPickS, this.btnClearPicks,
                this.sep4, this.btnResetZoom });
            this.topToolbar.Location = new Point(0, 0);
            this.topToolbar.Name = "topToolbar";
            this.topToolbar.Size = new Size(950, 31);
            this.topToolbar.TabIndex = 0;
            // 
            // lblStation
            // 
            this.lblStation.Font = new System.Drawing.Font("Segoe UI", 9.5F, System.Drawing.FontStyle.Bold);
            this.lblStation.Name = "lblStation";
            this.lblStation.Text = "SCNL";
            // 
            // lblFilter
            // 
            this.lblFilter.Name = "lblFilter";
            this.lblFilter.Text = "Filter:";
            // 
            // cmbFilter
            // 
            this.cmbFilter.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cmbFilter.Items.AddRange(new object[] { "Raw", "Low-pass (LPF)", "High-pass (HPF)", "Band-pass (BPF)" });
            this.cmbFilter.SelectedIndex = 0;
            this.cmbFilter.Size = new Size(120, 25);
            this.cmbFilter.SelectedIndexChanged += this.cmbFilter_SelectedIndexChanged;
            // 
            // lblFcLow
            // 
            this.lblFcLow.Name = "lblFcLow";
            this.lblFcLow.Text = "HPF (Hz):";
            this.lblFcLow.ToolTipText = "High-pass corner (lower edge of band-pass)";
            // 
            // txtFcLow
            // 
            this.txtFcLow.Name = "txtFcLow";
            this.txtFcLow.Text = "1.0";
            this.txtFcLow.Size = new Size(48, 25);
            this.txtFcLow.KeyDown += this.txtFc_KeyDown;
            this.txtFcLow.Leave += this.txtFc_Leave;
            // 
            // lblFcHigh
            // 
            this.lblFcHigh.Name = "lblFcHigh";
            this.lblFcHigh.Text = "LPF (Hz):";
            this.lblFcHigh.ToolTipText = "Low-pass corner (upper edge of band-pass)";
            // 
            // txtFcHigh
            // 
            this.txtFcHigh.Name = "txtFcHigh";
            this.txtFcHigh.Text = "10.0";
            this.txtFcHigh.Size = new Size(48, 25);
            this.txtFcHigh.KeyDown += this.txtFc_KeyDown;
            this.txtFcHigh.Leave += this.txtFc_Leave;
            // 
            // btnPickP
            // 
            this.btnPickP.Text = "🟡 Pick P";
            this.btnPickP.CheckOnClick = true;
            this.btnPickP.Click += this.btnPickP_Click;
            // 
            // btnPickS
            // 
            this.btnPickS.Text = "🔴 Pick S";
            this.btnPickS.CheckOnClick = true;
            this.btnPickS.Click += this.btnPickS_Click;
            // 
            // btnClearPicks
            // 
            this.btnClearPicks.Text = "✖ Clear Picks";
            this.btnClearPicks.Click += this.btnClearPicks_Click;
            // 
            // btnResetZoom
            // 
            this.btnResetZoom.Text = "🔍 Reset Zoom";
            this.btnResetZoom.Click += this.btnResetZoom_Click;
            // 
            // formsPlot1
            // 
            this.formsPlot1.Dock = DockStyle.Fill;
            this.formsPlot1.Location = new Point(0, 31);
            this.formsPlot1.Name = "formsPlot1";
            this.formsPlot1.Size = new Size(950, 489);
            this.formsPlot1.TabIndex = 1;
            this.formsPlot1.MouseDown += this.formsPlot1_MouseDown;
            this.formsPlot1.MouseMove += this.formsPlot1_MouseMove;
            this.formsPlot1.MouseLeave += this.formsPlot1_MouseLeave;
            // 
            // statusStrip1
            // 
            this.statusStrip1.Items.AddRange(new ToolStripItem[] {
                this.lblCursor, this.lblPTime, this.lblSTime, this.lblTsMinusTp,
                this.lblDistance, this.statusSpring, this.lblPeakToPeak, this.lblSampleRate });
            this.statusStrip1.Location = new Point(0, 520);
            this.statusStrip1.Name = "statusStrip1";
            this.statusStrip1.Size = new Size(950, 24);
            this.statusStrip1.TabIndex = 2;
            // 
            // lblCursor
            // 
            this.lblCursor.Name = "lblCursor";
            this.lblCursor.Text = "Cursor: --";
            this.lblCursor.Font = new System.Drawing.Font("Consolas", 9F);
            this.lblCursor.AutoSize = false;
            this.lblCursor.Size = new Size(330, 24);
            this.lblCursor.TextAlign = ContentAlignment.MiddleLeft;
            this.lblCursor.BorderSides = ToolStripStatusLabelBorderSides.Right;
            // 
            // lblPTime
            // 
            this.lblPTime.Name = "lblPTime";
            this.lblPTime.Text = "P: --";
            this.lblPTime.BorderSides = ToolStripStatusLabelBorderSides.Right;
            // 
            // lblSTime
            // 
            this.lblSTime.Name = "lblSTime";
            this.lblSTime.Text = "S: --";
            this.lblSTime.BorderSides = ToolStripStatusLabelBorderSides.Right;
            // 
            // lblTsMinusTp
            // 
            this.lblTsMinusTp.Name = "lblTsMinusTp";
            this.lblTsMinusTp.Text = "Ts-p: -- s";
            this.lblTsMinusTp.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
            this.lblTsMinusTp.BorderSides = ToolStripStatusLabelBorderSides.Right;
            // 
            // lblDistance
            // 
            this.lblDistance.Name = "lblDistance";
            this.lblDistance.Text = "Dist: ~-- km";
            this.lblDistance.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
            this.lblDistance.BorderSides = ToolStripStatusLabelBorderSides.Right;
            // 
            // statusSpring
            // 
            this.statusSpring.Name = "statusSpring";
            this.statusSpring.Spring = true;
            // 
            // lblPeakToPeak
            // 
            this.lblPeakToPeak.Name = "lblPeakToPeak";
            this.lblPeakToPeak.Text = "P-P: -- counts";
            this.lblPeakToPeak.BorderSides = ToolStripStatusLabelBorderSides.Right;
            // 
            // lblSampleRate
            // 
            this.lblSampleRate.Name = "lblSampleRate";
            this.lblSampleRate.Text = "Fs: 100 Hz";
            // 
            // FormWaveDetailViewer
            // 
            this.AutoScaleDimensions = new SizeF(7F, 15F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(950, 260);
            this.Controls.Add(this.formsPlot1);
            this.Controls.Add(this.topToolbar);
            this.Controls.Add(this.statusStrip1);
            this.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormWaveDetailViewer";
            this.StartPosition = FormStartPosition.Manual;
            this.Text = "Waveform Detail - Seismogram Inspection";
            this.topToolbar.ResumeLayout(false);
            this.topToolbar.PerformLayout();
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// One gap-free run: UTC OA dates in ascending order and their counts, always the same
        /// length.
        /// </summary>
        private sealed class WaveSegment
        {
            public double[] OADatesUtc { get; set; } = Array.Empty<double>();
            public double[] Counts { get; set; } = Array.Empty<double>();
        }
    }
}
