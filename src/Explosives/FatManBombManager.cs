/*
 * Arms the lagoon's FatManBomb when the lagoon scene loads and relays detonations over FishNet
 * broadcasts. On load it registers the Detonation handlers, attaches a FatManBombTarget to the
 * named bomb under the IslandHolder and pairs it with a mushroom cloud found near it. That cloud,
 * or one handed over by UseRaidKit, is what impact points borrow. A client's request reaches
 * OnRequest on the host, which detonates the matching target and broadcasts its word; OnHostWord
 * then starts the same timeline on each client. Targets are matched by position, so a message only
 * acts on a target within one unit of the position it carries.
 */
using System.Reflection;
using BoomLagoon.Net;
using FishNet;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Transporting;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BoomLagoon.Explosives
{
    /// <summary>Arms the lagoon's FatManBomb and keeps the clouds its blasts use.</summary>
    public class FatManBombManager : LagoonSceneComponent
    {
        /// <summary>
        /// A detonation at a bomb's position: from a client, a request the host decides on; from the
        /// host, its word that the bomb goes off.
        /// </summary>
        public struct Detonation : IBroadcast
        {
            /// <summary>
            /// The bomb's world position is the only identity sent; Nearest turns it back into a
            /// target on the receiving machine.
            /// </summary>
            public Vector3 Position;
        }

        /// <summary>
        /// Read by reflection to reach the private transform holding the game's effects; PlayFire's
        /// null-conditional read tolerates the field being absent.
        /// </summary>
        private static readonly FieldInfo ParticleHolderField =
            AccessTools.Field(typeof(ParticleManager), "_particleHolder");

        /// <summary>
        /// Static so impact points, which have no cloud of their own, can reach them; _homeCloud is
        /// null when no cloud was found near the lagoon bomb.
        /// </summary>
        private static GameObject _homeCloud;
        private static GameObject _kitCloud;

        /// <summary>The cloud an impact point's blast shows: the raid kit's, else the lagoon bomb's.</summary>
        internal static GameObject BorrowedCloud => _kitCloud != null ? _kitCloud : _homeCloud;

        protected override void OnLagoonLoaded(Scene scene)
        {
            // Registering before the bomb lookup means detonation messages are handled even when
            // no bomb is found.
            Listen();
            GameObject holder = SceneUtil.FindIslandHolder(scene);
            Transform bomb = holder != null ? BomberManager.FindChild(holder.transform, Config.FatManBomb.BombName) : null;
            if (bomb == null)
            {
                Plugin.Log?.LogWarning($"[FatManBomb] No '{Config.FatManBomb.BombName}' under the lagoon's IslandHolder.");
                return;
            }
            FatManBombTarget target = bomb.gameObject.AddComponent<FatManBombTarget>();
            // The true flag includes inactive objects, so a cloud kept hidden until a blast is
            // still found; the first match within AssociationRadius of the bomb wins.
            foreach (Transform t in holder.GetComponentsInChildren<Transform>(true))
            {
                if (t.name == Config.FatManBomb.MushroomCloudObjectName
                    && Vector3.Distance(t.position, bomb.position) <= Config.FatManBomb.AssociationRadius)
                {
                    target.Cloud = t.gameObject;
                    break;
                }
            }
            // Replaced on every lagoon load, so impact points borrow the current scene's cloud.
            _homeCloud = target.Cloud;
            FlashbangSound.Preload(this, Config.FatManBomb.FlashbangSoundFile.Value);
            FlashbangSound.Preload(this, Config.FatManBomb.MassiveExplosionSoundFile.Value);
            Plugin.Log?.LogInfo($"[FatManBomb] Armed the lagoon's FatManBomb ({(target.Cloud != null ? "with" : "without")} its mushroom cloud).");
        }

        public static void UseRaidKit(RaidKit kit, GameObject cloud)
        {
            _kitCloud = cloud;
        }

        /// <summary>Plays a copy of each of the game's fire effects named in FireVfxNames at the blast.</summary>
        internal static void PlayFire(Vector3 at)
        {
            var manager = FindAnyObjectByType<ParticleManager>();
            var effects = manager != null ? ParticleHolderField?.GetValue(manager) as Transform : null;
            if (effects == null)
            {
                return;
            }
            // FireVfxNames is a comma-separated list; a name with no matching child under the
            // holder is skipped.
            foreach (string name in Config.FatManBomb.FireVfxNames.Split(','))
            {
                Transform source = effects.Find(name.Trim());
                if (source == null)
                {
                    continue;
                }
                GameObject fire = Instantiate(source.gameObject, at, Quaternion.identity);
                fire.SetActive(true);
                ParticleSystem ps = fire.GetComponent<ParticleSystem>();
                if (ps != null)
                {
                    ps.Play();
                    // The copy is destroyed once its last particle can have died, e.g. a 5 s
                    // duration plus a 3 s longest start lifetime gives 8 s after the blast.
                    Destroy(fire, ps.main.duration + ps.main.startLifetime.constantMax);
                }
            }
        }

        private static void Listen()
        {
            // Unregistering first keeps a repeat lagoon load from adding a second handler for the
            // same message.
            InstanceFinder.ServerManager?.UnregisterBroadcast<Detonation>(OnRequest);
            InstanceFinder.ServerManager?.RegisterBroadcast<Detonation>(OnRequest);
            InstanceFinder.ClientManager?.UnregisterBroadcast<Detonation>(OnHostWord);
            InstanceFinder.ClientManager?.RegisterBroadcast<Detonation>(OnHostWord);
        }

        private static void OnRequest(NetworkConnection from, Detonation message, Channel channel)
        {
            // who is null when the sender has no alive player, and the blast is then credited to
            // no one.
            Player who = PlayerManager.AlivePlayers.Find(p => p.Owner == from);
            // TryDetonate refuses a target already running or detonated, so duplicate requests
            // from several clients start only one timeline.
            Nearest(message.Position)?.TryDetonate(who);
        }

        private static void OnHostWord(Detonation message, Channel channel)
        {
            // The host already called Activate inside TryDetonate and gets its own broadcast back
            // as a client, so it skips it here.
            if (!HostSettings.IsHost)
            {
                Nearest(message.Position)?.Activate(null);
            }
        }

        private static FatManBombTarget Nearest(Vector3 position)
        {
            FatManBombTarget found = null;
            // Compared against squared distances, so only a target within 1 unit qualifies; with
            // equal distances the later one wins because of <=, and null comes back when none is
            // close enough.
            float best = 1f;
            foreach (FatManBombTarget target in FindObjectsByType<FatManBombTarget>(FindObjectsInactive.Exclude))
            {
                float d = (target.transform.position - position).sqrMagnitude;
                if (d <= best)
                {
                    best = d;
                    found = target;
                }
            }
            return found;
        }
    }
}
