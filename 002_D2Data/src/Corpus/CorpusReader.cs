/*
 * Reads a journal with one JSON object per line and turns each non-empty line into one typed
 * CorpusEvent, then can group those events into Battle batches. ParseLine requires seq, tid and ev
 * and dispatches on ev. It either builds the event directly, hands it to a family parser (treasury
 * spends, the V6, V65, V7 and V72 name sets, the AvJournal set), or falls back to UnknownEvent.
 * The Read overloads stream lines lazily through File.ReadLines and can filter by event name with
 * plain string search before any JSON is parsed. BattlesOf sorts events by seq and cuts them into
 * batches that open at battle_start and close at battle_end. Required fields throw a JsonException
 * naming the event, field and seq, while separate helper families decide whether an optional field
 * may be absent, JSON null, or both.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

using D2.Rules.Map;

namespace D2.Data.Corpus;

/// <summary>
/// Журнал боевого ядра: строка даёт событие, пачка событий — <see cref="Battle"/>.
///
/// Отсутствующее в строке обязательное поле <b>бросает</b>, а не читается нулём:
/// молчаливый 0 не должен выглядеть реальным значением.
/// Исключения не ловятся: одна недописанная строка прерывает чтение.
/// </summary>
public static partial class CorpusReader
{
    // Разделитель нужен до десериализации, когда запрошен один навык.
    private const string EvKey = "\"ev\":\"";

    // Пустой id объекта.
    private const string EmptyId = "G000000000";

    /// <summary>
    /// Compared by exact ordinal string equality with a ui_click ret_addr inside LboxWhat; only an
    /// identical spelling yields "scroll".
    /// </summary>
    private const string ListScrollReturn = "0x535f8a";
    /// <summary>
    /// Compared the same way; an identical ret_addr yields "select", and any other lbox ret_addr
    /// yields "other".
    /// </summary>
    private const string ListSelectReturn = "0x536168";

    /// <summary>
    /// The method is an iterator, so the file is opened only when enumeration starts and each line
    /// is parsed only when the next item is requested. A malformed line therefore throws in the
    /// middle of enumeration, after earlier events have already been handed to the caller.
    /// </summary>
    public static IEnumerable<CorpusEvent> Read(string path)
    {
        foreach (var line in File.ReadLines(path))
        {
            // Only truly empty lines are skipped. A line holding only spaces still goes to
            // ParseLine, where JsonDocument.Parse rejects it.
            if (line.Length == 0) continue;
            yield return ParseLine(line);
        }
    }

    /// <summary>
    /// Только события навыка <paramref name="ev"/>. Строка сверяется с разделителем до
    /// десериализации.
    /// </summary>
    public static IEnumerable<CorpusEvent> Read(string path, string ev)
    {
        // The marker ends with a quote so that a short name does not match a longer one. For ev
        // "rng" the marker is "ev":"rng" followed by a quote, which a line with "ev":"rng_std"
        // does not contain, so rng_std lines are skipped.
        var marker = EvKey + ev + "\"";
        foreach (var line in File.ReadLines(path))
        {
            // The match is on raw text and needs the key written with no whitespace around the
            // colon. A line carrying the key as "ev": "dmg" does not contain the marker and is
            // skipped without being parsed.
            if (line.Length == 0 || !line.Contains(marker, StringComparison.Ordinal)) continue;
            yield return ParseLine(line);
        }
    }

    /// <summary>Только события этих навыков, файл читается один раз.</summary>
    public static IEnumerable<CorpusEvent> Read(string path, IReadOnlyCollection<string> evs)
    {
        // Because this is an iterator, the null check and the set construction run only on the
        // first MoveNext, not when Read is called.
        ArgumentNullException.ThrowIfNull(evs);
        // Copied into an ordinal set so each line costs one hash lookup and later changes to the
        // caller's collection have no effect. Duplicate names collapse. An empty collection yields
        // no events, but every line is still scanned.
        var wanted = new HashSet<string>(evs, StringComparer.Ordinal);
        foreach (var line in File.ReadLines(path))
        {
            // EvOf reads the name without parsing JSON. A line with no ev key, or with an
            // unterminated value, is skipped here, whereas the unfiltered Read would pass it to
            // ParseLine and throw.
            if (line.Length == 0 || EvOf(line) is not { } ev || !wanted.Contains(ev)) continue;
            yield return ParseLine(line);
        }
    }

    /// <summary>Навык строки — чтение поля без десериализации; <c>null</c> при его отсутствии.</summary>
    internal static string? EvOf(string line)
    {
        // Finds the first occurrence of the key. For {"seq":4,"tid":1,"ev":"dmg",...}, start moves
        // past the key to the d, end lands on the next quote, and the slice is "dmg".
        var start = line.IndexOf(EvKey, StringComparison.Ordinal);
        if (start < 0) return null;
        start += EvKey.Length;
        var end = line.IndexOf('"', start);
        // The value runs up to the next double-quote character. If no quote follows the key, null
        // is returned instead of a partial name.
        return end < 0 ? null : line[start..end];
    }

    /// <summary>
    /// Uses the unfiltered Read, because a battle collects every kind of event between its start
    /// and end. Any malformed line in the file aborts the whole call.
    /// </summary>
    public static IReadOnlyList<Battle> Battles(string path) => BattlesOf(Read(path));

    /// <summary>
    /// A batch opens at battle_start, takes every later event in seq order, and closes at
    /// battle_end. Events that arrive while no batch is open are dropped, so the result holds only
    /// events inside battles.
    /// </summary>
    internal static IReadOnlyList<Battle> BattlesOf(IEnumerable<CorpusEvent> events)
    {
        // Упорядочение по seq — страховка от порядка строк файла.
        var battles  = new List<Battle>();
        // start and current are set and cleared together: both null when no battle is open, both
        // non-null while one is. The null-forgiving uses of current rely on this pairing.
        BattleStartEvent? start = null;
        List<CorpusEvent>? current = null;

        // OrderBy buffers the whole input before yielding anything and is stable, so events with
        // equal Seq keep their file order.
        foreach (var e in events.OrderBy(e => e.Seq))
        {
            if (e is BattleStartEvent bs)
            {
                // A repeated battle_start that SameBattle matches continues the open battle. It is
                // appended to the list but does not replace start, so the Battle keeps the first
                // start event and its unit list.
                if (start is not null && SameBattle(start, bs))
                {
                    current!.Add(bs);
                    continue;
                }
                // A battle_start that does not match first closes any open battle with a null end,
                // then opens a new one whose list begins with that start event.
                Close(null); // пачка без END закрывается без потери
                start = bs;
                current = [bs];
            }
            else
            {
                // Events before the first battle_start, and events after a battle_end but before
                // the next start, are discarded here.
                if (start is null) continue;
                current!.Add(e);
                // The end event is appended before Close runs, so each closed battle's event list
                // ends with its battle_end.
                if (e is BattleEndEvent end) Close(end);
            }
        }
        // A battle still open when the input runs out is kept with a null end rather than dropped.
        Close(null);
        return battles;

        // Первичен состав юнитов; группы — резерв, но только при вложенном составе.
        static bool SameBattle(BattleStartEvent open, BattleStartEvent b)
            => SameUnits(open, b) || (b.Round > 0 && string.Equals(open.AttackerGroup, b.AttackerGroup, StringComparison.OrdinalIgnoreCase)
                && string.Equals(open.DefenderGroup, b.DefenderGroup, StringComparison.OrdinalIgnoreCase) && Nested(open, b));

        // Reached only after SameBattle has found b.Round above zero and both group ids equal
        // ignoring case. It accepts the pair when either unit id set contains the other. Example:
        // open units {U1, U2, U3} and a later start with {U1, U3} count as one battle, while {U1,
        // U4} does not.
        static bool Nested(BattleStartEvent a, BattleStartEvent b)
        {
            HashSet<string> ua = a.Units.Select(u => u.Id).ToHashSet(StringComparer.OrdinalIgnoreCase),
                            ub = b.Units.Select(u => u.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Equal sets pass both subset tests. An empty unit list is a subset of any set, so a
            // start with no units nests with every other start whose groups and round qualify.
            return ua.IsSubsetOf(ub) || ub.IsSubsetOf(ua);
        }

        // Compares unit ids as sets, ignoring order and duplicates. SetEquals uses the comparer of
        // the set it is called on, so b's ids are also compared ignoring case. Example: {g1, G2}
        // equals [G1, g2, g2].
        static bool SameUnits(BattleStartEvent a, BattleStartEvent b)
            => a.Units.Select(u => u.Id).ToHashSet(StringComparer.OrdinalIgnoreCase)
                .SetEquals(b.Units.Select(u => u.Id));

        // Local function that captures start, current and battles. Calling it with no open battle
        // does nothing, which makes the unconditional closes before a new start and after the loop
        // harmless. After it runs, both fields are null, so non-start events are skipped until the
        // next battle_start.
        void Close(BattleEndEvent? end)
        {
            if (start is null) return;
            battles.Add(new Battle(start, end, current!));
            start   = null;
            current = null;
        }
    }

    // Строки bat_* могут нести id юнита без кавычек — такой разбор повторяется с закавыченным id.
    [GeneratedRegex("\"unit\":([A-Za-z][0-9A-Za-z]{9})(?=[,}])")]
    private static partial Regex BareUnitId();

    /// <summary>
    /// The repair path runs only when all three hold: the first parse throws JsonException, the
    /// line contains an ev beginning with bat_, and the regex finds a bare unit id. In every other
    /// case the exception filter is false and the original exception propagates unchanged.
    /// </summary>
    internal static JsonDocument ParseJson(string line)
    {
        // Example: {"ev":"bat_x","unit":U123456789} fails to parse. The regex matches U123456789
        // followed by the closing brace, and the retried text becomes
        // {"ev":"bat_x","unit":"U123456789"}. Replace quotes every match in the line. If the
        // repaired text is still invalid, the second Parse throws and that exception escapes.
        try { return JsonDocument.Parse(line); }
        catch (JsonException) when (line.Contains("\"ev\":\"bat_", StringComparison.Ordinal)
                                    && BareUnitId().IsMatch(line))
            { return JsonDocument.Parse(BareUnitId().Replace(line, "\"unit\":\"$1\"")); }
    }

    /// <summary>
    /// Builds exactly one event from one line. The JsonDocument is disposed when this method
    /// returns, so a returned value may keep a JsonElement only if it was cloned, which is why
    /// AiObj clones its extra properties. The AvJournal branch re-reads the raw line text with its
    /// own parser rather than using root. rng and rng_std share their fields and differ only in the
    /// boolean flag, and only rng carries rng_index.
    /// </summary>
    internal static CorpusEvent ParseLine(string line)
    {
        using var doc  = ParseJson(line);
        var root = doc.RootElement;

        // seq, tid and ev are read with GetProperty, so a missing one throws KeyNotFoundException,
        // not the JsonException that Missing builds for other fields. A seq or tid that is not an
        // integer throws from GetInt64.
        var seq = root.GetProperty("seq").GetInt64();
        var tid = root.GetProperty("tid").GetInt64();
        // A JSON null ev becomes an empty name and is then dispatched like any other name.
        var ev  = root.GetProperty("ev").GetString() ?? "";

        // Arms are tested top to bottom: named events first, then the V6, V65, V7, V72 and
        // AvJournal guards in that order, so a name listed in several places goes to the first.
        // "coverage" is reached only when no set claims it. An unrecognised ev yields UnknownEvent
        // carrying the raw line instead of throwing. The start event keeps schema only when it is
        // a string. counts defaults keys_dropped and keys_resets to 0 and leaves keys_dropped_by
        // null when absent. site_buy_unit falls back to the required id3 when unit_type is absent
        // or null.
        return ev switch
        {
            "start"      => new StartEvent(seq, tid,
                                            GetLong(root, ev, seq, "exe_size"),
                                            GetString(root, ev, seq, "version"),
                                            GetString(root, ev, seq, "probe"),
                                            GetBool(root, ev, seq, "autobattle"))
                            { Schema = root.TryGetProperty("schema", out var sv) && sv.ValueKind == JsonValueKind.String
                                ? sv.GetString() : null },
            "rng"        => new RngEvent(seq, tid, GetLong(root, ev, seq, "n"), GetLong(root, ev, seq, "max"),
                                GetLong(root, ev, seq, "r"), false, GetNullableLong(root, "rng_index")),
            "rng_std"    => new RngEvent(seq, tid, GetLong(root, ev, seq, "n"), GetLong(root, ev, seq, "max"),
                                GetLong(root, ev, seq, "r"), true, null),
            "miss"       => new MissEvent(seq, tid, GetLong(root, ev, seq, "power"), GetBool(root, ev, seq, "miss"),
                                GetLong(root, ev, seq, "rng_before"), GetLong(root, ev, seq, "rng_after")),
            "dmg"        => new DamageEvent(seq, tid,
                                GetString(root, ev, seq, "attacker"), GetString(root, ev, seq, "target"),
                                GetBool(root, ev, seq, "crit"), GetLong(root, ev, seq, "ret"),
                                GetLong(root, ev, seq, "dmg"), GetLong(root, ev, seq, "crit_dmg"),
                                GetLong(root, ev, seq, "rng_before"), GetLong(root, ev, seq, "rng_after")),
            "dmg_max"    => new DamageMaxEvent(seq, tid, GetString(root, ev, seq, "unit"), GetLong(root, ev, seq, "ret")),
            "dmg_buffs"  => new DamageBuffsEvent(seq, tid, GetString(root, ev, seq, "unit"), GetLong(root, ev, seq, "dmg_max"),
                                GetBool(root, ev, seq, "random"), GetBool(root, ev, seq, "easy"), GetLong(root, ev, seq, "ret")),
            "armor"      => new ArmorEvent(seq, tid, GetString(root, ev, seq, "unit"), GetLong(root, ev, seq, "ret")),
            "power"      => new PowerEvent(seq, tid, GetString(root, ev, seq, "unit"), GetLong(root, ev, seq, "ret")),
            "income"     => ParseIncome(root, ev, seq, tid),
            "round"      => new RoundEvent(seq, tid, GetLong(root, ev, seq, "round"),
                                ParseOrder(root, ev, seq), ParseUnits(root, ev, seq), GetNullableLong(root, "rng_index")),
            "turn_before"=> new TurnEvent(seq, tid, false, GetString(root, ev, seq, "unit"), null,
                                GetLong(root, ev, seq, "round"),
                                ParseOrder(root, ev, seq), ParseUnits(root, ev, seq)),
            "turn_after" => new TurnEvent(seq, tid, true, GetString(root, ev, seq, "unit"), GetNullableString(root, "next"),
                                GetLong(root, ev, seq, "round"),
                                ParseOrder(root, ev, seq), ParseUnits(root, ev, seq)),
            "battle_start"=> new BattleStartEvent(seq, tid,
                                GetString(root, ev, seq, "attacker_group"), GetString(root, ev, seq, "defender_group"),
                                GetString(root, ev, seq, "attacker_player"), GetString(root, ev, seq, "defender_player"),
                                GetLong(root, ev, seq, "round"), ParseUnits(root, ev, seq),
                                GetNullableLong(root, "rng_index")),
            "battle_units"=> new BattleUnitsEvent(seq, tid, ParseOrder(root, ev, seq), ParseUnitIdentities(root, ev, seq)),
            "battle_turn"=> new BattleTurnEvent(seq, tid, GetLong(root, ev, seq, "round")),
            "battle_end" => new BattleEndEvent(seq, tid, GetString(root, ev, seq, "winner"), GetLong(root, ev, seq, "round"),
                                ParseUnits(root, ev, seq), GetNullableLong(root, "rng_index"), GetNullableLong(root, "t")),

            "autobattle_forced" => new AutobattleForcedEvent(seq, tid),
            "move_cost"  => new MoveCostEvent(seq, tid,
                                GetLong(root, ev, seq, "x"), GetLong(root, ev, seq, "y"),
                                GetString(root, ev, seq, "stack"), GetBool(root, ev, seq, "leader_alive"),
                                GetBool(root, ev, seq, "plains"), GetBool(root, ev, seq, "forest"),
                                GetBool(root, ev, seq, "water"),  GetBool(root, ev, seq, "water_only"),
                                GetBool(root, ev, seq, "forbid_water"), GetLong(root, ev, seq, "ret")),
            "can_move"   => new CanMoveEvent(seq, tid, GetLong(root, ev, seq, "x"), GetLong(root, ev, seq, "y"),
                                GetString(root, ev, seq, "stack"), GetBool(root, ev, seq, "ret")),
            "path"       => new PathEvent(seq, tid, GetString(root, ev, seq, "stack"), GetLong(root, ev, seq, "len"),
                                GetLong(root, ev, seq, "last_x"), GetLong(root, ev, seq, "last_y"),
                                GetLong(root, ev, seq, "end_x"),  GetLong(root, ev, seq, "end_y")),
            "stack_move" => new StackMoveEvent(seq, tid, GetString(root, ev, seq, "stack"),
                                GetLong(root, ev, seq, "x"), GetLong(root, ev, seq, "y"),
                                GetBool(root, ev, seq, "check_area"), GetLong(root, ev, seq, "move_left"),
                                GetBool(root, ev, seq, "ret")),
            "xp"         => new XpEvent(seq, tid,
                                GetString(root, ev, seq, "player"), GetString(root, ev, seq, "unit"),
                                GetLong(root, ev, seq, "amount"), GetBool(root, ev, seq, "ret"),
                                GetNullableLong(root, "t"), GetNullableString(root, "ret_addr"),
                                GetNullableLong(root, "xp_before"), GetNullableLong(root, "xp_after"),
                                GetNullableLong(root, "hp"), GetNullableLong(root, "level"),
                                GetNullableLong(root, "xp_next"), GetNullableString(root, "impl"),
                                GetOptionalBool(root, "leader"), GetNullableLong(root, "max_leader")),
            "build_status" => new BuildStatusEvent(seq, tid, GetString(root, ev, seq, "player"),
                                GetString(root, ev, seq, "building"), GetBool(root, ev, seq, "ignore_cost"),
                                GetLong(root, ev, seq, "ret")),
            "hire_list"  => new HireListEvent(seq, tid, GetString(root, ev, seq, "player"),
                                GetString(root, ev, seq, "a3"), GetLong(root, ev, seq, "count"),
                                GetBool(root, ev, seq, "ret")),
            "site"       => new SiteEvent(seq, tid, GetString(root, ev, seq, "site"), GetLong(root, ev, seq, "category")),
            "terrain_day"=> new TerrainDayEvent(seq, tid, GetString(root, ev, seq, "player"),
                                GetLong(root, ev, seq, "turn"), GetLong(root, ev, seq, "race"), GetLong(root, ev, seq, "terrain"),
                                GetLong(root, ev, seq, "size"), GetLong(root, ev, seq, "owned"),
                                TerrainDayEvent.ParseCells(GetString(root, ev, seq, "cells"))),
            "immune"     => new ImmuneEvent(seq, tid,
                                GetString(root, ev, seq, "unit"), GetString(root, ev, seq, "attack"),
                                GetLong(root, ev, seq, "class"), GetLong(root, ev, seq, "source"),
                                GetBool(root, ev, seq, "always_only"), GetBool(root, ev, seq, "ret")),
            "attack_new" => new AttackNewEvent(seq, tid, GetString(root, ev, seq, "attacker"), GetString(root, ev, seq, "impl"),
                                GetLong(root, ev, seq, "number"), GetString(root, ev, seq, "attack"),
                                GetLong(root, ev, seq, "class"), GetLong(root, ev, seq, "source"),
                                GetLong(root, ev, seq, "disp_class"), GetString(root, ev, seq, "target_group")),
            "attack_get" => new AttackGetEvent(seq, tid, GetString(root, ev, seq, "impl"), GetLong(root, ev, seq, "number"),
                                GetBool(root, ev, seq, "alt"), GetString(root, ev, seq, "attack"),
                                GetLong(root, ev, seq, "class"), GetLong(root, ev, seq, "source")),
            "counts"     => new CountsEvent(seq, tid, LongMap(GetObject(root, ev, seq, "calls")),
                                GetNullableLong(root, "keys_dropped") ?? 0,
                                root.TryGetProperty("keys_dropped_by", out var kdb) ? LongMap(kdb) : null,
                                GetNullableLong(root, "keys_resets") ?? 0),
            "bank"       => new BankEvent(seq, tid, GetLong(root, ev, seq, "t"), GetString(root, ev, seq, "player"),
                                GetLong(root, ev, seq, "mode"),
                                ParseBank(GetObject(root, ev, seq, "before"), ev, seq),
                                ParseBank(GetObject(root, ev, seq, "after"),  ev, seq),
                                GetBool(root, ev, seq, "ret")),
            "site_buy_item" => new SiteBuyItemEvent(seq, tid, GetLong(root, ev, seq, "t"), GetString(root, ev, seq, "site"),
                                GetString(root, ev, seq, "stack"), GetString(root, ev, seq, "item_type"),
                                GetLong(root, ev, seq, "slot"), GetBool(root, ev, seq, "ret")),
            "site_sell_item" => new SiteSellItemEvent(seq, tid, GetLong(root, ev, seq, "t"), GetString(root, ev, seq, "site"),
                                GetString(root, ev, seq, "stack"), GetString(root, ev, seq, "item"), GetBool(root, ev, seq, "ret")),
            "site_buy_spell" => new SiteBuySpellEvent(seq, tid, GetLong(root, ev, seq, "t"), GetString(root, ev, seq, "site"),
                                GetString(root, ev, seq, "player"), GetString(root, ev, seq, "spell"), GetBool(root, ev, seq, "ret")),
            "site_buy_unit" => new SiteBuyUnitEvent(seq, tid, GetLong(root, ev, seq, "t"), GetString(root, ev, seq, "site"),
                                GetString(root, ev, seq, "stack"),
                                GetNullableString(root, "unit_type") ?? GetString(root, ev, seq, "id3"),
                                GetBool(root, ev, seq, "ret")),
            "site_train" => new SiteTrainEvent(seq, tid, GetLong(root, ev, seq, "t"), GetString(root, ev, seq, "site"),
                                GetString(root, ev, seq, "unit"), GetBool(root, ev, seq, "ret")),
            "heal"       => new HealEvent(seq, tid, GetLong(root, ev, seq, "t"), GetString(root, ev, seq, "unit"),
                                GetString(root, ev, seq, "player"), GetBool(root, ev, seq, "ret")),
            "revive"     => new ReviveEvent(seq, tid, GetLong(root, ev, seq, "t"), GetString(root, ev, seq, "unit"),
                                GetString(root, ev, seq, "player"), GetBool(root, ev, seq, "ret"),
                                GetNullableLong(root, "hp_before"), GetNullableLong(root, "hp_after"),
                                GetNullableLong(root, "xp_before"), GetNullableLong(root, "xp_after")),
            "city_grow"  => new CityGrowEvent(seq, tid, GetLong(root, ev, seq, "t"), GetString(root, ev, seq, "player"),
                                GetString(root, ev, seq, "fort"), GetBool(root, ev, seq, "ret")),
            "build"      => new BuildEvent(seq, tid, GetLong(root, ev, seq, "t"), GetString(root, ev, seq, "player"),
                                GetString(root, ev, seq, "building"), GetString(root, ev, seq, "id2"),
                                GetLong(root, ev, seq, "flag"), GetBool(root, ev, seq, "ret")),
            "fort_day"   => new FortDayEvent(seq, tid, GetLong(root, ev, seq, "t"), GetString(root, ev, seq, "player"),
                                GetLong(root, ev, seq, "turn"), ParseForts(root, ev, seq)),
            "thief_roll" => ParseThiefRoll(root, ev, seq, tid),
            "relation"   => ParseRelation(root, ev, seq, tid),
            "item_equip" or "item_unequip" => ParseItemEquip(root, ev, seq, tid),
            "input"      => new InputEvent(seq, tid, GetLong(root, ev, seq, "t"), GetString(root, ev, seq, "kind"),
                                GetLong(root, ev, seq, "msg"), GetLong(root, ev, seq, "vk"), GetLong(root, ev, seq, "button"),
                                GetLong(root, ev, seq, "x"), GetLong(root, ev, seq, "y"),
                                GetLong(root, ev, seq, "sx"), GetLong(root, ev, seq, "sy")),
            // Траты казны: банк до и после, признак — результат.
            "hire_unit" or "hire_leader" or "rod_drop" or "spell_cast" or "spell_research" or "wand_cast"
                => ParseSpend(root, ev, seq, tid),
            _ when V6Events.Contains(ev) => ParseV6(root, ev, seq, tid),
            _ when V65Events.Contains(ev) => ParseV65(root, ev, seq, tid),
            _ when V7Events.Contains(ev) => ParseV7(root, ev, seq, tid),
            _ when V72Events.Contains(ev) => ParseV72(root, ev, seq, tid),
            _ when D2.Data.Diagnostics.AvJournal.Events.Contains(ev) =>
                new AvProbeEvent(seq, tid, D2.Data.Diagnostics.AvJournal.ParseLine(line, ev)),
            "coverage"   => new CoverageEvent(seq, tid, GetLong(root, ev, seq, "t"), GetLong(root, ev, seq, "armed"),
                                GetLong(root, ev, seq, "listed"), GetLong(root, ev, seq, "skipped"),
                                GetString(root, ev, seq, "file")),
            _            => new UnknownEvent(seq, tid, ev, line)
        };
    }

    /// <summary>
    /// The mana object must be present and hold all five amounts. bank, turn and t may be absent.
    /// Only the presence of bank is tested, so a bank that is present must be an object carrying
    /// all six Bank fields.
    /// </summary>
    private static IncomeEvent ParseIncome(JsonElement root, string ev, long seq, long tid)
    {
        var mana = GetObject(root, ev, seq, "mana");
        Bank? bank = root.TryGetProperty("bank", out var bk) ? ParseBank(bk, ev, seq) : null;
        return new IncomeEvent(seq, tid,
            GetString(root, ev, seq, "player"), GetLong(root, ev, seq, "gold"),
            GetLong(mana, ev, seq, "infernal"), GetLong(mana, ev, seq, "life"),
            GetLong(mana, ev, seq, "death"), GetLong(mana, ev, seq, "runic"), GetLong(mana, ev, seq, "grove"),
            GetNullableLong(root, "turn"), bank, GetNullableLong(root, "t"));
    }

    /// <summary>
    /// Reads all six amounts as required integers. Callers that allow a JSON null bank, such as the
    /// Ob helpers, check ValueKind before calling, because reading fields of a null element throws.
    /// </summary>
    private static Bank ParseBank(JsonElement b, string ev, long seq)
        => new(GetLong(b, ev, seq, "gold"), GetLong(b, ev, seq, "infernal"), GetLong(b, ev, seq, "life"),
               GetLong(b, ev, seq, "death"), GetLong(b, ev, seq, "runic"), GetLong(b, ev, seq, "grove"));

    // Посуточное состояние крепостей.
    private static List<FortState> ParseForts(JsonElement root, string ev, long seq)
    {
        // Builds one FortState per element of the required forts array, in array order. Ten fields
        // per fort are required; protect_b alone may be absent.
        var list = new List<FortState>();
        // GetArray throws Missing when forts is absent. An empty array gives an empty list, which
        // is still a valid fort_day.
        foreach (var f in GetArray(root, ev, seq, "forts"))
            list.Add(new FortState(GetString(f, ev, seq, "id"), GetString(f, ev, seq, "owner"),
                GetLong(f, ev, seq, "size"), GetString(f, ev, seq, "subrace"), GetString(f, ev, seq, "stack"),
                GetLong(f, ev, seq, "tier"), GetLong(f, ev, seq, "capacity"), GetLong(f, ev, seq, "growth_t"),
                GetLong(f, ev, seq, "riot_t"), GetLong(f, ev, seq, "regen"), GetNullableString(f, "protect_b")));
        return list;
    }
    /// <summary>
    /// Shared by round, turn, battle_start and battle_end. Per unit, id, hp, xp, st, st2, flags,
    /// shattered and fort are required, while type, level and hp_max may be absent.
    /// </summary>
    private static List<UnitState> ParseUnits(JsonElement root, string ev, long seq)
    {
        var list = new List<UnitState>();
        // Unit order follows the JSON array, and duplicate ids are kept as separate entries.
        // BattlesOf's set comparisons later ignore such duplicates.
        foreach (var u in GetArray(root, ev, seq, "units"))
        {
            var id = GetString(u, ev, seq, "id");
            list.Add(new UnitState(id,
                GetLong(u, ev, seq, "hp"), GetLong(u, ev, seq, "xp"),
                GetLong(u, ev, seq, "st"), GetLong(u, ev, seq, "st2"),
                GetLong(u, ev, seq, "flags"), GetLong(u, ev, seq, "shattered"),
                GetLong(u, ev, seq, "fort"),
                GetNullableString(u, "type"), GetNullableLong(u, "level"),
                GetNullableLong(u, "hp_max")));
        }
        return list;
    }

    /// <summary>
    /// Same array shape as ParseUnits but keeps only identity fields. It is used by battle_units,
    /// whose entries need only id, with type, level and hp_max optional.
    /// </summary>
    private static List<UnitIdentity> ParseUnitIdentities(JsonElement root, string ev, long seq)
    {
        var list = new List<UnitIdentity>();
        foreach (var u in GetArray(root, ev, seq, "units"))
        {
            var id = GetString(u, ev, seq, "id");
            list.Add(new UnitIdentity(id,
                GetNullableString(u, "type"), GetNullableLong(u, "level"),
                GetNullableLong(u, "hp_max")));
        }
        return list;
    }

    // Порядок хода: id юнита и число его атак.
    private static List<OrderEntry> ParseOrder(JsonElement root, string ev, long seq)
    {
        // Each order entry requires id and attacks; the list keeps the JSON order.
        var list = new List<OrderEntry>();
        foreach (var o in GetArray(root, ev, seq, "order"))
            list.Add(new OrderEntry(GetString(o, ev, seq, "id"), GetLong(o, ev, seq, "attacks")));
        return list;
    }

    /// <summary>
    /// Builds rather than throws the exception, so callers can use it inside throw expressions. The
    /// message names event, field and seq, for example: dmg: missing field 'crit' (seq 812).
    /// </summary>
    private static JsonException Missing(string ev, long seq, string name)
        => new($"{ev}: missing field '{name}' (seq {seq})");

    /// <summary>
    /// Absence throws Missing. A present value that is JSON null or not a number throws
    /// InvalidOperationException from GetInt64, and a fractional or out-of-range number throws
    /// FormatException.
    /// </summary>
    private static long GetLong(JsonElement e, string ev, long seq, string name)
        => e.TryGetProperty(name, out var v) ? v.GetInt64() : throw Missing(ev, seq, name);

    /// <summary>
    /// Absence throws, but a present JSON null is accepted and becomes an empty string, so a null
    /// value and an empty value look the same to callers. A non-string value throws from GetString.
    /// </summary>
    private static string GetString(JsonElement e, string ev, long seq, string name)
        => e.TryGetProperty(name, out var v) ? v.GetString() ?? "" : throw Missing(ev, seq, name);

    /// <summary>
    /// Only JSON true or false are accepted; 0 or 1 throw from GetBoolean. ParseItemEquip therefore
    /// reads its numeric apply field with GetLong and compares it with zero.
    /// </summary>
    private static bool GetBool(JsonElement e, string ev, long seq, string name)
        => e.TryGetProperty(name, out var v) ? v.GetBoolean() : throw Missing(ev, seq, name);

    /// <summary>
    /// Returns the element whatever its kind, including JSON null. Each caller decides whether null
    /// is allowed.
    /// </summary>
    private static JsonElement GetObject(JsonElement e, string ev, long seq, string name)
        => e.TryGetProperty(name, out var v) ? v : throw Missing(ev, seq, name);

    /// <summary>
    /// The field must be present and an array; JSON null or any other kind throws
    /// InvalidOperationException from EnumerateArray.
    /// </summary>
    private static JsonElement.ArrayEnumerator GetArray(JsonElement e, string ev, long seq, string name)
        => e.TryGetProperty(name, out var v) ? v.EnumerateArray() : throw Missing(ev, seq, name);

    /// <summary>
    /// Every property value must be an integer. A repeated property name makes ToDictionary throw
    /// ArgumentException.
    /// </summary>
    private static Dictionary<string, long> LongMap(JsonElement e)
        => e.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.GetInt64(), StringComparer.Ordinal);

    /// <summary>
    /// Absence gives null, but a present JSON null throws from GetInt64. This is the opposite of
    /// GetLongOrNull, which requires presence and maps null to null.
    /// </summary>
    private static long? GetNullableLong(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) ? v.GetInt64() : null;

    /// <summary>
    /// Both absence and a present JSON null give null, since GetString returns null for a null
    /// element.
    /// </summary>
    private static string? GetNullableString(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) ? v.GetString() : null;

    // Необязательное логическое поле: отсутствие и JSON null читаются как null.
    private static bool? GetOptionalBool(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind != JsonValueKind.Null ? v.GetBoolean() : null;

    /// <summary>
    /// The presence of action selects between two shapes. With action, target, dice1, dice2 and
    /// chance are required. Without it, stack is read in place of target and the four action fields
    /// are null. rng_before, rng_after and ret are required in both shapes.
    /// </summary>
    private static ThiefRollEvent ParseThiefRoll(JsonElement root, string ev, long seq, long tid)
        => new(seq, tid, GetLong(root, ev, seq, "t"),
            root.TryGetProperty("action", out _) ? GetLong(root, ev, seq, "action") : null,
            GetString(root, ev, seq, root.TryGetProperty("action", out _) ? "target" : "stack"),
            root.TryGetProperty("action", out _) ? GetLong(root, ev, seq, "dice1") : null,
            root.TryGetProperty("action", out _) ? GetLong(root, ev, seq, "dice2") : null,
            root.TryGetProperty("action", out _) ? GetLong(root, ev, seq, "chance") : null,
            GetLong(root, ev, seq, "rng_before"), GetLong(root, ev, seq, "rng_after"), GetBool(root, ev, seq, "ret"));

    /// <summary>
    /// Each changed row requires race1, race2, before and after. Top-level before and after must be
    /// present, but either may be JSON null, which Word turns into null.
    /// </summary>
    private static RelationEvent ParseRelation(JsonElement root, string ev, long seq, long tid)
    {
        var changed = new List<RelationChange>();
        foreach (var row in GetArray(root, ev, seq, "changed"))
            changed.Add(new RelationChange(
                GetLong(row, ev, seq, "race1"), GetLong(row, ev, seq, "race2"),
                GetLong(row, ev, seq, "before"), GetLong(row, ev, seq, "after")));
        return new RelationEvent(seq, tid, GetLong(root, ev, seq, "t"),
            GetString(root, ev, seq, "a"), GetString(root, ev, seq, "b"),
            GetLong(root, ev, seq, "race_a"), GetLong(root, ev, seq, "race_b"), GetLong(root, ev, seq, "value"),
            GetBool(root, ev, seq, "absolute"), GetString(root, ev, seq, "ret_addr"), GetString(root, ev, seq, "cause"),
            Word(GetObject(root, ev, seq, "before"), ev, seq), Word(GetObject(root, ev, seq, "after"), ev, seq),
            changed, GetBool(root, ev, seq, "ret"));
    }

    /// <summary>
    /// JSON null maps to null. An object must carry all five fields, with ally and eternal_war as
    /// real booleans.
    /// </summary>
    private static RelationWord? Word(JsonElement w, string ev, long seq)
        => w.ValueKind == JsonValueKind.Null ? null
            : new RelationWord(GetLong(w, ev, seq, "cur"), GetLong(w, ev, seq, "prev"),
                GetBool(w, ev, seq, "ally"), GetBool(w, ev, seq, "eternal_war"),
                GetLong(w, ev, seq, "raw"));

    private static ItemEquipEvent ParseItemEquip(JsonElement root, string ev, long seq, long tid)
    {
        // One parser serves both directions: item is read, and required, only for item_equip,
        // while item_unequip passes null.
        bool equip = ev == "item_equip";
        // apply is a number where any nonzero value means true; for example 2 gives true and 0
        // gives false.
        return new(seq, tid, GetLong(root, ev, seq, "t"), equip, GetString(root, ev, seq, "stack"),
            equip ? GetString(root, ev, seq, "item") : null, GetLong(root, ev, seq, "slot"),
            GetLong(root, ev, seq, "apply") != 0, GetBool(root, ev, seq, "ret"));
    }

    // Универсальная трата казны.
    private static SpendEvent ParseSpend(JsonElement root, string ev, long seq, long tid)
    {
        // Fields shared by all six spend events are read before the switch. A missing shared field
        // is therefore reported before any kind-specific one, and the read order decides which
        // Missing message appears.
        long t = GetLong(root, ev, seq, "t"), endSeq = GetLong(root, ev, seq, "seq_end");
        string player = GetString(root, ev, seq, "player");
        Bank before = ParseBank(GetObject(root, ev, seq, "before"), ev, seq);
        Bank after  = ParseBank(GetObject(root, ev, seq, "after"),  ev, seq);
        bool ret = GetBool(root, ev, seq, "ret");
        // The default arm is reached only when a caller passes another name; ParseLine routes just
        // the six spend names here.
        return ev switch
        {
            "hire_unit"   => new HireUnitEvent(seq, tid, t, player, GetString(root, ev, seq, "unit_type"),
                                GetString(root, ev, seq, "group"), GetLong(root, ev, seq, "position"), before, after, endSeq, ret),
            "hire_leader" => new HireLeaderEvent(seq, tid, t, player, GetString(root, ev, seq, "fort"),
                                GetString(root, ev, seq, "unit_type"), before, after, endSeq, ret),
            "rod_drop"    => new RodDropEvent(seq, tid, t, player, GetString(root, ev, seq, "stack"),
                                GetLong(root, ev, seq, "x"), GetLong(root, ev, seq, "y"), before, after, endSeq, ret),
            "spell_cast"  => new SpellCastEvent(seq, tid, t, player, GetString(root, ev, seq, "spell"),
                                GetLong(root, ev, seq, "x"), GetLong(root, ev, seq, "y"),
                                GetBool(root, ev, seq, "use_spell_bank"), GetBool(root, ev, seq, "free"),
                                ParseBank(GetObject(root, ev, seq, "spell_bank_before"), ev, seq),
                                ParseBank(GetObject(root, ev, seq, "spell_bank_after"),  ev, seq),
                                before, after, endSeq, ret),
            "spell_research" => new SpellResearchEvent(seq, tid, t, player, GetString(root, ev, seq, "spell"),
                                GetBool(root, ev, seq, "free"), before, after, endSeq, ret),
            "wand_cast"   => new WandCastEvent(seq, tid, t, player, GetString(root, ev, seq, "target"),
                                GetString(root, ev, seq, "owner"), GetString(root, ev, seq, "item"),
                                GetLong(root, ev, seq, "x"), GetLong(root, ev, seq, "y"), before, after, endSeq, ret),
            _ => throw new ArgumentOutOfRangeException(nameof(ev), ev, "не событие траты казны"),
        };
    }
    /// <summary>
    /// Names that ParseLine sends to ParseV6, tested after every named arm. A name added here
    /// without a matching arm in ParseV6 throws ArgumentOutOfRangeException.
    /// </summary>
    private static readonly HashSet<string> V6Events =
        [
            "save", "fort_capture", "land_grow", "land_reject", "site_visit", "spell_expire",
            "item_create", "ap_effect", "ap_apply", "hp_change", "garrison_max", "scout",
            "rod_check", "hire_check", "hire_leader_check", "merc_check", "sell_check", "grow_check",
            "noble_action", "thief_cancel", "noble_choose", "alliance_propose", "alliance_change",
            "trade_accept", "skill_offer", "skill_pick", "upg_count", "equip_check", "wand_check",
            "potion_use", "item_consume", "talisman_charge", "xp_group", "attack_hit", "rng_seed",
            "ap_restore", "unit_transfer", "swap_check", "dismiss_check", "equip_drop",
            "ui_refusal", "wand_precheck", "ai_break_check", "ai_offer_check", "ai_gift_check",
            "ai_answer", "ai_strategic_step", "ai_turn", "ai_order", "ai_budget", "ai_chat",
        ];

    // Поля item_create вне словаря значений.
    private static readonly HashSet<string> ItemCreateFixed =
        ["seq", "tid", "t", "ev", "apply", "ret_addr", "cause", "ret", "seq_end"];

    /// <summary>
    /// The local helpers bind root, ev and seq. L, S and B require the field to be present. NL, NS
    /// and NB also require presence but accept JSON null, unlike the GetNullable helpers used in
    /// ParseLine, which accept absence.
    /// </summary>
    private static CorpusEvent ParseV6(JsonElement root, string ev, long seq, long tid)
    {
        long L(string n)   => GetLong(root, ev, seq, n);
        string S(string n) => GetString(root, ev, seq, n);
        bool B(string n)   => GetBool(root, ev, seq, n);
        long? NL(string n) => GetLongOrNull(root, ev, seq, n);
        // Besides JSON null, the literal string "null" is also mapped to null.
        string? NS(string n) => GetStringOrNull(root, ev, seq, n);
        bool? NB(string n) => GetBoolOrNull(root, ev, seq, n);
        // W requires the field to be present and passes it to Word, which maps JSON null to null.
        RelationWord? W(string n) => CorpusReader.Word(GetObject(root, ev, seq, n), ev, seq);
        // Ob requires presence; a JSON null gives a null bank, and an object must carry all six
        // Bank fields.
        Bank? Ob(string n) { var e = GetObject(root, ev, seq, n); return e.ValueKind == JsonValueKind.Null ? null : ParseBank(e, ev, seq); }
        // For item_create, every property not in ItemCreateFixed becomes a dictionary entry, and
        // each such value must be a string or null or GetString throws. For rng_seed, a table that
        // ParseTable rejects raises JsonException. For xp_group, each unit needs id, acc and
        // applied. For noble_choose and skill_offer, actions and ids must be arrays. For
        // attack_hit, Mods requires both lists to be present but lets either be null.
        return ev switch
        {
            "save" => new SaveEvent(seq, tid, L("t"), S("name"), B("temp"), L("turn"), B("ok"), L("seq_end")),
            "fort_capture" => new FortCaptureEvent(seq, tid, L("t"), S("stack"), S("fort"), S("owner"), S("subrace"),
                B("skip_leader_check"), S("owner_before"), S("subrace_before"), S("visitor_before"), S("owner_after"), B("ret"), L("seq_end")),
            "land_grow" => new LandGrowEvent(seq, tid, L("t"), L("x"), L("y"), L("quota"), L("terrain"), L("count"),
                LandGrowEvent.ParseCells(S("cells")), B("ret"), L("seq_end")),
            "land_reject" => new LandRejectEvent(seq, tid, L("t"), L("x"), L("y"), L("cx"), L("cy"), L("quota")),
            "site_visit" => new SiteVisitEvent(seq, tid, L("t"), S("site"), S("stack"), S("owner"), L("move_left"), B("ret")),
            "spell_expire" => new SpellExpireEvent(seq, tid, L("t"), S("player"), L("turn"), B("ret"), L("seq_end")),
            // Все прочие поля — строковые значения создаваемого предмета.
            "item_create" => new ItemCreateEvent(seq, tid, L("t"),
                root.EnumerateObject().Where(p => !ItemCreateFixed.Contains(p.Name))
                    .ToDictionary(p => p.Name, p => p.Value.GetString() ?? "", StringComparer.Ordinal),
                B("apply"), S("ret_addr"), S("cause"), B("ret"), L("seq_end")),
            "ap_effect" => new ApEffectEvent(seq, tid, L("t"), S("effect"), S("stack"), NL("delta"),
                S("ret_addr"), S("cause")),
            "ap_apply" => new ApApplyEvent(seq, tid, L("t"), S("effect"), S("stack"), NL("delta"),
                L("move_before"), L("move_after"), B("ret"), L("seq_end")),
            "hp_change" => new HpChangeEvent(seq, tid, L("t"), S("unit"), NL("amount"), L("flag"),
                L("hp_before"), L("hp_after"), B("ret"), L("seq_end")),
            "garrison_max" => new GarrisonMaxEvent(seq, tid, L("t"), S("group"), S("fort"), NL("allowed"),
                S("ret_addr"), L("ret")),
            "scout" => new ScoutEvent(seq, tid, L("t"), L("bonus"), B("clamped"), S("ret_addr"), L("ret")),
            "rod_check" => new RodCheckEvent(seq, tid, L("t"), S("stack"), L("x"), L("y"), B("flag"), S("ret_addr"), L("ret")),
            "hire_check" => new HireCheckEvent(seq, tid, L("t"), S("player"), S("unit_type"), S("group"),
                L("position"), S("ret_addr"), L("ret")),
            "hire_leader_check" => new HireLeaderCheckEvent(seq, tid, L("t"), S("player"), S("unit_type"),
                S("ret_addr"), L("ret")),
            "merc_check" => new MercCheckEvent(seq, tid, L("t"), S("site"), S("stack"), S("unit_type"), S("ret_addr"), B("ret")),
            "sell_check" => new SellCheckEvent(seq, tid, L("t"), S("site"), S("stack"), S("item"), NS("item_type"), S("ret_addr"), B("ret")),
            "grow_check" => new GrowCheckEvent(seq, tid, L("t"), S("player"), S("fort"), L("turn"), S("ret_addr"), L("ret")),
            "noble_action" => new NobleActionEvent(seq, tid, L("t"), S("player"), S("stack"), S("target"),
                L("action"), B("success"), L("value"), S("id"), B("ret"), L("seq_end")),
            "thief_cancel" => new ThiefCancelEvent(seq, tid, L("t"), S("player"), S("stack"), B("ret"), L("seq_end")),
            "noble_choose" => new NobleChooseEvent(seq, tid, L("t"), S("player"), S("stack"), S("target"),
                L("count"), GetArray(root, ev, seq, "actions").Select(a => a.GetInt64()).ToList(), B("ret")),
            "alliance_propose" => new AllianceProposeEvent(seq, tid, L("t"), S("a"), S("b"), NB("human_a"), NB("human_b"),
                L("race_a"), L("race_b"), W("relation"), B("ret")),
            "alliance_change" => new AllianceChangeEvent(seq, tid, L("t"), S("a"), S("b"), B("accept"),
                B("silent"), B("flag_e"), NB("human_a"), NB("human_b"),
                W("before"), W("after"), B("ret"), L("seq_end")),
            "trade_accept" => new TradeAcceptEvent(seq, tid, L("t"), S("a"), S("b"), S("object"),
                S("id2"), L("gold"), B("accepted"), B("ret"), L("seq_end")),
            "skill_offer" => new SkillOfferEvent(seq, tid, L("t"), S("leader"), S("player"), S("lord"),
                L("level"), GetArray(root, ev, seq, "ids").Select(a => a.GetString() ?? "").ToList(), B("ret")),
            "skill_pick" => new SkillPickEvent(seq, tid, L("t"), S("stack"), S("modif"), B("free"),
                B("apply"), S("leader"), L("upg_before"), L("upg_after"), L("rng_before"), L("rng_after"),
                S("ret_addr"), B("ret"), L("seq_end")),
            "upg_count" => new UpgCountEvent(seq, tid, L("t"), S("stack"), L("count"), L("before"), L("after"),
                B("apply"), S("ret_addr"), B("ret"), L("seq_end")),
            "equip_check" => new EquipCheckEvent(seq, tid, L("t"), S("item"), NS("item_type"), S("stack"),
                L("slot"), B("check_effect"), S("ret_addr"), L("ret")),
            "wand_check" => new WandCheckEvent(seq, tid, L("t"), S("item"), S("target"), L("x"), L("y"), B("flag"),
                L("daily_uses"), S("ret_addr"), L("ret")),
            "potion_use" => new PotionUseEvent(seq, tid, L("t"), S("player"), S("target"), S("group"),
                S("item"), NS("item_type"), B("destroy"), B("in_battle"), L("hp_before"),
                L("hp_after"), B("ret"), L("seq_end")),
            "item_consume" => new ItemConsumeEvent(seq, tid, L("t"), S("group"), L("slot"), S("item_before"),
                NS("item_type"), S("item_after"), L("battle_round"), L("seq_end")),
            "talisman_charge" => new TalismanChargeEvent(seq, tid, L("t"), S("item"), B("apply"), B("ret")),
            "xp_group" => new XpGroupEvent(seq, tid, L("t"), S("group"), S("player"), B("attacker"), B("ai"),
                NB("weapon_master"),
                GetArray(root, ev, seq, "units").Select(u => new XpGroupUnit(
                    GetString(u, ev, seq, "id"), GetLong(u, ev, seq, "acc"), GetLong(u, ev, seq, "applied"))).ToList(),
                L("seq_end")),
            "attack_hit" => new AttackHitEvent(seq, tid, L("t"), L("disp_class"), L("new_seq"),
                S("attacker"), S("attack"), S("target"), B("found"),
                L("hp_before"), L("hp_after"), L("st_before"), L("st_after"), Mods(root, ev, seq, "mods_before"), Mods(root, ev, seq, "mods_after"), L("seq_end")),
            "rng_seed" => new RngSeedEvent(seq, tid, L("t"), L("n"), L("arg"), L("index_before"),
                L("index_after"), S("via"), S("cause"), S("ret_addr"), L("wide"),
                RngSeedEvent.ParseTable(S("table"))
                    ?? throw new System.Text.Json.JsonException($"{ev} seq={seq}: table — не 250 слов по 4 шестнадцатеричных знака")),
            "ap_restore" => new ApRestoreEvent(seq, tid, L("t"), S("stack"), S("player"), L("amount"),
                L("move_before"), L("move_after"), L("max"), S("leader"), B("leader_found"), NB("leader_alive"),
                NS("zero"), S("cause"), S("ret_addr"), B("ret"), L("seq_end")),
            "unit_transfer" => new UnitTransferEvent(seq, tid, L("t"), S("kind"), B("same_group"), S("from"),
                L("from_pos"), NS("to"), L("to_pos"), NS("unit"), NS("other"), NS("from_after"), NS("to_after"),
                S("cause"), S("ret_addr"), B("ret"), L("seq_end")),
            "swap_check" => new SwapCheckEvent(seq, tid, L("t"), S("from"), L("from_pos"), S("to"),
                L("to_pos"), NS("unit"), NS("other"), S("ret_addr"), L("ret")),
            "dismiss_check" => new DismissCheckEvent(seq, tid, L("t"), S("group"), L("position"),
                NS("unit"), S("ret_addr"), L("ret")),
            "equip_drop" => new EquipDropEvent(seq, tid, L("t"), NS("item"), L("slot"), S("ret_addr"), L("ret")),
            "ui_refusal" => new UiRefusalEvent(seq, tid, L("t"), S("text"), S("what"), S("ret_addr")),
            "wand_precheck" => new WandPrecheckEvent(seq, tid, L("t"), S("item"), NS("item_type"), S("stack"),
                L("daily_uses"), S("ret_addr"), L("ret")),
            "ai_break_check" => new AiBreakCheckEvent(seq, tid, L("t"), S("player"), S("other"), L("forts_player"),
                L("forts_other"), B("strong"), L("turn"), NL("ally_turn"), NB("nobreak"), NL("d"),
                L("t_base"), L("t_eff"), L("cap"), NL("chance"), NL("roll"), L("rng_before"), L("rng_after"),
                S("ret_addr"), B("ret"), L("seq_end")),
            "ai_offer_check" => new AiOfferCheckEvent(seq, tid, L("t"), NS("turn_player"), NS("other"), L("rel"), L("turn"),
                NL("chance"), NL("roll"), L("rng_before"), L("rng_after"), S("ret_addr"), B("ret"), L("seq_end")),
            "ai_gift_check" => new AiGiftCheckEvent(seq, tid, L("t"), NS("player"), NS("other"), L("rel"),
                L("threshold"), NL("roll"), NL("kind_roll"), NS("action"), L("rng_before"),
                L("rng_after"), S("ret_addr"), B("ret"), L("seq_end")),
            "ai_answer" => new AiAnswerEvent(seq, tid, L("t"), S("kind"), NS("player"), NS("proposer"), NL("rel"),
                NL("gold"), NL("price"), NS("object"), NL("roll"), NB("accept"), L("rng_before"),
                L("rng_after"), S("ret_addr"), NL("ret"), L("seq_end")),
            "ai_strategic_step" => new AiStrategicStepEvent(seq, tid, L("t"), NS("player"), NS("id"), L("type"),
                L("turn"), L("pass"), L("step"), L("rng_before"), L("rng_after"), S("ret_addr")),
            "ai_turn" => new AiTurnEvent(seq, tid, L("t"), S("phase"), NS("player"), L("turn"), S("cause"),
                NL("arg1"), NL("arg2"), NL("arg3"), NL("pass_begins"), NL("passes"), NL("steps"),
                L("rng_before"), L("rng_after"), S("ret_addr"), NB("ret"), L("seq_end")),
            "ai_order" => new AiOrderEvent(seq, tid, L("t"), S("stack"), L("order"), NS("order_name"), S("target"),
                B("flag"), B("apply"), L("order_before"), L("order_after"), L("ai_order_before"), L("ai_order_after"),
                S("via"), S("cause"), L("rng_before"), L("rng_after"), S("ret_addr"), B("ret"), L("seq_end")),
            "ai_budget" => new AiBudgetEvent(seq, tid, L("t"), NS("player"), L("type"), B("flag"), Ob("budget"),
                Ob("bank"), Ob("spell_bank"), L("rng_before"), L("rng_after"), S("ret_addr")),
            "ai_chat" => new AiChatEvent(seq, tid, L("t"), NS("from"), NS("to"), L("category"), NS("category_name"), NL("roll"),
                L("rng_before"), L("rng_after"), S("cause"), S("ret_addr"), B("ret")),
            _ => throw new ArgumentOutOfRangeException(nameof(ev), ev, "не событие схемы 6.0–6.4"),
        };
    }

    // Список модификаторов; JSON null читается как null, отсутствие поля бросает.
    private static IReadOnlyList<string>? Mods(JsonElement e, string ev, long seq, string name)
        => e.TryGetProperty(name, out var v)
            ? v.ValueKind == JsonValueKind.Null ? null : v.EnumerateArray().Select(m => m.GetString() ?? "").ToList()
            : throw Missing(ev, seq, name);

    // Число либо JSON null. Отсутствующее поле бросает.
    private static long? GetLongOrNull(JsonElement e, string ev, long seq, string name)
        => e.TryGetProperty(name, out var v) ? v.ValueKind == JsonValueKind.Null ? null : v.GetInt64() : throw Missing(ev, seq, name);

    // Строка либо JSON null (или строка "null"). Отсутствующее поле бросает.
    private static string? GetStringOrNull(JsonElement e, string ev, long seq, string name)
        => e.TryGetProperty(name, out var v) ? v.ValueKind == JsonValueKind.Null || v.GetString() == "null" ? null : v.GetString() : throw Missing(ev, seq, name);

    // Логическое либо JSON null. Отсутствующее поле бросает.
    private static bool? GetBoolOrNull(JsonElement e, string ev, long seq, string name)
        => e.TryGetProperty(name, out var v) ? v.ValueKind == JsonValueKind.Null ? null : v.GetBoolean() : throw Missing(ev, seq, name);

    /// <summary>
    /// Names that ParseLine sends to ParseV65, checked after the V6 set.
    /// </summary>
    private static readonly HashSet<string> V65Events =
        [
            "ai_eval", "ai_candidate", "ai_exec", "ai_budget_spend", "ai_city_rank", "ai_leader_role",
            "ai_leader_pick", "ai_unit_pick", "ai_build_pick", "ai_rng", "crt_rand", "ai_tactic_candidate",
            "ai_tactic_adjust", "ai_tactic_pick", "ai_tactic_stack", "ai_tactic_result", "ai_rod_cell",
            "ai_strength", "ai_hire_score", "ai_grid", "ai_grid_fort",
        ];

    /// <summary>
    /// Unlike ParseV6, this parser adds absence-tolerant helpers. NLA and PtA return null when the
    /// key is missing, whereas NL and Pt throw. NF requires presence and maps JSON null to null,
    /// otherwise reading a double.
    /// </summary>
    private static CorpusEvent ParseV65(JsonElement root, string ev, long seq, long tid)
    {
        long L(string n)             => GetLong(root, ev, seq, n);
        string S(string n)           => GetString(root, ev, seq, n);
        long? NL(string n)           => GetLongOrNull(root, ev, seq, n);
        // Example: an absent p2_n gives null, a present JSON null gives null, and 3 gives 3.
        long? NLA(string n)          => root.TryGetProperty(n, out var v) ? GetLongOrNull(root, ev, seq, n) : null;
        string? NS(string n)         => GetStringOrNull(root, ev, seq, n);
        bool B(string n)             => GetBool(root, ev, seq, n);
        bool? NB(string n)           => GetBoolOrNull(root, ev, seq, n);
        double? NF(string n)         => Double(GetObject(root, ev, seq, n));
        JsonElement O(string n)      => GetObject(root, ev, seq, n);
        // The field must be present; JSON null gives null, and an object is read as a full Bank.
        Bank? Ob(string n)           => O(n) is { ValueKind: not JsonValueKind.Null } b ? ParseBank(b, ev, seq) : null;
        AiObject? Ai(string n)       => AiObj(O(n), ev, seq);
        AiTacticAction? Tact(string n) => TacticAction(O(n), ev, seq);
        AiPoint? Pt(string n)        => Point(O(n), ev, seq);
        AiPoint? PtA(string n)       => root.TryGetProperty(n, out var v) ? Point(v, ev, seq) : null;
        // An absent or non-array field gives a null list. Inside an array, JSON null entries stay
        // null, and any other entry must be a string.
        IReadOnlyList<string>? Sl(string n) => root.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Array
            ? v.EnumerateArray().Select(x => x.ValueKind == JsonValueKind.Null ? null : x.GetString()).ToList() : null;
        // The field must be present. An array gives one candidate per element, each with a
        // possibly null action and a score read through Double. Any other kind, JSON null
        // included, gives null.
        IReadOnlyList<AiTacticCandidate>? Cand(string n) => O(n) is { ValueKind: JsonValueKind.Array } a
            ? [.. a.EnumerateArray().Select(c => new AiTacticCandidate(TacticAction(GetObject(c, ev, seq, "action"), ev, seq), CorpusReader.Double(GetObject(c, ev, seq, "score"))))] : null;
        // The array is required. Each entry must have id and prio present, and both may be null.
        IReadOnlyList<AiCityRank>? Rank(string n) => [.. GetArray(root, ev, seq, n).Select(c => new AiCityRank(
            GetStringOrNull(c, ev, seq, "id"), GetLongOrNull(c, ev, seq, "prio")))];
        // Per cell, x, y and chosen are required non-null values, while the ok_ flags and dist
        // must be present but may be null.
        IReadOnlyList<AiRodCell>? Rod(string n) => [.. GetArray(root, ev, seq, n).Select(c => new AiRodCell(
            GetLong(c, ev, seq, "x"), GetLong(c, ev, seq, "y"), GetBoolOrNull(c, ev, seq, "ok_place"),
            GetBoolOrNull(c, ev, seq, "ok_ally"), GetBoolOrNull(c, ev, seq, "ok_block"),
            GetLongOrNull(c, ev, seq, "dist"), GetBool(c, ev, seq, "chosen")))];
        // For ai_rng, player, outer and origin are read only when the key exists, so absence
        // leaves them null. For ai_tactic_stack, an inside value equal to EmptyId ignoring case,
        // or an absent inside, becomes null. For ai_leader_role, b, i and j are integer arrays,
        // while f is read through Double so that null entries stay null.
        return ev switch
        {
            "ai_eval" => new AiEvalEvent(seq, tid, L("t"), NS("player"), L("pass"), NS("list"),
                Ai("eval"), S("ret_addr")),
            "ai_candidate" => new AiCandidateEvent(seq, tid, L("t"), NS("player"), L("pass"), NL("idx"),
                NB("chosen"), Ai("action"), NF("score"), NL("count_after"), S("ret_addr")),
            "ai_exec" => new AiExecEvent(seq, tid, L("t"), NS("player"), L("pass"), S("fn"), Ai("action"),
                L("rng_before"), L("rng_after"), S("ret_addr"), B("ret"), L("seq_end")),
            "ai_budget_spend" => new AiBudgetSpendEvent(seq, tid, L("t"), NS("player"), L("pass"), L("type"),
                NL("reserve"), Ob("budget_before"), Ob("budget_after"), Ob("start_before"), Ob("start_after"),
                Ob("spell_start_before"), Ob("spell_start_after"), S("ret_addr")),
            "ai_city_rank" => new AiCityRankEvent(seq, tid, L("t"), NS("player"), L("pass"), NL("count"),
                Rank("cities"), S("ret_addr")),
            "ai_leader_role" => new AiLeaderRoleEvent(seq, tid, L("t"), NS("player"), L("pass"), S("fn"),
                Longs(root, ev, seq, "b"), Longs(root, ev, seq, "i"), [.. GetArray(root, ev, seq, "f").Select(x => CorpusReader.Double(x))],
                Longs(root, ev, seq, "j"), S("ret_addr"), L("ret")),
            "ai_leader_pick" => new AiLeaderPickEvent(seq, tid, L("t"), NS("player"), L("pass"), NS("id"), Ob("bank"),
                L("role"), B("flag"), NS("result"), NL("roll"), L("rng_before"), L("rng_after"), S("ret_addr"), L("seq_end")),
            "ai_unit_pick" => new AiUnitPickEvent(seq, tid, L("t"), NS("player"), L("pass"), NS("id"), NS("filter"), S("filter_vft"),
                NL("list_len"), NS("result"), L("rng_std_before"), L("sort_roll"), S("ret_addr"), L("seq_end")),
            "ai_build_pick" => new AiBuildPickEvent(seq, tid, L("t"), NS("player"), L("pass"), S("strategy"), NS("id"),
                NS("result"), NL("status"), S("ret_addr")),
            "ai_rng" => new AiRngEvent(seq, tid, L("t"), S("site"), S("kind"), L("n"), L("max"), L("r"), NL("raw"),
                B("battle"), S("ret_addr")) { Player = root.TryGetProperty("player", out _) ? NS("player") : null,
                Outer = root.TryGetProperty("outer", out _) ? Mods(root, ev, seq, "outer") : null,
                Origin = root.TryGetProperty("origin", out _) ? NS("origin") : null },
            "crt_rand" => new CrtRandEvent(seq, tid, L("t"), L("n"), L("r"), S("ret_addr")),
            "ai_tactic_candidate" => new AiTacticCandidateEvent(seq, tid, L("t"), NS("player"),
                Tact("action"),
                NF("score_in"), NL("idx"), NB("inserted"), NF("score"), S("ret_addr")),
            "ai_tactic_adjust" => new AiTacticAdjustEvent(seq, tid, L("t"), NS("player"), S("kind"), NS("stack"),
                Tact("action"),
                NL("priority"), NF("before"), NF("after"), S("ret_addr")),
            "ai_tactic_pick" => new AiTacticPickEvent(seq, tid, L("t"), NS("player"), L("phase_before"), L("phase_after"), NS("stack"), NS("stack_after"),
                NL("count"), Cand("top"), Cand("chosen"), L("rng_before"), L("rng_after"), S("ret_addr"), B("ret"), L("seq_end")),
            // Пустой id внутри — отсутствие контейнера.
            "ai_tactic_stack" => new AiTacticStackEvent(seq, tid, L("t"), NS("player"), NS("stack"),
                L("pick_seq"), GetNullableString(root, "inside") is { } i && !i.Equals(EmptyId, StringComparison.OrdinalIgnoreCase) ? i : null, PtA("pos")),
            "ai_tactic_result" => new AiTacticResultEvent(seq, tid, L("t"), NS("player"), NS("stack"), NS("target"),
                Pt("point"),
                NL("turn"), S("turn_ptr"), L("status"), S("ret_addr")),
            "ai_rod_cell" => new AiRodCellEvent(seq, tid, L("t"), NS("player"), NS("stack"), NS("crystal"),
                Pt("crystal_pos"),
                Pt("result"),
                Rod("cells"), S("ret_addr"), B("ret")),
            "ai_strength" => new AiStrengthEvent(seq, tid, L("t"), NS("player"), S("p1"), S("p2"), S("p4"),
                NLA("p2_n"), NLA("p4_n"), NF("a"), NF("b"), NF("c"), S("ret_addr"), NF("ret"),
                Sl("p2_units"), Sl("p4_units")),
            "ai_hire_score" => new AiHireScoreEvent(seq, tid, L("t"), NS("player"), NS("stack"), NS("fort"),
                NF("score"), NL("free"), NL("removable"), NB("can_hire"), S("ret_addr")),
            "ai_grid" => new AiGridEvent(seq, tid, L("t"), NS("player"), NS("owner"), S("grid"), S("ret_addr"), L("seq_end")),
            "ai_grid_fort" => new AiGridFortEvent(seq, tid, L("t"), NS("player"), S("grid"), Pt("center"),
                L("radius")),
            _ => throw new ArgumentOutOfRangeException(nameof(ev), ev, "не событие схемы 6.5"),
        };
    }

    // JSON null — не ноль.
    private static double? Double(JsonElement e)
        => e.ValueKind == JsonValueKind.Null ? null : e.GetDouble();

    /// <summary>
    /// The array is required and every element must be an integer.
    /// </summary>
    private static IReadOnlyList<long> Longs(JsonElement root, string ev, long seq, string name)
        => GetArray(root, ev, seq, name).Select(x => x.GetInt64()).ToList();

    // Поля объекта АИ вне словаря прочих значений.
    private static readonly HashSet<string> AiObjectFixed = ["vft", "class", "type", "raw"];

    /// <summary>
    /// vft is a required string, while class, type and raw must be present but may be null. Every
    /// other property goes into the dictionary as a cloned element, so it remains readable after
    /// ParseLine disposes the document. A JSON null object gives null.
    /// </summary>
    private static AiObject? AiObj(JsonElement o, string ev, long seq)
        => o.ValueKind == JsonValueKind.Null ? null : new(
            GetString(o, ev, seq, "vft"), GetStringOrNull(o, ev, seq, "class"), GetLongOrNull(o, ev, seq, "type"),
            o.EnumerateObject().Where(p => !AiObjectFixed.Contains(p.Name))
                .ToDictionary(p => p.Name, p => p.Value.Clone(), StringComparer.Ordinal), GetStringOrNull(o, ev, seq, "raw"));

    /// <summary>
    /// JSON null gives null; otherwise x and y are required integers.
    /// </summary>
    private static AiPoint? Point(JsonElement o, string ev, long seq)
        => o.ValueKind == JsonValueKind.Null ? null : new(GetLong(o, ev, seq, "x"), GetLong(o, ev, seq, "y"));

    /// <summary>
    /// ptr and vft are required strings. type, stack and target must be present but may be null.
    /// point must be present and goes through Point, so it may be null.
    /// </summary>
    private static AiTacticAction? TacticAction(JsonElement o, string ev, long seq)
        => o.ValueKind == JsonValueKind.Null ? null : new(
            GetString(o, ev, seq, "ptr"), GetString(o, ev, seq, "vft"), GetLongOrNull(o, ev, seq, "type"),
            GetStringOrNull(o, ev, seq, "stack"), GetStringOrNull(o, ev, seq, "target"), Point(GetObject(o, ev, seq, "point"), ev, seq));

    // Для щелчка по списку без "what" действие выводится из адреса возврата.
    private static string? LboxWhat(string kind, string retAddr) => kind != "lbox" ? null : retAddr switch
    {
        ListScrollReturn => "scroll",
        ListSelectReturn => "select",
        _                => "other",
    };

    /// <summary>
    /// Names that ParseLine sends to ParseV7, checked after the V65 set.
    /// </summary>
    private static readonly HashSet<string> V7Events =
        [
            "ui_open", "ui_close", "ui_show", "ui_show_refused", "ui_hide", "ui_clear", "ui_click",
            "ui_text", "ui_msgbox", "game_phase", "screenshot", "map_click", "rng_state",
        ];

    /// <summary>
    /// Here NL and NS are the absence-tolerant GetNullable helpers, unlike the same-named helpers
    /// in ParseV6, ParseV65 and ParseV72, which require presence. Moving an arm between parsers
    /// changes which missing fields throw.
    /// </summary>
    private static CorpusEvent ParseV7(JsonElement root, string ev, long seq, long tid)
    {
        long L(string n)           =>  GetLong(root, ev, seq, n);
        string S(string n)          => GetString(root, ev, seq, n);
        bool B(string n)            =>   GetBool(root, ev, seq, n);
        long? NL(string n)          =>     GetNullableLong(root, n);
        string? NS(string n)        => GetNullableString(root, n);
        // For the stack arms, ev[3..] drops the ui_ prefix, so ui_show_refused yields
        // show_refused. For ui_click, what falls back to LboxWhat when absent or null, and area is
        // optional. For ui_msgbox, last_text_id must be present. For screenshot, file and
        // ai_player must be present and may be null.
        return ev switch
        {
            "ui_open" => new UiOpenEvent(seq, tid, L("t"), S("name"), S("dialog"), S("parent_class"),
                S("kind"), S("top"), B("ok"), S("ret_addr"), NS("parent"), NS("top_class"), NS("base")),
            "ui_close" => new UiCloseEvent(seq, tid, L("t"), S("name"), S("dialog")),
            "ui_show" or "ui_show_refused" or "ui_hide" => new UiStackEvent(seq, tid, L("t"), ev[3..],
                S("screen"), S("class"), S("kind"), L("depth"), S("top"), S("ret_addr"),
                NS("iface"), NS("top_class"), NS("base")),
            "ui_clear" => new UiClearEvent(seq, tid, L("t"), L("depth_before"), S("ret_addr")),
            "ui_click" => new UiClickEvent(seq, tid, L("t"), S("kind"), S("screen"), S("element"),
                GetOptionalBool(root, "hotkey"), NL("key"), GetOptionalBool(root, "checked"), NL("index"), S("top"), S("ret_addr"),
                NS("what") ?? LboxWhat(S("kind"), S("ret_addr")), NL("child"),
                root.TryGetProperty("area", out var ar) ? ar.EnumerateArray().Select(x => x.GetInt64()).ToList() : null,
                NS("top_class"), NS("base")),
            "ui_text" => new UiTextEvent(seq, tid, L("t"), S("screen"), S("id"), B("opening")),
            "ui_msgbox" => new UiMsgBoxEvent(seq, tid, L("t"), S("text"), GetStringOrNull(root, ev, seq, "last_text_id"), B("yes_no"),
                S("top"), S("ret_addr"), NS("top_class")),
            "game_phase" => new GamePhaseEvent(seq, tid, L("t"), S("what"), S("phase"), S("top"), NS("top_class")),
            "screenshot" => new ScreenshotEvent(seq, tid, L("t"), GetStringOrNull(root, ev, seq, "file"),
                ShotCameraOf(GetObject(root, ev, seq, "camera"), ev, seq), ShotDisplayOf(GetObject(root, ev, seq, "display"), ev, seq),
                GetStringOrNull(root, ev, seq, "ai_player"), S("top"), NS("top_class"), NS("via"), NL("time_ms")),
            "map_click" => new MapClickEvent(seq, tid, L("t"), L("msg"), L("button"), S("action"),
                L("x"), L("y"), MapClickCellOf(GetObject(root, ev, seq, "cell"), ev, seq),
                GetObject(root, ev, seq, "objects") is { ValueKind: JsonValueKind.Array } o
                    ? o.EnumerateArray().Select(x => x.GetString() ?? "").ToList() : null,
                GetStringOrNull(root, ev, seq, "task"), L("busy"), L("ret"), S("top"), NS("top_class")),
            "rng_state" => new RngStateEvent(seq, tid, L("t"), S("what"), L("n"), L("index"), L("wide"),
                RngSeedEvent.ParseTable(S("table"))
                    ?? throw new System.Text.Json.JsonException($"{ev} seq={seq}: table — не 250 слов по 4 шестнадцатеричных знака"),
                GetLongOrNull(root, ev, seq, "saved_index"), GetBoolOrNull(root, ev, seq, "saved_same"),
                GetBoolOrNull(root, ev, seq, "random"), S("ret_addr")),
            _ => throw new ArgumentOutOfRangeException(nameof(ev), ev, "не событие схемы 7.0"),
        };
    }

    /// <summary>
    /// camera must be present. Any kind other than an object, JSON null included, gives null; an
    /// object needs x, y, dx and dy.
    /// </summary>
    private static ShotCamera? ShotCameraOf(JsonElement c, string ev, long seq)
        => c.ValueKind != JsonValueKind.Object ? null
        : new ShotCamera(GetLong(c, ev, seq, "x"), GetLong(c, ev, seq, "y"),
            GetLong(c, ev, seq, "dx"), GetLong(c, ev, seq, "dy"));

    /// <summary>
    /// Same rule as for camera: only an object is read, and it needs x and y.
    /// </summary>
    private static MapClickCell? MapClickCellOf(JsonElement c, string ev, long seq)
        => c.ValueKind != JsonValueKind.Object ? null
                : new MapClickCell(GetLong(c, ev, seq, "x"), GetLong(c, ev, seq, "y"));

    /// <summary>
    /// An object needs all eight fields, and every flag must be a real JSON boolean.
    /// </summary>
    private static ShotDisplay? ShotDisplayOf(JsonElement d, string ev, long seq)
        => d.ValueKind != JsonValueKind.Object ? null
        : new ShotDisplay(GetLong(d, ev, seq, "width"), GetLong(d, ev, seq, "height"),
            GetBool(d, ev, seq, "use_d3d"), GetBool(d, ev, seq, "fullscreen"),
            GetBool(d, ev, seq, "animated_iso"), GetBool(d, ev, seq, "iso_anim"),
            GetBool(d, ev, seq, "flipped_battle"), GetBool(d, ev, seq, "turn_summary"));
    /// <summary>
    /// Names that ParseLine sends to ParseV72, checked after the V7 set.
    /// </summary>
    private static readonly HashSet<string> V72Events =
        [
            "ai_place_cache", "ai_fort_cache", "ai_strength_units", "regen", "upgrade_target",
            "path_expand", "id_alloc",
        ];

    // Список id; элемент JSON null остаётся null, не-массив даёт null.
    private static IReadOnlyList<string>? IdList(JsonElement e)
        => e.ValueKind == JsonValueKind.Array
            ? e.EnumerateArray().Select(x => x.ValueKind == JsonValueKind.Null ? null : x.GetString()).ToList() : null;

    /// <summary>
    /// The node must be an array of exactly four elements. x and y are integers, and g and f go
    /// through Double, so they may be null. Example: [3, 7, 2.5, null] gives x 3, y 7, g 2.5 and f
    /// null. Any other length throws JsonException naming ev and seq.
    /// </summary>
    private static PathExpandNode PathNode(JsonElement n, string ev, long seq)
    {
        var a = n.EnumerateArray().ToList();
        return a.Count != 4 ? throw new JsonException($"{ev} seq={seq}: узел A* — не [x, y, g, f]")
            : new PathExpandNode(a[0].GetInt64(), a[1].GetInt64(), Double(a[2]), Double(a[3]));
    }

    /// <summary>
    /// The point must be an array of exactly three integers, for example [4, 9, 12] for x 4, y 9
    /// and cost 12. Any other length throws JsonException.
    /// </summary>
    private static PathExpandPoint PathPointOf(JsonElement p, string ev, long seq)
    {
        var a = p.EnumerateArray().ToList();
        return a.Count != 3 ? throw new JsonException($"{ev} seq={seq}: точка пути — не [x, y, цена]")
            : new PathExpandPoint(a[0].GetInt64(), a[1].GetInt64(), a[2].GetInt64());
    }
    /// <summary>
    /// Every helper here requires the field to be present. The Null variants accept JSON null, and
    /// Ids returns null for any non-array.
    /// </summary>
    private static CorpusEvent ParseV72(JsonElement root, string ev, long seq, long tid)
    {
        long L(string n)             => GetLong(root, ev, seq, n);
        string S(string n)           => GetString(root, ev, seq, n);
        bool B(string n)             => GetBool(root, ev, seq, n);
        long? NL(string n)           => GetLongOrNull(root, ev, seq, n);
        string? NS(string n)         => GetStringOrNull(root, ev, seq, n);
        bool? NB(string n)           => GetBoolOrNull(root, ev, seq, n);
        double? NF(string n)         => Double(GetObject(root, ev, seq, n));
        JsonElement O(string n)      => GetObject(root, ev, seq, n);
        Bank? Ob(string n)           { var b = O(n); return b.ValueKind == JsonValueKind.Null ? null : ParseBank(b, ev, seq); }
        AiPoint? Pt(string n)        => Point(O(n), ev, seq);
        IReadOnlyList<string>? Ids(string n) => IdList(O(n));
        // Per place, d must be present and may be null, id and cls may be null, pos must be
        // present and may be null, and why is a required string.
        AiCachePlace Pl(JsonElement p)
        {
            double? d = Double(GetObject(p, ev, seq, "d"));
            return new AiCachePlace(GetStringOrNull(p, ev, seq, "id"), GetStringOrNull(p, ev, seq, "cls"), d, Point(GetObject(p, ev, seq, "pos"), ev, seq), GetString(p, ev, seq, "why"));
        }
        // Per fort, filter is a required boolean, guard may be null, and d, pos and why follow the
        // same rules as for places.
        AiCacheFort Fr(JsonElement f)
        {
            double? d = Double(GetObject(f, ev, seq, "d"));
            return new AiCacheFort(GetStringOrNull(f, ev, seq, "id"), GetBool(f, ev, seq, "filter"), GetBoolOrNull(f, ev, seq, "guard"),
                GetStringOrNull(f, ev, seq, "owner"), GetStringOrNull(f, ev, seq, "visitor"), d, Point(GetObject(f, ev, seq, "pos"), ev, seq), GetString(f, ev, seq, "why"));
        }
        // For ai_place_cache, a non-array places value gives a null list, and picked and excluded
        // may be null. For ai_fort_cache, picked and excluded must be arrays, otherwise
        // JsonException. For path_expand, nodes and path are required arrays parsed element by
        // element.
        return ev switch
        {
            "ai_place_cache" => new AiPlaceCacheEvent(seq, tid, L("t"), S("at"), NS("player"), NS("owner"),
                Ob("purse"), Ob("bank"), NS("stack"), Pt("pos"),
                O("places") is { ValueKind: JsonValueKind.Array } pl ? pl.EnumerateArray().Select(Pl).ToList() : null,
                Ids("picked"),
                Ids("excluded"),
                S("ret_addr")),
            "ai_fort_cache" => new AiFortCacheEvent(seq, tid, L("t"), NS("player"), NS("stack"),
                Pt("pos"),
                O("forts") is { ValueKind: JsonValueKind.Array } fs ? fs.EnumerateArray().Select(Fr).ToList() : null,
                Ids("picked") ?? throw new System.Text.Json.JsonException($"{ev} seq={seq}: picked — не массив"),
                Ids("excluded") ?? throw new System.Text.Json.JsonException($"{ev} seq={seq}: excluded — не массив"), L("place_seq")),
            "ai_strength_units" => new AiStrengthUnitsEvent(seq, tid, L("t"), NS("player"), NS("stack"),
                L("a3"), L("enemies"), L("a6"), B("city"), B("full"), NL("armor"),
                [.. GetArray(root, ev, seq, "units").Select(u =>
                {
                    // s must be present and may be null. mods must be an array, otherwise
                    // JsonException, and its entries may be null.
                    double? sv = Double(GetObject(u, ev, seq, "s"));
                    return new AiStrengthUnit(GetStringOrNull(u, ev, seq, "id"), GetStringOrNull(u, ev, seq, "type"),
                        GetLong(u, ev, seq, "hp"), GetLong(u, ev, seq, "max"),
                        sv,
                        IdList(GetObject(u, ev, seq, "mods")) ?? throw new System.Text.Json.JsonException($"{ev} seq={seq}: mods — не массив"));
                })], NF("total"), S("ret_addr")),
            "regen" => new RegenEvent(seq, tid, L("t"), S("term"), NS("unit"), NS("type"),
                NS("owner"), NS("inside"), NL("pct"), NL("bonus"), L("hp_before"), L("hp_after"),
                L("hp_max"), S("ret_addr")),
            "upgrade_target" => new UpgradeTargetEvent(seq, tid, L("t"), B("leader"), NS("player"), NS("unit"), NS("type"),
                NL("xp"), NB("dyn"), NB("grow"), NS("container"), NS("owner"), NS("race_player"),
                NB("race_ok"), NS("target"), NL("flag"), S("ret_addr")),
            "path_expand" => new PathExpandEvent(seq, tid, L("t"), NS("player"), NS("stack"), NS("owner"),
                Pt("target"),
                Pt("resolved"),
                L("forbid_water"), L("a5"), L("mode"), L("a8"), L("a10"), L("n"), B("cut"),
                [.. GetArray(root, ev, seq, "nodes").Select(n => CorpusReader.PathNode(n, ev, seq))],
                [.. GetArray(root, ev, seq, "path").Select(p => CorpusReader.PathPointOf(p, ev, seq))],
                Pt("end"),
                Pt("reach"),
                S("ret_addr")),
            "id_alloc" => new IdAllocEvent(seq, tid, L("t"), NS("player"), L("type"), NS("id"),
                NL("index"), S("ret_addr"), GetArray(root, ev, seq, "callers").Select(c => c.GetString() ?? "").ToList()),
            _ => throw new ArgumentOutOfRangeException(nameof(ev), ev, "не событие схемы 7.2"),
        };
    }
}
