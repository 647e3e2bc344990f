// Stand-in for the Unity engine (UnityEngine): shaders (a table of the properties each declares) and materials as property bags.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Shader.Find here only finds names in the fixed table or ones passed to Register; Unity finds
    /// any shader included in the build.
    /// </summary>
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        private static readonly Dictionary<string, Shader> ByName = new Dictionary<string, Shader>();
        private const string Lit = "_BaseColor _BaseMap _Cutoff _Smoothness _Metallic _BumpMap _EmissionColor _EmissionMap _Surface _Blend _AlphaClip _SrcBlend _DstBlend _ZWrite _Cull";
        private static readonly Dictionary<string, string> Known = new Dictionary<string, string>
        {
            { "Universal Render Pipeline/Lit", Lit + " _MetallicGlossMap _OcclusionMap _ReceiveShadows" },
            { "Universal Render Pipeline/Unlit", "_BaseColor _BaseMap _Cutoff _Surface _Blend _AlphaClip _SrcBlend _DstBlend _ZWrite _Cull" },
            { "Universal Render Pipeline/Particles/Unlit", "_BaseColor _BaseMap _Cutoff _Surface _Blend _EmissionColor _EmissionMap" },
            { "Standard", "_Color _MainTex _Cutoff _Glossiness _Metallic _MetallicGlossMap _BumpMap _OcclusionMap _EmissionColor _EmissionMap _Mode" },
            { "UI/Default", "_MainTex _Color _Stencil _ColorMask" },
            { "TextMeshPro/Distance Field", "_FaceColor _FaceDilate _OutlineColor _OutlineWidth _MainTex _GradientScale" },
        };

        internal readonly HashSet<int> Declared = new HashSet<int>();

        private Shader() { }

        public static int PropertyToID(string name)
        {
            name = name ?? "";
            if (!Ids.TryGetValue(name, out int id)) Ids[name] = id = Ids.Count + 1;
            return id;
        }

        public static Shader Find(string name)
        {
            if (name == null) return null;
            if (ByName.TryGetValue(name, out Shader s) && s != null) return s;
            if (Known.TryGetValue(name, out string props)) return Register(name, props.Split(' '));
            return null;
        }

        // Stand-in-only: makes a named shader (one of the game's own) declaring the given properties; Shader.Find finds it.
        public static Shader Register(string name, params string[] propertyNames)
        {
            var s = new Shader { name = name };
            foreach (var p in propertyNames) s.Declared.Add(PropertyToID(p));
            ByName[name] = s;
            return s;
        }
    }

    public class Material : Object
    {
        private Dictionary<int, Color> _colors = new Dictionary<int, Color>();
        private Dictionary<int, float> _floats = new Dictionary<int, float>();
        private Dictionary<int, Texture> _textures = new Dictionary<int, Texture>();

        public Material(Shader shader) => this.shader = shader;

        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            enableInstancing = source.enableInstancing;
            _colors = new Dictionary<int, Color>(source._colors);
            _floats = new Dictionary<int, float>(source._floats);
            _textures = new Dictionary<int, Texture>(source._textures);
        }

        public Shader shader { get; set; }
        public bool enableInstancing { get; set; }

        private bool Declares(int id) => shader != null && shader.Declared.Contains(id);

        public bool HasProperty(int nameID) => _colors.ContainsKey(nameID) || _floats.ContainsKey(nameID) || _textures.ContainsKey(nameID) || Declares(nameID);

        /// <summary>
        /// A declared but unset color reads as white here, while Unity returns the shader's own
        /// default for that property.
        /// </summary>
        public Color GetColor(int nameID) => _colors.TryGetValue(nameID, out Color c) ? c : Declares(nameID) ? Color.white : new Color(0f, 0f, 0f, 0f);
        public void SetColor(int nameID, Color value) => _colors[nameID] = value;
        public void SetFloat(int nameID, float value) => _floats[nameID] = value;
        public Texture GetTexture(int nameID) => _textures.TryGetValue(nameID, out Texture t) ? t : null;
        public void SetTexture(int nameID, Texture value) => _textures[nameID] = value;
    }
}
