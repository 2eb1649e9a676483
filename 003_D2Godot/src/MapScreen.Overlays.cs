/*
 * Queues and shows the map's modal overlay windows: turn and hotseat announcements, resume and
 * conquest messages, event popups, leader upgrades, the end-of-game export and epilogue, and
 * battles started by events. PumpOverlays is the central step. It fills _overlayQueue in a fixed
 * order and, when _overlay is null, hands the next entry to ShowOverlay. Keys made of (viewer,
 * turn) make each announcement queue only once, and the Pending properties hold event popups back
 * until upgrades, gifts, the turn announcement and leader naming are done. Message-box answers are
 * callbacks stored in _overlayAnswers under the window's logic object.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using D2.Data.Game;
using D2.Data.Menu;
using D2.Data.Play;
using D2.Data.Ui;
using D2.Data.Ui.Windows;
using D2.Rules.Battle;
using D2.Rules.Map;
using Godot;
using GArea = Godot.Rect2;
using GVector2 = Godot.Vector2;

namespace D2.Godot;

/// <summary>
/// Хост всей партии: главная карта, битвы и оконная система.
/// </summary>
public partial class MapScreen : Node
{
    /// <summary>Окно имени лидера открыто или ещё должно открыться.</summary>
    private bool LeaderNamePending => _logics.Any(l => l is LeaderNameLogic) || LeaderNameDue(out _, out _);

    /// <summary>Объявление хода на экране, в очереди или ещё должно появиться.</summary>
    private bool BeginTurnPending =>
        _overlay?.Logic is BeginTurnLogic
        || _overlayQueue.Any(o => o.Logic is BeginTurnLogic)
        || BeginTurnDue(out _, out _);

    /// <returns>Нужно ли объявить начало хода хозяину, который смотрит на карту; тогда отдаёт его и доход.</returns>
    private bool BeginTurnDue(out string viewer, out Bank income)
    {
        // Both out values are set first, so every false return leaves an empty viewer and
        // Bank.Zero.
        var s = _map!.Session;
        viewer = "";
        income = Bank.Zero;
        // There is no announcement while leaving, during an AI turn, after the game is over,
        // without a viewer, or for a viewer missing from the human list (compared
        // case-insensitively).
        if (_leaving || _map.AiRunning || s.Over || _map.Viewer is not { } v
            || !s.State.Info.Humans.Contains(v, StringComparer.OrdinalIgnoreCase))
            return false;
        // For example, viewer "p1" on day 5 gives the key ("p1", 5). Once it is stored in
        // _turnAnnounced, that day is never announced again for that viewer.
        var key = (v, s.Map.Turn);
        if (_turnAnnounced == key)
            return false;
        // && binds tighter than ||. In a loaded game the very first check only records the key, so
        // the day already in progress is not announced. A null income also marks the day as
        // handled, with no window.
        if (_turnAnnounced == null && !NewGame || s.TurnIncome(v) is not { } due)
        {
            _turnAnnounced = key;
            return false;
        }

        (viewer, income) = (v, due);
        return true;
    }

    /// <summary>
    /// The key is written before the window is queued, so BeginTurnPending then stays true through
    /// the queue check rather than through BeginTurnDue.
    /// </summary>
    private void AnnounceTurn(GameSession session)
    {
        // While any window logic is open this returns without recording the key, and a later pump
        // tries again.
        if (!BeginTurnDue(out var viewer, out var income) || _logics.Count > 0)
            return;

        _turnAnnounced = (viewer, session.Map.Turn);
        _overlayQueue.Enqueue(("DLG_BEGIN_TURN", new BeginTurnLogic(session.Map.Turn, income, Text), "BTN_OK"));
        GD.Print($"begin turn human={viewer} day={session.Map.Turn} доход={income.Gold}/{income.Infernal}/{income.Life}/{income.Death}/{income.Runic}/{income.Grove}");
    }

    public event Action<CarryOver>? NextChapterRequested;

    /// <summary>Загруженная партия: при входе показывает <c>X005TA0828</c> (игра за одним компьютером)
    /// или <c>X005TA0079</c> с номером текущего дня.</summary>
    private void ResumeMessage(GameSession session)
    {
        // Runs at most once per screen and only for a loaded game that is not over; _resumeQueued
        // blocks repeats.
        if (_resumeQueued || Session is null || NewGame || session.Over)
            return;
        _resumeQueued = true;
        var key = session.Hotseat ? "X005TA0828" : "X005TA0079";
        // The day is formatted with the invariant culture, so turn 12 always becomes "12" whatever
        // the system locale.
        var text = Text(key).Replace("%NUMBER%", session.Map.Turn.ToString(System.Globalization.CultureInfo.InvariantCulture), StringComparison.Ordinal);
        _resumeLogic = new MessageLogic(text);
        _overlayQueue.Enqueue(("DLG_MESSAGE_BOX", _resumeLogic, "BTN_OK,BTN_YES,BTN_NO"));
        GD.Print($"resume message day={session.Map.Turn} hotseat={(session.Hotseat ? 1 : 0)}");
    }

    /// <summary>
    /// Собирает окна хода в очередь и показывает следующее, когда на экране нет другого.
    /// </summary>
    private void PumpOverlays()
    {
        // Nothing is queued or shown while a battle is on screen or the screen is leaving.
        if (_battle != null || _leaving)
            return;
        var session = _map!.Session;
        WatchGiven();
        WatchNotices();
        WatchSummaries();
        // In hotseat play the handoff popup appears once for each (active human, day) pair.
        // _turnShown changes only when the player is found in Players.
        if (session.Hotseat && !session.Over)
        {
            var turn = (session.ActiveHuman, session.Map.Turn);
            if (turn != _turnShown && session.Map.Players.TryGetValue(session.ActiveHuman, out var human))
            {
                _turnShown = turn;
                _overlayQueue.Enqueue(("DLG_HOTSEAT_POPUP", new HotseatTurnLogic(human, GameData.Catalog, Text), "BTN_OK"));
                GD.Print($"hotseat turn human={human.Id} day={session.Map.Turn}");
                // A player whose capital has been captured gets the capture question queued right
                // after the handoff popup.
                if (human.CapturedBy.Length > 0)
                    AskCaptured(human.Id);
                // The map switches to the new player's view, and the minimap is rebuilt to match.
                if (!string.Equals(_map.Viewer, human.Id, StringComparison.OrdinalIgnoreCase))
                {
                    _map.ChangeViewer(human.Id);
                    RebuildMiniMap();
                }
            }
        }

        // These calls run in this order, so the queue holds the resume message before the turn
        // announcement, conquests and notices.
        ResumeMessage(session);
        AnnounceTurn(session);
        AnnounceConquests(session);
        PumpNotices(_map.AiRunning);

        QueueUpgrades();
        // Each Ask runs only when nothing is on screen or queued. The check repeats because the
        // one before it may have opened a window.
        if (_overlay == null && _overlayQueue.Count == 0)
            AskLeaderName();
        if (_overlay == null && _overlayQueue.Count == 0)
            AskUpgrade();

        if (_overlay == null && _overlayQueue.Count == 0 && !UpgradesPending)
            AskGiven();

        // Event popups wait until upgrades, gifts, the turn announcement, leader naming and a
        // thief result are finished. They also wait during an AI turn, and then stay in the
        // session until a later pump.
        if (_map.Viewer is { } viewer
            && !_map.AiRunning && !UpgradesPending && !GivenPending && !BeginTurnPending && !LeaderNamePending && !ThiefResultOpen)
            foreach (var msg in session.TakeMessages(viewer))
            {
                _overlayQueue.Enqueue(
                    ("DLG_EVENT_POPUP",
                     new EventPopupLogic(msg, Windows is { } w ? w.UnitName : null),
                     "BTN_RIGHTSIDE"));
                GD.Print($"event popup {msg.EventId} for={msg.PlayerId} day={msg.Day} text={PopupBrief(msg.Popup.Text)}");
            }

        // The end of the game is handled once; _endQueued blocks repeats on later pumps.
        if (session.Over && !_endQueued)
        {
            _endQueued = true;
            var who = _map.Viewer ?? "";
            // If GameEnd.Message returns null, the empty string is used as the message.
            var message = GameEnd.Message(session.State.Info, who, session.Map, GameData.Catalog, Text) ?? "";

            // Экспорт предлагается раньше эпилога.
            if (session.ExportOffered(who))
                AskExport(message);
            else
            {
                // Without an export offer the result message is queued directly, followed by the
                // epilogue.
                _overlayQueue.Enqueue(("DLG_MESSAGE_BOX", new MessageLogic(message), "BTN_OK,BTN_YES,BTN_NO"));
                QueueEpilogue();
            }
            GD.Print($"game over winner={session.State.Info.Winner} viewer={who} won={(session.Won(who) == true ? 1 : 0)}");
        }

        // If no overlay was ready, direct windows and the next event battle are tried instead.
        if (_overlay == null && _overlayQueue.Count > 0)
            ShowOverlay();
        else if (_overlay == null)
        {
            AskLeaderName();
            AskUpgrade();
            AskGiven();
            OpenEventBattle();
        }

        ReleaseHeldSelection();
    }

    /// <summary>Отпускает удержанный выбор, когда ни на экране, ни в очереди нет окон событий.</summary>
    private void ReleaseHeldSelection()
    {
        // A held selection stays held while a unit is walking.
        if (!_map!.SelectionHeld || _map.Walking)
            return;
        // The selection is released only when no event popup is shown or queued and the map
        // reports no selection popups waiting.
        if (_overlay?.Logic is EventPopupLogic
            || _overlayQueue.Any(o => o.Logic is EventPopupLogic)
            || _map.SelectionPopupsPending)
            return;
        _map.ReleaseSelection();
    }

    /// <summary>
    /// Новости и окна событий, собранные во время хода компьютера, ставятся в очередь и показываются сразу.
    /// </summary>
    private void ShowAiPopups()
    {
        if (_leaving || _battle != null || _map?.Viewer is not { } viewer)
            return;
        // Unlike PumpOverlays, this does not wait for upgrades, gifts or a turn announcement
        // before taking the viewer's messages.
        PumpNotices(true);
        foreach (var msg in _map.Session.TakeMessages(viewer))
        {
            _overlayQueue.Enqueue(("DLG_EVENT_POPUP", new EventPopupLogic(msg, Windows is { } w ? w.UnitName : null), "BTN_RIGHTSIDE"));
            GD.Print($"event popup {msg.EventId} for={msg.PlayerId} day={msg.Day} ai=1 text={PopupBrief(msg.Popup.Text)}");
        }

        if (_overlay == null && _overlayQueue.Count > 0)
            ShowOverlay();
    }

    /// <summary>Первые <c>40</c> знаков текста в одну строку, пробелы заменены подчёркиваниями.</summary>
    private static string PopupBrief(string text)
    {
        // \r is removed first, so a CRLF pair becomes a single slash. For example "Hello
        // world\r\nNext" becomes "Hello_world/Next".
        var flat = text.Replace("\r", "").Replace('\n', '/').Replace(' ', '_');
        return flat.Length <= 40 ? flat : flat[..40];
    }

    /// <summary>Окно события или новости на экране, в очереди или ещё ждёт показа.</summary>
    private bool AiPopupShowing =>
        _overlay?.Logic is EventPopupLogic or NoticeLogic
        || _overlayQueue.Any(o => o.Logic is EventPopupLogic or NoticeLogic)
        || !_logics.Any(l => l is ChatLogic)
        && _map?.Viewer is { } viewer && (_noticeWatch?.HasMessages(viewer) ?? false);

    private bool ThiefResultOpen => _logics.Any(l => l is ThiefResultLogic);

    /// <summary>Апгрейды лидеров ждут в очереди или их окно открыто.</summary>
    private bool UpgradesPending => _upgradeQueue.Count > 0 || _logics.Any(l => l is UpgradeLeaderLogic);

    /// <summary>
    /// The upgrade queue is rebuilt once per (viewer, day). A new key always clears what was left
    /// from the previous one.
    /// </summary>
    private void QueueUpgrades()
    {
        var session = _map!.Session;
        if (_leaving || _map.AiRunning || _map.Viewer is not { } viewer || session.Book == null)
            return;
        var key = (viewer, session.Map.Turn);
        // A null _upgradesFor means this is the first call since the screen was created.
        var first = _upgradesFor == null;
        if (_upgradesFor == key)
            return;
        _upgradesFor = key;
        _upgradeQueue.Clear();

        // При первом заходе в загруженную партию очередь не набирается, для гостя тоже.
        if ((!first || NewGame) && session.State.Info.Humans.Contains(viewer, StringComparer.OrdinalIgnoreCase))
            foreach (var id in UpgradeLeaderQueue.For(session, viewer))
                _upgradeQueue.Enqueue(id);

        if (_upgradeQueue.Count > 0)
            GD.Print($"upgrade queue human={viewer} day={session.Map.Turn} stacks={string.Join(",", _upgradeQueue)}");
    }

    /// <summary>
    /// Открывает окно апгрейда для первого отряда из очереди, у которого оно есть; если таких нет,
    /// оверлеи прокачиваются заново.
    /// </summary>
    private void AskUpgrade()
    {
        // Upgrade windows open only when no other window logic is open and the dialogs are not
        // stale.
        if (_leaving || _map!.AiRunning || _battle != null || _logics.Count > 0 || _dialogsStale || Windows is not { } w)
            return;

        if (_upgradeQueue.Count == 0)
            return;
        // Skill texts are loaded on first use and cached in _skillTexts.
        var texts = _skillTexts ??= SkillTexts.Load(GameData.RulesDir);
        // Ids whose stack has no upgrade window are dequeued and dropped; the first one that has a
        // window opens it and stops the loop.
        while (_upgradeQueue.Count > 0)
        {
            var id = _upgradeQueue.Dequeue();
            if (UpgradeLeaderQueue.Window(w, id, texts) is { } ui)
            {
                GD.Print($"upgrade leader stack={id} pending={_map.Map.Stacks[id].UpgradeCount} offer={UpgradeLeaderQueue.Offer(_map.Session, id).Count}");
                OpenWindow(ui.Screen, ui.Logic);
                return;
            }
        }

        // When the queue empties without a window, a deferred pump gives the other waiting
        // overlays their turn.
        Callable.From(PumpOverlays).CallDeferred();
    }

    /// <summary>
    /// Подтверждает открытые апгрейды лидеров кнопкой OK, по одному за кадр (не больше 64),
    /// и затем ждёт ещё три кадра.
    /// </summary>
    private async System.Threading.Tasks.Task AcceptUpgrades()
    {
        if (!UpgradesPending)
            return;
        // The limit of 64 ends the loop even if upgrade windows keep reopening.
        for (var accepted = 0; accepted < 64 && UpgradesPending; accepted++)
        {
            // A leader-name window is accepted first on each pass.
            AcceptLeaderName();
            // Only the topmost dialog is clicked, and only when it is an upgrade window.
            if (_dialogViews.Count > 0 && _dialogViews[^1] is { Logic: UpgradeLeaderLogic skill } dialog)
            {
                dialog.Step("click BTN_OK", out _);
                // -1 is logged when the stack no longer exists on the map.
                GD.Print($"upgrade accept {skill.Summary} отложено={(_map!.Map.Stacks.TryGetValue(skill.StackId, out var owing) ? owing.UpgradeCount : -1)}");
            }

            // Waiting one frame lets the accepted window close and the next one open before the
            // next pass.
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        }

        for (var i = 0; i < 3; i++)
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
    }

    /// <summary>
    /// Открывает следующую битву из событий; при игре за одним компьютером сначала зовёт хозяина
    /// обороняющегося отряда.
    /// </summary>
    private void OpenEventBattle()
    {
        // While the defender's call popup is waiting, _defenderCalled blocks this method.
        if (_battle != null || _leaving || _defenderCalled || _map!.Session.Book == null
            || _map.Session.NextEventBattle() is not { } state)
            return;
        // The first time a battle is seen, its defender is called. The callback stores the state
        // and calls this method again, and reference equality then skips the call. When
        // CallDefender returns false, the battle opens at once.
        if (!ReferenceEquals(_eventBattleCalled, state)
            && CallDefender(state.DefenderGroup, () =>
            {
                _eventBattleCalled = state;
                OpenEventBattle();
            }))
            return;

        var session = _map.Session;
        // This is false when there is no viewer or the attacking stack is gone.
        var playerIsAttacker = _map.Viewer is { } viewer
            && session.Map.Stacks.TryGetValue(state.AttackerGroup, out var attacker)
            && attacker.Owner.Equals(viewer, StringComparison.OrdinalIgnoreCase);
        ShowMap(false, false);
        _battle = new BattleScreen
        {
            Name = "Battle",
            Standalone = false,
            Prepared = state,
            Rules = session.Book.Rules,
            Rng = session.Rng,
            PlaceName = MapBattle.PlaceOf(session.Map, state.DefenderGroup),
            PlayerIsAttacker = playerIsAttacker,
            OwnsAttackerStack = MapBattle.OwnsAttackerStack(session.Map, state.AttackerGroup, _map.Viewer),
            BothHuman = D2.Data.Play.HotseatCalls.BothHuman(session, state.AttackerGroup, state.DefenderGroup),
            OwnName = session.OwnName,
            CardLogic = BattleCard(),
            LevelMarks = BattleLevelMarks()
        };
        // Both handlers are attached before AddChild, so no event from the new scene is missed.
        _battle.Closed += CloseBattle;
        _battle.EndReached += EndBattleOnScreen;
        AddChild(_battle);
        GD.Print($"eventbattle start attacker={state.AttackerGroup} defender={state.DefenderGroup} units={state.Units.Count} " +
                 $"place={_battle.PlaceName}");
        // Continue is called right away only when the viewer is not the attacker.
        if (!playerIsAttacker)
            _battle.Continue(200);
    }

    /// <returns>Был ли вызван хозяин обороняющегося отряда прежде, чем бой показывается вовсе.</returns>
    private bool CallDefender(string defenderGroup, Action open)
    {
        // When HotseatCalls.Defender yields no (defender, target) pair, no call is made and the
        // caller opens the battle directly.
        if (D2.Data.Play.HotseatCalls.Defender(_map!.Session, defenderGroup, Text) is not (var defender, var target))
            return false;
        var logic = new HotseatTurnLogic(defender, GameData.Catalog, Text, HotseatCall.Defend, null, target);
        _overlayQueue.Enqueue(("DLG_HOTSEAT_POPUP", logic, "BTN_OK"));
        // The flag stays set until the popup's answer callback clears it and reopens the battle.
        _defenderCalled = true;
        _overlayAnswers[logic] = _ =>
        {
            _defenderCalled = false;
            open();
        };
        GD.Print($"hotseat defend human={defender.Id} target={target.Replace(' ', '_')}");
        if (_overlay == null)
            ShowOverlay();
        return true;
    }

    /// <summary>
    /// Ставит в очередь окно конца сценария — победа или поражение хозяина, который смотрит на карту.
    /// </summary>
    private void QueueEpilogue()
    {
        var session = _map!.Session;

        var scenario = GameData.Catalog.Scenario(session.State.Info.ScenarioId);
        // Won returns a nullable result, and only true counts as a win. A null result, or a
        // missing viewer passed as "", shows the losing screen.
        _overlayQueue.Enqueue(("DLG_END_WIN_LOSE_", new EndScenarioLogic(session.Won(_map.Viewer ?? "") == true, scenario, Text), "BTN_CLOSE"));
    }

    private void AskExport(string message)
    {
        // %WIN% inside the question text is replaced with the game-end message.
        var ask = MessageBoxLogic.For(new UiAsk(Text("X005TA0894").Replace("%WIN%", message, StringComparison.Ordinal), () => { }));
        _overlayQueue.Enqueue(("DLG_MESSAGE_BOX", ask, "BTN_YES,BTN_NO"));
        _overlayAnswers[ask] = Outcome;
        return;

        void Outcome(string button)
        {
            GD.Print($"export ask answer={button}");
            // Any answer other than Yes, or no window context, skips the export and goes straight
            // to the epilogue.
            if (button != "BTN_YES" || Windows is not { } context)
            {
                EpilogueNow();
                return;
            }

            // Stack texts are loaded on first use and cached in _stackTexts.
            var texts = _stackTexts ??= StackTexts.Load(GameData.RulesDir);
            // When the leader picker finishes, the epilogue is queued with a deferred call.
            OpenWindow("DLG_LEADER_PICKER",
                new LeaderPickerLogic(context, UiFlowView.LeadersDir(OS.GetCmdlineUserArgs()),
                    done: () => Callable.From(EpilogueNow).CallDeferred(),
                    manage: id => new ManageStackLogic(context, id, GameData.Content.Screens, texts)));
        }
    }

    /// <summary>
    /// The overlay is shown immediately only when nothing is on screen; otherwise it waits its turn
    /// in the queue.
    /// </summary>
    private void EpilogueNow()
    {
        QueueEpilogue();
        if (_overlay == null)
            ShowOverlay();
    }

    /// <summary>
    /// Хозяин, чья столица захвачена: <c>Yes</c> — закончить ход, иначе выйти из партии.
    /// </summary>
    private void AskCaptured(string human)
    {
        var ask = MessageBoxLogic.For(new UiAsk(Text("X005TA0914"), () => { }));
        _overlayQueue.Enqueue(("DLG_MESSAGE_BOX", ask, "BTN_YES,BTN_NO"));
        _overlayAnswers[ask] = button =>
        {
            GD.Print($"captured human={human} answer={button}");
            if (button == "BTN_YES")
            {
                // Yes ends the turn of the player whose capital fell.
                EndTurn();
                return;
            }
            // Setting _leaving stops all further overlay pumping before quitting is requested.
            _leaving = true;
            QuitRequested?.Invoke();
            // With no Session the application itself quits.
            if (Session == null)
                GetTree().Quit();
        };

        GD.Print($"captured ask human={human}");
    }

    /// <summary>
    /// Сообщает о столицах, захваченных хозяином, который смотрит на карту. Первый вызов только
    /// запоминает уже захваченных; захваты другими людьми ждут своего хозяина.
    /// </summary>
    private void AnnounceConquests(GameSession session)
    {
        // Each player whose CapturedBy is non-empty counts as conquered.
        var captured = session.Map.Players.Values.Where(p => p.CapturedBy.Length > 0).ToList();
        // The first call only seeds _conquered, so capitals lost before the screen opened are
        // never announced.
        if (_conquered == null)
        {
            _conquered = captured.Select(p => p.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
            return;
        }

        foreach (var loser in captured.Where(p => !_conquered.Contains(p.Id)))
        {
            var byViewer = string.Equals(loser.CapturedBy, _map!.Viewer, StringComparison.OrdinalIgnoreCase);
            // A capital taken by another human is not recorded. It stays new and is checked again
            // on every pump, and it is announced once that human becomes the viewer.
            if (!byViewer
                && session.State.Info.Humans.Contains(loser.CapturedBy, StringComparer.OrdinalIgnoreCase))
                continue;
            // Capitals taken by the viewer or by a non-human are recorded here, but only the
            // viewer's captures get a message.
            _conquered.Add(loser.Id);
            if (!byViewer)
                continue;

            // If the race is missing from the catalog, its raw RaceId replaces %RACE%.
            var info = GameData.Catalog.Races.FirstOrDefault(r => r.Id.Equals(loser.RaceId, StringComparison.OrdinalIgnoreCase));
            var text = Text("X005TA0775").Replace("%RACE%", info == null ? loser.RaceId : Text(info.NameText), StringComparison.Ordinal);

            _overlayQueue.Enqueue(("DLG_MESSAGE_BOX", new MessageLogic(text), "BTN_OK,BTN_YES,BTN_NO"));
            GD.Print($"conquered race={loser.RaceId} by={loser.CapturedBy}");
        }
    }

    private void ShowOverlay()
    {
        // The queue must be non-empty here; every caller checks _overlayQueue.Count first.
        var (screen, logic, close) = _overlayQueue.Dequeue();
        _overlay = new UiScreenView { Hosted = screen, Name = screen, SlotHost = _host, Logic = logic };
        _overlayClose = close;
        // The handler captures this view rather than _overlay, so events still go to the right
        // view after another overlay replaces it.
        var shown = _overlay;
        _overlay.Fired += events =>
        {
            OnOverlay(shown, events);
            OverlayRequests(shown);
        };
        AddChild(_overlay);
        // Requests the logic already holds are drained once here; later ones are drained after
        // each Fired event.
        OverlayRequests(_overlay);
        // During an AI turn the AI panels are shown instead of the map call.
        if (_map!.AiRunning)
            ShowAiPanels();
        else
            ShowMap(false, true);
        _overlay.SetProcessUnhandledInput(true);
        WindowSound(screen, opened: true);

        // Окно новости может нести свой звук.
        if (logic is NoticeLogic { Sound: { } song })
            GameAudio.Of(this).PlayFx("Midgard", song);
        GD.Print($"overlay {screen}");
    }

    /// <summary>Забирает заявки окна-оверлея и проигрывает запрошенные мелодии; по их окончании сообщает окну.</summary>
    private void OverlayRequests(UiScreenView view)
    {
        // Only logic that is both a window and a tune listener can request tunes.
        if (view.Logic is not (IWindowLogic { } dialog and ITuneListener))
            return;

        // All pending requests are drained in one go, and requests that are not tunes are
        // discarded.
        while (dialog.TakeRequest() is { } request)
        {
            if (request is not UiTune tune)
                continue;

            GD.Print($"overlay tune {tune.Name} затухание={tune.FadeMs}");
            GameAudio.Of(this).PlayTune(tune.Name, tune.FadeMs, () =>
            {
                // The end callback is ignored if the view has been freed or replaced, or if its
                // logic no longer listens for tunes.
                if (!GodotObject.IsInstanceValid(view) || view != _overlay || view.Logic is not ITuneListener listener)
                    return;

                // After the listener updates the state, Sync redraws the view so that, for
                // example, the BTN_REPLAY state shows.
                listener.TuneEnded(view.State);
                view.Sync();
                GD.Print($"overlay tune ended {tune.Name} повтор={(view.State.IsEnabled("BTN_REPLAY") ? 1 : 0)}");
            });
        }
    }
}
