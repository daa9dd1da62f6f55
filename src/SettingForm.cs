/*
 * Backs a settings dialog that edits a list of data-source profiles, each holding connection
 * values plus its own RSAM, SSAM and time settings, and also reads and writes the application and
 * window-layout JSON files. Profiles holds the committed list and workingProfiles the objects the
 * editors change; each editor handler writes into the selected working profile, and the
 * isUpdatingUI flag stops those handlers while the code itself fills controls. Save validates the
 * working set, commits it to Profiles, stores it through DataSourceStorage, copies the active
 * profile into settingParameters and writes ApplicationSettings.json. An ordinary close hides the
 * form, and each time it becomes visible the working set is rebuilt from Profiles, dropping
 * unsaved edits.
 */
using BelriFen.Model;
using System.Data;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Net.Sockets;
using System.Text.Json;

namespace BelriFen;

public partial class SettingForm : Form
{
    #region -- Data Models & State --
    /// <summary>
    /// Committed profiles, replaced only by LoadSettings and by Save, so edits made in the dialog
    /// do not reach this list until Save.
    /// </summary>
    public List<DataSourceProfile> Profiles { get; private set; } = new List<DataSourceProfile>();
    /// <summary>
    /// Profiles the editors act on, rebuilt from Clone() of each entry in Profiles by
    /// ResetWorkingCopies, which also keeps it from being empty.
    /// </summary>
    private List<DataSourceProfile> workingProfiles = new List<DataSourceProfile>();
    /// <summary>
    /// First profile flagged active, else the first profile, else null when Profiles is empty; it
    /// reads the committed list, not the working set.
    /// </summary>
    public DataSourceProfile ActiveProfile => Profiles.FirstOrDefault(p => p.IsActive) ?? Profiles.FirstOrDefault();
    private readonly MainForm mainForm;
    /// <summary>
    /// Raised while code fills controls so the TextChanged and SelectedIndexChanged handlers return
    /// early instead of writing the shown values back into a profile.
    /// </summary>
    private bool isUpdatingUI = false;
    /// <summary>
    /// Profile shown in the connection editor on the Data Sources page; the connection handlers
    /// write into it.
    /// </summary>
    private DataSourceProfile selectedDsProfile = null;
    /// <summary>
    /// Profile chosen in the RSAM/SSAM page combo, kept apart from selectedDsProfile so the two
    /// pages can show different profiles.
    /// </summary>
    private DataSourceProfile selectedRsamProfile = null;

    // Backward-compatible proxy written to ApplicationSettings.json "DataSource" + "RSAM" + "SSAM" sections
    public SettingParameters settingParameters = new SettingParameters();

    /// <summary>
    /// All three paths sit in the executable's folder under AppContext.BaseDirectory.
    /// </summary>
    public string SettingFilePath = Path.Combine(AppContext.BaseDirectory, "ApplicationSettings.json");
    public string UISettingFile = Path.Combine(AppContext.BaseDirectory, "UILayout.json");
    public string DefaultSSAMBandFilePath = Path.Combine(AppContext.BaseDirectory, "DefaultSSAMBands.txt");

    public int SSAMMaxNullRetries = 5;

    /// <summary>
    /// Window layout last loaded from or written to UISettingFile.
    /// </summary>
    public UIFormPosition FormPosition { get; set; } = new UIFormPosition();

    /// <summary>
    /// Saved bounds and state of the main window; WindowState is kept as text and compared against
    /// "Maximized" ignoring case.
    /// </summary>
    public class MainFormUI
    {
        public int Top { get; set; }
        public int Left { get; set; }
        public int Width { get; set; } = 1080;
        public int Height { get; set; } = 640;
        public string WindowState { get; set; } = "Normal";
    }

    /// <summary>
    /// Saved bounds and state of one child window; the nullable fields are per-window options, and
    /// the defaults in UIFormPosition fill only those a window uses, such as TimeSpan and AutoScale
    /// for Waveform or Duration and Gain for Helicorder.
    /// </summary>
    public class ChildUI
    {
        public int Top { get; set; }
        public int Left { get; set; }
        public int Width { get; set; } = 480;
        public int Height { get; set; } = 720;
        public bool Visible { get; set; }
        public string WindowState { get; set; } = "Normal";
        public string? Station { get; set; }
        public string? Duration { get; set; }
        public string? Interval { get; set; }
        public string? Gain { get; set; }
        public string? TimeMode { get; set; }
        public string? Window { get; set; }
        public string? ScrollStep { get; set; }
        public int? TimeSpan { get; set; }
        public bool? AutoScale { get; set; }
        public decimal? FixedScale { get; set; }
        public bool? RemoveBias { get; set; }
        public string? SecondaryViews { get; set; }
        public string? CheckedStations { get; set; }
    }

    /// <summary>
    /// Layout of every window kept in UILayout.json, one entry per window, each starting with the
    /// bounds given here.
    /// </summary>
    public class UIFormPosition
    {
        public MainFormUI MainForm { get; set; } = new MainFormUI();
        public ChildUI SSAM { get; set; } = new ChildUI() { Top = 0, Left = 1024, Width = 840, Height = 720, Visible = false, WindowState = "Normal" };
        public ChildUI RSAM { get; set; } = new ChildUI() { Top = 0, Left = 120, Width = 840, Height = 720, Visible = false, WindowState = "Normal" };
        public ChildUI Waveform { get; set; } = new ChildUI() { Top = 0, Left = 400, Width = 840, Height = 720, Visible = false, WindowState = "Normal", TimeSpan = 60, AutoScale = true, FixedScale = 1000, RemoveBias = true, SecondaryViews = "" };
        public ChildUI WaveformPicker { get; set; } = new ChildUI() { Top = 50, Left = 200, Width = 1000, Height = 750, Visible = false, WindowState = "Normal", RemoveBias = true, CheckedStations = "" };
        public ChildUI Helicorder { get; set; } = new ChildUI() { Top = 50, Left = 250, Width = 1100, Height = 800, Visible = false, WindowState = "Normal", Duration = "12 Hours", Interval = "30 Minutes", Gain = "1.0x", TimeMode = "UTC", Window = "1 min", ScrollStep = "1 Line" };
        public ChildUI Drum { get; set; } = new ChildUI() { Top = 50, Left = 250, Width = 900, Height = 700, Visible = false, WindowState = "Normal" };
    }

    // SaveSettings/LoadSettings write exactly this JSON shape
    public class SettingParameters
    {
        /// <summary>
        /// Each property is one top-level section of ApplicationSettings.json.
        /// </summary>
        public GeneralSettings General { get; set; } = new GeneralSettings();
        public DataSourceSettings DataSource { get; set; } = new DataSourceSettings();
        public RSAMSettings RSAM { get; set; } = new RSAMSettings();
        public SSAMSettings SSAM { get; set; } = new SSAMSettings();
        public WaveformCalibrationSettings WaveformCalibration { get; set; } = new();
        public WaveformCalibrationParamsSettings WaveformCalibrationParams { get; set; } = new();
        public SpectrogramSettings WaveformPlotSpectrogram { get; set; } = new();
        public SpectrogramSettings WaveformPickerSpectrogram { get; set; } = new();
        /// <summary>
        /// Keys compare ignoring case, so station codes that differ only by case share one entry.
        /// </summary>
        public Dictionary<string, SpectrogramSettings> StationSpectrograms { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public StationsSettings Stations { get; set; } = new();

        /// <summary>
        /// These three values are overwritten from the active profile by
        /// SyncProfileToSettingsParameters before every write.
        /// </summary>
        public class GeneralSettings
        {
            public bool UseLocalTime { get; set; } = false;
            public string RecordDuration { get; set; } = "Monthly";
            public string RSAMPlot { get; set; } = "1 Hour";
        }

        /// <summary>
        /// Single-connection section; SyncProfileToSettingsParameters overwrites it from the active
        /// profile, so after a load or save it mirrors that profile.
        /// </summary>
        public class DataSourceSettings
        {
            public string IPAddress { get; set; } = "127.0.0.1";
            public int Port { get; set; } = 16022;
            public int TCPTimeout { get; set; } = 5000;
            public int DelayInterval { get; set; } = 1000;
            public string ID { get; set; } = "QUAVEVIO";
        }

        public class RSAMSettings
        {
            /// <summary>
            /// Default folder under the executable's folder; BtnAddProfile gives new profiles a
            /// subfolder one level deeper.
            /// </summary>
            public string RSAMDirectory { get; set; } = Path.Combine(AppContext.BaseDirectory, "RSAM");
        }

        public class SSAMSettings
        {
            public string SSAMDirectory { get; set; } = Path.Combine(AppContext.BaseDirectory, "SSAM");
            public string SSAMBandFile { get; set; } = Path.Combine(AppContext.BaseDirectory, "DefaultSSAMBands.txt");
        }

        public class WaveformCalibrationSettings
        {
            public string Unit { get; set; } = "Counts";
            public string PhysicalUnitLabel { get; set; } = "m/s";
            /// <summary>
            /// Scale factor per station, with keys compared ignoring case.
            /// </summary>
            public Dictionary<string, double> StationScaleFactors { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        }

        public class WaveformCalibrationParamsSettings
        {
            public double AdcRange { get; set; } = 40.0;
            public int AdcBits { get; set; } = 0;
            public double PreampGainDb { get; set; } = 0.0;
            public double SensorSens { get; set; } = 100.0;
            public string SensorUnit { get; set; } = "V/(m/s)";
            public double DiscrimGain { get; set; } = 1.0;
            public int DrumAttenuatorIdx { get; set; } = 3;
            public double GalvaSens { get; set; } = 100.0;
        }

        public class StationsSettings
        {
            public List<string> ActiveStations { get; set; } = new List<string>();
        }
    }
    #endregion

    public SettingForm(MainForm form)
    {
        // Controls must exist before anything below touches them, and mainForm is assigned before
        // CheckConfigurationFile because that method logs through it.
        InitializeComponent();
        mainForm = form;
        if (mainForm?.Icon != null) this.Icon = mainForm.Icon;
        else
        {
            // Falls back to the running executable's icon; any error leaves the designer's icon in
            // place.
            try { this.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        }

        // Runs before LoadSettings so the default band file, whose path LoadProfiles receives, is
        // on disk first.
        CheckConfigurationFile();
        LoadSettings();
        SelectNavTab(0);
    }

    #region -- UI Container & Activation --

    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        if (Visible)
        {
            CenterOnMainForm();
            // Each showing discards edits left from an earlier visit, since an ordinary close only
            // hides this same instance.
            ResetWorkingCopies();
            SelectNavTab(0);
        }
    }

    public void CenterOnMainForm()
    {
        if (mainForm == null || mainForm.IsDisposed) return;

        // A maximized main form is centred over its screen's working area rather than its own
        // bounds. Example: main bounds at (100,100) sized 1080x640 with this form at 840x540 give
        // x = 100 + 240/2 = 220 and y = 100 + 100/2 = 150.
        Rectangle targetBounds = mainForm.WindowState == FormWindowState.Maximized
            ? Screen.FromControl(mainForm).WorkingArea
            : mainForm.Bounds;

        int x = targetBounds.Left + (targetBounds.Width - this.Width) / 2;
        int y = targetBounds.Top + (targetBounds.Height - this.Height) / 2;

        Rectangle screen = Screen.FromControl(mainForm).WorkingArea;
        // Clamps the form inside the main form's screen; when the form is larger than the screen,
        // Math.Max is applied last, so the left and top edges stay on screen.
        x = Math.Max(screen.Left, Math.Min(x, screen.Right - this.Width));
        y = Math.Max(screen.Top, Math.Min(y, screen.Bottom - this.Height));

        // Switching to Manual makes the Location set next the position that is used.
        this.StartPosition = FormStartPosition.Manual;
        this.Location = new Point(x, y);
    }

    private void BtnNavDataSources_Click(object sender, EventArgs e)
    {
        SelectNavTab(0);
    }

    private void BtnNavRsamSsam_Click(object sender, EventArgs e)
    {
        SelectNavTab(1);
    }

    /// <summary>
    /// Index 0 shows the Data Sources page and any other value shows the RSAM/SSAM page; the chosen
    /// nav button gets the selection colours and a bold font, the other the plain ones.
    /// </summary>
    private void SelectNavTab(int tabIndex)
    {
        if (tabIndex == 0)
        {
            pnlDataSources.Visible = true;
            pnlRsamSsam.Visible = false;

            btnNavDataSources.BackColor = Theme.Selection;
            btnNavDataSources.ForeColor = Theme.Accent;
            btnNavDataSources.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);

            btnNavRsamSsam.BackColor = Theme.Panel;
            btnNavRsamSsam.ForeColor = Theme.Text;
            btnNavRsamSsam.Font = new Font("Segoe UI", 9.5f, FontStyle.Regular);
        }
        else
        {
            pnlDataSources.Visible = false;
            pnlRsamSsam.Visible = true;

            btnNavRsamSsam.BackColor = Theme.Selection;
            btnNavRsamSsam.ForeColor = Theme.Accent;
            btnNavRsamSsam.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);

            btnNavDataSources.BackColor = Theme.Panel;
            btnNavDataSources.ForeColor = Theme.Text;
            btnNavDataSources.Font = new Font("Segoe UI", 9.5f, FontStyle.Regular);

            // Rebuilt on each switch so the combo lists profiles added, renamed or made active on
            // the other page.
            PopulateRsamProfileSelector();
        }
    }

    public static void ApplyBoundsAndState(Form form, ChildUI ui)
    {
        if (form == null || form.IsDisposed) return;

        int targetLeft = ui.Left;
        int targetTop = ui.Top;
        // Sizes below 300x200 are raised to that minimum; a saved width of 100 becomes 300.
        int targetWidth = Math.Max(300, ui.Width);
        int targetHeight = Math.Max(200, ui.Height);

        // Any overlap with a screen's working area, even a few pixels, counts as visible.
        bool visible = Screen.AllScreens.Any(s => s.WorkingArea.IntersectsWith(new Rectangle(targetLeft, targetTop, targetWidth, targetHeight)));
        if (!visible)
        {
            // When PrimaryScreen is null a 1024x768 rectangle at the origin is used; the form
            // moves 50 pixels in from its corner and shrinks to fit its width and height.
            Rectangle primary = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1024, 768);
            targetLeft = primary.Left + 50;
            targetTop = primary.Top + 50;
            targetWidth = Math.Min(targetWidth, primary.Width);
            targetHeight = Math.Min(targetHeight, primary.Height);
        }

        // Bounds are set while the form is made Normal or Maximized below, so a maximized form
        // restores to these bounds.
        form.StartPosition = FormStartPosition.Manual;
        form.SetBounds(targetLeft, targetTop, targetWidth, targetHeight);

        if (string.Equals(ui.WindowState, "Maximized", StringComparison.OrdinalIgnoreCase))
        {
            form.WindowState = FormWindowState.Maximized;
        }
        else
        {
            form.WindowState = FormWindowState.Normal;
        }

        // Visibility comes from the saved value, so this call can also hide a form that is open.
        form.Visible = ui.Visible;
        if (ui.Visible)
        {
            form.BringToFront();
        }
    }

    public static void EnsureOnScreen(Form form)
    {
        if (form == null || form.IsDisposed) return;

        // A minimized or maximized form is tested by RestoreBounds, the size it returns to.
        Rectangle targetBounds = form.WindowState == FormWindowState.Normal ? form.Bounds : form.RestoreBounds;
        bool visible = Screen.AllScreens.Any(s => s.WorkingArea.IntersectsWith(targetBounds));

        if (!visible)
        {
            Rectangle primary = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1024, 768);
            form.StartPosition = FormStartPosition.Manual;
            // Runs only when the form is off every screen. Example: on a 1920x1040 working area a
            // width of 2500 becomes Math.Min(2500, 1820) = 1820, and a width of 100 becomes 300.
            form.SetBounds(
                primary.Left + 50,
                primary.Top + 50,
                Math.Min(Math.Max(300, targetBounds.Width), primary.Width - 100),
                Math.Min(Math.Max(200, targetBounds.Height), primary.Height - 100)
            );
        }
    }
    #endregion

    #region -- Persistent Settings Processing --

    /// <summary>
    /// Each missing file is handled on its own; files that already exist are left as they are.
    /// </summary>
    public void CheckConfigurationFile()
    {
        if (!File.Exists(DefaultSSAMBandFilePath))
        {
            // Writes a default comma-separated band list.
            File.WriteAllText(DefaultSSAMBandFilePath, "0.5, 1, 1.5, 2, 2.5, 3, 3.5, 4, 4.5, 5, 5.5, 6, 8, 10, 15, 20");
            mainForm.Logit("Default SSAM Band File created at " + DefaultSSAMBandFilePath);
        }

        if (!File.Exists(SettingFilePath))
        {
            // For a missing settings file, settingParameters comes from
            // AppSettingsStorage.LoadSettings with a null second argument and the step is logged
            // as an initialization; LoadSettings reads the file again right after.
            settingParameters = AppSettingsStorage.LoadSettings(SettingFilePath, null);
            mainForm.Logit(SettingFilePath + " initialized.");
        }

        if (!File.Exists(UISettingFile))
        {
            FormPosition = AppSettingsStorage.LoadUILayout(UISettingFile, null);
            mainForm.Logit(UISettingFile + " initialized.");
        }
    }

    public void LoadSettings()
    {
        try
        {
            // Load the general/non-DataSource fields (RSAM/SSAM/General/Stations/calibration) from the JSON
            settingParameters = AppSettingsStorage.LoadSettings(SettingFilePath, null);

            // Load (or first-time migrate) the profile list; the active profile's settings are the source of truth for
            // the live data-source connection (and overlay what's in the JSON)
            Profiles = DataSourceStorage.LoadProfiles(settingParameters, DefaultSSAMBandFilePath);
            // The active profile overrides the DataSource, RSAM, SSAM and General values just
            // read, so settingParameters matches it.
            var active = ActiveProfile;
            if (active != null)
            {
                SyncProfileToSettingsParameters(active);
            }

            // The working set is built only after Profiles is loaded, so it starts from the stored
            // profiles.
            ResetWorkingCopies();
            mainForm?.Logit("Settings and data sources loaded successfully from " + SettingFilePath);
        }
        catch (Exception ex)
        {
            // An exception skips the remaining steps, ResetWorkingCopies included, and is only
            // logged.
            mainForm?.Logit($"Error loading settings: {ex.Message}");
        }
    }

    // Discard unsaved edits in the working copy of profiles
    private void ResetWorkingCopies()
    {
        workingProfiles = Profiles.Select(p => p.Clone()).ToList();
        // Guarantees at least one profile, so workingProfiles[0] below cannot fail; the added
        // profile is marked active.
        if (workingProfiles.Count == 0)
        {
            workingProfiles.Add(new DataSourceProfile { IsActive = true });
        }
        // The RSAM page starts on the same profile as the connection editor.
        selectedDsProfile = workingProfiles.FirstOrDefault(p => p.IsActive) ?? workingProfiles[0];
        selectedRsamProfile = selectedDsProfile;

        // Rows must exist before SelectProfileInGrid can find one by Id, and the combo is then
        // filled from the same list.
        PopulateDataSourcesGrid();
        SelectProfileInGrid(selectedDsProfile);
        PopulateRsamProfileSelector();
        UpdateBottomStatus();
    }

    // Push the given profile into the JSON-bound settingParameters.DataSource (legacy shape)
    private void SyncProfileToSettingsParameters(DataSourceProfile p)
    {
        // Copies every field the JSON has a single-source slot for; the General values are per
        // profile too, so changing the active profile changes them.
        settingParameters.DataSource.IPAddress = p.Host;
        settingParameters.DataSource.Port = p.Port;
        settingParameters.DataSource.TCPTimeout = p.Timeout;
        settingParameters.DataSource.DelayInterval = p.DelayInterval;
        settingParameters.DataSource.ID = p.CommunicationId;

        settingParameters.RSAM.RSAMDirectory = p.RSAMDirectory;
        settingParameters.SSAM.SSAMDirectory = p.SSAMDirectory;
        settingParameters.SSAM.SSAMBandFile = p.SSAMBandFile;
        settingParameters.General.RSAMPlot = p.RSAMPlot;
        settingParameters.General.RecordDuration = p.RecordDuration;
        settingParameters.General.UseLocalTime = p.UseLocalTime;
    }
    #endregion

    /// <summary>
    /// Wrapper that ignores whether the write succeeded; BtnSave calls WriteSettingsToFile directly
    /// to get the result.
    /// </summary>
    public void SaveSettings()
    {
        WriteSettingsToFile();
    }

    // Serializes settingParameters to ApplicationSettings.json, after refreshing it from the active profile
    private bool WriteSettingsToFile()
    {
        try
        {
            // Sync edited RSAM/SSAM fields of the active profile back into settingParameters before persisting
            var active = ActiveProfile;
            // ActiveProfile reads the committed Profiles, so edits still in the working set are
            // not written here.
            if (active != null)
            {
                SyncProfileToSettingsParameters(active);
            }

            // A false result becomes an exception so the one catch block logs it and returns
            // false.
            if (!AppSettingsStorage.SaveSettings(settingParameters, SettingFilePath)) throw new IOException("the file could not be written");
            mainForm?.Logit(SettingFilePath + " has been updated successfully.");
            return true;
        }
        catch (Exception ex)
        {
            mainForm?.Logit($"Error updating {SettingFilePath}: {ex.Message}");
            return false;
        }
    }

    #region -- Data Sources UI & Event Handlers --

    private void PopulateDataSourcesGrid()
    {
        // Clearing and adding rows can raise SelectionChanged; callers follow with
        // SelectProfileInGrid to put the intended row back.
        gridDataSources.Rows.Clear();
        foreach (var profile in workingProfiles)
        {
            // Cell values follow the designer's column order: status, name, type, host:port, comm
            // ID; RefreshGridRow writes the same indexes.
            int rowIdx = gridDataSources.Rows.Add(
                profile.IsActive ? "● Active" : "",
                profile.Name,
                profile.SourceType,
                $"{profile.Host}:{profile.Port}",
                profile.CommunicationId
            );
            // The row Tag keeps the profile object so handlers can map a row back to it.
            gridDataSources.Rows[rowIdx].Tag = profile;

            if (profile.IsActive)
            {
                gridDataSources.Rows[rowIdx].Cells[0].Style.ForeColor = Theme.Good;
                gridDataSources.Rows[rowIdx].Cells[0].Style.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            }
        }
        lblProfileCount.Text = $"Total Profiles: {workingProfiles.Count}";
    }

    // Select the row for `profile` in the grid, and sync the editor pane with it
    private void SelectProfileInGrid(DataSourceProfile profile)
    {
        if (profile == null) return;

        for (int i = 0; i < gridDataSources.Rows.Count; i++)
        {
            // Rows are matched by Id, since names can repeat.
            if (gridDataSources.Rows[i].Tag is DataSourceProfile p && p.Id == profile.Id)
            {
                gridDataSources.ClearSelection();
                gridDataSources.Rows[i].Selected = true;
                // Setting Selected raises SelectionChanged, which also sets selectedDsProfile; the
                // editor is loaded here too so it follows the row even while that handler is
                // suppressed.
                LoadDataSourceEditor(p);
                return;
            }
        }
    }

    private void GridDataSources_SelectionChanged(object sender, EventArgs e)
    {
        // Ignored while code is filling controls.
        if (isUpdatingUI) return;

        if (gridDataSources.SelectedRows.Count > 0 &&
            gridDataSources.SelectedRows[0].Tag is DataSourceProfile profile)
        {
            selectedDsProfile = profile;
            LoadDataSourceEditor(profile);
        }
    }

    private void GridDataSources_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
    {
        // RowIndex is -1 for a header double-click, which is skipped; double-clicking a row makes
        // that profile active.
        if (e.RowIndex >= 0 && gridDataSources.Rows[e.RowIndex].Tag is DataSourceProfile profile)
        {
            SetActiveProfile(profile);
        }
    }

    private void LoadDataSourceEditor(DataSourceProfile p)
    {
        isUpdatingUI = true;
        try
        {
            txtProfileName.Text = p.Name;
            // A type not in the list shows the first entry, but with handlers suppressed the
            // profile keeps its own value until the user picks another.
            if (cboSourceType.Items.Contains(p.SourceType))
            {
                cboSourceType.SelectedItem = p.SourceType;
            }
            else
            {
                cboSourceType.SelectedIndex = 0;
            }
            txtHost.Text = p.Host;
            txtPort.Text = p.Port.ToString();
            txtTimeout.Text = p.Timeout.ToString();
            txtDelay.Text = p.DelayInterval.ToString();
            txtCommId.Text = p.CommunicationId;

            // Disable comm ID for SEEDLink servers
            bool isSeedLink = string.Equals(p.SourceType, "SEEDLink Server", StringComparison.OrdinalIgnoreCase);
            txtCommId.Enabled = !isSeedLink;
        }
        finally
        {
            isUpdatingUI = false;
        }
    }

    // Mark `target` active -- the radio behavior
    private void SetActiveProfile(DataSourceProfile target)
    {
        // Every working profile whose Id equals target's becomes active and all others inactive.
        foreach (var p in workingProfiles)
        {
            p.IsActive = (p.Id == target.Id);
        }
        // Status text, combo labels and badge all depend on IsActive, so every view is rebuilt.
        PopulateDataSourcesGrid();
        SelectProfileInGrid(target);
        PopulateRsamProfileSelector();
        UpdateBottomStatus();
    }

    private void BtnSetActive_Click(object sender, EventArgs e)
    {
        if (selectedDsProfile != null)
        {
            SetActiveProfile(selectedDsProfile);
        }
    }

    // Add New creates a profile with default connection values and its own RSAM/SSAM folders
    private void BtnAddProfile_Click(object sender, EventArgs e)
    {
        // The number comes from the count, so after a delete it can repeat an existing name.
        // Example: with two profiles the new one is "Earthworm Source 3" with folders
        // RSAM/Source_3 and SSAM/Source_3 under the base directory.
        int nextNum = workingProfiles.Count + 1;
        string defName = $"Earthworm Source {nextNum}";
        string defDirName = $"Source_{nextNum}";

        // IsActive is true only when the working set is empty; otherwise a new profile starts
        // inactive.
        var newProfile = new DataSourceProfile()
        {
            Id = Guid.NewGuid().ToString("N"),
            Name = defName,
            SourceType = "Earthworm Wave Server",
            IsActive = (workingProfiles.Count == 0),
            Host = "127.0.0.1",
            Port = 16022,
            Timeout = 5000,
            DelayInterval = 1000,
            CommunicationId = "QUAVEVIO",
            RSAMDirectory = Path.Combine(AppContext.BaseDirectory, "RSAM", defDirName),
            SSAMDirectory = Path.Combine(AppContext.BaseDirectory, "SSAM", defDirName),
            SSAMBandFile = this.DefaultSSAMBandFilePath,
            RSAMPlot = "1 Hour",
            RecordDuration = "Monthly",
            UseLocalTime = false
        };

        // Added to the working set only; nothing is stored until Save.
        workingProfiles.Add(newProfile);
        selectedDsProfile = newProfile;

        // Refresh grid and select the new profile
        PopulateDataSourcesGrid();
        SelectProfileInGrid(newProfile);
        PopulateRsamProfileSelector();
        UpdateBottomStatus();

        // Focus the name textbox right away so the user can rename it
        txtProfileName.Focus();
        txtProfileName.SelectAll();
    }

    private void BtnDeleteProfile_Click(object sender, EventArgs e)
    {
        if (selectedDsProfile == null) return;

        // Keeps the working set non-empty, which Save relies on.
        if (workingProfiles.Count <= 1)
        {
            MessageBox.Show(this, "At least one data source profile must exist.", "Cannot Delete", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Read before removal, because the confirm text and the fallback below both depend on it.
        bool deletingActive = selectedDsProfile.IsActive;
        var confirm = MessageBox.Show(this, $"Are you sure you want to delete profile '{selectedDsProfile.Name}'?" + (deletingActive ? "\n\nNote: This is currently the active data source. Another profile will be set as active." : ""), "Confirm Delete", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        if (confirm == DialogResult.Yes)
        {
            workingProfiles.Remove(selectedDsProfile);

            // If we deleted the active profile, fall back to the first remaining one as active
            if (deletingActive && workingProfiles.Count > 0)
            {
                // The first remaining profile becomes active, so one profile stays active after
                // the delete.
                workingProfiles[0].IsActive = true;
            }

            // Selection moves to the active profile.
            selectedDsProfile = workingProfiles.FirstOrDefault(p => p.IsActive) ?? workingProfiles[0];
            PopulateDataSourcesGrid();
            SelectProfileInGrid(selectedDsProfile);
            PopulateRsamProfileSelector();
            UpdateBottomStatus();
        }
    }

    private void UpdateBottomStatus()
    {
        // Reads the working set, so the label shows an unsaved active choice before Save.
        var active = workingProfiles.FirstOrDefault(p => p.IsActive) ?? workingProfiles.FirstOrDefault();
        if (active != null)
        {
            lblActiveStatus.Text = $"Active Source: {active.Name} ({active.Host}:{active.Port})";
        }
        else
        {
            lblActiveStatus.Text = "No active data source selected";
        }
    }

    private void TxtProfileName_TextChanged(object sender, EventArgs e)
    {
        if (isUpdatingUI || selectedDsProfile == null) return;
        // Names are trimmed as typed; grid row, RSAM combo entry and status label update on each
        // keystroke.
        selectedDsProfile.Name = txtProfileName.Text.Trim();
        RefreshGridRow(selectedDsProfile);
        UpdateRsamComboText(selectedDsProfile);
        UpdateBottomStatus();
    }

    private void CboSourceType_SelectedIndexChanged(object sender, EventArgs e)
    {
        if (isUpdatingUI || selectedDsProfile == null) return;
        var type = cboSourceType.SelectedItem?.ToString() ?? "Earthworm Wave Server";
        selectedDsProfile.SourceType = type;

        bool isSeedLink = string.Equals(type, "SEEDLink Server", StringComparison.OrdinalIgnoreCase);
        txtCommId.Enabled = !isSeedLink;

        // The port changes only when it holds 16022 on a switch to SEEDLink or 18000 on a switch
        // away, so a custom port survives a type change; writing txtPort runs TxtPort_TextChanged
        // with the same value.
        if (isSeedLink && selectedDsProfile.Port == 16022)
        {
            selectedDsProfile.Port = 18000;
            txtPort.Text = "18000";
        }
        else if (!isSeedLink && selectedDsProfile.Port == 18000)
        {
            selectedDsProfile.Port = 16022;
            txtPort.Text = "16022";
        }
        RefreshGridRow(selectedDsProfile);
    }

    private void TxtHost_TextChanged(object sender, EventArgs e)
    {
        if (isUpdatingUI || selectedDsProfile == null) return;
        selectedDsProfile.Host = txtHost.Text.Trim();
        RefreshGridRow(selectedDsProfile);
        UpdateBottomStatus();
    }

    private void TxtPort_TextChanged(object sender, EventArgs e)
    {
        if (isUpdatingUI || selectedDsProfile == null) return;
        // Unparseable text leaves the previous port in the profile, so the grid keeps the last
        // valid number; the range is checked only on Save and Test Connection.
        if (int.TryParse(txtPort.Text.Trim(), out int port))
        {
            selectedDsProfile.Port = port;
            RefreshGridRow(selectedDsProfile);
            UpdateBottomStatus();
        }
    }

    private void TxtTimeout_TextChanged(object sender, EventArgs e)
    {
        if (isUpdatingUI || selectedDsProfile == null) return;
        // Timeout and delay are not shown in the grid, so only the profile changes; invalid text
        // is ignored as for the port.
        if (int.TryParse(txtTimeout.Text.Trim(), out int timeout))
        {
            selectedDsProfile.Timeout = timeout;
        }
    }

    private void TxtDelay_TextChanged(object sender, EventArgs e)
    {
        if (isUpdatingUI || selectedDsProfile == null) return;
        if (int.TryParse(txtDelay.Text.Trim(), out int delay))
        {
            selectedDsProfile.DelayInterval = delay;
        }
    }

    private void TxtCommId_TextChanged(object sender, EventArgs e)
    {
        if (isUpdatingUI || selectedDsProfile == null) return;
        selectedDsProfile.CommunicationId = txtCommId.Text.Trim();
        RefreshGridRow(selectedDsProfile);
    }

    private void RefreshGridRow(DataSourceProfile profile)
    {
        // Updates only the first row whose Tag has the profile's Id.
        for (int i = 0; i < gridDataSources.Rows.Count; i++)
        {
            if (gridDataSources.Rows[i].Tag is DataSourceProfile p && p.Id == profile.Id)
            {
                gridDataSources.Rows[i].Cells[0].Value = profile.IsActive ? "● Active" : "";
                gridDataSources.Rows[i].Cells[1].Value = profile.Name;
                gridDataSources.Rows[i].Cells[2].Value = profile.SourceType;
                gridDataSources.Rows[i].Cells[3].Value = $"{profile.Host}:{profile.Port}";
                gridDataSources.Rows[i].Cells[4].Value = profile.CommunicationId;
                break;
            }
        }
    }
    #endregion

    #region -- RSAM | SSAM UI & Event Handlers --
    private void PopulateRsamProfileSelector()
    {
        // Stops CboRsamTargetProfile_SelectedIndexChanged while items are replaced; the editor is
        // loaded directly below instead.
        isUpdatingUI = true;
        try
        {
            cboRsamTargetProfile.Items.Clear();
            int newIdx = 0;
            for (int i = 0; i < workingProfiles.Count; i++)
            {
                var p = workingProfiles[i];
                string itemText = (p.IsActive ? p.Name + " (Active)" : p.Name);
                cboRsamTargetProfile.Items.Add(itemText);

                // Combo items are parallel to workingProfiles, so the list index is also the item
                // index; if selectedRsamProfile is no longer listed, index 0 is used.
                if (selectedRsamProfile != null && selectedRsamProfile.Id == p.Id)
                {
                    newIdx = i;
                }
            }

            if (cboRsamTargetProfile.Items.Count > 0)
            {
                // Math.Min keeps the index within the item count.
                cboRsamTargetProfile.SelectedIndex = Math.Min(newIdx, cboRsamTargetProfile.Items.Count - 1);
                selectedRsamProfile = workingProfiles[cboRsamTargetProfile.SelectedIndex];
                LoadRsamSsamEditor(selectedRsamProfile);
            }
        }
        finally
        {
            isUpdatingUI = false;
        }
    }

    private void UpdateRsamComboText(DataSourceProfile p)
    {
        // Rewrites one combo entry in place with the same "(Active)" format as
        // PopulateRsamProfileSelector, relying on combo items matching workingProfiles by index.
        for (int i = 0; i < workingProfiles.Count; i++)
        {
            if (workingProfiles[i].Id == p.Id)
            {
                string itemText = (p.IsActive ? p.Name + " (Active)" : p.Name);
                // Skipped when the combo holds fewer items than the list.
                if (cboRsamTargetProfile.Items.Count > i)
                {
                    isUpdatingUI = true;
                    cboRsamTargetProfile.Items[i] = itemText;
                    isUpdatingUI = false;
                }
                break;
            }
        }
    }

    private void CboRsamTargetProfile_SelectedIndexChanged(object sender, EventArgs e)
    {
        if (isUpdatingUI) return;

        // Bounds check, since the combo and workingProfiles match only after
        // PopulateRsamProfileSelector.
        if (cboRsamTargetProfile.SelectedIndex >= 0 && cboRsamTargetProfile.SelectedIndex < workingProfiles.Count)
        {
            selectedRsamProfile = workingProfiles[cboRsamTargetProfile.SelectedIndex];
            LoadRsamSsamEditor(selectedRsamProfile);
        }
    }

    /// <summary>
    /// Fills the RSAM/SSAM controls from p; the badge shows only for the active profile.
    /// </summary>
    private void LoadRsamSsamEditor(DataSourceProfile p)
    {
        isUpdatingUI = true;
        try
        {
            txtSSAMBandFile.Text = p.SSAMBandFile;
            txtSSAMDirectory.Text = p.SSAMDirectory;
            txtRSAMDirectory.Text = p.RSAMDirectory;

            // Values missing from the list show "1 Hour" or "Monthly" but leave the profile
            // unchanged until the user picks a value.
            if (cboRSAMPlot.Items.Contains(p.RSAMPlot))
            {
                cboRSAMPlot.SelectedItem = p.RSAMPlot;
            }
            else
            {
                cboRSAMPlot.SelectedItem = "1 Hour";
            }

            if (cboRecordDuration.Items.Contains(p.RecordDuration))
            {
                cboRecordDuration.SelectedItem = p.RecordDuration;
            }
            else
            {
                cboRecordDuration.SelectedItem = "Monthly";
            }

            chkUseLocalTime.Checked = p.UseLocalTime;
            lblRsamActiveBadge.Visible = p.IsActive;
        }
        finally
        {
            isUpdatingUI = false;
        }
    }

    private void TxtSSAMBandFile_TextChanged(object sender, EventArgs e)
    {
        // These handlers write to selectedRsamProfile, which can differ from the profile in the
        // connection editor.
        if (isUpdatingUI || selectedRsamProfile == null) return;
        selectedRsamProfile.SSAMBandFile = txtSSAMBandFile.Text.Trim();
    }

    private void TxtSSAMDirectory_TextChanged(object sender, EventArgs e)
    {
        if (isUpdatingUI || selectedRsamProfile == null) return;
        selectedRsamProfile.SSAMDirectory = txtSSAMDirectory.Text.Trim();
    }

    private void TxtRSAMDirectory_TextChanged(object sender, EventArgs e)
    {
        if (isUpdatingUI || selectedRsamProfile == null) return;
        selectedRsamProfile.RSAMDirectory = txtRSAMDirectory.Text.Trim();
    }

    private void CboRSAMPlot_SelectedIndexChanged(object sender, EventArgs e)
    {
        if (isUpdatingUI || selectedRsamProfile == null) return;
        selectedRsamProfile.RSAMPlot = cboRSAMPlot.SelectedItem?.ToString() ?? "1 Hour";
    }

    private void CboRecordDuration_SelectedIndexChanged(object sender, EventArgs e)
    {
        if (isUpdatingUI || selectedRsamProfile == null) return;
        selectedRsamProfile.RecordDuration = cboRecordDuration.SelectedItem?.ToString() ?? "Monthly";
    }

    private void ChkUseLocalTime_CheckedChanged(object sender, EventArgs e)
    {
        if (isUpdatingUI || selectedRsamProfile == null) return;
        selectedRsamProfile.UseLocalTime = chkUseLocalTime.Checked;
    }

    private void BtnBrowseSSAMBand_Click(object sender, EventArgs e)
    {
        using var ofd = new OpenFileDialog();
        ofd.Title = "Select SSAM Band File";
        ofd.Filter = "Text Files (*.txt)|*.txt|All Files (*.*)|*.*";
        ofd.InitialDirectory = AppContext.BaseDirectory;

        if (ofd.ShowDialog(this) == DialogResult.OK)
        {
            // Setting the text runs the TextChanged handler, which stores the trimmed path in
            // selectedRsamProfile; a cancelled dialog changes nothing.
            txtSSAMBandFile.Text = ofd.FileName;
        }
    }

    private void BtnBrowseSSAMDir_Click(object sender, EventArgs e)
    {
        using var fbd = new FolderBrowserDialog();
        fbd.Description = "Select SSAM Data Storage Directory";

        if (fbd.ShowDialog(this) == DialogResult.OK)
        {
            txtSSAMDirectory.Text = fbd.SelectedPath;
        }
    }

    private void BtnBrowseRSAMDir_Click(object sender, EventArgs e)
    {
        using var fbd = new FolderBrowserDialog();
        fbd.Description = "Select RSAM Data Storage Directory";

        if (fbd.ShowDialog(this) == DialogResult.OK)
        {
            txtRSAMDirectory.Text = fbd.SelectedPath;
        }
    }
    #endregion

    #region -- Connection Test & Storage --

    // Tests the values in the Host and Port boxes, not selectedDsProfile
    private async void BtnTestConnection_Click(object sender, EventArgs e)
    {
        // An empty host is rejected before the button is disabled.
        string host = txtHost.Text.Trim();
        if (string.IsNullOrEmpty(host))
        {
            MessageBox.Show(this, "Host address cannot be empty.", "Test Connection", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // The port must parse and lie in 1 to 65535.
        if (!int.TryParse(txtPort.Text.Trim(), out int port) || port <= 0 || port > 65535)
        {
            MessageBox.Show(this, "Port must be a valid number between 1 and 65535.", "Test Connection", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // A blank, non-numeric, zero or negative timeout uses 5000 ms.
        int timeoutMs = 5000;
        if (int.TryParse(txtTimeout.Text.Trim(), out int tempTimeout) && tempTimeout > 0)
        {
            timeoutMs = tempTimeout;
        }

        // Disabled during the awaits so a second test cannot start; the finally block restores it.
        btnTestConnection.Enabled = false;
        btnTestConnection.Text = "Testing...";

        // Type comes from the combo, then the selected profile, then the Earthworm name.
        string selectedType = cboSourceType.SelectedItem?.ToString() ?? selectedDsProfile?.SourceType ?? "Earthworm Wave Server";
        bool isSeedLink = string.Equals(selectedType, "SEEDLink Server", StringComparison.OrdinalIgnoreCase);

        try
        {
            if (isSeedLink)
            {
                // One token and timeout cover both the connect and the hello request; the banner
                // is shown as received.
                using var client = new SeedLinkClient();
                using var cts = new CancellationTokenSource(timeoutMs);
                bool connected = await client.ConnectAsync(host, port, timeoutMs, cts.Token);
                if (!connected)
                {
                    throw new IOException($"Could not establish TCP connection to SEEDLink server at {host}:{port}.");
                }

                string banner = await client.HelloAsync(timeoutMs, cts.Token);

                // The form may be disposed by the time an await completes, so no message box is
                // shown then.
                if (this.IsDisposed || !this.IsHandleCreated) return;
                MessageBox.Show(this, $"Successfully connected to SEEDLink Server at {host}:{port}!\n\nServer Banner:\n{banner}", "SEEDLink Connection Succeeded", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                using var tcpClient = new TcpClient();
                using var cts = new CancellationTokenSource(timeoutMs);
                // The Earthworm test only opens a TCP connection; when the token fires after
                // timeoutMs the cancellation exception is reported by the catch below.
                await tcpClient.ConnectAsync(host, port, cts.Token);

                if (this.IsDisposed || !this.IsHandleCreated) return;
                MessageBox.Show(this, $"Successfully connected to Earthworm Wave Server at {host}:{port}!", "Connection Succeeded", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
        catch (Exception ex)
        {
            if (this.IsDisposed || !this.IsHandleCreated) return;
            string serverType = isSeedLink ? "SEEDLink Server" : "Earthworm Wave Server";
            MessageBox.Show(this, $"Failed to connect to {serverType} at {host}:{port}.\n\nError: {ex.Message}", "Connection Failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            if (!this.IsDisposed && this.IsHandleCreated)
            {
                btnTestConnection.Enabled = true;
                btnTestConnection.Text = "Test Connection";
            }
        }
    }
    #endregion

    // Persist the profile set, then re-sync the legacy DataSource proxy + RSAM/SSAM from the now-active profile
    private void BtnSave_Click(object sender, EventArgs e)
    {
        // Basic validation on every profile in the working set
        for (int i = 0; i < workingProfiles.Count; i++)
        {
            // Checks name, host and port of each working profile in order; the first failure
            // switches to the Data Sources page, selects that profile, focuses the field and stops
            // the save. Timeout and delay are not checked.
            var p = workingProfiles[i];
            if (string.IsNullOrWhiteSpace(p.Name))
            {
                MessageBox.Show(this, $"Profile #{i + 1} must have a valid name.", "Validation Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                SelectNavTab(0); SelectProfileInGrid(p); txtProfileName.Focus(); return;
            }
            if (string.IsNullOrWhiteSpace(p.Host))
            {
                MessageBox.Show(this, $"Profile '{p.Name}' has an invalid host address.", "Validation Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                SelectNavTab(0); SelectProfileInGrid(p); txtHost.Focus(); return;
            }
            if (p.Port <= 0 || p.Port > 65535)
            {
                MessageBox.Show(this, $"Profile '{p.Name}' has an invalid port number.", "Validation Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                SelectNavTab(0); SelectProfileInGrid(p); txtPort.Focus(); return;
            }
        }

        // Ensure at least one profile is active
        if (!workingProfiles.Any(p => p.IsActive))
        {
            // The working set is non-empty here, since ResetWorkingCopies runs on each showing and
            // Delete refuses to remove the last profile.
            workingProfiles[0].IsActive = true;
        }

        string oldActiveEp = ActiveProfile != null ? $"{ActiveProfile.Host}:{ActiveProfile.Port}" : "";
        string oldActiveType = ActiveProfile?.SourceType ?? "";

        // Commit to the live Profiles list
        Profiles = workingProfiles.Select(p => p.Clone()).ToList();

        // Persist every profile
        DataSourceStorage.SaveProfiles(Profiles);

        // Keep ApplicationSettings.json in sync: the active profile is copied into settingParameters,
        // then the file is written
        bool written = WriteSettingsToFile();

        // Reads the newly committed list.
        var newActive = ActiveProfile;
        string newActiveEp = newActive != null ? $"{newActive.Host}:{newActive.Port}" : "";
        string newActiveType = newActive?.SourceType ?? "";

        // Trigger reconnect only if the active endpoint or source type was actually modified
        if (!string.Equals(oldActiveEp, newActiveEp, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(oldActiveType, newActiveType, StringComparison.OrdinalIgnoreCase))
        {
            mainForm?.Logit($"Active data source updated to: '{newActive?.Name}' [{newActiveType}] ({newActiveEp}).");
            // Only clears the IsConnected flag on the main form's data source; reconnecting is
            // left to MainForm.
            if (mainForm != null && mainForm.EarthwormDataSource != null)
            {
                mainForm.EarthwormDataSource.IsConnected = false;
            }
        }

        // By this point Profiles and profile storage are already committed and the disconnect flag
        // set; the dialog stays open.
        if (!written)
        {
            MessageBox.Show(this, $"Error updating {SettingFilePath}.", "Save Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        MessageBox.Show(this, "Settings and data source profiles have been saved successfully.", "Settings Saved", MessageBoxButtons.OK, MessageBoxIcon.Information);
        this.Close();
    }

    private void BtnCancel_Click(object sender, EventArgs e)
    {
        // Discard in-memory edits -- persisted data is untouched
        ResetWorkingCopies();
        this.Close(); // FormClosing hides instead of disposing
    }

    // Hide on X
    private void SettingForm_FormClosing(object sender, FormClosingEventArgs e)
    {
        // && binds tighter than ||, so the close goes ahead when the main form is exiting or on
        // application exit, Windows shutdown or Task Manager; any other close, the X button and
        // Cancel included, becomes Hide.
        if (mainForm != null && mainForm.IsExiting || e.CloseReason == CloseReason.ApplicationExitCall || e.CloseReason == CloseReason.WindowsShutDown || e.CloseReason == CloseReason.TaskManagerClosing) return;
        // Cancelling keeps the instance alive for reuse; OnVisibleChanged resets it when shown
        // again.
        e.Cancel = true;
        this.Hide();
    }

    #region -- UILayout.json load / write --
    /// <summary>
    /// newPosition becomes FormPosition itself and is modified in place. A width or height of 0 or
    /// less is filled from the main form's current size, using RestoreBounds when it isn't in
    /// Normal state.
    /// </summary>
    public void WriteUIPosition(UIFormPosition newPosition)
    {
        try
        {
            FormPosition = newPosition;

            // A stored width or height of 0 or less is taken from the main form. Example: width 0
            // with the main form maximized and RestoreBounds width 1200 stores 1200.
            int mainW = FormPosition.MainForm.Width > 0 ? FormPosition.MainForm.Width : ((mainForm.WindowState == FormWindowState.Normal) ? mainForm.Width : mainForm.RestoreBounds.Width);
            int mainH = FormPosition.MainForm.Height > 0 ? FormPosition.MainForm.Height : ((mainForm.WindowState == FormWindowState.Normal) ? mainForm.Height : mainForm.RestoreBounds.Height);
            FormPosition.MainForm.Width = mainW;
            FormPosition.MainForm.Height = mainH;
            // With no state supplied, the current main form state is recorded; a minimized form is
            // recorded as "Normal".
            FormPosition.MainForm.WindowState = FormPosition.MainForm.WindowState ?? ((mainForm.WindowState == FormWindowState.Maximized) ? "Maximized" : "Normal");

            // Errors from reading the main form or from the save are logged, not thrown.
            AppSettingsStorage.SaveUILayout(FormPosition, UISettingFile);
            mainForm?.Logit("Form position saved successfully to " + UISettingFile);
        }
        catch (Exception ex)
        {
            mainForm?.Logit("Error writing form position to " + UISettingFile + ": " + ex.Message);
        }
    }

    public bool LoadFormPosition()
    {
        try
        {
            // Reads the layout and applies it to the main form; returns false when any step
            // throws.
            FormPosition = AppSettingsStorage.LoadUILayout(UISettingFile, null);

            // 0 or less falls back to 1080x640.
            int mainW = FormPosition.MainForm.Width > 0 ? FormPosition.MainForm.Width : 1080;
            int mainH = FormPosition.MainForm.Height > 0 ? FormPosition.MainForm.Height : 640;

            // Validate and adjust Main Form bounds to screen
            bool mainVisible = Screen.AllScreens.Any(s => s.WorkingArea.IntersectsWith(new Rectangle(FormPosition.MainForm.Left, FormPosition.MainForm.Top, mainW, mainH)));
            if (!mainVisible)
            {
                Rectangle primary = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1024, 768);
                FormPosition.MainForm.Left = primary.Left + 50;
                FormPosition.MainForm.Top = primary.Top + 50;
                // Off-screen layouts move 50 pixels into the primary working area and shrink to
                // leave a 100-pixel margin; a height of 900 on a 728-pixel-high working area
                // becomes 628.
                mainW = Math.Min(mainW, primary.Width - 100);
                mainH = Math.Min(mainH, primary.Height - 100);
            }

            // Manual makes the bounds set next the ones the main form uses.
            mainForm.StartPosition = FormStartPosition.Manual;
            mainForm.SetBounds(FormPosition.MainForm.Left, FormPosition.MainForm.Top, mainW, mainH);

            // Only "Maximized", in any case, maximizes; any other text, "Minimized" included,
            // gives Normal.
            if (string.Equals(FormPosition.MainForm.WindowState, "Maximized", StringComparison.OrdinalIgnoreCase))
            {
                mainForm.WindowState = FormWindowState.Maximized;
            }
            else
            {
                mainForm.WindowState = FormWindowState.Normal;
            }

            mainForm?.Logit("Form position loaded successfully from " + UISettingFile);
            return true;
        }
        catch (Exception ex)
        {
            mainForm?.Logit("Error loading form position: " + ex.Message);
            return false;
        }
    }
    #endregion
}
