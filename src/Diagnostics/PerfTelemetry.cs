/*
 * Records the unscaled time of every frame into a fixed buffer. Once per window of at least one
 * second, it sorts the sampled part of the buffer and reports average fps, nearest-rank
 * percentiles, the worst frame, the hitch count, GC and heap deltas, and each probe's ms/frame.
 * Awake snapshots the GC counters and start times, logs a hardware and frame-cap header, then
 * opens the optional CSV. Each report compares against those snapshots and then replaces them, so
 * every delta covers one window. Rows go to the BepInEx log, and also to the CSV while its writer
 * is open; a failed write closes the file for the rest of the session.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BoomLagoon.Diagnostics;

/// <summary>
/// Frame-time recorder. Each Update stores one float. Statistics are collected once
/// per window and written to the log and, if enabled, to a CSV file.
///
/// Wait-inclusive frame times are the measurement (unscaledDeltaTime). They include
/// every vsync / cap wait this build makes; the header logs Application.targetFrameRate
/// and QualitySettings.vSyncCount so separate captures can be compared at a fixed
/// configuration (uncap both for an honest baseline). The probe ms/frame columns stay
/// valid inside the wait -- see PerfProbes.
/// </summary>
public class PerfTelemetry : MonoBehaviour
{
    // Enough for several seconds at high frame rates; overflow is counted and
    // reported with the next window line.
    private const int MaxSamples = 16384;

    /// <summary>
    /// Only the first _sampled entries belong to the current window; Report sorts them in place, so
    /// their arrival order is gone once a window is reported.
    /// </summary>
    private readonly float[] _frameMs = new float[MaxSamples];
    /// <summary>
    /// Reused for every log line; LogRow clears it before building.
    /// </summary>
    private readonly StringBuilder _line = new(256);

    /// <summary>
    /// Number of filled entries in _frameMs, never more than MaxSamples.
    /// </summary>
    private int _sampled;
    /// <summary>
    /// Every frame of the window, sampled or not; this is the divisor for the average and for probe
    /// ms/frame.
    /// </summary>
    private int _frames;
    /// <summary>
    /// Frames that arrived after the buffer filled and got no slot.
    /// </summary>
    private int _dropped;
    /// <summary>
    /// Window and session starts are realtimeSinceStartup values, so they are unaffected by
    /// timeScale.
    /// </summary>
    private float _windowStart;
    private float _sessionStart;
    /// <summary>
    /// GC counts and heap size at the last report, which the next report subtracts to get
    /// per-window deltas.
    /// </summary>
    private int _gc0At;
    private int _gc1At;
    private long _heapAt;

    /// <summary>
    /// Null when the CSV is disabled, could not be opened, or failed during a write.
    /// </summary>
    private StreamWriter _csv;

    private void Awake()
    {
        _sessionStart = Time.realtimeSinceStartup;
        _windowStart = _sessionStart;
        _gc0At = System.GC.CollectionCount(0);
        // Generation 1 is read only when the runtime has it; otherwise both the snapshot and the
        // report use 0, giving a delta of 0.
        _gc1At = System.GC.MaxGeneration >= 1 ? System.GC.CollectionCount(1) : 0;
        _heapAt = System.GC.GetTotalMemory(false);
        LogSessionHeader();
        OpenCsv();
    }

    private void OnDestroy()
    {
        // Disposing flushes and closes the file; any error is swallowed so teardown continues.
        try { _csv?.Dispose(); }
        catch { /* session is ending; nothing to do about a lost tail */ }
        _csv = null;
    }

    private void Update()
    {
        // unscaledDeltaTime ignores Time.timeScale, so pauses and slow motion don't bend the
        // numbers; for example, 0.0167 s becomes 16.7 ms.
        float frameMs = Time.unscaledDeltaTime * 1000f;
        _frames++;
        // Once the buffer is full, later frames still count in _frames and so in the averages, but
        // not in the percentiles, worst frame or hitch count.
        if (_sampled < MaxSamples)
        {
            _frameMs[_sampled++] = frameMs;
        }
        else
        {
            _dropped++;
        }

        float now = Time.realtimeSinceStartup;
        // A window lasts at least one second even if the setting is lower or zero. The frame
        // stored above belongs to the window it closes.
        if (now - _windowStart < Mathf.Max(1f, Config.Telemetry.SampleSeconds.Value)) return;

        Report(now - _windowStart, now - _sessionStart);
        _windowStart = now;
        // Counters reset only after Report has used them, including _dropped for the unsampled
        // note.
        _sampled = 0;
        _frames = 0;
        _dropped = 0;
    }

    private void Report(float windowSeconds, float sessionSeconds)
    {
        // Guards the divisions by _frames below.
        if (_frames == 0) return;

        // The buffer holds the window's sampled frames in arrival order; sort the
        // valid prefix and read percentile ranks off it.
        Array.Sort(_frameMs, 0, _sampled);
        float p50 = Percentile(0.50f);
        float p95 = Percentile(0.95f);
        float p99 = Percentile(0.99f);
        // The prefix is sorted ascending, so the last sampled entry is the largest.
        float worst = _sampled > 0 ? _frameMs[_sampled - 1] : 0f;
        // Based on wall time rather than the mean of samples, so dropped frames count too; for
        // example, 10 s over 600 frames gives 16.67 ms and 60 fps.
        float avgMs = windowSeconds * 1000f / _frames;
        float avgFps = _frames / windowSeconds;
        float hitchMs = Config.Telemetry.HitchMilliseconds.Value;
        int hitches = 0;
        // Walks down from the largest sample and stops at the first one at or below the threshold,
        // so it counts only the samples above it.
        for (int i = _sampled - 1; i >= 0 && _frameMs[i] > hitchMs; i--) hitches++;

        int gc0 = System.GC.CollectionCount(0);
        int gc1 = System.GC.MaxGeneration >= 1 ? System.GC.CollectionCount(1) : 0;
        long heap = System.GC.GetTotalMemory(false);
        int gc0Delta = gc0 - _gc0At;
        int gc1Delta = gc1 - _gc1At;
        // There are 1048576 bytes in a MB. GetTotalMemory(false) reads the heap without forcing a
        // collection.
        double heapMb = heap / 1048576.0;
        double heapDeltaMb = (heap - _heapAt) / 1048576.0;
        _gc0At = gc0;
        _gc1At = gc1;
        _heapAt = heap;

        string scene = CurrentIslandScene();

        var probes = PerfProbes.All;
        var probeMsPerFrame = new double[probes.Count];
        for (int k = 0; k < probes.Count; k++)
        {
            // Each probe's drained milliseconds are spread over every frame of the window,
            // including unsampled ones; the second output is discarded.
            probes[k].Drain(out double ticksMs, out _);
            probeMsPerFrame[k] = ticksMs / _frames;
        }

        LogRow(scene, windowSeconds, avgFps, p50, p95, p99, worst, hitches,
            gc0Delta, heapMb, heapDeltaMb, probes, probeMsPerFrame);
        WriteCsvRow(scene, sessionSeconds, avgFps, avgMs, p50, p95, p99, worst,
            hitches, gc0Delta, gc1Delta, heapMb, heapDeltaMb, probeMsPerFrame);
    }

    private float Percentile(float q)
    {
        if (_sampled == 0) return 0f;
        // Nearest rank: with 200 samples, q 0.95 gives ceil(190) - 1 = 189, the 190th smallest
        // value, and q 0.5 gives index 99.
        int rank = Mathf.Clamp(Mathf.CeilToInt(q * _sampled) - 1, 0, _sampled - 1);
        return _frameMs[rank];
    }

    // The island is the most recently loaded scene that is not one of the
    // persistent or menu scenes.
    private static readonly string[] NonIslandScenes =
        { "Game", "DontDestroyOnLoad", "Menu", "MainMenu" };

    private static string CurrentIslandScene()
    {
        // Scans from the highest scene index down, so the newest loaded scene that is not excluded
        // wins; returns "none" if none qualifies.
        for (int i = SceneManager.sceneCount - 1; i >= 0; i--)
        {
            var scene = SceneManager.GetSceneAt(i);
            if (!scene.IsValid() || !scene.isLoaded) continue;
            if (Array.IndexOf(NonIslandScenes, scene.name) >= 0) continue;
            return scene.name;
        }
        return "none";
    }

    private void LogRow(string scene, float windowSeconds, float avgFps,
        float p50, float p95, float p99, float worst, int hitches,
        int gc0Delta, double heapMb, double heapDeltaMb,
        System.Collections.Generic.IList<PerfProbe> probes,
        double[] probeMsPerFrame)
    {
        _line.Length = 0;
        _line.Append("[Perf] ").Append(scene)
             .Append(' ').Append(windowSeconds.ToString("F1")).Append("s | ")
             .Append(avgFps.ToString("F1")).Append(" fps avg | ms p50 ")
             .Append(p50.ToString("F1")).Append(" p95 ").Append(p95.ToString("F1"))
             .Append(" p99 ").Append(p99.ToString("F1"))
             .Append(" max ").Append(worst.ToString("F1"))
             .Append(" | ").Append(hitches).Append(" hitch")
             .Append(" | GC0 ").Append(gc0Delta)
             .Append(" heap ").Append(heapMb.ToString("F1")).Append("MB (")
             .Append(heapDeltaMb >= 0 ? "+" : "")
             .Append(heapDeltaMb.ToString("F1")).Append(')');
        // Appears only when the buffer overflowed this window.
        if (_dropped > 0) _line.Append(" | ").Append(_dropped).Append(" frames unsampled");
        for (int i = 0; i < probes.Count; i++)
        {
            // Probes under 0.005 ms/frame are left off the log line; the CSV row still carries
            // every probe.
            if (probeMsPerFrame[i] < 0.005) continue;
            _line.Append(" | ").Append(probes[i].Name).Append(' ')
                 .Append(probeMsPerFrame[i].ToString("F3"));
        }
        Plugin.Log?.LogInfo(_line.ToString());
    }

    private void LogSessionHeader()
    {
        Plugin.Log?.LogInfo("[Perf] Telemetry on. " + SystemInfo.processorType +
            " / " + SystemInfo.graphicsDeviceName + " (" +
            SystemInfo.graphicsDeviceType + "), " + SystemInfo.systemMemorySize +
            "MB RAM, " + SystemInfo.graphicsMemorySize + "MB VRAM.");
        Plugin.Log?.LogInfo("[Perf] " + Screen.width + "x" + Screen.height + " " +
            (Screen.fullScreen ? "fullscreen" : "windowed") + ", quality '" +
            QualityName() + "', vSyncCount " + QualitySettings.vSyncCount +
            ", targetFrameRate " + Application.targetFrameRate + ".");
        // Warns when either VSync or a target frame rate caps the frame rate.
        if (QualitySettings.vSyncCount != 0 || Application.targetFrameRate > 0)
        {
            Plugin.Log?.LogWarning("[Perf] The frame rate is capped (VSync or " +
                "targetFrameRate). Frame times include the wait, so fps here is the " +
                "cap, not a ceiling -- uncap both for a baseline that can show " +
                "headroom. The probe ms/frame columns stay valid either way.");
        }
    }

    private static string QualityName()
    {
        try
        {
            var names = QualitySettings.names;
            int level = QualitySettings.GetQualityLevel();
            // Falls back to the level number if it has no name, and to "?" if the query throws.
            return level >= 0 && level < names.Length ? names[level] : level.ToString();
        }
        catch (Exception) { return "?"; }
    }

    private void OpenCsv()
    {
        // Without the setting or a telemetry folder, output goes to the log only.
        if (!Config.Telemetry.WriteCsv.Value) return;
        var path = TelemetryPaths.File("perf");
        if (path == null) return;
        path += ".csv";
        try
        {
            // AutoFlush writes each row through to the file as it is produced; append is false, so
            // the file is rewritten.
            _csv = new StreamWriter(path, append: false) { AutoFlush = true };
        }
        catch (Exception e)
        {
            Plugin.Log?.LogWarning("[Perf] Can't write " + path + " (" + e.Message + "); logging only.");
            _csv = null;
            return;
        }
        var header = new StringBuilder(
            "iso_time,session_seconds,scene,avg_fps,avg_ms,p50_ms,p95_ms,p99_ms,worst_ms," +
            "hitches,gc0,gc1,heap_mb,heap_delta_mb");
        // Adds one column per probe, in PerfProbes.All order at the time the file opens, matching
        // the order of the per-probe values in each row.
        foreach (var probe in PerfProbes.All) header.Append(',').Append(probe.Name).Append("_ms_per_frame");
        _csv.WriteLine(header.ToString());
        Plugin.Log?.LogInfo("[Perf] Recording to " + path);
    }

    private void WriteCsvRow(string scene, float sessionSeconds, float avgFps,
        float avgMs, float p50, float p95, float p99, float worst, int hitches,
        int gc0Delta, int gc1Delta, double heapMb, double heapDeltaMb,
        double[] probeMsPerFrame)
    {
        if (_csv == null) return;
        // Invariant culture keeps the decimal point as '.', so it never clashes with the comma
        // separator; the log line uses the current culture.
        var inv = CultureInfo.InvariantCulture;
        var sb = new StringBuilder(256);
        // The "s" format is a sortable local timestamp.
        sb.Append(DateTime.Now.ToString("s", inv)).Append(',')
          .Append(sessionSeconds.ToString("F1", inv)).Append(',')
          .Append(scene).Append(',')
          .Append(avgFps.ToString("F2", inv)).Append(',')
          .Append(avgMs.ToString("F3", inv)).Append(',')
          .Append(p50.ToString("F3", inv)).Append(',')
          .Append(p95.ToString("F3", inv)).Append(',')
          .Append(p99.ToString("F3", inv)).Append(',')
          .Append(worst.ToString("F3", inv)).Append(',')
          .Append(hitches).Append(',')
          .Append(gc0Delta).Append(',')
          .Append(gc1Delta).Append(',')
          .Append(heapMb.ToString("F2", inv)).Append(',')
          .Append(heapDeltaMb.ToString("F2", inv));
        for (int i = 0; i < probeMsPerFrame.Length; i++)
        {
            sb.Append(',').Append(probeMsPerFrame[i].ToString("F4", inv));
        }
        // On a write error the writer is disposed and nulled, so later calls return early at the
        // null check.
        try { _csv.WriteLine(sb.ToString()); }
        catch (Exception e)
        {
            Plugin.Log?.LogWarning("[Perf] CSV write failed (" + e.Message + "); stopping file output.");
            try { _csv.Dispose(); } catch { /* nothing to do */ }
            _csv = null;
        }
    }
}
