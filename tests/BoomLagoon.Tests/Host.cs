using System;
using System.IO;
using BepInEx.Bootstrap;
using UnityEngine;

namespace BoomLagoon.Tests
{
    /// <summary>Boots the stand-in game as host and loads the plugins through the chainloader, as the
    /// example does, once per test process (Harmony patches are global).</summary>
    internal static class Host
    {
        private static readonly object Gate = new object();
        private static bool _started;

        public static string Root { get; private set; }

        public static void Ensure()
        {
            lock (Gate)
            {
                if (_started) return;
                Root = Path.Combine(Path.GetTempPath(), "boomlagoon-tests-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(Root);
                GameHost.StartHost();
                Chainloader.Initialize(Root, AppContext.BaseDirectory);
                Chainloader.Start();
                Engine.Step(1f / 30f);
                _started = true;
            }
        }

        public static string ConfigFilePath =>
            Path.Combine(Root, "BepInEx", "config", Plugin.PluginGuid + ".cfg");

        public static string LogText() =>
            File.ReadAllText(Path.Combine(Root, "BepInEx", "LogOutput.log"));
    }
}
