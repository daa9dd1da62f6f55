using BelriFen.Model;

namespace BelriFen.Tests;

public class RsamTests
{
    // CalculateRSAM reads no field other than the (null-checked) main form.
    static readonly RSAM Rsam = new RSAM(null!, null!);

    static EarthwormTrace.Trace2Pack Trace(double start, double rate, int[] data) =>
        new EarthwormTrace.Trace2Pack { header = new EarthwormTrace.TRACE2_HEADER { starttime = start, samprate = rate, nsamp = data.Length }, data = data };

    [Fact]
    public void CalculateRSAM_GivesMeanAbsoluteDeviationPeaksAndOffset()
    {
        // mean 10, absolute deviations 30, 0, 30, 40, 40
        var r = Rsam.CalculateRSAM(Trace(1700000000.4, 100, new[] { -20, 10, 40, -30, 50 }))!;

        Assert.Equal((28, 50, -30, 10, 5u), (r.RSAMValue, r.RSAM_Max, r.RSAM_Min, r.DCOffset, r.SampleCount));
        Assert.Equal(1700000000000L, r.DateTimeMillisecond);
    }

    [Fact]
    public void CalculateRSAM_UsesOnlyTheRequestedWindow()
    {
        // 100 Hz, 80 s from t0; the request is the minute ending 70 s in: samples 1000..7000.
        const double t0 = 1700000000;
        var data = Enumerable.Range(0, 8000).Select(i => i < 1000 || i > 7000 ? 1000 : (i % 2 == 0 ? 10 : -10)).ToArray();
        var window = new WaveServerRequest { StartTime = t0 + 10, EndTime = t0 + 70 };

        var r = Rsam.CalculateRSAM(Trace(t0, 100, data), window)!;
        var shortTrace = Rsam.CalculateRSAM(Trace(t0, 100, data.Take(3000).ToArray()), window)!;

        Assert.Equal((6001u, 10, -10, 0), (r.SampleCount, r.RSAM_Max, r.RSAM_Min, r.DCOffset));
        Assert.Equal(3000u, shortTrace.SampleCount); // shorter than the window: used whole
        Assert.Equal((long)(t0 + 10) * 1000, r.DateTimeMillisecond); // the trace starts 10 s before the minute
    }

    [Fact]
    public void CalculateRSAM_ReturnsNullWithoutSamples()
    {
        Assert.Null(Rsam.CalculateRSAM(null!));
        Assert.Null(Rsam.CalculateRSAM(Trace(1000, 100, new int[0])));
    }
}
