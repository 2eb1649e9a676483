/*
 * Handles what happens after the map's popups close, and drives several map modes that each take
 * over the side panel and mouse input. Closing the current overlay decides the next step: a
 * chapter carry-over, leaving for the menu, the next queued overlay, the AI panels, or the chain
 * of turn-start prompts. The palette code keeps the resource panel, banners, minimap and the
 * hosted palette screen in line with `_palette`. Quick save on Q is allowed only when no mode,
 * dialog or walk is active, and it reports to the chat. Rod placement and spell aiming each add a
 * `SpellAim` input node and a marks node, and swap the panel; their Stop methods undo all of that
 * and can be called more than once safely.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using D2.Data;
using D2.Data.Gfx;
using D2.Data.Map;
using D2.Data.Menu;
using D2.Data.Play;
using D2.Data.Sound;
using D2.Data.Ui;
using D2.Data.Ui.Windows;
using Godot;
using D2.Rules.Map;

namespace D2.Godot;

/// <summary>Экран карты: оверлеи, палитра, быстрое сохранение, жезл и заклинания.</summary>
public partial class MapScreen : Node
{
    /// <summary>Экран закрылся: что он вернул в игру.</summary>
    private void OnOverlay(UiScreenView view, IReadOnlyList<UiEvent> events)
    {
        // Events from any view other than the current overlay are ignored, as are events with no
        // click on one of the comma-separated element ids in `_overlayClose`.
        if (!ReferenceEquals(view, _overlay) || events.OfType<UiClicked>().FirstOrDefault(c => _overlayClose.Split(',').Contains(c.Element)) is not { } clicked)
        {
            return;
        }
        // The game-over check reads the view before `_overlay` is cleared, so later steps no
        // longer depend on the overlay.
        var gameOver = view.Hosted == "DLG_END_WIN_LOSE_";
        _overlay = null;
        // Input is switched off at once, while the removal and freeing of the node wait until idle
        // time, so the view takes no more keys in between.
        view.SetProcessUnhandledInput(false);
        Callable.From(() => { RemoveChild(view); view.QueueFree(); }).CallDeferred();
        // `Remove` takes the answer callback out of `_overlayAnswers`, so each logic's answer
        // fires at most once. It is deferred, so it runs after the view has been detached.
        if (view.Logic is { } logic && _overlayAnswers.Remove(logic, out var answer))
        {
            Callable.From(() => answer(clicked.Element)).CallDeferred();
        }
        // When a won campaign chapter opens the carry-over dialog, that dialog takes over and the
        // screen does not go to the menu.
        if (gameOver && CarryToNextChapter())
        {
            return;
        }
        if (gameOver)
        {
            GD.Print("game over closed → menu");
            _leaving = true;
            QuitRequested?.Invoke();
            // With no `Session` to return to, no menu handles `QuitRequested`, so the whole tree
            // quits.
            if (Session is null)
            {
                GetTree().Quit();
            }
            return;
        }
        ReleaseHeldSelection();
        // Queued overlays appear one at a time: each close shows the next one before the map comes
        // back.
        if (_overlayQueue.Count > 0)
        {
            ShowOverlay();
            return;
        }
        if (_map.AiRunning)
        {
            // Оверлей закрылся во время разбора хода ИИ: показать панели ИИ.
            ShowAiPanels();
            return;
        }
        // Once the map is shown again, the turn summary and the leader-name, upgrade, gift and
        // event-battle prompts follow in this order.
        ShowMap(true, false);
        if (Windows is { } wc)
        {
            ShowTurnSummary(wc);
        }
        AskLeaderName();
        AskUpgrade();
        AskGiven();
        OpenEventBattle();
    }

    /// <summary>Выигранная глава кампании, не последняя: диалог переноса героя и предметов в следующую.</summary>
    private bool CarryToNextChapter()
    {
        var session = _map.Session;
        // Every condition must hold. A map without campaign info gives a null `LastChapter`, which
        // is not `false`, so no carry-over happens. A missing viewer is passed to `Won` as an
        // empty id.
        if (Session is not null && session.State.Info.Campaign?.LastChapter == false && session.Won(_map.Viewer ?? "") == true && Windows is { } context)
        {
            GD.Print("chapter won → carry over");
            OpenWindow("DLG_CARRY_ITEM_LEADER",
                new CarryOverLogic(context, carry => Callable.From(() =>
                {
                    // `_leaving` makes sure the next chapter is requested once, even if the dialog
                    // reports more than once.
                    if (_leaving)
                    {
                        return;
                    }
                    _leaving = true;
                    GD.Print($"carry hero={carry.Hero?.TypeId ?? "-"} items={carry.ItemTypes.Count}");
                    NextChapterRequested?.Invoke(carry);
                }).CallDeferred()));
            return true;
        }
        return false;
    }

    /// <summary>Мини-карта: перестроить заново.</summary>
    private void RebuildMiniMap()
    {
        // Without a minimap there is nothing to rebuild; the new one is placed again through
        // `Place`.
        if (_mini is null)
        {
            return;
        }
        RemoveChild(_mini);
        _mini.QueueFree();
        _mini = null;
        BuildMiniMap(GameData.Content.Screens, _map.Looks, _map.Viewer);
        Place();
    }

    /// <summary>Закрыть всплывающие, которые закрываются сами, принять имя героя и закрыть диалог чата.</summary>
    private void DismissPopups()
    {
        // Each `OnOverlay` call may show the next queued overlay, so the loop keeps going until
        // the current overlay is one that needs a real answer. Event popups are closed with
        // `BTN_RIGHTSIDE`, all the others with `BTN_OK`.
        while (_overlay is { } popup && Dismissable(popup))
        {
            OnOverlay(popup, [new UiClicked(popup.Hosted == "DLG_EVENT_POPUP" ? "BTN_RIGHTSIDE" : "BTN_OK")]);
        }
        AcceptLeaderName();
        CloseChats();
    }

    /// <summary>Живой диалог чата вверху стека закрывается своей кнопкой «Ok».</summary>
    private void CloseChats()
    {
        // Only the topmost dialog is checked, and only when the dialog list is not marked stale.
        if (_dialogViews.LastOrDefault() is not { } view || view.Logic is not ChatLogic { } chat || _dialogsStale)
        {
            return;
        }
        GD.Print("aichat ok " + chat.Summary);
        view.Step("click BTN_OK", out _);
    }

    /// <summary>Окна начала своего хода ещё ждут.</summary>
    private bool TurnWindowsPending
    {
        get
        {
            // The result is true while a dismissable overlay is up or a leader-name or chat dialog
            // is live; otherwise it falls back to `UpgradesPending`.
            if (!(_overlay is { } overlay && Dismissable(overlay))
                && !_logics.Any(l => l is LeaderNameLogic or ChatLogic))
            {
                return UpgradesPending;
            }
            return true;
        }
    }

    /// <summary>Всплывающий, который можно закрыть без ответа: событие, смена игрока, начало хода и возобновление.</summary>
    private bool Dismissable(UiScreenView view) => view.Hosted is "DLG_EVENT_POPUP" or "DLG_HOTSEAT_POPUP"
        || view.Logic is BeginTurnLogic
        || _resumeLogic is not null && view.Logic == _resumeLogic;

    /// <summary>Закрыть все окна начала хода подряд.</summary>
    private void DismissBeginTurn()
    {
        // This stops at the first overlay that is not a begin-turn window, even if more begin-turn
        // windows are queued behind it.
        while (_overlay is { } popup && popup.Logic is BeginTurnLogic)
        {
            OnOverlay(popup, [new UiClicked("BTN_OK")]);
        }
    }

    /// <summary>Диалог имени героя принимается кнопкой закрытия.</summary>
    private void AcceptLeaderName()
    {
        if (_dialogViews.FirstOrDefault(v => v.Logic is LeaderNameLogic) is { } view)
        {
            view.Step("click BTN_CLOSE", out _);
        }
    }

    /// <summary>Логика палитры карты: доли земель игроков по экономике книги.</summary>
    private MapPaletteLogic PaletteLogic
    {
        get
        {
            // The logic is built once and subscribed to `Changed` once; the later calls reuse it.
            // With no rule book the land-share source returns an empty list.
            if (_paletteLogic is not null)
            {
                return _paletteLogic;
            }
            _paletteLogic = new MapPaletteLogic(_palette,
                () => _map.Session.Book is { } book ? LandShare.Of(_map.Map, book.Economy) : [],
                Text);
            _paletteLogic.Changed += OnPaletteChanged;
            return _paletteLogic;
        }
    }

    /// <summary>Живой экран палитры — по <c>UiScreenView.Hosted</c>.</summary>
    private UiScreenView? PaletteView =>
        _screens.FirstOrDefault(v => v.Hosted is "DLG_ISO_PAL" or "DLG_ISO_LAND");

    /// <summary>Палитра переключилась: ресурсы и знамёна перерисованы; другой экран палитры — заменой.</summary>
    private void OnPaletteChanged()
    {
        // A toggle redraws resources and banners and saves the banner choice. A different palette
        // screen is swapped in deferred, outside the change callback.
        ApplyResources();
        UpdateBanners();
        SaveBanners();
        if (PaletteView is { } view && view.Hosted != _palette.Screen)
        {
            Callable.From(SwapPalette).CallDeferred();
        }
    }

    /// <summary>Панель ресурсов — по переключателю палитры и видимости экранов.</summary>
    private void ApplyResources()
    {
        if (_resourceView is not null)
        {
            // The resource panel shows only when the screens are visible and the palette's
            // resource switch is on.
            _resourceView.Visible = _screensVisible && _palette.Resources;
        }
    }

    /// <summary>Знамёна по зажатому Shift и переключателю палитры.</summary>
    private void UpdateBanners()
    {
        if (_map == null) return;
        // Shift counts only while the map pointer is enabled, so it has no effect during rod
        // placement. Example: banners off and Shift held with the pointer on gives `shown` true.
        bool shift = Input.IsKeyPressed(Key.Shift) && _map.PointerEnabled;
        bool shown = MapPalette.Banners || shift;
        if (_map.BannersShown != shown)
        {
            _map.BannersShown = shown;
        }
    }

    /// <summary>Заменить экран палитры на выбранный, на том же месте.</summary>
    private void SwapPalette()
    {
        // The check is repeated because the swap runs deferred and the screen may already match by
        // then.
        if (PaletteView is not { } old || old.Hosted == _palette.Screen)
        {
            return;
        }
        var index = _screens.IndexOf(old);
        // Both the position in `_screens` and the child order in the node tree are kept, so the
        // new screen draws in the same layer.
        var order = old.GetIndex();
        var fresh = new UiScreenView { Hosted = _palette.Screen, Name = _palette.Screen, SlotAt = old.SlotAt, SlotHost = _host, Logic = PaletteLogic };
        RemoveChild(old);
        old.QueueFree();
        _screens[index] = fresh;
        AddChild(fresh);
        MoveChild(fresh, order);
        fresh.Visible = _screensVisible;
        // The new screen takes the old one's input state, so a screen that was muted stays muted.
        fresh.SetProcessUnhandledInput(old.IsProcessingUnhandledInput());
        fresh.Fired += events => OnWindowEvents(fresh, events);
        // The navigator is reset to the new palette only when no more than one screen is on its
        // stack, so an open dialog chain is kept.
        if (_dialogs is null || _dialogs.Stack.Count <= 1)
        {
            _dialogs = new UiNavigator(GameData.Content.Flow, _palette.Screen);
        }
        if (_mini is not null)
        {
            // The minimap is hidden while the land palette is shown.
            _mini.Visible = _screensVisible && !_palette.Land;
        }
        CoverPalette();
        GD.Print("palette " + _palette.Screen + " " + PaletteLine());
    }

    /// <summary>Точка попадает в элемент поверх картинки палитры.</summary>
    private bool PaletteCovers(Vector2 local)
    {
        // Only `DLG_ISO_PAL` is tested. `local` is measured from the `IMG_PALMAP` rectangle, so
        // the rectangle's corner is added to get screen coordinates, and any element at that point
        // counts as covering.
        if (PaletteView is not { Hosted: "DLG_ISO_PAL" } view)
        {
            return false;
        }
        var image = view.State.Screen.Elements.FirstOrDefault(e => e.Id == "IMG_PALMAP")?.Rect;
        return image is { } r && view.State.ElementAt(r.X + (int)local.X, r.Y + (int)local.Y) is not null;
    }

    /// <summary>Состояние палитры строкой для следа.</summary>
    private string PaletteLine()
    {
        var (banners, shown) = _map.BannerCount();
        return $"палитра={PaletteView?.Hosted ?? "-"} ресурсы={(_resourceView is { Visible: true } ? 1 : 0)} "
            + $"знамёна={shown}/{banners} мини={(_mini is { Visible: true } ? 1 : 0)}";
    }

    /// <summary>Q: быстрое сохранение, когда оно разрешено.</summary>
    public override void _UnhandledInput(InputEvent @event)
    {
        // Only a fresh press counts; key-repeat echoes are ignored, so holding Q saves once.
        if (@event is InputEventKey { Pressed: true, Echo: false, Keycode: Key.Q } && QuickSaveAllowed)
        {
            WriteQuickSave();
        }
    }

    /// <summary>Быстрое сохранение разрешено только в спокойном своём ходе: без диалогов, боя, ходьбы, ИИ и режимов прицеливания.</summary>
    private bool QuickSaveAllowed =>
        _placed &&
        !_leaving &&
        _map.Viewer is not null &&
        !_map.AiRunning &&
        !_map.Walking &&
        _dialogViews.Count == 0 &&
        !_dialogsStale &&
        _overlay is null &&
        _battle is null &&
        _card is null &&
        !CoversMap &&
        _exchangePanel is null &&
        _dropPanel is null &&
        !Aiming &&
        _dropStack is null &&
        _exchangeStack is null &&
        _rodStack is null;

    /// <summary>Снимок текущей партии в слот быстрого сохранения с сообщениями в чате.</summary>
    private void WriteQuickSave()
    {
        // Without a saves directory nothing happens, not even the chat message.
        if (SavesDirOrNull() is not { } dir)
        {
            return;
        }
        // The snapshot is taken before the chat message and the write start.
        var state = _map.Session.Snapshot();
        var path = SaveWithChat("QuickSave", () => QuickSave.Write(dir, state));
        if (path is not null)
        {
            // Spaces in the chat lines are replaced with underscores, so the log line can still be
            // split on spaces.
            GD.Print($"quicksave {Path.GetFileName(path)} день={_map.Map.Turn} чат={string.Join("|", _chat?.Lines ?? Array.Empty<string>()).Replace(' ', '_')}");
        }
    }

    /// <summary>Каталог сохранений; при проверочном прогоне без явного <c>--saves</c> сохранять некуда.</summary>
    private string? SavesDirOrNull()
    {
        var args = OS.GetCmdlineUserArgs();
        // `&&` binds tighter than `||`: the result is null when there is no viewer, or in a
        // `--check` run without `--saves`.
        return _map.Viewer is null || args.Contains("--check") && MapSource.Arg(args, "--saves") is null
            ? null
            : UiFlowView.SavesDir(args);
    }

    /// <summary>Записать слот: сообщение о начале в чат, при удаче — о завершении.</summary>
    private string? SaveWithChat(string name, Func<string?> write)
    {
        // The start message is posted before writing; the done message only when `write` returns a
        // path. Only IO and access errors are caught, logged and turned into null; other
        // exceptions pass through.
        var (message, done) = QuickSave.Messages(Text, name);
        Chat(message);
        try
        {
            var path = write();
            if (path is not null)
            {
                Chat(done);
            }
            return path;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            GD.PrintErr($"MapScreen: «{name}» не записано: {e.Message}");
            return null;
        }
    }

    /// <summary>Сообщение в чат с меткой времени <c>Time.GetTicksMsec()</c>.</summary>
    private void Chat(string message)
    {
        if (_chat is null || _chatView is null)
        {
            return;
        }
        // The millisecond tick stamp is what `ExpireChat` later compares against.
        _chat.Say(message, (long)Time.GetTicksMsec());
        _chat.Show(_chatView.State);
        _chatView.Sync();
    }

    /// <summary>Убрать устаревшие сообщения чата.</summary>
    private void ExpireChat()
    {
        // The chat is redrawn only when `Expire` reports that something was removed.
        if (_chat is not null && _chatView is { } view && _chat.Expire((long)Time.GetTicksMsec()))
        {
            _chat.Show(view.State);
            view.Sync();
        }
    }

    /// <summary>Начать выбор клетки для жезла выбранного отряда.</summary>
    private void StartDropRod()
    {
        // No other targeting or exchange mode may be active, and the command needs the window
        // context, the side panel and a selected stack.
        if (_rodStack is not null || _exchangeStack is not null || _dropStack is not null
            || Aiming || CoversMap
            || Windows is not { } window || _panelView is null || _map.SelectedStack is not { } stack)
        {
            return;
        }
        // A refused start only shows the message and leaves no rod state behind.
        if (DropRodLogic.StartRefusal(window, stack.Id) is { } refusal)
        {
            GD.Print($"droprod refused {stack.Id} {refusal.Replace(' ', '_')}");
            OpenWindow("DLG_MESSAGE_BOX", new MessageBoxLogic(refusal, null));
            return;
        }
        _rodStack = stack.Id;
        _rodTarget = null;
        // `StopDropRod` is passed as the panel's way out, so closing the drop panel also ends the
        // mode.
        _rodPanel = ReplacePanel("DLG_DROP_BAG", new DropBagPanelLogic(window, stack.Id, "X005TA0284"), StopDropRod);
        _rodInput = new SpellAim
        {
            Name = "RodAim",
            MouseCell = MouseCell,
            Active = () => _rodStack is not null && _dialogViews.Count == 0,
        };
        _rodInput.Clicked += RodAt;
        // Cancel is deferred so the input node is not freed while it is still handling its own
        // event.
        _rodInput.Cancelled += () => Callable.From(StopDropRod).CallDeferred();
        _rodInput.Hovered += RodHover;
        AddChild(_rodInput);
        _rodMarkNode = new Node2D { Name = "RodMarks", ZIndex = 100 };
        _map.AddChild(_rodMarkNode);
        // The map pointer is turned off, so hovering and clicking on the map do nothing normal
        // while a cell is being picked.
        _map.PointerEnabled = false;
        GD.Print($"droprod start {stack.Id} at={stack.X},{stack.Y}");
    }

    private void StopDropRod()
    {
        // The early return makes repeated calls harmless, for example from both the panel and the
        // cancel key.
        if (_rodStack is null)
        {
            return;
        }
        _rodStack = null;
        _rodTarget = null;
        _rodInput?.QueueFree();
        _rodInput = null;
        _rodMarkNode?.QueueFree();
        _rodMarkNode = null;
        // The marks list is emptied along with its node, so `RodLine` reports no marks afterward.
        _rodMarks = [];
        if (_rodPanel is { } panel)
        {
            RestorePanel(panel);
        }
        _rodPanel = null;
        Cursor.Show(null);
        ShowMap(_dialogViews.Count == 0, playback: true);
        SyncPanels();
    }

    /// <summary>Наведение: курсор и отметки у клетки.</summary>
    private void RodHover(ValueTuple<int, int>? cell)
    {
        if (_rodStack is { } stackId && Windows is { } window)
        {
            // `_rodCursor` is kept for `RodLine`; off the map it reads "-" and the cursor is
            // hidden.
            _rodCursor = cell is { } at ? DropRodLogic.Cursor(window, stackId, at.Item1, at.Item2) : "-";
            Cursor.Show(cell is null ? null : _rodCursor);
            _rodMarks = cell is { } target && _map.Viewer is { } viewer
                ? SpellAimView.TargetMarks(_map.Session, viewer, target.Item1, target.Item2,
                    (x, y) => SpellAimView.OwnStackAt(_map.Session, viewer, x, y))
                : [];
            ShowMarks(_rodMarkNode, _rodMarks);
        }
    }

    /// <summary>Клик: неподходящая клетка — отказ (на своём отряде — его выбор); подходящая — путь к ней, повторный клик — вопрос.</summary>
    private void RodAt(ValueTuple<int, int> cell)
    {
        // The stack may be gone since the mode started; then the click is ignored.
        if (_rodStack is not { } stackId || Windows is not { } window || !_map.Map.Stacks.TryGetValue(stackId, out var stack))
        {
            return;
        }
        if (DropRodLogic.Refusal(window, stackId, cell.Item1, cell.Item2) is { } refusal)
        {
            GD.Print($"droprod at {cell.Item1},{cell.Item2} отказ={refusal.Replace(' ', '_')}");
            // A refused cell shows a message when there is one. Otherwise a click on an own stack
            // leaves rod mode and passes the click to the map.
            if (DropRodLogic.ClickMessage(window, stackId, cell.Item1, cell.Item2) is { } note)
            {
                OpenWindow("DLG_MESSAGE_BOX", new MessageBoxLogic(Text(note), null));
            }
            else if (SpellAimView.OwnStackAt(_map.Session, _map.Viewer ?? "", cell.Item1, cell.Item2))
            {
                StopDropRod();
                _map.Click(cell.Item1, cell.Item2);
            }
            return;
        }
        // `near` means the stack can place the rod without walking first.
        var near = !DropRodLogic.NeedsWalk(stack, cell.Item1, cell.Item2);
        // The first click on a cell only previews the path to it; a second click on the same cell
        // goes on. Example: click (5,7) shows a path, a second click on (5,7) asks the question,
        // and a click on (6,7) shows a new path instead.
        if (_rodTarget != (cell.Item1, cell.Item2))
        {
            _rodTarget = (cell.Item1, cell.Item2);
            _map.Click(cell.Item1, cell.Item2);
            GD.Print($"droprod path {cell.Item1},{cell.Item2} точек={_map.Preview?.Points.Count ?? 0}");
            return;
        }

        if (!DropRodLogic.AsksToday(_map.Preview, cell.Item1, cell.Item2, near))
        {
            // Сегодня не дойти: обычный ход туда, без жезла.
            GD.Print($"droprod walk {cell.Item1},{cell.Item2} — сегодня не дойти, обычный ход");
            StopDropRod();
            _map.Click(cell.Item1, cell.Item2);
            return;
        }
        // The mode ends at once, and the question closes over `stackId`, `cell` and `near`, so a
        // "yes" still places the rod after the mode is gone.
        OpenWindow("DLG_MESSAGE_BOX",
            new MessageBoxLogic(DropRodLogic.Question(window), () => PlaceRodAt(stackId, cell, near)));
        StopDropRod();
    }

    /// <summary>Ответ «да»: рядом — жезл сразу; иначе отряд идёт к клетке, жезл по приходу.</summary>
    private void PlaceRodAt(string stackId, ValueTuple<int, int> cell, bool near)
    {
        if (near)
        {
            // Next to the cell, the stack acts in place and the rod is placed at once.
            _map.Session.ActInPlace(stackId, false);
            RodPlaced(stackId, cell.Item1, cell.Item2);
        }
        else
        {
            _map.Select(stackId);
            // When the walk starts, the target is stored and `RodAfterWalk` places the rod once
            // walking ends; if it does not start, nothing is stored.
            if (_map.WalkBeside(stackId, cell.Item1, cell.Item2))
            {
                _rodAfterWalk = (stackId, cell.Item1, cell.Item2);
                GD.Print($"droprod walk {cell.Item1},{cell.Item2} — идёт, жезл по приходу");
            }
            else
            {
                GD.Print($"droprod walk {cell.Item1},{cell.Item2} — ход не начался, жезла нет");
            }
        }
    }

    /// <summary>Ходьба окончена: поставить жезл, если отряд встал рядом с клеткой.</summary>
    private void RodAfterWalk()
    {
        // This does nothing until a target is pending and walking has stopped; the target is then
        // cleared, so the placement is tried only once.
        if (_rodAfterWalk is not ({ } stackId, var x, var y) || _map.Walking)
        {
            return;
        }
        _rodAfterWalk = null;
        // Только если отряд жив и встал рядом.
        if (_map.Map.Stacks.TryGetValue(stackId, out var stack) && !DropRodLogic.NeedsWalk(stack, x, y))
        {
            RodPlaced(stackId, x, y);
        }
        else
        {
            GD.Print($"droprod walk {x},{y} — не дошёл, жезла нет");
        }
    }

    private void RodPlaced(string stackId, int x, int y)
    {
        // `PlaceRod` returns null on success or a refusal text; both cases are logged with the
        // owner's gold.
        var error = _map.Session.PlaceRod(stackId, x, y);
        GD.Print($"droprod placed {stackId} at={x},{y} {(error is null ? "жезл" : "отказ=" + error.Replace(' ', '_'))} "
            + $"золото={_map.Map.Players[_map.Map.Stacks[stackId].Owner].Bank.Gold}");
        // Ground, map and panels are refreshed so the new rod and the spent gold show.
        _map.RefreshGround();
        _map.Reload();
        SyncPanels();
    }

    /// <summary>Состояние запроса о жезле в строке кадра — для <c>--check</c> и следа.</summary>
    private string RodLine() =>
        $"жезл={_rodStack ?? "-"} курсор={_rodCursor} отметка={MarksLine(_rodMarks)} панель={(_rodPanel is not null ? "DLG_DROP_BAG" : "-")}";

    /// <summary>Звук открытия или закрытия окна.</summary>
    private void WindowSound(string screen, bool opened)
    {
        // Only screens with a sound for the given direction play one.
        if ((opened ? WindowSounds.Open(screen) : WindowSounds.Close(screen)) is { } fx)
        {
            GameAudio.Of(this).PlayFx("Midgard", fx);
        }
    }

    /// <summary>Курсор клетки, создаётся при первом обращении.</summary>
    private AnimatedCursor Cursor
    {
        get
        {
            // The cursor node is created and added on first use and reused after that.
            if (_cursor is null)
            {
                _cursor = new AnimatedCursor { Name = "Cursor" };
                AddChild(_cursor);
            }
            return _cursor;
        }
    }

    private IReadOnlyDictionary<string, SpellText> SpellTexts =>
        _spellTexts ??= SpellBookLogic.LoadTexts(GameData.RulesDir);

    /// <summary>Книга заклинаний; без известных заклинаний — сообщение.</summary>
    private void OpenSpellBook()
    {
        // The book does not open over a dialog, during spell aiming or while a drop is in
        // progress.
        if (Windows is not { } view || _dialogViews.Count > 0 || _aimSpell is not null || _dropStack is not null)
        {
            return;
        }
        if (!CastSpellLogic.AnyKnown(view))
        {
            OpenWindow("DLG_MESSAGE_BOX", new MessageBoxLogic(Text("X005TA0406"), null));
            return;
        }
        OpenWindow("DLG_CAST_SPELL", new CastSpellLogic(view, SpellTexts));
    }

    /// <summary>Свиток жезла для выбранного отряда; открыть нельзя — сообщение.</summary>
    private void OpenWandScroll()
    {
        if (Windows is null)
        {
            return;
        }
        // `stackId` may be null when nothing is selected; `CanOpen` decides whether that is
        // enough.
        var stackId = _map.SelectedStack?.Id;
        if (!WandScrollLogic.CanOpen(Windows, stackId))
        {
            OpenWindow("DLG_MESSAGE_BOX", new MessageBoxLogic(Text("X005TA0027"), null));
            return;
        }
        // Stack texts are loaded lazily and cached in `_stackTexts`.
        OpenWindow("DLG_WAND_SCROLL", new WandScrollLogic(Windows, stackId, SpellTexts, _stackTexts ??= StackTexts.Load(GameData.RulesDir)));
    }

    /// <summary>Исследование заклинаний (<c>DLG_RESEARCH_SPELL</c>); без магического героя — сообщение.</summary>
    private void OpenResearch()
    {
        if (Windows is not { } view)
        {
            return;
        }
        if (!ResearchSpellLogic.HasMagic(view))
        {
            OpenWindow("DLG_MESSAGE_BOX", new MessageBoxLogic(Text("X005TA0405"), null));
            return;
        }
        OpenWindow("DLG_RESEARCH_SPELL", new ResearchSpellLogic(view, SpellTexts));
    }

    /// <summary>Выбор цели заклинания на карте: панель заклинания, область и ввод.</summary>
    private void StartAim(string spellId, string? stackId = null, string? itemId = null)
    {
        // Aiming starts only with the side panel present, no aim already running, no capital open
        // and no drop in progress.
        if (Windows is not { } view || _panelView is null || _aimSpell is not null || CapitalOpen || _dropStack is not null)
        {
            return;
        }
        _aimSpell = spellId;
        // An item source is recorded only when both the stack and the item ids are given.
        _aimItem = stackId is not null && itemId is not null ? (stackId, itemId) : null;
        _aimPanel = ReplacePanel("DLG_STRAT_SPELL", new StratSpellLogic(view, spellId, SpellTexts), StopAim);
        _aimArea = new Node2D { Name = "SpellArea", ZIndex = 100 };
        _map.AddChild(_aimArea);
        _aimInput = new SpellAim
        {
            Name = "SpellAim",
            MouseCell = MouseCell,
            Active = () => Aiming && _dialogViews.Count == 0,
        };
        _aimInput.Clicked += Target;
        _aimInput.Cancelled += () => Callable.From(StopAim).CallDeferred();
        _aimInput.Hovered += ShowArea;
        AddChild(_aimInput);
        ShowMap(_dialogViews.Count == 0, playback: true);
        GD.Print("aim start " + spellId);
    }

    /// <summary>Конец выбора цели: вернуть панель и убрать область.</summary>
    private void StopAim()
    {
        // Without a replaced panel there is no aim to end, so repeated calls return here.
        if (_aimPanel is not { } old || _panelView is null)
        {
            return;
        }
        _aimSpell = null;
        _aimItem = null;
        _aimPanel = null;
        _aimInput?.QueueFree();
        _aimInput = null;
        RestorePanel(old);
        _aimArea?.QueueFree();
        _aimArea = null;
        // Clearing the aim layer with an empty list removes the highlighted area from the map.
        _map.ShowLayered(AimChannel, []);
        _aimView = null;
        Cursor.Show(null);
        ShowMap(_dialogViews.Count == 0, playback: true);
        SyncPanels();
    }

    private bool Aiming => _aimSpell is not null;
}
