/*
 * Fills a unit card's page texts from a battle unit: its name, a stats line and an attack line.
 * The stats and attack lines are built from text templates by replacing placeholders. Template
 * lookup and the naming of attack source and reach come from delegates passed in by the caller.
 * Open does all the work, and Handle ignores every event.
 */
using System;
using System.Globalization;
using D2.Data.Gfx;
using D2.Data.Menu;
using D2.Data.Ui;
using D2.Rules.Battle;

namespace D2.Godot;

/// <summary>Карточка отряда: имя, характеристики и атака юнита в текстах страницы.</summary>
public sealed partial class UnitCard : IScreenLogic
{
    private readonly BattleUnit _unit;
    private readonly string _name;
    private readonly Func<string, string> _text;
    private readonly Func<int, string> _source;
    private readonly Func<int, string> _reach;

    // Шаблоны страницы: характеристики (%LEVEL% … %WARD%) и строка действия атаки (%EFFECT% … %TARGETS%).
    private const string Stats = "X005TA0423";
    private const string Attack = "X005TA0788";

    public UnitCard(BattleUnit unit, string name, Func<string, string> text, Func<int, string> source, Func<int, string> reach)
    {
        _unit = unit;
        _name = name;
        _text = text;
        _source = source;
        _reach = reach;
    }

    public void Open(UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        ui.SetText("TXT_UNIT_NAME", _name);
        // The maximum HP shown comes from BattlePanel.ShownHpMax rather than the unit itself.
        // Immunity and ward placeholders are blanked.
        ui.SetText("TXT_STATS", _text(Stats)
            .Replace("%LEVEL%", Num(_unit.Type.Level))
            .Replace("%XP%", Num(_unit.Xp))
            .Replace("%HP1%", Num(_unit.Hp))
            .Replace("%HP2%", Num(BattlePanel.ShownHpMax(_unit)))
            .Replace("%ARMOR%", Num(_unit.Type.Armor))
            .Replace("%IMMU%", "")
            .Replace("%WARD%", ""));
        // The effect is always the fixed word for damage, and the second source is left blank.
        ui.SetText("TXT_ATTACK_INFO", _text(Attack)
            .Replace("%EFFECT%", "Урон")
            .Replace("%DAMAGE%", Num(_unit.Attack.QtyDamage))
            .Replace("%SOURCE%", _source(_unit.Attack.Source))
            .Replace("%SOURCE2%", "")
            .Replace("%INIT%", Num(_unit.Attack.Initiative))
            .Replace("%REACH%", _reach(_unit.Attack.Reach))
            .Replace("%TARGETS%", Num(_unit.Attack.Reach == AttackType.ReachAll ? 6 : 1)));
    }

    public void Handle(UiEvent e, UiScreenState ui)
    {
    }

    /// <summary>
    /// Invariant culture keeps numbers independent of the current culture.
    /// </summary>
    private static string Num(int value) => value.ToString(CultureInfo.InvariantCulture);
}
