/*
 * Handles spell and item aiming, swapping the side panel, and the stack of modal windows over the
 * map. Windows are pushed onto the Dialogs navigator together with a logic slot in _logics, where
 * slot i belongs to navigator entry i+1 because the first entry is the base palette. Each change
 * sets _dialogsStale and schedules one deferred SyncDialogs, which rebuilds _dialogViews to match
 * the stack. Drain pulls requests from window logic after events, pointing or opening, and turns
 * them into more windows or deferred map actions. The aim fields feed ShowArea, which draws the
 * area, targets and cursor, and Target, which casts.
 */
using Godot;

namespace D2.Godot;

/// <summary>Экран главной карты: карта, панели, курсор.</summary>
public partial class MapScreen : Node
{
    /// <summary>Цель прицела: заклинание магистра или артефакт героя.</summary>
    private void Target((int X, int Y) cell)
    {
        // An item aim still needs _aimSpell set, because the item path reuses it for the area
        // display.
        if (_aimSpell is null || _map.Viewer is null) return;
        // The refusal check runs first, and the cast runs only when it returns null. The cast's
        // own return value then becomes fault, and null is treated as success.
        string? fault = _aimItem is { } item
            ? _map.Session.ItemCastRefusal(item.Hero, item.Item, cell.X, cell.Y)
                ?? _map.Session.CastItem(item.Hero, item.Item, cell.X, cell.Y)
            : _map.Session.SpellRefusal(_map.Viewer, _aimSpell, cell.X, cell.Y, true)
                ?? _map.Session.CastSpell(_map.Viewer, _aimSpell, cell.X, cell.Y, true);
        // On success the log shows the literal instead of a fault, and spaces become underscores
        // so the line stays one token per field.
        GD.Print($"aim target {cell.X},{cell.Y} {(fault ?? "брошено").Replace(' ', '_')}");
        if (fault is null)
        {
            // After a cast the aim is stopped before the ground, map and panels are refreshed, so
            // the refresh no longer shows the aim layers.
            StopAim();
            _map.RefreshGround();
            _map.Reload();
            SyncPanels();
            return;
        }
        // Only faults that TargetMessage maps to a text id open a message box; any other fault is
        // only logged.
        if (Data.Ui.Windows.CastSpellLogic.TargetMessage(fault) is { } tell)
            OpenWindow("DLG_MESSAGE_BOX", new Data.Ui.Windows.MessageBoxLogic(Text(tell), null, null));
    }

    /// <summary>
    /// The new view takes the panel's slot position, and _panelView is detached but not freed so
    /// RestorePanel can put it back. A BTN_CLOSE click runs close deferred, after the current event
    /// handling, rather than inside the Fired callback.
    /// </summary>
    private UiScreenView ReplacePanel(string screen, Data.Menu.IScreenLogic logic, System.Action close)
    {
        var view = new UiScreenView
        {
            Hosted = screen,
            Name = screen,
            SlotAt = _panelView!.SlotAt,
            SlotHost = _host,
            Logic = logic,
        };
        view.Fired += events =>
        {
            foreach (var ev in events)
                if (ev is Data.Ui.UiClicked clicked && clicked.Element == "BTN_CLOSE")
                    Callable.From(close).CallDeferred();
        };
        // The scene tree and _screens are updated together so they stay in step, then CoverPalette
        // runs against the new set.
        RemoveChild(_panelView);
        _screens.Remove(_panelView);
        AddChild(view);
        _screens.Add(view);
        CoverPalette();
        return view;
    }

    private void RestorePanel(UiScreenView view)
    {
        // Without a stored panel there is nothing to swap back, and the replacement view stays in
        // place.
        if (_panelView is null) return;
        RemoveChild(view);
        view.QueueFree();
        _screens.Remove(view);
        AddChild(_panelView);
        _screens.Add(_panelView);
        CoverPalette();
    }

    /// <summary>
    /// Rejects a pointer outside the map box rectangle first, then maps the global position to a
    /// cell and drops cells outside the map.
    /// </summary>
    private (int X, int Y)? MouseCell()
    {
        var mouse = _mapBox.GetLocalMousePosition();
        if (mouse.X < 0 || mouse.Y < 0 || mouse.X >= _mapBox.Size.X || mouse.Y >= _mapBox.Size.Y) return null;
        var global = _map.GetGlobalMousePosition();
        var cell = Data.Gfx.GroundGeometry.CellAt(global.X, global.Y);
        return _map.Map.Contains(cell.X, cell.Y) ? cell : null;
    }

    private void ShowArea((int X, int Y)? cell)
    {
        if (_aimArea is null) return;
        // Target sprites from the previous call are always cleared, even when the new view ends up
        // null.
        foreach (var child in _aimArea.GetChildren()) child.QueueFree();
        // A view is built only when a cell, a spell and a viewer are all present. For an item aim,
        // each cell passes through the item's refusal check instead of the spell rules.
        _aimView = cell is { } c && _aimSpell is { } spell && _map.Viewer is { } who
            ? _aimItem is { } item
                ? Data.Ui.Windows.SpellAimView.At(_map.Session, who, spell, c.X, c.Y,
                    (x, y) => _map.Session.ItemCastRefusal(item.Hero, item.Item, x, y) is null)
                : Data.Ui.Windows.SpellAimView.At(_map.Session, who, spell, c.X, c.Y)
            : null;
        var view = _aimView;
        // With no view, the aim channel is emptied and the cursor reset, which ends the aim
        // display.
        if (view is null)
        {
            _map.ShowLayered(AimChannel, []);
            Cursor.Show(null);
            return;
        }
        int layer = view.AreaOverFog ? SpellFogLayer : SpellAreaLayer;
        // Area cells whose texture is missing yield null and are dropped by OfType, so they are
        // skipped rather than drawn blank.
        _map.ShowLayered(AimChannel, [.. view.Area.Select(m =>
        {
            var texture = Texture("IsoCmon", m.Frame);
            return texture is null ? null : MapView.CellSprite("IsoCmon", m.Frame,
                m.X, m.Y, texture.GetWidth(), texture.GetHeight(), layer);
        }).OfType<Data.Gfx.MapSprite>()]);
        // Targets are drawn as Sprite2D children of _aimArea, not through the layered map channel.
        foreach (var mark in view.Targets)
        {
            var texture = Texture("IsoCmon", mark.Frame);
            if (texture is null) continue;
            _aimArea.AddChild(new Sprite2D
            {
                Texture = texture,
                Centered = true,
                Position = CellCenter(mark.X, mark.Y),
            });
        }
        Cursor.Show(view.Cursor);
    }

    private void ShowMarks(Node2D into, IReadOnlyList<Data.Ui.Windows.AimMark> marks)
    {
        // Same drawing as the targets in ShowArea, but into any node; a null node is ignored.
        if (into is null) return;
        foreach (var child in into.GetChildren()) child.QueueFree();
        foreach (var mark in marks)
        {
            var texture = Texture("IsoCmon", mark.Frame);
            if (texture is null) continue;
            into.AddChild(new Sprite2D
            {
                Texture = texture,
                Centered = true,
                Position = CellCenter(mark.X, mark.Y),
            });
        }
    }

    /// <summary>
    /// Two marks (3,4,"A") and (5,6,"B") give "3,4:A+5,6:B"; an empty list gives "-".
    /// </summary>
    private static string MarksLine(IReadOnlyList<Data.Ui.Windows.AimMark> marks)
        => marks.Count == 0 ? "-" : string.Join("+", marks.Select(m => $"{m.X},{m.Y}:{m.Frame}"));

    private static Vector2 CellCenter(int x, int y)
    {
        var (cellX, cellY) = Data.Gfx.GroundGeometry.CellOrigin(x, y);
        // With a cell origin of (100,40) the result is (132,56).
        return new Vector2(cellX + 32f, cellY + 16f);
    }

    private Texture2D? Texture(string archive, string name)
    {
        var key = archive + ":" + name;
        // Null results are cached too, so a missing image is looked up only once per archive:name
        // key.
        if (_aimTextures.TryGetValue(key, out var cached)) return cached;
        var gfx = GameData.Content.Gfx;
        // A static image is preferred; otherwise the first frame of an animation is used, and the
        // file must exist on disk.
        var path = gfx.Image(archive, name) is { } image ? Data.Gfx.GfxAssets.PathOf(image, GameData.GfxRoot)
            : gfx.Anim(archive, name) is { } anim && Data.Gfx.GfxAssets.FramePaths(anim, GameData.GfxRoot) is { Count: > 0 } frames
                ? frames[0] : null;
        var texture = path is not null && File.Exists(path) ? ImageTexture.CreateFromImage(GfxTextures.Canvas(path)) : null;
        _aimTextures[key] = texture;
        return texture;
    }

    private void AimAt((int X, int Y) cell) => ShowArea(cell);
    /// <summary>
    /// Debug summary of the aim state: the spell, the cursor with its frame count, the area size
    /// with a fog suffix, and the target marks.
    /// </summary>
    private string AimLine() => _aimView is { } v
        ? $"прицел={_aimSpell ?? "-"} курсор={v.Cursor}:{Cursor.Frames} область={v.Area.Count}"
          + (v.AreaOverFog ? "_над_туманом" : "") + $" цель={MarksLine(v.Targets)}"
        : "прицел=" + (_aimSpell ?? "-") + " область=0";

    /// <summary>
    /// Loaded once; the predicate reports a face as present only if the Faces archive holds an
    /// image by that name.
    /// </summary>
    private Data.Ui.Windows.UnitFaces Faces => _faces ??= Data.Ui.Windows.UnitFaces.Load(
        GameData.RulesDir, name => GameData.Content.Gfx.Image("Faces", name) is not null);
    private Data.Ui.UiNavigator Dialogs => _dialogs ??= new(GameData.Content.Flow, "DLG_ISO_PAL", Data.Ui.UiPhase.Game);
    /// <summary>
    /// Null while there is no viewer or no Book. Once both exist, the context is built a single
    /// time and the initializer never runs again.
    /// </summary>
    private Data.Ui.Windows.WindowContext? Windows => _map.Viewer is { } viewer && _map.Session.Book is not null
        ? _windowContext ??= new(_map.Session, viewer, _strings, Faces)
        {
            Rules = RuleTexts,
            LeaderNames = Data.Ui.LeaderNameList.Load(GameData.FromGame("data/ui"), GameData.Language),
            ItemTexts = _stackTexts ??= Data.Ui.Windows.StackTexts.Load(GameData.RulesDir),
        }
        : null;
    /// <summary>
    /// The delegate reads Windows on each call, so it returns null for units shown while no window
    /// context exists.
    /// </summary>
    private Func<Rules.Battle.BattleUnit, Data.Menu.IScreenLogic?> BattleCard() => unit =>
    {
        var context = Windows;
        return context is null ? null : Data.Ui.Windows.UnitCardLogic.InBattle(context, unit.Id,
            unit.Type.Id, unit.Type.Level, unit.Hp, unit.Xp);
    };
    private Func<Rules.Battle.BattleUnit, (bool Leader, int Level)> BattleLevelMarks() => unit =>
    {
        var context = Windows;
        // Without a context, units get no leader mark and level 0.
        return context is null ? (false, 0) : Data.Ui.Windows.UnitCellsView.BattleLevelMarks(context, unit.Id);
    };

    private void OnWindowEvents(UiScreenView from, IReadOnlyList<Data.Ui.UiEvent> events)
    {
        var flow = Dialogs;
        foreach (var ev in events)
        {
            // Once the stack has changed in this batch, the rest of the events are dropped,
            // because the views are stale until SyncDialogs runs.
            if (_dialogsStale) break;
            // Only clicks, toggles and list confirmations carry an element; other events are
            // skipped.
            var element = ev is Data.Ui.UiClicked click ? click.Element
                : ev is Data.Ui.UiToggled toggle ? toggle.Element
                : ev is Data.Ui.UiListConfirmed confirmed ? confirmed.Element : null;
            if (element is null) continue;
            // Events from a window that is not the navigator's top are ignored, and the logic may
            // veto an element in the view's current state.
            if (from.Hosted != flow.Top) continue;
            if (from.Logic is { } logic && !logic.Allows(element, from.State)) continue;
            // Quitting returns at once, without draining or syncing the windows.
            if (from.Hosted == "DLG_OPTIONS" && element == "BTN_QUIT")
            {
                _leaving = true;
                QuitRequested?.Invoke();
                return;
            }
            // The report button on either palette screen opens the briefing directly, bypassing
            // the flow.
            if ((from.Hosted == "DLG_ISO_PAL" || from.Hosted == "DLG_ISO_LAND") && element == "BTN_REPORT")
            {
                OpenBriefing();
                continue;
            }
            if (flow.Activate(element) is not { } edge) continue;
            GD.Print($"dialog {edge.Action} {edge.From}.{edge.Element} -> {edge.Target ?? "-"}");
            switch (edge.Action)
            {
                // These cases keep _logics one shorter than the navigator stack. Open appends a
                // slot, which holds a message box when the edge carries a message and null
                // otherwise, so SyncDialogs builds the logic. Goto clears the top slot so the
                // replacing screen gets fresh logic, and Close drops the top slot.
                case Data.Ui.UiFlowAction.Open:
                    _logics.Add(edge.Target == "DLG_MESSAGE_BOX" && edge.Message is { } note
                        ? new Data.Ui.Windows.MessageBoxLogic(Text(note), null, null) : null);
                    break;
                case Data.Ui.UiFlowAction.Goto:
                    _logics[^1] = null;
                    break;
                case Data.Ui.UiFlowAction.Close:
                    _logics.RemoveAt(_logics.Count - 1);
                    break;
            }
            if (edge.Action is Data.Ui.UiFlowAction.Open or Data.Ui.UiFlowAction.Close or Data.Ui.UiFlowAction.Goto)
                _dialogsStale = true;
        }
        // Requests queued by the logic during these events are handled before the deferred sync.
        Drain(from);
        if (_dialogsStale) Callable.From(SyncDialogs).CallDeferred();
    }

    /// <summary>
    /// The screen and its logic slot are pushed together; the sync is scheduled only if none is
    /// already pending.
    /// </summary>
    private void OpenWindow(string screen, Data.Menu.IScreenLogic? logic)
    {
        Dialogs.Push(screen);
        _logics.Add(logic);
        if (_dialogsStale) return;
        _dialogsStale = true;
        Callable.From(SyncDialogs).CallDeferred();
    }

    private void Drain(UiScreenView view)
    {
        if (view.Logic is not Data.Ui.Windows.IWindowLogic logic) return;
        // Pulls requests until TakeRequest returns null. Map actions such as focus, aim and drop
        // are deferred so they run outside window handling.
        for (Data.Ui.Windows.UiRequest? request; (request = logic.TakeRequest()) is not null;)
            switch (request)
            {
                case Data.Ui.Windows.UiAsk ask:
                    OpenWindow("DLG_MESSAGE_BOX", Data.Ui.Windows.MessageBoxLogic.For(ask));
                    break;
                case Data.Ui.Windows.UiTell tell:
                    OpenWindow("DLG_MESSAGE_BOX", Data.Ui.Windows.MessageBoxLogic.For(tell));
                    break;
                case Data.Ui.Windows.UiOpen open:
                    OpenWindow(open.Screen, open.Logic);
                    break;
                case Data.Ui.Windows.UiFocus focus:
                    Callable.From(() => FocusStack(focus.StackId)).CallDeferred();
                    break;
                case Data.Ui.Windows.UiCast cast:
                    Callable.From(() => StartAim(cast.SpellId, cast.StackId, cast.ItemId)).CallDeferred();
                    break;
                case Data.Ui.Windows.UiDrop drop:
                    Callable.From(() => StartDrop(drop.StackId)).CallDeferred();
                    break;
                case Data.Ui.Windows.UiClose:
                    // A close is honoured only from the top window's own logic; a request from any
                    // other logic is ignored.
                    if (_logics.Count > 0 && ReferenceEquals(_logics[^1], view.Logic))
                    {
                        if (view.Logic is Data.Ui.Windows.ThiefActionsLogic { DropsRoute: true }) _map.DropRoute();
                        Dialogs.Pop();
                        _logics.RemoveAt(_logics.Count - 1);
                        // The sync is scheduled only when none is pending, then the flag is set.
                        if (!_dialogsStale) Callable.From(SyncDialogs).CallDeferred();
                        _dialogsStale = true;
                    }
                    break;
            }
    }

    private void SyncDialogs()
    {
        _dialogsStale = false;
        // The base screen is skipped, so index i here lines up with _logics[i] and
        // _dialogViews[i].
        var stack = Dialogs.Stack.Skip(1).ToList();
        int reused = 0;
        // Counts the leading views that still match by screen and by logic object. Views [A,B,C]
        // against stack [A,B,D] give 2, so C is closed with its sound and D is built.
        while (reused < _dialogViews.Count && reused < stack.Count
            && _dialogViews[reused].Hosted == stack[reused] && ReferenceEquals(_dialogViews[reused].Logic, _logics[reused])) reused++;
        // Rebuilt means some existing window was removed, which later triggers a map and panel
        // refresh.
        bool rebuilt = reused < _dialogViews.Count;
        for (int i = _dialogViews.Count - 1; i >= reused; i--)
        {
            var gone = _dialogViews[i].Hosted;
            if (gone is not null) WindowSound(gone, false);
            RemoveChild(_dialogViews[i]);
            _dialogViews[i].QueueFree();
            _dialogViews.RemoveAt(i);
        }
        for (int i = reused; i < stack.Count; i++)
        {
            // A built logic is stored back into its slot, so on the next sync the reference
            // matches and the view is reused.
            var logic = _logics[i] ?? DialogLogic(stack[i]);
            _logics[i] = logic;
            var view = new UiScreenView { Hosted = stack[i], Name = stack[i], SlotHost = _host, Logic = logic };
            if (Centered(stack[i]) is { } at) view.SlotAt = at;
            view.Fired += events => OnWindowEvents(view, events);
            view.DragCursorChanged += cursor => DragCursor(view, cursor);
            // Pointing at a window drains its pending requests, which covers logic that queues
            // work outside Fired events.
            view.Pointed += () =>
            {
                Drain(view);
                if (_dialogsStale) Callable.From(SyncDialogs).CallDeferred();
            };
            AddChild(view);
            _dialogViews.Add(view);
            WindowSound(stack[i], true);
        }
        // A window whose logic failed is removed along with everything above it, and a new sync is
        // already scheduled.
        if (DropFailed(reused)) return;
        // Only the topmost window receives unhandled input.
        for (int i = 0; i < _dialogViews.Count; i++) _dialogViews[i].SetProcessUnhandledInput(i == _dialogViews.Count - 1);
        // An open overlay keeps the map shut, as ShowOverlay left it.
        ShowMap(_dialogViews.Count == 0 && _overlay is null, _overlay is not null);
        // A newly opened top window is drained right away, so requests made while it opened take
        // effect.
        if (stack.Count > reused && _dialogViews.Count > 0)
        {
            Drain(_dialogViews[^1]);
            if (_dialogsStale) Callable.From(SyncDialogs).CallDeferred();
        }
        CourierOffers();
        if (!rebuilt) return;
        _map.Reload();
        SyncPanels();
        // When closing revealed an existing window and nothing new was built, that window resumes
        // from its state and is synced and drained.
        if (stack.Count == reused && reused > 0 && _dialogViews[^1] is { } front && front.Logic is Data.Ui.Windows.IWindowLogic again)
        {
            again.Resume(front.State);
            front.Sync();
            Drain(front);
            if (_dialogsStale) Callable.From(SyncDialogs).CallDeferred();
        }
    }

    /// <summary>Окно, не открывшееся из-за исключения логики, снимается.</summary>
    private bool DropFailed(int from)
    {
        // The search starts at from, so only views built in this sync are checked.
        int broken = _dialogViews.FindIndex(from, v => v.OpenFailed);
        if (broken < 0) return false;
        GD.PrintErr($"MapScreen: окно {_dialogViews[broken].Hosted} не открылось (логика упала) — снято");
        // Pops navigator entries and logic slots until the failed window and every window above it
        // are gone.
        while (_logics.Count > broken)
        {
            Dialogs.Pop();
            _logics.RemoveAt(_logics.Count - 1);
        }
        _dialogsStale = true;
        Callable.From(SyncDialogs).CallDeferred();
        return true;
    }

    private void DragCursor(UiScreenView view, string? cursor)
    {
        // During a drag, the drag image is combined with the requested cursor or DEFAULT;
        // otherwise the window's own cursor is restored when none is named.
        if (view.DragImage is { } drag)
        {
            Cursor.ShowWith("IsoCursr", cursor ?? "DEFAULT", drag, view.DragImageKey, animated: true);
            return;
        }
        if (cursor is not null) Cursor.Show(cursor);
        else ShowWindowCursor(view);
    }

    private Vector2? Centered(string screen)
    {
        // A host of 800x600 and a design of 500x400 give (150,100). A screen that has no design,
        // or that is at least as large as the host on both axes, gets null and keeps its default
        // position.
        var design = GameData.Content.Screens.FirstOrDefault(s => s.Id == screen)?.Design;
        return design is { } rect && (rect.Width < _host.X || rect.Height < _host.Y)
            ? new Vector2(MathF.Floor((_host.X - rect.Width) / 2f), MathF.Floor((_host.Y - rect.Height) / 2f)) : null;
    }

    private Data.Menu.IScreenLogic? DialogLogic(string id)
    {
        var saves = UiFlowView.SavesDir(OS.GetCmdlineUserArgs());
        var session = _map.Session;
        return id switch
        {
            "DLG_SAVE_GAME" => _saving = new Data.Play.SaveGameLogic(saves, session.Snapshot, Data.Play.AutoSave.Title(session.State)),
            "DLG_OPTIONS" => OptionsLogic(),
            "DLG_LOAD_GAME" => new Data.Play.LoadGameLogic(saves, path =>
            {
                // Only the first load request is forwarded; _leaving blocks any later one.
                if (_leaving) return;
                _leaving = true;
                GD.Print("dialog load " + path);
                LoadRequested?.Invoke(path);
            }),
            "DLG_QUEST_LOG" => Windows is { } windows ? new Data.Ui.Windows.QuestLogLogic(windows) : null,
            _ => null,
        };
    }

    private void OpenBriefing()
    {
        // The scenario is matched by id, ignoring case. Otherwise one is built from the saved
        // info, with the name used as the id when the id is empty.
        var info = _map.Session.State.Info;
        var scenario = GameData.Catalog.Scenarios.FirstOrDefault(
            s => s.Id.Equals(info.ScenarioId, StringComparison.OrdinalIgnoreCase))
            ?? new Data.Game.ScenarioInfo { Id = info.ScenarioId.Length > 0 ? info.ScenarioId : info.ScenarioName,
                File = "", Name = info.ScenarioName };
        OpenWindow("DLG_SCENARIO_BRIEFING", new Data.Ui.Windows.GameBriefingLogic(
            Text, scenario, _map.Session.State.EventProgress.Objective));
    }

    private void OnEntered(string siteId)
    {
        // Only capitals and villages open windows; other site kinds and unknown ids do nothing.
        var site = _map.Map.Sites.FirstOrDefault(s => s.Id.Equals(siteId, StringComparison.OrdinalIgnoreCase));
        if (site is null || Windows is not { } context) return;
        if (RiotRefused(site)) return;
        if (site.Kind == Rules.Map.SiteKind.Capital) OpenCapital(site.Id);
        else if (site.Kind == Rules.Map.SiteKind.Village)
            OpenWindow("DLG_CITY_STACK", new Data.Ui.Windows.CityStackLogic(context, site.Id, GameData.Content.Screens));
    }

    /// <summary>Взбунтовавшийся город не открывают.</summary>
    private bool RiotRefused(Rules.Map.MapSite site)
    {
        // Only villages can be refused, and only while Rioting reports true for their riot turn.
        if (site.Kind != Rules.Map.SiteKind.Village
            || !Rules.Map.Fortifications.Rioting(site.RiotTurn)) return false;
        OpenWindow("DLG_MESSAGE_BOX", new Data.Ui.Windows.MessageBoxLogic(Text("X005TA0689"), null, null));
        return true;
    }

    private void OpenCityArmy(string siteId)
    {
        if (Windows is not { } context) return;
        // Does nothing while any window is open. An id not found among the sites skips the riot
        // check and still opens the window.
        if (_dialogViews.Count > 0) return;
        if (_map.Map.Sites.FirstOrDefault(s => s.Id.Equals(siteId, StringComparison.OrdinalIgnoreCase)) is { } holder
            && RiotRefused(holder)) return;
        OpenWindow("DLG_CITY_STACK", new Data.Ui.Windows.CityStackLogic(context, siteId, GameData.Content.Screens));
    }
}
