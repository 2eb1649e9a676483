using System.Collections.Generic;

namespace D2.Data.Corpus;

/// <summary>Proposition d’alliance de A vers B.</summary>
public sealed record AllianceProposeEvent(long Seq, long Tid, long T, string? A,
                                          string? B, bool? HumanA, bool? HumanB,
                                          long RaceA, long RaceB,
                                          RelationWord Relation, bool Ret)
    : CorpusEvent(Seq, Tid);

/// <summary>
/// Changement diplomatique entre A et B (relation avant et après).
/// </summary>
public sealed record AllianceChangeEvent(long Seq, long Tid, long T,
    string? A, string? B, bool Accept, bool Silent, bool FlagE,
    bool? HumanA, bool? HumanB,
    RelationWord Before, RelationWord After,
                                         bool Ret, long SeqEnd)
    : CorpusEvent(Seq, Tid);

/// <summary>
/// Offre de compétences à un chef, avec le niveau atteint et les identifiants proposés.
/// </summary>
public sealed record SkillOfferEvent(long Seq, long Tid, long T,
    string? Leader, string? Player, string? Lord, long Level,
    IReadOnlyList<string> Ids, bool Ret)
    : CorpusEvent(Seq, Tid);
