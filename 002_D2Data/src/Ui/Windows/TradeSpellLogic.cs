namespace D2.Data.Ui.Windows;

using System;
using System.Collections.Generic;
using System.Linq;
using D2.Data.Menu;
using D2.Rules.Magic;
using D2.Rules.Map;

/// <summary>
/// Offering a spell to another lord: the spells the player knows, at the price the book puts on it.
/// </summary>
public sealed class TradeSpellLogic(WindowContext context, string targetId, IReadOnlyDictionary<string, SpellText> texts)
    : SpellBookLogic(context, texts)
{
    public const string Screen = "DLG_CAST_SPELL";

    protected override string ActionButton => "BTN_TRADE_SPELL";

    protected override IReadOnlyList<string> SpellsOf(int level)
    {
        IReadOnlyDictionary<string, Spell> spells = C.Session.RequireBook().Spells;
        // Ids the book does not know are dropped. The order ignores case.
        return [.. C.Player.KnownSpells.Where(s => spells.TryGetValue(s, out Spell? sp) && sp.Level == level).Order(StringComparer.OrdinalIgnoreCase)];
    }

    protected override int StartLevel()
    {
        // Opens on the lowest level from 1 to 5 that holds a known spell, or on level 1 when none
        // does.
        for (int i = 1; i <= 5; i++)
        {
            if (SpellsOf(i).Count > 0)
            {
                return i;
            }
        }
        return 1;
    }

    /// <summary>
    /// Nothing is kept, so each opening picks its level afresh.
    /// </summary>
    protected override void Remember(int level)
    {
    }

    protected override string? Unavailable(int level) => null;

    protected override bool Marked(string spellId) => false;

    protected override bool CanAct(string spellId) => true;

    /// <summary>
    /// This line shows the casting cost, while the asking price below comes from BuyCost.
    /// </summary>
    protected override string Cost(string spellId) => C.Text("X005TA0207") + ManaLines(C.Session.RequireBook().Spells[spellId].CastingCost);

    protected override void Opened(UiScreenState ui) => ui.SetHidden("BTN_CAST_SPELL", true);

    protected override void Act(string spellId)
    {
        if (!C.Session.RequireBook().Spells.TryGetValue(spellId, out Spell? spell))
        {
            return;
        }
        // Summon spells cannot be traded, and the player is told so.
        if (spell.Category is SpellCategory.Summon)
        {
            Requests.Add(new UiTell(C.Text("X005TA0638")));
            return;
        }
        // Only the capital counts here, and the id is empty when the viewer owns none. The price
        // screen passes no container for spells in any case.
        string fort = C.Map.Sites.FirstOrDefault(s => s.Kind == SiteKind.Capital && s.Owner.Equals(C.Viewer, StringComparison.OrdinalIgnoreCase))?.Id ?? "";
        Requests.Add(new UiOpen(TradePriceLogic.Screen, new TradePriceLogic(
            C, targetId, new AiTradeOffer(AiGiftKind.Spell, spellId, fort, 0), "IconSpel:" + spellId.ToUpperInvariant(), Name(spellId), spell.BuyCost.Gold)));
    }
}
