/*
 * Names an unfiltered choice plus one highpass and two bandpass filter choices.
 */
namespace BelriFen.Model
{
    public enum SeismicFilterType
    {
        Raw,
        Highpass01Hz,
        Bandpass05To5Hz,
        Bandpass1To10Hz
    }
}
