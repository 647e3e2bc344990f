using BoomLagoon.Net;
using HarmonyLib;
using UnityEngine;

namespace BoomLagoon.Explosives
{
    /// <summary>
    /// While a host is in shoot mode, a projectile that hits the bomb's mesh queues its detonation. The
    /// bombs aren't Projectile.Hittable, hence the walk up to FatManBombTarget.
    /// </summary>
    [HarmonyPatch(typeof(ProjectileManager), nameof(ProjectileManager.Hit), typeof(Projectile), typeof(ProjectileType), typeof(RaycastHit))]
    internal static class FatManBombHitPatch
    {
        /// <summary>
        /// Harmony binds by parameter position: __0 is the Projectile and __2 the RaycastHit of
        /// ProjectileManager.Hit; the ProjectileType argument is not taken.
        /// </summary>
        private static void Postfix(Projectile __0, RaycastHit __2)
        {
            if (!HostSettings.ShootToDetonate)
            {
                return;
            }
            // Only the local player's projectiles are handled, so each shot triggers a detonation
            // attempt on one machine.
            if (__0 == null || !__0.IsLocal)
            {
                return;
            }
            if (__2.collider == null)
            {
                return;
            }
            FatManBombTarget bomb = __2.collider.GetComponentInParent<FatManBombTarget>();
            if (bomb == null)
            {
                return;
            }
            // TryDetonate can refuse, so the log line only fires for a shot that actually queued
            // the bomb.
            if (bomb.TryDetonate(__0.Owner))
            {
                Plugin.Log?.LogInfo("[FatManBomb] Shot registered on a FatManBomb mesh; detonating.");
            }
        }
    }
}
