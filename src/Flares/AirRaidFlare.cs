using BoomLagoon.Explosives;
using BoomLagoon.Net;
using FishNet;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace BoomLagoon.Flares
{
    /// <summary>
    /// Rides every dressed-up flare. A flare that is set down or thrown arms
    /// itself where it comes to rest, then calls an air raid in above the spot
    /// through the air-raid queue. Picking it up again cancels the call.
    /// </summary>
    [DisallowMultipleComponent]
    internal sealed class AirRaidFlare : MonoBehaviour
    {
        // The flare has to stop drifting before its call-in is worth anything;
        // a raft can carry one a long way from where it's set down.
        private const float SettleCheckSeconds = 0.5f;
        /// <summary>
        /// The settle loop gives up after this long and arms wherever the flare is then, so a flare
        /// that keeps drifting still calls in a raid.
        /// </summary>
        private const float SettleMaxSeconds = 5f;
        /// <summary>
        /// Only horizontal movement counts; 0.25 squared is 0.0625, so a flare that moves under
        /// 0.25 units in x/z over one half-second check counts as settled.
        /// </summary>
        private const float SettleDistance = 0.25f;
        private const float  SettleDistanceSqr = SettleDistance * SettleDistance;

        /// <summary>
        /// Every live flare, so a detonated raid can be traced back to the flare that called it;
        /// entries leave only in OnDestroy.
        /// </summary>
        private static readonly List<AirRaidFlare> Live = new List<AirRaidFlare>();

        private Item _item;
        private Coroutine _arming;
        /// <summary>
        /// Set when arming is asked for while the component is disabled, since a coroutine can't
        /// start then; OnEnable picks it up.
        /// </summary>
        private bool _armWhenEnabled;
        private AirRaidQueue.Entry _raid;

        private void Awake()
        {
            _item = GetComponent<Item>();
            if (_item != null)
                _item._syncedHolder.OnChange += OnHolderChanged;
            Live.Add(this);
        }

        private void OnEnable()
        {
            if (!_armWhenEnabled)
                return;

            _armWhenEnabled = false;
            // Re-checks the holder, because the flare may have been picked up while it was
            // disabled.
            if (_item != null && !(_item.SyncedHolder != null))
                BeginArming();
        }

        private void OnDestroy()
        {
            if (_item != null)
                _item._syncedHolder.OnChange -= OnHolderChanged;
            Live.Remove(this);
            // Destroying the flare also drops its queued raid, so no raid lands for a flare that
            // no longer exists.
            CancelRaid("is gone");
        }

        // A picked-up flare can't take calls, and one a player lets go of arms
        // itself once it lands.
        private void OnHolderChanged(Player prev, Player next, bool asServer)
        {
            // Only the server side of the holder change arms or cancels; clients ignore it.
            if (!asServer)
                return;

            if (next != null)
            {
                // Clears a pending arm too, or a flare picked up while disabled would arm itself
                // once re-enabled in a hand.
                _armWhenEnabled = false;
                StopArming();
                CancelRaid("was picked up");
            }
            else if (prev != null)
                BeginArming();
        }

        /// <summary>Arms the flare where it stands; loose spawns use this.</summary>
        internal void HostArmLoose()
        {
            if (_item == null || _item.SyncedHolder != null)
                return;

            BeginArming();
        }

        /// <summary>
        /// Host only: spawns a loose flare for everyone and arms it where it lies.
        /// </summary>
        internal static Item HostSpawnLoose(Vector3 position, Quaternion rotation)
        {
            if (!HostSettings.IsHost || !HostSettings.BomberEnabled)
                return null;

            var prefab = FlareMark.BasePrefab;
            if (prefab == null || InstanceFinder.ServerManager == null)
                return null;

            var item = Object.Instantiate(prefab, position, rotation, Server.Instance.DynamicObjectsHolder);
            // Marked before the component lookup, because marking dresses the item and dressing is
            // what adds AirRaidFlare.
            FlareMark.HostMark(item);

            var flare = item.GetComponent<AirRaidFlare>();
            if (flare == null)
            {
                // The mark and the flare component are the whole point; without
                // the component it's no flare at all.
                Object.Destroy(item.gameObject);
                return null;
            }

            // Spawned on the network before arming, since the settle coroutine later requires
            // IsServerInitialized.
            InstanceFinder.ServerManager.Spawn(item.gameObject);
            flare.HostArmLoose();

            Plugin.Log?.LogInfo($"[Flare] Flare spawned loose at ({position.x:F0}, {position.z:F0}).");
            return item;
        }

        private void BeginArming()
        {
            // A flare with a raid already queued never queues a second one.
            if (_raid != null)
                return;

            if (!isActiveAndEnabled)
            {
                _armWhenEnabled = true;
                return;
            }

            // Restarting replaces any settle check already under way rather than running two.
            StopArming();
            _arming = StartCoroutine(ArmWhenSettled());
        }

        private void StopArming()
        {
            if (_arming == null)
                return;

            StopCoroutine(_arming);
            _arming = null;
        }

        private IEnumerator ArmWhenSettled()
        {
            // One WaitForSeconds serves every check.
            float giveUpAt = Time.time + SettleMaxSeconds;
            // The first comparison is against where the flare was when arming began, so a flare
            // still at rest settles after one 0.5 s check.
            Vector3 last = transform.position;
            var wait = new WaitForSeconds(SettleCheckSeconds);

            while (Time.time < giveUpAt)
            {
                yield return wait;

                Vector3 now = transform.position;
                (float dx, float dz) = (now.x - last.x, now.z - last.z);
                if (dx * dx + dz * dz < SettleDistanceSqr)
                    break;

                last = now;
            }

            // Cleared before the checks below so a later StopArming never stops a finished
            // coroutine.
            _arming = null;

            // The flare may have been picked up, destroyed or despawned while it settled; any of
            // those means no raid.
            if (_item == null || !_item.IsServerInitialized || _item.IsDestroying || _item.SyncedHolder != null)
                yield break;

            Vector3 spot = transform.position;
            // Enqueue can return null, in which case the flare stays unarmed and nothing is
            // logged.
            _raid = AirRaidQueue.Enqueue(false, new Vector2(spot.x, spot.z));
            if (_raid != null)
                Plugin.Log?.LogInfo($"[Flare] Flare down at ({spot.x:F0}, {spot.z:F0}): air raid #{_raid.Id} called in.");
        }

        // A picked-up or vanished flare takes its call with it; the queue only
        // ever answers for one still lying where it was set.
        private void CancelRaid(string why)
        {
            if (_raid == null)
                return;

            var raid = _raid;
            // Cleared before removing so a repeated cancel does nothing even if Remove fails.
            _raid = null;
            if (AirRaidQueue.Remove(raid))
                Plugin.Log?.LogInfo($"[Flare] Flare {why}: air raid #{raid.Id} called off.");
        }

        /// <summary>Host: the flare that fetched this raid has served its purpose once it detonates.</summary>
        internal static void HostRaidDetonated(AirRaidQueue.Entry raid)
        {
            if (raid == null)
                return;

            foreach (var flare in Live)
            {
                if (flare == null || !ReferenceEquals(flare._raid, raid))
                    continue;

                // Cleared first so the flare's own OnDestroy finds no raid and doesn't try to
                // remove one that already went off.
                flare._raid = null;
                flare.StopArming();

                // Burnt out once its raid has hit.
                var item = flare._item;
                if (item != null && item.IsServerInitialized && !item.IsDeinitializing && !item.IsDestroying)
                {
                    item.DestroyItem();
                    Plugin.Log?.LogInfo($"[Flare] Air raid #{raid.Id} detonated; the flare that called it in burnt out.");
                }
                // A raid belongs to at most one flare, so the search stops at the first match.
                return;
            }
        }
    }
}
