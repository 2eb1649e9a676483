/*
 * Runs the wand and scroll window for one stack. It lists the stack's items whose spell is in the
 * session's spell book, shows details for the selected row and casts it. UI events update the
 * selected index and call Details or Cast. Cast goes through the static Begin, which
 * WandScrollDrops also uses. Begin either queues a message and returns a refusal, or queues a
 * close and then casts a whole-map spell at once or hands the chosen spell over for targeting.
 * Queued requests are drained one at a time through TakeRequest.
 */
using D2.Data.Play;
using D2.Rules.Magic;
using D2.Rules.Map;

namespace D2.Data.Ui.Windows;

/// <summary>Leader ability ids the windows test by name.</summary>
public static class UnitAbility
{
    /// <summary>The leader can use wands and scrolls.</summary>
    public const int Magic = GameSession.WandScrollAbility;
}

public sealed class WandScrollLogic(WindowContext context, string stackId, IReadOnlyDictionary<string, SpellText> spellTexts, StackTexts itemTexts) : IWindowLogic, D2.Data.Menu.IScreenLogic
{
    public const string Screen = "DLG_WAND_SCROLL";
    private const string List = "LBOX_SPELL_LIST";
    /// <summary>
    /// Begin compares a spell's Area with WholeMap to tell whole-map spells from targeted ones.
    /// </summary>
    private const int IconW = 70, RowW = 235, RowH = 85, WholeMap = 999;
    private readonly UiRequests _requests = new();
    /// <summary>
    /// Index into Entries as computed at the time it is used.
    /// </summary>
    private int _selected;

    /// <summary>A living leader of the viewer's stack who knows magic opens its stack's wands and scrolls.</summary>
    public static bool CanOpen(WindowContext c, string stackId) =>
        c is not null && stackId is not null && c.Map.Stacks.TryGetValue(stackId, out var stack) &&
        stack.Owner.Equals(c.Viewer, StringComparison.OrdinalIgnoreCase) &&
        c.Map.Units.TryGetValue(stack.LeaderId, out var leader) && leader.Hp > 0 && c.Session.LeaderAbilitiesOf(stack).Contains(UnitAbility.Magic);

    /// <summary>Items of the stack that carry a spell known to the book.</summary>
    public IReadOnlyList<(string Item, Item Held, Spell Spell)> Entries
    {
        // Rebuilt from the session on every access, so the list always reflects the stack's
        // current items.
        get
        {
            var book = context.Session.RequireBook();
            if (!context.Map.Stacks.TryGetValue(stackId, out var stack)) return [];
            // Drops items the session cannot resolve, items with an empty spell id, and items
            // whose spell is not in the book.
            List<(string Item, Item Held, Spell Spell)> rows = [.. stack.Items
                .Select(i => (Item: i, Held: context.Session.ItemOf(i)))
                .Where(p => p.Held?.SpellId is { Length: > 0 } && book.Spells.ContainsKey(p.Held.SpellId))
                .Select(p => (p.Item, p.Held!, Spell: book.Spells[p.Held!.SpellId]))];
            // Sorted by spell level, then by localized item name, so indexes stay stable between
            // Open, Details and Cast.
            return [.. rows.OrderBy(e => e.Spell.Level).ThenBy(e => ItemName(e.Held.Id), StringComparer.CurrentCulture)];
        }
    }

    /// <summary>
    /// Holds Begin's result from the last cast attempt in this window, which is null when the cast
    /// went ahead.
    /// </summary>
    public string? LastRefusal { get; private set; }

    /// <summary>
    /// Spaces in the refusal become underscores so the summary stays space-separated.
    /// </summary>
    public string Summary =>
        $"посох предметов={Entries.Count} выбран={_selected} отказ={(LastRefusal ?? "-").Replace(' ', '_')}";

    /// <summary>
    /// Returns false only for the cast and close buttons, and true for every other element.
    /// </summary>
    public bool Allows(string element, UiScreenState ui) => element is not ("BTN_CAST_SPELL" or "BTN_CLOSE");

    public UiRequest TakeRequest() => _requests.Take();

    /// <summary>
    /// Hides the trade button, shows the viewer's five mana amounts in invariant culture, and fills
    /// the list. The cast button is enabled only when there is at least one row, and the first row
    /// is then selected.
    /// </summary>
    public void Open(UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        ui.SetHidden("BTN_TRADE_SPELL", true);
        ui.SetText("TXT_AVAILABLE", context.Text("X005TA0206"));
        var bank = context.Player.Bank;
        foreach (var (id, amount) in new[] { ("TXT_ORANGE", bank.Death), ("TXT_BLANC", bank.Runic), ("TXT_JAUNE", bank.Life), ("TXT_ROUGE", bank.Infernal), ("TXT_BLUE", bank.Grove) })
            ui.SetText(id, amount.ToString(System.Globalization.CultureInfo.InvariantCulture));
        var entries = Entries;
        ui.SetCards(List, [.. entries.Select(e => new UiCard(ItemCells.IconFrame(e.Held.Id, context), new(0, 0), "\\vC;\\fMedBold;" + ItemName(e.Held.Id) + "\\n\\fNormal;" + SpellName(e.Spell.Id), new(80, 0, 155, RowH)))]);
        ui.SetEnabled("BTN_CAST_SPELL", entries.Count > 0);
        if (entries.Count > 0) ui.Select(List, 0);
        Details(ui);
    }

    public void Handle(UiEvent e, UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        switch (e)
        {
            // A list selection only refreshes the details, while a confirmed row also casts at
            // once.
            case UiListSelected s when e.Element == List: _selected = s.Index; Details(ui); return;
            case UiListConfirmed l when e.Element == List: _selected = l.Index; Cast(); return;
            case UiClicked when e.Element == "BTN_CAST_SPELL": Cast(); return;
            case UiClicked when e.Element == "BTN_CLOSE": _requests.Add(new UiClose()); return;
            default: return;
        }
    }

    private void Details(UiScreenState ui)
    {
        var entries = Entries;
        // An index past the end clears the image and all four detail texts instead of throwing.
        if (_selected >= entries.Count)
        {
            ui.SetImage("IMG_SPELL", null);
            foreach (var id in new[] { "TXT_SPELL_INFO_2", "TXT_SPELL_STATS", "TXT_COST", "TXT_LABEL1" }) ui.SetText(id, "");
            return;
        }
        var (_, held, spell) = entries[_selected];
        ui.SetImage("IMG_SPELL", "IconSpel:" + spell.Id.ToUpperInvariant());
        ui.SetText("TXT_LABEL1", ItemName(held.Id));
        ui.SetText("TXT_SPELL_INFO_2", SpellName(spell.Id));
        var stats = UiTemplate.Fill(context.Text("X005TA0438"), ("LEVEL", spell.Level));
        // Damage sources 0 to 7 pick text ids from 145 upward, so source 2 reads "X005TA0147".
        if (spell.DamageQty > 0 && spell.DamageSource is >= 0 and <= 7)
            stats += UiTemplate.Fill(context.Text("X005TA0136"), ("SOURCE", context.Text($"X005TA{145 + spell.DamageSource:0000}")));
        if (spellTexts.TryGetValue(spell.Id, out var text) && text.ModifTxt.Length > 0)
            stats += UiTemplate.Fill(context.Text("X005TA0472"), ("DESC", context.Text(text.ModifTxt)));
        ui.SetText("TXT_SPELL_STATS", stats);
        // Only wands show a casting cost.
        ui.SetText("TXT_COST", held.Category == ItemCategory.Wand ? UiTemplate.Fill(context.Text("X005TA0661"), ("CASTCOST", PriceText.Words(context.Text, held.CastingCost))) : "");
    }

    private void Cast()
    {
        var entries = Entries;
        // Does nothing when there is no valid selection.
        if (_selected >= entries.Count) return;
        LastRefusal = Begin(context, _requests, stackId, entries[_selected].Item);
    }

    /// <summary>
    /// Returns null when the cast was performed or passed on for targeting, and otherwise returns a
    /// refusal text. The stack and item are checked first, and only then the session's own refusal.
    /// </summary>
    public static string? Begin(WindowContext context, UiRequests requests, string stackId, string item)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(requests);
        if (!context.Map.Stacks.TryGetValue(stackId, out var stack)) return "нет отряда " + stackId;
        // Item membership ignores case.
        if (!stack.Items.Contains(item, StringComparer.OrdinalIgnoreCase)) return "предмета нет в отряде";
        var spell = context.Session.ItemOf(item) is { } held ? ItemUse.SpellOf(held, context.Session.RequireBook().Spells) : null;
        if (spell is null) return "у предмета нет заклинания";
        var refusal = context.Session.ItemCastRefusal(stackId, item, stack.X, stack.Y);
        // Only these three refusal texts stop the cast here with a localized message.
        var key = refusal switch { "не хватает казны" => "X005TA0214", "посох уже применён сегодня" => "X005TA0579", "посох уже применён дважды сегодня" => "X005TA0580", _ => null };
        if (key is not null)
        {
            requests.Add(new UiTell(context.Text(key)));
            return refusal;
        }
        // The close is queued before any cast request, so the window goes away before targeting
        // starts or a whole-map result is shown.
        requests.Add(new UiClose());
        if (spell.Area == WholeMap)
        {
            // A whole-map spell is cast immediately with zero coordinates and no target, and any
            // error is both shown and returned.
            var err = context.Session.CastItem(stackId, item, 0, 0, null);
            if (err is not null) requests.Add(new UiTell(err));
            return err;
        }
        // Any other spell is handed over as a UiCast so that a target can be chosen.
        requests.Add(new UiCast(spell.Id, stackId, item));
        return null;
    }

    /// <summary>
    /// Falls back to the raw type id when it has no text entry.
    /// </summary>
    private string ItemName(string type) => itemTexts.Items.TryGetValue(type, out var key) ? context.Text(key) : type;

    private string SpellName(string spell) => spellTexts.TryGetValue(spell, out var text) ? context.Text(text.NameTxt) : spell;
}
