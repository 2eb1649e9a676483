/*
 * Drives the spell research window on top of SpellBookLogic, which calls these overrides to list
 * spells per level, gate levels, mark and price spells, and run the action. Each level list merges
 * the spells the player knows with those granted through the lord's research entry in the game
 * book. The chosen level is kept in window memory between openings. Research runs a check first,
 * then a confirmation prompt whose callback performs it in the session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using D2.Data.Play;
using D2.Rules.Map;
using D2.Rules.Magic;

namespace D2.Data.Ui.Windows;

/// <summary>
/// Исследование заклинаний (DLG_RESEARCH_SPELL): по уровням, известными
/// считаются и порученные правителем исследования.
/// </summary>
public sealed class ResearchSpellLogic : SpellBookLogic
{
    public const  string Screen        = "DLG_RESEARCH_SPELL";
    public const  int    MagicCategory = 2;

    public ResearchSpellLogic(WindowContext context,
        IReadOnlyDictionary<string, SpellText> texts) : base(context, texts) {}

    protected override string ActionButton => "BTN_RESEARCH_SPELL";

    // Есть ли у игрока хоть одно здание магической категории.
    public static bool HasMagic(WindowContext c)
    {
        ArgumentNullException.ThrowIfNull(c);
        IReadOnlyDictionary<string, BuildingType> buildings =
            c.Session.RequireBook().Economy.Buildings;
        // Player buildings missing from the economy table are skipped rather than failing the
        // lookup.
        return c.Player.Buildings.Any(b =>
            buildings.TryGetValue(b, out BuildingType t) && t.Category == MagicCategory);
    }

    // Макс. уровень — MaxSpell из ограничений карты, если он положителен, иначе 5.
    private int MaxLevel => C.Map.Limits?.MaxSpell is > 0 and int max ? max : 5;

    protected override IReadOnlyList<string> SpellsOf(int level)
    {
        GameBook     book = C.Session.RequireBook();
        HashSet<string> owned = C.Player.KnownSpells.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A lord with no research entry contributes nothing, so only known spells are listed.
        IEnumerable<string> granted =
            book.LordResearch.GetValueOrDefault(C.Player.LordId)
                ?.Select(r => r.Spell) ?? [];
        List<string> list = [];
        // Duplicates are dropped ignoring case, spells absent from the book or of another level
        // are filtered out, and the rest is sorted ignoring case. For example, granted ['B','a']
        // plus known ['b'] gives ['a','B'], because granted copies come first in the concatenation
        // and Distinct keeps them.
        list.AddRange(granted.Concat(owned)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(s => book.Spells.TryGetValue(s, out Spell sp) && sp.Level == level)
            .Order(StringComparer.OrdinalIgnoreCase));
        return list;
    }

    /// <summary>
    /// StartLevel and Remember share Memory.ResearchLevel, so the window reopens on the last level
    /// viewed.
    /// </summary>
    protected override int StartLevel() => C.Memory.ResearchLevel;

    protected override void Remember(int level) => C.Memory.ResearchLevel = level;

    // Круг выше MaxLevel недоступен; 5-й круг доступен только магу.
    protected override string Unavailable(int level) =>
        level > MaxLevel ? C.Text("X005TA0287")
        : level == 5 && !IsMage ? C.Text("X005TA0444")
        : null;

    // Уже освоенные (knownSpells) отмечены — исследовать их нельзя.
    protected override bool Marked(string spellId) =>
        C.Player.KnownSpells.Contains(spellId, StringComparer.OrdinalIgnoreCase);

    protected override bool CanAct(string spellId) => !Marked(spellId);

    // Стоимость исследования и стоимость применения заклинания.
    protected override string Cost(string spellId)
    {
        Bank cost = C.Session.ResearchCheck(C.Viewer, spellId).Price;
        Spell spell = C.Session.RequireBook().Spells[spellId];
        return C.Text("X005TA0286") + ManaLines(cost) + C.Text("X005TA0207")
               + ManaLines(spell.CastingCost);
    }

    protected override void Act(string spellId)
    {
        // Known spells do nothing. The magic building test comes before the refusal reasons, so
        // its message wins even when the session would refuse for another reason.
        if (Marked(spellId)) { return; }
        (string why, Bank cost) = C.Session.ResearchCheck(C.Viewer, spellId);
        if (!HasMagic(C)) { Requests.Add(new UiTell(C.Text("X005TA0074"))); return; }
        if ("сегодня уже исследовали" == why) { Requests.Add(new UiTell(C.Text("X005TA0252"))); return; }
        if ("не хватает казны" == why) { Requests.Add(new UiTell(C.Text("X005TA0251"))); return; }
        // Any other refusal is only stored in LastRefusal, with no message.
        if (why is not null) { LastRefusal = why; return; }
        // The viewer is read into a local now, and the confirmation callback uses that value.
        string player = C.Viewer;
        Requests.Add(new UiAsk(UiTemplate.Fill(C.Text("X005TA0269"),
            ("NAME", Name(spellId)), ("PRICE", PriceWords(cost))),
            () =>
            {
                // Runs only when the prompt is confirmed; a non-null refusal from the session is
                // both stored and shown.
                LastRefusal = C.Session.ResearchSpell(player, spellId);
                if (LastRefusal is not null)
                { Requests.Add(new UiTell(LastRefusal)); }
            }));
    }
}
