/*
 * Runs the monitor's main window. It builds the menus, toolbar, station grid, log and status bar,
 * and creates the settings, the data connector, the SSAM/RSAM processors and the plot windows. On
 * Load, SystemStartAsync connects to an Earthworm wave server, or skips that step for a SEEDLink
 * profile. It then loads the active SCNL stations, builds the shared WaveServer_V station lists
 * and charts, and starts waveform acquisition, RSAM backfill and the WaveServerUpdateAsync loop.
 * That loop wakes each UTC second, fetches each station's elapsed 1-minute and 10-minute windows,
 * computes RSAM and SSAM, plots them and appends records to files. All background tasks share
 * GlobalCancellationTokenSource, which a station change cancels and replaces before start-up runs
 * again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using BelriFen.Model;
using BelriFen.WaveServer_V;
namespace BelriFen
{
    public class MainForm : Form
    {
        /// <summary>
        /// Used once, by the constructor, to prepare the station grid and the log box.
        /// </summary>
        private readonly ApplicationInitializer applicationInitializer;
        /// <summary>
        /// Settings window that also holds the loaded settingParameters, the active profile and the
        /// saved window positions; nearly every method here reads its configuration through it.
        /// </summary>
        public readonly SettingForm ApplicationSettings;
        /// <summary>
        /// Earthworm connection. Its IsConnected flag drives the connect loops and the status bar,
        /// and it is passed to every WaveServer_V created here.
        /// </summary>
        public readonly DataConnector EarthwormDataSource;
        public FormSSAMPlot SSAMPlotForm;
        public FormRSAMPlot RSAMPlotForm;
        public FormWaveformPlot WaveformPlotForm;
        /// <summary>
        /// Null until the helicorder is first opened by ShowHelicorder or RestoreSavedChildForms;
        /// every use checks for null and IsDisposed.
        /// </summary>
        public FormHelicorderPlot? HelicorderPlotForm;
        /// <summary>
        /// Active SCNL stations parsed from settings. The update loop uses the same index for a
        /// station's request windows and for its grid row in UpdateStationLatestTime.
        /// </summary>
        public List<EarthwormSCNL> StationSCNLList;
        private readonly SSAM SSAMProcessor;
        private readonly RSAM RSAMProcessor;
        /// <summary>
        /// When already true, FormClosing skips the confirmation box; it is set as soon as the user
        /// confirms.
        /// </summary>
        public bool IsExiting;
        /// <summary>
        /// Start-up guard: SystemStartAsync returns at once while this is true and clears it in its
        /// finally block.
        /// </summary>
        private bool isStartingSystem;
        /// <summary>
        /// Set once a start-up has launched acquisition; OpenStationManager applies a new station
        /// list only when this is true.
        /// </summary>
        private bool isSystemRunning;
        /// <summary>
        /// Created on first use by the picker button or by the restore on Shown; exposed read-only
        /// through WaveformPickerForm.
        /// </summary>
        private FormWaveformPicker? waveformPickerForm;

        /// <summary>
        /// Holds the designer components, here the TimeUpdater timer, so that Dispose releases
        /// them.
        /// </summary>
        private System.ComponentModel.IContainer components = null!;
        private SplitContainer mainSplitContainer = null!;
        private Panel logContainerPanel = null!;
        private ToolStrip logToolStrip = null!;
        private ToolStripLabel lblLogTitle = null!;
        private ToolStripButton btnLogClear = null!;
        private ToolStripButton btnLogCopy = null!;
        private ToolStripSeparator sepLog = null!;
        private ToolStripButton btnLogAutoScroll = null!;
        private RichTextBox LogPrinter = null!;
        private MenuStrip menuStrip1 = null!;
        private ToolStrip mainToolbar = null!;
        private ToolStripButton tbWaveform = null!;
        private ToolStripButton tbPicker = null!;
        private ToolStripButton tbHelicorder = null!;
        private ToolStripButton tbRSAM = null!;
        private ToolStripButton tbSSAM = null!;
        private ToolStripButton tbSettings = null!;
        private ToolStripButton tbUnits = null!;
        private ToolStripButton tbClearLog = null!;
        private ToolStripMenuItem fileToolStripMenuItem = null!;
        private ToolStripMenuItem toolsToolStripMenuItem = null!;
        private ToolStripMenuItem windowsToolStripMenuItem = null!;
        private ToolStripMenuItem helpToolStripMenuItem = null!;
        private ToolStripMenuItem settingsToolStripMenuItem = null!;
        private ToolStripMenuItem waveformUnitSettingToolStripMenuItem = null!;
        private ToolStripMenuItem clearLogToolStripMenuItem = null!;
        private ToolStripMenuItem exitToolStripMenuItem = null!;
        private ToolStripStatusLabel TimeStampLabel = null!;
        private ToolStripStatusLabel ConnectionStatus = null!;
        private ToolStripSeparator sepStatus1 = null!;
        private ToolStripStatusLabel statusSpring = null!;
        /// <summary>
        /// One-second UI timer, started at the end of the constructor; each tick refreshes the
        /// clock and the connection status.
        /// </summary>
        private System.Windows.Forms.Timer TimeUpdater = null!;
        /// <summary>
        /// Column 1 holds the station text read on double-click and by the context menu; column 2
        /// holds the last-update time written by UpdateStationLatestTime.
        /// </summary>
        public DataGridView StationList = null!;
        /// <summary>
        /// Item index 2 is StationCountLabel, which ApplyStationsAndRestartAsync addresses by
        /// position.
        /// </summary>
        public StatusStrip StatusBar = null!;
        private ToolStripMenuItem SSAMPlot_BTN = null!;
        private ToolStripMenuItem RSAMPlot_BTN = null!;
        private ToolStripMenuItem WaveformPlot_BTN = null!;
        private ToolStripMenuItem WaveformPicker_BTN = null!;
        private ToolStripMenuItem HelicorderPlot_BTN = null!;
        private ToolStripMenuItem aboutToolStripMenuItem = null!;
        private DataGridViewTextBoxColumn Number = null!;
        private DataGridViewTextBoxColumn SCNL = null!;
        private DataGridViewTextBoxColumn LastUpdate = null!;
        private DataGridViewTextBoxColumn SSAM1 = null!;
        private DataGridViewTextBoxColumn RSAM1 = null!;
        private DataGridViewTextBoxColumn RSAM10 = null!;
        private ToolStripStatusLabel StationCountLabel = null!;
        private ToolStripMenuItem resetUIToolStripMenuItem = null!;

        /// <summary>
        /// Shared by every background task that SystemStartAsync starts.
        /// ApplyStationsAndRestartAsync cancels and replaces it, so code must read .Token again
        /// rather than keep an older source.
        /// </summary>
        public CancellationTokenSource GlobalCancellationTokenSource = new CancellationTokenSource();

        /// <summary>
        /// Order matters. The controls must exist before the menus are rebuilt, and the settings
        /// form must exist before the helpers that take it. Settings must be loaded before the UI
        /// is initialized and the station list is parsed. Child plot forms are only sized here;
        /// MainForm_Shown or the menus show them later.
        /// </summary>
        public MainForm()
        {
            InitializeComponent();
            SetupModernMenu();
            SetupStationContextMenu();

            // Initialize all components properly
            ApplicationSettings = new SettingForm(this);
            applicationInitializer = new ApplicationInitializer(this, ApplicationSettings);
            EarthwormDataSource = new DataConnector(this, ApplicationSettings);
            SSAMProcessor = new SSAM(this, ApplicationSettings);
            RSAMProcessor = new RSAM(this, ApplicationSettings);
            
            // Start logging
            Logit("Starting QUAVEVIO-Quake Monitor v3.0.0...");

            // Load settings
            ApplicationSettings.LoadSettings();
            // Initialize the UI
            applicationInitializer.InitApplicationUI(this, StationList, LogPrinter);

            // Load station list
            StationSCNLList = LoadActiveStations();

            // Initialize child forms
            SSAMPlotForm = new FormSSAMPlot(this);
            // The SSAM, RSAM and waveform forms are created only here and are not recreated once
            // disposed; the picker and helicorder are built on demand instead.
            RSAMPlotForm = new FormRSAMPlot(this);
            WaveformPlotForm = new FormWaveformPlot(this);

            // LoadFormPosition fills FormPosition. If it stays null, no bounds are applied and
            // RestoreSavedChildForms does nothing.
            ApplicationSettings.LoadFormPosition();
            if (ApplicationSettings.FormPosition != null)
            {
                // Only set position/size — do NOT show forms here
                SettingForm.ApplyBoundsAndState(RSAMPlotForm, ApplicationSettings.FormPosition.RSAM);
                SettingForm.ApplyBoundsAndState(SSAMPlotForm, ApplicationSettings.FormPosition.SSAM);
                SettingForm.ApplyBoundsAndState(WaveformPlotForm, ApplicationSettings.FormPosition.Waveform);
                // Per-form waveform settings are read only when saved positions exist.
                WaveformPlotForm.LoadFormSettings();
            }
            // A double-click on a row opens the helicorder on that row's station.
            StationList.CellDoubleClick += StationList_CellDoubleClick;

            // Events
            Load += MainForm_Load;
            // Load fires before Shown. MainForm_Load is async void and yields at its first await,
            // so Shown can restore child windows while start-up is still connecting.
            Shown += MainForm_Shown;
            TimeUpdater.Start();
        }

        /// <summary>
        /// Event handlers cannot return a Task. SystemStartAsync catches its own errors inside its
        /// try block, so nothing escapes to the message loop from here.
        /// </summary>
        private async void MainForm_Load(object sender, EventArgs e)
        {
            await SystemStartAsync(GlobalCancellationTokenSource.Token);
        }

        private void MainForm_Shown(object sender, EventArgs e)
        {
            RestoreSavedChildForms();
        }

        /// <summary>
        /// Reopens each child window marked Visible in the saved positions, in the order waveform,
        /// RSAM, SSAM, picker and helicorder. It may run before SystemStartAsync has built the
        /// plots, so each branch creates the plot objects or forms it is missing. Nothing happens
        /// when FormPosition is null.
        /// </summary>
        private void RestoreSavedChildForms()
        {
            var formPosition = ApplicationSettings.FormPosition;
            if (formPosition == null)
                return;

            // Ensure StationSCNLList is populated
            if (StationSCNLList == null || StationSCNLList.Count == 0)
            {
                // If settings hold no active stations, the list stays empty. The plot-building
                // steps below are then skipped, but the windows are still shown.
                StationSCNLList = LoadActiveStations();
            }

            // Waveform
            if (formPosition.Waveform != null && formPosition.Waveform.Visible &&
                WaveformPlotForm != null && !WaveformPlotForm.IsDisposed)
            {
                // Initialize plot panels first if needed
                if (WaveformPlotForm.WavePlotters == null || 
                    WaveformPlotForm.WavePlotters.Length == 0 || 
                    WaveformPlotForm.WavePlotters[0] == null)
                {
                    // Plots are built only when the waveform form has none yet and stations exist.
                    if (StationSCNLList != null && StationSCNLList.Count > 0)
                    {
                        WaveformPlotForm.InitializeWaveformPlots(StationSCNLList);
                    }
                }
                // Load station selections
                WaveformPlotForm.LoadCalibrationSettings();
                WaveformPlotForm.EnsureAcquisitionRunning(); // Start acquisition
                // Bounds are applied again just before showing, after any plot set-up above.
                SettingForm.ApplyBoundsAndState(WaveformPlotForm, formPosition.Waveform);
                ShowChildForm(WaveformPlotForm, formPosition.Waveform);
            }

            // RSAM
            if (formPosition.RSAM != null && formPosition.RSAM.Visible &&
                RSAMPlotForm != null && !RSAMPlotForm.IsDisposed)
            {
                // Initialize RSAM display FIRST (requires WaveServerRequestList)
                if (StationSCNLList != null && StationSCNLList.Count > 0)
                {
                    if (RSAMPlotForm.waveServer_V == null)
                    {
                        // If start-up later reaches its station set-up, it assigns a new
                        // WaveServer_V over this one.
                        RSAMPlotForm.waveServer_V = new WaveServer_V.WaveServer_V(
                            EarthwormDataSource, StationSCNLList, this, ApplicationSettings);
                    }
                    // Chart building is skipped when the first RSAM plotter already exists, so a
                    // chart built by start-up is not rebuilt here.
                    if (RSAMPlotForm.RSAMPlotter == null ||
                        RSAMPlotForm.RSAMPlotter.Length == 0 ||
                        RSAMPlotForm.RSAMPlotter[0] == null)
                    {
                        RSAMProcessor.GenerateRSAMChart(RSAMPlotForm.waveServer_V, RSAMPlotForm);
                        RSAMProcessor.CustomizeRSAMPlot(RSAMPlotForm.waveServer_V, RSAMPlotForm);
                    }
                }
                SettingForm.ApplyBoundsAndState(RSAMPlotForm, formPosition.RSAM);
                ShowChildForm(RSAMPlotForm, formPosition.RSAM);
            }

            // SSAM
            if (formPosition.SSAM != null && formPosition.SSAM.Visible &&
                SSAMPlotForm != null && !SSAMPlotForm.IsDisposed)
            {
                // SSAM only needs its bounds here; its chart is built by SystemStartAsync.
                SettingForm.ApplyBoundsAndState(SSAMPlotForm, formPosition.SSAM);
                ShowChildForm(SSAMPlotForm, formPosition.SSAM);
            }

            // Waveform Picker
            if (formPosition.WaveformPicker != null && formPosition.WaveformPicker.Visible)
            {
                // A picker that was never opened, or was closed and disposed, is rebuilt. Only a
                // newly created picker receives the saved bounds.
                if (waveformPickerForm == null || waveformPickerForm.IsDisposed)
                {
                    waveformPickerForm = new FormWaveformPicker(this);
                    SettingForm.ApplyBoundsAndState(waveformPickerForm, formPosition.WaveformPicker);
                }
                // Unit calibration is reloaded each time the picker is shown, whether it is new or
                // reused.
                waveformPickerForm.LoadUnitCalibration();
                ShowChildForm(waveformPickerForm, formPosition.WaveformPicker);
            }

            // Helicorder
            if (formPosition.Helicorder != null && formPosition.Helicorder.Visible)
            {
                if (HelicorderPlotForm == null || HelicorderPlotForm.IsDisposed)
                {
                    HelicorderPlotForm = new FormHelicorderPlot(this);
                    // Saved bounds are applied only to a newly created helicorder, so an existing
                    // window keeps its place.
                    SettingForm.ApplyBoundsAndState(HelicorderPlotForm, formPosition.Helicorder);
                }
                if (StationSCNLList != null && StationSCNLList.Count > 0)
                {
                    // The saved Station string, in the STATION:CHANNEL:NETWORK:LOCATION form
                    // written by SaveAllUIPosition, selects the helicorder's initial station.
                    HelicorderPlotForm.SetStations(StationSCNLList, formPosition.Helicorder.Station);
                }
                ShowChildForm(HelicorderPlotForm, formPosition.Helicorder);
            }
        }

        /// <summary>
        /// Writes one station's last-data time into grid column 2. epochSeconds is scaled to
        /// milliseconds and truncated, so 12.3456 s becomes 12345 ms. The text is local or UTC
        /// according to UseLocalTime, formatted as yyyy-MM-dd HH:mm:ss.fff. Calls from background
        /// threads are posted with BeginInvoke, and an index past the last row is ignored.
        /// </summary>
        public void UpdateStationLatestTime(int stationIdx, double epochSeconds)
        {
            if (IsDisposed)
                return;

            DateTimeOffset parsedOffset = DateTimeOffset.FromUnixTimeMilliseconds((long)(epochSeconds * 1000));
            // Any null in the settings chain compares unequal to true, so the time falls back to
            // UTC.
            DateTime updatedTime = ApplicationSettings?.settingParameters?.General?.UseLocalTime == true
                ? parsedOffset.ToLocalTime().DateTime
                : parsedOffset.UtcDateTime;
            string updatedTs = updatedTime.ToString("yyyy-MM-dd HH:mm:ss.fff");

            if (InvokeRequired)
            {
                // BeginInvoke can throw once the window handle is gone during shutdown; the update
                // is then dropped.
                try
                {
                    BeginInvoke(() =>
                    {
                        // Checked again inside the posted delegate, because the form may close or
                        // the rows may be cleared before it runs.
                        if (!IsDisposed && StationList.Rows.Count > stationIdx)
                        {
                            StationList.Rows[stationIdx].Cells[2].Value = updatedTs;
                        }
                    });
                }
                catch { }
            }
            else
            {
                if (StationList.Rows.Count > stationIdx)
                {
                    StationList.Rows[stationIdx].Cells[2].Value = updatedTs;
                }
            }
        }

        /// <summary>
        /// Start-up sequence shared by Load and by station changes. It connects, loads stations,
        /// builds the shared station catalogue and the SSAM and RSAM charts, then launches waveform
        /// acquisition, the update loop and RSAM backfill. Any failing step logs and returns
        /// without setting isSystemRunning. The token passed in is kept by every background task
        /// started here.
        /// </summary>
        private async Task SystemStartAsync(CancellationToken cancellationToken)
        {
            // A second call while a start is in progress returns immediately. The finally block
            // clears the flag even on the early returns below.
            if (isStartingSystem)
                return;
            isStartingSystem = true;

            try
            {
                // Connect to data source. SEEDLink is not gated behind the Earthworm connection loop.
                try
                {
                    // The profile type is matched case-insensitively; any other value, or no
                    // active profile, takes the Earthworm path.
                    bool isSeedLink = string.Equals(ApplicationSettings.ActiveProfile?.SourceType,
                        "SEEDLink Server", StringComparison.OrdinalIgnoreCase);
                    if (!isSeedLink)
                    {
                        // Retries until connected or cancelled, waiting DelayInterval milliseconds
                        // between tries; with DelayInterval 5000 the log reads "retrying in 5
                        // seconds". A cancel during the wait makes Task.Delay throw, and the catch
                        // below logs it.
                        while (!EarthwormDataSource.IsConnected && !cancellationToken.IsCancellationRequested)
                        {
                            // Host and port are read again on each attempt, so values changed in
                            // settings are used by the next try.
                            bool connected = await EarthwormDataSource.ConnectToDataSource(
                                ApplicationSettings.settingParameters.DataSource.IPAddress,
                                ApplicationSettings.settingParameters.DataSource.Port);
                            if (!connected)
                            {
                                Logit($"Connection failed, retrying in {ApplicationSettings.settingParameters.DataSource.DelayInterval / 1000.0} seconds...");
                                await Task.Delay(ApplicationSettings.settingParameters.DataSource.DelayInterval, cancellationToken);
                            }
                        }
                    }
                    else
                    {
                        // No connection is made for SEEDLink here; the profile name, host and port
                        // only go to the window title and the log.
                        var slProfile = ApplicationSettings.ActiveProfile?.Name ?? "SEEDLink";
                        var slHost = ApplicationSettings.settingParameters.DataSource.IPAddress;
                        var slPort = ApplicationSettings.settingParameters.DataSource.Port;
                        this.Text = $"QUAVEVIO-Quake Monitor - [SEEDLink: {slProfile} ({slHost}:{slPort})]";
                        Logit($"Active data source: SEEDLink Server '{slProfile}' at {slHost}:{slPort}.");
                    }

                    // Station list from the active profile.
                    if (StationSCNLList == null || StationSCNLList.Count == 0)
                    {
                        StationSCNLList = LoadActiveStations();
                    }

                    // Checked again after loading, because the settings may contain no entries
                    // that parse as SCNL.
                    if (StationSCNLList == null || StationSCNLList.Count == 0)
                    {
                        Logit("No active stations configured. Opening Station Manager for Earthworm tank discovery...");
                        // Show Station Manager with auto-scan on the UI thread
                        if (InvokeRequired)
                        {
                            // Invoke blocks until the modal dialog closes. isStartingSystem is
                            // still true at this point, so confirming the dialog does not trigger
                            // OpenStationManager's restart; start-up goes on with whatever list
                            // exists afterwards.
                            Invoke(new Action(() => OpenStationManager(autoScan: true)));
                        }
                        else
                        {
                            OpenStationManager(autoScan: true);
                        }

                        if (StationSCNLList == null || StationSCNLList.Count == 0)
                        {
                            Logit("No stations selected. Open Tools -> Station Manager (Ctrl+M) anytime to discover and select stations.");
                            return;
                        }
                    }

                    // Captured once, so every step below receives the same list even if
                    // StationSCNLList is reassigned in the meantime.
                    var scnlList = StationSCNLList;

                    // Push stations to Helicorder form
                    if (HelicorderPlotForm != null && !HelicorderPlotForm.IsDisposed)
                    {
                        // A null target leaves the helicorder to choose its own station.
                        HelicorderPlotForm.SetStations(scnlList, null);
                    }

                    if (isSeedLink)
                    {
                        // SeedLink has no wave_serverV catalog: build the SSAM station list directly and share it with RSAM.
                        SSAMPlotForm.waveServer_V = new WaveServer_V.WaveServer_V(
                            EarthwormDataSource, scnlList, this, ApplicationSettings);
                        // A false result ends start-up before any chart is built.
                        if (!SSAMPlotForm.waveServer_V.PopulateSeedLinkStations())
                        {
                            Logit("Failed to initialize SEEDLink stations!");
                            return;
                        }
                        // Awaited so that it completes before RSAM copies the entries of
                        // MenuListItems below.
                        await SSAMPlotForm.waveServer_V.SyncSeedLinkTankTimesAsync();

                        RSAMPlotForm.waveServer_V = new WaveServer_V.WaveServer_V(
                            EarthwormDataSource, scnlList, this, ApplicationSettings);
                        // RSAM gets its own WaveServer_V, but its MenuListItems receive the
                        // entries already built for SSAM, so the station catalogue is built only
                        // once.
                        RSAMPlotForm.waveServer_V.MenuListItems.AddRange(SSAMPlotForm.waveServer_V.MenuListItems);
                    }
                    else
                    {
                        // Earthworm path: discover the wave_serverV tank catalogue once and share it.
                        SSAMPlotForm.waveServer_V = new WaveServer_V.WaveServer_V(
                            EarthwormDataSource, scnlList, this, ApplicationSettings);
                        // A false result ends start-up before any chart is built.
                        if (!await SSAMPlotForm.waveServer_V.GetMenuAsync())
                        {
                            Logit("Failed to get menu for stations!");
                            return;
                        }

                        RSAMPlotForm.waveServer_V = new WaveServer_V.WaveServer_V(
                            EarthwormDataSource, scnlList, this, ApplicationSettings);
                        RSAMPlotForm.waveServer_V.MenuListItems.AddRange(SSAMPlotForm.waveServer_V.MenuListItems);
                    }

                    // Plot setup (identical for both sources).
                    if (!SSAMProcessor.GenerateSSAMChart(SSAMPlotForm.waveServer_V, SSAMPlotForm))
                    { Logit("Failed to generate SSAM chart!"); return; }
                    // Each chart step returns false on failure. The first failure ends start-up,
                    // leaving the later charts unbuilt and no background task started.
                    if (!SSAMProcessor.CustomizeSSAMPlot(SSAMPlotForm.waveServer_V, SSAMPlotForm))
                    { Logit("Failed to customize SSAM plot!"); return; }
                    if (!RSAMProcessor.GenerateRSAMChart(RSAMPlotForm.waveServer_V, RSAMPlotForm))
                    { Logit("Failed to generate RSAM chart!"); return; }
                    if (!RSAMProcessor.CustomizeRSAMPlot(RSAMPlotForm.waveServer_V, RSAMPlotForm))
                    { Logit("Failed to customize RSAM plot!"); return; }

                    // Waveform monitor + background acquisition.
                    if (InvokeRequired)
                    {
                        // Plots are built on the UI thread, and Invoke waits, so acquisition
                        // starts only after they exist.
                        Invoke(new Action(() => WaveformPlotForm.InitializeWaveformPlots(scnlList)));
                    }
                    else
                    {
                        WaveformPlotForm.InitializeWaveformPlots(scnlList);
                    }
                    // The returned task is not awaited, so start-up continues immediately.
                    WaveformPlotForm.StartRealtimeAcquisitionAsync(cancellationToken);

                    // SSAM / RSAM plot window background updates (same loop for both sources).
                    _ = Task.Run(async () => { await WaveServerUpdateAsync(cancellationToken); }, cancellationToken);

                    // Backfill RSAM history in the background.
                    _ = Task.Run(async () => 
                    {
                        // Backfill uses the RSAM station set built above and the same token as the
                        // update loop.
                        await RSAMProcessor.BackfillRSAMHistoryAsync(RSAMPlotForm.waveServer_V, RSAMPlotForm, cancellationToken);
                    }, cancellationToken);

                    // Reached only after every step above succeeded; OpenStationManager checks
                    // this flag before restarting.
                    isSystemRunning = true;
                }
                catch (Exception ex)
                {
                    Logit("Error during initialization: " + ex.Message);
                }
            }
            finally { isStartingSystem = false; }
        }


        /// <summary>
        /// Per-second loop that turns incoming data into RSAM and SSAM results. It first arms
        /// 1-minute and 10-minute request windows for every station, then polls every 10 ms. When
        /// the UTC second changes, it checks each station and fetches any window whose EndTime has
        /// passed. A fetched window is re-armed from the current time and its results are plotted
        /// and appended to files. Repeated null fetches eventually skip a window.
        /// </summary>
        private async Task WaveServerUpdateAsync(CancellationToken cancellationToken)
        {
            try
            {
                if (SSAMPlotForm.waveServer_V == null)
                {
                    Logit("System abort, waveServer_V scnl lsit is null!");
                    return;
                }

                //Initialize Request Field For The First Time or reset all the time
                for (int i = 0; i < SSAMPlotForm.waveServer_V!.scnlList.Count; i++)
                {
                    // The time is read per station, so a pass that crosses a second boundary arms
                    // some stations one second later than others.
                    long currentEpochSec = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                    SSAMPlotForm.InitializeWaveServerRequest_1Minute(currentEpochSec, i);
                    RSAMPlotForm.InitializeWaveServerRequest_1Minute(currentEpochSec, i);
                    RSAMPlotForm.InitializeWaveServerRequest_10Minute(currentEpochSec, i);
                }
                // Starting from the current second means the first checks run at the next change
                // of second, not immediately.
                var LastSecond = DateTime.UtcNow.Second;
                // -1 matches no real second, so the first multiple of five always triggers a
                // status refresh.
                var LastStatusCheckSecond = -1;
                // Check If Time is up
                bool isSeedLink = string.Equals(ApplicationSettings.ActiveProfile?.SourceType,
                    "SEEDLink Server", StringComparison.OrdinalIgnoreCase);
                while (!cancellationToken.IsCancellationRequested)
                {
                    // SEEDLink data comes from the waveform monitor's local buffers, so that path
                    // runs without the Earthworm connection.
                    if (isSeedLink || EarthwormDataSource.IsConnected)
                    {
                        // All window arithmetic uses UTC; UseLocalTime only affects what is
                        // written to files and to the grid.
                        var CurrentTime = DateTime.UtcNow;
                        // WaveServer_V request are on 1 second base
                        if (CurrentTime.Second != LastSecond)
                        {
                            LastSecond = CurrentTime.Second;

                            // Update Latest Update Time & Status on StationList column cell index (2 & 3), every 5s
                            if (!isSeedLink && CurrentTime.Second % 5 == 0 && CurrentTime.Second != LastStatusCheckSecond)
                            {
                                LastStatusCheckSecond = CurrentTime.Second; // Prevents multiple triggers within the same second
                                // Runs at seconds 0, 5, 10 and so on, for Earthworm only. Each
                                // station's latest time is awaited in turn, so with many stations
                                // this refresh delays the window checks of the same second.
                                for (int i = 0; i < SSAMPlotForm.waveServer_V!.scnlList.Count; i++)
                                {
                                    var latestUpdateTime = await SSAMPlotForm.waveServer_V.GetLatestUpdateTime
                                        (SSAMPlotForm.waveServer_V!.scnlList[i]);
                                    if (latestUpdateTime != null)
                                    {
                                        // EndTime is passed as epoch seconds;
                                        // UpdateStationLatestTime posts the grid write to the UI
                                        // thread.
                                        UpdateStationLatestTime(i, latestUpdateTime.EndTime);
                                    }
                                }
                            }

                            // Unified per-second check — uses a global Unix time so all stations share a consistent 10-minute window
                            long nowUnixGlobal = new DateTimeOffset(CurrentTime).ToUnixTimeSeconds();
                            // For each station, the 10-minute window is checked first, then the
                            // 1-minute window. A continue in the 10-minute branch moves on to the
                            // next station, so that station's 1-minute check waits until a later
                            // second.
                            for (int i = 0; i < SSAMPlotForm.waveServer_V!.scnlList.Count; i++)
                            {
                                //10 Minute RSAM Data
                                if (nowUnixGlobal >= RSAMPlotForm.WaveServerRequestList_10Minute[i].EndTime)
                                {
                                    // If the RSAM station set is missing, only a log line is
                                    // written and the window stays as it is.
                                    if (RSAMPlotForm.waveServer_V is not null)
                                    {
                                        EarthwormTrace.Trace2Pack? waveData10 = null;
                                        if (isSeedLink)
                                        {
                                            // Read the window from the waveform monitor's local buffer for this station.
                                            var buf = WaveformPlotForm.StationBuffers != null
                                                      && WaveformPlotForm.StationBuffers.Length > i
                                                      ? WaveformPlotForm.StationBuffers[i] : null;
                                            // With no buffer for this station, waveData10 stays
                                            // null and counts as a null fetch below.
                                            if (buf != null)
                                            {
                                                // Wait until the buffer covers the whole window.
                                                if (buf.LastSampleEpoch < RSAMPlotForm.WaveServerRequestList_10Minute[i].EndTime)
                                                    continue;
                                                waveData10 = buf.ExtractTrace2Pack(
                                                    RSAMPlotForm.WaveServerRequestList_10Minute[i].StartTime,
                                                    RSAMPlotForm.WaveServerRequestList_10Minute[i].EndTime);
                                            }
                                        }
                                        else
                                        {
                                            // The server's latest time for this station must reach
                                            // the window's EndTime. Until then the station is
                                            // skipped without counting a retry.
                                            var latestUpdateTime10 = await RSAMPlotForm.waveServer_V.GetLatestUpdateTime
                                                (RSAMPlotForm.waveServer_V!.scnlList[i]);
                                            if (latestUpdateTime10 is null || latestUpdateTime10.EndTime < RSAMPlotForm.WaveServerRequestList_10Minute[i].EndTime)
                                                continue;
                                            waveData10 = await EarthwormDataSource.GetWaveData
                                                (    RSAMPlotForm.waveServer_V!.scnlList[i],
                                                     RSAMPlotForm.WaveServerRequestList_10Minute[i],
                                                     RSAMPlotForm.waveServer_V,ApplicationSettings);
                                        }

                                        if (waveData10 is not null)
                                        {
                                            // The next 10-minute window is armed from
                                            // nowUnixGlobal as soon as data has arrived, whether
                                            // or not the RSAM update below succeeds.
                                            // The window just fetched is kept for the RSAM slice.
                                            var fetchedWindow10 = RSAMPlotForm.WaveServerRequestList_10Minute[i];
                                            RSAMPlotForm.InitializeWaveServerRequest_10Minute(nowUnixGlobal, i);
                                            // A false result only logs, and no record is saved for
                                            // this window.
                                            if (!RSAMPlotForm.UpdateRSAMData_10Minute(i, RSAMProcessor.CalculateRSAM(waveData10, fetchedWindow10)))
                                            {
                                                Logit("Failed to update RSAM data for 10 minutes RSAM window, station " + RSAMPlotForm.waveServer_V.scnlList[i].StationName);
                                            }
                                            else
                                            {
                                                // Persist the 10-minute record
                                                DateTimeOffset resultTime = DateTimeOffset.FromUnixTimeMilliseconds(RSAMPlotForm.LatestRSAMData_10Minute[i].DateTimeMillisecond);
                                                // The millisecond timestamp becomes a DateTime and,
                                                // with UseLocalTime, is shifted to local time. That
                                                // value is used for both the file name and the
                                                // record line.
                                                DateTime resultDateTime = resultTime.DateTime;
                                                DateTime saveTime = ApplicationSettings.settingParameters.General.UseLocalTime
                                                    ? resultDateTime.ToLocalTime() : resultDateTime;
                                                string filePath = Path.Combine(RSAMPlotForm.LatestRSAMData_10Minute[i].RSAMFileDirectory,
                                                    RSAMPlotForm.GenerateRSAMFileName_10Minute(saveTime, SSAMPlotForm.waveServer_V.scnlList[i]));
                                                
                                                // The record line holds the time, then the RSAM
                                                // value, maximum and minimum padded to six digits
                                                // with a sign when negative (42 becomes 000042, -42
                                                // becomes -000042), then sample count and DC offset,
                                                // separated by a comma and a space.
                                                string fileLine = saveTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + ", " +
                                                                  (RSAMPlotForm.LatestRSAMData_10Minute[i].RSAMValue).ToString("000000;-000000") + ", " +
                                                                  (RSAMPlotForm.LatestRSAMData_10Minute[i].RSAM_Max).ToString("000000;-000000") + ", " +
                                                                  (RSAMPlotForm.LatestRSAMData_10Minute[i].RSAM_Min).ToString("000000;-000000") + ", " +
                                                                  RSAMPlotForm.LatestRSAMData_10Minute[i].SampleCount.ToString() + ", " +
                                                                  RSAMPlotForm.LatestRSAMData_10Minute[i].DCOffset.ToString() + "\n";
                                                
                                                RSAM.AppendRSAMRecord(filePath, fileLine);
                                            }
                                        }
                                        else
                                        {
                                            // SAFETY NET: advance the 10-min window after repeated null responses once it has elapsed.
                                            RSAMPlotForm.WaveServerRequestList_10Minute[i].RetryCount++;
                                            // Both conditions are needed: the window must be past
                                            // its EndTime, and RetryCount must reach
                                            // SSAMMaxNullRetries, the limit the 1-minute path also
                                            // uses. With a limit of 3, the third null response
                                            // advances the window.
                                            if (nowUnixGlobal > RSAMPlotForm.WaveServerRequestList_10Minute[i].EndTime
                                                && RSAMPlotForm.WaveServerRequestList_10Minute[i].RetryCount >= ApplicationSettings.SSAMMaxNullRetries)
                                            {
                                                // The new start shown is the current time rounded
                                                // down to ten minutes: at 1234 s, 1234 % 600 is 34,
                                                // giving 1200.
                                                Logit($"RSAM: Advancing 10-minute request for {RSAMPlotForm.waveServer_V.scnlList[i].StationName} due to repeated null responses ({RSAMPlotForm.WaveServerRequestList_10Minute[i].RetryCount}x). Old window [{RSAMPlotForm.WaveServerRequestList_10Minute[i].StartTime}–{RSAMPlotForm.WaveServerRequestList_10Minute[i].EndTime}], new start {nowUnixGlobal - (nowUnixGlobal % 600)}.");
                                                RSAMPlotForm.InitializeWaveServerRequest_10Minute(nowUnixGlobal, i);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        Logit("Failed to get wave data for 10 minutes RSAM window, station posibly null or not available");
                                    }
                                }

                                //1 Minute SSAM and RSAM Data
                                if (nowUnixGlobal >= SSAMPlotForm.WaveServerRequestList_1Minute[i].EndTime)
                                {
                                    EarthwormTrace.Trace2Pack? waveData = null;
                                    if (isSeedLink)
                                    {
                                        var buf = WaveformPlotForm.StationBuffers != null
                                                  && WaveformPlotForm.StationBuffers.Length > i
                                                  ? WaveformPlotForm.StationBuffers[i] : null;
                                        // As in the 10-minute branch, a missing buffer leaves
                                        // waveData null. A buffer that does not yet reach EndTime
                                        // skips this station until a later second.
                                        if (buf != null)
                                        {
                                            // Wait until the buffer covers the whole window.
                                            if (buf.LastSampleEpoch < SSAMPlotForm.WaveServerRequestList_1Minute[i].EndTime)
                                                continue;
                                            waveData = buf.ExtractTrace2Pack(
                                                SSAMPlotForm.WaveServerRequestList_1Minute[i].StartTime,
                                                SSAMPlotForm.WaveServerRequestList_1Minute[i].EndTime);
                                        }
                                    }
                                    else
                                    {
                                        // Same readiness check as the 10-minute branch: no retry
                                        // is counted while the server's data ends before EndTime.
                                        var latestUpdateTime = await SSAMPlotForm.waveServer_V.GetLatestUpdateTime
                                            (SSAMPlotForm.waveServer_V!.scnlList[i]);
                                        if (latestUpdateTime is null || latestUpdateTime.EndTime < SSAMPlotForm.WaveServerRequestList_1Minute[i].EndTime)
                                            continue;
                                        waveData = await EarthwormDataSource.GetWaveData
                                                    (SSAMPlotForm.waveServer_V!.scnlList[i],
                                                    SSAMPlotForm.WaveServerRequestList_1Minute[i],
                                                    SSAMPlotForm.waveServer_V,
                                                    ApplicationSettings);
                                    }

                                    if (waveData is not null)
                                    {
                                        // The window just fetched is kept for the RSAM and SSAM
                                        // slices and the SSAM record time.
                                        var fetchedWindow = SSAMPlotForm.WaveServerRequestList_1Minute[i];
                                        //Initialize Next Request
                                        SSAMPlotForm.InitializeWaveServerRequest_1Minute(nowUnixGlobal, i);
                                        // The SSAM and RSAM 1-minute windows are re-armed
                                        // together, so both request lists stay aligned for the
                                        // shared fetch.
                                        RSAMPlotForm.InitializeWaveServerRequest_1Minute(nowUnixGlobal, i);

                                        //Edit Local Reference
                                        var scnlReference = SSAMPlotForm.waveServer_V.scnlList[i];

                                        //Calculate RSAM
                                        if (!RSAMPlotForm.UpdateRSAMData_1Minute(i, RSAMProcessor.CalculateRSAM(waveData, fetchedWindow)))
                                        {
                                            Logit("Failed to update RSAM data for station " + scnlReference.StationName);
                                        }
                                        else
                                        {
                                            // Same save steps as the 10-minute record, with the
                                            // 1-minute file name.
                                            DateTimeOffset resultTime = DateTimeOffset.FromUnixTimeMilliseconds(RSAMPlotForm.LatestRSAMData_1Minute[i].DateTimeMillisecond);
                                            DateTime resultDateTime = resultTime.DateTime;
                                            DateTime saveTime = ApplicationSettings.settingParameters.General.UseLocalTime
                                                ? resultDateTime.ToLocalTime() : resultDateTime;
                                            string filePath = Path.Combine(RSAMPlotForm.LatestRSAMData_1Minute[i].RSAMFileDirectory,
                                                RSAMPlotForm.GenerateRSAMFileName_1Minute(saveTime,scnlReference));
                                            
                                            string fileLine = saveTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + ", " +
                                                              (RSAMPlotForm.LatestRSAMData_1Minute[i].RSAMValue).ToString("000000;-000000") + ", " +
                                                              (RSAMPlotForm.LatestRSAMData_1Minute[i].RSAM_Max).ToString("000000;-000000") + ", " +
                                                              (RSAMPlotForm.LatestRSAMData_1Minute[i].RSAM_Min).ToString("000000;-000000") + ", " +
                                                              RSAMPlotForm.LatestRSAMData_1Minute[i].SampleCount.ToString() + ", " +
                                                              RSAMPlotForm.LatestRSAMData_1Minute[i].DCOffset.ToString() + "\n";
                                            
                                            RSAM.AppendRSAMRecord(filePath, fileLine);
                                        }
                                        //Calculate each SSAM band and store the output data
                                        for (int k = 0; k < SSAMPlotForm.SSAMBandFrequencyList.Count; k++)
                                        {
                                            // waveData.data is checked inside the band loop, so a
                                            // trace without samples logs once per configured band.
                                            if (waveData.data == null)
                                            {
                                                Logit("SSAM: Data is null for " + scnlReference.StationName);
                                                continue;
                                            }
                                            
                                            // A null result leaves this band's plot buffer and
                                            // file untouched.
                                            double[]? ssamProcessedData = SSAMProcessor.CalculateSSAM
                                                (waveData, SSAMPlotForm.SSAMBandFrequencyList[k].Frequency,
                                                 128.0, fetchedWindow, 1024);

                                            if (ssamProcessedData is not null)
                                            {
                                                SSAMPlotForm.SSAMBandFrequencyList[k].PlotBuffer = ssamProcessedData;

                                                // The record time is the start of the minute
                                                // fetched, not the trace header, whose first packet
                                                // may start before it.
                                                DateTime resultTime = DateTimeOffset.
                                                    FromUnixTimeMilliseconds((long)fetchedWindow.StartTime * 1000).DateTime;
                                                DateTime saveTime = ApplicationSettings.settingParameters.General.UseLocalTime ?
                                                    resultTime.ToLocalTime() : resultTime;
                                                // Each band keeps one save folder per station index;
                                                // band k of station i is written under
                                                // SSAMSCNLSavePath[i] of band k.
                                                string filePath = Path.Combine(SSAMPlotForm.SSAMBandFrequencyList[k].SSAMSCNLSavePath[i],
                                                    SSAMPlotForm.GenerateSSAMFileName(saveTime, scnlReference));
                                                // SSAM lines are separated by commas without spaces:
                                                // the time, then each band value padded on the left
                                                // with zeros to seven characters. For example, 123.5
                                                // is written as 00123.5, and longer values are
                                                // written unchanged.
                                                string fileLine = saveTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "," +
                                                    string.Join(",", ssamProcessedData.Select(val => val.ToString().PadLeft(7, '0'))) + "\n";

                                                // The folder is created on demand before appending.
                                                // A path with no directory part gives an empty name
                                                // and skips this step.
                                                string? directory = Path.GetDirectoryName(filePath);
                                                if (!string.IsNullOrEmpty(directory))
                                                {
                                                    if (!Directory.Exists(directory))
                                                    {
                                                        Directory.CreateDirectory(directory);
                                                    }
                                                }
                                                // AppendAllText opens the file for each line,
                                                // creating it if missing, and closes it again.
                                                File.AppendAllText(filePath, fileLine);
                                            }
                                        }
                                        // Runs once per station, after all bands, even when some
                                        // bands returned null.
                                        SSAMPlotForm.PutDataToSSAMPlot(i);
                                    }
                                    else
                                    {
                                        // SAFETY NET for the 1-minute window shared by the SSAM and RSAM 1-min paths:
                                        // advance it after repeated null responses once it has elapsed.
                                        SSAMPlotForm.WaveServerRequestList_1Minute[i].RetryCount++;
                                        // RSAM's counter is raised as well, but only the SSAM
                                        // count decides when the shared window is advanced.
                                        RSAMPlotForm.WaveServerRequestList_1Minute[i].RetryCount++;
                                        if (nowUnixGlobal > SSAMPlotForm.WaveServerRequestList_1Minute[i].EndTime
                                            && SSAMPlotForm.WaveServerRequestList_1Minute[i].RetryCount >= ApplicationSettings.SSAMMaxNullRetries)
                                        {
                                            // The new start shown is the current minute boundary:
                                            // at 1234 s, 1234 % 60 is 34, giving 1200.
                                            Logit($"SSAM/RSAM: Advancing 1-minute request for {SSAMPlotForm.waveServer_V.scnlList[i].StationName} due to repeated null responses ({SSAMPlotForm.WaveServerRequestList_1Minute[i].RetryCount}x). Old window [{SSAMPlotForm.WaveServerRequestList_1Minute[i].StartTime}–{SSAMPlotForm.WaveServerRequestList_1Minute[i].EndTime}], new start {nowUnixGlobal - (nowUnixGlobal % 60)}.");
                                            // Clear the stalled 1-min RSAM slot.
                                            RSAMPlotForm.UpdateRSAMData_1Minute(i, null);
                                            SSAMPlotForm.InitializeWaveServerRequest_1Minute(nowUnixGlobal, i);
                                            RSAMPlotForm.InitializeWaveServerRequest_1Minute(nowUnixGlobal, i);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else if (!isSeedLink)
                    {
                        // Earthworm only: a lost connection is retried once per pass, with a
                        // 2-second wait after a failure. Request windows are not reset, so windows
                        // that elapsed during the outage fall due as soon as the connection
                        // returns.
                        if (!await EarthwormDataSource.ConnectToDataSource(ApplicationSettings.settingParameters.DataSource.IPAddress, ApplicationSettings.settingParameters.DataSource.Port))
                        {
                            Logit("Failed to connect to data source after retry!");
                            await Task.Delay(2000, cancellationToken); // wait 2 seconds before retrying
                            continue; // Wait to next loop
                        }
                        else
                        {
                            Logit("Connected to data source after retry!");
                        }
                    }
                    // The 10 ms poll keeps second changes detected promptly. A cancelled token
                    // makes this delay throw, ending the loop through the catch below.
                    await Task.Delay(10, cancellationToken);
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Expected during shutdown or station reconfiguration.
            }
            catch (Exception ex)
            {
                // Any other error ends the loop; it runs again only when SystemStartAsync is
                // called again.
                Logit("Error during WaveServer_V update: " + ex.Message);
            }
        }

        /// <summary>
        /// Parses settingParameters.Stations.ActiveStations into SCNL objects and skips entries
        /// that ParseScnlString rejects. A missing or empty list gives an empty result. On an
        /// exception the error is logged and the stations parsed so far are still returned.
        /// </summary>
        public List<EarthwormSCNL> LoadActiveStations()
        {
            var stations = new List<EarthwormSCNL>();
            try
            {
                // The null-conditional chain yields null when the settings or their Stations
                // section are missing.
                var activeList = ApplicationSettings?.settingParameters?.Stations?.ActiveStations;
                if (activeList != null && activeList.Count > 0)
                {
                    foreach (var scnlStr in activeList)
                    {
                        var parsed = ParseScnlString(scnlStr);
                        if (parsed != null)
                        {
                            stations.Add(parsed);
                        }
                    }
                }
                // Logged even when nothing was found, with a count of 0.
                Logit($"Loaded {stations.Count} active stations from {ApplicationSettings?.SettingFilePath}");
            }
            catch (Exception ex)
            {
                Logit("Error loading active stations: " + ex.Message);
            }
            return stations;
        }

        /// <summary>
        /// Writes the stations back to settings as SCNL strings and saves them. When the Stations
        /// section is missing nothing is saved, though the log still reports the count.
        /// </summary>
        public void SaveActiveStations(IEnumerable<EarthwormSCNL> stations)
        {
            try
            {
                // Materialised once, so the logged count matches the entries written.
                var list = stations.ToList();
                // Store as SCNL string: "STATION:CHANNEL:NETWORK:LOCATION" ("--" for an empty location).
                var scnlStrings = list.Select(s =>
                    $"{s.StationName}:{s.ChannelCode}:{s.NetworkCode}:" +
                    $"{(string.IsNullOrWhiteSpace(s.LocationCode) ? "--" : s.LocationCode)}").ToList();
                if (ApplicationSettings?.settingParameters?.Stations != null)
                {
                    ApplicationSettings.settingParameters.Stations.ActiveStations = scnlStrings;
                    ApplicationSettings.SaveSettings();
                }
                Logit($"Saved {list.Count} active stations to {ApplicationSettings?.SettingFilePath}");
            }
            catch (Exception ex)
            {
                Logit("Error saving active stations: " + ex.Message);
            }
        }

        /// <summary>
        /// Splits on ':' and trims each part. Entries with fewer than four parts are rejected, and
        /// extra parts are ignored. For example, "ABC:EHZ:XX:--" gives station ABC, channel EHZ,
        /// network XX and location "--", so a location saved as "--" by SaveActiveStations is read
        /// back as the literal "--".
        /// </summary>
        public static EarthwormSCNL? ParseScnlString(string scnlStr)
        {
            // Expected format: STATION:CHANNEL:NETWORK:LOCATION
            if (string.IsNullOrWhiteSpace(scnlStr)) return null;
            string[] parts = scnlStr.Trim().Split(':');
            if (parts.Length < 4) return null;
            return new EarthwormSCNL
            {
                StationName = parts[0].Trim(),
                ChannelCode = parts[1].Trim(),
                NetworkCode = parts[2].Trim(),
                LocationCode = parts[3].Trim()
            };
        }

        /// <summary>
        /// Shows the Station Manager as a modal dialog. After OK, a restart with StationSCNLList
        /// happens only when the system is already running and no start is in progress. A cancelled
        /// dialog, or one opened during start-up, changes nothing here.
        /// </summary>
        public void OpenStationManager(bool autoScan = false)
        {
            using var dlg = new StationManagerForm(this, autoScan);
            // ShowDialog(this) makes the dialog modal to the main window, and the using
            // declaration disposes it afterwards.
            var result = dlg.ShowDialog(this);
            if (result == DialogResult.OK && isSystemRunning && !isStartingSystem && StationSCNLList != null)
            {
                // Apply new station list without exiting
                _ = ApplyStationsAndRestartAsync(StationSCNLList);
            }
        }

        /// <summary>
        /// Switches acquisition to a new station set without closing the application. It cancels
        /// the running tasks, installs a fresh token source, clears the grid, pushes the list to
        /// open plot windows and reruns SystemStartAsync. Errors are logged rather than thrown,
        /// since OpenStationManager discards the returned task.
        /// </summary>
        public async Task ApplyStationsAndRestartAsync(List<EarthwormSCNL> newStations)
        {
            try
            {
                Logit($"Applying {newStations.Count} active stations and updating acquisition...");
                // Cancel existing tasks
                GlobalCancellationTokenSource.Cancel();
                // A new source must exist before SystemStartAsync reads
                // GlobalCancellationTokenSource.Token. Tasks already running keep the old, cancelled
                // token.
                GlobalCancellationTokenSource = new CancellationTokenSource();

                // Update station lists
                StationSCNLList = newStations;

                // Update StationList DataGridView with new station names
                if (InvokeRequired)
                {
                    Invoke(UpdateStationList);
                }
                else
                {
                    UpdateStationList();
                }

                // Only clears rows; no rows are added here.
                void UpdateStationList()
                {
                    // Clear existing rows
                    StationList.Rows.Clear();
                    // Refresh station labels
                    if (StatusBar?.Items is not null && StatusBar.Items.Count > 2)
                    {
                        // This label text is replaced within a second by
                        // UpdateConnectionStatusDisplay, which shows the grid's row count instead.
                        StatusBar.Items[2].Text = $"Number of Stations: {newStations.Count}";
                    }
                }

                // Push new stations to Helicorder plotter
                if (HelicorderPlotForm != null && !HelicorderPlotForm.IsDisposed)
                {
                    HelicorderPlotForm.SetStations(newStations, null);
                }

                // RE-INITIALIZE PLOT OBJECTS
                if (WaveformPlotForm != null && !WaveformPlotForm.IsDisposed)
                    WaveformPlotForm.InitializeWaveformPlots(newStations);
                if (waveformPickerForm != null && !waveformPickerForm.IsDisposed)
                {
                    waveformPickerForm.ReloadStations();   // pushes new list to picker's inner waveform plots
                    waveformPickerForm.UpdateUnitStatus(); // refreshes SOH for new station set
                }

                // Reset flag so SystemStartAsync can run again with new list
                isStartingSystem = false;

                // Restart acquisition with new stations
                await SystemStartAsync(GlobalCancellationTokenSource.Token);
            }
            catch (Exception ex)
            {
                Logit("Error applying stations: " + ex.Message);
            }

        }
        /// <summary>
        /// Close raises FormClosing, so Exit goes through the same confirmation as the window's
        /// close button.
        /// </summary>
        private void ExitToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void settingsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Center the SettingForm on the MainForm instead of restoring saved/off-screen position
            ApplicationSettings.CenterOnMainForm();

            // If minimized, restore to normal before showing
            if (ApplicationSettings.WindowState == FormWindowState.Minimized)
                ApplicationSettings.WindowState = FormWindowState.Normal;

            // Show non-modal like RSAM/Waveform — user can keep it open while using the app
            ApplicationSettings.Show(this);
            ApplicationSettings.BringToFront();
        }

        /// <summary>
        /// Shown as a modal dialog; the using declaration disposes it once it closes.
        /// </summary>
        private void waveformUnitSettingToolStripMenuItem_Click(object sender, EventArgs e)
        {
            using var dlg = new WaveformUnitSettingForm(this);
            dlg.ShowDialog(this);
        }

        /// <summary>Local time-now Ticker, also refreshes the connection status display</summary>
        private void TimeUpdater_Tick(object sender, EventArgs e)
        {
            // The clock always shows UTC, whatever UseLocalTime says.
            TimeStampLabel.Text = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + " UTC";
            UpdateConnectionStatusDisplay();
        }

        /// <summary>Refreshes the connection state + live station count in the status bar.</summary>
        public void UpdateConnectionStatusDisplay()
        {
            // Can be called from background threads: such calls post themselves back with
            // BeginInvoke and return, and a failed post is ignored.
            if (IsDisposed) return;
            if (InvokeRequired)
            {
                try { BeginInvoke(new Action(UpdateConnectionStatusDisplay)); } catch { }
                return;
            }

            // The status comes from EarthwormDataSource.IsConnected alone.
            if (EarthwormDataSource != null && EarthwormDataSource.IsConnected)
            {
                ConnectionStatus.Text = "● Connected";
                ConnectionStatus.ForeColor = Theme.Good;
            }
            else
            {
                ConnectionStatus.Text = "● Disconnected";
                ConnectionStatus.ForeColor = Theme.Bad;
            }

            // Counts grid rows, not StationSCNLList entries.
            int stationCount = StationList?.Rows.Count ?? 0;
            StationCountLabel.Text = $"Stations: {stationCount}";
        }

        /// <summary>
        /// Returns a timestamp prefix using the configured local/UTC setting.
        /// </summary>
        private string GetTimestampString()
        {
            try
            {
                // Local time is used only when settings are loaded and UseLocalTime is set. Every
                // other case, including an exception, gives UTC with a " UTC" suffix.
                if (ApplicationSettings?.settingParameters?.General != null &&
                    ApplicationSettings.settingParameters.General.UseLocalTime)
                {
                    return $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}]";
                }
            }
            catch { }
            return $"[{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC]";
        }

        /// <summary>
        /// Appends one timestamped line to the log box from any thread. A trailing CR/LF in the
        /// message is stripped and one newline is added. When the box holds more than 1000 lines it
        /// is emptied first, so the log restarts rather than dropping old lines one by one.
        /// Auto-scroll follows the log toolbar toggle.
        /// </summary>
        public void Logit(string message)
        {
            if (LogPrinter == null || LogPrinter.IsDisposed) return;

            var safeMessage = message?.TrimEnd('\r', '\n') ?? string.Empty;
            var line = GetTimestampString() + " " + safeMessage + Environment.NewLine;

            try
            {
                if (LogPrinter.InvokeRequired)
                {
                    // BeginInvoke does not wait, so background callers continue at once and their
                    // lines appear in posting order.
                    LogPrinter.BeginInvoke(() =>
                    {
                        if (LogPrinter.IsDisposed) return;

                        // Hard cap against unbounded growth.
                        if (LogPrinter.Lines.Length > 1000) LogPrinter.Clear();

                        if (LogPrinter.TextLength > 0)
                        {
                            var currentText = LogPrinter.Text;
                            // Makes sure the new entry starts on its own line when the box does
                            // not already end with a line break.
                            if (!currentText.EndsWith("\r\n") &&
                                !currentText.EndsWith("\n") &&
                                !currentText.EndsWith("\r"))
                            {
                                LogPrinter.AppendText(Environment.NewLine);
                            }
                        }

                        LogPrinter.AppendText(line);
                        if (btnLogAutoScroll == null || btnLogAutoScroll.Checked)
                        {
                            LogPrinter.ScrollToCaret();
                        }
                    });
                }
                else
                {
                    // Same steps as the posted branch, run directly on the UI thread.
                    if (LogPrinter.Lines.Length > 1000) LogPrinter.Clear();

                    if (LogPrinter.TextLength > 0)
                    {
                        var currentText = LogPrinter.Text;
                        if (!currentText.EndsWith("\r\n") &&
                            !currentText.EndsWith("\n") &&
                            !currentText.EndsWith("\r"))
                        {
                            LogPrinter.AppendText(Environment.NewLine);
                        }
                    }

                    LogPrinter.AppendText(line);
                    if (btnLogAutoScroll == null || btnLogAutoScroll.Checked)
                    {
                        LogPrinter.ScrollToCaret();
                    }
                }
            }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }



        // 🎨 MODERN TOOLBAR
        private void SetupModernMenu()
        {
            // Menu bar — Visual Studio style
            menuStrip1.RenderMode = ToolStripRenderMode.Professional;
            // MenuStrip hides item tooltips by default; this shows the ToolTipText set below.
            menuStrip1.ShowItemToolTips = true;
            menuStrip1.Font = new Font("Segoe UI", 9F);

            // Rebuild File/View/Tools/Help with grouped, icon-labelled items.
            fileToolStripMenuItem.Text = "&File";
            // The designer placed Settings and Display Units under File; clearing the list and
            // re-adding items moves them to Tools below.
            fileToolStripMenuItem.DropDownItems.Clear();
            fileToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[]
            {
                clearLogToolStripMenuItem,
                resetUIToolStripMenuItem,
                new ToolStripSeparator(),
                exitToolStripMenuItem
            });
            // Ctrl+L reaches the same Clear Log handler as the toolbar button.
            clearLogToolStripMenuItem.Text = "🧹 Clear Log"; clearLogToolStripMenuItem.ShortcutKeys = Keys.Control | Keys.L;
            clearLogToolStripMenuItem.ToolTipText = "Clear the log panel";
            resetUIToolStripMenuItem.Text = "🗔 Reset Layout"; resetUIToolStripMenuItem.ToolTipText = "Restore default window positions";
            // Alt+F4 on Exit calls Close, the same path as the window's close button.
            exitToolStripMenuItem.Text = "⏻ Exit"; exitToolStripMenuItem.ShortcutKeys = Keys.Alt | Keys.F4;
            exitToolStripMenuItem.ToolTipText = "Close the application";

            windowsToolStripMenuItem.Text = "&View";
            windowsToolStripMenuItem.DropDownItems.Clear();
            // HelicorderPlot_BTN is placed in a menu only here; the designer leaves it out of
            // View.
            windowsToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[]
            {
                WaveformPlot_BTN, WaveformPicker_BTN, HelicorderPlot_BTN,
                new ToolStripSeparator(),
                RSAMPlot_BTN, SSAMPlot_BTN
            });
            // The F5 to F9 shortcuts reach the same Click handlers as the toolbar buttons.
            WaveformPlot_BTN.Text   = "🌊 Waveform Monitor"; WaveformPlot_BTN.ShortcutKeys    = Keys.F5;
            WaveformPlot_BTN.ToolTipText = "Realtime waveform viewer (F5)";
            WaveformPicker_BTN.Text = "📍 Waveform Picker"; WaveformPicker_BTN.ShortcutKeys  = Keys.F6;
            WaveformPicker_BTN.ToolTipText = "Historical waveform analysis and phase picking (F6)";
            HelicorderPlot_BTN.Text = "📜 Helicorder Drum"; HelicorderPlot_BTN.ShortcutKeys  = Keys.F9;
            HelicorderPlot_BTN.ToolTipText = "Realtime 12/24-hour continuous Helicorder drum recorder (F9)";
            RSAMPlot_BTN.Text       = "📈 RSAM Trend";      RSAMPlot_BTN.ShortcutKeys        = Keys.F7;
            RSAMPlot_BTN.ToolTipText = "Realtime RSAM trend (F7)";
            SSAMPlot_BTN.Text       = "🌈 SSAM Spectrogram"; SSAMPlot_BTN.ShortcutKeys        = Keys.F8;
            SSAMPlot_BTN.ToolTipText = "Realtime SSAM plot (F8)";

            var stationMgrItem = new ToolStripMenuItem("📡 Station Manager (Tank Discovery)…")
            {
                ShortcutKeys = Keys.Control | Keys.M,
                ShortcutKeyDisplayString = "Ctrl+M",
                ToolTipText = "Discover and manage stations from Earthworm wave_serverV tank (Ctrl+M)"
            };
            stationMgrItem.Click += (s, e) => OpenStationManager(autoScan: false);

            var restoreDefaultsItem = new ToolStripMenuItem("🔄 Restore Default Settings…");
            restoreDefaultsItem.ToolTipText = "Reset all application settings, data sources, and window layout to defaults";
            restoreDefaultsItem.Click += (s, e) => RestoreDefaultConfiguration();

            var clearDataItem = new ToolStripMenuItem("🗑 Clear All Data & Cache…");
            clearDataItem.ToolTipText = "Delete temporary cache, RSAM/SSAM recorded files, and legacy configurations";
            clearDataItem.Click += (s, e) => ClearAllDataAndCache();

            // A new Tools item replaces the designer field, and it is added to the menu bar below.
            toolsToolStripMenuItem = new ToolStripMenuItem("&Tools");
            toolsToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[]
            {
                stationMgrItem,
                new ToolStripSeparator(),
                settingsToolStripMenuItem,
                waveformUnitSettingToolStripMenuItem,
                new ToolStripSeparator(),
                restoreDefaultsItem,
                clearDataItem
            });
            // Oemcomma is the comma key; ShortcutKeyDisplayString supplies the "Ctrl+," text shown
            // in the menu.
            settingsToolStripMenuItem.Text = "⚙ Settings…"; settingsToolStripMenuItem.ShortcutKeys = Keys.Control | Keys.Oemcomma;
            settingsToolStripMenuItem.ShortcutKeyDisplayString = "Ctrl+,";
            settingsToolStripMenuItem.ToolTipText = "Data source and processing settings (Ctrl+,)";
            waveformUnitSettingToolStripMenuItem.Text = "📏 Display Units…";
            waveformUnitSettingToolStripMenuItem.ToolTipText = "Waveform calibration and display units";

            // Normalize the main menu: File, View, Tools, Help.
            menuStrip1.Items.Clear();
            // The designer's bar had only File, View and Help; this sets the final order, with
            // Tools third.
            menuStrip1.Items.AddRange(new ToolStripItem[] { fileToolStripMenuItem, windowsToolStripMenuItem, toolsToolStripMenuItem, helpToolStripMenuItem });
            helpToolStripMenuItem.Text  = "&Help";
            aboutToolStripMenuItem.Text = "ℹ About";

            // Text toolbar under the menu bar.
            mainToolbar = new ToolStrip();
            mainToolbar.Name = "mainToolbar";
            mainToolbar.GripStyle = ToolStripGripStyle.Hidden;
            mainToolbar.RenderMode = ToolStripRenderMode.Professional;
            // With CanOverflow set and items marked AsNeeded, buttons that do not fit move into
            // the overflow drop-down.
            mainToolbar.CanOverflow = true;
            mainToolbar.BackColor = Theme.Panel;
            mainToolbar.Font = new Font("Segoe UI", 9F);
            mainToolbar.Padding = new Padding(4, 2, 4, 2);

            tbWaveform  = NewToolbarButton("🌊 Waveform", "Open realtime waveform monitor (F5)");
            // Toolbar clicks forward to the menu handlers, so both paths behave the same.
            tbWaveform.Click += (s, ev) => WaveformPlot_BTN_Click(s, ev);
            tbPicker    = NewToolbarButton("📍 Picker", "Open historical waveform picker (F6)");
            tbPicker.Click += (s, ev) => WaveformPicker_BTN_Click(s, ev);
            tbHelicorder = NewToolbarButton("📜 Helicorder", "Open continuous Helicorder drum recorder (F9)");
            tbHelicorder.Click += (s, ev) => HelicorderPlot_BTN_Click(s, ev);
            tbRSAM      = NewToolbarButton("📈 RSAM", "Open RSAM trend (F7)");
            tbRSAM.Click += (s, ev) => RSAMPlot_BTN_Click(s, ev);
            tbSSAM      = NewToolbarButton("🌈 SSAM", "Open SSAM plot (F8)");
            tbSSAM.Click += (s, ev) => SSAMPlot_BTN_Click(s, ev);
            var tbStations = NewToolbarButton("📡 Stations", "Open Station Manager (Ctrl+M)");
            tbStations.Click += (s, ev) => OpenStationManager(false);
            tbSettings  = NewToolbarButton("⚙ Settings", "Open settings (Ctrl+,)");
            tbSettings.Click += (s, ev) => settingsToolStripMenuItem_Click(s, ev);
            tbUnits     = NewToolbarButton("📏 Units", "Waveform display units");
            tbUnits.Click += (s, ev) => waveformUnitSettingToolStripMenuItem_Click(s, ev);
            tbClearLog  = NewToolbarButton("🧹 Clear Log", "Clear the log panel (Ctrl+L)");
            tbClearLog.Click += (s, ev) => clearLogToolStripMenuItem_Click(s, ev);

            mainToolbar.Items.AddRange(new ToolStripItem[]
            {
                tbWaveform, tbPicker, tbHelicorder,
                new ToolStripSeparator { Overflow = ToolStripItemOverflow.AsNeeded },
                tbRSAM, tbSSAM,
                new ToolStripSeparator { Overflow = ToolStripItemOverflow.AsNeeded },
                tbStations, tbSettings, tbUnits,
                new ToolStripSeparator { Overflow = ToolStripItemOverflow.AsNeeded },
                tbClearLog
            });

            Controls.Add(mainToolbar);
            mainToolbar.Dock = DockStyle.Top;

            // Dock order (top→bottom painted last→first): menu, toolbar, then the main split container.
            menuStrip1.SendToBack();
            mainSplitContainer.BringToFront();

            // Theme the log tool strip, status bar and grid to match the shell.
            ApplyTheme();
        }

        /// <summary>
        /// Colours come from Theme; Theme.ApplyStrip and Theme.ApplyGrid style the strips and the
        /// grid.
        /// </summary>
        private void ApplyTheme()
        {
            BackColor = Theme.Bg;
            ForeColor = Theme.Text;
            Theme.ApplyStrip(menuStrip1);
            Theme.ApplyStrip(mainToolbar);
            Theme.ApplyStrip(logToolStrip);
            Theme.ApplyStrip(StatusBar);
            Theme.ApplyGrid(StationList);
        }

        /// <summary>
        /// Creates a text-only toolbar button that moves into the overflow menu when the bar is too
        /// narrow.
        /// </summary>
        private ToolStripButton NewToolbarButton(string text, string tooltip)
        {
            var b = new ToolStripButton();
            b.Text = text;
            b.DisplayStyle = ToolStripItemDisplayStyle.Text;
            b.ToolTipText = tooltip;
            b.Overflow = ToolStripItemOverflow.AsNeeded;
            b.Margin = new Padding(2, 1, 2, 1);
            b.Padding = new Padding(6, 2, 6, 2);
            return b;
        }

        // BTN_CLICKS — show and focus a child window whether it is currently open or hidden.
        private void ShowChildForm(Form form, SettingForm.ChildUI? ui)
        {
            if (form == null || form.IsDisposed)
                return;

            /* Bounds read from disk may sit on a monitor that is no longer attached (laptop
             * undocked, resolution change). Pull it back onto a real screen before it becomes
             * visible — otherwise the plot opens in another screen's space, out of view. */
            SettingForm.EnsureOnScreen(form);

            // Restore the maximized state recorded at save time.
            if (string.Equals(ui?.WindowState, "Maximized", StringComparison.OrdinalIgnoreCase))
            {
                // Only the Maximized state is restored; a minimized window is brought back to
                // Normal so it becomes visible.
                form.WindowState = FormWindowState.Maximized;
            }
            else if (form.WindowState == FormWindowState.Minimized)
            {
                form.WindowState = FormWindowState.Normal;
            }
            if (!form.Visible)
            {
                form.Visible = true;
            }
            if (ui != null)
            {
                // Marks the saved entry visible; SaveAllUIPosition later overwrites Visible with
                // the form's actual state.
                ui.Visible = true;
            }
            form.BringToFront();
            form.Activate();
        }

        /// <summary>
        /// Shows the SSAM window, running the local Show function through Invoke when called off
        /// the form's thread. A disposed form is only logged, not recreated.
        /// </summary>
        private void SSAMPlot_BTN_Click(object sender, EventArgs e)
        {
            void Show() => ShowChildForm(SSAMPlotForm, ApplicationSettings.FormPosition.SSAM);
            try
            {
                if (SSAMPlotForm != null && !SSAMPlotForm.IsDisposed)
                {
                    if (SSAMPlotForm.InvokeRequired) SSAMPlotForm.Invoke(Show);
                    else Show();
                }
                else
                {
                    Logit("SSAM Plot Form is not available!");
                }
            }
            catch (Exception ex)
            {
                Logit("Error showing SSAM plot form: " + ex.Message);
            }
        }

        /// <summary>
        /// Clears the log on its owning thread; Invoke waits until that is done.
        /// </summary>
        private void clearLogToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (LogPrinter.InvokeRequired)
            {
                LogPrinter.Invoke(() => { LogPrinter.Clear(); });
            }
            else
            {
                LogPrinter.Clear();
            }
        }
        /// <summary>
        /// Shows a fixed About message box.
        /// </summary>
        private void aboutToolStripMenuItem_Click(object sender, EventArgs e)
        {
            MessageBox.Show("QUAVEVIO-Quake Monitor v.3.0.0 [2026-10-05]\n" + 
                "contact@example.com", "About Me", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Before showing, builds the RSAM chart if no plotter exists yet, creating a WaveServer_V
        /// from StationSCNLList when needed. This lets the window open before start-up has built
        /// the chart.
        /// </summary>
        private void RSAMPlot_BTN_Click(object sender, EventArgs e)
        {
            void Show() => ShowChildForm(RSAMPlotForm, ApplicationSettings.FormPosition.RSAM);
            try
            {
                if (RSAMPlotForm != null && !RSAMPlotForm.IsDisposed)
                {
                    // If plot is empty (e.g. closed before connection) and we have stations, initialize it
                    if (StationSCNLList != null && StationSCNLList.Count > 0)
                    {
                        if (RSAMPlotForm.RSAMPlotter == null ||
                            RSAMPlotForm.RSAMPlotter.Length == 0 ||
                            RSAMPlotForm.RSAMPlotter[0] == null)
                        {
                            if (RSAMPlotForm.waveServer_V == null)
                            {
                                RSAMPlotForm.waveServer_V = new WaveServer_V.WaveServer_V(
                                    EarthwormDataSource, StationSCNLList, this, ApplicationSettings);
                            }
                            RSAMProcessor.GenerateRSAMChart(RSAMPlotForm.waveServer_V, RSAMPlotForm);
                            RSAMProcessor.CustomizeRSAMPlot(RSAMPlotForm.waveServer_V, RSAMPlotForm);
                        }
                    }
                    
                    // Invoke waits for the window to show, unlike the waveform handler, which uses
                    // BeginInvoke.
                    if (RSAMPlotForm.InvokeRequired) RSAMPlotForm.Invoke(Show);
                    else Show();
                }
                else
                {
                    Logit("RSAM Plot Form is not available!");
                }
            }
            catch (Exception ex)
            {
                Logit("Error showing RSAM plot form: " + ex.Message);
            }
        }
        /// <summary>
        /// Builds waveform plots when none exist yet, reloads calibration and makes sure
        /// acquisition is running before the window is shown. Off-thread calls use BeginInvoke, so
        /// Show runs later.
        /// </summary>
        private void WaveformPlot_BTN_Click(object sender, EventArgs e)
        {
            void Show() => ShowChildForm(WaveformPlotForm, ApplicationSettings.FormPosition.Waveform);
            try
            {
                if (WaveformPlotForm != null && !WaveformPlotForm.IsDisposed)
                {
                    // If plot is empty (e.g. closed before connection) and we have stations, initialize it
                    if (WaveformPlotForm.WavePlotters == null ||
                        WaveformPlotForm.WavePlotters.Length == 0 ||
                        WaveformPlotForm.WavePlotters[0] == null)
                    {
                        if (StationSCNLList != null && StationSCNLList.Count > 0)
                        {
                            WaveformPlotForm.InitializeWaveformPlots(StationSCNLList);
                        }
                    }
                    WaveformPlotForm.LoadCalibrationSettings();
                    WaveformPlotForm.EnsureAcquisitionRunning();
                    if (WaveformPlotForm.InvokeRequired) WaveformPlotForm.BeginInvoke(Show);
                    else Show();
                }
                else
                {
                    Logit("Waveform Plot Form is not available!");
                }
            }
            catch (Exception ex)
            {
                Logit("Error showing waveform plot form: " + ex.Message);
            }
        }

        public FormWaveformPicker? WaveformPickerForm => waveformPickerForm;

        /// <summary>
        /// Creates the picker on first use or after it was disposed, applying saved bounds only to
        /// a new instance. It then reloads unit calibration and shows the picker.
        /// </summary>
        private void WaveformPicker_BTN_Click(object sender, EventArgs e)
        {
            try
            {
                if (waveformPickerForm == null || waveformPickerForm.IsDisposed)
                {
                    waveformPickerForm = new FormWaveformPicker(this);
                    SettingForm.ApplyBoundsAndState(waveformPickerForm, ApplicationSettings.FormPosition.WaveformPicker);
                }
                waveformPickerForm.LoadUnitCalibration();
                ShowChildForm(waveformPickerForm, ApplicationSettings.FormPosition.WaveformPicker);
            }
            catch (Exception ex)
            {
                Logit("Error showing waveform picker form: " + ex.Message);
            }
        }
        /// <summary>
        /// Records the bounds, state and visibility of the main window and each child window into
        /// FormPosition, then writes them through WriteUIPosition. RestoreBounds is used for
        /// windows that are not Normal, and a null or disposed child is saved as not visible. The
        /// waveform, picker and helicorder forms save their own settings first.
        /// </summary>
        private void SaveAllUIPosition()
        {
            var pos = ApplicationSettings.FormPosition;
            // Use RestoreBounds when the window is maximized/minimized so the
            // saved rect is always the normal (restored) size, not the full work area.
            var mainRect = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            pos.MainForm.Top    = mainRect.Top;
            pos.MainForm.Left   = mainRect.Left;
            pos.MainForm.Width  = mainRect.Width;
            pos.MainForm.Height = mainRect.Height;
            // Minimized is saved as "Normal", so a window closed while minimized reopens in normal
            // state.
            pos.MainForm.WindowState = WindowState == FormWindowState.Maximized ? "Maximized" : "Normal";

            // RSAM
            if (RSAMPlotForm != null && !RSAMPlotForm.IsDisposed)
            {
                var rsamRect = RSAMPlotForm.WindowState == FormWindowState.Normal ? RSAMPlotForm.Bounds : RSAMPlotForm.RestoreBounds;
                pos.RSAM.Top    = rsamRect.Top;
                pos.RSAM.Left   = rsamRect.Left;
                pos.RSAM.Width  = rsamRect.Width;
                pos.RSAM.Height = rsamRect.Height;
                pos.RSAM.WindowState = RSAMPlotForm.WindowState == FormWindowState.Maximized ? "Maximized" : "Normal";
                pos.RSAM.Visible = RSAMPlotForm.Visible;
            }
            else
            {
                pos.RSAM.Visible = false;
            }

            // SSAM
            if (SSAMPlotForm != null && !SSAMPlotForm.IsDisposed)
            {
                var ssamRect = SSAMPlotForm.WindowState == FormWindowState.Normal ? SSAMPlotForm.Bounds : SSAMPlotForm.RestoreBounds;
                pos.SSAM.Top    = ssamRect.Top;
                pos.SSAM.Left   = ssamRect.Left;
                pos.SSAM.Width  = ssamRect.Width;
                pos.SSAM.Height = ssamRect.Height;
                pos.SSAM.WindowState = SSAMPlotForm.WindowState == FormWindowState.Maximized ? "Maximized" : "Normal";
                pos.SSAM.Visible = SSAMPlotForm.Visible;
            }
            else
            {
                pos.SSAM.Visible = false;
            }

            // Waveform Plot
            if (WaveformPlotForm != null && !WaveformPlotForm.IsDisposed)
            {
                WaveformPlotForm.SaveFormSettings();
                var waveRect = WaveformPlotForm.WindowState == FormWindowState.Normal ? WaveformPlotForm.Bounds : WaveformPlotForm.RestoreBounds;
                pos.Waveform.Top    = waveRect.Top;
                pos.Waveform.Left   = waveRect.Left;
                pos.Waveform.Width  = waveRect.Width;
                pos.Waveform.Height = waveRect.Height;
                pos.Waveform.WindowState = WaveformPlotForm.WindowState == FormWindowState.Maximized ? "Maximized" : "Normal";
                pos.Waveform.Visible = WaveformPlotForm.Visible;
            }
            else
            {
                pos.Waveform.Visible = false;
            }

            // Waveform Picker
            if (waveformPickerForm != null && !waveformPickerForm.IsDisposed)
            {
                waveformPickerForm.SavePickerSettings();
                var pickerRect = waveformPickerForm.WindowState == FormWindowState.Normal
                    ? waveformPickerForm.Bounds : waveformPickerForm.RestoreBounds;
                pos.WaveformPicker.Top    = pickerRect.Top;
                pos.WaveformPicker.Left   = pickerRect.Left;
                pos.WaveformPicker.Width  = pickerRect.Width;
                pos.WaveformPicker.Height = pickerRect.Height;
                pos.WaveformPicker.WindowState = waveformPickerForm.WindowState == FormWindowState.Maximized ? "Maximized" : "Normal";
                pos.WaveformPicker.Visible = waveformPickerForm.Visible;
            }
            else
            {
                pos.WaveformPicker.Visible = false;
            }

            // Helicorder Plot
            if (HelicorderPlotForm != null && !HelicorderPlotForm.IsDisposed)
            {
                HelicorderPlotForm.SaveHelicorderSettings();
                var heliRect = HelicorderPlotForm.WindowState == FormWindowState.Normal ? HelicorderPlotForm.Bounds : HelicorderPlotForm.RestoreBounds;
                pos.Helicorder.Top    = heliRect.Top;
                pos.Helicorder.Left   = heliRect.Left;
                pos.Helicorder.Width  = heliRect.Width;
                pos.Helicorder.Height = heliRect.Height;
                pos.Helicorder.WindowState = HelicorderPlotForm.WindowState == FormWindowState.Maximized ? "Maximized" : "Normal";
                pos.Helicorder.Visible = HelicorderPlotForm.Visible;
                if (HelicorderPlotForm.CurrentSCNL != null)
                {
                    var scnl = HelicorderPlotForm.CurrentSCNL;
                    // Stored as STATION:CHANNEL:NETWORK:LOCATION with the location as held, with
                    // no "--" substitution; RestoreSavedChildForms passes it back to SetStations.
                    pos.Helicorder.Station = $"{scnl.StationName}:{scnl.ChannelCode}:{scnl.NetworkCode}:{scnl.LocationCode}";
                }
            }
            else
            {
                pos.Helicorder.Visible = false;
            }

            // One write at the end covers every window recorded above.
            ApplicationSettings.WriteUIPosition(pos);
        }

        /// <summary>
        /// Opens or reuses the helicorder, gives it the current station list and, when targetScnl
        /// is given, asks it to select that station; null lets the form choose. If StationSCNLList
        /// is null, no stations are pushed but the window is still shown.
        /// </summary>
        public void ShowHelicorder(string? targetScnl = null)
        {
            try
            {
                if (HelicorderPlotForm == null || HelicorderPlotForm.IsDisposed)
                {
                    HelicorderPlotForm = new FormHelicorderPlot(this);
                    SettingForm.ApplyBoundsAndState(HelicorderPlotForm, ApplicationSettings.FormPosition.Helicorder);
                }
                if (StationSCNLList != null)
                {
                    HelicorderPlotForm.SetStations(StationSCNLList, targetScnl);
                }
                ShowChildForm(HelicorderPlotForm, ApplicationSettings.FormPosition.Helicorder);
            }
            catch (Exception ex)
            {
                Logit("Error showing helicorder plot form: " + ex.Message);
            }
        }

        private void HelicorderPlot_BTN_Click(object sender, EventArgs e)
        {
            ShowHelicorder(null);
        }

        // ===================================================================
        //  STATION CONTEXT MENU & DOUBLE-CLICK
        // ===================================================================
        private void SetupStationContextMenu()
        {
            // Builds the grid's right-click menu. rightClickedRow is a local captured by the
            // lambdas below, so every handler sees the row of the last right-click.
            var ctxMenu = new ContextMenuStrip();
            ctxMenu.Font = new Font("Segoe UI", 9F);
            Theme.ApplyStrip(ctxMenu);

            // The grid keeps no selection (StationList_SelectionChanged clears it), so the menu
            // opens the row last right-clicked.
            int rightClickedRow = -1;
            var miHelicorder = new ToolStripMenuItem("📜 Open in Helicorder");
            miHelicorder.Click += (s, e) =>
            {
                // A -1 from a header click, or a row that has since been removed, makes this item
                // do nothing.
                if (rightClickedRow >= 0 && rightClickedRow < StationList.Rows.Count)
                {
                    // Column 1 holds the station text, which is handed to ShowHelicorder as the
                    // target station.
                    string? scnl = StationList.Rows[rightClickedRow].Cells[1].Value?.ToString();
                    if (!string.IsNullOrEmpty(scnl))
                    {
                        ShowHelicorder(scnl);
                    }
                }
            };

            var miWaveform = new ToolStripMenuItem("🌊 Open in Waveform Monitor");
            // These items open their windows without using the clicked row.
            miWaveform.Click += (s, e) => WaveformPlot_BTN_Click(s, e);

            var miPicker = new ToolStripMenuItem("📍 Open in Waveform Picker");
            miPicker.Click += (s, e) => WaveformPicker_BTN_Click(s, e);

            var miStations = new ToolStripMenuItem("📡 Station Manager (Tank Discovery)…");
            miStations.Click += (s, e) => { OpenStationManager(autoScan: false); };

            ctxMenu.Items.AddRange(new ToolStripItem[]
            {
                miHelicorder,
                new ToolStripSeparator(),
                miWaveform,
                miPicker,
                new ToolStripSeparator(),
                miStations
            });

            StationList.ContextMenuStrip = ctxMenu;

            StationList.CellMouseDown += (s, e) =>
            {
                // Stored on every right-click, including clicks on the header, where RowIndex is
                // -1.
                if (e.Button == MouseButtons.Right) rightClickedRow = e.RowIndex;
                if (e.Button == MouseButtons.Right && e.RowIndex >= 0 && e.RowIndex < StationList.Rows.Count)
                {
                    StationList.ClearSelection();
                    StationList.Rows[e.RowIndex].Selected = true;
                }
            };
        }

        /// <summary>
        /// Double-clicking a station row opens the helicorder on that station; header clicks and
        /// empty cells are ignored.
        /// </summary>
        private void StationList_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex >= 0 && e.RowIndex < StationList.Rows.Count)
            {
                string? scnl = StationList.Rows[e.RowIndex].Cells[1].Value?.ToString();
                if (!string.IsNullOrEmpty(scnl))
                {
                    ShowHelicorder(scnl);
                }
            }
        }

        /// <summary>
        /// Asks for confirmation unless IsExiting is already set, and answering No cancels the
        /// close. Cleanup then cancels background tasks, stops waveform acquisition and disconnects
        /// before saving positions. Child forms are disposed last, so their bounds and visibility
        /// are read while they still exist. Each step swallows its own exceptions, so one failure
        /// does not stop the rest.
        /// </summary>
        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Ask for confirmation before closing
            if (IsExiting == false)
            {
                DialogResult result = MessageBox.Show(
                    @"Are you sure you want to terminate this application?",
                    "Application Termination",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question
                    );
                if (result == DialogResult.No)
                {
                    e.Cancel = true;
                    return;
                }
                else
                {
                    IsExiting = true;
                }
            }
            // Begin cleanup
            try { GlobalCancellationTokenSource.Cancel(); } catch { }
            try { WaveformPlotForm?.StopAcquisition(); } catch { }
            try { EarthwormDataSource?.DisconnectDataSource(); } catch { }

            // Save UI positions before closing
            SaveAllUIPosition();

            // Dispose child forms
            try { RSAMPlotForm?.Dispose(); } catch { }
            try { SSAMPlotForm?.Dispose(); } catch { }
            try { WaveformPlotForm?.Dispose(); } catch { }
            try { waveformPickerForm?.Dispose(); } catch { }
            try { HelicorderPlotForm?.Dispose(); } catch { }
            // The settings form is disposed last, after the positions were written through it.
            try { ApplicationSettings?.Dispose(); } catch { }
        }

        // Terminate the process once the main window has closed
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            // Ends the process right after the base handler runs, which also ends any background
            // tasks still running.
            Environment.Exit(0);
        }
        private void StationList_SelectionChanged(object sender, EventArgs e)
        {
            // Keeps the grid free of any lasting selection; it serves only as a status display.
            StationList.ClearSelection();
        }

        private void resetUIPositionToolStripMenuItem_Click(object sender, EventArgs e)
        {}

        /// <summary>
        /// Writes default positions with RSAM, SSAM and waveform marked visible and picker and
        /// helicorder hidden, then moves the windows to the new bounds. No window is shown or
        /// hidden here; the visibility flags take effect at the next restore.
        /// </summary>
        private void resetUIToolStripMenuItem_Click(object sender, EventArgs e)
        {
            var resetPos = new BelriFen.SettingForm.UIFormPosition();

            // Reset visibility to defaults
            resetPos.RSAM.Visible = true;
            resetPos.SSAM.Visible = true;
            resetPos.Waveform.Visible = true;
            resetPos.WaveformPicker.Visible = false;
            resetPos.Helicorder.Visible = false;
            // The windows below take their bounds from ApplicationSettings.FormPosition after this
            // write.
            ApplicationSettings.WriteUIPosition(resetPos);

            // Reset main form
            Top = ApplicationSettings.FormPosition.MainForm.Top;
            Left = ApplicationSettings.FormPosition.MainForm.Left;
            // The main window gets a fixed 1080×640 size and the top-left position read back from
            // FormPosition.
            Size = new Size(1080, 640);
            StartPosition = FormStartPosition.Manual;
            WindowState = FormWindowState.Normal;
            // Reset RSAM form
            SettingForm.ApplyBoundsAndState(RSAMPlotForm, ApplicationSettings.FormPosition.RSAM);

            // Reset SSAM form
            SettingForm.ApplyBoundsAndState(SSAMPlotForm, ApplicationSettings.FormPosition.SSAM);

            // Reset Waveform form
            SettingForm.ApplyBoundsAndState(WaveformPlotForm, ApplicationSettings.FormPosition.Waveform);

            // Reset Picker form if initialized
            if (waveformPickerForm != null && !waveformPickerForm.IsDisposed)
            {
                SettingForm.ApplyBoundsAndState(waveformPickerForm, ApplicationSettings.FormPosition.WaveformPicker);
            }

            // Reset Helicorder form if initialized
            if (HelicorderPlotForm != null && !HelicorderPlotForm.IsDisposed)
            {
                SettingForm.ApplyBoundsAndState(HelicorderPlotForm, ApplicationSettings.FormPosition.Helicorder);
            }
        }

        // ===================================================================
        //  LOG USER CONTROLS (AUTO-SCROLL, COPY, CLEAR)
        // ===================================================================
        private void btnLogAutoScroll_Click(object sender, EventArgs e)
        {
            // CheckOnClick has already toggled Checked by the time Click fires, so Checked is the
            // new state here. Turning auto-scroll on jumps straight to the end of the log.
            btnLogAutoScroll.Text = btnLogAutoScroll.Checked ? "Auto-Scroll: ON" : "Auto-Scroll: OFF";
            if (btnLogAutoScroll.Checked && !LogPrinter.IsDisposed)
            {
                LogPrinter.SelectionStart = LogPrinter.TextLength;
                LogPrinter.ScrollToCaret();
            }
        }
        private void btnLogCopy_Click(object sender, EventArgs e)
        {
            if (LogPrinter is not null 
                && !LogPrinter.IsDisposed 
                && LogPrinter.TextLength > 0)
            {
                // Clipboard access can fail while another program holds the clipboard; the copy is
                // then dropped without a message.
                try
                {
                    // Copy the entire log text to clipboard
                    Clipboard.SetText(LogPrinter.Text);
                }
                catch
                {

                }
            }
        }
        /// <summary>
        /// Same effect as Clear Log, called from the log toolbar.
        /// </summary>
        private void btnLogClear_Click(object sender, EventArgs e)
        {
            if (LogPrinter != null && !LogPrinter.IsDisposed)
            {
                LogPrinter.Clear();
            }
        }

        /// <summary>
        /// After a Yes confirmation, resets the stored settings to defaults and reloads settings,
        /// window positions and the station list. Running acquisition, the grid and open windows
        /// stay as they are until the next start or station change.
        /// </summary>
        private void RestoreDefaultConfiguration()
        {
            DialogResult confirmResult = MessageBox.Show(
                this,
                "Are you sure you want to restore all settings and window layout to factory defaults?\n\n" +
                "This will reset data source configurations, active station selections, waveform calibration, and window positions.\n\n" +
                "Do you want to proceed?",
                "Restore Default Settings",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning
            );

            if (confirmResult != DialogResult.Yes)
                return;

            try
            {
                // Restore main settings to defaults
                AppSettingsStorage.ResetToDefaults(null, null);

                // Reload settings back into active UI forms
                ApplicationSettings.LoadSettings();
                ApplicationSettings.LoadFormPosition();

                // Update station list memory cache
                StationSCNLList = LoadActiveStations();

                Logit("Application settings and UI layout have been restored to factory defaults.");
                MessageBox.Show(
                    this,
                    "All application settings have been restored to factory defaults.\n\nDefault settings have been reloaded successfully.",
                    "Settings Restored",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information
                );
            }
            catch (Exception ex)
            {
                Logit("Failed to restore default settings: " + ex.Message);
                MessageBox.Show(this, "Failed to restore default settings: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// After a Yes confirmation, passes the current settingParameters to ClearApplicationData,
        /// which does the deleting. Failures are logged and shown in an error box.
        /// </summary>
        private void ClearAllDataAndCache()
        {
            DialogResult confirmResult = MessageBox.Show(
                this,
                "WARNING: Are you sure you want to clear all recorded data and temporary cache?\n\n" +
                "This will permanently delete:\n" +
                " • Helicorder cache files (.hcache)\n" +
                " • RSAM recorded data (.DAT files)\n" +
                " • SSAM recorded data (.DAT files)\n" +
                " • Legacy configuration files (.ini)\n\n" +
                "This operation cannot be undone. Do you want to proceed?",
                "Clear All Data & Cache",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning
            );

            if (confirmResult != DialogResult.Yes)
                return;

            try
            {
                AppSettingsStorage.ClearApplicationData(ApplicationSettings?.settingParameters);
                Logit("All recorded data, cache files, and legacy configurations have been cleared.");
                MessageBox.Show(
                    this,
                    "All temporary cache and recorded data have been cleared successfully.",
                    "Data Cleared",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information
                );
            }
            catch (Exception ex)
            {
                Logit("Failed to clear data: " + ex.Message);
                MessageBox.Show(this, "Failed to clear data: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Disposes the designer components, which include TimeUpdater.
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
        /// Designer layout: a horizontal split with the station grid above and the log panel below,
        /// plus a menu bar and a status bar. SetupModernMenu later regroups several menu items.
        /// Column order and status-bar item order matter, because other methods address them by
        /// index.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            mainSplitContainer = new SplitContainer();
            StationList = new DataGridView();
            Number = new DataGridViewTextBoxColumn();
            SCNL = new DataGridViewTextBoxColumn();
            LastUpdate = new DataGridViewTextBoxColumn();
            SSAM1 = new DataGridViewTextBoxColumn();
            RSAM1 = new DataGridViewTextBoxColumn();
            RSAM10 = new DataGridViewTextBoxColumn();
            logContainerPanel = new Panel();
            LogPrinter = new RichTextBox();
            logToolStrip = new ToolStrip();
            lblLogTitle = new ToolStripLabel();
            btnLogClear = new ToolStripButton();
            btnLogCopy = new ToolStripButton();
            sepLog = new ToolStripSeparator();
            btnLogAutoScroll = new ToolStripButton();
            menuStrip1 = new MenuStrip();
            fileToolStripMenuItem = new ToolStripMenuItem();
            settingsToolStripMenuItem = new ToolStripMenuItem();
            waveformUnitSettingToolStripMenuItem = new ToolStripMenuItem();
            clearLogToolStripMenuItem = new ToolStripMenuItem();
            resetUIToolStripMenuItem = new ToolStripMenuItem();
            exitToolStripMenuItem = new ToolStripMenuItem();
            windowsToolStripMenuItem = new ToolStripMenuItem();
            SSAMPlot_BTN = new ToolStripMenuItem();
            RSAMPlot_BTN = new ToolStripMenuItem();
            WaveformPlot_BTN = new ToolStripMenuItem();
            WaveformPicker_BTN = new ToolStripMenuItem();
            HelicorderPlot_BTN = new ToolStripMenuItem();
            helpToolStripMenuItem = new ToolStripMenuItem();
            aboutToolStripMenuItem = new ToolStripMenuItem();
            StatusBar = new StatusStrip();
            ConnectionStatus = new ToolStripStatusLabel();
            sepStatus1 = new ToolStripSeparator();
            StationCountLabel = new ToolStripStatusLabel();
            statusSpring = new ToolStripStatusLabel();
            TimeStampLabel = new ToolStripStatusLabel();
            TimeUpdater = new System.Windows.Forms.Timer(components);
            ((System.ComponentModel.ISupportInitialize)mainSplitContainer).BeginInit();
            mainSplitContainer.Panel1.SuspendLayout();
            mainSplitContainer.Panel2.SuspendLayout();
            mainSplitContainer.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)StationList).BeginInit();
            logContainerPanel.SuspendLayout();
            logToolStrip.SuspendLayout();
            menuStrip1.SuspendLayout();
            StatusBar.SuspendLayout();
            SuspendLayout();
            // 
            // mainSplitContainer
            // 
            mainSplitContainer.BackColor = Theme.Grid;
            mainSplitContainer.Dock = DockStyle.Fill;
            mainSplitContainer.Location = new Point(0, 24);
            mainSplitContainer.Name = "mainSplitContainer";
            mainSplitContainer.Orientation = Orientation.Horizontal;
            mainSplitContainer.Panel1.Controls.Add(StationList);
            mainSplitContainer.Panel1MinSize = 120;
            mainSplitContainer.Panel2.Controls.Add(logContainerPanel);
            mainSplitContainer.Panel2MinSize = 80;
            mainSplitContainer.Size = new Size(1080, 594);
            mainSplitContainer.SplitterDistance = 350;
            mainSplitContainer.SplitterWidth = 5;
            mainSplitContainer.TabIndex = 4;
            // 
            // StationList
            // 
            StationList.AllowUserToAddRows = false;
            StationList.AllowUserToDeleteRows = false;
            StationList.AllowUserToResizeRows = false;
            StationList.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            StationList.BackgroundColor = Theme.Surface;
            StationList.BorderStyle = BorderStyle.FixedSingle;
            StationList.CellBorderStyle = DataGridViewCellBorderStyle.Single;
            StationList.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;
            StationList.ColumnHeadersHeight = 32;
            StationList.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            StationList.Columns.AddRange(new DataGridViewColumn[] { Number, SCNL, LastUpdate, SSAM1, RSAM1, RSAM10 });
            StationList.Dock = DockStyle.Fill;
            StationList.EditMode = DataGridViewEditMode.EditProgrammatically;
            StationList.GridColor = Theme.Line;
            StationList.Location = new Point(0, 0);
            StationList.MultiSelect = false;
            StationList.Name = "StationList";
            StationList.ReadOnly = true;
            StationList.RowHeadersVisible = false;
            StationList.RowTemplate.Height = 28;
            StationList.ScrollBars = ScrollBars.Vertical;
            StationList.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            StationList.ShowCellErrors = false;
            StationList.ShowCellToolTips = false;
            StationList.ShowEditingIcon = false;
            StationList.ShowRowErrors = false;
            StationList.Size = new Size(1080, 350);
            StationList.StandardTab = true;
            StationList.TabIndex = 0;
            StationList.SelectionChanged += StationList_SelectionChanged;
            // 
            // Number
            // 
            Number.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
            Number.HeaderText = "No";
            Number.Name = "Number";
            Number.ReadOnly = true;
            Number.Resizable = DataGridViewTriState.False;
            Number.Width = 55;
            // 
            // SCNL
            // 
            SCNL.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            SCNL.FillWeight = 140F;
            SCNL.HeaderText = "Station";
            SCNL.MaxInputLength = 16;
            SCNL.Name = "SCNL";
            SCNL.ReadOnly = true;
            // 
            // LastUpdate
            // 
            LastUpdate.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            LastUpdate.FillWeight = 180F;
            LastUpdate.HeaderText = "Last Update";
            LastUpdate.MaxInputLength = 32;
            LastUpdate.Name = "LastUpdate";
            LastUpdate.ReadOnly = true;
            // 
            // SSAM1
            // 
            SSAM1.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            SSAM1.FillWeight = 130F;
            SSAM1.HeaderText = "SSAM 1 Min";
            SSAM1.Name = "SSAM1";
            SSAM1.ReadOnly = true;
            // 
            // RSAM1
            // 
            RSAM1.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            RSAM1.FillWeight = 130F;
            RSAM1.HeaderText = "RSAM 1 Min";
            RSAM1.Name = "RSAM1";
            RSAM1.ReadOnly = true;
            // 
            // RSAM10
            // 
            RSAM10.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            RSAM10.FillWeight = 130F;
            RSAM10.HeaderText = "RSAM 10 Min";
            RSAM10.Name = "RSAM10";
            RSAM10.ReadOnly = true;
            // 
            // logContainerPanel
            // 
            logContainerPanel.BackColor = Theme.Surface;
            logContainerPanel.Controls.Add(LogPrinter);
            logContainerPanel.Controls.Add(logToolStrip);
            logContainerPanel.Dock = DockStyle.Fill;
            logContainerPanel.Location = new Point(0, 0);
            logContainerPanel.Name = "logContainerPanel";
            logContainerPanel.Size = new Size(1080, 239);
            logContainerPanel.TabIndex = 0;
            // 
            // LogPrinter
            // 
            LogPrinter.BackColor = Theme.Surface;
            LogPrinter.BorderStyle = BorderStyle.None;
            LogPrinter.Dock = DockStyle.Fill;
            LogPrinter.Font = new Font("Consolas", 9F);
            LogPrinter.ForeColor = Theme.Text;
            LogPrinter.Location = new Point(0, 27);
            LogPrinter.Name = "LogPrinter";
            LogPrinter.ReadOnly = true;
            LogPrinter.Size = new Size(1080, 212);
            LogPrinter.TabIndex = 1;
            LogPrinter.Text = "";
            // 
            // logToolStrip
            // 
            logToolStrip.BackColor = Theme.Panel;
            logToolStrip.GripStyle = ToolStripGripStyle.Hidden;
            logToolStrip.Items.AddRange(new ToolStripItem[] { lblLogTitle, btnLogClear, btnLogCopy, sepLog, btnLogAutoScroll });
            logToolStrip.Location = new Point(0, 0);
            logToolStrip.Name = "logToolStrip";
            logToolStrip.Padding = new Padding(6, 2, 6, 2);
            logToolStrip.RenderMode = ToolStripRenderMode.Professional;
            logToolStrip.Size = new Size(1080, 27);
            logToolStrip.TabIndex = 0;
            logToolStrip.Text = "logToolStrip";
            // 
            // lblLogTitle
            // 
            lblLogTitle.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            lblLogTitle.ForeColor = Theme.Muted;
            lblLogTitle.Name = "lblLogTitle";
            lblLogTitle.Size = new Size(74, 20);
            lblLogTitle.Text = "Activity Log";
            // 
            // btnLogClear
            // 
            btnLogClear.Alignment = ToolStripItemAlignment.Right;
            btnLogClear.DisplayStyle = ToolStripItemDisplayStyle.Text;
            btnLogClear.Font = new Font("Segoe UI", 8.5F);
            btnLogClear.ForeColor = Theme.Text;
            btnLogClear.Name = "btnLogClear";
            btnLogClear.Size = new Size(38, 20);
            btnLogClear.Text = "Clear";
            btnLogClear.ToolTipText = "Clear log output";
            btnLogClear.Click += btnLogClear_Click;
            // 
            // btnLogCopy
            // 
            btnLogCopy.Alignment = ToolStripItemAlignment.Right;
            btnLogCopy.DisplayStyle = ToolStripItemDisplayStyle.Text;
            btnLogCopy.Font = new Font("Segoe UI", 8.5F);
            btnLogCopy.ForeColor = Theme.Text;
            btnLogCopy.Name = "btnLogCopy";
            btnLogCopy.Size = new Size(56, 20);
            btnLogCopy.Text = "Copy All";
            btnLogCopy.ToolTipText = "Copy all log text to clipboard";
            btnLogCopy.Click += btnLogCopy_Click;
            // 
            // sepLog
            // 
            sepLog.Alignment = ToolStripItemAlignment.Right;
            sepLog.Name = "sepLog";
            sepLog.Size = new Size(6, 23);
            // 
            // btnLogAutoScroll
            // 
            btnLogAutoScroll.Alignment = ToolStripItemAlignment.Right;
            btnLogAutoScroll.Checked = true;
            btnLogAutoScroll.CheckOnClick = true;
            btnLogAutoScroll.CheckState = CheckState.Checked;
            btnLogAutoScroll.DisplayStyle = ToolStripItemDisplayStyle.Text;
            btnLogAutoScroll.Font = new Font("Segoe UI", 8.5F);
            btnLogAutoScroll.ForeColor = Theme.Text;
            btnLogAutoScroll.Name = "btnLogAutoScroll";
            btnLogAutoScroll.Size = new Size(95, 20);
            btnLogAutoScroll.Text = "Auto-Scroll: ON";
            btnLogAutoScroll.ToolTipText = "Toggle automatic scrolling to latest log";
            btnLogAutoScroll.Click += btnLogAutoScroll_Click;
            // 
            // menuStrip1
            // 
            menuStrip1.Items.AddRange(new ToolStripItem[] { fileToolStripMenuItem, windowsToolStripMenuItem, helpToolStripMenuItem });
            menuStrip1.Location = new Point(0, 0);
            menuStrip1.Name = "menuStrip1";
            menuStrip1.Size = new Size(1080, 24);
            menuStrip1.TabIndex = 2;
            menuStrip1.Text = "menuStrip1";
            // 
            // fileToolStripMenuItem
            // 
            fileToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] { settingsToolStripMenuItem, waveformUnitSettingToolStripMenuItem, clearLogToolStripMenuItem, resetUIToolStripMenuItem, exitToolStripMenuItem });
            fileToolStripMenuItem.Name = "fileToolStripMenuItem";
            fileToolStripMenuItem.Size = new Size(37, 20);
            fileToolStripMenuItem.Text = "File";
            // 
            // settingsToolStripMenuItem
            // 
            settingsToolStripMenuItem.Name = "settingsToolStripMenuItem";
            settingsToolStripMenuItem.Size = new Size(196, 22);
            settingsToolStripMenuItem.Text = "Settings";
            settingsToolStripMenuItem.Click += settingsToolStripMenuItem_Click;
            // 
            // waveformUnitSettingToolStripMenuItem
            // 
            waveformUnitSettingToolStripMenuItem.Name = "waveformUnitSettingToolStripMenuItem";
            waveformUnitSettingToolStripMenuItem.Size = new Size(196, 22);
            waveformUnitSettingToolStripMenuItem.Text = "Waveform Unit Setting";
            waveformUnitSettingToolStripMenuItem.Click += waveformUnitSettingToolStripMenuItem_Click;
            // 
            // clearLogToolStripMenuItem
            // 
            clearLogToolStripMenuItem.Name = "clearLogToolStripMenuItem";
            clearLogToolStripMenuItem.Size = new Size(196, 22);
            clearLogToolStripMenuItem.Text = "Clear Log";
            clearLogToolStripMenuItem.Click += clearLogToolStripMenuItem_Click;
            // 
            // resetUIToolStripMenuItem
            // 
            resetUIToolStripMenuItem.Name = "resetUIToolStripMenuItem";
            resetUIToolStripMenuItem.Size = new Size(196, 22);
            resetUIToolStripMenuItem.Text = "Reset UI";
            resetUIToolStripMenuItem.Click += resetUIToolStripMenuItem_Click;
            // 
            // exitToolStripMenuItem
            // 
            exitToolStripMenuItem.Name = "exitToolStripMenuItem";
            exitToolStripMenuItem.Size = new Size(196, 22);
            exitToolStripMenuItem.Text = "Exit";
            exitToolStripMenuItem.Click += ExitToolStripMenuItem_Click;
            // 
            // windowsToolStripMenuItem
            // 
            windowsToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] { SSAMPlot_BTN, RSAMPlot_BTN, WaveformPlot_BTN, WaveformPicker_BTN });
            windowsToolStripMenuItem.Name = "windowsToolStripMenuItem";
            windowsToolStripMenuItem.Size = new Size(44, 20);
            windowsToolStripMenuItem.Text = "View";
            // 
            // SSAMPlot_BTN
            // 
            SSAMPlot_BTN.Name = "SSAMPlot_BTN";
            SSAMPlot_BTN.Size = new Size(168, 22);
            SSAMPlot_BTN.Text = "SSAM Plot";
            SSAMPlot_BTN.Click += SSAMPlot_BTN_Click;
            // 
            // RSAMPlot_BTN
            // 
            RSAMPlot_BTN.Name = "RSAMPlot_BTN";
            RSAMPlot_BTN.Size = new Size(168, 22);
            RSAMPlot_BTN.Text = "RSAM Plot";
            RSAMPlot_BTN.Click += RSAMPlot_BTN_Click;
            // 
            // WaveformPlot_BTN
            // 
            WaveformPlot_BTN.Name = "WaveformPlot_BTN";
            WaveformPlot_BTN.Size = new Size(168, 22);
            WaveformPlot_BTN.Text = "Waveform Viewer";
            WaveformPlot_BTN.Click += WaveformPlot_BTN_Click;
            // 
            // WaveformPicker_BTN
            // 
            WaveformPicker_BTN.Name = "WaveformPicker_BTN";
            WaveformPicker_BTN.Size = new Size(168, 22);
            WaveformPicker_BTN.Text = "Waveform Picker";
            WaveformPicker_BTN.Click += WaveformPicker_BTN_Click;
            // 
            // HelicorderPlot_BTN
            // 
            HelicorderPlot_BTN.Name = "HelicorderPlot_BTN";
            HelicorderPlot_BTN.Size = new Size(168, 22);
            HelicorderPlot_BTN.Text = "Helicorder Drum";
            HelicorderPlot_BTN.Click += HelicorderPlot_BTN_Click;
            // 
            // helpToolStripMenuItem
            // 
            helpToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] { aboutToolStripMenuItem });
            helpToolStripMenuItem.Name = "helpToolStripMenuItem";
            helpToolStripMenuItem.Size = new Size(44, 20);
            helpToolStripMenuItem.Text = "Help";
            // 
            // aboutToolStripMenuItem
            // 
            aboutToolStripMenuItem.Name = "aboutToolStripMenuItem";
            aboutToolStripMenuItem.Size = new Size(107, 22);
            aboutToolStripMenuItem.Text = "About";
            aboutToolStripMenuItem.Click += aboutToolStripMenuItem_Click;
            // 
            // StatusBar
            // 
            StatusBar.BackColor = Theme.Panel;
            StatusBar.Items.AddRange(new ToolStripItem[] { ConnectionStatus, sepStatus1, StationCountLabel, statusSpring, TimeStampLabel });
            StatusBar.Location = new Point(0, 618);
            StatusBar.Name = "StatusBar";
            StatusBar.RenderMode = ToolStripRenderMode.Professional;
            StatusBar.Size = new Size(1080, 22);
            StatusBar.TabIndex = 3;
            // 
            // ConnectionStatus
            // 
            ConnectionStatus.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            ConnectionStatus.ForeColor = Theme.Bad;
            ConnectionStatus.Name = "ConnectionStatus";
            ConnectionStatus.Size = new Size(95, 17);
            ConnectionStatus.Text = "● Disconnected";
            // 
            // sepStatus1
            // 
            sepStatus1.Name = "sepStatus1";
            sepStatus1.Size = new Size(6, 22);
            // 
            // StationCountLabel
            // 
            StationCountLabel.Font = new Font("Segoe UI", 9F);
            StationCountLabel.ForeColor = Theme.Text;
            StationCountLabel.Name = "StationCountLabel";
            StationCountLabel.Size = new Size(63, 17);
            StationCountLabel.Text = "Stations: 0";
            // 
            // statusSpring
            // 
            statusSpring.Name = "statusSpring";
            statusSpring.Size = new Size(767, 17);
            statusSpring.Spring = true;
            // 
            // TimeStampLabel
            // 
            TimeStampLabel.Font = new Font("Segoe UI", 9F);
            TimeStampLabel.ForeColor = Color.Black;
            TimeStampLabel.Name = "TimeStampLabel";
            TimeStampLabel.Size = new Size(134, 17);
            TimeStampLabel.Text = "2026-10-05 00:00:00 UTC";
            // 
            // TimeUpdater
            // 
            TimeUpdater.Interval = 1000;
            TimeUpdater.Tick += TimeUpdater_Tick;
            // 
            // MainForm
            // 
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(1080, 640);
            Controls.Add(mainSplitContainer);
            Controls.Add(StatusBar);
            Controls.Add(menuStrip1);
            FormBorderStyle = FormBorderStyle.Sizable;
            Icon = (Icon)resources.GetObject("$this.Icon");
            MainMenuStrip = menuStrip1;
            MaximizeBox = true;
            MinimumSize = new Size(500, 360);
            Name = "MainForm";
            StartPosition = FormStartPosition.Manual;
            Text = "QUAVEVIO-Quake Monitor";
            FormClosing += MainForm_FormClosing;
            ((System.ComponentModel.ISupportInitialize)mainSplitContainer).EndInit();
            mainSplitContainer.Panel1.ResumeLayout(false);
            mainSplitContainer.Panel2.ResumeLayout(false);
            mainSplitContainer.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)StationList).EndInit();
            logContainerPanel.ResumeLayout(false);
            logContainerPanel.PerformLayout();
            logToolStrip.ResumeLayout(false);
            logToolStrip.PerformLayout();
            menuStrip1.ResumeLayout(false);
            menuStrip1.PerformLayout();
            StatusBar.ResumeLayout(false);
            StatusBar.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
