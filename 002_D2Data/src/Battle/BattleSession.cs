using D2.Rules.Battle;
using D2.Rules.Magic;
using D2.Rules.Units;

namespace D2.Data.Battle;

/// <summary>Manual order: the units on field walk the queue at their own pace, the player's
/// choice (attack, defend, retreat, wait, item) waits at each player turn. Resolve finishes as
/// the simulator would, minus random: toggles for both sides.</summary>
public sealed class BattleSession
{
    private readonly BattleSim _sim;
    private readonly BattleState _state;
    private readonly RulesConstants _constants;

    private List<BattleUnit> _queue = [];
    /// <summary>
    /// Position of the unit on turn in _queue; it only moves forward within one queue.
    /// </summary>
    private int _index;
    /// <summary>
    /// Round 0 marks the pre-round; real rounds start at 1.
    /// </summary>
    private int _round;
    private bool _preRoundDone;
    /// <summary>
    /// Actions taken by the unit on turn, reset to 0 whenever a new turn starts.
    /// </summary>
    private int _hit;
    private bool _healers;
    private bool _over;
    private readonly List<BattleTurnNote> _turnShows = [];
    private readonly List<BattleItemUse> _itemUses = [];

    /// <summary>A fallen ally a revive cannot bring back.</summary>
    public const string RevivedOnce = "X008TA0031";

    /// <summary>Nothing to copy, for a Clone skill aimed at a unit it cannot copy.</summary>
    public const string NoGuardianCopy = "X008TA0032";

    /// <summary>The default cap on the actions of an automatic play-out.</summary>
    public const int MaxActions = 10000;

    public BattleSession(BattleState state, BattleSim sim, RulesConstants constants,
        bool attackerIsPlayer = true)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(sim);
        _state = state;
        _sim = sim;
        _constants = constants;
        PlayerIsAttacker = attackerIsPlayer;
        _round = state.Round;
        // The constructor runs Advance directly, so the first unit is already on turn when
        // construction ends. HoldTurnStart is an init property and is still false at this point.
        Advance();                                 // no player turn before the hold screen
    }

    /// <summary>Whether the player plays the attacking side.</summary>
    public bool PlayerIsAttacker { get; }

    /// <summary>Hot seat: each side is played by one of the two players of one game, so NEITHER
    /// side is the computer. <see cref="IsPlayers"/> is then true on both sides.</summary>
    public bool BothHuman { get; init; }

    public BattleState State => _state;
    public BattleSim Sim => _sim;
    public int Round => _round;

    /// <summary>What each turn showed: the ones not visible in the action log. Report order:
    /// every show sits right after its record.</summary>
    public IReadOnlyList<BattleTurnNote> TurnShows => _turnShows;

    public BattleUnit? Current { get; private set; }

    /// <summary>The player acts. Otherwise the battle waits for the AI.</summary>
    public bool WaitsPlayer => Current is not null && IsPlayers(Current) && !AutoOf(Current.Attacker);

    /// <summary>Both sides automatic — both <see cref="AutoAttackers"/> and
    /// <see cref="AutoDefenders"/>. Setting it touches both.</summary>
    public bool Auto
    {
        get => AutoAttackers && AutoDefenders;
        set => AutoAttackers = AutoDefenders = value;
    }

    /// <summary>The attacking side plays automatically.</summary>
    public bool AutoAttackers { get; set; }

    /// <summary>The defending side plays automatically.</summary>
    public bool AutoDefenders { get; set; }

    /// <summary>The auto flag of one side, for the generic menu code.</summary>
    public bool AutoOf(bool attacker) => attacker ? AutoAttackers : AutoDefenders;

    public void SetAuto(bool attacker, bool on)
    {
        if (attacker) AutoAttackers = on; else AutoDefenders = on;
    }

    /// <summary>One side elimination or nothing left to play with.</summary>
    public bool Finished => _sim.Finished || _over || (Current is null && !TurnStartPending);

    /// <summary>Hold the battle's first player turn for the command screen
    /// (a look at what the battle is about to bring, a move on starts it).</summary>
    public bool HoldTurnStart { get; init; }

    public bool TurnStartPending { get; private set; }

    /// <summary>Give the first player turn its start-of-turn processing and show it.</summary>
    public void StartTurn()
    {
        if (!TurnStartPending) return;
        TurnStartPending = false;
        Advance();
    }

    /// <summary>The surviving side keeps its turn to revive the fallen.</summary>
    public bool AfterBattle => _healers && !_over;

    public string? Winner => _sim.Winner;
    public IReadOnlyList<TurnRecord> Log => _sim.Log;

    /// <summary>The commands offered for the unit on turn (attack, defend, retreat, wait, item
    /// use, auto, resolve). Defend and retreat are offered only before the unit has acted this
    /// turn.</summary>
    public IReadOnlySet<BattleCommand> Allowed
    {
        get
        {
            var set = new HashSet<BattleCommand>();
            if (Current is null && !TurnStartPending) return set;
            set.Add(BattleCommand.Auto);
            set.Add(BattleCommand.Resolve);
            if (Current is null) return set;       // hold screen over an idle battle: toggles only
            if (!WaitsPlayer) return set;          // the AI's turn, only the toggles are drawn
            if (AfterBattle)
            {
                if (Targets().Count > 0) set.Add(BattleCommand.Attack);
                return set;
            }
            // _hit == 0 means no action yet this turn. Defend, retreat and wait are offered only
            // then, and retreat and wait also need round 1 or later, so never during the
            // pre-round's round 0.
            bool onlyFirstHit = _hit == 0;
            if (onlyFirstHit) set.Add(BattleCommand.Defend);
            set.Add(BattleCommand.Skip);
            if (onlyFirstHit && _state.Round >= 1 && _state.CanRetreat(Current)) set.Add(BattleCommand.Retreat);
            if (Targets().Count > 0 || SummonSlots().Count > 0) set.Add(BattleCommand.Attack);
            if (Enumerable.Range(0, Current.BattleItems.Count)
                .Any(i => ItemTargets(i).Count > 0 || ItemSummonSlots(i).Count > 0))
                set.Add(BattleCommand.UseItem);
            if (onlyFirstHit && _state.Round >= 1 && !Current.Waited) set.Add(BattleCommand.Wait);
            return set;
        }
    }

    /// <summary>Enemies the acting unit could hit.</summary>
    public IReadOnlyList<BattleUnit> Targets()
    {
        var unit = Current;
        if (unit is null) return [];
        // A player's summon unit gets no targets; its summon goes through SummonSlots instead.
        if (WaitsPlayer && unit.Attack.Class == AttackClass.Summon) return [];
        return BattleTargets.Possible(_state, unit, unit.Attack, WaitsPlayer);
    }

    /// <summary>The empty cells of the acting unit's field the summon could stand in. Empty when
    /// a summon move would move nothing.</summary>
    public IReadOnlyList<int> SummonSlots()
    {
        var unit = Current;
        return WaitsPlayer && !AfterBattle && unit?.Attack?.Class == AttackClass.Summon
            ? _state.SummonCells(unit) : [];
    }

    public IReadOnlyList<TurnRecord> SummonAt(int slot)
    {
        var unit = Current;
        if (unit is null || !SummonSlots().Contains(slot)) return [];
        // The slot is set only for this one Act call. The finally clears it even when Act throws.
        _state.SummonSlot = slot;
        try
        {
            var done = _sim.Act(_round, unit, null);
            FinishTurn();
            return done;
        }
        finally { _state.SummonSlot = null; }
    }

    /// <summary>Whether the acting unit could hit the target.</summary>
    public bool CanTarget(BattleUnit target) =>
        Current is not null && target is not null && Targets().Any(t => t == target);

    /// <summary>The chosen attack of the unit on turn. Null target with a self-targeting
    /// attack.</summary>
    public IReadOnlyList<TurnRecord> Attack(BattleUnit? target)
    {
        var unit = Current;
        if (unit is null) return [];
        if (target is not null && !CanTarget(target)) return [];
        return Strike(unit, target);
    }

    /// <summary>One action of the unit on turn: an attack counted against its entitlement, then
    /// its end-of-move work once the entitlement is spent or nothing is left to hit.</summary>
    private IReadOnlyList<TurnRecord> Strike(BattleUnit unit, BattleUnit? target)
    {
        // A Reach of 1 drops the chosen target and passes null to the simulator.
        var records = _sim.Act(_round, unit, unit.Attack.Reach == AttackReach.All ? null : target);
        _hit++;
        // The unit stays on turn while it has attacks left, no winner exists, it is still on the
        // field and something is left to hit. With AttacksPerTurn 2, the first strike sets _hit to
        // 1 and keeps the turn; the second sets it to 2 and ends it.
        if (_hit < Attacks.AttacksPerTurn(unit) && Winner is null && unit.OnField && Targets().Count > 0)
            return records;
        FinishTurn();
        return records;
    }

    /// <summary>Defend, allowed only before the unit has acted this turn.</summary>
    public bool Defend()
    {
        var unit = Current;
        if (unit is null || _hit > 0) return false;
        DefendTurn(unit);
        return true;
    }

    /// <summary>Retreat, allowed only before the unit has acted this turn.</summary>
    public bool Retreat()
    {
        var unit = Current;
        if (unit is null || _hit > 0) return false;
        RetreatTurn(unit);
        return true;
    }

    private void DefendTurn(BattleUnit unit)
    {
        _sim.Defend(unit);
        _turnShows.Add(new BattleTurnNote(unit.Id, BattleTurnShow.Defend, false));
        FinishTurn();
    }

    private void RetreatTurn(BattleUnit unit)
    {
        _sim.Retreat(unit);
        FinishTurn();
    }

    public void Skip() => FinishTurn();

    /// <summary>Wait: the unit goes back to the end of the queue, allowed only at the first
    /// action and when the simulator lets it wait.</summary>
    public bool Wait()
    {
        var unit = Current;
        // Wait is refused on the healing round and after any action. The simulator's own Wait must
        // also agree before the queue changes.
        if (!(unit is not null && !AfterBattle && _hit <= 0) || !_sim.Wait(unit)) return false;
        // The waiter is requeued relative to the current _index before the index moves on. No
        // extra turns are inserted on a wait, unlike FinishTurn.
        BattleSim.RequeueWaiter(_queue, _index, unit);
        _turnShows.Add(new BattleTurnNote(unit.Id, BattleTurnShow.Wait, false));
        _sim.EndTurn(unit);                        // the hourglass clears on the unit it belongs to
        _index++;
        _hit = 0;
        Current = null;
        NextTurn();
        return true;
    }

    /// <summary>The computer's turn: the simulator's pick between attacking, defending,
    /// retreating and using an item.</summary>
    public IReadOnlyList<TurnRecord> AiStep()
    {
        if (TurnStartPending)
        {
            StartTurn();
            // The player's first turn stops here, so an AI step never plays it.
            if (WaitsPlayer) return [];            // the first player turn waits on the hold screen
        }
        return AiTurn();
    }

    private IReadOnlyList<TurnRecord> AiTurn()
    {
        var unit = Current;
        if (unit is null) return [];
        var choice = _sim.Decide(unit);
        if (choice.Action == AiAction.Defend) { DefendTurn(unit); return []; }
        if (choice.Action == AiAction.Retreat) { RetreatTurn(unit); return []; }
        if (choice.Action == AiAction.UseItem)
        {
            // An item choice with no target or an index outside the unit's items ends the turn as
            // a skip.
            if (choice.Target is { } itemTarget
                && choice.ItemIndex >= 0 && choice.ItemIndex < unit.BattleItems.Count)
            { UseItem(choice.ItemIndex, itemTarget); return []; }
            Skip();
            return [];
        }
        if (choice.SummonSlot >= 0) _state.SummonSlot = choice.SummonSlot;
        return Strike(unit, choice.Target);
    }

    // -- items ------------------------------------------------------------------------------
    /// <summary>The units a leader's battle item could act on.</summary>
    public IReadOnlyList<BattleUnit> ItemTargets(int index)
    {
        // Items are limited to a leader that is not transformed, from round 1 on, and to items not
        // yet applied by this unit.
        if (Current is not { } b || index < 0 || index >= b.BattleItems.Count
            || !b.Type.IsLeader || b.IsTransformed || _state.Round < 1
            || b.AppliedItems.Contains(index)) return [];
        var item = b.BattleItems[index];
        if (!item.IsPotion)
        {
            // A battle item fires only where its attack could.
            var attackType = _state.Rules?.Attacks.GetValueOrDefault(item.AttackId);
            // Summon items are left out here; ItemSummonSlots offers them.
            return attackType is not null && attackType.Class != AttackClass.Summon
                ? BattleTargets.Possible(_state, b, attackType, false) : [];
        }
        var allies = _state.Allies(b).Where(u => !u.Retreated && !u.Hidden);
        var found = item.Category switch
        {
            ItemCategory.PotionRevive => allies.Where(u => !u.Alive && !u.Revived),       // revived once
            ItemCategory.PotionHeal   => allies.Where(u => u.Alive && u.Hp < u.HpMax),
            _                   => allies.Where(u => u.Alive && u.Chain.All(m =>
                !m.Id.Equals(item.PotionModifierId, StringComparison.OrdinalIgnoreCase))),
        };
        // Copying runs the lazy query now, so the caller gets a fixed list.
        var list = new List<BattleUnit>();
        list.AddRange(found);
        return list;
    }

    /// <summary>Why an item or skill cannot act on a target: a revive on a fallen ally, or a
    /// clone on a unit it cannot copy.</summary>
    public string? RefusalText(BattleUnit target, int? item = null)
    {
        ArgumentNullException.ThrowIfNull(target);
        if (Current is not { } unit) return null;
        // Fallen is judged by Hp, not Alive: any ally at 0 HP or less counts.
        var fallenAlly = target.Attacker == unit.Attacker && !(target.Hp > 0);
        // An item index outside the unit's items falls through to the skill check below.
        if (item is { } index && index >= 0 && index < unit.BattleItems.Count)
        {
            var one = unit.BattleItems[index];
            return (one is { IsPotion: true, Category: ItemCategory.PotionRevive } && fallenAlly)
                ? RevivedOnce : null;
        }
        foreach (var attackType in new[] { unit.Attack, unit.Attack2 })
        {
            // The first revive or clone skill decides.
            if (attackType?.Class == AttackClass.Revive) return fallenAlly ? RevivedOnce : null;
            if (attackType?.Class == AttackClass.Doppelganger)
                return target.Type.Category == UnitCategory.Guardian ? NoGuardianCopy : null;
        }
        return null;
    }

    /// <summary>The cells a summon item's unit could move to (the same empty cells as the
    /// leader's attack summon).</summary>
    public IReadOnlyList<int> ItemSummonSlots(int index)
    {
        if (Current is not { } unit || index < 0 || index >= unit.BattleItems.Count
            || !unit.Type.IsLeader || unit.IsTransformed || _state.Round < 1
            || unit.AppliedItems.Contains(index)) return [];
        var item = unit.BattleItems[index];
        var attackType = item.IsPotion ? null : _state.Rules?.Attacks.GetValueOrDefault(item.AttackId);
        return attackType is null || attackType.Class != AttackClass.Summon
            ? [] : _state.SummonCells(unit);
    }

    /// <summary>A summon item with a move: the slot goes in the way the attack summon's does,
    /// then the item acts on the unit itself.</summary>
    public bool UseItemAt(int index, int slot)
    {
        if (!WaitsPlayer || Current is not { } unit
            || !ItemSummonSlots(index).Contains(slot)) return false;
        _state.SummonSlot = slot;
        try { UseItem(index, unit); }
        finally { _state.SummonSlot = null; }
        return true;
    }

    /// <summary>One player item action: the unit's turn ends after it. Refused targets change
    /// nothing.</summary>
    public bool UseItemOn(int index, BattleUnit target)
    {
        if (!WaitsPlayer || !ItemTargets(index).Any(u => u == target)) return false;
        UseItem(index, target);
        return true;
    }

    /// <summary>One item use ends the unit's turn; a battle item with no known attack does
    /// nothing.</summary>
    public void UseItem(int index, BattleUnit target)
    {
        if (Current is not { } b || index < 0 || index >= b.BattleItems.Count) return;
        var item = b.BattleItems[index];
        var attack = BattleItemUse.ShownAttack(item, _state.Rules);
        // The notes and HP are captured before the item acts, so the record holds before and after
        // values.
        var shown = StrikeNotes.Before(_state, b, attack);
        var hpBefore = target.Hp;
        AttackOutcome? outcome = null;
        if (item.IsPotion)
        {
            _sim.DrinkPotion(b, index, target);
        }
        else if (_state.Rules?.Attacks.GetValueOrDefault(item.AttackId) is { } actType)
        {
            outcome = _sim.UseBattleItem(b, index, actType, target);
        }
        else return;
        _itemUses.Add(new BattleItemUse(_state.Round, b.Id, item, target.Id, attack, outcome,
            hpBefore, target.Hp, shown));
        FinishTurn();
    }

    /// <summary>Item actions in battle order.</summary>
    public IReadOnlyList<BattleItemUse> ItemUses => _itemUses;

    /// <summary>The round limit in force, then run the automatic battle.</summary>
    public IReadOnlyList<TurnRecord> Resolve(int maxActions = MaxActions)
    {
        // The round limit stays on after Resolve returns.
        _state.LimitRounds = true;
        return PlayOut(maxActions);
    }

    /// <summary>Play the battle out with the computer's choices for the unit that is up.</summary>
    public IReadOnlyList<TurnRecord> PlayOut(int maxActions = MaxActions)
    {
        // Only records added from this point are returned. Earlier log entries are left out.
        var fromHere = _sim.Log.Count;   // only the records this play-out adds are returned
        // Each pass plays one AiTurn, which may be a single strike of a multi-attack unit. Units
        // of the player's side are played by the simulator's choice too. A maxActions of 0 plays
        // nothing.
        while (!Finished && maxActions-- > 0)
        {
            // StartTurn does nothing unless a turn start is pending, so it only releases a held
            // turn.
            StartTurn();
            AiTurn();
        }
        var done = new List<TurnRecord>();
        done.AddRange(_sim.Log.Skip(fromHere));
        return done;
    }

    /// <summary>
    /// In hot seat every unit counts as the player's; otherwise only units on the player's side do.
    /// </summary>
    public bool IsPlayers(BattleUnit unit) => unit is not null && (BothHuman || unit.Attacker == PlayerIsAttacker);

    // ---- queue walking --------------------------------------------------------------------
    private void FinishTurn()
    {
        if (Current is not { } unit) return;
        _sim.EndTurn(unit);
        // Extra turns are inserted while _index still points at the finished unit, before the walk
        // moves past it.
        _sim.InsertExtraTurns(_queue, _index);
        _index++;
        _hit = 0;
        Current = null;
        NextTurn();
    }

    private void NextTurn()
    {
        // Manual battle: the next turn waits for the player to move on.
        if (HoldTurnStart) TurnStartPending = true; else Advance();
    }

    private void Advance()
    {
        while (!_sim.Finished && !_over)
        {
            // A winner with no healing round started yet switches to the healing round. The
            // continue walks the fresh queue that StartHealers built, or ends the loop when it set
            // _over.
            if (_sim.Winner is not null && !_healers) { StartHealers(); continue; }
            // Running off the end of the queue closes the round. During the healing round it
            // closes the battle instead of starting another round.
            if (_index >= _queue.Count)
            {
                if (_healers) { EndHealers(); break; }
                _round++;
                _queue = _sim.BeginRound(_round).ToList();
                // The pre-round is attempted only once, at round 1. When it yields units, the
                // count drops to 0, so the next wrap increments it to 1 again and begins the first
                // real round.
                if (_round == 1 && !_preRoundDone)
                {
                    _preRoundDone = true;
                    var preRound = _sim.BeginPreRound();
                    if (preRound.Count > 0) { _queue = preRound.ToList(); _round = 0; }
                    else _queue = _sim.BeginRound(_round).ToList();
                }
                _index = 0;
                // Breaking here leaves Current null, which makes Finished true unless a turn start
                // is pending.
                if (_sim.Finished || _queue.Count == 0) break;
            }
            var unit = _queue[_index];
            // A unit off the field, or one whose BeginTurn refuses, loses its turn and the walk
            // moves on. Only paralyzed or petrified units that still stand get a note.
            if (!unit.OnField || !_sim.BeginTurn(unit))
            {
                // A skipped turn is noted while the unit still stands: a paralyzed unit passes.
                if (unit is { OnField: true, Alive: true, Paralyzed: true })
                    _turnShows.Add(new BattleTurnNote(unit.Id, BattleTurnShow.Pass, true));
                // A petrified unit stands still, shown as a defense.
                else if (unit is { OnField: true, Alive: true, Petrified: true })
                    _turnShows.Add(new BattleTurnNote(unit.Id, BattleTurnShow.Defend, true));
                if (_sim.Finished) break;
                _index++;
                continue;
            }
            Current = unit;
            // The action count restarts with every unit that takes a turn.
            _hit = 0;
            return;
        }
        Current = null;
    }

    private void StartHealers()
    {
        _healers = true;
        // The healing round takes the next round number. An empty queue or a finished simulator
        // ends the battle with no healing round.
        _round++;                                  // the healer round continues the count
        var queue = _sim.BeginRound(_round);
        if (_sim.Finished || queue.Count == 0) { _over = true; return; }
        _queue = queue.ToList();
        _index = 0;
    }

    private void EndHealers()
    {
        // The closing round is begun only to move the count. Its queue is discarded and the battle
        // ends.
        _round++;                                  // the closing round the count ends on
        _sim.BeginRound(_round);
        _over = true;
    }
}
