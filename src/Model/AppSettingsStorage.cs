/*
 * Persists the application's settings and window layout as indented JSON files beside the
 * executable, and converts INI files when no usable JSON exists. Each loader tries the JSON file
 * first, then an INI beside it (converted and written back as JSON), then built defaults, so
 * callers always get an object, never null. The EnsureNonNull helpers hold the shared rule: they
 * run after every successful deserialize, before every save and on every freshly built object, so
 * that, once a helper has run, every section and window entry it knows of is non-null. Further
 * helpers rewrite stored files with defaults and delete cache and data folders, swallowing I/O
 * errors throughout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using static BelriFen.SettingForm;

namespace BelriFen.Model
{
    public static class AppSettingsStorage
    {
        /// <summary>
        /// Shared by every read and write here. Case-insensitive property matching lets hand-edited
        /// JSON with differently cased keys still bind, and indentation keeps saved files readable.
        /// </summary>
        public static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true
        };

        /// <summary>
        /// Computed on each access from the application's base directory, so the default file sits
        /// next to the binaries rather than in a per-user folder.
        /// </summary>
        public static string DefaultSettingsJsonPath =>
            Path.Combine(AppContext.BaseDirectory, "ApplicationSettings.json");

        public static string DefaultUILayoutJsonPath =>
            Path.Combine(AppContext.BaseDirectory, "UILayout.json");

        #region Settings

        /// <summary>
        /// Never throws. Order of attempts: the JSON file; if it is missing, unreadable or
        /// deserializes to null, the INI; otherwise defaults. Null or whitespace arguments select
        /// the default paths.
        /// </summary>
        public static SettingParameters LoadSettings(string jsonPath = null, string fallbackIniPath = null)
        {
            string path = !string.IsNullOrWhiteSpace(jsonPath) ? jsonPath : DefaultSettingsJsonPath;
            // The INI fallback sits in the JSON file's folder, e.g. a jsonPath of C:\cfg\app.json
            // looks for C:\cfg\ApplicationSettings.ini. GetDirectoryName returns null for a root
            // path, which switches to the base directory.
            string iniPath = !string.IsNullOrWhiteSpace(fallbackIniPath) ? fallbackIniPath : Path.Combine(Path.GetDirectoryName(path) ?? AppContext.BaseDirectory, "ApplicationSettings.ini");

            try
            {
                if (File.Exists(path))
                {
                    string json = File.ReadAllText(path);
                    // A file containing just the JSON literal null yields null here and falls
                    // through to the INI step; malformed JSON throws into the catch instead.
                    var settings = JsonSerializer.Deserialize<SettingParameters>(json, JsonOptions);
                    if (settings != null)
                    {
                        // A section written as null in the file arrives as null, so it is filled
                        // in before the object is returned.
                        EnsureNonNullSections(settings);
                        return settings;
                    }
                }
            }
            catch (Exception)
            {
                // Fallback below
            }

            // Smart Fallback / Migration
            if (File.Exists(iniPath))
            {
                try
                {
                    var migratedSettings = MigrateSettingsFromIni(iniPath);
                    // Writing the result at once makes the next load take the JSON branch; the INI
                    // file itself is left in place. The save result is ignored, so the migrated
                    // values are still returned if the write fails.
                    SaveSettings(migratedSettings, path);
                    return migratedSettings;
                }
                catch (Exception)
                {
                    // Fallback below
                }
            }

            // A malformed or null-valued JSON file with no INI beside it ends here. The defaults
            // are written only when no file exists, so an unreadable file keeps its hand edits.
            var defaultSettings = new SettingParameters();
            EnsureNonNullSections(defaultSettings);
            if (!File.Exists(path)) SaveSettings(defaultSettings, path);
            return defaultSettings;
        }

        /// <summary>
        /// A null settings object is a no-op. Missing parent folders are created. All I/O errors
        /// are swallowed; the result tells whether the file was written.
        /// </summary>
        public static bool SaveSettings(SettingParameters settings, string jsonPath = null)
        {
            if (settings == null) return false;
            string path = !string.IsNullOrWhiteSpace(jsonPath) ? jsonPath : DefaultSettingsJsonPath;

            try
            {
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                // Runs on the caller's object, so after a save the caller's instance has every
                // section filled too.
                EnsureNonNullSections(settings);
                string json = JsonSerializer.Serialize(settings, JsonOptions);
                File.WriteAllText(path, json);
                return true;
            }
            catch (Exception)
            {
                // The caller learns of the failure through the result.
                return false;
            }
        }

        /// <summary>
        /// Replaces only sections that are null and keeps existing ones, so calling it repeatedly
        /// changes nothing further. A StationSpectrograms map created here uses case-insensitive
        /// keys, so "ABC" and "abc" name one station.
        /// </summary>
        private static void EnsureNonNullSections(SettingParameters s)
        {
            if (s.General == null) s.General = new SettingParameters.GeneralSettings();
            if (s.DataSource == null) s.DataSource = new SettingParameters.DataSourceSettings();
            if (s.RSAM == null) s.RSAM = new SettingParameters.RSAMSettings();
            if (s.SSAM == null) s.SSAM = new SettingParameters.SSAMSettings();
            if (s.WaveformCalibration == null) s.WaveformCalibration = new SettingParameters.WaveformCalibrationSettings();
            if (s.WaveformCalibrationParams == null) s.WaveformCalibrationParams = new SettingParameters.WaveformCalibrationParamsSettings();
            if (s.WaveformPlotSpectrogram == null) s.WaveformPlotSpectrogram = new SpectrogramSettings();
            if (s.WaveformPickerSpectrogram == null) s.WaveformPickerSpectrogram = new SpectrogramSettings();
            if (s.StationSpectrograms == null) s.StationSpectrograms = new Dictionary<string, SpectrogramSettings>(StringComparer.OrdinalIgnoreCase);
            if (s.Stations == null) s.Stations = new SettingParameters.StationsSettings();
        }

        /// <summary>
        /// Builds a fully populated default object, then overlays each value found in the INI. Most
        /// reads pass the current default as fallback, so absent keys keep the class defaults; the
        /// calibration unit and spectrogram fields use literal fallbacks instead. A missing file
        /// returns plain defaults. An exception partway stops reading but returns what was read
        /// until then.
        /// </summary>
        public static SettingParameters MigrateSettingsFromIni(string iniPath)
        {
            var s = new SettingParameters();
            EnsureNonNullSections(s);
            if (!File.Exists(iniPath)) return s;

            try
            {
                var ini = new IniFile(iniPath);

                // General
                s.General.RSAMPlot = ini.ReadString("General", "RSAMPlot", s.General.RSAMPlot);
                s.General.RecordDuration = ini.ReadString("General", "RecordDuration", s.General.RecordDuration);
                s.General.UseLocalTime = ini.ReadBool("General", "UseLocalTime", s.General.UseLocalTime);

                // Data source
                s.DataSource.IPAddress = ini.ReadString("Earthworm", "IPAddress", s.DataSource.IPAddress);
                // Data-source values come from the [Earthworm] section of the INI.
                s.DataSource.Port = ini.ReadInt("Earthworm", "Port", s.DataSource.Port);
                s.DataSource.TCPTimeout = ini.ReadInt("Earthworm", "TCPTimeout", s.DataSource.TCPTimeout);
                s.DataSource.DelayInterval = ini.ReadInt("Earthworm", "DelayInterval", s.DataSource.DelayInterval);
                s.DataSource.ID = ini.ReadString("Earthworm", "ID", s.DataSource.ID);

                // RSAM
                s.RSAM.RSAMDirectory = ini.ReadString("RSAM", "RSAMDirectory", s.RSAM.RSAMDirectory);

                // SSAM
                s.SSAM.SSAMDirectory = ini.ReadString("SSAM", "SSAMDirectory", s.SSAM.SSAMDirectory);
                s.SSAM.SSAMBandFile = ini.ReadString("SSAM", "SSAMBandFile", s.SSAM.SSAMBandFile);

                // Calibration
                s.WaveformCalibration.Unit = ini.ReadString("WaveformCalibration", "Unit", "Counts");
                // Every key of [WaveformCalibration] except Unit becomes a station scale factor,
                // e.g. "STA1=2500" gives StationScaleFactors["STA1"] = 2500; 1000 is the fallback
                // passed to ReadDouble. Indexer assignment means a repeated station keeps the last
                // value.
                foreach (string key in ini.GetKeys("WaveformCalibration"))
                {
                    if (!key.Equals("Unit", StringComparison.OrdinalIgnoreCase))
                    {
                        double val = ini.ReadDouble("WaveformCalibration", key, 1000);
                        s.WaveformCalibration.StationScaleFactors[key] = val;
                    }
                }

                // Calibration params
                s.WaveformCalibrationParams.AdcBits = ini.ReadInt("WaveformCalibrationParams", "AdcBits", s.WaveformCalibrationParams.AdcBits);
                s.WaveformCalibrationParams.AdcRange = ini.ReadDouble("WaveformCalibrationParams", "AdcRange", s.WaveformCalibrationParams.AdcRange);
                s.WaveformCalibrationParams.PreampGainDb = ini.ReadDouble("WaveformCalibrationParams", "PreampGainDb", s.WaveformCalibrationParams.PreampGainDb);
                s.WaveformCalibrationParams.SensorSens = ini.ReadDouble("WaveformCalibrationParams", "SensorSens", s.WaveformCalibrationParams.SensorSens);
                s.WaveformCalibrationParams.SensorUnit = ini.ReadString("WaveformCalibrationParams", "SensorUnit", s.WaveformCalibrationParams.SensorUnit);
                s.WaveformCalibrationParams.DiscrimGain = ini.ReadDouble("WaveformCalibrationParams", "DiscrimGain", s.WaveformCalibrationParams.DiscrimGain);
                s.WaveformCalibrationParams.DrumAttenuatorIdx = ini.ReadInt("WaveformCalibrationParams", "DrumAttenuatorIdx", s.WaveformCalibrationParams.DrumAttenuatorIdx);
                s.WaveformCalibrationParams.GalvaSens = ini.ReadDouble("WaveformCalibrationParams", "GalvaSens", s.WaveformCalibrationParams.GalvaSens);

                // Spectrograms
                s.WaveformPlotSpectrogram.ColormapName = ini.ReadString("WaveformPlot", "SpectrogramColormap", "Turbo");
                s.WaveformPlotSpectrogram.AutoFreqRange = ini.ReadBool("WaveformPlot", "SpectrogramAutoFreq", false);
                s.WaveformPlotSpectrogram.MinFreq = ini.ReadDouble("WaveformPlot", "SpectrogramMinFreq", 0.5);
                s.WaveformPlotSpectrogram.MaxFreq = ini.ReadDouble("WaveformPlot", "SpectrogramMaxFreq", 25);
                // The plot spectrogram falls back to an FFT length of 128, while the picker below
                // falls back to 256.
                s.WaveformPlotSpectrogram.Nfft = ini.ReadInt("WaveformPlot", "SpectrogramNfft", 128);
                s.WaveformPlotSpectrogram.AutoScalePower = ini.ReadBool("WaveformPlot", "SpectrogramAutoScalePower", false);
                s.WaveformPlotSpectrogram.MinDb = ini.ReadDouble("WaveformPlot", "SpectrogramMinDb", 20);
                s.WaveformPlotSpectrogram.MaxDb = ini.ReadDouble("WaveformPlot", "SpectrogramMaxDb", 120);

                s.WaveformPickerSpectrogram.ColormapName = ini.ReadString("WaveformPicker", "SpectrogramColormap", "Turbo");
                s.WaveformPickerSpectrogram.AutoFreqRange = ini.ReadBool("WaveformPicker", "SpectrogramAutoFreq", false);
                s.WaveformPickerSpectrogram.MinFreq = ini.ReadDouble("WaveformPicker", "SpectrogramMinFreq", 0.5);
                s.WaveformPickerSpectrogram.MaxFreq = ini.ReadDouble("WaveformPicker", "SpectrogramMaxFreq", 25);
                s.WaveformPickerSpectrogram.Nfft = ini.ReadInt("WaveformPicker", "SpectrogramNfft", 256);
                s.WaveformPickerSpectrogram.AutoScalePower = ini.ReadBool("WaveformPicker", "SpectrogramAutoScalePower", false);
                s.WaveformPickerSpectrogram.MinDb = ini.ReadDouble("WaveformPicker", "SpectrogramMinDb", 20);
                s.WaveformPickerSpectrogram.MaxDb = ini.ReadDouble("WaveformPicker", "SpectrogramMaxDb", 120);

                // Per-station spectrogram sections use short key names (Colormap, MinFreq) rather
                // than the Spectrogram-prefixed keys of the two main views.
                foreach (string section in ini.GetSections())
                {
                    if (section.StartsWith("Spectrogram_", StringComparison.OrdinalIgnoreCase) || section.StartsWith("WaveformPicker_Spec_", StringComparison.OrdinalIgnoreCase))
                    {
                        var cfg = new SpectrogramSettings
                        {
                            ColormapName = ini.ReadString(section, "Colormap", "Turbo"),
                            AutoFreqRange = ini.ReadBool(section, "AutoFreq", false),
                            MinFreq = ini.ReadDouble(section, "MinFreq", 0.5),
                            MaxFreq = ini.ReadDouble(section, "MaxFreq", 25),
                            Nfft = ini.ReadInt(section, "Nfft", 128),
                            AutoScalePower = ini.ReadBool(section, "AutoScalePower", false),
                            MinDb = ini.ReadDouble(section, "MinDb", 20),
                            MaxDb = ini.ReadDouble(section, "MaxDb", 120)
                        };
                        // A "Spectrogram_" prefix is stripped, matched case-insensitively, so
                        // [spectrogram_ABC] is stored as "ABC"; "WaveformPicker_Spec_" sections
                        // keep their full section name as the key. A later section whose station
                        // name matches an earlier one overwrites it.
                        string stationName = section.StartsWith("Spectrogram_", StringComparison.OrdinalIgnoreCase) ? section.Substring("Spectrogram_".Length) : section;
                        s.StationSpectrograms[stationName] = cfg;
                    }
                }

                // Stations
                string stationsJoined = ini.ReadString("Stations", "ActiveStations", "");
                // Two station formats are accepted: a joined ActiveStations list, or numbered
                // Station1..StationN keys with a Count.
                if (!string.IsNullOrWhiteSpace(stationsJoined))
                {
                    // Splits on ';' or ',', drops empty pieces and trims each, e.g. "ABC;
                    // DEF,,GHI" gives ["ABC", "DEF", "GHI"]. This replaces the list instead of
                    // adding to it.
                    s.Stations.ActiveStations = stationsJoined.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToList();
                }
                else
                {
                    // A missing or zero Count skips the loop. Blank entries are skipped without
                    // stopping it, so Count=3 with Station2 empty yields two stations.
                    int count = ini.ReadInt("Stations", "Count", 0);
                    for (int i = 1; i <= count; i++)
                    {
                        string stn = ini.ReadString("Stations", $"Station{i}", "");
                        if (!string.IsNullOrWhiteSpace(stn))
                        {
                            s.Stations.ActiveStations.Add(stn.Trim());
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Ignore migration errors
            }

            return s;
        }

        #endregion

        #region UI Layout

        /// <summary>
        /// Mirrors LoadSettings step for step, with UILayout.ini as the fallback beside the JSON
        /// path.
        /// </summary>
        public static UIFormPosition LoadUILayout(string jsonPath = null, string fallbackIniPath = null)
        {
            string path = !string.IsNullOrWhiteSpace(jsonPath) ? jsonPath : DefaultUILayoutJsonPath;
            string iniPath = !string.IsNullOrWhiteSpace(fallbackIniPath) ? fallbackIniPath : Path.Combine(Path.GetDirectoryName(path) ?? AppContext.BaseDirectory, "UILayout.ini");

            try
            {
                if (File.Exists(path))
                {
                    string json = File.ReadAllText(path);
                    var layout = JsonSerializer.Deserialize<UIFormPosition>(json, JsonOptions);
                    if (layout != null)
                    {
                        // Windows absent or null in the JSON receive the hard-coded positions from
                        // EnsureNonNullLayout.
                        EnsureNonNullLayout(layout);
                        return layout;
                    }
                }
            }
            catch (Exception)
            {
                // Fallback below
            }

            // Smart Fallback / Migration
            if (File.Exists(iniPath))
            {
                try
                {
                    var migratedLayout = MigrateUILayoutFromIni(iniPath);
                    SaveUILayout(migratedLayout, path);
                    return migratedLayout;
                }
                catch (Exception)
                {
                    // Fallback below
                }
            }

            // Like the settings path, an unreadable layout file is left as it is.
            var defaultLayout = new UIFormPosition();
            EnsureNonNullLayout(defaultLayout);
            if (!File.Exists(path)) SaveUILayout(defaultLayout, path);
            return defaultLayout;
        }

        /// <summary>
        /// Unlike SaveSettings, failures are not reported: nothing is returned and exceptions are
        /// swallowed. A null layout is ignored, and the caller's object gets any missing windows
        /// filled in.
        /// </summary>
        public static void SaveUILayout(UIFormPosition layout, string jsonPath = null)
        {
            if (layout == null) return;
            string path = !string.IsNullOrWhiteSpace(jsonPath) ? jsonPath : DefaultUILayoutJsonPath;

            try
            {
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                EnsureNonNullLayout(layout);
                string json = JsonSerializer.Serialize(layout, JsonOptions);
                File.WriteAllText(path, json);
            }
            catch (Exception)
            {
                // Silently fail
            }
        }

        /// <summary>
        /// Only null entries are replaced. Each child window gets its own default geometry and
        /// starts hidden; the main form uses its class defaults. Only the waveform, picker and
        /// helicorder defaults carry view options.
        /// </summary>
        private static void EnsureNonNullLayout(UIFormPosition l)
        {
            if (l.MainForm == null) l.MainForm = new MainFormUI();
            if (l.SSAM == null) l.SSAM = new ChildUI { Top = 0, Left = 1024, Width = 840, Height = 720, Visible = false };
            if (l.RSAM == null) l.RSAM = new ChildUI { Top = 0, Left = 120, Width = 840, Height = 720, Visible = false };
            if (l.Waveform == null) l.Waveform = new ChildUI { Top = 0, Left = 400, Width = 840, Height = 720, Visible = false, TimeSpan = 60, AutoScale = true, FixedScale = 1000, RemoveBias = true };
            if (l.WaveformPicker == null) l.WaveformPicker = new ChildUI { Top = 50, Left = 200, Width = 1000, Height = 750, Visible = false, RemoveBias = true };
            if (l.Helicorder == null) l.Helicorder = new ChildUI { Top = 50, Left = 250, Width = 1100, Height = 800, Visible = false, Duration = "12 Hours", Interval = "30 Minutes", Gain = "1.0x", TimeMode = "UTC", Window = "1 min", ScrollStep = "1 Line" };
            if (l.Drum == null) l.Drum = new ChildUI { Top = 50, Left = 250, Width = 900, Height = 700, Visible = false };
        }

        /// <summary>
        /// Starts from the EnsureNonNullLayout defaults and overlays INI values. Position, size and
        /// visibility fall back to those defaults, but WindowState always falls back to "Normal"
        /// and the main form's size to 1080×640 instead of its class values. Read errors end the
        /// overlay and keep what was read so far.
        /// </summary>
        public static UIFormPosition MigrateUILayoutFromIni(string iniPath)
        {
            var l = new UIFormPosition();
            EnsureNonNullLayout(l);
            if (!File.Exists(iniPath)) return l;

            try
            {
                var ini = new IniFile(iniPath);

                l.MainForm.Top = ini.ReadInt("MainForm", "Top", l.MainForm.Top);
                l.MainForm.Left = ini.ReadInt("MainForm", "Left", l.MainForm.Left);
                l.MainForm.Width = ini.ReadInt("MainForm", "Width", 1080);
                l.MainForm.Height = ini.ReadInt("MainForm", "Height", 640);
                l.MainForm.WindowState = ini.ReadString("MainForm", "WindowState", "Normal");

                l.SSAM.Top = ini.ReadInt("SSAM", "Top", l.SSAM.Top);
                l.SSAM.Left = ini.ReadInt("SSAM", "Left", l.SSAM.Left);
                l.SSAM.Width = ini.ReadInt("SSAM", "Width", l.SSAM.Width);
                l.SSAM.Height = ini.ReadInt("SSAM", "Height", l.SSAM.Height);
                l.SSAM.Visible = ini.ReadBool("SSAM", "Visible", l.SSAM.Visible);
                l.SSAM.WindowState = ini.ReadString("SSAM", "WindowState", "Normal");

                l.RSAM.Top = ini.ReadInt("RSAM", "Top", l.RSAM.Top);
                l.RSAM.Left = ini.ReadInt("RSAM", "Left", l.RSAM.Left);
                l.RSAM.Width = ini.ReadInt("RSAM", "Width", l.RSAM.Width);
                l.RSAM.Height = ini.ReadInt("RSAM", "Height", l.RSAM.Height);
                l.RSAM.Visible = ini.ReadBool("RSAM", "Visible", l.RSAM.Visible);
                l.RSAM.WindowState = ini.ReadString("RSAM", "WindowState", "Normal");

                l.Waveform.Top = ini.ReadInt("Waveform", "Top", l.Waveform.Top);
                l.Waveform.Left = ini.ReadInt("Waveform", "Left", l.Waveform.Left);
                l.Waveform.Width = ini.ReadInt("Waveform", "Width", l.Waveform.Width);
                l.Waveform.Height = ini.ReadInt("Waveform", "Height", l.Waveform.Height);
                l.Waveform.Visible = ini.ReadBool("Waveform", "Visible", l.Waveform.Visible);
                l.Waveform.WindowState = ini.ReadString("Waveform", "WindowState", "Normal");
                // The view options are nullable; the ?? supplies a default when the current value
                // is null.
                l.Waveform.TimeSpan = ini.ReadInt("Waveform", "TimeSpan", l.Waveform.TimeSpan ?? 60);
                l.Waveform.AutoScale = ini.ReadBool("Waveform", "AutoScale", l.Waveform.AutoScale ?? true);
                // Parsed with the invariant culture so "2.5" reads as 2.5 on any machine;
                // NumberStyles.Any also accepts thousands separators and exponents. If parsing
                // fails, the FixedScale set by EnsureNonNullLayout (1000) stays.
                if (decimal.TryParse(ini.ReadString("Waveform", "FixedScale", "1000"), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var wfScale))
                {
                    l.Waveform.FixedScale = wfScale;
                }
                l.Waveform.RemoveBias = ini.ReadBool("Waveform", "RemoveBias", l.Waveform.RemoveBias ?? true);
                l.Waveform.SecondaryViews = ini.ReadString("Waveform", "SecondaryViews", l.Waveform.SecondaryViews ?? "");

                l.WaveformPicker.Top = ini.ReadInt("WaveformPicker", "Top", l.WaveformPicker.Top);
                l.WaveformPicker.Left = ini.ReadInt("WaveformPicker", "Left", l.WaveformPicker.Left);
                l.WaveformPicker.Width = ini.ReadInt("WaveformPicker", "Width", l.WaveformPicker.Width);
                l.WaveformPicker.Height = ini.ReadInt("WaveformPicker", "Height", l.WaveformPicker.Height);
                l.WaveformPicker.Visible = ini.ReadBool("WaveformPicker", "Visible", l.WaveformPicker.Visible);
                l.WaveformPicker.WindowState = ini.ReadString("WaveformPicker", "WindowState", "Normal");
                l.WaveformPicker.RemoveBias = ini.ReadBool("WaveformPicker", "RemoveBias", l.WaveformPicker.RemoveBias ?? true);
                l.WaveformPicker.AutoScale = ini.ReadBool("WaveformPicker", "AutoScale", l.WaveformPicker.AutoScale ?? true);
                // The fallback is the picker's current FixedScale written in invariant form, or
                // "1000" when it is null, so a missing key yields that value rather than leaving
                // the field unchanged.
                if (decimal.TryParse(ini.ReadString("WaveformPicker", "FixedScale", l.WaveformPicker.FixedScale?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "1000"), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var wpScale))
                {
                    l.WaveformPicker.FixedScale = wpScale;
                }
                l.WaveformPicker.CheckedStations = ini.ReadString("WaveformPicker", "CheckedStations", l.WaveformPicker.CheckedStations ?? "");

                l.Helicorder.Top = ini.ReadInt("Helicorder", "Top", l.Helicorder.Top);
                l.Helicorder.Left = ini.ReadInt("Helicorder", "Left", l.Helicorder.Left);
                l.Helicorder.Width = ini.ReadInt("Helicorder", "Width", l.Helicorder.Width);
                l.Helicorder.Height = ini.ReadInt("Helicorder", "Height", l.Helicorder.Height);
                l.Helicorder.Visible = ini.ReadBool("Helicorder", "Visible", l.Helicorder.Visible);
                l.Helicorder.WindowState = ini.ReadString("Helicorder", "WindowState", "Normal");
                l.Helicorder.Station = ini.ReadString("Helicorder", "Station", l.Helicorder.Station ?? "");
                l.Helicorder.Duration = ini.ReadString("Helicorder", "Duration", l.Helicorder.Duration ?? "12 Hours");
                l.Helicorder.Interval = ini.ReadString("Helicorder", "Interval", l.Helicorder.Interval ?? "30 Minutes");
                l.Helicorder.Gain = ini.ReadString("Helicorder", "Gain", l.Helicorder.Gain ?? "1.0x");
                l.Helicorder.TimeMode = ini.ReadString("Helicorder", "TimeMode", l.Helicorder.TimeMode ?? "UTC");
                l.Helicorder.Window = ini.ReadString("Helicorder", "Window", l.Helicorder.Window ?? "1 min");
                l.Helicorder.ScrollStep = ini.ReadString("Helicorder", "ScrollStep", l.Helicorder.ScrollStep ?? "1 Line");

                // Drum values are read only when its section exists; otherwise the defaults from
                // EnsureNonNullLayout stand.
                if (ini.SectionExists("Drum"))
                {
                    l.Drum.Top = ini.ReadInt("Drum", "Top", l.Drum.Top);
                    l.Drum.Left = ini.ReadInt("Drum", "Left", l.Drum.Left);
                    l.Drum.Width = ini.ReadInt("Drum", "Width", l.Drum.Width);
                    l.Drum.Height = ini.ReadInt("Drum", "Height", l.Drum.Height);
                    l.Drum.Visible = ini.ReadBool("Drum", "Visible", l.Drum.Visible);
                    l.Drum.WindowState = ini.ReadString("Drum", "WindowState", "Normal");
                }
            }
            catch (Exception)
            {
                // Ignore migration errors
            }

            return l;
        }

        #endregion

        #region Helper Methods

        /// <summary>
        /// Gives the same filled object the loader falls back to, without touching disk.
        /// </summary>
        public static SettingParameters CreateDefaultSettings()
        {
            var s = new SettingParameters();
            EnsureNonNullSections(s);
            return s;
        }

        public static UIFormPosition CreateDefaultUILayout()
        {
            var l = new UIFormPosition();
            EnsureNonNullLayout(l);
            return l;
        }

        /// <summary>
        /// Overwrites both JSON files with defaults and resets the data-source store. The INI files
        /// are then deleted because a later missing or unreadable JSON file would otherwise bring
        /// their old values back through migration. Save results are ignored.
        /// </summary>
        public static void ResetToDefaults(string settingsPath = null, string uiLayoutPath = null)
        {
            SaveSettings(CreateDefaultSettings(), settingsPath);
            SaveUILayout(CreateDefaultUILayout(), uiLayoutPath);
            DataSourceStorage.ResetToDefaults();

            // Delete legacy INI if it exists to prevent load conflicts
            try
            {
                // INI deletion always targets the base directory, even when custom JSON paths were
                // passed. An exception on the first delete skips the second.
                string iniPath = Path.Combine(AppContext.BaseDirectory, "ApplicationSettings.ini");
                if (File.Exists(iniPath)) File.Delete(iniPath);

                string uiIniPath = Path.Combine(AppContext.BaseDirectory, "UILayout.ini");
                if (File.Exists(uiIniPath)) File.Delete(uiIniPath);
            }
            catch { }
        }

        /// <summary>
        /// Deletes the cache folder, the RSAM and SSAM folders named in the settings, fixed RSAM
        /// and SSAM folders, then the INI files. With null settings only the fixed folders are
        /// cleared. The JSON files are left in place.
        /// </summary>
        public static void ClearApplicationData(SettingForm.SettingParameters settings = null)
        {
            // 1. Clear project-local cache folder
            SafeDeleteDirectory(Path.Combine(AppContext.BaseDirectory, "Cache"));

            // 2. Clear RSAM directories safely
            if (!string.IsNullOrWhiteSpace(settings?.RSAM?.RSAMDirectory))
            {
                SafeDeleteDirectory(settings.RSAM.RSAMDirectory);
            }
            // This absolute folder and the one under the base directory are cleared whether or not
            // the settings name them; a folder that does not exist is skipped.
            SafeDeleteDirectory(@"D:\QUAVEVIO-Quake\RSAM");
            SafeDeleteDirectory(Path.Combine(AppContext.BaseDirectory, "RSAM"));

            // 3. Clear SSAM directories safely
            if (!string.IsNullOrWhiteSpace(settings?.SSAM?.SSAMDirectory))
            {
                SafeDeleteDirectory(settings.SSAM.SSAMDirectory);
            }
            SafeDeleteDirectory(@"D:\QUAVEVIO-Quake\SSAM");
            SafeDeleteDirectory(Path.Combine(AppContext.BaseDirectory, "SSAM"));

            // 4. Delete legacy INI files to prevent load conflicts
            try
            {
                string iniPath = Path.Combine(AppContext.BaseDirectory, "ApplicationSettings.ini");
                if (File.Exists(iniPath)) File.Delete(iniPath);

                string uiIniPath = Path.Combine(AppContext.BaseDirectory, "UILayout.ini");
                if (File.Exists(uiIniPath)) File.Delete(uiIniPath);
            }
            catch { }
        }

        /// <summary>
        /// No-op for blank or absent paths. Works in three passes: delete each file on its own,
        /// then each subfolder deepest first, then the root. Each file and folder failure is
        /// swallowed, so one locked item does not stop the rest; whatever stays locked remains and
        /// the caller gets no indication.
        /// </summary>
        public static void SafeDeleteDirectory(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path)) return;
            try
            {
                var di = new DirectoryInfo(path);
                // Reset readonly attributes on files and folders to prevent deletion failure
                foreach (var file in di.GetFiles("*", SearchOption.AllDirectories))
                {
                    try
                    {
                        // Setting Normal clears ReadOnly, which would otherwise make the delete
                        // fail.
                        file.Attributes = FileAttributes.Normal;
                        file.Delete();
                    }
                    catch { }
                }
                // Longer full paths sort first, so a\b\c is removed before a\b. A folder already
                // removed with its parent throws, and the catch moves on.
                foreach (var dir in di.GetDirectories("*", SearchOption.AllDirectories).OrderByDescending(d => d.FullName.Length))
                {
                    try
                    {
                        dir.Delete(true);
                    }
                    catch { }
                }
                // Removes the root once its contents are gone; if anything inside is still locked
                // this throws and is swallowed.
                Directory.Delete(path, true);
            }
            catch (Exception)
            {
                // Silently catch to avoid exceptions on locked files
            }
        }

        #endregion
    }
}
