/*
 * Handles clicks on forts and the animated walk of a player stack, then commits the move and
 * resolves whatever attack or visit the walk ends on. Move asks PlayerMove.Plan which steps happen
 * today and picks _attackTarget; BeginWalk shows the moving sprite, and StepWalk advances it one
 * keyframe per ticker beat and one cell at a time. Finish commits the move through
 * Session.MoveStack, and Attack then consumes _attackTarget. The shared state is the _walk record
 * (Step, Shown), _target, _preview and _attackTarget, plus running WalkFog, WalkFrames and
 * WalkTicks counters that feed the end-of-walk log.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using D2.Data.Diagnostics;
using D2.Data.Gfx;
using D2.Data.Map;
using D2.Data.Play;
using D2.Rules.Map;

namespace D2.Godot;

/// <summary>Territory layer over terrain and objects, camera, cursor and movement.</summary>
public partial class MapView : Node2D
{
    /// <summary>Клик по крепости.</summary>
    private bool FortClick(string fortId, int x, int y)
    {
        var site = Map.Sites.FirstOrDefault(s => s.Id.Equals(fortId, StringComparison.OrdinalIgnoreCase));
        if (site is null) return false;
        var defender = site.StackId;
        // A garrison counts only when the site names a stack id and that stack still exists on the
        // map; an empty id means no garrison.
        bool home = defender.Length > 0 && Map.Stacks.ContainsKey(defender);
        bool atEntrance = PathFinder.EntranceOf(Map, fortId) is { } entrance && entrance.X == x && entrance.Y == y;
        // Clicking the already selected fort opens it, unless a garrison stands and the click is
        // on the entrance cell; that case falls through so the garrison can be selected.
        bool ours = fortId.Equals(SelectedFort, StringComparison.OrdinalIgnoreCase) && !(home && atEntrance);
        if (ours)
        {
            FortOpened?.Invoke(fortId);
            return true;
        }
        // A core click on an ungarrisoned fort returns false. Clicking an already selected
        // garrison opens the city army; any other garrison gets selected.
        if (InFortCore(fortId, x, y))
        {
            if (!home) return false;
            if (defender.Equals(_selected, StringComparison.OrdinalIgnoreCase)) CityArmyOpened?.Invoke(fortId);
            else SelectStack(Map.Stacks[defender]);
            return true;
        }
        // Any other click selects the fort and clears stack selection, preview and target before
        // redrawing.
        SelectedFort = site.Id;
        _selected = null;
        _preview = null;
        _target = null;
        Marks();
        Changed?.Invoke();
        return true;
    }

    /// <summary>Клетка в печати здания 2×2.</summary>
    private bool InFortCore(string fortId, int x, int y)
    {
        var entrance = PathFinder.EntranceOf(Map, fortId);
        // The uint casts turn negative differences into huge values, so only x in e.X-1..e.X and y
        // in e.Y-1..e.Y pass. For an entrance at (10,5), cells (9..10, 4..5) are the footprint.
        return entrance is { } e && (uint)(e.X - x) <= 1 && (uint)(e.Y - y) <= 1;
    }

    private void Move(MapStack stack, StackPath path)
    {
        // The plan supplies today's steps, the path events fired, a cut flag, an optional planned
        // attack and an optional charge.
        var leg = PlayerMove.Plan(Session, stack.Id, path, _target, Options(stack));
        var today = leg.Today.ToList();
        if (leg.Fired.Count > 0 || leg.Cut)
            GD.Print($"pathevents {stack.Id} клеток={path.Today.Count} пройдёт={today.Count} событий={leg.Fired.Count}");
        _attackTarget = null;
        // A clicked target becomes the attack only when nothing cut the leg and every step after
        // the start point is walked today. The path end must lie within one cell of the target,
        // and a bag also needs move points left.
        if (_target is { } cell && !leg.Cut && today.Count == path.Points.Count - 1
                                && TargetAt(cell.X, cell.Y) is { } targeted)
        {
            var end = path.Points[^1];
            if (Near(end, targeted.Cell) && (!IsBag(targeted.Id) || stack.Move > 0)) _attackTarget = targeted.Id;
        }
        // If the path stops at a cut cell holding an uncollected bag and all of today's steps are
        // walked, that bag becomes the target.
        if (_attackTarget is null && !leg.Cut && path.CutAt is { } cut && today.Count == path.Today.Count && stack.Move > 0
                                && BagIdAt(cut.X, cut.Y) is { } bag)
        {
            _attackTarget = bag;
        }
        // A target chosen by the planner overrides both choices above.
        if (leg.Attack is { } plannedTarget) _attackTarget = plannedTarget;
        // With nothing to walk or attack, the click leaves preview and target untouched.
        if (today.Count == 0 && _attackTarget is null) return;
        var clickedTarget = _target;
        _preview = null;
        _target = null;
        _selectionHeld = today.Count > 0;
        Marks();
        // Acting in place skips the animation: Attacks decides the flag passed along, a missing
        // charge counts as 0, and Attack runs at once.
        if (today.Count == 0)
        {
            Session.ActInPlace(stack.Id, _attackTarget is { } attackTarget && Attacks(attackTarget), leg.Charge ?? 0);
            _routes.Walked(stack.Id, path, 0, clickedTarget);
            Attack(stack.Id);
            if (!Session.InBattle) RestoreShownPath();
            return;
        }
        // Shown starts at -1 so the first keyframe appears without waiting for the ticker.
        // _walkAnim keeps the start time and the frame total so Finish can log this walk's share.
        _walk = new Walk(stack, path, [.. today], 0, leg.Fired, -1, leg.Charge, clickedTarget);
        _walkAnim = (Time.GetTicksMsec(), WalkFrames.Total);
        // The walk starts only after the camera reaches the stack, and it scrolls only when the
        // stack is far from view.
        ScrollThen((stack.X, stack.Y), onlyIfFar: true, () => BeginWalk(stack, path, today));
    }

    private void BeginWalk(MapStack stack, StackPath path, List<PathPoint> today)
    {
        _walkClockMs = 0;
        // -1 marks that no keyframe has been shown yet, so the first one adds no interval to
        // WalkTicks.
        _walkLastKeyMs = -1;
        _walkTicker.Reset();
        StepSound(stack.Id, today[0].X, today[0].Y, true, AttackStep(0, today.Count));
        var look = Looks.Stacks.FirstOrDefault(s => s.Id.Equals(stack.Id, StringComparison.OrdinalIgnoreCase));
        // A stack with no look gets no animation; Finish commits the move straight away.
        if (look is null) { Finish(); return; }
        Reload(stack.Id);
        _objects.ShowMoving(Scene.StackSprites(look, Facing(path.Points[0], today[0]), true), GameData.Content.Gfx, GameData.GfxRoot);
        // Shows the first keyframe at once instead of waiting for the next frame callback.
        StepWalk(0);
    }

    /// <summary>Ведёт отряд к клетке рядом с (x, y) — последней перед ней на пути.</summary>
    public bool WalkBeside(string stackId, int x, int y)
    {
        // Refuses while a walk runs or when the stack is unknown.
        if (Walking || !Map.Stacks.TryGetValue(stackId, out var stack)) return false;
        var full = Session.PathTo(stack, x, y, Options(stack));
        // The path needs at least three points and must end exactly on (x, y). Dropping that last
        // point leaves the stack beside the cell.
        if (full.Points.Count < 3 || full.Points[^1].X != x || full.Points[^1].Y != y) return false;
        var steps = new List<PathPoint>();
        steps.AddRange(full.Points.Take(full.Points.Count - 1));
        // Reachable is capped at the last index of the shortened list: five points give four steps
        // and at most index 3.
        var path = new StackPath(steps, Math.Min(full.Reachable, full.Points.Count - 2))
        {
            CutAt = full.CutAt,
        };
        _selected = stack.Id;
        _target = null;
        Move(stack, path);
        return Walking;
    }

    /// <summary>
    /// Returns null when there is no attacking target; otherwise true only on the final step, so
    /// StepSound can tell that step apart.
    /// </summary>
    private bool? AttackStep(int step, int count)
    {
        if (_attackTarget is { } target && Attacks(target)) return step == count - 1;
        return null;
    }

    /// <summary>Цели, на которые клик атакует, а не командует при следовании по дороге.</summary>
    private bool Attacks(string target)
        => Map.Stacks.ContainsKey(target)
           || Map.Sites.Any(s => s.Id.Equals(target, StringComparison.OrdinalIgnoreCase)
                                 && s.Kind is SiteKind.Capital or SiteKind.Village
                                 && !Owned(s.Owner));

    public bool StackSmooth
    {
        get => _stackSmooth;
        // Both the player and AI walk tickers follow the smooth setting.
        set { _stackSmooth = value; _walkTicker.Group = _aiWalkTicker.Group = AnimClock.StackWalk(value); }
    }

    /// <summary>
    /// These counters are never reset here, so they keep adding up across walks; Finish subtracts
    /// _walkAnim.Epoch to get this walk's frames.
    /// </summary>
    public (int Ok, int Total) WalkFog { get; private set; }
    public (int Total, int OnScreen) WalkFrames { get; private set; }
    public (int Lower, double Sum, double Min) WalkTicks { get; private set; }

    /// <summary>
    /// Keyframes are pixel offsets from the origin of the from cell toward the to cell, spaced by
    /// speed and smoothing.
    /// </summary>
    private IReadOnlyList<(int X, int Y)> StepFrames((int, int) from, (int, int) to, float speed)
    {
        var (ax, ay) = GroundGeometry.CellOrigin(from.Item1, from.Item2);
        var (bx, by) = GroundGeometry.CellOrigin(to.Item1, to.Item2);
        return StackWalk.Keyframes(bx - ax, by - ay, StackWalk.PixelsPerKeyframe(speed, StackSmooth));
    }
    private void FollowStack((int X, int Y) cell, Vector2 offset)
    {
        var (x, y) = GroundGeometry.CellOrigin(cell.X, cell.Y);
        // Adding (32, 16) aims at the cell centre; Clamp keeps the camera within bounds.
        _camera.Position = Clamp(new Vector2(x + 32, y + 16) + offset);
    }

    private void StepWalk(double delta)
    {
        var w = _walk;
        // Walking pauses entirely while the camera scrolls or fog is changing.
        if (w is null || Scrolling || FogChanging) return;
        var from = w.Step == 0 ? (w.Path.Points[0].X, w.Path.Points[0].Y)
            : (w.Today[w.Step - 1].X, w.Today[w.Step - 1].Y);
        var to = (w.Today[w.Step].X, w.Today[w.Step].Y);
        var frames = StepFrames(from, to, WalkSpeed);
        int shown = w.Shown + 1;
        _walkClockMs += delta * 1000;
        // Shown of -1 means this step has no frame on screen yet; that first frame skips the
        // ticker, and later frames wait for it.
        if (w.Shown >= 0)
        {
            if (!_walkTicker.Advance(delta * 1000)) return;
        }
        // Once every frame of the step is shown, the last step ends the walk. Otherwise Step
        // advances, the sprite turns to face the next cell, the offset resets, and the recursive
        // call shows the next step's first frame in the same tick.
        if (shown >= frames.Count)
        {
            if (w.Step + 1 >= w.Today.Count) { Finish(); return; }
            var next = w.Today[w.Step + 1];
            _walk = w with { Step = w.Step + 1, Shown = -1 };
            StepSound(w.Stack.Id, next.X, next.Y, false, AttackStep(w.Step + 1, w.Today.Count));
            var lookNow = Looks.Stacks.FirstOrDefault(s => s.Id.Equals(w.Stack.Id, StringComparison.OrdinalIgnoreCase));
            if (lookNow is not null)
                _objects.ShowMoving(Scene.StackSprites(lookNow with { X = to.X, Y = to.Y },
                    Facing(w.Today[w.Step], next), true), GameData.Content.Gfx, GameData.GfxRoot);
            _objects.MoveOffset(Vector2.Zero);
            StepWalk(0);
            return;
        }
        _walk = w with { Shown = shown };
        // Each step's first frame restarts the ticker and uncovers fog from the destination cell
        // as the stack sets off.
        if (shown == 0)
        {
            _walkTicker.Reset();
            RevealStep(w.Stack.Id, to);
        }
        var offset = new Vector2(frames[shown].X, frames[shown].Y);
        _objects.MoveOffset(offset);
        FollowStack(from, offset);
        var (sx, sy) = GroundGeometry.CellOrigin(from.X, from.Y);
        // Counts frames where the camera matches the follow position for the current moving
        // offset.
        bool parked = _camera.Position == Clamp(new Vector2(sx + 32, sy + 16) + _objects.MovingOffset);
        WalkFrames = (WalkFrames.Total + 1, WalkFrames.OnScreen + (parked ? 1 : 0));
        // The first keyframe has no earlier one to measure from. Min is seeded from MaxValue while
        // no interval has been counted.
        if (_walkLastKeyMs >= 0)
            WalkTicks = (WalkTicks.Lower + 1, WalkTicks.Sum + _walkClockMs - _walkLastKeyMs,
                Math.Min(WalkTicks.Lower == 0 ? double.MaxValue : WalkTicks.Min, _walkClockMs - _walkLastKeyMs));
        _walkLastKeyMs = _walkClockMs;
    }

    private void RevealStep(string stackId, (int X, int Y) to)
    {
        // Fog is revealed only when a viewer exists; success redraws the ground and reloads the
        // stack.
        bool ok = Viewer is not null && Session.RevealFrom(stackId, to.X, to.Y);
        WalkFog = (WalkFog.Ok + (ok ? 1 : 0), WalkFog.Total + 1);
        if (!ok) return;
        RefreshGround();
        Reload(stackId);
    }

    private void Finish()
    {
        var w = _walk;
        if (w is null) return;
        var to = w.Today[^1];
        // The from cell is used only for facing; with one step it is the path's start point.
        var from = w.Today.Count > 1 ? w.Today[^2] : w.Path.Points[0];
        // Clearing _walk first makes any later StepWalk call return at once.
        _walk = null;
        StepsDone();
        _objects.ShowMoving([], GameData.Content.Gfx, GameData.GfxRoot);
        _objects.MoveOffset(Vector2.Zero);
        CenterOn((to.X, to.Y));
        PortProbe.Av?.MapAnim("end", "CMidAnim2Unit", to.X, to.Y, w.Stack.Id, (long)(Time.GetTicksMsec() - _walkAnim.Start),
            WalkFrames.Total - _walkAnim.Epoch, group: _walkTicker.Group == AnimGroup.Slow ? 1 : 0);
        // Messages are taken before the move so SelectionAfterWalk can compare them with what the
        // move adds.
        var before = Session.State.Messages;
        // The planner's charge wins; otherwise Spent reads the cost at the last walked point.
        Session.MoveStack(w.Stack.Id, to.X, to.Y, Facing(from, to), w.Charge ?? Spent(w.Path, w.Today.Count), w.Fired, w.Today);
        GD.Print($"walked {w.Stack.Id} в=({to.X},{to.Y}) событий={w.Fired.Count} туман_по_шагам={WalkFog.Ok}/{WalkFog.Total} "
                 + $"кадров={WalkFrames.Total} вид_на_отряде={WalkFrames.OnScreen} "
                 + $"кадр_мс={(WalkTicks.Lower == 0 ? 0 : WalkTicks.Sum / WalkTicks.Lower).ToString("0.#", CultureInfo.InvariantCulture)} "
                 + $"кадр_мин_мс={(WalkTicks.Lower == 0 ? 0 : WalkTicks.Min).ToString("0.#", CultureInfo.InvariantCulture)} "
                 + $"группа={_walkTicker.PeriodMs}");
        Session.LeftFort(w.Stack.Id);
        SelectionAfterWalk(before);
        HintEventFog(w.Fired); PlayFogChanges(false);
        RefreshGround();
        Reload(null);
        Marks();
        Changed?.Invoke();
        _routes.Walked(w.Stack.Id, w.Path, w.Today.Count, w.Target);
        Attack(w.Stack.Id);
        if (!Session.InBattle) RestoreShownPath();
    }

    /// <summary>Израсходованные мощности при пересчёте ходового запаса.</summary>
    private static int Spent(StackPath path, int steps)
        => path.Points[Math.Clamp(steps, 0, path.Points.Count - 1)].Cost;

    private void Attack(string stackId)
    {
        // The target is used once and cleared before any early return.
        if (_attackTarget is not { } target) return;
        _attackTarget = null;
        if (!Map.Stacks.ContainsKey(stackId) || Session.EventBattleWaiting) return;
        // Breaking a rod returns a refusal text, or null when it succeeds.
        if (Map.Rods.ContainsKey(target))
        {
            var refused = Session.BreakRod(stackId, target);
            GD.Print($"rodbreak {stackId} {target} {refused?.Replace(' ', '_') ?? "снесён"}");
            Reload(null); Marks(); Changed?.Invoke();
            return;
        }
        bool atSite = !Map.Stacks.ContainsKey(target);
        // A thief action applies only to non-bag targets, a noble stack, and when at least one
        // thief action is available.
        bool thief = !IsBag(target) && IsNoble(stackId)
                     && Session.ThiefActions(stackId, AiTactics.ThiefTargetOf(Session, target)).Count > 0;
        if (atSite && Map.Sites.FirstOrDefault(s => s.Id.Equals(target, StringComparison.OrdinalIgnoreCase)) is { } tradeSite
            && Trading(tradeSite.Kind))
        {
            // When the noble animation plays at the entrance, entering waits in _pendingAttack.
            if (thief && PathFinder.EntranceOf(Map, tradeSite.Id) is { } thiefCell && PlayNoble(stackId, thiefCell.X, thiefCell.Y, EffectSpeed))
            {
                _pendingAttack = (stackId, tradeSite.Id, true);
                return;
            }
            string? tradeRefused = Session.Enter(stackId, tradeSite.Id).Refused;
            if (tradeRefused is not null)
            {
                GD.Print($"visit {tradeSite.Id} {tradeRefused}");
                return;
            }
            Changed?.Invoke();
            SiteVisited?.Invoke(stackId, tradeSite.Id);
            return;
        }
        // Owned or undefended sites are entered directly. A rebelling-city refusal opens the fort,
        // and a plain entry without capture raises Entered.
        if (atSite && (Owned(SiteOwner(target)) || MapBattle.DefenderOf(Map, target) == null))
        {
            var report = Session.Enter(stackId, target);
            GD.Print($"visit {target} {report.Refused ?? (report.Captured ? "захват" : report.Entered ? "вход" : "добыча")}");
            if (report.Refused == "город бунтует") FortOpened?.Invoke(target);
            if (report.Refused is null && !IsBag(target))
                VisitSound(report.Entered && !report.Captured, false);
            RefreshGround();
            Reload(null);
            Marks();
            Changed?.Invoke();
            if (report.Entered && !report.Captured) Entered?.Invoke(target);
            return;
        }
        (int X, int Y) host = Map.Stacks.TryGetValue(target, out var opponent)
            ? (opponent.X, opponent.Y)
            : PathFinder.EntranceOf(Map, target) ?? (Map.Stacks[stackId].X, Map.Stacks[stackId].Y);
        // The effect plays at the opponent's cell, else at the site entrance, else at the
        // attacker's own cell. When an animation starts, the attack waits in _pendingAttack;
        // otherwise it is requested at once.
        if (thief ? PlayNoble(stackId, host.X, host.Y, EffectSpeed)
                  : PlayBattleStart(host.X, host.Y, EffectSpeed))
            _pendingAttack = (stackId, target, false);
        else AttackRequested?.Invoke(stackId, target);
    }

    /// <summary>
    /// Lets outside code set a target and resolve it immediately, with the same checks as after a
    /// walk.
    /// </summary>
    public void ArriveAt(string stackId, string target)
    {
        _attackTarget = target;
        Attack(stackId);
    }

    /// <summary>
    /// Returns the first of the player's own capitals or villages planned at the cell, or null.
    /// </summary>
    private string? OwnFortAt(int x, int y)
        => Map.Plan.TryGetValue((x, y), out var ids)
            ? ids.Select(id => Map.Sites.FirstOrDefault(s => s.Id.Equals(id, StringComparison.OrdinalIgnoreCase)))
                 .FirstOrDefault(s => s is { Kind: SiteKind.Capital or SiteKind.Village }
                                      && Owned(s.Owner))?.Id
            : null;
    /// <summary>
    /// An unknown site gives an empty owner.
    /// </summary>
    private string SiteOwner(string siteId)
        => Map.Sites.FirstOrDefault(s => s.Id.Equals(siteId, StringComparison.OrdinalIgnoreCase))?.Owner ?? "";

    /// <summary>
    /// Priority order: a hostile stack standing outside any site, then a rod the selected stack can
    /// break, then sites in plan order. Those sites are an uncollected bag, an unowned or
    /// ungarrisoned capital or village, an unlooted ruin, or a trading site. Sites other than bags
    /// return their entrance cell.
    /// </summary>
    private (string Id, (int X, int Y) Cell)? TargetAt(int x, int y)
    {
        if (StackAt(x, y) is { } stack && !Owned(stack) && stack.Inside.Length == 0)
            return (stack.Id, (stack.X, stack.Y));
        if (_selected is { } selected && Session.BreakableRodAt(selected, x, y) is { } rod)
            return (rod.Id, (rod.X, rod.Y));
        if (!Map.Plan.TryGetValue((x, y), out var ids)) return null;
        foreach (var id in ids)
        {
            if (Map.Sites.FirstOrDefault(s => s.Id.Equals(id, StringComparison.OrdinalIgnoreCase)) is not { } site) continue;
            if (site.Kind == SiteKind.Bag && !site.Gone) return (site.Id, (site.X, site.Y));
            bool free = site.Kind switch
            {
                SiteKind.Capital or SiteKind.Village => !Owned(site.Owner) || site.StackId.Length == 0,
                SiteKind.Ruin => site.LooterId.Length == 0,
                _ when Trading(site.Kind) => true,
                _ => false,
            };
            if (free && PathFinder.EntranceOf(Map, site.Id) is { } cell) return (site.Id, cell);
        }
        return null;
    }
    private bool IsBag(string id)
        => Map.Sites.Any(s => s.Kind == SiteKind.Bag && s.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
    private string? BagIdAt(int x, int y)
        => Map.Sites.FirstOrDefault(s => s.Kind == SiteKind.Bag && !s.Gone && s.X == x && s.Y == y)?.Id;
    /// <summary>
    /// True when the cells are within one step, diagonals and the same cell included.
    /// </summary>
    private static bool Near(PathPoint end, (int X, int Y) cell)
        => Math.Abs(end.X - cell.X) <= 1 && Math.Abs(end.Y - cell.Y) <= 1;

    private static int Facing(PathPoint from, PathPoint to) => PathFinder.Facing(from, to);
}
