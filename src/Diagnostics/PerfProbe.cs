using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using BoomLagoon.Amenities;
using BoomLagoon.Explosives;
using BoomLagoon.MapLoaderFixes;
using HarmonyLib;

namespace BoomLagoon.Diagnostics
{
    /// <summary>
    /// The accumulated time and call count of one patched method. Both are reset each time they
    /// are drained.
    /// </summary>
    internal sealed class PerfProbe
    {
        internal readonly string Name;
        private long _ticks;
        private int _calls;

        internal PerfProbe(string name)
        {
            Name = name;
        }

        internal void Record(long ticks)
        {
            _ticks += ticks;
            _calls++;
        }

        internal void Drain(out double milliseconds, out int calls)
        {
            // Ticks are converted with the Stopwatch frequency, because its ticks are not DateTime
            // ticks.
            milliseconds = _ticks * 1000.0 / Stopwatch.Frequency;
            calls = _calls;
            _ticks = 0;
            _calls = 0;
        }
    }

    /// <summary>
    /// Timing probes on the map loader's methods and on the mod's own per-frame methods. They
    /// only measure and change nothing.
    /// </summary>
    internal static class PerfProbes
    {
        private const string LoaderPluginType = "HTFMapLoader.Plugin";
        private static readonly Dictionary<MethodBase, PerfProbe> ByMethod =
            new Dictionary<MethodBase, PerfProbe>();
        private static readonly List<PerfProbe> Ordered = new List<PerfProbe>();
        private static bool _installed;

        /// <summary>Probes in patch order.</summary>
        internal static IList<PerfProbe> All
        {
            get { return Ordered; }
        }

        /// <summary>
        /// Patches every probe target. A method that no longer exists is logged and skipped, and
        /// never fails the plugin.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            // The flag is set before any patching, so a second call never patches anything again,
            // even if the first only partly worked.
            if (_installed)
                return;
            _installed = true;
            // The map loader is found by name at run time, so the mod also runs without it.
            Type pluginType = AccessTools.TypeByName(LoaderPluginType);
            if (pluginType == null)
                Plugin.Log?.LogWarning($"[Perf] {LoaderPluginType} not found; the map loader is unmeasured.");
            else
            {
                Add(harmony, "MapLoader.Update", AccessTools.Method(pluginType, "Update"));
                Add(harmony, "MapLoader.UpdateRadar", AccessTools.Method(pluginType, "UpdateRadar"));
                Add(harmony, "MapLoader.IsGameplayWorldReady",
                    AccessTools.Method(pluginType, "IsGameplayWorldReady"));
            }

            // The mod's own per-frame work.
            Add(harmony, "CustomIslandDots.Update", AccessTools.Method(typeof(CustomIslandDots), "Update"));
            Add(harmony, "ShopProgressionFilter.Update", AccessTools.Method(typeof(ShopProgressionFilter), "Update"));
            Add(harmony, "FatManBombTarget.Update", AccessTools.Method(typeof(FatManBombTarget), "Update"));
            Add(harmony, "BomberRaid.Update", AccessTools.Method(typeof(BomberRaid), "Update"));
            Add(harmony, "BomberRaid.FixedUpdate", AccessTools.Method(typeof(BomberRaid), "FixedUpdate"));
            Add(harmony, "BomberRaid.LateUpdate", AccessTools.Method(typeof(BomberRaid), "LateUpdate"));
            Add(harmony, "ScreenFlash.OnGUI", AccessTools.Method(typeof(ScreenFlash), "OnGUI"));
            Plugin.Log?.LogInfo($"[Perf] {Ordered.Count} probe(s) installed: {string.Join(", ", Names())}");
        }

        private static string[] Names()
        {
            var names = new string[Ordered.Count];
            for (int i = 0; i < Ordered.Count; i++)
                names[i] = Ordered[i].Name;
            return names;
        }

        private static void Add(Harmony harmony, string label, MethodBase target)
        {
            if (target == null)
            {
                Plugin.Log?.LogWarning($"[Perf] Probe '{label}': method not found; skipped.");
                return;
            }

            // A method that is already probed is not patched a second time.
            if (ByMethod.ContainsKey(target))
                return;
            try
            {
                // A target that throws here gets no probe, so Record ignores it.
                harmony.Patch(
                    target,
                    prefix: new HarmonyMethod(AccessTools.Method(typeof(ProbePatch), nameof(ProbePatch.Prefix))),
                    postfix: new HarmonyMethod(AccessTools.Method(typeof(ProbePatch), nameof(ProbePatch.Postfix))));
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[Perf] Probe '{label}' could not be patched: {ex.Message}");
                return;
            }

            var probe = new PerfProbe(label);
            ByMethod[target] = probe;
            Ordered.Add(probe);
        }

        internal static void Record(MethodBase method, long ticks)
        {
            PerfProbe probe;
            // Calls into methods that have no probe are silently ignored.
            if (ByMethod.TryGetValue(method, out probe))
                probe.Record(ticks);
        }
    }

    /// <summary>
    /// The stopwatch plumbing. The prefix stamps a timestamp, and the postfix records the elapsed
    /// ticks against the patched method.
    /// </summary>
    internal static class ProbePatch
    {
        internal static void Prefix(out long __state)
        {
            __state = Stopwatch.GetTimestamp();
        }

        internal static void Postfix(long __state, MethodBase __originalMethod)
        {
            // A zero state means the prefix did not stamp this call, so nothing is recorded rather
            // than a bogus elapsed time.
            if (__state == 0)
                return;
            PerfProbes.Record(__originalMethod, Stopwatch.GetTimestamp() - __state);
        }
    }
}
