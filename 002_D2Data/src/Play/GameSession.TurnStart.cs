using System;
using System.Collections.Generic;
using System.Linq;
using D2.Rules.Battle;
using D2.Rules.Map;
using D2.Rules.Magic;
using D2.Rules.Units;
using D2.Rules.Rng;

namespace D2.Data.Play;

/// <summary>
/// The campaign being played: the map state, the economy and the unit rules it runs on, and the
/// random streams. State is replaced wholesale between turns (never edited), so a savegame written
/// now restores to exactly the same game — including every future random choice.
/// </summary>
public sealed partial class GameSession
{
    /// <summary>
    /// Opens a player's turn: expired effects, his spies' report, the riots that end, regeneration,
    /// summons, the spread of his land, then the day's income. An AI player's income goes through
    /// the resource cheat unless <paramref name="purseIncome"/> is off, and he then gets the daily
    /// experience cheat.
    /// </summary>
    private MapState BeginTurn(MapState map, string playerId, bool grow, bool ai, List<string> report,
        bool spies = true, bool purseIncome = true)
    {
        var book = Book;

        var owner = map.Players[playerId];
        // The player's own stacks open the turn with their full day of moves.
        var stacks = map.Stacks.ToDictionary(p => p.Key, p => Same(p.Value.Owner, playerId) ? Copy(p.Value, p.Value.X, p.Value.Y, Allowance(map, p.Value)) : p.Value, StringComparer.OrdinalIgnoreCase);
        // Only casts still live are kept: this player's own from his last turn end now. Null is
        // passed when none was dropped.
        var liveSpellCasts = map.SpellCasts.Where(c => SpellCast.Live(c.TurnStop, map.Turn, Same(c.PlayerId, playerId))).ToList();
        var liveItemCasts = map.ItemCasts.Where(c => SpellCast.Live(c.TurnStop, map.Turn, Same(c.PlayerId, playerId))).ToList();
        map = With(map, stacks, spellCasts: liveSpellCasts.Count == map.SpellCasts.Count ? null : liveSpellCasts,
            itemCasts: liveItemCasts.Count == map.ItemCasts.Count ? null : liveItemCasts);
        map = ExpireEffects(map, playerId);

        if (spies) map = Spies(map, playerId);

        // Ended riots are only finished after regeneration, summons and land spread have run on
        // the map.
        var (afterRiotStart, ended) = BeginRiotEnds(map, playerId);
        map = afterRiotStart;
        map = Regenerate(map, playerId);
        map = ExpireSummons(map, playerId);

        var hasRace = book.Economy.Races.TryGetValue(owner.RaceId, out var race);
        IReadOnlySet<(int X, int Y)>? land = null;
        if (grow && hasRace && race.Playable && owner.CapturedBy.Length == 0)
        {
            try
            {
                var model = LandModel.Build(map, playerId, book.Economy, book.Land,
                    book.MountainLandmarks);
                // The same set feeds both the repaint and the day's income below.
                land = model.Certain(2);

                // Recolor returns the very same map when no tile changed, so keeping the old
                // reference is how the check below recognises a day without spread.
                var before = map;
                map = Recolor(map, land, Economy.TerrainOfRace(race.RaceType));
                // A day that moved no border says nothing.
                if (!ReferenceEquals(before, map) && Observer is not null)
                    Observer.Happened(LandSpread(before, map, playerId, land, model));
            }
            catch (ArgumentException)
            {
                // If the land model fails, the day has no spread, and income is computed with no
                // land set.
                land = null;
            }
        }

        map = FinishRiotEnds(map, ended);

        var difficulty = (Difficulty)State.Info.Difficulty;
        var income = Economy.DailyIncome(map, playerId, book.Economy, difficulty, land);
        // Human income is noted before the zero check, so a day with no income is noted as well.
        if (!ai) NoteIncome(playerId, income);
        if (income != Bank.Zero)
        {
            // Owner is read again because the map has been replaced since the start of the turn.
            owner = map.Players[playerId];
            var players = map.Players.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
            if (ai)
            {
                var (gold, spell) = Treasury.AiIncome(owner.Bank, owner.SpellBank, income);
                // With purseIncome off, the gold share computed above is discarded and the bank
                // stays as it was, while the spell share is still taken.
                gold = purseIncome
                    ? Treasury.AiResourceCheat(gold,
                        Economy.DailyIncome(map, playerId, book.Economy, difficulty, land),
                        book.AiCheats.Resource(difficulty))
                    : owner.Bank;
                players[playerId] = owner with { Bank = gold, SpellBank = spell };
            }
            else players[playerId] = owner with { Bank = Treasury.Apply(owner.Bank, income) };

            map = With(map, players: players);
            report.Add($"{playerId} доход {income.Gold}з");
        }

        // The experience cheat runs for an AI player even on a day with no income.
        return ai ? AiXpCheat(map, playerId) : map;
    }

    /// <summary>
    /// The daily unit-experience cheat of an AI player. Nothing happens when the cheat table gives
    /// no amount, while he is captured, or for a race that is not playable from
    /// <see cref="AiStackUnits.HighSuggestedLevel"/> suggested level on.
    /// </summary>
    private MapState AiXpCheat(MapState map, string playerId)
    {
        var percent = Book.AiCheats.UnitXp((Difficulty)State.Info.Difficulty);
        if (percent <= 0 || map.Players[playerId].CapturedBy.Length > 0) return map;
        if (!(Book.Economy.Races.TryGetValue(map.Players[playerId].RaceId, out var r) && r.Playable)
            && State.Info.SuggestedLevel >= AiStackUnits.HighSuggestedLevel)
            return map;

        // The humans' own fog grids (true = hidden); humans with no grid on the map are left out.
        var fogs = State.Info.Humans.Select(h => map.Players.TryGetValue(h, out var human)
                && map.Fog.TryGetValue(human.FogId, out var fog) ? fog : null)
            .OfType<bool[,]>().ToList();
        var units = map.Units.ToDictionary(u => u.Key, u => u.Value, StringComparer.OrdinalIgnoreCase);
        var built = map.Players[playerId].Buildings.ToHashSet(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, MapStack>? stacks = null;
        GeneratedImpls.Observe(_generated, map, Book);
        var maxLeader = map.Limits?.MaxLeader ?? 0;

        foreach (var s in map.Stacks.Values.Where(q => q.Owner == playerId))
        {
            var (sx, sy) = AiTactics.Position(map, s);
            if (Visible(fogs, sx, sy))
                Line(s.UnitIds, attack: false, warStack: s);
        }
        foreach (var site in map.Sites.Where(q => q.Owner == playerId))
        {
            var (ex, ey) = AiTactics.Entrance(site);
            if (Visible(fogs, ex, ey))
                Line(site.Guards, attack: true, warStack: null);
        }

        map = With(map, stacks, units);
        return map;

        // Some human sees the cell.
        static bool Visible(List<bool[,]> grids, int x, int y) =>
            grids.Any(g => x >= 0 && y >= 0 && x < g.GetLength(0) && y < g.GetLength(1) && !g[x, y]);

        // Each living unit that gains experience gets the day's share of its threshold (a fort's
        // garrison twice over). A stack's unit advances as after a battle; a guard with no stack
        // stops one point short of its threshold.
        void Line(IReadOnlyList<string> unitIds, bool attack, MapStack? warStack)
        {
            foreach (var id in unitIds)
            {
                if (!units.TryGetValue(id, out var u) || u.Hp <= 0) continue;
                var category = Book.CategoryOf(u.TypeId).GetValueOrDefault();
                if (!Experience.GainsXp(category)
                    || category == UnitCategory.Leader && maxLeader > 0 && u.Level >= maxLeader) continue;
                var next = Book.XpNextOf(u.TypeId, u.Level);
                var gain = Experience.AiDailyXp(next, percent, attack);
                if (gain <= 0) continue;
                if (warStack is null)
                {
                    units[id] = u with { Xp = Math.Max(u.Xp, Math.Min(u.Xp + gain, next - 1)) };
                    continue;
                }
                stacks ??= map.Stacks.ToDictionary(q => q.Key, q => q.Value, StringComparer.OrdinalIgnoreCase);
                var host = stacks[warStack.Id];
                var (after, skills) = BattleAftermath.Advance(With(map, stacks, units), u, host, u.Xp + gain, Book, null, gain);
                units[id] = after;
                if (skills != host.UpgradeCount) stacks[host.Id] = host with { UpgradeCount = skills };
            }
        }
    }

    /// <summary>
    /// Repaints the given tiles with a race's terrain, keeping the rest of each tile's bits.
    /// </summary>
    private MapState Recolor(MapState map, IReadOnlySet<(int X, int Y)> land, int terrain)
    {
        Tile[,]? tiles = null;
        foreach (var (x, y) in land)
        {
            var t = map.Tiles[x, y];
            if (t.Terrain == terrain) continue;
            // The tiles are cloned on the first real change only. With no change the same map
            // instance comes back, which is what BeginTurn relies on.
            tiles ??= (Tile[,])map.Tiles.Clone();
            // Only the low three bits are replaced, so terrain must fit in 0–7. Example: Raw
            // 0b1010_0011 repainted with terrain 5 gives 0b1010_0101.
            tiles[x, y] = new Tile((byte)((t.Raw & ~7) | terrain));
            // A forest tile spends one draw from Crt even though the draw is unused. Dropping it
            // shifts every later random choice, so a reloaded save would no longer replay the same
            // game.
            if (t.Ground == Ground.Forest) Crt.Next();
        }

        return tiles is null ? map : WithTiles(map, tiles);
    }

    /// <summary>
    /// Opens a battle of a stack against a target: the attacker's move is spent, both sides come
    /// out of hiding, and an observer is told where the fight started.
    /// </summary>
    public BattleState StartBattle(string attackerId, string targetId, bool duel = false)
    {
        if (Book is null) throw new InvalidOperationException("партия без правил боя");
        if (_battle is not null) throw new InvalidOperationException("бой уже идёт");

        // In a sortie the free-standing, invisible target strikes first. Roles swap, and the named
        // attacker becomes the defender.
        var sortie = !duel && Map.Stacks.TryGetValue(targetId, out var target) && target.Inside.Length == 0
            && Invisible(targetId);
        var defender = sortie
            ? attackerId
            : MapBattle.DefenderOf(Map, targetId) ?? throw new InvalidOperationException(
            $"у {targetId} нет защитников — это вход, а не бой");

        var attacker = Map.Stacks[attackerId];
        var side = sortie ? targetId : attackerId;
        AttackRelations(Map.Stacks[side].Owner, sortie ? attackerId : targetId);

        Unhide(attackerId);
        // The target may be a site rather than a stack, and only stacks are unhidden.
        if (Map.Stacks.ContainsKey(targetId)) Unhide(targetId);

        // A duel costs no movement.
        var move = duel ? attacker.Move : Movement.AfterAttack(DayAllowance(attacker), attacker.Move);
        var stacks = Map.Stacks.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        stacks[attacker.Id] = Copy(attacker, attacker.X, attacker.Y, move);
        // Looks are refreshed with the spent move before the battle is built from the map.
        State = State with { Looks = Retold(Looks, With(Map, stacks), Looks.Stacks) };
        var state = MapBattle.Build(Map, side, defender, Book, State.Info.Difficulty,
            sortie ? Map.Stacks[side].Move : move, duel);

        var ids = new BattleIds(Map.IdNext, [.. Map.Units.Keys], side);
        state.NewUnitId = ids.NewUnit;

        // The battle draws from the same stream as the map, so the snapshot captures its future
        // rolls too.
        state.ProcessRand = Crt;

        // HP and XP before the fight are recorded, and kills are later judged against them.
        _battle = new BattleStart(state,
            state.Units.ToDictionary(u => u.Id, u => u.Hp, StringComparer.OrdinalIgnoreCase),
            targetId, ids,
            state.Units.ToDictionary(u => u.Id, u => u.Xp, StringComparer.OrdinalIgnoreCase));

        // A stack standing free is attacked where it stands, anything else at its entrance.
        if (Observer is { } o)
        {
            var (ax, ay) = Map.Stacks.TryGetValue(targetId, out var stack) && stack.Inside.Length == 0
                ? (stack.X, stack.Y)
                : D2.Rules.Map.PathFinder.EntranceOf(Map, targetId) ?? (attacker.X, attacker.Y);
            o.Happened(new TurnSight(TurnSightKind.BattleStarted, attacker.Owner, ax, ay,
                attackerId, false));
        }

        return state;
    }

    public VisitReport? FinishBattle(IReadOnlyList<TurnRecord> log)
    {
        EndBattle(log);
        return CommitBattle();
    }

    /// <summary>
    /// Settles the running battle — kills, spent items, awards and new unit ids — and keeps the
    /// result waiting for <see cref="CommitBattle"/>.
    /// </summary>
    public void EndBattle(IReadOnlyList<TurnRecord> log)
    {
        var b = _battle ?? throw new InvalidOperationException("боя нет");
        if (Book is null) throw new InvalidOperationException("боя нет");

        // Kills, spent items and the summary read the battle as fought. They must run before
        // AfterBattle is applied to its state.
        var kills = BattleAftermath.Kills(b.State, b.HpBefore, log, Book);
        var spent = MapBattle.SpendItems(Map, b.State, Book);
        var summary = Summary(b);

        BattleSim.AfterBattle(b.State);
        var fought = BattleAftermath.Award(MapBattle.Apply(spent, b.State), b.State, kills, Book,
            State.Info.Difficulty, State.Info.SuggestedLevel, State.Events.SubraceOwners, _generated);

        // The map's id counter moves only when the battle issued new unit ids.
        if (b.Ids.Issued > 0)
            fought = With(fought, idNext: b.Ids.Next);

        // The result waits for CommitBattle. Clearing _battle lets the next StartBattle through.
        _ending = (b, spent, fought, summary);
        _battle = null;
    }

    /// <summary>Takes every item off a stack whose leader is dead.</summary>
    private void UnequipFallen(string group)
    {
        if (!Map.Stacks.TryGetValue(group, out var s) || s.LeaderAlive)
            return;

        for (var slot = 0; slot < D2.Rules.Magic.Equipment.Slots(s).Count; slot++)
            UnequipItem(group, slot);
    }

    /// <summary>
    /// The current state with this session's random positions, reloadable without recomputing
    /// anything.
    /// </summary>
    public GameState SnapshotWithoutSummaries() => State with
    {
        Random = new RandomStreams(Rng.Index, Rng.TableSnapshot(), Crt.State),
    };

    private static BattleSummary Summary(BattleStart battle)
    {
        var state = battle.State;
        var units = state.Units.Concat(state.Gone)
            .ToDictionary(u => u.Id, u => u, StringComparer.OrdinalIgnoreCase);
        // Each used entry names the bearer's battle item at its index; entries with no item are
        // dropped.
        IReadOnlyList<string> items = [.. state.UsedItems.Select(u => units.TryGetValue(u.UnitId, out var bearer)
            && u.Index >= 0 && u.Index < bearer.BattleItems.Count ? bearer.BattleItems[u.Index].Id : null).OfType<string>()];
        var attackers = Order(true);
        var defenders = Order(false);

        // Ids are sorted case-insensitively, so the summary does not depend on the order of the
        // unit list. Units hidden off the field are left out.
        IReadOnlyList<string> Order(bool attacker) => [.. state.Units.Where(u => u.Attacker == attacker && !u.Hidden).Select(u => u.Id).Order(StringComparer.OrdinalIgnoreCase)];

        return new BattleSummary(attackers, defenders, items,
            state.Units.Count(u => u.Attacker && u.Retreated),
            state.Units.Count(u => !u.Attacker && u.Retreated),
            RetreatedUnits: [.. state.Units.Where(u => u.Retreated).Select(u => u.Id).Order(StringComparer.OrdinalIgnoreCase)]);
    }
}
