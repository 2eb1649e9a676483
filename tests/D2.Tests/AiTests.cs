using D2.Data.Map;
using D2.Data.Play;
using D2.Rules.Map;

namespace D2.Tests;

/// <summary>Job 37: the computer's turns inside EndTurn, as the map's end-turn button runs them.</summary>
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
}
