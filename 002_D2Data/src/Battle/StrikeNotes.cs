using System.Globalization;
using D2.Data.Gfx;
using D2.Rules.Battle;
using D2.Rules.Units;

namespace D2.Data.Battle;

/// <summary>
/// The harvest the strike scene draws from a round just fought: the messages
/// above the units and the faces on them. One private hit-point book walks the
/// record as the scene plays it, so a later message sees the blows before it
/// and a unit that died partway is judged at the hit points it died with.
/// </summary>
public sealed class StrikeNotes
{
    /// <summary>
    /// Record attack numbers: 1 marks the striker's first attack, 2 its second. They key the ward
    /// book and choose which attack a record used.
    /// </summary>
    private const int Primary = 1;
    private const int Secondary = 2;

    /// <summary>
    /// Matched by id regardless of case. After overwrites entries as it walks, so a second After
    /// call starts from the last record's hit points.
    /// </summary>
    private readonly Dictionary<string, int> _hp;
    /// <summary>
    /// Target ids are stored upper-cased, and every lookup must upper-case the same way or it finds
    /// Shield.None.
    /// </summary>
    private readonly Dictionary<(string Target, int Attack), Shield> _shields;
    /// <summary>
    /// When set, the item stands in for the primary attack only; secondary records still use the
    /// striker's second attack.
    /// </summary>
    private readonly AttackType? _item;

    private StrikeNotes(Dictionary<string, int> hp,
        Dictionary<(string, int), Shield> shields, AttackType? item)
    {
        _hp = hp;
        _shields = shields;
        _item = item;
    }

    /// <summary>
    /// Books every unit's hit points and reads each target's ward against the
    /// striker's attacks. Pass the item when the round was thrown: its class,
    /// not the striker's first attack, is what the target's immunity stands
    /// against.
    /// </summary>
    public static StrikeNotes Before(BattleState state, BattleUnit? striker, AttackType? item = null)
    {
        ArgumentNullException.ThrowIfNull(state);
        Dictionary<string, int> hp = state.Units.ToDictionary(
            u => u.Id, u => u.Hp, StringComparer.OrdinalIgnoreCase);
        // Read before the round, so each blow is judged against the ward as it stood before any of
        // the round landed.
        Dictionary<(string, int), Shield> shields = new();
        // With no striker no wards are booked, and every later lookup reads as unwarded.
        if (striker != null)
        {
            // Only units on the field get a ward entry; any other target reads as unwarded.
            foreach (BattleUnit u in state.Units.Where(u => u.OnField))
            {
                shields[(u.Id.ToUpperInvariant(), Primary)] =
                    ShieldOf(u, striker, item ?? striker.Attack);
                // A thrown item books no second attack, so its secondary records read as unwarded.
                if (item == null && striker.Attack2 is { } second)
                    shields[(u.Id.ToUpperInvariant(), Secondary)] =
                        ShieldOf(u, striker, second);
            }
        }
        return new StrikeNotes(hp, shields, item);
    }

    /// <summary>
    /// The text id an attack class carries. Null for an attack that stands on
    /// no message of its own.
    /// </summary>
    public static string? ClassText(AttackClass cls) => cls switch
    {
        AttackClass.Paralyze => "X008TA0008",
        AttackClass.Petrify => "X008TA0009",
        AttackClass.Fear => "X008TA0007",
        AttackClass.BoostDamage => "X008TA0003",
        AttackClass.LowerDamage => "X008TA0012",
        AttackClass.LowerInitiative => "X008TA0013",
        AttackClass.Poison => "X008TA0026",
        AttackClass.Frostbite => "X008TA0027",
        AttackClass.Blister => "X160TA0011",
        AttackClass.BestowWards => "X160TA0013",
        AttackClass.Shatter => "X160TA0019",
        AttackClass.Revive => "X008TA0016",
        AttackClass.Cure => "X008TA0017",
        AttackClass.DrainLevel => "X008TA0018",
        AttackClass.GiveAttack => "X008TA0019",
        AttackClass.Doppelganger or AttackClass.TransformSelf or AttackClass.TransformOther
            => "X008TA0022",
        _ => null,
    };

    /// <summary>
    /// Walks the records in order and gives one message per record that carries one. A record adds
    /// nothing when its striker is not found, its attack has no text, or it misses on a non-primary
    /// attack.
    /// </summary>
    public IReadOnlyList<StrikeNote> After(IReadOnlyList<TurnRecord> records, BattleState state, Func<string, string> text)
    {
        ArgumentNullException.ThrowIfNull(records);
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(text);

        List<StrikeNote> notes = new();

        // Fear paralyzes the round's first target when it cannot retreat.
        bool fearParalyzes = records.Count > 0 && state.Unit(records[0].Target) is { } first && !state.CanRetreat(first);
        foreach (TurnRecord record in records)
        {
            BattleUnit? striker = state.Units.FirstOrDefault(u => u.Id.Equals(record.Unit, StringComparison.OrdinalIgnoreCase));
            // Same pick as in Faces; keep both in step or messages and faces will disagree.
            AttackType? attack = striker is null ? null
                : _item is { } item && record.Attack == Primary ? item
                : record.Attack == Secondary ? striker.Attack2
                : striker.Attack;
            // An unbooked target falls back to its own after value, so it reads as no change: no
            // damage and no heal.
            int before = _hp.GetValueOrDefault(record.Target, record.TargetHpAfter);
            // Booked before the markup, so the next record on this target starts from here.
            _hp[record.Target] = record.TargetHpAfter;
            // A round without a known attack, or one that carries no message, adds nothing.
            string? markup = attack is null ? null : Markup(record, attack, before, text, fearParalyzes);
            if (markup is null)
                continue;

            notes.Add(new StrikeNote(record.Target, markup));
        }
        return notes;
    }

    /// <summary>
    /// Per target, the face the scene should show off the rounds just fought,
    /// judged from the attack's class, whether it missed and whether the
    /// target's ward met it.
    /// </summary>
    public IReadOnlyList<(string Unit, BattleFlash Flash)> Faces(
        IReadOnlyList<TurnRecord> records, BattleState state)
    {
        ArgumentNullException.ThrowIfNull(records);
        ArgumentNullException.ThrowIfNull(state);

        List<(string, BattleFlash)> faces = new();
        foreach (TurnRecord record in records)
        {
            // A miss on the second attack shows no face. A primary miss still goes on to the
            // missed or warded face.
            if (record.Miss && record.Attack != Primary)
                continue;
            BattleUnit? striker = state.Units.FirstOrDefault(u => u.Id.Equals(record.Unit, StringComparison.OrdinalIgnoreCase));
            AttackType? attack = striker is null ? null
                : _item is { } item && record.Attack == Primary ? item
                : record.Attack == Secondary ? striker.Attack2
                : striker.Attack;
            // Missing keys return the enum's zero, Shield.None.
            bool warded = _shields.GetValueOrDefault((record.Target.ToUpperInvariant(), record.Attack)) != Shield.None;
            BattleFlash? face = BattleFaces.Strike(attack?.Class, record.Miss, warded);
            if (face is { } flash)
                faces.Add((record.Target, flash));
        }
        return faces;
    }

    /// <summary>
    /// The ally rounds' faces, off the class each round drew.
    /// </summary>
    public static IReadOnlyList<(string Unit, BattleFlash Flash)> AllyFaces(IEnumerable<AllyNote> notes)
    {
        ArgumentNullException.ThrowIfNull(notes);
        List<(string, BattleFlash)> faces = new();
        foreach (AllyNote note in notes)
            if (BattleFaces.Strike(note.Class, false, false) is { } face)
                faces.Add((note.Target, face));
        return faces;
    }

    /// <summary>
    /// The drain heals' faces: one flash per healed target.
    /// </summary>
    public static IReadOnlyList<(string Unit, BattleFlash Flash)> DrainFaces(IEnumerable<DrainHeal> heals)
    {
        ArgumentNullException.ThrowIfNull(heals);
        // Heals of zero or less are dropped, and several heals on one target give a single flash.
        return [.. heals.Where(h => h.Amount > 0).Select(h => h.Target)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(t => (t, new BattleFlash(BattleFace.DrainHealed, false)))];
    }

    /// <summary>
    /// The ally rounds' messages: each ally whose class carries a text says it.
    /// </summary>
    public static IReadOnlyList<StrikeNote> Allies(IEnumerable<AllyNote> notes, Func<string, string> text)
    {
        ArgumentNullException.ThrowIfNull(notes);
        ArgumentNullException.ThrowIfNull(text);
        return [.. notes.Select(n => ClassText(n.Class) is { } id
            ? new StrikeNote(n.Target, text(id)) : null).OfType<StrikeNote>()];
    }

    /// <summary>
    /// One message for what the drain healed, the amount welded onto the text.
    /// Several drains on one target read as their sum, one message.
    /// </summary>
    public static IReadOnlyList<StrikeNote> Drains(IEnumerable<DrainHeal> heals, Func<string, string> text)
    {
        ArgumentNullException.ThrowIfNull(heals);
        ArgumentNullException.ThrowIfNull(text);
        // Example: heals of 5 and 7 on one target and 0 on another give one "+12" note, for the
        // first target only. The note keeps the first heal's spelling of the id.
        return [.. heals.Where(h => h.Amount > 0).GroupBy(h => h.Target, StringComparer.OrdinalIgnoreCase)
            .Select(g => new StrikeNote(g.First().Target,
                Amount(text, "+", g.Sum(h => h.Amount))))];
    }

    /// <summary>
    /// The damage-over-time round's text, the damage welded onto it. Null for
    /// a class that does not tick.
    /// </summary>
    public static string? TickText(DotTick tick, Func<string, string> text)
    {
        ArgumentNullException.ThrowIfNull(tick);
        ArgumentNullException.ThrowIfNull(text);
        string? id = tick.Class switch
        {
            AttackClass.Poison => "X008TA0014",
            AttackClass.Frostbite => "X008TA0015",
            AttackClass.Blister => "X160TA0022",
            _ => null,
        };
        // The minus sign is added here, not taken from the text.
        return id is null ? null : text(id).Replace("%DAMAGE%", "-" + Number(tick.Damage), StringComparison.Ordinal);
    }

    /// <summary>
    /// A battle's own remark: the flight or the failed flight.
    /// </summary>
    public static string? NoteText(BattleNoteKind kind, Func<string, string> text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return kind switch
        {
            BattleNoteKind.Fled => text("X008TA0024"),
            BattleNoteKind.RefusedToFlee => text("X008TA0025"),
            _ => null,
        };
    }

    /// <summary>
    /// Checks run in this order: a non-primary miss is silent, then immunity or ward outranks the
    /// miss, then the miss outranks the class, then Fear's paralysis swap outranks the class text.
    /// </summary>
    private string? Markup(TurnRecord record, AttackType attack, int before, Func<string, string> text, bool fearParalyzes)
    {
        if (record.Miss && record.Attack != Primary) return null;
        switch (_shields.GetValueOrDefault((record.Target.ToUpperInvariant(), record.Attack)))
        {
            case Shield.Immune: return text("X008TA0002");
            case Shield.Ward: return text("X008TA0011");
        }
        if (record.Miss) return text("X008TA0001");
        if (attack.Class == AttackClass.Fear && fearParalyzes) return text("X008TA0008");
        if (ClassText(attack.Class) is { } cue) return text(cue);
        if (attack.Class is not (AttackClass.Damage or AttackClass.Drain or
                AttackClass.Heal or AttackClass.DrainOverflow))
            return null;
        if (attack.Class == AttackClass.Heal)
        {
            // Clamped so the heal never reads negative.
            int healed = Math.Max(0, record.TargetHpAfter - before);
            // A zero heal is silent on the primary attack, but a secondary one still shows "+0".
            return healed == 0 && record.Attack == Primary ? null : Amount(text, "+", healed);
        }

        int dealt = Math.Max(0, before - record.TargetHpAfter);
        // A critical is a distinct string when dealt; otherwise the plain damage line.
        int critical = dealt >= record.Crit ? record.Crit : dealt;
        int damage = dealt - critical;
        // As with heals, zero damage is silent only on the primary attack.
        if (dealt == 0 && record.Attack == Primary) return null;
        return critical > 0
            ? text("X160TA0021").Replace("%DAMAGE%", Number(damage), StringComparison.Ordinal)
                .Replace("%CRITICAL%", Number(critical), StringComparison.Ordinal)
            : Amount(text, "-", damage);
    }

    private static string Amount(Func<string, string> text, string sign, int value)
        => text("X008TA0004").Replace("%DAMAGE%", sign + Number(value), StringComparison.Ordinal);

    /// <summary>
    /// Invariant culture keeps the figure the same on every locale.
    /// </summary>
    private static string Number(int value) => value.ToString(CultureInfo.InvariantCulture);

    // One blow's ward over its own class: immune when the target is immune to
    // the blow's source or class, warded when it resists one of them and that
    // resistance still lives.
    private static Shield ShieldOf(BattleUnit target, BattleUnit striker, AttackType attack)
    {
        AttackType landed = EffectiveStats.OfAttack(attack, striker.Chain).Attack;
        if (!Immunity.Checked(landed.Class)) return Shield.None;
        (ImmunityLevel source, ImmunityLevel secondary) = Immunity.LevelsFor(target, landed.Source, landed.Class);
        if (source == ImmunityLevel.Always || secondary == ImmunityLevel.Always)
            return Shield.Immune;
        return source == ImmunityLevel.Once && Immunity.OnceLive(target, landed.Source)
                || secondary == ImmunityLevel.Once && Immunity.OnceLive(target, landed.Class)
            ? Shield.Ward
            : Shield.None;
    }

    /// <summary>
    /// None must stay first, since missing lookups return default(Shield), which is None only while
    /// None is zero.
    /// </summary>
    private enum Shield
    {
        None,
        Immune,
        Ward,
    }
}
