using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using D2.Rules.Battle;
using D2.Rules.Map;
using D2.Rules.Magic;
using D2.Rules.Units;
using D2.Rules.Rng;
using static D2.Rules.Units.ImmunityLevel;

namespace D2.Data.Play;

/// <summary>
/// ai_magic.cu + ai_magic2.cu: the AI's spell casting on the map.
/// </summary>
public static class AiSpells
{
    /// <summary>AIBeforeAttack: a spell cast before a battle. The tier comes from the levels
    /// of the target's units, the categories from the odds and where the stacks stand.</summary>
    public static AiPrep? BeforeAttack(GameSession session, MapStack attacker, string targetId,
        IReadOnlyList<string> targetUnits, bool targetStackOutside,
        (int X, int Y) point, double p, bool passed, bool spellBank, IRng rng)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(attacker);
        ArgumentNullException.ThrowIfNull(targetUnits);
        ArgumentNullException.ThrowIfNull(rng);
        // An empty Inside is what tells SpellCategories that the attacker stands outside.
        var kinds = AiBeforeAttack.SpellCategories(p, passed, targetStackOutside, attacker.Inside.Length == 0);
        if (kinds.Count == 0) return null;
        int tier = AiSpellRules.Tier(Group(session, targetUnits).Select(g => g.Level).ToArray());
        var plan = AiSpellRules.TierPlan(tier, false);
        var books = FitBeforeAttack(session, attacker, targetId, targetUnits, point, kinds,
            plan.Level, plan.Holds, spellBank);
        if (books.Count == 0)
        {
            // The retry uses offensive spells only, with the bounds Fallback gives. A null result
            // ends the attempt.
            var retry = AiBeforeAttack.Fallback(plan.Level, passed);
            if (retry is null) return null;
            books = FitBeforeAttack(session, attacker, targetId, targetUnits, point,
                new[] { SpellCategory.Attack }, retry.Value.Min, retry.Value.Max, spellBank);
            if (books.Count == 0) return null;
        }
        var category = books.Select(s => s.Category).Distinct().ToList();
        var kind = category[rng.Next(category.Count)];    // AIChooseWishedSpell (rand_0n(num))
        var rest = new List<Spell>();
        rest.AddRange(books.Where(s => s.Category == kind));
        var same = AiSpellRules.ListSort(rest, (a, b) => a.Level < b.Level).ToList();
        while (same[0].Level < same[same.Count - 1].Level) same.RemoveAt(0);
        // After the loop, only spells whose level equals the last one's are left, and the pick is
        // made among them. same is never empty, because kind is taken from books.
        var spell = same[rng.Next(same.Count)];
        var (cellOn, cellAt) = CastPoint(session, attacker, targetId, point, spell);
        return new AiPrep(AiPrepKind.Spell, spell.Id, cellOn, cellAt.X, cellAt.Y, spellBank);
    }

    /// <summary>AIChooseSpell for the attack: single-target spells of the given categories
    /// and levels that work on the units at their cast point and are not refused.</summary>
    private static List<Spell> FitBeforeAttack(GameSession session, MapStack attacker,
        string targetId, IReadOnlyList<string> targetUnits, (int X, int Y) point,
        IReadOnlyList<SpellCategory> kinds, int min, int max, bool spellBank)
    {
        var book = session.Book;
        var found = new List<Spell>();
        foreach (var spell in Known(session, attacker.Owner))
        {
            if (!kinds.Contains(spell.Category)) continue;
            if (spell.Area != 1) continue;                // ASpSingle: specific units
            if (spell.Category == SpellCategory.Summon             // ai_magic.cu: "you cannot
                && book.CategoryOf(spell.SummonUnitId) == 5) continue; // summon walls"
            if (spell.Level < min || spell.Level > max) continue;
            var (cellOn, cellAt) = CastPoint(session, attacker, targetId, point, spell);
            // Defence and map-wide spells point at the attacker's own cell. For them the immunity
            // test looks at the attacker's units instead of the target's.
            var onAttacker = Same(cellOn, attacker.Id);
            var units = onAttacker ? (IReadOnlyList<string>)attacker.UnitIds : targetUnits;
            if (!WorksOn(session, units, spell)) continue;
            // A summon with no free cell near the point is tested at (-1, -1).
            if (session.SpellRefusal(attacker.Owner, spell.Id, cellAt.X, cellAt.Y, spellBank) is not null) continue;
            found.Add(spell);
        }
        return found;
    }

    /// <summary>battle.cu begin_spell: where each kind points before a battle.</summary>
    private static (string CellOn, (int X, int Y) CellAt) CastPoint(GameSession session,
        MapStack attacker, string targetId, (int X, int Y) point, Spell spell) => spell.Category switch
    {
        SpellCategory.Attack or SpellCategory.Lower => (targetId, point),      // the point under attack
        SpellCategory.Summon => (targetId,                 // BATTLE_CELL_SUMMON: the nearest free cell around
            session.SummonCell(point.X, point.Y, spell.SummonUnitId) ?? (-1, -1)),
        SpellCategory.Boost               // BATTLE_CELL_ON
            => (attacker.Id, AiTactics.Position(session.Map, attacker)),
        _ => throw new UnreachableException($"категория {spell.Category} не бывает перед атакой"),
    };

    /// <summary>AIGiveHeals: the two strongest normal stacks.</summary>
    public static IReadOnlyList<MapStack> MainForces(GameSession session, string playerId) =>
        NormalStacks(session, playerId).Take(2).ToList();

    /// <summary>AIGiveHeals' <c>my_forces</c>, without the cap: normal stacks ordered by
    /// power, the strongest first. AIInitAttack reads all of them.</summary>
    public static IReadOnlyList<MapStack> NormalStacks(GameSession session, string playerId)
    {
        ArgumentNullException.ThrowIfNull(session);
        var book = session.Book;
        // A stack whose leader is not among the map's units is kept, because the summon check
        // cannot be made.
        return session.Map.Stacks.Values
            .Where(s => Same(s.Owner, playerId) && AiTactics.OrderOf(s).Item1 == StackOrder.Normal
                && (!session.Map.Units.TryGetValue(s.LeaderId, out var lead)
                    || !UnitCategory.IsSummonImpl(book.CategoryOf(lead.TypeId))))  // not for summons
            .OrderByDescending(s => AiTactics.Strength(session, s)).ThenBy(s => IdKey(s.Id)).ToList();
    }

    /// <summary>The concept the spell AI deals in: what state the map is in, and on whom to cast.</summary>
    public static AiForces Forces(GameSession session, string playerId)
    {
        ArgumentNullException.ThrowIfNull(session);
        // Each other non-neutral player contributes up to two stacks. Allies are not left out
        // here, so the callers filter them.
        var enemies = session.Map.Players.Keys
            .Where(p => !Same(p, playerId) && !AiTactics.NeutralOwner(session, p))
            .SelectMany(p => MainForces(session, p))      // big_enemy* to own_spell_bank
            .OrderByDescending(s => AiTactics.Strength(session, s)).ThenBy(s => IdKey(s.Id)).ToList(); // all of them, not two
        return new AiForces(MainForces(session, playerId).Select(s => s.Id).ToList(),
            enemies.Select(s => s.Id).ToList());                    // AISvc.big_enemy_stack
    }

    /// <summary>First stage of own_spell_bank: cure the stacks out of the battle.</summary>
    public static void Heal(GameSession session, string playerId, AiForces forces, IRng rng,
        List<string> report)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(forces);
        foreach (var id in forces.Own)
        {
            if (!session.Map.Stacks.TryGetValue(id, out var stack)) continue;
            // Stacks inside a site are never healed.
            if (stack.Inside.Length > 0) continue;            // on the surface only
            var groups = Group(session, stack).ToList();
            if (!AiSpellRules.BadlyHurt(groups.Select(g => (g.Unit.Hp, g.Max)).ToList())) continue;
            int tier = AiSpellRules.Tier(groups.Select(g => g.Level).ToArray());
            // The healing level is capped by the stack's own tier. The refusal check does not use
            // the spell bank, matching the cast.
            var healing = Known(session, playerId)
                .Where(s => s.Level <= tier && s.Category == SpellCategory.Heal && s.Area == 1
                    && session.SpellRefusal(playerId, s.Id, stack.X, stack.Y, false) is null).ToList();
            if (healing.Count == 0) continue;
            var pick = AiSpellRules.ListSort(healing, (a, b) => a.Level < b.Level).ToList();
            var spell = pick[pick.Count - 1];             // the strongest of equals is the last found
            Cast(session, playerId, spell, (stack.X, stack.Y), false, null, report);
        }
        // The map-wide spell is tried once, even when no stack was healed.
        WholeMap(session, playerId, rng, report);
    }

    /// <summary>AIWholeMapCastSpell: from level 10 up and with a rich bank, one map-wide
    /// spell picked at random among those worth it for the wounded, own and enemy stacks
    /// out on the map.</summary>
    private static void WholeMap(GameSession session, string playerId, IRng rng, List<string> report)
    {
        var map = session.Map;
        // Casting on the whole map needs both a suggested level of 10 or more and a rich bank.
        // Either one alone is not enough.
        if (session.State.Info.SuggestedLevel < 10 || !AiSpellRules.RichInMana(map.Players[playerId].Bank)) return;
        var outside = map.Stacks.Values.Where(s => s.Inside.Length == 0).ToList();
        var own = outside.Where(s => Same(s.Owner, playerId)).ToList();
        bool wounded = own.Any(s => s.UnitIds.Any(u =>
            map.Units.TryGetValue(u, out var unit) && unit.Hp < session.HpMax(unit)));
        int foes = outside.Count(s => !Same(s.Owner, playerId) && !AiTactics.Allied(session, playerId, s.Owner));
        var spells = Known(session, playerId)
            .Where(s => s.Area == 999 && AiSpellRules.WholeMapWorth(s.Category, wounded, own.Count, foes)
                && session.SpellRefusal(playerId, s.Id, 0, 0, false) is null).ToList();
        if (spells.Count == 0) return;
        // Shuffling and then taking the first item gives one random pick. Only one map-wide spell
        // is cast per turn.
        AiSpellRules.Shuffle(spells, rng);
        Cast(session, playerId, spells[0], (0, 0), false, null, report);
    }

    /// <summary>From level 10 up: spells on human players' stacks, first the ones far from
    /// the own stacks, then the near ones.</summary>
    public static void Harass(GameSession session, string playerId, AiForces forces, IRng rng,
        List<string> report)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(forces);
        if (session.State.Info.SuggestedLevel < 10) return;
        HarassPass(session, playerId, forces, true, rng, report);
        HarassPass(session, playerId, forces, false, rng, report);
    }

    /// <summary>One pass: the first human stack (in random order) some spell takes on gets
    /// up to the allowed number of casts.</summary>
    private static void HarassPass(GameSession session, string playerId, AiForces forces, bool far,
        IRng rng, List<string> report)
    {
        // Each pass is decided by its own draw, so either pass can be skipped independently.
        if (!AiSpellRules.HarassGo(rng)) return;
        int count = AiSpellRules.HarassCount(far, rng);
        var map = session.Map;
        var targets = new List<MapStack>();
        foreach (var id in forces.Others)
        {
            if (!map.Stacks.TryGetValue(id, out var enemy) || !map.Players.TryGetValue(enemy.Owner, out var owner)
                || !owner.IsHuman || AiTactics.Allied(session, playerId, enemy.Owner)) continue;
            (int X, int Y) at = AiTactics.Position(map, enemy);
            // A stack counts as near when any own stack is within 10 steps. Own (3,3) and enemy
            // (13,8) are 10 apart, so they are near.
            bool near = map.Stacks.Values.Any(s => Same(s.Owner, playerId)
                && Cheb(AiTactics.Position(map, s), at) <= 10);
            // The far pass keeps only enemies with no own stack within 10. The near pass keeps the
            // rest.
            if (near != far) targets.Add(enemy);
        }
        AiSpellRules.Shuffle(targets, rng);
        var categories = AiSpellRules.HarassCategories(far);
        foreach (var target in targets)
        {
            (int X, int Y) at = AiTactics.Position(session.Map, target);
            var spells = Known(session, playerId)
                .Where(s => categories.Contains(s.Category) && s.Area == 1
                    && session.SpellRefusal(playerId, s.Id, at.X, at.Y, true) is null).ToList();
            if (spells.Count == 0) continue;
            AiSpellRules.Shuffle(spells, rng);
            int cast = 0;
            foreach (var spell in spells)
            {
                // Only casts that were not refused count toward the limit. Refused spells let
                // later ones in the shuffled list be tried.
                if (cast >= count) break;
                if (Cast(session, playerId, spell, at, true, null, report)) cast++;
            }
            // The pass ends at the first target with any candidate spells, even if every cast was
            // refused. Later targets wait for the next pass.
            return;
        }
    }

    /// <summary>Guarding the player's forts (below level 10), crystals and rods.</summary>
    public static void Defend(GameSession session, string playerId, AiForces forces, IRng rng,
        List<string> report)
    {
        ArgumentNullException.ThrowIfNull(session);
        // Forts are guarded by spells only below level 10. Crystals and rods are guarded at every
        // level.
        if (session.State.Info.SuggestedLevel < 10) GuardForts(session, playerId, forces, rng, report);
        GuardCrystals(session, playerId, rng, report);
        GuardRods(session, playerId, report);
    }

    /// <summary>The object rod_magic_magic aims at: the cell 1-4 steps out, inside the
    /// map, where the spell takes. No such cell is left for the caller to refuse.</summary>
    private static (int X, int Y) TerrainCell(GameSession session, string playerId,
        Spell spell, (int X, int Y) rod)
    {
        var map = session.Map;
        for (int d = 1; d <= 4; d++)
            for (int y = rod.Y - d; y <= rod.Y + d; y++)
                for (int x = rod.X - d; x <= rod.X + d; x++)
                {
                    // Only the ring at exactly d steps is scanned. d = 1 gives the 8 cells around
                    // the rod, and d = 4 gives 32.
                    if (Math.Max(Math.Abs(x - rod.X), Math.Abs(y - rod.Y)) != d) continue;
                    if (!map.Contains(x, y)) continue;
                    if (map.At(x, y).Ground != Ground.Plain) continue;
                    if (session.SpellRefusal(playerId, spell.Id, x, y, true) is null) return (x, y);
                }
        // When no cell takes the spell, the rod's own cell is returned.
        return rod;
    }

    private static void GuardRods(GameSession session, string playerId, List<string> report)
    {
        var map = session.Map;
        var book = session.Book;
        var seat = map.Sites.FirstOrDefault(s => s.Kind == SiteKind.Capital && Same(s.Owner, playerId));
        if (seat is null) return;
        var own = AiTactics.Entrance(seat);
        bool Intruded(string owner)
        {
            if (!map.Players.TryGetValue(owner, out var p)) return false;
            return book.Economy.Races.TryGetValue(p.RaceId, out var r) && r.Playable;
        }
        var targets = new List<(int X, int Y, int Dist, bool Own)>();
        foreach (var fort in AiTactics.Forts(map).Where(f => Same(f.Owner, playerId))
                     .OrderBy(f => IdKey(f.Id)))
        {
            var entrance = AiTactics.Entrance(fort);
            foreach (var rod in map.Rods.Values.OrderBy(r => IdKey(r.Id)))
            {
                bool ownRod = Same(rod.Owner, playerId);
                // This test is against the fort's entrance, not the rod. A playable enemy within 7
                // of the fort blocks every own rod near that fort.
                if (ownRod && map.Stacks.Values.Any(s => !Same(s.Owner, playerId) && Intruded(s.Owner)
                    && Cheb(AiTactics.Position(map, s), entrance) <= 7)) continue;  // an enemy stands by
                if (Cheb((rod.X, rod.Y), entrance) > 7) continue;
                // A rod near two forts is listed once. Its first entry comes from the fort with
                // the lowest id key.
                if (targets.Any(e => e.X == rod.X && e.Y == rod.Y)) continue;
                // Dist is measured from the main site's entrance, not from the fort.
                targets.Add((rod.X, rod.Y, Cheb(own, (rod.X, rod.Y)), ownRod));
            }
        }
        if (targets.Count == 0) return;
        // OrderBy is stable, so rods at equal distance keep their fort and id order.
        targets = targets.OrderBy(e => e.Dist).ToList();
        foreach (var spell in Known(session, playerId).ToList())
        {
            bool terrain = spell.Category == SpellCategory.ChangeTerrain && spell.Ground == 1;
            if (!terrain && (spell.Category != SpellCategory.RemoveRod || spell.Area != 1)) continue;
            foreach (var (x, y, _, own3) in targets)
            {
                if (terrain)
                {
                    // Terrain spells aim only at own rods. The break below allows one terrain cast
                    // per spell, whether or not it was refused.
                    if (!own3) continue;                              // the spell works on the map
                    var cell = TerrainCell(session, playerId, spell, (x, y));
                    // CastCommand can succeed but report an unpaid charge, so the report has three
                    // forms.
                    var refused = session.CastCommand(playerId, spell.Id, cell.X, cell.Y, false);
                    report.Add(refused.Error is not null
                        ? $"заклинание {playerId} {spell.Id} ({cell.X},{cell.Y}) отказ: {refused.Error}"
                        : refused.Commands is not null
                            ? $"заклинание {playerId} {spell.Id} ({cell.X},{cell.Y}) без оплаты: {refused.Commands}"
                            : $"заклинание {playerId} {spell.Id} ({cell.X},{cell.Y})");
                    break;
                }
                if (own3) continue;                               // enemy rods only
                if (session.SpellRefusal(playerId, spell.Id, x, y, true) is not null) continue;
                Cast(session, playerId, spell, (x, y), false, null, report);
                // Each remove-rod spell is cast at most once, on the first enemy rod where it is
                // not refused.
                break;
            }
        }
    }

    /// <summary>Forts without a garrison: strikes on the enemy main forces near them, and
    /// a summon on each intruding hero close by.</summary>
    private static void GuardForts(GameSession session, string playerId, AiForces forces, IRng rng, List<string> report)
    {
        var intruders = Intruders(session, playerId, 5);  // a rod has to take a hero
        if (intruders.Count == 0 && forces.Others.Count == 0) return;
        foreach (var fort in AiTactics.Forts(session.Map)
                     .Where(f => Same(f.Owner, playerId)).OrderBy(f => IdKey(f.Id)))
        {
            var seat = session.Map.Sites.FirstOrDefault(s => Same(s.Id, fort.Id));
            // The fort is guarded by spells only when its site is found and its StackId is an
            // empty string. A null StackId or a missing site skips the fort just as a garrison
            // does.
            if (seat?.StackId is not { Length: 0 }) continue; // no garrison: defend with spells
            var entrance = AiTactics.Entrance(seat);
            // work_out_enemy: an enemy stack near the fort is the target
            foreach (var id in forces.Others)
            {
                if (!session.Map.Stacks.TryGetValue(id, out var e)) continue;
                if (Cheb(AiTactics.Position(session.Map, e), entrance) > 7) continue;
                // Each enemy within 7 of the entrance is struck once per fort. An enemy near two
                // unguarded forts is struck twice.
                Strike(session, playerId, e, rng, report, why: fort.Id);
            }
            // then an intruding hero nearby meets a summon
            foreach (var id in intruders)
            {
                if (!session.Map.Stacks.TryGetValue(id, out var e)) continue;
                // Intruding heroes get a smaller radius than enemy stacks: 5 instead of 7.
                if (Cheb(AiTactics.Position(session.Map, e), entrance) > 5) continue;
                Choose(session, playerId, e, AiTactics.Position(session.Map, e), 1,
                    new[] { new AiSpellWish(SpellCategory.Summon, 1, 2) }, false, rng, report, why: fort.Id);
            }
        }
    }

    /// <summary>AIGuardCrystal: a crystal in the race's own terrain, with an enemy stack
    /// near enough. A strong intruder is struck, a weak one meets a summon.</summary>
    private static void GuardCrystals(GameSession session, string playerId, IRng rng, List<string> report)
    {
        var intruders = Intruders(session, playerId, 4); // монстр_прав: anyone who can pick it up
        if (intruders.Count == 0) return;
        var book = session.Book;
        var player = session.Map.Players[playerId];
        if (!book.Economy.Races.TryGetValue(player.RaceId, out var race)) return;
        int home = Economy.TerrainOfRace(race.RaceType);
        foreach (var crystal in session.Map.Objects.Values.Where(o => o.Kind == "CR")
                     .OrderBy(o => IdKey(o.Id)))
        {
            var tile = session.Map.At(crystal.X, crystal.Y);
            // Crystals on other kinds of ground are never guarded.
            if (tile.Ground is not Ground.Plain) continue;   // the bag stands on a map cell
            if (tile.Terrain != home) continue;                        // own terrain only
            foreach (var id in intruders)
            {
                if (!session.Map.Stacks.TryGetValue(id, out var e)) continue;
                var at = AiTactics.Position(session.Map, e);
                if (Cheb(at, (crystal.X, crystal.Y)) > 5) continue;    // good_obj
                var ours = Group(session, e).Select(g => g.Level).ToArray();
                // A tier above 1 draws a strike. Tier 1 or below draws one summon of level 2 or 3.
                if (AiSpellRules.Tier(ours) > 1) Strike(session, playerId, e, rng, report, crystal.Id);
                else Choose(session, playerId, e, at, 1,
                    new[] { new AiSpellWish(SpellCategory.Summon, 2, 3) }, false, rng, report, crystal.Id);
            }
        }
    }

    /// <summary>AI_monstGood: someone can pick up the guarded thing.</summary>
    private static IReadOnlyList<string> Intruders(GameSession session, string playerId, int leaderCategory)
    {
        var map = session.Map;
        var book = session.Book;
        // Invisible stacks are dropped before any distance check, so a hidden stack triggers no
        // guard spell.
        var invisible = session.Looks.Stacks.Where(s => s.Invisible).Select(s => s.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return map.Stacks.Values
            .Where(s => !Same(s.Owner, playerId) && s.Order == 1 && !invisible.Contains(s.Id)
                && map.Units.TryGetValue(s.LeaderId, out var lead)
                && book.LeaderCategoryOf(lead.TypeId) == leaderCategory
                && !AiTactics.Allied(session, playerId, s.Owner))
            .OrderBy(s => IdKey(s.Id)).Select(s => s.Id).ToList();
    }

    /// <summary>guard_strike: offensive spells or summons, as many and of the levels the
    /// plan sets for the enemy's tier and the turn.</summary>
    private static void Strike(GameSession session, string playerId, MapStack enemy,
        IRng rng, List<string> report, string why)
    {
        var tier = AiSpellRules.Tier(Group(session, enemy).Select(g => g.Level).ToArray());
        var plan = AiSpellRules.StrikePlan(tier, session.Map.Turn);
        Choose(session, playerId, enemy, AiTactics.Position(session.Map, enemy), plan.Units,
            new[]
            {
                new AiSpellWish(SpellCategory.Attack, plan.Level, plan.Holds),
                new AiSpellWish(SpellCategory.Summon, plan.Level, plan.Holds),
            }, false, rng, report, why: why);
    }

    /// <summary>AIChooseWishedSpell then AIGiveSpell: the fitting spells of the wished
    /// categories, the highest levels kept, up to <paramref name="count"/> of them cast;
    /// with none fitting, one offensive spell of a lower level, from 2 up.</summary>
    private static void Choose(GameSession session, string playerId, MapStack target,
        (int X, int Y) at, int count, IReadOnlyList<AiSpellWish> wishes,
        bool fallback, IRng rng, List<string> report, string why)
    {
        // Rotating the start changes only the order the categories are added in. With two wishes,
        // a start of 1 puts the summons ahead of the offensive spells.
        int start = rng.Next(wishes.Count);                            // the pick among equal priority
        var books = new List<Spell>();
        for (int i = 0; i < wishes.Count; i++)
            books.AddRange(Fit(session, playerId, target, at, wishes[(start + i) % wishes.Count]));
        report.Add($"выбор {playerId} {target.Id} ({at.X},{at.Y}) у {why} {string.Join('+', wishes.Select(w => $"{w.Category}{w.MinLevel}-{w.MaxLevel}"))} ×{count}"
            + $": [{string.Join(' ', books.Select(s => s.Id))}]");
        if (books.Count == 0)
        {
            // The retry passes fallback as true, so an empty retry stops here. There is never more
            // than one level of recursion.
            if (fallback) return;
            // fallback = AIChooseSpell without an upper bound: drop the ones above the cheapest
            var cap = new AiSpellWish(SpellCategory.Attack, 2, 2);
            // Only the first offensive wish sets the cap. For Offensive 4-6 the retry is Offensive
            // 2-3. A summon-only wish, or an offensive one from level 2 or lower, keeps the cap at
            // 2-2.
            foreach (var w in wishes.Where(w => w.Category == SpellCategory.Attack).Take(1))
                if (w.MinLevel > 2) cap = cap with { MaxLevel = w.MinLevel - 1 };
            Choose(session, playerId, target, at, 1, new[] { cap }, true, rng, report, why);
            return;
        }
        // KeepHighest runs before the shuffle, so the random draw only chooses among the levels it
        // kept.
        AiSpellRules.KeepHighest(books, s => s.Level, count);
        // This casts 1 to count spells, never more than were found. With count 3 and two spells,
        // the draw gives 1 to 3 and the result is capped at 2.
        int casts = Math.Min(rng.Next(count) + 1, books.Count);
        AiSpellRules.Shuffle(books, rng);
        books.RemoveRange(casts, books.Count - casts);
        foreach (var pick in AiSpellRules.ListSort(books, (x, y) =>
            AiSpellRules.SummonsLast(x.Category, y.Category)))      // summons aim last
            Cast(session, playerId, pick, at, useSpellBank: true,
                summonTarget: pick.Category == SpellCategory.Summon ? target.Id : null, report: report);
    }

    private static IEnumerable<Spell> Fit(GameSession session, string playerId, MapStack target,
        (int X, int Y) at, AiSpellWish wish)
    {
        var book = session.Book;
        foreach (var spell in Known(session, playerId))
        {
            if (spell.Category != wish.Category) continue;
            if (spell.Area != 1) continue;                           // ASpSingle: specific units
            if (spell.Category == SpellCategory.Summon && book.CategoryOf(spell.SummonUnitId) == 5)
                continue;                                            // ai_magic.cu: no walls
            if (spell.Level < wish.MinLevel || spell.Level > wish.MaxLevel) continue;
            if (!WorksOn(session, target.UnitIds, spell)) continue;
            // A summon with no free cell is checked at (-1, -1).
            var cell = spell.Category == SpellCategory.Summon
                ? session.SummonCell(at.X, at.Y, spell.SummonUnitId) ?? (-1, -1)
                : at;                                                // a summon lands on a free cell near
            if (session.SpellRefusal(playerId, spell.Id, cell.Item1, cell.Item2, true) is not null) continue;
            yield return spell;
        }
    }

    /// <summary>no_immun_creatures: few enough of the units are immune to this kind of
    /// attack. Every unit on the map counts, dead or not.</summary>
    private static bool WorksOn(GameSession session, IReadOnlyList<string> units, Spell spell)
    {
        var rules = session.Book.Rules;
        int source; AttackClass? cls = null;
        if (spell.Category == SpellCategory.Attack) source = spell.DamageSource;
        else if (spell.Category == SpellCategory.Summon && rules.ImplOf(spell.SummonUnitId)?.Attack is { } attack)
        { source = attack.Source; cls = attack.Class; }
        else return true;                                  // no victims by source
        int immune = 0, total = 0;
        foreach (var id in units)
        {
            // Ids with no unit on the map are left out of total as well as immune. Only units
            // present are counted.
            if (!session.Map.Units.TryGetValue(id, out var unit)) continue;
            total++;
            var battle = MapBattle.Unit(unit, 0, rules, false, -1);
            var levels = Rules.Battle.Immunity.LevelsFor(battle, source, cls ?? AttackClass.Damage);
            // Offensive spells are judged on physical immunity alone. A summon's attack also
            // counts a unit as immune when its class level is not NotImmune.
            if (levels.BySource != ImmunityLevel.NotImmune || (cls is not null && levels.ByClass != ImmunityLevel.NotImmune)) immune++;
        }
        return AiSpellRules.FewImmune(immune, total);
    }

    /// <summary>Casts the spell and reports it, with the refusal if there is one; true
    /// when the cast was not refused.</summary>
    private static bool Cast(GameSession session, string playerId, Spell spell,
        (int X, int Y) at, bool useSpellBank, string? summonTarget, List<string> report)
    {
        var refusal = session.CastSpell(playerId, spell.Id, at.X, at.Y, useSpellBank, summonTarget);
        report.Add(refusal is null
            ? $"заклинание {playerId} {spell.Id} ({at.X},{at.Y})"
            : $"заклинание {playerId} {spell.Id} ({at.X},{at.Y}) отказ: {refusal}");
        return refusal is null;
    }

    /// <summary>The player's known spells that the book has; none for an unknown player.</summary>
    private static IEnumerable<Spell> Known(GameSession session, string playerId) =>
        !session.Map.Players.TryGetValue(playerId, out var player)
            ? Array.Empty<Spell>()
            : player.KnownSpells.Select(id => session.Book.Spells.GetValueOrDefault(id)).OfType<Spell>();

    /// <summary>A stack's units with their HP cap and XP (battle.cu find_max_level on a
    /// map stack).</summary>
    private static IEnumerable<(MapUnit Unit, int Max, int Level)> Group(GameSession session, MapStack stack) =>
        Group(session, stack.UnitIds);

    private static IEnumerable<(MapUnit Unit, int Max, int Level)> Group(GameSession session,
        IReadOnlyList<string> units)
    {
        var rules = session.Book.Rules;
        foreach (var id in units)
            if (session.Map.Units.TryGetValue(id, out var mu))
                yield return (mu, session.HpMax(mu), MapBattle.Unit(mu, 0, rules, false, -1).Type.XpKilled);
    }

    /// <summary>The id's last four characters read as a hex number, 0 when they are not
    /// one.</summary>
    private static uint IdKey(string id) => uint.TryParse(
        id[^4..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var n) ? n : 0;

    /// <summary>The Chebyshev distance the original measures with: diagonal steps count
    /// the same as horizontal ones.</summary>
    private static int Cheb((int X, int Y) a, (int X, int Y) b) =>
        Math.Max(Math.Abs(a.X - b.X), Math.Abs(a.Y - b.Y));

    /// <summary>
    /// Owner and id comparisons ignore case throughout.
    /// </summary>
    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}
