/*
 * Checks that the menu reply parser splits whitespace-separated tokens into menu items. It reads
 * records of eight tokens, or of seven with no location, and skips a leading request id, an
 * unknown prefix or junk. It gives an empty list when no full record is present.
 */
using Menu = BelriFen.WaveServer_V.WaveServer_V;

namespace BelriFen.Tests;

public class MenuParserTests
{
    [Fact]
    public void ParseMenuText_ReadsEightTokenRecordsAfterTheRequestId()
    {
        // The REQ1 id passed as the second argument is stripped first. Each record then runs pin,
        // station, channel, network, location, start, end and a closing type token, here s4 or i4.
        var items = Menu.ParseMenuText("REQ1 412 MKL SHZ VG -- 1653723271.245 1653726450.830 i4  413 LEKR EHZ VG 00 1.5 2.5 s4\n", "REQ1");

        Assert.Equal(2, items.Count);
        var a = items[0];
        Assert.Equal((412, "MKL", "SHZ", "VG", "--", 1653723271.245, 1653726450.830),
                     (a.Pin, a.StationName, a.ChannelCode, a.NetworkCode, a.LocationCode, a.StartTime, a.EndTime));
        Assert.Equal((413, "LEKR", "00", 1.5, 2.5), (items[1].Pin, items[1].StationName, items[1].LocationCode, items[1].StartTime, items[1].EndTime));
    }

    [Fact]
    public void ParseMenuText_ReadsSevenTokenRecordsWithoutLocation()
    {
        var items = Menu.ParseMenuText("1 MKL SHZ VG 100 200 i4 2 LEKR EHZ VG 300 400 i4");

        Assert.Equal(new[] { ("MKL", "--", 100.0, 200.0), ("LEKR", "--", 300.0, 400.0) },
                     items.Select(i => (i.StationName, i.LocationCode, i.StartTime, i.EndTime)));
    }

    [Fact]
    public void ParseMenuText_SkipsAnUnknownPrefixAndJunkBetweenRecords()
    {
        var items = Menu.ParseMenuText("OTHERID 1 MKL SHZ VG -- 10 20 i4 junk 2 LEKR EHZ VG -- 30 40 i4");

        Assert.Equal(new[] { "MKL", "LEKR" }, items.Select(i => i.StationName));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("  \r\n")]
    [InlineData("REQ1 0 MKL SHZ VG --")]
    public void ParseMenuText_GivesAnEmptyListForNoRecord(string? reply)
    {
        // The last case stops after the location, before any time, so it forms no record.
        Assert.Empty(Menu.ParseMenuText(reply!, "REQ1"));
    }
}
