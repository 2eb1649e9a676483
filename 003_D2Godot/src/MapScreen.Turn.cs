/*
 * Handles the map's reactions around turns and dialogs: presses on the leader portrait, paperdoll
 * requests, site visits (thief windows are tried first), diplomatic and trade offers, per-player
 * turn summaries, autosave, and a one-line description of open windows for the check log.
 * Turn-summary observers live in _summaryWatches, keyed by player, and are bound to the session
 * held in _summarySession. Open windows are tracked through _dialogViews and _logics, which the
 * offer methods read so they don't open duplicates. EndTurn runs WatchSummaries, then autosave,
 * then replaces the viewer's watch, then _map.EndTurn, then ShowOffers; ShowOffers in turn shows
 * trade offers and the turn summary.
 */
using Godot;
using D2.Data;
using D2.Data.Menu;
using D2.Data.Play;
using D2.Data.Ui;
using D2.Data.Ui.Windows;
using D2.Data.Map;
using D2.Rules.Map;

namespace D2.Godot;

public partial class MapScreen : Node
{
    /// <summary>
    /// Reacts only to a release inside the IMG_LEADER rectangle of DLG_STRATEGIC, where Right and
    /// Bottom are exclusive. It does nothing if no stack is selected, there is no window context, a
    /// dialog is already open, or the stack belongs to someone other than the viewer (the owner
    /// check ignores case).
    /// </summary>
    private void PanelReleased(int x, int y)
    {
        // First throws if the screen or the element is missing from the content, so both must
        // exist in the data.
        var leader = GameData.Content.Screens.First(s => s.Id == "DLG_STRATEGIC")
            .Elements.First(e => e.Id == "IMG_LEADER").Rect;
        if (x < leader.X || x >= leader.Right || y < leader.Y || y >= leader.Bottom)
            return;
        var sel = _map.SelectedStack;
        if (sel == null || Windows == null || _dialogViews.Count > 0)
            return;
        if (!sel.Owner.Equals(_map.Viewer, StringComparison.OrdinalIgnoreCase))
            return;
        // A stack standing inside a site goes through OnEntered with that site's id instead of the
        // manage window.
        if (sel.Inside.Length > 0) { OnEntered(sel.Inside); return; }
        // The stack texts are loaded once and cached in _stackTexts, which the merchant window and
        // the trade item names share.
        _stackTexts ??= StackTexts.Load(GameData.RulesDir);
        OpenWindow("DLG_MANAGE_STACK", new ManageStackLogic(Windows, sel.Id, GameData.Content.Screens, _stackTexts));
    }

    // Портрет выставил отряд — открываем окно его состава.
    private void OpenPaperdoll(string stackId)
    {
        var session = _map.Session;
        bool opened = session.RequestPaperdoll(stackId);
        // The stack is looked up only when the session accepted the request; otherwise it stays
        // null and no window opens.
        MapStack? stack = opened ? session.Map.Stacks.GetValueOrDefault(stackId) : null;
        // The dialog name here only feeds the log line; "-" marks the case where nothing will
        // open.
        string dialog = stack == null ? "-" : (stack.Inside.Length > 0 ? "DLG_CITY_STACK" : "DLG_MANAGE_STACK");
        GD.Print($"paperdoll stack={stackId} {(opened ? "запрос" : "нет_отряда")} окно={dialog}");
        if (stack == null || Windows == null) return;
        // The map is reloaded and the panels synced before the window opens, so they show the
        // state after the request.
        _map.Reload();
        SyncPanels();
        if (stack.Inside.Length > 0) OpenWindow("DLG_CITY_STACK", new CityStackLogic(Windows, stack.Inside, GameData.Content.Screens));
        else
        {
            _stackTexts ??= StackTexts.Load(GameData.RulesDir);
            OpenWindow("DLG_MANAGE_STACK", new ManageStackLogic(Windows, stack.Id,
                                       GameData.Content.Screens, _stackTexts));
        }
    }

    // Таблица правил — ленивой загрузкой: до первой приписки не нужна никому.
    private RulesTexts RuleTexts => _ruleTexts ??= RulesTexts.Load(GameData.RulesDir);

    // Дверь в помещение: герой вором — его окно, иначе игра входит сама.
    private bool OpenThief(string stackId, string targetId)
    {
        var context = Windows;
        // Returning false tells the caller to carry on with its normal handling. This happens when
        // there is no window context, when the stack is not a thief, or when ThiefWindows.For
        // yields nothing.
        if (context == null || !ThiefWindows.IsThief(context, stackId)) return false;
        var open = ThiefWindows.For(context, stackId, targetId,
            _thiefTexts ??= ThiefTexts.Load(GameData.RulesDir));
        if (open == null) return false;
        GD.Print($"thief {stackId} -> {targetId} {open.Screen}");
        OpenWindow(open.Screen, open.Logic);
        return true;
    }

    // Отряд подошёл к месту: вор — своё окно, иначе окно самого места
    private void OnSiteVisited(string stackId, string siteId)
    {
        var context = Windows;
        // Visits are ignored while a dialog is open, while aiming, or while a stack is being
        // dropped, so a visit never stacks a site window on top of those.
        if (context == null || _dialogViews.Count > 0 || Aiming || _dropStack != null) return;
        if (OpenThief(stackId, siteId)) return;
        var site = _map.Map.Sites.FirstOrDefault(s => s.Id.Equals(siteId, StringComparison.OrdinalIgnoreCase));
        if (site == null) return;
        // Site kinds other than these four give a null tuple: the visit is still logged, but no
        // window opens.
        var opened = site.Kind switch
        {
            SiteKind.Merchant => ("DLG_MERCHANT",
                new MerchantLogic(context, stackId, site.Id, _stackTexts ??= StackTexts.Load(GameData.RulesDir),
                                  GameData.Content.Screens)),
            SiteKind.Mage => ("DLG_MAGE", new MageLogic(context, stackId, site.Id, SpellTexts, RuleTexts)),
            SiteKind.Trainer => ("DLG_TRAINING_CAMP", new TrainerLogic(context, stackId, site.Id)),
            SiteKind.Mercenaries => ("DLG_MERCENARIES", new MercenaryLogic(context, stackId, site.Id, RuleTexts)),
            _ => ((string, IScreenLogic)?)null,
        };
        GD.Print($"visit site {site.Id} {site.Kind}");
        if (opened is (var screen, var logic))
            OpenWindow(screen, logic);
    }

    // Офферы союзов и обменов — диплом-окном в порядке прихода; повтор буфера не плодит окна
    private void ShowOffers()
    {
        var context = Windows;
        if (context == null) return;
        // Offers that already have an open AllianceOfferLogic window are left out, so a repeated
        // call over the same offer buffer opens nothing new.
        var shown = _logics.OfType<AllianceOfferLogic>().Select(l => l.Offer).ToHashSet();
        var fresh = _map.Session.State.Offers
            .Where(o => o.IsAlliance || o.Exchange)
            .Where(o => o.To.Equals(_map.Viewer, StringComparison.OrdinalIgnoreCase) && !shown.Contains(o))
            .ToList();
        // With fresh offers A, B, C, the windows are opened C, B, A.
        for (int i = fresh.Count - 1; i >= 0; i--)   // экран сложит в обратном порядке
            OpenWindow("DLG_DIPLO_BOX",
                       new AllianceOfferLogic(context, fresh[i], _raceNames ??= RaceNames.Load(GameData.RulesDir)));
        if (fresh.Count > 0)
            GD.Print($"offers shown {fresh.Count} from={string.Join(',', fresh.Select(o => o.From))} {WindowLine()}");
        // Trade offers and the turn summary are checked on every call, even when no alliance or
        // exchange offer is new.
        ShowTradeOffers(context);
        ShowTurnSummary(context);
    }

    // Торговое предложение — окном обмена: да/нет.
    private void ShowTradeOffers(WindowContext context)
    {
        var viewer = _map?.Viewer ?? "";
        // Duplicates are matched by sender name, ignoring case, and only against windows already
        // open; two new offers from the same sender in one call each get a window.
        var shown = _logics.OfType<TradeOfferLogic>().Select(l => l.Offer.From).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The property pattern drops offers with no Trade as well as gold gifts.
        var fresh = _map!.Session.State.Offers
            .Where(o => o.Trade is { Kind: not AiGiftKind.Gold })
            .Where(o => o.To.Equals(viewer, StringComparison.OrdinalIgnoreCase) && !shown.Contains(o.From))
            .ToList();
        foreach (var advert in fresh)
        {
            var offer = TradeOffer.Of(advert, _map.Map);
            // Offers that TradeOffer.Of cannot build are skipped without a window.
            if (offer == null) continue;
            // The sender and thing id are copied into locals so the answer callback uses this
            // offer's values.
            var from = advert.From; var given = offer.ThingId;
            OpenWindow("DLG_OFFER", new TradeOfferLogic(context, offer, _raceNames ??= RaceNames.Load(GameData.RulesDir),
                TradeThingName(offer.IsItem), yes => {
                    // A non-null result when accepting is a refusal; the offer is then answered
                    // again with "no", so the session records a decline.
                    var refusal = _map.Session.AnswerTradeOffer(from, viewer, yes);
                    if (refusal != null && yes)
                    {
                        _map.Session.AnswerTradeOffer(from, viewer, false);
                        GD.Print($"trade refused {from} {refusal.Replace(' ', '_')}");
                    }
                    // Only human senders are told the outcome; it counts as Traded only if the
                    // player said yes and nothing refused it.
                    if (_map.Session.State.Info.Humans.Contains(from, StringComparer.OrdinalIgnoreCase))
                        context.Announce(yes && refusal == null ? TurnSightKind.Traded : TurnSightKind.TradeRefused, given);
                    _map.Reload(); SyncPanels();
                }));
        }
        if (fresh.Count > 0)
            GD.Print($"trades shown {fresh.Count} from={string.Join(',', fresh.Select(o => o.From))} {WindowLine()}");
    }

    // Имя предмета или заклинания для окна обмена.
    private Func<string, string> TradeThingName(bool item) => id => item
        ? (_stackTexts ??= StackTexts.Load(GameData.RulesDir)).Items.TryGetValue(id, out var name) ? Text(name) : id
        : SpellTexts.TryGetValue(id, out var spell) ? Text(spell.NameTxt) : id;

    // Наблюдатели итогов хода висят на текущей сессии; сменилась сессия — снимаем их со старой.
    private void WatchSummaries()
    {
        var session = _map!.Session;
        // Runs only when the session has changed and a window context exists; otherwise the
        // current watches stay.
        if (_summarySession == session || Windows == null) return;
        // Observers are removed from the old session before the dictionary is cleared, so the old
        // session keeps no observers that are no longer tracked.
        if (_summarySession != null)
            foreach (var observer in _summaryWatches.Values) _summarySession.Unwatch(observer);
        _summaryWatches.Clear();
        _summarySession = session;
        // Недособранные итоги забирает сейв, а сохранённые подхватываем сейчас.
        session.SummariesForSave = () => _summaryWatches.ToDictionary(
            pair => pair.Key, pair => new PendingSummary(pair.Value.Day, pair.Value.Finish(session.Looks)),
            StringComparer.OrdinalIgnoreCase);
        // Summaries stored in a loaded save are turned back into live watches and registered on
        // the session.
        foreach (var (viewer, pending) in session.TakeSummaries())
        {
            var watch = new TurnSummaryWatch(Windows!, viewer, session.Looks, SpellTexts,
                _raceNames ??= RaceNames.Load(GameData.RulesDir), pending);
            _summaryWatches[viewer] = watch;
            session.Watch(watch);
            GD.Print($"turn summary resumed {viewer} день={pending.Day} записей={pending.Entries.Count}");
        }
    }

    private void EndTurn()
    {
        WatchSummaries();
        // Автосейв и гашение кнопки — только пока карта стоит: ни ходьбы, ни хода ИИ.
        if (!_map!.Walking && !_map.AiRunning)
        {
            WriteAutoSave();
            _panelView?.State.SetEnabled(EndTurnButton, false);
            _panelView?.Sync();
        }
        var viewer = _map.Viewer;
        if (viewer != null)
        {
            var context = Windows;
            if (context != null)
            {
                // Сводка своего игрока копится заново с каждого его хода.
                if (_summaryWatches.Remove(viewer, out var watch)) _map.Session.Unwatch(watch);
                // The new watch starts with no pending entries and is registered before
                // _map.EndTurn runs, so it is already observing the session during that call.
                var next = new TurnSummaryWatch(context, viewer, _map.Session.Looks, SpellTexts,
                    _raceNames ??= RaceNames.Load(GameData.RulesDir), null);
                _summaryWatches[viewer] = next;
                _map.Session.Watch(next);
            }
        }
        _map.EndTurn();
        // ShowOffers runs after the turn has ended, so offers made during it can be shown right
        // away.
        ShowOffers();
    }

    // Авто-сейв после хода, если он включён в настройках.
    private void WriteAutoSave()
    {
        // Nothing is written when autosave is off or no saves directory is available.
        if (!_settings.AutoSave) return;
        var dir = SavesDirOrNull();
        if (dir == null) return;
        var state = _map!.Session.Snapshot();
        // SaveWithChat returns the written path, or null, in which case nothing is logged.
        var path = SaveWithChat(AutoSave.ArchiveName(state), () => AutoSave.Write(dir, true, state));
        if (path != null)
            GD.Print($"autosave {Path.GetFileName(path).Replace(' ', '_')} день={_map!.Map.Turn} " +
                     $"архивов={AutoSave.Archives(dir, AutoSave.ArchiveBase(state.Info.ScenarioName)).Count}");
    }

    // Атака — во все копящиеся сводки.
    private void NoteAttack(string attackerId, string defenderId)
    {
        // Each pending watch gets the attack, including watches for other players.
        foreach (var watch in _summaryWatches.Values) watch.Attacked(attackerId, defenderId);
    }

    // Сводка хода своего игрока — окном итогов, когда ход перешёл.
    private void ShowTurnSummary(WindowContext context)
    {
        var viewer = _map!.Viewer;
        if (viewer == null || !_summaryWatches.TryGetValue(viewer, out var watch)) return;
        // Example: a watch started on day 5 is held while Turn is 5 and shown once Turn reaches 6.
        if (_map.Map.Turn <= watch.Day) return;  // заход этого хода: ждём, пока ход перейдёт
        if (BeginTurnPending) return;    // ход ещё не начат
        // The watch is removed and unwatched before the settings check, so its entries are
        // discarded even when the settings say not to show summaries.
        _summaryWatches.Remove(viewer);
        _map.Session.Unwatch(watch);     // записи взяты — наблюдатель больше не нужен
        if (!_settings.TurnSummaryShown(_map.Session.State.Info.Humans.Count)) return;
        var finished = watch.Finish(_map.Session.Looks);
        GD.Print($"turn summary {viewer} записей={finished.Count} виды={string.Join(",", finished.Select(e => e.Kind))}");
        // An empty summary opens no window.
        if (finished.Count > 0)
            OpenWindow("DLG_TURNSUMMARY", new TurnSummaryLogic(context, finished, SpellTexts));
    }

    private void FocusStack(string stackId)
    {
        // The capital view is closed first, then the stack is selected and the map and panels are
        // redrawn.
        CloseCapital();
        _map!.Select(stackId);
        _map.Reload();
        SyncPanels();
    }

    // Проверка: capital/village — первое своё укрепление выбранного вида, иначе id укрепления;
    // окно города — как при входе.
    private void OpenCityForCheck(string which)
    {
        // Only capitals and villages owned by the viewer are candidates.
        var own = _map!.Map.Sites.Where(s => s.Owner.Equals(_map.Viewer, StringComparison.OrdinalIgnoreCase)
                                             && s.Kind is SiteKind.Capital or SiteKind.Village).ToList();
        var site = which switch
        {
            "village" => own.Where(s => s.Kind == SiteKind.Village).OrderBy(s => s.Id, StringComparer.Ordinal).FirstOrDefault(),
            "capital" => own.FirstOrDefault(s => s.Kind == SiteKind.Capital),
            _ => own.FirstOrDefault(s => s.Id.Equals(which, StringComparison.OrdinalIgnoreCase)),
        };
        if (site != null && Windows != null)
            OpenWindow("DLG_CITY_STACK", new CityStackLogic(Windows, site.Id, GameData.Content.Screens));
        else GD.PrintErr($"city {which}: нет своего укрепления");
    }

    // Состояние окон одной строкой — для журнала проверок
    private string WindowLine()
    {
        // The first entry of the dialog stack is skipped; an empty chain prints "-".
        var chain = _dialogs == null ? "-" : string.Join(">", _dialogs.Stack.Skip(1).DefaultIfEmpty("-"));
        var top = _dialogViews.Count > 0 ? _dialogViews[^1] : null;
        var summary = top?.Logic is IWindowLogic kind ? kind.Summary : "";
        // Lists with no shown cards are left out of the counts.
        var counts = top == null ? "" : string.Join(" ",
            top.State.Screen.Elements.Where(e => e.Kind == UiKind.List && top.CardsShown(e.Id) > 0)
                .Select(e => $"{e.Id}={top.CardsShown(e.Id)}"));
        // Each diagnostic below is appended only when it has something to report, so a quiet
        // window adds nothing.
        var missing = top?.MissingFrames is not { Count: > 0 } ? "" :
            $"нет_кадров={string.Join(",", top.MissingFrames)}";
        foreach (var e in top == null ? [] : top.State.Screen.Elements
                                                 .Where(e => e.Kind == UiKind.TextList && top.RowsLine(e.Id) != "-"))
            missing += $" строки_{e.Id}={top.RowsLine(e.Id)}";
        if (top?.DragCursor is { } drag) missing += $" тащение={drag}";
        if (top?.ImagelessCards is { Count: > 0 } imageless)
            missing += $" без_значка={string.Join(",", imageless)}";
        if (top != null && top.AdditiveOverlays > 0) missing += $" сложением={top.AdditiveOverlays}";
        if (top != null && top.State.Screen.Elements.Any(e => e.Id == "TXT_LEMPTY"))
        {
            // The hint keeps at most the first 16 letters of the parsed TXT_LEMPTY text, dropping
            // spaces and punctuation.
            var hint = new string(UiTextStyle.Parse(top.State.TextOf("TXT_LEMPTY") ?? "").Text
                .Where(char.IsLetter).Take(16).ToArray());
            missing += $" подсказка_найма={(hint.Length > 0 ? hint : "-")}";
        }
        if (top != null && top.DragImageKey is { Length: > 0 } draggedKey)
            missing += $" тащимое={draggedKey} курсор={Cursor.Current ?? "-"}:{Cursor.Frames}";
        if (top != null && top.State.Screen.Elements.Any(e => e.Id == "LBOX_UNIT_LIST"))
            missing += " ростер0=" + top.FirstCard("LBOX_UNIT_LIST").Replace(' ', '_');
        if (top?.ImagesOutside() is { Count: > 0 } outside)
            missing += $" за_местом={string.Join(",", outside)}";
        if (top?.DropFrameSprites() is { Count: > 0 } frames)
            missing += $" рамки={frames.Count} {string.Join(",", frames)}";
        if (top?.CutLabels() is { Count: > 0 } cut)
            missing += $" срезано={string.Join(",", cut)}";
        // TrimEnd removes the trailing blanks left by empty parts at the end; inner double spaces
        // stay.
        return $"окна={chain} {summary} {counts} {missing} {AimLine()}".TrimEnd();
    }
}
