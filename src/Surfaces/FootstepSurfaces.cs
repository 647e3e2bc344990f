using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BoomLagoon.Surfaces;

/// <summary>Gives the bundled island geometry the game's footstep sounds:
/// a <see cref="SurfaceManager"/> whose surface types map each island
/// mesh to one of the game's footstep sounds, sand for the terrain, wood for
/// the structures and metal for the military boxes.</summary>
public class FootstepSurfaces : LagoonSceneComponent
{
    /// <summary>Mesh name (trailing '(N)' dedupe suffix and "(Clone)"
    /// stripped) → footstep sound.</summary>
    private static readonly Dictionary<string, string> StepSoundBySurface = new Dictionary<string, string>
    {
        { "LagoonTerrain", SandStepSound },
        { "Pier", WoodStepSound },
        { "Pier_box", WoodStepSound },
        { "PierPlatform", WoodStepSound },
        { "GatheringPlatform", WoodStepSound },
        { "Ramp", WoodStepSound },
        { "Base", WoodStepSound },
        { "Cap", WoodStepSound },
        { "Step", WoodStepSound },
        { "BenchSmall", WoodStepSound },
        { "Tent", WoodStepSound },
        { "MilitaryBox", MetalStepSound },
        { "MilitaryBox2", MetalStepSound },
    };

    /// <summary>
    /// Strips a trailing " (3)"-style duplicate suffix, so "Pier (3)" and "Pier(12)" both look up
    /// as "Pier". Only one suffix at the end is removed.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex NumericSuffix =
        new System.Text.RegularExpressions.Regex(@"\s*\(\d+\)$");

    /// <summary>
    /// The game's footstep sounds that the lookup table above hands out.
    /// </summary>
    private const string SandStepSound = "Footstep_Sand_V";
    private const string WoodStepSound = "Footstep_Wood_V";
    private const string MetalStepSound = "Footstep_Metal_V";

    // SurfaceManager's private serialized field holding the surface table.
    private static readonly System.Reflection.FieldInfo SurfaceTypesField =
        AccessTools.Field(typeof(SurfaceManager), "_surfaceTypes");

    protected override void OnLagoonLoaded(Scene scene)
    {
        if (!Config.Surface.FootstepSoundsEnabled.Value)
            return;

        GameObject lagoon = SceneUtil.FindIslandHolder(scene);
        if (lagoon == null)
            return;

        // Keys are sound names, so every surface sharing a sound ends up in one surface type; an
        // empty result means no known mesh was found.
        Dictionary<string, List<Transform>> transformsBySound = GroupSurfacesBySound(lagoon);
        if (transformsBySound.Count == 0)
        {
            Plugin.Log?.LogWarning(
                "[Surfaces] No known lagoon surfaces found; footstep sounds left at the default.");
            return;
        }

        SurfaceManager.SurfaceType[] surfaceTypes = BuildSurfaceTypes(transformsBySound);
        CreateSurfaceManager(lagoon.transform, surfaceTypes);

        int surfaces = 0;
        foreach (List<Transform> transforms in transformsBySound.Values)
            surfaces += transforms.Count;
        Plugin.Log?.LogInfo(
            $"[Surfaces] Registered footstep sounds for {surfaces} surface(s) across {surfaceTypes.Length} sound type(s).");
    }

    /// <summary>Known island meshes under the lagoon, grouped by the footstep
    /// sound they should have. Unknown meshes are left at the default sound.</summary>
    private static Dictionary<string, List<Transform>> GroupSurfacesBySound(GameObject islandHolder)
    {
        var transformsBySound = new Dictionary<string, List<Transform>>();
        // Includes inactive children, so structures that are disabled at load still get their
        // sound when later enabled.
        foreach (Transform transform in islandHolder.GetComponentsInChildren<Transform>(true))
        {
            // "(Clone)" is stripped before the numeric suffix, so "Pier (2)(Clone)" reduces to
            // "Pier".
            string meshName = SceneUtil.StripClone(transform.name);
            meshName = NumericSuffix.Replace(meshName, string.Empty);
            // Lookup is exact and case-sensitive; any mesh not in the table keeps the game's
            // default step sound.
            if (!StepSoundBySurface.TryGetValue(meshName, out string stepSoundName))
                continue;

            if (!transformsBySound.TryGetValue(stepSoundName, out List<Transform> list))
            {
                list = new List<Transform>();
                transformsBySound[stepSoundName] = list;
            }
            list.Add(transform);
        }
        return transformsBySound;
    }

    private static SurfaceManager.SurfaceType[] BuildSurfaceTypes(
        Dictionary<string, List<Transform>> transformsBySound)
    {
        // One entry per distinct sound: at most three here, sand, wood and metal.
        var list = new List<SurfaceManager.SurfaceType>(transformsBySound.Count);
        foreach (KeyValuePair<string, List<Transform>> pair in transformsBySound)
        {
            list.Add(new SurfaceManager.SurfaceType
            {
                StepSoundName = pair.Key,
                Transforms = pair.Value.ToArray()
            });
        }
        return list.ToArray();
    }

    /// <summary>Spawns the surface manager under the lagoon and injects the
    /// surface table while its object is inactive, so the table is in place
    /// before the component first runs.</summary>
    private static void CreateSurfaceManager(Transform parent, SurfaceManager.SurfaceType[] surfaceTypes)
    {
        var surfaceManagerObject = new GameObject("BoomLagoonSurfaceManager");
        surfaceManagerObject.transform.SetParent(parent, false);

        // The object is kept inactive while the component is added so its startup code does not
        // run before the table is injected; reactivating it then runs that code with the table
        // already set.
        surfaceManagerObject.SetActive(false);
        var surfaceManager = surfaceManagerObject.AddComponent<SurfaceManager>();
        // If the private field is not found, the manager is still created but with no surface
        // table.
        SurfaceTypesField?.SetValue(surfaceManager, surfaceTypes);
        surfaceManagerObject.SetActive(true);
    }
}
