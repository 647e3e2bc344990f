using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BoomLagoon.Net;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BoomLagoon.Explosives
{
    /// <summary>
    /// Greenery wipe: once a viable bomb is seen on the island, its greenery is gathered ahead of time;
    /// the blast hides it and scorches the ground, and the kill is recorded in the host settings so the
    /// same greenery gets hidden whenever that island is loaded again. The instanced grass is dropped
    /// from DecorationManager's batches too.
    /// </summary>
    public class IslandFoliage : MonoBehaviour
    {
        private static readonly FieldInfo FiDecorationTypes = AccessTools.Field(typeof(DecorationManager), "_decorationTypes");
        private static readonly FieldInfo FiBatchesSplit = AccessTools.Field(typeof(DecorationManager), "_batchesSplit");
        private static readonly FieldInfo FiInstanceName = AccessTools.Field(AccessTools.Inner(typeof(DecorationManager), "DecorationType"), "InstanceName");

        /// <summary>
        /// An example: a 40 x 10 m mesh passes on its x extent alone; 20 x 20 m only passes with a
        /// Source twin.
        /// </summary>
        private const float GroundMinSize = 30f; // metres across; the island body, not a lid or a little outcrop
        /// <summary>
        /// An example: 1,000 transforms are walked over about three frames.
        /// </summary>
        private const int TransformsPerFrame = 400; // pacing for the first scan of an island

        private static readonly int ColorsId = Shader.PropertyToID("_Colors");
        /// <summary>
        /// Static and keyed by the source palette, so a palette shared by islands is scorched once
        /// per session and never freed.
        /// </summary>
        private static readonly Dictionary<Texture, Texture2D> ScorchedPalettes = new Dictionary<Texture, Texture2D>();

        private static IslandFoliage _instance;
        private static Island _bareIsland; // the island whose greenery was last hidden

        // The island being watched (it can be a reloaded copy of the one blown before), and the
        // current island's scan.
        private static Island _namedIsland;
        private static string _islandName;
        private static Preparation _prep;

        private void Awake()
        {
            _instance = this;
        }

        private void Update()
        {
            Island island = RaidIsland.Current;
            // _bareIsland stops Update from hiding the same island again each frame after the
            // first Hide.
            if (island == null || island == _bareIsland)
            {
                return;
            }
            // Only the island's reference is compared, so a reloaded copy gets its scene name read
            // again.
            if (island != _namedIsland)
            {
                _namedIsland = island;
                _islandName = island.gameObject.scene.name;
            }
            // Greenery is hidden on load only for islands recorded as killed in the host settings.
            if (!HostSettings.IsGreeneryKilled(_islandName))
            {
                return;
            }
            // Clearing instanced grass before the managers split their batches would let the split
            // restore it.
            if (!DecorationsSent(island.gameObject.scene))
            {
                return; // wait until the decoration managers have split their batches
            }
            Hide(island);
        }

        /// <summary>Gathers the island's greenery ahead of a viable blast (no-op when it already ran).</summary>
        internal static void Prepare()
        {
            Island island = RaidIsland.Current;
            if (island == null || island == _bareIsland || _instance == null)
            {
                return;
            }
            Preparation prep = PreparationFor(island);
            // Started keeps a second Prepare from running a second coroutine on the same
            // enumerator.
            if (prep.Done || prep.Started)
            {
                return;
            }
            prep.Started = true;
            _instance.StartCoroutine(Step(prep));
        }

        /// <summary>Hides the island's greenery, scorches its ground, and records the kill in the host settings.</summary>
        internal static void BlowAway()
        {
            Island island = RaidIsland.Current;
            if (island == null)
            {
                return;
            }
            // Recorded before hiding so the kill persists even if Hide is cut short.
            HostSettings.MarkGreeneryKilled(island.gameObject.scene.name);
            Hide(island);
        }

        private static void Hide(Island island)
        {
            _bareIsland = island;
            // If Prepare never ran, this builds a fresh preparation and gathers it all in this
            // frame.
            Preparation prep = PreparationFor(island);
            // Whatever hasn't been gathered yet is gathered all at once.
            while (!prep.Done && prep.Work.MoveNext())
            {
            }
            int hidden = 0;
            foreach (GameObject o in prep.Objects)
            {
                if (o != null && o.activeInHierarchy)
                {
                    o.SetActive(false);
                    hidden++;
                }
            }
            // Ground and GroundMaterials are filled together in Gather, so index i pairs a
            // renderer with its scorched set.
            for (int i = 0; i < prep.Ground.Count; i++)
            {
                if (prep.Ground[i] != null)
                {
                    prep.Ground[i].sharedMaterials = prep.GroundMaterials[i];
                }
            }
            int cleared = ClearInstancedDecorations(island.gameObject.scene);
            Plugin.Log?.LogInfo($"[FatManBomb] Blew away {hidden} greenery object(s), {cleared} grass/plant type(s) and scorched "
                                + $"{prep.Ground.Count} ground mesh(es) on '{island.gameObject.scene.name}'.");
        }

        private static Preparation PreparationFor(Island island)
        {
            if (_prep != null && _prep.Island == island)
            {
                return _prep;
            }
            // Only one island's preparation lives at a time; moving to another drops the old one
            // and destroys its scorched materials.
            if (_prep != null)
            {
                foreach (Material owned in _prep.OwnedMaterials)
                {
                    if (owned != null)
                    {
                        Destroy(owned); // scorched copies made for the previous island
                    }
                }
            }
            _prep = new Preparation { Island = island };
            // The gather enumerator is shared: Step advances it across frames, and Hide finishes
            // whatever remains.
            _prep.Work = Gather(_prep);
            return _prep;
        }

        private static IEnumerator Step(Preparation prep)
        {
            while (!prep.Done && prep.Work.MoveNext())
            {
                yield return null;
            }
        }

        /// <summary>Walks the island scene a batch of transforms per frame, collecting greenery and scorchable ground.</summary>
        private static IEnumerator Gather(Preparation prep)
        {
            Scene scene = prep.Island.gameObject.scene;
            string[] matchNames = Config.FatManBomb.KillLeafsMatchNames.Split(',');
            Dictionary<Material, Material> scorchedBySource = new Dictionary<Material, Material>();
            int budget = TransformsPerFrame;
            foreach (GameObject root in scene.GetRootGameObjects())
            {
                if (root == null)
                {
                    continue;
                }
                Transform[] all = root.GetComponentsInChildren<Transform>(true);
                foreach (Transform node in all)
                {
                    // Yields every TransformsPerFrame nodes, counting inactive and skipped ones
                    // too.
                    if (--budget <= 0)
                    {
                        budget = TransformsPerFrame;
                        yield return null;
                    }
                    if (node == null || !node.gameObject.activeInHierarchy)
                    {
                        continue;
                    }
                    // A name match is taken as greenery and never tested as ground.
                    if (NameMatches(node.name, matchNames))
                    {
                        if (node.GetComponentInParent<Item>() == null) // greenery that belongs to an item stays
                        {
                            prep.Objects.Add(node.gameObject);
                        }
                        continue;
                    }
                    MeshRenderer ground = node.GetComponent<MeshRenderer>();
                    if (ground == null || !IsGround(ground))
                    {
                        continue;
                    }
                    // scorchedBySource makes renderers sharing a material share one scorched copy
                    // within this gather.
                    Material[] scorched = ScorchMaterials(ground.sharedMaterials, scorchedBySource, prep);
                    if (scorched != null)
                    {
                        prep.Ground.Add(ground);
                        prep.GroundMaterials.Add(scorched);
                        yield return null; // one scorched ground mesh per frame
                    }
                }
            }
            prep.Done = true;
        }

        /// <summary>
        /// Ground is a renderer with at least one palette texture under _Colors that is big enough
        /// or has a Source twin.
        /// </summary>
        private static bool IsGround(Renderer r)
        {
            bool hasPalette = false;
            foreach (Material m in r.sharedMaterials)
            {
                if (m != null && m.HasProperty(ColorsId) && m.GetTexture(ColorsId) != null)
                {
                    hasPalette = true;
                    break;
                }
            }
            if (!hasPalette)
            {
                return false;
            }
            Vector3 size = r.bounds.size;
            return size.x >= GroundMinSize || size.z >= GroundMinSize || HasSourceTwin(r.transform);
        }

        // A mesh with a sibling named after it plus "Source" counts as ground whatever its size.
        private static bool HasSourceTwin(Transform t)
        {
            Transform parent = t.parent;
            return parent != null && parent.Find(t.name + "Source") != null;
        }

        /// <summary>
        /// A copy of every material whose palette can be scorched, with the scorched palette swapped in;
        /// null when none of the materials changes.
        /// </summary>
        private static Material[] ScorchMaterials(Material[] source, Dictionary<Material, Material> cache, Preparation prep)
        {
            Material[] arr = null;
            for (int i = 0; i < source.Length; i++)
            {
                Material m = source[i];
                if (m == null || !m.HasProperty(ColorsId))
                {
                    continue;
                }
                // A null result is cached too, so a material with nothing to scorch is not tested
                // again.
                if (!cache.TryGetValue(m, out Material copy))
                {
                    copy = null;
                    Texture2D scorched = ScorchedPalette(m.GetTexture(ColorsId));
                    if (scorched != null)
                    {
                        copy = new Material(m) { name = m.name + " (Scorched)" };
                        copy.SetTexture(ColorsId, scorched);
                        prep.OwnedMaterials.Add(copy);
                    }
                    cache[m] = copy;
                }
                if (copy != null)
                {
                    if (arr == null)
                    {
                        // The renderer's own array is cloned, never changed, so the originals stay
                        // until Hide assigns the copy.
                        arr = (Material[])source.Clone();
                    }
                    arr[i] = copy;
                }
            }
            return arr;
        }

        private static Texture2D ScorchedPalette(Texture source)
        {
            if (source == null)
            {
                return null;
            }
            if (ScorchedPalettes.TryGetValue(source, out Texture2D cached))
            {
                return cached;
            }
            int w = source.width;
            int h = source.height;
            // Blitting through a temporary render texture lets a texture without CPU read access
            // still be read back.
            RenderTexture tmp = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            RenderTexture prev = RenderTexture.active;
            Graphics.Blit(source, tmp);
            RenderTexture.active = tmp;
            Texture2D copy = new Texture2D(w, h, TextureFormat.RGBA32, false, false)
            {
                name = source.name + " (Scorched)",
                filterMode = source.filterMode,
                wrapMode = source.wrapMode
            };
            copy.ReadPixels(new Rect(0f, 0f, w, h), 0, 0, false);
            // The previous active render texture is restored so other rendering is not redirected.
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(tmp);
            Color[] colors = copy.GetPixels();
            int changed = 0;
            for (int i = 0; i < colors.Length; i++)
            {
                if (Scorch(ref colors[i]))
                {
                    changed++;
                }
            }
            copy.SetPixels(colors);
            // Apply with makeNoLongerReadable true frees the CPU copy once uploaded.
            copy.Apply(false, true);
            ScorchedPalettes[source] = copy;
            Plugin.Log?.LogInfo($"[FatManBomb] Built a scorched copy of palette '{source.name}' ({changed} green/sand texel(s) scorched).");
            return copy;
        }

        /// <summary>Green and sand texels turn a darker brown; everything else is left alone.</summary>
        private static bool Scorch(ref Color c)
        {
            Color.RGBToHSV(c, out float h, out float s, out float v);
            Color ash;
            // Hue runs 0 to 1; 0.17 to 0.45 is yellow-green to green. Dull colours below 0.2
            // saturation stay.
            if (h >= 0.17f && h <= 0.45f && s >= 0.2f) // vegetation green
            {
                // An example: a green texel with h 0.3, s 0.8, v 0.7 becomes hue 0.08, s 0.55, v
                // 0.56.
                ash = Color.HSVToRGB(0.08f, Mathf.Min(s, 0.55f), v * 0.8f);
            }
            else if (h >= 0.06f && h < 0.17f && s >= 0.1f && s <= 0.5f && v >= 0.55f) // sand
            {
                ash = Color.HSVToRGB(0.07f, s * 0.6f, v * 0.55f);
            }
            else
            {
                return false;
            }
            // Alpha is kept so any masking carried in the palette's alpha still holds.
            ash.a = c.a;
            c = ash;
            return true;
        }

        /// <summary>True when the name contains any of the listed phrases, ignoring case.</summary>
        private static bool NameMatches(string name, string[] matchNames)
        {
            foreach (string candidate in matchNames)
            {
                string needle = candidate.Trim();
                if (needle.Length > 0 && name.IndexOf(needle, System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Drops every instanced decoration type, the grass field, on the island, so its batches stop coming back.</summary>
        private static int ClearInstancedDecorations(Scene scene)
        {
            int cleared = 0;
            foreach (DecorationManager manager in DecorationManagers(scene))
            {
                if (!(FiDecorationTypes?.GetValue(manager) is System.Array types))
                {
                    continue;
                }
                foreach (object type in types)
                {
                    // Types with no instance name are skipped since ReplaceBatches needs a name.
                    if (!(FiInstanceName?.GetValue(type) is string name) || name.Length == 0)
                    {
                        continue;
                    }
                    try
                    {
                        // An empty batch list replaces the grass instances rather than hiding
                        // objects, since instanced grass has no GameObjects.
                        InstanceManager.ReplaceBatches(name, new List<List<Matrix4x4>>(), null);
                        cleared++;
                    }
                    catch (KeyNotFoundException)
                    {
                        // nothing to clear, this scene did not define that type
                    }
                }
            }
            return cleared;
        }

        private static bool DecorationsSent(Scene scene)
        {
            // Without the field, the wait cannot be checked, so hiding goes ahead at once.
            if (FiBatchesSplit == null)
            {
                return true;
            }
            foreach (DecorationManager manager in DecorationManagers(scene))
            {
                if (!(bool)FiBatchesSplit.GetValue(manager))
                {
                    return false;
                }
            }
            return true;
        }

        private static IEnumerable<DecorationManager> DecorationManagers(Scene scene)
        {
            foreach (GameObject root in scene.GetRootGameObjects())
            {
                if (root == null)
                {
                    continue;
                }
                foreach (DecorationManager m in root.GetComponentsInChildren<DecorationManager>())
                {
                    yield return m;
                }
            }
        }

        private sealed class Preparation
        {
            public Island Island;
            public IEnumerator Work;
            public bool Started;
            public bool Done;
            public readonly List<GameObject> Objects = new List<GameObject>();
            public readonly List<Renderer> Ground = new List<Renderer>();
            public readonly List<Material[]> GroundMaterials = new List<Material[]>();
            public readonly List<Material> OwnedMaterials = new List<Material>();
        }
    }
}
