/*
 * Exercises AppSettingsStorage: settings saved to JSON load back the same, legacy INI files beside
 * the JSON are migrated on the first load, and unreadable JSON gives defaults without being
 * overwritten. Each test works in a temporary directory made in the constructor and deleted with
 * its contents in Dispose.
 */
using BelriFen.Model;
using static BelriFen.SettingForm;

namespace BelriFen.Tests;

public class AppSettingsStorageTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets a fresh GUID-named directory
    /// and never sees another test's files.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), "belrifen-settings-" + Guid.NewGuid().ToString("N"));
    string Json => Path.Combine(dir, "ApplicationSettings.json");

    public AppSettingsStorageTests() => Directory.CreateDirectory(dir);
    public void Dispose() => Directory.Delete(dir, true);

    [Fact]
    public void SaveThenLoad_GivesTheSettingsBack()
    {
        var s = AppSettingsStorage.CreateDefaultSettings();
        s.DataSource.IPAddress = "wave.example";
        s.DataSource.Port = 16099;
        s.General.UseLocalTime = true;
        s.Stations.ActiveStations.Add("MKL:SHZ:VG:--");
        s.WaveformCalibration.StationScaleFactors["MKL"] = 1234.5;
        s.StationSpectrograms["MKL"] = new SpectrogramSettings { Nfft = 512 };

        // The sub folder does not exist yet, so this also relies on SaveSettings creating missing
        // directories.
        AppSettingsStorage.SaveSettings(s, Path.Combine(dir, "sub", "settings.json"));
        var loaded = AppSettingsStorage.LoadSettings(Path.Combine(dir, "sub", "settings.json"));

        Assert.Equal(("wave.example", 16099, true), (loaded.DataSource.IPAddress, loaded.DataSource.Port, loaded.General.UseLocalTime));
        Assert.Equal(new[] { "MKL:SHZ:VG:--" }, loaded.Stations.ActiveStations);
        Assert.Equal(1234.5, loaded.WaveformCalibration.StationScaleFactors["MKL"]);
        Assert.Equal(512, loaded.StationSpectrograms["MKL"].Nfft);
    }

    /// <summary>
    /// Both legacy [Stations] layouts must give the same two stations: numbered StationN keys with
    /// a Count, or one ActiveStations list split on ';' and ','. Blank entries such as "Station2=
    /// " and the trailing ",," are dropped, and surrounding spaces are trimmed.
    /// </summary>
    [Theory]
    [InlineData("Count=3\nStation1=MKL:SHZ:VG:--\nStation2=  \nStation3= LEKR:EHZ:VG:00")]
    [InlineData("ActiveStations=MKL:SHZ:VG:--; LEKR:EHZ:VG:00,,")]
    public void LoadSettings_MigratesTheLegacyIniBesideTheJson(string stations)
    {
        // The section and key names differ from the JSON properties ([earthworm], ipaddress), and
        // UseLocalTime is "yes". The migration must therefore map [earthworm] to DataSource, match
        // ipaddress regardless of case, and read yes as true.
        File.WriteAllText(Path.Combine(dir, "ApplicationSettings.ini"),
            "; legacy settings\n[earthworm]\nipaddress = wave.example\nPort=16099\nID=ABC\n" +
            "[General]\nUseLocalTime=yes\n[WaveformCalibration]\nUnit=Velocity\nMKL=250.5\n" +
            "[Spectrogram_MKL]\nNfft=512\n[Stations]\n" + stations + "\n");

        AppSettingsStorage.LoadSettings(Json);
        File.Delete(Path.Combine(dir, "ApplicationSettings.ini"));
        var s = AppSettingsStorage.LoadSettings(Json); // now from the JSON the migration wrote

        Assert.Equal(("wave.example", 16099, "ABC", true), (s.DataSource.IPAddress, s.DataSource.Port, s.DataSource.ID, s.General.UseLocalTime));
        Assert.Equal("Velocity", s.WaveformCalibration.Unit);
        // Comparing the whole dictionary checks that Unit, a sibling key in [WaveformCalibration],
        // is not taken as a station scale factor.
        Assert.Equal(new Dictionary<string, double> { ["MKL"] = 250.5 }, s.WaveformCalibration.StationScaleFactors);
        Assert.Equal(512, s.StationSpectrograms["MKL"].Nfft);
        Assert.Equal(new[] { "MKL:SHZ:VG:--", "LEKR:EHZ:VG:00" }, s.Stations.ActiveStations);
    }

    [Fact]
    public void LoadSettings_GivesDefaultsForUnreadableJsonButKeepsTheFile()
    {
        const string edited = "{ \"DataSource\": { \"Port\": 16099, } ";
        File.WriteAllText(Json, edited);

        var s = AppSettingsStorage.LoadSettings(Json);
        var first = AppSettingsStorage.LoadSettings(Path.Combine(dir, "new.json"));

        // 16022 is the default port, given both for the broken file and for a path that does not
        // exist; the broken file must stay exactly as written.
        Assert.Equal((16022, 16022), (s.DataSource.Port, first.DataSource.Port));
        Assert.Equal(edited, File.ReadAllText(Json));
        Assert.True(File.Exists(Path.Combine(dir, "new.json"))); // a first start still writes the defaults
    }

    [Fact]
    public void LoadUILayout_MigratesTheLegacyIni()
    {
        string json = Path.Combine(dir, "UILayout.json");
        File.WriteAllText(Path.Combine(dir, "UILayout.ini"),
            "[MainForm]\nTop=10\nWidth=1200\nWindowState=Maximized\n[Waveform]\nVisible=true\nFixedScale=2500.5\nTimeSpan=120\n" +
            "[Helicorder]\nStation=MKL:SHZ:VG:--\nDuration=6 Hours\n");

        AppSettingsStorage.LoadUILayout(json);
        File.Delete(Path.Combine(dir, "UILayout.ini"));
        var l = AppSettingsStorage.LoadUILayout(json);

        // Height, Interval and the Drum values are not in the INI, so these check that missing
        // keys and a missing section fall back to defaults.
        Assert.Equal((10, 1200, 640, "Maximized"), (l.MainForm.Top, l.MainForm.Width, l.MainForm.Height, l.MainForm.WindowState));
        Assert.Equal((true, 2500.5m, 120), (l.Waveform.Visible, l.Waveform.FixedScale, l.Waveform.TimeSpan));
        Assert.Equal(("MKL:SHZ:VG:--", "6 Hours", "30 Minutes"), (l.Helicorder.Station, l.Helicorder.Duration, l.Helicorder.Interval));
        Assert.Equal((900, false), (l.Drum.Width, l.Drum.Visible));
    }
}
