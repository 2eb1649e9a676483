/*
 * Handles attacks that change units instead of dealing damage: granting an extra turn, a
 * doppelganger copying its target's type, and self or other transformation through Morph. These
 * handlers return an AttackOutcome with zero damage, marked Applied on success. All except
 * GiveAttack need BattleState.Rules and throw InvalidOperationException before changing anything
 * if it is absent. AfterBattle removes summoned units and reverts every transformed unit through
 * Untransform.
 */
using System;
using System.Linq;

namespace D2.Rules.Battle;

public static class TransformAttacks
{
    public static AttackOutcome GiveAttack(BattleUnit target)
    {
        target.ExtraTurn = true;
        target.TurnBegunRound = -1;
        return new AttackOutcome(false, 0, 0, Applied: true, false, 0, 0);
    }

    public static AttackOutcome Doppelganger(
        BattleUnit attacker,
        BattleUnit target,
        BattleState state
    )
    {
        var g = Rules(state, AttackClass.Doppelganger);
        // HP is rescaled, not kept. Statuses are cleared after the retype so the doppelganger flag
        // is the only transform flag left.
        LifeAttacks.Retype(attacker, target.Type, g, false);
        attacker.ClearTransformStatuses();
        attacker.TransformedDoppelganger = true;
        return new AttackOutcome(false, 0, 0, Applied: true, false, 0, 0);
    }

    public static AttackOutcome TransformSelf(
        AttackType attack,
        BattleUnit target,
        BattleState state
    ) =>
        Morph(
            attack,
            target,
            state,
            AttackClass.TransformSelf,
            keepHp: false,
            u =>
            {
                u.ClearTransformStatuses();
                u.TransformedSelf = true;
            }
        );

    public static AttackOutcome TransformOther(
        AttackType attack,
        BattleUnit target,
        BattleState state
    ) =>
        Morph(
            attack,
            target,
            state,
            AttackClass.TransformOther,
            keepHp: true,
            u =>
            {
                u.ClearTransformStatuses();
                u.Transformed = true;
                u.TransformedLong = attack.Infinite;
                u.TransformAppliedRound = state?.Round ?? 0;
            }
        );

    private static AttackOutcome Morph(
        AttackType attack,
        BattleUnit target,
        BattleState state,
        AttackClass cls,
        bool keepHp,
        Action<BattleUnit> apply
    )
    {
        var g = Rules(state, cls);
        // Candidates depend on the attack id and the target's SizeSmall flag.
        var choices = g.SummonCandidates(attack.Id, target.Type.SizeSmall);
        if (choices.Count == 0)
        {
            // With no candidates the outcome is neither a miss nor applied, and the target is left
            // unchanged.
            return new AttackOutcome(Miss: false, 0, 0, false, false, 0, 0);
        }
        // Apply runs after Retype, so the flags it sets are not undone by the retype.
        LifeAttacks.Retype(target, LifeAttacks.Pick(choices, cls, attack, state), g, keepHp);
        apply(target);
        return new AttackOutcome(Miss: false, 0, 0, Applied: true, false, 0, 0);
    }

    public static void AfterBattle(BattleState state)
    {
        // Works on a sorted copy because Remove changes Units during the loop, and the sort puts
        // the notes in slot order.
        foreach (var u in state.Units.OrderBy(u => u.Slot).ToArray())
        {
            if (u.Summoned)
            {
                state.Units.Remove(u);
                state.Notes.Add(new BattleNote(state.Round, u.Id, BattleNoteKind.Unsummoned));
            }
            else
            {
                // The note is written only for transformed units, because Untransform does nothing
                // when OrigType is null.
                if (u.OrigType is not null)
                    state.Notes.Add(
                        new BattleNote(state.Round, u.Id, BattleNoteKind.Untransformed)
                    );
                Untransform(u, state);
            }
        }
    }

    public static void Untransform(BattleUnit unit, BattleState state)
    {
        var orig = unit.OrigType;
        if (orig is null)
            return;
        // The current maximum is read before HpMax is overwritten, because the HP rescale needs
        // the old value.
        var hpBefore = unit.HpMax;
        unit.Type = orig;
        // OrigAttack must have been saved whenever OrigType was set.
        unit.Attack =
            unit.OrigAttack
            ?? throw new InvalidOperationException(
                $"у превращённого {unit.Id} не сохранена исходная атака"
            );
        unit.Attack2 = unit.OrigAttack2;
        unit.HpMax = unit.OrigHpMax;
        // Units transformed with keepHp keep their current HP. All others are rescaled from the
        // old maximum to the restored one.
        if (!unit.TransformKeepHp)
            unit.Hp = LifeAttacks.ScaleHp(unit.Hp, hpBefore, unit.HpMax, gainShortfallAndRounding: true);
        // Clearing OrigType makes a second call a no-op.
        unit.OrigType = null;
        unit.TransformKeepHp = false;
        unit.ClearTransformStatuses();
    }

    private static GameRules Rules(BattleState state, AttackClass cls) =>
        state?.Rules
        ?? throw new InvalidOperationException(
            $"класс {cls} подменяет тип юнита и потому требует BattleState.Rules "
            + "(Gunits/Gattacks/Gtransf); бой собран без справочников"
        );
}
