/*
 * Runs the player's thief actions against another stack or a site. ThiefTarget gathers what the
 * thief may know about the target, ThiefActions passes that with the lord category and gold to
 * Thieves.Available, and ThiefChance turns the target's resistance into a success chance. Thief
 * checks the action against ThiefActions, reveals the thief, rolls the outcome, and then either
 * kills the thief's stack or sets its move left, updates race relations and applies the effect
 * through Apply. Each effect builds changed copies of the map's collections and replaces State
 * with a new Looks instead of editing the map in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using D2.Data.Map;
using D2.Rules.Battle;
using D2.Rules.Map;
using D2.Rules.Rng;

namespace D2.Data.Play;

public sealed partial class GameSession
{
    /// <summary>Everything the thief may learn about the target before choosing an action: who owns
    /// it, how it stands with the player, and what it holds.</summary>
    public ThiefTargetState ThiefTarget(string playerId, string targetId)
    {
        MapState map = Map;
        // With no recognised kind the result is null, which ThiefActions treats as no available
        // actions.
        if (ThiefKindOf(targetId) is not { } kind) return null;
        if (kind == ThiefTargetKind.Stack)
        {
            MapStack stack = map.Stacks[targetId];
            // An empty Inside means the stack stands outside any site, so no riot can come from
            // it; inside a village, a riot is possible only when none is running.
            MapSite at = stack.Inside.Length > 0 ? map.Sites.FirstOrDefault(f => Same(f.Id, stack.Inside)) : null;
            return new(kind)
            {
                OwnerPlayable = !AiTactics.NeutralOwner(this, stack.Owner),
                OwnerSpied = Spied(playerId, stack.Owner),
                OwnerAllied = AiTactics.Allied(this, playerId, stack.Owner),
                HasUnitAboveOneHp = stack.UnitIds.Any(u => map.Units.TryGetValue(u, out MapUnit unit) && unit.Hp > 1),
                HasLeader = stack.LeaderAlive,
                UnitCount = AliveCount(stack.UnitIds),
                ItemCount = stack.Items.Count,
                RiotPossible = at is { Kind: SiteKind.Village } && !Fortifications.Rioting(at.RiotTurn),
            };
        }
        // Every kind except Stack is a site, and First throws when no site matches the id.
        MapSite fort = map.Sites.First(f => Same(f.Id, targetId));
        switch (kind)
        {
            case ThiefTargetKind.Fortification:
                bool rioting = fort.Kind == SiteKind.Village && Fortifications.Rioting(fort.RiotTurn);
                // When the player is missing from the map, HasSpellToSteal stays false whatever
                // the owner holds.
                MapPlayer me = map.Players.GetValueOrDefault(playerId);
                return new(kind)
                {
                    OwnerPlayable = !AiTactics.NeutralOwner(this, fort.Owner),
                    OwnerSpied = Spied(playerId, fort.Owner),
                    OwnerAllied = AiTactics.Allied(this, playerId, fort.Owner),
                    Rioting = rioting,
                    // A riot can be caused only in a city that is not rioting already.
                    RiotPossible = fort.Kind == SiteKind.Village && !rioting,
                    HasVisitor = fort.StackId.Length > 0,
                    UnitCount = AliveCount(fort.Guards),
                    HasUnitAboveOneHp = fort.Guards.Any(u => map.Units.TryGetValue(u, out MapUnit unit) && unit.Hp > 1),
                    IsVillage = fort.Kind == SiteKind.Village,
                    HasSpellToSteal = me != null && StealableSpells(playerId, fort.Owner).Count > 0,
                    BribeCost = BribeCost(fort),
                };
            // Ruins report only whether the player has visited them.
            case ThiefTargetKind.Ruin:
                return new(kind)
                {
                    // A looted ruin counts as visited for everyone.
                    RuinVisited = fort.LooterId.Length > 0 || fort.Visitors.Contains(playerId, StringComparer.OrdinalIgnoreCase),
                };
            case ThiefTargetKind.Merchant:
                // A merchant with no rows, or only rows at count zero, is reported as not stocked.
                return new(kind) { Stocked = fort.Stock.Any(r => r.Count > 0) };
            default:
                // Any other kind counts as stocked when the site holds at least one spell.
                return new(kind) { Stocked = fort.Spells.Count > 0 };
        }
    }

    /// <summary>Whether the player has already spied on the owner.</summary>
    private bool Spied(string playerId, string owner)
        => Map.Players.TryGetValue(playerId, out MapPlayer me) && me.Spied.Contains(owner, StringComparer.OrdinalIgnoreCase);

    /// <summary>What bribing the site costs: scaled by its size and the experience its defenders are worth.</summary>
    private int BribeCost(MapSite fort)
    {
        MapState map = Map;
        GameRules rules = RequireBook().Rules;
        // Guards are joined with the units of the visiting stack, if the site's StackId resolves
        // to one; otherwise only the guards count.
        IEnumerable<string> living = fort.Guards.Concat(map.Stacks.TryGetValue(fort.StackId, out MapStack visitor) ? visitor.UnitIds : (IReadOnlyList<string>)Array.Empty<string>());
        // Ids with no unit on the map are skipped; the rest add the XpKilled of their built unit
        // type, so guards worth 50 and 70 with no visitor pass 120.
        int xp = living.Where(map.Units.ContainsKey)
            .Sum(id => MapBattle.Unit(map.Units[id], 0, rules, false, -1).Type.XpKilled);
        // A site without a size is priced as size 1.
        return Thieves.BribeCost(ThiefRules, fort.Size ?? 1, xp);
    }

    /// <summary>The actions the stack may take against the target now.</summary>
    public IReadOnlyList<ThiefAction> ThiefActions(string stackId, string targetId)
    {
        MapState map = Map;
        // A missing thief stack or an invisible target gives an empty list, which makes Thief
        // reject every action.
        if (!map.Stacks.TryGetValue(stackId, out MapStack stack) || Invisible(targetId)) return Array.Empty<ThiefAction>();
        ThiefTargetState target = ThiefTarget(stack.Owner, targetId);
        if (target == null) return Array.Empty<ThiefAction>();
        MapPlayer player = map.Players[stack.Owner];
        // Gold is clamped to int.MaxValue before narrowing, so a bank above that reads as
        // int.MaxValue instead of wrapping to a negative number.
        return Thieves.Available(LordOf(player), target, (int)Math.Min(player.Bank.Gold, int.MaxValue));
    }

    /// <summary>
    /// A negative category from the book is raised to 0.
    /// </summary>
    private LordCategory LordOf(MapPlayer player) => (LordCategory)Math.Max(RequireBook().LordCategory(player.LordId), 0);

    /// <summary>Success chance for one action against the resistance of the target's leader or fortification.</summary>
    public int ThiefChance(string targetId, ThiefAction action)
    {
        MapState map = Map;
        int resistance = 0;
        // A stack target uses its leader's negotiate value only while the leader id resolves to a
        // unit; among sites, only capitals and villages resist, and any other target leaves
        // resistance at 0.
        if (map.Stacks.TryGetValue(targetId, out MapStack stack) && map.Units.TryGetValue(stack.LeaderId, out MapUnit leader))
            resistance = Thieves.StackResistance(RequireBook().NegotiateOf(leader.TypeId, leader.Level));
        else if (map.Sites.FirstOrDefault(f => Same(f.Id, targetId)) is { Kind: SiteKind.Capital or SiteKind.Village } fort)
            resistance = Thieves.FortResistance(ThiefRules, fort);
        return Thieves.Chance(ThiefRules, action, resistance);
    }

    /// <summary>Performs one thief action of the stack against the target; <paramref name="rng"/> decides
    /// whether it succeeds and how much gold is taken.</summary>
    public ThiefReport Thief(string stackId, string targetId, ThiefAction action, IRng rng, string pick = null)
    {
        ArgumentNullException.ThrowIfNull(rng);
        MapState map = Map;
        if (!map.Stacks.TryGetValue(stackId, out MapStack stack)) return new(action, targetId, "нет отряда " + stackId);
        // An unavailable action returns an error report before Unhide, so the thief stays hidden
        // and keeps its move.
        if (!ThiefActions(stackId, targetId).Contains(action))
            return new(action, targetId, $"{action} против {targetId} недоступно");
        // Any attempt reveals the thief.
        Unhide(stackId);
        // ThiefActions held the action, so its list was not empty, which needs a non-null target
        // and therefore a kind.
        ThiefTargetKind kind = ThiefKindOf(targetId).Value;
        int chance = ThiefChance(targetId, action);
        // The outcome takes both the day's allowance and the move still left, and reports the move
        // remaining after the attempt.
        ThiefOutcome outcome = Thieves.Perform(ThiefRules, rng, action, chance,
            DayAllowance(stack), stack.Move);
        int value = 0;
        // Stolen gold is drawn before the outcome is applied, capped by the owner's bank.
        if (action == ThiefAction.StealGold)
        {
            MapSite pile = map.Sites.First(f => Same(f.Id, targetId));
            MapPlayer vault = map.Players[pile.Owner];
            // The gold amount is drawn from rng after Perform's roll and before the death check,
            // so it appears in the report even when the thief dies.
            value = Thieves.StealGold(rng, Thieves.StealGoldMax(ThiefRules,
                (int)Math.Min(vault.Bank.Gold, int.MaxValue), !AiTactics.NeutralOwner(this, vault.Id)));
        }
        if (outcome.ThiefDies)
        {
            // A dead thief changes no relations and applies no effect.
            KillStack(stackId, "");
            RunActionEvents(stackId);
            return new(action, targetId, null, outcome.Roll, false, 0, true, value, "");
        }
        // Relations change before Apply, while the target still stands as it was before the
        // effect.
        SetMove(stackId, outcome.MoveLeft);
        NobleRelations(stack.Owner, targetId, kind);
        // Apply may overwrite value through ref, for instance with the poison percentage.
        string result = Apply(stack, targetId, action, ref value, pick, rng);
        RunActionEvents(stackId);
        return new(action, targetId, null, outcome.Roll, true, outcome.Cost, false, value, result);
    }

    /// <summary>A target whose leader kills the thief before any dialog: the thief's stack dies.</summary>
    public bool ThiefIncorruptible(string stackId, string targetId)
    {
        // The thief is revealed even when the check below returns false.
        Unhide(stackId);
        if (Invisible(targetId) || !Map.Stacks.TryGetValue(targetId, out MapStack target)
            || !Thieves.DiesBeforeDialog(LeaderAbilitiesOf(target))) return false;
        // Unlike the death in Thief, this death passes the target's id to KillStack.
        KillStack(stackId, targetId);
        return true;
    }

    /// <summary>The thief gives up the action; <paramref name="empty"/> when there was nothing to do.</summary>
    public void ThiefCancel(string stackId, bool empty)
    {
        if (!Map.Stacks.TryGetValue(stackId, out MapStack stack)) return;
        Unhide(stackId);
        int allowance = DayAllowance(stack);
        // A cancel with nothing to do is charged through NoActions; a chosen cancel goes through
        // Cancel.
        SetMove(stackId, empty ? Thieves.NoActions(allowance, stack.Move) : Thieves.Cancel(allowance, stack.Move));
        RunActionEvents(stackId);
    }

    /// <summary>
    /// Returns the effect's result text, "" for most actions, and may set value for the report.
    /// </summary>
    private string Apply(MapStack thief, string targetId, ThiefAction action, ref int value, string pick, IRng rng)
    {
        ThiefRules rules = ThiefRules;
        switch (action)
        {
            case ThiefAction.Spy:
                // A stack target names its own owner; otherwise the site's owner is marked as
                // spied.
                MarkSpied(thief.Owner, Map.Stacks.TryGetValue(targetId, out MapStack spied)
                    ? spied.Owner : Map.Sites.First(f => Same(f.Id, targetId)).Owner);
                return "";
            case ThiefAction.PoisonStack:
                value = rules.PoisonStack;
                Poison(Map.Stacks[targetId].UnitIds, rules.PoisonStack);
                return "";
            case ThiefAction.PoisonCity:
                value = rules.PoisonCity;
                MapSite city = Map.Sites.First(f => Same(f.Id, targetId));
                // City poison reaches the guards and the units of any stack visiting the city.
                Poison(city.Guards.Concat(Map.Stacks.TryGetValue(city.StackId, out MapStack inCity) ? inCity.UnitIds : (IReadOnlyList<string>)Array.Empty<string>()), rules.PoisonCity);
                return "";
            case ThiefAction.Duel:
                // The battle runs only while the target is still a stack, but the target id is
                // returned either way.
                if (Map.Stacks.ContainsKey(targetId)) AiBattle(thief.Id, targetId, true, false);
                return targetId;
            case ThiefAction.StealMerchant:
                return StealFromMerchant(thief.Id, targetId, pick);
            case ThiefAction.StealItem:
                return StealItem(thief.Id, targetId, pick);
            case ThiefAction.StealSpell:
                return StealSpell(thief.Owner, targetId, pick);
            case ThiefAction.StealGold:
                // Moves the amount already drawn in Thief from the site owner to the thief's
                // owner.
                MoveGold(Map.Sites.First(f => Same(f.Id, targetId)).Owner, thief.Owner, value);
                return "";
            case ThiefAction.Bribe:
                BribeFort(thief.Id, targetId);
                return "";
            case ThiefAction.RiotCity:
                Riot(targetId);
                return "";
            case ThiefAction.Assassinate:
                return Assassinate(targetId, thief.Id);
            case ThiefAction.Misfit:
                Misfit(targetId, rng);
                return "";
            case ThiefAction.StealMage:
                return StealFromMage(thief.Owner, targetId, pick);
            case ThiefAction.SpyRuin:
                SpyRuin(thief.Owner, targetId);
                return "";
        }
        // Actions without a case leave the map unchanged.
        return "";
    }

    /// <summary>Marks the ruin as visited by the player.</summary>
    private void SpyRuin(string playerId, string ruinId)
    {
        MapState map = WithRuinVisitor(Map, ruinId, playerId);
        // WithRuinVisitor returns the same map when nothing changed, and State is then left as it
        // is.
        if (!ReferenceEquals(map, Map)) State = State with { Looks = Retold(Looks, map, Looks.Stacks) };
    }

    /// <summary>The map with the player added to the ruin's visitors; the same map when the site is
    /// no ruin or the player has visited it already.</summary>
    private static MapState WithRuinVisitor(MapState map, string ruinId, string playerId)
    {
        MapSite ruin = map.Sites.FirstOrDefault(f => Same(f.Id, ruinId));
        // Non-ruins and players already listed give back the same map object, which SpyRuin checks
        // by reference.
        if (ruin is not { Kind: SiteKind.Ruin } || ruin.Visitors.Contains(playerId, StringComparer.OrdinalIgnoreCase)) return map;
        return With(map, sites: [.. map.Sites.Select(f => Same(f.Id, ruinId) ? f with
        {
            Visitors = [.. f.Visitors, playerId],
        } : f)]);
    }

    /// <summary>How the thief's action changes the relations between the thief's race and the target's.</summary>
    private void NobleRelations(string thiefOwner, string targetId, ThiefTargetKind kind)
    {
        GameBook book = RequireBook();
        MapState map = Map;
        string targetOwner = map.Stacks.TryGetValue(targetId, out MapStack stack) ? stack.Owner
            : map.Sites.FirstOrDefault(f => Same(f.Id, targetId))?.Owner ?? "";
        // When either owner has no race type, relations stay unchanged.
        if (RaceTypeOf(targetOwner) is not { } target || (RaceTypeOf(thiefOwner) is not { } thief)) return;
        RelationsChange change = Diplomacy.NobleAction(map.Relations, Diplomacy.PlayerRaces(map, book.Economy),
            book.Diplomacy, thief, target, kind, !AiTactics.NeutralOwner(this, targetOwner), true);
        // The relations from the diplomacy result replace the map's relations in a new Looks.
        State = State with { Looks = Retold(Looks, With(map, relations: change.Relations), Looks.Stacks) };
    }

    /// <summary>Adds the spied owner to the player's list of spied players.</summary>
    private void MarkSpied(string playerId, string owner)
    {
        MapState map = Map;
        // Spying twice on one owner leaves the list without a duplicate entry.
        if (!map.Players.TryGetValue(playerId, out MapPlayer player) ||
            player.Spied.Contains(owner, StringComparer.OrdinalIgnoreCase)) return;
        // The copy keeps case-insensitive keys, so the replaced entry matches ids in any case.
        Dictionary<string, MapPlayer> players = map.Players.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        players[playerId] = player with { Spied = [.. player.Spied, owner] };
        State = State with { Looks = Retold(Looks, With(map, players: players), Looks.Stacks) };
    }

    /// <summary>Every living unit among <paramref name="unitIds"/> loses the poison's share of its HP.</summary>
    private void Poison(IEnumerable<string> unitIds, int percent)
    {
        MapState map = Map;
        Dictionary<string, MapUnit> units = map.Units.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        foreach (string id in unitIds)
        {
            // Ids missing from the map and units at 0 HP or less are skipped, so the dead take no
            // further damage.
            if (!units.TryGetValue(id, out MapUnit body) || body.Hp <= 0) continue;
            // Damage comes from the unit's current HP and the percentage.
            units[id] = body with { Hp = body.Hp - Thieves.PoisonDamage(body.Hp, percent) };
        }
        State = State with { Looks = Retold(Looks, With(map, units: units), Looks.Stacks) };
    }

    /// <summary>Takes one piece of the merchant's stock (the picked one, else the dearest) into the
    /// thief's stack; returns the item type taken, or "" when there was none.</summary>
    private string StealFromMerchant(string thiefId, string siteId, string pick)
    {
        MapState map = Map;
        MapSite site = map.Sites.First(s => Same(s.Id, siteId));
        // A picked type takes precedence; otherwise the dearest stock is used, and "" when there
        // is none.
        string type = pick ?? AiTactics.DearestStock(this, site) ?? "";
        MerchantStock row = site.Stock.FirstOrDefault(r => Same(r.Item, type) && r.Count > 0);
        // A pick absent from the stock, or with count zero, steals nothing.
        if (row is null) return "";
        // The row loses one piece, and rows that reach zero are dropped from the stock.
        List<MapSite> sites = map.Sites.Select(s => ReferenceEquals(s, site) ? s with
        {
            Stock = [.. s.Stock.Select(r => ReferenceEquals(r, row) ? r with { Count = r.Count - 1 } : r).Where(r => r.Count > 0)],
        } : s).ToList();
        Dictionary<string, string> itemTypes = map.ItemTypes.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        IReadOnlyDictionary<string, int> idNext = map.IdNext;
        // NewId advances idNext through ref, and the advanced value is stored into the map with
        // the new item.
        string itemId = NewId(ref idNext, itemTypes.Keys, thiefId, "IM");
        // The item type is stored upper-cased, matching the value returned below.
        itemTypes[itemId] = type.ToUpperInvariant();
        Dictionary<string, MapStack> stacks = map.Stacks.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        stacks[thiefId] = stacks[thiefId] with { Items = [.. stacks[thiefId].Items, itemId] };
        State = State with { Looks = Retold(Looks, With(map, stacks: stacks, sites: sites, itemTypes: itemTypes, idNext: idNext), Looks.Stacks) };
        // Charging and the items-given notice follow the State update, so the new item already
        // exists in the map when they run.
        ChargeNewTalismans([itemId]);
        // The thief is read from the updated stacks so the notice uses the stack that now holds
        // the item.
        MapStack thief = stacks[thiefId];
        Given(TurnSightKind.ItemsGiven, thief.Owner, thief.X, thief.Y, siteId, [itemId], false);
        return type.ToUpperInvariant();
    }
}
