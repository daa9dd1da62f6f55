using BelriFen;
using BelriFen.Model;

// MainForm reads and writes the settings files beside the test assembly, so tests that build
// one share a collection and do not run at the same time.
[Collection("MainForm")]
public class FormSSAMPlotTests
{
    [Fact]
    public void PutDataToSSAMPlot_DrawsTheStationsBandFromAnotherThreadAndRescalesY()
    {
        var mainForm = new MainForm();
        FormSSAMPlot form = mainForm.SSAMPlotForm;
        // Before startup has built the charts, a call must do nothing rather than throw.
        form.PutDataToSSAMPlot(0);

        var scnl = new EarthwormSCNL { StationName = "STA1", ChannelCode = "EHZ", NetworkCode = "XX", LocationCode = "--" };
        form.waveServer_V = new BelriFen.WaveServer_V.WaveServer_V(mainForm.EarthwormDataSource,
            new List<EarthwormSCNL> { scnl }, mainForm, mainForm.ApplicationSettings);
        var ssam = new SSAM(mainForm, mainForm.ApplicationSettings);
        Assert.True(ssam.GenerateSSAMChart(form.waveServer_V, form));
        Assert.True(ssam.CustomizeSSAMPlot(form.waveServer_V, form));
        form.Show();
        try
        {
            // As MainForm does each minute: the band's PlotBuffer is replaced, then the plot is
            // fed from the update loop's thread.
            var band = form.SSAMBandFrequencyList[0];
            double[] values = band.Frequency.Select(f => f * 1000).ToArray();
            band.PlotBuffer = values;
            var loop = new Thread(() => form.PutDataToSSAMPlot(0));
            loop.Start();
            loop.Join();

            var deadline = DateTime.UtcNow.AddSeconds(5);
            while (form.SSAMPlotter![0].GetAxisLimits().YMax < values.Max() && DateTime.UtcNow < deadline)
            {
                Application.DoEvents();
            }
            Assert.True(form.SSAMPlotter[0].GetAxisLimits().YMax >= values.Max());
        }
        finally
        {
            form.Hide();
        }
    }

    [Fact]
    public void GenerateSSAMFileName_FollowsTheRSAMFileRules()
    {
        var mainForm = new MainForm();
        var scnl = new EarthwormSCNL { StationName = "STA1", ChannelCode = "EHZ", NetworkCode = "XX", LocationCode = "--" };
        mainForm.RSAMPlotForm.waveServer_V = new BelriFen.WaveServer_V.WaveServer_V(mainForm.EarthwormDataSource,
            new List<EarthwormSCNL> { scnl }, mainForm, mainForm.ApplicationSettings);
        var general = mainForm.ApplicationSettings.settingParameters.General;
        // 23:30 UTC on the last day of a month is in the next day and month east of UTC.
        var times = new[] { new DateTime(2024, 1, 31, 23, 30, 0, DateTimeKind.Utc), new DateTime(2024, 1, 31, 23, 30, 0, DateTimeKind.Local) };

        foreach (string duration in new[] { "Daily", "Monthly" })
        foreach (bool useLocalTime in new[] { false, true })
        foreach (DateTime time in times)
        {
            general.RecordDuration = duration;
            general.UseLocalTime = useLocalTime;
            string rsam = mainForm.RSAMPlotForm.GenerateRSAMFileName_1Minute(time, scnl);
            string ssam = mainForm.SSAMPlotForm.GenerateSSAMFileName(time, scnl);
            Assert.Equal(rsam.Replace("RSAM1Min.DAT", "SSAM.DAT"), ssam);
        }
    }
}
