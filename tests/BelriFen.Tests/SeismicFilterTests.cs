/*
 * Measures filter gain on pure sines. It checks that lowpass, highpass, bandpass and the 0.5–5 Hz
 * preset pass a frequency inside their band and cut one outside, and that raw data or corners at
 * Nyquist only remove the mean.
 */
using BelriFen.Model;

namespace BelriFen.Tests;

public class SeismicFilterTests
{
    const double Fs = 100;

    /// <summary>RMS gain for a unit sine at f Hz, measured over the second half (past the transient).</summary>
    static double Gain(Func<double[], double[]> filter, double f)
    {
        // 60 s at 100 Hz of a 100-count sine on a 1000 offset. The sine's RMS is 100 / √2, so a
        // gain near 1 means the band passed unchanged, and the offset has to be removed for the
        // result to stay under 1.5.
        var x = Enumerable.Range(0, 6000).Select(i => 1000 + 100 * Math.Sin(2 * Math.PI * f * i / Fs)).ToArray();
        var y = filter(x).Skip(3000).ToArray();
        return Math.Sqrt(y.Average(v => v * v)) / (100 / Math.Sqrt(2));
    }

    [Theory]
    [InlineData("lowpass 5", 1, 30)]
    [InlineData("highpass 1", 5, 0.1)]
    [InlineData("bandpass 1-10", 4, 0.1)]
    [InlineData("bandpass 1-10", 4, 40)]
    [InlineData("preset 0.5-5", 2, 30)]
    [InlineData("preset 0.5-5", 2, 0.05)]
    public void Filters_PassTheBandAndStopOutsideIt(string name, double pass, double stop)
    {
        Func<double[], double[]> filter = name switch
        {
            "lowpass 5" => s => SeismicFilter.Lowpass(s, Fs, 5),
            "highpass 1" => s => SeismicFilter.Highpass(s, Fs, 1),
            "bandpass 1-10" => s => SeismicFilter.Bandpass(s, Fs, 1, 10),
            _ => s => SeismicFilter.ApplyFilter(s, Fs, SeismicFilterType.Bandpass05To5Hz),
        };

        Assert.InRange(Gain(filter, pass), 0.7, 1.5);
        Assert.InRange(Gain(filter, stop), 0, 0.1);
    }

    [Fact]
    public void RawOrCornersAtNyquist_OnlyRemoveTheMean()
    {
        var x = new double[] { 1, 2, 3, 4, 5 };

        // Raw returns the very same array. At 10 Hz a 5 Hz corner is the Nyquist, so 1..5 only
        // lose their mean of 3.
        Assert.Same(x, SeismicFilter.ApplyFilter(x, Fs, SeismicFilterType.Raw));
        Assert.Equal(new double[] { -2, -1, 0, 1, 2 }, SeismicFilter.Lowpass(x, 10, 5));
        Assert.Equal(new double[] { -2, -1, 0, 1, 2 }, SeismicFilter.Bandpass(x, 10, 1, 5));
        Assert.Equal(new double[] { -1, 0, 1 }, SeismicFilter.Demean(new[] { 1, 2, 3 }.AsSpan()));
    }
}
