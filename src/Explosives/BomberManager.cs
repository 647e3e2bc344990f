/*
 * When the lagoon scene loads, this finds the bomber's root object by name, takes its plane and
 * bomb children and an optional siren from anywhere in the scene, and wires them into a BomberRaid
 * on the root. Setup runs as a coroutine. It waits two frames, then waits for RaidKit to load
 * before adding any components. It stops quietly if the root is missing or destroyed, and stops
 * with a warning if the plane or bomb is missing; a missing siren only costs the sound.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BoomLagoon.Explosives;

/// <summary>Sets up the lagoon's air raid: the bomb plane, its bomb and the siren.</summary>
public class BomberManager : LagoonSceneComponent
{
    protected override void OnLagoonLoaded(Scene scene) => StartCoroutine(Setup(scene));

    private IEnumerator Setup(Scene scene)
    {
        yield return null;
        yield return null;

        Transform root = FindByName(scene, Config.Bomber.RootName);
        if (root == null) yield break;

        Transform plane = FindChild(root, Config.Bomber.PlaneName);
        Transform bomb = FindChild(root, Config.Bomber.BombName);
        Transform siren = FindByName(scene, Config.Bomber.SirenName);
        AudioSource sirenSource = siren != null ? siren.GetComponent<AudioSource>() : null;
        if (plane == null || bomb == null)
        {
            Plugin.Log?.LogWarning("[Bomber] 'Bomber' is missing its 'BombPlane' or 'ABomb' child; no air raids.");
            yield break;
        }

        if (sirenSource != null) GameAudio.Route(sirenSource);
        else Plugin.Log?.LogWarning("[Bomber] No AudioSource on 'AirRaidSiren'; air raids will run without the siren.");

        yield return RaidKit.EnsureLoaded();
        // The root can be destroyed while RaidKit loads, and Unity's null check then reports it as
        // null, so setup ends here.
        if (root == null) yield break;

        // The fade is added only when the root lacks one, so a repeat run doesn't stack a second
        // fade.
        if (root.GetComponent<BomberFade>() == null)
            root.gameObject.AddComponent<BomberFade>().Init(RaidKit.FadeMaterial, visible: true);

        var raid = root.GetComponent<BomberRaid>();
        // An existing BomberRaid is reused, but Init is still called, so a repeat run re-wires it
        // with the parts found this time.
        if (raid == null) raid = root.gameObject.AddComponent<BomberRaid>();
        raid.Init(root.GetComponent<Animation>(), plane, bomb, sirenSource,
            kit: false, impactParent: root.parent);
    }

    private static Transform FindByName(Scene scene, string name)
    {
        foreach (GameObject root in scene.GetRootGameObjects())
        {
            if (root == null) continue;
            Transform found = FindChild(root.transform, name);
            if (found != null) return found;
        }
        return null;
    }

    internal static Transform FindChild(Transform root, string name)
    {
        // Includes the root itself and inactive descendants, and returns the first name match
        // ignoring case.
        foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
            if (string.Equals(t.name, name, System.StringComparison.OrdinalIgnoreCase)) return t;
        return null;
    }
}
