using System.Text.Json;

namespace D2.Tests;

/// <summary>The developer jobs run through the engine host in this process on
/// the stand-in game: the port journal, the shot comparison, the bench, a battle replay and the
/// render and UI self-checks.</summary>
[Collection("GodotHost")]
public class DevJobTests(StandInGame game) : IClassFixture<StandInGame>
{
    /// <summary>The host with extra environment variables, put back afterwards.</summary>
    (int Code, string Output) HostWith(Dictionary<string, string?> env, params string[] args)
    {
        var saved = env.Keys.ToDictionary(n => n, Environment.GetEnvironmentVariable);
        foreach (var (name, value) in env) Environment.SetEnvironmentVariable(name, value);
        try
        {
            var (code, output, error) = StandInGame.Host(game.GameDir, game.UserDir, args);
            return (code, output + error);
        }
        finally { foreach (var (name, value) in saved) Environment.SetEnvironmentVariable(name, value); }
    }

    (int Code, string Output) Host(params string[] args) => HostWith([], args);

    static string Line(string output, string start) =>
        output.Split('\n').Single(l => l.StartsWith(start, StringComparison.Ordinal));

    string Temp(string name) => Directory.CreateDirectory(Path.Combine(game.UserDir, "dev", name)).FullName;

    static List<JsonElement> Journal(string dir) =>
        [.. File.ReadLines(Directory.GetFiles(dir, "port-*.jsonl").Single()).Select(l => JsonDocument.Parse(l).RootElement)];

    /// <summary>D2_PORT_PROBE=1 turns the probe on without a screen; F9 on the menu writes a
    /// mark with its picture, and a map run gets the session's header from the watcher.</summary>
    [Fact]
    public void ThePortProbeJournalsTheF9MarkAndTheMapsSession()
    {
        string menu = Temp("probe-menu"), map = Temp("probe-map");
        var (code, output) = HostWith(new() { ["D2_PORT_PROBE"] = "1", ["D2_PORT_PROBE_DIR"] = menu },
            "--quit-after", "120", "--", "--input", "wait 2;key 120");
        Assert.True(code == 0, output);
        var lines = Journal(menu);
        Assert.Equal("start", lines[0].GetProperty("ev").GetString());
        Assert.Contains(lines, l => l.GetProperty("ev").GetString() == "key" && l.GetProperty("key").GetString() == "F9");
        var mark = lines.Single(l => l.GetProperty("ev").GetString() == "mark");
        Assert.True(File.Exists(mark.GetProperty("shot").GetString()), mark.ToString());
        Assert.Equal("DLG_MAIN_MENU", mark.GetProperty("screen").GetString());
        Assert.Equal("exit", lines[^1].GetProperty("how").GetString());

        (code, output) = HostWith(new() { ["D2_PORT_PROBE"] = "1", ["D2_PORT_PROBE_DIR"] = map },
            "--scene", "MapScreen", "--quit-after", "120");
        Assert.True(code == 0, output);
        lines = Journal(map);
        var session = lines.Single(l => l.GetProperty("ev").GetString() == "session");
        Assert.Equal("TWOBANNERS", session.GetProperty("scenario").GetString());
        Assert.Equal("S143PL0000", session.GetProperty("viewer").GetString());
        Assert.Contains(lines, l => l.GetProperty("ev").GetString() == "attached");
    }

    /// <summary>The synthetic reference (--shot self) is cut from the frame at a known shift,
    /// which the match finds with every point equal, in the human's fogged view too, whose flat areas
    /// tie many shifts on the coarse grid; a reference that cannot be read fails the run.</summary>
    [Fact]
    public void TheShotComparisonFindsTheSelfShotAndRefusesAMissingReference()
    {
        var (code, output) = Host("--scene", "ShotCompare", "--", "--shot", "self", "--player", "human");
        Assert.True(code == 0, output);
        var summary = Line(output, "shotcompare ");
        Assert.Contains("карта=TWOBANNERS ", summary);
        Assert.Contains(" сдвиг=-7,5 равно=1.0000 ", summary);

        (code, output) = Host("--scene", "ShotCompare", "--quit-after", "60", "--", "--shot", Path.Combine(game.UserDir, "none.png"));
        Assert.Equal(1, code);
        Assert.Contains("ShotCompare: FileNotFoundException", output);
    }

    /// <summary>The bench needs the corpus; a corpus folder whose turn-48 save is the stand-in
    /// scenario and whose sample battle is the recorded one below runs the map, AI, battle and screen
    /// cases it names, each with its summary line.</summary>
    [Fact]
    public void TheBenchRunsTheChosenCasesOnAStandInCorpus()
    {
        var corpus = Temp("corpus");
        File.Copy(Path.Combine(game.GameDir, "Exports", "TWOBANNERS.sg"),
            Path.Combine(Directory.CreateDirectory(Path.Combine(corpus, "20260919-human")).FullName, "stand-t48-in.sg"), true);
        RecordedBattle(Path.Combine(Directory.CreateDirectory(Path.Combine(corpus, "sample")).FullName, "one_battle.jsonl"));
        string[] cases = ["map_open_t48", "battle_over_map_frame_t48", "ai_turn_logic_t48", "battle_open", "ui_open_DLG_OPTIONS"];
        var (code, output) = HostWith(new() { ["D2_CORPUS_DIR"] = corpus },
            "--scene", "BenchScene", "--", "--filter=" + string.Join(",", cases));
        Assert.True(code == 0, output);
        foreach (var name in cases)
            Assert.Contains(" median ", Line(output, name + " "));
        Assert.Contains("size=16", Line(output, "note map_open:"));
    }

    /// <summary>A recorded battle in the corpus format (the program writes none itself): the first
    /// lord stack hits the second for 50, the second misses, the first wins.</summary>
    static void RecordedBattle(string journal)
    {
        const string Units = "\"units\":[{\"id\":\"S143UN0000\",\"hp\":150,\"xp\":0,\"st\":0,\"st2\":0,\"flags\":10,\"shattered\":0,\"fort\":0},"
            + "{\"id\":\"S143UN0001\",\"hp\":HP,\"xp\":0,\"st\":0,\"st2\":0,\"flags\":2,\"shattered\":0,\"fort\":0}]";
        File.WriteAllLines(journal, [
            "{\"seq\":1,\"tid\":1,\"ev\":\"battle_start\",\"attacker_group\":\"S143KC0000\",\"defender_group\":\"S143KC0001\","
                + "\"attacker_player\":\"S143PL0000\",\"defender_player\":\"S143PL0001\",\"round\":0," + Units.Replace("HP", "150") + "}",
            "{\"seq\":2,\"tid\":1,\"ev\":\"battle_units\",\"order\":[],\"units\":[{\"id\":\"S143UN0000\",\"type\":\"G000UU0001\",\"level\":1},"
                + "{\"id\":\"S143UN0001\",\"type\":\"G000UU0011\",\"level\":1}]}",
            "{\"seq\":3,\"tid\":1,\"ev\":\"miss\",\"power\":80,\"miss\":false,\"rng_before\":0,\"rng_after\":1}",
            "{\"seq\":4,\"tid\":1,\"ev\":\"dmg\",\"attacker\":\"S143UN0000\",\"target\":\"S143UN0001\",\"crit\":false,\"ret\":50,"
                + "\"dmg\":50,\"crit_dmg\":0,\"rng_before\":1,\"rng_after\":2}",
            "{\"seq\":5,\"tid\":1,\"ev\":\"turn_after\",\"unit\":\"S143UN0000\",\"round\":1,\"order\":[]," + Units.Replace("HP", "100") + "}",
            "{\"seq\":6,\"tid\":1,\"ev\":\"miss\",\"power\":80,\"miss\":true,\"rng_before\":2,\"rng_after\":3}",
            "{\"seq\":7,\"tid\":1,\"ev\":\"turn_after\",\"unit\":\"S143UN0001\",\"round\":1,\"order\":[]," + Units.Replace("HP", "100") + "}",
            "{\"seq\":8,\"tid\":1,\"ev\":\"battle_end\",\"winner\":\"S143KC0000\",\"round\":1," + Units.Replace("HP", "0") + "}",
        ]);
    }

    /// <summary>The recorded battle is loaded onto the stand-in's rules and replayed turn by turn.</summary>
    [Fact]
    public void ARecordedBattleIsReplayedTurnByTurn()
    {
        var journal = Path.Combine(Temp("replay"), "battle.jsonl");
        RecordedBattle(journal);
        var (code, output) = Host("--scene", "BattleReplay", "--quit-after", "600", "--", "--journal", journal, "--show");
        Assert.True(code == 0, output);
        Assert.Contains("turns: 2", output);
        Assert.Contains("1: S143UN0000 -> S143UN0001 dmg 50", output);
        Assert.Contains("2: S143UN0001 miss", output);
    }

    /// <summary>The render and UI self-checks each print their summary and pass on the
    /// stand-in game (StageHost runs a scene inside the game's window; --stage-shot saves the window).</summary>
    [Theory]
    [InlineData("AnimTest", "frames: 1")]
    [InlineData("GroundTest", "ground scenario=TWOBANNERS size=16 ")]
    [InlineData("StageHost", "ground scenario=TWOBANNERS ", "--", "--scene", "res://scenes/dev/GroundTest.tscn")]
    [InlineData("UiScreenView", "lines face=Normal ", "--", "--lines")]
    [InlineData("UiScreenView", "screen=DLG_MAIN_MENU drawn=7 skipped=0 magenta=0.000000 ", "--", "--screen", "DLG_MAIN_MENU", "--text",
        "--input", "click BTN_SINGLE_PLAYER")]
    [InlineData("UiFlowView", "stage shot=", "--", "--stage-shot", "SHOT", "--stage-shot-ms", "100")]
    public void TheRenderAndUiSelfChecksPass(string scene, string summary, params string[] args)
    {
        var shot = Path.Combine(Temp("stage"), "shot.png");
        var (code, output) = Host(["--scene", scene, "--quit-after", "600", .. args.Select(a => a == "SHOT" ? shot : a)]);
        Assert.True(code == 0, output);
        Assert.Contains(output.Split('\n'), l => l.Contains(summary, StringComparison.Ordinal));
        if (scene == "UiScreenView" && args.Contains("--input"))
            Assert.Contains("events=Clicked:BTN_SINGLE_PLAYER", Line(output, "input step=1 "));
        if (args.Contains("SHOT")) Assert.True(File.Exists(shot), output);
    }
}
