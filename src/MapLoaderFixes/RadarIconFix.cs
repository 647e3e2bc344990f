/*
 * Gives custom islands radar dots. A postfix on RadarUI.Awake attaches CustomIslandDots, which
 * every two seconds compares CustomIslands.All with the radar's private dot array, adopts dots the
 * map loader already placed, clones missing ones from the first usable dot, grows the array to the
 * highest index and writes it back. Each frame while the radar is on it moves every tracked dot
 * through RadarUI's private UpdateDot, using the island's published position or else its spawner
 * anchor. MapAssets reads each map's icon and colour from its map.json once and caches the result
 * per id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace BoomLagoon.MapLoaderFixes
{
    /// <summary>
    /// RadarUI builds its island dots by cloning "Spawn" and "Hub"; the loader adds one per
    /// registered map, cloning whichever dot among those it finds.
    /// </summary>
    [HarmonyPatch(typeof(RadarUI), "Awake")]
    internal static class RadarUIAwakePatch
    {
        [HarmonyPostfix]
        private static void AddDotFixer(RadarUI __instance)
        {
            // The component is added at most once per RadarUI.
            if (__instance != null && __instance.GetComponent<CustomIslandDots>() == null)
                __instance.gameObject.AddComponent<CustomIslandDots>();
        }
    }

    public class CustomIslandDots : MonoBehaviour
    {
        /// <summary>
        /// Dot objects are named this prefix plus the map id; CloneDot names its clones so, and
        /// IsLoaderDot matches that name ignoring case.
        /// </summary>
        private const string DotPrefix = "HTFML_Radar_";
        private const float ScanInterval = 2f;

        private static readonly AccessTools.FieldRef<RadarUI, MapDot[]> IslandDotsRef =
            AccessTools.FieldRefAccess<RadarUI, MapDot[]>("_islandDots");
        private static readonly AccessTools.FieldRef<RadarUI, bool> IsOnRef =
            AccessTools.FieldRefAccess<RadarUI, bool>("_isOn");
        private static readonly AccessTools.FieldRef<MapDot, Image> DotImageRef =
            AccessTools.FieldRefAccess<MapDot, Image>("_dot");
        /// <summary>
        /// RadarUI's private UpdateDot, bound as a delegate taking the radar instance first; Awake
        /// removes the component if this or IslandDotsRef is null.
        /// </summary>
        private static readonly Action<RadarUI, MapDot, Vector3> UpdateDot =
            AccessTools.MethodDelegate<Action<RadarUI, MapDot, Vector3>>(
                AccessTools.Method(typeof(RadarUI), "UpdateDot", new[] { typeof(MapDot), typeof(Vector3) }));
        /// <summary>
        /// Shared by all radars: colours of dots the loader made, used by CloneDot when map.json
        /// gives no colour for that map.
        /// </summary>
        private static readonly Dictionary<string, Color> KnownColors = new Dictionary<string, Color>();

        /// <summary>
        /// Dots this component moves each frame; an entry is dropped if UpdateDot throws for it.
        /// </summary>
        private readonly List<Entry> _entries = new List<Entry>();
        private RadarUI _radar;
        private float _nextScan;

        private void Awake()
        {
            _radar = GetComponent<RadarUI>();
            // The return keeps the accessor check from running on a component already marked for
            // destruction.
            if (_radar == null) { Destroy(this); return; }

            if (UpdateDot == null || IslandDotsRef == null)
            {
                Plugin.Log?.LogWarning("[Radar] RadarUI has changed shape; leaving custom island dots alone.");
                Destroy(this);
            }
        }

        private void Update()
        {
            // Only the dot scan is throttled; positioning below runs every frame.
            if (Time.unscaledTime >= _nextScan)
            {
                _nextScan = Time.unscaledTime + ScanInterval;
                EnsureDots();
            }

            if (_entries.Count == 0 || !IsOnRef(_radar)) return;

            // Walks backwards so RemoveAt in the catch does not skip the next entry.
            for (int i = _entries.Count - 1; i >= 0; i--)
            {
                Entry entry = _entries[i];
                // With neither published info nor a live anchor, the dot is left where it was this
                // frame.
                if (!TryGetPosition(entry.Index, entry.Id, out Vector3 position)) continue;

                try
                {
                    UpdateDot(_radar, entry.Dot, position);
                }
                catch (Exception ex)
                {
                    Plugin.Log?.LogWarning($"[Radar] Dropping the '{entry.Id}' dot on {name}: {ex.Message}");
                    _entries.RemoveAt(i);
                }
            }
        }

        private void EnsureDots()
        {
            var customs = CustomIslands.All;
            if (customs.Count == 0) return;

            MapDot[] dots = IslandDotsRef(_radar);
            if (dots == null || dots.Length == 0) return;

            // The first dot with an image is the clone template; with none, no dot can be built.
            MapDot template = FirstDot(dots);
            if (template == null) return;

            int count = 0;
            // The array must reach the highest custom index: indices 3 and 7 give count 8, so a
            // 5-element array grows to 8.
            foreach (CustomIslands.Entry c in customs) count = Mathf.Max(count, c.Index + 1);
            bool changed = false;
            if (count > dots.Length)
            {
                // Array.Resize makes a new array, so the radar keeps the old one until the
                // write-back at the end.
                Array.Resize(ref dots, count);
                changed = count > IslandDotsRef(_radar).Length;
            }

            foreach (CustomIslands.Entry c in customs)
            {
                if (Known(c.Index)) continue;

                // An occupied slot is adopted only when it is the loader's dot for this map; any
                // other dot there is left alone and untracked.
                MapDot existing = dots[c.Index];
                if (existing != null)
                {
                    if (IsLoaderDot(existing, c.Id))
                    {
                        // Remembering the loader's colour lets later clones for this map match it.
                        Remember(c.Id, existing);
                        ApplyIcon(DotImageRef(existing), c.Id);
                        _entries.Add(new Entry { Id = c.Id, Index = c.Index, Dot = existing });
                    }
                    continue;
                }

                MapDot dot = CloneDot(template, DotPrefix + c.Id, c.Id);
                if (dot == null) continue;

                dots[c.Index] = dot;
                changed = true;
                _entries.Add(new Entry { Id = c.Id, Index = c.Index, Dot = dot });
                Plugin.Log?.LogInfo($"[Radar] Added the '{c.Id}' dot (index {c.Index}) to {name}.");
            }

            // New dots reach the radar only once the array is written back into its private field.
            if (changed) IslandDotsRef(_radar) = dots;
        }

        private bool Known(byte index)
        {
            foreach (Entry e in _entries) if (e.Index == index) return true;
            return false;
        }

        private static MapDot CloneDot(MapDot template, string name, string mapId)
        {
            Image templateImage = DotImageRef(template);
            if (templateImage == null || templateImage.transform.parent == null) return null;

            // Only the Image object is copied, under the template's parent with its local
            // transform; a fresh MapDot is then built around it.
            GameObject go = Instantiate(templateImage.gameObject, templateImage.transform.parent, false);
            go.name = name;
            go.transform.localPosition = templateImage.transform.localPosition;
            go.transform.localRotation = templateImage.transform.localRotation;
            go.transform.localScale = templateImage.transform.localScale;

            Image image = go.GetComponent<Image>();
            if (image == null) { Destroy(go); return null; }

            // Colour order: map.json radarColor, then a colour remembered from a loader dot;
            // otherwise the template's colour stays.
            if (MapAssets.RadarColor(mapId, out Color colour) || KnownColors.TryGetValue(mapId, out colour))
                image.color = colour;
            ApplyIcon(image, mapId);

            MapDot dot = new MapDot();
            DotImageRef(dot) = image;
            dot.Hide();                                 // "Spawn"/"Hub" start hidden; UpdateDot shows them
            // Active state is copied from the template's object after Hide.
            go.SetActive(templateImage.gameObject.activeSelf);
            return dot;
        }

        /// <summary>
        /// Puts the map's radar icon on a dot, once: a sprite already swapped in is
        /// recognised by identity afterwards. The dot's own rotation is kept.
        /// </summary>
        private static void ApplyIcon(Image image, string mapId)
        {
            if (image == null) return;
            Sprite icon = MapAssets.Icon(mapId);
            if (icon == null || image.sprite == icon) return;

            image.sprite = icon;
            // Simple type with preserved aspect keeps a non-square icon from being stretched to
            // the dot's rect.
            image.type = Image.Type.Simple;
            image.preserveAspect = true;
        }

        private static bool IsLoaderDot(MapDot dot, string mapId)
        {
            Image image = DotImageRef(dot);
            return image != null &&
                   string.Equals(image.gameObject.name, DotPrefix + mapId, StringComparison.OrdinalIgnoreCase);
        }

        private static void Remember(string mapId, MapDot dot)
        {
            Image image = DotImageRef(dot);
            // A later call for the same id overwrites the stored colour.
            if (image != null) KnownColors[mapId] = image.color;
        }

        private static MapDot FirstDot(MapDot[] dots)
        {
            foreach (MapDot dot in dots)
                if (dot != null && DotImageRef(dot) != null) return dot;
            return null;
        }

        private static bool TryGetPosition(byte index, string mapId, out Vector3 position)
        {
            // Published island info wins over the spawner anchor.
            if (CustomIslands.TryGetIslandInfo(index, out IslandInfo info))
            {
                position = info.IslandPosition;
                return true;
            }

            // Until the manager publishes the island's info, fall back to its spawner's anchor.
            foreach (CustomIslands.Entry c in CustomIslands.All)
            {
                if (c.Index != index || !string.Equals(c.Id, mapId, StringComparison.Ordinal)) continue;
                // A destroyed anchor ends the search with no position.
                if (c.Anchor == null) break;
                position = c.Anchor.position;
                return true;
            }

            position = Vector3.zero;
            return false;
        }

        // --- Reading each map's radar icon / radarColor out of Maps/<folder>/map.json ---
        //
        // Find the manifest whose "id" matches, read its fields, and read the PNG from disk.
        // A map without a radar icon keeps the plain dot; the result is cached either way,
        // so the scan is never repeated.
        private static class MapAssets
        {
            /// <summary>
            /// Used when map.json names no radarIcon; the file is looked for beside that map.json.
            /// </summary>
            private const string DefaultIconFile = "radar-icon.png";

            /// <summary>
            /// Field names are the JSON keys JsonUtility reads; absent keys stay null.
            /// </summary>
            [Serializable]
            private class MapManifest
            {
                public string id;
                public string radarIcon;
                public string radarColor;
            }

            private struct Entry
            {
                public Sprite Icon;
                public bool HasColor;
                public Color Color;
            }

            /// <summary>
            /// Case-insensitive, like the id comparison in FindManifest.
            /// </summary>
            private static readonly Dictionary<string, Entry> Cache =
                new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);

            public static Sprite Icon(string mapId) => Resolve(mapId).Icon;

            public static bool RadarColor(string mapId, out Color color)
            {
                Entry entry = Resolve(mapId);
                color = entry.Color;
                return entry.HasColor;
            }

            private static Entry Resolve(string mapId)
            {
                // Null or empty ids give an empty entry and are not cached; every other result,
                // failures included, is cached so the disk is read once per id.
                if (string.IsNullOrEmpty(mapId)) return default;
                if (Cache.TryGetValue(mapId, out Entry entry)) return entry;

                entry = Read(mapId);
                Cache[mapId] = entry;
                return entry;
            }

            private static Entry Read(string mapId)
            {
                Entry entry = default;

                string manifestPath = FindManifest(mapId, out MapManifest manifest);
                if (manifestPath == null)
                {
                    Plugin.Log?.LogWarning($"[RadarIcon] No map.json found for map '{mapId}'; keeping the plain dot.");
                    return entry;
                }

                if (!string.IsNullOrWhiteSpace(manifest.radarColor) &&
                    ColorUtility.TryParseHtmlString(manifest.radarColor.Trim(), out Color colour))
                {
                    // Alpha is forced to 1, so a colour string with transparency still draws
                    // opaque.
                    colour.a = 1f;
                    entry.Color = colour;
                    entry.HasColor = true;
                }

                string iconFile = string.IsNullOrEmpty(manifest.radarIcon) ? DefaultIconFile : manifest.radarIcon;
                // A relative radarIcon resolves against the manifest's folder; Path.Combine keeps
                // an absolute one as it is.
                string iconPath = Path.Combine(Path.GetDirectoryName(manifestPath) ?? ".", iconFile);

                entry.Icon = File.Exists(iconPath) ? LoadSprite(iconPath, mapId) : null;
                if (entry.Icon == null)
                    Plugin.Log?.LogWarning($"[RadarIcon] No radar icon found for map '{mapId}'; keeping the plain dot.");

                return entry;
            }

            private static Sprite LoadSprite(string path, string mapId)
            {
                // LoadImage replaces the 2x2 placeholder size.
                Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false)
                {
                    name = "BoomLagoon_RadarIcon_" + mapId,
                    wrapMode = TextureWrapMode.Clamp,
                    hideFlags = HideFlags.HideAndDontSave
                };

                // A failed decode destroys the texture; markNonReadable drops the CPU copy after
                // upload.
                if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(path), markNonReadable: true))
                {
                    UnityEngine.Object.Destroy(texture);
                    Plugin.Log?.LogWarning($"[RadarIcon] '{path}' isn't a readable PNG; keeping the plain dot.");
                    return null;
                }

                texture.filterMode = FilterMode.Bilinear;
                // Whole texture, centred pivot, 100 pixels per unit.
                Sprite sprite = Sprite.Create(texture,
                    new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
                sprite.name = texture.name;
                // Like the texture, the sprite is hidden and excluded from unused-asset unloading.
                sprite.hideFlags = HideFlags.HideAndDontSave;

                Plugin.Log?.LogInfo($"[RadarIcon] Loaded '{path}' for map '{mapId}'.");
                return sprite;
            }

            /// <summary>
            /// Scans Maps/*/map.json beside the plugin for the manifest whose id matches.
            /// </summary>
            private static string FindManifest(string mapId, out MapManifest manifest)
            {
                manifest = null;
                string dir = Path.Combine(
                    Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? ".", "Maps");
                if (!Directory.Exists(dir)) return null;

                // Searches every subfolder; the first manifest whose id matches wins, in the order
                // GetFiles returns, and unreadable files are skipped with a warning.
                foreach (string path in Directory.GetFiles(dir, "map.json", SearchOption.AllDirectories))
                {
                    MapManifest parsed;
                    try
                    {
                        parsed = JsonUtility.FromJson<MapManifest>(File.ReadAllText(path));
                    }
                    catch (Exception ex)
                    {
                        Plugin.Log?.LogWarning($"[RadarIcon] Couldn't read '{path}': {ex.Message}");
                        continue;
                    }
                    if (parsed == null ||
                        !string.Equals(parsed.id, mapId, StringComparison.OrdinalIgnoreCase)) continue;

                    manifest = parsed;
                    return path;
                }
                return null;
            }
        }

        /// <summary>
        /// One tracked dot: the island's index and map id, and the MapDot placed at that index.
        /// </summary>
        private struct Entry
        {
            public string Id;
            public byte Index;
            public MapDot Dot;
        }
    }
}
