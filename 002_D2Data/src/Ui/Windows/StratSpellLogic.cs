/*
 * Shows one strategic spell: its icon, its name inside a template text, and the player's five bank
 * amounts. Open only calls Refresh, and Handle ignores every event, so the screen changes only
 * when Refresh is called again.
 */
using System;
using System.Collections.Generic;
using D2.Rules.Map;

namespace D2.Data.Ui.Windows;

/// <summary>Экран стратегического заклинания: описание и остаток банка.</summary>
public sealed class StratSpellLogic : D2.Data.Menu.IScreenLogic
{
    public const string Screen = "DLG_STRAT_SPELL";
    readonly WindowContext ctx;
    readonly string spellId;
    readonly IReadOnlyDictionary<string, SpellText> texts;

    public StratSpellLogic(WindowContext context, string spellId,
        IReadOnlyDictionary<string, SpellText> texts)
    {
        ctx = context; this.spellId = spellId; this.texts = texts;
    }

    /// <summary>Показываемое стратегическое заклинание.</summary>
    public string SpellId => spellId;

    public void Open(UiScreenState ui) => Refresh(ui);
    public void Handle(UiEvent e, UiScreenState ui) { }

    public void Refresh(UiScreenState ui)
    {
        // A null ui throws before any control is touched.
        ArgumentNullException.ThrowIfNull(ui);
        // For example, the id "sp01" gives the icon key "IconSpel:SP01".
        ui.SetImage("IMG_SPELL_ICON", "IconSpel:" + spellId.ToUpperInvariant(),
            UiImageAlign.Fit);
        // If the spell has no text entry, its raw id is shown as the name.
        string name = texts.TryGetValue(spellId, out var t) ? ctx.Text(t.NameTxt) : spellId;
        ui.SetText("TXT_SPELL_INFO",
            UiTemplate.Fill(ctx.Text("X005TA0617"), ("NAME", name)));
        // Each bank amount is written to its own fixed text control as a plain number.
        var bank = ctx.Player.Bank;
        ui.SetText("TXT_ORANGE", $"{bank.Death}");
        ui.SetText("TXT_BLANC", $"{bank.Runic}");
        ui.SetText("TXT_JAUNE", $"{bank.Life}");
        ui.SetText("TXT_ROUGE", $"{bank.Infernal}");
        ui.SetText("TXT_BLUE", $"{bank.Grove}");
    }
}
