namespace D2.Data.Battle;

/// <summary>
/// Record equality compares BattleItems by reference, not contents; unset LeaderId and BattleItems
/// default to empty.
/// </summary>
public sealed record SavedStack(int Order, string OrderTarget, int AiOrder, int Move, bool Human, string RaceId) {
    /// <summary>лидер стека — id юнита; "" если стек без лидера (monsterStack и т.п.).</summary>
    public string LeaderId { get; init; } = "";
    /// <summary>боевые предметы стека ("побег", "бессмертие")</summary>
    public IReadOnlyList<string> BattleItems { get; init; } = Array.Empty<string>();
}

/// <summary>
/// Modifiers likewise compare by reference.
/// </summary>
public sealed record SavedUnit(string Type, int Level, IReadOnlyList<string> Modifiers);

public sealed record SavedFort(bool Capital, int Size, string ProtectBonus, string RaceId);

public sealed record SavedSide(int Difficulty, bool Human);
