/*
 * Turns a unit's turn in battle, or a run of damage-over-time ticks, into sound cues timed in
 * seconds. Of looks up the acting unit's sound set, derives the hit time from its frame offsets
 * and walks the turn records, adding hit, hurt, second-attack and death cues around that time.
 * OfTicks spaces tick sounds 0.3s apart. Cues come back in the order added, not sorted by time.
 */
using D2.Rules.Battle;

namespace D2.Data.Sound;

public sealed record SoundCue(double At, string Archive, string Name, float Volume = 1f);

/// A unit's turn as timed sound cues: the attack sound at once, the effect
/// and hit sounds after their frame offsets, a hurt sound on some damaged
/// targets, a second attack's class sound 0.3s after the hit, and DEATH for
/// each kill.
public static class BattleSoundPlan
{
    public const string Archive = "Battle";
    public const double FrameSeconds = 0.066;
    public const double SecondDelay = 0.30;
    public const int HurtChance = 30;
    public const float HurtVolume = 0.7f;

    private static readonly Dictionary<AttackClass, string> ClassSounds = new()
    {
        [AttackClass.Heal] = "HEAL",
        [AttackClass.Poison] = "POISON",
        [AttackClass.Frostbite] = "FRSTBITE",
        [AttackClass.Blister] = "BLISTER",
        [AttackClass.Shatter] = "SHATTER",
    };

    /// The sound of a damage-over-time tick of the given attack class, if any.
    public static string? DotSound(AttackClass kind) => kind switch
    {
        AttackClass.Poison => "POISON",
        AttackClass.Frostbite => "FRSTBITE",
        AttackClass.Blister => "BLISTER",
        _ => null,
    };

    /// <summary>
    /// Ticks without a sound are dropped before indexing, so poison, a class with no sound, then
    /// blister give cues at 0 and 0.3s.
    /// </summary>
    public static IReadOnlyList<SoundCue> OfTicks(IEnumerable<DotTick> ticks)
    {
        ArgumentNullException.ThrowIfNull(ticks);
        return [.. ticks
            .Select(t => DotSound(t.Class))
            .OfType<string>()
            .Select((name, i) => new SoundCue(i * SecondDelay, Archive, name))];
    }

    public static IReadOnlyList<SoundCue> Of(
        IReadOnlyList<TurnRecord> records,
        Func<string, BattleUnit?> unitOf,
        UnitSounds sounds,
        Func<int, int> random,
        string? actorType = null,
        bool casterEffect = true,
        bool itemStep = false,
        Func<string, double?>? deathAfter = null)
    {
        ArgumentNullException.ThrowIfNull(records);
        ArgumentNullException.ThrowIfNull(unitOf);
        ArgumentNullException.ThrowIfNull(sounds);

        var cues = new List<SoundCue>();
        // A null name adds no cue, so a pick or lookup with no result is silently skipped.
        void Add(double at, string? name, float volume = 1f)
        {
            if (name is not null)
            {
                cues.Add(new SoundCue(at, Archive, name, volume));
            }
        }

        // The first record's unit is the actor for the whole turn; an empty turn or an unknown
        // first unit yields no cues.
        if (records.Count == 0 || unitOf(records[0].Unit) is not { } actor)
        {
            return cues;
        }

        // When given, actorType replaces the actor's own type as the key for its sounds.
        var actorSounds = sounds.Of(actorType ?? actor.Type.GlobalId);
        // The hit lands after the gap between the attack and hit frames.
        var hitAt = actorSounds is null || itemStep
            ? 0 : Math.Max(0, actorSounds.HitFrame - actorSounds.AttackFrame) * FrameSeconds;
        // With AttackFrame 4 and HitFrame 10 the hit lands at 6*0.066 = 0.396s; a hit frame before
        // the attack frame clamps to 0, and an item step or missing sound set puts the hit at 0.
        if (actorSounds is not null)
        {
            Add(0, sounds.Pick(actorSounds.Attack, random));
            if (casterEffect && !itemStep)
            {
                Add(Math.Max(0, actorSounds.EffectFrame - actorSounds.AttackFrame) * FrameSeconds,
                    sounds.Pick(actorSounds.Effect, random));
            }
        }

        foreach (var record in records)
        {
            var target = unitOf(record.Target);
            // Second-attack records never add hit or hurt cues; their only sounds are the class
            // sound and a death, both 0.3s after the hit.
            if (record.Attack == 2)
            {
                // A second attack sounds its attack class, if that class has a sound.
                if (!record.Miss
                    && actor.Attack2?.Class is { } secondClass
                    && ClassSounds.TryGetValue(secondClass, out var second))
                {
                    Add(hitAt + SecondDelay, second);
                }
            }
            else if (!record.Miss)
            {
                if (actorSounds is not null)
                {
                    Add(hitAt, sounds.Pick(actorSounds.Hit, random));
                }

                // A hurt cue needs damage, a known target with a sound set and random(100)
                // returning 70 or more, and plays at 0.7 volume.
                if (record.Damage > 0 && target is not null
                    && sounds.Of(target.Type.GlobalId) is { } targetSounds
                    && random(100) >= 100 - HurtChance)
                {
                    Add(hitAt, sounds.Pick(targetSounds.Hurt, random), HurtVolume);
                }
            }

            if (record.Damage > 0 && record.TargetHpAfter <= 0)
            {
                var at = record.Attack == 2 ? hitAt + SecondDelay : hitAt;
                // When deathAfter is given, a null result for the target suppresses its DEATH cue
                // and a value is added to the time.
                if (deathAfter is null)
                {
                    Add(at, "DEATH");
                }
                else if (deathAfter(record.Target) is { } delay)
                {
                    Add(at + delay, "DEATH");
                }
            }
        }

        return cues;
    }
}
