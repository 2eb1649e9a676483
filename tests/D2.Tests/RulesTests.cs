/*
 * Checks three parts of the rules layer on hand-built states: one battle hit against a defending
 * unit, path finding around mountains under a daily move limit, and a fort's capture, growth
 * checks and riot timing. No rules files are read. Each test builds its own minimal inputs through
 * the local helpers Unit, Map and Stack and shares nothing else with the others.
 */
using D2.Rules.Battle;
using D2.Rules.Map;
using D2.Rules.Rng;

namespace D2.Tests;

/// <summary>Rules of 001 the jobs rest on — a battle attack, a path, a fort.</summary>
public class RulesTests
{
    /// <summary>
    /// Hp starts equal to HpMax, so the damage a hit does can be read straight off the remaining
    /// Hp. The attack's value of 50 is the figure the expected damage is worked from.
    /// </summary>
    static BattleUnit Unit(string id, bool attacker, int slot, int armor, int hp) => new()
    {
        Id = id, Attacker = attacker, Slot = slot, HpMax = hp, Hp = hp,
        Type = new UnitType(id, 1, hp, armor, "A", "", false, true, 10, 100),
        // Power 100 never misses; a damage step of 1 leaves no random part.
        Attack = new AttackType("A", 50, AttackClass.Damage, 100, 3, 50, 0, false, 1),
    };

    [Fact]
    public void AnAttackOnADefendingUnitIsCutByItsArmourAndTheDefendBonus()
    {
        var attacker = Unit("G000UU0010", true, 0, 0, 100);
        var target = Unit("G000UU0011", false, 0, 20, 100);
        var state = new BattleState { Units = [attacker, target], AttackerGroup = "A", DefenderGroup = "D" };
        // BatDamage 1 and DefendBonus 50 are the constants behind the expected 20 damage, and the
        // fixed seed 47 keeps any random draw repeatable.
        var sim = new BattleSim(state, new EngineRng(47), new RulesConstants(BatInit: 10, BatDamage: 1, DefendBonus: 50));

        // Defend is called before the attack because the expected numbers include the defend
        // bonus.
        sim.Defend(target);
        // Assert.Single also checks that this one attack yields exactly one hit record.
        var hit = Assert.Single(sim.Act(1, attacker, target));

        // Armour 20 defending becomes 20 + 50% of the 80 left = 60, so 50 damage does 20.
        Assert.Equal((false, 20, 80), (hit.Miss, hit.Damage, target.Hp));
    }

    /// <summary>
    /// Builds a square map of default tiles with Mountain ground only at the given cells, and every
    /// collection left empty, so that terrain alone shapes a path.
    /// </summary>
    static MapState Map(int size, params (int X, int Y)[] mountains)
    {
        var tiles = new Tile[size, size];
        // The ground kind sits above the tile byte's low three bits, so Mountain is shifted left
        // by 3 and the low bits stay zero.
        foreach (var (x, y) in mountains) tiles[x, y] = new Tile((byte)((int)Ground.Mountain << 3));
        return new MapState
        {
            Size = size, Tiles = tiles, Stacks = new Dictionary<string, MapStack>(), Units = new Dictionary<string, MapUnit>(),
            Players = new Dictionary<string, MapPlayer>(), Objects = new Dictionary<string, MapObject>(),
            Plan = new Dictionary<(int, int), IReadOnlyList<string>>(), Fog = new Dictionary<string, bool[,]>(), Turn = 1,
        };
    }

    /// <summary>
    /// A bare stack for the path tests, in which only the position and Move vary between calls.
    /// </summary>
    static MapStack Stack(int x, int y, int move) => new()
    {
        Id = "S143KC0001", Owner = "P", Subrace = "", LeaderId = "", X = x, Y = y, Move = move,
        Inside = "", UnitIds = [], Slots = [],
    };

    [Fact]
    public void APathGoesAroundAMountainWallAndTheDayCutsHowFarItReaches()
    {
        // A wall across column 4 with its only gap at row 9.
        var map = Map(10, [.. Enumerable.Range(0, 9).Select(y => (4, y))]);

        // Going from (1,1) to (7,1), the wall at x=4 covers rows 0 to 8, so any path must pass
        // (4,9), which the third assertion checks.
        var path = PathFinder.Find(map, Stack(1, 1, 100), 7, 1, new MoveOptions(), MovementRules.Vanilla, 100);

        Assert.Equal((1, 1), (path.Points[0].X, path.Points[0].Y));
        Assert.Equal((7, 1), (path.Points[^1].X, path.Points[^1].Y));
        Assert.Contains(path.Points, p => p is { X: 4, Y: 9 });
        Assert.All(path.Points, p => Assert.True(map.At(p.X, p.Y).Passable));
        // Today has one entry per step, so its count is one less than Points, which include the
        // start.
        Assert.Equal(path.Points.Count - 1, path.Today.Count);

        // Eight move points cover four plain steps (2 each), diagonals and turns included or not.
        var tired = PathFinder.Find(map, Stack(1, 1, 8), 7, 1, new MoveOptions(), MovementRules.Vanilla, 8);
        // With 8 points the stack gets between one and four steps. The range leaves room for
        // diagonal or turn costs that this test does not fix, and Spend must stay within the 8
        // available.
        Assert.InRange(tired.Reachable, 1, 4);
        Assert.True(tired.Spend <= 8);

        // A road step costs the road's 1 even for a stack with the plains bonus.
        var road = Map(10) with { Objects = new Dictionary<string, MapObject> { ["S143RA0001"] = new() { Id = "S143RA0001", Kind = "RA", X = 2, Y = 1 } } };
        // Only the road's cell (2,1) is costed, and the rest of this map is plain ground.
        Assert.Equal(1, Movement.Cost(road, 2, 1, new MoveOptions(PlainsBonus: true), MovementRules.Vanilla));
    }

    [Fact]
    public void ATargetWalledInByMountainsHasNoPath()
    {
        // These eight mountains ring (7,7) on all sides, diagonals included, so the target cannot
        // be reached.
        var map = Map(10, [(6, 6), (7, 6), (8, 6), (6, 7), (8, 7), (6, 8), (7, 8), (8, 8)]);

        // Assert.Same requires the shared StackPath.Empty instance itself, not just any path with
        // no points.
        Assert.Same(StackPath.Empty, PathFinder.Find(map, Stack(1, 1, 100), 7, 7, new MoveOptions(), MovementRules.Vanilla, 100));
    }

    [Fact]
    public void AFortIsCapturedGrownAndItsRiotEnds()
    {
        var town = new MapSite
        {
            Id = "S143FT0003", Kind = SiteKind.Village, RawKind = "FT", Owner = "P1", Subrace = "R1",
            Guards = ["S143UN0009"], GuardSlots = [0, -1, -1, -1, -1, -1], StackId = "S143KC0009", Size = 2, RiotTurn = 12,
        };
        var taker = new MapStack { Id = "S143KC0001", Owner = "P2", Subrace = "R2", LeaderId = "", Inside = "", UnitIds = [], Slots = [] };

        // After capture the owner and subrace come from the taker, and the guards and stack link
        // are cleared. The riot turn 12 and size 2 carry over unchanged.
        var taken = Fortifications.Capture(town, taker);
        Assert.Equal(("P2", "R2", "", 0, 12, 2), (taken.Owner, taken.Subrace, taken.StackId, taken.Guards.Count, taken.RiotTurn, taken.Size));
        // Noble and Summon units are refused with a second argument of 0, and a Leader with 1 is
        // allowed.
        Assert.False(Fortifications.CanCapture(UnitCategory.Noble, 0));
        Assert.False(Fortifications.CanCapture(UnitCategory.Summon, 0));
        Assert.True(Fortifications.CanCapture(UnitCategory.Leader, 1));

        var gold = new Bank(100, 0, 0, 0, 0, 0);
        var cost = new Bank(50, 0, 0, 0, 0, 0);
        // One input changes per case. A first argument of 5 gives MaxSize, a second of 12 gives
        // Riot where 10 in the last case does not, a third equal to the fourth (10) gives
        // GrewToday, and a cost of gold + cost (150 against 100) gives NotEnoughBank.
        Assert.Equal(CityGrowCheck.MaxSize, Fortifications.CheckGrow(5, 20, 10, 10, gold, cost));
        Assert.Equal(CityGrowCheck.Riot, Fortifications.CheckGrow(2, 12, 0, 10, gold, cost));
        Assert.Equal(CityGrowCheck.GrewToday, Fortifications.CheckGrow(2, 0, 10, 10, gold, cost));
        Assert.Equal(CityGrowCheck.NotEnoughBank, Fortifications.CheckGrow(2, 0, 9, 10, gold, gold + cost));
        Assert.Equal(CityGrowCheck.Allowed, Fortifications.CheckGrow(2, 10, 9, 10, gold, cost));
        // Grow is called twice and both results are 3, so it returns a new site rather than
        // changing town, which stays at size 2 for the checks below.
        Assert.Equal((3, 10), (Fortifications.Grow(town, 10).Size, Fortifications.Grow(town, 10).GrowthTurn));

        Assert.True(Fortifications.Rioting(town.RiotTurn));
        // On turn 11 EndRiot leaves RiotTurn at 12, and on turn 12 it clears it to 0, which
        // Rioting then reports as false.
        Assert.Equal(12, Fortifications.EndRiot(town, 11).RiotTurn);
        Assert.Equal(0, Fortifications.EndRiot(town, 12).RiotTurn);
        Assert.False(Fortifications.Rioting(Fortifications.EndRiot(town, 12).RiotTurn));
        var rules = new ThiefRules(new Dictionary<int, int>(), []) { RiotMin = 1, RiotMax = 3 };
        var rng = new EngineRng(47);
        // Sixty draws from turn 10 with RiotMin 1 and RiotMax 3 must produce every end turn 11, 12
        // and 13 and nothing else, so both bounds are inclusive.
        var ends = Enumerable.Range(0, 60).Select(_ => Fortifications.RiotEnd(rules, 10, rng)).ToHashSet();
        Assert.Equal([11, 12, 13], ends.Order());
    }
}
