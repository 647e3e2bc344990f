// Stand-in for the game (Assembly-CSharp): the boat radar and its island dots.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

[Serializable]
public class MapDot
{
    [SerializeField] private Image _dot;

    public MapDot() { }

    internal MapDot(Image dot) => _dot = dot;

    internal Image Dot => _dot;

    public void Hide()
    {
        if (_dot != null) _dot.enabled = false;
    }

    internal void Show(Vector3 localPosition)
    {
        if (_dot == null) return;
        _dot.transform.localPosition = localPosition;
        _dot.enabled = true;
    }
}

// Dots sit on a disc of Radius units standing for Range metres around the local player.
public class RadarUI : MonoBehaviour
{
    public const float Range = 3000f;
    public const float Radius = 100f;

    [SerializeField] private MapDot[] _islandDots;
    [SerializeField] private bool _isOn = true;

    internal MapDot[] IslandDots { get => _islandDots; set => _islandDots = value; }

    // The game's islands get one dot each: the spawn island the "Spawn" dot, the others copies of "Hub".
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        Transform spawn = transform.Find("Spawn");
        Transform hub = transform.Find("Hub");
        int count = IslandManager.GameIslandCount;
        _islandDots = new MapDot[count];
        for (int i = 0; i < count; i++)
        {
            Transform t = i == 0 ? spawn : i == 1 ? hub : hub == null ? null : Instantiate(hub.gameObject, hub.parent, false).transform;
            if (t == null) continue;
            if (i > 1) t.name = "Island" + i;
            _islandDots[i] = new MapDot(t.GetComponent<Image>());
            _islandDots[i].Hide();
        }
    }

    private void Update()
    {
        IslandManager manager = IslandManager.Instance;
        for (int i = 0; i < _islandDots.Length; i++)
        {
            MapDot dot = _islandDots[i];
            IslandInfo info = manager != null ? manager.GetIslandInfo(i) : null;
            if (dot == null) continue;
            if (!_isOn || info == null) dot.Hide();
            else UpdateDot(dot, info.IslandPosition);
        }
    }

    private void UpdateDot(MapDot dot, Vector3 worldPosition)
    {
        Vector3 centre = Player.LocalPlayer != null ? Player.LocalPlayer.Transform.position : Vector3.zero;
        Vector2 offset = new Vector2(worldPosition.x - centre.x, worldPosition.z - centre.z) * (Radius / Range);
        if (offset.magnitude > Radius) offset = offset.normalized * Radius;
        dot.Show(new Vector3(offset.x, offset.y, 0f));
    }
}
