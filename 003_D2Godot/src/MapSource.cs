using System;
using System.IO;
using System.Linq;
using D2.Data.Gfx;
using D2.Data.Map;
using D2.Data.Play;
using D2.Rules.Map;

namespace D2.Godot;

/// <summary>
/// Карта из аргументов запуска для сцен, открытых отдельно (вид карты, экран карты, бой, сверки):
/// <c>--map файл</c> — сценарий порта (<c>.json</c>) или карта/сохранение оригинала (<c>.sg</c>);
/// относительный путь — от папки проекта. Без <c>--map</c> — первый сценарий папки сценариев.
/// </summary>
public static class MapSource
{
    /// <summary>Значение после флага; null, если флага нет или он последний.</summary>
    public static string? Arg(string[] args, string name)
    {
        var index = Array.IndexOf(args, name);
        // Only the first occurrence counts. A flag given last has no value and returns null.
        return index < 0 || index + 1 >= args.Length ? null : args[index + 1];
    }

    /// <summary>Облик карты и путь к её файлу.</summary>
    public static (MapLooks Looks, string Path) LoadLooks(string[] args)
    {
        var path = Arg(args, "--map") is { } named ? GameData.FromProject(named) : DefaultScenario();
        if (!File.Exists(path)) throw new FileNotFoundException($"нет карты {path}", path);
        var looks = path.EndsWith(ScenarioFile.Extension, StringComparison.OrdinalIgnoreCase)
            ? GameData.ReadScenario(path).Looks
            : MapLooksLoader.Load(path);
        return (looks, path);
    }

    /// <summary>Состояние карты и путь к её файлу.</summary>
    public static (MapState State, string Name) Load(string[] args)
    {
        var (looks, path) = LoadLooks(args);
        return (looks.Map, path);
    }

    /// <summary>Вид земли каждой клетки — вход резчика земли.</summary>
    public static GroundType[,] GroundCells(MapState map)
    {
        var cells = new GroundType[map.Size, map.Size];
        for (var x = 0; x < map.Size; x++)
            for (var y = 0; y < map.Size; y++)
                cells[x, y] = GroundGeometry.TypeOf(map.Tiles[x, y]);
        return cells;
    }

    static string DefaultScenario() =>
        (Directory.Exists(GameData.ScenariosDir)
            ? Directory.GetFiles(GameData.ScenariosDir, "*" + ScenarioFile.Extension).Order(StringComparer.Ordinal).FirstOrDefault()
            : null)
        ?? throw new FileNotFoundException($"нет --map и нет сценариев в {GameData.ScenariosDir}");
}
