/*
 * Tests the waveform form of MainForm. InitializeWaveformPlots must give each SCNL a plotter and a
 * buffer found by field values. Real-time Earthworm acquisition must ask a fake wave server on a
 * free loopback port for the span from a buffer's last sample to now, then append the reply.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using BelriFen;
using BelriFen.Model;

namespace BelriFen.Tests
{
    public class FormWaveformPlotTests
    {
        /// <summary>
        /// Only station and location vary; channel EHZ and network VG are fixed, so lookups differ
        /// in just those fields.
        /// </summary>
        private static EarthwormSCNL Scnl(string sta, string loc) =>
            new EarthwormSCNL { StationName = sta, ChannelCode = "EHZ", NetworkCode = "VG", LocationCode = loc };

        [Fact]
        public void InitializeWaveformPlots_GivesEachStationItsPlotAndBuffer_FoundByFieldValues()
        {
            var form = new MainForm().WaveformPlotForm;

            form.InitializeWaveformPlots(new List<EarthwormSCNL> { Scnl("MEPAS", ""), Scnl("MEPAS", "00") });

            Assert.Equal(2, form.WavePlotters!.Length);
            Assert.NotNull(form.WavePlotters[0]);
            Assert.Equal(2, form.StationBuffers!.Length);
            // A blank location and "--" are the same station; "00" is another.
            Assert.Same(form.StationBuffers[0], form.GetStationBuffer(Scnl("MEPAS", "--")));
            // The lower-case name still finds the buffer, so the lookup ignores case; location 01
            // was never given and finds nothing.
            Assert.Same(form.StationBuffers[1], form.GetStationBuffer(Scnl("mepas", "00")));
            Assert.Null(form.GetStationBuffer(Scnl("MEPAS", "01")));

            // On a station change the buffers follow the new list order, and a kept station keeps
            // its samples.
            form.StationBuffers[1].AddSamples(1000, 100, new int[50]);
            form.InitializeWaveformPlots(new List<EarthwormSCNL> { Scnl("MEPAS", "00"), Scnl("KRA", "--") });
            Assert.Equal(50, form.StationBuffers[0].SampleCount);
            Assert.Same(form.StationBuffers[1], form.GetStationBuffer(Scnl("KRA", "")));
            Assert.Null(form.GetStationBuffer(Scnl("MEPAS", "")));
        }

        [Fact]
        public void EarthwormAcquisition_PollsFromTheBuffersLastSampleToNow_AndStoresTheReply()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                var main = new MainForm();
                main.ApplicationSettings.settingParameters.DataSource.IPAddress = "127.0.0.1";
                main.ApplicationSettings.settingParameters.DataSource.Port = ((IPEndPoint)listener.LocalEndpoint).Port;
                if (main.ApplicationSettings.ActiveProfile != null)
                    main.ApplicationSettings.ActiveProfile.SourceType = "Earthworm Wave Server";
                var form = main.WaveformPlotForm;
                form.InitializeWaveformPlots(new List<EarthwormSCNL> { Scnl("MEPAS", "") });
                var buffer = form.StationBuffers![0];
                double last = Math.Floor(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 10.0);
                // 100 samples at 100 Hz from last - 0.99 put the buffer's last sample at last -
                // 0.99 + 99/100 = last.
                buffer.AddSamples(last - 0.99, 100, new int[100]);

                // A wave server that answers one GETSCNLRAW with one second of TRACE2 samples.
                var server = Task.Run(async () =>
                {
                    using var client = await listener.AcceptTcpClientAsync();
                    var stream = client.GetStream();
                    string line = (await new StreamReader(stream, Encoding.ASCII).ReadLineAsync())!;
                    // The reply starts one sample period after last, at last + 0.01, so it joins
                    // the buffer without a gap and ends at last + 1.0.
                    byte[] payload = Trace2("MEPAS", "EHZ", "VG", "--", last + 0.01, 100, Enumerable.Repeat(7, 100).ToArray());
                    string header = $"WFM 1 MEPAS EHZ VG -- F i4 {last:F2} {last + 1:F2} {payload.Length}\n";
                    byte[] head = Encoding.ASCII.GetBytes(header);
                    await stream.WriteAsync(head, 0, head.Length);
                    await stream.WriteAsync(payload, 0, payload.Length);
                    // Holds the socket open so the client can read the whole payload before it is
                    // disposed.
                    await Task.Delay(500);
                    return line;
                });

                using var cts = new CancellationTokenSource();
                _ = form.StartRealtimeAcquisitionAsync(cts.Token);
                // Blocking waits: constructing MainForm installs a WinForms synchronization context
                // on this thread, which has no message loop to run await continuations.
                Assert.True(server.Wait(15000));
                string request = server.Result;
                // Polls for at most 5 s (50 × 100 ms) until the appended samples reach last + 1.0.
                for (int i = 0; i < 50 && buffer.LastSampleEpoch < last + 1.0 - 1e-6; i++) Thread.Sleep(100);
                double nowAfter = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;
                cts.Cancel();
                form.StopAcquisition();

                string[] parts = request.Split(' ');
                // parts[1] is not checked; the other fields must be the station's SCNL, with the
                // blank location sent as "--".
                Assert.Equal(new[] { "GETSCNLRAW:", "MEPAS", "EHZ", "VG", "--" }, new[] { parts[0], parts[2], parts[3], parts[4], parts[5] });
                Assert.Equal(last, double.Parse(parts[6], CultureInfo.InvariantCulture), 3);
                // The request ends no earlier than 9 s after its start, since the buffer was about
                // 10 s behind, and no later than the moment after the reply arrived.
                Assert.InRange(double.Parse(parts[7], CultureInfo.InvariantCulture), last + 9, nowAfter);
                Assert.Equal(last + 1.0, buffer.LastSampleEpoch, 3);
                Assert.Equal(200, buffer.SampleCount);
            }
            finally
            {
                listener.Stop();
            }
        }

        /// <summary>
        /// Builds a TRACE2 message in BinaryWriter's little-endian form. Pin, sample count, start,
        /// end and rate take 32 bytes, and the padded text fields take 7+9+4+3+2+3+2+2 = 32 more,
        /// making the 64-byte header that precedes the int32 samples.
        /// </summary>
        private static byte[] Trace2(string sta, string chan, string net, string loc, double start, double rate, int[] samples)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(1);
            w.Write(samples.Length);
            w.Write(start);
            // The end time is the last sample's time: with start last + 0.01, 100 samples at 100
            // Hz end at last + 1.0.
            w.Write(start + (samples.Length - 1) / rate);
            w.Write(rate);
            void Text(string s, int len) => w.Write(Encoding.ASCII.GetBytes(s.PadRight(len, '\0')));
            Text(sta, 7); Text(net, 9); Text(chan, 4); Text(loc, 3); Text("20", 2); Text("i4", 3); Text("", 2); Text("", 2);
            foreach (int v in samples) w.Write(v);
            return ms.ToArray();
        }
    }
}
