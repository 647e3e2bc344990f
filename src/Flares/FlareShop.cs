/*
 * When the lagoon loads, this sets up a buyable Air Raid Flare that floats on the water beside the
 * FatManBomb. Place waits two frames, then checks the shared flare model and three private
 * Interactable fields reached by reflection. It then finds the island holder and a drop point and
 * builds the stand. The stand is an inactive object that gets a trigger collider, the flare model,
 * a text anchor and a FlarePurchasable whose private fields are filled before the object wakes.
 * Buying sends a BuyItem request that FlareBuyPatch serves on the server, and FlareBuoy keeps the
 * stand on the surface, rocking gently.
 */
using System.Collections;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using BoomLagoon.Explosives;
using BoomLagoon.MapLoaderFixes;
using BoomLagoon.Net;

namespace BoomLagoon.Flares;

/// <summary>Puts the flare on sale on the FatManBomb in the lagoon.</summary>
public class FlareShop : LagoonSceneComponent
{
    /// <summary>
    /// Each field is looked up once; any that no longer exists comes back null, and Place then
    /// stops before building.
    /// </summary>
    private static readonly FieldInfo ModelsToOutline = AccessTools.Field(typeof(Interactable), "_modelsToOutline");
    private static readonly FieldInfo InteractCol = AccessTools.Field(typeof(Interactable), "_interactCol");
    private static readonly FieldInfo TextTarget = AccessTools.Field(typeof(Interactable), "_textTarget");

    const string DisplayName = "AirRaidFlare (Purchasable)";

    protected override void OnLagoonLoaded(Scene scene) => StartCoroutine(Place(scene));

    private static IEnumerator Place(Scene scene)
    {
        yield return null;
        yield return null;
        if (!scene.IsValid() || !scene.isLoaded) yield break;

        if (!FlareModel.TryBuildShared())
        {
            Plugin.Log?.LogWarning("[Flare] The vanilla 'badball' wasn't found; the lagoon doesn't sell the Air Raid Flare.");
            yield break;
        }
        if (ModelsToOutline == null || InteractCol == null || TextTarget == null)
        {
            Plugin.Log?.LogWarning("[Flare] The game's purchasable fields have changed; the lagoon doesn't sell flares.");
            yield break;
        }

        GameObject holder = SceneUtil.FindIslandHolder(scene);
        if (holder == null) yield break;
        if (!TryFindDropPoint(scene, out Vector3 at))
        {
            Plugin.Log?.LogWarning("[Flare] Couldn't find the FatManBomb in the lagoon; the lagoon doesn't sell flares.");
            yield break;
        }

        Build(holder.transform, at);
        Plugin.Log?.LogInfo($"[Flare] {FlareDefinition.DisplayName} for sale at ({at.x:F1}, {at.z:F1}), on the FatManBomb.");
    }

    /// <summary>The point near the FatManBomb, set on the water's surface.</summary>
    private static bool TryFindDropPoint(Scene scene, out Vector3 at)
    {
        foreach (GameObject root in scene.GetRootGameObjects())
        {
            if (root == null) continue;
            foreach (FatManBombTarget target in root.GetComponentsInChildren<FatManBombTarget>(true))
            {
                // Impact-point targets are skipped, and the first other target found decides the
                // spot.
                if (target.IsImpactPoint) continue;
                MeshFilter frame = target.GetComponentInChildren<MeshFilter>(true);
                // Takes the world-space centre of the first child mesh's bounds, or the target's
                // own position when there's no mesh, then moves y down or up to the water height
                // there.
                at = frame != null && frame.sharedMesh != null
                    ? frame.transform.TransformPoint(frame.sharedMesh.bounds.center)
                    : target.transform.position;
                at.y = WaterManager.GetWaterHeight(at);
                return true;
            }
        }
        at = default;
        return false;
    }

    /// <summary>
    /// FlareBuoy adds this same offset every frame, so the stand stays at the height it was built
    /// at relative to the water.
    /// </summary>
    internal const float RootAboveWater = 0.4f;

    private static void Build(Transform parent, Vector3 waterPoint)
    {
        var root = new GameObject(DisplayName);
        root.SetActive(false);              // configured before anything wakes
        root.transform.SetParent(parent, false);
        root.transform.position = waterPoint + Vector3.up * RootAboveWater;
        BakedInteractableRepair.RestoreInteractionLayer(root);

        // The trigger the player's sphere cast meets when it points at us.
        var col = root.AddComponent<BoxCollider>();
        col.isTrigger = true;
        // A box 1.8 tall centred 0.3 up spans from 0.6 below the root to 1.2 above it.
        col.center = new Vector3(0f, 0.3f, 0f);
        col.size = new Vector3(0.8f, 1.8f, 0.8f);

        var model = new GameObject(FlareModel.BodyName);
        model.transform.SetParent(root.transform, false);
        FlareModel.Dress(model);
        // With the root 0.4 above the water, the model's origin ends up 0.095 below the surface.
        model.transform.localPosition = Vector3.down * 0.495f;

        var text = new GameObject("TextTarget").transform;
        text.SetParent(root.transform, false);
        text.localPosition = new Vector3(0f, 0.2f, 0f);

        var purchasable = root.AddComponent<FlarePurchasable>();
        // The model is the only outline entry, and Interact uses its position as the bought
        // flare's spawn point.
        ModelsToOutline.SetValue(purchasable, new[] { model });
        InteractCol.SetValue(purchasable, col);
        TextTarget.SetValue(purchasable, text);
        root.AddComponent<FlareEffects>();
        root.AddComponent<FlareBuoy>();

        // The added components wake only now, after the reflected fields and collider are in
        // place.
        root.SetActive(true);
    }
}

/// <summary>The FatManBomb's price tag.</summary>
internal sealed class FlarePurchasable : Purchasable
{
    /// <summary>
    /// Buying while holding something is allowed; the held item travels with the request, and the
    /// server stores or drops it.
    /// </summary>
    public override bool InteractableWhenHoldingItem => true;

    protected override void Awake()
    {
        base.Awake();
        // Cost, currency and hover text are set on wake and again on every hover, so they follow
        // FlareDefinition's values at that moment.
        Refresh();
    }

    public override void Hover()
    {
        Refresh();
        base.Hover();
    }

    public override void Interact(Player player)
    {
        // Nothing happens without a server instance; when the buyer can't afford the flare, only
        // the failure effects play after base.Interact.
        if (!Server.Instance) return;
        base.Interact(player);
        if (!MoneyManager.CanAfford(_customCost, _customCurrency))
        { base.CantBuyEffects(); return; }

        Item flare = FlareMark.BasePrefab;
        if (flare == null) return;
        player.Hands.PrepareForItemPickup(flare.ID);
        // The flare is placed at the model's position, with the stand's rotation turned 90 degrees
        // about x.
        Server.Instance.BuyItem(FlareDefinition.PurchaseRequestId, player, player.Holding.HeldItem,
                                _modelsToOutline[0].transform.position,
                                transform.rotation * Quaternion.Euler(90f, 0f, 0f), false);
    }

    private void Refresh()
    {
        _customCost = FlareDefinition.Cost;
        _customCurrency = Currency.Credits;
        // The hover text has three lines: name, dollar price and the pickup input.
        _hoverString = $"{FlareDefinition.DisplayName}\n${FlareDefinition.Cost}\n{SpriteManager.GetPickUpInput()}";
    }
}

/// <summary>Floats the pad on the water and sways it a little.</summary>
internal sealed class FlareBuoy : MonoBehaviour
{
    private const float TiltDegrees = 4f;
    private float _phase;

    /// <summary>
    /// A random phase of up to 10 seconds keeps separate stands from swaying in step.
    /// </summary>
    private void Awake() => _phase = UnityEngine.Random.value * 10f;

    private void LateUpdate()
    {
        Vector3 p = transform.position;
        // Only y changes each frame: it becomes the water height at the current x and z plus the
        // root offset.
        float water = WaterManager.GetWaterHeight(p) + FlareShop.RootAboveWater;
        transform.position = new Vector3(p.x, water, p.z);

        float t = Time.time + _phase;
        // Tilts up to 4 degrees about x and z, with periods of about 7.0 and 9.0 seconds (2π/0.9
        // and 2π/0.7).
        transform.rotation = Quaternion.Euler(Mathf.Sin(t * 0.9f) * TiltDegrees, 0f,
                                              Mathf.Sin(t * 0.7f + 1.3f) * TiltDegrees);
    }
}
