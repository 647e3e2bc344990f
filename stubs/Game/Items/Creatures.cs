// Stand-in for the game's creatures (Assembly-CSharp): fish, birds and clams with hit points, death and cookness.
using System.Collections.Generic;
using FishNet.Object.Synchronizing;
using UnityEngine;

public class Creature : Item
{
    [SerializeField] private int _maxHp = 10;
    [SerializeField] private int _hp = 10;

    public readonly SyncVar<float> _cookness = new SyncVar<float>();

    public int MaxHp => _maxHp;
    public bool IsDead => _hp <= 0;
    public float Cookness => _cookness.Value;

    protected override void Awake()
    {
        base.Awake();
        _cookness.OnChange += (prev, next, asServer) => ShaderManager.SetItemCookness(_renderers, next);
    }

    public void ServerChangeHp(int damage)
    {
        if (IsDead && damage > 0)
            return;
        _hp = Mathf.Clamp(_hp - damage, 0, _maxHp);
        if (_hp == 0)
            Die();
    }

    protected virtual void Die()
    {
        if (Rig != null && SyncedHolder == null)
            Rig.isKinematic = false;
    }
}

public class Fish : Creature
{
}

public class Bird : Creature
{
    [SerializeField] private float _flyRadius = 6f;
    [SerializeField] private float _flySpeed = 0.5f;
    private Vector3 _flyCenter;
    private float _angle;

    public bool IsFlying { get; private set; }

    public override void OnStartServer()
    {
        base.OnStartServer();
        if (!IsDead && transform.position.y > WaterManager.GetWaterHeight(transform.position) + 1f)
            StartFlying();
    }

    private void StartFlying()
    {
        IsFlying = true;
        _flyCenter = transform.position;
        _angle = Random.value * Mathf.PI * 2f;
        if (Rig != null)
            Rig.isKinematic = true;
        if (BirdManager.Instance != null)
            BirdManager.Instance.SetFlying(this, true);
    }

    private void Update()
    {
        if (!IsFlying)
            return;
        _angle += _flySpeed * Time.deltaTime;
        transform.position = _flyCenter + new Vector3(Mathf.Cos(_angle), 0f, Mathf.Sin(_angle)) * _flyRadius;
    }

    protected override void Die()
    {
        IsFlying = false;
        if (BirdManager.Instance != null)
            BirdManager.Instance.SetFlying(this, false);
        base.Die();
    }

    private void OnDestroy()
    {
        if (BirdManager.Instance != null)
            BirdManager.Instance.SetFlying(this, false);
    }
}

public class BirdManager : MonoBehaviour
{
    public static BirdManager Instance { get; private set; }

    private List<Bird> _flyingBirds = new List<Bird>();

    private void Awake()
    {
        Instance = this;
    }

    internal void SetFlying(Bird bird, bool flying)
    {
        _flyingBirds.Remove(bird);
        if (flying)
            _flyingBirds.Add(bird);
    }
}
