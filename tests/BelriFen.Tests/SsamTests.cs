using BelriFen.Model;

namespace BelriFen.Tests;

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
        var trace = new EarthwormTrace.TRace2Pack { header = new EarthwormTrace.TRACE2_HEADER { starttime = t0, samprate = fs, nsamp = data.Length }, data = data };
        var bands = new double[] { 1, 2, 4, 8, 16, 32 };

        // CalculateSSAM reads no field other than the main form (for logging errors).
        var ssam = new SSAM(null!, null!).CalculateSSAM(trace, bands, 128, new WaveServerRequest { StartTime = t0 + 10, EndTime = t0 + 70 }, 1024);

        Assert.Equal(3, Array.IndexOf(ssam, ssam.Max())); // [4, 8) Hz
        Assert.All(ssam.Where((_, k) => k != 3), v => Assert.True(v < ssam[3] / 20, $"{v} vs {ssam[3]}"));
    }
}
