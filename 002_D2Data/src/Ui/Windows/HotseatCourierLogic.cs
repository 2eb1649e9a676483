using D2.Data.Play;
namespace D2.Data.Ui.Windows;

/// <summary>
/// DLG_HOTSEAT_POPUP: pressing BTN_OK closes the popup and opens <paramref name="answer"/>, the
/// window the turn goes on with.
/// </summary>
public sealed class HotseatCourierLogic(HotseatTurnLogic popup, UiOpen answer) : IWindowLogic
{
    /// <summary>The window.</summary>
    public const string Screen = "DLG_HOTSEAT_POPUP";

    readonly UiRequests _requests = new();
    bool _done;

    /// <summary>The turn's own window, opened once the popup is closed.</summary>
    public UiOpen Answer => answer;

    public UiRequest? TakeRequest() => _requests.Take();
    public string Summary => $"гонец ответ={answer.Screen}";

    /// <summary>The popup's own texts.</summary>
    public void Open(UiScreenState ui) => popup.Open(ui);

    public bool Allows(string element, UiScreenState ui) => element is not "BTN_OK";

    /// <summary>Pressing BTN_OK closes the popup and asks for the turn's own screen, once.</summary>
    public void Handle(UiEvent e, UiScreenState ui)
    {
        // _done stops a second click from queuing the answer window twice.
        if (e is not UiClicked || e.Element is not "BTN_OK" || _done) return;
        _done = true;
        // The close is queued before the answer, so the popup is gone before the turn's window
        // opens.
        _requests.Add(new UiClose());
        _requests.Add(answer);
    }
}
