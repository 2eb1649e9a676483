using D2.Data.Menu;
using D2.Rules.Map;
using D2.Data.Game;

namespace D2.Data.Ui.Windows;

/// <summary>A screen that is a line of text and an OK</summary>
public sealed class NoticeLogic : IScreenLogic
{
    public NoticeLogic(string text, string? sound = null)
    {
        this.Text = text;
        this.Sound = sound;
    }
    public string Text { get; }
    public string? Sound { get; }

    public void Open(UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        // Each part is filled only when the layout has it, so layouts lacking TXT_INFO or BTN_OK
        // still open.
        if (ui.Screen.Elements.Any(e => e.Id == "TXT_INFO"))
            ui.SetText("TXT_INFO", this.Text);
        if (ui.Screen.Elements.Any(e => e.Id == "BTN_OK"))
            MessageBoxLogic.Buttons(ui, false);
    }

    public void Handle(UiEvent e, UiScreenState ui) { }
}

/// <summary>The scrolled income table shared by beginning a turn and taking a capture's resources</summary>
public static class IncomeScroll
{
    public const string Screen = "DLG_BEGIN_TURN";
    public const string IncomeText = "X005TA0051";

    /// <summary>The title and the six accounts, gold first</summary>
    public static void Fill(UiScreenState ui, string title, Bank bank, Func<string, string> text)
    {
        ArgumentNullException.ThrowIfNull(ui);
        ArgumentNullException.ThrowIfNull(text);
        ui.SetText("TXT_TURN_NUMBER", title);
        ui.SetText("TXT_INCOME", text(IncomeText));
        // Each account goes to its own element by a fixed id, gold first; the id's colour word is
        // the only link to the account.
        ui.SetText("TXT_INCOME_GOLD", Num(bank.Gold));
        ui.SetText("TXT_INCOME_ORANGE", Num(bank.Death));
        ui.SetText("TXT_INCOME_ROUGE", Num(bank.Infernal));
        ui.SetText("TXT_INCOME_JAUNE", Num(bank.Life));
        ui.SetText("TXT_INCOME_BLANC", Num(bank.Runic));
        ui.SetText("TXT_INCOME_BLUE", Num(bank.Grove));
    }

    /// <summary>
    /// Values are shown as a 16-bit signed number, so 40000 appears as -25536.
    /// </summary>
    private static string Num(long value) =>
        ((short)value).ToString(System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>Taking a capture's resources: the same window as beginning a turn, the captured
/// resources in place of the lord's income, with no day in the title
/// </summary>
public sealed class CaptureResourcesLogic : IScreenLogic
{
    public CaptureResourcesLogic(Bank bank, Func<string, string> text)
    {
        this.Resources = bank;
        this.TextOf = text;
    }

    public const string Screen = "DLG_BEGIN_TURN";
    /// <summary>
    /// This title has no %NUMBER%; it is passed through as it stands.
    /// </summary>
    public const string TitleText = "X005TA0776";
    public const string IncomeText = "X005TA0051";

    /// <summary>
    /// The captured resources fill the same table as a turn's income, under this title.
    /// </summary>
    public void Open(UiScreenState ui) =>
        IncomeScroll.Fill(ui, this.TextOf(TitleText), this.Resources, this.TextOf);

    public void Handle(UiEvent e, UiScreenState ui) { }

    private Bank Resources { get; }

    private Func<string, string> TextOf { get; }
}
