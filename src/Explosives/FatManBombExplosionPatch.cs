/*
 * A Harmony patch around ExplosionManager.ServerExplode. The Prefix recognises a server-side Fat
 * Man Bomb by its GameObject name and rewrites the ExplosionInfo fields through reflection. It
 * budgets the dead-fish spawn, raises the static flags for the length of the call, and hits
 * players directly when the blast is underwater. The Postfix clears the flags and, depending on
 * config, kills airborne birds and cooks creatures in the zone around the centre saved by the
 * Prefix. The Finalizer clears the flags again even when the original throws, so the flags hold
 * only during one ServerExplode call.
 */
using System.Collections.Generic;
using System.Reflection;
using FishNet.Object;
using HarmonyLib;
using UnityEngine;

namespace BoomLagoon.Explosives;

/// <summary>
/// Supercharges the Fat Man Bomb's blast from within ExplosionManager.ServerExplode,
/// strictly scoped: the patch acts only when the Item is a Fat Man Bomb
/// (name == "FatManBomb"), so every other explosive in the game keeps its
/// stock radius, force, screen shake, and fish count.
/// </summary>
[HarmonyPatch(typeof(ExplosionManager), "ServerExplode")]
internal static class FatManBombExplosionPatch
{
    // Base blast values, scaled by the configured multiplier.
    const int DynDamage = 100;
    /// <summary>
    /// Each base value is multiplied by the configured multiplier: with m = 2, damage becomes 200
    /// and damage radius 7.
    /// </summary>
    const float DynDamageRadius = 3.5f;
    const float DynForceRadius = 2.5f;
    const float DynItemForce = 1000f;
    const float DynBoatForce = 1000f;
    const float DynPlayerForce = 50f;
    const float DynScreenShake = 1000f;

    /// <summary>
    /// AccessTools.Field yields null for a missing field, which is why every use goes through ?.
    /// and degrades instead of throwing.
    /// </summary>
    static readonly FieldInfo FiDamage = AccessTools.Field(typeof(ExplosionInfo), "_damage");
    static readonly FieldInfo FiDamageRadius = AccessTools.Field(typeof(ExplosionInfo), "damageRadius");
    static readonly FieldInfo FiForceRadius = AccessTools.Field(typeof(ExplosionInfo), "_forceRadius");
    static readonly FieldInfo FiItemForce = AccessTools.Field(typeof(ExplosionInfo), "_itemForce");
    static readonly FieldInfo FiBoatForce = AccessTools.Field(typeof(ExplosionInfo), "_boatForce");
    static readonly FieldInfo FiPlayerForce = AccessTools.Field(typeof(ExplosionInfo), "_playerForce");
    static readonly FieldInfo FiScreenShake = AccessTools.Field(typeof(ExplosionInfo), "_screenShakeAmount");
    static readonly FieldInfo FiFishMinMax = AccessTools.Field(typeof(ExplosionInfo), "_underwaterFishMinMax");
    static readonly FieldInfo FiHasUnderwater = AccessTools.Field(typeof(ExplosionInfo), "_hasUnderwaterExplosion");
    static readonly FieldInfo FiOnlyOnce = AccessTools.Field(typeof(ExplosionInfo), "_onlyExplodeOnce");
    static readonly FieldInfo FiFlyingBirds = AccessTools.Field(typeof(BirdManager), "_flyingBirds");
    static readonly FieldInfo FiItemRenderers = AccessTools.Field(typeof(Item), "_renderers");

    static bool _cookCreaturesKilledDuringExplosion;
    /// <summary>
    /// Set on every call, so a non-bomb explosion always sees false.
    /// </summary>
    static bool _serverExplodeIsFatManBomb;
    static Vector3 _blastCenter;

    internal static bool CookCreaturesKilledDuringExplosion => _cookCreaturesKilledDuringExplosion;

    internal static bool InFatManBombBlast => _serverExplodeIsFatManBomb;

    static void Prefix(Item item, ExplosionInfo info)
    {
        _serverExplodeIsFatManBomb = IsFatManBomb(item);
        if (!_serverExplodeIsFatManBomb) return;

        // The centre is captured before the info null check, so the Postfix bird and cook passes
        // still have a position when info is null.
        _blastCenter = item.transform.position;
        if (info == null) return;

        ApplyBlastScaling(info, Config.FatManBomb.BlastMultiplier.Value);

        // Dead-fish spawning rides on the underwater-explosion flag: with no
        // fish to spawn, the underwater pass is switched off.
        int fish = CapDeadFishSpawn(Config.FatManBomb.SpawnDeadFishCount.Value);
        bool hasFish = fish > 0;
        FiHasUnderwater?.SetValue(info, hasFish);
        if (hasFish)
        {
            FiFishMinMax?.SetValue(info, new Vector2Int(fish, fish));
        }

        // Cook-on-kill is enabled only when fish actually spawn and BlastCooksAll is set.
        _cookCreaturesKilledDuringExplosion = hasFish && Config.FatManBomb.BlastCooksAll.Value;

        // Players are hit directly when the bomb goes off below the waterline.
        float waterY = WaterManager.GetWaterHeight(item.transform.position);
        // Counts as underwater only when fish are spawning and the water surface at the bomb is
        // above its position.
        bool isUnderwater = hasFish && waterY > item.transform.position.y;
        if (!isUnderwater) return;

        ApplyPlayerBlast(item, info);
    }

    internal static void ApplyBlastScaling(ExplosionInfo info, float m)
    {
        // Damage is rounded to an int: m = 1.5 gives 150.
        SetInt(FiDamage, info, Mathf.RoundToInt(DynDamage * m));
        SetFloat(FiDamageRadius, info, DynDamageRadius * m);
        SetFloat(FiForceRadius, info, DynForceRadius * m);
        SetFloat(FiItemForce, info, DynItemForce * m);
        SetFloat(FiBoatForce, info, DynBoatForce * m);
        SetFloat(FiPlayerForce, info, DynPlayerForce * m);
        SetFloat(FiScreenShake, info, DynScreenShake * m);
        FiOnlyOnce?.SetValue(info, true);
    }

    // The blast's own fish spawn, budgeted against the dead fish already on
    // the map so repeated detonations can't pile them up.
    static int CapDeadFishSpawn(int requested)
    {
        // A request of 0 or less returns 0 without scanning the scene.
        if (requested <= 0) return 0;
        int cap = Config.FatManBomb.MaxDeadFishOnMap.Value;
        int existing = 0;
        // Only active, server-initialized, dead fish count toward the cap.
        var fishes = Object.FindObjectsByType<Fish>(FindObjectsInactive.Exclude);
        for (int i = 0; i < fishes.Length; i++)
        {
            var f = fishes[i];
            if (f != null && f.IsServerInitialized && f.IsDead) existing++;
        }
        // With cap 50, 45 existing and 10 requested, the result is 5. With 60 existing it becomes
        // −10, clamped to 0.
        int spawn = Mathf.Clamp(cap - existing, 0, requested);
        if (spawn < requested)
        {
            Plugin.Log?.LogInfo($"[FatManBomb] {existing} dead fish already on the map (cap {cap}); spawning {spawn}/{requested}.");
        }
        return spawn;
    }

    static void ApplyPlayerBlast(Item item, ExplosionInfo info)
    {
        // Needs the server and the item's rigidbody, whose centre of mass is the distance origin.
        if (Server.Instance == null || item.Rig == null) return;

        var thrower = item.LastPlayer;
        // A player who forced the explosion is credited over the last holder.
        if (item.Explosive != null && item.Explosive.PlayerWhoForcedExplosion != null)
        {
            thrower = item.Explosive.PlayerWhoForcedExplosion;
        }

        float radius = info.DamageRadius;
        float radiusSqr = radius * radius;
        var damage = info.Damage;
        float playerForce = info.PlayerForce;
        Vector3 center = item.Rig.worldCenterOfMass;

        // Candidates come from the force radius around the item. Each is then kept only within
        // damage radius of the centre of mass, so the smaller of the two effectively wins.
        var hits = Physics.OverlapSphere(item.transform.position, info.ForceRadius, GameInfo.AffectedByExplosionLayer);
        var hitPlayers = new HashSet<Player>();
        for (int i = 0; i < hits.Length; i++)
        {
            var col = hits[i];
            if (col == null || col.transform == item.transform) continue;

            var player = PlayerManager.GetPlayerFromBodyPart(col.transform);
            if (player == null || player.IsDeinitializing) continue;

            Vector3 offset = center - col.transform.position;
            if (offset.sqrMagnitude > radiusSqr) continue;
            // The HashSet limits each player to one hit, even when several body-part colliders
            // overlap.
            if (!hitPlayers.Add(player)) continue;
            // −offset points from the centre to the body part, so the force pushes the player
            // away.
            Vector3 force = -offset.normalized * playerForce;
            Server.Instance.HitPlayer(player, damage, force, col.transform.position, 0, thrower);
        }

        if (hitPlayers.Count > 0)
        {
            Plugin.Log?.LogInfo($"[FatManBomb] Underwater blast hit {hitPlayers.Count} player(s) that native explosion would have spared.");
        }
    }

    /// <summary>
    /// Runs even when ServerExplode throws, so neither flag can leak into a later explosion.
    /// </summary>
    static void Finalizer()
    {
        // Harmony runs this after the Postfix too, making the clear unconditional.
        _serverExplodeIsFatManBomb = false;
        _cookCreaturesKilledDuringExplosion = false;
    }

    static void Postfix(Item item)
    {
        if (!_serverExplodeIsFatManBomb) return;
        // Flags are cleared before the bird and cook passes, so those run outside the blast state.
        _serverExplodeIsFatManBomb = false;
        _cookCreaturesKilledDuringExplosion = false;

        if (Config.FatManBomb.BlastKillAllBirds.Value)
        {
            KillAllAirborneBirds(_blastCenter);
        }

        // Cook every creature in the blast's zone, not only those it killed.
        if (Config.FatManBomb.BlastCooksAll.Value)
        {
            CookAllCreatures(_blastCenter);
        }
    }

    static void CookAllCreatures(Vector3 center)
    {
        var creatures = Object.FindObjectsByType<Creature>(FindObjectsInactive.Exclude);
        float cookLevel = Config.FatManBomb.CookedLevel.Value;
        int cooked = 0;
        for (int i = 0; i < creatures.Length; i++)
        {
            var c = creatures[i];
            if (c == null || !c.IsServerInitialized) continue;
            // Only creatures that SceneUtil.WithinZone places in the blast centre's zone are
            // cooked. The log divides by all creatures found.
            if (!SceneUtil.WithinZone(center, c.transform.position)) continue;
            CookCreature(c, cookLevel);
            cooked++;
        }
        Plugin.Log?.LogInfo($"[FatManBomb] Auto-cooked {cooked}/{creatures.Length} creature(s) on the island to cookness {cookLevel:0.##}.");
    }

    // Two writes: the networked cookness value, and the local renderers'
    // look.
    internal static void CookCreature(Creature creature, float level)
    {
        // The networked value is set first. The renderer update only changes this instance's look.
        creature._cookness.Value = level;
        // A missing field or empty renderer list skips the shader update, but the cookness value
        // is still set.
        var renderers = FiItemRenderers?.GetValue(creature) as List<Renderer>;
        if (renderers != null && renderers.Count > 0)
        {
            ShaderManager.SetItemCookness(renderers, level);
        }
    }

    // Exact "FatManBomb" only, compared against the GameObject name.
    static bool IsFatManBomb(Item item)
    {
        if (item == null) return false;
        // Only server-initialized items qualify, so clients never apply the patch.
        if (!item.IsServerInitialized) return false;
        // The name with the clone suffix stripped is compared to the configured name, ignoring
        // case.
        return string.Equals(
            SceneUtil.StripClone(item.gameObject.name),
            Config.FatManBomb.BombName,
            System.StringComparison.OrdinalIgnoreCase
        );
    }

    static void KillAllAirborneBirds(Vector3 center)
    {
        var manager = BirdManager.Instance;
        // Without the manager or the reflected field, no birds are touched.
        if (manager == null || FiFlyingBirds == null) return;

        var flying = FiFlyingBirds.GetValue(manager) as List<Bird>;
        if (flying == null || flying.Count == 0) return;

        // Snapshot first: a killed bird may leave the live list mid-iteration.
        var snapshot = flying.ToArray();
        int killed = 0;
        for (int i = 0; i < snapshot.Length; i++)
        {
            var bird = snapshot[i];
            // Already-dead birds are skipped, so the kill count covers only live birds in the
            // zone.
            if (bird == null || bird.IsDead) continue;
            if (!SceneUtil.WithinZone(center, bird.transform.position)) continue;
            bird.ServerChangeHp(1073741823);
            killed++;
        }

        if (killed > 0)
        {
            Plugin.Log?.LogInfo($"[FatManBomb] Detonation killed {killed} airborne bird(s).");
        }
    }

    // Null-safe Field.SetValue: a renamed ExplosionInfo field degrades that
    // one knob instead of throwing.
    static void SetFloat(FieldInfo f, object target, float value) => f?.SetValue(target, value);
    static void SetInt(FieldInfo f, object target, int value) => f?.SetValue(target, value);
}
