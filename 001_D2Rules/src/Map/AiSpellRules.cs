using D2.Rules.Magic;
using D2.Rules.Rng;

namespace D2.Rules.Map;

/// <summary>A cast a computer wants to make, to be found somewhere on the map.</summary>
/// <remarks>Every limit is in the Delphi's own units - the mod tunes them in the level's header.</remarks>
public readonly record struct AiSpellWish(SpellCategory Category, int MinLevel, int MaxLevel);

/// <summary>A computer's reasoning, decided apart from how well it is mechanically played.</summary>
public static class AiSpellRules
{
    /// <summary>The range of the fort's own guns.</summary>
    public const int FortGuardRange = 7;

    /// <summary>The four rings a rod's reach is measured in.</summary>
    public const int RodTerrainRings = 4;

    /// <summary>To scorch an intruder, the computer stays this far away.</summary>
    public const int IntruderRange = 5;

    /// <summary>The most forces the computer keeps standing in each land.</summary>
    public const int ForcesPerPlayer = 2;

    /// <summary>Most of a stack cannot be attacked.</summary>
    public const double ImmuneShareLimit = 0.5;

    /// <summary>From this scenario level up, a wood scrapes by with less mana.</summary>
    public const int HighScenarioLevel = 10;

    /// <summary>Everything worth more gold than mana has to be held back OR sold.</summary>
    public const int WholeMapManaFloor = 1000;

    /// <summary>At least this many stacks must be worth that much to sell.</summary>
    public const int WholeMapMinStacks = 2;

    /// <summary>To raid, the computer wants a strong host among its own forces.</summary>
    public const int HarassNear = 10;

    /// <summary>What kind of land killing these monsters is worth.</summary>
    /// <remarks>The value of a stack is the mean, per head, of the ordeal killing it brought - 1 for walls
    /// and sand; above 210, at most a full wood with names in it.</remarks>
    public static int Tier(IReadOnlyCollection<int> xpKilled)
    {
        ArgumentNullException.ThrowIfNull(xpKilled);
        if (xpKilled.Count == 0)
        {
            // Nothing killed counts as the lowest tier.
            return 1;
        }

        // The mean is truncated: 30, 40 and 51 give 40, which is tier 2. Sum throws
        // OverflowException past the int range.
        var xp = xpKilled.Sum() / xpKilled.Count;
        return xp <= 25 ? 1 : xp <= 65 ? 2 : xp <= 125 ? 3 : xp <= 210 ? 4 : 5;
    }

    /// <summary>What the turn's level is worth, by the day.</summary>
    public static int DayLevel(int day) => day <= 10 ? 1 : day <= 20 ? 2 : day <= 40 ? 3 : 4;

    /// <summary>What to stand into, in a land worth this much, on this day.</summary>
    /// <returns>How many stacks, on which spell, and the most it holds for AWAY.</returns>
    /// <remarks>Below a cave, more than one is held back to raise it first.</remarks>
    public static (int Units, int Level, int Holds) StrikePlan(int tier, int day)
    {
        var (units, raise, hold) = TierPlan(tier, raiseFirst: true);
        // The level is never below what the day asks. For tier 1 on day 25, TierPlan gives (2, 2,
        // 2) and the day raises the level to 3.
        raise = Math.Max(raise, DayLevel(day));
        // Holds is never below the level, so that example ends as (2, 3, 3).
        return (units, raise, Math.Max(hold, raise));
    }

    /// <summary>How many stacks to make, on which spell, and the most it holds for AWAY - by the land.</summary>
    /// <remarks>A raid raises only as high as the land asks; the main land raises first.</remarks>
    public static (int Units, int Level, int Holds) TierPlan(int tier, bool raiseFirst) => tier switch
    {
        // What a land is worth, and what it is worth stopping - a wood raids lightly, a fortress on
        // several sides. Below a cave, more than one is held back to raise it first; a raid raises only
        // as high as the land asks, the main land raises first. A keep re-decides every turn and lets
        // most of its forces leave (Holds 99).
        1 => (2, raiseFirst ? 2 : 1, 2),
        2 => (2, 2, 3),
        3 => (2, 3, 4),
        4 => (3, 3, 5),
        _ => (3, 4, 99),
    };

    /// <summary>Whether standing a host here stops being worth what it costs.</summary>
    /// <remarks>Every turn the host is taking range damage, more than it gives back, on average - including
    /// on the turn when it dies. A host being paid down is left to die; a fresh one would only follow.</remarks>
    public static bool BadlyHurt(IReadOnlyCollection<(int Damage, int Health)> units)
    {
        ArgumentNullException.ThrowIfNull(units);
        if (units.Count == 0)
        {
            // With no units there is nothing to call hurt.
            return false;
        }

        var damage = units.Sum(u => u.Damage) / units.Count;
        // Both means truncate and health is halved: damage 10 and 20 against health 40 and 60 give
        // 15 <= 25, so the result is true.
        var health = units.Sum(u => u.Health) / units.Count / 2;
        return damage <= health;
    }

    /// <summary>Whether the computer holds more than a scenario can be scraped together from.</summary>
    /// <remarks>"ManaConsLowLevel" is added to a mana that passes - it switches to greed, and only in the
    /// highest levels. The plane itself is not looked at.</remarks>
    public static bool RichInMana(Bank bank)
    {
        ArgumentNullException.ThrowIfNull(bank);
        // All four must pass; gold and grove are not looked at.
        return Enough(bank.Infernal) && Enough(bank.Life) && Enough(bank.Runic) && Enough(bank.Death);
    }

    /// <summary>
    /// Only the low 16 bits count, read as signed, and the floor is exclusive: 1001 passes, 1000
    /// fails, and 66537 reads as 1001.
    /// </summary>
    internal static bool Enough(long v) => unchecked((short)v) > WholeMapManaFloor;

    /// <summary>Whether a help is worth asking for, laid over the whole map.</summary>
    public static bool WholeMapWorth(SpellCategory category, bool ownWounded, int ownOutside, int foesOutside)
    {
        // Heal ignores the counts; any category not listed is never worth it.
        return category switch
        {
            SpellCategory.Heal => ownWounded,
            SpellCategory.Boost or SpellCategory.Invisibility => ownOutside >= WholeMapMinStacks,
            SpellCategory.Attack => foesOutside >= WholeMapMinStacks,
            _ => false,
        };
    }

    /// <summary>Whether the computer raids this turn - it looks good, or merely not bad.</summary>
    public static bool HarassGo(IRng rng)
    {
        ArgumentNullException.ThrowIfNull(rng);
        return rng.Next(100) <= 49;
    }

    /// <summary>How many spells a raid is made of - at a distance, just the one; near the territory, enough to count.</summary>
    public static int HarassCount(bool far, IRng rng)
    {
        ArgumentNullException.ThrowIfNull(rng);
        return far ? 1 : rng.Next(4) + 2;
    }

    /// <summary>Which kinds of spell are cast - near the territory, any may; at a distance, only those worth the journey.</summary>
    public static IReadOnlyList<SpellCategory> HarassCategories(bool far) => far
        ? [SpellCategory.Lower]
        : [SpellCategory.Lower, SpellCategory.Attack, SpellCategory.Summon];

    /// <summary>Whether too little of a host can be attacked to be worth standing next to.</summary>
    /// <remarks>A human computer leaves walls and sand immune alone in the two tests of whether to
    /// attack, not in where its ground is counted - so the share belongs here, not in the spell.</remarks>
    public static bool FewImmune(int immune, int units)
        => units == 0 || (float)immune / units < ImmuneShareLimit;

    /// <summary>Leave only the highest-level spells in a list.</summary>
    public static void KeepHighest<T>(List<T> spells, Func<T, int> level, int keep)
    {
        ArgumentNullException.ThrowIfNull(spells);
        ArgumentNullException.ThrowIfNull(level);
        // Max throws on an empty sequence.
        if (spells.Count == 0)
        {
            return;
        }

        var highest = spells.Max(level);
        // Only items below the highest level are removed, from the front, and only until at most
        // keep are left. Highest-level items always stay, so more than keep can remain: levels
        // [1,3,2,3] with keep 3 leave [3,2,3]; with keep 2, [3,3].
        for (var n = 0; n < spells.Count && spells.Count > keep;)
        {
            if (level(spells[n]) >= highest)
            {
                n++;
            }
            else
            {
                spells.RemoveAt(n);
            }
        }
    }

    /// <summary>Reorders a list randomly - Fisher-Yates, the way Delphi's StrikeOrder does.</summary>
    public static void Shuffle<T>(List<T> items, IRng rng)
    {
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(rng);
        // This starts at 1 and draws exactly Count-1 numbers in order, so a seeded rng gives the
        // same order only while the loop keeps this direction and bound.
        for (var n = 1; n < items.Count; n++)
        {
            var m = rng.Next(n);
            (items[n], items[m]) = (items[m], items[n]);
        }
    }

    /// <summary>Sorts a copy of <paramref name="items"/> with Delphi's list MergeSort.</summary>
    /// <remarks>A plain OrderBy is not the same - on a tie they do not come out in the same places, and
    /// which of two equal stacks is at the head of the list decides what the computer does about them.</remarks>
    public static List<T> ListSort<T>(IReadOnlyList<T> items, Func<T, T, bool> less)
    {
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(less);
        // With no items there would be no slot 0 to start from. A new list is still returned, so
        // the caller always gets a copy.
        if (items.Count < 2)
        {
            return [.. items];
        }

        // This works like a binary counter. Slot i holds either nothing or a sorted run of 2^i
        // consecutive items, with older runs in higher slots.
        var lists = new List<List<T>>();
        foreach (var item in items)
        {
            var head = new List<T> { item };
            var index = 0;
            // Each full slot is merged with the new run and emptied, the way a binary increment
            // clears its trailing ones. With five items the slots end as [e], [], [a b c d].
            while (index < lists.Count && lists[index].Count > 0)
            {
                head = Merge(lists[index], head, less);
                lists[index++] = [];
            }

            if (index == lists.Count)
            {
                lists.Add(head);
            }
            else
            {
                lists[index] = head;
            }
        }

        // Slot 0 may be empty, for example with four items; merging an empty run changes nothing.
        var result = lists[0];
        for (var n = 1; n < lists.Count; n++)
        {
            // Higher slots hold earlier items, so they go on the left to keep ties in order.
            result = Merge(lists[n], result, less);
        }

        return result;
    }

    private static List<T> Merge<T>(List<T> self, List<T> other, Func<T, T, bool> less)
    {
        var result = new List<T>(self.Count + other.Count);
        int indexL = 0, indexR = 0;
        while (indexL < self.Count && indexR < other.Count)
        {
            // Only a strictly smaller right-hand item goes first. On a tie the left list wins, and
            // since callers pass the earlier items on the left, equal items keep their input
            // order.
            if (less(other[indexR], self[indexL]))
            {
                result.Add(other[indexR++]);
            }
            else
            {
                result.Add(self[indexL++]);
            }
        }

        while (indexL < self.Count)
        {
            result.Add(self[indexL++]);
        }

        while (indexR < other.Count)
        {
            result.Add(other[indexR++]);
        }

        return result;
    }

    /// <summary>Whether a summon ranks behind everything else - as the 9th property makes it.</summary>
    /// <remarks>It is why a computer whose terrain is summoned to stand in still raises what raises,
    /// attacked against a worthier foe, before it summons.</remarks>
    public static bool SummonsLast(SpellCategory a, SpellCategory b)
        => a != SpellCategory.Summon || b == SpellCategory.Summon;
}
