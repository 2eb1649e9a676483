using D2.Data.Ui;
using D2.Rules.Battle;

/// <summary>
/// Battle unit face masks: the tint and overlay each face gets on the
/// unit's tile, the resting face of a unit, and the flash a strike or
/// an over-time tick leaves behind.
/// </summary>
namespace D2.Data.Gfx;

/// <param name="Whole">Tint over the whole tile; null leaves it white.</param>
/// <param name="Wounds">The face has a wound variant composited above
/// it while the unit is wounded.</param>
/// <param name="Alpha">How strongly the mask shows.</param>
public readonly record struct BattleFaceLook(
    UiColor? Whole,
    bool Wounds,
    byte Alpha);

/// <summary>A strike/heal mask and whether it lingers.</summary>
/// <param name="Keep">Set when the face is held past the next unit's
/// turn start, until the next effect clears it.</param>
public readonly record struct BattleFlash(BattleFace Face, bool Keep);

public static class BattleFaces
{
    /// <summary>How a mask is drawn over the unit's battlefield tile.
    /// Faces that tint take their colour from <see cref="Color"/>; the
    /// rest leave the tile white. The lingering faces and the given
    /// attack show at full strength, all others at half.</summary>
    public static BattleFaceLook Look(BattleFace face)
    {
        // Only these faces take a tint; any other face leaves the tile white without consulting
        // Color, so a colour added there for a new face also needs the face listed here.
        bool indexed = face is BattleFace.Warded or BattleFace.Shielded
            or BattleFace.Missed or BattleFace.Healed
            or BattleFace.Plain or BattleFace.Normal
            or BattleFace.LowerDamage or BattleFace.Experience
            or BattleFace.LowerInitiative or BattleFace.Petrified
            or BattleFace.Poisoned or BattleFace.Frostbitten
            or BattleFace.Blistered or BattleFace.DrainHealed
            or BattleFace.Boosted or BattleFace.Waited
            or BattleFace.Pass or BattleFace.Transformed
            or BattleFace.Revived or BattleFace.Summoned
            or BattleFace.GiveAttack;
        // These faces get a wound variant drawn above them while the unit is wounded; every other
        // face draws alone.
        bool warded = face is BattleFace.Shattered or BattleFace.Plain
            or BattleFace.Normal or BattleFace.Poisoned
            or BattleFace.Frostbitten or BattleFace.Blistered
            or BattleFace.Hit or BattleFace.DrainLevel;
        // Alpha 128 is about half of the full 255.
        return new BattleFaceLook(
            indexed ? Color(face) : null,
            warded,
            face is BattleFace.Revived or BattleFace.Summoned or BattleFace.GiveAttack
                ? (byte)255
                : (byte)128);
    }

    /// <summary>The whole-tile tint for a face.</summary>
    public static UiColor Color(BattleFace face) => face switch
    {
        BattleFace.Warded or BattleFace.Shattered or BattleFace.Banished
            => new UiColor(0xFF, 0x00, 0x00),
        BattleFace.Shielded or BattleFace.Defending
            => new UiColor(0xFF, 0xFF, 0x00),
        BattleFace.Waited or BattleFace.Pass or BattleFace.Missed
            => new UiColor(0x00, 0x00, 0xFF),
        BattleFace.DrainHealed or BattleFace.Healed
            => new UiColor(0x00, 0xFF, 0x00),
        BattleFace.Plain or BattleFace.Normal
            => new UiColor(0x80, 0x80, 0x80),
        BattleFace.Experience
            => new UiColor(0xFF, 0xFF, 0x40),
        BattleFace.Petrified or BattleFace.Paralyzed or BattleFace.Transformed
            => new UiColor(0xFF, 0x00, 0xFF),
        BattleFace.Poisoned
            => new UiColor(0x80, 0x80, 0x00),
        BattleFace.Frostbitten
            => new UiColor(0x00, 0x00, 0x80),
        BattleFace.Blistered
            => new UiColor(0xC0, 0x80, 0x00),
        BattleFace.Boosted
            => new UiColor(0x5E, 0xDA, 0xF9),
        _ => new UiColor(0x00, 0x00, 0x00),
    };

    /// <summary>Resting icon priority: dead, then the conditions —
    /// paralysis, poison, frost, blisters — everyone else normal.</summary>
    public static BattleFace Of(BattleUnit unit)
    {
        ArgumentNullException.ThrowIfNull(unit);
        // Checked first, so a dead unit that still carries paralysis or an over-time effect shows
        // Dead. Hp of zero counts as dead.
        if (unit.Hp <= 0)
        {
            return BattleFace.Dead;
        }

        // Paralysis outranks every over-time effect.
        if (unit.Paralyzed)
        {
            return BattleFace.Paralyzed;
        }

        // When several over-time effects are present, poison wins over frost, and frost over
        // blisters.
        if (HasDot(unit, AttackClass.Poison))
        {
            return BattleFace.Poisoned;
        }

        if (HasDot(unit, AttackClass.Frostbite))
        {
            return BattleFace.Frostbitten;
        }

        if (HasDot(unit, AttackClass.Blister))
        {
            return BattleFace.Blistered;
        }

        return BattleFace.Normal;
    }

    /// <summary>The face for a resolved battle strike; null leaves the
    /// face where it was — paralysis only ever changes the icon
    /// bottom-right. The flash over a shielded strike is Shielded,
    /// over a miss Missed.</summary>
    public static BattleFlash? Strike(
        AttackClass? cls, bool missed, bool shielded)
    {
        // Shielding is tested before the miss, so a strike that is both shielded and missed
        // flashes Shielded.
        if (shielded)
        {
            return new BattleFlash(BattleFace.Shielded, false);
        }

        if (missed)
        {
            return new BattleFlash(BattleFace.Missed, false);
        }

        // A null class, or any class not listed, falls to the default and shows Hit.
        BattleFace face = cls switch
        {
            AttackClass.Paralyze or AttackClass.Petrify
                => BattleFace.Paralyzed, // face untouched
            AttackClass.Heal => BattleFace.Healed,
            AttackClass.BoostDamage => BattleFace.Boosted,
            AttackClass.LowerDamage => BattleFace.LowerDamage,
            AttackClass.LowerInitiative => BattleFace.LowerInitiative,
            AttackClass.Poison => BattleFace.Poisoned,
            AttackClass.Frostbite => BattleFace.Frostbitten,
            AttackClass.Blister => BattleFace.Blistered,
            AttackClass.BestowWards => BattleFace.Warded,
            AttackClass.Shatter => BattleFace.Shattered,
            AttackClass.Revive => BattleFace.Revived,
            AttackClass.Cure => BattleFace.Cured,
            AttackClass.Drain => BattleFace.DrainLevel,
            AttackClass.GiveAttack => BattleFace.GiveAttack,
            AttackClass.TransformSelf or AttackClass.TransformOther
                or AttackClass.Doppelganger => BattleFace.Transformed,
            AttackClass.Summon => BattleFace.Summoned,
            _ => BattleFace.Hit,
        };
        // Paralyze and Petrify return null, so the resting face stays as it was.
        if (face is BattleFace.Paralyzed)
        {
            return null;
        }

        // Keep is set only for Revived and Summoned. Every other strike flash clears at the next
        // unit's turn start.
        return new BattleFlash(
            face, Persists(face));
    }

    /// <summary>The over-time face: poison and frost take their own
    /// mask, every other tick shows blisters.</summary>
    public static BattleFlash Tick(AttackClass cls) => new(
        cls switch
        {
            AttackClass.Poison => BattleFace.Poisoned,
            AttackClass.Frostbite => BattleFace.Frostbitten,
            _ => BattleFace.Blistered,
        },
        false);

    /// <summary>
    /// An empty Dots collection yields false, so a unit without effects falls through to Normal.
    /// </summary>
    private static bool HasDot(
        BattleUnit unit, AttackClass kind)
        => unit.Dots.Any(d => d.Class == kind);

    /// <summary>The strike faces that linger past the next unit's turn
    /// start: a revived or a summoned unit.</summary>
    private static bool Persists(BattleFace face) => face is
        BattleFace.Revived or BattleFace.Summoned;
}
