/*
 * Runs a local server that records each TIME command and refuses it. It then checks that both
 * SeedLink fetch calls format their times in the Gregorian calendar while every thread's default
 * culture is Thai.
 */
using System.Collections.Concurrent;
using System.Globalization;
using BelriFen.Model;

namespace BelriFen.Tests;

public class SeedLinkClientTests
{
    [Fact]
    public void HistoryRequestsSendGregorianTimesUnderAThaiCulture()
    {
        // The server refuses each TIME command, so each fetch ends right after sending it.
        var timeLines = new ConcurrentQueue<string>();
        int port = DataConnectorTests.Serve(line =>
        {
            if (line.StartsWith("TIME")) timeLines.Enqueue(line);
            // HELLO gets a two-line reply, any TIME command gets ERROR and everything else gets
            // OK.
            return (0, line == "HELLO" ? "SeedLink v3.1\r\nstand-in\r\n" : line.StartsWith("TIME") ? "ERROR\r\n" : "OK\r\n");
        }, out var listener);
        var scnl = new EarthwormSCNL { StationName = "MKL", ChannelCode = "SHZ", NetworkCode = "VG", LocationCode = "--" };
        var start = new DateTime(2024, 1, 15, 10, 0, 0, DateTimeKind.Utc);
        CultureInfo? threadDefault = CultureInfo.DefaultThreadCurrentCulture;
        try
        {
            // Set as the default of every thread, since the fetches go on on pool threads.
            CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("th-TH");

            // The two fetch calls send three TIME commands between them. The th-TH culture uses
            // the Thai Buddhist calendar, where 2024 is 2567, so culture-bound formatting would
            // not give the year expected.
            SeedLinkClient.FetchTimeWindowAsync("127.0.0.1", port, scnl, start, start.AddMinutes(5), 5000, CancellationToken.None).GetAwaiter().GetResult();
            SeedLinkClient.FetchHistoryStreamAsync("127.0.0.1", port, scnl, start, start.AddMinutes(5), _ => { }, null, CancellationToken.None).GetAwaiter().GetResult();
        }
        finally
        {
            CultureInfo.DefaultThreadCurrentCulture = threadDefault;
            listener.Stop();
        }

        Assert.Equal(new[] { "TIME 2024,01,15,10,00,00", "TIME 2024,01,15,10,00,00 2024,01,15,10,05,00", "TIME 2024,01,15,10,00,00" }, timeLines);
    }
}
