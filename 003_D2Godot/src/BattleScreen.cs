/*
 * Builds and runs the battle screen. _Ready loads rules and battle state, from the properties the
 * host sets or from command-line arguments, and wraps them in a BattleSession. It lays the field
 * out with a BattleScene and draws it in a BattleView inside a SubViewport, then adds the button
 * panel, the cursor, the unit-panel overlay and a CanvasLayer for pop-up windows. _Input and
 * _UnhandledInput turn screen positions into field coordinates and send clicks to item dragging,
 * summon cells, targeting or the right-click card. Each window opener closes the window of its
 * kind first, so at most one message and one card are open at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using D2.Data.Battle;
using D2.Data.Dbf;
using D2.Data.Gfx;
using D2.Data.Map;
using D2.Data.Ui;
using D2.Data.Ui.Windows;
using D2.Rules.Battle;
using D2.Rules.Magic;
using D2.Rules.Rng;
using Godot;

namespace D2.Godot;

public partial class BattleScreen : Node
{
    (BattleSession, BattleUnit?, bool, bool, bool, int, int, int)? _buttonsKey;
    /// <summary>
    /// The design size of this screen becomes _host, the logical resolution that windows, centring
    /// and the card portrait are measured against.
    /// </summary>
    const string Screen = "DLG_BATTLE_A";

    /// <summary>
    /// These are assigned in _Ready; any member that reads them assumes _Ready got past that point.
    /// </summary>
    BattleSession _session = null!;
    BattleView _field = null!;
    BattleScene _scene = null!;
    UiScreenView? _panel;
    SubViewportContainer _box = null!;
    Node2D? _overlay;
    CanvasLayer _windows = null!;
    /// <summary>
    /// Set only after the SizeChanged handler is attached, so _ExitTree detaches it only when it
    /// was really added.
    /// </summary>
    bool _placed;
    UiScreenView? _message;
    StackTexts? _itemTexts;
    Sprite2D? _cardFace;
    UiScreenView? _card;
    /// <summary>
    /// Index into the current unit's BattleItems of the item being dragged; null when nothing is
    /// dragged.
    /// </summary>
    int? _itemDrag; 
    Image? _dragImage;
    AnimatedCursor? _cursor;
    public const string ResolveAsk = "X005TA0922"; 
    public const string ResolveRefused = "X005TA0926"; 
    bool? _autoSide;
    bool _autoPaperdoll;
    bool _closeWhenShown;
    bool _endShown;
    bool _exiting;
    bool _ended;
    BattleUnit? _turnOf;
    BattleUnit? _focus;
    const double AnimFrameMs = 66;
    const int TouchReactFrame = 1;
    bool _playing;
    int _playRun;
    int _dotsShown;
    int _notesShown;
    int _alliesShown;
    int _drainsShown;
    bool _checks;
    int _actionNo;
    int _turnsShown;
    System.Action? _endDone;
    double? _stepDue;
    long _laterOrder;
    const double ActionSeconds = 0.800;
    const double ActionTail = 0.300;
    double _soundsFreeAt; 
    int _dotsHeard; 
    int _itemSummons; 
    Dictionary<string, int>? _synthHp; 

    /// <summary>
    /// True only when no animation is playing, the battle is not over and the session is waiting
    /// for a player.
    /// </summary>
    bool AwaitsHuman => !_playing && !_session.Finished && _session.WaitsPlayer;
    public event System.Action? Closed;
    public BattleState? Prepared { get; set; }
    public GameRules? Rules { get; set; }
    public IRng? Rng { get; set; }
    public string? PlaceName { get; set; }
    public bool BothHuman { get; set; }
    public bool Paperdoll { get; private set; }
    public bool Flipped { get; set; }
    /// <summary>
    /// Speed 4 and above counts as instant; in _Ready it makes the scene's idle frames still.
    /// </summary>
    bool InstantSpeed => Speed >= 4; 
    /// <summary>
    /// Note duration in milliseconds is the tick count times the 66 ms frame; if NoteTicks gave 3,
    /// notes would last 198 ms.
    /// </summary>
    double NoteMs => MapSettings.NoteTicks(Speed) * AnimFrameMs; 
    public int BackgroundVariant { get; set; }
    public BattleSession Session => _session;

    public override void _Ready()
    {
        var args = OS.GetCmdlineUserArgs();
        // Only the exception types in the filter below are caught; anything else propagates out of
        // _Ready.
        try
        {
            _strings = GameData.Strings(GameData.Language);
            var screen = GameData.Content.Screens.First(s => s.Id == Screen);
            _host = new Vector2(screen.Design.Width, screen.Design.Height);
            var rules = Rules ?? RulesLoader.Load(GameData.RulesDir);
            // Values the host assigned before adding the node win; command-line loading is the
            // fallback for a standalone run.
            var state = Prepared ?? Load(args, rules);
            _place = PlaceName ?? Place(args);
            // The compound OR keeps a true value set by the host; the flag only adds hot-seat mode
            // in a standalone run.
            BothHuman |= Standalone && args.Contains("--hotseat");
            if (Standalone && int.TryParse(MapSource.Arg(args, "--speed"), out var arg))
                Speed = arg;
            if (Standalone && args.Contains("--still"))
                BattleAnim = false;
            _checks = MapSource.Arg(args, "--synth") != null;
            // Without a supplied Rng the simulation gets an EngineRng built with the fixed seed
            // 47.
            _session = new BattleSession(state, new BattleSim(state, Rng ?? new D2.Rules.Rng.EngineRng(47), rules.Constants),
                rules.Constants, PlayerIsAttacker) { BothHuman = BothHuman, HoldTurnStart = true };
            _scene = new BattleScene(screen, GameData.Content.Gfx, BaseUnit(), DeathRace())
            {
                Layout = new BattleLayout(PlayerIsAttacker, Flipped || (Standalone && args.Contains("--flip"))),
                MainShowsAttackers = !PlayerIsAttacker,
                Animated = BattleAnim, StillIdle = !BattleAnim || InstantSpeed,
                IsElf = GameData.Book.IsElf,
            };
            // Ignore keeps the field container from catching mouse events, so clicks on the field
            // fall through to _UnhandledInput.
            _box = new SubViewportContainer { Name = "Field", Stretch = true, MouseFilter = Control.MouseFilterEnum.Ignore };
            // The viewport renders at the design size, and Stretch scales it to whatever size the
            // container is given.
            var viewport = new SubViewport { Size = new Vector2I((int)_host.X, (int)_host.Y), TransparentBg = true,
                RenderTargetUpdateMode = SubViewport.UpdateMode.Always };
            _box.AddChild(viewport); AddChild(_box);
            _field = new BattleView { Name = "BattleView", Text = Text,
                Marks = BattleMarkSets.Of(GameData.Book), Variant = BackgroundVariant,
                NoteSeconds = NoteMs / 1000.0, LevelMarks = LevelMarks };
            viewport.AddChild(_field);
            // Each unit's experience before the battle is recorded by unit id.
            foreach (var unit in state.Units)
                _xpBefore[unit.Id] = unit.Xp;
            TurnPanel();
            _field.Active = _session.Current;
            _field.ActiveHuman = HumanTurn;
            _field.ActiveName = _session.Current is { } current ? NameOf(current) : "";
            TargetMarks();
            _field.Build(_scene, state, _place);
            // The panel logic gets lambdas, not values, so it reads the session, scene and close
            // state as they are when it asks.
            _panel = new UiScreenView { Hosted = Screen, Name = Screen, Logic = new BattleButtons(() => _session, () => _scene, () => CanClose, () => PaperdollShown) };
            AddChild(_panel);
            _panel.Fired += Commands;
            _cursor = new AnimatedCursor { Name = "Cursor" };
            AddChild(_cursor);
            _cursor.ShowFrom("Battle", "CUDEFAULT", BattleAnim);
            PanelBackgrounds();
            _overlay = new Node2D { Name = "Panels" };
            AddChild(_overlay);
            _field.BuildPanels(_overlay, _scene, state);
            // Diagnostic line printed only when the --synth argument is present.
            if (_checks) GD.Print($"battle synth open ходит={_session.Current?.Id ?? "-"} клеток={_session.SummonSlots().Count} " +
                $"меток_поля={_field.EmptyMarks} рамок_панели={_field.PanelFrames.Count(f => f.StartsWith("EMPTYSEL", System.StringComparison.OrdinalIgnoreCase))}");
            _windows = new CanvasLayer { Name = "Windows", Layer = 1 };
            AddChild(_windows);
            // Place runs once now and again on every viewport resize.
            Place();
            GetViewport().SizeChanged += Place;
            _placed = true;
            if (!Standalone) GameAudio.Of(this).BeginBattle();
            // When embedded and the AI moves first, play continues after 200; otherwise the screen
            // warms up the next step and waits.
            if (!Standalone && !_session.WaitsPlayer) Continue(200);
            else WarmNext();
            if (!Standalone) GD.Print($"battle open ходов_ИИ_до_игрока={_session.Log.Count} ждёт_игрока={(_session.WaitsPlayer ? 1 : 0)} " +
                $"предметы_нап={Items(state, true)} предметы_защ={Items(state, false)} значков={_field.ItemIcons} " +
                $"у_ходящего={(BattleScene.ShownItems(_session.Current, HumanTurn)).Count()} " +
                $"подпись={(_field.BigTextLines.FirstOrDefault() ?? "-").Replace(' ', '_')} имена={Names(state)}");
            // With --check the Demo runs through Failures.Run, with the optional --shot argument
            // passed in.
            if (Standalone && args.Contains("--check")) Failures.Run(this, () => Demo(MapSource.Arg(args, "--shot")), "BattleScreen.Demo");
        }
        catch (System.Exception error) when (error is IOException or InvalidDataException or FormatException or InvalidOperationException or KeyNotFoundException)
        {
            // Any caught load or data error is logged and the whole program quits with exit code
            // 1.
            GD.PrintErr($"BattleScreen: {error.GetType().Name}: {error.Message}");
            GetTree().Quit(1);
        }
    }

    /// <summary>
    /// Unhandled input is switched off and the view hidden before QueueFree, because the node stays
    /// in the tree until the end of the frame.
    /// </summary>
    static void CloseView(UiScreenView view)
    {
        view.SetProcessUnhandledInput(false);
        view.Visible = false;
        view.QueueFree();
    }

    /// <summary>
    /// Returns null when the screen is unknown or at least as large as the host in both directions.
    /// Otherwise it gives the top-left corner that centres it, floored: a 400x300 dialog on an
    /// 800x600 host is placed at (200, 150).
    /// </summary>
    Vector2? Centered(string screen)
    {
        if (GameData.Content.Screens.FirstOrDefault(s => s.Id == screen)?.Design is not { } design || (design.Width >= _host.X && design.Height >= _host.Y))
            return null;
        return new Vector2(System.MathF.Floor((_host.X - design.Width) / 2), System.MathF.Floor((_host.Y - design.Height) / 2));
    }

    void TryTarget(BattleUnit target)
    {
        // When the target can't be taken and the session has no refusal text for it, the click
        // does nothing.
        if (_session.CanTarget(target))
        {
            Attack(target);
            return;
        }

        if (_session.RefusalText(target) is { } refusal)
            Message(refusal);
    }

    void Message(string textId, System.Action? yes = null)
    {
        // A new message replaces any open one.
        if (_message != null) { CloseView(_message); }

        var logic = new MessageBoxLogic(Text(textId), yes);
        var view = new UiScreenView { Hosted = "DLG_MESSAGE_BOX", Name = "Message", Logic = logic, SlotHost = _host };
        if (Centered("DLG_MESSAGE_BOX") is { } at)
            view.SlotAt = at;
        view.Fired += _ =>
        {
            // The view closes only when the logic's pending request is UiClose; other button
            // events leave it open.
            if (logic.TakeRequest() is not UiClose) return;
            CloseView(view);
            // The check matters because a newer message may already have replaced this one in
            // _message.
            if (_message == view) _message = null;
        };
        _message = view;
        _windows.AddChild(view);
        GD.Print("battle message " + textId);
    }

    // Окошко предмета: название и описание — разделы StackTexts.
    public void ItemCard(Item item)
    {
        // Closes any unit or item card and its portrait first.
        Card(null);
        // Item texts are loaded once on first use and cached; a missing name or description
        // becomes an empty string.
        var texts = _itemTexts ??= StackTexts.Load(GameData.RulesDir);
        var view = new UiScreenView { Hosted = "DLG_R_C_ITEM", Name = "Card",
            Logic = new ItemCardLogic(Text, item, texts.Items.GetValueOrDefault(item.Id, ""), texts.ItemDescs?.GetValueOrDefault(item.Id, "") ?? "") };
        view.SlotHost = _host;
        _card = view;
        if (Centered("DLG_R_C_ITEM") is { } at)
            _card.SlotAt = at;
        _windows.AddChild(_card);
        GD.Print("battle item card " + item.Id);
    }

    public void Card(BattleUnit? unit)
    {
        // Closing the card also frees the portrait sprite and disposes its texture, so repeated
        // right-clicks don't pile up images.
        if (_card != null) { CloseView(_card); _card = null; }

        if (_cardFace != null)
        {
            var image = _cardFace.Texture;
            _cardFace.QueueFree(); image?.Dispose(); _cardFace = null;
        }

        // Card(null) just closes whatever card is open.
        if (unit == null) return;
        // A CardLogic supplied by the host replaces the built-in unit card, and no portrait is
        // added in that case.
        var custom = CardLogic?.Invoke(unit);
        if (custom != null)
        {
            _card = new UiScreenView { Hosted = "DLG_R_C_UNIT", Name = "Card", Logic = custom };
            _windows.AddChild(_card); return;
        }

        // Ids 6 and 7 map to two fixed strings, ids 0 to 5 to X005TA0145 through X005TA0150 (id 2
        // gives X005TA0147), and any other id is looked up in LattS.dbf.
        _card = new UiScreenView { Hosted = "DLG_R_C_UNIT", Name = "Card", Logic = new UnitCard(unit, UnitName(unit), Text,
            id => id is >= 6 and <= 7 ? Text(id == 6 ? "X005TA0152" : "X005TA0151") : id is >= 0 and <= 5 ? Text($"X005TA{145 + id:0000}") : Table("LattS.dbf", id),
            id => id == 3 ? Text("X005TA0201") : Text("X005TA0200")) };
        _windows.AddChild(_card);
        // The child count before CardPortrait marks where new children start, so only what
        // CardPortrait added is moved into the windows layer.
        var elements = GetChildCount();
        CardPortrait(unit);
        // Портрет — в том же оверлее, после панели: иначе фон окна его закроет.
        foreach (var extra in GetChildren().Skip(elements).OfType<CanvasItem>().ToList())
        {
            RemoveChild(extra); _windows.AddChild(extra);
        }
    }

    void CardPortrait(BattleUnit unit)
    {
        // Any missing piece (screen element, image entry, file on disk) silently leaves the card
        // without a portrait.
        if (GameData.Content.Screens.FirstOrDefault(s => s.Id == "DLG_R_C_UNIT")?.Elements.FirstOrDefault(e => e.Id == "IMG_UNIT_ICON")?.Rect is not { } rect) return;
        var name = BaseUnit()(unit.Type.GlobalId).ToUpperInvariant();
        var image = GameData.Content.Gfx.Image("Events", name);
        if (image == null) return;
        var path = GfxAssets.PathOf(image, GameData.GfxRoot);
        if (path == null || !File.Exists(path)) return;
        var texture = ImageTexture.CreateFromImage(GfxTextures.Canvas(path));
        var visible = GetViewport().GetVisibleRect().Size;
        // A single scale keeps the aspect ratio, and the leftover space is split evenly as
        // margins. With an 800x600 host in a 1600x960 window, the scale is 1.6 and the offset is
        // (160, 0). The portrait is then centred inside the icon rectangle.
        var scale = Mathf.Min(visible.X / _host.X, visible.Y / _host.Y);
        // Inside the icon rectangle the image is centred in design units before scaling: a
        // 100-wide rect with an 80-wide image gives a 10-unit inset, which is 16 pixels at scale
        // 1.6.
        _cardFace = new Sprite2D { Texture = texture, Centered = false, TextureFilter = CanvasItem.TextureFilterEnum.Nearest,
            Position = (visible - _host * scale) / 2 +
                new Vector2(rect.X + (rect.Width - image.W) / 2f, rect.Y + (rect.Height - image.H) / 2f) * scale,
            Scale = new Vector2(scale, scale) };
        AddChild(_cardFace);
    }

    public bool CardShown => _card != null;

    // Что на экране открытого окна: обычная карточка у боя простая, героя — общая.
    public string CardLine()
    {
        var view = _card;
        // Tabs and newlines in the stats text are replaced so the whole description fits on one
        // log line; "-" stands for no missing frames.
        if (view == null) return "карточка=-";
        var text = UiTextStyle.Parse(view.State.TextOf("TXT_STATS"));
        var kind = view.Logic is UnitCardLogic ? "общая" : "простая";
        var stats = text.Text.Replace('\t', '→').Replace('\n', '|').Replace(' ', '_');
        return $"карточка={kind} таб={text.Tab} нет_кадров={(view.MissingFrames.Count > 0 ? string.Join(",", view.MissingFrames) : "-")} статы={stats}";
    }

    public System.Func<BattleUnit, D2.Data.Menu.IScreenLogic?>? CardLogic { get; set; }

    public System.Func<BattleUnit, (bool On, int Level)>? LevelMarks { get; set; }

    /// <summary>
    /// A unit's own name is preferred; otherwise the name comes from its type.
    /// </summary>
    string NameOf(BattleUnit unit)
        => OwnName(unit.Id, unit.Type.Id) ?? UnitName(unit);

    /// <summary>
    /// Units whose name is empty are listed as "-".
    /// </summary>
    string Names(BattleState state) => string.Join(",", state.Units.Select(u => $"{u.Id}:{(NameOf(u) is { Length: > 0 } n ? n.Replace(' ', '_') : "-")}"));

    /// <summary>
    /// Falls back to the type id when the art entry has no name text or the string table lacks that
    /// text.
    /// </summary>
    string UnitName(BattleUnit unit)
        => GameData.Content.MapArt.Unit(unit.Type.GlobalId) is { NameTxt.Length: > 0 } look
           && _strings.TryGetValue(look.NameTxt, out var text) ? text : unit.Type.Id;

    /// <summary>
    /// Removes each backslash-and-letters sequence up to the next semicolon, then turns a doubled
    /// backslash followed by n into a newline.
    /// </summary>
    static string Strip(string text)
        => System.Text.RegularExpressions.Regex.Replace(text, @"\\[a-zA-Z]+[^;]*;", "").Replace(@"\\n", "\n");

    // Таблица бестиария = её текст из DBF.
    string Table(string table, int id)
    {
        // Each table is read once and cached by file name; when ids repeat, the last row wins.
        if (!_tables.TryGetValue(table, out var rows))
        {
            rows = new Dictionary<int, string>();
            foreach (var row in GameTables.Read(GameData.RulesDir, table).Rows)
            {
                var value = row.GetString("TEXT").Trim();
                if (value.StartsWith("L_", System.StringComparison.OrdinalIgnoreCase))
                    value = value[2..];
                // An "L_" prefix is dropped and only the first letter kept upper case, so "L_FIRE"
                // becomes "Fire"; an empty text stays empty.
                rows[row.GetInt("ID")] = value is { Length: > 0 } first
                    ? char.ToUpperInvariant(first[0]) + value[1..].ToLowerInvariant() : "";
            }
            _tables[table] = rows;
        }
        return rows.GetValueOrDefault(id, "");
    }

    /// <summary>
    /// Unknown text ids give an empty string rather than throwing.
    /// </summary>
    string Text(string id) => _strings.GetValueOrDefault(id, "");

    bool HumanTurn => _session.Current is { } unit && _session.IsPlayers(unit);

    public int? ItemAt(Vector2 at)
    {
        if (_session.Current is not { } unit) return null;
        // Hit-tests the current unit's shown slots with half-open rectangles and returns the first
        // one that contains the point; returns null when no unit is acting.
        foreach (var slot in BattleScene.ShownItems(unit, HumanTurn))
        {
            var cell = _scene.ItemSlot(unit.Attacker, slot);
            if (at.X >= cell.X && at.Y >= cell.Y && at.X < cell.X + cell.Width && at.Y < cell.Y + cell.Height)
                return slot;
        }
        return null;
    }

    /// <summary>
    /// Lists up to the first two items of each on-field unit of one side, or "-" when there are
    /// none.
    /// </summary>
    static string Items(BattleState state, bool attacker) =>
        string.Join(",", state.Units.Where(u => u.Attacker == attacker && u.OnField).SelectMany(u => u.BattleItems.Take(2).Select(i => i.Id))) is { Length: > 0 } value ? value : "-";

    public override void _ExitTree()
    {
        // _exiting is set before the stop calls so anything they trigger can see the screen is
        // leaving.
        _exiting = true; StopPlaying(); EndDone();
        if (!Standalone) GameAudio.Of(this).EndTemporary(true);
        _itemDrag = null;
        // _Ready may have failed before subscribing, so the handler is removed only when _placed
        // says it was added.
        if (!_placed) return;
        _placed = false; GetViewport().SizeChanged -= Place;
    }

    // Отпущенная правая кнопка закрывает открытую карточку раньше кнопок.
    public override void _Input(InputEvent @event)
    {
        // The right-button press opens the card in _UnhandledInput and its release closes it here,
        // so a card stays only while the button is held.
        if (_card != null && @event is InputEventMouseButton button && button.ButtonIndex == MouseButton.Right && !button.Pressed)
        {
            Card(null);
            GetViewport().SetInputAsHandled();
        }
    }

    // Клик мимо панели (как установка курсора): захват панели поймал бы сам.
    public override void _UnhandledInput(InputEvent @event)
    {
        if (@event is InputEventMouseButton right && right.ButtonIndex == MouseButton.Right && right.Pressed)
        {
            CancelItemDrag();
            // Правый клик: карточка предмета под курсором, иначе — юнита.
            if (_card == null && ItemAt(ToField(right.Position)) is { } slot && _session.Current is { } user)
            { ItemCard(user.BattleItems[slot]); return; }
            Card(UnitAt(ToField(right.Position)));
            return;
        }
        if (@event is InputEventKey key && key.Pressed && key.Keycode == Key.Escape)
        {
            CancelItemDrag(); Card(null);
            return;
        }
        // Тащимый предмет: значок идёт за курсором.
        if (@event is InputEventMouseMotion roam && _itemDrag != null)
        {
            DragOver(ToField(roam.Position));
            return;
        }
        if (@event is InputEventMouseMotion drift)
        {
            _field.Hover(UnitAt(ToField(drift.Position)));
            Spot(ToField(drift.Position));
            TargetCursor(ToField(drift.Position));
        }
        // While an action plays or a message is open, clicks are ignored, but hover, spot and
        // cursor still follow the mouse above.
        if (_playing || _message != null) return;
        // Нажатие на значок предмета — начать его перетаскивание.
        if (@event is InputEventMouseButton press && press.ButtonIndex == MouseButton.Left &&
            press.Pressed && _card == null && _session.WaitsPlayer && ItemAt(ToField(press.Position)) is { } grabbed)
        { StartItemDrag(grabbed); }
        // Everything after this line handles only the left-button release.
        if (@event is not InputEventMouseButton click || click.ButtonIndex != MouseButton.Left || click.Pressed) return;
        // Открытое окно: щелчок мимо него — закрыть.
        if (_card != null) { Card(null); return; }
        if (!_session.WaitsPlayer) return;
        var point = ToField(click.Position);
        // Захваченный предмет: кладут в выбранную клетку или на юнита под курсором.
        if (_itemDrag is { } grasped)
        {
            // Summon cells for the item come first; a unit the item can't target with a refusal
            // text cancels the drag and shows that text; any other release drops on the unit under
            // the pointer or on nothing.
            if (_session.ItemSummonSlots(grasped) is { Count: > 0 } places && SummonCellAt(point, places) is { } spot)
            { DropItemAt(spot); return; }
            if (UnitAt(point, true) is { } aim && _session.ItemTargets(grasped).Contains(aim) is false &&
                _session.RefusalText(aim, grasped) is { } blocked)
            { CancelItemDrag(); Message(blocked); return; }
            DropItem(UnitAt(point, true));
            return;
        }
        var cells = _session.SummonSlots();
        // While summon cells are offered, a release outside them does nothing and never falls
        // through to targeting.
        if (cells is { Count: > 0 })
        {
            if (SummonCellAt(point, cells) is { } cell && _session.Current is { } caster) Attack(caster, cell);
            return;
        }
        if (UnitAt(point, true) is { } target)
            TryTarget(target);
    }
}
