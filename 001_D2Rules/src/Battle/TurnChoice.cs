namespace D2.Rules.Battle;

public enum TurnChoiceKind
{
    Pass,
    Retreat,
    Flee,
    Spell,
    Titan,
    DragonRow,
}

/// <summary>
/// Defaults of null and -1 stand for no target, item or summon slot.
/// </summary>
public sealed record TurnChoice(
    TurnChoiceKind Kind,
    BattleUnit Target = null,
    int ItemIndex = -1,
    int SummonSlot = -1
);
