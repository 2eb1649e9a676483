/*
 * Builds and runs the AI's economic steps: unit and leader hiring, healing and revival, city
 * growth, capital buildings, leader upgrades, spell research and diplomacy. Lists turns a step
 * type into lazily enumerated AiEvaluation candidates read from the session's map and book, and
 * Execute later carries out a chosen AiStepAction through GameSession calls and reports success as
 * a bool. HireUnit, SpellResearch, GrowCities and Capital check the budget inside their deferred
 * callbacks, while HealRevive and HireLeader check it while the sequence is enumerated. CityRank,
 * LeaderCounts, LeaderFlags and Limits feed both the leader budget base in BudgetRules and leader
 * hiring, and HireLeader packs a stack order into the action target that ExecuteHireLeader
 * unpacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using D2.Data.Battle;
using D2.Rules.Battle;
using D2.Rules.Map;
using D2.Rules.Rng;
using D2.Rules.Units;

namespace D2.Data.Play;

/// <summary>
/// ai.c (964-1205, 3343-3446, 3627-3910) — единственный порт экономических блоков:
/// найм, герои, бюджет, лимиты лордов, города, лечение, столичные сооружения,
/// апгрейд, исследования, дипломатия.
/// </summary>
public static class AiEconomy
{
    /// <summary>
    /// Fixed value passed to AiTactics.UnitsStrength when CityRank measures each owned fort.
    /// </summary>
    private const int CityRankEnemies = 3;

    /// <summary>
    /// Dispatches on the step type; most branches return lazy iterators, so map state is read when
    /// the caller enumerates, not when Lists is called.
    /// </summary>
    public static IEnumerable<AiEvaluation> Lists(GameSession session, string playerId,
        AiStepType type, AiBudget budget)
    {
        // Guarded cases fall through: HireUnit with hiring disabled reaches default and yields
        // nothing, and HireLeader tries the enabled branch first, then the journal branch, then
        // default.
        switch (type)
        {
            case AiStepType.Capital:
                // Capital is always offered as one evaluation with an empty id; the building is
                // chosen only when the callback runs.
                return new[] { new AiEvaluation("", () => Capital(session, playerId, budget)) };
            case AiStepType.HireUnit when session.HireUnitsEnabled:
                return HireUnit(session, playerId, budget);
            case AiStepType.HealRevive:
                return HealRevive(session, playerId, budget);
            case AiStepType.HireLeader when session.HireLeadersEnabled:
                return HireLeader(session, playerId, budget);
            // With leader hiring disabled, only the first journal entry is offered, and its action
            // carries the fort and unit type from that entry.
            case AiStepType.HireLeader when session.JournalLeaders is { Count: >= 1 } journal:
                return new[] { new AiEvaluation(journal[0].Fort,
                    () => new[] { new AiStepAction(AiStepType.HireLeader, journal[0].Fort, journal[0].UnitType) }) };
            case AiStepType.GrowCities:
                return GrowCities(session, playerId, budget);
            case AiStepType.UpgradeLeader:
                return UpgradeLeader(session, playerId);
            case AiStepType.SpellResearch:
                return SpellResearch(session, playerId, budget);
            case AiStepType.Diplomacy:
                return Diplomacy(session, playerId);
            default:
                return [];
        }
    }

    /// <summary>
    /// Turns each session call's result into success: Build must report CanBeBuilt, GrowCity must
    /// report Allowed, ChooseSkill must report no refusal, and HireUnit and ResearchSpell return
    /// null on success.
    /// </summary>
    public static bool Execute(GameSession session, string playerId,
        AiStepAction action, List<string>? report = null)
    {
        // The journal HireLeader arm precedes the plain one, so while JournalLeaders is non-null
        // ExecuteHireLeader is never reached; a Diplomacy target that does not parse as an
        // AiDiploAction name returns false without calling ExecuteDiplomacy.
        return action.Type switch
        {
            AiStepType.Capital => session.Build(playerId, action.Target, true) == BuildStatus.CanBeBuilt,
            AiStepType.HireUnit => session.HireUnit(action.Id, action.Target) == null,
            AiStepType.HealRevive => Care(session, action.Id, action.Target),
            AiStepType.HireLeader when session.JournalLeaders != null
                => session.ExecuteJournalLeader(action),
            AiStepType.HireLeader => ExecuteHireLeader(session, action),
            AiStepType.GrowCities => session.GrowCity(action.Id) == CityGrowCheck.Allowed,
            AiStepType.UpgradeLeader => session.ChooseSkill(action.Id, action.Target) == SkillRefusal.None,
            AiStepType.SpellResearch => session.ResearchSpell(playerId, action.Target) == null,
            AiStepType.Diplomacy => Enum.TryParse<AiDiploAction>(action.Target, out var diplo)
                && session.ExecuteDiplomacy(playerId, action.Id, diplo, report),
            _ => false,
        };
    }

    /// <summary>
    /// aiProposeDiplomacy (ai.c 3627-3910): per-(lord, target) decision.
    /// </summary>
    private static IEnumerable<AiEvaluation> Diplomacy(GameSession session, string playerId)
        => AiStrategic.DiplomacyEvaluations(session.DiplomacyTargets(playerId),
            target => session.DiplomacyDecision(playerId, target));

    /// <summary>
    /// aiHireUnits (ai.c 3911-4370): per-fort buy loop.
    /// </summary>
    private static IEnumerable<AiEvaluation> HireUnit(GameSession session, string playerId,
        AiBudget budget)
    {
        GameBook book = session.Book;
        MapState map = session.Map;
        // The hire list depends only on the player, so it is computed once and shared by every
        // fort below.
        IReadOnlyList<string> list = Economy.HireList(map, playerId, book.Economy);
        // Only owned capitals and villages that are not rioting can hire; the owner match ignores
        // case.
        foreach (var fort in map.Sites.Where(s => s.Kind is SiteKind.Capital or SiteKind.Village
            && s.Owner.Equals(playerId, StringComparison.OrdinalIgnoreCase)
            && !Fortifications.Rioting(s.RiotTurn)))
        {
            // A slot value of -1 is empty and any value from 0 up is occupied; a slot list without
            // exactly six entries is treated as six empty slots.
            IReadOnlyList<int> cells = fort.GuardSlots.Count == 6
                ? fort.GuardSlots
                : [-1, -1, -1, -1, -1, -1];
            // Capitals hold six guards; a village's capacity comes from its size, taken as 1 when
            // unset.
            int capacity = fort.Kind == SiteKind.Capital
                ? 6 : Fortifications.GarrisonCapacity(fort.Size ?? 1);
            // Free slots are capacity minus occupied slots, clamped at zero: a village with
            // capacity 3 and two occupied slots has 1 free, and a fort with none free is skipped.
            int free = Math.Max(capacity - cells.Count(c => c >= 0), 0);
            if (free == 0)
                continue;
            // Unit ids without an implementation are dropped; Big marks non-small units, and
            // Placeable keeps only options that fit the current slots and free count.
            List<AiHireOption> options = list
                .Select(id => (Id: id, Impl: book.Rules.ImplOf(id)))
                .Where(u => u.Impl != null)
                .Select(u => new AiHireOption(u.Id, SmallMelee(u.Impl!), !u.Impl!.Type.SizeSmall))
                .Where(o => AiStrategicRules.Placeable(cells, free, o.Big))
                .ToList();
            // Guards missing from map.Units or lacking an implementation are left out of the
            // garrison profile.
            List<UnitImpl> garrison = fort.Guards
                .Select(id => map.Units.TryGetValue(id, out var unit)
                    ? book.Rules.ImplOf(unit.TypeId) : null)
                .OfType<UnitImpl>()
                .ToList();
            // The picker receives the free count, whether the garrison already has a small melee
            // unit or a big unit, and a random picker driven by session.Crt.
            IReadOnlyList<AiHireOption> picked = AiStrategicRules.PickUnits(
                free, garrison.Any(SmallMelee), garrison.Any(u => !u.Type.SizeSmall),
                options, AiStrategicRules.CrtPicker(session.Crt));
            // The closure keeps the fort id, not the site, and the action names the fort by that
            // id.
            string fortId = fort.Id;
            foreach (AiHireOption option in picked)
            {
                // Each picked unit becomes its own evaluation; the budget and HireUnitCheck
                // (non-null means refused) run when the callback is invoked, so they see the state
                // at that time.
                yield return new AiEvaluation("", () =>
                {
                    if (!budget.Allows(AiStepType.HireUnit,
                            Economy.HireCost(option.UnitId, book.Economy))
                        || session.HireUnitCheck(fortId, option.UnitId) != null)
                    {
                        return [];
                    }
                    return [new AiStepAction(AiStepType.HireUnit, fortId, option.UnitId)];
                });
            }
        }
    }

    /// <summary>
    /// aiCheckUnitUpgrade (ai.c 6783-6861).
    /// </summary>
    private static IEnumerable<AiEvaluation> UpgradeLeader(GameSession session, string playerId)
    {
        // ToList snapshots the matching stacks, so executing an earlier evaluation cannot change
        // the dictionary while this iterator is still walking it.
        foreach (MapStack stack in session.Map.Stacks.Values
            .Where(x => x.UpgradeCount > 0
                && x.Owner.Equals(playerId, StringComparison.OrdinalIgnoreCase))
            .ToList())
        {
            string stackId = stack.Id;
            yield return new AiEvaluation(stackId, () =>
            {
                // The skill offer is fetched when the callback runs; a null AI choice produces no
                // action, and the chosen modifier id is upper-cased as the target.
                LeaderUpgrade? choice = SkillChoice.ByAi(session.SkillOffer(stackId));
                return choice == null
                    ? []
                    : [new AiStepAction(AiStepType.UpgradeLeader, stackId,
                        choice.ModifId.ToUpperInvariant())];
            });
        }
    }

    /// <summary>
    /// aiCheckNextSpell (ai.c 6401-6529).
    /// </summary>
    private static IEnumerable<AiEvaluation> SpellResearch(GameSession session,
        string playerId, AiBudget budget)
    {
        GameBook book = session.Book;
        MapPlayer player = session.Map.Players[playerId];
        // A lord without a research list yields no options; spells missing from the book are
        // dropped, and each option records its level, category, whether ResearchCheck allows it
        // (Refused is null) and an AI category defaulting to 1.
        var options = (book.LordResearch.GetValueOrDefault(player.LordId)
                ?? Array.Empty<(string Spell, Bank Research)>())
            .Where(x => book.Spells.ContainsKey(x.Spell))
            .Select(x => new AiSpellOption(x.Spell, book.Spells[x.Spell].Level,
                book.Spells[x.Spell].Category,
                session.ResearchCheck(playerId, x.Spell).Refused == null,
                book.SpellAiCategory.GetValueOrDefault(x.Spell, 1)))
            .ToList();
        // At most one spell is chosen, from the turn, the number of known spells and the lord's
        // category.
        AiSpellOption? pick = AiStrategicRules.PickResearch(session.Map.Turn,
            player.KnownSpells.Count, (LordCategory)book.LordCategory(player.LordId), options);
        if (pick == null)
            yield break;
        // The price is taken at listing time, and the callback compares that price with the budget
        // when it runs.
        Bank price = session.ResearchCheck(playerId, pick.Id).Price;
        string spellId = pick.Id.ToUpperInvariant();
        yield return new AiEvaluation(spellId, () => !budget.Allows(AiStepType.SpellResearch, price)
            ? []
            : [new AiStepAction(AiStepType.SpellResearch, playerId, spellId)]);
    }

    /// <summary>
    /// aiCheckCityGrowth + aiCheckVillageGrowth (ai.c 3343-3446): one evaluation
    /// per owned village, in rank order.
    /// </summary>
    private static IEnumerable<AiEvaluation> GrowCities(GameSession session,
        string playerId, AiBudget budget)
    {
        GameBook book = session.Book;
        MapState map = session.Map;
        MapPlayer player = map.Players[playerId];
        // Villages are visited in CityRank order; ranks for capitals are read but skipped at the
        // kind check below.
        foreach ((string id, _) in CityRank(session, playerId))
        {
            MapSite village = map.Sites.First(x => x.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
            if (village.Kind != SiteKind.Village)
                continue;
            // The growth price depends on race, current size (1 when unset) and the lord's
            // category.
            Bank price = Treasury.CityGrowthPrice(book.Economy, player.RaceId,
                village.Size ?? 1, book.LordCategory(player.LordId));
            // Eligibility is decided at listing time against the current bank and turn; unset riot
            // and growth turns count as 0.
            bool can = Fortifications.CheckGrow(village.Size ?? 1, village.RiotTurn ?? 0,
                village.GrowthTurn ?? 0, map.Turn, player.Bank, price) == CityGrowCheck.Allowed;
            string villageId = village.Id;
            // GrowCandidates gets a single candidate and decides against the budget at invocation
            // time; an empty result means no action, and the village id fills both Id and Target,
            // of which Execute uses Id.
            yield return new AiEvaluation(villageId, () => AiStrategicRules.GrowCandidates(
                    [(villageId, can, price)], budget).Count == 0
                ? []
                : [new AiStepAction(AiStepType.GrowCities, villageId, villageId)]);
        }
    }

    /// <summary>
    /// Church layer (aiCheckHealing + aiCheckRevive, ai.c 3460-3603).
    /// </summary>
    private static IEnumerable<AiEvaluation> HealRevive(GameSession session,
        string playerId, AiBudget budget)
    {
        GameBook book = session.Book;
        MapState map = session.Map;
        MapPlayer player = map.Players[playerId];
        // The temple flag is computed once and applies to every unit checked below.
        bool temple = Healing.HasTemple(player.Buildings, book.Economy.Buildings);
        foreach ((string placeId, string fortId, IReadOnlyList<string> units, bool garrison) in CarePlaces(map, playerId))
        {
            // First throws if the fort id is unknown; CarePlaces only yields ids of owned capitals
            // and villages taken from map.Sites.
            MapSite fort = map.Sites.First(s => s.Id.Equals(fortId, StringComparison.OrdinalIgnoreCase));
            // Rioting blocks only the fort's own garrison; stacks standing inside a rioting fort
            // are still treated.
            if (garrison && Fortifications.Rioting(fort.RiotTurn))
                continue;
            // The unit list is copied, so the walk over it does not depend on the underlying
            // collection while evaluations are executed.
            foreach (string unitId in units.ToList())
            {
                if (!map.Units.TryGetValue(unitId, out MapUnit? unit))
                    continue;
                AiCareUnit? care = CareUnit(session, book, unit, player.Bank, temple);
                // Units with no cost entry or no Bank cost from CareCost are skipped, and the
                // budget is checked now, during enumeration, not inside the callback.
                if (care == null || AiStrategicRules.CareCost(care) is not Bank cost
                    || budget.Allows(AiStepType.HealRevive, cost) == false)
                    continue;
                // The action's Id is the place (a stack id or a fort id) and its Target is the
                // unit; Care resolves the place back to a fort.
                yield return new AiEvaluation("", () =>
                    new[] { new AiStepAction(AiStepType.HealRevive, placeId, unitId) });
            }
        }
    }

    /// <summary>
    /// Yields stacks inside owned forts first, tagged as non-garrison with the stack id as the
    /// place, then each owned fort's guards with the fort id as both place and fort.
    /// </summary>
    private static IEnumerable<(string PlaceId, string FortId, IReadOnlyList<string> Units, bool Garrison)>
        CarePlaces(MapState map, string playerId)
    {
        bool Own(string owner) => owner.Equals(playerId, StringComparison.OrdinalIgnoreCase);
        List<MapSite> forts = map.Sites.Where(s => s.Kind is SiteKind.Capital
            or SiteKind.Village && Own(s.Owner)).ToList();
        foreach (MapStack stack in map.Stacks.Values.Where(s => Own(s.Owner)
            && s.Inside.Length > 0).ToList())
        {
            // A stack whose Inside names a site that is not an owned capital or village is not
            // yielded.
            MapSite? fort = forts.FirstOrDefault(f => f.Id.Equals(stack.Inside,
                StringComparison.OrdinalIgnoreCase));
            if (fort != null)
                yield return (stack.Id, fort.Id, stack.UnitIds, false);
        }
        foreach (MapSite fort in forts)
            yield return (fort.Id, fort.Id, fort.Guards, true);
    }

    /// <summary>
    /// Revive and heal options for one unit; null when its type has no costs.
    /// </summary>
    private static AiCareUnit? CareUnit(GameSession session, GameBook book,
        MapUnit unit, Bank purse, bool temple)
    {
        // Only a unit type with no entry in the treasury costs returns null; otherwise both
        // options are returned even when neither applies.
        if (!book.Treasury.Units.TryGetValue(unit.TypeId, out UnitCosts? costs))
            return null;
        // Revival availability comes from Healing.CheckRevive with the unit's hp, the purse, the
        // revive price and the temple flag.
        bool revive = Healing.CheckRevive(unit.Hp, purse,
            Treasury.RevivePrice(costs), temple, true) == ReviveCheck.Ok;
        int hpMax = session.HpMax(unit);
        // Healing needs a temple, a wounded living unit (hp from 1 to max minus 1) and a purse
        // covering at least one heal.
        bool heal = temple && unit.Hp > 0 && unit.Hp < hpMax
            && Treasury.Affordable(purse, costs.Heal) >= 1;
        return new AiCareUnit(revive, heal, Treasury.RevivePrice(costs), costs.Heal);
    }

    /// <summary>
    /// Revives a dead unit, then heals it if it is alive.
    /// </summary>
    private static bool Care(GameSession session, string placeId, string unitId)
    {
        // When placeId names a stack, revive and heal are addressed to the site that stack is
        // inside; otherwise placeId is already the fort id.
        string key = session.Map.Stacks.TryGetValue(placeId, out var stack) ? stack.Inside : placeId;
        if (session.Map.Units.TryGetValue(unitId, out var unit) && unit.Hp <= 0)
            session.Revive(key, unitId);
        // The unit is looked up again after a possible revival, so a unit revived in the step
        // above is also healed in the same call.
        if (session.Map.Units.TryGetValue(unitId, out unit) && unit.Hp > 0)
            session.Heal(key, unitId);
        return true;
    }

    /// <summary>
    /// aiIsSmallMelee: small unit with a melee attack of reach 3.
    /// </summary>
    private static bool SmallMelee(UnitImpl u)
        => u.Type.SizeSmall && u.Attack is { Reach: 3, Class: AttackClass.Damage };

    // ═══ economy: capital works (aiBuildCapitalWorks, ai.c 3440-3540) ═══

    /// <summary>
    /// Одна постройка за шаг.
    /// </summary>
    private static IReadOnlyList<AiStepAction> Capital(GameSession session, string playerId,
        AiBudget budget)
    {
        GameBook book = session.Book;
        MapState map = session.Map;
        MapPlayer player = map.Players[playerId];
        IReadOnlyList<string> buildable = session.Buildable(playerId);
        // A positive MaxUnit becomes the limit; a missing Limits object or a non-positive value
        // means no limit, expressed as int.MaxValue.
        int limit = map.Limits?.MaxUnit is > 0 and var maxUnit ? maxUnit : int.MaxValue; // Unlimited
        IReadOnlyList<BuildingType> available = AiStrategicRules.Available(map, playerId, buildable,
            book.Economy, limit);
        // A guild here is any owned building whose category is 1.
        bool hasGuild = player.Buildings.Any(id =>
            book.Economy.Buildings.TryGetValue(id, out var b) && b.Category == 1);
        Dictionary<string, List<string>> upgrades = UpgradeBuildingsBySource(book);
        // One entry per unit in map.Units: grown units offer no upgrade buildings, others offer
        // those indexed by their type, and an unknown type gets int.MaxValue as its next-level XP.
        List<AiCapitalUnit> units = map.Units.Values.Select(u => new AiCapitalUnit(
            UnitUpgrade.IsGrown(book.Rules.Units, u.TypeId, u.Level)
                ? new List<string>()
                : upgrades.GetValueOrDefault(u.TypeId, new List<string>()),
            u.Xp, book.Rules.Units.TryGetValue(u.TypeId, out var unitType) ? unitType.XpNext : int.MaxValue)).ToList();
        BuildingType? pick = AiStrategicRules.PickBuilding(available, hasGuild, units,
            book.SideshowBuilding(player.RaceId));
        if (pick == null)
            return [];
        // CanBuild is told whether this building ignores cost and whether the player already built
        // on the current turn.
        BuildStatus status = Economy.CanBuild(map, playerId, pick.Id, book.Economy,
            AiStrategicRules.IgnoresCost(pick), limit,
            player.ConstructionTurn == map.Turn);
        // The building id fills both Id and Target; Execute passes Target to session.Build.
        return !AiStrategicRules.CapitalAllowed(pick, status, budget)
            ? []
            : [new AiStepAction(AiStepType.Capital, pick.Id, pick.Id)];
    }

    /// <summary>
    /// aiGetUpgradeBuilds: upgrade buildings indexed by the unit type they grow from.
    /// </summary>
    private static Dictionary<string, List<string>> UpgradeBuildingsBySource(GameBook book)
    {
        // Keys compare ignoring case, matching the OrdinalIgnoreCase lookups in Capital.
        Dictionary<string, List<string>> bySource = new(StringComparer.OrdinalIgnoreCase);
        // Units are grouped by their upgrade building; units without one are ignored.
        foreach (IGrouping<string, RulesLoader.UnitExtra> group in book.Extras.Units.Values
            .Where(u => u.UpgradeBuildingId.Length > 0)
            .GroupBy(u => u.UpgradeBuildingId, StringComparer.OrdinalIgnoreCase))
        {
            // Only the first unit of each group is consulted: its previous type is the source; an
            // unknown unit or empty PrevId skips the building.
            string source = book.Rules.Units.TryGetValue(group.First().Id, out var grown)
                ? grown.PrevId : "";
            if (source.Length == 0)
                continue;
            if (!bySource.TryGetValue(source, out List<string>? list))
                bySource[source] = list = new List<string>();
            // One source can collect several buildings: a unit "B" with upgrade building "X" and
            // PrevId "A" gives bySource["A"] = ["X"].
            list.Add(group.Key);
        }
        return bySource;
    }

    // ═══ economy: leaders, limits, budget (ai.c 943-1138, 3024-3328) ═══

    public static AiLeaderCounts LeaderCounts(GameSession session, string playerId)
    {
        ArgumentNullException.ThrowIfNull(session);
        GameBook book = session.Book;
        MapState map = session.Map;
        MapPlayer player = map.Players[playerId];
        int fighters = 0, fighterNormal = 0, fighterAssist = 0, fighterDefend = 0,
            rods = 0, thieves = 0, thiefNormal = 0, thiefAssist = 0, thiefSteal = 0;
        foreach (MapStack stack in map.Stacks.Values)
        {
            // Counted only when the stack is owned, holds the normal order, is not AI-ignored, has a leader
            // of the player's race, and that leader is not a summon.
            if (!stack.Owner.Equals(playerId, StringComparison.OrdinalIgnoreCase)
                || stack.Order != (int)StackOrder.Normal || stack.AiIgnore
                || !map.Units.TryGetValue(stack.LeaderId, out MapUnit? leader)
                || !book.RaceOf(leader.TypeId).Equals(player.RaceId, StringComparison.OrdinalIgnoreCase)
                || UnitCategory.IsSummonImpl(book.CategoryOf(leader.TypeId)))
            {
                continue;
            }
            // AiOrder holds a StackOrder value and decides which sub-count the leader adds to.
            StackOrder aiOrder = (StackOrder)stack.AiOrder;
            // Fighters and thieves are also counted per order; rods have only a total, and other
            // roles are not counted.
            switch (AiStrategicRules.RoleOf(book.LeaderCategoryOf(leader.TypeId)))
            {
                case AiLeaderRole.Fighter:
                    fighters++;
                    if (aiOrder == StackOrder.DefendCity) fighterDefend++;
                    else if (aiOrder == StackOrder.Assist) fighterAssist++;
                    else fighterNormal++;
                    break;
                case AiLeaderRole.Rod:
                    rods++;
                    break;
                case AiLeaderRole.Thief:
                    thieves++;
                    if (aiOrder == StackOrder.Steal) thiefSteal++;
                    else if (aiOrder == StackOrder.Assist) thiefAssist++;
                    else thiefNormal++;
                    break;
            }
        }
        // Fighter sub-counts are passed in the order normal, defend, assist, which differs from
        // the order the locals are declared in.
        return new AiLeaderCounts(fighters, fighterNormal, fighterDefend, fighterAssist,
            rods, thieves, thiefNormal, thiefAssist, thiefSteal);
    }

    /// <summary>
    /// aiCheckForNewFighters/Rods/Thieves; the guild flag needs a guild and a
    /// thief leader of the race.
    /// </summary>
    public static AiLeaderFlags LeaderFlags(GameSession session, string playerId,
        AiLeaderCounts counts)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(counts);
        GameBook book = session.Book;
        MapState map = session.Map;
        MapPlayer player = map.Players[playerId];
        IReadOnlyList<string> leaders = book.RaceLeaders.GetValueOrDefault(player.RaceId)
            ?? Array.Empty<string>();
        // The mission flag is set by a map object of kind "CR", or by an event whose last effect
        // is a win and which has a transform-land condition.
        bool mission = map.Objects.Values.Any(o => o.Kind == "CR")
            || session.State.Events.Events.Any(e => e.Effects.Count > 0
                && e.Effects[^1] is WinEffect
                && e.Conditions.Any(c => c is TransformLandCondition));
        // The guild flag needs both a guild building and at least one thief leader type among the
        // race's leaders.
        bool guild = Economy.HasGuild(player.Buildings, book.Economy.Buildings)
            && leaders.Any(l => AiStrategicRules.RoleOf(book.LeaderCategoryOf(l))
                == AiLeaderRole.Thief);
        // Only owned villages count here; capitals are excluded.
        int cities = map.Sites.Count(x => x.Kind == SiteKind.Village
            && x.Owner.Equals(playerId, StringComparison.OrdinalIgnoreCase));
        bool merchantExists = map.Sites.Any(x => x.Kind == SiteKind.Merchant);
        // Targets exist when some other player is not neutral and has not yet been spied on by
        // this player.
        bool targets = map.Players.Keys.Any(p => !p.Equals(playerId,
            StringComparison.OrdinalIgnoreCase) && !AiTactics.NeutralOwner(session, p)
            && !player.Spied.Contains(p, StringComparer.OrdinalIgnoreCase));
        // Arguments are positional: a fighter with the normal order exists, and fewer fighters
        // defend cities than the player owns villages.
        return new AiLeaderFlags(mission, guild,
            counts.FighterNormal > 0, counts.FighterDefend < cities, targets, merchantExists);
    }

    /// <summary>
    /// aiSortCityByRank.
    /// </summary>
    public static IReadOnlyList<(string CityId, int Rank)> CityRank(
        GameSession session, string playerId)
    {
        ArgumentNullException.ThrowIfNull(session);
        MapState map = session.Map;
        var strengths = new List<(string Id, double Strength)>();
        foreach (MapSite site in map.Sites.Where(x => x.Kind is SiteKind.Capital or SiteKind.Village
            && x.Owner.Equals(playerId, System.StringComparison.OrdinalIgnoreCase)))
        {
            // Strength covers the garrison plus any stack standing on the site, when StackId names
            // a stack still in the map.
            List<string> olka = site.Guards.ToList();
            if (site.StackId.Length > 0 && map.Stacks.TryGetValue(site.StackId, out MapStack? field))
                olka.AddRange(field.UnitIds);
            double strength = AiTactics.UnitsStrength(session, olka, ignoreCity: false,
                CityRankEnemies, AiTactics.AiFortArmor(session, site.Id));
            strengths.Add((site.Id, strength));
        }
        // RankCities sets the order that GrowCities and HireLeader follow.
        return AiStrategicRules.RankCities(strengths);
    }

    /// <summary>
    /// AI budget bases per step type for the player's attitude.
    /// </summary>
    public static AiBudgetRules BudgetRules(GameSession session, string playerId)
    {
        ArgumentNullException.ThrowIfNull(session);
        GameBook book = session.Book;
        MapState map = session.Map;
        MapPlayer player = map.Players[playerId];
        AiBudgetRules rules = AiBudgetRules.Vanilla;
        // The Vanilla bases are copied into a new dictionary, so attitude overrides and turn
        // adjustments never change the shared rules.
        Dictionary<AiStepType, int> bases = rules.Base.ToDictionary(p => p.Key, p => p.Value);
        // Overrides for the player's attitude replace base values key by key; keys not listed keep
        // their defaults.
        if (book.AiBudgetBases.TryGetValue(player.Attitude, out var custom))
        {
            foreach ((AiStepType key, int value) in custom)
            {
                bases[key] = value;
            }
        }
        // The HireUnit and Capital bases are adjusted after the overrides, so an attitude override
        // is the starting value for these adjustments.
        bases[AiStepType.HireUnit] = AiStrategicRules.HireUnitBudgetBase(map.Turn, bases[AiStepType.HireUnit]);
        bases[AiStepType.Capital] = AiStrategicRules.CapitalBudgetBase(
            Healing.HasTemple(player.Buildings, book.Economy.Buildings),
            AiTactics.FieldLeaders(session, playerId), bases[AiStepType.Capital]);
        // The leader base changes only when the attitude has leader shares, using the same limits,
        // counts and flags that HireLeader uses.
        if (book.AiLeaderShares.TryGetValue(player.Attitude, out AiStrategicRules.AiLeaderShares shares))
        {
            AiStrategicRules.AiLeaderShares share = Limits(session, player, shares);
            AiLeaderCounts counts = LeaderCounts(session, playerId);
            AiLeaderFlags flags = LeaderFlags(session, playerId, counts);
            bases[AiStepType.HireLeader] = AiStrategicRules.LeaderBudgetBase(
                counts.Fighters, counts.Rods, counts.Thieves, share,
                flags.Rod, flags.Thief,
                session.State.Info.SuggestedLevel >= 10, bases[AiStepType.HireLeader]);
        }
        // FirstDay is replaced with an empty dictionary in the returned copy.
        return rules with { Base = bases, FirstDay = new Dictionary<AiStepType, int>() };
    }

    /// <summary>
    /// aiSetLeaderLimits, with the wizard-lord adjustment.
    /// </summary>
    private static AiStrategicRules.AiLeaderShares Limits(GameSession session, MapPlayer player,
        AiStrategicRules.AiLeaderShares own)
    {
        GameBook book = session.Book;
        // Combines the attitude's shares with the shares stored under key 0, the
        // suggested-level-10 switch and whether the lord's category is 2.
        return AiStrategicRules.LeaderLimits(own,
            book.AiLeaderShares.GetValueOrDefault(0), session.State.Info.SuggestedLevel >= 10,
            book.LordCategory(player.LordId) == 2);
    }

    // ═══ leader recruitment (aiLeaderBudgets + aiCheckCreateLeader, ai.c 3546-3830) ═══

    private static IEnumerable<AiEvaluation> HireLeader(GameSession session,
        string playerId, AiBudget budget)
    {
        GameBook book = session.Book;
        MapState map = session.Map;
        MapPlayer player = map.Players[playerId];
        // An attitude without leader shares offers no leader hires.
        if (!book.AiLeaderShares.TryGetValue(player.Attitude, out AiStrategicRules.AiLeaderShares shares))
            yield break;
        AiStrategicRules.AiLeaderShares own = Limits(session, player, shares);
        AiLeaderCounts counts = LeaderCounts(session, playerId);
        AiLeaderFlags flags = LeaderFlags(session, playerId, counts);
        // Only race leaders with a hire entry are offered, each with its role, hire cost and
        // movement.
        var options = (book.RaceLeaders.GetValueOrDefault(player.RaceId)
                ?? Array.Empty<string>())
            .Where(id => book.Economy.Hire.ContainsKey(id))
            .Select(id => new AiLeaderOption(id, AiStrategicRules.RoleOf(book.LeaderCategoryOf(id)),
                Economy.HireCost(id, book.Economy), book.MoveByType.GetValueOrDefault(id)))
            .ToList();
        bool keepOrder = session.State.Info.SuggestedLevel >= 10; // aiKeepLeaderOrder
        // Forts are tried in rank order, and each free fort can yield at most one hire.
        foreach ((string fortId, _) in CityRank(session, playerId))
        {
            MapSite fort = map.Sites.First(x => x.Id.Equals(fortId, System.StringComparison.OrdinalIgnoreCase));
            // A fort with a stack already on it cannot receive a new leader.
            if (fort.StackId.Length > 0)
                continue;
            // Fighters are always eligible and rods and thieves only when their flags allow;
            // percentages become fractions (50 becomes 0.5), and the returned code 0, 1 or 2 is
            // cast to AiLeaderRole.
            AiLeaderRole role = (AiLeaderRole)
                AiStrategicRules.PickByShare(new[] { true, flags.Rod, flags.Thief },
                    new[] { counts.Fighters, counts.Rods, counts.Thieves },
                    new[] { own.PctFighter * .01f, own.PctRod * .01f, own.PctThief * .01f },
                    new[] { 0, 1, 2 });
            // Caps apply only when keepOrder is set; otherwise any role may be hired whatever its
            // count.
            bool below = !keepOrder || (role == AiLeaderRole.Thief
                ? counts.Thieves < own.ThiefMax
                : role == AiLeaderRole.Rod
                    ? counts.Rods < own.RodMax
                    : counts.Fighters < own.FighterMax);
            if (!below)
                continue;
            // The last array holds the order codes each slot returns: fighters get normal=0,
            // assist=2, defend=1, and thieves get assist=1, normal=0, steal=2. The aiOrder switch
            // and the count update below depend on this mapping.
            int order = role != AiLeaderRole.Thief ? AiStrategicRules.PickByShare(
                new[] { true, flags.Assist, flags.DefendCity },
                new[] { counts.FighterNormal, counts.FighterAssist, counts.FighterDefend },
                AiStrategicRules.FighterOrderShares, new[] { 0, 2, 1 })
                : AiStrategicRules.PickByShare(
                    new[] { flags.Assist, flags.ThiefNormal, flags.Steal },
                    new[] { counts.ThiefAssist, counts.ThiefNormal, counts.ThiefSteal },
                    AiStrategicRules.ThiefOrderShares, new[] { 1, 0, 2 });
            // The summoner flag is set exactly when the assist order was picked: code 2 for
            // fighters, code 1 for thieves.
            bool summoner = role != AiLeaderRole.Thief
                ? order == 2
                : order == 1;
            AiLeaderOption? option = AiStrategicRules.PickLeader(options, role,
                map.Players[playerId].Bank, summoner, session.Rng);
            // No affordable leader ends the whole sequence, not just this fort; a budget refusal
            // only moves on to the next fort.
            if (option == null)
                yield break;
            if (!budget.Allows(AiStepType.HireLeader, option.Cost))
                continue;
            StackOrder aiOrder = StackOrder.Normal;
            switch (role)
            {
                case AiLeaderRole.Fighter:
                    aiOrder = order == 1 ? StackOrder.DefendCity
                        : order == 2 ? StackOrder.Assist
                        : StackOrder.Normal;
                    // Counts are updated locally so later forts in the same enumeration see this
                    // hire: two fighters with one defending become three with two defending after
                    // a defend pick.
                    counts = counts with
                    {
                        Fighters = counts.Fighters + 1,
                        FighterDefend = counts.FighterDefend + (order == 1 ? 1 : 0),
                        FighterAssist = counts.FighterAssist + (order == 2 ? 1 : 0),
                        FighterNormal = counts.FighterNormal
                            + (order is not (1 or 2) ? 1 : 0),
                    };
                    break;
                case AiLeaderRole.Thief:
                    aiOrder = order == 2 ? StackOrder.Steal
                        : order == 1 ? StackOrder.Assist : StackOrder.Normal;
                    counts = counts with
                    {
                        Thieves = counts.Thieves + 1,
                        ThiefAssist = counts.ThiefAssist + (order == 1 ? 1 : 0),
                        ThiefSteal = counts.ThiefSteal + (order == 2 ? 1 : 0),
                        ThiefNormal = counts.ThiefNormal
                            + (order is not (1 or 2) ? 1 : 0),
                    };
                    break;
                default:
                    // Rods have no order; they are recorded with the Normal order and only the
                    // total changes.
                    counts = counts with { Rods = counts.Rods + 1 };
                    break;
            }
            string unitType = option.UnitId;
            // The leader target packs the unit type and the numeric stack order as "type|order".
            // ExecuteHireLeader splits on '|' and falls back to Normal when the order part is
            // missing or not a number, so a unit id containing '|' would break the round trip.
            string target = unitType + "|" + (int)aiOrder;
            yield return new AiEvaluation(fortId, () => new[]
            {
                new AiStepAction(AiStepType.HireLeader, fortId, target),
            });
        }
    }

    /// <summary>
    /// Hires the leader with the order carried in the target and a random name of its race.
    /// </summary>
    private static bool ExecuteHireLeader(GameSession session, AiStepAction action)
    {
        string[] parts = action.Target.Split('|');
        // Without a numeric order part the leader is hired with the Normal order.
        StackOrder order = parts.Length > 1 && int.TryParse(parts[1], out int value)
            ? (StackOrder)value : StackOrder.Normal;
        MapSite fort = session.Map.Sites.First(x => x.Id.Equals(action.Id, System.StringComparison.OrdinalIgnoreCase));
        // Names come from the fort owner's race; with no names listed the leader gets an empty
        // name.
        IReadOnlyList<string> forenames = session.Book.LeaderNames.GetValueOrDefault(
            session.Map.Players[fort.Owner].RaceId) ?? Array.Empty<string>();
        string name = forenames.Count > 0
            ? forenames[session.Crt.Next() % forenames.Count] : "";
        // A null result from session.HireLeader means the hire succeeded.
        return session.HireLeader(action.Id, parts[0], order, name) == null;
    }
}
