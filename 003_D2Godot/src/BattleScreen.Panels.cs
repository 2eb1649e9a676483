/*
 * Keeps the battle screen's panels, focus, pointer hover, scaling and target marks in step with
 * the battle session. It also loads the starting battle and builds unit-type lookups from the rule
 * tables, and runs check routines that drive the session and print what they measured. Pointer
 * input flows through hover, focus, the spot test and the target cursor, and each of these redraws
 * panels only when something changed. Refresh rebuilds the whole field: turn panel, backgrounds,
 * active unit, focus, marks, units and panels. RefreshPanels redoes only focus, backgrounds and
 * panels. All of them share _session, _field, _scene, _panel, _focus, _itemDrag and _turnOf.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Godot;
using D2.Data;
using D2.Data.Battle;
using D2.Data.Corpus;
using D2.Data.Dbf;
using D2.Data.Gfx;
using D2.Data.Magic;
using D2.Data.Play;
using D2.Data.Ui;
using D2.Data.Ui.Windows;
using D2.Rules.Battle;
using D2.Rules.Magic;
using D2.Rules.Units;

namespace D2.Godot
{
/// <summary>Диалог боя DLG_BATTLE_A: строки игры, фон боя и юниты из DATA. Правила боя у нас свои.</summary>
public partial class BattleScreen : Node
{
    /// <summary>
    /// True only when the dialog can close and MapBattle offers a paperdoll for the current state
    /// and for whether the player owns the attacking stack; PanelBackgrounds uses it to hide or
    /// show BTN_PAPERDOLL.
    /// </summary>
    public bool PaperdollShown => CanClose && MapBattle.PaperdollOffered(_session!.State, OwnsAttackerStack);

    /// <summary>Рост за бой у юнитов на поле.</summary>
    private List<string> XpNotes()
    {
        var lines = new List<string>();
        // Ids of units with a LevelUp note, compared case-insensitively; a unit in this set gets
        // the boosted face and no experience note, because the loop continues before computing a
        // gain.
        var raised = _session!.State.Notes
            .Where(n => n.Kind == BattleNoteKind.LevelUp)
            .Select(n => n.UnitId)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var u in _session.State.Units)
        {
            if (!u.OnField)
            {
                continue;
            }
            if (raised.Contains(u.Id))
            {
                _field!.FixFace(u, BattleFace.Boosted);
                _field.Flash(_scene!, u, new BattleFlash(BattleFace.Boosted, false), true, "target");
                lines.Add(FormattableString.Invariant($"{u.Id}:рост"));
                continue;
            }
            // Gain is measured against the _xpBefore snapshot, and an id missing from it counts as
            // 0: Xp 120 with a snapshot of 100 gives gain 20 and the line "id+20"; zero or
            // negative gain adds nothing.
            int gain = u.Xp - _xpBefore.GetValueOrDefault(u.Id);
            if (gain <= 0)
            {
                continue;
            }
            // The text row's %GAIN% placeholder is replaced with the invariant-culture number, so
            // the note reads the same in any locale.
            _field!.Note(_scene!, u, Text("X008TA0005").Replace("%GAIN%",
                gain.ToString(CultureInfo.InvariantCulture)), true, "xp", true);
            _field.FixFace(u, BattleFace.Experience);
            lines.Add(FormattableString.Invariant($"{u.Id}+{gain}"));
        }
        return lines;
    }

    /// <summary>Фокус поля и имя юнита в фокусе.</summary>
    private void FocusFace()
    {
        _field!.Focus = _focus;
        // With no focused unit the name is cleared to an empty string rather than kept from the
        // previous focus.
        _field.FocusName = _focus is { } f ? NameOf(f) : "";
    }

    /// <summary>Фокус переходит на юнит под указателем, пока бой не проигрывается или ждёт игрока.</summary>
    private void FocusAt(Vector2 at)
    {
        // Pointing at empty ground keeps the old focus, since UnitAt must return a unit; panels
        // are rebuilt only when the unit under the pointer differs from the current focus.
        if ((!_playing || _session!.WaitsPlayer) && UnitAt(at) is { } looked && looked != _focus)
        {
            _focus = looked;
            RefreshPanels();
        }
    }

    /// <summary>Строка раскладки поля: зеркало, сдвиг, фон, стороны панелей, пятно, рамки и лица.</summary>
    public string LayoutLine()
    {
        // Maps the panel side to "L" or "R", or "-" when PanelLeft has no answer for that side.
        string Side(bool attacker) => _scene!.PanelLeft(attacker) is { } left ? left ? "L" : "R" : "-";
        var l = _scene!.Layout;
        return $"зеркало={(l.Mirrored ? 1 : 0)} сдвиг={l.Shift} фон={l.BackgroundX} " +
            $"панель_нап={Side(true)} панель_защ={Side(false)} spot={(_scene.SpotShown ? 1 : 0)} " +
            $"рамки={string.Join(",", _field!.PanelFrames)} лица={_field.BigFaces.Replace(' ', ',')}";
    }

    /// <summary>Шаг ввода панели боя без отрисовки.</summary>
    public bool Step(string input) => _panel!.Step(input, out _);

    /// <summary>Наводка указателя в поле: подсветка, фокус, пятно и курсор цели обновляются сразу.</summary>
    public void Pointer(Vector2 at)
    {
        // Hover highlight goes first, then focus, then the spot test, then the cursor, so each
        // later step sees the updated hover state.
        _field!.Hover(UnitAt(at));
        FocusAt(at);
        Spot(at);
        TargetCursor(at);
    }

    /// <summary>Лежит ли точка в зоне попадания какой-либо клетки.</summary>
    private bool AnySlotAt(Vector2 at)
    {
        // Tests both sides with six slots each; the rectangle is half-open, so with zone X=100 and
        // Width=50 the point X=150 is already outside.
        foreach (bool side in new[] { true, false })
        {
            for (int s = 0; s < 6; s++)
            {
                var zone = _scene!.HitSlot(side, s, true, false);
                if (at.X >= zone.X && at.Y >= zone.Y &&
                    at.X < zone.X + zone.Width && at.Y < zone.Y + zone.Height)
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>Пятно IMG_PUNITGROUP_SPOT показано, пока указатель в его прямоугольнике.</summary>
    private void Spot(Vector2 at)
    {
        // First throws if the screen has no IMG_PUNITGROUP_SPOT element; the same half-open test
        // as the slot zones decides whether the pointer is inside.
        var spot = _panel!.State.Screen.Elements.First(e => e.Id == "IMG_PUNITGROUP_SPOT").Rect;
        bool shown = at.X >= spot.X && at.Y >= spot.Y &&
                     at.X < spot.X + spot.Width && at.Y < spot.Y + spot.Height;
        // Panels are rebuilt only when visibility flips, not on every pointer move inside the
        // rectangle.
        if (shown != _scene!.SpotShown)
        {
            _scene.SpotShown = shown;
            RefreshPanels();
        }
    }

    /// <summary>IMG_*UNITGROUPBG: фон стороны виден, если на ней показана панель; флажки и кнопки — по состоянию боя.</summary>
    private void PanelBackgrounds()
    {
        // A background is shown when either side's shown panel sits on it; a null PanelLeft
        // matches neither == true nor == false, so that panel lights no background.
        bool left = _scene!.PanelShown(true) && _scene.PanelLeft(true) == true ||
                    _scene.PanelShown(false) && _scene.PanelLeft(false) == true;
        bool right = _scene.PanelShown(true) && _scene.PanelLeft(true) == false ||
                     _scene.PanelShown(false) && _scene.PanelLeft(false) == false;
        _panel!.State.SetHidden("IMG_LUNITGROUPBG", !left);
        _panel.State.SetHidden("IMG_RUNITGROUPBG", !right);
        // The right-units toggle is checked when the main panel shows the player's own side.
        _panel.State.SetChecked("TOG_RIGHTUNITS", _scene.MainShowsAttackers == PlayerIsAttacker);
        _panel.State.SetChecked("TOG_AUTOBATTLE", _session!.AutoOf(AutoSide));
        _panel.State.SetHidden("BTN_CLOSE", !CanClose);
        _panel.State.SetHidden("BTN_PAPERDOLL", !PaperdollShown);
        // Defend, wait and retreat are hidden together once the battle is finished or in its
        // after-battle phase.
        foreach (string id in new[] { "BTN_DEFEND", "BTN_WAIT", "BTN_RETREAT" })
        {
            _panel.State.SetHidden(id, _session!.Finished || _session.AfterBattle);
        }
        // The button and panel sync come last, so every flag set above is applied in one pass.
        SyncButtons();
        _panel.Sync();
    }

    /// <summary>Новый ход игрока: главная панель показывает сторону первой цели, без целей — сторону противника ходящего.
    /// У того же юнита выбор игрока остаётся.</summary>
    private void TurnPanel()
    {
        // Skips the update when the session is not waiting for the player, when the same unit is
        // still acting, or while an item is dragged; redraws within one turn therefore keep the
        // side the player picked.
        if (!_session!.WaitsPlayer || _session.Current == _turnOf || _itemDrag is not null)
        {
            return;
        }
        _turnOf = _session.Current;                 // новый ход; перерисовка окна того же хода рамку не трогает
        var marks = _session.Targets();
        // The first target's side wins; with no targets it shows the side opposite the acting
        // unit, for example an attacking unit gives false (defenders); with no acting unit it is
        // the opposite of PlayerIsAttacker.
        _scene!.MainShowsAttackers = marks.Count > 0 ? marks[0].Attacker
            : !(_session.Current?.Attacker ?? PlayerIsAttacker);
    }

    private void Refresh()
    {
        // TurnPanel runs before PanelBackgrounds so the right-units toggle reads the side just
        // chosen for the new turn.
        TurnPanel();
        PanelBackgrounds();
        _field!.Active = _session!.Current;
        _field.ActiveHuman = HumanTurn;
        _field.ActiveName = _session.Current is { } turn ? NameOf(turn) : "";
        FocusFace();
        // Marks, active unit and focus are set on the field before Build and BuildPanels are
        // called.
        TargetMarks();
        _field.Build(_scene!, _session.State, _place!);
        _field.BuildPanels(_overlay!, _scene!, _session.State);
        // The target cursor is re-evaluated only when _pointer holds a non-negative X.
        if (_pointer.X >= 0)
        {
            TargetCursor(_pointer);
        }
        Ended();
    }

    /// <summary>Цели хода или перетаскиваемого предмета, вид метки и пустые клетки для призыва.</summary>
    private void TargetMarks()
    {
        // A dragged item marks that item's targets; otherwise the turn's targets are marked only
        // while the session waits for the player, else nothing.
        _field!.Marked = _itemDrag is { } d
            ? _session!.ItemTargets(d)
            : _session!.WaitsPlayer ? _session.Targets() : Array.Empty<BattleUnit>();
        _field.MarkKind = _itemDrag is { } k ? ItemMarkKind(k) : AttackMarkKind();
        _field.TargetsAll = _itemDrag is null && TargetsAll();
        // пустые клетки призыва — на стороне ходящего
        _field.EmptyMarked = _itemDrag is { } id && _session!.Current is { } bearer
            ? [.. _session.ItemSummonSlots(id).Select(s => (bearer.Attacker, s))]
            : _itemDrag is null && _session!.Current is { } summoner
                ? [.. _session.SummonSlots().Select(s => (summoner.Attacker, s))]
                : Array.Empty<(bool, int)>();
    }

    /// <summary>Только панели и рамки по состоянию основного: без смены хода и без перерисовки юнитов.</summary>
    private void RefreshPanels()
    {
        // Leaves out TurnPanel, TargetMarks and Build, so marks and unit sprites keep their last
        // state.
        FocusFace();
        PanelBackgrounds();
        _field!.BuildPanels(_overlay!, _scene!, _session!.State);
    }

    /// <summary>Экранная точка — в точку поля: окно боя стоит по центру, целиком помещаясь во вьюпорте.</summary>
    private Vector2 ToField(Vector2 at)
    {
        // Inverse of Place: view 1600x900 with host 800x600 gives scale min(2, 1.5) = 1.5, a
        // scaled box of 1200x900 and offset (200, 0), so screen point (500, 300) becomes field
        // point (200, 200).
        Vector2 view = GetViewport().GetVisibleRect().Size;
        float scale = Mathf.Min(view.X / _host.X, view.Y / _host.Y);
        return (at - (view - _host * scale) / 2f) / scale;
    }

    private void Place()
    {
        Vector2 view = GetViewport().GetVisibleRect().Size;
        float scale = Mathf.Min(view.X / _host.X, view.Y / _host.Y);
        // The box keeps the host size and is scaled uniformly, so the whole dialog fits and is
        // centred with bars on the spare axis.
        _box!.Position = (view - _host * scale) / 2f;
        _box.Size = _host;
        _box.Scale = new(scale, scale);
        if (_overlay is not null)
        {
            // панели поля — тем же масштабом и по центру
            _overlay.Position = (view - _host * scale) / 2f;
            _overlay.Scale = new(scale, scale);
        }
    }

    private static BattleState Load(string[] args, GameRules rules)
    {
        // сценарий из аргументов; без него — первый законченный бой журнала
        if (FromScenario(args) is { } scenario)
        {
            return scenario;
        }
        // Without a scenario, --journal names the file; otherwise the sample journal under the
        // data root is used.
        string path = MapSource.Arg(args, "--journal") ?? GameData.FromRoot(Path.Combine("corpus", "sample", "one_battle.jsonl"));
        if (!File.Exists(path))
        {
            throw new FileNotFoundException($"журнал боя не найден: {path}");
        }
        // Takes the first battle in the journal that has an End record; none, a missing file or a
        // failed load each throw with the path or the loader's reason.
        Battle battle = CorpusReader.Battles(path).FirstOrDefault(b => b.End is not null)
            ?? throw new InvalidDataException($"{path}: нет законченного боя");
        if (!CorpusBattleLoader.TryLoad(battle, rules, out var state, out string reason))
        {
            throw new InvalidDataException(reason);
        }
        return state;
    }

    /// <summary>Место боя из аргументов; по умолчанию NEUTRAL.</summary>
    private static string Place(string[] args) => MapSource.Arg(args, "--place") ?? "NEUTRAL";

    /// <summary>Тип юнита → базовый тип по BASE_UNIT из Gunits.dbf; без базы — сам тип, в верхнем регистре.</summary>
    private static Func<string, string> BaseUnit()
    {
        var baseOf = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in GameTables.Read(GameData.RulesDir, "Gunits.dbf").Rows)
        {
            string type = row.GetString("UNIT_ID");
            string baseUnit = row.GetString("BASE_UNIT");
            // Rows whose BASE_UNIT is empty or "G000000000" are skipped, so those types map to
            // themselves.
            if (!baseUnit.Equals("G000000000", StringComparison.OrdinalIgnoreCase) && baseUnit.Length > 0)
            {
                baseOf[type] = baseUnit;
            }
        }
        // The result is always upper-cased: a type "abc" with no base entry returns "ABC".
        return type => (baseOf.TryGetValue(type, out string? b) ? b : type).ToUpperInvariant();
    }

    /// <summary>Раса анимации смерти по DEATH_ANIM из Gunits.dbf и LDthAnim.dbf; для неизвестного типа — пустая строка.</summary>
    private static Func<string, string> DeathRace()
    {
        var byAnim = new Dictionary<int, string>();
        foreach (var row in GameTables.Read(GameData.RulesDir, "LDthAnim.dbf").Rows)
        {
            string text = row.GetString("TEXT").Trim().ToUpperInvariant();
            // запись «L_<раса>» значит расу без префикса
            byAnim[row.GetInt("ID")] = text.StartsWith("L_", StringComparison.Ordinal) ? text[2..] : text;
        }
        var byUnit = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in GameTables.Read(GameData.RulesDir, "Gunits.dbf").Rows)
        {
            // Units whose DEATH_ANIM has no row in LDthAnim.dbf get no entry and resolve to an
            // empty string.
            if (byAnim.TryGetValue(row.GetInt("DEATH_ANIM"), out string? race))
            {
                byUnit[row.GetString("UNIT_ID")] = race;
            }
        }
        return type => byUnit.GetValueOrDefault(type, "");
    }

    /// <summary>Проверка перетаскивания предмета на цель в бою.</summary>
    private async Task CheckItemDrag()
    {
        // Plays the battle forward, spending player turns on Defend and AI turns on AiStep, until
        // it ends or the player acts in round 1 or later.
        while (!_session!.Finished && (!_session.WaitsPlayer || _session.Round < 1))
        {
            if (_session.WaitsPlayer)
            {
                _session.Defend();
            }
            else
            {
                _session.AiStep();
            }
        }
        var unit = _session.Current;
        if (unit is null || GameData.Content.MapArt is null)
        {
            return;
        }
        // First throws if the rule book has no Special item; the acting unit is made a leader and
        // given that item before the drag.
        var item = GameBook.Load(GameData.RulesDir).Items.Values.First(i => i.Category == ItemCategory.Special);
        unit.Type = unit.Type with { IsLeader = true };
        unit.BattleItems.Add(item);
        ItemCard(item);
        Card(null);
        StartItemDrag(0);
        // The first drag is dropped on the first on-field unit of the other side, then a second
        // drag is started and dropped on the first valid item target, or on the bearer when there
        // is none.
        DropItem(_session.State.Units.FirstOrDefault(u => u.Attacker != unit.Attacker && u.OnField));
        StartItemDrag(0);
        var target = _session.ItemTargets(0).FirstOrDefault() ?? unit;
        DragCursor(target);
        GD.Print($"battle item hover {target.Id} курсор={_cursor!.Current ?? "-"}:{_cursor.Frames}");
        DropItem(target);
        for (int i = 0; i < 3; i++)
        {
            // Three frame waits give the scene time to process the drops before the check ends.
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        }
    }

    /// <summary>Проверка кнопки BTN_RESOLVE: авторежим, затем ответ в окне сообщения.</summary>
    private async Task CheckResolve()
    {
        // Lets the AI act until the battle ends or a player turn comes up.
        while (_session is { Finished: false, WaitsPlayer: false })
        {
            _session.AiStep();
        }
        // когда обе стороны — люди, авторежим включается переключателем
        if (_session.Current is { } first && _session.BothHuman)
        {
            // With both sides human the toggle is clicked first and the auto flags are printed
            // after three frames.
            _panel!.Step("click TOG_AUTOBATTLE", out _);
            for (int i = 0; i < 3; i++)
            {
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            }
            GD.Print($"battle auto сторона={(first.Attacker ? "нап" : "защ")} нап={(_session.AutoAttackers ? 1 : 0)} защ={(_session.AutoDefenders ? 1 : 0)} " +
                     $"ходит={(_session.Current is { } turn ? (turn.Attacker ? "нап" : "защ") : "-")} " +
                     $"ждёт_игрока={(_session.WaitsPlayer ? 1 : 0)}");
        }
        _panel!.Step("click BTN_RESOLVE", out _);
        for (int i = 0; i < 3; i++)
        {
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        }
        // окно-вопрос закрывается «да», прочие — «ОК»
        bool question = _message?.Logic is MessageBoxLogic { Question: true };
        GD.Print("battle resolve окно=" + (_message is null ? "-" : question ? "вопрос" : "ОК"));
        _message?.Step(question ? "click BTN_YES" : "click BTN_OK", out _);
        for (int i = 0; i < 3; i++)
        {
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        }
        GD.Print($"battle resolve closed окно={(_message is null ? "-" : "есть")} конец={(_session.Finished ? 1 : 0)}");
    }

    /// <summary>Сколько трупов нарисовано и сколько из них стоят у ног своей клетки.</summary>
    private string CorpseLine()
    {
        int drawn = 0;
        int inSlot = 0;
        // Only dead units that did not retreat are counted, and a unit whose corpse sprite or
        // image is missing is not counted as drawn.
        foreach (var dead in _session!.State.Units.Where(u => !u.Alive && !u.Retreated))
        {
            var sprite = _scene!.Corpse(dead, 0);
            if (sprite is null)
            {
                continue;
            }
            var image = GameData.Content.Gfx.Image(sprite.Archive, sprite.Name);
            if (image is null)
            {
                continue;
            }
            drawn++;
            var foot = dead.Type.SizeSmall ? _scene.Slot(dead.Attacker, dead.Slot)
                                           : _scene.BigSlot(dead.Attacker, dead.Slot);
            // Integer centres are compared: image 80x60 at (60, 170) has centre (100, 200),
            // matching slot X=50, Width=100, Y=100, Height=100 with centre 100 and bottom 200.
            if (sprite.X + image.W / 2 == foot.X + foot.Width / 2 && sprite.Y + image.H / 2 == foot.Y + foot.Height)
            {
                inSlot++;
            }
        }
        return $"трупов={drawn} у_ног={inSlot}";
    }

    /// <summary>Проверка вспышек лица: центры по каждому виду, срок вспышки и удержание.</summary>
    private async Task CheckFlashes()
    {
        // Picks the first small on-field unit whose side has a panel shown; with none it prints a
        // notice and stops.
        var unit = _session!.State.Units.FirstOrDefault(u => u.OnField && u.Type.SizeSmall && _scene!.PanelShown(u.Attacker));
        if (unit is null)
        {
            GD.Print("battle flash юнита нет");
            return;
        }
        _scene!.MainShowsAttackers = unit.Attacker;
        RefreshPanels();
        await Frames(2);
        string baseCenter = _field!.FaceCenters.GetValueOrDefault(unit.Id, "-");
        var line = new StringBuilder($"battle flash {unit.Id} база={_field.FaceOf(unit)}@{baseCenter}");
        foreach (var face in CheckedFaces)
        {
            // Each checked face is flashed in turn and its face centre recorded; only Paralyzed is
            // flashed with the held flag set.
            _field.Flash(_scene, unit, new BattleFlash(face, face == BattleFace.Paralyzed), false, "target");
            line.Append(FormattableString.Invariant($" {face}={_field.FaceCenters.GetValueOrDefault(unit.Id, "-")}"));
        }
        _field.Flash(_scene, unit, new BattleFlash(BattleFace.Hit, false), false, "target");
        var started = DateTime.UtcNow;
        // Polls once per frame until the hit face clears, capped at 5 seconds so the loop always
        // ends.
        while (_field.FaceOf(unit) == BattleFace.Hit && (DateTime.UtcNow - started).TotalSeconds < 5)
        {
            await Frames(1);
        }
        double lasted = (DateTime.UtcNow - started).TotalSeconds;
        line.Append(FormattableString.Invariant(
            $" срок={lasted:0.0}с после={_field.FaceOf(unit)}@{_field.FaceCenters.GetValueOrDefault(unit.Id, "-")}"));
        _field.Flash(_scene, unit, new BattleFlash(BattleFace.Paralyzed, true), false, "target");
        started = DateTime.UtcNow;
        // Waits the note time plus ActionTail, then records whether the held Paralyzed face
        // survives that wait and a panel rebuild.
        while ((DateTime.UtcNow - started).TotalSeconds < _field.NoteSeconds + ActionTail)
        {
            await Frames(1);
        }
        string held = _field.FaceOf(unit).ToString();
        RefreshPanels();
        line.Append(CultureInfo.InvariantCulture, $" держится={held} после_сборки={_field.FaceOf(unit)}");
        // NoteWraps is cleared first, so the printed list reflects only this one note.
        _field.NoteWraps.Clear();
        _field.Note(_scene, unit, Text("X008TA0018"), false, "target", false);
        line.Append(CultureInfo.InvariantCulture, $" понижение_строк={string.Join(",", _field.NoteWraps)}");
        GD.Print(line.ToString());
    }

    /// <summary>Ждёт заданное число кадров.</summary>
    private async Task Frames(int count)
    {
        // Each pass waits for one ProcessFrame signal, so count 0 returns without waiting.
        for (int i = 0; i < count; i++)
        {
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        }
    }

    /// <summary>Проверка наведения: зона попадания клетки и кадры анимации метки под указателем.</summary>
    private void CheckHover()
    {
        while (!_session!.Finished && !_session.WaitsPlayer)
        {
            _session.AiStep();
        }
        Refresh();
        // With no acting unit the attacker side is assumed; the target is the first living enemy
        // and own is the first living unit on that side.
        bool side = _session.Current?.Attacker ?? true;
        var living = _session.State.Units.Where(u => u.OnField && u.Alive).ToList();
        var target = living.FirstOrDefault(u => u.Attacker != side);
        if (target is null || living.FirstOrDefault(u => u.Attacker == side) is not { } own)
        {
            GD.Print("battle hoverzone нет юнитов");
            return;
        }
        var slot = _scene!.Slot(target.Attacker, target.Slot);
        var clickable = _scene.HitSlot(target.Attacker, target.Slot, true, false);
        int cx = slot.X + slot.Width / 2;
        // HoverAt is probed at fixed offsets from the slot bottom, below the feet and up through
        // the body to the head, to show where the clickable zone ends.
        GD.Print($"battle hoverzone юнит={target.Id} место={slot.X},{slot.Y},{slot.Width},{slot.Height} зона={clickable.X},{clickable.Y},{clickable.Width},{clickable.Height} " +
                 $"под_ногами+16={HoverAt(cx, slot.Bottom + 16)} край+31={HoverAt(cx, slot.Bottom + 31)} за_краем+32={HoverAt(cx, slot.Bottom + 32)} " +
                 $"у_ног-4={HoverAt(cx, slot.Bottom - 4)} тело-60={HoverAt(cx, slot.Bottom - 60)} голова-130={HoverAt(cx, slot.Bottom - 130)}");

        // кадры анимации метки, пока указатель движется над клеткой
        var frames = new List<int>();
        Pointer(new Vector2(cx, slot.Bottom + 16));
        // Twenty steps jitter X by -2..2 and climb 3 pixels each; _Process is called by hand with
        // 0.066 seconds so the hover animation advances without real frames.
        for (int t = 0; t < 20; t++)
        {
            Pointer(new Vector2(cx + t % 5 - 2, slot.Bottom + 16 - t * 3));
            _field!._Process(0.066);
            frames.Add(_field.HoverFrame);
        }
        var selRings = _scene.Mark(target, "MRK", true);
        // The ring animation length is its frame count, or 0 when there is no MRK sprite or
        // animation.
        int duration = selRings is null ? 0 : GameData.Content.Gfx.Anim(selRings.Archive, selRings.Name)?.Frames.Count ?? 0;
        // Counts consecutive pairs where the frame did not increase; frames 0,1,2,0,1 give one
        // reset.
        int wraps = frames.Zip(frames.Skip(1)).Count(p => p.Second <= p.First);
        // указатель у ног юнита ходящей стороны
        var ownSlot = own.Type.SizeSmall ? _scene.Slot(own.Attacker, own.Slot)
                                          : _scene.BigSlot(own.Attacker, own.Slot);
        Pointer(new Vector2(ownSlot.X + ownSlot.Width / 2, ownSlot.Bottom + 8));
        // The unit under the point 8 pixels below the own unit's feet is read only when the field
        // reports hover marks; otherwise "-" is printed.
        string behind = _field!.HoverMarks > 0 ? UnitAt(new Vector2(ownSlot.X + ownSlot.Width / 2, ownSlot.Bottom + 8))?.Id ?? "-" : "-";
        string ownHover = $"{behind}:{_field.HoverFrame}";
        // The pointer is moved off the field before HoverMarks is printed and the overlap line is
        // run.
        Pointer(new Vector2(-10, -10));
        GD.Print($"battle hoveranim кадров={duration} кадры={string.Join(",", frames)} сбросов={wraps} другой={ownHover} мимо_меток={_field.HoverMarks}");
        OverlapLine(target);
    }
}

}
