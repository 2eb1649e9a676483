using D2.Data.Game;
using D2.Rules.Map;

namespace D2.Data.Ui.Windows;

/// <summary>Beginning a turn: the day and the income of every kind, scrolled within a single OK.
/// </summary>
public sealed class BeginTurnLogic : D2.Data.Menu.IScreenLogic
{
    public BeginTurnLogic(int day, Bank income, Func<string, string> text)
    {
        this.Day = day;
        this.Income = income;
        this.TextOf = text;
    }

    public int Day { get; }

    public Bank Income { get; }

    /// <summary>Fills the title with the day, then the income table (the shared IncomeScroll)</summary>
    public void Open(UiScreenState ui) =>
        IncomeScroll.Fill(ui, this.TextOf(TitleText).Replace("%NUMBER%",
            this.Day.ToString(System.Globalization.CultureInfo.InvariantCulture), StringComparison.Ordinal),
            this.Income, this.TextOf);

    public void Handle(UiEvent e, UiScreenState ui) { }

    public const string Screen = "DLG_BEGIN_TURN";
    public const string TitleText = "X005TA0047";

    private Func<string, string> TextOf { get; }
}
