/*
 * Reads the save files that a session manifest lists next to a journal and turns each one into a
 * snapshot of units, stacks, forts, sides, players and squads. It then binds each snapshot to a
 * journal save event by file write time and turn. Load runs once per journal path through a cached
 * Lazy: it parses the saves in parallel, splits the journal into sessions, and gathers stack
 * moves, movement charges, day starts, spell casts, expiries and skill or item edits into one
 * MoveLog. At narrows the result to the session open at a given seq. The per-unit queries look
 * only at snapshots whose turn is within one of the asked turn, and they give null or false when
 * those snapshots disagree.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.Json;
using Kaitai;
using D2.Data.Corpus;
using Scenario = D2.Data.Sg.SgFile;
using static Kaitai.Sg;
using D2.Rules.Battle;
using D2.Rules.Magic;
using D2.Rules.Map;

namespace D2.Data.Battle;

/// <summary>
/// Состояние партии в ходах, для которых есть сейв, и журнал движений, по которому его уточняют.
/// </summary>
public sealed class SaveSnapshots
{
    /// <summary>
    /// Returned when the manifest declares no saves or none of them exists on disk; with no
    /// snapshots, TryChain succeeds with an empty chain and the window queries find nothing.
    /// </summary>
    public static readonly SaveSnapshots None = new([]);

    /// <summary>
    /// Ref maps this id to an empty string, so empty slots drop out of group members and out of
    /// owner, leader and item lookups.
    /// </summary>
    const string EmptyId = "G000000000";
    /// <summary>
    /// Keys ignore case; because the Lazy is stored, concurrent Of calls for one path share a
    /// single Load, even if GetOrAdd builds a spare Lazy under a race.
    /// </summary>
    static readonly ConcurrentDictionary<string, Lazy<SaveSnapshots>> Cache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// These event kinds are passed to JournalCache.Read in ReadEdits.
    /// </summary>
    static readonly string[] EditKinds = ["skill_pick", "item_equip", "item_unequip"];
    /// <summary>
    /// Snapshots stay in load or bind order; the unbound ones keep Session and Seq at -1.
    /// </summary>
    readonly IReadOnlyList<Snapshot> _snapshots;
    /// <summary>
    /// Seq начал сессий по журналу.
    /// </summary>
    readonly IReadOnlyList<long> _sessionStarts;
    /// <summary>
    /// Движения, траты хода, начала дней, заклинания, их истечения и правки из журнала.
    /// </summary>
    MoveLog _moves = new([], [], []);

    /// <summary>
    /// A null sessionStarts becomes an empty list, and At then returns the instance unchanged.
    /// </summary>
    SaveSnapshots(IReadOnlyList<Snapshot> snapshots, IReadOnlyList<long>? sessionStarts = null)
    {
        _snapshots = snapshots;
        _sessionStarts = sessionStarts ?? [];
    }

    /// <summary>
    /// Только сейвы и заклинания той сессии, что открыта к <paramref name="seq"/>; сейвы без
    /// сессии остаются.
    /// </summary>
    public SaveSnapshots At(long seq)
    {
        // Without session starts no snapshot carries a session, so there is nothing to filter.
        if (_sessionStarts.Count == 0)
        {
            return this;
        }

        // Finds the last session whose start is at or below seq, or -1 before the first start. For
        // example, starts [10, 50] give session 0 for seq 40 and session 1 for seq 50.
        int session = -1;
        for (int i = 0; i < _sessionStarts.Count && _sessionStarts[i] <= seq; i++)
        {
            session = i;
        }

        // Unbound snapshots (Session -1) survive every session filter.
        List<Snapshot> snap = [.. _snapshots.Where(x => x.Session < 0 || x.Session == session)];
        // Only the casts are narrowed to the session; moves, charges, days, expiries and edits
        // stay whole.
        MoveLog log = _moves with { Casts = [.. _moves.Casts.Where(c => c.Session == session)] };
        // The new instance has no session starts, so calling At on it again returns it as it is.
        // An empty filter gives an Orphan instance with no moves at all.
        return snap.Count == 0
            ? new([]) { Orphan = true }
            : new(snap) { _moves = log };
    }

    /// <summary>
    /// У сессии нет ни одного сейва.
    /// </summary>
    public bool Orphan { get; private init; }

    public int Count => _snapshots.Count;

    /// <summary>
    /// Сейвы, привязанные к событиям журнала, по порядку seq.
    /// </summary>
    public IReadOnlyList<(string Path, int Turn, long Seq)> BoundSaves()
    {
        // Unbound snapshots (Seq -1) are left out, so only saves matched to a journal save event
        // appear.
        List<(string, int, long)> all = [];
        all.AddRange(_snapshots.Where(x => x.Seq >= 0).OrderBy(x => x.Seq).Select(x => (x.SavePath, x.Turn, x.Seq)));
        return [.. all];
    }

    /// <summary>
    /// Снимки ходов по манифесту, закэшированные по пути журнала.
    /// </summary>
    public static SaveSnapshots Of(string journalPath)
    {
        // The factory runs Load only when the Lazy value is first read, and it runs outside
        // GetOrAdd.
        var loaded = Cache.GetOrAdd(journalPath, p => new Lazy<SaveSnapshots>(() => Load(p)));
        try { return loaded.Value; }
        catch
        {
            // Lazy запоминает исключение — без удаления из кэша следующий вызов бросил бы его же.
            Cache.TryRemove(new KeyValuePair<string, Lazy<SaveSnapshots>>(journalPath, loaded));
            throw;
        }
    }

    /// <summary>
    /// Checks only that some save declared in the manifest exists beside the journal, without
    /// reading any save or the journal itself; a missing or malformed manifest gives false.
    /// </summary>
    public static bool HasSaves(string journalPath) =>
        DeclaredSaves(Path.Combine(Path.GetDirectoryName(journalPath) ?? ".", "manifest.json"),
            Path.GetFileName(journalPath), out _).Any(name =>
            File.Exists(Path.Combine(Path.GetDirectoryName(journalPath) ?? ".", name)));

    /// <summary>
    /// Цепочка модификаторов юнита по сейвам ходов <paramref name="turn"/>±1 без отслеживаемых
    /// заклинаний. Сейвов нет — проверки нет, и <paramref name="ids"/> пуст. Расхождение между
    /// сейвами разводится уровнем журнала или переходом между сейвами вокруг
    /// <paramref name="battleSeq"/>; к найденной цепочке добавляются живые заклинания.
    /// </summary>
    public bool TryChain(
        int turn, string unitId, long? journalLevel, IReadOnlySet<string> levelGranted,
        out IReadOnlyList<string> ids, out string reason, long battleSeq = -1, MapEffectTables? spells = null)
    {
        // Both outputs are set first, so every early return leaves them defined.
        ids = [];
        reason = "";
        // An Orphan or None instance ends here with success.
        if (_snapshots.Count == 0)
        {
            return true;
        }

        // Casts are tracked only when both a battle seq and effect tables are given, and only
        // casts whose target set holds this unit matter.
        List<TrackedCast> casts = battleSeq >= 0 && spells != null
            ? [.. TrackedCasts(spells).Where(c => c.Units.Contains(unitId))]
            : [];
        // Holds the casts still live at the battle itself. Their modifiers are added after the
        // chain is settled, because the saves' chains are compared with the cast modifiers taken
        // out.
        List<string> tracked = [.. casts.Where(c => c.Live(battleSeq)).Select(c => c.ModifierId)];
        List<SavedUnit> seen = [];
        // Each window save's copy of the unit has the casts live at that save's seq stripped off.
        // A save that lacks a live cast's modifier fails the whole check, with WithoutSpells'
        // reason.
        foreach ((long seq, SavedUnit unit) in InWindowAt(turn, unitId))
        {
            if (WithoutSpells(unit, seq, casts, out reason) is not SavedUnit bare)
            {
                return false;
            }

            seen.Add(bare);
        }

        // The saves' own agreement is tried first; only when it fails are the saves before and
        // after the battle weighed against the journal edits between them.
        if (!OwnChain(seen, journalLevel, levelGranted, out ids)
            && !BracketChain(unitId, battleSeq, casts, levelGranted, out ids))
        {
            // The message lists the modifier count of each stripped save in window order,
            // separated by slashes.
            reason = $"цепочка модификаторов юнита {unitId} менялась внутри окна ходов {turn - 1}…{turn + 1} "
                + $"({string.Join(" / ", seen.Select(u => u.Modifiers.Count))} шт.), и уровнем журнала это не разводится";
            return false;
        }

        // For example, a settled chain [a, b] and a live cast modifier c give [a, b, c].
        ids = [.. ids, .. tracked];
        return true;
    }

    /// <summary>
    /// Цепочка по сейвам до и после <paramref name="battleSeq"/>: правки навыков и предметов
    /// между ними говорят, какой из двух сейвов описывает момент боя.
    /// </summary>
    private bool BracketChain(
        string unitId, long battleSeq, IReadOnlyList<TrackedCast> casts,
        IReadOnlySet<string> levelGranted, out IReadOnlyList<string> ids)
    {
        ids = [];
        // Without a battle seq there is nothing to bracket.
        if (battleSeq < 0)
        {
            return false;
        }

        // Only snapshots bound to a journal save carry a seq to compare with the battle.
        List<Snapshot> mine = [.. _snapshots.Where(x => x.Seq >= 0)];
        // Takes the nearest bound save strictly before the battle and the nearest strictly after
        // it; a save at exactly battleSeq falls in neither.
        Snapshot? before = mine
            .Where(x => x.Seq < battleSeq)
            .MaxBy(x => x.Seq);
        Snapshot? after = mine
            .Where(x => x.Seq > battleSeq)
            .MinBy(x => x.Seq);
        SavedUnit? winBefore = UnitIn(before);
        SavedUnit? winAfter = UnitIn(after);
        // If neither side has the unit, there is nothing to choose from.
        if (winBefore == null && winAfter == null)
        {
            return false;
        }

        // Equal sets on both sides settle the chain whatever the order, and the earlier save's
        // order is kept.
        if (winBefore != null && winAfter != null
            && winBefore.Modifiers.ToHashSet(StringComparer.OrdinalIgnoreCase)
                .SetEquals(winAfter.Modifiers))
        {
            ids = winBefore.Modifiers;
            return true;
        }

        // Collects the stacks that hold the unit in either save. Item edits carry only a stack, so
        // they are matched through this set.
        HashSet<string> stacks = new[] { before, after }
            .OfType<Snapshot>()
            .SelectMany(x => x.Squads
                .Where(q => q.Units.Contains(unitId, StringComparer.OrdinalIgnoreCase))
                .Select(q => q.Id))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A missing side stretches the edit window up to the battle seq itself.
        long from = before?.Seq ?? battleSeq;
        long to = after?.Seq ?? battleSeq;
        // Holds the symmetric difference of the two chains, or null when one side is missing.
        List<string>? changed = winBefore == null || winAfter == null
            ? null
            : [.. winBefore.Modifiers.Except(winAfter.Modifiers, StringComparer.OrdinalIgnoreCase),
                .. winAfter.Modifiers.Except(winBefore.Modifiers, StringComparer.OrdinalIgnoreCase)];
        // Changed modifiers in the level set point to skill picks, and the others point to item
        // changes; with a side missing, both kinds count. For example, changes [s1, i1] where only
        // s1 is level-granted turn on both flags.
        bool skills = changed == null
            || levelGranted == null
            || changed.Any(levelGranted.Contains);
        bool items = changed == null
            || levelGranted == null
            || changed.Any(m => !levelGranted.Contains(m));
        // Keeps the edits strictly between the two saves: skill picks whose leader is this unit,
        // or item edits (empty leader) on a stack that holds it.
        List<(long Seq, string Stack, string Leader)> edits = [.. _moves.Edits.Where(e =>
            e.Seq > from
            && e.Seq < to
            && (skills && SameId(e.Leader, unitId)
                || items
                    && e.Leader.Length == 0
                    && stacks.Contains(e.Stack)))];
        // battleSkill is set by any kept edit before the battle, and battleItem by any kept edit
        // after it, whatever the edit's kind.
        bool battleSkill = edits.Any(e => e.Seq < battleSeq);
        bool battleItem = edits.Any(e => e.Seq > battleSeq);
        // The earlier save holds when nothing changed between it and the battle, and either there
        // is no later save or something changed after the battle. For example, saves at 100 and
        // 200, a battle at 150 and one edit at 180 select the earlier chain.
        if (winBefore != null && !battleSkill && (winAfter == null || battleItem))
        {
            ids = winBefore.Modifiers;
            return true;
        }

        // The mirror case: the later save holds when nothing changed after the battle, and either
        // there is no earlier save or something changed before it.
        if (winAfter != null && !battleItem && (winBefore == null || battleSkill))
        {
            ids = winAfter.Modifiers;
            return true;
        }

        // Edits on both sides of the battle, or no edits while both saves differ, leave the choice
        // open.
        return false;

        // Looks the unit up in a snapshot and strips the casts live at its seq; a failed strip
        // gives null, just like an absent unit.
        SavedUnit? UnitIn(Snapshot? x) =>
            x != null && x.Units.TryGetValue(unitId, out SavedUnit? u)
                ? WithoutSpells(u, x.Seq, casts, out _)
                : null;
    }

    /// <summary>Цепочка, общая для всех сейвов окна, или для тех из них, чей уровень совпал с
    /// уровнем журнала, когда остальные отличаются лишь модификаторами за уровень.</summary>
    static bool OwnChain(
        IReadOnlyList<SavedUnit> seen, long? journalLevel, IReadOnlySet<string> levelGranted,
        out IReadOnlyList<string> ids)
    {
        // When no window save holds the unit, this gives success with an empty chain.
        ids = [];
        if (seen.Count == 0)
        {
            return true;
        }

        if (Same(seen, out ids))
        {
            return true;
        }

        // This fallback applies only when the chains differ just by level-granted modifiers. It
        // keeps the saves whose level equals the journal level, and those saves must then agree.
        if (levelGranted != null && journalLevel != null && DifferOnlyBy(seen, levelGranted))
        {
            List<SavedUnit> atLevel = [.. seen.Where(u => u.Level == journalLevel)];
            if (atLevel.Count > 0 && Same(atLevel, out ids))
            {
                return true;
            }
        }

        // Keeps the failure output empty on this path too.
        ids = [];
        return false;
    }

    /// <summary>
    /// Order matters: each chain must equal the first one element by element, ignoring case. The
    /// caller must pass at least one save.
    /// </summary>
    static bool Same(IReadOnlyList<SavedUnit> seen, out IReadOnlyList<string> ids)
    {
        ids = seen[0].Modifiers;
        for (int i = 1; i < seen.Count; i++)
        {
            if (!ids.SequenceEqual(seen[i].Modifiers, StringComparer.OrdinalIgnoreCase))
            {
                ids = [];
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Intersects all the chains, and every modifier outside that intersection must be
    /// level-granted. For example, [a, b, L1] and [a, b] give common {a, b}, which passes when L1
    /// is in levelGranted.
    /// </summary>
    static bool DifferOnlyBy(IReadOnlyList<SavedUnit> seen, IReadOnlySet<string> levelGranted)
    {
        var common = seen.Select(u => u.Modifiers.AsEnumerable())
            .Aggregate((a, b) => a.Intersect(b, StringComparer.OrdinalIgnoreCase))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (SavedUnit u in seen)
        {
            if (u.Modifiers.Any(m => !common.Contains(m) && !levelGranted.Contains(m)))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Takes the level from the first window save that holds the unit, in snapshot order, without
    /// checking that the other saves agree.
    /// </summary>
    public int? LevelIn(int turn, string unitId)
    {
        List<SavedUnit> seen = InWindow(turn, unitId);
        return seen.Count != 0 ? seen[0].Level : null;
    }

    /// <summary>
    /// Two saves that name different forts make the result null.
    /// </summary>
    public SavedFort? FortOf(int turn, string unitId)
    {
        SavedFort? fort = null;
        foreach (Snapshot snap in _snapshots)
        {
            if (snap.Turn < turn - 1 || snap.Turn > turn + 1)
            {
                continue;
            }

            if (!snap.Forts.TryGetValue(unitId, out SavedFort? f))
            {
                // A save that has the unit but not inside a fort contradicts any fort, so the
                // answer is null at once.
                if (snap.Units.ContainsKey(unitId))
                {
                    return null;
                }

                continue;
            }

            if (fort != null && fort != f)
            {
                return null;
            }

            fort = f;
        }

        return fort;
    }

    /// <summary>
    /// Сторона <paramref name="unitId"/> по сейвам ходов <paramref name="turn"/>±1; null, когда
    /// юнита в них нет или сейвы расходятся.
    /// </summary>
    public SavedSide? SideOf(int turn, string unitId)
    {
        SavedSide? side = null;
        foreach (Snapshot snap in _snapshots)
        {
            // Saves without the unit are skipped, unlike in FortOf, so only a disagreement gives
            // null.
            if (snap.Turn < turn - 1 || snap.Turn > turn + 1 || !snap.Sides.TryGetValue(unitId, out SavedSide? s))
            {
                continue;
            }

            if (side != null && side != s)
            {
                return null;
            }

            side = s;
        }

        return side;
    }
    /// <summary>
    /// The nearest turn wins, and between two equally near turns the earlier one wins. For example,
    /// for turn 5 with saves at turns 4 and 6, the turn 4 entry is taken.
    /// </summary>
    public SavedStack? StackOf(int turn, string stackId) =>
        _snapshots.Where(s => Math.Abs(s.Turn - turn) <= 1 && s.Stacks.ContainsKey(stackId))
            .OrderBy(s => Math.Abs(s.Turn - turn))
            .ThenBy(s => s.Turn)
            .Select(s => s.Stacks[stackId])
            .FirstOrDefault();

    /// <summary>
    /// Bound saves (Session &gt;= 0) are preferred whenever any exist; the answer is null unless
    /// they give exactly one distinct difficulty and human pair.
    /// </summary>
    public SavedSide? PlayerSide(int turn, string playerId)
    {
        List<Snapshot> ends = [.. _snapshots.Where(s => Math.Abs(s.Turn - turn) <= 1 && s.Players.ContainsKey(playerId))];
        List<Snapshot> own = [.. ends.Where(s => s.Session >= 0)];
        List<SavedSide> distinct = [.. (own.Count > 0 ? own : ends)
            .Select(s => new SavedSide(s.Difficulty, s.Players[playerId].Human))
            .Distinct()];
        return distinct.Count == 1 ? distinct[0] : null;
    }

    /// <summary>
    /// Стек, которого нет ни в одном сейве окна хода: заготовка по единственной записи игрока
    /// <paramref name="playerId"/> в этих сейвах.
    /// </summary>
    public SavedStack? FreshStackOf(int turn, string stackId, string playerId)
    {
        // A stack that some window save knows is not fresh.
        if (StackOf(turn, stackId) != null)
        {
            return null;
        }

        // Distinct player entries across the window; a differing human flag or race means there is
        // no single template.
        List<(bool Human, string Race)> ends =
        [
            .. _snapshots
                .Where(s => Math.Abs(s.Turn - turn) <= 1 && s.Players.ContainsKey(playerId))
                .Select(s => s.Players[playerId])
                .Distinct(),
        ];
        if (ends.Count != 1)
        {
            return null;
        }

        (bool human, string race) = ends[0];
        // The order is 2 when the race id ends with that suffix and 1 otherwise. The rest is no
        // order target, AI order 1, zero movement, and the player's human flag and race.
        return new(race.EndsWith("RR0004", StringComparison.OrdinalIgnoreCase) ? 2 : 1, "", 1, 0, human, race);
    }

    /// <summary>
    /// Очки хода атакующего стека к <paramref name="battleSeq"/>: последняя трата после атаки,
    /// иначе остаток после атаки от первого хода нового дня, иначе остаток последнего хода.
    /// </summary>
    public int? AttackerMovement(string stackId, string player, long tid, long battleSeq)
    {
        // Finds the seq of the player's last income event before the battle, which marks the day
        // start. Days is sorted, so the loop can stop at the battle.
        long day = long.MaxValue;
        foreach ((long seq, string p) in _moves.Days)
        {
            if (seq >= battleSeq)
            {
                break;
            }

            if (SameId(p, player))
            {
                day = seq;
            }
        }

        // The value -1 makes every earlier move count as after the day start.
        if (day == long.MaxValue)
        {
            day = -1;
        }

        // The loop keeps this stack's last move on this tid before the battle as the attack, with
        // start set to its move_left. It sets last to the first such move after the day start.
        long attack = -1;
        int start = 0;
        int? last = null;
        foreach ((long seq, long t, string stack, int move) in _moves.Moves)
        {
            if (seq >= battleSeq)
            {
                break;
            }

            if (t != tid || !SameId(stack, stackId))
            {
                continue;
            }

            attack = seq;
            start = move;
            if (seq > day)
            {
                last ??= move;
            }
        }

        // With no move of the stack on that tid before the battle, the points are unknown.
        if (attack < 0)
        {
            return null;
        }

        // The latest charge for the stack after the attack move and before the battle wins
        // outright.
        int? upkeep = null;
        foreach ((long seq, string stack, int move) in _moves.Charges)
        {
            if (seq >= battleSeq)
            {
                break;
            }

            if (seq > attack && SameId(stack, stackId))
            {
                upkeep = move;
            }
        }

        if (upkeep != null)
        {
            return upkeep;
        }

        // Otherwise Movement.AfterAttack is given the first move of the day and the attack move's
        // remainder. With no move after the day start, that remainder is returned as it is.
        return last != null ? Movement.AfterAttack(last.Value, start) : start;
    }

    /// <summary>
    /// Gives only the units, in snapshot order.
    /// </summary>
    List<SavedUnit> InWindow(int turn, string unitId) =>
        [.. InWindowAt(turn, unitId).Select(x => x.Unit)];

    /// <summary>
    /// Seq is -1 for unbound saves, and WithoutSpells leaves those units untouched.
    /// </summary>
    List<(long Seq, SavedUnit Unit)> InWindowAt(int turn, string unitId)
    {
        List<(long Seq, SavedUnit Unit)> found = new(3);
        foreach (Snapshot snap in _snapshots)
        {
            if (snap.Turn >= turn - 1 && snap.Turn <= turn + 1 && snap.Units.TryGetValue(unitId, out SavedUnit? unit))
            {
                found.Add((snap.Seq, unit));
            }
        }

        return found;
    }

    /// <summary>
    /// True when a cast at that seq resolved to a modifier and a target set.
    /// </summary>
    public bool Tracks(long castSeq, MapEffectTables tables) =>
        TrackedCasts(tables).Any(c => c.Seq == castSeq);

    const int WholeMapArea = 999;

    /// <summary>
    /// Makes one tracked cast for each cast line whose effect resolves. The cast ends at the first
    /// expiry event of the same player after it, or never ends. For example, a cast at 40 with that
    /// player's expiries at 30 and 70 ends at 70.
    /// </summary>
    List<TrackedCast> TrackedCasts(MapEffectTables tables)
    {
        List<TrackedCast> found = [];
        foreach (CastLine cast in _moves.Casts)
        {
            (string Modifier, IReadOnlySet<string> Units)? effect = Effect(cast, tables);
            if (effect == null)
            {
                continue;
            }

            long expire = _moves.Expires
                .Where(e => e.Seq > cast.Seq && SameId(e.Player, cast.Player))
                .Select(e => e.Seq)
                .DefaultIfEmpty(long.MaxValue)
                .First();
            found.Add(new(cast.Seq, expire, effect.Value.Modifier, effect.Value.Units));
        }

        return found;
    }

    (string Modifier, IReadOnlySet<string> Units)? Effect(CastLine cast, MapEffectTables tables)
    {
        // Cast lines with a target come from potion_use. They count only for potions that have a
        // modifier, and they apply to that one unit.
        if (cast.Target.Length > 0)
        {
            return tables.Items.TryGetValue(cast.Origin, out Item? item)
                && item.IsPotion
                && item.PotionModifierId.Length > 0
                    ? (item.PotionModifierId, new HashSet<string>([cast.Target], StringComparer.OrdinalIgnoreCase))
                    : null;
        }

        // Spells that are unknown or have no modifier are not tracked.
        if (!tables.Spells.TryGetValue(cast.Origin, out Spell? spell) || spell.ModifierId.Length == 0)
        {
            return null;
        }

        // Spells whose targets cannot be found from a save are dropped.
        HashSet<string>? targets = Targets(cast, spell);
        return targets == null ? null : (spell.ModifierId, targets);
    }

    HashSet<string>? Targets(CastLine cast, Spell spell)
    {
        // Takes membership from the latest bound save of the same session before the cast; without
        // one, the cast is not tracked.
        Snapshot? snapshot = _snapshots.Where(s => s.Seq >= 0 && s.Seq < cast.Seq && s.Session == cast.Session).MaxBy(s => s.Seq);
        if (snapshot == null)
        {
            return null;
        }

        // Area 1 is the squads on the caster's tile, WholeMapArea is every squad of the caster;
        // no other area can claim membership from a save.
        IEnumerable<Squad>? areaSquads = spell.Area switch
        {
            1 => snapshot.Squads.Where(q => q.X == cast.X && q.Y == cast.Y),
            WholeMapArea => snapshot.Squads.Where(q => SameId(q.Owner, cast.Player)),
            _ => null,
        };
        return areaSquads == null
            ? null
            : areaSquads.SelectMany(q => q.Units).ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Removes one matching modifier for each live cast, so two live casts of the same modifier
    /// remove two copies. Unbound saves (seq &lt; 0) are returned unchanged.
    /// </summary>
    static SavedUnit? WithoutSpells(SavedUnit unit, long seq, IReadOnlyList<TrackedCast> casts, out string reason)
    {
        reason = "";
        if (seq < 0 || casts.Count == 0)
        {
            return unit;
        }

        List<string> modifiers = [.. unit.Modifiers];
        foreach (TrackedCast cast in casts.Where(c => c.Live(seq)))
        {
            int index = modifiers.FindIndex(m => SameId(m, cast.ModifierId));
            // The save should already hold a live cast's modifier; when it does not, the cast's
            // targets were judged wrongly for this save.
            if (index < 0)
            {
                reason = $"в сохранении seq {seq} у цели заклинания seq {cast.Seq} нет модификатора {cast.ModifierId} — "
                    + "правило целей не сошлось с сохранением";
                return null;
            }

            modifiers.RemoveAt(index);
        }

        return unit with { Modifiers = modifiers };
    }
    /// <summary>spell_cast, potion_use и spell_expire из строки журнала; false — строка не про
    /// заклинания.</summary>
    static bool SpellLine(string line, IReadOnlyList<long> sessionStarts, MoveLog log)
    {
        // Substring checks skip JSON parsing for other lines, testing cast, then potion, then
        // expiry.
        bool cast = line.Contains("\"ev\":\"spell_cast\"", StringComparison.Ordinal);
        bool potion = !cast && line.Contains("\"ev\":\"potion_use\"", StringComparison.Ordinal);
        if (!cast && !potion && !line.Contains("\"ev\":\"spell_expire\"", StringComparison.Ordinal))
        {
            return false;
        }

        using JsonDocument doc = JsonDocument.Parse(line);
        JsonElement root = doc.RootElement;
        long seq = root.GetProperty("seq").GetInt64();
        string player = root.GetProperty("player").GetString() ?? "";
        // An expiry needs only its seq and player.
        if (!cast && !potion)
        {
            log.Expires.Add((seq, player));
            return true;
        }

        // Failed or unreported casts are still consumed, so Moves does not scan them again.
        if (!root.TryGetProperty("ret", out JsonElement ret) || !ret.GetBoolean())
        {
            return true;
        }

        // Uses the same session lookup as At: the last start at or below seq, or -1.
        int session = -1;
        for (int i = 0; i < sessionStarts.Count && sessionStarts[i] <= seq; i++)
        {
            session = i;
        }

        if (cast)
        {
            log.Casts.Add(new(
                seq,
                player,
                root.GetProperty("spell").GetString() ?? "",
                root.GetProperty("x").GetInt32(),
                root.GetProperty("y").GetInt32(),
                session));
        }
        else if (!root.GetProperty("in_battle").GetBoolean()
            && root.GetProperty("item_type").GetString() is string origin)
        {
            log.Casts.Add(new(
                seq,
                player,
                origin,
                0,
                0,
                session,
                root.GetProperty("target").GetString() ?? ""));
        }

        return true;
    }

    /// <summary>
    /// Движения стеков, траты хода, начала дней игроков, заклинания и правки из одного журнала,
    /// упорядоченные по seq.
    /// </summary>
    static MoveLog Moves(string journalPath, IReadOnlyList<long>? sessionStarts = null)
    {
        MoveLog log = new([], [], []);
        foreach (string line in File.ReadLines(journalPath))
        {
            // Spell lines are read only when sessions are known, so a Load without started_at
            // collects no casts or expiries.
            if (sessionStarts != null && SpellLine(line, sessionStarts, log))
            {
                continue;
            }

            // Income events mark the start of a player's day.
            bool move = line.Contains("\"ev\":\"stack_move\"", StringComparison.Ordinal);
            bool charge = !move && line.Contains("\"ev\":\"ap_apply\"", StringComparison.Ordinal);
            if (!move && !charge && !line.Contains("\"ev\":\"income\"", StringComparison.Ordinal))
            {
                continue;
            }

            using JsonDocument doc = JsonDocument.Parse(line);
            JsonElement root = doc.RootElement;
            long seq = root.GetProperty("seq").GetInt64();
            if (move)
            {
                log.Moves.Add((
                    seq,
                    root.GetProperty("tid").GetInt64(),
                    root.GetProperty("stack").GetString() ?? "",
                    root.GetProperty("move_left").GetInt32()));
                continue;
            }

            if (charge)
            {
                log.Charges.Add((
                    seq,
                    root.GetProperty("stack").GetString() ?? "",
                    root.GetProperty("move_after").GetInt32()));
                continue;
            }

            log.Days.Add((seq, root.GetProperty("player").GetString() ?? ""));
        }

        // AttackerMovement and TrackedCasts rely on seq order: they stop at the battle seq and
        // take the first later expiry.
        log.Moves.Sort((a, b) => a.Seq.CompareTo(b.Seq));
        log.Charges.Sort((a, b) => a.Seq.CompareTo(b.Seq));
        log.Days.Sort((a, b) => a.Seq.CompareTo(b.Seq));
        log.Casts.Sort((a, b) => a.Seq.CompareTo(b.Seq));
        log.Expires.Sort((a, b) => a.Seq.CompareTo(b.Seq));
        // Edits come from JournalCache rather than from this line scan.
        ReadEdits(journalPath, log);
        log.Edits.Sort((a, b) => a.Seq.CompareTo(b.Seq));
        return log;
    }

    /// <summary>Правки лидера (skill_pick) и предметов стека (item_equip/item_unequip).</summary>
    static void ReadEdits(string journalPath, MoveLog log)
    {
        foreach (CorpusEvent ev in JournalCache.Read(journalPath, EditKinds))
        {
            switch (ev)
            {
                // Skill picks and item edits that were not both applied and successful are
                // skipped; the two labels share one continue.
                case SkillPickEvent when ev is not SkillPickEvent { Apply: true, Ret: true }:
                case ItemEquipEvent when ev is not ItemEquipEvent { Apply: true, Ret: true }:
                    continue;
                // A skill pick records its leader, and an item edit records an empty leader, which
                // is how BracketChain tells them apart. Entries with no stack are dropped.
                case SkillPickEvent p when p.Stack.Length > 0 && p.Leader.Length > 0:
                    log.Edits.Add((p.Seq, p.Stack, p.Leader));
                    break;
                case ItemEquipEvent i when i.Stack.Length > 0:
                    log.Edits.Add((i.Seq, i.Stack, ""));
                    break;
            }
        }
    }

    /// <summary>
    /// Reads seq and tid from the fixed line prefix without a JSON parse. For example,
    /// {"seq":12,"tid":3,... gives (12, 3); any other layout gives null.
    /// </summary>
    static (long Seq, long Tid)? Head(string line)
    {
        if (!line.StartsWith("{\"seq\":", StringComparison.Ordinal))
        {
            return null;
        }

        int comma = line.IndexOf(",\"tid\":", "{\"seq\":".Length, StringComparison.Ordinal);
        if (comma < 0)
        {
            return null;
        }

        int end = line.IndexOf(',', comma + ",\"tid\":".Length);
        if (end < 0)
        {
            return null;
        }

        return long.TryParse(line.AsSpan("{\"seq\":".Length, comma - "{\"seq\":".Length), out long seq)
            && long.TryParse(line.AsSpan(comma + ",\"tid\":".Length, end - comma - ",\"tid\":".Length), out long tid)
                ? (seq, tid)
                : null;
    }

    /// <summary>
    /// Привязка файлов сейвов к событиям save журнала по времени записи и ходу; непривязанный
    /// сейв остается без сессии и seq.
    /// </summary>
    static List<Snapshot> BindToSaves(List<(string Path, Snapshot Snap)> files, List<SaveLine> saves, DateTimeOffset startedAt)
    {
        // Each save event binds at most one file.
        HashSet<long> used = [];
        List<Snapshot> bound = new(files.Count);
        // Files are handled in write-time order.
        foreach ((string path, Snapshot snap) in files.OrderBy(f => File.GetLastWriteTimeUtc(f.Path)))
        {
            // mt is the file's write time in milliseconds since the session start. The match is
            // the highest unused seq whose t is at most mt + 500.
            double mt = (new DateTimeOffset(File.GetLastWriteTimeUtc(path)) - startedAt).TotalMilliseconds;
            SaveLine? save = saves.Where(x => x.T <= mt + 500 && !used.Contains(x.Seq)).MaxBy(x => x.Seq);
            // A turn mismatch leaves the file unbound instead of trying an earlier event.
            if (save == null || save.Turn != snap.Turn)
            {
                bound.Add(snap);
                continue;
            }

            used.Add(save.Seq);
            bound.Add(snap with { Session = save.Session, Seq = save.Seq });
        }

        return KeepOrder(bound);
    }

    /// <summary>
    /// Внутри одной сессии и хода seq раздаются сейвам по возрастанию в порядке записи файлов.
    /// </summary>
    static List<Snapshot> KeepOrder(List<Snapshot> bound)
    {
        // Within each session and turn, the bound seqs are sorted and handed back in list order,
        // which is write order. For example, two files bound to 90 then 80 end with 80 then 90.
        List<Snapshot> result = [.. bound];
        foreach (IGrouping<(int Session, int Turn), (Snapshot Snap, int Index)> turn in bound
            .Select((s, i) => (Snap: s, Index: i))
            .Where(x => x.Snap.Seq >= 0)
            .GroupBy(x => (x.Snap.Session, x.Snap.Turn)))
        {
            List<long> seqs = [.. turn.Select(x => x.Snap.Seq).Order()];
            int next = 0;
            foreach ((Snapshot snap, int index) in turn)
            {
                result[index] = snap with { Seq = seqs[next++] };
            }
        }

        return result;
    }

    static SaveSnapshots Load(string journalPath)
    {
        string dir = Path.GetDirectoryName(journalPath) ?? ".";
        IReadOnlyList<string> declared = DeclaredSaves(
            Path.Combine(dir, "manifest.json"), Path.GetFileName(journalPath), out DateTimeOffset? startedAt);
        if (declared.Count == 0)
        {
            return None;
        }

        // Declared names that are missing on disk are dropped without notice.
        List<string> paths = [.. declared.Select(name => Path.Combine(dir, name)).Where(File.Exists)];
        Snapshot[] snaps = new Snapshot[paths.Count];
        try
        {
            // Each save is parsed into its own slot, so paths and snaps stay aligned by index.
            Parallel.For(0, paths.Count, i =>
            {
                snaps[i] = ReadSave(paths[i]);
            });
        }
        catch (AggregateException e) when (e.InnerExceptions.Count == 1)
        {
            // A single failure is rethrown with its own type and stack trace; several failures
            // leave as the AggregateException.
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerExceptions[0]).Throw();
        }

        List<(string Path, Snapshot Snap)> files = [.. paths.Zip(snaps, (path, snap) => (path, snap))];
        if (files.Count == 0)
        {
            return None;
        }

        // Without a journal, the snapshots stay unbound and no moves are read.
        if (!File.Exists(journalPath))
        {
            return new(files.Select(f => f.Snap).ToList());
        }

        // Without a start time, files cannot be matched to save events; moves are still read, but
        // casts and expiries are not.
        if (!startedAt.HasValue)
        {
            return new(files.Select(f => f.Snap).ToList())
            {
                _moves = Moves(journalPath),
            };
        }

        var (sessionStarts, saves) = Sessions(journalPath);
        List<Snapshot> bound = BindToSaves(files, saves, startedAt.Value);
        // Session starts are kept only when some file bound, and only then can At filter.
        return new(bound, bound.Any(x => x.Session >= 0) ? sessionStarts : null)
        {
            _moves = Moves(journalPath, sessionStarts),
        };
    }

    /// <summary>
    /// Seq начал сессий журнала и удачные нетемповые события save с их сессией.
    /// </summary>
    static (List<long> Starts, List<SaveLine> Saves) Sessions(string journalPath)
    {
        List<long> starts = [];
        List<SaveLine> all = [];
        // Each line for which loads.Opens returns true records its seq as a session start.
        var loads = new JournalLoads();
        foreach (string line in File.ReadLines(journalPath))
        {
            (long Seq, long Tid)? head = Head(line);
            if (head == null)
            {
                continue;
            }

            if (loads.Opens(head.Value.Tid, line))
            {
                starts.Add(head.Value.Seq);
            }

            // Save events before the first session start are ignored; the session index is
            // starts.Count - 1.
            if (starts.Count == 0 || !line.Contains("\"ev\":\"save\"", StringComparison.Ordinal))
            {
                continue;
            }

            using JsonDocument doc = JsonDocument.Parse(line);
            JsonElement root = doc.RootElement;
            // Only successful, non-temporary saves can bind a file.
            if (!root.TryGetProperty("ok", out JsonElement ok) || !ok.GetBoolean())
            {
                continue;
            }

            if (root.TryGetProperty("temp", out JsonElement temp) && temp.GetBoolean())
            {
                continue;
            }

            all.Add(new(head.Value.Seq, root.GetProperty("t").GetInt64(), root.GetProperty("turn").GetInt64(), starts.Count - 1));
        }

        return (starts, all);
    }

    /// <summary>Имена сейвов, объявленных в манифесте для журнала, и время старта его сессии.</summary>
    static IReadOnlyList<string> DeclaredSaves(string manifest, string journalName, out DateTimeOffset? startedAt)
    {
        // Returns on the first manifest entry whose file matches the journal name. startedAt stays
        // null when it is absent or unparsable, and malformed JSON gives no saves.
        startedAt = null;
        if (!File.Exists(manifest))
        {
            return [];
        }

        try
        {
            using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(manifest));
            if (doc.RootElement.ValueKind != JsonValueKind.Array)
            {
                return [];
            }

            foreach (JsonElement session in doc.RootElement.EnumerateArray())
            {
                if (!session.TryGetProperty("file", out JsonElement file) || !string.Equals(file.GetString(), journalName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (session.TryGetProperty("started_at", out JsonElement when) && when.ValueKind == JsonValueKind.String
                    && DateTimeOffset.TryParse(when.GetString(), CultureInfo.InvariantCulture, out DateTimeOffset stamp))
                {
                    startedAt = stamp;
                }

                return session.TryGetProperty("saves", out JsonElement saves) && saves.ValueKind == JsonValueKind.Array
                    ? [.. saves.EnumerateArray().Select(NameOf).Where(s => s.Length > 0)]
                    : [];
            }
        }
        catch (JsonException)
        {
        }

        return [];
    }
    /// <summary>Имя файла сейва: строка или объект с полем file.</summary>
    static string NameOf(JsonElement save) => save.ValueKind switch
    {
        JsonValueKind.String => save.GetString() ?? "",
        JsonValueKind.Object when save.TryGetProperty("file", out JsonElement f) => f.GetString() ?? "",
        _ => "",
    };

    /// <summary>
    /// Снимок одного файла сейва: ход, юниты, стеки, города, стороны, игроки и отряды.
    /// </summary>
    static Snapshot ReadSave(string path)
    {
        // Collects the payload of every object in the scenario file; Single throws unless there is
        // exactly one ScenarioInfo.
        List<KaitaiStruct> data = [..Scenario.Open(path).Raw.Objects.Select(o => o.Data)];
        ScenarioInfo info = data.OfType<ScenarioInfo>().Single();
        int turn = (int)info.CurTurn.Value;
        var units = new Dictionary<string, SavedUnit>(StringComparer.OrdinalIgnoreCase);
        foreach (MidUnit unit in data.OfType<MidUnit>())
        {
            // A repeated unit id keeps its last entry.
            units[unit.UnitId.String] = new(
                unit.Type.String, (int)unit.Level.Value, [.. unit.Modifiers.Select(m => m.String)]);
        }

        // Unlike the other maps built here, ToDictionary throws on a repeated player id.
        var owners = data.OfType<MidPlayer>().ToDictionary(
            p => p.PlayerId.String, p => (p.IsHuman.Value != 0, p.RaceId.String),
            StringComparer.OrdinalIgnoreCase);
        List<Squad> squads = [.. data.OfType<MidStack>().Select(s => new Squad(
            Ref(s.Owner.String),
            (int)s.Position.X.Value,
            (int)s.Position.Y.Value,
            Members(s.Group)) { Id = s.StackId.String })];
        return new(
            turn,
            units,
            StacksOf(data),
            FortsOf(data),
            SidesOf(data, (int)info.Diffgame.Value),
            owners) { Squads = squads, Difficulty = (int)info.Diffgame.Value, SavePath = path };
    }

    /// <summary>
    /// Сторона групп и их юнитов по владельцу стека, столицы или деревни; руины — всегда сторона
    /// ИИ. Владелец, которого нет среди игроков, стороны не дает.
    /// </summary>
    static Dictionary<string, SavedSide> SidesOf(IReadOnlyList<KaitaiStruct> data, int difficulty)
    {
        var human = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        foreach (MidPlayer p in data.OfType<MidPlayer>())
        {
            human[p.PlayerId.String] = p.IsHuman.Value != 0;
        }

        var sides = new Dictionary<string, SavedSide>(StringComparer.OrdinalIgnoreCase);
        // Ref turns the empty id into an empty string before the lookup, and an owner missing from
        // the players gives no side.
        void Owned(string groupId, Group group, string owner)
        {
            if (!human.TryGetValue(Ref(owner), out bool isHuman))
            {
                return;
            }

            SavedSide side = new(difficulty, isHuman);
            sides[groupId] = side;
            foreach (string member in Members(group))
            {
                sides[member] = side;
            }
        }
        // Order is stacks, capitals, villages, then ruins; a later write for the same id
        // overwrites, so ruin groups end up non-human.
        foreach (MidStack s in data.OfType<MidStack>())
        {
            Owned(s.StackId.String, s.Group, s.Owner.String);
        }
        foreach (Capital c in data.OfType<Capital>())
        {
            Owned(c.City.CityId.String, c.City.Group, c.City.Owner.String);
        }
        foreach (MidVillage v in data.OfType<MidVillage>())
        {
            Owned(v.City.CityId.String, v.City.Group, v.City.Owner.String);
        }
        foreach (MidRuin r in data.OfType<MidRuin>())
        {
            SavedSide bandit = new(difficulty, false);
            sides[r.RuinId.String] = bandit;
            foreach (string member in Members(r.Group))
            {
                sides[member] = bandit;
            }
        }

        return sides;
    }

    static Dictionary<string, SavedStack> StacksOf(IReadOnlyList<KaitaiStruct> data)
    {
        Dictionary<string, MidPlayer> owners = new(StringComparer.OrdinalIgnoreCase);
        foreach (MidPlayer p in data.OfType<MidPlayer>())
        {
            owners[p.PlayerId.String] = p;
        }

        Dictionary<string, string> itemTypes = new(StringComparer.OrdinalIgnoreCase);
        foreach (MidItem item in data.OfType<MidItem>())
        {
            itemTypes[item.ItemId.String] = item.ItemType.String;
        }

        Dictionary<string, SavedStack> stacks = new(StringComparer.OrdinalIgnoreCase);
        foreach (MidStack s in data.OfType<MidStack>())
        {
            // A missing owner gives a non-human stack with an empty race.
            MidPlayer? owner = owners.GetValueOrDefault(Ref(s.Owner.String));
            stacks[s.StackId.String] = new(
                (int)s.Order.Value,
                Ref(s.OrderTarg.String),
                (int)s.Aiorder.Value,
                (int)s.Move.Value,
                owner is { IsHuman.Value: not 0 },
                owner?.RaceId.String ?? "")
            {
                // Battle items are mapped to their item types; an unknown or empty item id gives
                // an empty string.
                LeaderId = Ref(s.LeaderId.String),
                BattleItems =
                [
                    ItemTypeOf(s.Battle1.String),
                    ItemTypeOf(s.Battle2.String),
                ],
            };
        }

        return stacks;

        string ItemTypeOf(string itemId) =>
            itemTypes.GetValueOrDefault(Ref(itemId), "");
    }

    static Dictionary<string, SavedFort> FortsOf(IReadOnlyList<KaitaiStruct> data)
    {
        Dictionary<string, string> races = new(StringComparer.OrdinalIgnoreCase);
        foreach (MidPlayer p in data.OfType<MidPlayer>())
        {
            races[p.PlayerId.String] = p.RaceId.String;
        }

        Dictionary<string, IReadOnlyList<string>> squads = new(StringComparer.OrdinalIgnoreCase);
        foreach (MidStack s in data.OfType<MidStack>())
        {
            squads[s.StackId.String] = Members(s.Group);
        }

        Dictionary<string, SavedFort> forts = new(StringComparer.OrdinalIgnoreCase);
        foreach (Capital c in data.OfType<Capital>())
        {
            // Capitals are written with true, -1 and no reference; villages get false, their size
            // and the ProtectB reference.
            Fill(forts, c.City, squads, new(true, -1, "", RaceOf(races, c.City)));
        }

        foreach (MidVillage v in data.OfType<MidVillage>())
        {
            Fill(forts, v.City, squads, new(false, (int)v.Size.Value, Ref(v.ProtectB.String), RaceOf(races, v.City)));
        }

        return forts;
    }

    /// <summary>
    /// A unit in several forts keeps the last one written, and villages are filled after capitals.
    /// </summary>
    static void Fill(Dictionary<string, SavedFort> forts, City city, IReadOnlyDictionary<string, IReadOnlyList<string>> squads, SavedFort fort)
    {
        foreach (string unit in Members(city.Group))
        {
            forts[unit] = fort;
        }

        // Стек, стоящий в городе, относится к тому же городу.
        string squad = Ref(city.Stack.String);
        if (!string.IsNullOrEmpty(squad) && squads.TryGetValue(squad, out var members))
        {
            foreach (string unit in members)
            {
                forts[unit] = fort;
            }
        }
    }

    static string RaceOf(IReadOnlyDictionary<string, string> races, City city) =>
        races.TryGetValue(Ref(city.Owner.String), out string? race) ? race : "";

    /// <summary>Юниты группы без пустых ссылок.</summary>
    static IReadOnlyList<string> Members(Group group) =>
        [.. group.Units.Select(u => u.String).Where(u => Ref(u).Length > 0)];

    /// <summary>Пустой идентификатор сейва — пустая строка.</summary>
    static string Ref(string id) =>
        id.Equals(EmptyId, StringComparison.OrdinalIgnoreCase) ? "" : id;

    static bool SameId(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Session and Seq stay -1 until BindToSaves matches the file to a journal save; Squads supply
    /// spell targets and the stacks used in BracketChain.
    /// </summary>
    sealed record Snapshot(
        int Turn,
        IReadOnlyDictionary<string, SavedUnit> Units,
        IReadOnlyDictionary<string, SavedStack> Stacks,
        IReadOnlyDictionary<string, SavedFort> Forts,
        IReadOnlyDictionary<string, SavedSide> Sides,
        IReadOnlyDictionary<string, (bool Human, string Race)> Players)
    {
        public int Session { get; init; } = -1;
        public long Seq { get; init; } = -1;
        public int Difficulty { get; init; }
        public string SavePath { get; init; } = "";
        public IReadOnlyList<Squad> Squads { get; init; } = [];
    }

    /// <summary>
    /// The lists are mutable and filled in place by Moves, SpellLine and ReadEdits; At copies the
    /// record and replaces only Casts.
    /// </summary>
    sealed record MoveLog(
        List<(long Seq, long Tid, string Stack, int Move)> Moves,
        List<(long Seq, string Stack, int Move)> Charges,
        List<(long Seq, string Player)> Days)
    {
        public List<CastLine> Casts { get; init; } = [];
        public List<(long Seq, string Player)> Expires { get; init; } = [];
        public List<(long Seq, string Stack, string Leader)> Edits { get; init; } = [];
    }

    /// <summary>
    /// T and Turn are the save event's t and turn; Session indexes the session start list.
    /// </summary>
    sealed record SaveLine(long Seq, long T, long Turn, int Session);
    sealed record Squad(string Owner, int X, int Y, IReadOnlyList<string> Units) { public string Id { get; init; } = ""; }
    sealed record CastLine(long Seq, string Player, string Origin, int X, int Y, int Session, string Target = "");
    /// <summary>
    /// Live is an open interval: a save taken at the cast's own seq or at its expiry seq does not
    /// include the cast.
    /// </summary>
    sealed record TrackedCast(long Seq, long Expire, string ModifierId, IReadOnlySet<string> Units)
    {
        public bool Live(long seq) => Seq < seq && seq < Expire;
    }
}
