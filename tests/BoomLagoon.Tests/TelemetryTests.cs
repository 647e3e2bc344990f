/*
 * The plugin object carries no PerfTelemetry, so the test adds PerfTelemetry and SceneCensus to
 * its own GameObject. It runs one sample window on a ramp-only lagoon, then checks the log, the
 * CSV rows, and the markdown census. The finally block removes the object and both files even if
 * an assertion fails.
 */
using System.IO;
using BepInEx.Bootstrap;
using BoomLagoon.Diagnostics;
using BoomLagoon.Example;
using UnityEngine;
using Xunit;

namespace BoomLagoon.Tests
{
    public class TelemetryTests
    {
        [Fact]
        public void Telemetry_OffByConstant_ItsComponentsWriteWindowRowCsvAndCensus()
        {
            Host.Ensure();
            Assert.Null(Chainloader.PluginInfos[Plugin.PluginGuid].Instance.GetComponent<PerfTelemetry>());
            string csv = TelemetryPaths.File("perf") + ".csv", census = TelemetryPaths.File("census") + ".md";
            var run = new GameObject("Telemetry");
            try
            {
                run.AddComponent<PerfTelemetry>();
                run.AddComponent<SceneCensus>();
                LagoonLayout.Travel(h => LagoonLayout.AddRamp(h));
                // Running half a second past SampleSeconds lets at least one sample window close.
                Engine.Run(Config.Telemetry.SampleSeconds.Value + 0.5f);
                Object.Destroy(run);
                // Destroy waits until the end of the frame, so one step lets the components'
                // teardown run before the files are read.
                Engine.Step(1f / 30f);

                string log = Host.LogText();
                Assert.Contains("[Perf] Telemetry on.", log);
                Assert.Matches(@"\[Perf\] TournamentLagoon \d+\.\ds \| \d+\.\d fps avg \| ms p50 ", log);
                Assert.Contains("[Perf] ## TournamentLagoon", log);
                string[] rows = File.ReadAllLines(csv);
                // The first row is the CSV header, and the second is a sample from the lagoon
                // scene.
                Assert.StartsWith("iso_time,session_seconds,scene,avg_fps", rows[0]);
                Assert.Contains(",TournamentLagoon,", rows[1]);
                string md = File.ReadAllText(census);
                Assert.Contains("## TournamentLagoon", md);
                // The ramp-only lagoon is expected to hold two renderers.
                Assert.Contains("Renderers: 2", md);
            }
            finally
            {
                if (run != null) Object.Destroy(run);
                File.Delete(csv);
                File.Delete(census);
            }
        }
    }
}
