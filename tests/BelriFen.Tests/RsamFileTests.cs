/*
 * Checks the RSAM file format in four ways. Lines are parsed for a time, a value and optional max,
 * min, sample count and DC offset. Lines without a dash-dated time and a numeric value are
 * rejected. A file is sorted by time, keeping the later of duplicate times and dropping junk
 * whatever the thread culture. A channel's one-minute history is loaded only from that channel's
 * own file.
 */
using System.Globalization;
using BelriFen;
using BelriFen.Model;

namespace BelriFen.Tests;

// The channel test builds a MainForm, which reads and writes the settings files beside the test
// assembly, so it shares the MainForm collection.
[Collection("MainForm")]
public class RsamFileTests
{
    [Fact]
    public void ParseRSAMLine_ReadsTheLineTheWriterAppends()
    {
        // Zero-padded numbers and a negative min read as plain integers, and a line holding only
        // the value leaves the other fields zero.
        var r = RSAM.ParseRSAMLine("2024-01-15 10:30:00, 000123, 000456, -000078, 6001, -3")!;
        var bare = RSAM.ParseRSAMLine("2024-01-15 10:31:00, 42")!;

        Assert.Equal(new DateTime(2024, 1, 15, 10, 30, 0), r.Timestamp);
        Assert.Equal((123.0, 456, -78, 6001u, -3), (r.RSAMValue, r.RSAM_Max, r.RSAM_Min, r.SampleCount, r.DCOffset));
        Assert.Equal((42.0, 0, 0u), (bare.RSAMValue, bare.RSAM_Max, bare.SampleCount));
    }

    [Theory]
    [InlineData("")]
    [InlineData("2024-01-15 10:30:00")]
    [InlineData("2024/01/15 10:30:00, 000123")]
    [InlineData("2024-01-15 10:30:00, abc")]
    public void ParseRSAMLine_RejectsLinesWithoutTimeAndValue(string line)
    {
        Assert.Null(RSAM.ParseRSAMLine(line));
    }

    [Fact]
    public void SortRSAMFile_OrdersByTimeKeepsTheLastDuplicateAndDropsJunk()
    {
        // A system culture whose time separator is not a colon must not change the file.
        var culture = (CultureInfo)CultureInfo.InvariantCulture.Clone();
        culture.DateTimeFormat.TimeSeparator = ".";
        var before = Thread.CurrentThread.CurrentCulture;
        Thread.CurrentThread.CurrentCulture = culture;
        string path = Path.Combine(Path.GetTempPath(), "belrifen-rsam-" + Guid.NewGuid().ToString("N") + ".DAT");
        // The lines are out of order, with a CRLF junk line and two 10:02 lines. The second 10:02
        // line, 000333, is the one expected to survive.
        File.WriteAllText(path,
            "2024-01-15 10:02:00, 000300, 000900, -000100, 6001, 5\n" +
            "garbage\r\n" +
            "2024-01-15 10:01:00, 000100, 000200, -000050, 6001, 1\n" +
            "2024-01-15 10:02:00, 000333, 000999, -000111, 6001, 7\n");
        try
        {
            RSAM.SortRSAMFile(path);

            Assert.Equal(new[]
            {
                "2024-01-15 10:01:00, 000100, 000200, -000050, 6001, 1",
                "2024-01-15 10:02:00, 000333, 000999, -000111, 6001, 7",
            }, File.ReadAllLines(path));
        }
        finally
        {
            // The culture and the file are restored even when the sort or an assertion throws.
            Thread.CurrentThread.CurrentCulture = before;
            File.Delete(path);
        }
    }

    [Fact]
    public void LoadHistoricalRSAMData_ReadsOnlyTheChannelsOwnFiles()
    {
        // Two channels of one station; only EHZ has a file yet.
        var mainForm = new MainForm();
        string dir = Path.Combine(Path.GetTempPath(), "belrifen-rsam-" + Guid.NewGuid().ToString("N"));
        mainForm.ApplicationSettings.settingParameters.RSAM.RSAMDirectory = dir;
        mainForm.ApplicationSettings.settingParameters.General.UseLocalTime = false;
        var scnls = new[] { "EHZ", "SHZ" }.Select(c => new EarthwormSCNL { StationName = "ABC", ChannelCode = c, NetworkCode = "VG", LocationCode = "00" }).ToList();
        FormRSAMPlot form = mainForm.RSAMPlotForm;
        // The wave server gets both SCNLs, and their plot buffers are read back below by index 0
        // and 1 in that list order.
        form.waveServer_V = new BelriFen.WaveServer_V.WaveServer_V(mainForm.EarthwormDataSource, scnls, mainForm, mainForm.ApplicationSettings);
        var rsam = new RSAM(mainForm, mainForm.ApplicationSettings);
        // The chart is generated before any history load and must report success.
        Assert.True(rsam.GenerateRSAMChart(form.waveServer_V, form));
        DateTime minute = DateTime.UtcNow.AddMinutes(-5);
        Directory.CreateDirectory(Path.Combine(dir, "60", "ABC"));
        // The file goes under directory 60 and the station, named by the form's one-minute naming
        // for EHZ. Its one line is a minute five minutes back, taken from UtcNow to match
        // UseLocalTime being off.
        File.WriteAllText(Path.Combine(dir, "60", "ABC", form.GenerateRSAMFileName_1Minute(minute, scnls[0])),
            minute.ToString("yyyy-MM-dd HH:mm:00", CultureInfo.InvariantCulture) + ", 000123, 000456, -000078, 3001, 0\n");
        try
        {
            rsam.LoadHistoricalRSAMDataForStation(form, 0, scnls[0]);
            rsam.LoadHistoricalRSAMDataForStation(form, 1, scnls[1]);

            Assert.Equal(new[] { 123.0 }, form.PlotBufferList_1Minute[0].PlotYData!);
            // SHZ shares the station directory but must take nothing from EHZ's file.
            Assert.Empty(form.PlotBufferList_1Minute[1].PlotYData!);
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }
}
