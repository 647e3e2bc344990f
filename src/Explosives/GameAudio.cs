using UnityEngine;
using UnityEngine.Audio;

namespace BoomLagoon.Explosives
{
    /// <summary>Keeps the plugin's own sounds under the game's volume sliders.</summary>
    public static class GameAudio
    {
        private static AudioMixerGroup _fx;

        /// <summary>
        /// Routes an AudioSource the plugin creates through the game's mixer FX group, the same bus the
        /// game's effects use, so the FX slider drops (and mutes) plugin sounds the same as game ones.
        /// </summary>
        public static void Route(AudioSource source)
        {
            if (source == null)
            {
                return;
            }
            AudioMixerGroup group = FxGroup();
            if (group != null)
            {
                source.outputAudioMixerGroup = group;
            }
        }

        /// <summary>The "FX" group of the game's main mixer. Found by name (prefer FX); falls back to Master.</summary>
        private static AudioMixerGroup FxGroup()
        {
            // Only a found "FX" group is cached; a Master fallback or null is searched for again
            // on the next call.
            if (_fx != null)
            {
                return _fx;
            }
            AudioMixerGroup master = null;
            // FindObjectsOfTypeAll also sees assets not in a loaded scene, so the mixer groups are
            // found even when no game AudioSource is active yet.
            AudioMixerGroup[] groups = Resources.FindObjectsOfTypeAll<AudioMixerGroup>();
            foreach (AudioMixerGroup group in groups)
            {
                if (group == null)
                {
                    continue;
                }
                string name = group.name;
                // An FX group wins as soon as it is met; Master is kept only as the first fallback
                // seen.
                if (name == "FX")
                {
                    _fx = group;
                    return _fx;
                }
                if (master == null && name == "Master")
                {
                    master = group;
                }
            }
            if (master == null)
            {
                Plugin.Log?.LogWarning("[GameAudio] Game FX/Master mixer group not found; BoomLagoon sounds won't follow volume sliders.");
            }
            // Null leaves the source on Unity's default output, outside the game's sliders.
            return master;
        }
    }
}
