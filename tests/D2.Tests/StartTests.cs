/*
 * Runs the real program through StandInGame.Host with a scripted --input of waits and clicks and
 * judges it by its exit code and the lines it prints. The tests share one StandInGame fixture and
 * sit in the GodotHost collection, so xUnit does not run them in parallel with other tests of that
 * collection.
 */
using D2.Data.Import;

namespace D2.Tests;

/// <summary>The program's start as the engine host runs it — the import of the stand-in
/// game into an empty user folder, then the main menu; and the refusal of a folder that is not a game.</summary>
[Collection("GodotHost")]
public class StartTests(StandInGame game) : IClassFixture<StandInGame>
{
    /// <summary>
    /// --quit-after 600 bounds each run, and everything after -- is the test's own arguments.
    /// </summary>
    static (int Code, string Out, string Err) Host(string original, string user, params string[] args) =>
        StandInGame.Host(original, user, ["--quit-after", "600", "--", .. args]);

    [Fact]
    public void TheStandInGameIsImportedAndTheMainMenuComesUp()
    {
        var user = Path.Combine(game.UserDir, "start");
        var (code, output, error) = Host(game.GameDir, user, "--input", "wait 2");
        // The printed output and error text serve as the failure message, so a failed run shows
        // what the program said.
        Assert.True(code == 0, output + error);
        Assert.True(GameImporter.IsComplete(Path.Combine(user, "game")), output + error);
        // The menu is recognised by the flow log line for step 1, a wait with DLG_MAIN_MENU on the
        // screen stack.
        Assert.Contains(output.Split('\n'), l => l.StartsWith("flow step=1 do=wait", StringComparison.Ordinal)
            && l.Contains(" stack=DLG_MAIN_MENU ", StringComparison.Ordinal));
    }

    [Fact]
    public void AFolderThatIsNotAGameIsRefusedWithTheImportersReason()
    {
        var tmp = Directory.CreateTempSubdirectory("d2-start-");
        try
        {
            var (code, output, error) = Host(tmp.FullName, Path.Combine(tmp.FullName, "user"), "--input", "wait 2");
            Assert.Equal(1, code);
            // The error must contain the very reason CheckGameDir gives for this folder, and the !
            // asserts that it gives one.
            Assert.Contains(GameImporter.CheckGameDir(tmp.FullName)!, error);
            // No flow line means the menu never started.
            Assert.DoesNotContain("flow step=", output);
        }
        finally { tmp.Delete(true); }
    }

    [Fact]
    public void ANewScenarioChosenThroughTheMenuStartsTheGame()
    {
        var (code, output, error) = Host(game.GameDir, Path.Combine(game.UserDir, "start"), "--input",
            "wait 2;click BTN_SINGLE_PLAYER;click BTN_NEW_SKIRMISH;click BTN_LOAD;click BTN_OK;click BTN_OK;click BTN_CONTINUE");
        Assert.True(code == 0, output + error);
        // Step 7 is the seventh scripted action, the BTN_CONTINUE click, which must go to the
        // strategic screen in the Game phase. The game line then confirms a new game on day 1.
        Assert.Contains(output.Split('\n'), l => l.StartsWith("flow step=7 ", StringComparison.Ordinal)
            && l.Contains(" go=Goto:DLG_STRATEGIC stack=GAME phase=Game ", StringComparison.Ordinal));
        Assert.Contains(output.Split('\n'), l => l.StartsWith("game scenario=", StringComparison.Ordinal)
            && l.Contains(" from=new ", StringComparison.Ordinal) && l.Contains(" day=1 ", StringComparison.Ordinal));
    }
}
