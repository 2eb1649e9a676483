/*
 * Plans the battle animation as a timeline in milliseconds. Each step is handed to Later at a
 * computed moment, and each planner returns the moment its own show ends, so callers can chain the
 * next one from it. Act plans one actor's attack: the swing, the cast sprites, one React per
 * target, then drain touches. Pending and ShowTurns pick up damage-over-time ticks, turn-start
 * notes and turn shows from session logs. They advance the cursor fields _dotsShown, _notesShown
 * and _turnsShown, so no entry is planned twice. In Instant mode, log printing and most note
 * pauses are skipped, so steps can share one moment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using D2.Data.Battle;
using D2.Data.Gfx;
using D2.Data.Sound;
using D2.Rules.Battle;

namespace D2.Godot;

public partial class BattleScreen : Node
{
    /// <summary>Атака персонажа: удар атакующего, касание каждой цели со своим эффектом,
    /// затем высасывание жизни. Возвращает мс конца.</summary>
    double Act(BattleUnit actor, IReadOnlyList<TurnRecord> action, double start,
               Action numbers, bool leading = false, List<DrainHeal>? healed = null)
    {
        // Only the first record picks the attack class, and that class drives the whole action.
        var attackClass = ClassOf(actor, action[0]);
        // Records with Attack 2 belong to the second attack. They swing only when the caller
        // passes leading.
        var first = action[0].Attack != 2;
        var blow = first || leading;
        // Doppelganger and self-transform attacks never play the Hit animation, even on a blow.
        var swings = blow && attackClass is not (AttackClass.Doppelganger or AttackClass.TransformSelf);
        // Length is in frames. Without a swing it is 0, so end starts equal to start.
        int attackLength = swings
            ? _field.Length(_scene.UnitSprites(actor, BattleAction.Hit, actor.Type.SizeSmall, false)) : 0;
        var sound = GameSound.Units.Of(actor.Type.GlobalId);
        // The sound's HitFrame is used when it is positive; otherwise the hit falls at mid-swing.
        // For example, a 12-frame swing with no HitFrame gives 6, so baseSound is start plus 6
        // frames.
        int hit = sound is { HitFrame: > 0 } ? sound.HitFrame : attackLength / 2;
        double baseSound = start + (swings ? hit * AnimFrameMs : 0);
        double end = start + attackLength * AnimFrameMs;
        if (swings) Later(start, () => _field.Show(actor, BattleAction.Hit));
        // Since ?? binds tighter than ?:, a non-blow or a missing sound puts the numbers callback
        // at start itself.
        double slash = start + (blow ? sound?.AttackFrame ?? 0 : 0) * AnimFrameMs;
        if (numbers != null) Later(slash, numbers);
        if (numbers != null) end = Math.Max(end, slash + NoteMs);  // строка прочтена, не пролетает
        // Cast sprites are looked up only for a blow. A second attack without leading gets an
        // empty list.
        var cast = !blow ? Array.Empty<BattleSprite>() : _scene.CasterEffects(actor.Type.GlobalId, TargetsAttackers(actor, action));
        // Without cast sprites, targets are touched at the hit moment itself.
        double cueAt = baseSound;
        if (cast.Count > 0)
        {
            end = Math.Max(end, baseSound + _field.Length(cast) * AnimFrameMs);
            // With a cast, the touch waits EffectFrame frames past the hit, clamped to at least 1.
            // EffectFrame 3 gives baseSound plus 3 frames, and a missing or zero value gives 1
            // frame.
            cueAt = baseSound + Math.Max(1, sound?.EffectFrame ?? 1) * AnimFrameMs;
            if (!Instant) GD.Print(FormattableString.Invariant($"battle cast {actor.Id} {string.Join(",", cast.Select(s => s.Name))} над={cast[0].Source} ") +
                FormattableString.Invariant($"кадр=({cast[0].X},{cast[0].Y}) слои={string.Join(",", cast.Select(s => s.Layer))} @{baseSound - start:0}"));
            Later(baseSound, () =>
            {
                foreach (var sprite in cast) _field.PlayOnce(sprite, "CAST", actor);
            });
        }
        // Цели идут в порядке первого удара; записи каждой цели показываются одной чередой.
        foreach (var group in action.GroupBy(r => r.Target, StringComparer.OrdinalIgnoreCase))
        {
            // All records for one target go to React as one array. Targets no longer found in the
            // state are skipped and add no time.
            var target = _session.State.Unit(group.Key);
            // The first cast sprite's name is passed for the log line only.
            if (target != null) end = Math.Max(end, React(actor, target, [.. group], cueAt, first, start, cast.Count > 0 ? cast[0].Name : "-"));
        }
        // A heal belongs to this actor when its unit id matches, ignoring case.
        bool Own(DrainHeal h) => h.Unit.Equals(actor.Id, StringComparison.OrdinalIgnoreCase);
        // Only drain classes consume the shared heal list. Other classes leave it untouched for
        // later actors.
        if (attackClass is AttackClass.Drain or AttackClass.DrainOverflow && healed is { Count: > 0 })
        {
            end = Math.Max(end, DrainTouches(actor, healed.Where(Own), cueAt, start));
            // Removing this actor's heals keeps a later Act on the same list from showing them
            // again.
            healed.RemoveAll(Own);
        }
        return end;
    }

    /// <summary>Касание высасывания жизни – по одному на каждого исцелённого на поле.</summary>
    double DrainTouches(BattleUnit actor, IEnumerable<DrainHeal> healed, double touchAt, double start)
    {
        // With no heals to show, the result is touchAt itself.
        double end = touchAt;
        // Duplicate targets are merged, so each healed unit gets one touch however many heal
        // entries it has.
        foreach (var target in healed.Select(h => h.Target).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var healedUnit = _session.State.Unit(target);
            // Units missing from the state or not on the field get no touch and no time.
            if (healedUnit is not { OnField: true }) continue;
            var touch = _scene.ClassEffect(AttackClass.Heal, healedUnit);
            if (touch == null) continue;
            // Touches for different units all start together. End is the longest one.
            end = Math.Max(end, touchAt + _field.Length([touch]) * AnimFrameMs);
            if (!Instant) GD.Print(FormattableString.Invariant($"battle drain {actor.Id} → {healedUnit.Id} на_нём={touch.Name} @{touchAt - start:0}"));
            Later(touchAt, () => _field.PlayOnce(touch, "HEAL", actor));
            // Counts only touches that were actually scheduled.
            DrainShown++;
        }
        return end;
    }

    /// <summary>Сколько касаний высасывания показано.</summary>
    public int DrainShown { get; private set; }

    /// <summary>Показ попаданий по одной цели: касание, реакция, эффект и смерть.
    /// Возвращает мс конца попадания.</summary>
    double React(BattleUnit actor, BattleUnit target, IReadOnlyList<TurnRecord> hits,
                 double touchAt, bool main, double start, string caster,
                 BattleItemUse? item = null)
    {
        // For an item, the class comes from what the item shows and may be null. Then no hurt or
        // effect follows.
        var attackClass = item == null ? ClassOf(actor, hits[0]) : item.Shown?.Class;
        // A target counts as immune when every record missed, or when the item says so.
        bool immune = hits.All(r => r.Miss) || item is { Immune: true };
        // A death is shown only if the unit is already dead in the state and some landed record
        // took its HP to zero or below.
        bool killed = !target.Alive && hits.Any(r => !r.Miss && r.TargetHpAfter <= 0);
        // Immune targets get no touch sprite. An item with an empty UnitId gets none either.
        var touch = immune ? null
            : item != null ? (string.IsNullOrEmpty(item.Item.UnitId) ? null : _scene.Effect(item.Item.UnitId, target))
            : _scene.Touch(actor.Type.GlobalId, attackClass, main, target);
        // The reaction starts one frame after a touch, or at the touch time when there is none.
        double react = touchAt + (touch == null ? 0 : AnimFrameMs);
        // Hurt plays only when these all hold: a striking class, not immune, and opposite sides. A
        // damage-over-time class also needs a kill.
        bool hurt = HurtShown && !immune && attackClass is { } struck && Strikes(struck)
            && (killed || !IsDot(struck)) && target.Attacker != actor.Attacker;
        int hurtLength = hurt ? _field.Length(_scene.UnitSprites(target, BattleAction.Hurt, target.Type.SizeSmall, false)) : 0;
        var death = killed ? _scene.Death(target) : null;
        double afterHurt = react + hurtLength * AnimFrameMs;
        // Transform classes play their reaction effect on the actor, not the target.
        var holder = attackClass is AttackClass.Doppelganger or AttackClass.TransformSelf ? actor : target;
        var effect = !immune && attackClass is { } shown && ReactionEffect(shown) is { } effectName
            ? _scene.UnitEffect(effectName, holder, 6) : null;
        // Summon is true unless the target is the actor itself.
        bool summon = attackClass == AttackClass.Summon && holder != actor;
        // A summon with a touch but no effect sprite still waits the touch length as its effect
        // time.
        int pause = summon && touch != null ? _field.Length([touch]) : 0;
        int effectLength = effect == null ? pause : _field.Length([effect]);
        if (_checks && summon) SummonShows.Add($"{target.Id}:{target.Slot}:{touch?.Name ?? "-"}:{pause}:{effectLength / 2}");
        // End is the latest of three tracks: the touch, hurt then death, and the effect. For
        // example, touch 8 frames, hurt 5, death 10 and no effect give touchAt plus 16 frames.
        double end = Math.Max(touchAt + (touch == null ? 0 : _field.Length([touch])) * AnimFrameMs,
                              Math.Max(afterHurt + (death == null ? 0 : _field.Length([death])) * AnimFrameMs,
                                       react + effectLength * AnimFrameMs));
        if (_checks) TouchLog.Add($"{actor.Id}:{attackClass?.ToString() ?? "-"}:{(main ? 1 : 2)}:{touch?.Name ?? "-"}");
        if (!Instant) GD.Print(FormattableString.Invariant($"battle show {actor.Id} → {target.Id} класс={attackClass?.ToString() ?? "-"} удар@{touchAt - start:0} ")
            + FormattableString.Invariant($"у_бьющего={caster} на_цели={touch?.Name ?? "-"} реакция@{react - start:0} цель={(hurt ? "HHIT" : "-")} ")
            + FormattableString.Invariant($"эффект={effect?.Name ?? (pause > 0 ? $"пауза{pause}" : "-")} смерть={death?.Name ?? "-"} до={end - start:0}"));
        if (touch != null)
            Later(touchAt, () => _field.PlayOnce(touch, "TUCH", actor));
        // Hurt and effect start together at the reaction moment.
        Later(react, () =>
        {
            if (hurt) _field.Show(target, BattleAction.Hurt);
            if (effect != null) _field.PlayOnce(effect, "EFFECT", holder);
            else if (pause > 0) PortProbe.Av?.BattleAnim(holder.Id, holder.Type.GlobalId, "EFFECT", pause);
        });
        // The holder goes back to Idle halfway through the effect. A 10-frame effect gives react
        // plus 5 frames.
        if (effect != null || attackClass == AttackClass.Revive || summon)
            Later(react + effectLength / 2 * AnimFrameMs, () =>
                _field.Show(holder, BattleAction.Idle));
        // The death effect starts once hurt has finished. Idle is shown first.
        if (killed)
            Later(afterHurt, () => { _field.Show(target, BattleAction.Idle); if (death != null) _field.PlayOnce(death, "EFFECT", target); });
        return end;
    }

    /// <summary>Досылает тики DoT, замечания начала хода и показы ходов, не покидая раунда.</summary>
    double Pending(double at)
    {
        // Entries before _dotsShown were planned by an earlier call. Only later ticks are taken.
        var ticks = _session.Sim.DotLog;
        while (_dotsShown < ticks.Count)
        {
            var tick = ticks[_dotsShown];
            var unit = _session.State.Unit(tick.Unit);
            // A tick for an unknown unit is skipped but still advances the cursor.
            if (unit != null)
            {
                var sprite = _scene.UnitEffect(TickEffect(tick.Class), unit, 1);
                bool dead = tick.HpAfter <= 0;
                var death = dead ? _scene.Death(unit) : null;
                // A death from a tick starts one frame after the tick.
                double afterEffect = at + AnimFrameMs;
                double end = Math.Max(at + (sprite == null ? 0 : _field.Length([sprite])) * AnimFrameMs,
                                      afterEffect + (death == null ? 0 : _field.Length([death])) * AnimFrameMs);
                // Unless Instant, each tick holds the timeline for at least NoteMs, so its note
                // can be read.
                end = Math.Max(end, at + (Instant ? 0 : NoteMs));
                if (!Instant) GD.Print(FormattableString.Invariant($"battle tick {unit.Id} {tick.Class} эффект={sprite?.Name ?? "-"} урон={tick.Damage} смерть={death?.Name ?? "-"} до={end - at:0}"));
                var note = StrikeNotes.TickText(tick, Text);
                TickShown(_dotsShown, at);
                Later(at, () =>
                {
                    if (sprite != null) _field.PlayOnce(sprite, "TICK", unit);
                    Queue(unit.Id, BattleSoundPlan.OfTicks([tick]));
                    if (note != null) Note(unit, note);
                    if (note != null) _field.Flash(_scene, unit, BattleFaces.Tick(tick.Class), false, "actor");
                });
                if (dead)
                    Later(afterEffect, () => { _field.Show(unit, BattleAction.Idle); if (death != null) _field.PlayOnce(death, "EFFECT", unit); });
                // Ticks play one after another, each from the previous tick's end.
                at = end;
            }
            _dotsShown++;
        }
        // _dotsHeard is only ever raised, up to the shown count.
        _dotsHeard = Math.Max(_dotsHeard, _dotsShown);

        var notes = _session.State.Notes;
        // Stops at the first note that is not a turn-start kind. It and all later notes wait for
        // another step.
        while (_notesShown < notes.Count && TurnStartNote(notes[_notesShown].Kind))
        {
            var note = notes[_notesShown];
            var cue = new SoundCue(0, "Battle", BattleNoteSounds.Of(note.Kind, -1), 1f);
            var unit = _session.State.Unit(note.UnitId);
            // When the unit is gone, only the sound is queued, at the current moment, and no time
            // is added.
            if (unit == null)
            {
                Later(at, () => Queue(note.UnitId, [cue]));
                _notesShown++;
                continue;
            }
            var effect = TurnStartEffect(note.Kind) is { } effectName ? _scene.UnitEffect(effectName, unit, 6) : null;
            var (text, flash) = TurnStartFace(note.Kind, unit, effect != null);
            int effectLength = effect == null ? 0 : _field.Length([effect]);
            if (!Instant) GD.Print(FormattableString.Invariant($"battle note {unit.Id} {note.Kind} эффект={effect?.Name ?? "-"} до={effectLength * AnimFrameMs:0}"));
            Later(at, () =>
            {
                Queue(unit.Id, [cue]);
                if (effect != null) _field.PlayOnce(effect, "EFFECT", unit);
                // Aliveness is checked when the callback runs, not when it is planned.
                if (text != null && unit.Alive) Note(unit, text);
                if (flash is { } face && unit.Alive) _field.Flash(_scene, unit, face, false, "actor");
            });
            // Only Untransformed returns the unit to Idle, halfway through its effect.
            if (effect != null && note.Kind == BattleNoteKind.Untransformed)
                Later(at + effectLength / 2 * AnimFrameMs, () => _field.Show(unit, BattleAction.Idle));
            // The next note waits for the longer of the effect and the note pause. In Instant mode
            // only the effect counts.
            at += Math.Max(effectLength * AnimFrameMs, text == null || Instant ? 0 : NoteMs);
            _notesShown++;
        }
        NotesHeard = Math.Max(NotesHeard, _notesShown);
        // Only turn shows flagged AtTurnStart are taken here. The rest wait for a plain ShowTurns
        // call.
        return ShowTurns(at, turnStartOnly: true);
    }

    /// <summary>Показ ходов: строка над действующим и его лицо, каждое с паузой замечания.</summary>
    double ShowTurns(double at = 0, bool turnStartOnly = false)
    {
        var shows = _session.TurnShows;
        while (_turnsShown < shows.Count)
        {
            var show = shows[_turnsShown];
            // Breaks instead of skipping, so the first non-turn-start show and all shows after it
            // stay unplanned.
            if (turnStartOnly && !show.AtTurnStart) break;
            var unit = _session.State.Unit(show.UnitId);
            if (unit != null)
            {
                // Kinds other than Wait and Defend fall to the Pass face and its text id.
                var (id, face) = show.Kind switch
                {
                    BattleTurnShow.Wait => ("X008TA0010", BattleFace.Waited),
                    BattleTurnShow.Defend => ("X008TA0020", BattleFace.Defending),
                    _ => ("X008TA0021", BattleFace.Pass),
                };
                string text = Text(id);
                Later(at, () =>
                {
                    Note(unit, text);
                    _field.Flash(_scene, unit, new BattleFlash(face, false), false, "actor");
                });
                // In Instant mode, all shows share one moment.
                if (!Instant) at += NoteMs;
            }
            // The cursor advances even for units missing from the state.
            _turnsShown++;
        }
        return at;
    }

    /// <summary>Строка и лицо замечания начала хода по его виду.</summary>
    (string? Text, BattleFlash? Flash) TurnStartFace(BattleNoteKind kind, BattleUnit unit, bool played)
    {
        switch (kind)
        {
            case BattleNoteKind.RefusedToFlee:
            case BattleNoteKind.Fled:
                return (StrikeNotes.NoteText(kind, Text), new BattleFlash(BattleFace.Pass, false));
            case BattleNoteKind.Untransformed:
                // Untransformed gets text and a flash only when its effect sprite was found.
                // Otherwise it falls through to the null pair.
                if (played) return (Text("X008TA0023"), new BattleFlash(BattleFace.Transformed, true));
                break;
            case BattleNoteKind.UnsummonedInBattle:
                // A banished unit gets text only while its HP is above zero.
                if (unit.Hp > 0) return (Text("X008TA0030"), new BattleFlash(BattleFace.Banished, true));
                break;
        }
        return (null, null);
    }


    /// <summary>
    /// Lists the note kinds that Pending's second loop takes as turn-start notes.
    /// </summary>
    static bool TurnStartNote(BattleNoteKind kind) => kind is
        BattleNoteKind.RefusedToFlee or BattleNoteKind.Fled
        or BattleNoteKind.Untransformed or BattleNoteKind.UnsummonedInBattle;

    /// <summary>Эффект объекта начала хода: превращение или явка призванного.</summary>
    static string? TurnStartEffect(BattleNoteKind kind) => kind switch
    {
        BattleNoteKind.Untransformed => "UTRANSF",
        BattleNoteKind.UnsummonedInBattle => "USUMMONANIM",
        _ => null,
    };

    /// <summary>
    /// Switches the main panel to the unit's side before showing the note.
    /// </summary>
    void Note(BattleUnit unit, string? markup)
    {
        // Flip is true when the main panel was showing the other side.
        bool flip = _scene.MainShowsAttackers != unit.Attacker;
        _scene.MainShowsAttackers = unit.Attacker;
        // Outside Instant, panels are refreshed on every note. In Instant mode, only on a side
        // switch.
        if (!Instant || flip) RefreshPanels();
        _field.Note(_scene, unit, markup, false, "actor", false);
    }

    /// <summary>Класс удара по записям этого раунда: сначала отданное действие, затем запись
    /// подчинённого, иначе тип атаки самого бьющего.</summary>
    AttackClass? ClassOf(BattleUnit actor, TurnRecord record)
    {
        var actions = _session.State.Actions;
        // Searches newest first. The first action matching round, attack number, unit and target
        // decides the class.
        for (int i = actions.Count - 1; i >= 0; i--)
            if (actions[i].Round == record.Round && actions[i].Attack == record.Attack
                && actions[i].Unit.Equals(record.Unit, StringComparison.OrdinalIgnoreCase)
                && actions[i].Target.Equals(record.Target, StringComparison.OrdinalIgnoreCase))
                return actions[i].Class;
        // Ally log rows match on round, unit and target only. Attack 1 and 2 are not told apart
        // here.
        var allies = _session.Sim.AllyLog;
        for (int i = allies.Count - 1; i >= 0; i--)
            if (allies[i].Round == record.Round
                && allies[i].Unit.Equals(record.Unit, StringComparison.OrdinalIgnoreCase)
                && allies[i].Target.Equals(record.Target, StringComparison.OrdinalIgnoreCase))
                return allies[i].Class;
        // Falls back to the actor's own first or second attack type. It is null when that type is
        // null.
        var type = record.Attack == 2 ? actor.Attack2 : actor.Attack;
        return type?.Class;
    }

    /// <summary>Добавляет к записям раунда ещё не показанные удары подчинённых.</summary>
    List<TurnRecord> WithAllies(IReadOnlyList<TurnRecord> records)
    {
        var allies = _session.Sim.AllyLog;
        // Only ally rows past _alliesShown are merged in. Units not in the state count as 0 HP for
        // ordering.
        var rows = ShowOrder.WithAllies(records, allies.Skip(_alliesShown),
            id => _session.State.Unit(id)?.Hp ?? 0);
        // Moving the cursor to the full count means each ally row is merged into exactly one call.
        _alliesShown = allies.Count;
        return rows;
    }

    /// <summary>Снимок до конца боя: отряды по id и вид тех, кто был иссушен, превращён
    /// двойником или превращён иначе.</summary>
    public EndSnapshot BeforeEnd()
    {
        // ToDictionary throws on two unit ids that differ only in case.
        var units = _session.State.Units.ToDictionary(u => u.Id, u => u, StringComparer.OrdinalIgnoreCase);
        var looks = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var unit in _session.State.Units)
        {
            // A level drain takes precedence over a doppelganger transform, which takes precedence
            // over any other transform. Each unit gets at most one look.
            if (unit.LevelDrained) looks[unit.Id] = "UDRAINLVL";
            else if (unit.TransformedDoppelganger) looks[unit.Id] = "UDOPPEL";
            else if (unit.OrigType != null) looks[unit.Id] = "UTRANSF";
        }
        // Records the note count, so notes added after the snapshot can be told apart.
        return new EndSnapshot(units, looks, _session.State.Notes.Count);
    }
}
