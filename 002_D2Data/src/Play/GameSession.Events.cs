/*
 * Runs scenario events for a game session and applies their effects to the session state.
 * RunEventsLoop repeatedly asks ScenarioEvents.Next for firings and fires each one. Stacks removed
 * by an effect are collected in _triggered and re-checked before the next round. RunMoveEvents
 * does the same after a stack acts, and records the mover in _moveCheck so that MoveCheckOf can
 * hand later checks the same executed set. Effects change State by replacing records (State with
 * …), popups queue per-player messages that TakeMessages drains, and first-turn firings with no
 * watchers are buffered for TakeUnwatchedFirings.
 */
using System.Linq;
using System.Runtime.CompilerServices;

using D2.Data.Map;
using D2.Rules.Battle;
using D2.Rules.Map;
using D2.Rules.Rng;

namespace D2.Data.Play;

public sealed partial class GameSession
{
    /// <summary>
    /// Hands back the buffered firings and empties the buffer, so each firing is returned by at
    /// most one call.
    /// </summary>
    public IReadOnlyList<EventFiring> TakeUnwatchedFirings()
    {
        List<EventFiring> fired = [.. _unwatched];
        _unwatched.Clear();
        return fired;
    }

    /// <summary>
    /// Loops until ScenarioEvents.Next finds nothing more to run, or until an effect sets _stop. It
    /// returns "eventId playerId" for each event fired, including those from nested Check calls.
    /// </summary>
    List<string> RunEventsLoop(string turnPlayer, string triggererId, List<string> report,
        HashSet<string> executed, EventRules rules)
    {
        List<string> names = [];
        while (true)
        {
            IReadOnlyList<EventFiring> executable = ScenarioEvents.Next(State.Events,
                State.EventProgress, Map, rules, turnPlayer, triggererId, Rng, executed);
            if (executable.Count == 0)
                break;
            // _stop and the triggerer's start cell are reset for each round. MoveBeside effects in
            // the round reuse the cell cached here, so they keep it even if the triggerer moves or
            // is removed mid-round.
            _stop = false;
            _triggererCell = Map.Stacks.TryGetValue(triggererId, out MapStack? triggerer)
                ? PathFinder.Start(Map, triggerer) : null;
            foreach (EventFiring firing in executable)
            {
                names.Add($"{firing.Event.Id} {firing.PlayerId}");
                Fire(firing, rules, report);
            }
            // The removed-stack ids are snapshotted and cleared before the stop check, so a
            // stopped round drops them instead of leaking them into a later run.
            List<string> triggered = [.. _triggered];
            _triggered.Clear();
            if (_stop)
                break;
            // _playing is blanked while the removed stacks are checked, so GiveItem cannot fall
            // back to the current mover; the finally restores it even if Check throws.
            string playing = _playing;
            _playing = "";
            try
            {
                foreach (string id in triggered)
                    names.AddRange(Check("", Map.Stacks.ContainsKey(id) ? id : "", report, null));
            }
            finally
            {
                _playing = playing;
            }
        }
        return names;
    }

    void Fire(EventFiring firing, EventRules rules, List<string>? report)
    {
        report?.Add($"событие {firing.Event.Id} {firing.PlayerId}");
        // The event disables itself before its effects run. This way an EnableEvent effect inside
        // the same event can turn it back on.
        if (firing.DisablesItself)
            Progress(State.EventProgress.Enable(firing.Event.Id, false));
        // Every effect is attempted even after one fails; each failure only adds a report line.
        for (int i = 0; i < firing.Event.Effects.Count; i++)
            if (!ApplyEffect(firing, i, rules) && report is not null)
                report.Add($"событие {firing.Event.Id}: эффект {firing.Event.Effects[i].Name} не перенесён");
        Observer?.EventFired(firing);
        // Only first-turn firings are kept, only while no watcher is attached, and at most
        // MaxUnwatched of them.
        if (_watchers.Count == 0 && Map.Turn == 1 && _unwatched.Count < MaxUnwatched)
            _unwatched.Add(firing);
    }

    internal void RunMoveEvents(string stackId, HashSet<string>? executed = null)
    {
        // Pending removals and the stop flag are taken over and cleared first. If a stop was
        // pending, the call returns at once and those removals are discarded.
        List<string> earlier = [.. _triggered];
        bool stopped = _stop;
        _triggered.Clear();
        _stop = false;
        if (stopped)
            return;
        _playing = stackId;
        try
        {
            if (Map.Stacks.TryGetValue(stackId, out MapStack? mover))
            {
                // When the caller passes no set, a fresh case-insensitive one is used, so event
                // ids differing only in case count as executed once.
                executed ??= new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                _moveCheck = (stackId, Map.Turn, mover.X, mover.Y, executed);
                // _moveCheck is set before the events run, so MoveCheckOf can match the mover
                // while they run. It is not cleared here; RunActionEvents clears it afterwards.
                RunEvents("", stackId, null, executed);
            }
            // Stacks removed before this call get their own event checks after the mover's.
            foreach (string id in earlier)
                RunEvents("", Map.Stacks.ContainsKey(id) ? id : "", null);
        }
        finally
        {
            _playing = "";
        }
    }

    void RunActionEvents(string stackId)
    {
        // Without a Book, no action events run.
        if (Book is null)
            return;
        RunMoveEvents(stackId);
        // _moveCheck is cleared so later calls of MoveCheckOf no longer match this action's stack.
        _moveCheck = null;
    }

    public bool RequestPaperdoll(string stackId)
    {
        // Returns false for an unknown stack id and true after running its action events.
        ArgumentNullException.ThrowIfNull(stackId);
        if (!Map.Stacks.ContainsKey(stackId))
            return false;
        RunActionEvents(stackId);
        return true;
    }

    (int X, int Y)? TriggererCell(MapStack? triggerer)
    {
        // The cell cached for the current round wins. Outside a round, it falls back to the
        // triggerer's current start cell.
        return _triggererCell ?? (triggerer is null ? null : PathFinder.Start(Map, triggerer));
    }

    internal HashSet<string>? MoveCheckOf(MapStack stack)
    {
        // The executed set is returned only while the stack is the recorded mover on the same turn
        // and at the same X and Y. If the stack moves or the turn ends, the result is null.
        return _moveCheck is var (mover, turn, x, y, fired)
            && mover.Equals(stack.Id, StringComparison.OrdinalIgnoreCase)
            && turn == Map.Turn && x == stack.X && y == stack.Y
            ? fired : null;
    }

    public IReadOnlyList<EventMessage> TakeMessages(string playerId)
    {
        // Player ids match case-insensitively. State is only replaced when some message matched.
        List<EventMessage> matched = State.Messages.Where(m =>
            m.PlayerId.Equals(playerId, StringComparison.OrdinalIgnoreCase)).ToList();
        if (matched.Count > 0)
        {
            State = State with
            {
                Messages = [.. State.Messages.Except(matched)]
            };
        }
        return matched;
    }

    /// <summary>
    /// An empty triggerer id or a stack no longer on the map both give null.
    /// </summary>
    MapStack? TriggererOf(EventFiring firing) =>
        firing.TriggererId.Length > 0 ? Map.Stacks.GetValueOrDefault(firing.TriggererId) : null;

    void Progress(EventProgress progress)
    {
        State = State with { EventProgress = progress };
    }

    /// true -- эффект перенесён.
    bool ApplyEffect(EventFiring firing, int index, EventRules rules)
    {
        EventEffect effect = firing.Event.Effects[index];
        if (effect is PopupEffect popup)
        {
            (string name, string summary, bool hasSummary) = popup.Flag
                ? PopupLeader(firing.TriggererId) : ("", "", false);
            foreach (string playerId in ScenarioEvents.PopupRecipients(
                popup, firing.Event, firing.PlayerId, Map, rules))
            {
                // Every recipient gets a progress log entry, AI players included, before the
                // checks below filter who receives a message.
                Progress(State.EventProgress.Logged(playerId, Map.Turn, firing.Event.Id, index));
                if (!State.Info.Humans.Contains(playerId, StringComparer.OrdinalIgnoreCase))
                    continue;
                // In hotseat play, only the active human receives the popup.
                if (Hotseat && !playerId.Equals(ActiveHuman, StringComparison.OrdinalIgnoreCase))
                    continue;
                State = State with
                {
                    Messages =
                    [
                        .. State.Messages,
                        new EventMessage(playerId, Map.Turn, firing.Event.Id,
                            popup, name, summary, hasSummary)
                    ]
                };
                // The sight carries -1, -1 because a popup has no map cell.
                Observer?.Happened(new TurnSight(
                    TurnSightKind.EventPopup, playerId, -1, -1, firing.Event.Id));
            }
            return true;
        }
        switch (effect)
        {
            case EnableEventEffect x:
                Progress(State.EventProgress.Enable(x.EventId, x.Enable));
                return true;
            case ModifyVariableEffect x:
                Progress(State.EventProgress.Modify(x));
                return true;
            case ChangeObjectiveEffect x:
                Progress(State.EventProgress with { Objective = x.Text });
                return true;
            case WinEffect x:
                // Example: a WinEffect with Win true and PlayerId "p1" ends the game for "p1".
                // With Win false or an empty PlayerId, "-" is passed instead.
                Win(x.Win && x.PlayerId.Length > 0 ? x.PlayerId : "-");
                return true;
            case ChangeOrderEffect x:
                ChangeOrders(x);
                return true;
            case RemoveStackEffect x:
                foreach (MapStack stack in Targets(x.StackId, x.FirstOnly))
                {
                    // Event removals credit the first neutral player, or "" if there is none. Each
                    // id goes to _triggered so the loop re-checks events for it.
                    RemoveStack(stack.Id, Neutral());
                    _triggered.Add(stack.Id);
                }
                return true;
            case GiveSpellEffect x:
                GiveSpell(firing.PlayerId, x.SpellId, firing.Event.Id);
                return true;
            case CreateStackEffect x:
                return CreateStack(x);
            case CastSpellOnTriggererEffect x:
            {
                MapStack? caster = TriggererOf(firing);
                // A missing triggerer counts as carried over and is not reported as a failure; the
                // same holds for a missing zone below.
                return caster is null
                    || CastByEvent(x.SpellId, x.PlayerId, caster.X, caster.Y, caster, true);
            }
            case CastSpellAtEffect x:
            {
                EventZone? zone = State.Events.Zones.GetValueOrDefault(x.LocationId);
                return zone is null
                    || CastByEvent(x.SpellId, x.PlayerId, zone.X, zone.Y, TriggererOf(firing), false);
            }
            case RemoveLandmarkEffect x:
                return RemoveLandmark(x);
            case ChangeLandmarkEffect x:
                return ChangeLandmark(x);
            case UnfogEffect x:
                return Unfog(x);
            case ChangeOwnerEffect x:
                return ChangeOwner(x, TriggererOf(firing));
            case RemoveMountainsEffect x:
                return RemoveMountains(x, firing.PlayerId);
            case MoveStackEffect x:
            {
                // Flag moves the triggering stack; otherwise the first target by id moves. No
                // mover or an unknown zone counts as carried over.
                string moverId = x.Flag ? firing.TriggererId : Targets(x.StackId, true).FirstOrDefault()?.Id ?? "";
                return moverId.Length == 0
                    || State.Events.Zones.GetValueOrDefault(x.LocationId) is not { } target
                    || MoveByEvent(moverId, target.X, target.Y, false);
            }
            case MoveBesideEffect x:
            {
                MapStack? arriving = TriggererOf(firing);
                MapStack? mover = Targets(x.StackId, true).FirstOrDefault();
                return arriving is null || mover is null
                    || TriggererCell(arriving) is not var (zoneX, zoneY)
                    || MoveByEvent(mover.Id, zoneX, zoneY, true);
            }
            case GiveItemEffect x:
                // The item goes to the triggerer or, failing that, the stack whose move is
                // running.
                return GiveItem(x, firing.PlayerId,
                    TriggererOf(firing) ?? Map.Stacks.GetValueOrDefault(_playing), firing.Event.Id);
            case DestroyItemEffect x:
                return DestroyItem(x, TriggererOf(firing));
            case BattleEffect x:
                return BattleByEvent(x, TriggererOf(firing));
            case ChangeTerrainEffect x:
                return ChangeTerrain(x);
            case DiplomacyEffect x:
                return DiplomacyByEvent(x);
            case AllyEffect x:
                return AllyByEvent(x);
            // Effect kinds not handled here return false, so Fire reports them as not carried
            // over.
            default:
                return false;
        }
    }

    /// Отряды цели: отряд по идентификатору или группа шаблона
    /// с упорядочиванием по идентификатору.
    IReadOnlyList<MapStack> Targets(string id, bool firstOnly)
    {
        // An id of at least six characters with "KC" at positions 4 and 5 is looked up as one
        // stack. Example: "abcdKC01" is a direct lookup, while a shorter id or any other pair is
        // matched against TemplateId.
        if (id.Length >= 6 && id.AsSpan(4, 2).Equals("KC".AsSpan(), StringComparison.OrdinalIgnoreCase))
            return Map.Stacks.TryGetValue(id, out MapStack? direct) ? [direct] : [];
        List<MapStack> group = Map.Stacks.Values.Where(x =>
            x.TemplateId.Equals(id, StringComparison.OrdinalIgnoreCase))
            .OrderBy(x => x.Id, StringComparer.OrdinalIgnoreCase).ToList();
        // Sorting by id makes firstOnly pick the same stack on every run.
        return firstOnly ? group.Take(1).ToList() : group;
    }

    void ChangeOrders(ChangeOrderEffect effect)
    {
        Dictionary<string, MapStack> stacks = Map.Stacks.ToDictionary(
            pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase);
        foreach (MapStack stack in Targets(effect.StackId, effect.FirstOnly))
        {
            int order = effect.Order;
            // A target equal to NoPlayer means no target.
            string target = effect.TargetId.Equals(NoPlayer, StringComparison.OrdinalIgnoreCase)
                ? "" : effect.TargetId;
            // Neutral-owned stacks cannot defend; they stand instead. Neutral-subrace stacks given
            // an attack or berserk order stand with no target.
            if (order == (int)StackOrder.DefendStack && IsNeutral(stack.Owner))
                order = (int)StackOrder.Stand;
            if (NeutralSubrace(stack) && order is (int)StackOrder.AttackStack or (int)StackOrder.Bezerk)
            {
                order = (int)StackOrder.Stand;
                target = "";
            }
            // Orders that OrderAllowed rejects leave the stack unchanged rather than failing the
            // effect.
            if (!OrderAllowed(stack, (StackOrder)order, target, Map))
                continue;
            stacks[stack.Id] = stack with { Order = order, OrderTarget = target };
        }
        // The changed stacks are folded into a new map through Retold, and the existing stack
        // looks are passed on unchanged.
        State = State with
        {
            Looks = Retold(Looks, With(Map, stacks), Looks.Stacks)
        };
    }

    /// <summary>
    /// False when the player or its race is unknown.
    /// </summary>
    bool IsNeutral(string playerId) =>
        Map.Players.TryGetValue(playerId, out MapPlayer? player)
        && Book.Economy.Races.TryGetValue(player.RaceId, out RaceInfo? race)
        && race.RaceType == NeutralRaceType;

    string Neutral() => Map.Players.Values.FirstOrDefault(p => IsNeutral(p.Id))?.Id ?? "";

    internal void RemoveStack(string stackId, string killer, string killerGroup = "")
    {
        // Loot runs before the existence check, so it happens even for an id already off the map.
        // A non-empty killerGroup also sets its flag.
        LootNow(stackId, killerGroup, killerGroup.Length > 0);
        if (!Map.Stacks.TryGetValue(stackId, out MapStack? stack))
            return;
        Dictionary<string, MapStack> stacks = Map.Stacks.Where(p =>
            !p.Key.Equals(stackId, StringComparison.OrdinalIgnoreCase))
            .ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        // The stack's units go with it. Sites that held it keep no stack, and its plan entries are
        // dropped.
        Dictionary<string, MapUnit> units = Map.Units.Where(u =>
            !stack.UnitIds.Contains(u.Key, StringComparer.OrdinalIgnoreCase))
            .ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        List<MapSite> sites = Map.Sites.Select(s =>
            s.StackId.Equals(stackId, StringComparison.OrdinalIgnoreCase)
                ? s with { StackId = "" } : s).ToList();
        MapState state = With(
            Map, stacks, units,
            plan: PlanWithout(Map, stackId),
            sites: sites);
        // The removal is recorded with the killer and the template id. Stack looks lose this
        // stack, and fort looks are rebuilt from the new state.
        state = WithDestroyed(state, state.Destroyed!.Append(
                new DestroyedStack(stack.Id, killer, stack.TemplateId)).ToArray());
        State = State with
        {
            Looks = Retold(Looks, state, [.. Looks.Stacks.Where(s =>
                !s.Id.Equals(stackId, StringComparison.OrdinalIgnoreCase))]) with
            {
                Forts = FortLooks(Looks.Forts, state)
            }
        };
    }

    static IReadOnlyDictionary<string, MapStack> ReleasedHelpers(
        IReadOnlyDictionary<string, MapStack> stacks, IReadOnlyList<string> killed)
    {
        // A stack whose order targets a killed stack goes back to the normal order with no target;
        // one whose AI order does keeps that order with no target, so it is dealt again. When
        // nothing matches, the same dictionary is returned uncopied.
        bool Aims(string target) => target.Length > 0 && killed.Any(k => Same(k, target));
        // An empty target never counts as aiming, so stacks without targets are never rewritten.
        if (killed.Count == 0 || !stacks.Values.Any(h => Aims(h.OrderTarget) || Aims(h.AiOrderTarget)))
            return stacks;
        // When both targets aim at a killed stack, the order resets to Normal and both targets are
        // cleared.
        return stacks.ToDictionary(p => p.Key, p => p.Value switch
        {
            var h when Aims(h.OrderTarget) && Aims(h.AiOrderTarget) => h with
            {
                Order = (int)StackOrder.Normal, OrderTarget = "", AiOrderTarget = "",
            },
            var h when Aims(h.OrderTarget) => h with { Order = (int)StackOrder.Normal, OrderTarget = "" },
            var h when Aims(h.AiOrderTarget) => h with { AiOrderTarget = "" },
            var h => h,
        }, StringComparer.OrdinalIgnoreCase);
    }
}
