using System.Reflection;
using BelriFen;

// The forms share one WinForms message loop under Mono, and the settings files beside the test
// assembly: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelriFen.Tests;

public class ProgramTests
{
    [Fact]
    public void MainWindowOpensThroughProgramStart()
    {
        // A first start: no settings files beside the exe.
        foreach (var name in new[] { "ApplicationSettings.json", "UILayout.json", "DataSources.json" })
            File.Delete(Path.Combine(AppContext.BaseDirectory, name));
        MainForm? shown = null;
        Exception? error = null;
        EventHandler idle = (s, e) =>
        {
            var main = Application.OpenForms.OfType<MainForm>().FirstOrDefault();
            if (main == null || !main.Visible) return;
            shown = main;
            Application.ExitThread();
        };
        var thread = new Thread(() =>
        {
            try
            {
                Application.Idle += idle;
                typeof(MainForm).Assembly.GetType("BelriFen.Program")!
                    .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null);
            }
            catch (Exception ex) { error = ex; }
            finally { Application.Idle -= idle; }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        Assert.True(thread.Join(TimeSpan.FromSeconds(60)), "Program.Main did not return");
        Assert.Null(error);
        Assert.NotNull(shown);
        // The first start writes its settings beside the exe.
        Assert.True(File.Exists(Path.Combine(AppContext.BaseDirectory, "ApplicationSettings.json")));
    }
}
