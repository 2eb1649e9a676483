using D2.Rules.Map;

namespace D2.Data.Corpus;

/// <summary>
/// Hire a unit of the named <see cref="UnitType"/> and <see cref="Group"/>
/// at <see cref="Position"/>. Spends on the player's bank.
/// </summary>
public sealed record HireUnitEvent(
    long Seq,
    long Tid,
    long T,
    string Player,
    string UnitType,
    string Group,
    long Position,
    Bank Before,
    Bank After,
    long SeqEnd,
    bool Ret) : SpendEvent(Seq, Tid, T, Player, Before, After, SeqEnd, Ret);

/// <summary>
/// Hire a party leader of the named <see cref="UnitType"/> at a
/// <see cref="Fort"/>. Spends on the player's bank.
/// </summary>
public sealed record HireLeaderEvent(
    long Seq,
    long Tid,
    long T,
    string Player,
    string Fort,
    string UnitType,
    Bank Before,
    Bank After,
    long SeqEnd,
    bool Ret) : SpendEvent(Seq, Tid, T, Player, Before, After, SeqEnd, Ret);

/// <summary>
/// Drop a rod with the given <see cref="Stack"/> at
/// <see cref="X"/>/<see cref="Y"/>. Spends on the player's bank.
/// </summary>
public sealed record RodDropEvent(
    long Seq,
    long Tid,
    long T,
    string Player,
    string Stack,
    long X,
    long Y,
    Bank Before,
    Bank After,
    long SeqEnd,
    bool Ret) : SpendEvent(Seq, Tid, T, Player, Before, After, SeqEnd, Ret);

/// <summary>
/// Cast a spell at <see cref="X"/>/<see cref="Y"/>. When
/// <see cref="UseSpellBank"/> is set the spell bank balances are carried in
/// <see cref="SpellBankBefore"/>/<see cref="SpellBankAfter"/>;
/// <see cref="Free"/> marks a cast without cost.
/// </summary>
public sealed record SpellCastEvent(
    long Seq,
    long Tid,
    long T,
    string Player,
    string Spell,
    long X,
    long Y,
    bool UseSpellBank,
    bool Free,
    Bank SpellBankBefore,
    Bank SpellBankAfter,
    Bank Before,
    Bank After,
    long SeqEnd,
    bool Ret) : SpendEvent(Seq, Tid, T, Player, Before, After, SeqEnd, Ret);
