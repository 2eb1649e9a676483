using D2.Rules.Battle;
using D2.Rules.Map;
using D2.Rules.Magic;
using D2.Rules.Units;

namespace D2.Data.Play;

/// <summary>Одна разыгрываемая партия.</summary>
public sealed partial class GameSession
{
    /// <summary>Отдаёт <paramref name="amount"/> золота другому игроку: сумма кратна <c>Diplomacy.GoldPerPoint</c>, дар улучшает отношения рас.</summary>
    public string? GiveGold(string from, string to, long amount, List<string>? report = null)
    {
        var book = RequireBook();
        var map = this.Map;
        if (Same(from, to)) return "дарить себе нельзя";
        if (!map.Players.TryGetValue(from, out var payer) || !map.Players.TryGetValue(to, out var payee)) return "игрока нет";
        // Zero, negative and non-multiple amounts are refused. If GoldPerPoint were 100, a gift of
        // 250 fails and 300 passes.
        if (amount <= 0 || amount % book.Diplomacy.GoldPerPoint != 0) return "сумма не кратна " + book.Diplomacy.GoldPerPoint;
        if (payer.Bank.Gold < amount) return "не хватает золота";
        // This is the last refusal. Every check runs before any balance is touched, so a refused
        // gift changes nothing.
        if (RaceTypeOf(from) is not { } fromRace || RaceTypeOf(to) is not { } toRace) return "не ведёт дипломатию";
        // The copy uses a case-insensitive key comparer so that from and to overwrite their
        // existing entries instead of adding new keys.
        var banks = map.Players.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        banks[from] = payer with { Bank = payer.Bank with { Gold = payer.Bank.Gold - amount } };
        // The payee's gold is capped at 9999 while the payer still loses the full amount, so the
        // excess is lost. For example, 9900 + 300 gives 9999, and 201 disappears.
        banks[to] = payee with { Bank = payee.Bank with { Gold = Math.Min(9999L, payee.Bank.Gold + amount) } };
        var bonus = Diplomacy.Tribute(map.Relations, Diplomacy.PlayerRaces(map, book.Economy), book.Diplomacy, fromRace, toRace, amount);
        // Balances and relations go into a single State replacement, so neither is ever applied
        // without the other.
        State = State with { Looks = Retold(Looks, With(map, null, null, banks, null, null, null, null, null, null, bonus.Relations, null, null, null, null, null, null, null), Looks.Stacks) };
        report?.Add($"{from} дарит {to} {amount} золота");
        ReactToGold(to, from, report);
        Observer?.Happened(new TurnSight(TurnSightKind.GoldGiven, from, 0, 0, to, false));
        return null;
    }

    /// <summary>Разрыв союза; ИИ отвечает сообщением.</summary>
    public string? BreakAllianceBy(string playerId, string targetId, List<string>? report = null)
    {
        if (RaceTypeOf(playerId) is null || RaceTypeOf(targetId) is null) return "не ведёт дипломатию";
        if (!BreakAlliance(playerId, targetId)) return "союза нет";
        report?.Add(playerId + " разрывает союз с " + targetId);
        if (!IsHuman(targetId)) Chat(targetId, playerId, AiMessage.PlayerBreakAlliance, report);
        return null;
    }

    /// <summary>
    /// Союз: человеку — запись предложения для ответа; ИИ отвечает сразу:
    /// <c>true</c> — союз, <c>false</c> — отказ.
    /// <c>null</c> — предложение человеку или у одной из сторон нет расы.
    /// </summary>
    public bool? ProposeAllianceBy(string playerId, string targetId, List<string>? report = null)
    {
        if (RaceTypeOf(playerId) is not { } race || RaceTypeOf(targetId) is not { } targetRace) return null;
        report?.Add(playerId + " предлагает союз " + targetId);
        if (IsHuman(targetId))
        {
            // Each proposal to a human appends another offer. Repeated proposals are not merged.
            State = State with { Offers = [.. State.Offers, new AllianceOffer(playerId, targetId, this.Map.Turn, null, false)] };
            return null;
        }
        var status = Diplomacy.Current(this.Map.Relations, race, targetRace);
        bool accepted = AiDiplomacy.AnswerAlliance(Rng, status, AiDiplomacy.PlainLandShare(this.Map, race));
        SettleAlliance(playerId, targetId, accepted, report);
        return accepted;
    }

    /// <summary>Юнит занимает обе клетки своей пары в отряде (большой юнит).</summary>
    private static bool Big(UnitCells cells, string id)
    {
        int at = cells.PositionOf(id);
        // A missing unit gives -1, which yields false. A unit is big when it also fills the paired
        // cell.
        return at >= 0 && string.Equals(cells.Cells[GroupArrange.Pair(at)], id, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Захват поселения: раса прежнего владельца (кроме нейтралов) попадает в список побеждённых,
    /// приказы идти к поселению сбрасываются, земля вокруг перекрашивается.
    /// Второе поле — раса нового владельца здесь ещё не побеждалась.
    /// </summary>
    private (MapState Map, bool Unlockable) VillageCaptured(MapState map, MapSite before, MapSite captured)
    {
        var defeated = (captured.PreviousOwners ?? []).ToList();
        // The previous owner's race is added only if there was an owner, it is not neutral, it has
        // a race and it is not already listed, so the list holds no duplicates.
        if (before.Owner.Length > 0 && !IsNeutralIn(map, before.Owner) && RaceTypeOf(map, before.Owner) is { } was && !defeated.Contains(was))
            defeated.Add(was);
        // An empty list is stored as null.
        var site = captured with { PreviousOwners = defeated.Count > 0 ? defeated : null };
        map = With(map, null, null, null, null, null, null, null, [.. map.Sites.Select(s => Same(s.Id, site.Id) ? site : s)], null, null, null, null, null, null, null, null, null);
        // SecureCity orders are dropped only when the site had a subrace before capture.
        if (before.Subrace.Length > 0) map = DropOrders(map, StackOrder.SecureCity, site.Id, site.Subrace);
        // An owner without a race also counts as unlockable.
        bool unlockable = RaceTypeOf(map, site.Owner) is not { } race || !defeated.Contains(race);
        return (CaptureLand(map, site), unlockable);
    }

    /// <summary>
    /// Перекраска земли вокруг захваченного поселения в цвет расы нового владельца:
    /// участок — по чертежу здания (или его центр), размер — по уровню поселения.
    /// </summary>
    private MapState CaptureLand(MapState map, MapSite site)
    {
        var book = RequireBook();
        if (!(map.Players.TryGetValue(site.Owner, out var player)
            && book.Economy.Races.TryGetValue(player.RaceId, out var race) && race.Playable)) return map;
        int terrain = Economy.TerrainOfRace(race.RaceType);
        var raceLand = new HashSet<(int X, int Y)>();
        for (int x = 0; x < map.Size; x++)
            for (int y = 0; y < map.Size; y++) if (map.Tiles[x, y].Terrain == terrain) raceLand.Add((x, y));
        var fort = LandModel.FortCentre(site.X, site.Y);
        var plan = LandModel.PlanCells(map, site.Id);
        var acquired = LandModel.AcquisitionLand(map, raceLand,
            new LandSource(site.Id, fort, book.Land.Village(site.Size ?? 1), plan.Count > 0 ? plan : [fort]),
            book.Land, LandModel.BlockedCells(map, map.Sites, book.MountainLandmarks));
        // If nothing is acquired, the same map instance is returned.
        return acquired.Count == 0 ? map : Recolor(map, acquired.ToHashSet(), terrain);
    }

    /// <summary>
    /// Стек сменил владельца: приказы охранять его сбрасываются у стеков (шаблоны не трогаются).
    /// </summary>
    private MapState StackOwnerChanged(MapState map, string stackId)
        => map.Stacks.TryGetValue(stackId, out var captured)
            ? DropOrders(map, StackOrder.DefendStack, captured.Id, captured.Subrace, false)
            : map;

    /// <summary>
    /// Сброс приказа цели: стек или поселение <paramref name="targetId"/> больше не тот (поселение взято, стек сменил владельца).
    /// Шаблоны событий — только по запросу.
    /// </summary>
    private MapState DropOrders(MapState map, StackOrder order, string targetId, string subrace, bool templates = true)
    {
        // An empty subrace matches stacks of any subrace.
        var ordered = map.Stacks.Values.Where(s => s.Order == (int)order
            && string.Equals(s.OrderTarget, targetId, StringComparison.OrdinalIgnoreCase)
            && (subrace.Length == 0 || string.Equals(s.Subrace, subrace, StringComparison.OrdinalIgnoreCase))).ToList();
        if (ordered.Count > 0)
        {
            var stacks = map.Stacks.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
            // The order falls back to the owner's default order, and the target is cleared.
            foreach (var s in ordered) stacks[s.Id] = s with { Order = StackOrderOf(s.Owner), OrderTarget = "" };
            map = With(map, stacks, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null);
        }
        // Event templates are left unchanged unless templates is true.
        if (!templates) return map;
        var events = State.Events;
        var templated = events.Templates.Values.Where(t => t.Order == (int)order
            && string.Equals(t.OrderTarget, targetId, StringComparison.OrdinalIgnoreCase)
            && (subrace.Length == 0 || string.Equals(t.Subrace, subrace, StringComparison.OrdinalIgnoreCase))).ToList();
        if (templated.Count == 0) return map;
        // Templates are copied and then swapped into State, so the old Events object is never
        // changed in place.
        var templates2 = events.Templates.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        foreach (var t in templated) templates2[t.Id] = t with { Order = StackOrderOf(t.Owner), OrderTarget = "" };
        State = State with { Events = events with { Templates = templates2 } };
        return map;
    }

    private int? RaceTypeOf(MapState map, string playerId)
        => Book is { } book && map.Players.TryGetValue(playerId, out var player)
            && book.Economy.Races.TryGetValue(player.RaceId, out var race) ? race.RaceType : null;

    private bool IsNeutralIn(MapState map, string playerId)
        => RaceTypeOf(map, playerId) == NeutralRaceType;

    /// <summary>The order a stack or template falls back to once its target is gone: a neutral
    /// owner's stands, anyone else's moves normally.</summary>
    private int StackOrderOf(string ownerId) => IsNeutral(ownerId) ? (int)StackOrder.Stand : (int)StackOrder.Normal;

    // ---------------------------------------------------------------- заклинания

    /// <summary>
    /// Причина, по которой заклинание нельзя бросить на клетку; <c>null</c> — можно.
    /// </summary>
    public string? SpellRefusal(string playerId, string spellId, int x, int y, bool useSpellBank)
    {
        var book = RequireBook();
        // A neutral owner is never refused, even for an unknown spell id, because this return
        // comes before every other check.
        if (AiTactics.NeutralOwner(this, playerId)) return null;
        if (!book.Spells.TryGetValue(spellId, out var spell)) return "нет такого заклинания";
        // The indexer throws if playerId is not a player. Only the neutral check runs before it.
        var player = this.Map.Players[playerId];
        if (spell.Area != WholeMap)
        {
            if (!this.Map.Contains(x, y)) return "клетка вне карты";
            // A player with no fog grid sees every cell as unfogged.
            bool fogged = this.Map.Fog.TryGetValue(player.FogId, out var fog) && fog[x, y];
            // Unfog needs a fogged cell. Every other category needs a visible one.
            if (spell.Category == SpellCategory.Unfog ? !fogged : fogged)
                return spell.Category == SpellCategory.Unfog ? "клетка не под туманом" : "клетка под туманом";
        }
        if (!player.KnownSpells.Contains(spellId, StringComparer.OrdinalIgnoreCase)) return "не изучено";
        // Лорд категории 0 бросает заклинание дважды за ход, прочие — раз.
        int used = this.Map.SpellCasts.Count(c => Same(c.PlayerId, playerId) && Same(c.Origin, spellId)
            && SpellCast.Live(c.TurnStop, this.Map.Turn, true));
        if (used >= (book.LordCategory(player.LordId) == 0 ? CastsPerDayMage : CastsPerDay)) return "уже брошено сегодня";
        if (!SpellCast.CanPay(player.Bank, player.SpellBank, spell, useSpellBank)) return ItemCastNoMana;
        return TargetRefusal(playerId, spell, x, y);
    }

    /// <summary>
    /// Отказ по цели заклинания: крепость под площадью, место призыва, земля, жезл или отряды на клетке.
    /// </summary>
    private string? TargetRefusal(string playerId, Spell spell, int x, int y)
    {
        bool area = spell.Area > 1 && spell.Area != WholeMap;
        string? error = null;
        // A fortress or tower under an area spell blocks every category except Fog, Unfog and
        // ChangeTerrain. When this error is set, the category switch is skipped.
        if (area && spell.Category is not (SpellCategory.Fog or SpellCategory.Unfog or SpellCategory.ChangeTerrain)
            && this.Map.Sites.Any(f => f.Kind is SiteKind.Capital or SiteKind.Village && Covers(f, x, y)))
            error = "в центре площади крепость";
        else switch (spell.Category)
        {
            case SpellCategory.Fog or SpellCategory.Unfog:
                break;
            case SpellCategory.Summon:
                if (!Placeable(x, y, spell.SummonUnitId)) error = "сюда нельзя призвать";
                break;
            case SpellCategory.ChangeTerrain:
                if (TerrainCells(spell, x, y).Count == 0) error = "земля здесь не меняется";
                break;
            case SpellCategory.RemoveRod:
                if (RodAt(x, y) is { } rod) error = Rods.SpellRefusal(rod, playerId);
                else error = "нет жезла";
                break;
            case SpellCategory.Invisibility:
                // Бросается только на свой отряд.
                if (StackAt(x, y) is { } target && Same(target.Owner, playerId)) return null;
                else error = "нет цели";
                break;
            default:
                // Categories that do not act on stacks pass with no target check.
                if (!OnStack(spell.Category)) break;
                // The first stack with no refusal accepts the cast. Otherwise the first refusal
                // found is reported, or "нет цели" if the cell has no targets.
                foreach (var (stack, _) in Targets(playerId, spell, x, y, true))
                {
                    var refusal = StackRefusal(playerId, spell, stack);
                    if (refusal is null) return null;
                    error ??= refusal;
                }
                error ??= "нет цели";
                break;
        }
        return error;
    }

    private string? StackRefusal(string playerId, Spell spell, MapStack stack)
    {
        // Whole-map spells skip every stack check.
        if (spell.Area == WholeMap) return null;
        bool own = Same(stack.Owner, playerId);
        // An invisible enemy stack gives the same message as an empty cell.
        if (Invisible(stack.Id)) return own ? "свой невидимый отряд" : "нет цели";
        bool ally = !own && AiTactics.Allied(this, playerId, stack.Owner);
        if (spell.Category is SpellCategory.Attack or SpellCategory.Lower)
        {
            if (own) return "свой отряд";
            if (ally) return "союзник";
        }
        else if (!own && !(spell.Category == SpellCategory.Boost && ally)) return "чужой отряд";
        if (stack.Inside.Length > 0) return "отряд в крепости";
        // Unit ids missing from the map and dead units are ignored. If none remain, All is true
        // and Sum is 0, so an Attack spell reports "все иммунны" and healing reports "лечить
        // некого".
        var units = stack.UnitIds.Select(id => this.Map.Units.GetValueOrDefault(id))
            .OfType<MapUnit>().Where(u => u.Hp > 0).ToList();
        // Arm order matters: a Lower already cast on the leader reports "уже наложено" before
        // the armour check runs.
        return spell.Category switch
        {
            SpellCategory.Attack when units.All(u => Immune(u, spell.DamageSource)) => "все иммунны",
            SpellCategory.Heal when units.Sum(u => HpMax(u) - u.Hp) <= 0 => "лечить некого",
            SpellCategory.RestoreMove when stack.Move >= DayAllowance(stack) => "запас хода полон",
            SpellCategory.Attack when IsIllusion(stack.LeaderId) => "лидер — иллюзия",
            SpellCategory.Boost or SpellCategory.Lower
                when CastOnLeader(stack.LeaderId, spell) => "уже наложено",
            SpellCategory.Lower
                when LowersArmor(spell) && ArmorOf(stack) == 0 => "брони нет",
            _ => null,
        };
    }

    /// <summary>Накладывалось ли уже это заклинание на лидера стека.</summary>
    private bool CastOnLeader(string leaderId, Spell spell)
        => spell.ModifierId.Length > 0 && this.Map.SpellEffects.Any(e =>
            Same(e.UnitId, leaderId) && Same(e.OriginId, spell.Id) && Same(e.ModifierId, spell.ModifierId));

    /// <summary>
    /// A spell with no modifier, or rules with no modifier table, never counts as lowering armour.
    /// </summary>
    private bool LowersArmor(Spell spell)
        => spell.ModifierId.Length > 0
           && (RequireBook().Rules.Modifiers?.GetValueOrDefault(spell.ModifierId)?.Elements
                   .Any(e => e.Type == ModifierElementType.Armor) ?? false);

    private int ArmorOf(MapStack stack)
    {
        var rules = RequireBook().Rules;
        int sum = 0;
        foreach (var id in stack.UnitIds)
        {
            // Ids that are not in the map's units are skipped.
            if (!this.Map.Units.TryGetValue(id, out var mu)) continue;
            var bu = MapBattle.Unit(mu, 0, rules, false);
            sum += EffectiveStats.Of(bu.Type, bu.Modifiers, 0, 0, 0, 0).Armor;
        }
        return sum;
    }

    public string? CastSpell(string playerId, string spellId, int x, int y, bool useSpellBank, string? summonTarget = null)
        => Cast(playerId, spellId, x, y, useSpellBank, summonTarget, false).Item1;

    /// <summary>
    /// Бросок заклинания вместе с его командами: ошибка и записанные команды.
    /// </summary>
    public (string? Error, string? Commands) CastCommand(string playerId,
        string spellId, int x, int y, bool useSpellBank)
        => Cast(playerId, spellId, x, y, useSpellBank, null, true);
}
