namespace D2.Data.Play;

/// <summary>Role action counts of an AI leader.</summary>
public sealed record AiLeaderCounts(
    int Fighters,
    int FighterNormal,
    int FighterDefend,
    int FighterAssist,
    int Rods,
    int Thieves,
    int ThiefNormal,
    int ThiefAssist,
    int ThiefSteal);

/// <summary>Behavior switches of an AI leader.</summary>
public sealed record AiLeaderFlags(
    bool Rod,
    bool Thief,
    bool Assist,
    bool DefendCity,
    bool ThiefNormal,
    bool Steal);
