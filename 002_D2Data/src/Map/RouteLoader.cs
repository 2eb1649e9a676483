/*
 * Reads a route JSON file into a MapRoute. Load fetches every field through Require, which throws
 * InvalidDataException with the file and the missing field's name, and turns coordinate pairs into
 * cells through Cells. The path and turns must not be empty, while checkpoints may be. All values
 * are copied into lists and strings before the JsonDocument is disposed at the end of Load.
 */
using System.Text.Json;
using D2.Rules.Map;

namespace D2.Data.Map;

/// <summary>Рисованный маршрут из JSON, который создаёт инструмент разработки
/// scenario_c4.py route.</summary>
public static class RouteLoader
{
    public static MapRoute Load(string jsonPath)
    {
        using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(jsonPath));
        JsonElement root = doc.RootElement;
        List<(int X, int Y)> path = Cells(Require(root, "path", jsonPath), jsonPath);
        var turns = new List<(int Turn, int X, int Y)>();
        foreach (JsonElement t in Require(root, "turns", jsonPath).EnumerateArray())
        {
            // A turn's target is a single [x, y] pair, so single: true makes Cells read it as one
            // cell and not iterate its two numbers; "target": [3, 5] gives (3, 5).
            List<(int X, int Y)> target = Cells(Require(t, "target", jsonPath), jsonPath, single: true);
            turns.Add((Require(t, "turn", jsonPath).GetInt32(), target[0].X, target[0].Y));
        }
        List<int> checkpoints = Require(root, "checkpoints", jsonPath).EnumerateArray()
            .Select(c => c.GetInt32()).ToList();
        // The emptiness checks come after every field has been read, so a missing field is
        // reported before an empty list.
        if (path.Count == 0) throw new InvalidDataException($"{jsonPath}: маршрут пуст (path)");
        if (turns.Count == 0) throw new InvalidDataException($"{jsonPath}: в маршруте нет ходов (turns)");
        return new MapRoute(
            Require(root, "scenario", jsonPath).GetString() ?? "",
            Require(root, "stack", jsonPath).GetString() ?? "",
            path, turns, checkpoints);
    }

    private static JsonElement Require(JsonElement parent, string name, string file) =>
        parent.TryGetProperty(name, out JsonElement v)
            ? v
            : throw new InvalidDataException($"{file}: нет поля {name} — маршрут строит scenario_c4.py route");

    private static List<(int X, int Y)> Cells(JsonElement element, string file, bool single = false)
    {
        var cells = new List<(int X, int Y)>();
        // With single set, the element itself is the only cell; otherwise each array entry is one
        // cell.
        foreach (JsonElement cell in single ? [element] : element.EnumerateArray().ToArray())
        {
            int[] v = cell.EnumerateArray().Select(x => x.GetInt32()).ToArray();
            if (v.Length != 2)
                throw new InvalidDataException($"{file}: клетка задана {v.Length} числами вместо двух");
            cells.Add((v[0], v[1]));
        }
        return cells;
    }
}
