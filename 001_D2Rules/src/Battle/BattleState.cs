/*
 * Holds the live state of one battle: the units, both sides and per-side settings, plus logs of
 * notes, deaths from damage over time, retreats, used items, actions and drain heals. Helpers pick
 * a unit's side by its Attacker flag. Lookups by id also search Gone. SummonCells works out which
 * of the six cells are free for a summon.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using D2.Rules.Rng;

namespace D2.Rules.Battle;

public sealed record RetreatMark(string UnitId, int LogIndex);

public sealed record UsedItem(string UnitId, int Index);

public sealed record ActionNote(int Round, string Unit, string Target, int Attack, AttackClass Class);

public sealed record DrainHeal(int Round, string Unit, string Target, int Amount);

public sealed class BattleState
{
    public required List<BattleUnit> Units { get; init; }

    public BattleSide AttackerSide { get; init; } = new();
    public BattleSide DefenderSide { get; init; } = new();

    public required string AttackerGroup { get; init; }
    public required string DefenderGroup { get; init; }

    public int Round { get; set; }

    public GameRules Rules
    {
        get; init;
    }

    public bool AttackersHumanOnEasy { get; init; }
    public bool DefendersHumanOnEasy { get; init; }

    /// <summary>
    /// Each per-side setting is read through the unit's Attacker flag, so a unit always gets its
    /// own side's value.
    /// </summary>
    public bool HumanOnEasy(BattleUnit unit) => unit.Attacker ? AttackersHumanOnEasy : DefendersHumanOnEasy;

    public int AttackersPowerShift { get; init; }
    public int DefendersPowerShift { get; init; }

    public int PowerShift(BattleUnit unit) => unit.Attacker ? AttackersPowerShift : DefendersPowerShift;

    public BattleSide SideOf(BattleUnit unit) => unit.Attacker ? AttackerSide : DefenderSide;

    public bool LimitRounds { get; set; }

    public int? SummonSlot { get; set; }

    public Func<string>? NewUnitId { get; set; }

    public CrtRand? ProcessRand { get; set; }

    public bool DefendersCanRetreat { get; init; } = true;

    /// <summary>
    /// Attackers may always retreat, while defenders may retreat only when DefendersCanRetreat is
    /// set.
    /// </summary>
    public bool CanRetreat(BattleUnit unit) => unit.Attacker || DefendersCanRetreat;

    public List<BattleNote> Notes { get; } = [];
    public List<DotDeath> DotDeaths { get; } = [];
    public List<RetreatMark> Retreats { get; } = [];
    public RetreatStatus AttackersRetreat { get; set; }
    public RetreatStatus DefendersRetreat { get; set; }
    public bool RetreatDecided { get; set; }
    public List<UsedItem> UsedItems { get; } = [];
    public List<ActionNote> Actions { get; } = [];
    public List<DrainHeal> DrainHeals { get; } = [];
    public List<BattleUnit> Gone { get; } = [];

    /// <summary>
    /// Searches Units first and Gone second, ignoring case, so a unit removed from Units is still
    /// found; returns null if neither list has the id.
    /// </summary>
    public BattleUnit? Unit(string id) =>
        Units.FirstOrDefault(u => string.Equals(u.Id, id, StringComparison.OrdinalIgnoreCase))
        ?? Gone.FirstOrDefault(u => string.Equals(u.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Neither helper filters by state, so dead or retreated units are included, and Allies
    /// includes the unit itself.
    /// </summary>
    public IEnumerable<BattleUnit> Enemies(BattleUnit of) => Units.Where(u => u.Attacker != of.Attacker);

    public IEnumerable<BattleUnit> Allies(BattleUnit of) => Units.Where(u => u.Attacker == of.Attacker);

    public IReadOnlyList<int> SummonCells(BattleUnit summoner)
    {
        ArgumentNullException.ThrowIfNull(summoner);
        // Dead, retreated and unsummoned allies hold no cells, so their cells count as free.
        var holders = Allies(summoner).Where(u => u.Alive && !u.Retreated && !u.Unsummoned).ToList();
        var cells = new List<int>();
        // Checks cells 0 to 5; for example, if the only holder's Covers is true for 0 and 1, the
        // result is 2, 3, 4, 5.
        cells.AddRange(Enumerable.Range(0, 6).Where(p => !holders.Any(u => u.Covers(p))));
        return cells.AsReadOnly();
    }
}
