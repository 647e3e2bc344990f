// Stand-in for the game (Assembly-CSharp): footstep surfaces.
using System;
using System.Collections.Generic;
using UnityEngine;

public class SurfaceManager : MonoBehaviour
{
    public const string DefaultStepSound = "Footstep_Grass_V";

    [Serializable]
    public class SurfaceType
    {
        public string StepSoundName;
        public Transform[] Transforms;
    }

    private static readonly List<SurfaceManager> Active = new List<SurfaceManager>();

    [SerializeField] private SurfaceType[] _surfaceTypes = new SurfaceType[0];
    private readonly Dictionary<Transform, string> _soundByTransform = new Dictionary<Transform, string>();

    private void OnEnable()
    {
        _soundByTransform.Clear();
        foreach (SurfaceType type in _surfaceTypes ?? new SurfaceType[0])
        {
            if (type?.Transforms == null) continue;
            foreach (Transform t in type.Transforms)
                if (t != null) _soundByTransform[t] = type.StepSoundName;
        }
        Active.Add(this);
    }

    private void OnDisable() => Active.Remove(this);

    // The step sound of the surface a transform belongs to (itself or its nearest listed parent).
    public static string GetStepSound(Transform surface)
    {
        for (Transform t = surface; t != null; t = t.parent)
            foreach (SurfaceManager manager in Active)
                if (manager._soundByTransform.TryGetValue(t, out string sound)) return sound;
        return DefaultStepSound;
    }
}
