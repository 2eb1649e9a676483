using System.Linq;
using D2.Data.Map;
using D2.Data.Menu;
using D2.Rules.Magic;
using D2.Rules.Map;

namespace D2.Data.Ui.Windows;

/// <summary>
/// La lógica de la casilla del mago (dice-2.md §5): la lista de hechizos
/// ofrecidos y aún no conocidos, y la de los comprados en esta visita.
/// Arrastrar un hechizo de la columna de arriba a la de abajo pregunta si
/// comprarlo; el botón de hechizos conocidos abre la pantalla de lanzarlos
/// (<c>DLG_CAST_SPELL</c>, <see cref="CastSpellLogic"/>).
/// </summary>
public sealed class MageLogic : SiteLogic
{
    /// <summary>El nombre en pantalla de la pantalla del mago.</summary>
    public const string Screen = "DLG_MAGE";
    /// <summary>La columna de arriba: la lista de hechizos ofrecidos.</summary>
    private const string Offer = "LBOX_MAGE_INV";
    /// <summary>La columna de abajo: los hechizos comprados.</summary>
    private const string Bought = "LBOX_SPELL";

    /// <summary>Los textos de los hechizos.</summary>
    private readonly IReadOnlyDictionary<string, SpellText> _texts;

    /// <summary>Los textos de las reglas de la casilla, si los hay.</summary>
    private readonly RulesTexts? _siteTexts;

    /// <summary>Los hechizos comprados en esta visita.</summary>
    private readonly List<string> _bought;

    /// <summary>La fila de oferta arrastrada, si hay alguna.</summary>
    private int? _drag;

    /// <summary>Crea la lógica sobre el estado del lote y sobre la casilla del mago.</summary>
    public MageLogic(WindowContext context, string stackId, string siteId,
        IReadOnlyDictionary<string, SpellText> texts, RulesTexts? siteTexts = null)
        : base(context, stackId, siteId, "IMG_RSLOT01", "TXT_LDR_NAME")
    {
        _texts = texts;
        _siteTexts = siteTexts;
        _bought = [];
    }

    /// <summary>Los hechizos ofrecidos y aún no conocidos.</summary>
    public IReadOnlyList<string> Offered =>
        [.. Site.Spells.Where(s =>
            !C.Map.Players[Stack.Owner].KnownSpells.Contains(s, StringComparer.OrdinalIgnoreCase))];

    /// <summary>Los hechizos ofrecidos y lo comprado en esta visita.</summary>
    public override string Summary => base.Summary + $" предлагает={Offered.Count}"
        + $" куплено={_bought.Count}";

    /// <inheritdoc />
    public override void RightPress(int x, int y, UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        // Both lists are hit-tested against their current counts, so the index is always within
        // range. Only offered cards get the owner's lower-cost percent; bought cards get 0.
        if (SiteLogicLists.At(ui, Offer, Offered.Count, x, y) is { } offered)
            Requests.Add(new UiOpen("DLG_R_C_SPELL", new SpellCardLogic(C, Offered[offered],
                _texts, false, true,
                C.Session.LowerCostPercent(Stack))));
        else if (SiteLogicLists.At(ui, Bought, _bought.Count, x, y) is { } bought)
            Requests.Add(new UiOpen("DLG_R_C_SPELL", new SpellCardLogic(C, _bought[bought],
                _texts, false, false, 0)));
        else base.RightPress(x, y, ui);
    }

    /// <inheritdoc />
    protected override string TitleElement => "TXT_MAGE_NAME";

    /// <inheritdoc />
    public override bool Allows(string element, UiScreenState ui) => element is not
        ("BTN_KNOWN_SPELL" or Offer or Bought);

    /// <inheritdoc />
    public override void Open(UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        // The fixed label goes to TXT_LABEL1, while the site name goes to TitleElement in Refresh.
        ui.SetText("TXT_LABEL1", C.Text("X005TA0107"));
        ui.SetText("TXT_LABEL2", UiTemplate.Fill(C.Text("X005TA0105"),
            ("NAME", _siteTexts?.RaceNames.TryGetValue(
                            C.Map.Players[Stack.Owner].RaceId, out var key) == true
                        ? C.Text(key) : C.Map.Players[Stack.Owner].RaceId)));
        // If the race has no text key, the raw race id is shown.
        Refresh(ui);
        // Refresh runs before the checks, so the screen is filled even when it closes at once. A
        // site with no spells and one whose spells are all known get different messages.
        if (Site.Spells.Count == 0) CloseWith("X005TA0825");
        else if (Offered.Count == 0) CloseWith("X005TA0511");
    }

    /// <inheritdoc />
    public override void Handle(UiEvent e, UiScreenState ui)
    {
        // The known-spells button opens the cast screen. Every event, including that one, is
        // followed by a repaint.
        if (e is UiClicked && e.Element == "BTN_KNOWN_SPELL")
            Requests.Add(new UiOpen("DLG_CAST_SPELL", new CastSpellLogic(C, _texts, true)));
        Refresh(ui);
    }

    /// <summary>El nombre de la casilla, la columna de lo que ofrece y la de lo que aprende.</summary>
    protected override void Refresh(UiScreenState ui)
    {
        base.Refresh(ui);
        var spells = C.Session.RequireBook().Spells;
        ui.SetCards(Offer, Offered.Select(s =>
        {
            // A spell missing from the book is listed at price 0.
            var price = spells.TryGetValue(s, out var spell)
                ? C.Session.SpellPrice(Stack, spell).Gold : 0;
            return Row(s, price, true);
        }).ToList());
        ui.SetCards(Bought, _bought.Select(s => Row(s, 0, false)).ToList());
    }

    /// <summary>La fila de un hechizo: su icono, su nombre y, en la columna de oferta, el precio y la ayuda.</summary>
    private UiCard Row(string spell, long price, bool withPrice) => new(
        $"IconSpel:{spell.ToUpperInvariant()}", new UiPoint(0, 0),
        withPrice
            ? $"\\vC;{Name(spell)}\\n{UiTemplate.Fill(C.Text("X005TA0249"), ("PRICE", price))}\\n"
                + C.Text("X005TA0495")
            : $"\\hC;\\vC;{Name(spell)}",
        new(RowTextX, 0, RowWidth - RowTextX, RowHeight), null, false);

    // La columna de oferta deja libre a la izquierda el casillero del hechizo; el
    // nombre (y el precio en la oferta) van a la derecha. La fila mide 270×80.
    private const int RowTextX = 98;
    /// <summary>
    /// The text box starts at 98 and is 270 − 98 = 172 wide and 80 high.
    /// </summary>
    private const int RowWidth = 270;
    private const int RowHeight = 80;

    /// <inheritdoc />
    public override void Press(int x, int y, UiScreenState ui)
    {
        // A press on an offered row starts a spell drag; anywhere else falls back to the unit
        // drag.
        _drag = ListAt(ui, Offer, Offered.Count, x, y);
        if (_drag == null) base.Press(x, y, ui);
    }

    /// <inheritdoc />
    public override void Release(int x, int y, UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        var from = _drag;
        // The spell drag ends before any check, so every exit below leaves no drag.
        _drag = null;
        if (from == null) { base.Release(x, y, ui); return; }
        // A drop outside the bought column does nothing and does not repaint.
        if (!Inside(ui, Bought, x, y)) return;

        // The row index from Press is applied to Offered as it stands at release.
        var spell = Offered[from.Value];
        if (!C.Session.RequireBook().Spells.TryGetValue(spell, out var entry)) return;
        // Gold is checked before asking, so a sure refusal never gets a question. BuySpell decides
        // again when the player accepts.
        if (Economy.NotEnough(C.Map.Players[Stack.Owner].Bank,
            C.Session.SpellPrice(Stack, entry)))
        {
            Requests.Add(new UiTell(C.Text("X005TA0577")));
            return;
        }

        var stack = StackId;
        var site = SiteId;
        // El título de la oferta va por su plantilla, con el nombre del
        // hechizo dentro (dice-2.md §16).
        Requests.Add(new UiAsk(UiTemplate.Fill(C.Text("X005TA0108"), ("NAME", Name(spell))), () =>
        {
            LastRefusal = C.Session.BuySpell(stack, site, spell);
            // The spell is recorded for this visit only if the purchase succeeded. Any refusal
            // shows the same message as lacking gold.
            if (LastRefusal == null) _bought.Add(spell);
            else Requests.Add(new UiTell(C.Text("X005TA0577")));
        }));
    }

    /// <inheritdoc />
    public override bool? DropAccepts(int x, int y, UiScreenState ui) =>
        _drag != null ? Inside(ui, Bought, x, y) : base.DropAccepts(x, y, ui);

    /// <inheritdoc />
    public override string? DragImage => _drag is { } from
        ? (from < Offered.Count ? $"IconSpel:{Offered[from].ToUpperInvariant()}" : null)
        : base.DragImage;

    /// <summary>El nombre textual del hechizo.</summary>
    private string Name(string spell) =>
        _texts.TryGetValue(spell, out var text) ? C.Text(text.NameTxt) : spell;
}
