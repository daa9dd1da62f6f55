using ScottPlot;

namespace BelriFen.Model
{
    /// <summary>
    /// Constants are compiled into every assembly that reads them, so changing one means rebuilding
    /// those assemblies.
    /// </summary>
    public class SystemConfiguration
    {
        // Central version info. Bump these when shipping a new build.
        public const string ApplicationName = "QUAVEVIO-Quake Monitor";
        public const string ApplicationVersion = "3.0.0";
        public const string CompanyName = "QUAVEVIO";
        public const string SWBuildDate = "2026-10-05";
    }
}
