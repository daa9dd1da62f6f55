namespace BelriFen.Model;

/// <summary>
/// Pengaturan spektrogram untuk stasiun.
/// Konsep: x[n] waveform â†’ STFT â†’ |X[k,m]| â†’ dB = 20Â·log10(|X|).
/// Colormap memetakan amplitudo dB ke warna (Turbo = perceptual, Viridis = cocok colorblind).
/// </summary>
public class SpectrogramSettings
{
    /// Colormap: Turbo (perceptual, seperti Earth Explorer), Viridis (cocok colorblind).
    public string ColormapName { get; set; } = "Turbo";

    /// Frekuensi otomatis 0â€“Nyquist atau manual minFreqâ€“maxFreq
    public bool AutoFreqRange { get; set; } = true;

    /// Min frekuensi (Hz) saat AutoFreqRange=false
    public double MinFreq { get; set; } = 0;

    /// Max frekuensi (Hz) saat AutoFreqRange=false, default 25 Hz (Earth Explorer)
    public double MaxFreq { get; set; } = 25;

    /// FFT size (64â€“2048). Lebih besar = resolusi freq lebih baik, time lebih smooth
    public int Nfft { get; set; } = 256;

    /// Auto power scale dari data
    public bool AutoScalePower { get; set; } = false;

    /// Min power (dB) saat AutoScalePower=false. Range -80 sampai 20 dB (ampltd)
    public double MinDb { get; set; } = 20;

    /// Max power (dB) saat AutoScalePower=false. Range 60â€“140 dB (ampltd counts)
    public double MaxDb { get; set; } = 120;

    /// Terapkan ke semua stasiun di tab ini, atau hanya stasiun ini
    public bool ApplyToAll { get; set; } = true;

    /// <summary>
    /// Every member is a value type or an immutable string, so this memberwise copy is fully
    /// independent of the original.
    /// </summary>
    public SpectrogramSettings Clone()
    {
        // A new property must be added here too, or copies fall back to its default. The ranges in
        // the property comments are not enforced by this class.
        return new SpectrogramSettings
        {
            ColormapName = ColormapName,
            AutoFreqRange = AutoFreqRange,
            MinFreq = MinFreq,
            MaxFreq = MaxFreq,
            Nfft = Nfft,
            AutoScalePower = AutoScalePower,
            MinDb = MinDb,
            MaxDb = MaxDb,
            ApplyToAll = ApplyToAll
        };
    }
}
