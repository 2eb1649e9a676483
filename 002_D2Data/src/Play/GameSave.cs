/*
 * Converts a game state to and from a versioned JSON save and stores it on disk. ToJson wraps the
 * state's parts in a private envelope tagged with the format name and version. FromJson checks
 * that tag, the version and the random table size, then repairs the map and rebuilds the state,
 * filling absent optional parts with empty defaults. Write and Read add the file step around these
 * two.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using D2.Data.Map;
using D2.Rules.Map;

namespace D2.Data.Play;

public static class GameSave
{
    public const string Format = "d2-port-save";

    /// <summary>
    /// FromJson accepts any save whose version is at most this value, so with 10 a version-9 save
    /// loads and a version-11 save is rejected.
    /// </summary>
    public const int Version = 10;

    /// <summary>
    /// The envelope's day is the map's current turn, and the save time falls back to the current
    /// UTC time when none is given.
    /// </summary>
    public static string ToJson(GameState state, string title = "", DateTime? savedAt = null) => JsonSerializer.Serialize(
        new Envelope(Format, Version, title, state.Looks.Map.Turn, savedAt ?? DateTime.UtcNow, state.Info, state.Looks,
            state.Ai, state.Random, state.Tactic, state.Offers, state.Events, state.EventProgress, state.Messages,
            state.ActiveHuman, state.Summaries),
        SaveJson.Options);

    public static GameState FromJson(string json)
    {
        Envelope e;
        try { e = JsonSerializer.Deserialize<Envelope>(json, SaveJson.Options)!; }
        catch (JsonException x) { throw new InvalidDataException("сохранение не читается: " + x.Message, x); }
        // The null-conditional check also rejects a document that deserializes to null, such as
        // the literal null.
        if (e?.Format != Format) throw new InvalidDataException("не сохранение порта");
        if (e.Version > Version) throw new InvalidDataException($"сохранение версии {e.Version}, сборка знает до {Version}");
        // Random streams are optional, but when present the table must hold exactly 250 entries.
        if (e.Random is { } rnd && rnd.Table.Count != 250)
            throw new InvalidDataException($"таблица генератора — {rnd.Table.Count} слов, нужно {250}");

        // Leader flags are healed before spells are sorted, and the next id is derived from that
        // repaired map; bags are then dropped when a gone Bag site shares their id, ignoring case.
        MapState map = GameSession.KnownSpellsSorted(Healed(e.Looks.Map));
        MapLooks looks = GameSession.Retold(e.Looks, GameSession.With(map, idNext: GameSession.IdNextOf(map)), e.Looks.Stacks)
            with { Bags = [.. e.Looks.Bags.Where(b => !map.Sites.Any(s => s.Kind == SiteKind.Bag && s.Gone
                && s.Id.Equals(b.Id, StringComparison.OrdinalIgnoreCase)))] };
        // Parts missing from the save get empty values, and summaries are copied into a
        // case-insensitive dictionary.
        return new GameState(e.Info, looks)
        {
            Ai = e.Ai ?? new Dictionary<string, AiMemory>(),
            Random = e.Random,
            Tactic = e.Tactic ?? [],
            Offers = e.Offers ?? [],
            Events = e.Events ?? ScenarioEventSet.Empty,
            EventProgress = e.EventProgress ?? EventProgress.Empty,
            Messages = e.Messages ?? [],
            ActiveHuman = e.ActiveHuman ?? "",
            Summaries = e.Summaries != null ? new Dictionary<string, PendingSummary>(e.Summaries, StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, PendingSummary>(StringComparer.OrdinalIgnoreCase),
        };
    }

    /// <summary>
    /// Flips LeaderAlive wherever it disagrees with the leader unit's Hp above zero, so Hp 0 with
    /// LeaderAlive true becomes false; stacks whose leader is not in Units stay as they are, and
    /// the same map comes back when nothing disagrees.
    /// </summary>
    private static MapState Healed(MapState map)
    {
        bool LeaderMisread(MapStack s) => map.Units.TryGetValue(s.LeaderId, out var u)
            && (u.Hp > 0) != s.LeaderAlive;
        if (!map.Stacks.Values.Any(LeaderMisread)) return map;
        var stacks = map.Stacks.ToDictionary(p => p.Key, p => LeaderMisread(p.Value)
            ? p.Value with { LeaderAlive = !p.Value.LeaderAlive } : p.Value, StringComparer.OrdinalIgnoreCase);
        return GameSession.With(map, stacks: stacks);
    }

    /// <summary>
    /// The text goes to a .tmp sibling first and then overwrites the target in one move, so the
    /// target is replaced only once the whole text is written.
    /// </summary>
    public static void Write(string path, GameState state, string title = "")
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, ToJson(state, title));
        File.Move(tmp, path, true);
    }

    public static GameState Read(string path) => FromJson(File.ReadAllText(path));

    /// <summary>
    /// Optional parameters default to null, so JSON that lacks those properties still deserializes.
    /// </summary>
    private sealed record Envelope(string Format, int Version, string Title, int Day, DateTime SavedAt,
        GameInfo Info, MapLooks Looks, System.Collections.Generic.IReadOnlyDictionary<string, AiMemory>? Ai = null,
        RandomStreams? Random = null, System.Collections.Generic.IReadOnlyList<AiTacticRecord>? Tactic = null,
        System.Collections.Generic.IReadOnlyList<AllianceOffer>? Offers = null, ScenarioEventSet? Events = null,
        EventProgress? EventProgress = null, System.Collections.Generic.IReadOnlyList<EventMessage>? Messages = null,
        string? ActiveHuman = null, System.Collections.Generic.IReadOnlyDictionary<string, PendingSummary>? Summaries = null);
}

public sealed record SaveSlot(string Path, string Title, string Scenario, int Day, DateTime SavedAt, int Humans = 1,
    SaveKind Kind = SaveKind.Quest);
