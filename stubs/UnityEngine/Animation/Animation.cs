// Stand-in for the Unity engine (UnityEngine): legacy animation: clips of curves on child paths, states that advance each frame and pose the children.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    /// <summary>
    /// Unity also defines culling modes such as BasedOnRenderers; this stub has only AlwaysAnimate,
    /// and the cullingType property it feeds changes nothing here.
    /// </summary>
    public enum AnimationCullingType { AlwaysAnimate = 0 }

    public class AnimationClip : Object
    {
        private readonly List<(string path, System.Type type, string property, AnimationCurve curve)> _curves = new List<(string, System.Type, string, AnimationCurve)>();

        public bool legacy { get; set; }
        public WrapMode wrapMode { get; set; }

        public float length
        {
            get
            {
                float l = 0f;
                foreach (var c in _curves)
                    if (c.curve.length > 0) l = Mathf.Max(l, c.curve[c.curve.length - 1].time);
                return l;
            }
        }

        public void SetCurve(string relativePath, System.Type type, string propertyName, AnimationCurve curve)
        {
            relativePath = relativePath ?? "";
            _curves.RemoveAll(c => c.path == relativePath && c.type == type && c.property == propertyName);
            if (curve != null) _curves.Add((relativePath, type, propertyName, curve));
        }

        public void SampleAnimation(GameObject go, float time)
        {
            var targets = new Dictionary<Transform, Dictionary<string, float>>();
            foreach (var c in _curves)
            {
                // Only Transform curves are applied here. Unity's SampleAnimation also drives
                // curves on other component types and properties, which this stub skips.
                if (c.type != typeof(Transform)) continue;
                Transform t = c.path.Length == 0 ? go.transform : go.transform.Find(c.path);
                if (t == null) continue;
                if (!targets.TryGetValue(t, out var values)) targets[t] = values = new Dictionary<string, float>();
                string p = c.property.StartsWith("m_") ? c.property.Substring(2) : c.property;
                p = (char.ToLowerInvariant(p[0]) + p.Substring(1)).Replace("EulerAnglesRaw", "EulerAngles");
                values[p] = c.curve.Evaluate(time);
            }
            foreach (var kv in targets) Pose(kv.Key, kv.Value);
        }

        private static bool With(Dictionary<string, float> values, string prefix, ref Vector4 v)
        {
            bool any = false;
            for (int i = 0; i < 4; i++)
                if (values.TryGetValue(prefix + "." + "xyzw"[i], out float f))
                {
                    v[i] = f;
                    any = true;
                }
            return any;
        }

        private static void Pose(Transform t, Dictionary<string, float> values)
        {
            Vector4 v = t.localPosition;
            if (With(values, "localPosition", ref v)) t.localPosition = v;
            v = t.localScale;
            if (With(values, "localScale", ref v)) t.localScale = v;
            v = t.localEulerAngles;
            if (With(values, "localEulerAngles", ref v)) t.localEulerAngles = v;
            Quaternion q = t.localRotation;
            v = new Vector4(q.x, q.y, q.z, q.w);
            if (!With(values, "localRotation", ref v)) return;
            v = v.magnitude > 1e-6f ? v / v.magnitude : new Vector4(0f, 0f, 0f, 1f);
            t.localRotation = new Quaternion(v.x, v.y, v.z, v.w);
        }
    }

    public sealed class AnimationState
    {
        private readonly Animation _owner;

        internal AnimationState(Animation owner, AnimationClip clip, string name)
        {
            _owner = owner;
            this.clip = clip;
            this.name = name;
        }

        public AnimationClip clip { get; }
        public string name { get; set; }
        public bool enabled { get; set; }
        public WrapMode wrapMode { get; set; }
        public float time { get; set; }
        public float speed { get; set; } = 1f;
        public float length => clip.length;

        public float normalizedTime
        {
            get => length > 0f ? time / length : 0f;
            set => time = value * length;
        }

        internal WrapMode Effective => wrapMode != WrapMode.Default ? wrapMode : clip.wrapMode != WrapMode.Default ? clip.wrapMode
            : _owner.wrapMode != WrapMode.Default ? _owner.wrapMode : WrapMode.Once;

        internal float SampleTime
        {
            get
            {
                if (length <= 0f) return 0f;
                if (Effective == WrapMode.Loop) return Mathf.Repeat(time, length);
                return Effective == WrapMode.PingPong ? Mathf.PingPong(time, length) : Mathf.Clamp(time, 0f, length);
            }
        }
    }

    public sealed class Animation : Behaviour
    {
        private static readonly ConditionalWeakTable<Animation, List<AnimationState>> Runtime = new ConditionalWeakTable<Animation, List<AnimationState>>();
        private AnimationClip[] _clips = new AnimationClip[0];
        private string[] _names = new string[0];

        public AnimationClip clip { get; set; }
        public bool playAutomatically { get; set; } = true;
        public WrapMode wrapMode { get; set; }
        public AnimationCullingType cullingType { get; set; }

        private List<AnimationState> States
        {
            get
            {
                var states = Runtime.GetValue(this, _ => new List<AnimationState>());
                for (int i = 0; i < _clips.Length; i++)
                    if (states.Find(s => s.name == _names[i]) == null) states.Add(new AnimationState(this, _clips[i], _names[i]));
                if (clip != null && states.Find(s => s.clip == clip) == null) states.Add(new AnimationState(this, clip, clip.name));
                return states;
            }
        }

        public AnimationState this[string name] => States.Find(s => s.name == name);
        public bool isPlaying => States.Exists(s => s.enabled);

        public bool Play() => clip != null && Play(clip.name);

        public bool Play(string animation)
        {
            AnimationState state = this[animation];
            if (state == null)
            {
                Debug.LogWarning($"The animation state {animation} could not be played because it couldn't be found!");
                return false;
            }
            foreach (var s in States)
                if (s != state)
                {
                    s.enabled = false;
                    s.time = 0f;
                }
            if (!state.enabled) state.time = 0f;
            state.enabled = true;
            return true;
        }

        public void Sample()
        {
            foreach (var s in States)
                if (s.enabled) s.clip.SampleAnimation(gameObject, s.SampleTime);
        }

        private void OnEnable()
        {
            if (playAutomatically && !isPlaying) Play();
        }

        private void Update()
        {
            // Each enabled state is sampled in turn, so the last one in the list overwrites any
            // earlier pose. Unity instead blends enabled states by their weights. This stub has no
            // weights or layers.
            foreach (var s in States.ToArray())
            {
                if (!s.enabled) continue;
                s.time += Time.deltaTime * s.speed;
                bool ended = s.Effective == WrapMode.Once && s.length > 0f && (s.time >= s.length || s.time < 0f);
                s.clip.SampleAnimation(gameObject, ended ? (s.speed >= 0f ? s.length : 0f) : s.SampleTime);
                if (!ended) continue;
                s.enabled = false;
                s.time = 0f;
            }
        }
    }
}
