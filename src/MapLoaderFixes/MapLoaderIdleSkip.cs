/*
 * Stops the map loader's per-frame Update once it reports being done. Install finds the loader's
 * Plugin type by name, binds accessors to two of its private flags and adds a Harmony prefix to
 * its Update. The prefix lets Update run until both flags are true and skips it from then on; if
 * the type, a field or the patch is missing, nothing is skipped.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace BoomLagoon.MapLoaderFixes
{
    /// <summary>
    /// HTF Map Loader's Plugin.Update runs every frame. Once its maps are registered and its
    /// triggers verified, it has nothing left to do, so it is skipped from then on.
    /// </summary>
    internal static class MapLoaderIdleSkip
    {
        private const string LoaderPluginType = "HTFMapLoader.Plugin";

        /// <summary>
        /// Accessors to the loader's _registered and _verifiedRegisteredTriggers fields; a null
        /// _registeredRef makes the prefix pass through.
        /// </summary>
        private static AccessTools.FieldRef<object, bool> _registeredRef;
        private static AccessTools.FieldRef<object, bool> _verifiedRef;
        private static bool _loggedIdle;

        internal static void Install(Harmony harmony)
        {
            // Looked up by name so no compile-time reference to the loader is needed; a missing
            // type only logs and returns.
            Type loaderType = AccessTools.TypeByName(LoaderPluginType);
            if (loaderType == null)
            {
                Plugin.Log?.LogWarning("[MapLoader] HTFMapLoader.Plugin not found; leaving its Update alone.");
                return;
            }

            try
            {
                // Both accessors are bound before patching, so a renamed field throws here and
                // Update is never patched.
                _registeredRef = AccessTools.FieldRefAccess<bool>(loaderType, "_registered");
                _verifiedRef = AccessTools.FieldRefAccess<bool>(loaderType, "_verifiedRegisteredTriggers");
                harmony.Patch(
                    AccessTools.Method(loaderType, "Update"),
                    prefix: new HarmonyMethod(AccessTools.Method(typeof(MapLoaderIdleSkip), nameof(SkipWhenIdle))));
            }
            catch (Exception ex)
            {
                // A null accessor makes SkipWhenIdle return true, so Update keeps running.
                _registeredRef = null;
                Plugin.Log?.LogWarning($"[MapLoader] HTF Map Loader has changed shape; leaving its Update alone: {ex.Message}");
                return;
            }

            Plugin.Log?.LogInfo("[MapLoader] HTF Map Loader's per-frame radar scan will be skipped once its maps are registered.");
        }

        /// <summary>
        /// Low priority orders this prefix after normal-priority prefixes on the same method.
        /// </summary>
        [HarmonyPriority(Priority.Low)]
        private static bool SkipWhenIdle(object __instance)
        {
            if (_registeredRef == null) return true;
            // Update keeps running until both flags are true; from then on returning false skips
            // it on every call.
            if (!_registeredRef(__instance) || !_verifiedRef(__instance)) return true;

            if (!_loggedIdle)
            {
                _loggedIdle = true;
                Plugin.Log?.LogInfo("[MapLoader] Maps registered and triggers verified; its Update is idle from here.");
            }
            return false;
        }
    }
}
