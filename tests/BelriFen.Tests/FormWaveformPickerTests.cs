using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using BelriFen;
using BelriFen.Model;
using BelriFen.Tests;

// MainForm reads and writes the settings files beside the test assembly, so tests that build
// one share a collection and do not run at the same time.
[Collection("MainForm")]
public class FormWaveformPickerTests
{
    private static EarthwormSCNL Scnl(string sta) =>
        new EarthwormSCNL { StationName = sta, ChannelCode = "SHZ", NetworkCode = "VG", LocationCode = "--" };

    [Fact]
    public void Fetch_PlotsEachCheckedStationFromTheMonitorBufferOrElseTheEarthwormServer()
    {
        var oldContext = SynchronizationContext.Current;
        // As on the program's UI thread: awaited fetches come back to the test thread.
        var context = new StationManagerFormTests.TestThreadContext();
        SynchronizationContext.SetSynchronizationContext(context);
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var requests = new ConcurrentQueue<string>();
        _ = ServeGetScnlRawAsync(listener, requests);
        try
        {
            var mainForm = new MainForm();
            var profile = mainForm.ApplicationSettings.ActiveProfile;
            profile.SourceType = "Earthworm Wave Server";
            profile.Host = "127.0.0.1";
            profile.Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            mainForm.StationSCNLList = new List<EarthwormSCNL> { Scnl("AAA"), Scnl("BBB"), Scnl("CCC") };
            var ui = mainForm.ApplicationSettings.FormPosition.WaveformPicker;
            ui.CheckedStations = "AAA:SHZ:VG:--;CCC:SHZ:VG:--";
            ui.RemoveBias = true;

            // The Waveform Monitor holds AAA for the whole window (and 10 s more at each end).
            double start = new DateTimeOffset(2024, 1, 15, 10, 30, 0, TimeSpan.Zero).ToUnixTimeSeconds();
            mainForm.WaveformPlotForm.InitializeWaveformPlots(new List<EarthwormSCNL> { Scnl("AAA") });
            mainForm.WaveformPlotForm.GetStationBuffer(Scnl("AAA"))!.AddSamples(start - 10, 100, Sine(32000));

            var picker = new FormWaveformPicker(mainForm);
            picker.Show();
            try
            {
                var bar = (ToolStrip)picker.Controls.Find("topToolbar", true)[0];
                bar.Items["txtStart"].Text = "2024-01-15 10:30:00";
                // Set again here: building the windows may install Mono's WinForms context.
                SynchronizationContext.SetSynchronizationContext(context);
                ((ToolStripButton)bar.Items["btnFetch"]).PerformClick();

                var plots = new[] { "AAA", "CCC" }.Select(s => (ScottPlot.FormsPlot)picker.Controls.Find($"plot_{s}:SHZ:VG:--", true)[0]).ToArray();
                var deadline = DateTime.UtcNow.AddSeconds(10);
                while (plots.Any(p => p.Plot.GetAxisLimits().YMax < 500) && DateTime.UtcNow < deadline)
                {
                    Application.DoEvents();
                    context.RunPosted();
                }

                // Only CCC goes to the server, for the 5-minute default window.
                Assert.Equal(new[] { "CCC" }, requests.Select(r => r.Split(' ')[2]));
                string window = string.Format(CultureInfo.InvariantCulture, " {0:F3} {1:F3}", start, start + 300);
                Assert.All(requests, r => Assert.EndsWith(window, r));
                foreach (var p in plots)
                {
                    // A 1000-count sine on a 5000-count bias: bias removed, Y fitted to it, X the window.
                    var limits = p.Plot.GetAxisLimits();
                    Assert.InRange(limits.YMax, 900, 1300);
                    Assert.InRange(limits.YMin, -1300, -900);
                    Assert.Equal(new DateTime(2024, 1, 15, 10, 30, 0).ToOADate(), limits.XMin, 9);
                    Assert.Equal(new DateTime(2024, 1, 15, 10, 35, 0).ToOADate(), limits.XMax, 9);
                }
                // SOH: the monitor's newest sample, or "--" for a station it does not hold.
                var list = (ListView)picker.Controls.Find("lvStations", true)[0];
                Assert.Equal(new[] { "2024-01-15 10:35:09", "--", "--" }, list.Items.Cast<ListViewItem>().Select(i => i.SubItems[1].Text));
            }
            finally
            {
                picker.Hide();
            }
        }
        finally
        {
            listener.Stop();
            SynchronizationContext.SetSynchronizationContext(oldContext);
        }
    }

    [Fact]
    public void CheckedStations_AreRestoredAndKeptForStationsThatStayAcrossReloadStations()
    {
        var mainForm = new MainForm();
        var ui = mainForm.ApplicationSettings.FormPosition.WaveformPicker;
        mainForm.StationSCNLList = new List<EarthwormSCNL> { Scnl("AAA"), Scnl("BBB"), Scnl("CCC") };
        ui.CheckedStations = "AAA:SHZ:VG:--;CCC:SHZ:VG:--";
        var picker = new FormWaveformPicker(mainForm);
        picker.SavePickerSettings();
        Assert.Equal("AAA:SHZ:VG:--;CCC:SHZ:VG:--", ui.CheckedStations);

        // From here the marks come from the window, not from the saved string.
        ui.CheckedStations = "";
        mainForm.StationSCNLList = new List<EarthwormSCNL> { Scnl("DDD"), Scnl("CCC") };
        picker.ReloadStations();
        picker.SavePickerSettings();

        Assert.Equal("CCC:SHZ:VG:--", ui.CheckedStations);
        Assert.Single(picker.Controls.Find("plot_CCC:SHZ:VG:--", true));
        Assert.Empty(picker.Controls.Find("plot_AAA:SHZ:VG:--", true));
        picker.Dispose();
    }

    /// <summary>
    /// 100 Hz samples of a 2 Hz, 1000-count sine on a 5000-count bias.
    /// </summary>
    private static int[] Sine(int count) =>
        Enumerable.Range(0, count).Select(i => 5000 + (int)Math.Round(1000 * Math.Sin(2 * Math.PI * i / 50))).ToArray();

    /// <summary>
    /// A wave_serverV that answers each GETSCNLRAW with whole 1-second TRACE2 messages of Sine.
    /// </summary>
    private static async Task ServeGetScnlRawAsync(TcpListener listener, ConcurrentQueue<string> requests)
    {
        while (true)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(); } catch { return; }
            _ = Task.Run(async () =>
            {
                using (client)
                {
                    var stream = client.GetStream();
                    var reader = new StreamReader(stream, Encoding.ASCII);
                    string? line;
                    while ((line = await reader.ReadLineAsync()) != null)
                    {
                        requests.Enqueue(line);
                        var tok = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        double start = double.Parse(tok[6], CultureInfo.InvariantCulture);
                        double end = double.Parse(tok[7], CultureInfo.InvariantCulture);
                        var messages = new List<byte[]>();
                        for (double t = Math.Floor(start); t < end; t++)
                        {
                            messages.Add(Trace2ParserTests.Message("i4", t, 100, Sine(100), sta: tok[2]));
                        }
                        byte[] payload = Trace2ParserTests.Concat(messages.ToArray());
                        byte[] head = Encoding.ASCII.GetBytes(
                            $"{tok[1]} 1 {tok[2]} {tok[3]} {tok[4]} {tok[5]} F i4 {tok[6]} {tok[7]} {payload.Length}\n");
                        await stream.WriteAsync(head, 0, head.Length);
                        await stream.WriteAsync(payload, 0, payload.Length);
                    }
                }
            });
        }
    }
}
