using BelriFen;
using BelriFen.Model;

// Forms are made and driven on the thread of the MainForm collection, as in the other form tests.
[Collection("MainForm")]
public class SpectrogramConfigFormTests
{
    [Fact]
    public void WithoutAStationTheSettingsApplyToAllStations()
    {
        using var dlg = new SpectrogramConfigForm(new SpectrogramSettings { ApplyToAll = false }, 100, null, new[] { "Turbo" });

        Assert.True(dlg.ApplyToAllStations);
    }
}
