using D2.Data.Map;
using D2.Rules.Battle;
using D2.Rules.Magic;
using D2.Rules.Map;
using D2.Rules.Rng;

namespace D2.Data.Play;

public sealed partial class GameSession
{
    /// <summary>An attack on the target changes the relations between the attacker's race and
    /// the defender's.</summary>
    private void AttackRelations(string attackerOwner, string targetId)
    {
        // The defender is a stack's owner, then a city's or node's owner; otherwise there is no
        // owner and the target counts as a plain stack.
        var defender = Map.Stacks.TryGetValue(targetId, out var foe)
            ? (foe.Owner, BattleTarget.Stack)
            : Map.Sites.FirstOrDefault(s => s.Id.Equals(targetId, StringComparison.OrdinalIgnoreCase)) is { Kind: SiteKind.Capital or SiteKind.Village } site
            ? (site.Owner, BattleTarget.Fortification)
            : ("", BattleTarget.Stack);
        // An unknown or unplayable race on either side leaves relations untouched.
        if (RaceTypeOf(defender.Item1) is not int defenderRace) return;
        if (!Map.Players.TryGetValue(attackerOwner, out var attacker) || !Book.Economy.Races.TryGetValue(attacker.RaceId, out var attackerRace)) return;
        var change = Diplomacy.Attack(Map.Relations, Diplomacy.PlayerRaces(Map, Book.Economy), Book.Diplomacy, attackerRace.RaceType, defenderRace, defender.Item2, true);
        // Only the relations are replaced, and the stack looks carry over unchanged.
        State = State with { Looks = Retold(Looks, With(Map, default, default, default, default, default, default, default, default, default, change.Relations), Looks.Stacks) };
    }

    /// <summary>An AI's chatter in the log, and in the transcript of a game with
    /// humans watching rather than sighted — the human the talk is for, the
    /// engine's readout itself.</summary>
    private void Chat(string from, string to, AiMessage category, List<string>? report)
    {
        var cues = Book.AiMessages(Map.Players[from].RaceId, category);
        var cue = AiDiplomacy.Chat(Rng, cues.Count);
        if (cues.Count == 0) return;
        report?.Add($"{from} → {to}: {cues[cue]}");
        if (IsHuman(to)) Observer?.Happened(new TurnSight(TurnSightKind.AiChat, to, -1, -1, from, false) { Text = cues[cue] });
    }

    private bool IsHuman(string playerId) => State.Info.Humans.Contains(playerId, StringComparer.OrdinalIgnoreCase);

    /// <summary>The player's race's type for the relations matrix, or none when
    /// the race is unknown or not a playable one.</summary>
    private int? RaceTypeOf(string playerId)
        => !Map.Players.TryGetValue(playerId, out var p) || !Book.Economy.Races.TryGetValue(p.RaceId, out var race) || !race.Playable ? null : race.RaceType;

    /// <summary>Whether a stack's step onto the cell is refused because what
    /// stands there belongs to an ally of its owner: the first visible stack
    /// outside a site names the owner, else the first city or node, else a rod.</summary>
    public bool AllyRefuses(MapStack stack, (int X, int Y) aim)
    {
        ArgumentNullException.ThrowIfNull(stack);
        // With no book, or nothing planned on the cell, nothing refuses the step.
        if (Book == null || !Map.Plan.TryGetValue(aim, out var ids)) return false;
        string? owner = null;
        foreach (var id in ids)
        {
            if (Map.Stacks.TryGetValue(id, out var there))
            {
                // Stacks inside a site or unseen are skipped without ending the loop, so a site or
                // rod on the cell can still name the owner.
                if (there.Inside.Length > 0 || Invisible(there.Id)) continue;
                // A qualifying stack overwrites any owner taken from a site or rod earlier in the
                // list and ends the search.
                owner = there.Owner;
                break;
            }
            // With ??=, the first city, node or rod keeps the owner unless a visible stack outside
            // a site comes later.
            if (Map.Sites.FirstOrDefault(s => s.Id.Equals(id, StringComparison.OrdinalIgnoreCase)) is { Kind: SiteKind.Capital or SiteKind.Village } site) owner ??= site.Owner;
            else if (Map.Rods.TryGetValue(id, out var rod)) owner ??= rod.Owner;
        }
        // A stack is never refused by its own owner's holdings; owners compare without case.
        return owner is not null && !owner.Equals(stack.Owner, StringComparison.OrdinalIgnoreCase) && AiTactics.Allied(this, stack.Owner, owner);
    }

    private static int FortCount(MapState map, string playerId) => map.Sites.Count(s => s.Kind is SiteKind.Capital or SiteKind.Village && s.Owner.Equals(playerId, StringComparison.OrdinalIgnoreCase));

    /// <summary>An event's stack raised from its template at the event's zone:
    /// the leader and its troops seated, the owner's fog lifted around the
    /// zone, and the stack placed on a free cell with the template's order
    /// where the stack may carry it out. A missing template or zone passes
    /// quietly; an unknown leader type fails.</summary>
    private bool CreateStack(CreateStackEffect c)
    {
        var book = RequireBook();
        if (!State.Events.Templates.TryGetValue(c.TemplateId, out var template)) return true;
        var zone = State.Events.Zones.GetValueOrDefault(c.LocationId);
        if (zone is null) return true;
        if (!book.Rules.Units.TryGetValue(template.LeaderType, out var leader)) return false;
        // Neutral owners get no fog lifted, and an unlisted leader type scouts with the default
        // radius.
        if (!IsNeutral(template.Owner) && Map.Players.TryGetValue(template.Owner, out var owner) && Map.Fog.TryGetValue(owner.FogId, out var view))
            Fog.Reveal(view, zone.X, zone.Y, book.ScoutByType.GetValueOrDefault(template.LeaderType), FogShape.Diamond);
        // The fog has already been lifted by this point, so the reveal stays even when no free
        // cell is found and no stack is placed.
        if (SummonCell(zone.X, zone.Y, "") is not var (sx, sy)) return true;
        var map = Map;
        var units = map.Units.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        // New ids borrow the first stack id, else the first unit id, as their prefix.
        var prefix = map.Stacks.Keys.FirstOrDefault() ?? map.Units.Keys.FirstOrDefault() ?? "S000";
        // idNext is threaded through every NewId call, the units' calls included, and is written
        // back to the map only in the final With.
        var idNext = map.IdNext;
        var stackId = NewId(ref idNext, map.Stacks.Keys, prefix, "KC");
        var leaderUnit = UnitOf(template.LeaderType, template.LeaderLevel);
        var content = new List<string> { leaderUnit.Id };
        // There are six cells, -1 means empty, and every other value indexes content, with 0 being
        // the leader.
        var slots = new[] { -1, -1, -1, -1, -1, -1 };
        var first = Enumerable.Range(0, 6).FirstOrDefault(Free, -1);
        // If no cell qualifies, the leader falls back to cell 2.
        if (first < 0) first = 2;
        Seat(first, 0, !leader.SizeSmall);
        for (var cell = 0; cell < 6 && cell < template.Slots.Count; cell++)
        {
            if (template.Slots[cell] < 0 || slots[cell] >= 0 || !Free(cell)) continue;
            var marker = template.Units[template.Slots[cell]];
            if (!book.Rules.Units.TryGetValue(marker.TypeId, out var type)) continue;
            var wide = !type.SizeSmall;
            // A wide unit may only start on an even cell, and the next cell must be empty; because
            // the cell is even and below 6, cell + 1 stays in range.
            if (wide && (cell % 2 != 0 || slots[cell + 1] >= 0)) continue;
            content.Add(UnitOf(marker.TypeId, marker.Level).Id); Seat(cell, content.Count - 1, wide);
        }
        foreach (var modifier in template.Modifiers)
        {
            int i = modifier.Cell;
            // Modifiers aimed at a cell outside 0..5 or at an empty cell are dropped.
            if (i >= 0 && i < 6 && slots[modifier.Cell] >= 0 && units.TryGetValue(content[slots[modifier.Cell]], out var unit))
                units[unit.Id] = unit with { Modifiers = [.. unit.Modifiers, modifier.ModifierId.ToUpperInvariant()] };
        }
        // This runs after the modifiers are added, so HpMax sees them and every new unit starts at
        // full health.
        foreach (var id in content) units[id] = units[id] with { Hp = HpMax(units[id]) };
        var stack = new MapStack
        {
            Id = stackId, Owner = template.Owner, Subrace = template.Subrace, LeaderId = leaderUnit.Id,
            LeaderAlive = true, X = sx, Y = sy, Inside = "", UnitIds = content, Slots = slots,
            Order = IsNeutral(template.Owner) ? 2 : 1, AiOrder = 1,
            AiPriority = template.AiPriority is >= 0 and < 7 ? template.AiPriority : 3,
            TemplateId = template.Id.ToUpperInvariant(),
        };
        // The allowance is computed against a map that already holds the new units, so the leader
        // and its modifiers count.
        stack = stack with { Move = Allowance(With(map, null, units), stack) };
        var ordered = template.OrderTarget.Equals(NoPlayer, StringComparison.OrdinalIgnoreCase) ? "" : template.OrderTarget;
        stack = OrderAllowed(stack, (StackOrder)template.Order, ordered, map)
            ? stack with { Order = template.Order, OrderTarget = ordered }
            : stack with { Order = template.Order == (int)StackOrder.AttackStack ? (int)StackOrder.Bezerk : IsNeutral(template.Owner) ? (int)StackOrder.Roam : (int)StackOrder.Normal, OrderTarget = "" };
        var stacks = map.Stacks.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        stacks[stackId] = stack;
        var plan = map.Plan.ToDictionary(p => p.Key, p => p.Value);
        // The new stack is appended after the ids already on the cell.
        plan[(sx, sy)] = [.. plan.GetValueOrDefault((sx, sy)) ?? [], stackId];
        var look = new StackLook(stackId, sx, sy, template.Owner, template.Subrace, leader.Id.ToUpperInvariant(), true, true,
            template.UseFacing ? template.Facing : 0, "", false, template.Name.Trim());
        State = State with { Looks = Retold(Looks, With(map, stacks, units, null, plan, null, default, null, null, null, null, null, null, null, null, null, null, idNext), Looks.Stacks.Append(look).ToArray()) };
        Observer?.Happened(new TurnSight(TurnSightKind.Created, template.Owner, sx, sy, stackId, false));
        _triggered.Add(stackId);
        return true;

        bool Free(int cell) => slots.Count(s => s >= 0) < MarchingOrder.Cells &&
            template.Slots[cell] >= 0 && book.Rules.Units.TryGetValue(template.Units[template.Slots[cell]].TypeId, out var marker)
            && MarchingOrder.SizeOk(slots, cell, !marker.SizeSmall);
        // A wide unit fills its cell and the next with the same index into content; at cell 5 it
        // fills only cell 5.
        void Seat(int cell, int pick, bool wide) { slots[cell] = pick; if (wide && cell + 1 < slots.Length) slots[cell + 1] = pick; }
        MapUnit UnitOf(string type, int level)
        {
            var unitId = NewId(ref idNext, units.Keys, prefix, "KW");
            // Hit points are set once the stack's modifiers are known.
            var made = new MapUnit { Id = unitId, TypeId = type.ToUpperInvariant(), Level = level };
            units[unitId] = made;
            return made;
        }
    }

    private bool NeutralSubrace(MapStack stack) => Map.Subraces.TryGetValue(stack.Subrace, out var kind) && kind == NeutralSubraceCategory;
    private bool OrderAllowed(MapStack stack, StackOrder order, string target, MapState map)
    {
        // An id of six or more characters is typed by its fifth and sixth characters, so
        // "S000KC0012" reads as "KC"; shorter ids read as none.
        var tag = target.Length >= 6 ? target.Substring(4, 2).ToUpperInvariant() : "";
        var mark = map.Stacks.GetValueOrDefault(target);
        var neutral = NeutralSubrace(stack);
        return order switch
        {
            StackOrder.Roam => !IsNeutral(stack.Owner) && target.Length == 0,
            StackOrder.AttackStack => tag == "KC" && !Same(target, stack.Id) && mark is not null && (neutral || !Same(mark.Subrace, stack.Subrace)),
            StackOrder.DefendStack => !neutral && tag == "KC" && !Same(target, stack.Id) && mark is not null && Same(mark.Subrace, stack.Subrace),
            StackOrder.SecureCity => !neutral && tag == "FT",
            StackOrder.MoveToLocation or StackOrder.DefendLocation => tag == "LO",
            StackOrder.Assist => target.Length == 0 || mark is not null && Same(mark.Subrace, stack.Subrace) && mark.Order == 1 && mark.AiOrder == 1,
            StackOrder.Bezerk => target.Length == 0 || tag == "FT",
            _ => target.Length == 0,
        };
    }

    /// <summary>An event's spell cast at a zone. Summons, reveals, fog and
    /// whole-map spells name a caster: the player ruling the card, else the
    /// triggerer. A spell that finds no mark passes quietly.</summary>
    private bool CastByEvent(string spellId, string playerId, int x, int y, MapStack? triggerer, bool onTriggerer)
    {
        var book = RequireBook();
        if (!book.Spells.TryGetValue(spellId, out var spell)) return false;
        // A triggerer spell with no triggerer, or a whole-map spell aimed at the triggerer, passes
        // without effect.
        if (onTriggerer && (triggerer is null || spell.Area == WholeMap)) return true;
        var caster = "";
        if (spell.Category is SpellCategory.Summon or SpellCategory.Fog or SpellCategory.Unfog || spell.Area == WholeMap)
        {
            var owned = playerId.Length > 0 && !playerId.Equals(NoPlayer, StringComparison.OrdinalIgnoreCase);
            caster = owned ? playerId : onTriggerer ? triggerer!.Owner : "";
            // An unowned card set off by a neutral stack passes without casting.
            if (!owned && onTriggerer && IsNeutral(caster)) return true;
        }
        switch (spell.Category)
        {
        case SpellCategory.Summon:
            if (caster.Length == 0 || SummonCell(x, y, spell.SummonUnitId) is not { } cell) return true;
            Summon(caster, spell.SummonUnitId, cell);
            return true;
        // Guarded cases run before their plain twins, so a non-whole-map spell whose range holds
        // no acceptable stack passes without effect; All over an empty range is true, so an empty
        // range passes too.
        case SpellCategory.Attack or SpellCategory.Heal when spell.Area != WholeMap && TargetsOf(spell, x, y).All(s => !EventTargetOk(spell, s, caster)):
            return true;
        case SpellCategory.Attack or SpellCategory.Heal:
            Strike(caster, spell, x, y);
            return true;
        // Attack and Heal get no caster unless they cover the whole map, so EventTargetOk then
        // skips its side test and judges each stack by its units alone.
        case SpellCategory.Lower or SpellCategory.Boost
            or SpellCategory.RestoreMove or SpellCategory.Invisibility
            when spell.Area != WholeMap && TargetsOf(spell, x, y).All(s => !EventTargetOk(spell, s, caster)):
            return true;
        case SpellCategory.RestoreMove:
            RestoreMoveSpell(caster, spell, x, y);
            return true;
        case SpellCategory.Invisibility:
            HideSpell(caster, spell, x, y);
            return true;
        case SpellCategory.Lower or SpellCategory.Boost:
            ModifySpell(caster, spell, x, y);
            return true;
        // A reveal names the triggerer's own field; with no caster — a card
        // of magic's natural one, at a site no player rules — it has none,
        // the flavour entry spent quietly.
        case SpellCategory.Unfog:
            if (caster.Length > 0) UnfogSpell(caster, spell, x, y);
            return true;
        case SpellCategory.Fog:
            if (caster.Length > 0) FogSpell(caster, spell, x, y);
            return true;
        default:
            return false;
        }
    }

    /// <summary>The stacks a spell's object names, in the player's cast's
    /// order — an event's card is the player's own cast, read again.</summary>
    private IEnumerable<MapStack> TargetsOf(Spell spell, int x, int y) => Targets("", spell, x, y, true).Select(t => t.Item1);

    /// <summary>The test a stack in an event spell's range passes: visible,
    /// not inside a refuge, and on the ground the player sees for what it is —
    /// a hurtful one's to the field's enemies, a healing one anyone's to the
    /// hurt; a player ruling the card names the caster for the side it is on.</summary>
    private bool EventTargetOk(Spell spell, MapStack stack, string caster)
    {
        if (Invisible(stack.Id) || stack.Inside.Length > 0) return false;
        if (caster.Length > 0)
        {
            var own = Same(stack.Owner, caster);
            // Attack and Lower spare the caster's own and allied stacks, while every other
            // category takes only the caster's own stacks.
            if (spell.Category is SpellCategory.Attack or SpellCategory.Lower
                ? own || AiTactics.Allied(this, caster, stack.Owner) : !own) return false;
        }
        // Missing and dead units are left out of the count.
        var fighters = stack.UnitIds.Select(id => Map.Units.GetValueOrDefault(id)).OfType<MapUnit>().Where(u => u.Hp > 0).ToList();
        return spell.Category switch
        {
            SpellCategory.Attack => fighters.Any(u => !Immune(u, spell.DamageSource)),
            SpellCategory.Heal => fighters.Sum(u => HpMax(u) - u.Hp) > 0,
            _ => true,
        };
    }

    private bool RemoveLandmark(RemoveLandmarkEffect r)
    {
        // Removing a landmark that is not present still counts as success.
        if (!Map.Objects.ContainsKey(r.LandmarkId)) return true;
        var objects = Map.Objects.Where(o => !Same(o.Key, r.LandmarkId)).ToDictionary(o => o.Key, o => o.Value, StringComparer.OrdinalIgnoreCase);
        var map = WithObjects(With(Map, null, null, null, PlanWithout(Map, r.LandmarkId)), objects);
        State = State with
        {
            Looks = Retold(Looks, map, Looks.Stacks) with
            {
                Landmarks = [.. Looks.Landmarks.Where(l => !Same(l.Id, r.LandmarkId))],
            },
        };
        return true;
    }
}

/// <summary>The six cells of a stack's marching order.</summary>
internal static class MarchingOrder
{
    public const int Cells = 6;

    /// <summary>The cell is free; a wide unit also needs an even cell with the next one free.</summary>
    public static bool SizeOk(int[] slots, int cell, bool wide) =>
        slots[cell] < 0 && (!wide || cell % 2 == 0 && cell + 1 < slots.Length && slots[cell + 1] < 0);
}
