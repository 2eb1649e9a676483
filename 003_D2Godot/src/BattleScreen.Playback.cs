using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using D2.Data.Battle;
using D2.Data.Gfx;
using D2.Data.Sound;
using D2.Data.Ui;
using D2.Rules.Battle;
using Godot;

namespace D2.Godot;

public partial class BattleScreen : Node
{
  /// <summary>
  /// Plays the notes the battle left behind since <paramref name="before"/>: each one's effect, sound, text and
  /// flash in turn. <paramref name="done"/> runs once the last of them is over.
  /// </summary>
  public void PlayEnd(EndSnapshot before, Func<string, int> raceTypeOf, Action done)
  {
    ArgumentNullException.ThrowIfNull(before);
    ArgumentNullException.ThrowIfNull(raceTypeOf);
    ArgumentNullException.ThrowIfNull(done);
    // A new run number makes _Process drop every delayed action queued by an earlier run, so a
    // stale step can no longer touch this playback.
    _playRun++;
    _endDone = done;
    List<BattleNote> notes = _session.State.Notes;
    double at = 0;
    // Notes already sounded by Sounds() or an earlier call are skipped, so each note plays once.
    for (int i = Math.Max(before.NotesFrom, NotesHeard); i < notes.Count; i++)
    {
      BattleNote note = notes[i];
      if (!before.Units.TryGetValue(note.UnitId, out BattleUnit? unit))
        continue;

      string? effect = note.Kind switch
      {
        BattleNoteKind.Unsummoned => "USUMMONANIM",
        BattleNoteKind.Untransformed => before.Undo.GetValueOrDefault(note.UnitId, "UTRANSF"),
        BattleNoteKind.LevelUp => BattleNoteSounds.Of(note.Kind, raceTypeOf(note.UnitId)),
        _ => null,
      };
      // An effect is built only for a unit on the field; a summoned note is the exception and
      // shows its effect even when the unit is not yet on the field.
      BattleSprite? sprite = effect is null || !unit.OnField && note.Kind != BattleNoteKind.Unsummoned
        ? null : _scene.UnitEffect(effect, unit, 6);
      int frames = sprite is null ? 0 : _field.Length([sprite]);
      string sound = BattleNoteSounds.Of(note.Kind, raceTypeOf(note.UnitId));
      string? text;
      BattleFlash? flash;
      if (note.Kind != BattleNoteKind.Untransformed || sprite is null || effect != "UDRAINLVL")
        (text, flash) = TurnStartFace(note.Kind, unit, sprite is not null);
      else
      {
        text = Text("X008TA0029");
        flash = new BattleFlash(BattleFace.DrainLevel, true);
      }

      GD.Print(FormattableString.Invariant(
        $"battle end {unit.Id} {note.Kind} эффект={sprite?.Name ?? "-"} звук={sound} с={at:0} до={frames * AnimFrameMs:0} надпись={(text is null ? "-" : UiTextStyle.Parse(text).Text.Replace(' ', '_'))}"));
      Later(at, () =>
      {
        if (sprite is not null)
          _field.PlayOnce(sprite, "EFFECT", unit);
        Queue(unit.Id, [new SoundCue(0, "Battle", sound, 1f)]);
        if (text is not null)
          Note(unit, text);
        if (flash is { } shown)
          _field.Flash(_scene, unit, shown, false, "actor");
      });
      // The unit returns to standing halfway through the effect, by whole frames: a 7-frame effect
      // stands it after 3 frames.
      Later(at + frames / 2 * AnimFrameMs, () =>
      {
        _field.Show(unit, BattleAction.Still);
        RefreshPanels();
      });
      // Every note takes at least 1 ms, so the next note is queued strictly after this one rather
      // than run at once. A note with text holds for NoteMs unless playback is instant.
      at += Math.Max(frames * AnimFrameMs, text is null || Instant ? 1 : NoteMs);
    }

    // Marks these notes as heard so Sounds() does not queue their sounds a second time.
    NotesHeard = notes.Count;
    // With no notes to play, at stays 0 and the callback runs at once.
    Later(at, EndDone);
  }

  /// <summary>Runs the pending end callback once and forgets it.</summary>
  private void EndDone()
  {
    Action? done = _endDone;
    if (done is null)
      return;
    // Cleared before the call, so a second EndDone during or after the callback finds nothing and
    // returns.
    _endDone = null;
    done();
  }

  /// <summary>
  /// Takes the next computer turn and schedules the one after it once this one's animation is over,
  /// at most <paramref name="limit"/> turns in a row.
  /// </summary>
  private void NextStep(int limit)
  {
    // How far past its due time this step ran; 0 when nothing was due.
    double late = _stepDue is { } due ? Now - due : 0;
    _stepDue = null;
    double begun = Now;
    if (_session.TurnStartPending)
    {
      Refresh();
      _session.StartTurn();
      if (!Instant)
        _field.Prefetch(PendingSprites());
      WarmNext();
      // When the turn start leaves an animation running, the rest of the step waits for it and
      // keeps the same limit.
      double wait = Pending(0);
      if (wait > 0 && !Instant)
      {
        _stepDue = Now + wait;
        Later(wait, () => NextStep(limit));
        return;
      }
    }

    Refresh();
    double fieldMs = Now - begun;
    // The limit drops by one per shown step, and the chain ends at zero.
    if (_session.Finished || _session.WaitsPlayer || limit <= 0)
    {
      _playing = false;
      return;
    }

    // A rise in the item-use count after AiStep means the computer used an item, so the last use
    // is played instead of the records.
    int itemUses = _session.ItemUses.Count;
    (IReadOnlyList<TurnRecord> records, Action<int?> numbers) = AiStep();
    double length;
    if (_session.ItemUses.Count <= itemUses)
      length = Animate(records, numbers);
    else
    {
      length = ItemStep(_session.ItemUses[^1], Pending(0));
    }

    Timing(records.Count > 0 ? records[0].Unit : "-", fieldMs, Now - begun, length, late);
    _stepDue = Now + length;
    Later(length, () => NextStep(limit - 1));
  }

  private bool StartedTurn()
  {
    _session.StartTurn();
    return true;
  }

  private static double Now => Clock.Elapsed.TotalMilliseconds;

  /// <summary>
  /// Counts a shown step, keeps the longest synchronous part, and prints how long each part of the step took
  /// and how late it ran against its due time.
  /// </summary>
  private void Timing(string unit, double field, double sync, double length, double late)
  {
    // Counted in instant mode as well; only the print is skipped.
    StepsShown++;
    SyncMsMax = Math.Max(SyncMsMax, sync);
    if (Instant)
      return;
    GD.Print(FormattableString.Invariant(
      $"battle step {unit} поле={field:0.0}мс синхронно={sync:0.0}мс показ={length:0}мс опоздание={late:0.0}мс"));
  }

  public int StepsShown { get; private set; }

  public double SyncMsMax { get; private set; }

  /// <summary>
  /// Runs <paramref name="act"/> after <paramref name="ms"/>, in milliseconds on the game clock (<see cref="Now"/>).
  /// The delay is charged to window time, not measured on a <see cref="SceneTreeTimer"/> begun here.
  /// </summary>
  private void Later(double ms, Action act)
  {
    // Zero or negative delays and instant mode run the action synchronously, inside this call.
    if (ms <= 0 || Instant)
    {
      Guarded(act);
      return;
    }

    // The order counter keeps actions with the same due time in the order they were queued.
    _later.Add((Now + ms, _laterOrder++, _playRun, act));
  }

  public override void _Process(double delta)
  {
    if (_later.Count > 0)
    {
      double now = Now;
      // Due is asked again after every action, because an action may queue new work that is
      // already due or clear the list.
      while (Due(now) is { } index)
      {
        (_, _, int run, Action act) = _later[index];
        _later.RemoveAt(index);
        // Work from an older run, or work that falls due after the screen has left the tree, is
        // dropped without running.
        if (run == _playRun && IsInsideTree())
          Guarded(act);
      }
    }

    if (SyncButtons())
      _panel.Sync();
  }

  /// <summary>The earliest work that is due by <paramref name="now"/>, the first queued among equals.</summary>
  private int? Due(double now)
  {
    int? first = null;
    for (int i = 0; i < _later.Count; i++)
    {
      (double at, long order, _, _) = _later[i];
      if (at > now)
        continue;
      // A later due time loses, and an equal due time loses unless it was queued earlier, so the
      // result is the earliest and, among equals, the first queued.
      if (first is { } best && (at > _later[best].Due || at == _later[best].Due && order >= _later[best].Order))
        continue;
      first = i;
    }

    return first;
  }

  private void Guarded(Action act)
  {
    try
    {
      act();
    }
    catch (Exception e)
    {
      // A failing action stops all pending playback and still runs the end callback, so nobody
      // waiting on PlayEnd is left hanging.
      Failures.Report(this, "BattleScreen.Later", e);
      StopPlaying();
      EndDone();
    }
  }

  private void StopPlaying()
  {
    _playRun++;
    _playing = false;
    _later.Clear();
    EndDone();
  }

  private async Task CheckSides()
  {
    List<string> lines = [];
    HashSet<string> seen = [];
    // The check stops after 400 steps, at the end of the battle, or once all three roles have been
    // recorded.
    for (int step = 0; step < 400 && !_session.Finished && seen.Count < 3; step++)
    {
      _session.StartTurn();
      Refresh();
      BattleUnit? mover = _session.Current;
      if (mover is null)
        break;

      if (step == 0)
        lines.Add(SidesLine("начало", mover));

      if (!_session.WaitsPlayer)
      {
        (IReadOnlyList<TurnRecord> records, Action<int?> numbers) = AiStep();
        numbers(null);
        RefreshPanels();
        if (records.Count > 0 && seen.Add("враг"))
          lines.Add(SidesLine("враг", mover));
      }
      else
      {
        string role = Attacks.TargetsAllies(mover.Attack.Class) ? "лекарь" : "боец";
        // A player unit whose role is already recorded, or one with no target, just defends so the
        // battle moves on.
        if (seen.Contains(role) || _session.Targets().FirstOrDefault() is not { } target)
        {
          _session.Defend();
          continue;
        }

        lines.Add(SidesLine(role + "_ход", mover));

        Pointer(Centre(target));
        lines.Add(SidesLine(role + "_мышь", mover));

        StrikeNotes before = StrikeNotes.Before(_session.State, mover);
        // The log count is taken before the attack, so only this attack's ally entries are passed
        // to Numbers.
        int allyLogFrom = _session.Sim.AllyLog.Count;
        IReadOnlyList<TurnRecord> records = _session.Attack(target);
        Numbers(records, before, [.. _session.Sim.AllyLog.Skip(allyLogFrom)], [], null, null);
        RefreshPanels();
        lines.Add(SidesLine(role + "_удар", mover));
        seen.Add(role);
      }
    }

    // Move the pointer off every panel before measuring.
    Pointer(new Vector2(400f, 20f));
    for (int frame = 0; frame < 3; frame++)
      await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

    GD.Print("battle sides " + string.Join(" ", lines));
  }

  /// <summary>Which panel each side is on and which big faces the field shows.</summary>
  private string SidesLine(string what, BattleUnit mover)
  {
    string Side(bool attacker) => _scene.PanelLeft(attacker) is { } left ? (left ? "L" : "R") : "-";
    return $"{what}:{mover.Id}:{(_session.IsPlayers(mover) ? "свой" : "чужой")} свои={Side(PlayerIsAttacker)} враг={Side(!PlayerIsAttacker)} " +
      $"лица={_field.BigFaces.Replace(' ', ',')}";
  }

  /// <summary>
  /// Queues the sounds of what happened since the last call: the damage-over-time ticks, each note's own sound,
  /// and every unit's contiguous run of records.
  /// </summary>
  private void Sounds(IReadOnlyList<TurnRecord> records, string? actorType = null, bool itemStep = false)
  {
    if (_dotsHeard < _session.Sim.DotLog.Count)
    {
      List<DotTick> heard = _session.Sim.DotLog;
      // All new damage-over-time ticks are queued as one batch under the unit of the first new
      // tick.
      Queue(heard[_dotsHeard].Unit, BattleSoundPlan.OfTicks(heard.Skip(_dotsHeard)));
      _dotsHeard = heard.Count;
    }

    List<BattleNote> noted = _session.State.Notes;
    while (NotesHeard < noted.Count)
    {
      // Notes sounded here use race type -1, unlike PlayEnd, and advancing NotesHeard keeps
      // PlayEnd from replaying them.
      Queue(noted[NotesHeard].UnitId, [new SoundCue(0, "Battle",
        BattleNoteSounds.Of(noted[NotesHeard].Kind, -1), 1f)]);
      NotesHeard++;
    }

    foreach (IReadOnlyList<TurnRecord> action in Actions(records))
    {
      // Without an actor type the caster's effect sound is played only when the caster has an effect to show.
      bool casterEffect = actorType is not null || _session.State.Unit(action[0].Unit) is not { } planCaster
        || _scene.CasterEffects(planCaster.Type.GlobalId, TargetsAttackers(planCaster, action)).Count > 0;

      // For an item step a death waits one frame longer than its target's animation.
      Func<string, double?> deathAfter = itemStep ? target =>
      {
        double? delay = DeathAfter(target);
        return delay is { } seconds ? seconds + AnimFrameMs / 1000 : null;
      } : DeathAfter;
      Queue(action[0].Unit, BattleSoundPlan.Of(action, _session.State.Unit, GameSound.Units, _soundRandom.Next,
        actorType: actorType, casterEffect: casterEffect, itemStep: itemStep, deathAfter: deathAfter));
    }
  }

  /// <summary>
  /// How long the target's animation runs, in seconds, or <c>null</c> when hurt animations are not shown
  /// or the target is unknown.
  /// </summary>
  private double? DeathAfter(string target)
  {
    if (!HurtShown || _session.State.Unit(target) is not { } unit)
      return null;
    // The length is in frames times AnimFrameMs, divided by 1000 to give seconds.
    return _field.Length(_scene.Death(unit) is { } death ? [death] : []) * AnimFrameMs / 1000;
  }

  public int NotesHeard { get; private set; }

  /// <summary>
  /// Queues this step's cues against the screen's home time: every track takes its place behind whatever
  /// an earlier play is still using, so a closing window may keep playing without a new one putting two
  /// tracks of one sound over each other.
  /// </summary>
  private void Queue(string who, IReadOnlyList<SoundCue> cues)
  {
    if (cues.Count == 0)
      return;
    GameAudio audio = GameAudio.Of(this);
    GD.Print(FormattableString.Invariant(
      $"battle sounds {who} {string.Join(",", cues.Select(c => FormattableString.Invariant($"{c.Name}@{c.At:0.###}")))}"));

    double now = Time.GetTicksMsec() / 1000.0;
    // This step starts no earlier than the moment the previous step's sounds are free.
    double begins = Math.Max(now, _soundsFreeAt);
    // It holds the sound line for at least ActionSeconds, or up to its last cue plus ActionTail.
    // For example, with cues at 0 s and 0.4 s, a tail of 0.3 s and a minimum of 1 s, a step begun
    // at 11 s frees the line at 12 s.
    _soundsFreeAt = begins + Math.Max(ActionSeconds, cues.Max(c => c.At) + ActionTail);
    foreach (SoundCue cue in cues)
    {
      double wait = begins - now + cue.At;
      if (wait <= 0)
        audio.PlayFx(cue.Archive, cue.Name, cue.Volume);
      else
        GetTree().CreateTimer(wait, processAlways: true, processInPhysics: false, ignoreTimeScale: false)
          .Timeout += () =>
        {
          // The timer can outlive the screen, so the cue plays only while the screen still exists
          // and is in the tree.
          if (GodotObject.IsInstanceValid(this) && IsInsideTree())
            audio.PlayFx(cue.Archive, cue.Name, cue.Volume);
        };
    }
  }

  /// <summary>Splits the records into each unit's contiguous run.</summary>
  private static IEnumerable<IReadOnlyList<TurnRecord>> Actions(IReadOnlyList<TurnRecord> records)
  {
    List<TurnRecord> run = [];
    foreach (TurnRecord record in records)
    {
      // Only neighbouring records are grouped, comparing units without regard to case; a unit that
      // acts again after another one starts a new run.
      if (run.Count > 0 && !string.Equals(run[0].Unit, record.Unit, StringComparison.OrdinalIgnoreCase))
      {
        yield return run;
        run = [];
      }

      run.Add(record);
    }

    if (run.Count > 0)
      yield return run;
  }

  /// <summary>Prints what the field shows of the fallen, then runs the scripted check named by <paramref name="zone"/>.</summary>
  private async Task CheckSynth(string zone)
  {
    Refresh();
    await Rounds();

    // Units that retreated are not counted as fallen.
    List<string> fallen = _session.State.Units.Where(u => !u.Alive && !u.Retreated).Select(u => u.Id).ToList();
    GD.Print($"battle synth {zone} start павших={fallen.Count} костей_на_поле={_field.CorpsesShown} " +
      $"в_панели_павших={_field.PanelUnits.Count(p => p.EndsWith(":павший", StringComparison.Ordinal))} значков_на_поле={_field.FieldIcons}");
    // Any other zone does nothing beyond the start line.
    switch (zone)
    {
      case "A1":
        await SynthCure(WaitFor, UnitById);
        break;
      case "A1o":
        await SynthOrder();
        break;
      case "A2":
        await SynthSummonAndRevive(UnitById, WaitFor, Rounds);
        await SynthDrain(WaitFor);
        break;
      case "A3":
        await SynthDoppelWolf(WaitFor, UnitById);
        break;
      case "A4":
        await SynthDryad(WaitFor, UnitById);
        break;
      case "A5":
        await SynthFlag(Rounds);
        break;
      case "I2":
        await SynthItems(WaitFor, Rounds);
        break;
      case "B1":
        await SynthSummonBesideBig(WaitFor, Rounds);
        break;
      case "F":
        await SynthFaces();
        break;
      case "K":
        await SynthButtons();
        break;
    }
  }

  /// <summary>Plays the battle through the action buttons and prints what the clicks did.</summary>
  private async Task SynthButtons()
  {
    _synthHp = _session.State.Units.ToDictionary(u => u.Id, u => u.Hp, StringComparer.OrdinalIgnoreCase);
    begun = DateTime.UtcNow;
    int clicks = 0;
    int refused = 0;
    int strikes = 0;
    int silent = 0;
    dimmed = lit = 0;
    int turns = 0;
    bool toggled = false;
    wasOn = _panel.State.IsEnabled("BTN_DEFEND");
    for (int guard = 0; guard < 400 && !_session.Finished && !ClickSuspended; guard++)
    {
      while (_playing && !ClickSuspended)
      {
        await Frames(1);
        SampleButtons();
      }

      if (_session.Finished)
        break;
      if (!_session.WaitsPlayer || _session.Current is not { } unit)
      {
        Continue(200);
        await Frames(1);
        SampleButtons();
        continue;
      }

      await RoundEnd();
      SampleButtons();
      turns++;
      if (!toggled)
      {
        toggled = _panel.Step("click TOG_RIGHTUNITS", out _);
        await RoundEnd();
      }

      IReadOnlySet<BattleCommand> allowed = _session.Allowed;
      // With Attack allowed, even turns press Defend when it is allowed and every other turn
      // presses Wait; without Attack, no button is pressed.
      string? command = allowed.Contains(BattleCommand.Attack)
        ? turns % 2 == 0 && allowed.Contains(BattleCommand.Defend) ? "BTN_DEFEND" : "BTN_WAIT"
        : null;
      if (command is null && _session.Targets() is { Count: > 0 } targets)
      {
        TryTarget(targets.FirstOrDefault(t => t.Attacker != unit.Attacker) ?? targets[0]);
        strikes++;
      }
      else if (command is null)
      {
        if (_session.Defend())
          BeforeAction();
        ContinueAfterTurnShow();
        silent++;
      }
      else
      {
        int actions = _session.State.Actions.Count;
        bool enabled = _panel.State.IsEnabled(command);
        _panel.Step("click " + command, out _);
        // A click counts as refused when the button was off, or when it added no action and left
        // the same unit to move.
        if (!enabled || _session.State.Actions.Count == actions && _session.Current == unit)
          refused++;
        else
          clicks++;
      }

      await Frames(1);
      SampleButtons();
    }

    DateTime started = DateTime.UtcNow;
    // Waits at most 30 s of wall time for playback to finish and the end to show.
    while ((_playing || !_endShown) && (DateTime.UtcNow - started).TotalSeconds < 30)
      await Frames(1);

    await Frames(5);
    SampleButtons();
    GD.Print($"battle synth K buttons ходов={turns} щелчков={clicks} мимо={refused} ударов={strikes} защит_без_щелчка={silent} " +
      $"погасли={dimmed} зажглись={lit} " +
      $"конец={(_endShown ? 1 : 0)} переключатель_в_конце={(_panel.State.IsEnabled("TOG_RIGHTUNITS") ? 1 : 0)} " +
      $"защита_в_конце={(_panel.State.IsEnabled("BTN_DEFEND") ? 1 : 0)}");
  }

  /// <summary>
  /// Plays the battle with items, summons and strikes, then prints the flashes, notes and summons the field showed.
  /// </summary>
  private async Task SynthFaces()
  {
    _synthHp = _session.State.Units.ToDictionary(u => u.Id, u => u.Hp, StringComparer.OrdinalIgnoreCase);
    begun = DateTime.UtcNow;
    int guard = 0;
    while (guard < 400 && !_session.Finished && !ClickSuspended)
    {
      while (_playing && !ClickSuspended)
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
      if (_session.Finished)
        break;
      if (_session.WaitsPlayer && _session.Current is { } unit)
      {
        // The first summon item slot, or -1 when the unit has none.
        int slot = Enumerable.Range(0, unit.BattleItems.Count).FirstOrDefault(IsSummonItem, -1);
        if (slot >= 0)
        {
          StartItemDrag(slot);
          DropItemAt(_session.ItemSummonSlots(slot)[0]);
          _itemSummons++;
        }
        else if (_session.SummonSlots() is { Count: > 0 } summonSlots)
          Attack(unit, summonSlots[0]);
        else if (_session.Targets() is { Count: > 0 } targets)
        {
          // For an attack that reaches all, the unit picks itself when it is among the targets.
          BattleUnit target = unit.Attack.Reach == AttackType.ReachAll && targets.Contains(unit)
            ? unit : targets.FirstOrDefault(t => t.Attacker != unit.Attacker) ?? targets[0];
          TryTarget(target);
        }
        else
        {
          BeforeAction();
          _session.Defend();
          Continue(200);
        }
      }
      else
        Continue(200);

      await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
      // Summoned units are collected every frame, so those that leave the field later are still
      // counted.
      _seenSummoned.UnionWith(_session.State.Units.Where(u => u.Summoned).Select(u => u.Id));
      guard++;
    }

    DateTime started = DateTime.UtcNow;
    while ((_playing || !_endShown) && (DateTime.UtcNow - started).TotalSeconds < 30)
      await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

    for (int wait = 0; wait < 40; wait++)
      await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

    GD.Print($"battle synth F faces вспышек={_field.FlashTimes.Count} конец={(_endShown ? 1 : 0)} победа={_session.Winner ?? "-"} " +
      $"стойких_надписей={_field.SteadyNotes} сфер_призыва={_itemSummons} призыв_на_призванном={SummonFlashes()} " +
      $"{SecondAttackFaces().Replace("battle synth A1o second ", "", StringComparison.Ordinal)}");
  }
}
