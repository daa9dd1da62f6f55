/*
 * Checks that GetMenuAsync asks station by station when the MENU reply is empty, and parses each
 * reply after the echoed request id, here a number.
 */
using BelriFen;
using BelriFen.Model;

namespace BelriFen.Tests;

[Collection("MainForm")]
public class WaveServerVTests
{
    [Fact]
    public void GetMenuAsync_StationByStationSkipsTheEchoedNumericId()
    {
        // An empty MENU reply makes GetMenuAsync ask MENUSCNL per station.
        int port = DataConnectorTests.Serve(line => line.StartsWith("MENU: ")
            ? (0, "\n")
            : (0, "1 7 STA1 EHZ XX 00 1700000000.0 1700086400.0 i4\n"), out var listener);
        var mainForm = new MainForm();
        // With the id set to "1", the echoed id looks like a pin, so taking it as one would shift
        // every field.
        mainForm.ApplicationSettings.settingParameters.DataSource.ID = "1";
        var stations = new List<EarthwormSCNL>
        {
            new EarthwormSCNL { StationName = "STA1", ChannelCode = "EHZ", NetworkCode = "XX", LocationCode = "00" }
        };
        var waveServer = new WaveServer_V.WaveServer_V(mainForm.EarthwormDataSource, stations, mainForm, mainForm.ApplicationSettings);
        try
        {
            // On the pool: the form put a WinForms context on this thread that nothing pumps here.
            Assert.True(Task.Run(() => mainForm.EarthwormDataSource.ConnectToDataSource("127.0.0.1", port)).GetAwaiter().GetResult());

            Assert.True(Task.Run(() => waveServer.GetMenuAsync()).GetAwaiter().GetResult());

            // Exactly one item must come back, with pin 7 rather than 1.
            var item = Assert.Single(waveServer.MenuListItems);
            Assert.Equal((7, "STA1", "EHZ", "XX", "00", 1700000000.0, 1700086400.0),
                         (item.Pin, item.StationName, item.ChannelCode, item.NetworkCode, item.LocationCode, item.StartTime, item.EndTime));
        }
        finally
        {
            mainForm.EarthwormDataSource.DisconnectDataSource();
            listener.Stop();
        }
    }
}
