using D2.Data.Import;

namespace D2.Tests;

/// <summary>Issue 8: the program's start as the engine host runs it — the import of the stand-in
/// game into an empty user folder, then the main menu; and the refusal of a folder that is not a game.</summary>
[Collection("GodotHost")]
public class StartTests(StandInGame game) : IClassFixture<StandInGame>
{
    /// <summary>The host in this process with D2_GAME_DIR and the user folder set for the run; the
    /// environment is put back afterwards.</summary>
    static (int Code, string Out, string Err) Host(string original, string user, params string[] args)
    {
        string[] names = ["D2_GAME_DIR", "GODOT_USER_DIR", "D2_DATA_DIR"];
        var saved = names.ToDictionary(n => n, Environment.GetEnvironmentVariable);
        Environment.SetEnvironmentVariable("D2_GAME_DIR", original);
        Environment.SetEnvironmentVariable("GODOT_USER_DIR", user);
        Environment.SetEnvironmentVariable("D2_DATA_DIR", null);
        try
        {
            StringWriter output = new(), error = new();
            var code = GodotHost.Program.Run(["--quit-after", "600", "--", .. args], output, error);
            return (code, output.ToString(), error.ToString());
        }
        finally
        {
            foreach (var (name, value) in saved)
                Environment.SetEnvironmentVariable(name, value);
        }
    }

    [Fact]
    public void TheStandInGameIsImportedAndTheMainMenuComesUp()
    {
        var user = Path.Combine(game.UserDir, "start");
        var (code, output, error) = Host(game.GameDir, user, "--input", "wait 2");
        Assert.True(code == 0, output + error);
        Assert.True(GameImporter.IsComplete(Path.Combine(user, "game")), output + error);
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
            Assert.Contains(GameImporter.CheckGameDir(tmp.FullName)!, error);
            Assert.DoesNotContain("flow step=", output);
        }
        finally { tmp.Delete(true); }
    }
}
