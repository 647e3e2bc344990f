using System;
using System.IO;
using System.Reflection;

namespace BoomLagoon.Diagnostics;

/// <summary>
/// Where the perf telemetry files live: a Telemetry folder next to the plugin DLL,
/// one stamped file per artifact and run. Resolution happens once; the property
/// caches. An unwritable folder logs a warning and the artifact no-ops -- telemetry
/// never takes the game down.
/// </summary>
internal static class TelemetryPaths
{
    private static string _dir;
    private static bool _resolved;

    internal static string Dir
    {
        get
        {
            if (_resolved) return _dir;
            // Marked resolved before the attempt, so a failure is not retried and is warned about
            // only once.
            _resolved = true;
            try
            {
                string loc = Assembly.GetExecutingAssembly().Location;
                string pluginDir = Path.GetDirectoryName(loc);
                // An empty location, as when an assembly is loaded from bytes, gives no folder and
                // no warning, and stays null.
                if (string.IsNullOrEmpty(pluginDir)) return null;
                _dir = Path.Combine(pluginDir, "Telemetry");
                Directory.CreateDirectory(_dir);
            }
            catch (Exception e)
            {
                _dir = null;
                Plugin.Log?.LogWarning("[Perf] Can't create the Telemetry folder (" + e.Message + "); logging only.");
            }
            return _dir;
        }
    }

    // One stamp per process, shared by every file of the run.
    internal static readonly string RunStamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");

    internal static string File(string name)
    {
        var dir = Dir;
        // For example "perf" becomes Telemetry/perf-20240101-120000, and the caller adds the
        // extension.
        return dir == null ? null : Path.Combine(dir, name + "-" + RunStamp);
    }
}
