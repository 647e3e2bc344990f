// Stand-in for the game's interactables, shop purchasables and NPCs (Assembly-CSharp).
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Localization;

public class Interactable : MonoBehaviour
{
    [SerializeField] protected GameObject[] _modelsToOutline = new GameObject[0];
    [SerializeField] protected Collider _interactCol;
    [SerializeField] protected Transform _textTarget;
    [SerializeField] protected string _hoverString;

    private readonly List<Renderer> _outlined = new List<Renderer>();

    public string HoverText { get; private set; }
    public virtual bool InteractableWhenHoldingItem => false;

    public static Interactable Cast(Ray ray, float maxDistance = 3f)
    {
        return Physics.Raycast(ray, out RaycastHit hit, maxDistance, 1 << GameInfo.InteractableLayer, QueryTriggerInteraction.Collide)
            ? hit.collider.GetComponentInParent<Interactable>() : null;
    }

    protected virtual void Awake()
    {
        if (_interactCol == null)
            _interactCol = GetComponent<Collider>();
        if (_textTarget == null)
            _textTarget = transform;
    }

    public virtual void Hover()
    {
        HoverText = _hoverString;
        _outlined.Clear();
        foreach (GameObject model in _modelsToOutline)
            _outlined.AddRange(model.GetComponentsInChildren<Renderer>());
    }

    public virtual void Interact(Player player)
    {
    }
}

public class Purchasable : Interactable
{
    [SerializeField] protected int _customCost;
    [SerializeField] protected Currency _customCurrency;

    protected int Cost => _customCost;

    public virtual void CantBuyEffects()
    {
        Debug.Log($"[Purchasable] '{name}': can't afford {Cost} {_customCurrency}.");
    }
}

public class ItemPurchasable : Purchasable
{
    [SerializeField] private Item _itemToPurchase;
}

public class Bait : ScriptableObject
{
}

public class AttachmentInfo : ScriptableObject
{
}

public class BoatBaitPurchase : Purchasable
{
    [SerializeField] private Bait _bait;
}

public class Sharpness : Purchasable
{
    [SerializeField] private AttachmentInfo _info;
}

public class MotorPurchasable : Purchasable
{
    [SerializeField] private LocalizedString _motorNameLocalized;
    [SerializeField] private byte _motorIndex;

    public override void Hover()
    {
        _hoverString = $"{_motorNameLocalized?.GetLocalizedString()}\n${Cost}";
        base.Hover();
    }
}

public class BoatRadarPurchasable : Purchasable
{
    [SerializeField] private LocalizedString _radarNameLocalized;
}

public class NPC : MonoBehaviour
{
    [SerializeField] private byte _id;
    [SerializeField] private string _npcName;

    public byte ID { get; private set; }

    private void Awake()
    {
        ID = _id;
        Debug.Log($"[NPC] '{_npcName}' awake with id {ID}.");
    }
}
