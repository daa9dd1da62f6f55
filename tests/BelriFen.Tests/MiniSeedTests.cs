/*
 * Builds miniSEED data records byte by byte and checks that the parser decodes Steim-1, Steim-2
 * and plain integer payloads in either byte order, derives sample rate and start time, and rejects
 * bad input. Record lays out the fixed header and blockette 1000, Frames packs Steim words, and
 * Integrate gives the samples a set of differences should decode to. The last test merges records
 * into one TRACE2 pack clipped to a window.
 */
using System.Buffers.Binary;
using System.Text;
using BelriFen.Model;

namespace BelriFen.Tests;

public class MiniSeedTests
{
    // BTIME written by Record: 2024, day 15, 10:30:05 UTC plus frac * 0.0001 s (default 0.123 s).
    static readonly double Start = (new DateTime(2024, 1, 15, 10, 30, 5, DateTimeKind.Utc) - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds + 0.123;

    /// <summary>
    /// A 512-byte data record for MKL.SHZ.VG with a blank location: fixed header, blockette 1000
    /// at 48 (encoding, word order) and the payload at 64.
    /// </summary>
    static byte[] Record(byte encoding, byte[] payload, int nsamp, bool headerLE = false, bool wordLE = false,
                         short factor = 100, short multiplier = 1, int frac = 1230)
    {
        var b = new byte[512];
        void U16(int off, int v) { if (headerLE) BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(off), (ushort)v); else BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(off), (ushort)v); }
        // These 20 bytes are sequence 000001, quality D, a space, the station padded to five
        // characters, a two-space blank location, then channel and network.
        Encoding.ASCII.GetBytes("000001D MKL    SHZVG").CopyTo(b, 0);
        U16(20, 2024); U16(22, 15);
        b[24] = 10; b[25] = 30; b[26] = 5;
        U16(28, frac);
        U16(30, nsamp);
        U16(32, factor); U16(34, multiplier);
        b[39] = 1;
        // Data start at byte 64 and the single blockette at byte 48.
        U16(44, 64); U16(46, 48);
        U16(48, 1000); U16(50, 0);
        // Blockette 1000 holds the encoding, the word order (1 for big-endian) and the record
        // length as a power of two, 2^9 = 512.
        b[52] = encoding; b[53] = (byte)(wordLE ? 0 : 1); b[54] = 9;
        payload.CopyTo(b, 64);
        return b;
    }

    static byte[] Ints(int width, bool le, params int[] v)
    {
        var b = new byte[v.Length * width];
        for (int i = 0; i < v.Length; i++)
        {
            if (width == 2 && le) BinaryPrimitives.WriteInt16LittleEndian(b.AsSpan(2 * i), (short)v[i]);
            else if (width == 2) BinaryPrimitives.WriteInt16BigEndian(b.AsSpan(2 * i), (short)v[i]);
            else if (le) BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(4 * i), v[i]);
            else BinaryPrimitives.WriteInt32BigEndian(b.AsSpan(4 * i), v[i]);
        }
        return b;
    }

    /// <summary>Big-endian Steim frames: each frame is W0 (2-bit codes per word) and 15 words.</summary>
    static byte[] Frames(params (int code, uint word)[][] frames)
    {
        var b = new byte[64 * frames.Length];
        for (int f = 0; f < frames.Length; f++)
        {
            uint w0 = 0;
            for (int w = 1; w <= frames[f].Length; w++)
            {
                // The 2-bit code of word w goes at bit 30 - 2w, so word 1 sits at bits 29–28 and
                // word 15 at bits 1–0. The top two bits, for W0 itself, stay zero.
                w0 |= (uint)frames[f][w - 1].code << (30 - 2 * w);
                BinaryPrimitives.WriteUInt32BigEndian(b.AsSpan(64 * f + 4 * w), frames[f][w - 1].word);
            }
            BinaryPrimitives.WriteUInt32BigEndian(b.AsSpan(64 * f), w0);
        }
        return b;
    }

    static uint Bytes(params int[] d) => (uint)((byte)d[0] << 24 | (byte)d[1] << 16 | (byte)d[2] << 8 | (byte)d[3]);
    static uint Halves(int a, int c) => (uint)((ushort)a << 16 | (ushort)c);

    /// <summary>A Steim-2 word: 2-bit dnib, then the differences, first one highest.</summary>
    static uint Steim2(int dnib, int bits, params int[] d)
    {
        // With bits = 10 the mask is 0x3FF, and three differences fill bits 29–0 under dnib 3 in
        // bits 31–30.
        uint w = (uint)dnib << 30, mask = (1u << bits) - 1;
        for (int i = 0; i < d.Length; i++) w |= ((uint)d[i] & mask) << ((d.Length - 1 - i) * bits);
        return w;
    }

    static int[] Integrate(int x0, int[] diffs)
    {
        var s = new List<int> { x0 };
        // Each sample is the previous one plus the next difference, so x0 = 10 and differences 1,
        // -1, 2 give 10, 11, 10, 12.
        foreach (int d in diffs) s.Add(s[s.Count - 1] + d);
        return s.ToArray();
    }

    [Fact]
    public void TryParse_DecodesASteim2Record()
    {
        // The differences hit each width's limits, 31 and -32 for 6 bits, 15 and -16 for 5 and 7
        // and -8 for 4, so sign extension is checked at every width.
        var diffs = new[] { 1, -1, 2, -300000, 10000, -10000, 500, -500, 1, 31, -32, 1, 2, 3, 15, -16, 1, 1, 1, 1, 7, -8, 1, 1, 1, 1, 1 };
        var expected = Integrate(10, diffs);
        // Words 1 and 2 hold the first and last sample as integration constants. The seven data
        // words use every Steim-2 code and dnib: 27 differences for 28 samples.
        var payload = Frames(new (int, uint)[]
        {
            (0, 10), (0, (uint)expected[expected.Length - 1]),
            (1, Bytes(0, 1, -1, 2)),               // d0 (relative to the previous record) is skipped
            (2, Steim2(1, 30, -300000)),
            (2, Steim2(2, 15, 10000, -10000)),
            (2, Steim2(3, 10, 500, -500, 1)),
            (3, Steim2(0, 6, 31, -32, 1, 2, 3)),
            (3, Steim2(1, 5, 15, -16, 1, 1, 1, 1)),
            (3, Steim2(2, 4, 7, -8, 1, 1, 1, 1, 1)),
        });

        Assert.True(MiniSeedParser.TryParse(Record(11, payload, expected.Length), out var r, out var error), error);

        Assert.Equal(expected, r!.Samples);
        Assert.Equal(("MKL", "SHZ", "VG", "--"), (r.Station, r.Channel, r.Network, r.Location));
        Assert.Equal(100, r.SampleRate);
        Assert.Equal(Start, r.StartTimeEpoch, 4);
        Assert.Equal(Start + (expected.Length - 1) / 100.0, r.EndTimeEpoch, 4);
    }

    [Fact]
    public void TryParse_DecodesSteim1AcrossFrames()
    {
        // Traced from 100: adding 5, -3 and 127 gives 105, 102, 229. Adding 1000 and -2000 gives
        // 1229, -771. Adding 100000 gives 99229, and the second frame's -50000 gives 49229, the
        // last-sample constant.
        var payload = Frames(
            new (int, uint)[] { (0, 100), (0, 49229), (1, Bytes(0, 5, -3, 127)), (2, Halves(1000, -2000)), (3, 100000) },
            new (int, uint)[] { (3, unchecked((uint)-50000)) });

        Assert.True(MiniSeedParser.TryParse(Record(10, payload, 8), out var r, out var error), error);

        Assert.Equal(new[] { 100, 105, 102, 229, 1229, -771, 99229, 49229 }, r!.Samples);
    }

    [Theory]
    [InlineData(false, false, 3)]
    [InlineData(true, true, 1)]
    [InlineData(true, false, 3)] // little-endian header, big-endian payload words
    public void HeaderByteOrderComesFromTheYear_PayloadOrderFromBlockette1000(bool headerLE, bool wordLE, int encoding)
    {
        var samples = new[] { -2, 300, -4000, 32000 };
        // Encoding 1 takes 16-bit samples and 3 takes 32-bit ones. Values such as -2, 300 and
        // -4000 read differently when their bytes are swapped.
        var record = Record((byte)encoding, Ints(encoding == 1 ? 2 : 4, wordLE, samples), samples.Length, headerLE, wordLE);

        // Year 2024 is 0x07E8, which becomes 0xE807 = 59399 in the wrong order. The test name
        // relies on this to tell the header order.
        Assert.True(MiniSeedParser.TryParse(record, out var r, out var error), error);

        Assert.Equal(samples, r!.Samples);
        Assert.Equal(Start, r.StartTimeEpoch, 4);
        Assert.Equal(100, r.SampleRate);
    }

    [Theory]
    [InlineData(100, 1, 100)]
    [InlineData(20, -2, 10)]
    [InlineData(-10, 1, 0.1)]
    [InlineData(-10, -2, 0.05)]
    public void SampleRateFromFactorAndMultiplier(int factor, int multiplier, double rate)
    {
        // Traced: 20 and -2 give 20 / 2 = 10, -10 and 1 give 1 / 10 = 0.1, and -10 and -2 give 1 /
        // (10 × 2) = 0.05.
        Assert.True(MiniSeedParser.TryParse(Record(3, Ints(4, false, 1, 2), 2, factor: (short)factor, multiplier: (short)multiplier), out var r, out _));

        Assert.Equal(rate, r!.SampleRate, 9);
    }

    [Fact]
    public void StartTimeKeepsTheTenthOfAMillisecond()
    {
        // frac 1234 is 0.1234 s against Start's 0.123 s, so the start must move by 0.0004 s.
        Assert.True(MiniSeedParser.TryParse(Record(3, Ints(4, false, 1), 1, frac: 1234), out var r, out _));

        Assert.Equal(Start + 0.0004, r!.StartTimeEpoch, 5);
    }

    [Fact]
    public void TryParse_RejectsShortBadIndicatorAndUnknownEncoding()
    {
        var badIndicator = Record(3, Ints(4, false, 1), 1);
        badIndicator[6] = (byte)'X';

        // 47 bytes is one short of the 48-byte fixed header. The other two cases change the D
        // quality byte to X and use encoding 99.
        Assert.False(MiniSeedParser.TryParse(new byte[47], out var r1, out var e1));
        Assert.False(MiniSeedParser.TryParse(badIndicator, out var r2, out var e2));
        Assert.False(MiniSeedParser.TryParse(Record(99, Ints(4, false, 1), 1), out var r3, out var e3));
        Assert.All(new[] { r1, r2, r3 }, Assert.Null);
        Assert.All(new[] { e1, e2, e3 }, e => Assert.False(string.IsNullOrEmpty(e)));
    }

    [Fact]
    public void CombineToTrace2Pack_SortsDropsOverlapAndClipsToTheWindow()
    {
        // 10 Hz: a covers 1000.0–1004.9 (values 0..49), b covers 1004.5–1009.9 (values 1000..1054),
        // overlapping a by five samples.
        var a = new MiniSeedRecord { StartTimeEpoch = 1000, SampleRate = 10, Samples = Enumerable.Range(0, 50).ToArray() };
        var b = new MiniSeedRecord { StartTimeEpoch = 1004.5, SampleRate = 10, Samples = Enumerable.Range(1000, 55).ToArray() };
        var scnl = new EarthwormSCNL { StationName = "MKL", ChannelCode = "SHZ", NetworkCode = "VG", LocationCode = "" };

        // The records are passed as b then a, so they must be sorted before joining. Record a
        // gives values 20..49 (1002.0–1004.9). Record b's first five samples overlap a and are
        // dropped, and its values 1005..1035 cover 1005.0–1008.0: 30 + 31 = 61 samples.
        var pack = MiniSeedRecord.CombineToTrace2Pack(new[] { b, a }, scnl, 1002, 1008);

        Assert.Equal(Enumerable.Range(20, 30).Concat(Enumerable.Range(1005, 31)), pack!.data);
        Assert.Equal((61, 10.0), (pack.header.nsamp, pack.header.samprate));
        Assert.Equal(1002, pack.header.starttime, 6);
        Assert.Equal(1008, pack.header.endtime, 6);
        Assert.Equal(("MKL", "--"), (Trace2Parser.StaString(pack.header), Trace2Parser.LocString(pack.header)));
        // A window that no record reaches gives null.
        Assert.Null(MiniSeedRecord.CombineToTrace2Pack(new[] { a, b }, scnl, 2000, 2060));
    }
}
