/*
 * Checks that a key in the unnamed section, written after a named section, reloads under the
 * unnamed section and not under the section before it.
 */
using BelriFen.Model;

namespace BelriFen.Tests;

public class IniFileTests
{
    [Fact]
    public void UnnamedSectionWrittenAfterANamedOneLoadsBackIntoItself()
    {
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ini");
        try
        {
            var ini = new IniFile(path);
            ini.WriteString("General", "Mode", "auto");
            ini.WriteString("", "Version", "3");
            ini.SaveIniFile();

            var reloaded = new IniFile(path);

            // KeyExists being false shows that Version was not read into General.
            Assert.Equal(("3", "auto", false), (reloaded.ReadString("", "Version"), reloaded.ReadString("General", "Mode"), reloaded.KeyExists("General", "Version")));
        }
        finally
        {
            File.Delete(path);
        }
    }
}
