/*
 * Checks that colon-separated text is split into station, channel, network and location. Fields
 * are trimmed, extra fields are ignored and an empty location is kept, while null, blank or
 * three-field text gives null.
 */
namespace BelriFen.Tests;

public class ScnlStringTests
{
    [Theory]
    [InlineData("MKL:SHZ:VG:--", "--")]
    [InlineData(" MKL : SHZ : VG : 00 :extra", "00")]
    [InlineData("MKL:SHZ:VG:", "")]
    public void ParseScnlString_ReadsStationChannelNetworkLocation(string text, string location)
    {
        var scnl = MainForm.ParseScnlString(text);

        Assert.Equal(("MKL", "SHZ", "VG", location), (scnl!.StationName, scnl.ChannelCode, scnl.NetworkCode, scnl.LocationCode));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("   ")]
    [InlineData("MKL:SHZ:VG")]
    public void ParseScnlString_RejectsBlankOrShortText(string? text)
    {
        Assert.Null(MainForm.ParseScnlString(text!));
    }
}
