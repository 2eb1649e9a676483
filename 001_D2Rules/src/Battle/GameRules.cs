using D2.Rules.Rng;
using D2.Rules.Units;

namespace D2.Rules.Battle;

/// Контейнер: характеристики юнитов и атак, по id.
public sealed record GameRules(
    IReadOnlyDictionary<string, UnitType> Units,
    IReadOnlyDictionary<string, AttackType> Attacks,
    RulesConstants Constants,
    // id атаки → упорядоченный список id типов юнитов, которых она может вызвать.
    IReadOnlyDictionary<string, IReadOnlyList<string>>? SummonsByAttack = null,
    // id строки Gmodif.dbf → модификатор.
    IReadOnlyDictionary<string, Modifier>? Modifiers = null,
    UnitGenerator? Generator = null,
    IReadOnlySet<string>? LeaderUpgradeModifiers = null)
{
    /// Атака юнита по его AttackId, либо null.
    public AttackType? AttackOf(UnitType unit) =>
        Attacks.TryGetValue(unit.AttackId, out var a) ? a : null;

    /// Сущность по global id: базовый id или id прокачанного юнита, разбираемый Generator.
    public UnitImpl? ImplOf(string implId)
    {
        // A base id is looked up first. Otherwise Generator must decode the id to a known base
        // type and a level, or the result is null.
        if (Units.TryGetValue(implId, out var basic))
            return new UnitImpl(basic, AttackOf(basic), Attack2Of(basic));
        if (Generator is null || !Generator.TryDecode(implId, out var baseId, out var level)
            || !Units.TryGetValue(baseId, out var t))
            return null;
        return Generator.Grow(implId, t, AttackOf(t), Attack2Of(t), level);
    }

    /// Вторая атака юнита по его Attack2Id, либо null.
    public AttackType? Attack2Of(UnitType unit) =>
        Attacks.TryGetValue(unit.Attack2Id, out var a) ? a : null;

    /// Варды атаки в порядке её списка Wards. Пустой массив, если их нет.
    public IReadOnlyList<Modifier> WardsOf(AttackType attack)
    {
        if (attack.Wards is not { Count: > 0 } ids) return Array.Empty<Modifier>();
        // Wards without the modifier table, or an unknown ward id, throw instead of yielding a
        // partial list.
        if (Modifiers is null) throw new InvalidOperationException($"варды атаки {attack.Id} — модификаторы Gmodif/GmodifL, а GameRules.Modifiers не заполнен; бой собран без таблицы модификаторов");
        var list = new List<Modifier>(ids.Count);
        foreach (var id in ids)
            list.Add(Modifiers.TryGetValue(id, out var m) ? m : throw new System.IO.InvalidDataException($"вард {id} атаки {attack.Id} не найден в Gmodif.dbf"));
        return list;
    }

    /// Альтернативная атака по AltAttackId; null для атак без неё.
    public AttackType? AltAttackOf(AttackType attack) => attack.HasAltAttack
        ? (Attacks.TryGetValue(attack.AltAttackId, out var alt) ? alt : throw new System.IO.InvalidDataException($"ALT_ATTACK {attack.AltAttackId} атаки {attack.Id} не найдена в Gattacks.dbf"))
        : null;

    /// Кандидаты на призыв атакой attackId на клетки размера smallSlot;
    /// пусто, если у атаки нет призывов.
    public IReadOnlyList<UnitType> SummonCandidates(string attackId, bool smallSlot)
    {
        if (SummonsByAttack is null || !SummonsByAttack.TryGetValue(attackId, out var ids)) return Array.Empty<UnitType>();
        // The table's order is kept, and ids missing from Units are skipped.
        var list = new List<UnitType>();
        foreach (var id in ids) if (Units.TryGetValue(id, out var u) && u.SizeSmall == smallSlot) list.Add(u);
        return list;
    }
}
