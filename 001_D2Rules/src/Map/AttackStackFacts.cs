using System.Collections.Immutable;

namespace D2.Rules.Map;

/// <summary>攻撃評価で読むスタック変数の値。</summary>
public sealed record AttackStackFacts(
    int Status, bool TargetNeutral, bool TargetFlag88, bool TargetRaceNeutral,
    int Influence, double Distance, double Adjust, double Strength,
    bool NeutralNear, int NeutralCount, bool AttackerNeutral = false,
    AttackEvalKind Kind = AttackEvalKind.Normal);

/// <summary>攻撃評価の補正に使うスタック変数の値。</summary>
public sealed record AttackModifierFacts(
    bool TargetOwnerIsTacticEnemy, bool InOperationTargets, bool IsMoveToTarget,
    bool RecordKind1, bool TargetInside,
    bool TargetNeutral, bool CapturedByOther,
    int StatusToday, int StatusYesterday);
