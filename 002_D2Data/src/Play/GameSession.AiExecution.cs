using D2.Data.Battle;
using D2.Rules.Battle;
using D2.Rules.Magic;
using D2.Rules.Map;
using D2.Rules.Rng;

namespace D2.Data.Play;
public sealed partial class GameSession
{
    /// <summary>Strike one offered tactic.</summary>
    private int ExecuteAttack(AiTacticOption a, AiTacticTurn turn = null)
    {
        var stack = Map.Stacks[a.Stack];
        // A target that is neither a stack nor a known fort has no attack point, so the tactic
        // counts as free.
        if (AttackPoint(a.Target) is not var (tx, ty)) return 1;
        // A direct attack only empties the stack's moves here and counts as free.
        if (a.Direct) { EmptyMoveAllowance(a.Stack); return 1; }
        // A reach-0 attack already beside its target strikes without routing.
        if (AiTactics.Position(Map, stack) is var from && a.Reach == 0 && Near(from, (tx, ty), 1))
            return Strike(a.Stack, a.Target) ? 2 : 1;

        // This outcome is returned once the stack has moved: 5 for a party attack, 2 for any other
        // attack.
        var spent = a.Type == AiActionType.AttackParty ? 5 : 2;
        var path = AiTactics.Route(this, stack, a);
        var step = AiToday(a.Stack, path, a);
        var (today, fired, cut) = step;
        if (today.Count == 0)
            return TakeBagAtFirstStep(a.Stack, path) || StrikeInPlace(a.Stack, step, turn) ? spent : 1;

        var last = today[^1];
        // The point before the last one sets the facing. With a single step, that point is the
        // route's start.
        var before = today.Count > 1 ? today[^2] : path.Points[0];
        // The command rewrote the day and chose an object other than the tactic's target. The
        // stack walks the rewritten path and strikes that object, and the tactic's own target is
        // not fought this turn.
        if (step.Attack is { } foe &&
            !foe.Equals(a.Target, StringComparison.OrdinalIgnoreCase))
        {
            AiMove(a.Stack, today, before, step.Path.ChargeFor(today.Count, cut), fired, cut, step.Path, strike: foe, turn: turn);
            return spent;
        }
        var fighting = !cut && a.Reach == 0 && Near(new(last.X, last.Y), (tx, ty), 1);
        // The move is flagged as an attack for a stack target or for an id whose fifth and sixth
        // characters read "FT". The length check keeps Substring from throwing on ids shorter than
        // six.
        var asAttack = fighting && (Map.Stacks.ContainsKey(a.Target) ||
            (a.Target.Length >= 6 && a.Target.Substring(4, 2).Equals("FT", StringComparison.OrdinalIgnoreCase)));
        AiMove(a.Stack, today, before, step.Path.ChargeFor(today.Count, cut), fired, cut, step.Path, attack: asAttack);
        if (fighting && (Map.Stacks.ContainsKey(a.Target) || Map.Sites.Any(f => f.Id.Equals(a.Target, StringComparison.OrdinalIgnoreCase))))
        {
            // arrival lets the battle start even when the walk used up every move. Strike would
            // refuse a stack with no moves left.
            if (MapBattle.DefenderOf(Map, a.Target) != null) AiBattle(a.Stack, a.Target, arrival: true);
            else Strike(a.Stack, a.Target);
        }
        return spent;
    }

    /// <summary>One stack's day: the command a hostile path resolves first rewrites the path, and
    /// the object the erased plan would have struck is kept unless the day is cut short.</summary>
    private AiStep AiToday(string stackId, StackPath path, AiTacticOption a = null)
    {
        string stale = null;
        if (a is not null && Map.Stacks.TryGetValue(stackId, out var marching))
            (path, stale) = AiCommand(marching, path, a);

        var (today, fired, cut) = AiToday(stackId, path.Today);
        // The object from the erased plan is dropped when events cut the day, so a cut day never
        // strikes it.
        return new(today, fired, cut, cut ? null : stale, path);
    }

    /// <summary>The day the march plans, routed toward the command goal past every stack of
    /// another owner.</summary>
    private (StackPath Path, string Stale) AiCommand(MapStack stack, StackPath path, AiTacticOption a)
    {
        return CommandPath(
            stack,
            path,
            AiTactics.CommandGoal(this, stack, a, path),
            other => !Same(other.Owner, stack.Owner),
            MoveOptionsOf(stack) with { ForbidWaterOnLand = true });
    }

    /// <summary>Today's steps of the AI path up to where the path's events stop them, with the
    /// events fired and whether the day was cut.</summary>
    private (IReadOnlyList<PathPoint> Today, IReadOnlyList<EventFiring> Fired, bool Cut)
        AiToday(string stackId, IReadOnlyList<PathPoint> today)
    {
        var (walked, fired, cut) = PathEvents(stackId, today);
        // The list is rebuilt only when events stopped the walk early. Otherwise the planned list
        // is returned as it is.
        IReadOnlyList<PathPoint> shown = walked != today.Count
            ? [.. today.Take(walked)]
            : today;
        return (shown, fired, cut);
    }

    /// <summary>Walk a stack through the day's moving points, entering each bag standing in the way,
    /// or strike the object the move was aimed at.</summary>
    private bool AiMove(string stackId, IEnumerable<PathPoint> walked, PathPoint before, int cost,
                        IReadOnlyList<EventFiring> fired, bool cut, StackPath path = null,
                        bool attack = false, string strike = null, AiTacticTurn turn = null)
    {
        var points = walked.ToList();
        var last = points[^1];
        MoveStack(stackId, last.X, last.Y, PathFinder.Facing(before, last),
            cost, fired, points, attack || strike is not null);

        // Moving can remove either stack, so the strike runs only while both still exist. This is
        // the only way AiMove answers true, and callers read true as the walk ending in a strike.
        if (!cut && strike is not null && Map.Stacks.ContainsKey(stackId) && Map.Stacks.ContainsKey(strike))
            return StrikeObject(stackId, strike, turn);

        foreach (var step in points)
        {
            // Entering a bag can remove the stack, so each step checks that it still exists.
            if (Map.Stacks.ContainsKey(stackId) &&
                BagAt(step.X, step.Y) is { } bag) Enter(stackId, bag.Id);
        }
        // When the whole planned day was walked and the path is cut at a bag, the stack also
        // enters that bag past its last step.
        if (!cut && path is not null && points.Count == path.Today.Count &&
            path.CutAt is var (cx, cy) &&
            Map.Stacks.ContainsKey(stackId) && BagAt(cx, cy) is { } blocked) Enter(stackId, blocked.Id);
        return false;
    }

    /// <summary>A stack with no steps today that still has an object to strike acts in place and
    /// strikes it.</summary>
    private bool StrikeInPlace(string stackId, AiStep step, AiTacticTurn turn)
    {
        // A stack strikes in place only when it stands outside, its day is uncut, and its object
        // still exists.
        if (step.Cut || step.Attack is not { } foe ||
            !Map.Stacks.TryGetValue(stackId, out var stack) || stack.Inside.Length > 0 ||
            !Map.Stacks.ContainsKey(foe)) return false;
        // The zero-step charge is paid before the strike. The action may remove the stack, so it
        // is checked again.
        ActInPlace(stackId, attack: true, step.Path.ChargeFor(0, false));
        return Map.Stacks.ContainsKey(stackId) && StrikeObject(stackId, foe, turn);
    }

    /// <summary>A thief visits a foe that is not invisible; anything else fights it.</summary>
    private bool StrikeObject(string stackId, string foe, AiTacticTurn turn)
    {
        var stack = Map.Stacks[stackId];
        // An invisible foe is fought even by a thief. A visit always answers true.
        if (AiTactics.KindOf(this, stack) == AiStackKind.Thief && !Invisible(foe))
            AiTactics.ThiefVisit(this, turn?.Rng ?? (IRng)Rng, stackId, foe);
        else return AiBattle(stackId, foe, arrival: true);
        return true;
    }

    /// <summary>A stack that still has moves and whose path is cut at its first step enters the bag
    /// standing there.</summary>
    private bool TakeBagAtFirstStep(string stackId, StackPath path)
    {
        // Only a path reachable in zero steps whose cut point holds a bag qualifies, and the stack
        // needs moves left.
        if (!Map.Stacks.TryGetValue(stackId, out var stack) || stack.Move <= 0 ||
            path.Reachable != 0 || path.CutAt is not var (bx, by) || BagAt(bx, by) is not { } bag) return false;
        Enter(stackId, bag.Id);
        return true;
    }

    private MapSite BagAt(int x, int y) => Map.Sites.FirstOrDefault(b => b.Kind == SiteKind.Bag && !b.Gone && b.X == x && b.Y == y);

    /// <summary>Walk a guest out of the target fort along its own route. A guest inside with no
    /// moves left and a path reachable now walks only the free steps past its first square.</summary>
    private int KickOutGuest(AiTacticOption a)
    {
        if (!Map.Stacks.TryGetValue(a.Guest, out var defender)) return 1;
        // Guest is cleared so the guest's own route is planned as a plain move, not another
        // eviction.
        var plan = a with { Stack = defender.Id, Fort = null, Guest = "" };
        var path = AiTactics.Route(this, defender, plan);
        // A guest inside with no moves, on a path reachable now, walks only the zero-cost steps
        // after path.Points[0], the square it stands on.
        var (today, fired, cut) = path.Reachable == 0 && defender.Move <= 0 && defender.Inside.Length > 0
            ? AiToday(defender.Id, path.Points.Skip(1).TakeWhile(p => p.Cost == 0).ToList())
            : AiToday(defender.Id, path.Today);

        if (today.Count == 0)
            return TakeBagAtFirstStep(defender.Id, path) ? 2 : 1;

        var before = today.Count > 1 ? today[^2] : path.Points[0];
        // today starts after path.Points[0], so Points[today.Count] is the last point walked. In
        // the zero-cost branch that point costs 0.
        AiMove(defender.Id, today, before, path.Points[today.Count].Cost, fired, cut, path);
        return 2;
    }

    /// <summary>Empty the stack's moves and retell the looks with the stacks as they were.</summary>
    private void EmptyMoveAllowance(string stackId)
    {
        var stacks = Map.Stacks.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        // Only the copy changes. The looks are retold from the old stacks to a map where this
        // stack has zero moves.
        stacks[stackId] = stacks[stackId] with { Move = 0 };
        State = State with { Looks = Retold(Looks, With(Map, stacks), Looks.Stacks) };
    }

    /// <summary>Where a tactic's object stands - its stack, or the entrance of the fort it names.</summary>
    private (int X, int Y)? AttackPoint(string targetId) =>
        Map.Stacks.TryGetValue(targetId, out var stack) ? AiTactics.Position(Map, stack) :
        AiTactics.Forts(Map).FirstOrDefault(f => f.Id.Equals(targetId, StringComparison.OrdinalIgnoreCase)) is { } fort ? AiTactics.Entrance(fort) : null;

    /// <summary>How far an attack on a foe can be made: a foe the owner sees is met within the
    /// stack's scout range, any other from <see cref="AttackBlindReach"/>.</summary>
    internal int DirectReach(MapStack stack, (int X, int Y) at)
    {
        var seen = Map.Players.TryGetValue(stack.Owner, out var owner)
                   && Map.Fog.GetValueOrDefault(owner.FogId) is { } fog
                   && Map.Contains(at.X, at.Y) && fog[at.X, at.Y];
        return seen ? ScoutRange(stack) : AttackBlindReach;
    }

    /// <summary>One offered tactic, answering the outcome the turn accounting spends (0 nothing,
    /// 1 free, 2 spent) and the option it is retold as.</summary>
    public (int Outcome, AiTacticOption Next) ExecuteTactic(AiTacticOption a, AiTacticTurn turn = null)
    {
        ArgumentNullException.ThrowIfNull(a);
        // An unprepared tactic is retold with its key stack as the acting stack.
        return a.Prep is null ? (Execute(a, turn), a with { Stack = a.KeyStack }) : ExecutePrepared(a, turn);
    }

    /// <summary>A merchant's or mage's site visit: buy at the merchant, otherwise at the mage.</summary>
    private int VisitShop(AiTacticOption a, AiTacticTurn turn)
    {
        var rng = turn?.Rng ?? (IRng)Rng;
        if (a.Type == AiActionType.VisitMerchant) AiTactics.BuyAtMerchant(this, turn, rng, a.Stack, a.Target);
        else AiTactics.BuyAtMage(this, turn, rng, a.Stack, a.Target);
        return 2;
    }

    /// <summary>Walk toward a trainer and train there once arrived.</summary>
    private int VisitTrainer(AiTacticOption a, AiTacticTurn turn)
    {
        var stack = Map.Stacks[a.Stack];
        var arrived = Near(PathFinder.Start(Map, stack), (a.X, a.Y), 1);
        if (!arrived)
        {
            var path = AiTactics.Route(this, stack, a);
            var step = AiToday(a.Stack, path, a);
            var (today, fired, cut) = step;
            if (today.Count == 0) return 1;
            var before = today.Count > 1 ? today[^2] : path.Points[0];
            if (AiMove(a.Stack, today, before, step.Path.ChargeFor(today.Count, cut), fired, cut, step.Path, strike: step.Attack, turn: turn)) return 1;
            // Arrival after walking needs every route point past the start walked today, no cut,
            // and an end beside the site. A shorter day trains on a later turn.
            arrived = !cut && today.Count == path.Points.Count - 1 && Near(new(today[^1].X, today[^1].Y), (a.X, a.Y), 1);
        }
        if (arrived) AiTactics.TrainAtSite(this, turn, a.Stack, a.Target);
        return 1;
    }

    private int VisitMercs(AiTacticOption a, AiTacticTurn turn)
    {
        var stack = Map.Stacks[a.Stack];
        var arrived = Near(PathFinder.Start(Map, stack), (a.X, a.Y), 1);
        if (!arrived)
        {
            var path = AiTactics.Route(this, stack, a);
            var step = AiToday(a.Stack, path, a);
            var (today, fired, cut) = step;
            if (today.Count == 0) return 1;
            var before = today.Count > 1 ? today[^2] : path.Points[0];
            if (AiMove(a.Stack, today, before, step.Path.ChargeFor(today.Count, cut), fired, cut, step.Path, strike: step.Attack, turn: turn)) return 2;
            arrived = !cut && today.Count == path.Points.Count - 1 && Near(new(today[^1].X, today[^1].Y), (a.X, a.Y), 1);
        }
        var rng = turn?.Rng ?? (IRng)Rng;
        if (arrived) AiTactics.HireAtMercs(this, turn, rng, a.Stack, a.Target);
        return 2;
    }

    /// <summary>A prepared attack's call: a bare attack preparation or an attack not yet ready is made as
    /// a plain attack; a spell preparation casts its spell; otherwise the helper stack walks toward
    /// the target and strikes it once beside it.</summary>
    private (int Outcome, AiTacticOption Next) ExecutePrepared(AiTacticOption a, AiTacticTurn turn)
    {
        var prep = a.Prep!;
        var attacker = Map.Stacks[a.Stack];
        if (prep.Kind == AiPrepKind.Attack) return (ExecuteAttack(a, turn), a);

        if (!AiTactics.AttackReady(this, attacker, a)) return (ExecuteAttack(a, turn), a);

        if (prep.Kind == AiPrepKind.Spell)
        {
            var cast = a with { Target = prep.CastTarget, X = prep.X, Y = prep.Y };
            CastSpell(attacker.Owner, prep.Id, prep.X, prep.Y, prep.SpellBank,
                      RequireBook().Spells.TryGetValue(prep.Id, out var spell) && spell.Category == SpellCategory.Summon ? a.Target : null);
            return (2, cast);
        }

        // The helper walks with Reach 0 and no direct flag, so it routes until it stands beside
        // the target.
        var helper = a with { Stack = prep.Id, Direct = false, Reach = 0 };
        if (!Map.Stacks.TryGetValue(prep.Id, out var recruit)) return (1, helper);
        var attackPoint = AttackPoint(a.Target);
        if (attackPoint is var (ex, ey) && Near(AiTactics.Position(Map, recruit), (ex, ey), 1))
            return ((HelperStrike(recruit.Id, a.Target, turn) ? 2 : 1), helper);

        var path = AiTactics.Route(this, recruit, helper);
        var step = AiToday(recruit.Id, path, helper);
        var (today, fired, cut) = step;
        if (today.Count == 0) return (1, helper);
        var before = today.Count > 1 ? today[^2] : path.Points[0];
        if (AiMove(recruit.Id, today, before, step.Path.ChargeFor(today.Count, cut), fired, cut, step.Path, strike: step.Attack, turn: turn)) return (2, helper);
        bool beside;
        if (!cut && attackPoint is { } point)
        {
            var (lx, ly) = point;
            beside = Near(new(today[^1].X, today[^1].Y), (lx, ly), 1);
        }
        else beside = false;

        // The outcome stays 2 whether or not the helper's strike lands.
        if (beside) HelperStrike(recruit.Id, a.Target, turn);
        return (2, helper);
    }

    /// <summary>The helper's blow: the warrior's strike, or - for a thief - a visit.</summary>
    private bool HelperStrike(string helperId, string targetId, AiTacticTurn turn)
    {
        // The target must still be on the map as a stack or a site, since earlier actions may have
        // removed it.
        if (!Map.Stacks.TryGetValue(helperId, out var helper) ||
            (!Map.Stacks.ContainsKey(targetId) && !Map.Sites.Any(f => f.Id.Equals(targetId, StringComparison.OrdinalIgnoreCase))))
            return false;
        if (AiTactics.KindOf(this, helper) == AiStackKind.Thief)
            AiTactics.ThiefVisit(this, turn?.Rng ?? (IRng)Rng, helperId, targetId);
        else return Strike(helperId, targetId);
        return true;
    }

    /// <summary>A stack's order changes to the one the tactic asks for, either its own order or
    /// its AI order; no change leaves the stack untouched.</summary>
    private int ExecuteChangeOrder(AiTacticOption a)
    {
        if (!Map.Stacks.TryGetValue(a.Stack, out var stack)) return 1;
        if (AiTacticOrders.ChangeOrder((StackOrder)stack.Order, (StackOrder)stack.AiOrder,
                                       AiTactics.KindOf(this, stack) is AiStackKind.Thief or AiStackKind.Rod,
                                       AiTactics.NeutralOwner(this, stack.Owner)) is not var (order, packed)) return 1;
        var stacks = Map.Stacks.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        // packed means the AI order changes. Either way, the matching order target is cleared.
        stacks[stack.Id] = packed
            ? stack with { AiOrder = (int)order, AiOrderTarget = "" }
            : stack with { Order = (int)order, OrderTarget = "" };
        State = State with { Looks = Retold(Looks, With(Map, stacks), Looks.Stacks) };
        return 1;
    }

    /// <summary>A stack is told to stay, on its own order or, when that already stays, on its AI order.</summary>
    private int ExecuteStand(AiTacticOption a)
    {
        if (!Map.Stacks.TryGetValue(a.Stack, out var stack)) return 1;
        var stacks = Map.Stacks.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        // The stack's own order is set first. Only a stack already staying gets its AI order set
        // to stay.
        stacks[stack.Id] = stack.Order != (int)StackOrder.Stand
            ? stack with { Order = (int)StackOrder.Stand, OrderTarget = "" }
            : stack with { AiOrder = (int)StackOrder.Stand, AiOrderTarget = "" };
        State = State with { Looks = Retold(Looks, With(Map, stacks), Looks.Stacks) };
        return 1;
    }

    /// <summary>Enter an undefended target with a stack that still has moves, or fight its defender.</summary>
    private bool Strike(string attackerId, string targetId) =>
        MapBattle.DefenderOf(Map, targetId) is null
            ? Map.Stacks.TryGetValue(attackerId, out var attacker) && attacker.Move > 0 &&
              Enter(attackerId, targetId).Refused is null
            : AiBattle(attackerId, targetId);

    /// <summary>Fight a defended target: the observer plays the battle when it can, otherwise it is
    /// played out automatically.</summary>
    private bool AiBattle(string attackerId, string targetId, bool duel = false, bool arrival = false)
    {
        // Duel and arrival fights go ahead with no moves left, while any other fight needs moves.
        if (!Map.Stacks.TryGetValue(attackerId, out var attacker) || (attacker.Move <= 0 && !duel && !arrival) ||
            MapBattle.DefenderOf(Map, targetId) is null) return false;
        var battle = StartBattle(attackerId, targetId, duel);
        // An observer that plays the battle supplies its turns. A null answer leaves the battle to
        // the automatic session.
        if (Observer?.Battle(battle) is { } turns)
        {
            FinishBattle(turns);
            return true;
        }
        var rules = Book.Rules;
        var session = new BattleSession(battle, new BattleSim(battle, Rng, rules.Constants), rules.Constants, true) { Auto = true };
        session.PlayOut(10000);
        FinishBattle(session.Log);
        return true;
    }
}
