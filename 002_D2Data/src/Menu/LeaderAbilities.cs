/*
 * Turns a leader's ability ids into rows of icon key, name key and description key. A separate
 * card window shows one ability's name and description and closes on any left or right mouse
 * release. Rows is called both to build the view's ability list and to hit-test presses on it, so
 * for a given leader its order must stay the same between calls.
 */
using D2.Data.Leaders;
using D2.Data.Ui;
using D2.Data.Ui.Windows;

namespace D2.Data.Menu;

/// <summary>Способности героя: картинка, имя, описание.</summary>
public static class LeaderAbilities
{
    /// <summary>
    /// Maps an ability id to its resource keys; ids not listed here produce no row. Entry 17 has an
    /// empty icon key, which the view treats as no image.
    /// </summary>
    static readonly Dictionary<int, (string Icon, string Name, string Desc)> Table = new()
    {
        [7] = ("ABIL0001", "X005TA0181", "X005TA0900"),
        [8] = ("ABIL0002", "X005TA0182", "X005TA0901"),
        [9] = ("ABIL0003", "X005TA0183", "X005TA0902"),
        [10] = ("ABIL0006", "X005TA0184", "X005TA0903"),
        [13] = ("ABIL0004", "X005TA0359", "X005TA0904"),
        [3] = ("ABIL0007", "X005TA0175", "X005TA0905"),
        [6] = ("ABIL0008", "X005TA0180", "X005TA0906"),
        [14] = ("ABIL0009", "X005TA0176", "X005TA0907"),
        [15] = ("ABIL0010", "X005TA0177", "X005TA0908"),
        [16] = ("ABIL0011", "X005TA0178", "X005TA0909"),
        [17] = ("", "X160TA0017", "X160TA0018"),
    };

    static readonly (string, string, string) Flight = ("ABIL0005", "X005TA0256", "X005TA0910");

    /// <summary>Строки списка способностей героя.</summary>
    /// <param name="leader">Сведения героя.</param>
    public static IReadOnlyList<(string Icon, string Name, string Desc)> Rows(ExportedLeader leader)
    {
        ArgumentNullException.ThrowIfNull(leader);
        // Keeps the leader's own order and drops unknown ids, while a repeated id gives a repeated
        // row. For abilities [3, 99, 7] the result is the row for 3, then the row for 7.
        var rows = leader.Abilities.Where(Table.ContainsKey).Select(a => Table[a]).ToList();
        // The terrain bonus is a flag rather than an id, so when it is set its row always comes
        // last.
        if (leader.TerrainBonus) rows.Add(Flight);
        return rows;
    }
}
/// <summary>Описание способности героя.</summary>
internal sealed class AbilityCardLogic : IWindowLogic
{
    public const string Screen = "DLG_R_C_LEADERABIL";
    private readonly Func<string, string> _text;

    private readonly UiRequests _requests;

    /// <summary>
    /// These are text keys, not display text; Open resolves both through _text.
    /// </summary>
    private readonly string name, desc;

    /// <summary>Карточка по ключам имени и описания способности.</summary>
    /// <param name="text">Текст интерфейса.</param>
    /// <param name="name">Ключ имени способности.</param>
    /// <param name="desc">Ключ описания способности.</param>
    public AbilityCardLogic(Func<string, string> text, string name, string desc)
    {
        _text = text;
        this.name = name;
        this.desc = desc;
        _requests = new UiRequests();
    }

    public void Open(UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        ui.SetText("TXT_INFO", UiTemplate.Fill(_text("X005TA0911"), ("NAME", _text(name)), ("DESC", _text(desc))));
    }

    public void Handle(UiEvent e, UiScreenState ui)
    {
    }

    /// <summary>
    /// A right or left release anywhere closes the card, and Handle ignores all other events.
    /// </summary>
    public void RightRelease(int x, int y, UiScreenState ui) => _requests.Add(new UiClose());

    public void Release(int x, int y, UiScreenState ui) => _requests.Add(new UiClose());

    public UiRequest? TakeRequest() => _requests.Take();
}
