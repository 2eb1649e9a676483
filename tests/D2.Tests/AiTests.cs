using D2.Data.Battle;
using D2.Data.Map;
using D2.Data.Play;
using D2.Rules.Battle;
using D2.Rules.Map;
using D2.Rules.Rng;

namespace D2.Tests;

/// <summary>The computer's turns inside EndTurn, as the map's end-turn button runs them.</summary>
public class AiTests
{
    [Fact]
    public void TheComputersLeaderAttacksAWeakHumanStackNextToItsCapital()
    {
        // A lone wounded soldier of the human's stands by the computer's capital, as a loaded save brings it.
        var state = SmallGame.Begin().Snapshot();
        var map = state.Looks.Map;
        const string weak = "S143KC0009", unit = "S143UN0009";
        var subrace = map.Stacks.Values.First(x => x.Owner == SmallGame.Human).Subrace;
        var looks = state.Looks with
        {
            Map = map with
            {
                Units = new Dictionary<string, MapUnit>(map.Units, StringComparer.OrdinalIgnoreCase)
                    { [unit] = new MapUnit { Id = unit, TypeId = SmallGame.Soldier, Hp = 10 } },
                Stacks = new Dictionary<string, MapStack>(map.Stacks, StringComparer.OrdinalIgnoreCase)
                {
                    [weak] = new MapStack { Id = weak, Owner = SmallGame.Human, Subrace = subrace, LeaderId = unit, X = 9, Y = 7,
                        Inside = "", UnitIds = [unit], Slots = [0, -1, -1, -1, -1, -1], Equipment = [.. Enumerable.Repeat("", 7)],
                        Order = 1, AiOrder = 1 },
                },
                Plan = new Dictionary<(int, int), IReadOnlyList<string>>(map.Plan) { [(9, 7)] = [weak] },
            },
            Stacks = [.. state.Looks.Stacks, new StackLook(weak, 9, 7, SmallGame.Human, subrace, SmallGame.Soldier, true, true, 0, "", false)],
        };
        var s = new GameSession(state with { Looks = looks }, MapArtData.Empty, SmallGame.Book());
        var leader = s.Map.Sites.First(x => x.Id == SmallGame.ComputerCapital).StackId;

        var report = s.EndTurn();

        Assert.Contains(report.Events, e => e.StartsWith($"тактика {leader} AttackStack {weak} ", StringComparison.Ordinal));
        Assert.False(s.Map.Stacks.ContainsKey(weak));
        Assert.True(s.Map.Stacks.ContainsKey(leader));
    }

    /// <summary>The small game as a loaded save brings it: its map edited, then lone-unit stacks added
    /// (id, owner, unit type, hit points, cell, AI order and its target).</summary>
    static GameSession Game(Func<GameState, GameState> edit,
        params (string Id, string Owner, string Type, int Hp, int X, int Y, StackOrder Order, string Target)[] added)
    {
        var state = edit(SmallGame.Begin().Snapshot());
        var map = state.Looks.Map;
        var units = new Dictionary<string, MapUnit>(map.Units, StringComparer.OrdinalIgnoreCase);
        var stacks = new Dictionary<string, MapStack>(map.Stacks, StringComparer.OrdinalIgnoreCase);
        var plan = new Dictionary<(int, int), IReadOnlyList<string>>(map.Plan);
        var looks = state.Looks.Stacks.ToList();
        foreach (var (id, owner, type, hp, x, y, order, target) in added)
        {
            var unit = "S143UN" + id[6..];
            var subrace = map.Stacks.Values.First(s => s.Owner == owner).Subrace;
            units[unit] = new MapUnit { Id = unit, TypeId = type, Hp = hp };
            stacks[id] = new MapStack { Id = id, Owner = owner, Subrace = subrace, LeaderId = unit, X = x, Y = y, Move = 20,
                Inside = "", UnitIds = [unit], Slots = [0, -1, -1, -1, -1, -1], Equipment = [.. Enumerable.Repeat("", 7)],
                Order = 1, AiOrder = (int)order, AiOrderTarget = target };
            plan[(x, y)] = [id];
            looks.Add(new StackLook(id, x, y, owner, subrace, type, true, true, 0, "", false));
        }
        var edited = state.Looks with { Map = map with { Units = units, Stacks = stacks, Plan = plan }, Stacks = looks };
        return new GameSession(state with { Looks = edited }, MapArtData.Empty, SmallGame.Book());
    }

    static GameState EditMap(GameState state, Func<MapState, MapState> edit) =>
        state with { Looks = state.Looks with { Map = edit(state.Looks.Map) } };

    static MapState EditStack(MapState map, string id, Func<MapStack, MapStack> edit) => map with
    {
        Stacks = map.Stacks.ToDictionary(p => p.Key, p => p.Key == id ? edit(p.Value) : p.Value, StringComparer.OrdinalIgnoreCase),
    };

    const string ComputerStack = "S143KC0002";

    [Fact]
    public void TheHelpersOfAKilledLeaderAreDealtToAnotherLeader()
    {
        // Three assist leaders of the computer, its capital's, one by the human's capital and a soldier
        // who leads no one, and a rod planter helping the second.
        const string fallen = "S143KC0008", helper = "S143KC0007";
        var s = Game(g => EditMap(g, m => EditStack(m, ComputerStack, x => x with { AiOrder = (int)StackOrder.Assist })),
            (fallen, SmallGame.Computer, SmallGame.ComputerSoldier, 5, 3, 3, StackOrder.Assist, ""),
            (helper, SmallGame.Computer, SmallGame.RodLeader, 150, 6, 6, StackOrder.Assist, fallen),
            ("S143KC0009", SmallGame.Computer, SmallGame.ComputerSoldier, 5, 10, 2, StackOrder.Assist, ""));

        // The human's leader kills the second one.
        var state = s.StartBattle("S143KC0001", fallen);
        var battle = new BattleSession(state, new BattleSim(state, s.Rng, s.Book.Rules.Constants), s.Book.Rules.Constants, false)
            { HoldTurnStart = true, Auto = true };
        battle.PlayOut(int.MaxValue);
        s.FinishBattle(battle.Log);
        Assert.False(s.Map.Stacks.ContainsKey(fallen));
        Assert.Equal((StackOrder.Assist, ""), AiTactics.OrderOf(s.Map.Stacks[helper]));

        var report = s.EndTurn();

        Assert.Contains($"помощник {helper} → {ComputerStack}", report.Events);
    }

    [Fact]
    public void ADirectMageVisitBuysASpellAndARodPlanterBesideAnEnemyRodBreaksIt()
    {
        // A rod planter of the computer's beside a mage's tower (3×3, its entrance at (6,8)) and a rod of the human's.
        const string planter = "S143KC0007", mage = "S143MG0001", rod = "S143RD0001";
        var s = Game(g => EditMap(g, m => m with
            {
                Sites = [.. m.Sites, new MapSite { Id = mage, Kind = SiteKind.Mage, RawKind = "MG", X = 4, Y = 6, Spells = [SmallGame.Spell] }],
                Rods = new Dictionary<string, MapRod>(StringComparer.OrdinalIgnoreCase) { [rod] = new(rod, SmallGame.Human, 8, 8) },
                Plan = new Dictionary<(int, int), IReadOnlyList<string>>(m.Plan) { [(8, 8)] = [rod] },
            }),
            (planter, SmallGame.Computer, SmallGame.RodLeader, 150, 7, 7, StackOrder.Normal, ""));

        s.ExecuteTactic(new AiTacticOption(AiActionType.VisitMage, planter, mage, 6, 8, Direct: true));
        s.ExecuteTactic(new AiTacticOption(AiActionType.AttackRod, planter, rod, 8, 8));

        Assert.Equal([SmallGame.Spell], s.Map.Players[SmallGame.Computer].KnownSpells);
        Assert.Empty(s.Map.Rods);
    }

    [Fact]
    public void TheComputerTakesItsWoundedLeaderIntoItsFreeTown()
    {
        // On the second day, a town of the computer's, 4×4 with its entrance at the lower right, empty; a
        // wounded leader of the computer's stands by the entrance. The computer has no gold to hire a
        // leader into the town, and is the human's ally, so it attacks no one.
        const string town = "S143FT0003", wounded = "S143KC0008";
        var s = Game(g => EditMap(g, m => m with
            {
                Sites = [.. m.Sites, new MapSite { Id = town, Kind = SiteKind.Village, RawKind = "FT", X = 6, Y = 2, Owner = SmallGame.Computer,
                    Subrace = m.Stacks[ComputerStack].Subrace, Size = 1 }],
                Plan = new Dictionary<(int, int), IReadOnlyList<string>>(m.Plan.Concat(
                    from x in Enumerable.Range(6, 4) from y in Enumerable.Range(2, 4) select KeyValuePair.Create((x, y), (IReadOnlyList<string>)[town]))),
                Players = m.Players.ToDictionary(p => p.Key, p => p.Key == SmallGame.Computer ? p.Value with { Bank = Bank.Zero } : p.Value,
                    StringComparer.OrdinalIgnoreCase),
                Turn = 2, Relations = [new Relation(0, 1, 1u | 95u << 1 | 1u << 31)],
            }),
            (wounded, SmallGame.Computer, SmallGame.ComputerLeader, 20, 10, 6, StackOrder.Normal, ""));

        var report = s.EndTurn();

        Assert.Contains(report.Events, e => e.StartsWith($"тактика {wounded} HealRevive {town} ", StringComparison.Ordinal));
        Assert.Equal(town, s.Map.Stacks[wounded].Inside);
    }

    [Fact]
    public void AnAssistingThiefDuelsAWoundedLeaderWhoHeals()
    {
        // A stack of the computer's under the assist order beside a wounded leader of the human's whose attack heals.
        const string thief = "S143KC0007", healer = "S143KC0008";
        var s = Game(g => g, (thief, SmallGame.Computer, SmallGame.ComputerSoldier, 50, 5, 5, StackOrder.Assist, ""),
            (healer, SmallGame.Human, SmallGame.Healer, 60, 6, 5, StackOrder.Normal, ""));

        Assert.Equal(ThiefAction.Duel, AiTactics.ThiefChoice(s, new EngineRng(47), thief, healer)?.Action);
    }

    [Fact]
    public void AnAttackSpellOnAStackLedByAnIllusionIsRefused()
    {
        // The human knows the attack spell and has the mana; an illusion of the computer's stands in sight.
        var s = Game(g => EditMap(g, m => m with
            {
                Players = m.Players.ToDictionary(p => p.Key, p => p.Key == SmallGame.Human
                    ? p.Value with { KnownSpells = [SmallGame.Spell], Bank = p.Value.Bank + Bank.Parse("w25") } : p.Value,
                    StringComparer.OrdinalIgnoreCase),
            }),
            ("S143KC0008", SmallGame.Computer, SmallGame.Illusion, 50, 4, 4, StackOrder.Normal, ""));

        Assert.Equal("лидер — иллюзия", s.SpellRefusal(SmallGame.Human, SmallGame.Spell, 4, 4, true));
    }

    [Fact]
    public void TheComputerOffersAnAllianceToAHumanAndTwoHotseatHumansMakeOne()
    {
        // The human and the computer are good friends on the first day.
        static GameState Friends(GameState g) => EditMap(g, m => m with { Relations = [new Relation(0, 1, 95u << 1)] });
        var s = Game(Friends);

        var report = s.EndTurn();

        Assert.Contains($"{SmallGame.Computer} предлагает союз {SmallGame.Human}", report.Events);
        Assert.Contains(s.State.Offers, o => o.IsAlliance && o.From == SmallGame.Computer && o.To == SmallGame.Human);

        // Both lords human, in one hotseat game.
        var hotseat = Game(g => EditMap(Friends(g), m => m with
        {
            Players = m.Players.ToDictionary(p => p.Key, p => p.Value with { IsHuman = true }, StringComparer.OrdinalIgnoreCase),
        }) with { Info = g.Info with { Humans = [SmallGame.Human, SmallGame.Computer] } });
        hotseat.ProposeAllianceBy(SmallGame.Computer, SmallGame.Human);

        Assert.Null(hotseat.AnswerAllianceOffer(SmallGame.Computer, SmallGame.Human, true));
        Assert.True(hotseat.Map.Relations.Single().Ally);
    }
}
