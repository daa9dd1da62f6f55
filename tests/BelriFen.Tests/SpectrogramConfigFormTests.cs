using BelriFen;
using BelriFen.Model;

public class SpectrogramConfigFormTests
{
    [Fact]
    public void WithoutAStationTheSettingsApplyToAllStations()
    {
        using var dlg = new SpectrogramConfigForm(new SpectrogramSettings { ApplyToAll = false }, 100, null, new[] { "Turbo" });

        Assert.True(dlg.ApplyToAllStations);
    }
}
