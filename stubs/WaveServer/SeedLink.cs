/*
 * Serves SeedLink v3 over one TCP connection from a Tank's channels. Handshake lines build station
 * selections, and END turns them into one feed per channel. A loop then writes ready records,
 * oldest first, until BYE, a disconnect, or the end of every bounded window.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Net.Sockets;
using System.Text;

namespace WaveServerStandIn;

/// <summary>
/// SEEDLink requests on one connection: HELLO, INFO STREAMS, then STATION/SELECT/TIME/DATA (one
/// OK/ERROR line each) and END, after which "SL" + 6 hex digits + 512-byte miniSEED records follow.
/// A station whose TIME has an end gets the records up to that end (or the present), after which the
/// connection closes when every station asked is bounded; otherwise records stream live.
/// </summary>
public sealed class SeedLinkServer(Tank tank, string tag)
{
    const int RecLen = 512, PktLen = 520, DataOffset = 64, MaxSamples = (RecLen - DataOffset) / 4; // 112
    const double PartialAfterSeconds = 3.0; // live: a short record goes out once its first sample is this old

    sealed class StationSel
    {
        public required string Sta;
        public required string? Net;
        public readonly List<string> Selectors = [];
        public double? Begin, End;
    }

    sealed class Feed
    {
        public required Channel Ch;
        public long Cursor;   // next sample index to send
        public long? EndExcl; // bounded: stop before this sample index
    }

    int seq; // packet sequence number on this connection
    int Rate => tank.Rate;

    public async Task HandleAsync(TcpClient client)
    {
        var ns = client.GetStream();
        using var reader = new StreamReader(ns, Encoding.ASCII, false, 1024, leaveOpen: true);
        var stations = new List<StationSel>();
        StationSel? cur = null;
        string? line;
        while ((line = await reader.ReadLineAsync()) != null)
        {
            var t = line.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (t.Length == 0) continue;
            bool ok;
            switch (t[0].ToUpperInvariant())
            {
                case "HELLO":
                    Program.LogRequest($"{tag} HELLO");
                    await Send(ns, "SeedLink v3.1 (BelriFen stand-in) :: SLPROTO:3.1\r\nBelriFen WaveServer stand-in\r\n");
                    continue;
                case "INFO":
                    if (t.Length > 1 && Tank.Eq(t[1], "STREAMS")) { await SendInfoStreams(ns); continue; }
                    // Only INFO STREAMS is answered in this stub; other levels such as ID or
                    // STATIONS get ERROR, whereas a SeedLink server answers them.
                    ok = false;
                    break;
                case "STATION":
                {
                    string sta = t.Length > 1 ? t[1] : "";
                    string? net = t.Length > 2 ? t[2] : null;
                    var sel = new StationSel { Sta = sta, Net = net };
                    ok = ChannelsOf(sel).Any();
                    cur = ok ? sel : null;
                    if (ok) stations.Add(sel);
                    break;
                }
                case "SELECT":
                    ok = cur != null && t.Length == 2 && ChannelsOf(cur).Any(c => Matches(t[1], c));
                    if (ok) cur!.Selectors.Add(t[1]);
                    break;
                case "TIME":
                {
                    double b = 0, e = 0;
                    ok = cur != null && t.Length is 2 or 3 && TryTime(t[1], out b) && (t.Length == 2 || TryTime(t[2], out e));
                    if (ok) { cur!.Begin = b; cur.End = t.Length == 3 ? e : null; }
                    break;
                }
                // A SeedLink server accepts an optional packet sequence number (and time) after
                // DATA and resumes from it. This stub ignores any argument, and because it clears
                // the window it always starts at the present.
                case "DATA":
                    ok = cur != null;
                    if (ok) { cur!.Begin = null; cur.End = null; }
                    break;
                case "END":
                    await StreamAsync(client, ns, reader, stations);
                    return;
                case "BYE":
                    return;
                // FETCH, which a SeedLink server accepts like DATA, lands here and gets ERROR in
                // this stub.
                default:
                    ok = false;
                    break;
            }
            Program.LogRequest($"{tag} {line.Trim()} -> {(ok ? "OK" : "ERROR")}");
            await Send(ns, ok ? "OK\r\n" : "ERROR\r\n");
        }
    }

    static Task Send(NetworkStream ns, string text) => ns.WriteAsync(Encoding.ASCII.GetBytes(text)).AsTask();

    IEnumerable<Channel> ChannelsOf(StationSel s) =>
        tank.Channels.Where(c => Tank.Eq(c.Sta, s.Sta) && (s.Net == null || Tank.Eq(c.Net, s.Net)));

    /// <summary>Selector "CCC" (any location) or "LLCCC", '?' a wildcard, an optional ".T" suffix ignored.</summary>
    static bool Matches(string selector, Channel c)
    {
        string s = selector.Split('.')[0];
        string loc = c.Loc == "--" ? "  " : c.Loc.PadRight(2);
        if (s.Length == 3) return Wild(s, c.Cha.PadRight(3));
        if (s.Length != 5) return false;
        string sl = s[..2] == "--" ? "  " : s[..2];
        return Wild(sl, loc) && Wild(s[2..], c.Cha.PadRight(3));
    }

    static bool Wild(string pattern, string value) =>
        pattern.Length == value.Length && pattern.Zip(value).All(p => p.First == '?' || char.ToUpperInvariant(p.First) == char.ToUpperInvariant(p.Second));

    /// <summary>"y,M,d,H,m,s" (UTC) to epoch seconds.</summary>
    static bool TryTime(string s, out double epoch)
    {
        epoch = 0;
        var p = s.Split(',');
        if (p.Length != 6) return false;
        var n = new int[5];
        for (int i = 0; i < 5; i++)
            if (!int.TryParse(p[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out n[i])) return false;
        if (!double.TryParse(p[5], NumberStyles.Float, CultureInfo.InvariantCulture, out double sec) || sec < 0 || sec >= 61) return false;
        try
        {
            var dt = new DateTime(n[0], n[1], n[2], n[3], n[4], 0, DateTimeKind.Utc);
            epoch = (dt - DateTime.UnixEpoch).TotalSeconds + sec;
            return true;
        }
        catch (ArgumentOutOfRangeException) { return false; }
    }

    static string SlTime(double epoch) =>
        DateTime.UnixEpoch.AddTicks((long)Math.Round(epoch * 10000) * 1000).ToString("yyyy'/'MM'/'dd HH':'mm':'ss'.'ffff", CultureInfo.InvariantCulture);

    /// <summary>The stream list as XML in 520-byte "SLINFO" packets, "SLINFO *" on all but the last.</summary>
    async Task SendInfoStreams(NetworkStream ns)
    {
        var sb = new StringBuilder();
        sb.Append("<?xml version=\"1.0\"?>\n<seedlink software=\"BelriFen WaveServer stand-in\" organization=\"stand-in\" started=\"")
          .Append(SlTime(tank.StartSec)).Append("\">\n");
        string begin = SlTime(tank.StartSec), end = SlTime((tank.AvailableIndex - 1) / (double)Rate);
        foreach (var g in tank.Channels.GroupBy(c => (c.Sta.ToUpperInvariant(), c.Net.ToUpperInvariant())))
        {
            // begin_seq and end_seq are always 000000 in this stub, while a SeedLink server
            // reports the sequence range it holds.
            sb.Append($" <station name=\"{g.First().Sta}\" network=\"{g.First().Net}\" description=\"stand-in\" begin_seq=\"000000\" end_seq=\"000000\" stream_check=\"enabled\">\n");
            foreach (var c in g)
                sb.Append($"  <stream location=\"{(c.Loc == "--" ? "" : c.Loc)}\" seedname=\"{c.Cha}\" type=\"D\" begin_time=\"{begin}\" end_time=\"{end}\"/>\n");
            sb.Append(" </station>\n");
        }
        sb.Append("</seedlink>\n");
        byte[] xml = Encoding.ASCII.GetBytes(sb.ToString());

        const int per = RecLen - DataOffset;
        int count = (xml.Length + per - 1) / per;
        var buf = new byte[count * PktLen];
        long nowTenthMs = (long)Math.Floor(Tank.Now * 10000);
        for (int p = 0; p < count; p++)
        {
            var pkt = buf.AsSpan(p * PktLen, PktLen);
            Encoding.ASCII.GetBytes(p < count - 1 ? "SLINFO *" : "SLINFO  ", pkt);
            int len = Math.Min(per, xml.Length - p * per);
            var rec = pkt[8..];
            WriteHeader(rec, 0, "INFO", "", "LOG", "", nowTenthMs, len, 0, 0, encoding: 0);
            xml.AsSpan(p * per, len).CopyTo(rec[DataOffset..]);
        }
        Program.LogRequest($"{tag} INFO STREAMS -> {tank.Channels.Count} streams, {count} packets");
        await ns.WriteAsync(buf);
    }

    async Task StreamAsync(TcpClient client, NetworkStream ns, StreamReader reader, List<StationSel> stations)
    {
        long avail = tank.AvailableIndex;
        var feeds = new List<Feed>();
        foreach (var sel in stations)
        {
            foreach (var c in ChannelsOf(sel).Where(c => sel.Selectors.Count == 0 || sel.Selectors.Any(s => Matches(s, c))))
            {
                if (feeds.Any(f => f.Ch == c)) continue;
                var feed = new Feed { Ch = c, Cursor = avail };
                if (sel.Begin is double b)
                {
                    long bi = (long)Math.Floor(b * Rate);
                    feed.Cursor = Math.Max(bi - Mod(bi), tank.StartIndex); // from the record holding the begin time
                    if (sel.End is double e)
                    {
                        long ei = (long)Math.Floor(e * Rate);
                        feed.EndExcl = Math.Min(ei - Mod(ei) + MaxSamples, avail); // through the record holding the end, or now
                    }
                }
                feeds.Add(feed);
            }
        }
        bool bounded = feeds.Count > 0 && feeds.All(f => f.EndExcl != null);
        Program.LogRequest($"{tag} END -> {feeds.Count} streams ({string.Join(", ", feeds.Select(f => f.Ch.Scnl))}), {(bounded ? "time window" : "live")}");

        Task<string?> readTask = reader.ReadLineAsync();
        int sent = 0;
        while (true)
        {
            if (readTask.IsCompleted)
            {
                string? l = await readTask;
                if (l == null || Tank.Eq(l.Trim(), "BYE")) break;
                readTask = reader.ReadLineAsync(); // anything else after END is ignored
                continue;
            }
            sent += await SendReadyAsync(ns, feeds);
            if (bounded && feeds.All(f => f.Cursor >= f.EndExcl))
            {
                client.Client.Shutdown(SocketShutdown.Send); // let the client read to the end, then close
                await Task.WhenAny(readTask, Task.Delay(5000));
                break;
            }
            await Task.WhenAny(readTask, Task.Delay(200));
        }
        Program.LogRequest($"{tag} stream ended after {sent} packets");
    }

    static long Mod(long i) => ((i % MaxSamples) + MaxSamples) % MaxSamples;

    /// <summary>
    /// Sends every record that is ready, oldest first: records end on a fixed grid of 112 samples;
    /// a shorter one goes out at a bounded stream's end or once its first sample is 3 s old.
    /// </summary>
    async Task<int> SendReadyAsync(NetworkStream ns, List<Feed> feeds)
    {
        const int batchPackets = 64;
        var buf = new byte[batchPackets * PktLen];
        int k = 0, total = 0;
        double now = Tank.Now;
        long avail = tank.AvailableIndex;
        while (true)
        {
            Feed? best = null;
            int bestN = 0;
            foreach (var f in feeds)
            {
                long limit = Math.Min(avail, f.EndExcl ?? long.MaxValue);
                if (f.Cursor >= limit) continue;
                long gridEnd = f.Cursor - Mod(f.Cursor) + MaxSamples;
                long stop = Math.Min(gridEnd, limit);
                bool ready = stop == gridEnd || stop == f.EndExcl || now - f.Cursor / (double)Rate >= PartialAfterSeconds;
                if (ready && (best == null || f.Cursor < best.Cursor)) { best = f; bestN = (int)(stop - f.Cursor); }
            }
            if (best == null) break;
            WritePacket(buf.AsSpan(k * PktLen, PktLen), best.Ch, best.Cursor, bestN);
            best.Cursor += bestN;
            total++;
            if (++k == batchPackets) { await ns.WriteAsync(buf); k = 0; }
        }
        if (k > 0) await ns.WriteAsync(buf.AsMemory(0, k * PktLen));
        return total;
    }

    /// <summary>"SL" + 6 hex digits of sequence + a big-endian INT32 miniSEED record of n samples from index i0.</summary>
    void WritePacket(Span<byte> pkt, Channel c, long i0, int n)
    {
        int s = seq++ & 0xFFFFFF;
        Encoding.ASCII.GetBytes("SL" + s.ToString("X6", CultureInfo.InvariantCulture), pkt);
        var rec = pkt[8..];
        long tenthMs = (i0 * 10000 + Rate / 2) / Rate;
        WriteHeader(rec, s, c.Sta, c.Loc, c.Cha, c.Net, tenthMs, n, (short)Rate, 1, encoding: 3);
        for (int k = 0; k < n; k++)
            BinaryPrimitives.WriteInt32BigEndian(rec[(DataOffset + 4 * k)..], tank.Sample(c, i0 + k));
    }

    /// <summary>
    /// Fixed header (big-endian, BTIME start, rate factor/multiplier, no time correction) plus
    /// blockette 1000 at 48 (encoding, big-endian word order, 2^9 = 512-byte record); data at 64.
    /// </summary>
    static void WriteHeader(Span<byte> r, int seqNo, string sta, string loc, string cha, string net,
        long tenthMs, int nsamp, short factor, short mult, byte encoding)
    {
        r[..RecLen].Clear();
        Encoding.ASCII.GetBytes((seqNo % 1000000).ToString("D6", CultureInfo.InvariantCulture), r);
        r[6] = (byte)'D';
        r[7] = (byte)' ';
        Pad(r.Slice(8, 5), sta);
        Pad(r.Slice(13, 2), loc == "--" ? "" : loc);
        Pad(r.Slice(15, 3), cha);
        Pad(r.Slice(18, 2), net);
        var t = DateTime.UnixEpoch.AddTicks(tenthMs * 1000);
        BinaryPrimitives.WriteUInt16BigEndian(r[20..], (ushort)t.Year);
        BinaryPrimitives.WriteUInt16BigEndian(r[22..], (ushort)t.DayOfYear);
        r[24] = (byte)t.Hour;
        r[25] = (byte)t.Minute;
        r[26] = (byte)t.Second;
        BinaryPrimitives.WriteUInt16BigEndian(r[28..], (ushort)(tenthMs % 10000));
        BinaryPrimitives.WriteUInt16BigEndian(r[30..], (ushort)nsamp);
        BinaryPrimitives.WriteInt16BigEndian(r[32..], factor);
        BinaryPrimitives.WriteInt16BigEndian(r[34..], mult);
        r[39] = 1; // one blockette follows
        BinaryPrimitives.WriteInt32BigEndian(r[40..], 0);
        BinaryPrimitives.WriteUInt16BigEndian(r[44..], DataOffset);
        BinaryPrimitives.WriteUInt16BigEndian(r[46..], 48);
        BinaryPrimitives.WriteUInt16BigEndian(r[48..], 1000);
        BinaryPrimitives.WriteUInt16BigEndian(r[50..], 0);
        r[52] = encoding;
        r[53] = 1; // big-endian
        r[54] = 9; // record length 2^9
    }

    static void Pad(Span<byte> field, string s)
    {
        field.Fill((byte)' ');
        Encoding.ASCII.GetBytes(s, field);
    }
}
