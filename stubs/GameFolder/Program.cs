// Stand-in generator for the original game's installed folder: writes a tiny made-up game folder in
// the original formats, enough for every required import step. Usage: GameFolder OUT
using System.Text;
using GameFolder;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: dotnet run --project stubs/GameFolder -- OUT");
    return 2;
}
Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
string root = Path.GetFullPath(args[0]);

void Write(string rel, byte[] bytes)
{
    string path = Path.Combine(root, rel);
    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
    File.WriteAllBytes(path, bytes);
}

foreach (var (file, table) in Tables.All()) Write(Path.Combine("Globals", file), table.Bytes());
Write(Path.Combine("Exports", "TWOBANNERS.sg"), Scenario.Bytes());
var saga = new Scens(Scenario.Chapter);
Scenario.Write(saga, true);
foreach (var (table, dbf) in saga.Tables()) Write(Path.Combine("Scens", table + ".dbf"), dbf.Bytes());
foreach (var (file, table) in Tables.Saga()) Write(Path.Combine("Campaign", file), table.Bytes());
Write(Path.Combine("Interf", "Interf.dlg"), Encoding.GetEncoding(1251).GetBytes(Screens.Dlg()));
Write(Path.Combine("Interf", "Interf.ff"), Screens.Interf().Bytes());
Write(Path.Combine("Interf", "IntfScen.ff"), Screens.Scenes().Bytes());
Write(Path.Combine("Interf", "MenuImgs.ff"), Screens.MenuImages().Bytes());
Write(Path.Combine("Imgs", "BatUnits.ff"), Art.BatUnits().Bytes());
Write(Path.Combine("Imgs", "Battle.ff"), Art.Battle().Bytes());
Write(Path.Combine("Imgs", "Faces.ff"), Art.Faces().Bytes());
Write(Path.Combine("Imgs", "Ground.ff"), Art.Ground().Bytes());
Write(Path.Combine("Imgs", "IsoTerrn.ff"), Art.IsoTerrn().Bytes());
Write(Path.Combine("Imgs", "IsoCmon.ff"), Art.IsoCmon().Bytes());
Write(Path.Combine("Imgs", "IsoUnit.ff"), Art.IsoUnit().Bytes());
Write(Path.Combine("Imgs", "Lords.ff"), Art.Lords().Bytes());
Write(Path.Combine("Imgs", "capital.dat"), Encoding.GetEncoding(1251).GetBytes(Art.CapitalDat()));
Write(Path.Combine("Sounds", "Interf.wdb"), Ff.Wdb(("CLICK", Ff.Wav(441))));
var battle = new Ff();
battle.File("SNDINFO.DAT", new byte[4]);
Write(Path.Combine("Sounds", "Battle.wdt"), battle.Bytes());
Write(Path.Combine("Music", "MAIN.wav"), Ff.Wav(2205));
Console.WriteLine($"stand-in game folder written to {root}");
return 0;
