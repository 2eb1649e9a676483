using D2.Rules.Battle;
using D2.Rules.Map;
using static System.FormattableString;

namespace D2.Data.Diagnostics;

/// <summary>
/// A/V and animation-event observations: what audio the game commanded and how
/// it went out, music actions and fades, fullscreen videos, map and battle
/// animation steps, portrait texts and flashes, map marks, UI enable/click
/// events, the cursor skin in force, and the frame-time envelope. Every
/// entry lands in the journal, one line per act.
/// </summary>
public sealed class AvTrace
{
    private readonly PortJournal _journal;

    public AvTrace(PortJournal journal)
    {
        // This fails at construction, so every write method can use _journal without a check.
        ArgumentNullException.ThrowIfNull(journal);
        _journal = journal;
    }

    /// <summary>One sound decision: the sample name and archive, its requested level/pan,
    /// whether it loops, the output line it went out on, its id, whether it sounded,
    /// how it was handed on (<c>via</c>), and the last user action (<c>top</c>).</summary>
    public void Sound(string name, string archive, int vol, int pan, bool loop,
        int? output, long id, bool ok, string via, string top)
        => _journal.Write("snd", new Dictionary<string, object?>
        {
            ["name"] = name, ["archive"] = archive, ["vol"] = vol, ["pan"] = pan,
            ["loop"] = loop, ["out"] = output, ["id"] = id, ["ok"] = ok,
            ["via"] = via, ["top"] = top,
        });

    /// <summary>A sound ending: how it ended, how long it played, and the level range
    /// and number of level changes it went through.</summary>
    public void SoundEnd(long id, string name, string how, long ms,
        int volMin, int volMax, int changes)
        => _journal.Write("snd_end", new Dictionary<string, object?>
        {
            ["id"] = id, ["name"] = name, ["how"] = how, ["ms"] = ms,
            ["vol_min"] = volMin, ["vol_max"] = volMax, ["changes"] = changes,
        });

    /// <summary>A music action on a track, with the file and position where known.</summary>
    public void Music(string action, string track, string file = null, long? pos = null)
        => _journal.Write("music", new Dictionary<string, object?>
        {
            ["action"] = action, ["track"] = track, ["file"] = file, ["pos"] = pos,
        });

    /// <summary>A music volume change from one level to another over a number of steps.</summary>
    public void MusicVolume(string track, int from, int to, long ms, int steps)
        => _journal.Write("music", new Dictionary<string, object?>
        {
            ["action"] = "volume", ["track"] = track, ["from"] = from, ["to"] = to,
            ["ms"] = ms, ["steps"] = steps,
        });

    /// <summary>A music fade: its direction (<paramref name="dir"/>), what follows it
    /// (<paramref name="then"/>), its duration, and the target level where given.</summary>
    public void MusicFade(string track, string dir, string then, long ms, int? to = null)
        => _journal.Write("music", new Dictionary<string, object?>
        {
            ["action"] = "fade", ["track"] = track, ["dir"] = dir, ["then"] = then,
            ["ms"] = ms, ["to"] = to,
        });

    /// <summary>The animation preferences in force: the player, opponent and battle speeds,
    /// whether battle animations play, the smooth-scroll switches, and whether
    /// animated iso pieces play.</summary>
    public void Settings(int playerSpeed, int opponentSpeed, int battleSpeed,
        bool battleAnim, bool stackSmoothScroll, bool smoothScroll, bool animatedIso)
        => _journal.Write("av_settings", new Dictionary<string, object?>
        {
            ["player_speed"] = playerSpeed, ["opponent_speed"] = opponentSpeed,
            ["battle_speed"] = battleSpeed, ["battle_anim"] = battleAnim,
            ["stack_smooth_scroll"] = stackSmoothScroll, ["smooth_scroll"] = smoothScroll,
            ["animated_iso"] = animatedIso,
        });

    /// <summary>A volume the user set, by kind.</summary>
    public void VolumeSet(string kind, int value)
        => _journal.Write("vol_set", new Dictionary<string, object?>
        {
            ["kind"] = kind, ["value"] = value,
        });

    /// <summary>A fullscreen movie action: frame count, rate (rounded to three places),
    /// frames shown and elapsed milliseconds.</summary>
    public void Video(string action, string name, long frames, double rate, long shown, long ms)
        => _journal.Write("video", new Dictionary<string, object?>
        {
            ["action"] = action, ["name"] = name, ["frames"] = frames,
            ["rate"] = Math.Round(rate, 3), ["shown"] = shown, ["ms"] = ms,
        });

    /// <summary>One map animation piece: its class, map coordinates where it has them,
    /// the art object, the time since the previous piece, the tick, the frames that
    /// tick held, and its group.</summary>
    public void MapAnim(string action, string cls, int? x, int? y, string obj,
        long ms, long ticks, int? frames = null, int group = 0)
        => _journal.Write("map_anim", new Dictionary<string, object?>
        {
            ["action"] = action, ["class"] = cls, ["x"] = x, ["y"] = y, ["obj"] = obj,
            ["ms"] = ms, ["ticks"] = ticks, ["frames"] = frames, ["group"] = group,
        });

    /// <summary>One battle animation step for a unit: its type, kind and frame count.</summary>
    public void BattleAnim(string unit, string type, string kind, int frames)
        => _journal.Write("bat_anim", new Dictionary<string, object?>
        {
            ["unit"] = unit, ["type"] = type, ["kind"] = kind, ["frames"] = frames,
        });

    /// <summary>
    /// A battle effect: its kind, the unit, the effect name and its frame count.
    /// </summary>
    public void BattleFx(string kind, string unit, string name, int frames)
        => _journal.Write("bat_fx", new Dictionary<string, object?>
        {
            ["kind"] = kind, ["unit"] = unit, ["name"] = name, ["frames"] = frames,
        });

    /// <summary>
    /// This uses the same "bat_text" kind as the overload below, but without the placement fields,
    /// so readers must accept lines with or without them.
    /// </summary>
    public void BattleText(string unit, string text)
        => _journal.Write("bat_text", new Dictionary<string, object?>
        {
            ["unit"] = unit, ["text"] = text,
        });

    /// <summary>Portrait-line place and size: the text's source, whether it persists,
    /// whether it is on, the big/small portrait switch, the portrait's pixel size,
    /// the line counts, and the text area's width.</summary>
    public void BattleText(string unit, string text, PortraitText place)
        => _journal.Write("bat_text", new Dictionary<string, object?>
        {
            ["unit"] = unit, ["text"] = text, ["src"] = place.Src, ["persist"] = place.Persist,
            ["on"] = place.On, ["big"] = place.Big,
            ["w"] = place.Width, ["h"] = place.Height,
            ["lines"] = place.Lines, ["lines_rule"] = place.RuleLines,
            ["text_w"] = place.TextWidth,
        });

    /// <summary>When a portrait text left the screen: how it ended and how long it was shown.</summary>
    public void BattleTextEnd(string unit, string how, long ms)
        => _journal.Write("bat_text_end", new Dictionary<string, object?>
        {
            ["unit"] = unit, ["state"] = -1, ["how"] = how, ["ms"] = ms,
        });

    /// <summary>The portrait flash in force: its state and colour, mode, source, whether it
    /// holds, whether it is on, the big/small portrait switch, and its ticks.</summary>
    public void BattleFlash(string unit, int state, string mode, string src, bool hold,
        bool on, bool? big, int ticks)
        => _journal.Write("bat_flash", new Dictionary<string, object?>
        {
            ["unit"] = unit, ["state"] = state, ["color"] = PortraitFlash.ColorOf(state),
            ["mode"] = mode, ["src"] = src, ["hold"] = hold, ["on"] = on, ["big"] = big,
            ["ticks"] = ticks,
        });

    /// <summary>A portrait flash ending: how it ended, how long it ran, and the state it
    /// leaves behind (<c>hold</c> is true when there is none).</summary>
    public void BattleFlashEnd(string unit, int state, string how, long ms, int? after)
        => _journal.Write("bat_flash_end", new Dictionary<string, object?>
        {
            ["unit"] = unit, ["state"] = state,
            ["how"] = how, ["ms"] = ms, ["after"] = after, ["hold"] = after == null,
        });

    /// <summary>Map marks: <c>map_sel</c> is written when the selected cell changes
    /// (<c>show</c>/<c>clear</c>); <c>map_path</c> when the commanded stack's move-flag run
    /// changes — <c>stack</c> the stack id, <c>len</c> the flags + 1, <c>flags</c> the flag count,
    /// <c>names</c> the run-collapsed names, <c>first</c>/<c>last</c> the end cells.</summary>
    public void MapMarks(IEnumerable<(string Kind, int X, int Y)> marks, string stack = null)
    {
        // A null marks argument throws before either shown-state field is touched.
        ArgumentNullException.ThrowIfNull(marks);
        // map_sel: written only when the selected cell changes.
        var all = marks.ToList();
        // With no SELECTED mark, FirstOrDefault returns a default tuple whose Kind is null; the
        // next line uses that null Kind to mean "nothing selected". Only the first SELECTED mark
        // counts.
        var sel = all.FirstOrDefault(m => m.Kind == "SELECTED");
        var selAt = sel.Kind == null ? null : ((int X, int Y)?)(sel.X, sel.Y);
        // Lifted equality on the nullable tuple treats null as equal to null. Because _selShown
        // starts null, a first call with no selection writes no "clear".
        if (selAt != _selShown)
        {
            _journal.Write("map_sel", new Dictionary<string, object?>
            {
                ["action"] = selAt == null ? "clear" : "show",
                ["x"] = selAt?.X, ["y"] = selAt?.Y, ["via"] = "port",
            });
            // This is stored only after the write, so the next call compares against what the
            // journal last showed.
            _selShown = selAt;
        }
        // map_path: likewise written only when the path summary changes.
        var moves = all.Where(m => m.Kind.StartsWith("MOVE", StringComparison.Ordinal)).ToList();
        // The change key joins the stack, the run summary and the two end cells. A change to a
        // middle cell that keeps the same names and ends produces no new line. A null stack is
        // formatted as empty.
        var path = moves.Count == 0 ? null : Invariant($"{stack}:{MapPathSummary(moves)}@{moves[0].X},{moves[0].Y}-{moves[^1].X},{moves[^1].Y}");
        // This early return comes after the map_sel block, so a selection change is still written
        // when the path is unchanged.
        if (path == _pathShown) return;
        // A clear is reached only when a path was shown before, since null against a null
        // _pathShown already returned.
        if (path == null) _journal.Write("map_path", new Dictionary<string, object?>
        {
            ["action"] = "clear", ["via"] = "port",
        });
        else _journal.Write("map_path", new Dictionary<string, object?>
        {
            ["action"] = "show", ["stack"] = stack, ["len"] = moves.Count + 1,
            ["flags"] = moves.Count,
            ["names"] = MapPathSummary(moves),
            ["first"] = new[] { moves[0].X, moves[0].Y },
            ["last"] = new[] { moves[^1].X, moves[^1].Y },
            ["via"] = "show",
        });
        // This is updated for both show and clear, so an identical path after a clear is written
        // again.
        _pathShown = path;
    }

    /// <summary>Consecutive same-named MOVE cells folded to `name*count` with one comma between
    /// groups, e.g. `one*2,two*10,three*3`.</summary>
    public static string MapPathSummary(IReadOnlyList<(string Kind, int X, int Y)> flags)
    {
        ArgumentNullException.ThrowIfNull(flags);
        var names = new List<string>();
        // The index jumps to the end of each run, so every run is visited once. An empty list
        // returns an empty string. For example, A, A, B gives "A*2,B*1"; a single cell still gets
        // "*1".
        for (var i = 0; i < flags.Count; i = runEnd(flags, i))
            names.Add(Invariant($"{flags[i].Kind}*{runEnd(flags, i) - i}"));
        return string.Join(",", names);

        // This returns the first index past the run starting at i. It is always at least i + 1
        // when i is in range, so the loop advances.
        static int runEnd(IReadOnlyList<(string Kind, int X, int Y)> flags, int i)
        {
            var end = i;
            while (end < flags.Count && flags[end].Kind == flags[i].Kind) end++;
            return end;
        }
    }

    /// <summary>
    /// This is change-detection state for map marks. It is per instance, so each AvTrace tracks its
    /// own last selection and path. Both start null.
    /// </summary>
    private (int X, int Y)? _selShown;
    private string _pathShown;

    /// <summary>
    /// A UI element being enabled or disabled on a screen. "child" is always written as -1.
    /// </summary>
    public void UiEnable(string screen, string element, bool on, string top, string topClass)
        => _journal.Write("ui_enable", new Dictionary<string, object?>
        {
            ["screen"] = screen, ["element"] = element, ["child"] = -1, ["on"] = on, ["top"] = top,
            ["top_class"] = topClass,
        });

    /// <summary>
    /// A UI click. "checked" is written as null when none is given. "hotkey" tells
    /// keyboard-triggered clicks apart.
    /// </summary>
    public void UiClick(string kind, string screen, string element, bool hotkey, bool? isChecked,
        string top, string topClass)
        => _journal.Write("ui_click", new Dictionary<string, object?>
        {
            ["kind"] = kind, ["screen"] = screen, ["element"] = element,
            ["hotkey"] = hotkey, ["checked"] = isChecked, ["top"] = top,
            ["top_class"] = topClass,
        });

    public void Cursor(string name, string top)
        => _journal.Write("cursor", new Dictionary<string, object?>
        {
            ["name"] = name, ["top"] = top,
        });

    public void Frames(long n, long ms, long maxMs, string top)
        => _journal.Write("frames", new Dictionary<string, object?>
        {
            ["n"] = n, ["ms"] = ms, ["max_ms"] = maxMs, ["top"] = top,
        });
}
