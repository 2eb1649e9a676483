using D2.Rules.Battle;

namespace D2.Rules.Map;

/// <summary>
/// 護衛候補の判定に使う事実。
/// </summary>
public sealed record AiGuardCandidate(StackOrder EffectiveOrder, int Distance, bool SameSubrace,
                                      bool Inside, bool OnWater, bool Invisible, bool Allied,
                                      bool SameLeaderCategory);

/// <summary>
/// 回復の判定に使う事実。
/// </summary>
public sealed record AiHealFacts(bool SameSubrace, int StatusToday, bool OccupiedByOther,
                                 bool Healthy, double Distance, bool HasDead, bool LeaderAlive,
                                 bool CapturedByOther);
