namespace BoomLagoon.Flares;

/// <summary>
/// Constants that describe the purchasable flare item built from existing items.
/// </summary>
internal static class FlareDefinition
{
    /// <summary>BASE item (ItemDatabase query key): "badball" = the Badball ITEM.</summary>
    public const string BaseItemKey = "badball";
    /// <summary>HELD-POSE BASE: "crabmeat" = item whose held pose is used.</summary>
    public const string HoldPoseItemKey = "crabmeat";
    /// <summary>Visual donor item: "dynamite".</summary>
    public const string LooksItemKey = "dynamite";
    /// <summary>
    /// Value 241 is used to tell flare items apart from others.
    /// </summary>
    public const byte Marker = 241;
    /// <summary>Request id of the shop purchase.</summary>
    public const byte PurchaseRequestId = 210;
    /// <summary>
    /// This name is shown to players instead of the base item's label.
    /// </summary>
    public const string DisplayName = "Air Raid Flare";
    /// <summary>Base price in points.</summary>
    public const int Cost = 500;
}
