using System.Text.Json.Serialization;
namespace D2.Rules.Map;
/// <summary>
/// A single column condition from a &lt;col&gt; element in Events.xml.
/// Conditions define when events execute.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "Kind")]
[JsonDerivedType(typeof(FrequencyCondition), typeDiscriminator: "Frequency")]
[JsonDerivedType(typeof(ZoneCondition), typeDiscriminator: "Zone")]
[JsonDerivedType(typeof(EnterCityCondition), typeDiscriminator: "EnterCity")]
[JsonDerivedType(typeof(OwnCityCondition), typeDiscriminator: "OwnCity")]
[JsonDerivedType(typeof(KillStackCondition), typeDiscriminator: "KillStack")]
[JsonDerivedType(typeof(OwnItemCondition), typeDiscriminator: "OwnItem")]
[JsonDerivedType(typeof(LeaderOwnItemCondition), typeDiscriminator: "LeaderOwnItem")]
[JsonDerivedType(typeof(DiplomacyCondition), typeDiscriminator: "Diplomacy")]
[JsonDerivedType(typeof(AllianceCondition), typeDiscriminator: "Alliance")]
[JsonDerivedType(typeof(LootRuinCondition), typeDiscriminator: "LootRuin")]
[JsonDerivedType(typeof(TransformLandCondition), typeDiscriminator: "TransformLand")]
[JsonDerivedType(typeof(VisitSiteCondition), typeDiscriminator: "VisitSite")]
[JsonDerivedType(typeof(LeaderToZoneCondition), typeDiscriminator: "LeaderToZone")]
[JsonDerivedType(typeof(LeaderToCityCondition), typeDiscriminator: "LeaderToCity")]
[JsonDerivedType(typeof(ItemToZoneCondition), typeDiscriminator: "ItemToZone")]
[JsonDerivedType(typeof(StackExistsCondition), typeDiscriminator: "StackExists")]
[JsonDerivedType(typeof(VariableInRangeCondition), typeDiscriminator: "VariableInRange")]
[JsonDerivedType(typeof(UnsupportedCondition), typeDiscriminator: "Unknown")]
public abstract record EventCondition(int Category, string Name)
{
    /// <summary>Return a copy of this condition.</summary>
    public virtual EventCondition Copy() => this with { };
}
/// <summary>L_FREQUENCY: the event's frequency.</summary>
public sealed record FrequencyCondition(
    int Frequency) : EventCondition(0, "L_FREQUENCY")
{
    /// <summary>Return a copy of this condition.</summary>
    public override FrequencyCondition Copy() => new(this);
}
/// <summary>L_LOCATION: matches a map zone id.</summary>
public sealed record ZoneCondition(
    string LocationId) : EventCondition(2, "L_LOCATION")
{
    /// <summary>Return a copy of this condition.</summary>
    public override ZoneCondition Copy() => new(this);
}
/// <summary>L_ENTER_CITY: matches entry into a city.</summary>
public sealed record EnterCityCondition(
    string CityId) : EventCondition(3, "L_ENTER_CITY")
{
    /// <summary>Return a copy of this condition.</summary>
    public override EnterCityCondition Copy() => new(this);
}
/// <summary>L_OWN_CITY: matches ownership of a city.</summary>
public sealed record OwnCityCondition(
    string CityId) : EventCondition(4, "L_OWN_CITY")
{
    /// <summary>Return a copy of this condition.</summary>
    public override OwnCityCondition Copy() => new(this);
}
