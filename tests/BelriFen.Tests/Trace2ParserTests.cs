/*
 * Builds TRACE2 messages byte by byte and checks the parser. It must read back-to-back messages,
 * take byte order and sample width from the datatype, and join messages under one header. It must
 * also keep only complete messages and give null with a log line for mixed rates, a short buffer
 * or a broken sample count.
 */
using System.Buffers.Binary;
using System.Text;
using BelriFen.Model;

namespace BelriFen.Tests;

public class Trace2ParserTests
{
    /// <summary>
    /// One TRACE2 message as a wave_serverV sends it: 'i…' little-endian, 's…' big-endian (header
    /// numbers and samples alike), the last datatype character giving the sample width.
    /// </summary>
    internal static byte[] Message(string datatype, double start, double rate, int[] samples,
                                   string sta = "MKL", string loc = "--", int pin = 7)
    {
        bool le = datatype[0] == 'i';
        int width = datatype[datatype.Length - 1] - '0';
        // A 64-byte header is followed by the samples, and the width is the datatype's last digit,
        // so "i2" gives two bytes each.
        var b = new byte[64 + samples.Length * width];
        void I32(int off, int v) { if (le) BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(off), v); else BinaryPrimitives.WriteInt32BigEndian(b.AsSpan(off), v); }
        void I16(int off, int v) { if (le) BinaryPrimitives.WriteInt16LittleEndian(b.AsSpan(off), (short)v); else BinaryPrimitives.WriteInt16BigEndian(b.AsSpan(off), (short)v); }
        void F64(int off, double v)
        {
            long bits = BitConverter.DoubleToInt64Bits(v);
            if (le) BinaryPrimitives.WriteInt64LittleEndian(b.AsSpan(off), bits); else BinaryPrimitives.WriteInt64BigEndian(b.AsSpan(off), bits);
        }
        // The header holds the pin at 0, the sample count at 4, and the start, end and rate as
        // doubles at 8, 16 and 24.
        I32(0, pin);
        I32(4, samples.Length);
        F64(8, start);
        // The end is the last sample's time: three samples at 100 Hz from 1700000000 end at
        // 1700000000.02.
        F64(16, start + (samples.Length - 1) / rate);
        F64(24, rate);
        // Station goes at 32, network at 39, channel at 48, location at 52, version at 55 and
        // datatype at 57. Shorter text leaves the zeroed bytes after it as padding.
        Encoding.ASCII.GetBytes(sta).CopyTo(b, 32);
        Encoding.ASCII.GetBytes("VG").CopyTo(b, 39);
        Encoding.ASCII.GetBytes("SHZ").CopyTo(b, 48);
        Encoding.ASCII.GetBytes(loc).CopyTo(b, 52);
        Encoding.ASCII.GetBytes("20").CopyTo(b, 55);
        Encoding.ASCII.GetBytes(datatype).CopyTo(b, 57);
        for (int i = 0; i < samples.Length; i++)
        {
            if (width == 4) I32(64 + 4 * i, samples[i]); else I16(64 + 2 * i, samples[i]);
        }
        return b;
    }

    internal static byte[] Concat(params byte[][] parts) => parts.SelectMany(p => p).ToArray();

    [Fact]
    public void ParsePackets_ReadsBackToBackMessages()
    {
        var payload = Concat(Message("i4", 1700000000, 100, new[] { 1, -2, 300000 }),
                             Message("s2", 1700000001, 100, new[] { -32768, 5 }, sta: "LEKR", loc: "00"));

        var packs = Trace2Parser.ParsePackets(payload);

        Assert.Equal(2, packs.Count);
        var h = packs[0].header;
        // The payload mixes i4 and s2, so each message must be read by its own datatype.
        Assert.Equal(new[] { 1, -2, 300000 }, packs[0].data);
        Assert.Equal(("MKL", "SHZ", "VG", "--"), (Trace2Parser.StaString(h), Trace2Parser.ChanString(h), Trace2Parser.NetString(h), Trace2Parser.LocString(h)));
        Assert.Equal((3, 1700000000.0, 100.0), (h.nsamp, h.starttime, h.samprate));
        Assert.Equal(1700000000.02, h.endtime, 6);
        Assert.Equal(new[] { -32768, 5 }, packs[1].data);
        Assert.Equal(("LEKR", "00", 1700000001.0), (Trace2Parser.StaString(packs[1].header), Trace2Parser.LocString(packs[1].header), packs[1].header.starttime));
    }

    [Theory]
    [InlineData("i4")]
    [InlineData("s4")]
    [InlineData("i2")]
    [InlineData("s2")]
    public void ByteOrderAndSampleWidthFollowTheDatatype(string datatype)
    {
        // 258 is 0x0102 and reads as 0x0201 = 513 in the wrong order. All three values fit in 16
        // bits.
        var samples = new[] { -1, 258, -30000 };

        var pack = Assert.Single(Trace2Parser.ParsePackets(Message(datatype, 1700000000.5, 50, samples)));

        Assert.Equal(samples, pack.data);
        Assert.Equal((7, 1700000000.5, 50.0), (pack.header.pinno, pack.header.starttime, pack.header.samprate));
        // ParsePayload must give the same samples as ParsePackets for a single message.
        Assert.Equal(samples, Trace2Parser.ParsePayload(Message(datatype, 1700000000.5, 50, samples)).data);
    }

    [Fact]
    public void ParsePayload_JoinsMessagesUnderTheFirstHeader()
    {
        var payload = Concat(Message("s4", 1000, 100, new[] { 1, 2 }), Message("s4", 1000.02, 100, new[] { 3, 4 }));

        // The start comes from the first message and the end from the last: 1000.02 + 1 / 100 =
        // 1000.03.
        var pack = Trace2Parser.ParsePayload(payload);

        Assert.Equal(new[] { 1, 2, 3, 4 }, pack.data);
        Assert.Equal(1000, pack.header.starttime);
        Assert.Equal(1000.03, pack.header.endtime, 6);
    }

    [Fact]
    public void TruncatedTail_KeepsTheCompleteMessages()
    {
        var second = Message("i4", 1000.02, 100, new[] { 3, 4 });
        // The second message loses its final byte, so only the first is read.
        var payload = Concat(Message("i4", 1000, 100, new[] { 1, 2 }), second.Take(second.Length - 1).ToArray());

        Assert.Equal(new[] { 1, 2 }, Assert.Single(Trace2Parser.ParsePackets(payload)).data);
        Assert.Equal(new[] { 1, 2 }, Trace2Parser.ParsePayload(payload).data);
    }

    [Fact]
    public void ParsePayload_LogsAndReturnsNullForMixedRatesOrNoMessage()
    {
        var log = new List<string>();
        var mixed = Concat(Message("i4", 1000, 100, new[] { 1 }), Message("i4", 1000.01, 50, new[] { 2 }));

        // Each case logs one line: 100 Hz followed by 50 Hz, and 63 bytes, one short of a header.
        Assert.Null(Trace2Parser.ParsePayload(mixed, log.Add));
        Assert.Null(Trace2Parser.ParsePayload(new byte[63], log.Add));
        Assert.Equal(2, log.Count);
    }

    [Theory]
    [InlineData(-1)]
    [InlineData(0x40000001)] // times 4 bytes wraps to 4
    public void ParsePayload_EndsAtAMessageWithAnImpossibleSampleCount(int nsamp)
    {
        var bad = Message("i4", 1000.02, 100, new[] { 3 });
        // Offset 4 is the sample count, written little-endian to match i4. The message before it
        // must still be returned.
        BinaryPrimitives.WriteInt32LittleEndian(bad.AsSpan(4), nsamp);

        Assert.Equal(new[] { 1, 2 }, Trace2Parser.ParsePayload(Concat(Message("i4", 1000, 100, new[] { 1, 2 }), bad)).data);
    }
}
