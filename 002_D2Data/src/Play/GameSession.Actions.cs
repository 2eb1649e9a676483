using D2.Rules.Magic;
using D2.Rules.Map;
using D2.Rules.Rng;

namespace D2.Data.Play;

/// <summary>
/// Thief actions, plus the few monster actions that move things between
/// players: stealing items and spells, assassination, bribing a fort, riots,
/// gold transfers and the row shuffle of a group.
/// </summary>
public sealed partial class GameSession
{
    /// <summary>
    /// steal: the thief takes one item from another stack.
    /// The pick must name an item in that pile, or be null to let the engine
    /// choose the first; anything else is refused and nothing changes.
    /// </summary>
    private string StealItem(string thiefId, string targetId, string? pick)
    {
        var stack = Map.Stacks[targetId];
        string? item = pick ?? stack.Items.FirstOrDefault();
        // An explicit pick must be in the pile ignoring case. An empty result means nothing was
        // stolen and the state is unchanged.
        if (item is null || !stack.Items.Contains(item, StringComparer.OrdinalIgnoreCase))
            return "";

        // an equipped item is taken off before it leaves the stack
        for (int s = 0; s < 7; s++)
            if (Same(Equipment.Slots(Map.Stacks[targetId])[s], item))
                UnequipItem(targetId, s);

        // Map is read only after the unequip loop, because UnequipItem replaces the state and an
        // earlier snapshot would undo its changes when written back.
        var st = Map;
        var nextStacks = st.Stacks.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        nextStacks[targetId] = nextStacks[targetId] with { Items = [.. nextStacks[targetId].Items.Where(i => !Same(i, item))] };
        nextStacks[thiefId] = nextStacks[thiefId] with { Items = [.. nextStacks[thiefId].Items, item] };

        State = State with { Looks = Retold(Looks, With(st, stacks: nextStacks),
            Looks.Stacks) };
        return item;
    }

    /// <summary>
    /// Spells <paramref name="thiefOwner"/> could steal from
    /// <paramref name="ownerId"/>: those the owner knows that are not
    /// creation spells and that the thief's player does not know yet.
    /// </summary>
    public IReadOnlyList<string> StealableSpells(string thiefOwner, string ownerId)
    {
        var st = Map;
        var book = Book;
        if (book is null || !st.Players.TryGetValue(ownerId, out var owner) ||
            !st.Players.TryGetValue(thiefOwner, out var me)) return [];
        var spells = book.Spells;
        // A spell missing from the book counts as not a creation spell, so it can be stolen. Names
        // are matched ignoring case.
        return [.. owner.KnownSpells.Where(s =>
            (!spells.TryGetValue(s, out var spell) || spell.Category != SpellCategory.Summon) &&
            !me.KnownSpells.Contains(s, StringComparer.OrdinalIgnoreCase))];
    }

    /// <summary>
    /// The thief's player learns one spell of the fortress owner.
    /// <paramref name="pick"/> must be one of <see cref="StealableSpells"/>,
    /// or null to take the first that qualifies; anything else is refused and
    /// nothing changes. The spell is stored upper-case.
    /// </summary>
    private string StealSpell(string thiefOwner, string fortId, string? pick)
    {
        var st = Map;
        var thief = st.Players[thiefOwner];
        var site = st.Sites.First(f => Same(f.Id, fortId));
        var pool = StealableSpells(thiefOwner, site.Owner);
        var spell = pick ?? pool.FirstOrDefault();
        // Only spells from the pool are accepted. "" is returned on refusal.
        if (spell is null || !pool.Contains(spell, StringComparer.OrdinalIgnoreCase)) return "";

        var nextPlayers = st.Players
            .ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        nextPlayers[thief.Id] = thief with
        {
            KnownSpells = [.. thief.KnownSpells, spell.ToUpperInvariant()]
        };

        State = State with { Looks = Retold(Looks, With(st,
            players: nextPlayers), Looks.Stacks) };
        Given(TurnSightKind.SpellsGiven, thief.Id, site.X, site.Y, source: fortId,
            ids: new[] { spell.ToUpperInvariant() });
        return spell.ToUpperInvariant();
    }

    /// <summary>
    /// assassinate: kill one living unit of the target stack, or of the
    /// guards of the target site. A stack with a single living unit is killed
    /// outright. Otherwise the non-leader worth the least experience when
    /// killed dies (the leader if there is no other). When a site's last
    /// guard dies and the thief's stack exists, the site's guards are cleared
    /// and the thief enters the site.
    /// </summary>
    internal string Assassinate(string targetId, string thiefStackId = "")
    {
        var st = Map;
        var book = RequireBook();
        var named = st.Stacks.TryGetValue(targetId, out var stack);
        IReadOnlyList<string> ids = named
            ? stack!.UnitIds
            : st.Sites.FirstOrDefault(f => Same(f.Id, targetId))?.Guards ?? [];
        string leader = named ? stack!.LeaderId : "";
        var live = ids.Where(id => st.Units.TryGetValue(id, out var u) && u.Hp > 0).ToList();
        if (live.Count == 0) return "";
        // Only a named stack dies whole. A site with one guard goes through the least-experience
        // path below.
        if (named && live.Count == 1)
        {
            // a lone unit: the whole stack goes
            KillStack(targetId, thiefStackId);
            return live[0];
        }

        // the non-leader worth the least experience when killed
        string? victimId = null;
        int victimExp = 0;
        foreach (var u in live.Where(id => !Same(id, leader)))
        {
            var unit = st.Units[u];
            var g = book.Grown(unit.TypeId, unit.Level);
            int exp = g?.Type.XpKilled ?? 0;
            // On a tie the earlier unit in list order stays chosen. Units with no grown type count
            // as worth 0.
            if (victimId is not null && exp >= victimExp) continue;
            victimId = u;
            victimExp = exp;
        }
        victimId ??= leader;
        if (!st.Units.TryGetValue(victimId, out var victim)) return "";

        var nextUnits = st.Units.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        nextUnits[victimId] = victim with { Hp = 0 };
        var sites = st.Sites;
        // Here a single living guard means the victim was the last one. Without an existing thief
        // stack the guard only dies and the site keeps its guard list.
        bool cleared = !named && live.Count == 1 && Map.Stacks.ContainsKey(thiefStackId);
        if (cleared)
        {
            // the site's last guard is gone: the site is left unguarded
            foreach (var body in ids) nextUnits.Remove(body);
            sites = [.. sites.Select(s => Same(s.Id, targetId)
                ? s with { Guards = [], GuardSlots = [] }
                : s)];
        }
        // The state is committed before Enter, so the thief enters a site that already has no
        // guards.
        State = State with { Looks = Retold(Looks, With(st, units: nextUnits, sites: sites), Looks.Stacks) };
        if (cleared) Enter(thiefStackId, targetId);
        return victimId;
    }

    /// <summary>
    /// bribe: the thief's player pays the bribe, the fort's stack and guards
    /// are removed, and the site is captured by the thief at the current site.
    /// </summary>
    private void BribeFort(string thiefId, string fortId)
    {
        var st = Map;
        var fort = st.Sites.First(s => Same(s.Id, fortId));
        int bribe = BribeCost(fort);
        var thief = st.Stacks[thiefId];

        // the thief's own player pays the treasury
        var nextPlayers = st.Players.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        var owner = nextPlayers[thief.Owner];
        nextPlayers[thief.Owner] = owner with
        {
            Bank = Treasury.Pay(owner.Bank, new Bank(bribe, 0, 0, 0, 0, 0))
        };

        if (fort.StackId.Length > 0) KillStack(fort.StackId, thiefId);
        // Map is read again after KillStack so the removed stack stays gone. The player changes
        // still come from the earlier snapshot.
        st = Map;
        var nextUnits = st.Units
            .Where(p => !fort.Guards.Contains(p.Key, StringComparer.OrdinalIgnoreCase))
            .ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);

        var captured = Thieves.Bribe(fort, st.Stacks[thiefId]);
        var nextSites = st.Sites
            .Select(s => Same(s.Id, fortId) ? captured : s).ToList();
        var mid = With(st, units: nextUnits, players: nextPlayers, sites: nextSites);
        if (fort.Kind == SiteKind.Village)
            mid = VillageCaptured(mid, fort, captured).Map;
        // The site is looked up again because VillageCaptured may have replaced the captured site.
        captured = mid.Sites.First(s => Same(s.Id, fortId));
        var looks = Retold(Looks, mid, Looks.Stacks);
        // The fort views are rebuilt from the new map after capture.
        looks = looks with { Forts = FortLooks(looks.Forts, looks.Map) };
        State = State with { Looks = Inside(looks, looks.Map, looks.Map.Stacks[thiefId], captured) };
    }

    /// <summary>
    /// Starts a riot in the fort: the turn it ends is drawn from the thief
    /// rules and stored on the site.
    /// </summary>
    private void Riot(string fortId)
    {
        var st = Map;
        // A new CrtRng over Crt is made on each call to draw the end turn from the current turn.
        int end = Fortifications.RiotEnd(
            ThiefRules, st.Turn, new CrtRng(Crt));
        var sites = st.Sites
            .Select(s => Same(s.Id, fortId) ? s with { RiotTurn = end } : s)
            .ToList();
        State = State with { Looks = Retold(Looks, With(st, sites: sites), Looks.Stacks) };
    }

    /// <summary>
    /// Sets the movement points a stack has left.
    /// </summary>
    private void SetMove(string stackId, int left)
    {
        var nextStacks = Map.Stacks
            .ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        nextStacks[stackId] = nextStacks[stackId] with { Move = left };
        State = State with { Looks = Retold(Looks, With(Map, stacks: nextStacks), Looks.Stacks) };
    }

    /// <summary>
    /// Shuffles the six row positions of a group and moves each unit to its
    /// new position; a move the cells refuse is skipped.
    /// </summary>
    internal void Misfit(string groupId, IRng rng)
    {
        var cells = GroupCells(groupId);
        if (cells is null) return;
        // rows is a permutation of 0..5. For example, [3,0,5,1,4,2] sends unit 0 to position 3.
        var rows = Enumerable.Range(0, 6).ToList();
        AiGift.Shuffle(rng, rows);

        // Unit k goes to rows[k], so the group must hold at most six units or the index runs past
        // the permutation.
        for (int k = 0; k < cells.Units.Count; k++)
        {
            // The position is read again each pass because an earlier move can shift other units.
            int p = cells.PositionOf(cells.Units[k]);
            if (p < 0 || p == rows[k]) continue;
            var hit = Within(cells, p, rows[k]);
            // When Within refuses (null), the previous layout is kept and the later moves start
            // from it.
            if (hit is not null) cells = hit;
        }
        SetCells(groupId, cells);
    }

    /// <summary>
    /// A thief's player takes one spell from a mage's site: the site loses
    /// it and the player learns it. <paramref name="pick"/> must be a spell
    /// of the site the player does not know yet, or null to take the first
    /// such spell.
    /// </summary>
    internal string StealFromMage(string thiefOwner, string siteId, string? pick)
    {
        var st = Map;
        var mage = st.Sites.FirstOrDefault(s => Same(s.Id, siteId));
        if (mage is null) return "";
        var me = st.Players[thiefOwner];
        string? spell = pick ??
            mage.Spells.FirstOrDefault(s => !me.KnownSpells.Contains(s, StringComparer.OrdinalIgnoreCase));
        if (spell is null || !mage.Spells.Contains(spell, StringComparer.OrdinalIgnoreCase) ||
            me.KnownSpells.Contains(spell, StringComparer.OrdinalIgnoreCase)) return "";

        var sites = st.Sites
            .Select(s => ReferenceEquals(s, mage)
                ? s with { Spells = s.Spells.Where(x => !Same(x, spell)).ToList() }
                : s).ToList();
        var players = st.Players.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        players[me.Id] = me with { KnownSpells = [.. me.KnownSpells, spell.ToUpperInvariant()] };
        State = State with { Looks = Retold(Looks, With(st, players: players, sites: sites), Looks.Stacks) };
        Given(TurnSightKind.SpellsGiven, me.Id,
            mage.X, mage.Y, source: siteId, ids: new[] { spell.ToUpperInvariant() });
        return spell.ToUpperInvariant();
    }

    /// <summary>
    /// Gold moves from one player to another with no stack attached.
    /// </summary>
    private void MoveGold(string fromPlayer, string toPlayer, int amount)
    {
        var st = Map;
        var players = st.Players.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        var cost = new Bank(amount, 0, 0, 0, 0, 0);
        // Pay runs before Apply. If both ids are the same player, Apply works on the already-paid
        // entry. For example, amount 50 gives Bank(50,0,0,0,0,0), with gold as the first field.
        players[fromPlayer] = players[fromPlayer] with { Bank = Treasury.Pay(players[fromPlayer].Bank, cost) };
        players[toPlayer] = players[toPlayer] with { Bank = Treasury.Apply(players[toPlayer].Bank, cost) };
        State = State with { Looks = Retold(Looks, With(st, players: players), Looks.Stacks) };
    }
}
