/*
 * Sealed records, one per kind of event effect, each carrying its own fields and passing a fixed
 * numeric code and label to the EventEffect base; the codes run from 2 through 9 in declaration
 * order.
 */
namespace D2.Rules.Map;

public sealed record CastSpellOnTriggererEffect(
    string SpellId,
    string PlayerId
) : EventEffect(2, "L_CAST_SPELL");

public sealed record CastSpellAtEffect(
    string SpellId,
    string LocationId,
    string PlayerId
) : EventEffect(3, "L_CAST_SPELL_MAP");

public sealed record ChangeOwnerEffect(
    string StackId,
    string PlayerId,
    bool FirstOnly,
    bool PlayAnimation
) : EventEffect(4, "L_CHANGE_OWNER");

public sealed record MoveBesideEffect(
    string StackId
) : EventEffect(5, "L_MOVE_BESIDE");

public sealed record BattleEffect(
    string StackId,
    bool FirstOnly
) : EventEffect(6, "L_BATTLE");

public sealed record EnableEventEffect(
    string EventId,
    bool Enable
) : EventEffect(7, "L_ENABLE_EVENT");

public sealed record GiveSpellEffect(
    string SpellId
) : EventEffect(8, "L_GIVE_SPELL");

/// <summary>
/// GiveTo is the only int field in these records; every other target is named by a string id.
/// </summary>
public sealed record GiveItemEffect(
    int GiveTo,
    string ItemType
) : EventEffect(9, "L_GIVE_ITEM");
