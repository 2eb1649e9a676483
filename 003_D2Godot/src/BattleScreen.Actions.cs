/*
 * Handles player and AI actions on the battle screen: dragging battle items onto units or slots,
 * attacks and summons, the command buttons and toggles, and the turn loop that runs until the
 * battle ends. Before an action, its methods record how long the session's logs are (turn log,
 * ally log, drain heals, actions) and which unit ids exist. Afterwards they slice off only the
 * newly appended entries to drive animation and damage numbers. The _playing flag keeps Continue
 * and the defend, wait and retreat buttons from starting a new step during an animation; the
 * callbacks passed to Later clear it and call Continue. Ending is reported once through _ended and
 * _endShown, and CanClose decides when closing is allowed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using D2.Data.Battle;
using D2.Data.Gfx;
using D2.Data.Ui;
using D2.Rules.Battle;
using Godot;

namespace D2.Godot;

public partial class BattleScreen
{
    public void StartItemDrag(int index)
    {
        var unit = _session.Current;
        // With no current unit or an index past its item list, the drag state is left untouched.
        if (unit == null || index >= unit.BattleItems.Count)
            return;
        _itemDrag = index;
        string id = unit.BattleItems[index].Id.ToUpperInvariant();
        var icon = GameData.Content.Gfx.Image("IconItem", id);
        string? path = icon == null ? null : GfxAssets.PathOf(icon, GameData.GfxRoot);
        // Without an image file on disk the drag image stays null, so DragCursor returns early and
        // no item cursor is shown.
        _dragImage = path != null && File.Exists(path) ? GfxTextures.Canvas(path) : null;
        _dragItem = id;
        // Null means no hovered unit, so the drag starts with the invalid-target cursor CUATTACKN.
        DragCursor(null);
        Refresh();
        GD.Print($"battle item drag {index} {id} целей={_session.ItemTargets(index).Count} рамка={_field.MarkKind} нет_кадров={_scene.Missing.Count} "
            + $"курсор={_cursor.Current ?? "-"}:{_cursor.Frames}");
    }

    /// <summary>
    /// The valid cursor is chosen only when the hovered unit is the very same object as one
    /// returned by ItemTargets; matching ids on different objects do not count.
    /// </summary>
    private void DragCursor(BattleUnit? over)
    {
        if (_itemDrag is not int index || _dragImage == null)
            return;
        bool valid = over != null && _session.ItemTargets(index).Any(u => ReferenceEquals(u, over));
        _cursor.ShowWith("Battle", valid ? "CUATTACK" : "CUATTACKN", _dragImage, _dragItem, BattleAnim);
    }

    /// <summary>
    /// Hover highlighting ignores fallen units, but the cursor check includes them, so a fallen
    /// unit listed by ItemTargets still shows the valid cursor.
    /// </summary>
    public void DragOver(Vector2 at)
    {
        _pointer = at;
        _field.Hover(UnitAt(at, false));
        DragCursor(UnitAt(at, true));
    }

    /// <summary>
    /// Scans the six slots on the current unit's side and returns the first whose hit rectangle
    /// holds the point and that no on-field unit of that side covers. The rectangle includes its
    /// left and top edges but not its right and bottom ones: with X=100 and Width=50, at.X=149 hits
    /// and 150 misses.
    /// </summary>
    private int? EmptySlotAt(Vector2 at)
    {
        var unit = _session.Current;
        if (unit == null)
            return null;
        for (int s = 0; s < 6; s++)
        {
            UiRect cell = _scene.HitSlot(unit.Attacker, s, true, false);
            if (at.X >= cell.X && at.Y >= cell.Y && at.X < cell.X + cell.Width && at.Y < cell.Y + cell.Height
                && !_session.State.Units.Any(u => u.Attacker == unit.Attacker && u.OnField && u.Covers(s)))
                return s;
        }
        return null;
    }

    /// <summary>
    /// A panel position under the pointer decides alone: if it is not among the allowed cells the
    /// result is null, with no fallback to empty slots. EmptySlotAt is tried only when no panel
    /// position is hit.
    /// </summary>
    private int? SummonCellAt(Vector2 at, IReadOnlyList<int> cells)
    {
        var unit = _session.Current;
        if (unit == null || cells.Count == 0)
            return null;
        if (_scene.PanelPositionAt(unit.Attacker, (int)MathF.Floor(at.X), (int)MathF.Floor(at.Y)) is int position)
            return cells.Contains(position) ? position : null;
        return EmptySlotAt(at) is int slot && cells.Contains(slot) ? slot : null;
    }

    /// <summary>
    /// Returns the id of the summoned on-field unit on the summoner's side that covers the slot, or
    /// "-"; it feeds only the log line.
    /// </summary>
    private string SummonedAt(BattleUnit? summoner, int slot)
    {
        if (summoner == null)
            return "-";
        return _session.State.Units
            .FirstOrDefault(u => u.Attacker == summoner.Attacker && u.OnField && u.Summoned && u.Covers(slot))?.Id ?? "-";
    }

    public void DropItemAt(int slot)
    {
        if (_itemDrag is not int index)
            return;
        // The drag is cleared before the item is used so that TargetCursor restores the normal
        // cursor at the last pointer position.
        _itemDrag = null;
        TargetCursor(_pointer);
        int uses = _session.ItemUses.Count;
        BeforeAction();
        bool used = _session.UseItemAt(index, slot);
        GD.Print($"battle item drop {index} на=позиция{slot} применён={(used ? 1 : 0)}");
        // The use is animated only when UseItemAt reports success and ItemUses actually grew; the
        // newest entry goes to ShowItem and Refresh is skipped.
        if (used && _session.ItemUses.Count > uses)
        {
            ShowItem(_session.ItemUses[^1]);
            return;
        }
        Refresh();
    }

    /// <summary>
    /// Frame used to mark targets: the heal frame for support attacks, else the select frame.
    /// </summary>
    private string AttackMarkKind()
    {
        var unit = _session.Current;
        return unit != null
            && BattleScene.SupportFrame(unit.Attack.Class) ? "HEA" : "SEL";
    }

    /// <summary>The current unit's attack reaches every target.</summary>
    private bool TargetsAll()
    {
        var unit = _session.Current;
        return unit != null && unit.Attack.Reach == AttackType.ReachAll;
    }

    /// <summary>
    /// Potions, bad indexes, missing rules and unknown attack ids all give ISEL; only a non-potion
    /// item whose attack has a support class gives HEA.
    /// </summary>
    private string ItemMarkKind(int index)
    {
        var unit = _session.Current;
        if (unit == null || index >= unit.BattleItems.Count)
            return "ISEL";
        var item = unit.BattleItems[index];
        if (item.IsPotion)
            return "ISEL";
        var attack = _session.State.Rules?.Attacks.GetValueOrDefault(item.AttackId);
        return attack != null && BattleScene.SupportFrame(attack.Class) ? "HEA" : "ISEL";
    }

    /// <summary>
    /// Called at the start of every command batch; the screen is redrawn only once units have been
    /// placed.
    /// </summary>
    private void CancelItemDrag()
    {
        if (_itemDrag == null)
            return;
        _itemDrag = null;
        TargetCursor(_pointer);
        if (_placed)
            Refresh();
    }

    public void DropItem(BattleUnit? target)
    {
        if (_itemDrag is not int index)
            return;
        _itemDrag = null;
        TargetCursor(_pointer);
        int uses = _session.ItemUses.Count;
        BeforeAction();
        // A null target counts as an unused item and UseItemOn is never called.
        bool used = target != null && _session.UseItemOn(index, target);
        GD.Print($"battle item drop {index} на={(target == null ? "-" : target.Id)} применён={(used ? 1 : 0)}");
        if (used && _session.ItemUses.Count > uses)
        {
            ShowItem(_session.ItemUses[^1]);
            return;
        }
        Refresh();
    }

    public BattleUnit? UnitAt(Vector2 at, bool withFallen = false)
    {
        // Flooring rounds negative fractions down, so -0.5 becomes -1 rather than 0.
        return _scene.UnitAt(_session.State.Units, (int)MathF.Floor(at.X), (int)MathF.Floor(at.Y), withFallen);
    }

    public void Attack(BattleUnit target, int? summonSlot = null)
    {
        double started = Now;
        var unit = _session.Current;
        // These snapshots must be taken before BeforeAction and the attack so the later Skip calls
        // pick out only what this action appended.
        var before = StrikeNotes.Before(_session.State, unit, null);
        int allies = _session.Sim.AllyLog.Count;
        int drains = _session.State.DrainHeals.Count;
        var had = UnitIds();
        BeforeAction();
        // With a summon slot, SummonAt runs instead and target serves only to build the fallback
        // record below.
        IReadOnlyList<TurnRecord> records = summonSlot is int slot
            ? _session.SummonAt(slot)
            : _session.Attack(target);
        if (summonSlot is int at)
            GD.Print($"battle summon {unit?.Id ?? "-"} на=позиция{at} призван={SummonedAt(unit, at)}");
        IReadOnlyList<AllyNote> gained = [.. _session.Sim.AllyLog.Skip(allies)];
        IReadOnlyList<DrainHeal> healed = [.. _session.State.DrainHeals.Skip(drains)];
        // When the session returns no records, a single synthetic record from the unit to the
        // target, carrying the target's current Hp, is combined with the units added since the
        // snapshot so that something is still animated.
        IReadOnlyList<TurnRecord> shown = records.Count <= 0 && unit != null
            ? ShowOrder.SummonTargets(
                [new TurnRecord(_session.State.Round, unit.Id, target.Id, false, 0, target.Hp, 1, 0)],
                AddedSince(had))
            : records;
        _playing = true;
        // Numbers receives both the raw records and the shown list, plus the part index that
        // Animate passes to the callback.
        double length = Animate(shown, part => Numbers(records, before, gained, healed, shown, part));
        Timing(unit?.Id ?? "-", 0, Now - started, length, 0);
        // _playing stays true for the animation length; the callback then resumes the turn loop.
        Later(length, () =>
        {
            _playing = false;
            Continue();
        });
    }

    /// <summary>
    /// Only the attack flag and the unit and target ids, compared case-insensitively, decide
    /// equality; round, damage and Hp are ignored.
    /// </summary>
    private static bool SameRecord(TurnRecord a, TurnRecord b)
    {
        return a.Attack == b.Attack
            && a.Unit.Equals(b.Unit, StringComparison.OrdinalIgnoreCase)
            && a.Target.Equals(b.Target, StringComparison.OrdinalIgnoreCase);
    }

    private void ShowNotes(string? first, IEnumerable<StrikeNote> notes,
        IEnumerable<(string, BattleFlash)>? flashes = null, bool clear = true)
    {
        if (clear)
        {
            _field.NoteLines.Clear();
            _field.NoteWraps.Clear();
        }
        if (first != null)
        {
            var focus = _session.State.Unit(first);
            if (focus != null)
            {
                // Panels are redrawn only when the focus unit or the shown side actually changed,
                // and never in Instant mode.
                bool changed = !ReferenceEquals(focus, _focus) || _scene.MainShowsAttackers != focus.Attacker;
                _scene.MainShowsAttackers = focus.Attacker;
                _focus = focus;
                if (changed && !Instant)
                    RefreshPanels();
            }
        }
        // Notes and flashes whose unit id no longer resolves are skipped without error.
        foreach (var note in notes)
        {
            var unit = _session.State.Unit(note.Target);
            if (unit != null)
                _field.Note(_scene, unit, note.Markup, false, "target", false);
        }
        foreach (var (id, flash) in flashes ?? Array.Empty<(string, BattleFlash)>())
        {
            var unit = _session.State.Unit(id);
            if (unit != null)
                _field.Flash(_scene, unit, flash, false, "target");
        }
    }

    private void ContinueAfterTurnShow()
    {
        double length = ShowTurns(0, false);
        // In Instant mode or with a zero-length show the loop continues at once instead of
        // waiting.
        if (Instant || length <= 0)
        {
            Continue();
            return;
        }
        _playing = true;
        Later(length, () =>
        {
            _playing = false;
            Continue();
        });
    }

    public void Continue(int limit = 200)
    {
        if (_playing)
            return;
        // In animated mode NextStep takes over with the same limit and _playing is set first so
        // re-entrant calls return.
        if (!Instant)
        {
            _playing = true;
            NextStep(limit);
            return;
        }
        // Post-decrement runs the body exactly limit times; the default of 200 caps AI turns per
        // synchronous run. Each pass starts a turn and stops when the battle finishes or a player
        // must act; otherwise the AI acts and its numbers are applied at once through the callback
        // with null.
        while (limit-- > 0)
        {
            _session.StartTurn();
            Pending(0);
            if (_session.Finished || _session.WaitsPlayer)
                break;
            AiStep().Item2(null);
        }
        Refresh();
    }

    /// <summary>
    /// Returns the records to show and a callback that produces numbers for a given part. When the
    /// AI logs no records, the newly appended actions are turned into records by
    /// ShowOrder.Unrecorded, using Hp 0 for ids that no longer resolve.
    /// </summary>
    private (IReadOnlyList<TurnRecord>, Action<int?>) AiStep()
    {
        int logged = _session.Log.Count;
        int allies = _session.Sim.AllyLog.Count;
        int drains = _session.State.DrainHeals.Count;
        int actions = _session.State.Actions.Count;
        var before = StrikeNotes.Before(_session.State, _session.Current, null);
        var had = UnitIds();
        BeforeAction();
        _session.AiStep();
        IReadOnlyList<TurnRecord> records = [.. _session.Log.Skip(logged)];
        IReadOnlyList<AllyNote> gained = [.. _session.Sim.AllyLog.Skip(allies)];
        IReadOnlyList<DrainHeal> healed = [.. _session.State.DrainHeals.Skip(drains)];
        IReadOnlyList<TurnRecord> shown = records.Count <= 0
            ? ShowOrder.SummonTargets(
                ShowOrder.Unrecorded(_session.State.Actions.Skip(actions), id => _session.State.Unit(id)?.Hp ?? 0),
                AddedSince(had))
            : records;
        return (shown, part => Numbers(records, before, gained, healed, shown, part));
    }

    private HashSet<string> UnitIds()
    {
        // Case-insensitive, so AddedSince does not count a unit as new when only the case of its
        // id differs.
        return new HashSet<string>(_session.State.Units.Select(u => u.Id), StringComparer.OrdinalIgnoreCase);
    }

    private List<BattleUnit> AddedSince(HashSet<string> had)
    {
        return _session.State.Units.Where(u => !had.Contains(u.Id)).ToList();
    }

    private void Commands(IReadOnlyList<UiEvent> events)
    {
        CancelItemDrag();
        // An open message swallows the whole event batch after redrawing panel backgrounds.
        if (_message != null)
        {
            PanelBackgrounds();
            return;
        }
        foreach (var e in events)
        {
            // During playback only defend, wait and retreat clicks are dropped; resolve, close and
            // toggles still go through.
            if (_playing && e is UiClicked && e.Element is "BTN_DEFEND" or "BTN_WAIT" or "BTN_RETREAT")
                continue;
            if (e is UiClicked)
            {
                switch (e.Element)
                {
                    case "BTN_DEFEND":
                        // BeforeAction runs only when Defend succeeds, but the turn show and
                        // continuation happen either way.
                        if (_session.Defend())
                            BeforeAction();
                        ContinueAfterTurnShow();
                        break;
                    case "BTN_WAIT":
                        if (_session.Wait())
                            BeforeAction();
                        ContinueAfterTurnShow();
                        break;
                    case "BTN_RETREAT":
                        if (_session.Retreat())
                            BeforeAction();
                        Continue();
                        break;
                    case "BTN_RESOLVE":
                        AskResolve();
                        break;
                    case "BTN_CLOSE":
                    case "BTN_PAPERDOLL":
                        // Both buttons need CanClose; the paperdoll button also needs
                        // PaperdollShown and sets Paperdoll before Closed fires.
                        if (!CanClose)
                            break;
                        if (e.Element == "BTN_PAPERDOLL")
                        {
                            if (!PaperdollShown)
                                break;
                            Paperdoll = true;
                        }
                        Closed?.Invoke();
                        if (Standalone)
                            GetTree().Quit();
                        break;
                }
            }
            else if (e is UiToggled toggled)
            {
                switch (e.Element)
                {
                    case "TOG_AUTOBATTLE":
                        _session.SetAuto(AutoSide, toggled.Checked);
                        Continue();
                        break;
                    case "TOG_RIGHTUNITS":
                        _scene.MainShowsAttackers = !_scene.MainShowsAttackers;
                        RefreshPanels();
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Does nothing once the battle is finished and refuses when both sides are human; otherwise a
    /// confirmation stops playback and resolves with a cap of 10000.
    /// </summary>
    private void AskResolve()
    {
        if (_session.Finished)
            return;
        if (_session.BothHuman)
        {
            Message(ResolveRefused, null);
            return;
        }
        Message(ResolveAsk, () =>
        {
            StopPlaying();
            _session.Resolve(10000);
            GD.Print($"battle resolve раундов={_session.Round} победитель={_session.Winner ?? "-"}");
            Refresh();
        });
    }

    /// <summary>
    /// With one human side this is the player's side. With two humans it follows the current unit's
    /// side and remembers it, so it still holds when no unit is current.
    /// </summary>
    private bool AutoSide
    {
        get
        {
            if (!_session.BothHuman)
                return PlayerIsAttacker;
            var unit = _session.Current;
            if (unit != null)
                _autoSide = unit.Attacker;
            return _autoSide ?? PlayerIsAttacker;
        }
    }

    /// <summary>
    /// Plays the battle out with a cap of 10000, then closes at once if allowed; otherwise it marks
    /// the screen so ShowEnd closes it later.
    /// </summary>
    public void AutoFinish(bool paperdoll = false)
    {
        StopPlaying();
        _session.Auto = true;
        _session.PlayOut(10000);
        Refresh();
        _autoPaperdoll = paperdoll;
        if (CanClose)
        {
            AutoClose();
            return;
        }
        _closeWhenShown = true;
    }

    private void AutoClose()
    {
        Paperdoll = _autoPaperdoll && PaperdollShown;
        Closed?.Invoke();
    }

    /// <summary>
    /// Runs once, after the battle finishes. The synth path defers SynthEnd and does nothing else.
    /// An embedded screen with an EndReached subscriber defers that event. Otherwise XpNotes runs
    /// directly, after AfterBattle in standalone mode.
    /// </summary>
    private void Ended()
    {
        if (_ended || !_session.Finished)
            return;
        _ended = true;
        if (_synthHp != null)
        {
            Callable.From(SynthEnd).CallDeferred();
            return;
        }
        if (Standalone)
            _session.Sim.AfterBattle();
        if (!Standalone && EndReached != null)
        {
            Callable.From(() => EndReached?.Invoke()).CallDeferred();
            return;
        }
        XpNotes();
    }

    public event Action? EndReached;

    public void ShowEnd()
    {
        // Shown at most once, and ignored while exiting or outside the scene tree.
        if (_endShown || _exiting || !IsInsideTree())
            return;
        _endShown = true;
        List<string> notes = XpNotes();
        _playing = false;
        Refresh();
        GD.Print($"battle end shown опыт={(notes.Count == 0 ? "-" : string.Join(",", notes))} портреты={ExperienceFaces()} стойких={_field.SteadyNotes}");
        if (_closeWhenShown)
            AutoClose();
    }

    private string ExperienceFaces()
    {
        return string.Join(",", _session.State.Units
            .Where(u => u.OnField)
            .Select(u => $"{u.Id}={_field.FaceOf(u)}@{_field.FaceCenters.GetValueOrDefault(u.Id, "-")}"));
    }

    /// <summary>
    /// Closing needs a finished battle and either standalone mode, a shown end, or no EndReached
    /// subscriber.
    /// </summary>
    public bool CanClose => _session.Finished && (Standalone || _endShown || EndReached == null);
}
