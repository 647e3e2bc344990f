/*
 * Launches boats that touch the map's boost pads at a configured horizontal speed and lifts their
 * speed cap until they slow down. When the scene loads, a BoostPad linked to this booster is put
 * on each matching transform under the island holder. A pad's trigger calls Boost, which records a
 * lifted cap in _normalCaps and starts RestoreCap to put it back.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BoomLagoon.Ramps
{
    /// <summary>Launches boats that enter the map's ramp boost pads.</summary>
    public class RampBooster : LagoonSceneComponent
    {
        private const string PadName = "BoostPad";

        /// <summary>Boats whose cap is lifted, with the normal cap to put back.</summary>
        private readonly Dictionary<Boat, float> _normalCaps = new Dictionary<Boat, float>();

        protected override void OnLagoonLoaded(Scene scene)
        {
            var islandHolder = SceneUtil.FindIslandHolder(scene);
            if (islandHolder == null) return;

            int count = 0;
            foreach (Transform t in islandHolder.GetComponentsInChildren<Transform>(true))
            {
                // Transforms that already carry a pad are skipped, so a repeated load adds no
                // second pad that would boost twice.
                if (t.name != PadName || t.GetComponent<BoostPad>() != null) continue;
                t.gameObject.AddComponent<BoostPad>().Booster = this;
                count++;
            }
            Plugin.Log?.LogInfo($"[Ramp] Found {count} boost pad(s).");
        }

        internal void Boost(Boat boat)
        {
            if (!Config.RampBoost.Enabled.Value || boat.Rigidbody == null) return;
            if (Config.RampBoost.RequireDriver.Value && !boat.HasDriver) return;

            float speed = Config.RampBoost.BoostSpeed.Value;
            Vector3 v = boat.Rigidbody.linearVelocity;
            v.y = 0f;
            // Vertical velocity is dropped, so (3, -2, 4) gives direction (0.6, 0, 0.8). Below 0.1
            // horizontal speed, the boat's facing is used instead.
            Vector3 direction = v.sqrMagnitude > 0.01f ? v.normalized : boat.transform.forward;
            boat.Rigidbody.linearVelocity = direction * speed;

            // A boat that is already boosted reports the lifted MaxSpeed, so the recorded normal
            // cap is used in its place.
            if (!_normalCaps.TryGetValue(boat, out float normalCap))
                normalCap = boat.MaxSpeed;
            if (speed <= normalCap) return;
            boat.MaxSpeed = speed;
            // A boost during restoration raises the cap again but starts no second coroutine, and
            // the running one still restores the recorded cap.
            if (_normalCaps.ContainsKey(boat)) return;
            _normalCaps[boat] = normalCap;
            StartCoroutine(RestoreCap(boat, normalCap));
        }

        private IEnumerator RestoreCap(Boat boat, float normalCap)
        {
            while (boat != null && boat.Speed > normalCap)
                yield return new WaitForFixedUpdate();
            _normalCaps.Remove(boat);
            if (boat != null) boat.MaxSpeed = normalCap;
        }
    }

    /// <summary>Sits on a boost pad and hands each boat that enters it to the booster.</summary>
    public class BoostPad : MonoBehaviour
    {
        internal RampBooster Booster;

        private void OnTriggerEnter(Collider other)
        {
            Boat boat = other.GetComponentInParent<Boat>();
            if (boat != null && Booster != null) Booster.Boost(boat);
        }
    }
}
