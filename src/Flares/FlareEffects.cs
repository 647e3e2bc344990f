/*
 * Gives each dressed flare one smoke emitter at the child named by the smoke anchor name. The
 * component tries this once, in Start, and replays the emitter when re-enabled. FlareSmoke keeps
 * one static, inactive template per session: the first successful call finds the game's 'Smoke'
 * effect through the ParticleManager's private holder, clones it, and retunes it. Every flare then
 * gets its own copy parented to its anchor. If the effect can't be found, flares simply have no
 * smoke and the lookup is retried on later attaches.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BoomLagoon.Flares
{
    /// <summary>
    /// Gives a dressed-up flare its smoke; without the game's smoke effect the
    /// flare burns without any.
    /// </summary>
    [DisallowMultipleComponent]
    internal sealed class FlareEffects : MonoBehaviour
    {
        /// <summary>
        /// Stays null when there is no anchor or no template; both OnEnable and callers must
        /// tolerate that.
        /// </summary>
        private ParticleSystem _smoke;
        /// <summary>
        /// Makes AttachSmoke one-shot: a flare whose first lookup failed never gets smoke later,
        /// even if the template becomes available.
        /// </summary>
        private bool _smokeTried;

        private void Start()
        {
            AttachSmoke();
        }

        // Restarts the smoke whenever the flare is enabled again.
        private void OnEnable()
        {
            // On the first enable this runs before Start, so _smoke is still null and Attach
            // starts the emitter instead.
            if (_smoke != null)
                _smoke.Play();
        }

        private void AttachSmoke()
        {
            if (_smokeTried)
                return;

            _smokeTried = true;
            var anchor = FindChild(transform, FlareModel.SmokeAnchorName);
            if (anchor != null)
                _smoke = FlareSmoke.Attach(anchor);
        }

        /// <summary>
        /// Includes inactive children and searches the whole hierarchy; the first name match wins.
        /// </summary>
        private static Transform FindChild(Transform root, string name)
        {
            foreach (var child in root.GetComponentsInChildren<Transform>(true))
                if (child.name == name)
                    return child;

            return null;
        }
    }

    internal static class FlareSmoke
    {
        private const string SourceEffect = "Smoke";

        // Small puffs that rise and spread and thin out, capped so a flare
        // holds only a modest cloud of them.
        private static GameObject _template;
        private static bool _warned;

        private static readonly FieldInfo ParticleHolderField =
            AccessTools.Field(typeof(ParticleManager), "_particleHolder");

        // Copies the retuned template under the anchor and starts it.
        public static ParticleSystem Attach(Transform anchor)
        {
            var template = GetOrBuildTemplate();
            if (template == null)
                return null;

            // Parenting without keeping world position, then zeroing the local pose, makes the
            // puffs start exactly at the tube's tip.
            var instance = Object.Instantiate(template, anchor, false);
            instance.name = "FlareSmoke";
            instance.transform.localPosition = Vector3.zero;
            instance.transform.localRotation = Quaternion.identity;

            var system = instance.GetComponent<ParticleSystem>();
            system.Play();
            return system;
        }

        private static GameObject GetOrBuildTemplate()
        {
            if (_template != null)
                return _template;

            // The game's particle prefabs sit under the ParticleManager's holder;
            // the first flare that finds the 'Smoke' effect builds the template.
            var manager = Object.FindAnyObjectByType<ParticleManager>();
            // If the private field is missing, the null-conditional yields null and the lookup
            // falls through to the warning path.
            var holder = manager != null ? ParticleHolderField?.GetValue(manager) as Transform : null;
            var source = holder != null ? holder.Find(SourceEffect) : null;

            if (source == null || source.GetComponent<ParticleSystem>() == null)
            {
                // Logs only once per session, but a failed lookup is retried on every later call
                // because _template stays null.
                if (!_warned)
                {
                    _warned = true;
                    Plugin.Log?.LogWarning("[Flare] Couldn't find the game's 'Smoke' particle effect; " +
                                           "flares burn without smoke.");
                }
                return null;
            }

            var holderObject = new GameObject("BoomLagoon.FlareSmokeTemplate");
            // The holder is deactivated before cloning so the template itself never simulates or
            // renders. DontDestroyOnLoad keeps it alive for flares in later scenes.
            holderObject.SetActive(false);
            Object.DontDestroyOnLoad(holderObject);

            _template = Object.Instantiate(source.gameObject, holderObject.transform);
            _template.name = "FlareSmokeTemplate";
            Retune(_template.GetComponent<ParticleSystem>());
            return _template;
        }

        // Stopped and cleared first: the duration can't be changed on a playing
        // system.
        private static void Retune(ParticleSystem system)
        {
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = system.main;
            main.loop = true;
            main.playOnAwake = true;
            // With 8 puffs a second and lifetimes up to 2.6 s, about 8 × 2.6 ≈ 21 puffs are alive
            // at once, well under the cap of 64.
            main.duration = 2f;
            // In world space, puffs already emitted stay where they were released as the flare
            // drifts, leaving a trail.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startDelay = 0f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.6f, 2.6f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.05f, 0.15f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.1f, 0.2f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.85f, 0.85f, 0.85f),
                                                                new Color(0.6f, 0.6f, 0.6f));
            main.gravityModifier = new ParticleSystem.MinMaxCurve(-0.05f);   // a rising smoke, not rain
            main.maxParticles = 64;

            var emission = system.emission;
            emission.enabled = true;
            emission.rateOverTime = 8f;
            // Clears any bursts inherited from the source effect, so emission is only the steady
            // rate.
            emission.SetBursts(new ParticleSystem.Burst[0]);

            var shape = system.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.02f;

            var velocity = system.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.World;
            velocity.x = new ParticleSystem.MinMaxCurve(-0.06f, 0.06f);
            velocity.y = new ParticleSystem.MinMaxCurve(0.35f, 0.6f);
            velocity.z = new ParticleSystem.MinMaxCurve(-0.06f, 0.06f);

            var size = system.sizeOverLifetime;
            size.enabled = true;
            // Size swells from 0.4× to 1.6× the start size, then shrinks to nothing. For example,
            // a 0.2 puff peaks at 0.32.
            size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0f, 0.4f), new Keyframe(0.2f, 1f), new Keyframe(0.7f, 1.6f), new Keyframe(1f, 0f)));

            // The puffs drift lazily rather than rising as one straight column.
            var noise = system.noise;
            noise.enabled = true;
            noise.strength = 0.12f;
            noise.frequency = 0.8f;
            noise.scrollSpeed = 0.3f;

            var collision = system.collision;
            // With collision and inherited velocity off, puffs ignore geometry and the flare's
            // motion, rising only on their own velocity and noise.
            collision.enabled = false;

            var inherit = system.inheritVelocity;
            inherit.enabled = false;
        }
    }
}
