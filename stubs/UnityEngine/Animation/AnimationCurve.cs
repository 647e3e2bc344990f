// Stand-in for the Unity engine (UnityEngine): keyframes and curves evaluated as Unity does (cubic Hermite, wrap modes).
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Unity's WrapMode also has Clamp, equal in value to Once; this stub leaves it out.
    /// </summary>
    public enum WrapMode { Once = 1, Loop = 2, PingPong = 4, Default = 0, ClampForever = 8 }

    /// <summary>
    /// Unity's Keyframe also carries weightedMode, inWeight and outWeight; this stub has none of
    /// them, so Evaluate here is always unweighted Hermite.
    /// </summary>
    public struct Keyframe
    {
        public Keyframe(float time, float value, float inTangent = 0f, float outTangent = 0f)
        {
            this.time = time;
            this.value = value;
            this.inTangent = inTangent;
            this.outTangent = outTangent;
        }

        public float time { get; set; }
        public float value { get; set; }
        public float inTangent { get; set; }
        public float outTangent { get; set; }
    }

    public class AnimationCurve
    {
        private List<Keyframe> _keys = new List<Keyframe>();

        public AnimationCurve(params Keyframe[] keys) => this.keys = keys;

        public WrapMode preWrapMode { get; set; } = WrapMode.ClampForever;
        public WrapMode postWrapMode { get; set; } = WrapMode.ClampForever;
        public int length => _keys.Count;
        public Keyframe this[int index] => _keys[index];

        public Keyframe[] keys
        {
            get => _keys.ToArray();
            set
            {
                _keys = new List<Keyframe>(value ?? new Keyframe[0]);
                _keys.Sort((a, b) => a.time.CompareTo(b.time));
            }
        }

        public float Evaluate(float time)
        {
            int n = _keys.Count;
            if (n == 0) return 0f;
            float start = _keys[0].time, span = _keys[n - 1].time - start;
            WrapMode wrap = time < start ? preWrapMode : postWrapMode;
            if (span > 0f && wrap == WrapMode.Loop) time = start + Mathf.Repeat(time - start, span);
            else if (span > 0f && wrap == WrapMode.PingPong) time = start + Mathf.PingPong(time - start, span);
            if (time <= start) return _keys[0].value;
            if (time >= start + span) return _keys[n - 1].value;
            int i = _keys.FindIndex(k => k.time >= time);
            Keyframe a = _keys[i - 1], b = _keys[i];
            float dt = b.time - a.time, s = (time - a.time) / dt, s2 = s * s, s3 = s2 * s;
            if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent)) return a.value;
            return (2f * s3 - 3f * s2 + 1f) * a.value + (s3 - 2f * s2 + s) * a.outTangent * dt + (-2f * s3 + 3f * s2) * b.value + (s3 - s2) * b.inTangent * dt;
        }
    }
}
