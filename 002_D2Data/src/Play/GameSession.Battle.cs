using D2.Data.Map;
using D2.Rules.Battle;
using D2.Rules.Map;

namespace D2.Data.Play;

public sealed partial class GameSession
{
    public VisitReport? CommitBattle()
    {
        // The pending ending is consumed here and cleared, so the battle can be committed only
        // once and a second call throws.
        if (_ending is not var (battle, fought, settled, summary)) throw new InvalidOperationException("конец боя не посчитан");
        _ending = null;
        var before = Map;
        // The looks of the stacks still standing are kept as they are.
        var stacks = Looks.Stacks.Where(looks => settled.Stacks.ContainsKey(looks.Id)).ToList();
        var attackerId = battle.State.AttackerGroup;
        var defenderId = battle.State.DefenderGroup;
        var winner = settled.Stacks.ContainsKey(attackerId) && !battle.State.Units.Any(u => !u.Attacker && u.Alive) ? attackerId : defenderId;
        // PartyWonBattles — сам наступавший воин: добивший обруч ломал не он, слава не его; кто погиб, на том непечатно
        if (settled.Stacks.TryGetValue(winner, out var fighting))
        {
            // The copy uses a case-insensitive comparer before the winner's BattlesWon is raised
            // by one.
            var stackCopy = settled.Stacks.ToDictionary(
                pair => pair.Key,
                pair => pair.Value,
                StringComparer.OrdinalIgnoreCase);
            stackCopy[winner] = fighting with { BattlesWon = fighting.BattlesWon + 1 };
            settled = With(settled, stackCopy);
        }
        // первый выживший берёт руины себе — тут же, не дожидаясь ночи (Game.pas:3275), иначе последний удар не в счёт
        if (Map.Stacks.TryGetValue(attackerId, out var attacker) && !IsNeutral(attacker.Owner)) settled = WithRuinVisitor(settled, battle.Target, attacker.Owner);
        // The killer is the owner of the winning stack if it is still on the map. Otherwise it is
        // the owner of the site that won (its guards) or whose garrison stack won. Failing both,
        // it is empty.
        var killer = Map.Stacks.TryGetValue(winner, out var victor) ? victor.Owner : settled.Sites.FirstOrDefault(site => Same(site.Id, winner) || site.StackId.Length > 0 && Same(site.StackId, winner))?.Owner ?? "";
        var dead = Map.Stacks.Values.Where(stack => !settled.Stacks.ContainsKey(stack.Id))
            .Select(stack => new DestroyedStack(stack.Id, killer, stack.TemplateId)).ToList();
        if (dead.Count > 0) settled = WithDestroyed(settled, [.. settled.Destroyed, .. dead]);
        // карман у строя, уничтоженного в бою, выпадает с тем занавесом, в котором выпал на него сам (Game.pas:4276/TStackList.Destroy на :2883): отряд его возьмётся на миг и кинет, а своего приоткроет позже
        settled = Buried(settled, Map.Stacks.Values.Where(stack => !settled.Stacks.ContainsKey(stack.Id) && stack.Items.Count > 0), winner, killer);
        // лагерь каждого строя REAL checkpoint id: StackGetCampItems — сначала стек, не лидер (Game.pas:748)
        var loot = new List<LootResult>();
        // This is a snapshot taken before looting. Each stack is looted in the form it had in
        // battle, when there is one, and each result's map feeds the next.
        foreach (var stack in Map.Stacks.Values.Where(stack => !settled.Stacks.ContainsKey(stack.Id)).ToList())
        {
            var result = Loot(settled, fought.Stacks.GetValueOrDefault(stack.Id) ?? stack, winner);
            settled = result.Map;
            loot.Add(result);
        }
        // Map has not been replaced yet, so this is the same set of fallen stacks recorded as dead
        // above.
        if (Observer is { } watching) foreach (var gone in Map.Stacks.Values.Where(stack => !settled.Stacks.ContainsKey(stack.Id)).ToList())
        {
            if (IllusionKilled(gone, winner) is { } sight) watching.Happened(sight);
            watching.Happened(new(TurnSightKind.Death, gone.Owner, gone.X, gone.Y, gone.Id,
                settled.Tombs.Any(tomb => tomb.X == gone.X && tomb.Y == gone.Y)));
        }
        State = State with {
            // пакет на земле ведётся как сумка (СПРАВКА перепись) и не растворяется после битвы
            Looks = Retold(Looks, settled, stacks) with
            {
                Forts = FortLooks(Looks.Forts, settled),
                Tombs = [.. settled.Tombs.Select(t => new TombLook(t.Id, t.X, t.Y))],
                Bags = [.. Looks.Bags, .. loot.Select(result => result.Bag).OfType<BagLook>()],
            } };
        foreach (var looted in loot) AnnounceLoot(looted);
        UnequipFallen(attackerId);
        UnequipFallen(defenderId);
        RetreatFled(battle.State, attackerId, defenderId);
        VisitReport? report = null;
        // A neutral-owned target cannot be entered by a neutral-owned attacker. The entry
        // condition below checks this.
        var neutral = settled.Sites.Any(site => site.Id == battle.Target && IsNeutral(site.Owner));
        // сдавшийся встал не на место боя, а ВСЕГДА в тот город от которого наступал: и в свой — в нём его не ждут,
        //   и в чужой — в опустевшем (Game.pas:4610 — Occ[LastAttackerX, LastAttackerY])
        var entry = battle.Target;
        // When the target is not a site and the defender stack is gone, the attacker enters the
        // site the defender stood inside.
        if (!settled.Sites.Any(site => site.Id == entry) && !settled.Stacks.ContainsKey(defenderId) && before.Stacks.TryGetValue(defenderId, out var refugee) && refugee.Inside.Length > 0) entry = refugee.Inside;
        // осадный лагерь: сам стек вошёл (Game.pas:14262 — MoveTo(LastDefenderX)).
        //   Нейтрал — только когда ЕГО город уже взят (Game.pas:14244)
        if (settled.Stacks.TryGetValue(attackerId, out var entering) && settled.Sites.Any(site => site.Id == entry) && MapBattle.DefenderOf(settled, entry) is null
            && (!neutral || !IsNeutral(entering.Owner)))
            report = Enter(attackerId, entry, false, neutral);
        Observer?.BattleEnded(Outcome(battle, winner, before) with
        {
            AttackerClasses = summary.AttackerClasses, DefenderClasses = summary.DefenderClasses, ItemsUsed = summary.Items,
            AttackersRetreated = summary.AttackersRetreated, DefendersRetreated = summary.DefendersRetreated,
            RetreatedUnits = summary.RetreatedUnits,
        });
        // The winner is passed only if its stack still exists after the battle is settled.
        RunEvents("", Map.Stacks.ContainsKey(winner) ? winner : "");
        return report;
    }

    /// <summary>Дорога ли это: в идентификаторе с 4-й позиции стоит «RA» (Game.pas:4436).</summary>
    private static bool IsRoad(string id) => id.Length >= 6 && id.AsSpan(4, 2).Equals("RA", StringComparison.OrdinalIgnoreCase);

    // Строй защитника, чьи бойцы отступили или скрылись, отходит на соседнюю клетку прочь от нападавшего (Game.pas:4420)
    private void RetreatFled(BattleState state, string attackerId, string defenderId)
    {
        var map = Map;
        // Stacks inside a site never step aside.
        if (!map.Stacks.TryGetValue(defenderId, out var defender) || defender.Inside.Length > 0
            || !map.Stacks.TryGetValue(attackerId, out var attacker)) return;
        if (state.Units.Any(u => !u.Attacker && u.OnField)) return; // дрался до конца боя
        if (!state.Units.Any(u => !u.Attacker && u.Alive && (u.Retreated || u.Hidden))) return;

        var options = MoveOptionsOf(defender);
        // от нападавшего: место за ним, и соседние с той же стороны, от середины к сторонам
        var from = (Math.Sign(defender.X - attacker.X), Math.Sign(defender.Y - attacker.Y));
        var ring = RetreatRing;
        // If the direction is not in the ring, for example (0,0) when both share a cell, the
        // search starts at index 0.
        int start = Math.Max(0, Array.IndexOf(ring, from));
        (int x, int y)? spot = null;
        for (int step = 0; step < ring.Length && spot is null; step++)
        {
            // From start 3 the order runs 3, 2, 4, 1, 5, 0, 6. A negative index is skipped rather
            // than wrapped, and only ring.Length steps are tried.
            int index = (start + step / 2 - (step % 2 == 1 ? step : 0)) % ring.Length;
            if (index < 0) continue;
            var point = (defender.X + ring[index].Item1, defender.Y + ring[index].Item2);
            if (map.Contains(point.Item1, point.Item2)
                && PathFinder.CellCost(map, defender, point.Item1, point.Item2, options, MovementRules.Vanilla) != 0) spot = point;
        }
        if (spot is not var (nx, ny)) return; // некуда — стоит где стоял
        Relocate(defender.Id, (nx, ny), PathFinder.Facing(new(defender.X, defender.Y, 0, 0), new(nx, ny, 0, 0)));
        // оставшийся отряд вытеснен на новые клетки — разведка там: у стека она уже была послана на старые,
        //   известное не забывается
        var after = Map;
        // Fog is revealed around the new cell from the map as it stands after the move, and only
        // for a non-neutral owner that has fog.
        if (after.Players.TryGetValue(defender.Owner, out var side) && !IsNeutral(defender.Owner)
            && after.Fog.TryGetValue(side.FogId, out var defenderFog))
            Fog.Reveal(defenderFog, nx, ny, ScoutRange(after, after.Stacks[defender.Id]), FogShape.Circle);
    }

    // убитая иллюзия расходится листвой (Game.pas:10071 — а убитого сверстника молчит, :9044)
    private TurnSight? IllusionKilled(MapStack gone, string winner)
    {
        // A notice is raised only for an illusion leader whose winner is still on the map and is
        // not neutral.
        if (!IsIllusion(gone.LeaderId) || !Map.Stacks.TryGetValue(winner, out var slayer) || IsNeutral(slayer.Owner)) return null;
        return new TurnSight(TurnSightKind.IllusionKilled, gone.Owner, gone.X, gone.Y, gone.Id, false)
        {
            Ids = [.. slayer.UnitIds, .. gone.UnitIds],
        };
    }

    /// <summary>The battle's record for the watchers: each side's owner as the map stood before it,
    /// the units each side lost, and the experience each side earned from the enemies it killed.</summary>
    private static BattleOutcome Outcome(BattleStart battle, string winner, MapState before)
    {
        var state = battle.State;
        string OwnerOf(string group) => before.Stacks.TryGetValue(group, out var stack) ? stack.Owner
            : before.Sites.FirstOrDefault(s => Same(s.Id, group))?.Owner ?? "";
        List<BattleUnit> Fallen(bool attacker) => [.. state.Units.Where(u => u.Attacker == attacker && !u.Alive)];
        var attackersFallen = Fallen(true);
        var defendersFallen = Fallen(false);
        return new(state.AttackerGroup, OwnerOf(state.AttackerGroup), state.DefenderGroup, OwnerOf(state.DefenderGroup),
            winner, state.Round, attackersFallen.Count, defendersFallen.Count,
            defendersFallen.Sum(u => u.Type.XpKilled), attackersFallen.Sum(u => u.Type.XpKilled), before.Turn);
    }

    private bool LeaderCaptures(MapState map, MapStack stack)
    {
        var book = Book;
        // With no book, or with the leader unknown, capture is allowed.
        if (book is null || !map.Units.TryGetValue(stack.LeaderId, out var leader)) return true;
        // An unknown category becomes -1, which passes the check against category 1.
        var category = book.CategoryOf(leader.TypeId) ?? -1;
        // командир флота только в море, но сидит в морском городе: сам он город не берёт (Game.pas:9649)
        return category != UnitCategory.Noble && Fortifications.CanCapture(category, book.LeaderCategoryOf(leader.TypeId));
    }
}
