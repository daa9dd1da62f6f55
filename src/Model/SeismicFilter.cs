using System.Buffers;

namespace BelriFen.Model;

/// <summary>
/// Biquad IIR filters untuk seismogram.
/// Konsep: Biquad = dua pole + dua zero; cascade = high-pass lalu low-pass.
/// Referensi: RBJ Audio EQ Cookbook.
/// </summary>
public static class SeismicFilter
{
    /// <summary>
    /// Konversi data raw ke kontinu: hilangkan DC offset (mean).
    /// Konsep: F = S / N dengan S = âˆ‘xâ‚, N = jumlah sampel.
    /// Penerapan: normalisasi sebelum filtering atau analisis.
    /// </summary>
    public static double[] Demean(ReadOnlySpan<int> raw)
    {
        // Empty input returns a fresh zero-length array, so callers never get null back.
        if (raw.Length == 0) return Array.Empty<double>();

        // The sum is kept in double, so adding many large int counts cannot overflow int.
        double sum = 0;
        for (int i = 0; i < raw.Length; i++)
            sum += raw[i];

        double mean = sum / raw.Length;
        var result = new double[raw.Length];
        for (int i = 0; i < raw.Length; i++)
            result[i] = raw[i] - mean;

        return result;
    }

    /// <summary>Demean untuk data double.</summary>
    public static double[] Demean(ReadOnlySpan<double> data)
    {
        if (data.Length == 0) return Array.Empty<double>();

        double sum = 0;
        for (int i = 0; i < data.Length; i++)
            sum += data[i];

        double mean = sum / data.Length;
        var result = new double[data.Length];
        for (int i = 0; i < data.Length; i++)
            result[i] = data[i] - mean;

        return result;
    }

    /// <summary>
    /// Filter sinyal seismogram: raw counts â†’ demean â†’ filter (highpass + optional lowpass).
    /// </summary>
    /// <param name="signal">Sinyal raw atau kontinu</param>
    /// <param name="sampleRate">Hz</param>
    /// <param name="filterType">None, 0.1 Hz HP, 0.5â€“5 Hz BP, atau 1â€“10 Hz BP</param>
    public static double[] ApplyFilter(double[] signal, double sampleRate, SeismicFilterType filterType)
    {
        // With Raw, the caller's own array comes back with no demean and no copy. Changing the
        // result changes the input.
        if (signal == null || signal.Length == 0 || filterType == SeismicFilterType.Raw)
            return signal ?? Array.Empty<double>();

        // Selalu demean dulu (konsep: F = S/N)
        var demeaned = Demean(signal);
        // Fewer than 4 samples, or a non-positive rate, returns the demeaned data without
        // filtering.
        if (demeaned.Length < 4 || sampleRate <= 0)
            return demeaned;

        // Any unlisted enum value falls back to demean only.
        return filterType switch
        {
            SeismicFilterType.Highpass01Hz => ApplyHighpass(demeaned, sampleRate, 0.1),
            SeismicFilterType.Bandpass05To5Hz => ApplyBandpass(demeaned, sampleRate, 0.5, 5.0),
            SeismicFilterType.Bandpass1To10Hz => ApplyBandpass(demeaned, sampleRate, 1.0, 10.0),
            _ => demeaned
        };
    }

    /// <summary>
    /// Low-pass biquad. fc = cutoff (Hz). Peredam noise frekuensi tinggi.
    /// </summary>
    public static double[] Lowpass(double[] signal, double sampleRate, double fc)
    {
        // A null signal becomes an empty span, so this returns an empty array.
        var demeaned = Demean(signal);
        // The cutoff must sit strictly between 0 and Nyquist. Otherwise the data is only demeaned.
        if (demeaned.Length < 4 || sampleRate <= 0 || fc <= 0 || fc >= sampleRate * 0.5)
            return demeaned;

        var (b0, b1, b2, a1, a2) = DesignLowpassBiquad(fc, sampleRate);
        return FilterBiquad(demeaned, b0, b1, b2, a1, a2);
    }

    /// <summary>
    /// High-pass biquad. fc = cutoff (Hz). Hilangkan drift/DC rendah.
    /// </summary>
    public static double[] Highpass(double[] signal, double sampleRate, double fc)
    {
        var demeaned = Demean(signal);
        // Nyquist is checked later, in ApplyHighpass.
        if (demeaned.Length < 4 || sampleRate <= 0 || fc <= 0)
            return demeaned;

        return ApplyHighpass(demeaned, sampleRate, fc);
    }

    /// <summary>
    /// Band-pass = High-pass (fLow) + Low-pass (fHigh). Cascade dua biquad.
    /// </summary>
    public static double[] Bandpass(double[] signal, double sampleRate, double fLow, double fHigh)
    {
        var demeaned = Demean(signal);
        // fHigh is checked later, in ApplyBandpass.
        if (demeaned.Length < 4 || sampleRate <= 0 || fLow <= 0)
            return demeaned;

        return ApplyBandpass(demeaned, sampleRate, fLow, fHigh);
    }

    private static double[] ApplyHighpass(double[] input, double fs, double fc)
    {
        double nyquist = fs * 0.5;
        // A cutoff at or above Nyquist returns the demeaned input unfiltered.
        if (fc >= nyquist) return input;

        var (b0, b1, b2, a1, a2) = DesignHighpassBiquad(fc, fs);
        return FilterBiquad(input, b0, b1, b2, a1, a2);
    }

    private static double[] ApplyBandpass(double[] input, double fs, double fLow, double fHigh)
    {
        double nyquist = fs * 0.5;
        // A bad band returns the input unfiltered. At fs = 10 Hz, Nyquist is 5, so both preset
        // bands (fHigh 5 and 10) only demean.
        if (fLow >= nyquist || fHigh >= nyquist || fLow >= fHigh)
            return input;

        int n = input.Length;
        // Stage 1: High-pass (hilangkan komponen < fLow)
        var (b0h, b1h, b2h, a1h, a2h) = DesignHighpassBiquad(fLow, fs);
        // The rented array may be longer than n. Only the first n slots are written and read.
        var mid = ArrayPool<double>.Shared.Rent(n);
        try
        {
            FilterBiquad(input, mid, b0h, b1h, b2h, a1h, a2h);
            // Stage 2: Low-pass (hilangkan komponen > fHigh)
            var (b0l, b1l, b2l, a1l, a2l) = DesignLowpassBiquad(fHigh, fs);
            var output = new double[n];
            FilterBiquad(mid.AsSpan(0, n), output, b0l, b1l, b2l, a1l, a2l);
            return output;
        }
        finally
        {
            // No clearing is needed because mid never leaves this method.
            ArrayPool<double>.Shared.Return(mid, clearArray: false);
        }
    }

    /// <summary>
    /// High-pass biquad, alpha = sin(w0) / (2·√2).
    /// Rumus dari RBJ Audio EQ Cookbook.
    /// </summary>
    private static (double b0, double b1, double b2, double a1, double a2) DesignHighpassBiquad(double fc, double fs)
    {
        double w0 = 2 * Math.PI * fc / fs;
        double cosW0 = Math.Cos(w0);
        double sinW0 = Math.Sin(w0);
        // alpha = sin(w0)/(2Q) with Q = √2. At fs = 100 and fc = 0.1, w0 ≈ 0.00628 and alpha ≈
        // 0.00222.
        double alpha = sinW0 / (2 * Math.Sqrt(2));
        double a0 = 1 + alpha;
        // b0 + b1 + b2 = 0, so DC is fully blocked.
        double b0 = (1 + cosW0) / 2 / a0;
        double b1 = -(1 + cosW0) / a0;
        double b2 = (1 + cosW0) / 2 / a0;
        double a1 = -2 * cosW0 / a0;
        double a2 = (1 - alpha) / a0;
        return (b0, b1, b2, a1, a2);
    }

    private static (double b0, double b1, double b2, double a1, double a2) DesignLowpassBiquad(double fc, double fs)
    {
        double w0 = 2 * Math.PI * fc / fs;
        double cosW0 = Math.Cos(w0);
        double sinW0 = Math.Sin(w0);
        double alpha = sinW0 / (2 * Math.Sqrt(2));
        double a0 = 1 + alpha;
        // The numerator sum equals 1 + a1 + a2 = 2(1 − cos w0)/a0, so DC gain is 1.
        double b0 = (1 - cosW0) / 2 / a0;
        double b1 = (1 - cosW0) / a0;
        double b2 = (1 - cosW0) / 2 / a0;
        double a1 = -2 * cosW0 / a0;
        double a2 = (1 - alpha) / a0;
        return (b0, b1, b2, a1, a2);
    }

    /// <summary>
    /// Biquad difference equation: y[n] = b0Â·x[n] + b1Â·x[n-1] + b2Â·x[n-2] - a1Â·y[n-1] - a2Â·y[n-2].
    /// </summary>
    private static void FilterBiquad(ReadOnlySpan<double> input, Span<double> output,
        double b0, double b1, double b2, double a1, double a2)
    {
        int n = input.Length;
        // History starts at zero, so each call filters from rest and keeps no state between calls.
        double x1 = 0, x2 = 0, y1 = 0, y2 = 0;

        for (int i = 0; i < n; i++)
        {
            double x0 = input[i];
            // The coefficients are already divided by a0, so the leading denominator term is 1.
            double y0 = b0 * x0 + b1 * x1 + b2 * x2 - a1 * y1 - a2 * y2;
            x2 = x1;
            x1 = x0;
            y2 = y1;
            y1 = y0;
            output[i] = y0;
        }
    }

    /// <summary>
    /// Allocates a new output array, so the input is never overwritten.
    /// </summary>
    private static double[] FilterBiquad(double[] input, double b0, double b1, double b2, double a1, double a2)
    {
        var output = new double[input.Length];
        FilterBiquad(input, output, b0, b1, b2, a1, a2);
        return output;
    }
}
