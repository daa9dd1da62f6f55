using System.Net;
using System.Net.Sockets;
using BelriFen;
using BelriFen.Model;

// MainForm reads and writes the settings files beside the test assembly, so tests that build
// one share a collection and do not run at the same time.
[Collection("MainForm")]
public class FormHelicorderPlotTests
{
    private static ToolStripComboBox[] Combos(Form form) =>
        ((ToolStrip)form.Controls.Find("topToolbar", true)[0]).Items.OfType<ToolStripComboBox>().ToArray();

    [Fact]
    public void OpeningRestoresEverySavedChoiceAndKeepsThem()
    {
        var mainForm = new MainForm();
        var hc = mainForm.ApplicationSettings.FormPosition.Helicorder;
        string[] saved = { "24 Hours", "60 Minutes", "5.0x", "Local (WIB)", "5 min", "1 Hour" };
        (hc.Duration, hc.Interval, hc.Gain, hc.TimeMode, hc.Window, hc.ScrollStep) = (saved[0], saved[1], saved[2], saved[3], saved[4], saved[5]);

        using var form = new FormHelicorderPlot(mainForm);

        // Station, then duration, interval, gain, time mode, window and scroll step.
        Assert.Equal(saved, Combos(form).Skip(1).Select(c => c.SelectedItem?.ToString()));
        Assert.Equal(saved, new[] { hc.Duration, hc.Interval, hc.Gain, hc.TimeMode, hc.Window, hc.ScrollStep });
    }

    [Fact]
    public void RealtimeFetchesStartWhenTheHistoryBackfillFindsNoServer()
    {
        // A port with nothing listening yet: the backfill's connect is refused.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        var mainForm = new MainForm();
        mainForm.ApplicationSettings.ActiveProfile!.SourceType = "Earthworm Wave Server";
        mainForm.ApplicationSettings.settingParameters.DataSource.IPAddress = "127.0.0.1";
        mainForm.ApplicationSettings.settingParameters.DataSource.Port = port;
        var form = new FormHelicorderPlot(mainForm);
        form.Show();
        try
        {
            form.SetStations(new List<EarthwormSCNL> { new EarthwormSCNL { StationName = "AAA", ChannelCode = "SHZ", NetworkCode = "VG", LocationCode = "--" } });
            var status = ((StatusStrip)form.Controls.Find("statusStrip1", true)[0]).Items["lblStatus"];
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (!status.Text.Contains("unreachable") && DateTime.UtcNow < deadline)
            {
                Application.DoEvents();
            }
            Assert.Contains("unreachable", status.Text);

            // The server is back: a realtime fetch (one each 10 s) connects to it.
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            var accepted = listener.AcceptTcpClientAsync();
            deadline = DateTime.UtcNow.AddSeconds(15);
            while (!accepted.IsCompleted && DateTime.UtcNow < deadline)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            Assert.True(accepted.IsCompleted, "no realtime fetch after the failed backfill");
        }
        finally
        {
            form.Close();
            listener.Stop();
        }
    }
}
