/*
 * Takes one inventory per island scene of what it submits for rendering and what runs each frame,
 * and writes it as a markdown section. A sceneLoaded handler starts a coroutine that waits out the
 * load, confirms the scene is still loaded and has an island holder, then claims its name in
 * _censused. Census gathers components under every root, including inactive ones, and the Append
 * helpers keep only enabled and active objects while building the text. Write logs each non-blank
 * line and appends the section to the run's census file, so all island scenes of one run share a
 * single file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BoomLagoon.Diagnostics;

/// <summary>
/// Scene census: once per loaded island scene, tally what the static scene costs to
/// submit and what runs on it every frame -- renderers, shared materials, shaders,
/// triangles, colliders, simulated rigidbodies, effects, lights, audio sources,
/// per-frame scripts -- and write it to the log and to Telemetry/census-&lt;stamp&gt;.md.
///
/// A scene is censused once per run, identified by its name.
/// </summary>
public class SceneCensus : MonoBehaviour
{
    /// <summary>
    /// A name is claimed only when its census is about to run, so a scene rejected as non-island
    /// stays eligible if it loads again.
    /// </summary>
    private readonly HashSet<string> _censused = new();

    /// <summary>
    /// Subscription is tied to enable and disable, so a disabled component receives no load events.
    /// </summary>
    private void OnEnable() => SceneManager.sceneLoaded += HandleSceneLoaded;
    private void OnDisable() => SceneManager.sceneLoaded -= HandleSceneLoaded;

    private void HandleSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        if (!scene.IsValid()) return;
        // Each scene name is censused only once per run.
        if (_censused.Contains(scene.name)) return;
        // If the same name loads twice before settling, two coroutines may start; the Add check
        // before the census lets only one of them write.
        StartCoroutine(CensusWhenSettled(scene));
    }

    private IEnumerator CensusWhenSettled(Scene scene)
    {
        // sceneLoaded fires as the scene's objects start activating; give the rest of
        // the load -- and any loading screen held open on it -- time to finish before
        // reading counts, and only read island scenes.
        yield return null;
        while (IslandManager.IsLoading) yield return null;
        // A realtime wait, so a timeScale of zero during loading doesn't hold it forever.
        yield return new WaitForSecondsRealtime(2f);
        // The scene may have unloaded during the waits.
        if (!scene.IsValid() || !scene.isLoaded) yield break;
        // A scene without an island holder ends here without claiming its name.
        if (SceneUtil.FindIslandHolder(scene) == null) yield break;
        if (!_censused.Add(scene.name)) yield break;
        // A failed census is logged and ends this coroutine without affecting others.
        try { Write(Census(scene)); }
        catch (Exception e) { Plugin.Log?.LogWarning("[Perf] Census of '" + scene.name + "' failed: " + e); }
    }

    private static string Census(Scene scene)
    {
        var roots = scene.GetRootGameObjects();
        int objects = 0, active = 0;
        var renderers = new List<Renderer>();
        var meshFilters = new List<MeshFilter>();
        var behaviours = new List<MonoBehaviour>();
        var colliders = new List<Collider>();
        var particles = new List<ParticleSystem>();
        var lights = new List<Light>();
        var rigidbodies = new List<Rigidbody>();
        var audioSources = new List<AudioSource>();
        foreach (var root in roots)
        {
            if (root == null) continue;
            // Each GameObject has exactly one Transform, so this counts GameObjects, inactive ones
            // included because of the true argument.
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
            {
                objects++;
                if (t.gameObject.activeInHierarchy) active++;
            }
            // These lists include disabled and inactive components; each helper applies its own
            // filters.
            renderers.AddRange(root.GetComponentsInChildren<Renderer>(true));
            meshFilters.AddRange(root.GetComponentsInChildren<MeshFilter>(true));
            behaviours.AddRange(root.GetComponentsInChildren<MonoBehaviour>(true));
            colliders.AddRange(root.GetComponentsInChildren<Collider>(true));
            particles.AddRange(root.GetComponentsInChildren<ParticleSystem>(true));
            lights.AddRange(root.GetComponentsInChildren<Light>(true));
            rigidbodies.AddRange(root.GetComponentsInChildren<Rigidbody>(true));
            audioSources.AddRange(root.GetComponentsInChildren<AudioSource>(true));
        }

        var sb = new StringBuilder(4096);
        sb.Append("## ").Append(scene.name).Append(" -- ").Append(DateTime.Now.ToString("s")).AppendLine();
        sb.AppendLine();
        sb.Append("GameObjects: ").Append(objects).Append(" (").Append(active)
          .Append(" active), roots ").Append(roots.Length).AppendLine();

        AppendRenderers(sb, renderers, meshFilters);
        AppendScripts(sb, behaviours);
        AppendPhysics(sb, colliders, rigidbodies);
        // The particle system count includes inactive ones, while the playing count uses
        // isPlaying.
        sb.Append("ParticleSystems: ").Append(particles.Count).Append(" (")
          .Append(CountPlaying(particles)).Append(" playing), Lights: ").Append(lights.Count)
          .Append(", AudioSources: ").Append(audioSources.Count).AppendLine();
        sb.AppendLine();
        return sb.ToString();
    }

    private static void AppendRenderers(StringBuilder sb, List<Renderer> renderers,
        List<MeshFilter> meshFilters)
    {
        // Every counter here covers only renderers that are enabled and active in the hierarchy.
        int enabledActive = 0, staticBatched = 0, shadowCasters = 0, slots = 0,
            instancedSlots = 0;
        var distinctMaterials = new HashSet<Material>();
        var shaders = new HashSet<string>();
        var materialUse = new Dictionary<string, int>();
        foreach (var r in renderers)
        {
            if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
            enabledActive++;
            if (r.isPartOfStaticBatch) staticBatched++;
            if (r.shadowCastingMode != UnityEngine.Rendering.ShadowCastingMode.Off) shadowCasters++;
            var materials = r.sharedMaterials;
            if (materials == null) continue;
            // Slots count every material entry, including null ones, which are skipped below.
            slots += materials.Length;
            foreach (var m in materials)
            {
                if (m == null) continue;
                distinctMaterials.Add(m);
                if (m.enableInstancing) instancedSlots++;
                if (m.shader != null) shaders.Add(m.shader.name);
                // Use is counted per slot and keyed by material name, so different materials
                // sharing a name are merged.
                materialUse.TryGetValue(m.name, out int uses);
                materialUse[m.name] = uses + 1;
            }
        }

        long triangles = 0;
        foreach (var f in meshFilters)
        {
            // Meshes count when their object is active, whatever the state of the renderer.
            if (f == null || f.sharedMesh == null || !f.gameObject.activeInHierarchy) continue;
            var mesh = f.sharedMesh;
            // Each submesh adds its index count divided by 3; for example, 36 indices add 12
            // triangles.
            for (int s = 0; s < mesh.subMeshCount; s++)
                triangles += mesh.GetIndexCount(s) / 3;
        }

        sb.Append("Renderers: ").Append(renderers.Count).Append(" (")
          .Append(enabledActive).Append(" enabled+active), ")
          .Append("statically batched ").Append(staticBatched).Append('/').Append(enabledActive)
          .Append(", shadow casters ").Append(shadowCasters).AppendLine();
        sb.Append("Material slots (draw submissions before batching): ").Append(slots)
          .Append(", distinct materials ").Append(distinctMaterials.Count)
          .Append(" (GPU-instanced slots ").Append(instancedSlots).Append(')').AppendLine();
        sb.Append("Shaders: ").Append(shaders.Count).Append(" -- ")
          .Append(string.Join(", ", Sorted(shaders))).AppendLine();
        sb.Append("Triangles (active meshes, submitted): ").Append(triangles).AppendLine();
        sb.Append("Top materials by renderer count: ").Append(TopPairs(materialUse, 8)).AppendLine();
    }

    // Counts active behaviours whose scripts define the per-frame callbacks,
    // OnGUI included.
    private static void AppendScripts(StringBuilder sb, List<MonoBehaviour> behaviours)
    {
        int updates = 0, lateUpdates = 0, fixedUpdates = 0, onGui = 0;
        var perType = new Dictionary<string, int>();
        foreach (var b in behaviours)
        {
            if (b == null || !b.isActiveAndEnabled) continue;
            var type = b.GetType();
            // A type is added to perType once per behaviour, even if it defines several callbacks;
            // for example, a script with Update and LateUpdate raises both totals but adds only 1
            // to its type.
            bool counted = false;
            if (HasMessage(type, "Update")) { updates++; counted = true; }
            if (HasMessage(type, "LateUpdate")) { lateUpdates++; counted = true; }
            if (HasMessage(type, "FixedUpdate")) { fixedUpdates++; counted = true; }
            if (HasMessage(type, "OnGUI")) { onGui++; counted = true; }
            if (counted)
            {
                perType.TryGetValue(type.Name, out int c);
                perType[type.Name] = c + 1;
            }
        }
        // CountActive uses the same active-and-enabled test as the loop above.
        sb.Append("Active MonoBehaviours: ").Append(CountActive(behaviours)).Append('/')
          .Append(behaviours.Count).Append(" -- with Update ").Append(updates)
          .Append(", LateUpdate ").Append(lateUpdates).Append(", FixedUpdate ")
          .Append(fixedUpdates).Append(", OnGUI ").Append(onGui).AppendLine();
        sb.Append("Top per-frame script types: ").Append(TopPairs(perType, 8)).AppendLine();
    }

    private static void AppendPhysics(StringBuilder sb, List<Collider> colliders,
        List<Rigidbody> rigidbodies)
    {
        // Triggers are counted on top of the shape counts, so a trigger box appears in both box
        // and triggers.
        int box = 0, sphere = 0, capsule = 0, mesh = 0, nonConvex = 0, other = 0, triggers = 0;
        foreach (var c in colliders)
        {
            if (c == null || !c.enabled || !c.gameObject.activeInHierarchy) continue;
            if (c.isTrigger) triggers++;
            if (c is BoxCollider) box++;
            else if (c is SphereCollider) sphere++;
            else if (c is CapsuleCollider) capsule++;
            else if (c is MeshCollider mc)
            {
                mesh++;
                if (!mc.convex) nonConvex++;
            }
            else other++;
        }
        int dynamicBodies = 0;
        foreach (var rb in rigidbodies)
        {
            // A Rigidbody counts as simulated only if its object is active and it is not
            // kinematic.
            if (rb != null && rb.gameObject.activeInHierarchy && !rb.isKinematic) dynamicBodies++;
        }
        sb.Append("Colliders (active): box ").Append(box).Append(", sphere ").Append(sphere)
          .Append(", capsule ").Append(capsule).Append(", mesh ").Append(mesh)
          .Append(" (").Append(nonConvex).Append(" non-convex), other ").Append(other)
          .Append("; triggers ").Append(triggers).AppendLine();
        sb.Append("Rigidbodies (active): ").Append(dynamicBodies).Append(" simulated").AppendLine();
    }

    // Walks the methods declared by the type and its bases, up to but not including
    // MonoBehaviour, so only scripts that actually define the callback count.
    private static bool HasMessage(Type type, string name)
    {
        // Walking BaseType with DeclaredOnly finds callbacks a script inherits from its own base
        // scripts, and NonPublic finds private ones. Stopping at MonoBehaviour keeps Unity's base
        // classes out.
        for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
        {
            if (t.GetMethod(name, System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic |
                System.Reflection.BindingFlags.DeclaredOnly) != null) return true;
        }
        return false;
    }

    private static int CountActive(List<MonoBehaviour> behaviours)
    {
        int n = 0;
        foreach (var b in behaviours)
        {
            if (b != null && b.isActiveAndEnabled) n++;
        }
        return n;
    }

    private static int CountPlaying(List<ParticleSystem> systems)
    {
        int n = 0;
        foreach (var s in systems)
        {
            if (s != null && s.isPlaying) n++;
        }
        return n;
    }

    private static List<string> Sorted(HashSet<string> values)
    {
        var list = new List<string>(values);
        // Ordinal sorting gives the same order under any culture.
        list.Sort(StringComparer.Ordinal);
        return list;
    }

    private static string TopPairs(Dictionary<string, int> counts, int take)
    {
        if (counts.Count == 0) return "(none)";
        var pairs = new List<KeyValuePair<string, int>>(counts);
        // Sorts by count descending, with ties ordered by key ordinally; for example, {B:5, A:5,
        // C:2} with take 2 gives "A x5, B x5, +1 more".
        pairs.Sort((a, b) => b.Value != a.Value
            ? b.Value.CompareTo(a.Value)
            : string.CompareOrdinal(a.Key, b.Key));
        var sb = new StringBuilder();
        for (int i = 0; i < pairs.Count && i < take; i++)
        {
            if (i > 0) sb.Append(", ");
            sb.Append(pairs[i].Key).Append(" x").Append(pairs[i].Value);
        }
        if (pairs.Count > take) sb.Append(", +").Append(pairs.Count - take).Append(" more");
        return sb.ToString();
    }

    private static void Write(string report)
    {
        // AppendLine may end lines with "\r\n"; splitting on '\n' leaves a '\r' that TrimEnd
        // removes. Blank lines are skipped in the log but kept in the file.
        foreach (var line in report.Split('\n'))
        {
            if (line.Trim().Length == 0) continue;
            Plugin.Log?.LogInfo("[Perf] " + line.TrimEnd());
        }
        var path = TelemetryPaths.File("census");
        // With no telemetry folder, the report reaches the log only.
        if (path == null) return;
        path += ".md";
        try
        {
            // Appends, so every censused scene of the run accumulates in the same stamped file.
            File.AppendAllText(path, report);
        }
        catch (Exception e)
        {
            // A failed file write is only logged; the log lines above have already been written.
            Plugin.Log?.LogWarning("[Perf] Can't write " + path + " (" + e.Message + ").");
        }
    }
}
