/*
 * Runs one bomb's detonation as a timeline driven by Update. TryDetonate routes a shot through the
 * host, which broadcasts and calls Activate; Activate on each machine records the flash start and
 * flashes nearby screens. At half the flash duration the greenery may be blown away, and after
 * ExplosionDelayAfterFlashPeak more seconds Explode plays sound, cloud and fire, hides the
 * renderers and, on the host only, blows a networked dynamite. The lagoon bomb re-arms after
 * RespawnAfterDetonationSeconds or on EnsureBombForRaid; impact points stay detonated until
 * DisposeImpactPoint destroys them.
 */
using BoomLagoon.Net;
using FishNet;
using UnityEngine;

namespace BoomLagoon.Explosives
{
    /// <summary>A bomb that goes off: the lagoon's FatManBomb, or a raid's impact point.</summary>
    public class FatManBombTarget : MonoBehaviour
    {
        /// <summary>
        /// Counts every Activate call, including those from the host's word on clients.
        /// </summary>
        public int ActivationCount { get; private set; }
        public bool Detonated { get; private set; }
        /// <summary>
        /// Set only by CreateImpactPoint; impact points never re-arm and borrow the manager's
        /// cloud.
        /// </summary>
        public bool IsImpactPoint { get; private set; }

        /// <summary>The bomb's own mushroom cloud; impact points borrow one from the manager.</summary>
        internal GameObject Cloud;

        /// <summary>
        /// Cleared for impact points created off the island, so their blasts leave the island's
        /// greenery alone.
        /// </summary>
        private bool _onIsland = true;
        /// <summary>
        /// The player credited with the host's dynamite blast; null when started from the host's
        /// word or by an unknown sender.
        /// </summary>
        private Player _who;
        // -1 while no detonation runs; else the time its flash started.
        private float _flashStart = -1f;
        /// <summary>
        /// Makes the peak step run once per detonation.
        /// </summary>
        private bool _peaked;
        private float _respawnAt;
        // Where the map placed Cloud: an impact point's blast may have moved it since.
        private Vector3 _cloudPlace;

        public bool TryDetonate(Player who)
        {
            // A running timeline or a spent bomb refuses, which also drops repeat requests on the
            // host.
            if (_flashStart >= 0f || Detonated)
            {
                return false;
            }
            if (!HostSettings.IsHost)
            {
                // A shot lands on the shooter's machine; the host decides.
                InstanceFinder.ClientManager?.Broadcast(new FatManBombManager.Detonation { Position = transform.position });
                // True only means the request was sent; nothing starts locally until the host's
                // word arrives.
                return true;
            }
            // The host broadcasts before starting its own timeline; clients then start theirs
            // through OnHostWord.
            InstanceFinder.ServerManager?.Broadcast(new FatManBombManager.Detonation { Position = transform.position });
            Activate(who);
            return true;
        }

        /// <summary>Starts the detonation's timeline on this machine (the host's word).</summary>
        internal void Activate(Player who)
        {
            ActivationCount++;
            _who = who;
            _flashStart = Time.time;
            _peaked = false;
            // The flash and ring play only for a local player within the zone around the bomb.
            if (SceneUtil.TryGetLocalPosition(out Vector3 me) && SceneUtil.WithinZone(transform.position, me))
            {
                float ring = Config.FatManBomb.FlashbangRingVolume.Value;
                ScreenFlash.Play(Color.white, Config.FatManBomb.FlashDurationSeconds.Value,
                    Config.FatManBomb.FlashbangRingDurationSeconds.Value, ring,
                    ring * Config.FatManBomb.FlashbangToneVolumeScale.Value,
                    Config.FatManBomb.FlashbangRingFrequency.Value,
                    FlashbangSound.Get(Config.FatManBomb.FlashbangSoundFile.Value));
            }
        }

        public void EnsureBombForRaid()
        {
            // Impact points are never re-armed; a spent lagoon bomb comes back at once instead of
            // waiting for its respawn time.
            if (Detonated && !IsImpactPoint)
            {
                Rearm();
            }
        }

        public void DisposeImpactPoint()
        {
            if (IsImpactPoint)
            {
                Destroy(gameObject);
            }
        }

        public static FatManBombTarget CreateImpactPoint(Transform parent, Vector3 position, bool onIsland)
        {
            var go = new GameObject("FatManBombImpactPoint");
            go.transform.SetParent(parent, false);
            // Set after parenting so the point lands at the given world position whatever the
            // parent's transform.
            go.transform.position = position;
            FatManBombTarget target = go.AddComponent<FatManBombTarget>();
            target.IsImpactPoint = true;
            target._onIsland = onIsland;
            return target;
        }

        private void Start()
        {
            // Start runs before the first Update, after the manager has assigned Cloud, so the
            // map's place is captured before any blast moves it.
            if (Cloud != null)
            {
                _cloudPlace = Cloud.transform.localPosition;
            }
        }

        private void Update()
        {
            if (_flashStart < 0f)
            {
                // Only the lagoon bomb re-arms on this timer, using the _respawnAt that Explode
                // set.
                if (Detonated && !IsImpactPoint && Time.time >= _respawnAt)
                {
                    Rearm();
                }
                return;
            }
            // Example: a 2 s flash and a 1 s delay, activated at t = 10: peak and greenery at 11,
            // explosion at 12.
            float peak = _flashStart + Config.FatManBomb.FlashDurationSeconds.Value * 0.5f;
            if (!_peaked && Time.time >= peak)
            {
                _peaked = true;
                if (HostSettings.KillGreenery && _onIsland)
                {
                    IslandFoliage.BlowAway();
                }
            }
            if (_peaked && Time.time >= peak + Config.FatManBomb.ExplosionDelayAfterFlashPeak.Value)
            {
                Explode();
            }
        }

        private void Explode()
        {
            // Cleared first so the next Update takes the idle branch and Explode runs once per
            // detonation.
            _flashStart = -1f;
            Vector3 at = transform.position;
            // Only the host spawns the networked dynamite; clients show the effects alone.
            if (HostSettings.IsHost)
            {
                ExplodeDynamite(at);
            }
            OneShotSfx.PlayAt(FlashbangSound.Get(Config.FatManBomb.MassiveExplosionSoundFile.Value),
                Config.FatManBomb.MassiveExplosionVolume.Value, at,
                Config.FatManBomb.MassiveExplosionMinDistance.Value, Config.FatManBomb.MassiveExplosionMaxDistance.Value);
            GameObject cloud = Cloud != null ? Cloud : FatManBombManager.BorrowedCloud;
            if (cloud != null)
            {
                // A borrowed cloud is moved to the blast; the bomb's own cloud is put back where
                // the map placed it, since an impact point may have borrowed and moved it.
                if (cloud != Cloud)
                {
                    cloud.transform.position = at;
                }
                else
                {
                    cloud.transform.localPosition = _cloudPlace;
                }
                cloud.SetActive(true);
                // Includes inactive children so every part of the cloud plays.
                foreach (ParticleSystem ps in cloud.GetComponentsInChildren<ParticleSystem>(true))
                {
                    ps.Play();
                }
            }
            FatManBombManager.PlayFire(at);
            // Hiding renderers instead of deactivating the object keeps this component's Update
            // running for the respawn timer.
            SetShown(false);
            Detonated = true;
            // Impact points get this time as well, but Update ignores it for them.
            _respawnAt = Time.time + Config.FatManBomb.RespawnAfterDetonationSeconds.Value;
            Plugin.Log?.LogInfo($"[FatManBomb] Detonated at {at}.");
        }

        /// <summary>The game's dynamite, named FatManBomb so the blast patch scales it, blown by its own explosive.</summary>
        private void ExplodeDynamite(Vector3 at)
        {
            var prefab = Resources.Load<GameObject>(Config.FatManBomb.DynamiteResourcePath);
            // Without the prefab or a server there is no real explosion, while the sound and
            // visuals still play.
            if (prefab == null || Server.Instance == null)
            {
                Plugin.Log?.LogWarning($"[FatManBomb] No '{Config.FatManBomb.DynamiteResourcePath}' to blow; the blast is only for show.");
                return;
            }
            GameObject go = Instantiate(prefab, at, Quaternion.identity, Server.Instance.DynamicObjectsHolder);
            go.name = Config.FatManBomb.BombName;
            InstanceFinder.ServerManager.Spawn(go);
            Item item = go.GetComponent<Item>();
            if (item != null && item.Explosive != null)
            {
                // The blast is credited to _who, which may be null.
                item.Explosive.ServerForceExplosion(_who);
            }
        }

        private void Rearm()
        {
            Detonated = false;
            SetShown(true);
            if (Cloud != null)
            {
                // Only the bomb's own cloud is hidden again; a borrowed kit cloud is left as it
                // is.
                Cloud.SetActive(false);
            }
            Plugin.Log?.LogInfo("[FatManBomb] The FatManBomb is back and armed.");
        }

        private void SetShown(bool shown)
        {
            // Includes inactive children, so their renderers follow the bomb's shown state too.
            foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
            {
                r.enabled = shown;
            }
        }
    }
}
