/*
 * Drives the station manager dialog on a real MainForm. With auto-scan, it must merge the wave
 * server's menu into the current station list and, on OK, save the checked stations to both the
 * settings and the form. With nothing checked, OK must change nothing and leave the dialog open.
 */
using System.Collections.Concurrent;
using BelriFen;
using BelriFen.Model;
using BelriFen.Tests;

// MainForm reads and writes the settings files beside the test assembly, so tests that build
// one share a collection and do not run at the same time.
[Collection("MainForm")]
public class StationManagerFormTests
{
    private static EarthwormSCNL Scnl(string station) =>
        new EarthwormSCNL { StationName = station, ChannelCode = "EHZ", NetworkCode = "XX", LocationCode = "--" };

    /// <summary>
    /// Assumes the dialog holds exactly one grid; Single throws otherwise.
    /// </summary>
    private static DataGridView Grid(Form form) => form.Controls.OfType<DataGridView>().Single();

    /// <summary>
    /// Runs the dialog's await continuations on the test thread. Mono's WinForms context posts
    /// through one control made on the first thread that used WinForms, which may be another
    /// test's thread.
    /// </summary>
    internal sealed class TestThreadContext : SynchronizationContext
    {
        private readonly ConcurrentQueue<(SendOrPostCallback, object?)> posted = new();
        public override void Post(SendOrPostCallback d, object? state) => posted.Enqueue((d, state));
        /// <summary>
        /// Runs the queued callbacks on the calling thread until the queue is empty, including any
        /// posted while it runs.
        /// </summary>
        public void RunPosted()
        {
            while (posted.TryDequeue(out var work)) work.Item1(work.Item2);
        }
    }

    [Fact]
    public void AutoScanMergesTheTankAndOkSavesTheCheckedStations()
    {
        // A wave server that answers MENU with the listed station and one more.
        int port = DataConnectorTests.Serve(line => (0, line.StartsWith("MENU: ")
            ? "REQ1 1 STA1 EHZ XX -- 1700000000.0 1700086400.0 i4 2 STA2 EHZ XX -- 1700000000.0 1700086400.0 i4\n"
            : ""), out var listener);

        var mainForm = new MainForm();
        // ToList copies the saved list so the finally block can put the file back after OK changes
        // it.
        List<string> savedBefore = mainForm.ApplicationSettings.settingParameters.Stations.ActiveStations.ToList();
        mainForm.ApplicationSettings.settingParameters.DataSource.IPAddress = "127.0.0.1";
        mainForm.ApplicationSettings.settingParameters.DataSource.Port = port;
        mainForm.StationSCNLList = new List<EarthwormSCNL> { Scnl("STA1") };
        SynchronizationContext? previous = SynchronizationContext.Current;
        var context = new TestThreadContext();
        try
        {
            using var dlg = new StationManagerForm(mainForm, autoScan: true);
            // Installed after the dialog is built, since building a WinForms control can install
            // its own context on the thread. It is set before Show so the scan's continuations
            // land in this queue.
            SynchronizationContext.SetSynchronizationContext(context);
            dlg.Show();
            DataGridView grid = Grid(dlg);
            var deadline = DateTime.UtcNow.AddSeconds(10);
            // Pumps window messages and posted continuations until the scan adds the second row or
            // ten seconds pass.
            while (grid.Rows.Count < 2 && DateTime.UtcNow < deadline)
            {
                Application.DoEvents();
                context.RunPosted();
            }

            Assert.Equal(2, grid.Rows.Count);
            // Row 0 is STA1, checked as already current, with 1700000000 and 1700086400 shown as
            // UTC text one day apart. Row 1 is STA2, new from the server and unchecked.
            Assert.Equal(new object[] { true, "STA1", "2023-11-14 22:13:20", "2023-11-15 22:13:20" },
                new[] { grid.Rows[0].Cells[0].Value, grid.Rows[0].Cells[1].Value, grid.Rows[0].Cells[5].Value, grid.Rows[0].Cells[6].Value });
            Assert.Equal(new object[] { false, "STA2" }, new[] { grid.Rows[1].Cells[0].Value, grid.Rows[1].Cells[1].Value });

            grid.Rows[1].Cells[0].Value = true;
            ((Button)dlg.AcceptButton).PerformClick();

            Assert.Equal(DialogResult.OK, dlg.DialogResult);
            // Saved stations use station:channel:network:location text, in grid order.
            Assert.Equal(new[] { "STA1:EHZ:XX:--", "STA2:EHZ:XX:--" }, mainForm.ApplicationSettings.settingParameters.Stations.ActiveStations);
            Assert.Equal(new[] { "STA1", "STA2" }, mainForm.StationSCNLList.Select(s => s.StationName));
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(previous);
            // Leave the settings file beside the tests as it was.
            mainForm.ApplicationSettings.settingParameters.Stations.ActiveStations = savedBefore;
            // Rewrites the shared settings file with the list saved before the test.
            mainForm.ApplicationSettings.SaveSettings();
            mainForm.EarthwormDataSource.DisconnectDataSource();
            listener.Stop();
        }
    }

    [Fact]
    public void OkWithNoStationCheckedWritesNothingAndStaysOpen()
    {
        var mainForm = new MainForm();
        // Kept without copying, since the test checks that this same list object is still in
        // place.
        List<string> savedBefore = mainForm.ApplicationSettings.settingParameters.Stations.ActiveStations;
        var current = new List<EarthwormSCNL> { Scnl("STA1") };
        mainForm.StationSCNLList = current;

        using var dlg = new StationManagerForm(mainForm, autoScan: false);
        dlg.Show();
        Grid(dlg).Rows[0].Cells[0].Value = false;
        ((Button)dlg.AcceptButton).PerformClick();

        // With nothing checked, OK must neither close the dialog nor replace the station list or
        // the saved settings list.
        Assert.NotEqual(DialogResult.OK, dlg.DialogResult);
        Assert.True(dlg.Visible);
        Assert.Same(current, mainForm.StationSCNLList);
        Assert.Same(savedBefore, mainForm.ApplicationSettings.settingParameters.Stations.ActiveStations);
        dlg.Close();
    }
}
