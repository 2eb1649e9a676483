/*
 * Runs the leader skill choice window. Open takes the filtered offer from
 * UpgradeLeaderQueue.Offer, shows the leader's mirrored portrait and name, and fills the list with
 * skill names from SkillTexts. Selecting a row shows its description; confirming a row or pressing
 * BTN_OK sends the selected skill to the session and queues a close. Requests such as the unit
 * card or the close wait in _requests until the host takes them.
 */
using D2.Data.Map;
using D2.Data.Menu;
using D2.Rules.Map;
using D2.Rules.Units;

namespace D2.Data.Ui.Windows;

/// <summary>
/// Окно прокачки героя: список навыков, описание выбранного и портрет героя;
/// правая кнопка на портрете открывает карточку героя. Выбор передаётся ядру,
/// после чего окно закрывается.
/// </summary>
public sealed class UpgradeLeaderLogic : IWindowLogic, IScreenLogic
{
    /// <summary>Окно прокачки героя.</summary>
    public const string Screen = "DLG_UPGRADE_LEADER";

    private const string List = "TLBOX_BONUS_LIST";
    private const string Leader = "IMG_LEADER";

    private readonly UiRequests _requests = new();
    private readonly WindowContext _context;
    private readonly string _stackId;
    private readonly SkillTexts _texts;
    /// <summary>
    /// Skills shown in the list. _selected indexes into it and points past its end when the list is
    /// empty.
    /// </summary>
    private IReadOnlyList<LeaderUpgrade> _offer = Array.Empty<LeaderUpgrade>();
    /// <summary>
    /// Portrait bounds taken from the layout in Shape, used to hit-test right presses.
    /// </summary>
    private UiRect _leaderRect;
    private int _selected;

    /// <summary>Отряд героя.</summary>
    public string StackId => _stackId;

    /// <summary>Навыки, которые видит игрок.</summary>
    public IReadOnlyList<LeaderUpgrade> Offer => _offer;

    /// <summary>Выбранный навык. Нет – окно закрыто без выбора.</summary>
    public string? Chosen { get; private set; }

    /// <summary>Почему навык не встал.</summary>
    public SkillRefusal? Refusal { get; private set; }

    public UiRequest? TakeRequest() => _requests.Take();

    /// <summary>
    /// Log line; '-' marks no selection or no accepted skill.
    /// </summary>
    public string Summary => $"навык отряд={_stackId} навыков={_offer.Count} "
        + $"выбран={(_selected < _offer.Count ? _offer[_selected].ModifId : "-")} взят={Chosen ?? "-"}";

    /// <param name="context">Состояние партии этого окна.</param>
    /// <param name="stackId">Отряд, чей герой получает навык.</param>
    /// <param name="texts">Подписи навыков из GleaUpg.dbf.</param>
    public UpgradeLeaderLogic(WindowContext context, string stackId, SkillTexts texts)
    {
        _context = context;
        _stackId = stackId;
        _texts = texts;
    }

    public UiScreen Shape(UiScreen screen)
    {
        ArgumentNullException.ThrowIfNull(screen);
        // If the portrait element is missing, the rect stays default.
        _leaderRect = screen.Elements.FirstOrDefault(e => e.Id == Leader)?.Rect ?? default;
        return screen;
    }

    /// <summary>
    /// Returns false only for BTN_OK and the skill list.
    /// </summary>
    public bool Allows(string element, UiScreenState ui) => element is not ("BTN_OK" or List);

    public void Open(UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        _offer = UpgradeLeaderQueue.Offer(_context.Session, _stackId);
        var map = _context.Map;
        if (map.Stacks.TryGetValue(_stackId, out var stack) && map.Units.TryGetValue(stack.LeaderId, out var unit))
        {
            var look = _context.Session.Looks.Stacks.FirstOrDefault(s => s.Id.Equals(_stackId, StringComparison.OrdinalIgnoreCase));
            // A leader name from the stack looks wins; otherwise the type name is used.
            var name = look?.LeaderName is { Length: > 0 } n ? n : _context.UnitName(unit.TypeId);
            ui.SetImage(Leader, UiFrameRef.Mirrored(_context.Faces.Small(unit.TypeId)));
            ui.SetText("TXT_INSTRUCT", UiTemplate.Fill(_context.Text("X005TA0476"), ("NAME", name)));
        }

        // Selection resets to the first row each time the window opens.
        ui.SetItems(List, [.. _offer.Select(u => SkillText(u.ModifId, false))]);
        _selected = 0;
        if (_offer.Count > 0) ui.Select(List, 0);
        Describe(ui);
    }

    private string SkillText(string modifId, bool desc)
    {
        // Text keys from GleaUpg.dbf go through the context's text lookup. An unknown skill shows
        // its id as the name and an empty description.
        return _texts.Skills.TryGetValue(modifId, out var t) ? _context.Text(desc ? t.Description : t.Name) : desc ? "" : modifId;
    }

    private void Describe(UiScreenState ui) =>
        ui.SetText("TXT_INFO", _selected < _offer.Count ? SkillText(_offer[_selected].ModifId, true) : "");

    public void Handle(UiEvent e, UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        switch (e)
        {
            case UiListSelected { Element: List } s:
                _selected = s.Index;
                Describe(ui);
                break;
            case UiListConfirmed { Element: List } c:
                _selected = c.Index;
                Choose();
                break;
            case UiClicked { Element: "BTN_OK" }:
                Choose();
                break;
        }
    }

    /// <summary>
    /// Правая кнопка на портрете героя – его карточка.
    /// </summary>
    public void RightPress(int x, int y, UiScreenState ui)
    {
        var rect = _leaderRect;
        // Half-open hit test on the portrait. The card opens only while the stack and its leader
        // are still on the map.
        if (x >= rect.X && x < rect.Right && y >= rect.Y && y < rect.Bottom
            && _context.Map.Stacks.TryGetValue(_stackId, out var stack)
            && _context.Map.Units.ContainsKey(stack.LeaderId))
            _requests.Add(new UiOpen("DLG_R_C_UNIT", new UnitCardLogic(_context, stack.LeaderId)));
    }

    private void Choose()
    {
        // Ignores repeats once a skill is taken or while any request, such as a queued close or
        // card, is waiting.
        if (Chosen != null || _requests.Count > 0) return;
        if (_selected < _offer.Count)
        {
            var chosen = _offer[_selected].ModifId;
            // Chosen is set only when the session reports no refusal; any refusal stays in Refusal
            // for the caller.
            Refusal = _context.Session.ChooseSkill(_stackId, chosen);
            if (Refusal == SkillRefusal.None) Chosen = chosen;
        }

        // Closes even with an empty offer or a refusal, which leaves Chosen null.
        _requests.Add(new UiClose());
    }
}
