namespace D2.Rules.Map;

/// <summary>AI scalars behind EntityLogic.cpp's city-attack scorer.</summary>
public sealed record AttackCityFacts(
    bool Hostile,
    bool TargetHuman,
    int MaxInfluence,
    double Distance,
    bool Occupied,
    int GarrisonCount,
    double Strength,
    bool CapturedByOther,
    int StatusToday,
    int StatusYesterday,
    bool SummonAttacker = false,
    AttackEvalKind Kind = AttackEvalKind.Normal,
    bool AttackerRaceNeutral = false,
    bool TargetRaceNeutral = false);
