/*
 * After a lagoon scene loads, a coroutine waits two frames, finds the island holder and visits
 * every Purchasable beneath it, inactive ones included. For each one it restores the interaction
 * layer, prunes the outline list and, for motor and radar types, points their localized name at
 * the "Item Labels" table. Then, for GameObject names listed in Refs, it fills the named
 * non-public field through reflection with an asset from Resources. Each step has its own error
 * handling, so one failure is logged and counted without stopping the loop, and a single summary
 * line closes the pass.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BoomLagoon.MapLoaderFixes;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BoomLagoon.Amenities;

/// <summary>
/// Asset-wires the kiosk property refs the map's bundle left null:
/// gun/melee/equipment purchasables _itemToPurchase, Baitshop BoatBaitPurchase._bait,
/// Attachments Sharpness._info, and the localized names of motor and radar purchasables.
/// Each category refuses to fire while its asset ref is null (approve → purchase does nothing,
/// menus show blank).
///
/// Also restores purchasables to the base game's baked-in interaction layer
/// (<see cref="BakedInteractableRepair"/>).
/// </summary>
public class BakedPurchasableWiring : LagoonSceneComponent
{
    /// <summary>
    /// The work runs as a coroutine so it can yield frames before touching the scene.
    /// </summary>
    protected override void OnLagoonLoaded(Scene scene) => StartCoroutine(Wire(scene));

    /// <summary>
    /// Keys must match GameObject names exactly, spaces included; value[0] is the field searched up
    /// the type hierarchy and value[1] is the path handed to Resources.Load with that field's type.
    /// </summary>
    private static readonly Dictionary<string, string[]> Refs = new()
    {
        // GameObject name → { Purchasable field, Resources asset path }
        { "Pistol (Purchasable)",     new[] { "_itemToPurchase", "items/purchasable/Pistol" } },
        { "Smg (Purchasable)",        new[] { "_itemToPurchase", "items/purchasable/Smg" } },
        { "Sniperrifle (Purchasable)", new[] { "_itemToPurchase", "items/purchasable/Sniper Rifle" } },
        { "AssaultRifle (Purchasable)", new[] { "_itemToPurchase", "items/purchasable/Assault Rifle" } },
        { "Shotgun (Purchasable) ",   new[] { "_itemToPurchase", "items/purchasable/Shotgun" } }, // trailing space in scene name
        { "Dynamite (Purchasable)",   new[] { "_itemToPurchase", "items/purchasable/Dynamite" } },
        { "Knife (Purchasable)",      new[] { "_itemToPurchase", "items/purchasable/Knife" } },
        { "BrassKnuckles (Purchasable)", new[] { "_itemToPurchase", "items/purchasable/Brass Knuckles" } },
        { "Cast Fishing Rod (Purchasable)", new[] { "_itemToPurchase", "items/purchasable/Fishing Rod" } },
        { "CrabFishingRod (Purchasable)", new[] { "_itemToPurchase", "items/purchasable/Crab Fishing Rod" } },
        { "Beer (Purchasable)",       new[] { "_itemToPurchase", "items/purchasable/Beer" } },
        { "Map (Purchasable)",        new[] { "_itemToPurchase", "items/purchasable/Map" } },
        { "Badball (Purchasable)",    new[] { "_itemToPurchase", "items/purchasable/Badball" } },
        { "Radio (Purchasable)",      new[] { "_itemToPurchase", "items/purchasable/Radio" } },
        { "Amateur Lure(Purchasable)",    new[] { "_bait", "baits/island 2/Beginner Boss Lure" } },
        { "Homemade Lure(Purchasable)",   new[] { "_bait", "baits/island 2/Beginner Lure" } },
        { "Standard Lure(Purchasable)",   new[] { "_bait", "baits/island 3/Standard Boss Lure" } },
        { "Soap(Purchasable)",            new[] { "_bait", "baits/island 3/Standard Lure" } },
        { "Quality Lure(Purchasable)",    new[] { "_bait", "baits/island 4/Professional Lure" } },
        { "Professional Lure(Purchasable)", new[] { "_bait", "baits/island 4/Professional Boss Lure" } },
        { "Hot Dog (Purchasable)",        new[] { "_bait", "baits/island 1/HotDog" } },
        { "Rotten Shrimp Lure(Purchasable)", new[] { "_bait", "baits/island 5/Scientific Lure" } },
        { "Scientific Lure(Purchasable)", new[] { "_bait", "baits/island 5/Scientific Boss Lure" } },
        // "Sharpness (Purchasable)" is deliberately not wired.
        { "Laser Sight(Purchasable)",     new[] { "_info", "attachments/Laser Sight" } },
        // "Better Ammo" is not wired — skipped.
        { "Extended Mag(Purchasable)",    new[] { "_info", "attachments/Extended Mag" } },
        { "RedDotSight (Purchasable)",    new[] { "_info", "attachments/Red Dot Sight" } },
        { "IronSight (Purchasable)",      new[] { "_info", "attachments/Iron Sight" } },
        { "SniperScope (Purchasable)",    new[] { "_info", "attachments/Sniper Scope" } },
        { "Suppressor (Purchasable)",     new[] { "_info", "attachments/Suppressor" } },
        { "Compensator(Purchasable)",     new[] { "_info", "attachments/Compensator" } },
    };

    /// <summary>
    /// Localized-STRING name wiring:
    /// MotorPurchasable._motorNameLocalized ("Big Motor"/"Dual Motors" by _motorIndex) and
    /// BoatRadarPurchasable._radarNameLocalized ("Boat Radar"). Both resolve from the "Item Labels" table
    /// (91764200919040 = Big Motor, 91838939222016 = Dual Motors, 14071937716224 = Boat Radar).
    /// </summary>
    private const string ItemLabelsTable = "Item Labels";
    private const long KeyBigMotor = 91764200919040L;
    private const long KeyDualMotors = 91838939222016L;
    private const long KeyBoatRadar = 14071937716224L;

    private static IEnumerator Wire(Scene scene)
    {
        // Two yielded frames put the holder lookup and component search after the load frame
        // rather than inside it.
        yield return null;
        yield return null;

        var holder = SceneUtil.FindIslandHolder(scene);
        // With no island holder the coroutine ends quietly, writing no summary line.
        if (holder == null) yield break;

        int seen = 0, wired = 0, failed = 0, outlineFixed = 0, nameWired = 0;
        // Passing true includes inactive children, so stock that is currently hidden is still
        // repaired and wired.
        foreach (var p in holder.GetComponentsInChildren<Purchasable>(true))
        {
            seen++;
            BakedInteractableRepair.RestoreInteractionLayer(p.gameObject);

            // A throw from the outline step is contained here so the name and asset steps still
            // run for this item.
            try { if (BakedInteractableRepair.PruneOutlineList(p)) outlineFixed++; }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"[BakedShop] outline repair '{p.gameObject.name}' failed: {ex.Message}");
                // One purchasable can raise failed more than once, so the total counts failed
                // steps rather than failed items.
                failed++;
            }

            try { if (WireLocalizedName(p)) nameWired++; }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"[BakedShop] localized-name '{p.gameObject.name}' failed: {ex.Message}");
                failed++;
            }

            // Names missing from Refs have already had the layer, outline and name steps, and only
            // skip asset wiring.
            if (!Refs.TryGetValue(p.gameObject.name, out var target)) continue;
            try
            {
                var f = FindField(p.GetType(), target[0]);
                // A missing field is counted as a failure, not thrown.
                if (f == null) { Plugin.Log?.LogWarning($"[BakedShop] field '{target[0]}' not found on {p.GetType().Name} ({p.gameObject.name})."); failed++; continue; }
                // A field that already holds a value is left as it is and counted as neither wired
                // nor failed.
                if (f.GetValue(p) != null) continue; // already set — don't clobber
                // Loading with the field's own type returns null when the path is absent or the
                // asset there is of another type.
                var asset = Resources.Load(target[1], f.FieldType);
                if (asset == null) { Plugin.Log?.LogWarning($"[BakedShop] Resources.Load('{target[1]}') as {f.FieldType.Name} returned null for '{p.gameObject.name}'."); failed++; continue; }
                f.SetValue(p, asset);
                wired++;
            }
            catch (Exception ex) { Plugin.Log?.LogError($"[BakedShop] wiring '{p.gameObject.name}' failed: {ex.Message}"); failed++; }
        }
        Plugin.Log?.LogInfo($"[BakedShop] Purchasables seen={seen}, asset-wired={wired}, outline-repaired={outlineFixed}, name-wired={nameWired}, failed={failed}.");
    }

    /// <summary>
    /// Walks from the runtime type up through BaseType, checking declared non-public instance
    /// fields at each level. This finds private fields declared on a base class, which a single
    /// GetField call on the derived type would not return. Public fields are never matched, and
    /// null means no level declared the name.
    /// </summary>
    private static FieldInfo FindField(Type t, string name)
    {
        while (t != null)
        {
            var f = t.GetField(name, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.NonPublic);
            if (f != null) return f;
            t = t.BaseType;
        }
        return null;
    }

    /// <summary>
    /// Assign the 2-argument <c>LocalizedString.SetReference(table, key)</c> reference (implicit
    /// conversions: <c>string</c> → TableReference, <c>long</c> → TableEntryReference) so
    /// <c>.GetLocalizedString()</c> resolves "Item Labels"/&lt;key&gt;.
    /// </summary>
    private static bool WireLocalizedName(Purchasable p)
    {
        var typeName = p.GetType().Name;
        string field;
        long entryKey;
        // Dispatch uses the simple type name, so a subclass with another name falls through to the
        // false branch.
        if (typeName == "MotorPurchasable")
        {
            field = "_motorNameLocalized";
            var idx = FindField(p.GetType(), "_motorIndex");
            // An index of 2 or more picks Dual Motors, so 2 → Dual Motors and 1 → Big Motor; a
            // missing _motorIndex field also gives Big Motor. A value Convert.ToByte rejects
            // throws, and the caller counts that as a failure.
            entryKey = (idx != null && Convert.ToByte(idx.GetValue(p)) >= 2) ? KeyDualMotors : KeyBigMotor;
        }
        else if (typeName == "BoatRadarPurchasable")
        {
            field = "_radarNameLocalized";
            entryKey = KeyBoatRadar;
        }
        else
        {
            return false;
        }

        var loc = FindField(p.GetType(), field);
        if (loc == null)
        {
            Plugin.Log?.LogWarning($"[BakedShop] '{field}' not found on {typeName}.");
            return false;
        }
        var locObj = loc.GetValue(p);
        if (locObj == null)
        {
            // A null LocalizedString field is filled with a new instance from its parameterless
            // constructor before the reference is set.
            locObj = Activator.CreateInstance(loc.FieldType);
            loc.SetValue(p, locObj);
        }

        MethodInfo setRef = null;
        // The first public two-parameter SetReference found is used; if several exist, the one
        // chosen depends on reflection order.
        foreach (var m in loc.FieldType.GetMethods(BindingFlags.Public | BindingFlags.Instance))
            if (m.Name == "SetReference" && m.GetParameters().Length == 2) { setRef = m; break; }
        if (setRef == null)
        {
            Plugin.Log?.LogWarning("[BakedShop] LocalizedString.SetReference(2) not found.");
            return false;
        }

        var ps = setRef.GetParameters();
        // The table name and entry key are converted to whatever parameter types the chosen
        // overload declares.
        var tableArg = ImplicitConvert(ps[0].ParameterType, ItemLabelsTable);
        var entryArg = ImplicitConvert(ps[1].ParameterType, entryKey);
        // If either conversion finds no matching operator, nothing is invoked and the item is not
        // counted as name-wired.
        if (tableArg == null || entryArg == null)
        {
            Plugin.Log?.LogWarning($"[BakedShop] could not build Table/Entry reference for '{p.gameObject.name}'.");
            return false;
        }
        setRef.Invoke(locObj, new[] { tableArg, entryArg });
        // True is what raises nameWired in the loop.
        return true;
    }

    /// <summary>
    /// Searches the target's public static op_Implicit methods for one that returns exactly the
    /// target type and takes a single parameter that accepts arg. A boxed long matches a long or
    /// object parameter, but not an int or ulong parameter. It returns the converted value, or null
    /// when no operator fits.
    /// </summary>
    private static object ImplicitConvert(Type target, object arg)
    {
        foreach (var m in target.GetMethods(BindingFlags.Public | BindingFlags.Static))
        {
            if (m.Name != "op_Implicit" || m.ReturnType != target) continue;
            var ps = m.GetParameters();
            if (ps.Length == 1 && ps[0].ParameterType.IsInstanceOfType(arg)) return m.Invoke(null, new[] { arg });
        }
        return null;
    }
}
