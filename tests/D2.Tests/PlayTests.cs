/*
 * Plays short games built by `SmallGame` directly through `GameSession`, without the host. The
 * tests start a game, walk a stack along a path, fire a zone event, end a turn for the computer,
 * and save and read back. Moves always follow the same order: `PathTo` finds the path,
 * `PlayerMove.Plan` cuts the leg that can be walked today along with the events it fires, and
 * `MoveStack` applies it and spends `path.Spend`. Every test builds its own session, so nothing is
 * shared between them.
 */
using D2.Data.Map;
using D2.Data.Play;
using D2.Rules.Map;

namespace D2.Tests;

/// <summary>A game begun, a stack moved, a turn ended, a game saved and read back.</summary>
public class PlayTests
{
    /// <summary>
    /// The capital is found by site id and its stack looked up through the site's `StackId`.
    /// `First` throws if the id is not on the map.
    /// </summary>
    static MapStack CapitalStack(GameSession s, string capital) =>
        s.Map.Stacks[s.Map.Sites.First(x => x.Id == capital).StackId];

    [Fact]
    public void NewGameSeatsTheHumanAndLaysOutBothLeaders()
    {
        var s = SmallGame.Begin();

        Assert.Equal([SmallGame.Human], s.State.Info.Humans);
        Assert.Equal(SmallGame.Human, s.ActiveHuman);
        Assert.True(s.Map.Players[SmallGame.Human].IsHuman);
        Assert.False(s.Map.Players[SmallGame.Computer].IsHuman);
        // The lobby's 500 gold reaches the bank, and the first day pays the race's income of 100.
        Assert.Equal(600, s.Map.Players[SmallGame.Human].Bank.Gold);
        // Each capital's lone unit became its race's leader.
        Assert.Equal(SmallGame.HumanLeader, s.Map.Units[CapitalStack(s, SmallGame.HumanCapital).LeaderId].TypeId);
        Assert.Equal(SmallGame.ComputerLeader, s.Map.Units[CapitalStack(s, SmallGame.ComputerCapital).LeaderId].TypeId);
        Assert.Equal(1, s.Map.Turn);
        // A move above 0 on the first day means the new stack can walk straight away.
        Assert.True(CapitalStack(s, SmallGame.HumanCapital).Move > 0);
    }

    [Fact]
    public void AStackWalksAlongItsPathAndSpendsItsMoves()
    {
        var s = SmallGame.Begin();
        var stack = CapitalStack(s, SmallGame.HumanCapital);
        var path = s.PathTo(stack, 5, 2);
        // The path's last point must be the asked-for cell.
        Assert.Equal((5, 2), (path.Points[^1].X, path.Points[^1].Y));

        // As the map view walks it: the plan of the leg, then the move.
        var leg = PlayerMove.Plan(s, stack.Id, path);
        var to = leg.Today[^1];
        // The stack moves to the last point of today's leg. Here that is (5, 2), since the asserts
        // below expect the whole path to be walked today.
        s.MoveStack(stack.Id, to.X, to.Y, 0, path.Spend, leg.Fired, leg.Today);

        var moved = s.Map.Stacks[stack.Id];
        Assert.Equal((5, 2), (moved.X, moved.Y));
        // Moves drop by exactly the path's spend, so nothing else took moves along the way.
        Assert.Equal(stack.Move - path.Spend, moved.Move);
        Assert.Contains(stack.Id, s.Map.Plan[(5, 2)]);
        // The plan map must drop the stack from its start cell (2, 2) and list it at (5, 2); the
        // visible looks must move with it.
        Assert.DoesNotContain(stack.Id, s.Map.Plan[(2, 2)]);
        Assert.Equal((5, 2), s.Looks.Stacks.Where(l => l.Id == stack.Id).Select(l => (l.X, l.Y)).Single());
    }

    [Fact]
    public void AStepIntoARepeatableEventsZoneFiresItOnce()
    {
        bool[] all = [true, true, true, true, true, true];
        var events = new ScenarioEventSet(
            [new ScenarioEvent("S143EV0001", true, false, 100, 0, all, [new ZoneCondition("S143LO0001")],
                [new PopupEffect("A well"), new CreateStackEffect("S143ST0001", "S143LO0001")])],
            new Dictionary<string, EventZone>(StringComparer.OrdinalIgnoreCase) { ["S143LO0001"] = new("S143LO0001", 4, 2, 0) },
            new Dictionary<int, int>())
        {
            // The leader takes the template's first cell, a soldier the next free one.
            Templates = new Dictionary<string, StackTemplate>(StringComparer.OrdinalIgnoreCase)
            {
                ["S143ST0001"] = new("S143ST0001", SmallGame.Computer, "", SmallGame.ComputerLeader, 1, "Guards", 1, "",
                    [new(SmallGame.ComputerLeader, 1), new(SmallGame.ComputerSoldier, 1)], [-1, -1, 0, -1, 1, -1], false, 0, [], 3),
            },
        };
        // A fixed `Random(1)` keeps every run the same. The scenario carries only the one event,
        // with its zone at (4, 2), which is where the stack walks.
        var s = NewGame.Begin(SmallGame.Scenario() with { Events = events }, SmallGame.Setup(), SmallGame.Catalog(),
            SmallGame.Book(), MapArtData.Empty, new Random(1), 7);
        var stack = CapitalStack(s, SmallGame.HumanCapital);
        var path = s.PathTo(stack, 4, 2);

        var leg = PlayerMove.Plan(s, stack.Id, path);
        // The events from the plan are passed to `MoveStack`. This is where the zone event fires.
        s.MoveStack(stack.Id, 4, 2, 0, path.Spend, leg.Fired, leg.Today);

        // `Assert.Single` fails if the event fired twice or gave two messages. `TakeMessages`
        // returns the human's messages.
        Assert.Equal("S143EV0001", Assert.Single(s.TakeMessages(SmallGame.Human)).EventId);
        var raised = s.Map.Stacks.Values.Single(x => x.TemplateId == "S143ST0001");
        // The raised stack holds the template's leader and then the soldier, in that order.
        Assert.Equal([SmallGame.ComputerLeader, SmallGame.ComputerSoldier], raised.UnitIds.Select(u => s.Map.Units[u].TypeId));
    }

    [Fact]
    public void EndTurnLetsTheComputerPlayAndBeginsTheNextDay()
    {
        var s = SmallGame.Begin();
        var stack = CapitalStack(s, SmallGame.HumanCapital);
        var path = s.PathTo(stack, 4, 4);
        // This move passes no fired events, uses the path's own `Today` leg, and has no plan step.
        s.MoveStack(stack.Id, 4, 4, 0, path.Spend, [], path.Today);
        Assert.True(s.Map.Stacks[stack.Id].Move < stack.Move);
        var gold = s.Map.Players[SmallGame.Human].Bank.Gold;

        var report = s.EndTurn();

        // The report's events hold an entry with the computer player's id.
        Assert.Contains("ход " + SmallGame.Computer, report.Events);
        // The computer spent its gold on soldiers for its capital.
        Assert.NotEmpty(s.Map.Sites.First(x => x.Id == SmallGame.ComputerCapital).Guards);
        // The computer's gold ends below 600, the amount a seat holds after day one, so some was
        // spent.
        Assert.True(s.Map.Players[SmallGame.Computer].Bank.Gold < 600);
        Assert.Equal(2, s.Map.Turn);
        Assert.Equal(SmallGame.Human, s.ActiveHuman);
        // The new day pays the capital's income and gives the human's stack its day of moves again.
        Assert.True(s.Map.Players[SmallGame.Human].Bank.Gold > gold);
        // Moves are reset to the value the stack had before its walk.
        Assert.Equal(stack.Move, s.Map.Stacks[stack.Id].Move);
    }

    [Fact]
    public void ASavedGameReadsBackToTheSameState()
    {
        var s = SmallGame.Begin();
        s.EndTurn();
        // Each run saves into a new temp folder so that runs do not collide.
        var path = Path.Combine(Directory.CreateTempSubdirectory("d2-save-").FullName, "a.d2save");

        GameSave.Write(path, s.Snapshot(), "t");
        // The read-back session uses the first session's rule book and no map art.
        var back = new GameSession(GameSave.Read(path), MapArtData.Empty, s.Book);

        // Both snapshots are turned into JSON with the same name and a fixed time, so a time stamp
        // cannot make them differ and the whole state is compared as text.
        Assert.Equal(GameSave.ToJson(s.Snapshot(), "t", DateTime.UnixEpoch), GameSave.ToJson(back.Snapshot(), "t", DateTime.UnixEpoch));
        // The random streams continue where the save left them.
        Assert.Equal(s.Rng.Next(1000), back.Rng.Next(1000));
    }

    [Fact]
    public void ASaveOfANewerVersionOrAnotherFormatIsRefused()
    {
        var json = GameSave.ToJson(SmallGame.Begin().Snapshot());
        // The replacement only has effect if the written JSON holds exactly `"Version":10`; if
        // not, the text is left as it was, the read succeeds, and `Assert.Throws` fails.
        Assert.Throws<InvalidDataException>(() => GameSave.FromJson(json.Replace("\"Version\":10", "\"Version\":11")));
        // Replacing the format marker wherever it appears makes the save unreadable, and this also
        // has to throw `InvalidDataException`.
        Assert.Throws<InvalidDataException>(() => GameSave.FromJson(json.Replace(GameSave.Format, "other")));
    }
}
