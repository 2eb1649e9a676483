using D2.Rules.Map;

namespace D2.Data.Play;

/// <summary>Each clause of d2AiDiplomacy (offer/break/gift) with the rolls made, and the chance.</summary>
public sealed record AiDiploCheck(
    string Player,
    string Target,
    int Turn,
    int Relation,
    bool Ally,
    int OwnForts,
    int OtherForts,
    int Share,
    int? OfferChance,
    int? BreakChance,
    int? GiftThreshold,
    AiDiploDecision Decision,
    int Draws);
