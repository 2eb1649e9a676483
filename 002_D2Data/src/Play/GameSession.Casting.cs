/*
 * Handles spell casting and summon upkeep in the game session. Cast checks the spell and its
 * refusals, charges the caster, records the cast and tells the observer, then ApplySpell hands off
 * by category to effect methods such as Strike and Summon. Each change copies the map's
 * dictionaries, edits the copies and writes a new map back into State.Looks through Retold. Later
 * calls therefore read the Map that earlier steps produced. ExpireSummons differs: it takes a map
 * and returns a new one without touching State, and it removes a player's summoned stacks once
 * their lifetime has passed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using D2.Data.Map;
using D2.Rules.Battle;
using D2.Rules.Magic;
using D2.Rules.Map;
using D2.Rules.Units;

namespace D2.Data.Play;

public sealed partial class GameSession
{
    /// <summary>
    /// Returns (reason, null) when the cast is rejected. Otherwise it returns null as Refuse and
    /// puts in Queue the refusal that command mode overrode, which is null when there was none.
    /// </summary>
    private (string? Refuse, string? Queue) Cast(string playerId, string spellId, int x, int y,
        bool useSpellBank, string? summonTarget, bool command)
    {
        var book = RequireBook();
        if (!book.Spells.TryGetValue(spellId, out var spell)) return ("нет такого заклинания", null);
        // A summon needs a free cell, so the requested point is replaced by the first cell
        // SummonCell finds near it. Refusal checks then run against that cell.
        if (spell.Category == SpellCategory.Summon)
        {
            var found = SummonCell(x, y, spell.SummonUnitId);
            if (!found.HasValue) return ("некуда призвать", null);
            (x, y) = found.Value;
        }
        var refusal = SpellRefusal(playerId, spellId, x, y, useSpellBank);
        if (refusal is not null && !command) return (refusal, null);
        // With command set, a general refusal is overridden. Spells that act on units or stacks
        // are still stopped by TargetRefusal, while the map-level categories listed here skip that
        // check.
        if (refusal is not null && spell.Category is not (SpellCategory.Summon
            or SpellCategory.Unfog or SpellCategory.Fog or SpellCategory.ChangeTerrain or SpellCategory.RemoveRod)
            && TargetRefusal(playerId, spell, x, y) is { } refuse) return (refuse, null);
        var map = Map;
        var players = map.Players.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        var casts = map.SpellCasts;
        // The caster pays and the cast is recorded only when nothing was overridden and the caster
        // is not the neutral owner. A commanded cast that was refused is therefore free and leaves
        // no CastRecord.
        if (refusal is null && !AiTactics.NeutralOwner(this, playerId))
        {
            var (bank, left) = SpellCast.Pay(players[playerId].Bank, players[playerId].SpellBank, spell, useSpellBank);
            players[playerId] = players[playerId] with { Bank = bank, SpellBank = left };
            casts = [.. casts, new CastRecord(playerId, spell.Id, SpellCast.TurnStop(map.Turn))];
        }
        // The paid bank and the cast record are stored before ApplySpell runs, so effect methods
        // that read Map see the updated players.
        State = State with { Looks = Retold(Looks, With(map, spellCasts: casts, players: players),
            Looks.Stacks) };

        // §6.9.5: место, куда легло заклинание, — ровно одна клетка, где бы ни была цель.
        Observer?.Happened(new TurnSight(TurnSightKind.Spell, playerId, x, y, spell.Id, false));
        ApplySpell(playerId, spell, x, y, summonTarget);
        return (null, refusal);
    }

    /// <summary>
    /// Categories with no case here fall through, and the cast has no effect on the map.
    /// </summary>
    private void ApplySpell(string playerId, Spell spell, int x, int y, string? summonTarget)
    {
        switch (spell.Category)
        {
            case SpellCategory.Attack:
            case SpellCategory.Heal:
                Strike(playerId, spell, x, y);
                return;
            case SpellCategory.Summon:
                Summon(playerId, spell.SummonUnitId, (x, y), summonTarget);
                return;
            case SpellCategory.Lower or SpellCategory.Boost:
                ModifySpell(playerId, spell, x, y);
                return;
            case SpellCategory.RestoreMove:
                RestoreMoveSpell(playerId, spell, x, y);
                return;
            case SpellCategory.Invisibility:
                HideSpell(playerId, spell, x, y);
                return;
            case SpellCategory.Unfog:
                UnfogSpell(playerId, spell, x, y);
                return;
            case SpellCategory.Fog:
                FogSpell(playerId, spell, x, y);
                return;
            case SpellCategory.ChangeTerrain:
                TerrainSpell(spell, x, y);
                return;
            case SpellCategory.RemoveRod:
                RodSpell(x, y);
                return;
            case SpellCategory.GiveWards:
                WardSpell(playerId, spell, x, y);
                return;
        }
    }

    /// <summary>Первый стек, стоящий на клетке, или null.</summary>
    private MapStack? StackAt(int x, int y)
        => Map.Plan.TryGetValue((x, y), out var ids)
           ? ids.Select(id => Map.Stacks.TryGetValue(id, out var s) ? s : null).FirstOrDefault(s => s is not null)
           : null;

    /// <summary>Ранит или лечит стеки в цели на величину заклинания, умноженную на его степень;
    /// выбитые стеки оставляют трофей.</summary>
    private void Strike(string playerId, Spell spell, int x, int y)
    {
        var book = RequireBook();
        var map = Map;
        var units = map.Units.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        var struck = new List<string>();
        foreach (var (stack, level) in Targets(playerId, spell, x, y, true).ToList())
        {
            // Level is clamped to the last SpellPower entry. For example, with three entries,
            // level 5 uses index 2.
            var power = book.SpellPower[Math.Min(level, book.SpellPower.Count - 1)];
            // Attack leaves illusion-led stacks out of struck entirely, so they are neither looted
            // nor removed.
            if (spell.Category == SpellCategory.Attack && IsIllusion(stack.LeaderId)) continue;
            struck.Add(stack.Id);
            foreach (var id in stack.UnitIds)
            {
                // Units that are missing or already at zero Hp are skipped, so they cannot be
                // healed back.
                if (!units.TryGetValue(id, out var u) || u.Hp <= 0) continue;
                if (spell.Category == SpellCategory.Attack)
                {
                    // MAGIC §7: «не действует» из списка иммунитета не ранит <i>вовсе</i>.
                    if (Immune(u, spell.DamageSource)) continue;
                    // Damage is DamageQty * power / Percent in integer division, floored at zero
                    // Hp. For example, with DamageQty 40 and power 150 the loss is 6000 / Percent.
                    // Healing below adds HealQty * power / Percent and is capped at HpMax.
                    units[id] = u with { Hp = Math.Max(0, u.Hp - spell.DamageQty * power / Percent) };
                }
                else units[id] = u with { Hp = Math.Min(HpMax(u), u.Hp + spell.HealQty * power / Percent) };
            }
        }
        // The loot pass below must see the new Hp values, so map is rebuilt before it reads
        // map.Units.
        map = With(map, units: units);
        var bags = new List<BagLook>();
        foreach (var id in struck)
        {
            // Only struck stacks with no living unit left are looted. A stack that keeps one unit
            // above zero Hp stays with no bag.
            if (!map.Stacks.TryGetValue(id, out var stack)
                || stack.UnitIds.Any(u => map.Units.TryGetValue(u, out var n) && n.Hp > 0)) continue;
            var loot = Loot(map, stack, "");  // EXDESTRY §fireball: пустой трофей <i>подбирается</i>
            map = loot.Map;
            if (loot.Bag is not null) bags.Add(loot.Bag);
        }
        // Looks of stacks that no longer exist after WithoutDead are dropped, and the new bags are
        // appended to the existing ones.
        map = WithoutDead(map, struck);
        State = State with { Looks = Retold(Looks, map,
            [.. Looks.Stacks.Where(s => map.Stacks.ContainsKey(s.Id))]) with
        {
            Bags = [.. Looks.Bags, .. bags],
        } };
    }

    /// <summary>Ставит на клетку новый стек из одного призванного юнита, выросшего до своего уровня;
    /// заданную цель он преследует.</summary>
    internal void Summon(string playerId, string unitType, (int x, int y) at, string? target = null)
    {
        var book = RequireBook();
        var map = Map;
        // An unknown unit type, or one Grown cannot raise to its level, ends the summon silently
        // with no stack created.
        if (!book.Rules.Units.TryGetValue(unitType, out var spec) || book.Grown(unitType, spec.Level) is not { } grown)
            return;
        var ids = map.IdNext;
        // NewId advances ids through ref, so the leader and stack get distinct ids. The final
        // counter is saved as idNext.
        var leaderId = NewId(ref ids, map.Units.Keys, playerId, "UN");
        var stackId = NewId(ref ids, map.Stacks.Keys, playerId, "KC");
        var slots = LeaderSlots(grown.Type, book.Rules);
        // Subrace comes from the player's capital, else from any stack the player owns, else it is
        // empty.
        var subrace = map.Sites.FirstOrDefault(f => f.Kind == SiteKind.Capital && Same(f.Owner, playerId))?.Subrace
                      ?? map.Stacks.Values.FirstOrDefault(s => Same(s.Owner, playerId))?.Subrace ?? "";
        var aiCast = AiTactics.NeutralOwner(this, playerId);
        // A given target means the stack attacks it. Otherwise a neutral owner's summon goes
        // berserk, and a player's summon waits for orders.
        var order = !string.IsNullOrEmpty(target) ? StackOrder.AttackStack
                  : aiCast ? StackOrder.Bezerk
                  : StackOrder.Normal;
        var stack = new MapStack
        {
            Id = stackId, Owner = playerId, Subrace = subrace, LeaderId = leaderId, LeaderAlive = true,
            X = at.x, Y = at.y, Inside = "", UnitIds = [leaderId], Slots = slots,
            Order = (int)order, OrderTarget = target ?? "", AiOrder = 1,
        };
        var units = map.Units.ToDictionary(StringComparer.OrdinalIgnoreCase);
        // Creation records the turn of summoning, and ExpireSummons counts the summon's lifetime
        // from it.
        units[leaderId] = new MapUnit { Id = leaderId, TypeId = spec.Id.ToUpperInvariant(),
                                        Level = grown.Level, Hp = grown.Type.HitPoints, Creation = map.Turn };
        // Allowance is computed on a map that already holds the new leader, since the leader unit
        // is not yet in Map.
        stack = stack with { Move = Allowance(With(map, units: units), stack) };
        var stacks = map.Stacks.ToDictionary(StringComparer.OrdinalIgnoreCase);
        stacks[stackId] = stack;
        var plan = map.Plan.ToDictionary(p => p.Key, p => p.Value);
        // The stack is appended to the cell's id list, keeping any ids already there.
        plan[at] = [.. plan.GetValueOrDefault(at) ?? [], stackId];
        var look = new StackLook(stackId, at.x, at.y, playerId, subrace, spec.Id.ToUpperInvariant(),
                                  true, true, 4, "", false, "");
        State = State with { Looks = Retold(Looks, With(map, stacks: stacks, units: units, plan: plan, idNext: ids),
                                            [.. Looks.Stacks, look]) };
        // This reads Map after the State update, so the new stack can be found. Neutral-owner
        // summons reveal nothing.
        if (!aiCast) RevealAround(Map, Map.Stacks[stackId], at.x, at.y);
    }

    /// <summary>Убирает с карты истёкшие призывы вместе со всем, что от них зависит.</summary>
    internal MapState ExpireSummons(MapState map, string playerId)
    {
        // With no book loaded, lifetimes are unknown and the map is returned unchanged.
        if (Book is not { } book) return map;
        // The player's stacks led by a summoned unit whose lifetime (counted from the turn it was
        // summoned, MapUnit.Creation) has run out.
        var gone = map.Stacks.Values.Where(s => Same(s.Owner, playerId)
            && map.Units.TryGetValue(s.LeaderId, out var leader)
            && UnitCategory.IsSummonImpl(book.CategoryOf(leader.TypeId))
            && book.LifeTimeOf(leader.TypeId) is > 0 and var life && map.Turn - leader.Creation >= life)
            .Select(s => s.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Only stacks whose leader has a positive lifetime expire. With Creation 10 and lifetime
        // 3, the stack goes on turn 13.
        if (gone.Count == 0) return map;
        // Each expired stack is removed along with its units.
        var dead = gone.SelectMany(id => map.Stacks[id].UnitIds.Prepend(id)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var plan = map.Plan.ToDictionary(p => p.Key, p => p.Value);
        foreach (var ((x, y), ids) in map.Plan)
            if (ids.Any(gone.Contains)) plan[(x, y)] = [.. ids.Where(i => !dead.Contains(i))];
        var stacks = map.Stacks.Where(p => !dead.Contains(p.Key))
                               .ToDictionary(StringComparer.OrdinalIgnoreCase);
        var units = map.Units.Where(p => !dead.Contains(p.Key))
                             .ToDictionary(StringComparer.OrdinalIgnoreCase);
        // Sites that held an expired stack keep their place but lose the link.
        var sites = map.Sites.Select(f => gone.Contains(f.StackId) ? f with { StackId = "" } : f).ToList();
        // Each removal is logged with the stack's TemplateId and an empty second field. It is
        // appended to the existing Destroyed list.
        var destroyed = gone.Select(id => new DestroyedStack(id, "", map.Stacks[id].TemplateId)).ToList();
        map = With(map, stacks: stacks, units: units, plan: plan, sites: sites);
        return WithDestroyed(map, [.. map.Destroyed, .. destroyed]);
    }


    /// <summary>Клетка под призыв: до трёх колец вокруг точки, каждое обходится с конца;
    /// годится первая проходимая и не занятая клетка.</summary>
    public (int x, int y)? SummonCell(int x, int y, string unitType = "")
    {
        // The radius grows by the attempt index, so it takes the values 0, 1, 3, 6 and so on.
        // Rings in between those values are not searched.
        var radius = 0;
        for (var attempt = 0; attempt < SummonPasses; attempt++)
        {
            radius += attempt;
            var ring = new List<(int, int)>();
            for (var cx = x - radius; cx <= x + radius; cx++)
            for (var cy = y - radius; cy <= y + radius; cy++)
                if (Math.Max(Math.Abs(cx - x), Math.Abs(cy - y)) == radius) ring.Add((cx, cy));
            // The ring is built column by column. Moving its last cell to the front makes the
            // backward scan try that corner last. For example, at radius 1 around (5,5) the scan
            // runs (6,5), (6,4), (5,6), (5,4), (4,6), (4,5), (4,4), (6,6).
            if (ring.Count > 1) { ring.Insert(0, ring[^1]); ring.RemoveAt(ring.Count - 1); }
            for (var i = ring.Count - 1; i >= 0; i--)
                if (Placeable(ring[i].Item1, ring[i].Item2, unitType)) return ring[i];
        }
        return null;
    }

    /// <summary>
    /// A cell qualifies when its movement cost is nonzero and water-only types land on water. It
    /// must also hold no id of six or more characters tagged "BG" or "KC" at positions 4–5,
    /// compared without regard to case. "KC" is the tag Summon gives stack ids.
    /// </summary>
    private bool Placeable(int x, int y, string unitType = "")
        => Movement.Cost(Map, x, y, SummonPlacing, MovementRules.Vanilla) != 0
           && (unitType.Length == 0 || !RequireBook().WaterOnlyOf(unitType) || IsWater(x, y))
           && !(Map.Plan.TryGetValue((x, y), out var ids) && ids.Any(id => id.Length >= 6
                && id.Substring(4, 2).ToUpperInvariant() is "BG" or "KC"));
}
