/*
 * Scripted battle checks drive the live session and print one "battle synth" line per check
 * through GD.Print; there are also helpers for ending a battle and for building one from
 * command-line arguments. Each async check waits on the caller's until predicate and acts through
 * TryTarget or session calls. It then yields one ProcessFrame at a time while _playing is set, so
 * counters are read only after playback stops. Logs such as State.Actions, DrainHeals, TouchLog
 * and DrainShown are snapshotted before acting, and only entries added after the snapshot are
 * counted.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using D2.Data.Gfx;
using D2.Data.Play;
using D2.Rules.Battle;
using D2.Rules.Magic;
using D2.Rules.Rng;

namespace D2.Godot;

/// <summary>Боёвка.</summary>
public partial class BattleScreen : Node
{
    /// <summary>Для отладки: сколько вспышек призванных уже показано из всех.</summary>
    private string SummonFlashes()
    {
        // Only flashes with the Summoned face count; a flash counts as shown when its unit is in
        // _seenSummoned, so three flashes with two seen units give "2/3".
        var flashes = _field!.FlashTimes.Where(f => f.Face == BattleFace.Summoned).ToList();
        int shown = flashes.Count(f => _seenSummoned.Contains(f.Unit));
        return $"{shown}/{flashes.Count}";
    }

    /// <summary>Завершить бой: начислить живым опыт за убитых и показать итог.</summary>
    void SynthEnd()
    {
        // The snapshot is taken before any experience is added and is later handed to PlayEnd.
        var before = BeforeEnd();
        // Kills are worked out from the state, the log, the book and _synthHp, with an empty
        // collection when _synthHp is null; each accumulated pair maps a unit id to the experience
        // to add.
        foreach (var gain in D2.Rules.Units.Experience.Accumulate(D2.Data.Play.BattleAftermath.Kills(_session!.State, _synthHp ?? new(), _session.Log, GameData.Book)))
        {
            var unit = _session.State.Unit(gain.Key);
            // A unit that is dead or not found gets no experience.
            if (unit is { Alive: true })
            {
                unit.Xp += gain.Value;
            }
        }
        _session.Sim.AfterBattle();
        // The per-unit function given to PlayEnd returns 0 for every unit.
        PlayEnd(before, _ => 0, ShowEnd);
    }

    /// <summary>
    /// Reads the SummonShows entry at index from, which must have exactly five colon-separated
    /// fields. When there is no entry or the count differs, only the number of entries past from is
    /// reported. The first field is compared with the placed unit's id, ignoring case.
    /// </summary>
    string SummonShowLine(int from, BattleUnit? placed)
    {
        var parts = SummonShows.Count > from ? SummonShows[from].Split(':') : Array.Empty<string>();
        if (parts.Length != 5)
        {
            return $"цель_призванный=0 показов={SummonShows.Count - from}";
        }
        bool onPlaced = placed != null && parts[0].Equals(placed.Id, StringComparison.OrdinalIgnoreCase);
        return $"цель_призванный={(onPlaced ? 1 : 0)} клетка={parts[1]} касание={parts[2]} пауза={parts[3]} встаёт_на={parts[4]}";
    }

    /// <summary>Снятие яда (А1): лекарь ходит по отравленному рыцарю; значки и подкраска панели до и после.</summary>
    async Task SynthCure(Func<Func<BattleUnit, bool>, Task<bool>> until, Func<string, BattleUnit> of)
    {
        // The knight is looked up before waiting, so the predicate can check that it is alive and
        // carries a poison dot.
        var knight = of("g000uu0019");
        // The check is skipped when until fails, the knight is missing or the session has no
        // current unit.
        if (!await until(c => c.Type.Id.Equals("g000uu0017", StringComparison.OrdinalIgnoreCase) && knight is { Alive: true } && knight.Dots.Any(d => d.Class == AttackClass.Poison))
            || knight is not { } || _session!.Current is not { } a)
        {
            GD.Print("battle synth A1 cure нет_хода");
            return;
        }
        // Icon textures are joined with '+'. The same call runs before and after the attack, so
        // the two strings can be compared directly.
        string IconsOf() => string.Join("+", D2.Data.Gfx.BattlePanel.Icons(knight, !knight.Type.SizeSmall, _field!.Marks, false, 0).Select(i => i.Texture));
        var before = IconsOf();
        var tintBefore = D2.Data.Gfx.BattlePanel.Tint(knight).Whole;
        _session.Attack(knight);
        var after = IconsOf();
        // Each poison flag is 1 when the icon string contains FIPOISON; an empty icon string after
        // the attack prints as "-".
        GD.Print($"battle synth A1 cure {a.Id}→{knight.Id} значки_до={before} значки_после={(after.Length > 0 ? after : "-")} " +
            $"яд_до={(before.Contains("FIPOISON", StringComparison.Ordinal) ? 1 : 0)} яд_после={(after.Contains("FIPOISON", StringComparison.Ordinal) ? 1 : 0)} " +
            $"подкраска_до={tintBefore} подкраска_после={D2.Data.Gfx.BattlePanel.Tint(knight).Whole} hp={knight.Hp}");
        Refresh();
    }

    /// <summary>Двойник и волк (А3): цели двойника, удары волка по врагу и превращение ударом по себе.</summary>
    async Task SynthDoppelWolf(Func<Func<BattleUnit, bool>, Task<bool>> until, Func<string, BattleUnit> of)
    {
        // Targets are split into own side and other side by comparing each target's Attacker flag
        // with the doppelganger's.
        if (await until(c => c.Attack.Class == AttackClass.Doppelganger) && _session!.Current is { } dop)
        {
            var t = _session.Targets();
            GD.Print($"battle synth A3 doppel целей={t.Count} своих={t.Count(c => c.Attacker == dop.Attacker)} " +
                $"чужих={t.Count(c => c.Attacker != dop.Attacker)} меток_всех={_field!.FieldMarks}");
        }
        else
        {
            GD.Print("battle synth A3 doppel нет_хода");
        }
        var wolf = of("g000uu0164");
        if (wolf != null && await until(c => c == wolf))
        {
            var targets = _session!.Targets();
            var enemy = targets.FirstOrDefault(t => t.Attacker != wolf.Attacker);
            // The action count is taken before targeting, so only the wolf's actions from this
            // turn are counted.
            int from = _session.State.Actions.Count;
            if (enemy != null)
            {
                TryTarget(enemy);
            }
            // Yields one frame at a time until playback ends, so the actions have been recorded
            // before they are read.
            while (_playing)
            {
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            }
            var notes = _session.State.Actions.Skip(from).Where(a => a.Unit == wolf.Id).ToList();
            // Notes are grouped by target and attack, and the largest group gives the most hits on
            // one target. Two notes with the same pair give 2, and no notes give 0 through
            // DefaultIfEmpty.
            int perTarget = notes.GroupBy(a => (a.Target, a.Attack)).Select(g => g.Count()).DefaultIfEmpty(0).Max();
            GD.Print($"battle synth A3 wolf себя_в_целях={(targets.Contains(wolf) ? 1 : 0)} по_врагу целей={notes.Count} " +
                $"классы={string.Join(",", notes.Select(a => a.Class).Distinct())} ударов_на_цель={perTarget} превращён={(wolf.TransformedSelf ? 1 : 0)}");
            // The self-strike is tried only on the wolf's next turn and only when the wolf is in
            // its own target list.
            if (await until(c => c == wolf) && _session.Targets().Contains(wolf))
            {
                TryTarget(wolf);
                while (_playing)
                {
                    await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                }
                GD.Print($"battle synth A3 wolf self превращён={(wolf.TransformedSelf ? 1 : 0)} тип={wolf.Type.Id}");
            }
            else
            {
                GD.Print("battle synth A3 wolf self нет_хода");
            }
        }
        else
        {
            GD.Print("battle synth A3 wolf нет_хода");
        }
    }

    /// <summary>Высасывание жизни (А2): вампир с половиной здоровья бьёт врага; лечение себе считают по журналу.</summary>
    async Task SynthDrain(Func<Func<BattleUnit, bool>, Task<bool>> until)
    {
        if (!await until(c => c.Attack.Class == AttackClass.Drain)
            || _session!.Current is not { } vampire
            || _session.Targets().FirstOrDefault(t => t.Attacker != vampire.Attacker) is not { } enemy)
        {
            GD.Print("battle synth A2 drain нет_хода");
            return;
        }
        // HP is set to half the maximum, but never below 1, leaving room for the drain heal. For
        // example, HpMax 75 gives 37 and HpMax 1 gives 1.
        vampire.Hp = Math.Max(1, vampire.HpMax / 2);
        var hp = vampire.Hp;
        // Both counters are snapshotted, so the printed touches and heal entries belong to this
        // strike only.
        var shown = DrainShown;
        var from = _session.State.DrainHeals.Count;
        TryTarget(enemy);
        while (_playing)
        {
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        }
        var heals = _session.State.DrainHeals.Skip(from).Where(h => h.Unit == vampire.Id).ToList();
        // Only heal entries whose target is the vampire itself are summed as self-healing.
        GD.Print($"battle synth A2 drain {vampire.Id} касаний={DrainShown - shown} себе={heals.Where(h => h.Target == vampire.Id).Sum(h => h.Amount)} " +
            $"hp_до={hp} hp_после={vampire.Hp} записей={heals.Count}");
    }

    /// <summary>Дриада (А4): касание раненого союзника, записи касаний и значки оберегов в панели.</summary>
    async Task SynthDryad(Func<Func<BattleUnit, bool>, Task<bool>> until, Func<string, BattleUnit> of)
    {
        // The ally is the first offered target that is not the dryad itself.
        if (!await until(c => c.Type.Id.Equals("g000uu8033", StringComparison.OrdinalIgnoreCase))
            || _session!.Current is not { } dryad
            || _session.Targets().FirstOrDefault(t => t != dryad) is not { } ally)
        {
            GD.Print("battle synth A4 dryad нет_хода");
            return;
        }
        // Makes sure at least 30 HP is missing. With HpMax 100, Hp 90 becomes 70, while Hp 50
        // stays 50.
        ally.Hp = Math.Min(ally.Hp, ally.HpMax - 30);
        int from = TouchLog.Count;
        TryTarget(ally);
        while (_playing)
        {
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        }
        // TouchLog entries have the form "id:rest"; this keeps the dryad's entries and drops the
        // id prefix.
        var touches = TouchLog.Skip(from)
            .Where(t => t.StartsWith(dryad.Id + ":", StringComparison.OrdinalIgnoreCase))
            .Select(t => t.Substring(dryad.Id.Length + 1));
        GD.Print("battle synth A4 dryad касания=" + string.Join(",", touches));
        // Panels are refreshed first, so PanelIconsShown reflects the ward that was just applied.
        RefreshPanels();
        var icons = string.Join("+", _field!.PanelIconsShown
            .Where(s => s.StartsWith(ally.Id + ":", StringComparison.OrdinalIgnoreCase))
            .Select(s => s.Substring(ally.Id.Length + 1)));
        GD.Print($"battle synth A4 ward {ally.Id} оберегов={ally.Wards.Count} значки_панели={(icons.Length > 0 ? icons : "-")}");
    }

    /// <summary>Предметы (I2): метки при перетаскивании над живым и над павшим, оживление броском на портрет павшего.</summary>
    async Task SynthItems(Func<Func<BattleUnit, bool>, Task<bool>> until, Func<Task> settle)
    {
        int heal = -1;
        int revive = -1;
        // The predicate looks up both potion slots each time it runs, and the last lookup is the
        // one used below. Both slots must be found (0 or more).
        if (!await until(c =>
                {
                    heal = ItemSlot(ItemCategory.PotionHeal);
                    revive = ItemSlot(ItemCategory.PotionRevive);
                    return heal >= 0 && revive >= 0;
                })
            || _session!.Current == null)
        {
            GD.Print("battle synth I2 items нет_хода");
            return;
        }
        // Each potion uses the first target the session offers for it.
        var living = _session.ItemTargets(heal)[0];
        var fallen = _session.ItemTargets(revive)[0];
        StartItemDrag(heal);
        DragOver(Centre(living));
        // Hover marks are read after each drag-over. The drag is then cancelled, so nothing is
        // applied.
        int underLiving = _field!.HoverMarks;
        DragOver(Centre(fallen));
        int underBones = _field.HoverMarks;
        CancelItemDrag();
        // Павший пишется поверх поля, отпустить — на его портрет, и применить должны именно его.
        var face = _scene!.PanelFace(fallen, fallen.Type.SizeSmall ? 70 : 150);
        // Picks the centre of the portrait rectangle: X 10 with width 70 gives 45.
        var at = new Vector2(face.X + face.Width / 2f, face.Y + face.Height / 2f);
        // The unit found at that point is checked later by reference against the fallen unit.
        var picked = UnitAt(at, true);
        StartItemDrag(revive);
        DropItem(picked);
        // Waits for settle before reading Alive and Hp.
        await settle();
        GD.Print($"battle synth I2 items метка_под_живым={underLiving} метка_под_костями={underBones} " +
            $"портрет_павшего={(ReferenceEquals(picked, fallen) ? 1 : 0)} применён={(fallen.Alive ? 1 : 0)} hp={fallen.Hp}");
    }

    /// <summary>Порядок показа (А1о): ходы до трёх тиков, затем сверка тиков с концом их действий.</summary>
    async Task SynthOrder()
    {
        // The loop stops after 80 passes, at three recorded ticks or when the battle finishes,
        // whichever comes first.
        int guard = 0;
        while (!_session!.Finished && guard++ < 80 && TickOrder.Count < 3)
        {
            while (_playing)
            {
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            }
            if (_session.Finished)
            {
                break;
            }
            // On the player's turn, a poison attacker strikes the first enemy target. Any other
            // unit defends and play continues with 200.
            if (_session.WaitsPlayer && _session.Current is { } unit)
            {
                if (unit.Attack.Class == AttackClass.Poison && _session.Targets().FirstOrDefault(t => t.Attacker != unit.Attacker) is { } target)
                {
                    TryTarget(target);
                }
                else
                {
                    BeforeAction();
                    _session.Defend();
                    Continue(200);
                }
            }
            else
            {
                Continue(200);
            }
            // Yields a frame on each pass so the session can move on before the next check.
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        }
        while (_playing)
        {
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        }
        // A tick is early when it was shown more than 1.0 before the end of the action it follows.
        int early = TickOrder.Count(t => t.At < ActionEnd(t.Action) - 1.0);
        foreach (var t in TickOrder)
        {
            // Invariant formatting keeps the number format independent of culture, and ":0" rounds
            // to whole numbers.
            GD.Print(FormattableString.Invariant($"battle synth A1o tick #{t.Index} после_действия#{t.Action} показ={t.At:0} конец_действия={ActionEnd(t.Action):0}"));
        }
        GD.Print($"battle synth A1o order действий={_actionNo} тиков={TickOrder.Count} раньше_конца_действия={early}");
        GD.Print(SecondAttackFaces());
    }

    /// <summary>
    /// Measures gaps between strike faces (Hit, Shielded or Missed) that follow each other for one
    /// unit among target flashes. Gaps under 100 count as merged, and gaps of at least
    /// NoteSeconds×800 count as separate. With NoteSeconds 1.5, 50 is merged, 1300 is separate and
    /// 500 counts as neither.
    /// </summary>
    string SecondAttackFaces()
    {
        int gaps = 0;
        int merged = 0;
        var flashes = _field!.FlashTimes.Where(f => f.Src == "target").ToList();
        for (int i = 1; i < flashes.Count; i++)
        {
            if (flashes[i].Face is not (BattleFace.Hit or BattleFace.Shielded or BattleFace.Missed))
            {
                continue;
            }
            // This searches backwards from i - 1 for the nearest earlier flash of the same unit.
            // Only a strike face that directly follows that unit's previous strike face is measured.
            int prev = flashes.FindLastIndex(i - 1, f => f.Unit == flashes[i].Unit);
            if (prev < 0 || flashes[prev].Face is not (BattleFace.Hit or BattleFace.Shielded or BattleFace.Missed))
            {
                continue;
            }
            double gap = flashes[i].At - flashes[prev].At;
            if (gap < 100)
            {
                merged++;
            }
            else if (gap >= _field.NoteSeconds * 800)
            {
                gaps++;
            }
        }
        return $"battle synth A1o second вторая_отдельно={gaps} разом={merged}";
    }

    /// <summary>Флаг отступления (А5): значки отступающего на поле и в панели.</summary>
    async Task SynthFlag(Func<Task> settle)
    {
        // The first defender on the field is flagged as retreating only for the duration of this
        // check.
        var victim = _session!.State.Units.First(u => !u.Attacker && u.OnField);
        victim.Retreating = true;
        Refresh();
        await settle();
        // SpotShown is set only while the panels are refreshed and the icon counts are read, and
        // the flag and retreat state are cleared afterwards.
        _scene!.SpotShown = true;
        RefreshPanels();
        GD.Print($"battle synth A5 flag {victim.Id} значков_на_поле={_field!.FieldIcons} значков_в_панели={_field.PanelIcons}");
        _scene.SpotShown = false;
        victim.Retreating = false;
        Refresh();
    }

    /// <summary>Бой из сценария: <c>--stacks</c> «нападающий,защитник» собирает бой по стопкам карты, <c>--squad</c> заменяет нападающих; без <c>--stacks</c> — null.</summary>
    static BattleState? FromScenario(string[] args)
    {
        string? stacks = MapSource.Arg(args, "--stacks");
        if (stacks != null)
        {
            // The value must split into exactly two parts, attacker and defender; anything else
            // throws.
            var parts = stacks.Split(',');
            if (parts.Length != 2)
            {
                throw new FormatException($"--stacks: нужно «нападающий,защитник», есть «{stacks}»");
            }
            var map = MapSource.Load(args).State;
            var book = GameData.Book;
            var battle = MapBattle.Build(map, parts[0], parts[1], book, 1, 0, false);
            // A random source seeded with 1 is set only when Build left none.
            battle.ProcessRand ??= new CrtRand(1u);
            // Состав нападающих задаётся заново «--squad»: каждый боец «КОД@УРОВЕНЬ:КЛЕТКА».
            string? squad = MapSource.Arg(args, "--squad");
            if (squad != null)
            {
                // All attackers are removed once --squad is given, even if it lists no units.
                battle.Units.RemoveAll(u => u.Attacker);
                int number = 0;
                foreach (var spec in squad.Split(',', StringSplitOptions.RemoveEmptyEntries))
                {
                    // A spec such as "ABC@3:2" splits into main ["ABC@3", "2"] and head ["ABC",
                    // "3"], giving level 3, code "ABC" (uppercased) and cell 2.
                    var main = spec.Split(':');
                    var head = main[0].Split('@');
                    int level = head.Length > 1 ? int.Parse(head[1], System.Globalization.CultureInfo.InvariantCulture) : 0;
                    var code = head[0].ToUpperInvariant();
                    // A missing or zero level falls back to the book's level for the code, or 1
                    // when the code is unknown.
                    if (level == 0)
                    {
                        level = book.Rules.Units.TryGetValue(code, out var u) ? u.Level : 1;
                    }
                    // Ids are numbered in two hex digits (CHECK00, CHECK01, ...), and each unit
                    // starts with 10000 HP.
                    var unit = new D2.Rules.Map.MapUnit { Id = $"CHECK{number++:X2}", TypeId = code, Level = level, Hp = 10000 };
                    battle.Units.Add(MapBattle.Unit(unit, int.Parse(main[1], System.Globalization.CultureInfo.InvariantCulture), book.Rules, true));
                }
            }
            return battle;
        }
        return null;
    }
}
