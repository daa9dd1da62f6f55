using BelriFen;
using BelriFen.Model;

namespace BelriFen.Tests;

// The chart test builds a MainForm, which reads and writes the settings files beside the test
// assembly, so it shares the MainForm collection.
[Collection("MainForm")]
public class SsamTests
{
    [Fact]
    public void CalculateSSAM_PutsTheWindowsSignalInItsBand()
    {
        // 100 Hz, 70 s: a loud 20 Hz burst in the first 9 s, then a 5 Hz sine. The request is the
        // last minute, so only the 5 Hz sine may count.
        const double fs = 100, t0 = 1700000000;
        var data = Enumerable.Range(0, 7000).Select(i => (int)Math.Round(i < 900
            ? 5000 * Math.Sin(2 * Math.PI * 20 * i / fs)
            : 1000 * Math.Sin(2 * Math.PI * 5 * i / fs))).ToArray();
        var trace = new EarthwormTrace.Trace2Pack { header = new EarthwormTrace.TRACE2_HEADER { starttime = t0, samprate = fs, nsamp = data.Length }, data = data };
        var bands = new double[] { 1, 2, 4, 8, 16, 32 };

        // CalculateSSAM reads no field other than the main form (for logging errors).
        var ssam = new SSAM(null!, null!).CalculateSSAM(trace, bands, 128, new WaveServerRequest { StartTime = t0 + 10, EndTime = t0 + 70 }, 1024);

        Assert.Equal(3, Array.IndexOf(ssam, ssam.Max())); // [4, 8) Hz
        Assert.All(ssam.Where((_, k) => k != 3), v => Assert.True(v < ssam[3] / 20, $"{v} vs {ssam[3]}"));
    }

    [Fact]
    public void Spectrograms_PutASineInItsBinForAnFftLengthThatIsNotAPowerOfTwo()
    {
        // 100 Hz, nfft 1000: bins 0.1 Hz apart, so a 5 Hz sine peaks in bin 50.
        var data = Enumerable.Range(0, 3000).Select(i => 1000 * Math.Sin(2 * Math.PI * 5 * i / 100.0)).ToArray();
        var spectra = new[]
        {
            SSAM.ComputeSpecgram(data, 100, 1000, 0).magnitude,
            SSAM.ComputeSpecgramPsd(data, 100, 1000, 0).magnitude,
            SSAM.ComputeSpecgramMagnitude(data, 100, 1000, 0).magnitude,
        };

        foreach (var spectrum in spectra)
        {
            var frame = Enumerable.Range(0, spectrum.GetLength(1)).Select(j => spectrum[1, j]).ToList();
            Assert.Equal(50, frame.IndexOf(frame.Max()));
        }
    }

    [Fact]
    public void GenerateSSAMChart_FromAnotherThreadBuildsTheViewersOnTheUIThread()
    {
        var mainForm = new MainForm();
        FormSSAMPlot form = mainForm.SSAMPlotForm;
        var scnl = new EarthwormSCNL { StationName = "STA1", ChannelCode = "EHZ", NetworkCode = "XX", LocationCode = "--" };
        form.waveServer_V = new BelriFen.WaveServer_V.WaveServer_V(mainForm.EarthwormDataSource,
            new List<EarthwormSCNL> { scnl }, mainForm, mainForm.ApplicationSettings);
        form.Show();
        try
        {
            bool built = false;
            var loop = new Thread(() => built = new SSAM(mainForm, mainForm.ApplicationSettings).GenerateSSAMChart(form.waveServer_V, form));
            loop.Start();
            while (loop.IsAlive) Application.DoEvents();

            Assert.True(built);
            Assert.Same(form.PlotLayout, form.SSAMPlotViewer![0].Parent);
            Assert.False(form.SSAMPlotViewer[0].InvokeRequired);
        }
        finally
        {
            form.Hide();
        }
    }
}
