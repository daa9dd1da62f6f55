/*
 * Checks that HelicorderCache.Save keeps rows already cached for a day when the model's window
 * later moves to other hours of that day. Reloading the morning window must then bring the 01:00
 * data back.
 */
using BelriFen.Model;

namespace BelriFen.Tests;

public class HelicorderCacheTests
{
    [Fact]
    public void Save_KeepsTheRowsOfTheDayThatLeftTheWindow()
    {
        // A random station name keeps this test's cache files apart from any others; the finally
        // block deletes files by that name.
        var scnl = new EarthwormSCNL { StationName = "H" + Guid.NewGuid().ToString("N").Substring(0, 6), ChannelCode = "EHZ", NetworkCode = "XX", LocationCode = "--" };
        var day = new DateTime(2024, 1, 15, 0, 0, 0, DateTimeKind.Utc);
        long oneAm = new DateTimeOffset(day.AddHours(1)).ToUnixTimeMilliseconds();
        try
        {
            // Morning window (00:00 to 06:00) with data at 01:00, then the window moves on to
            // 12:00 to 18:00 of the same day; both are saved.
            var model = new HelicorderModel(scnl, 6, 30);
            model.Realign(day.AddHours(5.5), 6, 30);
            // Two samples at 01:00 give that row a minimum of -5 and a maximum of 7.
            model.IngestSamples(oneAm, 100, new[] { -5, 7 });
            HelicorderCache.Save(model);
            model.Realign(day.AddHours(17.5), 6, 30);
            HelicorderCache.Save(model);

            var reopened = new HelicorderModel(scnl, 6, 30);
            reopened.Realign(day.AddHours(5.5), 6, 30);
            HelicorderCache.Load(reopened);

            var row = reopened.GetRowsSnapshot().Single(r => r.StartEpochMs == oneAm);
            Assert.Equal((true, -5f, 7f), (row.HasData[0], row.MinValues[0], row.MaxValues[0]));
        }
        finally
        {
            foreach (var f in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Cache", "Helicorder"), scnl.StationName + "_*"))
                File.Delete(f);
        }
    }
}
