/*
 * Shows the session's export candidates for the viewer as a list of portrait cards. The player can
 * export the selected leader to a file in leadersDir or hand its stack to the manage callback, and
 * the window closes when nothing is left. Open and Resume both rebuild _stacks through Load, and
 * every handler reads the selection against that snapshot through Selected, so list rows and
 * _stacks stay aligned. Replies are queued and fetched with TakeRequest, and closing runs done
 * before queuing UiClose.
 */
using D2.Data.Leaders;
using D2.Data.Menu;
using D2.Rules.Map;

namespace D2.Data.Ui.Windows;

/// <summary>
/// Вывоз вождя (<c>DLG_LEADER_PICKER</c>) -- только выбор: «Менеджмент» передаёт отряд выбранного её обработчику
/// (<c>DLG_MANAGE_STACK</c>), «OK» вывозит. Вывезенный пропадает из списка; пустой список закрывает окно.
/// Отказ в вывозе даёт сессия.
/// </summary>
public sealed class LeaderPickerLogic(WindowContext context, string leadersDir, Action done,
    Func<string, IWindowLogic?>? manage = null) : IWindowLogic
{
    public const string Screen = "DLG_LEADER_PICKER";
    private const string List = "LBOX_LEADERS";
    /// <summary>Размеры строки списка: высота, высота портрета, отступ текста, ширина.</summary>
    private const int CellHeight = 95, FaceHeight = 85, TextX = 88, CellWidth = 250;
    private readonly UiRequests _requests = new();
    /// <summary>
    /// Ids are compared ignoring case; a stack recorded here is left out by the next Load, so after
    /// Resume it no longer appears.
    /// </summary>
    private readonly HashSet<string> _exported = new(StringComparer.OrdinalIgnoreCase);   // уже вывезенные отряды
    private IReadOnlyList<MapStackRef> _stacks = [];   // порядок списка -- снимок последней загрузки
    private bool _closed;                              // done() вызывается ровно раз

    /// <summary>
    /// Paths returned by LeaderStore.Save, one per successful export, in export order.
    /// </summary>
    public List<string> Saved { get; } = [];

    public string Summary => $"вывоз героев={_stacks.Count} сохранено={Saved.Count}";

    public void Open(UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        Load(ui);

        // On an empty list Selected returns null, so Buttons disables OK and the manage button
        // before the window closes.
        ui.Select(List, 0);
        Buttons(ui);

        if (_stacks.Count == 0) Close();       // нечего вывозить -- окно закрывается
    }

    public void Handle(UiEvent e, UiScreenState ui)
    {
        switch (e)
        {
            case UiListSelected when e.Element is List:
                Buttons(ui);
                break;
            case UiClicked when e.Element is "BTN_OK":
                Export(ui);
                break;
            case UiClicked when e.Element is "BTN_CANCEL":
                Close();
                break;
            case UiClicked when e.Element is "BTN_MANAGESTACK":
            case UiListConfirmed when e.Element is List:
                // Confirming a row works like the manage button; nothing happens without a manage
                // callback or a selected row.
                if (manage is not null && Selected(ui) is { } picked)
                    _requests.Add(new UiOpen("DLG_MANAGE_STACK", manage(picked.StackId)!));
                break;
        }
    }

    public UiRequest? TakeRequest() => _requests.Take();

    /// <summary>
    /// Returns false only for the three buttons handled in Handle; any other element is allowed.
    /// </summary>
    public bool Allows(string element, UiScreenState ui) => element is not ("BTN_OK" or "BTN_CANCEL" or "BTN_MANAGESTACK");

    public void Resume(UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        // The selection is read before Load replaces the cards; with 2 rows left, a previous 3
        // becomes row 1 and a previous -1 becomes row 0.
        int previous = ui.ListSelected(List);
        Load(ui);
        if (_stacks.Count == 0)
        {
            Close();
        }
        else
        {
            ui.Select(List, Math.Clamp(previous, 0, _stacks.Count - 1));
            Buttons(ui);
        }
    }

    private void Export(UiScreenState ui)
    {
        MapStackRef? picked = Selected(ui);
        if (picked is null) return;
        if (context.Map.Stacks.GetValueOrDefault(picked.StackId) is not { } stack) return;     // отряда уже нет
        // A non-null refusal is a text key, shown through context.Text, and stops the export
        // before any file is written.
        if (context.Session.ExportRefusal(stack) is { } refusal)
        {
            _requests.Add(new UiTell(context.Text(refusal)));
            return;
        }

        try
        {
            Saved.Add(LeaderStore.Save(leadersDir, picked.Leader));    // файл вождя в папке вождей
            // The stack is recorded only after Save returns, so a failed write leaves it in the
            // list.
            _exported.Add(picked.StackId);
            _requests.Add(new UiTell(UiTemplate.Fill(context.Text("X005TA0727"), ("NAME", picked.Leader.Name))));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only IO and access errors become this message; other exceptions propagate out of
            // Handle.
            _requests.Add(new UiTell(context.Text("X005TA0728")));
        }
    }

    /// <summary>
    /// Кандидаты на вывоз от сессии, кроме уже вывезенных в этом окне; строка -- портрет и текст
    /// <c>X005TA0725</c> с именем, уровнем и числом побед.
    /// </summary>
    private void Load(UiScreenState ui)
    {
        _stacks = [.. context.Session.ExportCandidates(context.Viewer)
            .Where(s => !_exported.Contains(s.Id))
            .Select(s => new MapStackRef(s.Id, context.Session.ExportOf(s, AttackName)))];
        // With these sizes the text area starts at x 88 and is 162 wide, and the portrait sits (95
        // - 85) / 2 = 5 below the row top.
        UiRect text = new(TextX, 0, CellWidth - TextX, CellHeight);
        ui.SetCards(List, [.. _stacks.Select(s => new UiCard(context.Faces.Small(s.Leader.UnitType),
            new(0, (CellHeight - FaceHeight) / 2),
            UiTemplate.Fill(context.Text("X005TA0725"), ("NAME", s.Leader.Name), ("LEVEL", s.Leader.Level), ("NBBATTLE", s.Leader.BattlesWon)),
            text))]);
    }

    /// <summary>Название приёма по id из правил; пустое, если его нет.</summary>
    private string AttackName(string attackId) =>
        context.Rules?.AttackNames.TryGetValue(attackId, out string? key) == true ? context.Text(key) : "";

    /// <summary>
    /// A negative or out-of-range index gives null rather than throwing.
    /// </summary>
    private MapStackRef? Selected(UiScreenState ui) =>
        ui.ListSelected(List) is var i && i >= 0 && i < _stacks.Count ? _stacks[i] : null;

    private void Buttons(UiScreenState ui)
    {
        bool chosen = Selected(ui) is not null;
        ui.SetEnabled("BTN_OK", chosen);
        ui.SetEnabled("BTN_MANAGESTACK", chosen);
        // The manage button is hidden when no callback was given; its enabled state is still set.
        ui.SetHidden("BTN_MANAGESTACK", manage is null);
    }

    private void Close()
    {
        // This guard lets Open, Resume and Cancel each call Close without running done twice.
        if (_closed) return;
        _closed = true;
        done();
        _requests.Add(new UiClose());
    }

    private sealed record MapStackRef(string StackId, ExportedLeader Leader);
}
