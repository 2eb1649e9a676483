using D2.Rules.Rng;
using D2.Rules.Units;

namespace D2.Rules.Battle;

/// <summary>Записка о сделанном выборе.</summary>
public sealed record ChoiceNote(int Round, string Unit, TurnChoiceKind Kind);

/// <summary>
/// Порядок хода раунда. Юнит, отступающий после ожидания, в раунд не попадает,
/// а его флаг <c>RetreatingAfterWait</c> снимается.
/// </summary>
public static class TurnOrder
{
    /// <summary>Юниты на поле по убыванию инициативы = Initiative + rnd(0..BatInit-1).</summary>
    public static IReadOnlyList<BattleUnit> Build(BattleState state, IRng rng, RulesConstants c)
    {
        var order = new List<(BattleUnit U, int Init)>();
        foreach (BattleUnit u in state.Units)
        {
            // Checked before OnField, so the flag is cleared for off-field units too; the unit
            // skips only this round.
            if (u.RetreatingAfterWait) { u.RetreatingAfterWait = false; continue; }   // срок бегства вышел
            if (!u.OnField) continue;
            int init = Units.EffectiveStats.OfAttack(u.Attack, u.Chain).Attack.Initiative
                       + rng.Next(c.BatInit);
            if (u.LowerInitiativeLevel > 0)                          // понижение инициативы
            {
                // Integer division truncates, and the random roll is cut too: init 57 at 20% gives
                // 57 - 11 = 46.
                init -= init * c.LowerInitiativePercent(u.LowerInitiativeLevel) / 100;
                if (!u.LowerInitiativeLong) u.LowerInitiativeLevel = 0;    // недлительное действует один раунд
            }
            order.Add((u, init));
        }
        // Stable sort: ties keep the order of state.Units.
        return order.OrderByDescending(x => x.Init).Select(x => x.U).ToList();
    }
}
