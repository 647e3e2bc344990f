// Stand-in for the Unity engine (UnityEngine): cameras and lights as plain settings (no renderer).
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        private static readonly List<Camera> Enabled = new List<Camera>();

        public float fieldOfView { get; set; } = 60f;

        public static Camera main => Enabled.Find(c => c != null && c.isActiveAndEnabled && c.gameObject.CompareTag("MainCamera"));

        private void OnEnable()
        {
            if (!Enabled.Contains(this)) Enabled.Add(this);
        }

        private void OnDisable() => Enabled.Remove(this);
    }

    public sealed class Light : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
    }
}
