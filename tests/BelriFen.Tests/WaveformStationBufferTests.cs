/*
 * Checks the per-station ring buffer. It must extract a window's samples as a TRACE2 pack, drop
 * resent samples, zero-fill gaps and overwrite the oldest samples when full. It must also extract
 * plot data with the mean removed and gaps marked.
 */
using BelriFen.Model;

namespace BelriFen.Tests;

public class WaveformStationBufferTests
{
    const double T0 = 1700000000;
    static EarthwormSCNL Scnl => new EarthwormSCNL { StationName = "MKL", ChannelCode = "SHZ", NetworkCode = "VG", LocationCode = "" };
    /// <summary>
    /// Turns epoch seconds into the day-based time with a fixed offset that ExtractWindowData takes
    /// its bounds in.
    /// </summary>
    static double OA(double epoch) => 25569 + epoch / 86400;

    [Fact]
    public void ExtractTrace2Pack_ReturnsTheSamplesInsideTheWindow()
    {
        using var buffer = new WaveformStationBuffer(Scnl, 60, 100);
        buffer.AddSamples(T0, 100, Enumerable.Range(0, 100).ToArray());
        buffer.AddSamples(T0 + 1, 100, Enumerable.Range(100, 100).ToArray());

        // Samples lie every 0.01 s. The first inside is index 51 at 0.51 and the last is 149 at
        // 1.49, giving 99 samples.
        var pack = buffer.ExtractTrace2Pack(T0 + 0.505, T0 + 1.495)!;

        Assert.Equal(Enumerable.Range(51, 99), pack.data);
        Assert.Equal((99, 100.0), (pack.header.nsamp, pack.header.samprate));
        Assert.Equal(T0 + 0.51, pack.header.starttime, 3);
        Assert.Equal(T0 + 1.49, pack.header.endtime, 3);
        Assert.Equal(("MKL", "--"), (Trace2Parser.StaString(pack.header), Trace2Parser.LocString(pack.header)));
        // The data end at T0 + 1.99, so the range from T0 + 1.5 is touched but not covered.
        Assert.True(buffer.HasDataInRange(T0 + 1.5, T0 + 10));
        Assert.False(buffer.HasDataFullyInRange(T0 + 1.5, T0 + 10));
    }

    [Fact]
    public void AddSamples_DropsResentSamplesAndMarksAGap()
    {
        using var buffer = new WaveformStationBuffer(Scnl, 60, 100);
        buffer.AddSamples(T0, 100, new[] { 1, 2, 3 });
        // The new 4 lands at T0 + 0.03, and the stored 2 and 3 are kept rather than the resent 9s.
        buffer.AddSamples(T0 + 0.01, 100, new[] { 9, 9, 4 }); // first two already stored
        buffer.AddSamples(T0 + 0.10, 100, new[] { 5 });       // gap after T0 + 0.03

        var pack = buffer.ExtractTrace2Pack(T0 - 1, T0 + 1)!;

        // The six missing samples are zeros, so the spacing stays 0.01 s up to the end time.
        Assert.Equal(new[] { 1, 2, 3, 4, 0, 0, 0, 0, 0, 0, 5 }, pack.data);
        Assert.Equal(pack.header.endtime, pack.header.starttime + (pack.header.nsamp - 1) / pack.header.samprate, 3);
    }

    [Fact]
    public void FullRing_OverwritesTheOldestSamples()
    {
        using var buffer = new WaveformStationBuffer(Scnl, 1, 1); // smallest ring: 1000 slots
        buffer.AddSamples(T0, 100, Enumerable.Range(0, 1200).ToArray());

        // 1200 samples in 1000 slots lose the first 200, so the oldest left is index 200 at T0 +
        // 2.
        Assert.Equal(1000, buffer.SampleCount);
        Assert.Equal(T0 + 2, buffer.FirstSampleEpoch, 3);
        Assert.Equal(Enumerable.Range(200, 1000), buffer.ExtractTrace2Pack(T0, T0 + 20)!.data);
    }

    [Fact]
    public void ExtractWindowData_AddsOneSampleEachSideAndScalesAroundTheMeanSkippingGaps()
    {
        using var buffer = new WaveformStationBuffer(Scnl, 60, 100);
        buffer.AddSamples(T0, 100, new[] { 10, 20 });
        buffer.AddSamples(T0 + 0.1, 100, new[] { 30, 40 }); // NaN marker at T0 + 0.02
        var times = new double[10];
        var values = new double[10];

        // The window holds the samples at 0.01 and 0.10, and one more on each side gives T0, 0.01,
        // the gap, 0.10 and 0.11. The values are (x - 25) / 5, where 25 is the mean of 10, 20, 30
        // and 40 with the gap left out.
        int n = buffer.ExtractWindowData(OA(T0 + 0.005), OA(T0 + 0.105), 1.0, times, values, true, 5, out double min, out double max);

        Assert.Equal(5, n);
        Assert.Equal(new[] { -3, -1, double.NaN, 1, 3 }, values.Take(5));
        Assert.Equal((-3.0, 3.0), (min, max));
        // The first time is the extra sample at T0, shifted by the 1.0 passed in.
        Assert.Equal(OA(T0) + 1.0, times[0], 9);
    }
}
