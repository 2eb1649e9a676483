namespace D2.Rules.Battle;

/// <summary>A support action.</summary>
public sealed record AllyNote(
    int Round,
    string Unit,
    string Target,
    AttackClass Class,
    int Attack = 1);
