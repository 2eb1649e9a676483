/*
 * Loads audio-visual event journals recorded from the original and from the port, then compares
 * them check by check. Parse keeps only the known event kinds and orders them by seq. Join puts
 * JournalBreak events between episodes, and every per-journal state machine below resets its state
 * at each break. Each check builds a per-key set, list or string for each side and yields AvDiff
 * records of the form (check, key, original text, port text, ok). Most checks pass when the port
 * adds nothing the original lacked, or when the medians agree within tolerance. Compare runs all
 * the checks in a fixed order.
 */
using System.Globalization;
using System.Text.Json;
using D2.Data.Corpus;
using D2.Data.Sound;

namespace D2.Data.Diagnostics;

/// <summary>
/// Журналы D2.AV.Port: оригинал и порт должны показывать одно и то же — кадры карты, кадры боя, музыку, звуки, видео.
/// </summary>
public static partial class AvJournal
{
    /// <summary>
    /// ClockMs falls back to this tick length for group 0 when a journal has no usable map frames
    /// events.
    /// </summary>
    public const double EngineSlowClockMs = 66d;
    /// <summary>
    /// ClockMs falls back to this tick length for any group other than 0 when there are no usable
    /// frames.
    /// </summary>
    public const double EngineFastClockMs = 33d;
    /// <summary>
    /// This is the relative tolerance for music fade medians, which also have a 50 ms floor. It is
    /// also the absolute floor, in ticks, for per-frame map animations.
    /// </summary>
    public const double FadeTolerance = 0.15;
    /// <summary>
    /// This is the relative tolerance, as a share of the original's value, for map animation
    /// lengths measured in ticks.
    /// </summary>
    public const double AnimTolerance = 0.2;
    /// <summary>
    /// Join inserts events of this kind with seq 0, t 0 and no fields. The kind is in none of the
    /// accepted sets, so Parse drops such lines when it reads a file.
    /// </summary>
    public const string JournalBreak = "journal";
    /// <summary>
    /// SoundScreens uses this window, in ms, on each side of a sound to collect screens that were
    /// opened or closed around it.
    /// </summary>
    public const long SettleMs = 50L;
    /// <summary>
    /// JournalEnables merges ui_enable events of one element while the gap since the previous event
    /// is at most this many ms.
    /// </summary>
    public const long EnableSettleMs = 50L;
    /// <summary>
    /// A click collects enable changes whose last event falls within this many ms after the click.
    /// </summary>
    public const long EnableJoinMs = 100L;
    /// <summary>
    /// A pending battle text is flushed without a flash once a later event is more than this many
    /// ms after it.
    /// </summary>
    public const long FaceJoinMs = 100L;

    /// <summary>Под какой экран считается событие.</summary>
    public static string Screen(string? top) => top switch
    {
        null or "" or "none" or "-" => "-",
        "MapScreen" => "DLG_ISO",
        "BattleScreen" or "DLG_BATTLE_B" => "DLG_BATTLE_A",
        _ when MapPanels.Contains(top) => "DLG_ISO",
        _ => top,
    };

    /// <summary>Звуки вместе с экранами, под которыми они прозвучали: к экрану события добавляются экраны, открытые и закрытые в пределах SettleMs до и после звука.</summary>
    public static IEnumerable<(AvEvent Event, IReadOnlyList<string> Screens)> SoundScreens(IReadOnlyList<AvEvent> events)
    {
        // A single forward pass replays screen open and close events on a stack, so that every
        // later sound can find nearby screen changes by index.
        ArgumentNullException.ThrowIfNull(events);
        // Each screens entry holds the time of a screen event, the top screen before it (At) and
        // the top screen after it (Nominal).
        var stack = new List<string>(); var screens = new List<(long T, string At, string Nominal)>();
        // screenAt[i] is the number of screen entries recorded before event i. verOf[i] is the
        // first entry of event i's journal, so backward scans stop at a journal break.
        var screenAt = new int[events.Count]; var verOf = new int[events.Count]; var ver = 0;
        for (var i = 0; i < events.Count; i++)
        {
            screenAt[i] = screens.Count;
            var e = events[i];
            // A break empties the stack because a new episode starts with no open screens.
            if (e.Ev == AvJournal.JournalBreak) { stack.Clear(); ver = screens.Count; }
            verOf[i] = ver; if (e.Ev != "screen") continue;
            var at = stack.Count > 0 ? stack[^1] : "-"; var name = AvJournal.Screen(e.S("name"));
            // A close removes the last occurrence of that name, wherever it sits in the stack.
            // Closing a screen that is not on the stack changes nothing.
            if (e.S("action") == "open") stack.Add(name); else { var at2 = stack.LastIndexOf(name); if (at2 >= 0) stack.RemoveAt(at2); }
            screens.Add((e.T, at, stack.Count > 0 ? stack[^1] : "-"));
        }
        // This backward pass sets nextVer[i] to the end of event i's journal segment in screens,
        // so forward scans also stop at the next break.
        var nextVer = new int[events.Count]; var v = screens.Count; for (var i = events.Count - 1; i >= 0; i--) { nextVer[i] = v; var b = events[i]; if (b.Ev == AvJournal.JournalBreak) v = screenAt[i]; }
        for (var i = 0; i < events.Count; i++)
        {
            var e = events[i];
            // Failed sounds (ok false) and looping sounds are skipped. A missing ok field does not
            // equal false, so such sounds are kept.
            if (e.Ev != "snd" || e.B("ok") == false || e.B("loop") == true) continue;
            // The event's own top screen always comes first, and ScreenSounds uses it as the
            // default screen.
            var set = new List<string> { AvJournal.Screen(e.S("top")) };
            // Screen changes up to SettleMs before the sound add the screen that was on top before
            // each change. For example, a sound at t=1000 picks up a change at t=960 but not one
            // at t=940.
            for (var k = screenAt[i] - 1; k >= verOf[i] && e.T - screens[k].T <= AvJournal.SettleMs; k--) AvJournal.AddScreen(set, screens[k].At);
            // Screen changes at or after the sound, within SettleMs, add both the screen before
            // each change and the screen after it.
            for (var k = screenAt[i]; k < nextVer[i] && screens[k].T - e.T <= AvJournal.SettleMs; k++) { AvJournal.AddScreen(set, screens[k].At); AvJournal.AddScreen(set, screens[k].Nominal); }
            yield return (e, set);
        }
    }

    /// <summary>
    /// Reduces a sound name to the role it is compared by, so sounds that differ only in their
    /// numbers compare equal. For example, "g000uu1234kill2" becomes "&lt;юнит&gt;KILL". Without a
    /// UnitSounds, walk sounds keep their own uppercased names.
    /// </summary>
    public static string SoundRole(string name, UnitSounds? sounds = null)
    {
        ArgumentNullException.ThrowIfNull(name);
        var voice = UnitVoice().Match(name);
        if (voice.Success) return "<юнит>" + voice.Groups[1].Value.ToUpperInvariant();
        if (SpellSound().IsMatch(name)) return "<заклинание>";
        if (sounds != null && sounds.IsWalkSound(name)) return "<шаг>";
        return name.ToUpperInvariant();
    }

    /// <summary>
    /// Group 1 captures the suffix word, and SoundRole keeps that word while dropping the four
    /// digits and the optional trailing digit.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^G000UU[0-9]{4}(ACK|IDLE|KILL|ATTK)[0-9]?$", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant)] private static partial System.Text.RegularExpressions.Regex UnitVoice();
    /// <summary>
    /// Any name of this shape maps to the single spell role, whatever its digits.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^G000SS[0-9]{4}$", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant)] private static partial System.Text.RegularExpressions.Regex SpellSound();

    /// <summary>
    /// Compares the sound roles heard on each screen, leaving out battle sounds, which BattleSounds
    /// handles. Original sounds count only under their own top screen. Port sounds may count under
    /// any nearby screen where the original heard the same role, so a small shift around a screen
    /// change is not reported. A screen present on only one side is reported with ok true.
    /// </summary>
    public static IEnumerable<AvDiff> ScreenSounds(IReadOnlyList<AvEvent> original, IReadOnlyList<AvEvent> port, UnitSounds? sounds = null)
    {
        var ao = new Dictionary<string, SortedSet<string>>(StringComparer.Ordinal);
        var ap = new Dictionary<string, SortedSet<string>>(StringComparer.Ordinal);
        foreach (var (e, screens) in SoundScreens(original).Where(x => x.Event.S("via") != "battle")) AddTo(ao, screens[0], SoundRole(e.S("name") ?? "?", sounds));
        foreach (var (e, screens) in SoundScreens(port).Where(x => x.Event.S("via") != "battle"))
        {
            var name = SoundRole(e.S("name") ?? "?", sounds);
            // The port sound takes the first candidate screen whose original set already holds
            // this role. Otherwise it falls back to the event's own top screen.
            var screen = screens.FirstOrDefault(c => ao.TryGetValue(c, out var s) && s.Contains(name)) ?? screens[0];
            AddTo(ap, screen, name);
        }
        // The loop takes the union of screens from both sides, in ordinal order, so the output
        // order is deterministic.
        foreach (var screen in ao.Keys.Union(ap.Keys, StringComparer.Ordinal).OrderBy(k => k, StringComparer.Ordinal))
        {
            if (!ao.TryGetValue(screen, out var a)) { yield return new("screen_sounds", screen, "экрана нет", Join(ap[screen]), true); continue; }
            if (!ap.TryGetValue(screen, out var b)) { yield return new("screen_sounds", screen, Join(a), "экрана нет", true); continue; }
            // The set differences ignore case, matching the comparer the sets were built with.
            var onlyA = a.Except(b, StringComparer.OrdinalIgnoreCase).ToList(); var onlyB = b.Except(a, StringComparer.OrdinalIgnoreCase).ToList();
            // ok depends only on the port's extras. Roles heard only in the original are shown in
            // the text but do not fail the check.
            yield return new("screen_sounds", screen,
                onlyA.Count == 0 ? Join(a) : "только у оригинала: " + string.Join(",", onlyA),
                onlyB.Count == 0 ? Join(b) : "только у порта: " + string.Join(",", onlyB),
                onlyB.Count == 0);
        }
    }

    /// <summary>
    /// Battle sound volumes are pooled into one set per side and pass when the port's set is a
    /// subset of the original's. That check runs only when both sides have battle sounds. Other
    /// sounds are keyed as NAME@via and must have exactly equal volume sets, but only names present
    /// on both sides are compared.
    /// </summary>
    public static IEnumerable<AvDiff> SoundVolumes(IReadOnlyList<AvEvent> original, IReadOnlyList<AvEvent> port)
    {
        // The null-forgiving access holds because SoundEvents keeps only events that have a vol
        // value.
        var battleA = new SortedSet<long>(SoundEvents(original).Where(e => e.S("via") == "battle").Select(e => e.L("vol")!.Value));
        var battleB = new SortedSet<long>(SoundEvents(port).Where(e => e.S("via") == "battle").Select(e => e.L("vol")!.Value));
        if (battleA.Count > 0 && battleB.Count > 0) yield return new("battle_volumes", "battle", string.Join(",", battleA), string.Join(",", battleB), battleB.IsSubsetOf(battleA));
        var ao = Volumes(original); var ap = Volumes(port);
        foreach (var key in ao.Keys.Intersect(ap.Keys).OrderBy(k => k, StringComparer.Ordinal))
            yield return new("sound_volume", key, string.Join(",", ao[key]), string.Join(",", ap[key]), ao[key].SetEquals(ap[key]));
    }

    /// <summary>
    /// This reads the count for the calling thread only, because the backing field is
    /// thread-static.
    /// </summary>
    public static int Broken => _broken;

    /// <summary>
    /// FileShare.ReadWrite allows opening a journal that another process still has open for
    /// writing.
    /// </summary>
    public static IReadOnlyList<AvEvent> Load(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var reader = new StreamReader(stream);
        // Parse enumerates every line before it returns, so the reader is still open for the whole
        // read.
        return Parse(Lines(reader));
    }

    private static IEnumerable<string> Lines(StreamReader reader)
    {
        while (reader.ReadLine() is { } line)
            yield return line;
    }

    // Число оборванных строк журнала при последнем вызове Parse в этом потоке.
    [ThreadStatic] private static int _broken;

    public static IReadOnlyList<AvEvent> Parse(IEnumerable<string> lines)
    {
        ArgumentNullException.ThrowIfNull(lines);
        var list = new List<AvEvent>();
        // The counter is reset on each call, so Broken reflects only the most recent Parse on this
        // thread.
        _broken = 0;
        foreach (var line in lines)
        {
            if (line.Length == 0) continue;
            // The event kind is read by a plain string search first, so lines of unknown kinds
            // never reach the JSON parser.
            var ev = EvOf(line);
            // Lines with unknown kinds or no kind are skipped and are not counted as broken.
            if (ev is null || !AvJournal.Events.Contains(ev) && !AvJournal.Context.Contains(ev) && !AvJournal.TurnContext.Contains(ev)) continue;
            // Only lines that reach the JSON parser and fail with a JsonException are counted as
            // broken.
            try { list.Add(ParseLine(line, ev)); } catch (JsonException) { _broken++; }
        }
        var result = new List<AvEvent>();
        // OrderBy is stable, so events with equal Seq keep their file order. Events whose seq is
        // missing get 0 and sort first.
        result.AddRange(list.OrderBy(e => e.Seq));
        return result;
    }

    /// <summary>Разбор строки журнала в словарь полей.</summary>
    public static AvEvent ParseLine(string line, string ev)
    {
        ArgumentNullException.ThrowIfNull(line);
        // The parsed document is disposed at the end of the method. This is safe because every
        // value is copied out as a string, number, bool or raw text.
        using var doc = CorpusReader.ParseJson(line);
        var root = doc.RootElement;
        var fields = new Dictionary<string, object?>(StringComparer.Ordinal);
        // Integral numbers become long and other numbers become double. Objects and arrays are
        // kept as their raw JSON text.
        foreach (var prop in root.EnumerateObject())
            fields[prop.Name] = prop.Value.ValueKind switch
            {
                JsonValueKind.String => prop.Value.GetString(),
                JsonValueKind.Number => prop.Value.TryGetInt64(out var n) ? (object?)n : prop.Value.GetDouble(),
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.Null => null,
                _ => prop.Value.GetRawText(),
            };
        // seq and t fall back to 0 when they are missing or not integral. The ev argument is used
        // as given and is not read from the fields.
        var seq = fields.TryGetValue("seq", out var sv) && sv is long sq ? sq : 0;
        var t = fields.TryGetValue("t", out var tv) && tv is long tt ? tt : 0;
        return new AvEvent(ev, seq, t, fields);
    }

    private static string? EvOf(string line)
    {
        // The search looks for the exact marker with no whitespace, skips its 6 characters and
        // reads up to the next quote. For example, {"seq":3,"ev":"snd"} gives "snd". A missing
        // marker or missing closing quote gives null.
        var i = line.IndexOf("\"ev\":\"", StringComparison.Ordinal); if (i < 0) return null; i += 6; var e = line.IndexOf('"', i); return e < 0 ? null : line[i..e];
    }

    /// <summary>Журналы нескольких эпизодов — один список; между ними ставится граница журнала.</summary>
    public static IReadOnlyList<AvEvent> Join(IEnumerable<IReadOnlyList<AvEvent>> journals)
    {
        ArgumentNullException.ThrowIfNull(journals);
        var result = new List<AvEvent>();
        foreach (var journal in journals)
        {
            // A break goes only between non-empty accumulated content and the next journal, never
            // before the first event. If the first journals are empty, no break precedes the first
            // events added.
            if (result.Count > 0) result.Add(new(JournalBreak, 0, 0, new Dictionary<string, object?>()));
            result.AddRange(journal);
        }
        return result;
    }

    /// <summary>
    /// Diffs come out grouped by check in the order of the calls below. Within each check they are
    /// in that check's own key order. Several checks yield nothing when one side lacks their
    /// events.
    /// </summary>
    public static IReadOnlyList<AvDiff> Compare(IReadOnlyList<AvEvent> original, IReadOnlyList<AvEvent> port, UnitSounds? sounds = null)
    {
        ArgumentNullException.ThrowIfNull(original);
        ArgumentNullException.ThrowIfNull(port);
        var diffs = new List<AvDiff>();
        diffs.AddRange(ScreenSounds(original, port, sounds));
        diffs.AddRange(SoundVolumes(original, port));
        diffs.AddRange(BattleSounds(original, port, sounds));
        diffs.AddRange(MusicFades(original, port));
        diffs.AddRange(MusicFadeIns(original, port));
        diffs.AddRange(Videos(original, port));
        diffs.AddRange(MapAnims(original, port));
        diffs.AddRange(MapAnimFrames(original, port));
        diffs.AddRange(BattleFrames(original, port));
        diffs.AddRange(BattleTexts(original, port));
        diffs.AddRange(Cursors(original, port));
        diffs.AddRange(BattleFaces(original, port));
        diffs.AddRange(BattleTextPlaces(original, port));
        diffs.AddRange(BattleTextWraps(original, port));
        diffs.AddRange(TurnMarks(original, port));
        diffs.AddRange(UiEnables(original, port));
        return diffs;
    }

    /// <summary>Такт кадра по индексу скорости: 10000 / ((n + 10) * 15) мс.</summary>
    public static int WrapperClockMs(int speedIndex) => 10000 / ((speedIndex + 10) * 15);

    /// <summary>Такт выводится из кадров карты: медиана мс на тик; без кадров — такт движка.</summary>
    public static double ClockMs(IReadOnlyList<AvEvent> events, long group)
    { ArgumentNullException.ThrowIfNull(events); var field = group == 0 ? "slow_ticks" : "fast_ticks"; var clocks = events.Where(e => e.Ev == "frames" && AvJournal.Screen(e.S("top")) == "DLG_ISO" && e.L(field) is > 0 && e.L("ms") is > 0).Select(e => (long)Math.Round(e.L("ms")!.Value * 100.0 / e.L(field)!.Value)).ToList(); return clocks.Count > 0 ? Median(clocks) / 100.0 : group == 0 ? AvJournal.EngineSlowClockMs : AvJournal.EngineFastClockMs; }

    /// <summary>
    /// A missing group counts as 0, which ClockMs treats as the slow clock and reads from
    /// slow_ticks.
    /// </summary>
    private static long GroupOf(AvEvent e) => e.L("group") ?? 0;

    /// <summary>
    /// Returns ms per tick for one event, where a "started" field adds one tick. For example, ms
    /// 264 with ticks 3 and started gives 264/4 = 66. Zero ticks gives 0, which MapAnims filters
    /// out.
    /// </summary>
    private static double TickMs(AvEvent e)
    {
        var ticks = (e.L("ticks") ?? 0) + (e.Fields.ContainsKey("started") ? 1 : 0);
        return ticks > 0 ? (double)(e.L("ms") ?? 0) / ticks : 0;
    }

    /// <summary>Фоновая анимация карты: длительность в тиках такта журнала.</summary>
    public static IEnumerable<AvDiff> MapAnims(IReadOnlyList<AvEvent> original, IReadOnlyList<AvEvent> port)
    {
        // Anims keys classes in PerTick with a "мс на кадр" label that includes the group. This
        // sends them down the per-frame branch and keeps slow and fast groups apart.
        var ao = Anims(original); var ap = Anims(port);
        foreach (var key in ao.Keys.Union(ap.Keys, StringComparer.Ordinal).OrderBy(k => k, StringComparer.Ordinal))
        {
            // A class present on only one side is reported with ok true.
            if (!ao.TryGetValue(key, out var x)) { yield return new("map_anim", key, "анимации нет", Anim(ap[key], port), true); continue; }
            if (!ap.TryGetValue(key, out var y)) { yield return new("map_anim", key, Anim(x, original), "анимации нет", true); continue; }
            if (key.Contains("мс на кадр", StringComparison.Ordinal))
            {
                // Each side uses its own clock for the group of its first event. ClockMs takes the
                // median of ms per tick over DLG_ISO frames events and falls back to the engine
                // constants when there are none.
                var clockX = ClockMs(original, GroupOf(x[0])); var clockY = ClockMs(port, GroupOf(y[0]));
                // Ticks per frame are kept in hundredths before the median. For example, 66 ms per
                // tick at a 66 ms clock gives 100, which is 1.00 tick.
                var tx = Median(x.Select(TickMs).Where(v => v > 0).Select(v => (long)Math.Round(v * 100.0 / clockX)).ToList()) / 100.0;
                var ty = Median(y.Select(TickMs).Where(v => v > 0).Select(v => (long)Math.Round(v * 100.0 / clockY)).ToList()) / 100.0;
                // The allowed gap is the larger of FadeTolerance and 20% of the original's value.
                // For tx = 1.0 that is 0.2 tick.
                yield return new("map_anim", key, $"{tx:0.0} тика по {clockX:0} мс", $"{ty:0.0} тика по {clockY:0} мс", Math.Abs(tx - ty) <= Math.Max(AvJournal.FadeTolerance, tx * AvJournal.AnimTolerance));
            }
            else
            {
                // Whole animation lengths are compared in ticks with a tolerance of at least one
                // tick. For example, tx = 12.0 allows a gap of up to 2.4.
                var tx = Ticks(x, original); var ty = Ticks(y, port);
                yield return new("map_anim", key, Anim(x, original), Anim(y, port), Math.Abs(tx - ty) <= Math.Max(1, tx * AvJournal.AnimTolerance));
            }
        }
    }

    private static double Ticks(List<AvEvent> list, IReadOnlyList<AvEvent> journal)
    {
        // The clock comes from the group of the list's first event, which assumes one group per
        // key.
        var clock = ClockMs(journal, GroupOf(list[0]));
        // Durations are converted to tenths of a tick before the median. For example, 660 ms at a
        // 66 ms clock gives 100, which is 10.0 ticks. A missing ms counts as 0.
        return Median(list.Select(e => (long)Math.Round((e.L("ms") ?? 0) * 10L / clock))) / 10.0;
    }

    /// <summary>
    /// The text shows the median ms, the same value in ticks, the clock used and the number of
    /// samples.
    /// </summary>
    private static string Anim(List<AvEvent> list, IReadOnlyList<AvEvent> journal) =>
        $"{Median(list.Select(e => e.L("ms") ?? 0)):0} мс = {Ticks(list, journal):0.0} тика по {ClockMs(journal, GroupOf(list[0])):0} мс (n={list.Count})";

    /// <summary>
    /// Each class is reduced to the set of positive frame counts seen. Classes present on both
    /// sides pass when the port's counts all appear in the original.
    /// </summary>
    public static IEnumerable<AvDiff> MapAnimFrames(IReadOnlyList<AvEvent> original, IReadOnlyList<AvEvent> port)
    {
        var ao = FrameSets(original); var ap = FrameSets(port);
        foreach (var key in ao.Keys.Intersect(ap.Keys).OrderBy(k => k, StringComparer.Ordinal))
            yield return new("map_anim_frames", key, string.Join(",", ao[key]), string.Join(",", ap[key]), ap[key].IsSubsetOf(ao[key]));
    }

    /// <summary>
    /// The key intersection ignores case to match the dictionaries' comparer. The pooled EFFECT key
    /// only needs to be a subset, while every other key needs exactly equal frame sets.
    /// </summary>
    public static IEnumerable<AvDiff> BattleFrames(IReadOnlyList<AvEvent> original, IReadOnlyList<AvEvent> port)
    {
        var ao = BattleFrameSets(original); var ap = BattleFrameSets(port);
        foreach (var key in ao.Keys.Intersect(ap.Keys, StringComparer.OrdinalIgnoreCase).OrderBy(k => k, StringComparer.Ordinal))
            yield return new("battle_frames", key, string.Join(",", ao[key]), string.Join(",", ap[key]), key == "EFFECT" ? ap[key].IsSubsetOf(ao[key]) : ao[key].SetEquals(ap[key]));
    }

    /// <summary>Роли звуков боя по типам юнитов: роли порта должны входить в роли оригинала, атака — быть у обоих или ни у кого.</summary>
    public static IEnumerable<AvDiff> BattleSounds(IReadOnlyList<AvEvent> original, IReadOnlyList<AvEvent> port, UnitSounds? sounds = null)
    {
        // Without a UnitSounds the sounds cannot be attributed to roles, so the check yields
        // nothing at all.
        if (sounds == null) yield break;
        var (rolesA, otherA) = BattleRoles(original, sounds);
        var (rolesB, otherB) = BattleRoles(port, sounds);
        foreach (var type in rolesA.Keys.Intersect(rolesB.Keys, StringComparer.OrdinalIgnoreCase).OrderBy(k => k, StringComparer.Ordinal))
        {
            var a = rolesA[type]; var b = rolesB[type];
            // Beyond the subset rule, an attack role on only one side fails the check, because the
            // port must not drop attack sounds either.
            var ok = b.IsSubsetOf(a) && a.Contains("attack") == b.Contains("attack");
            yield return new("battle_sounds", type, Join(a), Join(b), ok);
        }
        // The catch-all entry is emitted only when either side has battle sounds that are not unit
        // sounds.
        if (otherA.Count == 0 && otherB.Count == 0) yield break;
        // Non-unit battle sounds pass when the port has none the original lacks.
        var extra = otherB.Except(otherA, StringComparer.OrdinalIgnoreCase).ToList();
        yield return new("battle_sounds", "battle_other", Join(otherA), extra.Count == 0 ? Join(otherB) : "только у порта: " + string.Join(",", extra), extra.Count == 0);
    }

    /// <summary>
    /// Attributes each unit sound in battle to the unit type named by the most recent HMOV bat_anim
    /// event. Unit sounds heard before any HMOV in a journal are dropped.
    /// </summary>
    private static (Dictionary<string, SortedSet<string>> Roles, SortedSet<string> Other) BattleRoles(IReadOnlyList<AvEvent> events, UnitSounds sounds)
    {
        string? type, unit;
        var map = new Dictionary<string, SortedSet<string>>(StringComparer.OrdinalIgnoreCase);
        var other = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        string? stream = null;
        foreach (var e in events)
        {
            // A break forgets the current type, so sounds in the next episode are not credited to
            // a unit from the previous one.
            if (e.Ev == AvJournal.JournalBreak) stream = null;
            if (e.Ev == "bat_anim" && e.S("kind") == "HMOV" && (type = e.S("type")) is not null)
            {
                stream = type.ToUpperInvariant();
                // A type is registered even if no sound follows it. Such a type still takes part
                // in the comparison, with an empty role set.
                if (!map.ContainsKey(stream)) map[stream] = new SortedSet<string>(StringComparer.Ordinal);
                continue;
            }
            if (e.Ev != "snd" || e.S("via") != "battle" || e.B("ok") == false || (unit = e.S("name")) is null) continue;
            // Names that UnitSounds does not know as unit sounds are pooled, uppercased, into the
            // "other" set.
            if (!sounds.IsUnitSound(unit)) { other.Add(unit.ToUpperInvariant()); continue; }
            if (stream != null) map[stream].UnionWith(sounds.RolesOf(stream, unit));
        }
        return (map, other);
    }

    /// <summary>
    /// Compares the set of battle text templates, in which each run of digits becomes "#". For
    /// example, "hit 12" and "hit 7" are both "hit #". The check runs only when both sides have
    /// texts, and fails when the port has extra templates.
    /// </summary>
    public static IEnumerable<AvDiff> BattleTexts(IReadOnlyList<AvEvent> original, IReadOnlyList<AvEvent> port)
    {
        var ao = Texts(original); var ap = Texts(port);
        if (ao.Count == 0 || ap.Count == 0) yield break;
        var extra = ap.Except(ao, StringComparer.Ordinal).ToList();
        yield return new AvDiff("battle_text", "шаблоны", Join(ao), extra.Count == 0 ? Join(ap) : "только у порта: " + string.Join(",", extra), extra.Count == 0);
    }

    /// <summary>
    /// Each maximal run of digits is replaced by a single "#".
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("[0-9]+", System.Text.RegularExpressions.RegexOptions.CultureInvariant)] private static partial System.Text.RegularExpressions.Regex Digits();

    public static IEnumerable<AvDiff> Cursors(IReadOnlyList<AvEvent> original, IReadOnlyList<AvEvent> port)
    {
        // Cursor names are collected per screen on each side.
        var ao = PerScreen(original); var ap = PerScreen(port);
        // Курсор, который оригинал показывал хоть на каком-то экране, лишним у порта не считается.
        var children = new HashSet<string>(ao.Values.SelectMany(v => v), StringComparer.OrdinalIgnoreCase);
        // Only screens present on both sides are compared.
        foreach (var screen in ao.Keys.Intersect(ap.Keys, StringComparer.Ordinal).OrderBy(k => k, StringComparer.Ordinal))
        {
            // A port cursor is extra only if it is missing from this screen's original set and
            // from the original's pool.
            var extra = ap[screen].Except(ao[screen], StringComparer.OrdinalIgnoreCase).Where(n => !children.Contains(n)).ToList();
            yield return new AvDiff("cursor", screen, Join(ao[screen]),
                extra.Count == 0 ? Join(ap[screen]) : "только у порта: " + string.Join(",", extra), extra.Count == 0);
        }
    }

    /// <summary>
    /// Normalizes a cursor name: "ui:" names become "?", which PerScreen drops. Otherwise the name
    /// is cut at the first '+', and only the text after the first ':' is kept, uppercased. For
    /// example, "arrow:move+x" becomes "MOVE".
    /// </summary>
    public static string CursorName(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        if (name.StartsWith("ui:", StringComparison.Ordinal)) return "?";
        var name2 = name.Split('+')[0]; var c = name2.IndexOf(':', StringComparison.Ordinal);
        name2 = c >= 0 ? name2[(c + 1)..] : name2; return name2.ToUpperInvariant();
    }

    /// <summary>
    /// Classifies a track by its file name without extension, uppercased. For example,
    /// "ingame2.wav" gives "map", "ABCTRK1" gives "capital", and null gives "other". The checks are
    /// tried in order, so the MENU prefix wins over later rules.
    /// </summary>
    public static string TrackKind(string? track)
    {
        var name = Path.GetFileNameWithoutExtension(track ?? "").ToUpperInvariant();
        if (name.StartsWith("MENU", StringComparison.Ordinal)) return "menu";
        if (name == "GENBRIEF") return "briefing";
        if (name.StartsWith("BATTLE", StringComparison.Ordinal)) return "battle";
        if (name.StartsWith("INGAME", StringComparison.Ordinal) || name.StartsWith("AMB", StringComparison.Ordinal)) return "map";
        return CapitalTrack().IsMatch(name) ? "capital" : "other";
    }

    /// <summary>
    /// Matching runs on the already uppercased name, so no IgnoreCase option is needed.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("^[A-Z]+TRK[0-9]$", System.Text.RegularExpressions.RegexOptions.CultureInvariant)] private static partial System.Text.RegularExpressions.Regex CapitalTrack();

    /// <summary>
    /// Each video is reduced to one string of distinct frames@rate pairs, and names present on both
    /// sides must match exactly. The order in which pairs were first seen is part of the string.
    /// </summary>
    public static IEnumerable<AvDiff> Videos(IReadOnlyList<AvEvent> original, IReadOnlyList<AvEvent> port)
    {
        var ao = VideoRuns(original); var ap = VideoRuns(port);
        foreach (var key in ao.Keys.Intersect(ap.Keys, StringComparer.Ordinal).OrderBy(k => k, StringComparer.Ordinal))
            yield return new AvDiff("video", key, ao[key], ap[key], ao[key] == ap[key]);
    }

    /// <summary>
    /// Only "end" events are kept, since these carry the finished animation's duration.
    /// </summary>
    private static Dictionary<string, List<AvEvent>> Anims(IEnumerable<AvEvent> events) =>
        events.Where(e => e.Ev == "map_anim" && e.S("action") == "end")
            .GroupBy(e => PerTick.Contains(e.S("class") ?? "") ? $"{e.S("class")} (мс на кадр, группа {GroupOf(e)})" : e.S("class") ?? "?", StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);

    /// <summary>
    /// Frame counts of zero or less, or missing counts, are left out of the sets.
    /// </summary>
    private static Dictionary<string, SortedSet<long>> FrameSets(IEnumerable<AvEvent> events) =>
        events.Where(e => e.Ev == "map_anim" && e.S("action") == "end" && e.L("frames") is > 0)
            .GroupBy(e => e.S("class") ?? "?", StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => new SortedSet<long>(g.Select(e => e.L("frames")!.Value)), StringComparer.Ordinal);

    /// <summary>Кадры боя: анимации юнита по типу и виду, эффекты вместе, эффекты юнита — по его последнему типу.</summary>
    private static Dictionary<string, SortedSet<long>> BattleFrameSets(IReadOnlyList<AvEvent> events)
    {
        // Maps each unit to the latest type it was seen with. The map is cleared at breaks so
        // units from different episodes are not confused.
        var types = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var map = new Dictionary<string, SortedSet<long>>(StringComparer.OrdinalIgnoreCase);
        void Add(string key, long frames)
        {
            // The frame-set dictionary ignores case, so keys differing only in case share one set.
            if (!map.TryGetValue(key, out var set)) map[key] = set = new SortedSet<long>();
            set.Add(frames);
        }
        foreach (var e in events)
        {
            if (e.Ev == AvJournal.JournalBreak) types.Clear();
            // The type is recorded before the frames filter, so an event without a usable frames
            // value still updates the unit's type.
            if (e.Ev == "bat_anim" && e.S("unit") is { } su && e.S("type") is { } st) types[su] = st;
            // Negative or missing frame counts are skipped, but zero is kept.
            if (e.L("frames") is not { } fr || fr < 0) continue;
            // EFFECT animations go into one shared key. Other unit animations are keyed as
            // type/kind. bat_fx effects are keyed as kind@type using the unit's last type, and are
            // dropped while that type is unknown.
            if (e.Ev == "bat_anim" && e.S("kind") == "EFFECT") Add("EFFECT", fr);
            else if (e.Ev == "bat_anim" && e.S("type") is { } t) Add(t + "/" + e.S("kind"), fr);
            else if (e.Ev == "bat_fx" && e.S("unit") is { } fu && types.TryGetValue(fu, out var owner)) Add(e.S("kind") + "@" + owner, fr);
        }
        return map;
    }

    /// <summary>
    /// Joins the names with commas in the set's own sorted order.
    /// </summary>
    private static string Join(IEnumerable<string> names) => string.Join(",", names);
    /// <summary>
    /// Texts are reduced to their digit-free templates before they go into the set.
    /// </summary>
    private static SortedSet<string> Texts(IEnumerable<AvEvent> events) =>
        new(events.Where(e => e.Ev == "bat_text" && e.S("text") is not null).Select(e => Digits().Replace(e.S("text")!, "#")), StringComparer.Ordinal);

    private static Dictionary<string, SortedSet<string>> PerScreen(IEnumerable<AvEvent> events)
    {
        var map = new Dictionary<string, SortedSet<string>>(StringComparer.Ordinal);
        foreach (var e in events.Where(e => e.Ev == "cursor" && e.S("name") is { } n && n.Length > 0))
        {
            var name = CursorName(e.S("name")!);
            // "?" is what CursorName returns for ui: names. These names, and "-", are not counted
            // as cursors.
            if (name is "-" or "?") continue;
            // Screen folds map panels into DLG_ISO and the second battle screen into the first, so
            // equivalent screens share one set.
            var screen = Screen(e.S("top"));
            if (!map.TryGetValue(screen, out var set)) map[screen] = set = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            set.Add(name);
        }
        return map;
    }

    /// <summary>
    /// The sets ignore case, so names differing only in case merge into one entry.
    /// </summary>
    private static void AddTo(Dictionary<string, SortedSet<string>> map, string screen, string name)
    {
        if (!map.TryGetValue(screen, out var set)) map[screen] = set = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        set.Add(name);
    }
    /// <summary>
    /// Keeps insertion order without duplicates, so the event's own screen stays first.
    /// </summary>
    private static void AddScreen(List<string> list, string screen) { if (!list.Contains(screen)) list.Add(screen); }

    /// <summary>
    /// Only snd events with a vol value take part in the volume checks.
    /// </summary>
    private static IEnumerable<AvEvent> SoundEvents(IEnumerable<AvEvent> events) =>
        events.Where(e => e.Ev == "snd" && e.L("vol").HasValue);

    /// <summary>
    /// The key is NAME@via. A missing via leaves nothing after the '@'.
    /// </summary>
    private static Dictionary<string, SortedSet<long>> Volumes(IEnumerable<AvEvent> events) =>
        SoundEvents(events).Where(e => e.S("via") != "battle")
            .GroupBy(e => (e.S("name") ?? "?").ToUpperInvariant() + "@" + e.S("via"), StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => new SortedSet<long>(g.Select(e => e.L("vol")!.Value)), StringComparer.Ordinal);

    /// <summary>
    /// Only "open" events are used. A missing frames value prints as empty before the '@'.
    /// </summary>
    private static Dictionary<string, string> VideoRuns(IEnumerable<AvEvent> events) =>
        events.Where(e => e.Ev == "video" && e.S("action") == "open")
            .GroupBy(e => Path.GetFileNameWithoutExtension(e.S("name") ?? "?").ToUpperInvariant(), StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => string.Join(",", g.Select(e => $"{e.L("frames")}@{Num(e.Fields.GetValueOrDefault("rate"))}").Distinct()), StringComparer.Ordinal);

    /// <summary>Длительность затухания музыки при смене рода трека.</summary>
    public static IEnumerable<AvDiff> MusicFades(IReadOnlyList<AvEvent> original, IReadOnlyList<AvEvent> port)
    {
        // Keys are "from→to" track kinds. Medians are compared with a tolerance of max(50 ms, 15%
        // of the original). For example, 400 ms allows 60 ms, and 200 ms allows 50 ms. A
        // transition present on only one side is reported with ok true.
        var ao = Transitions(original); var ap = Transitions(port);
        foreach (var key in ao.Keys.Union(ap.Keys, StringComparer.Ordinal).OrderBy(k => k, StringComparer.Ordinal))
        {
            if (!ao.TryGetValue(key, out var x)) { yield return new("music_fade", key, "перехода нет", Ms(ap[key]), true); continue; }
            if (!ap.TryGetValue(key, out var y)) { yield return new("music_fade", key, Ms(x), "перехода нет", true); continue; }
            var mx = Median(x); var my = Median(y);
            var ok = Math.Abs(mx - my) <= Math.Max(50, mx * AvJournal.FadeTolerance);
            yield return new("music_fade", key, Ms(x), Ms(y), ok);
        }
    }

    /// <summary>
    /// Collects, for each change of track kind, the fade-out length seen since the previous open. A
    /// transition with no fade records 0.
    /// </summary>
    private static Dictionary<string, List<long>> Transitions(IReadOnlyList<AvEvent> events)
    {
        var map = new Dictionary<string, List<long>>(StringComparer.Ordinal);
        string? prev = null;
        long fade = 0;
        // This is evaluated over all journals together. Volume ramps count as fades only when no
        // explicit fade event exists anywhere in the list.
        var hasFades = events.Any(e => e.Ev == "music" && e.S("action") == "fade");
        // Tracks that are currently stopped. A fade-out on a stopped track is not taken as the
        // transition's fade.
        var stopped = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in events.Where(e => e.Ev is "music" or AvJournal.JournalBreak))
        {
            // A break clears all state, so the first open of the next episode does not form a
            // transition with the last one of the previous episode.
            if (e.Ev == AvJournal.JournalBreak) { prev = null; fade = 0; stopped.Clear(); continue; }
            var track = e.S("track") ?? "";
            switch (e.S("action"))
            {
                case "stop":
                    stopped.Add(track);
                    break;
                case "start":
                    stopped.Remove(track);
                    break;
                case "fade":
                    // A later fade-out overwrites an earlier one, so the fade closest to the next
                    // open is used.
                    if (e.S("dir") == "out" && !stopped.Contains(track)) fade = e.L("ms") ?? 0;
                    break;
                case "volume":
                    // A missing from or to makes the lifted comparison false, so such volume
                    // events are ignored.
                    if (!hasFades && e.L("to") < e.L("from")) fade = e.L("ms") ?? 0;
                    break;
                case "open":
                    stopped.Remove(track);
                    var kind = TrackKind(e.S("track") ?? "");
                    // Opens of the same kind record nothing but still reset the fade. For example,
                    // opening INGAME1, fading out over 800 ms, then opening BATTLE1 adds 800 under
                    // "map→battle".
                    if (prev != null && prev != kind)
                    {
                        var key = prev + "→" + kind;
                        if (!map.TryGetValue(key, out var list)) map[key] = list = new List<long>();
                        list.Add(fade);
                    }
                    prev = kind;
                    fade = 0;
                    break;
            }
        }
        return map;
    }

    /// <summary>Длительность нарастания музыки после открытия трека.</summary>
    public static IEnumerable<AvDiff> MusicFadeIns(IReadOnlyList<AvEvent> original, IReadOnlyList<AvEvent> port)
    {
        // Only transition keys present on both sides are compared, with the same tolerance rule as
        // MusicFades.
        var ao = FadeIns(original); var ap = FadeIns(port);
        foreach (var key in ao.Keys.Intersect(ap.Keys, StringComparer.Ordinal).OrderBy(k => k, StringComparer.Ordinal))
        {
            var mx = Median(ao[key]); var my = Median(ap[key]);
            yield return new("music_fade_in", key, Ms(ao[key]), Ms(ap[key]), Math.Abs(mx - my) <= Math.Max(50, mx * AvJournal.FadeTolerance));
        }
    }

    /// <summary>
    /// Collects the fade-in length after each open, keyed by the kind transition that led to that
    /// open.
    /// </summary>
    private static Dictionary<string, List<long>> FadeIns(IReadOnlyList<AvEvent> events)
    {
        var map = new Dictionary<string, List<long>>(StringComparer.Ordinal);
        string? prev = null;
        // Breaks stay in the list so the backward look for "end" stops at an episode boundary,
        // since a break has no action.
        var music = events.Where(e => e.Ev is "music" or AvJournal.JournalBreak).ToList();
        for (var i = 0; i < music.Count; i++)
        {
            // A break falls through to the next check and is then skipped, because it has no
            // action.
            if (music[i].Ev == AvJournal.JournalBreak) prev = null;
            if (music[i].S("action") != "open") continue;
            var next = NextOpen(music, i);
            // When the same track is reopened within 50 ms, only the later open counts.
            if (next is not null && music[next.Value].S("track") == music[i].S("track") && music[next.Value].T - music[i].T <= 50) continue; // повторное открытие того же трека сразу следом
            var kind = TrackKind(music[i].S("track") ?? "");
            // This looks back past volume, start, stop, pause and seek events. If the nearest
            // other music event is "end", the open followed a track that finished on its own, and
            // the key gets a suffix.
            var atEnd = Enumerable.Range(0, i).Reverse().Select(k => music[k]).FirstOrDefault(m => m.S("action") is not ("volume" or "start" or "stop" or "pause" or "seek"))?.S("action") == "end";
            long ms = 0;
            // Only the first fade before the next open is considered. It sets ms only when its dir
            // is "in", so a fade-out first leaves ms at 0.
            for (var k = i + 1; k < music.Count && music[k].S("action") != "open"; k++) if (music[k].S("action") == "fade") { if (music[k].S("dir") == "in") ms = music[k].L("ms") ?? 0; break; }
            // The first open of each journal only sets prev, because it has no previous kind to
            // pair with.
            if (prev != null)
            {
                var key = prev + "→" + kind + (atEnd ? " (после конца)" : "");
                if (!map.TryGetValue(key, out var list)) map[key] = list = new List<long>();
                list.Add(ms);
            }
            prev = kind;
        }
        return map;
    }

    private static int? NextOpen(List<AvEvent> music, int from)
    {
        // The search looks for the next open at any distance in the filtered music list.
        for (var k = from + 1; k < music.Count; k++) if (music[k].S("action") is "open") return k;
        return null;
    }

    /// <summary>
    /// Formats the median and the sample count.
    /// </summary>
    private static string Ms(List<long> values) => $"{Median(values):0} мс (n={values.Count})";

    /// <summary>
    /// Integers print as they are and doubles with up to three decimals. For example, 29.97 prints
    /// as "29.97". Any other value prints as "?".
    /// </summary>
    private static string Num(object? v) => v switch { long l => l.ToString(CultureInfo.InvariantCulture), double d => d.ToString("0.###", CultureInfo.InvariantCulture), _ => "?" };

    /// <summary>
    /// Returns 0 for an empty input. An even count averages the two middle values, so [1,3,4,10]
    /// gives 3.5.
    /// </summary>
    private static double Median(IEnumerable<long> values) { var v = values.OrderBy(x => x).ToList(); if (v.Count == 0) return 0; var m = v.Count / 2; return v.Count % 2 == 1 ? v[m] : (v[m - 1] + v[m]) / 2.0; }

    /// <summary>
    /// Unlike Screen, this only merges the second battle screen into the first. It does not fold
    /// map panels or treat "none" as empty.
    /// </summary>
    public static string EnableScreen(string? screen) => screen switch { "" or null => "-", "DLG_BATTLE_B" => "DLG_BATTLE_A", _ => screen, };

    /// <summary>Смены доступности элементов интерфейса: подряд идущие события одного элемента с перерывом не больше EnableSettleMs сливаются в одну смену.</summary>
    public static IReadOnlyList<EnableChange> EnableChanges(IReadOnlyList<AvEvent> events)
    {
        ArgumentNullException.ThrowIfNull(events);
        var list = new List<EnableChange>();
        // Journals are processed one at a time, so no burst of enable events spans a break.
        foreach (var journal in Journals(events)) list.AddRange(JournalEnables(journal));
        return new List<EnableChange>(list);
    }

    /// <summary>
    /// Splits the list at breaks. Empty segments are yielded too; for example, an empty input
    /// yields one empty list.
    /// </summary>
    private static IEnumerable<List<AvEvent>> Journals(IReadOnlyList<AvEvent> events)
    {
        var current = new List<AvEvent>();
        foreach (var e in events)
        {
            if (e.Ev != AvJournal.JournalBreak) { current.Add(e); continue; }
            yield return current; current = new();
        }
        yield return current;
    }

    private static List<EnableChange> JournalEnables(List<AvEvent> events)
    {
        var list = new List<EnableChange>();
        // For each screen and element, this holds the first event (On) and the latest event (Off)
        // of the burst in progress.
        var runs = new Dictionary<(string Screen, string Element), (AvEvent On, AvEvent Off)>();
        void Close((string Screen, string Element) key)
        {
            // A burst is recorded only when its first event has an "on" value and its last event
            // has the same value. For example, "on" at 0 ms followed by "off" at 30 ms merges into
            // one burst that cancels out and is dropped.
            if (!runs.Remove(key, out var run) || run.On.B("on") is not { } on || run.Off.B("on") != on) return;
            list.Add(new EnableChange(run.On.Seq, run.On.T, key.Screen, key.Element, on, run.Off.Seq, run.Off.T));
        }
        foreach (var e in events)
        {
            if (e.Ev != "ui_enable") continue;
            var screen = EnableScreen(e.S("screen"));
            var element = e.S("element");
            // Elements without a name are keyed by their child index as "#child<n>".
            var key = (screen, element is { Length: > 0 } ? element : $"#child{e.L("child")}");
            // The gap is measured from the burst's latest event. Events at 0, 40 and 80 ms merge,
            // while events at 0 and 60 ms split into two bursts.
            if (runs.TryGetValue(key, out var open) && e.T - open.Off.T > AvJournal.EnableSettleMs) { Close(key); open = default; }
            // A new burst starts with the current event as both first and last, because a default
            // tuple has a null On.
            runs[key] = (open.On ?? e, e);
        }
        // The keys are copied first because Close removes entries from the dictionary.
        foreach (var key in runs.Keys.ToList()) Close(key);
        list.Sort((x, y) => x.Seq.CompareTo(y.Seq));
        return list;
    }

    public static IEnumerable<AvDiff> UiEnables(IReadOnlyList<AvEvent> original, IReadOnlyList<AvEvent> port)
    {
        ArgumentNullException.ThrowIfNull(original);
        ArgumentNullException.ThrowIfNull(port);
        // The port side may have only clicks, which still lets the click check report the enable
        // changes it lacks.
        if (!original.Any(e => e.Ev == "ui_enable") || !port.Any(e => e.Ev is "ui_enable" or "ui_click")) yield break;
        // Each screen/element key holds the set of directions seen. The port passes when it shows
        // no direction the original lacked.
        foreach (var d in SubsetDiffs("ui_enable", ChangesByScreen(EnableChanges(original)), ChangesByScreen(EnableChanges(port))))
            yield return d;
        foreach (var d in SubsetDiffs("ui_enable_click", ClickEnables(original), ClickEnables(port))) yield return d;
    }

    private static Dictionary<string, SortedSet<string>> ChangesByScreen(IEnumerable<EnableChange> changes) =>
        changes.GroupBy(c => c.Screen + "/" + c.Element, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => new SortedSet<string>(g.Select(c => c.On ? "зажигается" : "гаснет"), StringComparer.Ordinal), StringComparer.Ordinal);

    /// <summary>
    /// For each clicked element, collects what each click led to, as a set of change descriptions
    /// or "без смен".
    /// </summary>
    private static Dictionary<string, SortedSet<string>> ClickEnables(IReadOnlyList<AvEvent> events)
    {
        var result = new Dictionary<string, SortedSet<string>>(StringComparer.Ordinal);
        foreach (var journal in Journals(events))
        {
            var changes = JournalEnables(journal);
            foreach (var e in journal)
            {
                if (e.Ev != "ui_click") continue;
                // Clicks without an element name are ignored.
                if (e.S("element") is not { Length: > 0 } element) continue;
                var screen = EnableScreen(e.S("screen"));
                // Смены на том же экране, закончившиеся в пределах EnableJoinMs после щелчка.
                var seen = new SortedSet<string>(changes.Where(c => c.Screen == screen && c.LastSeq > e.Seq && c.LastT >= e.T && c.LastT <= e.T + AvJournal.EnableJoinMs).Select(c => c.Look), StringComparer.Ordinal);
                var key = screen + "/" + element;
                if (!result.TryGetValue(key, out var set)) result[key] = set = new SortedSet<string>(StringComparer.Ordinal);
                // The descriptions of one click are joined, sorted, into a single string, so the
                // whole combination is compared as one entry.
                set.Add(seen.Count == 0 ? "без смен" : string.Join(" ", seen));
            }
        }
        return result;
    }

    /// <summary>Надписи боя вместе со вспышками портретов: вспышка присоединяется к ожидающей надписи того же юнита, надпись без вспышки ждёт не дольше FaceJoinMs.</summary>
    public static IReadOnlyList<FaceEvent> FaceEvents(IReadOnlyList<AvEvent> events)
    {
        ArgumentNullException.ThrowIfNull(events);
        var list = new List<FaceEvent>();
        // For each unit, this holds its latest text still waiting for a flash, together with the
        // text's digit-free template.
        var pending = new Dictionary<string, (AvEvent Event, string Template)>(StringComparer.Ordinal);
        // Emits the pending text as a face event with no flash state.
        void Flush(string unit)
        {
            if (!pending.Remove(unit, out var p)) return;
            list.Add(new(p.Event.Seq, unit, p.Template, p.Event.S("src"), null, null, false));
        }
        // Flushes every pending text that is older than FaceJoinMs relative to the current event.
        void Settle(long t)
        {
            foreach (var (unit, p) in pending.ToList()) if (t - p.Event.T > AvJournal.FaceJoinMs) Flush(unit);
        }
        foreach (var e in events)
        {
            // A break flushes all pending texts, so a flash never pairs with a text from another
            // episode.
            if (e.Ev == AvJournal.JournalBreak) { foreach (var pendingUnit in pending.Keys.ToList()) Flush(pendingUnit); continue; }
            // Events with found false, or with no unit, take no part in pairing.
            if (e.Ev is not ("bat_text" or "bat_flash") || e.B("found") == false || e.S("unit") is not { } unit) continue;
            // Stale texts are settled before the current event, so a flash more than FaceJoinMs
            // after a text does not join it.
            Settle(e.T);
            if (e.Ev == "bat_text")
            {
                // A new text for the same unit first flushes the older text without a flash.
                Flush(unit);
                pending[unit] = (e, Digits().Replace(e.S("text") ?? "", "#"));
                continue;
            }
            // These flashes are ignored entirely. They neither pair with a pending text nor
            // produce an event.
            if (e.S("mode") == "none" || RefusedSteady(e)) continue;
            // A missing state becomes -1.
            var state = (int)(e.L("state") ?? -1);
            // A paired event takes the text's seq, so it sorts at the text's position. An unpaired
            // flash gets an empty template and its own seq.
            if (pending.Remove(unit, out var painted))
                list.Add(new(painted.Event.Seq, unit, painted.Template, painted.Event.S("src"), state, e.S("mode"), e.B("hold") == true));
            else list.Add(new(e.Seq, unit, "", e.S("src"), state, e.S("mode"), e.B("hold") == true));
        }
        foreach (var unit in pending.Keys.ToList()) Flush(unit);
        var result = new List<FaceEvent>();
        // Flushed and paired events are produced out of order, so they are sorted by seq here.
        result.AddRange(list.OrderBy(f => f.Seq));
        return new List<FaceEvent>(result);
    }

    /// <summary>
    /// Matches set-mode flashes from the target with state 7 or 8 whose found field is present but
    /// null. FaceEvents drops these.
    /// </summary>
    private static bool RefusedSteady(AvEvent e) => e.S("mode") == "set" && e.L("state") is >= 7 and <= 8 && e.S("src") == "target" && e.Fields.ContainsKey("found") && e.B("found") is null;

    /// <summary>
    /// Describes the flash by its state and PortraitFlash's name for that state, adding "стойко"
    /// for set mode and "держит" for hold. Events without a state become "без вспышки".
    /// </summary>
    public static string FaceLook(FaceEvent face)
    {
        ArgumentNullException.ThrowIfNull(face);
        if (face.State is not { } state) return "без вспышки";
        var text = $"{state} {PortraitFlash.Name(state)}";
        if (face.Mode == "set") text += " стойко";
        if (face.Hold) text += " держит";
        return text;
    }

    /// <summary>
    /// Flashes without a text are keyed by their source, so they are compared apart from the texts.
    /// </summary>
    private static string FaceKey(FaceEvent face) => face.Template is { Length: > 0 } template ? template : "(без надписи: " + (face.Src ?? "?") + ")";

    public static IEnumerable<AvDiff> BattleFaces(IReadOnlyList<AvEvent> original, IReadOnlyList<AvEvent> port)
    {
        // The check runs only when both journals have battle texts with a "w" field.
        if (!Has76(original) || !Has76(port)) yield break;
        foreach (var d in SubsetDiffs("battle_face", FaceSets(original), FaceSets(port))) yield return d;
    }

    /// <summary>
    /// Groups face events by template and collects the set of flash descriptions for each one.
    /// </summary>
    private static Dictionary<string, SortedSet<string>> FaceSets(IReadOnlyList<AvEvent> events) =>
        FaceEvents(events).GroupBy(FaceKey, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => new SortedSet<string>(g.Select(FaceLook), StringComparer.Ordinal), StringComparer.Ordinal);

    /// <summary>
    /// True when any battle text carries a width field. The face and text-placement checks need
    /// this to run.
    /// </summary>
    private static bool Has76(IReadOnlyList<AvEvent> events) => events.Any(e => e.Ev == "bat_text" && e.Fields.ContainsKey("w"));

    /// <summary>
    /// Compares per-key string sets. A key on only one side is reported with ok true. A key on both
    /// sides passes when the port adds no values.
    /// </summary>
    private static IEnumerable<AvDiff> SubsetDiffs(string check, Dictionary<string, SortedSet<string>> original, Dictionary<string, SortedSet<string>> port)
    {
        foreach (var key in original.Keys.Union(port.Keys).OrderBy(k => k, StringComparer.Ordinal))
        {
            if (!original.TryGetValue(key, out var x)) { yield return new(check, key, "нет у оригинала", Join(port[key]), true); continue; }
            if (!port.TryGetValue(key, out var y)) { yield return new(check, key, Join(x), "нет у порта", true); continue; }
            var extra = y.Except(x, StringComparer.Ordinal).ToList();
            yield return new(check, key, Join(x), extra.Count == 0 ? Join(y) : "только у порта: " + string.Join(",", extra), extra.Count == 0);
        }
    }

    public static IEnumerable<AvDiff> BattleTextPlaces(IReadOnlyList<AvEvent> original, IReadOnlyList<AvEvent> port)
    {
        if (!Has76(original) || !Has76(port)) yield break;
        // Each template's sizes and its persist flags must not gain values in the port.
        foreach (var d in SubsetDiffs("battle_text_place", TextValues(original, Place), TextValues(port, Place))) yield return d;
        foreach (var d in SubsetDiffs("battle_text_persist", TextValues(original, Persist), TextValues(port, Persist))) yield return d;
        // Flash tick counts are compared only when both sides have them, and the port's counts
        // must be a subset of the original's.
        var a = FlashTicks(original); var b = FlashTicks(port);
        if (a.Count > 0 && b.Count > 0) yield return new("battle_flash_ticks", "тиков вспышки", Join(a), Join(b), b.IsSubsetOf(a));
    }

    /// <summary>
    /// Only found texts with a positive width and a non-null value are grouped, by their digit-free
    /// template.
    /// </summary>
    private static Dictionary<string, SortedSet<string>> TextValues(IEnumerable<AvEvent> events, Func<AvEvent, string?> value) =>
        events.Where(e => e.Ev == "bat_text" && e.B("found") != false && e.L("w") is > 0 && value(e) is not null)
            .GroupBy(e => Digits().Replace(e.S("text") ?? "", "#"), StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => new SortedSet<string>(g.Select(e => value(e)!), StringComparer.Ordinal), StringComparer.Ordinal);

    /// <summary>
    /// Gives the size as width×height, for example "120×40".
    /// </summary>
    private static string? Place(AvEvent e) => $"{e.L("w")}×{e.L("h")}";

    /// <summary>
    /// Texts without a persist field give null and are left out of the persist check.
    /// </summary>
    private static string? Persist(AvEvent e) => e.B("persist") is { } p ? p ? "без срока" : "со сроком" : null;

    /// <summary>
    /// Only flashes in "flash" mode with a non-negative tick count are collected.
    /// </summary>
    private static SortedSet<string> FlashTicks(IEnumerable<AvEvent> events) =>
        new(events.Where(e => e.Ev == "bat_flash" && e.S("mode") == "flash" && e.L("ticks") is >= 0).Select(e => e.L("ticks")!.Value.ToString(CultureInfo.InvariantCulture)), StringComparer.Ordinal);

    /// <summary>Перенос надписей боя у порта: число строк должно совпадать с правилом.</summary>
    public static IEnumerable<AvDiff> BattleTextWraps(IReadOnlyList<AvEvent> original, IReadOnlyList<AvEvent> port)
    {
        // Only the port needs widths here. The original's sizes are shown for reference, or
        // "надписи нет" when the template is absent.
        if (!Has76(port)) yield break;
        var places = original.Where(e => e.Ev == "bat_text" && e.L("w") is > 0)
            .GroupBy(e => Digits().Replace(e.S("text") ?? "", "#"), StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => Join(new SortedSet<string>(g.Select(e => $"{e.L("w")}×{e.L("h")}"), StringComparer.Ordinal)), StringComparer.Ordinal);
        foreach (var g in port.Where(e => e.Ev == "bat_text" && e.L("lines") is > 0 && e.L("lines_rule") is > 0)
            .GroupBy(e => Digits().Replace(e.S("text") ?? "", "#"), StringComparer.Ordinal)
            .OrderBy(g => g.Key, StringComparer.Ordinal))
        {
            // The check passes only when every port text of the template wraps to the number of
            // lines the rule gives.
            var bad = g.Where(e => e.L("lines") != e.L("lines_rule")).ToList();
            // The text shows the first mismatching event, or the first event of the group when
            // none mismatch.
            var shown = bad.Count > 0 ? bad[0] : g.First();
            var port76 = $"строк {shown.L("lines")}, по правилу {shown.L("lines_rule")}, ширина {shown.L("text_w")} из {shown.L("w")}";
            yield return new("battle_text_wrap", g.Key, places.GetValueOrDefault(g.Key, "надписи нет"), port76, bad.Count == 0);
        }
    }

    /// <summary>Отметки выбора и пути на карте к концу хода игрока.</summary>
    public static IEnumerable<AvDiff> TurnMarks(IReadOnlyList<AvEvent> original, IReadOnlyList<AvEvent> port)
    {
        // The check yields nothing when either side lacks map selection or path events.
        var ao = TurnStarts(original); var ap = TurnStarts(port);
        if (ao.Count == 0 || ap.Count == 0) yield break;
        foreach (var d in SubsetDiffs("turn_marks", ao, ap)) yield return d;
    }

    /// <summary>
    /// Tracks whether a path was shown when the player's turn ended. At the first input after the
    /// turn returns to the player, it records whether a selection and a path are shown. Results are
    /// keyed by that end-of-turn path state.
    /// </summary>
    private static Dictionary<string, SortedSet<string>> TurnStarts(IReadOnlyList<AvEvent> events)
    {
        bool select = false, path = false, pathAtInput = false, human = false, aiTurn = false, waiting = false;
        bool? ended = null;
        var map = new Dictionary<string, SortedSet<string>>(StringComparer.Ordinal);
        // Journals without any map_sel or map_path events give an empty map, which turns the check
        // off.
        if (!events.Any(e => e.Ev is "map_sel" or "map_path")) return map;
        void Record(bool before)
        {
            var name = before ? "к концу хода путь был" : "к концу хода пути не было";
            if (!map.TryGetValue(name, out var set)) map[name] = set = new SortedSet<string>(StringComparer.Ordinal);
            // Records the marks visible now, under the path state from the end of the turn, and
            // resets the waiting state for the next turn.
            set.Add("выбран " + (select ? "да" : "нет") + ", путь " + (path ? "да" : "нет")); pathAtInput = path; waiting = false; ended = null;
        }
        foreach (var e in events)
        {
            // A break clears the turn state so that turns from different episodes are not paired.
            if (e.Ev == AvJournal.JournalBreak) { select = false; path = false; ended = null; human = false; waiting = false; aiTurn = false; continue; }
            if (e.Ev == "map_sel") { select = e.S("action") == "show"; continue; }
            if (e.Ev == "map_path") { path = e.S("action") == "show"; continue; }
            if (e.Ev == "ai_turn")
            {
                if (e.S("cause") != "ai") continue;
                // When the AI phase ends after the player's turn has ended, the next input is
                // recorded.
                aiTurn = e.S("phase") == "begin"; if (!aiTurn && ended.HasValue) waiting = true; continue;
            }
            // The end-turn button captures the path state at the moment it is clicked.
            if (e.Ev == "ui_click" && e.S("element") == "BTN_END_TURN") { ended = path; waiting = false; continue; }
            // Other UI or map clicks record only while waiting and outside an AI phase.
            if (e.Ev is "ui_click" or "map_click") { if (waiting && !aiTurn && ended is { } done) Record(done); continue; }
            if (e.Ev == "turn")
            {
                // A human turn that starts after an ended turn arms the recording for the next
                // input.
                if (e.B("human") == true) { if (ended.HasValue) waiting = true; human = true; continue; }
                // When the turn passes from the human player without an end-turn click, the path
                // state at the last input counts as the end-of-turn state.
                if (human) { ended = pathAtInput; waiting = false; }
                human = false;
                continue;
            }
            if (e.Ev is not ("click" or "key")) continue;
            // A click or key while waiting records. Otherwise it updates the path state at the
            // last input.
            if (waiting && ended is { } fin) { Record(fin); continue; }
            pathAtInput = path;
        }
        return map;
    }

    /// <summary>
    /// Classes listed here are measured in ms per frame, per group, instead of by total duration.
    /// </summary>
    private static readonly IReadOnlySet<string> PerTick = new HashSet<string>(StringComparer.Ordinal) { "CMidAnim2Unit" };
    /// <summary>
    /// These are the event kinds the checks compare. Parse keeps them along with the Context and
    /// TurnContext kinds and drops every other kind.
    /// </summary>
    public static readonly IReadOnlySet<string> Events = new HashSet<string>(StringComparer.Ordinal) { "snd", "snd_end", "music", "video", "map_anim", "bat_anim", "bat_fx", "bat_effect", "bat_text", "bat_show", "bat_show_end", "cursor", "frames", "vol_set", "view", "bat_flash", "bat_flash_end", "bat_text_end", "map_sel", "map_path", "ui_enable" };
    /// <summary>
    /// These events are kept only to give context, such as screens for sounds and turns and input
    /// for turn marks.
    /// </summary>
    public static readonly IReadOnlySet<string> Context = new HashSet<string>(StringComparer.Ordinal) { "screen", "av_settings", "turn", "click", "key" };
    /// <summary>
    /// These events are kept for turn marks, and ui_click also for click-enable checks.
    /// </summary>
    public static readonly IReadOnlySet<string> TurnContext = new HashSet<string>(StringComparer.Ordinal) { "ui_click", "map_click", "ai_turn" };
    /// <summary>
    /// Screen folds all of these panels into DLG_ISO, so sounds and cursors on them count as the
    /// map screen.
    /// </summary>
    public static readonly IReadOnlySet<string> MapPanels = new HashSet<string>(StringComparer.Ordinal) { "DLG_ISO", "DLG_ISO_VIEW", "DLG_STRATEGIC", "DLG_ISO_RESPOPUP", "DLG_ISO_PAL", "DLG_STRAT_SPELL", "DLG_STRAT_WAIT" };
}
