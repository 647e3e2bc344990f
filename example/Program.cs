// The start: does the host's part (the game started as host, BepInEx's chainloader loading the map loader and
// BoomLagoon from their DLLs, the lagoon's placeholder layout and the raid kit's placeholder bundle, the travel there)
// and then lets game time run until the bomber's first air raid has dropped and blown.
using System;
using BepInEx.Bootstrap;
using UnityEngine;

namespace BoomLagoon.Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string root = AppContext.BaseDirectory;
            GameHost.StartHost();
            Chainloader.Initialize(root, root);
            Chainloader.Start();
            Engine.Run(1f);
            LagoonLayout.RegisterRaidKit();
            LagoonLayout.Travel();
            Engine.Run(args.Length > 0 ? float.Parse(args[0], System.Globalization.CultureInfo.InvariantCulture) : 400f);
        }
    }
}
