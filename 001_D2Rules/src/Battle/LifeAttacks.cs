using System;
using System.Collections.Generic;
using System.Linq;
using D2.Rules.Rng;

namespace D2.Rules.Battle;

// Атаки жизни — классы на Gattacks: высасывание, воскрешение, превращения, призыв.
internal static class LifeAttacks
{
    /// <summary>Доля потерянных целью очков, которую высасывание возвращает атакующему.</summary>
    public const int DrainHealPercent = 50;

    /// <summary>Доля максимума очков, с которой встаёт воскрешённый.</summary>
    public const int RevivePercent = 50;

    /// <summary>
    /// Высасывание: цель получает урон атаки, атакующий лечится на DrainHealPercent процентов
    /// потерянных ею очков плюс drainPercent процентов, но не выше своего максимума; при overflow
    /// излишек раздаётся союзникам.
    /// </summary>
    public static AttackOutcome Drain(BattleUnit attacker, AttackType attack, BattleUnit target,
        int drainPercent, IRng rng, RulesConstants c, BattleState? state, bool overflow)
    {
        int before = target.Hp;
        int damage = Formulas.DamageWithBuffs(attack, Formulas.DamageMax(c, attacker.Type.GlobalId),
            c.BoostDamagePercent(attacker.BoostDamageLevel), c.LowerDamagePercent(attacker.LowerDamageLevel),
            true, rng, c, state?.HumanOnEasy(attacker) ?? false);
        int lost = Formulas.ComputeDamage(damage, Formulas.Armor(target, c));
        target.Hp = Math.Max(0, target.Hp - lost);
        // Heal counts only the hp the target actually lost, so overkill past its remaining hp adds
        // nothing. Each share truncates on its own: 30 lost with drainPercent 20 gives 15 + 6 =
        // 21.
        int potential = (before - target.Hp) * DrainHealPercent / 100 + ModifierDrain(before - target.Hp, drainPercent);
        int healed = Restore(attacker, potential);
        // Logged even when nothing was healed. The attacker is both source and recipient.
        state?.DrainHeals.Add(new DrainHeal(state.Round, attacker.Id, attacker.Id, healed));
        // DrainOverflow: излишек лечения раздаётся остальным живым союзникам (DistributeOverflowHeal).
        if (overflow && potential - healed > 0) Spill(attacker, potential - healed, state);
        // The heal field reports only the attacker's own heal, not what was shared out.
        return new AttackOutcome(false, lost, 0, true, false, healed);
    }

    /// <summary>Добавка к высасыванию: drainPercent процентов потерянных целью очков.</summary>
    internal static int ModifierDrain(int hpLost, int drainPercent) => hpLost * drainPercent / 100;

    /// <summary>Лечение с потолком по hp_max; возвращает, сколько ушло.</summary>
    internal static int Restore(BattleUnit unit, int amount)
    {
        // Max(0, …) keeps a unit already above HpMax from losing hp.
        int healed = Math.Max(0, Math.Min(amount, unit.HpMax - unit.Hp));
        unit.Hp += healed;
        return healed;
    }

    /// <summary>
    /// DistributeOverflowHeal: излишек раздаётся живым союзникам (кроме атакующего и отступивших)
    /// поровну, порциями не больше недостающих им очков, в порядке GroupIndex; на каждого
    /// союзника — одна запись DrainHeal с полной суммой.
    /// </summary>
    private static void Spill(BattleUnit attacker, int overflow, BattleState? state)
    {
        // Reached only when overflow is requested and the attacker could not absorb everything.
        if (state is null) throw new InvalidOperationException(
            "DrainOverflow раздаёт излишек лечения союзникам и потому требует BattleState; бой собран без состояния");
        // Allies with a negative GroupIndex go last. Ties keep the order Allies returned.
        var allies = state.Allies(attacker).OrderBy(u => u.GroupIndex < 0 ? int.MaxValue : u.GroupIndex).ToList();
        // Amounts are only planned here and hp changes later. HealThirst subtracts the plan, and
        // each ally gets a single DrainHeal with its total.
        var plan = new Dictionary<BattleUnit, int>();
        while (overflow > 0)
        {
            // Recounted on every pass because allies fill up and drop out.
            int thirsty = allies.Count(u => HealThirst(u, attacker, plan) > 0);
            // Surplus that no ally can take is dropped.
            if (thirsty == 0) break;
            // At least 1 per portion, so a surplus smaller than the number of allies still gets
            // spread, one point at a time in GroupIndex order. Missing 2, 5 and 20 with 10 to
            // share gives 2, 4 and 4 over two passes.
            int part = Math.Max(1, overflow / thirsty);
            foreach (var unit in allies)
            {
                if (overflow <= 0) break;
                int gave = Math.Min(part, HealThirst(unit, attacker, plan));
                if (gave <= 0) continue;
                plan[unit] = plan.GetValueOrDefault(unit) + gave;
                overflow -= gave;
            }
        }
        foreach (var (unit, amount) in plan)
        {
            unit.Hp += amount;
            state.DrainHeals.Add(new DrainHeal(state.Round, attacker.Id, unit.Id, amount));
        }
    }

    /// <summary>
    /// The attacker, retreated units and the dead never take surplus. A unit above its maximum
    /// gives a negative value and counts as not thirsty.
    /// </summary>
    private static int HealThirst(BattleUnit u, BattleUnit attacker, Dictionary<BattleUnit, int> planned) =>
        ReferenceEquals(u, attacker) || u.Retreated || !u.Alive ? 0 : u.HpMax - u.Hp - planned.GetValueOrDefault(u);

    /// <summary>
    /// Воскрешение — ActResurrectionSelf: мёртвая цель встаёт с RevivePercent процентов
    /// максимума.
    /// </summary>
    public static AttackOutcome Revive(BattleUnit target)
    {
        if (target.Alive) return new AttackOutcome(false, 0, 0, false, false, 0);
        // Truncates, so HpMax 75 gives 37. HpMax 1 gives 0, and the outcome then reports no
        // effect.
        int hp = target.HpMax * RevivePercent / 100;
        target.Hp = hp;
        target.Revived = true;
        return new AttackOutcome(false, 0, hp, hp > 0, false, 0);
    }

    /// <summary>
    /// Снижение уровня — ActLevelDownSelf: тип цели заменяется предыдущим (PrevId в Gunits),
    /// очки пересчитываются пропорционально новому максимуму, состояния превращения снимаются.
    /// Нет предыдущего типа — атака ничего не делает.
    /// </summary>
    public static AttackOutcome DrainLevel(BattleUnit target, BattleState? state)
    {
        var rules = Rules(state, AttackClass.DrainLevel);
        // With no previous type in Gunits, the unit is left untouched.
        if (!rules.Units.TryGetValue(target.Type.PrevId, out var prev))
            return new AttackOutcome(false, 0, 0, false, false, 0);
        Retype(target, prev, rules, keepHp: false);
        target.ClearTransformStatuses();
        target.LevelDrained = true;
        return new AttackOutcome(false, 0, 0, true, false, 0);
    }

    /// <summary>
    /// Смена типа юнита: прежние тип, атаки и максимум запоминаются для обратного превращения,
    /// атаки берутся по новому типу из Gattacks; без keepHp максимум берётся из нового типа,
    /// а очки пересчитываются пропорционально.
    /// </summary>
    public static void Retype(BattleUnit unit, UnitType type, GameRules rules, bool keepHp)
    {
        // Undo an active transform first, so the Orig* snapshot below holds the base type and not
        // an intermediate one.
        if (unit.OrigType is not null)
            TransformAttacks.Untransform(unit, null); // превращение не складывается — сначала вернуть снимок
        unit.OrigType = unit.Type;
        unit.OrigAttack = unit.Attack;
        unit.OrigAttack2 = unit.Attack2;
        unit.OrigHpMax = unit.HpMax;
        unit.TransformKeepHp = keepHp;
        int oldHpMax = unit.HpMax;
        unit.Type = type;
        unit.Attack = rules.AttackOf(type) ?? throw new System.IO.InvalidDataException(
            $"у типа {type.Id} нет атаки {type.AttackId} в Gattacks");
        unit.Attack2 = rules.Attack2Of(type);
        // keepHp leaves both HpMax and Hp as they were.
        if (keepHp) return;
        unit.HpMax = type.HitPoints;
        unit.Hp = ScaleHp(unit.Hp, oldHpMax, unit.HpMax);
    }

    /// <summary>
    /// Пропорциональный пересчёт очков под новый максимум; нулевой результат поднимается до 1,
    /// кроме нуля очков при zeroStaysZero. При gainShortfallAndRounding недостача от деления
    /// возвращается юниту: результат округляется вверх (конец превращения).
    /// </summary>
    public static int ScaleHp(int hp, int oldHpMax, int newHpMax, bool zeroStaysZero = false,
        bool gainShortfallAndRounding = false)
    {
        // Guards against division by zero. Hp is only clamped to the new maximum.
        if (oldHpMax <= 0) return Math.Min(hp, newHpMax);
        // Multiply before dividing: 30 of 60 under a new max of 100 gives 50, while 1 of 200 under
        // 50 gives 0 and is raised to 1.
        int scaled = gainShortfallAndRounding
            ? (hp * newHpMax + oldHpMax - 1) / oldHpMax
            : hp * newHpMax / oldHpMax;
        if (scaled == 0 && !(zeroStaysZero && hp == 0)) scaled = 1;
        return scaled;
    }

    /// <summary>
    /// Призыв — ActSummonUnitsSelf: клетка — заданная state.SummonSlot (разово), если она
    /// свободна, иначе первая свободная; тип — из кандидатов Gsummons по атаке, выбранный Pick.
    /// Нет клетки или кандидатов — призыва нет.
    /// </summary>
    public static AttackOutcome Summon(BattleUnit attacker, AttackType attack, BattleState? state)
    {
        var rules = Rules(state, AttackClass.Summon);
        // Cleared before any early return, so a requested cell is used for one summon attempt
        // only.
        int? slot = state!.SummonSlot; state.SummonSlot = null; // AppSetSummonPos — разовый
        var free = state.SummonCells(attacker);
        // The requested cell counts only if it is free. Otherwise the first free cell is taken,
        // and -1 means none.
        int d = slot is { } s && free.Contains(s) ? s : (free.Count > 0 ? free[0] : -1);
        if (d < 0) return new AttackOutcome(false, 0, 0, false, false, 0);
        // Свободна и соседняя клетка пары — сначала кандидаты SummonCandidates(…, false);
        // такой потомок встаёт в чётную клетку пары. Иначе — кандидаты SummonCandidates(…, true).
        var pairCandidates = free.Contains(d ^ 1) ? rules.SummonCandidates(attack.Id, false) : Array.Empty<UnitType>();
        var candidates = pairCandidates.Count > 0 ? pairCandidates : rules.SummonCandidates(attack.Id, true);
        if (candidates.Count == 0) return new AttackOutcome(false, 0, 0, false, false, 0);
        var chosen = Pick(candidates, AttackClass.Summon, attack, state);
        // Moves the summon to the pair's even cell, so 5 becomes 4.
        if (pairCandidates.Count > 0) d &= ~1;
        // The summon joins the summoner's side at full health.
        state.Units.Add(new BattleUnit
        {
            Id = state.NewUnitId?.Invoke() ?? $"{attacker.Id}-summon{state.Units.Count + state.Gone.Count}", Type = chosen, Attack = rules.AttackOf(chosen)
                ?? throw new System.IO.InvalidDataException($"у типа {chosen.Id} нет атаки {chosen.AttackId} в Gattacks"),
            Attack2 = rules.Attack2Of(chosen), Attacker = attacker.Attacker, Slot = d,
            HpMax = chosen.HitPoints, Hp = chosen.HitPoints, Summoned = true, SummonerId = attacker.Id,
        });
        return new AttackOutcome(false, 0, 0, true, false, 0);
    }

    /// <summary>
    /// Выбор кандидата из нескольких — через rand() процесса (generateRandomNumberStd),
    /// а не через параметры карты боя: без этого потока выбора нет, и нужно сказать об этом,
    /// а не угадывать.
    /// </summary>
    internal static UnitType Pick(IReadOnlyList<UnitType> candidates, AttackClass cls, AttackType attack, BattleState? state)
    {
        // A single candidate needs no random stream.
        if (candidates.Count == 1) return candidates[0];
        var rand = state?.ProcessRand;
        if (rand is not null) return candidates[rand.Next() % candidates.Count];
        throw new NotSupportedException(
            $"{cls} атакой {attack.Id}: кандидатов {candidates.Count} ({string.Join(", ", candidates.Select(t => t.Id))}), " +
            $"а выбор движок делает через generateRandomNumberStd (GOG 0x548576) — поток rand() процесса; " +
            $"у боя без карты его нет (BattleState.ProcessRand)");
    }

    /// <summary>
    /// Throws when there is no state or the state has no rules.
    /// </summary>
    private static GameRules Rules(BattleState? state, AttackClass cls) =>
        state?.Rules ?? throw new InvalidOperationException(
            $"класс {cls} меняет состав или тип юнита и потому требует BattleState.Rules " +
            "(Gunits/Gattacks/Gtransf); бой собран без справочников");
}
