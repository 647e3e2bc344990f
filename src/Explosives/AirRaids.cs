using System;
using System.Collections.Generic;
using UnityEngine;
using BoomLagoon.Flares;
using BoomLagoon.Net;

namespace BoomLagoon.Explosives;

/// <summary>Calling for air raids: queueing them, handing out flares, and
/// standing the bomber down.</summary>
public static class AirRaids
{
    /// <summary>Queues a raid on a world point; returns false when one can't
    /// be taken (not the host, air raids off, or the point isn't real).</summary>
    public static bool Enqueue(Vector3 worldPosition)
    {
        // NaN or infinite coordinates are refused before they reach the queue; the height is
        // dropped, so only x and z are checked.
        if (float.IsNaN(worldPosition.x) || float.IsNaN(worldPosition.z) ||
            float.IsInfinity(worldPosition.x) || float.IsInfinity(worldPosition.z))
            return false;
        // Null from the queue means host or setting checks refused it.
        return AirRaidQueue.Enqueue(false, new Vector2(worldPosition.x, worldPosition.z)) != null;
    }

    /// <summary>Queues a raid on the island's FatManBomb.</summary>
    public static bool EnqueueHome() => AirRaidQueue.Enqueue(true, Vector2.zero) != null;

    /// <summary>Empties the queue's line-up; the raid in the air flies its run.</summary>
    public static void ClearQueue() => AirRaidQueue.ClearWaiting();

    /// <summary>Drops the next queued raid (the active one continues).</summary>
    public static bool Dequeue() => AirRaidQueue.RemoveNextWaiting();

    /// <summary>Empties the queue and calls the bomber right back.</summary>
    public static void Recall() => AirRaidQueue.Recall();

    /// <summary>Raids waiting in the queue, including the one in the air.</summary>
    public static int QueuedCount => AirRaidQueue.Count;

    /// <summary>Host-side spawn of a flare at a world position.</summary>
    public static Item SpawnFlare(Vector3 position, Quaternion rotation) =>
        Flares.AirRaidFlare.HostSpawnLoose(position, rotation);
}

/// <summary>The host's air-raid queue: any number of raids, any mix of sources,
/// flown one after another.</summary>
internal static class AirRaidQueue
{
    internal sealed class Entry
    {
        public readonly int Id;
        public readonly bool Home;                   // the FatManBomb, not a spot
        public readonly Vector2 Target;              // flat world position
        public Entry(int id, bool home, Vector2 target) { Id = id; Home = home; Target = target; }
    }

    static readonly List<Entry> Entries = new List<Entry>();
    static int _nextId = 1;
    static Entry _active;
    /// <summary>
    /// Always false while no raid is active; the Owed setter enforces this.
    /// </summary>
    static bool _owed;                               // a pass is flying or due
    /// <summary>
    /// Compared with Server.Instance by reference; a different or destroyed server wipes the queue.
    /// </summary>
    static UnityEngine.Object _session;              // queue lives with its server

    /// <summary>Raids queued, the one in the air included.</summary>
    public static int Count { get { ResetIfNewSession(); return Entries.Count; } }

    /// <summary>The raid in the air (queued but not finished), or null.</summary>
    public static Entry Active { get { ResetIfNewSession(); return _active; } }

    /// <summary>Whether a pass is flying or due; only set while a raid is active.</summary>
    public static bool Owed
    {
        get { ResetIfNewSession(); return _owed; }
        // Setting true with no active raid stores false.
        set { ResetIfNewSession(); _owed = value && _active != null; }
    }

    /// <summary>Queues a raid; flies after everything already in the queue.</summary>
    public static Entry Enqueue(bool home, Vector2 target)
    {
        // Host check comes before ResetIfNewSession, so a client never touches or resets the queue
        // here.
        if (!HostSettings.IsHost) { Plugin.Log?.LogWarning("[Bomber] Only the host can queue air raids."); return null; }
        if (!HostSettings.BomberEnabled)
        {
            Plugin.Log?.LogWarning("[Bomber] Air raids are turned off; raid not queued.");
            return null;
        }
        ResetIfNewSession();
        // Ids only increase and are not reset with the session, so a stale Complete call can't
        // match a new raid.
        var entry = new Entry(_nextId++, home, target);
        Entries.Add(entry);
        Plugin.Log?.LogInfo(home
            ? $"[Bomber] Queued raid #{entry.Id} on the FatManBomb ({Entries.Count} queued)."
            : $"[Bomber] Queued raid #{entry.Id} on ({target.x:F0}, {target.y:F0}) ({Entries.Count} queued).");
        return entry;
    }

    /// <summary>Calls a queued raid off. Returns false if it isn't queued.</summary>
    public static bool Remove(Entry entry)
    {
        if (entry == null) return false;
        ResetIfNewSession();
        if (!Entries.Remove(entry)) return false;
        // Removing the active raid also clears the pass, leaving nothing owed.
        if (_active == entry) { _active = null; _owed = false; }
        Plugin.Log?.LogInfo($"[Bomber] Raid #{entry.Id} called off ({Entries.Count} left).");
        return true;
    }

    /// <summary>Whether a raid other than the active one satisfies the test.</summary>
    public static bool AnyWaiting(Func<Entry, bool> eligible)
    {
        ResetIfNewSession();
        foreach (Entry entry in Entries)
            if (entry != _active && eligible(entry)) return true;
        return false;
    }

    /// <summary>Makes the oldest queued raid (other than the active one) the
    /// test accepts the active one.</summary>
    public static bool TryActivate(Func<Entry, bool> eligible, out Entry entry)
    {
        ResetIfNewSession();
        foreach (Entry candidate in Entries)
        {
            if (candidate == _active || !eligible(candidate)) continue;
            _active = candidate;
            _owed = true;
            entry = candidate;
            return true;
        }
        entry = null;
        return false;
    }

    /// <summary>A raid detonated: it leaves the queue for good.</summary>
    public static void Complete(int id)
    {
        ResetIfNewSession();
        Entry entry = Entries.Find(e => e.Id == id);
        // The active state is cleared even when the entry was already removed, so a finished pass
        // never stays owed.
        if (_active != null && _active.Id == id) { _active = null; _owed = false; }
        if (entry == null) return;
        Entries.Remove(entry);
        Plugin.Log?.LogInfo($"[Bomber] Raid #{id} detonated; removed from the queue ({Entries.Count} left).");
        // Called only for raids still queued, after removal, so the flare side sees the raid gone.
        Flares.AirRaidFlare.HostRaidDetonated(entry);
    }

    /// <summary>The active raid didn't go this time; it stays queued and is due again.</summary>
    public static void ReleaseActive(string why)
    {
        ResetIfNewSession();
        if (_active == null) return;
        Plugin.Log?.LogInfo($"[Bomber] Raid #{_active.Id} not finished ({why}); it stays queued.");
        _active = null;
        _owed = false;
    }

    /// <summary>Host-gated `dequeue`: drops the oldest raid not in the air.</summary>
    public static bool RemoveNextWaiting()
    {
        if (!HostSettings.IsHost) return false;
        ResetIfNewSession();
        for (int i = 0; i < Entries.Count; i++)
        {
            // Skips only the active raid; this does not clear it and the pass in the air
            // continues.
            if (Entries[i] == _active) continue;
            Entries.RemoveAt(i);
            return true;
        }
        return false;
    }

    /// <summary>Host-gated `clearqueue`: the active pass finishes, the rest go.</summary>
    public static void ClearWaiting()
    {
        if (!HostSettings.IsHost) return;
        ResetIfNewSession();
        // The active raid, if any, is kept so its run can finish and Complete it.
        Entries.RemoveAll(e => e != _active);
    }

    /// <summary>Host-gated `recall`: empties the queue and brings the plane back.</summary>
    public static void Recall()
    {
        if (!HostSettings.IsHost) return;
        ResetIfNewSession();
        Entries.Clear();
        _active = null;
        _owed = false;
        Plugin.Log?.LogInfo("[Bomber] Raid queue emptied; bomber called back.");
    }

    /// <summary>A new server's queue starts empty.</summary>
    static void ResetIfNewSession()
    {
        UnityEngine.Object server = Server.Instance;
        // Unity's equality counts a destroyed server as null, so leaving and rejoining also
        // resets.
        if (_session == server) return;
        _session = server;
        Entries.Clear();
        _active = null;
        _owed = false;
    }
}
