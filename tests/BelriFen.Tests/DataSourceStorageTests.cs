/*
 * Checks that a DataSources.json that fails to parse gives a single active "Default Earthworm"
 * profile, and that the broken file is left as written.
 */
using BelriFen.Model;

namespace BelriFen.Tests;

// DataSources.json sits beside the test assembly, where the MainForm tests read it too.
[Collection("MainForm")]
public class DataSourceStorageTests
{
    [Fact]
    public void LoadProfiles_GivesTheFallbackForAnUnreadableFileButKeepsTheFile()
    {
        string path = DataSourceStorage.JsonFilePath;
        // Keeps any existing file so the finally block can restore it, or delete the test's copy
        // if there was none.
        string? saved = File.Exists(path) ? File.ReadAllText(path) : null;
        const string edited = "[ { \"Name\": \"Home\", \"Port\": 16099, } ";
        File.WriteAllText(path, edited);
        try
        {
            var profiles = DataSourceStorage.LoadProfiles(AppSettingsStorage.CreateDefaultSettings(), "bands.txt");

            Assert.Equal(("Default Earthworm", true), (profiles.Single().Name, profiles.Single().IsActive));
            Assert.Equal(edited, File.ReadAllText(path));
        }
        finally
        {
            if (saved != null) File.WriteAllText(path, saved); else File.Delete(path);
        }
    }
}
