using System;
using System.Collections;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BoomLagoon.Amenities;

/// <summary>
/// Puts a shopkeeper at the gun shop's SPOT marker "GunShopSeller" when that spot is empty.
/// <para>
/// Appearance is the game's Military NPC 2 prefab (Resources.Load("npcs/island5/Military NPC 2"))
/// re-stamped to NPC id 201. The instance is created under an INACTIVE temp holder while
/// re-stamping/reparenting, then activated, so <c>Awake</c> reads the new id.
/// </para>
/// </summary>
public class SellerNpcSpawner : LagoonSceneComponent
{
    /// <summary>
    /// Spawning waits for one frame so the island holder and markers exist first.
    /// </summary>
    protected override void OnLagoonLoaded(Scene scene) => StartCoroutine(Spawn(scene));

    private const string MarkerName = "GunShopSeller";
    private const string ResourcePath = "npcs/island5/Military NPC 2";
    private const byte NpcId = 201;

    private static readonly FieldInfo NpcIdField = typeof(NPC).GetField("_id",
        BindingFlags.Instance | BindingFlags.NonPublic);

    private static IEnumerator Spawn(Scene scene)
    {
        yield return null;

        var holder = SceneUtil.FindIslandHolder(scene);
        if (holder == null) yield break;

        var marker = FindChildRecursive(holder.transform, MarkerName);
        if (marker == null) yield break; // this island has no such spot
        // Any child under the marker counts as an existing seller, so a second load never adds a
        // duplicate.
        if (marker.childCount > 0) yield break; // already filled — leave it

        var prefab = Resources.Load<GameObject>(ResourcePath);
        if (prefab == null)
        {
            Plugin.Log?.LogWarning($"[Seller] Resources.Load('{ResourcePath}') returned null; no seller spawned.");
            yield break;
        }

        // While parented to an inactive holder the instance stays inactive, so its Awake waits
        // until the id is changed.
        var temp = new GameObject("BoomLagoon_SellerTemp");
        temp.SetActive(false);
        // With worldPositionStays false, the instance keeps the prefab's local transform under the
        // temp holder.
        var inst = UnityEngine.Object.Instantiate(prefab, temp.transform, false);

        var npc = inst.GetComponentInChildren<NPC>(true);
        // If the id cannot be set, the seller is still placed with the prefab's own id.
        if (npc != null && NpcIdField != null)
        {
            try { NpcIdField.SetValue(npc, NpcId); }
            catch (Exception ex) { Plugin.Log?.LogWarning($"[Seller] could not re-stamp NPC id: {ex.Message}"); }
        }
        else Plugin.Log?.LogWarning("[Seller] loaded prefab has no NPC component (or _id field missing).");

        // Reparenting first means the temp holder can be destroyed without taking the instance
        // along.
        inst.transform.SetParent(marker, false);
        inst.transform.localPosition = Vector3.zero;
        inst.transform.localRotation = Quaternion.identity;
        // Position, rotation and scale are reset so the seller sits exactly on the marker.
        inst.transform.localScale = Vector3.one;
        inst.SetActive(true); // Awake now reads id 201
        UnityEngine.Object.Destroy(temp);
        Plugin.Log?.LogInfo($"[Seller] Spawned '{ResourcePath}' on '{MarkerName}' (id {NpcId}).");
    }

    /// <summary>
    /// A depth-first search that returns the first match in child order, checking each child before
    /// its descendants.
    /// </summary>
    private static Transform FindChildRecursive(Transform parent, string name)
    {
        for (int i = 0; i < parent.childCount; i++)
        {
            var c = parent.GetChild(i);
            if (c.name == name) return c;
            var sub = FindChildRecursive(c, name);
            if (sub != null) return sub;
        }
        return null;
    }
}
