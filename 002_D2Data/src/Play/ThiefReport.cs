using D2.Rules.Map;

namespace D2.Data.Play;

/// <summary>
/// One Thief action, traced: the roll that decided it, its cost and outcome, what was taken,
/// and the reason it was refused.
/// </summary>
public sealed record ThiefReport(
    ThiefAction Action,
    string Target,
    string Refused,
    ThiefRoll Roll = default,
    bool Success = false,
    int Cost = 0,
    bool ThiefDied = false,
    int Value = 0,
    string Taken = "");
