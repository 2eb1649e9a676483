/*
 * Base logic for a spell book window that lists one level of spells at a time. Subclasses supply
 * the spells of each level, the start level, whether a level is locked, the marks, the cost and
 * the action. Open sets the level, moves the level radio group to it and calls Fill. Fill rebuilds
 * the list, keeps or resets the selection, and refreshes the mana counters and the detail panel.
 * Handle routes group, list and button events. RightPress queues a spell card request, which the
 * host collects through TakeRequest.
 */
using D2.Data.Dbf;
using D2.Data.Map;
using D2.Data.Menu;
using D2.Rules.Map;

namespace D2.Data.Ui.Windows;

/// <summary>The display texts of one spell, as named in Gspells.dbf.</summary>
public sealed record SpellText(string NameTxt, string DescTxt, string ModifTxt);

/// <summary>The spell book's service shared by the in-game book and the experience book.</summary>
public abstract class SpellBookLogic : IWindowLogic, IScreenLogic
{
    protected const string List = "LBOX_SPELL_LIST";
    protected const string Group = "RAD_SPELL_LEVEL";
    protected const string IconArchive = "IconSpel";
    protected const string Known = "Icons:ICNSY001";
    protected readonly WindowContext C;
    protected readonly IReadOnlyDictionary<string, SpellText> Texts;
    protected readonly UiRequests Requests = new();
    /// <summary>
    /// The spell ids in the list, in row order; list event indexes and right-click rows index into
    /// this, so it changes only in Fill.
    /// </summary>
    private IReadOnlyList<string> _shown = Array.Empty<string>();

    public int Level { get; protected set; } = 1;

    protected SpellBookLogic(WindowContext context, IReadOnlyDictionary<string, SpellText> texts)
    {
        C = context ?? throw new ArgumentNullException(nameof(context));
        Texts = texts ?? throw new ArgumentNullException(nameof(texts));
    }

    /// <summary>
    /// Keys are upper-cased SPELL_ID values under a case-insensitive comparer, so lookups ignore
    /// case; a repeated SPELL_ID makes ToDictionary throw.
    /// </summary>
    public static IReadOnlyDictionary<string, SpellText> LoadTexts(string rulesDir)
        => GameTables.Read(rulesDir, "Gspells.dbf").Rows
            .ToDictionary(r => r.GetString("SPELL_ID").ToUpperInvariant(),
                r => new SpellText(r.GetString("NAME_TXT"), r.GetString("DESC_TXT"), r.GetString("MODIF_TXT")), StringComparer.OrdinalIgnoreCase);

    public IReadOnlyList<string> Shown => _shown;
    public string? Selected { get; private set; }
    public string? LastRefusal { get; protected set; }
    public UiRequest? TakeRequest() => Requests.Take();
    /// <summary>
    /// Spaces in the refusal become underscores so the summary stays a space-separated run of
    /// key=value pairs.
    /// </summary>
    public virtual string? Summary => $"уровень={Level} заклинаний={_shown.Count} выбрано={Selected ?? "-"} известно={C.Player.KnownSpells.Count} "
        + $"отказ={(LastRefusal ?? "-").Replace(' ', '_')}";

    public void Open(UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        Level = StartLevel();
        // The radio group counts from zero and levels from one, so level 1 selects index 0.
        ui.SetGroupIndex(Group, Level - 1);
        ui.SetText("TXT_AVAILABLE", C.Text("X005TA0206"));
        Fill(ui);
        Opened(ui);
    }

    /// <summary>What the window does once it stands.</summary>
    protected virtual void Opened(UiScreenState ui)
    {
    }

    public void Resume(UiScreenState ui) => Fill(ui);

    /// <summary>
    /// Returns false only for the action button and the spell list; every other element is allowed.
    /// </summary>
    public bool Allows(string element, UiScreenState ui) => element != ActionButton && element != List;

    protected abstract IReadOnlyList<string> SpellsOf(int level);
    protected abstract int StartLevel();
    protected abstract void Remember(int level);
    protected abstract string? Unavailable(int level);
    protected abstract bool Marked(string spellId);
    protected abstract bool CanAct(string spellId);
    protected abstract string? Cost(string spellId);
    protected abstract string ActionButton { get; }
    protected abstract void Act(string spellId);

    public void Handle(UiEvent e, UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        switch (e)
        {
            // Clearing Selected before Fill makes the new level start on its first spell; the
            // early return skips the trailing Details, which Fill already ran.
            case UiGroupChanged { Element: Group } g:
                Level = g.Index + 1;
                Remember(Level);
                Selected = null;
                Fill(ui);
                return;
            // An index past the current list is ignored, but Details still runs below.
            case UiListSelected { Element: List } s when s.Index < _shown.Count:
                Selected = _shown[s.Index];
                break;
            case UiListConfirmed { Element: List } c when c.Index < _shown.Count:
                Selected = _shown[c.Index];
                Act(Selected);
                break;
            // ActionButton is a property, not a constant, so it is matched in the when clause; a
            // click with nothing selected does nothing.
            case UiClicked { Element: var e2 } when e2 == ActionButton && Selected is { } s0:
                Act(s0);
                break;
        }
        Details(ui);
    }

    public void RightPress(int x, int y, UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        var row = SiteLogicLists.At(ui, List, _shown.Count, x, y);
        // A list row wins; otherwise a press inside IMG_SPELL, if the screen has that element,
        // opens the selected spell; anywhere else opens nothing.
        var hit = row is { } r ? _shown[r]
            : ui.Screen.Elements.Any(e => e.Id == "IMG_SPELL") && SiteLogicLists.Inside(ui, "IMG_SPELL", x, y) ? Selected : null;
        if (hit is { } n) Requests.Add(new UiOpen("DLG_R_C_SPELL", new SpellCardLogic(C, n, Texts)));
    }

    protected void Fill(UiScreenState ui)
    {
        var locked = Unavailable(Level);
        // A locked level shows no spells and its lock text; an open level with no spells shows
        // NoneText, and a filled one clears the text.
        _shown = locked is null ? SpellsOf(Level) : Array.Empty<string>();
        ui.SetText("TXT_NO_SPELL", locked ?? (_shown.Count == 0 ? NoneText : ""));
        ui.SetCards(List, [.. _shown.Select(Row)]);
        // The previous selection is kept if the new list still holds it, compared ignoring case;
        // otherwise the first row is taken, and an empty list leaves Selected null with no row
        // selected.
        var index = Selected is null ? -1 : _shown.ToList().FindIndex(s => s.Equals(Selected, StringComparison.OrdinalIgnoreCase));
        if (index < 0 && _shown.Count > 0) index = 0;
        Selected = index >= 0 ? _shown[index] : null;
        if (index >= 0) ui.Select(List, index);
        Mana(ui);
        Details(ui);
    }

    private const int
        IconW = 70,
        RowW = 290,
        RowH = 85;

    protected virtual string NoneText => "";

    /// <summary>
    /// The icon key is the archive name and the upper-cased id, e.g. "IconSpel:" plus the id; the
    /// name template line and the description are joined by a line break, and marked spells get the
    /// Known overlay.
    /// </summary>
    private UiCard Row(string spell) => new UiCard(IconArchive + ":" + spell.ToUpperInvariant(), new(0, 0),
        UiTemplate.Fill("\\vC;" + C.Text("X005TA0654"), [("NAME", Name(spell))]) + "\\n" + Desc(spell), new(80, 0, 210, RowH), Marked(spell) ? Known : null);

    private void Details(UiScreenState ui)
    {
        ui.SetEnabled(ActionButton, Selected is not null && CanAct(Selected));
        // With no selection, or a selection missing from the spell book, the image and the three
        // detail texts are cleared.
        if (Selected is not { } spell || !C.Session.RequireBook().Spells.TryGetValue(spell, out var def))
        {
            ui.SetImage("IMG_SPELL", null, UiImageAlign.Fit);
            foreach (var id in new[] { "TXT_SPELL_INFO_2", "TXT_SPELL_STATS", "TXT_COST" }) ui.SetText(id, "");
            return;
        }
        ui.SetImage("IMG_SPELL", IconArchive + ":" + spell.ToUpperInvariant(), UiImageAlign.Fit);
        ui.SetText("TXT_SPELL_INFO_2", Name(spell));
        var stats = UiTemplate.Fill(C.Text("X005TA0438"), [("LEVEL", def.Level)]);
        // Sources 0 to 7 map onto text ids 145 to 152, padded to four digits: source 2 gives
        // "X005TA0147". Other sources, or no damage, add no line.
        if (def.DamageQty > 0 && def.DamageSource is >= 0 and <= 7)
            stats += UiTemplate.Fill(C.Text("X005TA0136"), [("SOURCE", C.Text($"X005TA{145 + def.DamageSource:0000}"))]);
        // The modifier line is added only when the spell has a modifier text id that the string
        // table holds.
        if (Texts.TryGetValue(spell, out var t) && t.ModifTxt.Length > 0 && C.Strings.ContainsKey(t.ModifTxt))
            stats += UiTemplate.Fill(C.Text("X005TA0472"), [("DESC", C.Text(t.ModifTxt))]);
        ui.SetText("TXT_SPELL_STATS", stats);
        ui.SetText("TXT_COST", Cost(spell));
    }

    protected void Mana(UiScreenState ui)
    {
        var b = C.Player.Bank;
        ui.SetText("TXT_ORANGE", Num(b.Death));
        ui.SetText("TXT_BLANC", Num(b.Runic));
        ui.SetText("TXT_JAUNE", Num(b.Life));
        ui.SetText("TXT_ROUGE", Num(b.Infernal));
        ui.SetText("TXT_BLUE", Num(b.Grove));
    }

    /// <summary>The cost lines, one for each kind of mana that is asked for.</summary>
    protected string ManaLines(Bank cost)
    {
        // Lines follow the order runic, life, infernal, death, grove; kinds at zero or below are
        // skipped, so a cost with none above zero gives "".
        var s = "";
        if (cost.Runic > 0) s += UiTemplate.Fill(C.Text("X005TA0425"), [("WHITEAMOUNT", cost.Runic)]);
        if (cost.Life > 0) s += UiTemplate.Fill(C.Text("X005TA0428"), [("YELLOWAMOUNT", cost.Life)]);
        if (cost.Infernal > 0) s += UiTemplate.Fill(C.Text("X005TA0426"), [("REDAMOUNT", cost.Infernal)]);
        if (cost.Death > 0) s += UiTemplate.Fill(C.Text("X005TA0427"), [("ORANGEAMOUNT", cost.Death)]);
        if (cost.Grove > 0) s += UiTemplate.Fill(C.Text("X160TA0002"), [("BLUEAMOUNT", cost.Grove)]);
        return s;
    }

    protected string PriceWords(Bank price) => PriceText.Words(C.Text, price);

    /// <summary>
    /// Without a text entry the raw spell id is shown as the name.
    /// </summary>
    protected string Name(string spell) => Texts.TryGetValue(spell, out var t) ? C.Text(t.NameTxt) : spell;
    private string Desc(string spell) => Texts.TryGetValue(spell, out var t) ? C.Text(t.DescTxt) : "";

    /// <summary>Whether the player's lord is a mage.</summary>
    protected bool IsMage => C.Session.RequireBook().LordCategory(C.Player.LordId) == 0;

    private static string Num(long v) => v.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
