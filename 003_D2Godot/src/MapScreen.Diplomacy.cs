/*
 * Runs the map-screen modes that swap the side panel for another screen and later put it back: the
 * race-relations chart with its field over the board and a gold popup, and two pick-a-cell modes
 * for dropping a bag and for exchange. Each mode first refuses to start while another mode is
 * active, then replaces the panel and adds its input nodes, and on closing restores the panel,
 * clears the cursor and calls ShowMap and SyncPanels. Where screens are moved by hand here, each
 * AddChild or RemoveChild is paired with the matching change to _screens so the list mirrors the
 * tree. Grant and notice watches are hooked once per session, and what they catch becomes queued
 * windows, overlays or selection changes. A leader-naming prompt asks each human on turn 1 of a
 * new game.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using D2.Data.Map;
using D2.Data.Menu;
using D2.Data.Play;
using D2.Data.Sound;
using D2.Data.Ui;
using D2.Data.Ui.Windows;
using D2.Rules.Map;
using Godot;

namespace D2.Godot;

public partial class MapScreen : Node
{
    private void ShowWindowCursor(UiScreenView window)
    {
        // Finds the content screen whose Id matches the window's Hosted name; when UiCursor.Of
        // yields no value the current cursor is left unchanged.
        UiCursor? screenCursor = UiCursor.Of(GameData.Content.Screens.FirstOrDefault(s => s.Id == window.Hosted));
        if (screenCursor.HasValue)
        {
            Cursor.ShowUi(screenCursor.Value);
        }
    }

    /// <summary>Clears or repaints the cell highlight, only while the game board shows.</summary>
    private void UpdateHighlight()
    {
        if (_map is null)
            return;
        // The cell highlight needs the setting on and nothing else owning the board: no AI turn,
        // no covering screen, dialog, overlay or battle, and the map box visible. An explicit
        // _highlightCell wins over the mouse cell, and a false result passes null, which clears
        // the highlight.
        bool mapHighlight = _settings.IsoHighlight && !_map.AiRunning && !CoversMap && _dialogViews.Count == 0 && _overlay is null && _battle is null && _mapBox.Visible;
        _map.Highlight(mapHighlight ? _highlightCell ?? MouseCell() : null);
    }

    private string CursorAt((int X, int Y) cell)
    {
        GameSession session = _map.Session;
        // The last lambda counts a cell as reachable for a stack only when PathTo returns more
        // than one point.
        var cursorContext = new MapCursors.Context(session.Looks, session.Book, _map.Viewer, _map.Selected, null, (x, y) => _map.Scene.Hidden(x, y), (stack, x, y) => session.PathTo(stack, x, y).Points.Count > 1);
        return MapCursors.At(cursorContext, cell.X, cell.Y);
    }

    /// <summary>Puts the gold popup in place of the resource board, or takes it away and brings the board back.</summary>
    private void GoldOnly(bool on)
    {
        // The resource board is only detached, not freed, so closing can put it back. The
        // _goldView null test stops a second call from adding a second popup.
        if (on && _goldView is null)
        {
            var shared = _resourceView;
            if (shared != null && _screens.Remove(shared))
                RemoveChild(shared);
            _goldView = AddScreen("DLG_ISO_GOLDPOPUP", Vector2.Zero, new GoldPanelLogic(() =>
            {
                // Read on each refresh, so the popup follows the current viewer; with no viewer or
                // no player entry it shows 0.
                var viewer = _map.Viewer;
                return viewer != null && _map.Map.Players.TryGetValue(viewer, out var player) ? player.Bank.Gold : 0L;
            }));
        }
        else if (!on)
        {
            var gold = _goldView;
            if (gold != null)
            {
                _goldView = null;
                RemoveChild(gold);
                gold.QueueFree();
                _ = _screens.Remove(gold);
                var shared = _resourceView;
                // The board is re-added only if it is not already listed, so it is never added
                // twice.
                if (shared != null && !_screens.Contains(shared))
                {
                    AddChild(shared);
                    _screens.Add(shared);
                }
            }
        }
    }

    /// <summary>True while the race chart is open.</summary>
    private bool DiplomacyOpen => _diploPanel is not null;

    /// <summary>True while the map-covering screens own the board — they need it blacked out.</summary>
    private bool CoversMap => CapitalOpen || DiplomacyOpen;

    /// <summary>Opens race relations: the chart takes the place of the side panel, the gold popup replaces the resource board, and the relations field lands over the board area.</summary>
    private void OpenDiplomacy()
    {
        // Opening is refused while the chart or capital screen is already up, while aiming, or
        // during a bag drop, because each of these holds the side panel.
        if (DiplomacyOpen || CapitalOpen || Aiming || _dropStack is not null)
            return;
        WindowContext? windows = Windows;
        if (windows is null || _panelView is null)
            return;
        // Race names are loaded on the first open and kept in _diploRaces for later opens.
        _diplo = new DiplomacyModel(windows, _diploRaces ?? (_diploRaces = RaceNames.Load(GameData.RulesDir)));
        // Model changes reach SyncDiplomacy through CallDeferred, so the redraw runs after the
        // handler that raised the change has finished.
        _diplo.Changed += () => Callable.From(SyncDiplomacy).CallDeferred();
        var panel = new UiScreenView { Hosted = "DLG_DIPLOMACY", Name = "DLG_DIPLOMACY", SlotAt = _panelView.SlotAt, SlotHost = _host, Logic = new DiplomacyPanelLogic(_diplo, SpellTexts) };
        panel.Fired += events =>
        {
            foreach (var uiEvent in events)
            {
                // Closing is deferred so the panel is not freed while its own Fired event is still
                // being handled.
                if (uiEvent is UiClicked && uiEvent.Element == "BTN_BACK")
                    Callable.From(CloseDiplomacy).CallDeferred();
            }

            Drain(panel);
        };
        panel.Pointed += () => Drain(panel);
        // The side panel is detached but kept in _panelView so CloseDiplomacy can restore it.
        RemoveChild(_panelView);
        _ = _screens.Remove(_panelView);
        AddChild(panel);
        _screens.Add(panel);
        _diploPanel = panel;
        BuildDiplomacyField();
        int cover = CoverPalette();
        GoldOnly(true);
        ShowMap(_dialogViews.Count == 0, true);
        SyncPanels();
        GD.Print($"diplomacy open {DiplomacyLine()} пал_выкл={cover}");
    }

    /// <summary>The field over the board behind the chart, rebuilt on each open and each change.</summary>
    private void BuildDiplomacyField()
    {
        if (_diplo is null)
            return;
        UiScreenView? old = _diploField;
        if (old != null)
        {
            RemoveChild(old);
            old.QueueFree();
            _ = _screens.Remove(old);
        }
        _diploField = new UiScreenView { Hosted = "DLG_ISO_DIPLO", Name = "DLG_ISO_DIPLO", SlotAt = _mapRect.Position, SlotHost = _host, Logic = new DiplomacyFieldLogic(_diplo) };
        UiScreenView field = _diploField;
        field.Pointed += () => Drain(field);
        AddChild(_diploField);
        // Placed just above _mapBox in child order, so the field draws over the board.
        MoveChild(_diploField, _mapBox.GetIndex() + 1);
        _screens.Add(_diploField);
    }

    /// <summary>The relations changed: redraws the chart, the field behind it and the gold popup.</summary>
    private void SyncDiplomacy()
    {
        UiScreenView? view = _diploPanel;
        // A deferred sync arriving after CloseDiplomacy finds no panel and does nothing.
        if (view?.Logic is not DiplomacyPanelLogic logic)
            return;
        // The field is rebuilt rather than refreshed, and BuildDiplomacyField frees the previous
        // one first.
        BuildDiplomacyField();
        logic.Refresh(view.State);
        view.Sync();
        UiScreenView? goldView = _goldView;
        if (goldView?.Logic is GoldPanelLogic goldLogic)
        {
            goldLogic.Refresh(goldView.State);
            goldView.Sync();
        }
        Drain(view);
        ShowMap(_dialogViews.Count == 0, true);
        SyncPanels();
    }

    private void CloseDiplomacy()
    {
        UiScreenView? panel = _diploPanel;
        // The guard makes a repeated close, such as a second deferred call, harmless.
        if (panel is null || _panelView is null)
            return;
        _diploPanel = null;
        if (_diploField is UiScreenView field)
        {
            RemoveChild(field);
            field.QueueFree();
            _ = _screens.Remove(field);
        }
        _diploField = null;
        _diplo = null;
        RemoveChild(panel);
        panel.QueueFree();
        _ = _screens.Remove(panel);
        // The side panel saved by OpenDiplomacy is put back into both the tree and _screens.
        AddChild(_panelView);
        _screens.Add(_panelView);
        // On close only the side effect of CoverPalette is needed. Its count is used only for the
        // open log line.
        _ = CoverPalette();
        GoldOnly(false);
        ShowMap(_dialogViews.Count == 0, true);
        SyncPanels();
    }

    /// <summary>Clicking a tab selects that race.</summary>
    private void DiplomacySelect(int slot)
    {
        if (_diplo is null)
            return;
        // Tabs count from 1 while the selection index counts from 0, and out-of-range slots are
        // clamped. For example, slot 1 selects index 0, and slot 9 with 4 players selects index 3.
        _diplo.Selected = Math.Clamp(slot - 1, 0, _diplo.Players.Count - 1);
        _diplo.Notify();
    }

    private string DiplomacyLine()
    {
        DiplomacyPanelLogic? panel = _diploPanel?.Logic as DiplomacyPanelLogic;
        DiplomacyFieldLogic? field = _diploField?.Logic as DiplomacyFieldLogic;
        if (panel is null || field is null)
            return "дипломатии нет";
        // Logs the chart and field summaries, the viewer's gold, whether the tribute and alliance
        // buttons are enabled, and whether the gold popup is visible. It expects _map.Viewer to be
        // set while the chart is open.
        return $"{field.Summary} {panel.Summary} золото={_map.Map.Players[_map.Viewer!].Bank.Gold} дань={(_diploPanel!.State.IsEnabled("BTN_GIVE_RESS") ? 1 : 0)} союз={(_diploPanel.State.IsEnabled("BTN_PROPOSE_ALLIANCE") ? 1 : 0)} полоса_золота={((_goldView?.Visible) == true ? 1 : 0)}";
    }

    /// <summary>Starts picking the cell where the stack drops a bag: the side panel gives way to the drop panel.</summary>
    private void StartDrop(string stackId)
    {
        // A drop cannot start while another drop or spell aiming is under way.
        if (_dropStack is not null || Aiming)
            return;
        WindowContext? windows = Windows;
        if (windows is null || _panelView is null)
            return;
        _dropStack = stackId;
        _dropPanel = ReplacePanel("DLG_DROP_BAG", new DropBagPanelLogic(windows, stackId, "X005TA0156"), StopDrop);
        // Through Active, the aim input responds only while the drop is still on and no dialog is
        // open.
        _dropInput = new SpellAim { Name = "DropAim", MouseCell = MouseCell, Active = () => _dropStack != null && _dialogViews.Count == 0 };
        _dropInput.Clicked += DropAt;
        // Cancellation is deferred so the input node is not freed inside its own event.
        _dropInput.Cancelled += () => Callable.From(StopDrop).CallDeferred();
        _dropInput.Hovered += DropHover;
        AddChild(_dropInput);
        // The map's own pointer handling is switched off while a cell is being picked.
        _map.PointerEnabled = false;
        MapStack moving = _map.Map.Stacks[stackId];
        GD.Print($"pickup start {stackId} at={moving.X},{moving.Y} {Text("X005TA0156").Replace(' ', '_')}");
    }

    private void StopDrop()
    {
        if (_dropStack is null)
            return;
        // Clearing _dropStack first also makes the aim input's Active test false at once.
        _dropStack = null;
        _dropInput?.QueueFree();
        _dropInput = null;
        UiScreenView? oldPanel = _dropPanel;
        if (oldPanel is not null)
            RestorePanel(oldPanel);
        _dropPanel = null;
        // A null cursor removes the bag cursor that DropHover set.
        Cursor.Show(null);
        ShowMap(_dialogViews.Count == 0, true);
        SyncPanels();
    }

    /// <summary>The cursor over the board while dropping: the bag cursor where the drop is allowed, none elsewhere.</summary>
    private void DropHover((int X, int Y)? cell)
    {
        // A null result from DropCheck means the drop is allowed there, so only then is the bag
        // cursor shown; any reason string hides it.
        string? where = cell.HasValue && _dropStack is string stack && _map.Session.DropCheck(stack, cell.Value.X, cell.Value.Y, out _) is null ? "TAKEBAG" : null;
        Cursor.Show(where);
    }

    private void DropAt((int X, int Y) cell)
    {
        string? stack = _dropStack;
        if (stack != null)
        {
            WindowContext? windows = Windows;
            if (windows != null)
            {
                // DropBag returns a refusal reason, or null on success with head filled in; the
                // log shows whichever applies.
                string? reason = _map.Session.DropBag(stack, cell.X, cell.Y, out var head);
                GD.Print($"pickup at {cell.X},{cell.Y} {(reason ?? head).Replace(' ', '_')}");
                if (reason is null)
                {
                    // On success the stack acts in place, the mode ends and the map reloads before
                    // the pickup window opens. Stack texts are loaded once and cached.
                    _map.Session.ActInPlace(stack, false, 0);
                    StopDrop();
                    _map.Reload();
                    OpenWindow("DLG_PICKUP_DROP", new PickupDropLogic(windows, stack, head, _stackTexts ?? (_stackTexts = StackTexts.Load(GameData.RulesDir)), GameData.Content.Screens));
                }
            }
        }
    }

    private void StartExchange()
    {
        // An exchange is refused while another exchange or a drop is active, while aiming, or
        // while a covering screen is open.
        if (_exchangeStack is not null || _dropStack is not null || Aiming || CoversMap)
            return;
        WindowContext? windows = Windows;
        if (windows is null || _panelView is null)
            return;
        MapStack? stack = _map.SelectedStack;
        // Only the selected stack can start an exchange, and only if the session allows it.
        if (stack is null || !_map.Session.CanExchange(stack.Id))
            return;
        _exchangeStack = stack.Id;
        _exchangePanel = ReplacePanel("DLG_DROP_BAG", new DropBagPanelLogic(windows, stack.Id, "X005TA0157"), StopExchange);
        _exchangeInput = new SpellAim { Name = "ExchangeAim", MouseCell = MouseCell, Active = () => _exchangeStack != null && _dialogViews.Count == 0 };
        _exchangeInput.Clicked += ExchangeAt;
        _exchangeInput.Cancelled += () => Callable.From(StopExchange).CallDeferred();
        _exchangeInput.Hovered += ExchangeHover;
        AddChild(_exchangeInput);
        // Target marks get their own node on the map at ZIndex 100 so they draw above the map's
        // other content.
        _exchangeMarkNode = new Node2D { Name = "ExchangeMarks", ZIndex = 100 };
        _map.AddChild(_exchangeMarkNode);
        _map.PointerEnabled = false;
        GD.Print($"exchange start {stack.Id} at={stack.X},{stack.Y}");
    }

    private void StopExchange()
    {
        if (_exchangeStack is null)
            return;
        _exchangeStack = null;
        _exchangeInput?.QueueFree();
        _exchangeInput = null;
        _exchangeMarkNode?.QueueFree();
        _exchangeMarkNode = null;
        // The marks node is freed and the list is emptied together, so no stale marks remain for
        // the next exchange.
        _exchangeMarks = [];
        UiScreenView? oldPanel = _exchangePanel;
        if (oldPanel is not null)
            RestorePanel(oldPanel);
        _exchangePanel = null;
        Cursor.Show(null);
        ShowMap(_dialogViews.Count == 0, true);
        SyncPanels();
    }

    private void ExchangeHover((int X, int Y)? cell)
    {
        Cursor.Show(ExchangeCursorAt(cell));
        // Marks come from TargetMarks around the hovered cell, with the viewer's own stacks as the
        // target test. With no cell, no active exchange or no viewer, the list is empty and
        // ShowMarks clears the marks.
        _exchangeMarks = cell.HasValue && _exchangeStack is not null && _map.Viewer is string viewer
            ? SpellAimView.TargetMarks(_map.Session, viewer, cell.Value.X, cell.Value.Y, (x, y) => SpellAimView.OwnStackAt(_map.Session, viewer, x, y))
            : [];
        ShowMarks(_exchangeMarkNode, _exchangeMarks);
    }

    /// <summary>
    /// Uses the same rule as DropHover: ExchangeCursor appears only where ExchangeCheck gives no
    /// reason.
    /// </summary>
    private string? ExchangeCursorAt((int X, int Y)? cell) =>
        cell.HasValue && _exchangeStack is string stack && _map.Session.ExchangeCheck(stack, cell.Value.X, cell.Value.Y, out _) is null ? ExchangeCursor : null;

    private void ExchangeAt((int X, int Y) cell)
    {
        string? stack = _exchangeStack;
        if (stack != null)
        {
            WindowContext? windows = Windows;
            if (windows != null)
            {
                // The click only checks the target; the exchange itself is left to the
                // ExchangeLogic window, which opens after the mode has stopped.
                string? reason = _map.Session.ExchangeCheck(stack, cell.X, cell.Y, out var head);
                GD.Print($"exchange at {cell.X},{cell.Y} {(reason ?? head).Replace(' ', '_')}");
                if (reason is null)
                {
                    StopExchange();
                    OpenWindow("DLG_EXCHANGE", new ExchangeLogic(windows, stack, head, GameData.Content.Screens));
                }
            }
        }
    }

    /// <summary>Hooks the grant watch to the current session once, for human players and the viewer.</summary>
    private void WatchGiven()
    {
        GameSession session = _map.Session;
        // Comparison is by reference, so the watch is hooked again only for a different session
        // object, and repeated calls return at once.
        if (ReferenceEquals(_givenSession, session))
            return;
        if (_givenSession is not null && _givenWatch is not null)
            _givenSession.Unwatch(_givenWatch);

        // Queued grant windows belong to the old session and are dropped.
        _givenQueue.Clear();
        _givenSession = session;
        // The viewer is read through a lambda, so the watch follows whoever is viewing at the
        // time.
        _givenWatch = new GivenWatch(id => session.State.Info.Humans.Contains(id, StringComparer.OrdinalIgnoreCase), () => _map.Viewer);
        session.Watch(_givenWatch);
    }

    /// <summary>Grants not yet shown — queued unshown, or found but not yet asked for.</summary>
    private bool GivenPending => _givenQueue.Count > 0 || _logics.Any(l => l is GiveItemLogic) || (_map.Viewer is string viewer && (_givenWatch?.Has(viewer) ?? false));

    /// <summary>Shows each granted item once, gathering the grants when none are queued.</summary>
    private void AskGiven()
    {
        // Nothing is shown while leaving, during an AI turn, a walk, a battle or an overlay, while
        // any logic window is open, or while dialogs are stale. This keeps grant windows from
        // stacking on other screens.
        if (_leaving || _map.AiRunning || _map.Walking || _battle is not null || _overlay is not null || _logics.Count > 0 || _dialogsStale)
            return;
        WindowContext? windows = Windows;
        if (windows is null || _map.Viewer is not string viewer || _givenWatch is not GivenWatch watch)
            return;
        // The watch is drained only when the queue is empty. Each sight becomes a batch, and only
        // the batch's first entry is flagged. For example, sights holding 3 items and 1 item queue
        // four windows, with the 1st and 4th flagged as first.
        if (_givenQueue.Count == 0)
        {
            foreach (var sight in watch.Take(viewer))
            {
                IReadOnlyList<GivenEntry> batch = GivenWatch.Entries(sight, _map.Map);
                foreach (var given in batch.Index())
                    _givenQueue.Enqueue(new GiveItemLogic(windows, given.Item, given.Index == 0, SpellTexts));
            }
        }
        if (_givenQueue.Count == 0)
            return;
        // Only one window opens per call; the rest stay queued for later calls.
        GiveItemLogic next = _givenQueue.Dequeue();
        GD.Print($"giveitem window human={viewer} {next.Summary}");
        OpenWindow(next.Screen, next);
        // A sound plays only when OfGiven returns one for the entry's first flag.
        string? sound = WindowSounds.OfGiven(next.First);
        if (sound != null)
            GameAudio.Of(this).PlayFx("Midgard", sound);
    }

    /// <summary>Feeds the grant watch a test grant of the named kind and shows it; returns how many ids it held, -1 without a viewer.</summary>
    private int GivenForCheck(string what)
    {
        WatchGiven();
        string? viewer = _map.Viewer;
        GivenWatch? watch = _givenWatch;
        if (viewer is null || watch is null)
            return -1;
        MapState map = _map.Map;
        // Only "spell" makes a spell grant. "empty" gives no ids, "spell" takes the first two
        // spell keys in ordinal order, and any other value takes the items of the first
        // viewer-owned stack that has items, or none.
        TurnSightKind kind = what == "spell" ? TurnSightKind.SpellsGiven : TurnSightKind.ItemsGiven;
        IReadOnlyList<string> ids = what switch
        {
            "empty" => [],
            "spell" => [.. SpellTexts.Keys.Order(StringComparer.Ordinal).Take(2)],
            _ => map.Stacks.Values.Where(s => s.Owner.Equals(viewer, StringComparison.OrdinalIgnoreCase) && s.Items.Count > 0).Select(s => s.Items).FirstOrDefault() ?? []
        };
        // A made-up sight at 0,0 goes straight into the watch, and PumpOverlays then shows what it
        // produced.
        watch.Happened(new TurnSight(kind, viewer, 0, 0, "CHECK") { Ids = ids, Library = what == "spell" });
        PumpOverlays();
        return ids.Count;
    }

    /// <summary>Hooks the notice watch to the current session once, for human players.</summary>
    private void WatchNotices()
    {
        GameSession session = _map.Session;
        // Same once-per-session hooking as WatchGiven, but there is no queue to clear and no
        // viewer to track.
        if (ReferenceEquals(_noticeSession, session))
            return;
        if (_noticeSession is not null && _noticeWatch is not null)
            _noticeSession.Unwatch(_noticeWatch);

        _noticeSession = session;
        _noticeWatch = new NoticeWatch(id => session.State.Info.Humans.Contains(id, StringComparer.OrdinalIgnoreCase));
        session.Watch(_noticeWatch);
    }

    /// <summary>Takes the sights caught for the viewer and handles each in order.</summary>
    private void PumpNotices(bool messagesOnly)
    {
        if (_map.Viewer is not string viewer || _noticeWatch is not NoticeWatch watch)
            return;
        // The messagesOnly flag is passed straight to Take, which decides which sights are
        // returned.
        foreach (var sight in watch.Take(viewer, messagesOnly))
            Notice(sight, viewer);
    }

    /// <summary>One sight: a message window, a chat, or the viewer's own stack selected or deselected.</summary>
    private void Notice(TurnSight sight, string viewer)
    {
        GameSession session = _map.Session;
        // Cases that handle a sight return; a case that breaks falls through to the generic
        // message after the switch.
        switch (sight.Kind)
        {
            case TurnSightKind.ResourcesCaptured:
                // Overlays are queued rather than opened, to be shown later in order.
                _overlayQueue.Enqueue(("DLG_BEGIN_TURN", new CaptureResourcesLogic(sight.Bank, Text), "BTN_OK"));
                GD.Print($"notice resources loser={sight.Id} казна={sight.Bank.Gold}/{sight.Bank.Infernal}/{sight.Bank.Life}/{sight.Bank.Death}/{sight.Bank.Runic}/{sight.Bank.Grove}");
                return;
            case TurnSightKind.Looted:
                string text = NoticeWatch.RuinLoot(sight.Bank, Text);
                _overlayQueue.Enqueue(("DLG_MESSAGE_BOX", new NoticeLogic(text, "ENTRRUIN"), "BTN_OK,BTN_YES,BTN_NO"));
                GD.Print($"notice Looted for={sight.PlayerId} ruin={sight.Id} золото={sight.Bank.Gold} текст={text.Replace(' ', '_').Replace('\n', '/')}");
                return;
            case TurnSightKind.AiChat:
                // An AI chat window opens only when the session's Book is a GameBook. Otherwise
                // the sight falls through to the generic message, and race names are loaded once
                // and cached.
                if (session.Book is GameBook book)
                {
                    ChatLogic chat = ChatLogic.Of(sight, session.Map, book, _raceNames ?? (_raceNames = RaceNames.Load(GameData.RulesDir)), Text);
                    OpenWindow("DLG_CHAT_AI", chat);
                    GD.Print($"notice AiChat for={sight.PlayerId} from={sight.Id} {chat.Summary}");
                    return;
                }
                break;
            case TurnSightKind.OwnerChanged:
                // A stack that now belongs to the viewer is selected only if its Inside list is
                // empty; either way the sight is logged and the method returns.
                if (session.Map.Stacks.TryGetValue(sight.Id, out var stack) && stack.Owner.Equals(viewer, StringComparison.OrdinalIgnoreCase))
                {
                    if (stack.Inside.Length == 0)
                        _map.Select(stack.Id);
                    GD.Print($"notice select stack={stack.Id} {(stack.Inside.Length == 0 ? "выделен" : "в_укреплении")}");
                    return;
                }
                if (sight.Kind == TurnSightKind.OwnerChanged)
                {
                    // Otherwise the stack is no longer the viewer's, and it is deselected if it
                    // was the selected one.
                    if (string.Equals(_map.Selected, sight.Id, StringComparison.OrdinalIgnoreCase))
                    {
                        _map.Deselect(sight.Id);
                        GD.Print($"notice deselect stack={sight.Id}");
                    }
                    return;
                }
                // Never reached: the kind check above always holds in this case.
                break;
        }

        // Any remaining kind gets a message box only when NoticeWatch.Text returns text. Unit
        // names come from the window context when there is one, and raw ids otherwise.
        if (NoticeWatch.Text(sight, session.Map, GameData.Catalog, Text, Windows is WindowContext windows ? windows.UnitName : id => id) is string message)
        {
            _overlayQueue.Enqueue(("DLG_MESSAGE_BOX", new NoticeLogic(message), "BTN_OK,BTN_YES,BTN_NO"));
            GD.Print($"notice {sight.Kind} for={sight.PlayerId} other={sight.Id} текст={message.Replace(' ', '_')}");
        }
    }

    /// <summary>True for a freshly started game: its first leader is to be named, a loaded one's is not.</summary>
    public bool NewGame { get; set; }

    /// <summary>Asks a player to name their first leader, once per player.</summary>
    private void AskLeaderName()
    {
        GameSession session = _map.Session;
        // Waits for the AI turn and any pending begin-turn window to finish before asking.
        if (!LeaderNameDue(out var viewer, out var hero) || _map.AiRunning || BeginTurnPending)
            return;
        WindowContext? windows = Windows;
        if (windows is null)
            return;
        // The viewer is marked as named before the window opens, so they are asked only once even
        // if the window closes without a name.
        _named.Add(viewer);
        GD.Print($"first leader name human={viewer} default={hero.Race.Replace(' ', '_')}");
        // The rename callback captures this hero's id, so the name goes to the first leader found
        // here.
        OpenWindow("DLG_GETINFO_BOX", new LeaderNameLogic(windows, hero.Lord, hero.Race, name => session.RenameLeader(hero.Hero, name)));
    }

    /// <summary>True while the beginning of the game has a leader to be named, and says whose.</summary>
    private bool LeaderNameDue(out string viewer, out (string Hero, string Lord, string Race) hero)
    {
        GameSession session = _map.Session;
        // The out values are set before any early return so that callers always receive values.
        viewer = "";
        hero = default;
        if (!NewGame || _leaving || Windows is null || session.Map.Turn != 1)
            return false;
        CampaignRun? campaign = session.State.Info.Campaign;

        // Campaign games past chapter 0 skip naming; chapter 0 or no campaign still asks.
        if (campaign is { Chapter: > 0 })
            return false;
        // The player whose turn it is must be a human, not yet named, without an entry in
        // _summaryWatches, and have a first leader.
        if (_map.Viewer is string whoseTurn
            && session.State.Info.Humans.Contains(whoseTurn, StringComparer.OrdinalIgnoreCase)
            && !_named.Contains(whoseTurn)
            && !_summaryWatches.ContainsKey(whoseTurn)
            && session.FirstLeader(whoseTurn) is { } firstLeader)
        {
            viewer = whoseTurn;
            hero = firstLeader;
            return true;
        }
        return false;
    }
}
