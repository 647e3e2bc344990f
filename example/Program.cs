// The start: does the host's part (the game started as host, BepInEx's chainloader loading the
// map loader and BoomLagoon from their DLLs) and then lets game time run.
using System;
using BepInEx.Bootstrap;
using UnityEngine;

namespace BoomLagoon.Example
{
    public static class Program
    {
        public static void Main()
        {
            string root = AppContext.BaseDirectory;
            GameHost.StartHost();
            Chainloader.Initialize(root, root);
            Chainloader.Start();
            Engine.Run(1f);
        }
    }
}
