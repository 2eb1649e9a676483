/*
 * Shows a spell card. Open looks the spell up in the game book and, if it is found, fills the
 * icon, the info text built from the area and Info, the casting cost panel and, when buying, the
 * discounted buy price. An unknown spell id leaves the screen untouched. The optional text entry
 * supplies the name, description and modifier; without it the id is shown as the name and the rest
 * is blank. Either mouse release queues one close request.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using D2.Data.Play;
using D2.Rules.Map;
using D2.Rules.Magic;
using D2.Data.Menu;

namespace D2.Data.Ui.Windows;

/// <summary>
/// Карта магического заклинания (DLG_R_C_SPELL): значок, описание, область,
/// сведения, стоимость применения и, при покупке, цена со скидкой.
/// </summary>
public sealed class SpellCardLogic : IWindowLogic
{
    public const string Screen = "DLG_R_C_SPELL";
    private static readonly string[] ManaTexts = ["TXT_ORANGE", "TXT_BLANC", "TXT_JAUNE", "TXT_ROUGE"];
    private static readonly string[] ManaImages = ["IMG_ORANGE", "IMG_BLANC", "IMG_JAUNE", "IMG_ROUGE"];
    /// <summary>
    /// Area value that Area shows with its whole-map text.
    /// </summary>
    private const int WholeMap = 999;

    private readonly WindowContext C;
    private readonly string _spellId;
    private readonly IReadOnlyDictionary<string, SpellText> _texts;
    private readonly bool _hideCasting;
    private readonly bool _buy;
    /// <summary>
    /// Percent handed to SiteTrade.Discounted for the buy price; zero by default.
    /// </summary>
    private readonly int _lowerCostPercent;
    private readonly UiRequests _requests = new();

    public SpellCardLogic(WindowContext context, string spellId,
        IReadOnlyDictionary<string, SpellText> texts, bool hideCasting = false, bool buy = false,
        int lowerCostPercent = 0)
    {
        C = context;
        _spellId = spellId;
        _texts = texts;
        _hideCasting = hideCasting;
        _buy = buy;
        _lowerCostPercent = lowerCostPercent;
    }

    public UiRequest TakeRequest() => _requests.Take();

    public string Summary => "заклинание=" + _spellId;

    public void Open(UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        GameBook book = C.Session.RequireBook();
        if (!book.Spells.TryGetValue(_spellId, out Spell? spell)) { return; }
        _texts.TryGetValue(_spellId, out SpellText? spellText);
        // The icon key uses the upper-cased id, e.g. 'spl1' gives 'IconSpel:SPL1'.
        ui.SetImage("IMG_SPELL_ICON", "IconSpel:" + _spellId.ToUpperInvariant(), UiImageAlign.Fit);
        ui.SetText("TXT_SPELL_INFO", UiTemplate.Fill(C.Text("X005TA0653"),
            ("NAME", spellText == null ? _spellId : C.Text(spellText.NameTxt)),
            ("DESC", spellText == null ? "" : C.Text(spellText.DescTxt)),
            ("AREA", UiTemplate.Fill(C.Text("X005TA0710"), ("AREA", Area(spell.Area)))),
            ("INFO", Info(spell, spellText))));
        Casting(ui, spell);
        // The buy price field is hidden unless the card was opened for buying.
        ui.SetHidden("TXT_BUY_COST", !_buy);
        if (_buy) { ui.SetText("TXT_BUY_COST", UiTemplate.Fill(C.Text("X005TA0530"),
            ("COST", PriceText.Words(C.Text, Discounted(spell.BuyCost))))); }
    }

    /// <summary>
    /// Area 1 has its own text. Any other value except 999 is shown as a square, e.g. 3 fills both
    /// W and H with 3.
    /// </summary>
    private string Area(int area) => area switch
    {
        WholeMap => C.Text("X005TA0713"),
        1 => C.Text("X005TA0711"),
        _ => UiTemplate.Fill(C.Text("X005TA0712"), ("W", area), ("H", area)),
    };

    // Источник урона (0–7 при положительном уроне) или «нет»; круг, модификатор
    // и для призыва — срок жизни вызванного отряда.
    private string Info(Spell spell, SpellText? t)
    {
        // The source text id is 145 plus the damage source, padded to four digits, e.g. source 2
        // gives 'X005TA0147'. Sources outside 0–7, or spells with no damage, use one fixed text
        // instead.
        string source = spell.DamageSource is >= 0 and <= 7 && spell.DamageQty > 0
            ? C.Text("X005TA" + (145 + spell.DamageSource).ToString("0000")) : C.Text("X005TA0473");
        string result = UiTemplate.Fill(C.Text("X005TA0438"), ("LEVEL", spell.Level))
                        + UiTemplate.Fill(C.Text("X005TA0136"), ("SOURCE", source))
                        + UiTemplate.Fill(C.Text("X005TA0472"),
                            ("DESC", string.IsNullOrEmpty(t?.ModifTxt) ? ""
                                : C.Text(t.ModifTxt)));
        // The lifetime line is added only for summons, and only when rules are present and list a
        // lifetime for the summoned unit.
        if (spell.Category == SpellCategory.Summon
            && C.Rules is { } rules
            && rules.UnitLifeTimes.TryGetValue(spell.SummonUnitId, out int lifetime))
        { result += UiTemplate.Fill(C.Text("X005TA0137"), ("DURATION", lifetime)); }
        return result;
    }

    // Стоимость применения: числа видны только магу; при hideCasting всё скрыто.
    private void Casting(UiScreenState ui, Spell spell)
    {
        // All mana texts, the mana images and the caption share one hidden state, so hideCasting
        // hides the whole panel at once.
        foreach (string name in ManaTexts.Concat(ManaImages).Append("TXT_CASTING_COST"))
        { ui.SetHidden(name, _hideCasting); }
        if (_hideCasting) { return; }
        // A lord category of 0 counts as a magician. Everyone else gets blank numbers.
        bool magician = C.Session.RequireBook().LordCategory(C.Player.LordId) == 0;
        ui.SetText("TXT_CASTING_COST", C.Text(magician ? "X005TA0497" : "X005TA0496"));
        Bank price = spell.CastingCost;
        (string name, long qty)[] texts =
        [
            ("TXT_ORANGE", price.Death),
            ("TXT_BLANC", price.Runic),
            ("TXT_JAUNE", price.Life),
            ("TXT_ROUGE", price.Infernal),
            ("TXT_BLUE", price.Grove)
        ];
        // Non-magicians get empty fields instead of numbers; numbers are written in invariant
        // culture.
        foreach ((string name, long qty) in texts)
        { ui.SetText(name, magician ? qty.ToString(CultureInfo.InvariantCulture) : ""); }
    }

    private Bank Discounted(Bank price) => SiteTrade.Discounted(price, _lowerCostPercent);

    public void Handle(UiEvent e, UiScreenState ui) { }

    public void RightRelease(int x, int y, UiScreenState ui) => Close();

    public void Release(int x, int y, UiScreenState ui) => Close();

    private void Close()
    {
        // A close is queued only when none is already pending.
        if (_requests.Count == 0) { _requests.Add(new UiClose()); }
    }
}
