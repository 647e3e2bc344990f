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

    protected virtual int Cost => _customCost;

    protected bool TryPay(Player player, Object bought)
    {
        if (!MoneyManager.CanAfford(Cost, _customCurrency))
        {
            CantBuyEffects();
            return false;
        }
        MoneyManager.RemoveMoney(Cost, player, _customCurrency);
        Debug.Log($"[Purchasable] '{name}': bought '{bought.name}' for {Cost} {_customCurrency}.");
        return true;
    }

    public virtual void CantBuyEffects()
    {
        Debug.Log($"[Purchasable] '{name}': can't afford {Cost} {_customCurrency}.");
    }
}

public class ItemPurchasable : Purchasable
{
    [SerializeField] private Item _itemToPurchase;

    protected override int Cost => _customCost > 0 ? _customCost : _itemToPurchase != null ? _itemToPurchase.Price : 0;

    public override void Hover()
    {
        if (_itemToPurchase != null)
            _hoverString = $"{_itemToPurchase.GetName()}\n${Cost}\n{SpriteManager.GetPickUpInput()}";
        base.Hover();
    }

    public override void Interact(Player player)
    {
        base.Interact(player);
        if (_itemToPurchase == null || Server.Instance == null)
            return;
        if (!MoneyManager.CanAfford(Cost, _customCurrency))
        {
            CantBuyEffects();
            return;
        }
        player.Hands.PrepareForItemPickup(_itemToPurchase.ID);
        Server.Instance.BuyItem(_itemToPurchase.ID, player, player.Holding.HeldItem, transform.position, transform.rotation, false);
    }
}

public class Bait : ScriptableObject
{
    public string BaitName;
    public int Price;
}

public class AttachmentInfo : ScriptableObject
{
    public string AttachmentName;
    public int Price;
}

public class BoatBaitPurchase : Purchasable
{
    [SerializeField] private Bait _bait;

    protected override int Cost => _customCost > 0 ? _customCost : _bait != null ? _bait.Price : 0;

    public override void Interact(Player player)
    {
        base.Interact(player);
        if (_bait != null)
            TryPay(player, _bait);
    }
}

public class Sharpness : Purchasable
{
    [SerializeField] private AttachmentInfo _info;

    protected override int Cost => _customCost > 0 ? _customCost : _info != null ? _info.Price : 0;

    public override void Interact(Player player)
    {
        base.Interact(player);
        if (_info != null)
            TryPay(player, _info);
    }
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

    public override void Interact(Player player)
    {
        base.Interact(player);
        if (_motorNameLocalized != null)
            TryPay(player, this);
    }
}

public class BoatRadarPurchasable : Purchasable
{
    [SerializeField] private LocalizedString _radarNameLocalized;

    public override void Hover()
    {
        _hoverString = $"{_radarNameLocalized?.GetLocalizedString()}\n${Cost}";
        base.Hover();
    }

    public override void Interact(Player player)
    {
        base.Interact(player);
        if (_radarNameLocalized != null)
            TryPay(player, this);
    }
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
