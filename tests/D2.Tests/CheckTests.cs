using D2.Data.Play;
using D2.Rules.Map;
using System.Reflection;

namespace D2.Tests;

/// <summary>The engine host runs in this process with static state (output, user folder, the
/// project's caches), so tests that start it never run side by side.</summary>
[CollectionDefinition("GodotHost", DisableParallelization = true)]
public class GodotHostCollection;

/// <summary>A stand-in original game (stubs/GameFolder) in a temp folder, and a temp user folder
/// that the first run imports it into.</summary>
public sealed class StandInGame : IDisposable
{
    readonly string _temp = Directory.CreateTempSubdirectory("d2-check-").FullName;

    public string GameDir => Path.Combine(_temp, "original");
    public string UserDir => Path.Combine(_temp, "user");

    public StandInGame()
    {
        var generate = Assembly.Load("GameFolder").EntryPoint!;
        Assert.Equal(0, (int)generate.Invoke(null, [new[] { GameDir }])!);
        Directory.CreateDirectory(UserDir);
    }

    public void Dispose() => Directory.Delete(_temp, true);

    /// <summary>Runs the host in this process with <paramref name="original"/> as D2_GAME_DIR and
    /// <paramref name="user"/> as the user folder; the environment, the screens' manual clock
    /// (the map check and scripts set it) and the map check's once-a-process script are put back
    /// afterwards.</summary>
    public static (int Code, string Out, string Err) Host(string original, string user, params string[] args)
    {
        string[] names = ["GODOT_USER_DIR", "D2_GAME_DIR", "D2_DATA_DIR"];
        var saved = names.ToDictionary(n => n, Environment.GetEnvironmentVariable);
        bool manualTime = D2.Godot.UiScreenView.ManualTime;
        Environment.SetEnvironmentVariable("GODOT_USER_DIR", user);
        Environment.SetEnvironmentVariable("D2_GAME_DIR", original);
        Environment.SetEnvironmentVariable("D2_DATA_DIR", null);
        try
        {
            StringWriter output = new(), error = new();
            int code = GodotHost.Program.Run(args, output, error);
            return (code, output.ToString(), error.ToString());
        }
        finally
        {
            foreach (var (name, value) in saved) Environment.SetEnvironmentVariable(name, value);
            D2.Godot.UiScreenView.ManualTime = manualTime;
            typeof(D2.Godot.MapScreen).GetField("_clicksDone", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, false);
        }
    }
}

/// <summary>The map screen's and the battle screen's self-checks (<c>--check</c>) run
/// through the engine host on the stand-in game, which the program imports at its start.</summary>
[Collection("GodotHost")]
public class CheckTests(StandInGame game) : IClassFixture<StandInGame>
{
    (int Code, string Output) Host(params string[] args)
    {
        var (code, output, error) = StandInGame.Host(game.GameDir, game.UserDir, args);
        return (code, output + error);
    }

    [Fact]
    public void TheMapScreenCheckWalksTheLordOutAndEndsTheTurn()
    {
        var (code, output) = Host("--scene", "MapScreen", "--", "--check", "--clicks", "next;6,6;6,6;end");
        Assert.True(code == 0, output);
        var summary = output.Split('\n').Single(l => l.StartsWith("mapscreen ", StringComparison.Ordinal));
        Assert.Contains("scenario=TWOBANNERS viewer=S143PL0000", summary);
        Assert.Contains("click 6,6 выбран=S143KC0000 в=6,6", summary);
        Assert.Contains("end день=1 ИИ=кончил", summary);
    }

    [Fact]
    public void TheBattleScreenCheckFightsTheTwoLordStacksOutWithEverySprite()
    {
        var (code, output) = Host("--scene", "BattleScreen", "--", "--check", "--stacks", "S143KC0000,S143KC0001");
        Assert.True(code == 0, output);
        var summary = output.Split('\n').Single(l => l.StartsWith("battle units=", StringComparison.Ordinal));
        Assert.Contains("battle units=2 ", summary);
        Assert.Contains(" missing=0 ", summary);
        Assert.DoesNotContain("winner=-", summary);
    }

    static string MapSummary(string output) =>
        output.Split('\n').Single(l => l.StartsWith("mapscreen ", StringComparison.Ordinal));

    [Fact]
    public void TheLordWalkedIntoAWeakEnemyStackWinsTheBattleAndTheMapComesBack()
    {
        var (code, output) = Host("--scene", "MapScreen", "--", "--check", "--clicks", "next;8,3;8,3");
        Assert.True(code == 0, output);
        Assert.Contains("battle start attacker=S143KC0000 defender=S143KC0002 ", output);
        Assert.Contains("battle end winner=S143KC0000 ", output);
        Assert.Contains("click 8,3 выбран=S143KC0000 в=7,4 ", MapSummary(output));
    }

    [Fact]
    public void TheFirstHotseatHumansEndOfTurnHandsTheMapToTheSecond()
    {
        var (code, output) = Host("--scene", "MapScreen", "--", "--check", "--humans", "S143PL0000,S143PL0001", "--clicks", "end");
        Assert.True(code == 0, output);
        var handover = output[output.IndexOf("hotseat turn human=S143PL0001 ", StringComparison.Ordinal)..];
        Assert.Contains("overlay DLG_HOTSEAT_POPUP", handover);
        Assert.Contains(" viewer=S143PL0001 ", MapSummary(output));
    }

    [Fact]
    public void AScenarioEventOnTheLordsWayShowsItsPopup()
    {
        var scenario = ScenarioFile.FromSg(Path.Combine(game.GameDir, "Exports", "TWOBANNERS.sg"));
        bool[] all = [true, true, true, true, true, true];
        var events = new ScenarioEventSet(
            [new ScenarioEvent("S143EV0001", true, true, 100, 0, all, [new ZoneCondition("S143LO0001")], [new PopupEffect("A tower")])],
            new Dictionary<string, EventZone> { ["S143LO0001"] = new("S143LO0001", 6, 6, 0) }, new Dictionary<int, int>());
        var file = Path.Combine(game.UserDir, "events.json");
        // Events run from the first day; the scenario file itself stands before it.
        var looks = scenario.Looks with { Map = scenario.Looks.Map with { Turn = 1 } };
        ScenarioFile.Write(file, scenario with { Looks = looks, Events = events });

        var (code, output) = Host("--scene", "MapScreen", "--", "--map", file, "--player", "S143PL0000", "--check", "--clicks", "next;6,6;6,6");
        Assert.True(code == 0, output);
        var popup = output[output.IndexOf("event popup S143EV0001 ", StringComparison.Ordinal)..];
        Assert.Contains("overlay DLG_EVENT_POPUP", popup);
    }

    [Fact]
    public void AHumanWhoBreaksAnAllianceWithAComputerLordSeesItsChatLine()
    {
        var scenario = ScenarioFile.FromSg(Path.Combine(game.GameDir, "Exports", "TWOBANNERS.sg"));
        var map = scenario.Looks.Map;
        // The two lords' races (0 and 1) start allied: bit 0 of their relation.
        var allied = map with { Relations = [.. map.Relations.Select(r => r.Race1 + r.Race2 == 1 ? r with { Raw = r.Raw | 1u } : r)] };
        var file = Path.Combine(game.UserDir, "allied.json");
        ScenarioFile.Write(file, scenario with { Looks = scenario.Looks with { Map = allied } });

        var (code, output) = Host("--scene", "MapScreen", "--", "--map", file, "--player", "S143PL0000", "--check",
            "--clicks", "window:BTN_DIPLOMACY;window:IMG_RACE2;window:BTN_BREAK_ALLIANCE;window:BTN_YES");
        Assert.True(code == 0, output);
        Assert.Contains("notice AiChat for=S143PL0000 from=S143PL0001 реплика=You_break_faith_with_us.", output);
        Assert.Contains("DLG_CHAT_AI", MapSummary(output));
    }
}
