/*
 * Selects how a detail view presents data: waveform, spectrogram or FFT.
 */
namespace BelriFen
{
    public enum DetailViewMode
    {
        Waveform,
        Spectrogram,
        FFT
    }
}
