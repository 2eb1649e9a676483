namespace D2.Rules.Map;
/// <summary>
/// Merchant buy-table flags materialized from decoded merchant-table overlays.
/// </summary>
public sealed record MerchantBuys(
    bool Armor,
    bool Jewel,
    bool Weapon,
    bool Banner,
    bool Potion,
    bool Scroll,
    bool Wand,
    bool Value);
/// <summary>
/// One mercenary offer decoded from a merchant-table overlay.
/// </summary>
public sealed record MercenaryOffer(
    string UnitType,
    int Level,
    bool Unique);
