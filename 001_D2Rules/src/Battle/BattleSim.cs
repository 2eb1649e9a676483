/*
 * Runs a battle between two groups, round by round. BeginRound sets state.Round, removes dead
 * summons, clears wait flags and rebuilds the turn queue. Run then walks that queue: BeginTurn
 * applies damage over time, long effects, disables and pending retreats, Perform carries out an AI
 * or player action, and EndTurn resets short boosts. Before round 1, a round 0 gives untransformed
 * doppelgangers their turns. Once a winner exists, one extra round lets the winners' healers act
 * and the next round sets Finished. Results build up in Log, Choices, DotLog and AllyLog and in
 * the lists on state; AfterBattle tidies items and transforms when the battle is over.
 */
using D2.Rules.Magic;
using D2.Rules.Rng;
using D2.Rules.Units;

namespace D2.Rules.Battle;

/// <summary>
/// Battle turn engine: rounds, turns, actions and after-battle cleanup.
/// </summary>
public sealed class BattleSim(BattleState state, IRng rng, RulesConstants constants)
{
    public const int FirstRoundQueueBuilds = 2;

    /// <summary>
    /// InsertExtraTurns trims the queue so that at most this many entries remain from the current
    /// turn's index onward, the current turn included.
    /// </summary>
    public const int TurnsOrderCapacity = 13;

    public string? Winner
    {
        get
        {
            // Winner is null while both sides still have a unit on the field; otherwise it is the
            // group of the side that remains. When neither side has a unit on the field, attackers
            // is false and the defender group is returned.
            bool attackers = state.Units.Any(u => u.Attacker && u.OnField);
            bool defenders = state.Units.Any(u => !u.Attacker && u.OnField);
            return attackers && defenders
                ? null
                : attackers ? state.AttackerGroup : state.DefenderGroup;
        }
    }

    public bool Finished { get; private set; }

    public List<TurnRecord> Log { get; } = [];

    public List<ChoiceNote> Choices { get; } = [];

    public List<DotTick> DotLog { get; } = [];

    public List<AllyNote> AllyLog { get; } = [];

    /// <summary>
    /// The current round's turn order. BeginRound replaces it, AfterBattleQueue filters it to
    /// healers, and Wait appends to it while the round is being played.
    /// </summary>
    private List<BattleUnit> _queue = [];

    /// <summary>
    /// Zero until a winner first appears; it then holds that round, and the next BeginRound that
    /// still sees a winner sets Finished.
    /// </summary>
    private int _afterBattleRound;

    private const int SureHitMinTargets = 4;

    private const int SureHitLastRoundForStun = 40;

    // records each dot's tick against the unit's running hp, stopping at 0
    private void NoteDots(BattleUnit unit)
    {
        // Works on a copy of hp, so the unit is not changed here; Attacks.TickDots applies the
        // real damage later. For example, hp 10 with dots of 6 and 8 logs remaining hp 4 and then
        // 0, and any further dot is not logged.
        int hp = unit.Hp;
        foreach (var dot in unit.Dots.OrderBy(d => d.Class))
        {
            if (hp <= 0)
            {
                break;
            }

            hp = Math.Max(0, hp - dot.Damage);
            DotLog.Add(new DotTick(state.Round, unit.Id, dot.Class, dot.Damage, hp));
        }
    }

    // each turn is one `TurnRecord` per target.
    // choose: a player's choice for the unit; null lets BattleAi decide.
    public IReadOnlyList<TurnRecord> Run(int maxRounds = 30, Func<BattleUnit, TurnChoice?>? choose = null)
    {
        // Rounds continue from the state's current round, so a state at round 0 plays rounds 1 to
        // 30 with the default maxRounds.
        int first = state.Round + 1;
        for (int round = first; round < first + maxRounds; round++)
        {
            BeginRound(round);
            if (round == 1)
            {
                // PreRound plays at state.Round 0, so once it ends the queue for round 1 is built
                // again for the real round 1.
                PreRound(choose);

                if (Finished)
                {
                    break;
                }

                BeginRound(round);
            }

            if (Finished)
            {
                break;
            }

            // This is the same list object as _queue, so units that Wait appends during the round
            // are reached because queue.Count is read on every pass.
            var queue = _queue;
            for (int i = 0; i < queue.Count; i++)
            {
                var unit = queue[i];
                // won records whether the battle was already decided before this turn. The loop
                // breaks only when a winner newly appears, so in the after-battle round the
                // winners' healers can still take their turns.
                bool won = Winner is not null;
                if (!unit.OnField || !BeginTurn(unit))
                {
                    // A failed BeginTurn can itself end the battle, for example when a dot kills
                    // the last unit on a side or an orphaned summon is removed.
                    if (Finished || (!won && Winner is not null))
                    {
                        break;
                    }

                    continue;
                }

                for (int k = 0; k < Attacks.AttacksPerTurn(unit); k++)
                {
                    var choice = choose is not null ? choose(unit) : null;
                    var acted = choice is null
                        ? Perform(round, unit)
                        : Perform(round, unit, choice);
                    // Perform returns false for defend, wait, retreat, items, summons and attacks
                    // that produced no records, so a unit with several attacks per turn stops
                    // after any of these.
                    if (!acted || Winner is not null)
                    {
                        break;
                    }
                }

                EndTurn(unit);
                // Extra turns are inserted at index i + 1, so they are played right after this
                // turn and before the rest of the queue.
                InsertExtraTurns(queue, i);
                if (!won && Winner is not null)
                {
                    break;
                }
            }

            if (Finished)
            {
                break;
            }
        }

        return Log;
    }

    // round 0: the pre-round turns played before round 1
    private void PreRound(Func<BattleUnit, TurnChoice?>? choose)
    {
        // Unlike Run, this loop breaks on any winner, because no winner can exist before round 0
        // begins.
        foreach (var unit in BeginPreRound())
        {
            if (!unit.OnField || !BeginTurn(unit))
            {
                if (Finished || Winner is not null)
                {
                    break;
                }

                continue;
            }

            for (int k = 0; k < Attacks.AttacksPerTurn(unit); k++)
            {
                var choice = choose is not null ? choose(unit) : null;
                var acted = choice is null
                    ? Perform(0, unit)
                    : Perform(0, unit, choice);
                if (!acted || Winner is not null)
                {
                    break;
                }
            }

            EndTurn(unit);
            if (Winner is not null)
            {
                break;
            }
        }
    }

    // round 0: untransformed doppelgangers on the field
    public IReadOnlyList<BattleUnit> BeginPreRound()
    {
        // Setting Round to 0 makes Wait refuse and tags every record made during these turns with
        // round 0.
        state.Round = 0;
        return [..
            from u in state.Units
            where u.OnField && u.Attack.Class == AttackClass.Doppelganger
                && !u.Transformed && !u.TransformedLong && !u.TransformedSelf
                && !u.TransformedDoppelganger && !u.LevelDrained
                // no copiable foe, no preround
                && BattleTargets.Possible(state, u, u.Attack).Count > 0
            select u];
    }

    private bool Perform(int round, BattleUnit unit)
    {
        var decision = Decide(unit);
        // Any AI action other than defend, retreat or item use is noted as an attack.
        Choices.Add(new ChoiceNote(round, unit.Id, decision.Action switch
        {
            AiAction.Defend => TurnChoiceKind.Defend,
            AiAction.Retreat => TurnChoiceKind.Retreat,
            AiAction.UseItem => TurnChoiceKind.UseItem,
            _ => TurnChoiceKind.Attack,
        }));
        switch (decision.Action)
        {
            case AiAction.Defend:
                Defend(unit);
                return false;
            case AiAction.Retreat:
                Retreat(unit);
                return false;
            case AiAction.UseItem:
                UseItem(unit, decision.ItemIndex, decision.Target!);
                return false;
            default:
                // A negative slot means no choice was made, so the slot from an earlier turn stays
                // in place.
                if (decision.SummonSlot >= 0)
                {
                    state.SummonSlot = decision.SummonSlot;
                }

                // an area attack picks its own targets
                return Act(round, unit, unit.Attack.Reach == AttackReach.All ? null : decision.Target).Count > 0;
        }
    }

    // a player's choice
    private bool Perform(int round, BattleUnit unit, TurnChoice choice)
    {
        // The summon slot below is stored whatever kind of choice this is.
        Choices.Add(new ChoiceNote(round, unit.Id, choice.Kind));
        if (choice.SummonSlot >= 0)
        {
            state.SummonSlot = choice.SummonSlot;
        }

        switch (choice.Kind)
        {
            case TurnChoiceKind.Defend:
                Defend(unit);
                return false;
            case TurnChoiceKind.Wait:
                Wait(unit);
                return false;
            case TurnChoiceKind.Retreat:
                Retreat(unit);
                return false;
            case TurnChoiceKind.UseItem:
                // With no target given, the item is used on the bearer itself.
                UseItem(unit, choice.ItemIndex, choice.Target ?? unit);
                return false;
            default:
                return Act(round, unit, unit.Attack.Reach == AttackReach.All ? null : choice.Target).Count > 0;
        }
    }

    public AiDecision Decide(BattleUnit unit) => BattleAi.Choose(state, unit, rng, constants);

    // a potion is drunk, any other item acts as its attack;
    // state.Rules resolves the item's ATTACK_ID - a missing one is a hard error
    public void UseItem(BattleUnit bearer, int index, BattleUnit target)
    {
        // Potions go to DrinkPotion; every other item has its attack looked up in state.Rules and
        // is applied through UseBattleItem.
        ArgumentNullException.ThrowIfNull(bearer);
        ArgumentNullException.ThrowIfNull(target);
        if (index < 0 || index >= bearer.BattleItems.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(index), index,
                $"у {bearer.Id} в боевых слотах {bearer.BattleItems.Count} предметов");
        }

        var item = bearer.BattleItems[index];
        if (item.IsPotion)
        {
            DrinkPotion(bearer, index, target);
            return;
        }

        var rules = state.Rules ?? throw new InvalidOperationException(
            $"предмет {item.Id}: справочника Gattacks в бою нет");
        if (!rules.Attacks.TryGetValue(item.AttackId, out var attack))
        {
            throw new InvalidDataException(
                $"предмет {item.Id}: ATTACK_ID \"{item.AttackId}\" в Gattacks не найден");
        }

        UseBattleItem(bearer, index, attack, target);
    }

    // extra turns are inserted right after the current turn; entries past
    // TurnsOrderCapacity from it are dropped
    public void InsertExtraTurns(List<BattleUnit> queue, int after)
    {
        // in the order of state.Units
        foreach (var unit in state.Units)
        {
            // The flag is cleared as it is taken, so each flagged unit is inserted only once per
            // call.
            if (!unit.ExtraTurn)
            {
                continue;
            }

            unit.ExtraTurn = false;
            // Every insert goes to after + 1, so a later unit in state.Units lands before the ones
            // inserted earlier: if A and then B are flagged, the queue reads current, B, A. When
            // after is the last index, the insert appends.
            queue.Insert(Math.Min(after + 1, queue.Count), unit);
            // Example: after = 2 and 16 entries leaves 14 beyond the limit of 13, so the last
            // entry is removed and 15 entries remain.
            while (queue.Count - after > TurnsOrderCapacity)
            {
                queue.RemoveAt(queue.Count - 1);
            }
        }
    }

    // wipe battle items, then undo transforms
    public void AfterBattle() => AfterBattle(state);

    /// <summary>
    /// Battle items are destroyed before TransformAttacks.AfterBattle runs.
    /// </summary>
    public static void AfterBattle(BattleState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        DestroyBattleItems(state);
        TransformAttacks.AfterBattle(state);
    }

    // items destroyed after battle are removed, then the applied marks cleared
    private static void DestroyBattleItems(BattleState state)
    {
        foreach (var unit in state.Units)
        {
            // The loop runs backwards so that RemoveAt shifts only entries already checked, and
            // the index passed to AppliedItems.Contains still refers to the slot that was used.
            for (int i = unit.BattleItems.Count - 1; i >= 0; i--)
            {
                if (unit.BattleItems[i].IsDestroyedAfterBattle(
                        unit.AppliedItems.Contains(i)))
                {
                    unit.BattleItems.RemoveAt(i);
                }
            }

            // The applied indices are cleared after the removals because the removals make them
            // stale.
            unit.AppliedItems.Clear();
        }
    }

    // an item acting as its attack
    public AttackOutcome UseBattleItem(BattleUnit bearer, int index, AttackType attack,
        BattleUnit target)
    {
        ArgumentNullException.ThrowIfNull(bearer);
        if (index < 0 || index >= bearer.BattleItems.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(index), index,
                $"у {bearer.Id} в боевых слотах {bearer.BattleItems.Count} предметов");
        }

        // The item is marked as used before its attack is applied, whatever the attack's outcome.
        MarkUsed(bearer, index);
        return Attacks.Apply(bearer, attack, target, rng, constants, state.Round, state, itemAttack: true);
    }

    // a potion drunk in battle; its modifier lands in Potions and must not be
    // running on the unit already
    public PotionResult DrinkPotion(BattleUnit bearer, int index, BattleUnit target)
    {
        // The item is marked as used only when CanApplyPotion returns Ok; any other result is
        // returned and the unit is left unchanged.
        ArgumentNullException.ThrowIfNull(bearer);
        ArgumentNullException.ThrowIfNull(target);
        if (index < 0 || index >= bearer.BattleItems.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(index), index,
                $"у {bearer.Id} в боевых слотах {bearer.BattleItems.Count} предметов");
        }

        var item = bearer.BattleItems[index];
        if (item.Category == ItemCategory.PotionRevive)
        {
            // A revive potion is checked with boosted false, then sets hp to 1 and clears
            // retreating, defending and all dots.
            var revive = ItemUse.CanApplyPotion(item, true, target.Hp, target.HpMax, false);
            if (revive != PotionResult.Ok)
            {
                return revive;
            }

            target.Hp = 1;
            target.Retreating = target.Defending = false;
            target.Dots.Clear();
            MarkUsed(bearer, index);
            return revive;
        }

        Modifier? boost = null;
        // An empty modifier id means the potion only heals.
        if (item.PotionModifierId.Length > 0)
        {
            var modifiers = state.Rules?.Modifiers ?? throw new InvalidOperationException(
                $"зелье {item.Id}: справочника Gmodif в бою нет");
            if (!modifiers.TryGetValue(item.PotionModifierId, out boost))
            {
                throw new InvalidDataException(
                    $"зелье {item.Id}: MOD_POTION \"{item.PotionModifierId}\" в Gmodif не найден");
            }
        }

        // boosted is true when the target's Chain already holds the potion's modifier, compared
        // ignoring case; CanApplyPotion receives this flag.
        bool boosted = boost is not null
            && target.Chain.Any(m => m.Id.Equals(boost.Id, StringComparison.OrdinalIgnoreCase));
        var result = ItemUse.CanApplyPotion(item, true, target.Hp, target.HpMax, boosted);
        if (result != PotionResult.Ok)
        {
            return result;
        }

        // ItemUse.HealAmount works from the target's current hp and hp maximum.
        target.Hp += ItemUse.HealAmount(item, target.Hp, target.HpMax);
        if (boost is not null)
        {
            target.Potions.Add(boost);
        }

        MarkUsed(bearer, index);
        return result;
    }

    private void MarkUsed(BattleUnit bearer, int index)
    {
        // AppliedItems holds slot indices that DestroyBattleItems checks after the battle;
        // UsedItems records the use on the state.
        bearer.AppliedItems.Add(index);
        state.UsedItems.Add(new UsedItem(bearer.Id, index));
    }

    // the turn order is rebuilt every round
    public IReadOnlyList<BattleUnit> BeginRound(int round)
    {
        state.Round = round;
        // Only dead summons are removed here; living summons whose summoner is gone are removed at
        // BeginTurn, which passes orphans as true.
        ClearFallenSummons(orphans: false);
        // the wait flag is cleared each round
        foreach (var u in state.Units)
        {
            u.Waited = false;
        }

        _queue = [.. TurnOrder.Build(state, rng, constants)];
        // A winner found after the queue is built turns this round into the after-battle round, or
        // finishes the battle if that round has already been played.
        if (Winner is not null)
        {
            AfterBattleQueue(round);
        }

        // past BatRound the attackers retreat and lose paralysis and petrification
        if (state.LimitRounds && round == constants.BatRound + 1 && _queue.Count > 0)
        {
            foreach (var u in state.Units.Where(u => u.Attacker && u.Alive && !u.Retreated && !u.Hidden))
            {
                u.Retreating = true;
                u.Petrified = u.Paralyzed = u.DisableLong = false;
            }
        }

        return _queue;
    }

    // one after-battle round for the winners' healers, then the battle is finished
    private void AfterBattleQueue(int round)
    {
        // A second call means the after-battle round has already been played.
        if (_afterBattleRound != 0)
        {
            Finished = true;
            return;
        }

        _afterBattleRound = round;
        var winner = Winner;
        // A unit is kept only if it belongs to the winning group, compared ignoring case, has a
        // heal as its first or second attack, and that heal has a possible target.
        _queue = [.. _queue.Where(u =>
            string.Equals(u.Attacker ? state.AttackerGroup : state.DefenderGroup, winner,
                    StringComparison.OrdinalIgnoreCase)
                && HealAttack(u) is { } heal
                && BattleTargets.Possible(state, u, heal).Count > 0)];
        // With no healer able to act, the battle ends at once and the dots below stay on the
        // units.
        if (_queue.Count == 0)
        {
            Finished = true;
            return;
        }

        // poison, frostbite and blister end with the battle
        foreach (var unit in state.Units)
        {
            unit.Dots.RemoveAll(d => d.Class is AttackClass.Poison or AttackClass.Frostbite
                or AttackClass.Blister);
        }
    }

    // the healer's heal attack, primary else the second one
    private static AttackType? HealAttack(BattleUnit unit) => unit.Attack.Class == AttackClass.Heal
        ? unit.Attack
        : unit.Attack2?.Class == AttackClass.Heal ? unit.Attack2 : null;

    // the turn stays in the order - requeued at the current round's end
    // once per round
    public bool Wait(BattleUnit unit)
    {
        // Waiting is refused during round 0 and allowed only once per round, because BeginRound
        // resets Waited.
        if (state.Round < 1 || unit.Waited)
        {
            return false;
        }

        unit.Waited = true;
        // The unit gets a second entry at the end of the list Run is walking. When that entry
        // comes up, BeginTurn sees that TurnBegunRound equals the round and skips dots and
        // disables.
        _queue.Add(unit);
        return true;
    }

    // moves the unit's entries past the current turn, plus one more, to the queue's end
    public static void RequeueWaiter(List<BattleUnit> queue, int current, BattleUnit unit)
    {
        ArgumentNullException.ThrowIfNull(queue);
        // removed starts at 1, so one more entry than was removed is appended. Example: queue A,
        // B, A, C with current 0 and unit A removes index 2 and then appends two A entries, giving
        // A, B, C, A, A.
        int removed = 1;
        for (int i = queue.Count - 1; i > current; i--)
        {
            // Entries are matched by reference, not by id.
            if (!ReferenceEquals(queue[i], unit))
            {
                continue;
            }

            queue.RemoveAt(i);
            removed++;
        }

        for (; removed > 0; removed--)
        {
            queue.Add(unit);
        }
    }

    // false when the unit cannot act this turn, or the battle ended
    public bool BeginTurn(BattleUnit unit)
    {
        // winner is read before ClearFallenSummons so that the battle counts as finished when
        // removing summons is what decided it.
        bool winner = Winner is not null;
        ClearFallenSummons();
        if (!winner && Winner is not null)
        {
            Finished = true;
            return false;
        }

        // after a win only healers act
        if (Winner is not null && !Attacks.IsHealer(unit))
        {
            Finished = true;
            return false;
        }

        if (unit.Unsummoned)
        {
            return false;
        }

        Attacks.ResolveCured(state);

        // Defending and wards end on every turn the unit starts, including a second turn in the
        // same round.
        unit.Defending = false;
        Immunity.ClearWards(unit);
        // dots and long effects run once per round regardless of how many turns the unit has
        if (unit.TurnBegunRound == state.Round)
        {
            return unit.OnField;
        }

        unit.TurnBegunRound = state.Round;

        // NoteDots runs before TickDots so that the log starts from the hp before the damage.
        NoteDots(unit);
        bool wasAlive = unit.Alive;
        Attacks.TickDots(unit, rng, constants, state.Round);
        if (wasAlive && !unit.Alive)
        {
            // Log.Count records where in the turn log the death happened.
            state.DotDeaths.Add(new DotDeath(unit.Id, Log.Count));
        }

        // The chance of a long transform breaking depends on how many rounds have passed since it
        // was applied.
        if (wasAlive && unit.TransformedLong
            && Attacks.LongEffectBreaks(rng, constants, state.Round - unit.TransformAppliedRound))
        {
            TransformAttacks.Untransform(unit, state);
            state.Notes.Add(new BattleNote(state.Round, unit.Id, BattleNoteKind.Untransformed));
        }

        if (!unit.Alive)
        {
            return false;
        }

        if (unit.Paralyzed || unit.Petrified)
        {
            // A short disable always ends here; a long one ends only when LongEffectBreaks
            // succeeds. In both cases this turn is lost.
            if (!unit.DisableLong || Attacks.LongEffectBreaks(rng, constants,
                    state.Round - unit.DisableAppliedRound))
            {
                if (unit.Paralyzed)
                {
                    state.Notes.Add(new BattleNote(state.Round, unit.Id, BattleNoteKind.Unparalyzed));
                }

                if (unit.Petrified)
                {
                    state.Notes.Add(new BattleNote(state.Round, unit.Id, BattleNoteKind.Unpetrified));
                }

                unit.Petrified = unit.Paralyzed = unit.DisableLong = false;
            }

            return false;
        }

        // a retreating unit's turn is consumed by the retreat
        if (unit.Retreating)
        {
            unit.Retreating = false;
            // A retreating summon is unsummoned instead of being marked as retreated.
            if (unit.Summoned) Unsummon(unit); else MarkRetreated(unit);
            return false;
        }

        return true;
    }

    // dead summons go to Gone; with orphans, living summons whose summoner is lost
    // are unsummoned too
    public void ClearFallenSummons(bool orphans = true)
    {
        // ToList takes a snapshot because the loop removes units from state.Units. Dead summons
        // move to Gone without a note; living orphans are unsummoned with a note.
        foreach (var summoned in state.Units
            .Where(u => u.Summoned && (!u.Alive || (orphans && SummonerLost(u))))
            .ToList())
        {
            if (summoned.Alive)
            {
                Unsummon(summoned);
            }
            else
            {
                state.Units.Remove(summoned);
                state.Gone.Add(summoned);
            }
        }
    }

    private bool SummonerLost(BattleUnit summoned)
    {
        // A summon with no summoner id never counts as orphaned. A summoner missing from
        // state.Units, dead or retreated counts as lost, because the not-pattern also matches
        // null.
        var id = summoned.SummonerId;
        return id is not null
            && state.Units.FirstOrDefault(u => string.Equals(u.Id, id, StringComparison.OrdinalIgnoreCase))
                is not { Alive: true, Retreated: false };
    }

    private void Unsummon(BattleUnit unit)
    {
        unit.Unsummoned = true;
        state.Units.Remove(unit);
        state.Gone.Add(unit);
        state.Notes.Add(new BattleNote(state.Round, unit.Id, BattleNoteKind.UnsummonedInBattle));
    }

    // short damage boosts and lowers reset at the unit's turn end
    public void EndTurn(BattleUnit unit)
    {
        // Levels flagged as long keep their value past the turn's end.
        if (!unit.BoostDamageLong)
        {
            unit.BoostDamageLevel = 0;
        }

        if (!unit.LowerDamageLong)
        {
            unit.LowerDamageLevel = 0;
        }
    }

    // the flag lives until the unit's next turn
    public void Defend(BattleUnit unit) => unit.Defending = true;

    // one action: an area attack picks its own targets, a single-target attack
    // hits `target`
    public IReadOnlyList<TurnRecord> Act(int round, BattleUnit unit, BattleUnit? target = null)
    {
        // Striking may swap in the alternative attack. Only the unswapped primary attack allows
        // the second attack below.
        var attack = Striking(unit, unit.Attack, target);
        if (attack.Class == AttackClass.Summon)
        {
            // A summon is applied to the summoner itself and returns no records, so Perform
            // reports no action.
            Attacks.Apply(unit, attack, unit, rng, constants, round, state);
            state.Actions.Add(new ActionNote(round, unit.Id, unit.Id, 1, attack.Class));
            return [];
        }

        var (targets, eligible) = TargetsOf(unit, attack, target);
        var records = new List<TurnRecord>();

        // Add puts each record both in this action's result and in the battle Log.
        void Add(TurnRecord rec)
        {
            records.Add(rec);
            Log.Add(rec);
        }

        if (Attacks.TargetsAllies(attack.Class))
        {
            ActOnAllies(round, unit, attack, targets, records);
            // ActOnAllies fills only records, so they are added to Log here in one step.
            Log.AddRange(records);
            return records;
        }

        var hit = new List<BattleUnit>();
        // eligible holds the whole shuffled pool, so its Count is what SureFirstHit compares with
        // four.
        bool sureFirst = SureFirstHit(attack, eligible.Count, round);
        foreach (var t in targets)
        {
            // a mage leader's area power weakens past the first target
            int position = Math.Max(0, eligible.FindIndex(p => ReferenceEquals(p, t)));
            int reduction = Formulas.MageLeaderPowerReduction(unit.Type.GlobalId, position);
            var o = Attacks.Apply(unit, attack, t, rng, constants, round, state,
                powerReduction: reduction, sureHit: sureFirst);
            state.Actions.Add(new ActionNote(round, unit.Id, t.Id, 1, attack.Class));
            // The sure hit goes to the first target that is not immune; an immune target does not
            // use it up.
            bool first = !o.Immune && (!o.Miss || sureFirst);
            if (!o.Immune)
            {
                sureFirst = false;
            }

            Add(new TurnRecord(round, unit.Id, t.Id, o.Miss, o.Damage, t.Hp, 1, o.CritDamage));
            // Only targets that were hit, or given the sure hit, and are still alive receive the
            // second attack.
            if (first && t.Alive)
            {
                hit.Add(t);
            }
        }

        // the second attack only follows a landed primary attack on a target still alive
        var second = unit.Attack2;
        if (second is not null && ReferenceEquals(attack, unit.Attack))
        {
            foreach (var t in hit.Where(h => Targetable(unit, second, h)))
            {
                var o = Attacks.Apply(unit, second, t, rng, constants, round, state);
                state.Actions.Add(new ActionNote(round, unit.Id, t.Id, 2, second.Class));
                Add(new TurnRecord(round, unit.Id, t.Id, o.Miss, o.Damage, t.Hp, 2, o.CritDamage));
            }
        }

        return records;
    }

    // ally-targeted attacks: a heal is recorded as a turn, other supports go to AllyLog
    private void ActOnAllies(int round, BattleUnit unit, AttackType attack,
        List<BattleUnit> targets, List<TurnRecord> records)
    {
        // Allies are handled in id order, ignoring case, rather than in a shuffled order.
        var landed = new List<BattleUnit>();
        foreach (var t in targets.OrderBy(u => u.Id, StringComparer.OrdinalIgnoreCase))
        {
            var o = Attacks.Apply(unit, attack, t, rng, constants, round, state);
            state.Actions.Add(new ActionNote(round, unit.Id, t.Id, 1, attack.Class));
            if (o.Healed > 0)
            {
                records.Add(new TurnRecord(round, unit.Id, t.Id, false, 0, t.Hp, 1, 0));
            }

            // a failed or zero Heal reports nothing
            if (o.Healed == 0 && attack.Class != AttackClass.Heal
                && (attack.Class != AttackClass.BoostDamage || o.Applied))
            {
                AllyLog.Add(new AllyNote(round, unit.Id, t.Id, attack.Class, 1));
            }

            if (!o.Immune)
            {
                landed.Add(t);
            }
        }

        // the primary and second attack form one turn
        var second = unit.Attack2;
        // The second attack runs only after the unswapped primary attack and only if it also
        // targets allies. It goes to every target the first attack reached without immunity.
        if (second is null || !ReferenceEquals(attack, unit.Attack) || !Attacks.TargetsAllies(second.Class))
        {
            return;
        }

        foreach (var t in landed.Where(t => Targetable(unit, second, t)))
        {
            var o = Attacks.Apply(unit, second, t, rng, constants, round, state);
            state.Actions.Add(new ActionNote(round, unit.Id, t.Id, 2, second.Class));
            if (o.Healed > 0)
            {
                records.Add(new TurnRecord(round, unit.Id, t.Id, false, 0, t.Hp, 2, 0));
            }
            else if (second.Class != AttackClass.Heal)
            {
                AllyLog.Add(new AllyNote(round, unit.Id, t.Id, second.Class, 2));
            }
        }
    }

    // the turn's striking variant: the alternative attack, if any, replaces a
    // self-transform aimed at the other side and a doppelganger aimed at a target it cannot copy
    private AttackType Striking(BattleUnit unit, AttackType attack, BattleUnit? target)
    {
        // missing Gattacks data leaves the attack unswapped
        var alt = target is null ? null : state.Rules?.AltAttackOf(attack);
        if (alt is null)
        {
            return attack;
        }

        return attack.Class switch
        {
            AttackClass.TransformSelf when target!.Attacker != unit.Attacker => alt,
            AttackClass.Doppelganger when !BattleTargets.CopyTargets(state, unit, attack,
                    human: true).Contains(target!) => alt,
            _ => attack,
        };
    }

    /// <summary>
    /// Example: an area paralyze listing five units gets the sure hit in round 40 but not in round
    /// 41; a listing of three never gets it.
    /// </summary>
    internal static bool SureFirstHit(AttackType attack, int listed, int round) =>
        // an area attack listing four or more targets; paralysis and petrification
        // only up to round SureHitLastRoundForStun
        attack.Reach == AttackReach.All
        && listed >= SureHitMinTargets
        && (attack.Class is not (AttackClass.Paralyze or AttackClass.Petrify)
            || round <= SureHitLastRoundForStun);

    private static bool Targetable(BattleUnit attacker, AttackType attack, BattleUnit u) =>
        BattleTargets.Eligible(attacker, attack, u);

    // an area attack: the shuffled pool filtered by the attack; a single-target
    // attack: the given target if eligible
    private (List<BattleUnit> Targets, List<BattleUnit> Eligible) TargetsOf(BattleUnit unit, AttackType attack,
        BattleUnit? target)
    {
        // A single-target attack returns the target only if it is eligible, together with an empty
        // pool list.
        if (attack.Reach != AttackReach.All)
        {
            if (target is null)
            {
                throw new ArgumentNullException(nameof(target),
                    $"одиночная атака {attack.Class} юнита {unit.Id}: цель выбирает BattleAi.Choose или журнал");
            }

            List<BattleUnit> single = Targetable(unit, attack, target) ? [target] : [];
            return (single, []);
        }

        var pool = Attacks.TargetsAllies(attack.Class) ? state.Allies(unit) : state.Enemies(unit);
        // Targets is the shuffled pool filtered by eligibility; the second list is the whole
        // shuffled pool, used for target positions and the sure-hit count.
        var shuffled = Attacks.Shuffle(pool, rng);
        var eligible = shuffled.Where(u => Targetable(unit, attack, u)).ToList();
        return (eligible, shuffled);
    }

    // a leader with fast retreat leaves at once, others retreat at their next turn
    public void Retreat(BattleUnit unit)
    {
        // RetreatingAfterWait records that the retreat was ordered on a turn taken after waiting.
        if (unit.Waited)
        {
            unit.RetreatingAfterWait = true;
        }

        if (HasFastRetreat(unit))
        {
            MarkRetreated(unit);
        }
        else
        {
            unit.Retreating = true;
        }
    }

    private void MarkRetreated(BattleUnit unit)
    {
        unit.Retreated = true;
        // Log.Count records where in the turn log the retreat happened.
        state.Retreats.Add(new RetreatMark(unit.Id, Log.Count));
    }

    // only leader units with modifiers granting fast retreat
    private static bool HasFastRetreat(BattleUnit unit) =>
        unit.Type.IsLeader && unit.Chain.Count > 0
        && EffectiveStats.Of(unit.Type, unit.Chain).FastRetreat;
}
