/*
 * A unit's turn decision; -1 marks an unused item or slot.
 */
namespace D2.Rules.Battle;

public sealed record TurnChoice(
    TurnChoiceKind Kind,
    BattleUnit Target = null,
    int ItemIndex = -1,
    int SummonSlot = -1
);
