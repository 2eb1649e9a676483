using D2.Rules.Battle;

namespace D2.Data.Battle;

/// Указатели мыши в бою по классу атаки:
/// • <c>CUDEFAULT</c> — указатель по умолчанию;
/// • <c>CU{ВИД}</c>/<c>CU{ВИД}N</c> — указатель при допустимой и недопустимой цели.
public static class BattleCursors
{
    /// Архив указателей.
    public const string Archive = "Battle";
    /// Указатель по умолчанию.
    public const string Default = "CUDEFAULT";

    /// Основа имени пары указателей для класса атаки <paramref name="attack"/>.
    public static string Pair(AttackClass attack) => attack switch
    {
        AttackClass.Heal or AttackClass.BoostDamage or AttackClass.Revive or AttackClass.Cure
            or AttackClass.GiveAttack or AttackClass.BestowWards => "CUHEAL",
        AttackClass.Doppelganger or AttackClass.TransformSelf or AttackClass.TransformOther => "CUTRANSF",
        _ => "CUATTACK",
    };

    /// Файл с указателем атаки класса <paramref name="attack"/> при допустимой
    /// (<paramref name="allowed"/>) или нет атаке под ним.
    public static string Of(AttackClass attack, bool allowed) => Pair(attack) + (allowed ? "" : "N");
}
