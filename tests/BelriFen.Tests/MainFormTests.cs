using System.Reflection;
using BelriFen;
using BelriFen.Model;

// MainForm reads and writes the settings files beside the test assembly, so tests that build
// one share a collection and do not run at the same time.
[Collection("MainForm")]
public class MainFormTests
{
    [Fact]
    public void OpenInHelicorderOpensTheRightClickedStation()
    {
        var mainForm = new MainForm();
        // Nothing listens on port 1, so the helicorder's history fetch fails at once.
        mainForm.ApplicationSettings.settingParameters.DataSource.Port = 1;
        mainForm.StationSCNLList = new[] { "AAA", "BBB" }
            .Select(s => new EarthwormSCNL { StationName = s, ChannelCode = "SHZ", NetworkCode = "VG", LocationCode = "--" }).ToList();
        var grid = mainForm.StationList;
        grid.Rows.Add("0", "AAA:SHZ:VG:--");
        grid.Rows.Add("1", "BBB:SHZ:VG:--");

        // A right button press on the second row, then the menu's first item.
        typeof(DataGridView).GetMethod("OnCellMouseDown", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(grid,
            new object[] { new DataGridViewCellMouseEventArgs(1, 1, 5, 5, new MouseEventArgs(MouseButtons.Right, 1, 5, 5, 0)) });
        grid.ContextMenuStrip.Items[0].PerformClick();

        try
        {
            Assert.NotNull(mainForm.HelicorderPlotForm);
            Assert.True(mainForm.HelicorderPlotForm!.Visible);
            var station = ((ToolStrip)mainForm.HelicorderPlotForm.Controls.Find("topToolbar", true)[0]).Items["cmbStation"];
            Assert.Equal("BBB SHZ VG --", station.Text);
        }
        finally
        {
            mainForm.HelicorderPlotForm?.Close();
        }
    }
}
