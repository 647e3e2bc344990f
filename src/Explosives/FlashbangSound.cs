/*
 * Loads audio files from disk into AudioClips and caches them by the trimmed name or path the
 * caller passed. Preload resolves that key to a file and starts a coroutine on the given
 * MonoBehaviour that fetches and decodes it through UnityWebRequest. Get returns the clip only
 * after that coroutine has stored it, so callers should Preload early and expect null until the
 * load finishes. The Loading and Warned sets are shared across calls so repeated Preloads neither
 * start duplicate loads nor repeat the missing-file warning.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;

namespace BoomLagoon.Explosives
{
    /// <summary>Loads the flashbang sound file out of the plugin's Audio folder.</summary>
    public static class FlashbangSound
    {
        /// <summary>
        /// Keyed ordinally, so "Bang.ogg" and "bang.ogg" are separate entries; LoadRoutine adds an
        /// entry only after a clip has fully loaded.
        /// </summary>
        private static readonly Dictionary<string, AudioClip> Clips = new Dictionary<string, AudioClip>(StringComparer.Ordinal);
        /// <summary>
        /// LoadRoutine removes the key on every exit path, so after a failed load a later Preload
        /// call can try again.
        /// </summary>
        private static readonly HashSet<string> Loading = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// A missing file is looked for again on each Preload call, but it is logged only the first
        /// time.
        /// </summary>
        private static readonly HashSet<string> Warned = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>The decoded clip, or null until Preload finished (or if the file is missing).</summary>
        public static AudioClip Get(string fileNameOrPath)
        {
            string key = fileNameOrPath?.Trim() ?? string.Empty;
            return key.Length > 0 && Clips.TryGetValue(key, out AudioClip clip) ? clip : null;
        }

        /// <summary>Starts decoding the file if it isn't already.</summary>
        public static void Preload(MonoBehaviour host, string fileNameOrPath)
        {
            if (host == null)
            {
                return;
            }
            string key = fileNameOrPath?.Trim() ?? string.Empty;
            if (key.Length == 0)
            {
                return;
            }
            // These two checks make repeated Preload calls for the same key do nothing while a
            // load is running or after it has succeeded.
            if (Loading.Contains(key))
            {
                return;
            }
            if (Clips.ContainsKey(key))
            {
                return;
            }
            string path = Resolve(key);
            if (path == null)
            {
                if (Warned.Add(key))
                {
                    Plugin.Log?.LogWarning($"[FatManBomb] Sound file '{key}' not found in the plugin's Audio/ folder.");
                }
                return;
            }
            Loading.Add(key);
            host.StartCoroutine(LoadRoutine(path, key));
        }

        private static IEnumerator LoadRoutine(string fullPath, string wanted)
        {
            string uri = new Uri(fullPath).AbsoluteUri;
            AudioType type = GuessType(fullPath);
            using (UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(uri, type))
            {
                if (request.downloadHandler is DownloadHandlerAudioClip dl)
                {
                    dl.streamAudio = false; // decoded up front, so no I/O left over at cook-off time
                }
                yield return request.SendWebRequest();
                // If the request fails, no clip is cached, so Get keeps returning null for this
                // key.
                if (request.result != UnityWebRequest.Result.Success)
                {
                    Plugin.Log?.LogWarning($"[FatManBomb] Failed to load sound '{fullPath}': {request.error}.");
                    Loading.Remove(wanted);
                    yield break;
                }
                AudioClip clip = null;
                try
                {
                    clip = DownloadHandlerAudioClip.GetContent(request);
                }
                catch (Exception ex)
                {
                    Plugin.Log?.LogWarning($"[FatManBomb] Decoding sound '{fullPath}' failed: {ex.Message}.");
                }
                // A clip that exists but has not reached Loaded is not cached, so Get keeps
                // returning null for it.
                if (clip != null && clip.loadState == AudioDataLoadState.Loaded)
                {
                    // For example, ".../Audio/bang.wav" gives the clip the name "BoomLagoon_bang".
                    clip.name = "BoomLagoon_" + Path.GetFileNameWithoutExtension(fullPath);
                    Clips[wanted] = clip;
                    Plugin.Log?.LogInfo($"[FatManBomb] Loaded sound '{fullPath}' ({clip.length:F2}s).");
                }
                else
                {
                    Plugin.Log?.LogWarning($"[FatManBomb] Sound '{fullPath}' decoded to nothing.");
                }
            }
            Loading.Remove(wanted);
        }

        /// <summary>File name → full path in the plugin's Audio/ folder (root as a fallback); rooted path wins as is.</summary>
        private static string Resolve(string fileNameOrPath)
        {
            if (Path.IsPathRooted(fileNameOrPath))
            {
                return File.Exists(fileNameOrPath) ? fileNameOrPath : null;
            }
            // For a relative name such as "bang.ogg", the dir/Audio/bang.ogg path is checked
            // before dir/bang.ogg, where dir is the folder that holds the plugin assembly.
            string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? ".";
            foreach (string candidate in new[] { Path.Combine(dir, "Audio", fileNameOrPath), Path.Combine(dir, fileNameOrPath) })
            {
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }
            return null;
        }

        private static AudioType GuessType(string path)
        {
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".ogg":
                    return AudioType.OGGVORBIS;
                case ".wav":
                    return AudioType.WAV;
                case ".aif":
                case ".aiff":
                    return AudioType.AIFF;
                // Any other extension, including ".mp3" or no extension at all, is requested as
                // MPEG.
                default:
                    return AudioType.MPEG;
            }
        }
    }
}
