namespace D2.Data.Ui.Windows;

/// <summary>
/// The programmatic message box (<c>DLG_MESSAGE_BOX</c>): a literal text with
/// either an OK button or a Yes/No pair. Any button closes it.</summary>
public sealed class MessageBoxLogic(string text, Action? yes, Action? no = null) : IWindowLogic
{
    private readonly UiRequests _requests = new();

    public const string Screen = "DLG_MESSAGE_BOX";

    public UiRequest? TakeRequest() => _requests.Take();

    /// <summary>Every element but the buttons is allowed.</summary>
    public bool Allows(string element, UiScreenState ui) =>
        element is not ("BTN_YES" or "BTN_NO" or "BTN_OK");

    public static MessageBoxLogic For(UiAsk ask) => new(ask.Text, ask.Yes);

    public static MessageBoxLogic For(UiTell tell) => new(tell.Text, null);

    /// <summary>A question has a Yes action.</summary>
    public bool Question => yes is not null;

    /// <summary>
    /// Keeps the first 24 letters of the parsed text and its digit runs joined by commas, or "-"
    /// when there are none. For example, "Fine 120, 3 days" gives numbers "120,3".
    /// </summary>
    public string Summary => $"сообщение={(Question ? "вопрос" : "ОК")} текст={
        new string(UiTextStyle.Parse(text).Text.Where(char.IsLetter).Take(24).ToArray())} " +
        $"числа={(UiTextStyle.Parse(text).Text.Select(c => char.IsAsciiDigit(c) ? c : ' ').ToArray() is var digits
            && new string(digits).Split(' ', StringSplitOptions.RemoveEmptyEntries) is { Length: > 0 } ds
            ? string.Join(',', ds) : "-")}";

    /// <summary>Set the literal text and switch the button row.</summary>
    public void Open(UiScreenState ui)
    {
        ui.SetText("TXT_INFO", text);
        MessageBoxLogic.Buttons(ui, Question);
    }

    /// <summary>Show either the OK button or the Yes/No pair.</summary>
    public static void Buttons(UiScreenState ui, bool question)
    {
        System.ArgumentNullException.ThrowIfNull(ui);
        // Exactly one row shows: OK for information, Yes and No for a question.
        ui.SetHidden("BTN_OK", question);
        ui.SetHidden("BTN_YES", !question);
        ui.SetHidden("BTN_NO", !question);
    }

    public void Handle(UiEvent e, UiScreenState ui)
    {
        if (e is UiClicked c
            && c.Element is "BTN_YES" or "BTN_NO" or "BTN_OK")
        {
            // OK and No both run the no action. Both For factories leave it null, so those buttons
            // only close the box.
            if (c.Element == "BTN_YES") yes?.Invoke(); else no?.Invoke();
            // Every button closes the box, queued after the chosen action has run.
            _requests.Add(new UiClose());
        }
    }
}
