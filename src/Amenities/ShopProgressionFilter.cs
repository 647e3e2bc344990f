using System.Collections.Generic;
using BoomLagoon.Net;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace BoomLagoon.Amenities;

/// <summary>
/// Online rule (island order, cheapest first): HOST-OPTION-GATED (off = all shop items stay).
/// A shop item from island N's stock stays deactivated until an island at level >= N is unlocked
/// (OnlineIslandManager.MaxIslandUnlocked). Then it comes back. Outside an online session the
/// level is taken as 2. Covers the regular purchasable stocks, the bait shop and the attachments.
/// </summary>
public class ShopProgressionFilter : LagoonSceneComponent
{
    // min island level needed, per shop item (GameObject name → minimum level)
    private static readonly Dictionary<string, byte> FirstIsland = new()
    {
        // island 1
        { "Beer (Purchasable)", 1 }, { "BrassKnuckles (Purchasable)", 1 }, { "CrabFishingRod (Purchasable)", 1 },
        { "Hot Dog (Purchasable)", 1 }, { "Knife (Purchasable)", 1 }, { "Map (Purchasable)", 1 },
        { "Radio (Purchasable)", 1 }, { "Sharpness (Purchasable)", 1 },
        // island 2
        { "Pistol (Purchasable)", 2 }, { "Shotgun (Purchasable) ", 2 }, { "Dynamite (Purchasable)", 2 },
        { "Cast Fishing Rod (Purchasable)", 2 }, { "Amateur Lure(Purchasable)", 2 },
        { "Homemade Lure(Purchasable)", 2 }, { "Laser Sight(Purchasable)", 2 }, { "Better Ammo(Purchasable)", 2 },
        { "BigMotor (Purchasable)", 2 },
        // island 3
        { "Smg (Purchasable)", 3 }, { "Badball (Purchasable)", 3 }, { "Standard Lure(Purchasable)", 3 },
        { "Soap(Purchasable)", 3 }, { "RedDotSight (Purchasable)", 3 }, { "IronSight (Purchasable)", 3 },
        { "Compensator(Purchasable)", 3 }, { "Extended Mag(Purchasable)", 3 }, { "Boat Radar (Purchasable)", 3 },
        // island 4
        { "Sniperrifle (Purchasable)", 4 }, { "Quality Lure(Purchasable)", 4 },
        { "Professional Lure(Purchasable)", 4 }, { "SniperScope (Purchasable)", 4 },
        { "Suppressor (Purchasable)", 4 }, { "DualMotors (Purchasable)", 4 },
        // island 5
        { "AssaultRifle (Purchasable)", 5 }, { "Rotten Shrimp Lure(Purchasable)", 5 },
        { "Scientific Lure(Purchasable)", 5 }, { "Slot4 (Purchasable)", 5 },
    };

    private readonly List<KeyValuePair<GameObject, byte>> _gated = new();
    /// <summary>
    /// Starting at -1 means the first Apply after a load always sets every gated item.
    /// </summary>
    private int _appliedLevel = -1;
    private const float PollInterval = 0.5f;
    private float _nextPoll;

    protected override void OnLagoonLoaded(Scene scene)
    {
        // State is cleared on every load so objects from the previous scene are not kept.
        _gated.Clear();
        _appliedLevel = -1;
        _nextPoll = 0f;

        var holder = SceneUtil.FindIslandHolder(scene);
        if (holder == null) return;
        foreach (var p in holder.GetComponentsInChildren<Purchasable>(true))
        {
            if (FirstIsland.TryGetValue(p.gameObject.name, out var level))
                _gated.Add(new KeyValuePair<GameObject, byte>(p.gameObject, level));
        }
        Plugin.Log?.LogInfo($"[ShopProgress] Gating {_gated.Count} shop item(s) on island progression.");
        // Applying at once means locked items are hidden right when the map loads.
        Apply();
    }

    private void Update()
    {
        // Levels are polled twice a second on unscaled time, so the check keeps running while the
        // game is paused.
        if (_gated.Count == 0 || Time.unscaledTime < _nextPoll) return;
        _nextPoll = Time.unscaledTime + PollInterval;
        Apply();
    }

    private void Apply()
    {
        int level = CurrentLevel();
        // Unchanged levels skip the pass, so other code can turn an item on or off between level
        // changes.
        if (level == _appliedLevel) return; // no change — don't touch the items again
        int unlocked = 0;
        // Going backwards lets destroyed objects be removed from the list during the pass.
        for (int i = _gated.Count - 1; i >= 0; i--)
        {
            var go = _gated[i].Key;
            if (go == null) { _gated.RemoveAt(i); continue; }
            byte need = _gated[i].Value;
            // For example, at level 3 every item needing 1 to 3 is shown and those needing 4 or 5
            // are hidden.
            bool open = need <= level;
            if (go.activeSelf != open) go.SetActive(open);
            if (open) unlocked++;
        }
        _appliedLevel = level;
        Plugin.Log?.LogInfo($"[ShopProgress] Islands unlocked: " +
            $"{(level >= 255 ? "all" : level.ToString())} -> " +
            $"{unlocked}/{_gated.Count} gated shop item(s) available.");
    }

    private static int CurrentLevel()
    {
        // 255 is above every level in the table, so when the option is off, nothing is hidden.
        if (!HostSettings.ShopRespectsProgression) return 255; // feature off: whole stock always there
        // Outside an online session level 2 is used, so the island 1 and 2 stocks stay visible.
        if (OnlineIslandManager.Instance == null) return 2; // not in an online session
        return OnlineIslandManager.MaxIslandUnlocked;
    }
}
