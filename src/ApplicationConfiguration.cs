using System.Windows.Forms;

namespace BelriFen;

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        // Must run before any form or control is created, otherwise it throws.
        Application.SetCompatibleTextRenderingDefault(false);
#if NETCOREAPP
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
#else
        // net48 has no SetHighDpiMode: the same system DPI awareness comes from user32 on Windows.
        if (Environment.OSVersion.Platform == PlatformID.Win32NT) SetProcessDPIAware();
#endif
    }

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetProcessDPIAware();
}
