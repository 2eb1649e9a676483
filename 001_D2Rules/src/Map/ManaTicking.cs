namespace D2.Rules.Map;

/// <summary>Game.pas:19222 — iMagicPowerRegen → EDIT_CENTER_COORD_I (Item 0): iRegenOnline +1, iRegenOnboard +10.</summary>
public sealed record MapVariables(int WarlordRegen, int WeaponMaster, int TalismanCharges, int LeaderMaxAbilities, int GainSpell = 50, int RuinRegen = 20);

/// <summary>
/// All percentages are of max HP, and integer division truncates.
/// </summary>
public static class Regeneration
{
    public const int WarlordCategory = 1; // nCategory0 — warlord (Game0.pas:1092)

    /// <summary>Game.pas:9497 — наш ВЛАДЕЛЕЦ на своей земле восстанавливается на 10% быстрее; чужой — нет.</summary>
    public const int OwnLandBonus = 10;

    /// <summary>%регена юнита за такт владельца: iРегенСтека, +OwnLandBonus на своей земле, +WarlordRegen нашему
    /// лидеру-генералу, ЖИВОМУ, ВНЕ КРЕПОСТИ (Game.pas:2323…2326: Army.Alive, FORTRESS_NONE).</summary>
    public static int UnitPercent(int unitRegen, int lordCategory, bool playable, bool captured, int warlordRegen, bool onOwnLand = false) =>
        unitRegen + (lordCategory == WarlordCategory & playable && !captured ? warlordRegen : 0) + (onOwnLand ? OwnLandBonus : 0);

    /// <summary>Game.pas:5907 iRegenHeal — штормовой Crag_Hack даёт lc_Cloud 15% (Game0.pas:6191).</summary>
    public static int CapitalPercent(RaceInfo race) => race.RegenHeal;

    /// <summary>Game.pas:5883 — GcityInf.RegenFort city_fort + %Н. Д; на мятеже крепость не лечит (2248…2249).</summary>
    public static int VillagePercent(EconomyRules rules, string raceId, int size, int regenBonus, bool rioting)
    {
        // This is checked before the lookup, so a rioting city with no table row returns 0 instead
        // of throwing.
        if (rioting) return 0;
        // Race is matched case-insensitively, and the first row with that race and size is used.
        var city = rules.Cities.FirstOrDefault(c => c.RaceId.Equals(raceId, StringComparison.OrdinalIgnoreCase) && c.Size == size)
            ?? throw new ArgumentException($"в GcityInf нет строки расы {raceId} размера {size}", nameof(raceId));
        // Example: RegenFort 15 and regenBonus 5 give 20.
        return city.RegenFort + regenBonus;
    }

    /// <summary>(HP × riotDamagePercent) div 100, по Game0.pas:6212.</summary>
    public static int RiotDamage(int hpBeforeHeal, int riotDamagePercent) =>
        hpBeforeHeal <= 0 ? 0 : hpBeforeHeal * riotDamagePercent / 100;

    /// <summary>Stack.iHitPoints − JactionRes[matchedIndex] — jWarlordAction's order action, Magic3 4.</summary>
    public static int RiotHit(int hp, int riotDamagePercent) => hp <= 0 ? 0 : hp - RiotDamage(hp, riotDamagePercent);

    /// <summary>HP за такт: +регена(%) от HPmax; обрезка у HPmax, у 0 не оживляет (game.pas:2506…2538).</summary>
    public static int Tick(int hp, int hpMax, int unitPercent, int fortPercent)
    {
        if (hp <= 0) return 0;                            // мёртвые не регенерируют (game.pas:2528)
        // Each share is truncated on its own, so hpMax 50 at 15% and 15% heals 7 + 7 = 14, not 15.
        var heal = hpMax * unitPercent / 100 + hpMax * fortPercent / 100;
        // A negative total counts as 0, so a tick never lowers HP below its starting value, but HP
        // above hpMax comes back as hpMax.
        return Math.Min(hpMax, hp + Math.Max(heal, 0));
    }
}
