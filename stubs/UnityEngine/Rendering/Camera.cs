// Stand-in for the Unity engine (UnityEngine): cameras and lights as plain settings (no renderer).
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        private static readonly List<Camera> Enabled = new List<Camera>();

        public static Camera main => Enabled.Find(c => c != null && c.isActiveAndEnabled && c.gameObject.CompareTag("MainCamera"));

        private void OnEnable()
        {
            if (!Enabled.Contains(this)) Enabled.Add(this);
        }

        private void OnDisable() => Enabled.Remove(this);
    }

    public sealed class Light : Behaviour
    {
    }
}
