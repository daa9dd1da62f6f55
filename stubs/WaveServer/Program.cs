// WaveServer: a stand-in for an Earthworm wave_serverV and a SEEDLink server, for running BelriFen
// on a machine that has neither. It answers only the requests BelriFen's clients send (see
// shared/servers.md): MENU, MENUSCNL and GETSCNLRAW on one port; HELLO, INFO STREAMS, STATION,
// SELECT, TIME, DATA and END on the other. Every sample is computed from the channel's command-line
// signal and the absolute time asked for, so the same time always gives the same sample. The tank
// runs from a start fixed when the server starts (--tank-hours before it, 24 by default) up to the
// wall clock; later data does not exist yet.
//
//   dotnet run --project stubs/WaveServer -- --channel ABC:EHZ:VG:00:2.0:1000 \
//       --channel DEF:SHZ:VG:--:1.5:800 --rate 50 [--wsv-port 16022] [--seedlink-port 18000]
//       [--tank-hours 24] [--quiet]
//
// Channel: STA:CHA:NET:LOC:FREQ_HZ:AMPLITUDE_COUNTS, LOC "--" (or empty) for a blank location.
// Sample i of a channel (time t = i / rate, epoch seconds) is
//   round(A * sin(2π f t) + A/4 * sin(2π 2f t)).
using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace WaveServerStandIn;

/// <summary>One served channel. Loc is "--" when blank.</summary>
public sealed record Channel(int Pin, string Sta, string Cha, string Net, string Loc, double Freq, double Amp)
{
    public string Scnl => $"{Sta}.{Cha}.{Net}.{Loc}";
}

/// <summary>The tank: channels, sample rate, start second; its end follows the wall clock.</summary>
public sealed class Tank
{
    public required List<Channel> Channels { get; init; }
    public required int Rate { get; init; }
    /// <summary>
    /// A wave_serverV tank is a fixed-size ring whose oldest data is overwritten. Here the start
    /// never moves, so the served span keeps growing for as long as the server runs.
    /// </summary>
    public required long StartSec { get; init; }

    public static double Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;

    /// <summary>Last whole second whose 1-second message is complete.</summary>
    public long LastCompleteSecond => (long)Math.Floor(Now) - 1;

    /// <summary>Time of the last sample held in whole-second messages.</summary>
    public double EndTime => LastCompleteSecond + (Rate - 1) / (double)Rate;

    /// <summary>Exclusive upper sample index that exists now (sample i exists once i / rate &lt;= now).</summary>
    public long AvailableIndex => (long)Math.Floor(Now * Rate) + 1;

    public long StartIndex => StartSec * Rate;

    /// <summary>
    /// Samples are computed on demand for any index, so this tank never has gaps, which a real
    /// wave_serverV tank can have.
    /// </summary>
    public int Sample(Channel c, long i)
    {
        double cycles = c.Freq * i / Rate;
        double v = c.Amp * Math.Sin(2 * Math.PI * Frac(cycles)) + c.Amp / 4 * Math.Sin(2 * Math.PI * Frac(2 * cycles));
        return (int)Math.Round(v);
    }

    static double Frac(double x) => x - Math.Floor(x);

    public Channel? Find(string sta, string cha, string net, string loc)
    {
        string l = NormLoc(loc);
        return Channels.FirstOrDefault(c => Eq(c.Sta, sta) && Eq(c.Cha, cha) && Eq(c.Net, net) && Eq(c.Loc, l));
    }

    public static string NormLoc(string loc) => string.IsNullOrWhiteSpace(loc) || loc.Trim() == "--" ? "--" : loc.Trim();
    public static bool Eq(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}

public static class Program
{
    public static bool Quiet;
    static readonly object LogLock = new();

    public static void Log(string msg)
    {
        lock (LogLock) Console.WriteLine($"{DateTime.UtcNow:HH:mm:ss.fff} {msg}");
    }

    public static void LogRequest(string msg)
    {
        if (!Quiet) Log(msg);
    }

    const string Usage =
        "usage: WaveServer --channel STA:CHA:NET:LOC:FREQ_HZ:AMPLITUDE [--channel ...] [--rate 100]\n" +
        "                  [--wsv-port 16022] [--seedlink-port 18000] [--tank-hours 24] [--quiet]";

    public static async Task<int> Main(string[] args)
    {
        int wsvPort = 16022, slPort = 18000, rate = 100;
        double tankHours = 24;
        var specs = new List<string>();
        try
        {
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                string Next() => i + 1 < args.Length ? args[++i] : throw new ArgumentException($"{a} needs a value");
                switch (a)
                {
                    case "--wsv-port": wsvPort = int.Parse(Next(), CultureInfo.InvariantCulture); break;
                    case "--seedlink-port": slPort = int.Parse(Next(), CultureInfo.InvariantCulture); break;
                    case "--rate": rate = int.Parse(Next(), CultureInfo.InvariantCulture); break;
                    case "--tank-hours": tankHours = double.Parse(Next(), CultureInfo.InvariantCulture); break;
                    case "--channel": specs.Add(Next()); break;
                    case "--quiet": Quiet = true; break;
                    case "-h": case "--help": Console.WriteLine(Usage); return 0;
                    default: throw new ArgumentException($"unknown argument '{a}'");
                }
            }
            if (specs.Count == 0) throw new ArgumentException("at least one --channel is needed");
            if (rate < 1 || rate > 1000) throw new ArgumentException("--rate must be a whole number of Hz, 1..1000");
            if (tankHours <= 0) throw new ArgumentException("--tank-hours must be positive");
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException or OverflowException)
        {
            Console.Error.WriteLine("error: " + ex.Message);
            Console.Error.WriteLine(Usage);
            return 2;
        }

        var channels = new List<Channel>();
        foreach (var spec in specs)
        {
            var p = spec.Split(':');
            string loc = p.Length == 6 ? Tank.NormLoc(p[3]) : "";
            if (p.Length != 6 || p[0].Length is < 1 or > 5 || p[1].Length is < 1 or > 3 || p[2].Length is < 1 or > 2
                || (loc != "--" && loc.Length > 2)
                || !double.TryParse(p[4], NumberStyles.Float, CultureInfo.InvariantCulture, out double f) || !double.IsFinite(f) || f < 0
                || !double.TryParse(p[5], NumberStyles.Float, CultureInfo.InvariantCulture, out double amp) || !double.IsFinite(amp) || Math.Abs(amp) > 1e9)
            {
                Console.Error.WriteLine($"error: bad --channel '{spec}' (STA(<=5):CHA(<=3):NET(<=2):LOC(<=2 or --):FREQ_HZ:AMPLITUDE)");
                return 2;
            }
            var ch = new Channel(channels.Count + 1, p[0], p[1], p[2], loc, f, amp);
            if (channels.Any(c => Tank.Eq(c.Scnl, ch.Scnl))) { Console.Error.WriteLine($"error: duplicate channel {ch.Scnl}"); return 2; }
            channels.Add(ch);
        }

        var tank = new Tank
        {
            Channels = channels,
            Rate = rate,
            StartSec = (long)Math.Floor(Tank.Now - tankHours * 3600),
        };

        TcpListener wsv, sl;
        try
        {
            wsv = new TcpListener(IPAddress.Loopback, wsvPort);
            sl = new TcpListener(IPAddress.Loopback, slPort);
            wsv.Start();
            sl.Start();
        }
        catch (SocketException ex)
        {
            Console.Error.WriteLine($"error: cannot listen: {ex.Message}");
            return 1;
        }

        Log($"WaveServer stand-in: wave_serverV on 127.0.0.1:{wsvPort}, SEEDLink on 127.0.0.1:{slPort}, {rate} Hz, " +
            $"tank from {DateTimeOffset.FromUnixTimeSeconds(tank.StartSec):yyyy-MM-dd HH:mm:ss}Z, channels: " +
            string.Join(", ", channels.Select(c => $"{c.Scnl} ({c.Freq.ToString(CultureInfo.InvariantCulture)} Hz, {c.Amp.ToString(CultureInfo.InvariantCulture)})")));

        await Task.WhenAll(
            AcceptLoop(wsv, "wsv", (c, tag) => new WaveServerV(tank, tag).HandleAsync(c)),
            AcceptLoop(sl, "seedlink", (c, tag) => new SeedLinkServer(tank, tag).HandleAsync(c)));
        return 0;
    }

    static async Task AcceptLoop(TcpListener listener, string kind, Func<TcpClient, string, Task> handler)
    {
        int n = 0;
        while (true)
        {
            TcpClient client = await listener.AcceptTcpClientAsync();
            string tag = $"{kind}#{++n}";
            client.NoDelay = true;
            _ = Task.Run(async () =>
            {
                LogRequest($"{tag} connected");
                try { await handler(client, tag); }
                catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException or OperationCanceledException) { }
                catch (Exception ex) { Log($"{tag} error: {ex.Message}"); }
                finally { client.Dispose(); }
                LogRequest($"{tag} closed");
            });
        }
    }

    /// <summary>Parses an epoch-seconds token ("1700000000", "1700000000.5", "1.7E+09").</summary>
    public static bool TryEpoch(string s, out double v) =>
        double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) && double.IsFinite(v);

    public static string F6(double v) => v.ToString("F6", CultureInfo.InvariantCulture);
}

/// <summary>
/// wave_serverV requests on one connection, answered in order: MENU, MENUSCNL, GETSCNLRAW. The
/// connection stays open until the client closes it; nothing is sent unasked.
/// </summary>
public sealed class WaveServerV(Tank tank, string tag)
{
    const string DataType = "i4";

    public async Task HandleAsync(TcpClient client)
    {
        var ns = client.GetStream();
        using var reader = new StreamReader(ns, Encoding.ASCII, false, 4096, leaveOpen: true);
        string? line;
        while ((line = await reader.ReadLineAsync()) != null)
        {
            var tok = line.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (tok.Length == 0) continue;
            string cmd = tok[0].TrimEnd(':').ToUpperInvariant();
            var a = tok.Skip(1).ToArray();
            switch (cmd)
            {
                case "MENU": await Menu(ns, a); break;
                case "MENUSCNL": await MenuScnl(ns, a); break;
                case "GETSCNLRAW": await GetScnlRaw(ns, a); break;
                // Other wave_serverV requests, such as MENUPIN, MENUSCN, GETPIN, GETSCN or
                // GETSCNL, get no reply at all here; wave_serverV answers them.
                default: Program.LogRequest($"{tag} ignored request '{Trunc(line)}'"); break;
            }
        }
    }

    static string Trunc(string s) => s.Length > 80 ? s[..80] + "..." : s;

    static Task Send(NetworkStream ns, string text) => ns.WriteAsync(Encoding.ASCII.GetBytes(text)).AsTask();

    string MenuEntry(Channel c) =>
        $"{c.Pin} {c.Sta} {c.Cha} {c.Net} {c.Loc} {Program.F6(tank.StartSec)} {Program.F6(tank.EndTime)} {DataType}";

    async Task Menu(NetworkStream ns, string[] a)
    {
        string id = a.Length > 0 ? a[0] : "0";
        Program.LogRequest($"{tag} MENU {id} -> {tank.Channels.Count} channels");
        await Send(ns, id + " " + string.Join(" ", tank.Channels.Select(MenuEntry)) + "\n");
    }

    /// <summary>Splits "ID STA CHA NET [LOC] rest..."; a missing (blank) location reads as "--".</summary>
    static bool SplitScnl(string[] a, int trailing, out string id, out string sta, out string cha, out string net, out string loc, out string[] rest)
    {
        id = sta = cha = net = loc = ""; rest = [];
        if (a.Length < 4 + trailing) return false;
        bool hasLoc = a.Length >= 5 + trailing;
        id = a[0]; sta = a[1]; cha = a[2]; net = a[3];
        loc = hasLoc ? Tank.NormLoc(a[4]) : "--";
        rest = a.Skip(hasLoc ? 5 : 4).ToArray();
        return true;
    }

    async Task MenuScnl(NetworkStream ns, string[] a)
    {
        if (!SplitScnl(a, 0, out var id, out var sta, out var cha, out var net, out var loc, out _))
        {
            Program.LogRequest($"{tag} MENUSCNL with too few fields, ignored");
            return;
        }
        var c = tank.Find(sta, cha, net, loc);
        Program.LogRequest($"{tag} MENUSCNL {id} {sta}.{cha}.{net}.{loc} -> {(c == null ? "FN" : "ok")}");
        await Send(ns, c == null ? $"{id} 0 {sta} {cha} {net} {loc} FN\n" : $"{id} {MenuEntry(c)}\n");
    }

    async Task GetScnlRaw(NetworkStream ns, string[] a)
    {
        if (!SplitScnl(a, 2, out var id, out var sta, out var cha, out var net, out var loc, out var rest))
        {
            Program.LogRequest($"{tag} GETSCNLRAW with too few fields, ignored");
            return;
        }
        var c = tank.Find(sta, cha, net, loc);
        string head = $"{id} {c?.Pin ?? 0} {sta} {cha} {net} {loc}";
        if (c == null)
        {
            Program.LogRequest($"{tag} GETSCNLRAW {id} {sta}.{cha}.{net}.{loc} -> FN");
            await Send(ns, head + " FN\n");
            return;
        }
        if (!Program.TryEpoch(rest[0], out double t1) || !Program.TryEpoch(rest[1], out double t2) || t2 < t1)
        {
            Program.LogRequest($"{tag} GETSCNLRAW {id} {c.Scnl} bad window -> FG");
            // This stub sends FG for an unreadable or reversed window. In wave_serverV, FG reports
            // a request that falls wholly in a gap, which cannot happen in this gapless tank.
            await Send(ns, $"{head} FG {DataType}\n");
            return;
        }
        long lastSec = tank.LastCompleteSecond;
        double tankEnd = tank.EndTime;
        if (t2 < tank.StartSec)
        {
            Program.LogRequest($"{tag} GETSCNLRAW {id} {c.Scnl} {Program.F6(t1)}..{Program.F6(t2)} -> FL");
            await Send(ns, $"{head} FL {DataType} {Program.F6(tank.StartSec)}\n");
            return;
        }
        if (t1 > tankEnd)
        {
            Program.LogRequest($"{tag} GETSCNLRAW {id} {c.Scnl} {Program.F6(t1)}..{Program.F6(t2)} -> FR");
            await Send(ns, $"{head} FR {DataType} {Program.F6(tankEnd)}\n");
            return;
        }

        int rate = tank.Rate;
        int msgBytes = 64 + 4 * rate;
        long s0 = Math.Max((long)Math.Floor(t1), tank.StartSec);
        long s1 = Math.Min((long)Math.Floor(t2), lastSec);
        s1 = Math.Min(s1, s0 + int.MaxValue / msgBytes - 1); // byte count must fit an int
        long count = s1 - s0 + 1;
        long nbytes = count * msgBytes;
        Program.LogRequest($"{tag} GETSCNLRAW {id} {c.Scnl} {Program.F6(t1)}..{Program.F6(t2)} -> F {count} s, {nbytes} bytes");
        await Send(ns, $"{head} F {DataType} {Program.F6(s0)} {Program.F6(s1 + (rate - 1) / (double)rate)} {nbytes}\n");

        const int perChunk = 64;
        var buf = new byte[perChunk * msgBytes];
        // Every reply is cut into one-second TRACE2 messages that start on whole seconds.
        // wave_serverV instead returns the packets as they were stored, with whatever length and
        // start time the source gave them.
        for (long s = s0; s <= s1;)
        {
            int k = 0;
            for (; k < perChunk && s <= s1; k++, s++)
                WriteTrace2(buf.AsSpan(k * msgBytes, msgBytes), c, s);
            await ns.WriteAsync(buf.AsMemory(0, k * msgBytes));
        }
    }

    /// <summary>One TRACE2 message (64-byte header + rate samples, little-endian "i4") for second s.</summary>
    void WriteTrace2(Span<byte> m, Channel c, long s)
    {
        int rate = tank.Rate;
        m[..64].Clear();
        BinaryPrimitives.WriteInt32LittleEndian(m[0..], c.Pin);
        BinaryPrimitives.WriteInt32LittleEndian(m[4..], rate);
        BinaryPrimitives.WriteDoubleLittleEndian(m[8..], s);
        BinaryPrimitives.WriteDoubleLittleEndian(m[16..], s + (rate - 1) / (double)rate);
        BinaryPrimitives.WriteDoubleLittleEndian(m[24..], rate);
        Encoding.ASCII.GetBytes(c.Sta, m.Slice(32, 6));
        Encoding.ASCII.GetBytes(c.Net, m.Slice(39, 8));
        Encoding.ASCII.GetBytes(c.Cha, m.Slice(48, 3));
        Encoding.ASCII.GetBytes(c.Loc, m.Slice(52, 2));
        m[55] = (byte)'2'; m[56] = (byte)'0';
        m[57] = (byte)'i'; m[58] = (byte)'4';
        long i0 = s * rate;
        for (int k = 0; k < rate; k++)
            BinaryPrimitives.WriteInt32LittleEndian(m[(64 + 4 * k)..], tank.Sample(c, i0 + k));
    }
}
