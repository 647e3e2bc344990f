using UnityEngine;

namespace BoomLagoon.Explosives
{
    /// <summary>Fires a sound that stands on its own, on its own throwaway AudioSource.</summary>
    public static class OneShotSfx
    {
        /// <summary>
        /// A 3D one-shot at a world position, inside [minDistance, maxDistance]. Ends when the clip does.
        /// Silent when the clip is null or volume is zero.
        /// </summary>
        public static void PlayAt(AudioClip clip, float volume, Vector3 position, float minDistance, float maxDistance)
        {
            if (clip == null || volume <= 0f)
            {
                return;
            }
            // Each call makes its own GameObject so overlapping blasts never cut each other off.
            GameObject host = new GameObject("BoomLagoon_OneShotSfx3D") { transform = { position = position } };
            AudioSource source = host.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.loop = false;
            source.spatialBlend = 1f; // full 3D
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = minDistance;
            source.maxDistance = maxDistance;
            // ignoreListenerPause keeps the blast audible while the game's listener is paused.
            source.ignoreListenerPause = true;
            source.bypassEffects = true;
            source.bypassListenerEffects = true;
            source.priority = 0; // highest priority
            GameAudio.Route(source);
            // The volume is clamped to 0..1 here, even though only zero or below was checked
            // above.
            source.PlayOneShot(clip, Mathf.Clamp01(volume));
            // Destroyed after the clip's length in seconds.
            Object.Destroy(host, clip.length);
        }
    }
}
