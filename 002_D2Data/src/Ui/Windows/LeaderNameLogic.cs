using D2.Data.Menu;

namespace D2.Data.Ui.Windows;

/// <summary>
/// Имя нового вождя (<c>DLG_GETINFO_BOX</c>). Пустое имя даёт подсказку <c>X005TA0345</c>. Иначе имя передаётся найму:
/// <c>null</c> закрывает окно, любой другой ответ показывается как отказ.
/// Портрет берётся по типу вождя.
/// </summary>
public sealed class LeaderNameLogic(WindowContext context, string leaderType, string defaultName,
    Func<string, string?> hire) : IWindowLogic
{
    /// <summary>
    /// The window is closed only through UiClose from Handle, and only after the hire callback
    /// accepts the name.
    /// </summary>
    public const string Screen = "DLG_GETINFO_BOX";
    private const string Edit = "EDIT_GET_INFO";
    private readonly UiRequests _requests = new();

    /// <summary>Отказ последней попытки найма; <c>null</c> -- наём принят или ещё не пробовали.</summary>
    public string? LastRefusal { get; private set; }

    public UiRequest? TakeRequest() => _requests.Take();

    /// <summary>
    /// Spaces become underscores so the summary stays space-separated, e.g. "имя=Old_Wolf отказ=-".
    /// </summary>
    public string Summary => "имя=" + defaultName.Replace(' ', '_') + " отказ=" + (LastRefusal ?? "-").Replace(' ', '_');

    public void Open(UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        ui.SetText("TXT_EXPLANATION", context.Text("X005TA0086"));
        ui.SetImage("IMG_FACE", UiFrameRef.Layered("Icons:BORDERUNITSMALL", context.Faces.Panel(leaderType)), UiImageAlign.Center);
        ui.SetText(Edit, defaultName);
        ui.SetFocus(Edit);
    }

    /// <summary>
    /// BTN_CLOSE is withheld here because its click is decided in Handle, where a refusal keeps the
    /// window open.
    /// </summary>
    public bool Allows(string element, UiScreenState ui) => element != "BTN_CLOSE";

    public void Handle(UiEvent e, UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        if (e is not UiClicked || e.Element != "BTN_CLOSE") return;
        // A missing or whitespace-only entry counts as empty, so hire is never called with it.
        string name = (ui.TextOf(Edit) ?? "").Trim();
        if (name.Length == 0) _requests.Add(new UiTell(context.Text("X005TA0345")));
        else { LastRefusal = hire(name); _requests.Add(LastRefusal is null ? new UiClose() : new UiTell(LastRefusal)); }
    }
}
