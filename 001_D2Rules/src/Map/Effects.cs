/*
 * The base record for map event effects, plus the first concrete effects, serialized
 * polymorphically with System.Text.Json. A "Kind" property carries each derived type's
 * discriminator string, so a new effect type must be registered in the attribute list above the
 * base to round-trip as that type. The base Copy makes a shallow clone with a with expression, and
 * each derived record overrides it to return its own type.
 */
using System.Text.Json.Serialization;

namespace D2.Rules.Map;

/// <param name="Category">The category the effect is intended for</param>
/// <param name="Name">The name of the effect</param>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "Kind")]
[JsonDerivedType(typeof(WinEffect), "Win")]
[JsonDerivedType(typeof(CreateStackEffect), "CreateStack")]
[JsonDerivedType(typeof(CastSpellOnTriggererEffect), "CastSpellOnTriggerer")]
[JsonDerivedType(typeof(CastSpellAtEffect), "CastSpellAt")]
[JsonDerivedType(typeof(ChangeOwnerEffect), "ChangeOwner")]
[JsonDerivedType(typeof(MoveBesideEffect), "MoveBeside")]
[JsonDerivedType(typeof(BattleEffect), "Battle")]
[JsonDerivedType(typeof(EnableEventEffect), "EnableEvent")]
[JsonDerivedType(typeof(GiveSpellEffect), "GiveSpell")]
[JsonDerivedType(typeof(GiveItemEffect), "GiveItem")]
[JsonDerivedType(typeof(MoveStackEffect), "MoveStack")]
[JsonDerivedType(typeof(AllyEffect), "Ally")]
[JsonDerivedType(typeof(DiplomacyEffect), "Diplomacy")]
[JsonDerivedType(typeof(UnfogEffect), "Unfog")]
[JsonDerivedType(typeof(RemoveMountainsEffect), "RemoveMountains")]
[JsonDerivedType(typeof(RemoveLandmarkEffect), "RemoveLandmark")]
[JsonDerivedType(typeof(ChangeObjectiveEffect), "ChangeObjective")]
[JsonDerivedType(typeof(PopupEffect), "Popup")]
[JsonDerivedType(typeof(ChangeOrderEffect), "ChangeOrder")]
[JsonDerivedType(typeof(DestroyItemEffect), "DestroyItem")]
[JsonDerivedType(typeof(RemoveStackEffect), "RemoveStack")]
[JsonDerivedType(typeof(ChangeLandmarkEffect), "ChangeLandmark")]
[JsonDerivedType(typeof(ChangeTerrainEffect), "ChangeTerrain")]
[JsonDerivedType(typeof(ModifyVariableEffect), "ModifyVariable")]
[JsonDerivedType(typeof(UnsupportedEffect), "Unknown")]
public abstract record EventEffect(int Category, string Name)
{
	/// <summary>
	/// Creates a shallow copy of this instance
	/// </summary>
	/// <returns>A new copy of this effect</returns>
	public virtual EventEffect Copy() => this with { };
}

/// <summary>
/// The base call fixes category 0 and the L_WIN key, so callers supply only the Win flag and
/// PlayerId.
/// </summary>
public sealed record WinEffect(bool Win, string PlayerId) : EventEffect(Category: 0, Name: "L_WIN")
{
	/// <inheritdoc />
	public override WinEffect Copy() => new WinEffect(this);
}

/// <summary>
/// Category 1; because the copy constructor copies members one by one, Copy yields a record with
/// the same TemplateId and LocationId strings.
/// </summary>
public sealed record CreateStackEffect(string TemplateId, string LocationId) : EventEffect(Category: 1, Name: "L_CREATE_STACK")
{
	/// <inheritdoc />
	public override CreateStackEffect Copy() => new CreateStackEffect(this);
}
