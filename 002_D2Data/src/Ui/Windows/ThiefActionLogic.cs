/*
 * Runs the thief's dialog chain: a list of actions over a target, an optional loot picker, a
 * result screen, and a message shown when nothing can be done. Each logic class queues its UI
 * requests (open, close, ask, tell) in its own UiRequests, and the host pulls them through
 * TakeRequest. ThiefActionsLogic lists the actions the thief's lord can see and enables OK only
 * for the ones available now. On a choice it opens StealLogic, asks the player to confirm a bribe,
 * or acts directly; StealLogic reports its pick back through a callback. Act calls
 * GameSession.Thief once, keeps the report, and opens ThiefResultLogic unless the attempt was
 * refused.
 */
using D2.Data.Menu;
using D2.Data.Play;
using D2.Rules.Map;

namespace D2.Data.Ui.Windows;

/// <summary>Список действий вора над целью — DLG_THIEF_ACTIONS.
/// Краткое описание пункта и доля успеха; выбранное действие уходит в <see
/// cref="GameSession.Thief"/>.</summary>
public sealed class ThiefActionsLogic(WindowContext context, string stackId, string targetId, ThiefTexts texts) : IWindowLogic, IScreenLogic
{
    public const string Screen = "DLG_THIEF_ACTIONS";
    /// <summary>
    /// Handle's property patterns compare event elements against this name, so it must match the
    /// list element of the screen.
    /// </summary>
    private const string List = "TLBOX_ACTIONS";

    private readonly WindowContext _context = context;
    /// <summary>
    /// The target id is looked up both as a stack and as a site, as Act's name lookup shows.
    /// </summary>
    private readonly string _stackId = stackId, _targetId = targetId;
    private readonly ThiefTexts _texts = texts;
    private readonly UiRequests _requests = new();
    /// <summary>
    /// Index into Shown, not into Available. Shown is rebuilt on every read and may shrink, so
    /// Describe and Choose check this index against its current count.
    /// </summary>
    private int _selected;

    /// <summary>
    /// The host calls this after Open or Handle to take the next request queued in _requests.
    /// </summary>
    public UiRequest? TakeRequest() => _requests.Take();

    /// <summary>Отчёт о выполненном действии; пусто, пока действие не выполнено.</summary>
    public ThiefReport? Report { get; private set; }

    /// <summary>Выполненное действие — вызов на дуэль (<see cref="ThiefAction.Duel"/>), после которого путь вора не годится?</summary>
    public bool DropsRoute => Drops(Report);

    /// <summary>
    /// True only for an accepted Duel. Success is not checked, so a failed attempt also
    /// counts.
    /// </summary>
    public static bool Drops(ThiefReport? report)
        => report is not null && report.Refused is null && report.Action == ThiefAction.Duel;

    /// <summary>
    /// Null when the thief stack is no longer on the map; Shown, Lord and the bribe price all fall
    /// back when that happens.
    /// </summary>
    private string? ThiefOwner
        => _context.Map.Stacks.TryGetValue(_stackId, out var stack) ? stack.Owner : null;

    /// <summary>
    /// The category comes from the rules book for the owner's lord. A negative category is clamped
    /// to 0, and a missing stack or player also gives 0.
    /// </summary>
    private LordCategory Lord
        => (LordCategory)(ThiefOwner is { } owner && _context.Map.Players.TryGetValue(owner, out var player)
            ? Math.Max(_context.Session.RequireBook().LordCategory(player.LordId), 0)
            : 0);

    /// <summary>Все пункты, что лорд вора видит над этим видом цели — не только те, что
    /// сейчас доступны.</summary>
    public IReadOnlyList<ThiefAction> Shown
    {
        get
        {
            var session = _context.Session;
            // Shown is empty when the target has no thief kind or the thief has no owner.
            if (session.ThiefKindOf(_targetId) is not { } kind
                || ThiefOwner is not { } owner) return [];
            // True only when ThiefTarget returns an entry whose OwnerPlayable is true; a null
            // entry counts as false.
            var ownerPlayable = session.ThiefTarget(owner, _targetId)?.OwnerPlayable == true;
            return Thieves.Actions(Lord, kind, ownerPlayable);
        }
    }

    /// <summary>Доступные сейчас пункты.</summary>
    public IReadOnlyList<ThiefAction> Available => _context.Session.ThiefActions(_stackId, _targetId);

    public string Summary
    {
        get
        {
            var shown = Shown;
            // With an out-of-range selection the pick reads "-"; for example, an empty Shown with
            // _selected at 0 gives "выбрано=-".
            var pick = _selected < shown.Count ? shown[_selected].ToString() : "-";
            return $"вор цель={_targetId} действий={shown.Count} доступно={Available.Count} выбрано={pick}";
        }
    }

    /// <summary>
    /// Returns false for the OK and Cancel buttons and true for every other element.
    /// </summary>
    public bool Allows(string element, UiScreenState ui) => element is not ("BTN_OK" or "BTN_CANCEL");

    /// <summary>Пункты по именам; строка 0 выбрана, если список не пуст.</summary>
    public void Open(UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        var shown = Shown;
        // Row text comes from Name, so row i always matches Shown[i], which Handle and Choose rely
        // on.
        ui.SetItems(List, [.. shown.Select(Name)]);
        _selected = 0;
        // Row 0 is selected only when the list has rows; Describe then disables OK for an empty
        // list.
        if (shown.Count > 0) ui.Select(List, 0);
        Describe(ui);
    }

    private string Name(ThiefAction a)
        => _texts.Actions.TryGetValue((int)a, out var pair) ? _context.Text(pair.Item1) : a.ToString();

    /// <summary>Описание выбранного пункта и доступность кнопки выполнения. Доля успеха
    /// показывается только для доступных пунктов.</summary>
    private void Describe(UiScreenState ui)
    {
        var shown = Shown;
        // With no valid selection only OK is disabled; the description and image keep whatever
        // they showed before.
        if (_selected >= shown.Count)
        {
            ui.SetEnabled("BTN_OK", false);
            return;
        }
        var action = shown[_selected];
        // An action that is shown but not available gets template X005TA0545, which has no CHANCE
        // field, so no odds appear for it.
        var available = Available.Contains(action);
        var description = _texts.Actions.TryGetValue((int)action, out var pair)
            ? _context.Text(pair.Item2) : "";
        ui.SetText("TXT_DESC", available
            ? UiTemplate.Fill(_context.Text("X005TA0531"),
                ("NAME", Name(action)), ("DESCRIPTION", description),
                ("CHANCE", _context.Session.ThiefChance(_targetId, action)))
            : UiTemplate.Fill(_context.Text("X005TA0545"),
                ("NAME", Name(action)), ("DESCRIPTION", description)));
        // The action picture is always the non-result variant (false); the result screen asks for
        // the true variant on success.
        ui.SetImage("IMG_ACTION", ThiefTexts.Picture(action, false), UiImageAlign.Fit);
        ui.SetEnabled("BTN_OK", available);
    }

    public void Handle(UiEvent e, UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        switch (e)
        {
            // Selecting a row only refreshes the description; confirming a row (below) acts at
            // once.
            case UiListSelected { Element: List, Index: var i }:
                _selected = i;
                Describe(ui);
                break;
            // Двойной щелчок сразу выполняет выбранное.
            case UiListConfirmed { Element: List, Index: var i }:
                _selected = i;
                Choose();
                break;
            case UiClicked { Element: "BTN_OK" }:
                Choose();
                break;
            case UiClicked { Element: "BTN_CANCEL" }:
                // Cancel only asks first; the thief's action is cancelled with false and the
                // dialog closed only if the player confirms.
                _requests.Add(new UiAsk(_context.Text("X005TA0766"), () =>
                {
                    _context.Session.ThiefCancel(_stackId, false);
                    _requests.Add(new UiClose());
                }));
                break;
        }
    }

    private void Choose()
    {
        var shown = Shown;
        // A double click reaches this method without going through the enabled state of OK, so
        // availability is checked again here. An unavailable or out-of-range row does nothing.
        if (_selected >= shown.Count || !Available.Contains(shown[_selected])) return;
        var action = shown[_selected];
        switch (action)
        {
            // The steal actions open the loot picker. Its callback runs Act with the chosen label,
            // so nothing happens if that picker is cancelled.
            case ThiefAction.StealItem or ThiefAction.StealMerchant
                or ThiefAction.StealMage or ThiefAction.StealSpell:
                _requests.Add(new UiOpen(StealLogic.Screen(action),
                    new StealLogic(_context, _stackId, _targetId, action, pick => Act(action, pick))));
                break;
            case ThiefAction.Bribe:
                // The price is the target's BribeCost, or 0 when the thief has no owner or
                // ThiefTarget returns nothing. Act runs only if the player accepts the prompt.
                var price = ThiefOwner is { } owner
                    ? _context.Session.ThiefTarget(owner, _targetId)?.BribeCost ?? 0
                    : 0;
                _requests.Add(new UiAsk(UiTemplate.Fill(_context.Text("X005TA0537"), ("PRICE", price)),
                    () => Act(action, null)));
                break;
            default:
                Act(action, null);
                break;
        }
    }

    private void Act(ThiefAction action, string? pick)
    {
        // Report is set once. This guard stops a second call, for example a double confirm, from
        // running GameSession.Thief again.
        if (Report is not null) return; // двойная отправка — двойной бросок костей
        // The target name is read before GameSession.Thief runs, so the result screen names the
        // target as it stood before the action. It tries a stack first, then a site, and falls
        // back to an empty string.
        var name = _context.Map.Stacks.TryGetValue(_targetId, out var stack)
            ? StackName(stack)
            : _context.Map.Sites.FirstOrDefault(f => f.Id.Equals(_targetId, StringComparison.OrdinalIgnoreCase))?.Name ?? "";
        Report = _context.Session.Thief(_stackId, _targetId, action, _context.Session.Rng, pick);
        // The dialog closes whether or not the attempt was refused.
        _requests.Add(new UiClose());
        // A refusal shows its text through UiTell and skips both the announcement and the result
        // screen.
        if (Report.Refused is { } refusal)
        {
            _requests.Add(new UiTell(refusal));
            return;
        }

        _context.Announce(TurnSightKind.ThiefResult, action.ToString());
        _requests.Add(new UiOpen(ThiefResultLogic.Screen, new ThiefResultLogic(_context, Report, name)));
    }

    private string StackName(MapStack stack)
    {
        // The leader name from Looks wins. Otherwise the leader unit's type name is used, and the
        // stack id is the last fallback.
        var look = _context.Session.Looks.Stacks.FirstOrDefault(l => l.Id.Equals(stack.Id, StringComparison.OrdinalIgnoreCase));
        return !string.IsNullOrEmpty(look?.LeaderName) ? look!.LeaderName!
            : _context.Map.Units.TryGetValue(stack.LeaderId, out var leader) ? _context.UnitName(leader.TypeId) : stack.Id;
    }

}

/// <summary>Выбор добычи — DLG_STEAL_ITEM / DLG_STEAL_SPELL: предметы или спеллы цели
/// одной строкой; выбранное возвращается диалогу действий.</summary>
public sealed class StealLogic(WindowContext context, string stackId, string targetId,
    ThiefAction action, Action<string> chosen) : IWindowLogic, IScreenLogic
{
    /// <summary>
    /// Yellow mark colour applied to the loot list in Open.
    /// </summary>
    public static readonly UiColor Mark = new(255, 255, 0);
    private const string List = "MLBOX_LIST";

    private readonly WindowContext _context = context;
    private readonly string _stackId = stackId, _targetId = targetId;
    private readonly ThiefAction _action = action;
    /// <summary>
    /// Pick calls this with the Label of the chosen row.
    /// </summary>
    private readonly Action<string> _chosen = chosen; // выбранное возвращается диалогом действия
    private readonly UiRequests _requests = new();
    private int _selected;
    /// <summary>
    /// Set by Pick, so the callback fires at most once even if Yes and a double click both arrive.
    /// </summary>
    private bool _picked;

    /// <summary>
    /// Spell thefts (StealSpell and StealMage) use the spell dialog; every other action uses the
    /// item dialog.
    /// </summary>
    public static string Screen(ThiefAction action) => action is ThiefAction.StealSpell or ThiefAction.StealMage
        ? "DLG_STEAL_SPELL"
        : "DLG_STEAL_ITEM";

    private bool Spells => _action is ThiefAction.StealSpell or ThiefAction.StealMage;

    public UiRequest? TakeRequest() => _requests.Take();

    /// <summary>Выбираемая добыча: ключ, подпись и число копий. У спеллов копий нет — 1.</summary>
    public IReadOnlyList<(string Item, string Label, int Copies)> Choices
    {
        get
        {
            var map = _context.Map;
            var site = map.Sites.FirstOrDefault(s => s.Id.Equals(_targetId, StringComparison.OrdinalIgnoreCase));
            // No choices when the thief stack or its owning player is missing. A target that does
            // not fit the action, such as a StealItem target that is not a stack, also gives none.
            if (!map.Stacks.TryGetValue(_stackId, out var stack) || !map.Players.TryGetValue(stack.Owner, out var me))
                return [];
            switch (_action)
            {
                case ThiefAction.StealItem when map.Stacks.TryGetValue(_targetId, out var holder):
                    // Items are grouped by ItemCells.Fold. Each cell gives its Type as key, its
                    // Top as label and its id count as copies, and Pick passes that Top label on.
                    return [.. ItemCells.Fold(holder.Items, map).Select(c => (c.Type, c.Top, c.Ids.Count))];
                case ThiefAction.StealMerchant when site is not null:
                    // Merchant stock rows with a zero count are left out. The item key serves as
                    // both key and label.
                    return [.. site.Stock.Where(r => r.Count > 0).Select(r => (r.Item, r.Item, r.Count))];
                case ThiefAction.StealMage when site is not null:
                    // Только спеллы, которых игрок ещё не знает.
                    return [.. site.Spells.Where(s => !me.KnownSpells.Contains(s, StringComparer.OrdinalIgnoreCase))
                        .Select(s => (s, s, 1))];
                case ThiefAction.StealSpell when site is not null:
                    // The stealable spells come from the session, based on the thief's player and
                    // the site's owner.
                    return [.. _context.Session.StealableSpells(me.Id, site.Owner).Select(s => (s, s, 1))];
            }
            return [];
        }
    }

    public string Summary => $"кража выбор={Choices.Count}";

    public bool Allows(string element, UiScreenState ui) => element is not ("BTN_YES" or "BTN_CANCEL");

    public void Open(UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        ui.SetText("TXT_CHOOSE_ITEM_STR", _context.Text(Spells ? "X005TA0540" : "X005TA0539"));
        // Cell size comes from the list's spec. Each card's image rectangle is inset one pixel on
        // every side and clamped at zero; for example, a 40 by 30 cell gives 1,1,38,28.
        var spec = ItemCells.Spec(ui, List);
        ui.SetCards(List, [.. Choices.Select(c => new UiCard(
            Spells ? "IconSpel:" + c.Item.ToUpperInvariant() : ItemCells.IconFrame(c.Item, _context),
            new UiPoint(0, 0),
            Spells ? null : UiTemplate.Fill(_context.Text("X005TA0323"), ("NUM", c.Copies)) + "  ",
            new UiRect(1, 1, Math.Max(0, spec.CellWidth - 2), Math.Max(0, spec.CellHeight - 2)),
            null, false))]);
        ui.SetMarkColor(List, Mark);
        if (Choices.Count > 0) ui.Select(List, 0);
        // Yes stays disabled when there is nothing to steal, so only Cancel can leave.
        ui.SetEnabled("BTN_YES", Choices.Count > 0);
    }

    public void Handle(UiEvent e, UiScreenState ui)
    {
        switch (e)
        {
            // Selecting only stores the index; Yes or a double click commits it.
            case UiListSelected { Element: List, Index: var i }:
                _selected = i;
                break;
            case UiListConfirmed { Element: List, Index: var i }:
                _selected = i;
                Pick();
                break;
            case UiClicked { Element: "BTN_YES" }:
                Pick();
                break;
            case UiClicked { Element: "BTN_CANCEL" }:
                // Cancel closes without calling back, so the actions dialog gets no Report.
                _requests.Add(new UiClose());
                break;
        }
    }

    private void Pick()
    {
        var choices = Choices;
        // Choices is rebuilt here, so the index is checked against the current list before use.
        if (_picked || _selected >= choices.Count) return;
        _picked = true;
        // The close request goes into this dialog's own queue before the callback runs the theft.
        _requests.Add(new UiClose());
        _chosen(choices[_selected].Label);
    }
}

/// <summary>Результат действия вора — DLG_ACTION_RESULT.</summary>
public sealed class ThiefResultLogic(WindowContext context, ThiefReport report, string targetName) : IWindowLogic, IScreenLogic
{
    public const string Screen = "DLG_ACTION_RESULT";

    private readonly WindowContext _context = context;
    private readonly ThiefReport _report = report;
    private readonly string _targetName = targetName;
    private readonly UiRequests _requests = new();

    public UiRequest? TakeRequest() => _requests.Take();

    /// <summary>
    /// Debug summary of the outcome and the action.
    /// </summary>
    public string Summary => $"вор итог={(_report.Success ? "успех" : "неудача")} действие={_report.Action}";

    public bool Allows(string element, UiScreenState ui) => element != "BTN_YES";

    public void Open(UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        ui.SetText("TXT_ACTION_RESULT", _context.Text(_report.Success ? "X005TA0032" : "X005TA0031"));
        // On failure a fixed graphic is shown whatever the action was; on success the result
        // variant of the action picture is shown.
        ui.SetImage("IMG_ACTION", _report.Success ? ThiefTexts.Picture(_report.Action, true) : "gfx:Thief/G000NA9999_BIG", UiImageAlign.Fit);
        // The second line is the success text; on failure it is the death message if the thief
        // died, otherwise empty.
        ui.SetText("TXT_ACTION_RESULT_2", _report.Success ? Success()
            : _report.ThiefDied ? _context.Text("X005TA0565") : "");
    }

    private string Success()
    {
        // The target kind is read again here only to split Spy into its stack and city texts.
        var kind = _context.Session.ThiefKindOf(_report.Target);
        // For Assassinate the text names the unit type of Taken when that unit is still on the
        // map; otherwise it shows the raw Taken string.
        var piece = _context.Map.Units.TryGetValue(_report.Taken, out var unit) ? _context.UnitName(unit.TypeId) : _report.Taken;
        return _report.Action switch
        {
            ThiefAction.PoisonStack => _context.Text("X005TA0562"),
            ThiefAction.PoisonCity => _context.Text("X005TA0548"),
            ThiefAction.StealItem => _context.Text("X005TA0549"),
            ThiefAction.StealSpell => _context.Text("X005TA0555"),
            ThiefAction.RiotCity => _context.Text("X005TA0558"),
            ThiefAction.Spy when kind == ThiefTargetKind.Stack => UiTemplate.Fill(_context.Text("X005TA0563"), ("PARTYNAME", _targetName)),
            ThiefAction.Spy => UiTemplate.Fill(_context.Text("X005TA0546"), ("CITYNAME", _targetName)),
            ThiefAction.Assassinate => UiTemplate.Fill(_context.Text("X005TA0557"), ("UNITNAME", piece)),
            ThiefAction.Bribe => _context.Text("X005TA0556"),
            ThiefAction.StealGold => UiTemplate.Fill(_context.Text("X005TA0559"), ("AMOUNT", _report.Value)),
            ThiefAction.StealMerchant => _context.Text("X005TA0564"),
            ThiefAction.StealMage => _context.Text("X005TA0561"),
            ThiefAction.Duel => _context.Text("X005TA0566"),
            _ => "",
        };
    }

    public void Handle(UiEvent e, UiScreenState ui)
    {
        // Only Yes closes this screen; every other event is ignored.
        if (e is UiClicked { Element: "BTN_YES" }) _requests.Add(new UiClose());
    }
}

/// <summary>Действий над целью нет — сообщение вместо окна действий (DLG_THIEF_NOACTIONS).</summary>
public sealed class ThiefNoActionsLogic(WindowContext context, string stackId, string targetId, bool hanged) : IWindowLogic, IScreenLogic
{
    public const string Screen = "DLG_THIEF_NOACTIONS";

    private readonly WindowContext _context = context;
    private readonly string _stackId = stackId, _targetId = targetId;
    /// <summary>
    /// Passed in by the caller; it picks the hanged message and skips the cancel call in Handle.
    /// </summary>
    private readonly bool _hanged = hanged;
    private readonly UiRequests _requests = new();

    public UiRequest? TakeRequest() => _requests.Take();

    public string Summary => $"вор нечего цель={_targetId} казнён={(_hanged ? 1 : 0)}";

    public bool Allows(string element, UiScreenState ui) => element != "BTN_OK";

    public void Open(UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        // A hanged thief always gets its own message, whatever the target. The rioting-city case
        // must stay above the plain Fortification case, or it would never match.
        var code = _hanged ? "X005TA0525" : _context.Session.ThiefKindOf(_targetId) switch
        {
            ThiefTargetKind.Fortification when _context.Map.Sites.FirstOrDefault(s => s.Id.Equals(_targetId, StringComparison.OrdinalIgnoreCase)) is { Kind: SiteKind.Village } city
                && Fortifications.Rioting(city.RiotTurn) => "X005TA0689",
            ThiefTargetKind.Fortification => "X005TA0526",
            ThiefTargetKind.Stack => "X005TA0527",
            _ => "X005TA0528",
        };
        // The text key chosen above is resolved through the context and shown as the message.
        ui.SetText("TXT_MESSAGE", _context.Text(code));
    }

    public void Handle(UiEvent e, UiScreenState ui)
    {
        // Only the OK click matters here; every other event is ignored.
        if (e is not UiClicked { Element: "BTN_OK" }) return;
        // The thief's action is cancelled with true unless the thief was hanged, in which case no
        // cancel call is made before closing.
        if (!_hanged) _context.Session.ThiefCancel(_stackId, true);
        _requests.Add(new UiClose());
    }
}
