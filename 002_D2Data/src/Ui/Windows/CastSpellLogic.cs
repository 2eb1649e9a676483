/*
 * Lists the spells the player knows for one level at a time, taken from the session's spell book
 * and sorted case-insensitively, and keeps the chosen level in session memory. A spell counts as
 * used up once the player's live casts of it on the map reach a per-spell limit. Act checks, in a
 * fixed order, whether the spell can be cast and turns each refusal into a message request. A
 * spell that passes is cast either through a UiCast request or, for whole-map spells, after a
 * confirmation prompt whose callback calls the session directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using D2.Rules.Magic;
using D2.Rules.Map;

namespace D2.Data.Ui.Windows;

/// <summary>Книга заклинаний: DLG_CAST_SPELL.</summary>
public sealed class CastSpellLogic : SpellBookLogic
{
    public const string Screen = "DLG_CAST_SPELL";
    /// <summary>
    /// Spells whose Area equals this value skip UiCast in Act and go through the confirmation
    /// prompt instead.
    /// </summary>
    public const int WholeMap = 999;

    public CastSpellLogic(WindowContext context,
        IReadOnlyDictionary<string, SpellText> texts, bool browseOnly = false)
        : base(context, texts) => this.browseOnly = browseOnly;
    /// <summary>
    /// When true, CanAct always returns false and Opened hides the action button, so the book can
    /// only be viewed.
    /// </summary>
    bool browseOnly;

    protected override string ActionButton => "BTN_CAST_SPELL";
    protected override string NoneText => C.Text("X005TA0430");

    /// <summary>Знает ли игрок хоть одно заклинание.</summary>
    public static bool AnyKnown(WindowContext c) =>
        c?.Player.KnownSpells.Count > 0;

    protected override IReadOnlyList<string> SpellsOf(int level)
    {
        // Known spells missing from the book definitions fail the TryGetValue filter, so they
        // appear on no level.
        var spells = C.Session.RequireBook().Spells;
        var list = new List<string>();
        list.AddRange(C.Player.KnownSpells
            .Where(s => spells.TryGetValue(s, out var def) && def.Level == level)
            .Order(StringComparer.OrdinalIgnoreCase));
        return new ReadOnlyCollection<string>(list);
    }

    /// <summary>Запомненный уровень, иначе первый непустой.</summary>
    protected override int StartLevel()
    {
        if (C.Memory.CastLevel > 0) return C.Memory.CastLevel;
        // Levels 1 to 5 are scanned in order. For example, a player who knows only level 3 spells
        // starts on 3, and a player who knows no spells starts on 1.
        for (int lv = 1; lv <= 5; lv++)
            if (SpellsOf(lv).Count > 0) return lv;
        return 1;
    }

    protected override void Remember(int level) => C.Memory.CastLevel = level;
    /// <summary>
    /// Returning null means no level is locked.
    /// </summary>
    protected override string? Unavailable(int level) => null;

    /// <summary>
    /// For example, a mage with two live casts of a spell reaches the limit of 2, so the spell is
    /// marked.
    /// </summary>
    protected override bool Marked(string spellId) => CastsToday(spellId) >= CastsPerDay;

    protected override bool CanAct(string spellId) => !browseOnly
        && C.Player.KnownSpells.Contains(spellId, StringComparer.OrdinalIgnoreCase);

    protected override void Opened(UiScreenState ui)
    {
        // Только просмотр: кнопки действия нет.
        if (browseOnly) ui.SetHidden(ActionButton, true);
        ui.SetHidden("BTN_TRADE_SPELL", true);
    }

    protected override string Cost(string spellId) =>
        C.Text("X005TA0207") +
        ManaLines(C.Session.RequireBook().Spells[spellId].CastingCost);

    /// <summary>
    /// The limit applies to each spell separately: 2 when IsMage, otherwise 1.
    /// </summary>
    int CastsPerDay => IsMage ? 2 : 1;

    /// <summary>Сколько применений этого заклинания игроком ещё действует.</summary>
    int CastsToday(string spellId) =>
        C.Map.SpellCasts.Count(c =>
            c.PlayerId.Equals(C.Viewer, StringComparison.OrdinalIgnoreCase) &&
            c.Origin.Equals(spellId, StringComparison.OrdinalIgnoreCase) &&
            SpellCast.Live(c.TurnStop, C.Map.Turn, true));

    protected override void Act(string spellId)
    {
        // The first check that fails adds a UiTell and returns, so UiClose is queued only when
        // every check passes.
        if (!CanAct(spellId) || !C.Session.RequireBook().Spells.TryGetValue(spellId,
            out var spell)) return;
        if (C.Session.RequireBook().LordCategory(C.Player.LordId) < 0)
        { Requests.Add(new UiTell(C.Text("X005TA0213"))); return; }
        if (Marked(spellId))
        { Requests.Add(new UiTell(C.Text(IsMage ? "X005TA0446" : "X005TA0445"))); return; }
        if (!SpellCast.CanPay(C.Player.Bank, spell))
        { Requests.Add(new UiTell(C.Text("X005TA0215"))); return; }
        Requests.Add(new UiClose());
        if (spell.Area != WholeMap)
        { Requests.Add(new UiCast(spellId)); return; }
        // The viewer is copied into a local so the callback uses its value at Act time, not when
        // the confirmation runs.
        var player = C.Viewer;
        Requests.Add(new UiAsk(
            UiTemplate.Fill(C.Text("X005TA0702"), ("SPELLNAME", Name(spellId))),
            () =>
            {
                // The spell is cast with zero coordinates, and any refusal is kept in LastRefusal
                // and shown to the player.
                LastRefusal = C.Session.CastSpell(player, spellId, 0, 0, false);
                if (LastRefusal is not null)
                    Requests.Add(new UiTell(LastRefusal));
            }));
    }

    /// <summary>Ключ текста для отказа цели; null, если своего сообщения нет.</summary>
    public static string? TargetMessage(string? refusal) => refusal switch
    {
        "все иммунны" => "X005TA0670",
        "лечить некого" or "запас хода полон" or "брони нет" => "X005TA0671",
        "союзник" => "X005TA0672",
        "свой невидимый отряд" => "X005TA0673",
        _ => null,
    };
}
