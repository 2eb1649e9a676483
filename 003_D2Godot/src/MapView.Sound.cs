/*
 * Plays the map's sound effects for the view: step and attack sounds while a stack moves, the
 * leader's acknowledgement and idle voices, visit, loot and no-path sounds, battle notes in
 * sequence, and ambient region voices around the view centre. Step sounds share StepTag, so each
 * new step or StepsDone cuts off the one before it. StepRegions is the per-frame driver: it runs
 * the idle countdown and, once every RegionPeriod, resends the region voice set, built from the
 * _regionSources cache that is filled on first use. Race type lookups go from a stack's owner
 * through the player's race in the session book and give -1 when any link is missing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using D2.Data.Gfx;
using D2.Data.Play;
using D2.Data.Sound;
using D2.Rules.Battle;
using D2.Rules.Map;
using Godot;

namespace D2.Godot;

public partial class MapView
{
    /// <summary>
    /// Keeps only messages that are new since the `before` snapshot and belong to the viewer
    /// (player id compared case-insensitively); with none, the held selection is released,
    /// otherwise the messages stay in _heldBy.
    /// </summary>
    private void SelectionAfterWalk(IReadOnlyList<EventMessage> before)
    {
        _heldBy = Session.State.Messages
            .Where(m => !before.Contains(m) && string.Equals(m.PlayerId, Viewer, StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (_heldBy.Count == 0)
        {
            _selectionHeld = false;
            return;
        }

        GD.Print($"selection held {_selected ?? "-"} попапов={_heldBy.Count}");
    }

    private void StepSound(string stackId, int toX, int toY, bool first, bool? attackStep = null)
    {
        if (!Map.Stacks.TryGetValue(stackId, out var stack))
            return;
        var audio = GameAudio.Of(this);
        audio.StopFx(StepTag);
        // The length check keeps the 4..6 slice from throwing on short Inside values, and the
        // sound plays only on the first step of a walk.
        if (first && stack.Inside.Length >= 6 && stack.Inside[4..6].Equals("FT", StringComparison.OrdinalIgnoreCase))
            audio.PlayFx(Archive, "EXITCITY", 1f, StepTag); // герой ступает из деревни наружу
        var anim = LeaderType(stack);
        // A non-null attackStep marks an attack move: true plays the leader's ATTK sound, false
        // stays silent, and neither plays a walking sound.
        if (attackStep.HasValue)
        {
            if (attackStep.Value)
                audio.PlayFx(Archive, anim + "ATTK", AckVolume, StepTag);
            return;
        }
        // Map.Contains guards Map.At against targets off the map; a water cell gets the boat sound
        // unless the stack has WaterBonus.
        var water = Map.Contains(toX, toY) && Map.At(toX, toY).Ground == Ground.Water && !Options(stack).WaterBonus;
        var sound = GameSound.Units.Of(anim);
        // Otherwise one of the unit type's walk sounds is picked at random; a type with no sound
        // entry makes no step sound.
        var step = water ? "BOATSND" : sound is null ? null : GameSound.Units.Pick(sound.Walk, _soundRandom.Next);
        if (step != null)
            audio.PlayFx(Archive, step, AckVolume, StepTag);
    }

    private void StepsDone() => GameAudio.Of(this).StopFx(StepTag);

    private void SelectVoice(MapStack stack)
    {
        // Selecting restarts the idle countdown, so an idle voice does not follow right after the
        // acknowledgement.
        _idleLeft = NextIdle();
        if (!stack.LeaderAlive)
            return;
        // Roll 0–99: below 25 gives ACK1, 25–49 gives ACK2, 50–99 gives ACK3; a roll of 40 picks
        // ACK2, so ACK3 is twice as likely as either other one.
        var roll = _soundRandom.Next(100);
        var name = $"{LeaderType(stack)}ACK{(roll < 25 ? 1 : roll < 50 ? 2 : 3)}";
        GameAudio.Of(this).PlayFx(Archive, name, AckVolume);
    }

    /// <summary>
    /// Uniform in [IdleBase, IdleBase + IdleSpread).
    /// </summary>
    private double NextIdle() => IdleBase + _soundRandom.NextDouble() * IdleSpread;

    private void StepIdle(double delta)
    {
        // The timer restarts on expiry even when the checks below skip the voice, so a skipped
        // voice waits a full new interval.
        if ((_idleLeft -= delta) > 0)
            return;
        _idleLeft = NextIdle();
        if (RegionsPaused || _selected == null || Walking || !Map.Stacks.TryGetValue(_selected, out var stack) ||
            !stack.LeaderAlive)
            return;
        var audio = GameAudio.Of(this);
        var name = $"{LeaderType(stack)}IDLE{(_soundRandom.Next(100) < 50 ? 1 : 2)}";
        audio.PlayFx(Archive, name, AckVolume);
    }

    private void VisitSound(bool entered, bool looted)
    {
        if (entered)
            GameAudio.Of(this).PlayFx(Archive, "ENTRCITY", 1f);
        if (looted)
            LootSound();
    }

    private void LootSound() => GameAudio.Of(this).PlayFx(Archive, "LOOTRUIN", 1f);

    private void NoPathSound() => GameAudio.Of(this).PlayFx(Archive, "BEEP", 1f);

    public void PlayBattleNotes(BattleState state, int heard)
    {
        ArgumentNullException.ThrowIfNull(state);
        var audio = GameAudio.Of(this);
        double delay = 0;
        // Starting at `heard` skips notes a caller already played, so the caller passes how many
        // notes it has heard.
        for (var i = heard; i < state.Notes.Count; i++)
        {
            var note = state.Notes[i];
            var owner = Map.Stacks.Values.FirstOrDefault(s => s.UnitIds.Contains(note.UnitId, StringComparer.OrdinalIgnoreCase))?.Owner;
            // A unit found in no stack gets race type -1.
            var name = BattleNoteSounds.Of(note.Kind, owner == null ? -1 : RaceTypeOf(owner));
            GD.Print($"battlenote {note.UnitId} {note.Kind} звук={name}");
            // The first note plays at once and each later one is delayed by the summed lengths
            // before it: lengths 0.5 s and 0.8 s put note 1 at 0.5 s and note 2 at 1.3 s.
            if (delay <= 0)
            {
                audio.PlayFx("Battle", name, 1f);
            }
            else
            {
                GetTree().CreateTimer(delay).Timeout += () =>
                {
                    // The timer can fire after the view was freed or left the tree, so the sound
                    // is dropped then.
                    if (IsInstanceValid(this) && IsInsideTree())
                        audio.PlayFx("Battle", name, 1f);
                };
            }
            delay += GameSound.Load("Battle", name).Seconds;
        }
    }

    public bool RegionsPaused { get; set; }

    private void StepRegions(double delta)
    {
        StepIdle(delta);
        if ((_regionClock -= delta) > 0)
            return;
        _regionClock = RegionPeriod;
        var audio = GameAudio.Of(this);
        // While paused, each period sends an empty voice list, which keeps regions silent.
        if (RegionsPaused)
        {
            audio.SetRegions([]);
            return;
        }
        audio.SetRegions(RegionVoices());
    }

    public IReadOnlyList<AudioVoice> RegionVoices()
    {
        // Sources are built once and reused; until then RegionSourceCount reports 0.
        _regionSources ??= AudioRegions.Sources(Looks, RaceTypeOf, GameData.Content.MapArt.LandmarkFootprint);
        var (vx, vy) = CentreCell;
        return AudioRegions.Nearest(_regionSources, vx, vy, RegionCount, Map.Size, Audible);
    }

    public IReadOnlyList<AudioVoice> RegionMuted()
    {
        _regionSources ??= AudioRegions.Sources(Looks, RaceTypeOf, GameData.Content.MapArt.LandmarkFootprint);
        var (vx, vy) = CentreCell;
        // Asks for every source, not just RegionCount, keeping those whose name has no AudioRgn
        // asset: the complement of RegionVoices' filter.
        return AudioRegions.Nearest(_regionSources, vx, vy, _regionSources.Count, Map.Size, name => !Audible(name));
    }

    private static bool Audible(string name) => GameSound.Assets.Find("AudioRgn", name) != null;

    /// <summary>Сколько источников звука в карте собрано для регионов (0 до первой сборки).</summary>
    public int RegionSourceCount => _regionSources?.Count ?? 0;

    private void StopRegions()
    {
        if (IsInsideTree())
            GameAudio.Of(this).SetRegions([]);
    }

    public int UnitRaceType(string unitId)
    {
        var owner = Map.Stacks.Values.FirstOrDefault(s => s.UnitIds.Contains(unitId, StringComparer.OrdinalIgnoreCase))?.Owner;
        return owner == null ? -1 : RaceTypeOf(owner);
    }

    /// <summary>
    /// Returns -1 when the player is unknown, there is no session book, or the race id is not in
    /// the economy.
    /// </summary>
    private int RaceTypeOf(string playerId) =>
        Map.Players.TryGetValue(playerId, out var p) && Session.Book is { } b && b.Economy.Races.TryGetValue(p.RaceId, out var race)
            ? race.RaceType : -1;

    /// <summary>
    /// Upper-cased so the names built from it with ACK, IDLE, ATTK and KILL suffixes share one
    /// case; a missing leader gives "", so those names lose their type prefix.
    /// </summary>
    private string LeaderType(MapStack stack) =>
        Map.Units.TryGetValue(stack.LeaderId, out var leader) ? leader.TypeId.ToUpperInvariant() : "";
}
