/*
 * Schedules the battle screen's animations on a millisecond timeline and also holds several
 * diagnostic probes. Animate turns the latest turn records into actions and splits each action
 * into runs by attack number. It chains Act over those runs so each run starts when the previous
 * one ends, and returns the end time. ShowItem and ItemStep do the same for item uses. Shared
 * markers (_drainsShown, _dotsShown, _notesShown) separate already-shown log entries from new
 * ones. With _checks on, BeforeAction, Animate and TickShown record action numbers and end times
 * in _actionEnds, _dotsBeforeAction and TickOrder. The probes (OverlapLine, ForeignLeaderItems,
 * HealerButtons, WaitToRoundEnd) drive units or sessions and report compact strings.
 */
using D2.Data;
using D2.Data.Battle;
using D2.Data.Gfx;
using D2.Data.Ui;
using D2.Rules.Battle;
using D2.Rules.Magic;
using D2.Rules.Rng;
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

namespace D2.Godot;

/// <summary>Боёвка в своём экране: действия считает BattleSession, кадры меняет аниматор BattleScene.</summary>
public partial class BattleScreen : Node
{
    /// <summary>Какой из двух наслоенных юнитов ловит клик в полосе их наложения.</summary>
    private void OverlapLine(BattleUnit like)
    {
        var left = _scene.Layout.AttackersLeft;
        // Builds a copy of `like` at the given slot on the attacker side, with an id that encodes
        // the slot, so the printed hit shows which slot caught the point.
        BattleUnit At(int slot) => new()
        {
            Id = $"поз{slot}", Attacker = left, Slot = slot,
            HpMax = like.HpMax, Hp = like.Hp, Type = like.Type, Attack = like.Attack,
        };
        var slot1 = _scene.HitSlot(left, 1);
        var slot2 = _scene.HitSlot(left, 2);
        // край обоих кадров: где они налезли друг на друга, там наслоение и кликабельно
        int x = Math.Max(slot1.X, slot2.X) + 5, y = Math.Max(slot1.Y, slot2.Y) + 5;
        // Prints "-" when neither unit is found at that point.
        var hit = _scene.FieldUnitAt([At(2), At(1)], x, y)?.Id ?? "-";
        // The printed band runs from the lower of the two tops to the higher of the two bottoms.
        GD.Print($"battle hoveroverlap точка={x},{y} полоса_y={Math.Max(slot1.Y, slot2.Y)}-{Math.Min(slot1.Bottom, slot2.Bottom)} ловится={hit}");
    }

    /// <summary>
    /// Temporarily turns the first on-field enemy into a leader holding `potion`, rebuilds the
    /// field and panels, then reads the icon count. It returns -1 when there is no such enemy. It
    /// adds 100 when ShowsItems is true, so 2 icons that are shown give 102.
    /// </summary>
    private int ForeignLeaderItems(Item potion)
    {
        var foe = _session!.State.Units.FirstOrDefault(u => u.OnField && !_session.IsPlayers(u));
        if (foe == null)
            return -1;
        var type = foe.Type;
        foe.Type = type with { IsLeader = true };
        foe.BattleItems.Add(potion);
        _field.Active = foe;
        _field.ActiveHuman = _session.IsPlayers(foe);
        _field.Build(_scene, _session.State, _place);
        _field.BuildPanels(_overlay, _scene, _session.State);
        var icons = _field.ItemIcons + (BattleScene.ShowsItems(foe, _field.ActiveHuman) ? 100 : 0);
        // Undoes both changes before Refresh so the screen is rebuilt from the real unit.
        foe.BattleItems.Remove(potion);
        foe.Type = type;
        Refresh();
        return icons;
    }

    /// <summary>
    /// Runs a standalone battle (seed 47) with a damaged fighter, a healer and a weak enemy. It
    /// returns "-" unless the battle ends in the after-battle phase with the healer to act.
    /// Otherwise it returns button flags plus the healer's target ids joined by "+".
    /// </summary>
    private static string HealerButtons()
    {
        BattleUnit Unit(string id, bool attacker, int slot, int hp, int hpMax, AttackType attack) => new()
        {
            Id = id, Attacker = attacker, Slot = slot, Hp = hp, HpMax = hpMax, Attack = attack,
            Type = new UnitType("g000uu0019", 1, hpMax, 0, attack.Id, "g000000000", false, true, 10, 100, null, null, ""),
        };
        var rules = RulesLoader.Load(GameData.RulesDir);
        var fighter = Unit("F", true, 0, 50, 100,
            new AttackType("g000aa0019", 90, AttackClass.Damage, 100, 2, 100, 0, false, 1, false, -1, null, ""));
        var healer = Unit("H", true, 1, 60, 60,
            new AttackType("g000aa0011", 10, AttackClass.Heal, 100, 2, 0, 20, false, 1, false, -1, null, ""));
        var enemy = Unit("E", false, 0, 10, 10,
            new AttackType("g000aa0020", 50, AttackClass.Damage, 100, 2, 1, 0, false, 1, false, -1, null, ""));
        var state = new BattleState { Units = [fighter, healer, enemy], AttackerGroup = "A", DefenderGroup = "D" };
        var session = new BattleSession(state, new BattleSim(state, new EngineRng(47), rules.Constants), rules.Constants, true);
        // The 100-step cap ends the loop even if no winner appears. On the player's turns the
        // fighter attacks and every other unit defends.
        for (var i = 0; i < 100 && session.Winner == null; i++)
        {
            if (!session.WaitsPlayer) session.AiStep();
            else if (session.Current == fighter) session.Attack(enemy);
            else session.Defend();
        }
        if (!session.AfterBattle || session.Current != healer)
            return "-";
        var buttons = new BattleButtons(() => session, null, null, null);
        // While the session is finished or after battle, each of the three listed ids prints 0,
        // whatever Allows returns.
        var hidden = session.Finished || session.AfterBattle;
        var shown = string.Join(",", new[] { "BTN_DEFEND", "BTN_WAIT", "BTN_RETREAT" }.Select(id =>
            $"{id}:{(buttons.Allows(id, null) && !(hidden && (id is "BTN_DEFEND" or "BTN_WAIT" or "BTN_RETREAT")) ? 1 : 0)}"));
        return shown + ",лечит=" + string.Join("+", session.Targets().Select(t => t.Id));
    }

    /// <summary>
    /// Advances the AI until the player may Wait, makes the current unit wait, then plays out the
    /// rest of that round with player units defending. It returns "-" if no unit is current and
    /// "отказ" if Wait is refused.
    /// </summary>
    private string WaitToRoundEnd()
    {
        while (!_session!.Finished && !(_session.WaitsPlayer && _session.Allowed.Contains(BattleCommand.Wait)))
            _session.AiStep();
        var me = _session.Current;
        if (me == null)
            return "-";
        var round = _session.Round;
        if (!_session.Wait())
            return "отказ";
        var ids = new List<string>();
        var repeat = -1;
        // Stops on a round change, when the battle finishes, or when StartedTurn returns false.
        while (StartedTurn() && !_session.Finished && _session.Round == round)
        {
            var actor = _session.Current;
            if (actor == null) break;
            ids.Add(actor.Id);
            // repeat stays -1 if the waiting unit does not act again this round; otherwise it is 1
            // or 0, depending on whether the Wait button is allowed then.
            if (actor == me) { Refresh(); repeat = _panel.Logic is BattleButtons b && b.Allows("BTN_WAIT", _panel.State) ? 1 : 0; }
            if (_session.WaitsPlayer) _session.Defend();
            else _session.AiStep();
        }
        Refresh();
        // For example, "U1:ходов=3:последний=1:повтор=0" means three turns followed the wait, the
        // last was U1's, and Wait was not offered again.
        return $"{me.Id}:ходов={ids.Count}:последний={(ids.Count > 0 && ids[^1] == me.Id ? 1 : 0)}:повтор={repeat}";
    }

    private void ShowItem(BattleItemUse use)
    {
        // An end of 0 or less means nothing is timed, so play continues after a fixed 200 ms
        // without setting _playing.
        var end = ItemStep(use, 0);
        if (end <= 0)
        {
            Continue(200);
            return;
        }
        _playing = true;
        Later(end, () =>
        {
            _playing = false;
            Continue(200);
        });
    }

    /// <summary>
    /// Schedules the item's sound, the effect on the bearer, the target reaction and the notes, all
    /// relative to `start`. It returns the time at which the last of them ends.
    /// </summary>
    private double ItemStep(BattleItemUse use, double start)
    {
        var bearer = _session!.State.Unit(use.Bearer);
        var target = _session.State.Unit(use.Target);
        // Marks all current drain heals as shown so the next Animate does not replay them through
        // TakeDrains.
        _drainsShown = _session.State.DrainHeals.Count;
        var turn = use.Record;
        var itemUnit = use.Item.UnitId;
        if (!string.IsNullOrEmpty(itemUnit))
            Later(start, () => Sounds([turn], itemUnit, true));
        var effect = bearer == null ? null : _scene.ItemEffect(use.Item.Category, bearer);
        var frames = effect == null || Instant ? 0 : _field.Length([effect]);
        if (effect != null && frames > 0)
            Later(start, () => _field.PlayOnce(effect, "ITEM", bearer));
        var notesAt = start + AnimFrameMs;
        // The end is the later of the effect's end and the notes' end. With start 0 and 12 frames,
        // that is max(12·AnimFrameMs, AnimFrameMs+NoteMs). In Instant mode it is just AnimFrameMs.
        var end = Math.Max(start + frames * AnimFrameMs, notesAt + (Instant ? 0 : NoteMs));
        var summons = use.Shown?.Class == AttackClass.Summon;
        // Summons skip React; their notes flash the summoned unit instead.
        if (bearer != null && target != null && !summons)
            end = Math.Max(end, React(bearer, target, [turn], start, true, start, effect?.Name ?? "-", use));
        if (summons)
        {
            // Takes the last summoned unit whose summoner id matches the bearer, ignoring case.
            var summoned = _session.State.Units.LastOrDefault(u =>
                u.Summoned && use.Bearer.Equals(u.SummonerId, StringComparison.OrdinalIgnoreCase));
            Later(notesAt, () =>
            {
                IEnumerable<(string, BattleFlash)> flashes = summoned != null
                    ? [(summoned.Id, new BattleFlash(BattleFace.Summoned, true))]
                    : [];
                // Falls back to the item's target when no summoned unit is found, and shows no
                // strike notes either way.
                ShowNotes(summoned?.Id ?? use.Target, Array.Empty<StrikeNote>(), flashes, true);
            });
        }
        else
        {
            Later(notesAt, () => ShowNotes(use.Target, use.Notes.After([turn], _session.State, Text),
                use.Notes.Faces([turn], _session.State), true));
        }
        GD.Print(FormattableString.Invariant(
            $"battle item show {effect?.Name ?? "-"} кадров={frames} юнит={use.Item.UnitId} цель={use.Target} класс={use.Shown?.Class.ToString() ?? "-"} до={end:0}"));
        return end;
    }

    /// <summary>
    /// True when InstantSpeed is set, or when running headless unless D2_BATTLE_PLAYBACK is "1".
    /// The &amp;&amp; binds before ||.
    /// </summary>
    private bool Instant => InstantSpeed
        || DisplayServer.GetName() == "headless" && System.Environment.GetEnvironmentVariable("D2_BATTLE_PLAYBACK") != "1";

    private static bool Strikes(AttackClass c) =>
        c is AttackClass.Damage or AttackClass.Drain or AttackClass.Poison or AttackClass.Frostbite
            or AttackClass.DrainOverflow or AttackClass.Blister;

    /// <summary>
    /// The damage-over-time subset of Strikes.
    /// </summary>
    private static bool IsDot(AttackClass c) => c is AttackClass.Poison or AttackClass.Frostbite or AttackClass.Blister;

    private bool HurtShown => BattleAnim && !InstantSpeed;

    private static string? ReactionEffect(AttackClass c) => c switch
    {
        AttackClass.Revive => "REVIVEANIM",
        AttackClass.TransformSelf or AttackClass.TransformOther => "TRANSF",
        AttackClass.Doppelganger => "DOPPEL",
        AttackClass.DrainLevel => "DRAINLVL",
        _ => null,
    };

    /// <summary>
    /// Any class other than Poison or Frostbite maps to the blister animation.
    /// </summary>
    private static string TickEffect(AttackClass c) => c switch
    {
        AttackClass.Poison => "POISONANIM",
        AttackClass.Frostbite => "FROSTBITEANIM",
        _ => "BLISTERANIM",
    };

    /// <summary>
    /// Chains Act over every action's attack runs, starting at Pending(0). Only the first action
    /// gets the numbers callback. It gets the attack number only when the action has more than one
    /// run; otherwise it gets null.
    /// </summary>
    private double Animate(IReadOnlyList<TurnRecord> records, Action<int?> numbers)
    {
        var actions = Actions(WithAllies(records)).ToList();
        // Drains are taken once and shared by every Act call in this batch.
        var drains = TakeDrains();
        if (!Instant)
            _field.Prefetch(PendingSprites().Concat(StepSprites(actions)));
        var at = Pending(0);
        var begin = at;
        var acted = false;
        foreach (var action in actions)
        {
            var actor = _session!.State.Unit(action[0].Unit);
            if (actor == null) continue;
            var first = true;
            var showNumbers = !acted;
            var parts = ByAttack(action).ToList();
            foreach (var part in parts)
            {
                // For example, runs for attacks 1 and 2 call numbers(1) and numbers(2); a single
                // run calls numbers(null).
                int? attack = parts.Count <= 1 ? null : part[0].Attack;
                at = Act(actor, part, at, showNumbers ? () => numbers(attack) : null, first, drains);
                first = false;
            }
            acted = true;
        }
        // With no action, the numbers are still shown at the current end. NoteMs is added when
        // unshown turn shows exist that are not turn-start ones.
        if (!acted)
        {
            var notes = _session!.TurnShows.Skip(_turnsShown).Any(t => !t.AtTurnStart);
            Later(at, () => numbers(null));
            if (notes && !Instant)
                at += NoteMs;
        }
        if (_checks)
        {
            // Stores the absolute end time under the number set by BeforeAction.
            _actionEnds[_actionNo] = Now + at;
            if (!Instant && actions.Count > 0)
                GD.Print(FormattableString.Invariant(
                    $"battle order действие#{_actionNo} {actions[0][0].Unit} с={Now + begin:0} до={Now + at:0}"));
        }
        WarmNext();
        return at;
    }

    /// <summary>
    /// Returns the drain heals added since the last take and moves the marker, so a second call
    /// with nothing new returns an empty list.
    /// </summary>
    private List<DrainHeal> TakeDrains()
    {
        var all = _session!.State.DrainHeals;
        var fresh = all.Skip(_drainsShown).ToList();
        _drainsShown = all.Count;
        return fresh;
    }

    private void BeforeAction()
    {
        if (!_checks)
            return;
        // Remembers the DotLog size at the start of each action; _actionNo becomes the 1-based
        // count of recorded actions.
        _dotsBeforeAction.Add(_session!.Sim.DotLog.Count);
        _actionNo = _dotsBeforeAction.Count;
        _actionEnds[_actionNo] = Now;
    }

    public double ActionEnd(int action) => _actionEnds.GetValueOrDefault(action, 0);

    private void TickShown(int index, double at)
    {
        if (!_checks)
            return;
        // Finds the last action that started at or before this tick. For example, with counts
        // [0,2,5], tick 3 maps to action 2, and a tick before every count maps to 0.
        var action = _dotsBeforeAction.FindLastIndex(n => n <= index) + 1;
        TickOrder.Add((index, action, Now + at));
        if (!Instant)
            GD.Print(FormattableString.Invariant($"battle order тик#{index} после_действия#{action} показ={Now + at:0}"));
    }

    /// <summary>
    /// Yields sprites for unshown DoT ticks, adding a death when HpAfter is 0 or less, and for
    /// unshown turn-start note effects. The shown markers are left unchanged.
    /// </summary>
    private IEnumerable<BattleSprite> PendingSprites()
    {
        var dots = _session!.Sim.DotLog;
        for (var i = _dotsShown; i < dots.Count; i++)
        {
            var unit = _session.State.Unit(dots[i].Unit);
            if (unit == null) continue;
            var tick = _scene.UnitEffect(TickEffect(dots[i].Class), unit, 1);
            if (tick != null) yield return tick;
            if (dots[i].HpAfter <= 0)
            {
                var death = _scene.Death(unit);
                if (death != null) yield return death;
            }
        }
        var notes = _session.State.Notes;
        for (var i = _notesShown; i < notes.Count; i++)
        {
            var effect = TurnStartEffect(notes[i].Kind);
            if (effect == null) continue;
            var unit = _session.State.Unit(notes[i].UnitId);
            if (unit == null) continue;
            var sprite = _scene.UnitEffect(effect, unit, 6);
            if (sprite != null) yield return sprite;
        }
    }

    /// <summary>
    /// For each action, yields the actor's hit sprites and caster effects. For each distinct target
    /// and attack it then yields the touch, hurt sprites (enemy targets only), death and reaction
    /// sprites.
    /// </summary>
    private IEnumerable<BattleSprite> StepSprites(IReadOnlyList<IReadOnlyList<TurnRecord>> actions)
    {
        foreach (var action in actions)
        {
            var actor = _session!.State.Unit(action[0].Unit);
            if (actor == null) continue;
            foreach (var sprite in _scene.UnitSprites(actor, BattleAction.Hit, actor.Type.SizeSmall, false))
                yield return sprite;
            foreach (var sprite in _scene.CasterEffects(actor.Type.GlobalId, TargetsAttackers(actor, action)))
                yield return sprite;
            // Upper-cases the target id so ids that differ only in case count once.
            foreach (var hit in action.DistinctBy(r => (r.Target.ToUpperInvariant(), r.Attack)))
            {
                var target = _session.State.Unit(hit.Target);
                if (target == null) continue;
                var cls = ClassOf(actor, hit);
                var touch = _scene.Touch(actor.Type.GlobalId, cls, hit.Attack != 2, target);
                if (touch != null) yield return touch;
                if (target.Attacker != actor.Attacker)
                    foreach (var sprite in _scene.UnitSprites(target, BattleAction.Hurt, target.Type.SizeSmall, false))
                        yield return sprite;
                if (!target.Alive)
                {
                    var death = _scene.Death(target);
                    if (death != null) yield return death;
                }
                // Doppelganger and TransformSelf reactions play on the actor; every other class
                // plays on the target.
                var on = cls is AttackClass.Doppelganger or AttackClass.TransformSelf ? actor : target;
                if (cls is { } c && ReactionEffect(c) is { } name)
                {
                    var reaction = _scene.UnitEffect(name, on, 6);
                    if (reaction != null) yield return reaction;
                }
            }
        }
    }

    private void WarmNext()
    {
        // Preloads sprites for the unit that acts next. Targets are known only when the player is
        // waiting; otherwise the caster effects fall back to the side opposite the actor.
        if (Instant || _session!.Finished || _session.Current is not { } actor)
            return;
        var sprites = new List<BattleSprite>();
        sprites.AddRange(_scene.UnitSprites(actor, BattleAction.Hit, actor.Type.SizeSmall, false));
        IReadOnlyList<BattleUnit> targets = _session.WaitsPlayer ? _session.Targets() : [];
        sprites.AddRange(_scene.CasterEffects(actor.Type.GlobalId, targets.FirstOrDefault()?.Attacker ?? !actor.Attacker));
        foreach (var target in targets)
        {
            var effect = _scene.Effect(actor.Type.GlobalId, target);
            if (effect != null) sprites.Add(effect);
            if (target.Attacker != actor.Attacker)
                sprites.AddRange(_scene.UnitSprites(target, BattleAction.Hurt, target.Type.SizeSmall, false));
        }
        _field.Warm(sprites);
    }

    private bool TargetsAttackers(BattleUnit actor, IReadOnlyList<TurnRecord> action) =>
        _session!.State.Unit(action[0].Target)?.Attacker ?? !actor.Attacker;

    /// <summary>
    /// Splits consecutive runs of equal attack numbers without merging separated runs: attacks
    /// 1,1,2,1 give [1,1], [2], [1]. An empty action yields nothing.
    /// </summary>
    private static IEnumerable<IReadOnlyList<TurnRecord>> ByAttack(IReadOnlyList<TurnRecord> action)
    {
        var part = new List<TurnRecord>();
        foreach (var turn in action)
        {
            if (part.Count > 0 && part[0].Attack != turn.Attack)
            {
                yield return part;
                part = [];
            }
            part.Add(turn);
        }
        if (part.Count > 0)
            yield return part;
    }
}
