using BelriFen.Model;

namespace BelriFen.Tests;

public class RsamFileTests
{
    [Fact]
    public void ParseRSAMLine_ReadsTheLineTheWriterAppends()
    {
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
        string path = Path.Combine(Path.GetTempPath(), "belrifen-rsam-" + Guid.NewGuid().ToString("N") + ".DAT");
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
            File.Delete(path);
        }
    }
}
