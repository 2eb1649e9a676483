using System.Diagnostics.CodeAnalysis;
using D2.Rules.Magic;
using D2.Rules.Units;

namespace D2.Rules.Battle;

// Tunable combat constants. Defaults exist so that in-code scenarios and
// tests stay usable without loaded rule data.
public sealed record RulesConstants(
    int BatInit,                      // initiative step
    int BatDamage,                    // base damage step
    int MaxDamage = 300,              // hard cap after all bonuses
    int MaxArmor = 90,                // hard cap after all bonuses
    int LeaderBonusMaxDamage = 100,
    int DefendBonus = 50,
    int BatBreak = 90,
    int BatBmodif = 10,
    IReadOnlyList<int>? BatBoostDamage = null, // level 1–4 percentages
    IReadOnlyList<int>? BatLowerDamage = null, // level 1–2 percentages
    int BatLowerIni = 50,             // percentage (level 1 only)
    int BatRound = 10)
{
    private static readonly int[] VanillaBoostDamage = [25, 50, 75, 100];
    private static readonly int[] VanillaLowerDamage = [50, 33];

    /// <summary>
    /// A null table falls back to the default values. A supplied table replaces them entirely, and
    /// its length sets the highest valid level.
    /// </summary>
    public int BoostDamagePercent(int level) => Percent(BatBoostDamage ?? VanillaBoostDamage, level);
    public int LowerDamagePercent(int level) => Percent(BatLowerDamage ?? VanillaLowerDamage, level);
    /// <summary>
    /// Any level other than 1 gives 0, including 2.
    /// </summary>
    public int LowerInitiativePercent(int level) => level == 1 ? BatLowerIni : 0;

    /// <summary>
    /// Levels outside 1..Count give 0, so level 0 means no effect. With the default boost table,
    /// level 2 gives 50 and level 5 gives 0.
    /// </summary>
    private static int Percent(IReadOnlyList<int> values, int level) =>
        level >= 1 && level <= values.Count ? values[level - 1] : 0;
}

// One unit on the battlefield, resolved from a stack slot. Big units occupy
// two cells.
public sealed class BattleUnit
{
    public required string Id { get; init; }          // instance identity
    public int GroupIndex { get; init; } = -1;          // combat-stack group index

    public required UnitType Type { get; set; }          // mutable: transformations
    public required AttackType Attack { get; set; }      // selected attack
    public AttackType? Attack2 { get; set; }              // second selected attack (2-attack units)
    public required bool Attacker { get; init; }          // side
    public required int Slot { get; init; }               // origin cell; for a big unit: the pair is Slot/Slot^1

    /// <summary>
    /// Slot ^ 1 pairs cells 0/1, 2/3 and 4/5. A big unit at slot 3 covers 3 and 2, while a small
    /// unit covers only its own slot.
    /// </summary>
    public bool Covers(int position) => Slot == position || (!Type.SizeSmall && (Slot ^ 1) == position);

    public required int HpMax { get; set; }
    /// <summary>
    /// This defaults to 0, so a unit whose Hp is never set counts as dead.
    /// </summary>
    public int Hp { get; set; }
    public int Xp { get; set; }
    public int TurnBegunRound { get; set; } = -1;
    public List<DotEffect> Dots { get; } = new();

    public int ShatteredArmor { get; set; }
    public int FortificationArmor { get; set; }

    public bool Defending { get; set; }          // Defend
    public bool Paralyzed { get; set; }          // Paralyze
    public bool Petrified { get; set; }          // Petrify
    public bool DisableLong { get; set; }
    public int DisableAppliedRound { get; set; }
    public bool Retreating { get; set; }
    public bool Retreated { get; set; }          // off the field
    public bool Hidden { get; set; }             // off the field
    public bool Summoned { get; set; }
    public string? SummonerId { get; set; }
    public bool Unsummoned { get; set; }         // out of the battle for good
    public IReadOnlyList<Modifier> Modifiers { get; init; } = [];
    public List<Modifier> Wards { get; } = [];
    // Wards given to other units, stored on the caster.
    public List<(BattleUnit Unit, Modifier Ward)> BestowedWards { get; } = [];
    public List<Modifier> Potions { get; } = [];
    public List<Item> BattleItems { get; } = [];
    public HashSet<int> AppliedItems { get; } = [];
    /// <summary>
    /// The order is base modifiers, then wards, then potions. Without wards or potions, this
    /// returns Modifiers itself rather than a copy.
    /// </summary>
    public IReadOnlyList<Modifier> Chain => Wards.Count == 0 && Potions.Count == 0 ? Modifiers
        : [.. Modifiers, .. Wards, .. Potions];

    public bool Cured { get; set; }
    public int BoostDamageLevel { get; set; }
    public bool BoostDamageLong { get; set; }
    public int LowerDamageLevel { get; set; }
    public bool LowerDamageLong { get; set; }
    public int LowerInitiativeLevel { get; set; }
    public bool LowerInitiativeLong { get; set; }
    public bool Waited { get; set; }             // Wait
    public bool RetreatingAfterWait { get; set; }
    public bool Revived { get; set; }            // Resurrect
    public bool LevelDrained { get; set; }      // Drain Level
    public bool Transformed { get; set; }
    public bool TransformedLong { get; set; }
    public int TransformAppliedRound { get; set; }
    public bool TransformedSelf { get; set; }
    public bool TransformedDoppelganger { get; set; }
    public UnitType? OrigType { get; set; }
    public AttackType OrigAttack { get; set; }
    public AttackType? OrigAttack2 { get; set; }
    public int OrigHpMax { get; set; }
    public bool TransformKeepHp { get; set; }
    public bool ExtraTurn { get; set; }

    public void ClearTransformStatuses()
    {
        // OrigType is left untouched, so IsTransformed keeps reporting true until OrigType is
        // cleared separately.
        Transformed = TransformedLong = TransformedSelf = TransformedDoppelganger = LevelDrained = false;
    }

    /// <summary>
    /// This depends on the saved original type, not on the Transformed flags.
    /// </summary>
    public bool IsTransformed => OrigType != null;

    public int SourceImmunityUsed { get; set; }
    public int ClassImmunityUsed { get; set; }

    public bool Alive => Hp > 0;
    /// <summary>
    /// A unit with Hp at 0 or below is off the field regardless of the other flags.
    /// </summary>
    public bool OnField => Alive && !Retreated && !Hidden && !Unsummoned;
}

public sealed record BattleNote(int Round, string UnitId, BattleNoteKind Kind);

public sealed class DotEffect
{
    public required AttackClass Class { get; init; }
    public required int Damage { get; init; }
    public required int AppliedRound { get; init; }
    public required bool Long { get; init; }
}

public sealed record DotTick(int Round, string Unit, AttackClass Class, int Damage, int HpAfter);

public sealed record DotDeath(string UnitId, int LogIndex);
