using D2.Rules.Battle;

namespace D2.Data.Sound;

/// The Battle archive's sound for a battle note; the upgrade sound carries
/// the unit's race code.
public static class BattleNoteSounds
{
    public const string Archive = "Battle";

    private static readonly string[] RaceCodes = ["HU", "UN", "HE", "DW", "NE", "EL"];

    public static string Of(BattleNoteKind kind, int raceType) => kind switch
    {
        BattleNoteKind.Unpetrified => "UPETRIFY",
        BattleNoteKind.Untransformed => "UNTRANSF",
        BattleNoteKind.Unsummoned => "UNSUMMON",
        BattleNoteKind.LevelUp => "UPGRADE" + (raceType >= 0 && raceType < RaceCodes.Length ? RaceCodes[raceType] : "NE"),
        BattleNoteKind.Unparalyzed => "UPARALYZE",
        BattleNoteKind.UnsummonedInBattle => "UNSUMMON",
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null),
    };
}
