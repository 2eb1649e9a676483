using D2.Data.Battle;
using D2.Data.Leaders;
using D2.Data.Magic;
using D2.Data.Map;
using D2.Rules.Battle;
using D2.Rules.Map;
using D2.Rules.Magic;
using D2.Rules.Units;

namespace D2.Data.Play;

public sealed partial class GameSession
{
    /// <summary>MMakeSpellEffect: добавляет заклинание в список изученных игроком и сообщает об этом наблюдателю.</summary>
    void GiveSpell(string playerId, string spellId, string eventId)
    {
        // У источника нет spellеффекта в NOSPELLD — MMakeSpellEffect пишет только
        // список learned (SESSION.CPP:10759-10775 — SPELLSL-таблица по типу звена).
        if (!Map.Players.TryGetValue(playerId, out var player)
            || player.KnownSpells.Contains(spellId, StringComparer.OrdinalIgnoreCase)
            || !RequireBook().Spells.ContainsKey(spellId)) return;
        // The copy keeps case-insensitive keys, so the next assignment replaces the player's entry
        // whatever case playerId has.
        var players = Map.Players.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        // Spell ids are stored upper-cased. The case-insensitive Contains check above means a
        // spell already known is never added twice.
        players[playerId] = player with { KnownSpells = [.. player.KnownSpells, spellId.ToUpperInvariant()] };
        State = State with { Looks = Retold(Looks, With(Map, players: players), Looks.Stacks) };
        var castle = Map.Sites.FirstOrDefault(s => s.Kind == SiteKind.Capital && Same(s.Owner, playerId));
        // A player without a castle is reported at 0,0.
        Given(TurnSightKind.SpellsGiven, playerId, castle?.X ?? 0, castle?.Y ?? 0, eventId, [spellId.ToUpperInvariant()]);
    }

    /// <summary>
    /// Only stacks appended after the map's existing Destroyed entries release their helpers, so
    /// destroyed must extend map.Destroyed as a prefix. With 3 old entries and 5 new, only the last
    /// 2 are released. Every other field is copied unchanged.
    /// </summary>
    static MapState WithDestroyed(MapState map, IReadOnlyList<DestroyedStack> destroyed) => new()
    {
        Size = map.Size, Tiles = map.Tiles,
        Stacks = ReleasedHelpers(map.Stacks,
            [.. destroyed.Skip(map.Destroyed.Count).Select(d => d.StackId)]),
        Units = map.Units, Players = map.Players, Objects = map.Objects, Plan = map.Plan,
        Fog = map.Fog, Turn = map.Turn, Rods = map.Rods, Sites = map.Sites, Relations = map.Relations,
        TalismanCharges = map.TalismanCharges, SpellCasts = map.SpellCasts, ItemCasts = map.ItemCasts,
        SpellEffects = map.SpellEffects, ItemTypes = map.ItemTypes, Limits = map.Limits,
        MapSeed = map.MapSeed, Subraces = map.Subraces, Destroyed = destroyed, Tombs = map.Tombs,
        IdNext = map.IdNext,
    };

    /// <summary>Экспорт предлагается победителю в последней главе, если есть хотя бы один кандидат.</summary>
    public bool ExportOffered(string viewer) => Book != null && Won(viewer) is true && LastChapter
        && ExportCandidates(viewer).Count > 0;

    /// <summary>Объявляет победителя, если игра ещё не окончена, и снимает действующие заклинания и применения предметов.</summary>
    public void Win(string playerId)
    {
        ArgumentException.ThrowIfNullOrEmpty(playerId);
        // Only the first call sets the winner. Item and spell casts are cleared on every call,
        // even after the game is over.
        if (!Over) State = State with { Info = State.Info with { Winner = playerId } };      // EVENTS.CPP:2432-2440 Rod_Type(5)
        // MCHARACT.CPP:5926-5929: MPause_Now — остановка заклинаний («последняя бутылка»).
        State = State with { Looks = Retold(Looks, With(Map, itemCasts: [], spellCasts: []), Looks.Stacks) };
    }

    /// <summary>Порт Name_Up_Char Who_Call: startname из startsoun.txt по StartText TextFind без учёта регистра (DATAGAME.CPP:1593-1608).</summary>
    (string Name, string Type, bool Ok) PopupLeader(string stackId)
    {
        var book = Book;
        if (book == null || stackId.Length == 0 || !Map.Stacks.TryGetValue(stackId, out var stack)
            || !Map.Units.TryGetValue(stack.LeaderId, out var unit)) return ("", "", false);
        var own = OwnName(unit.Id, unit.TypeId);
        // The global type is returned even when the leader has no own name; only Ok tells the two
        // cases apart.
        return own is { } n ? (n, GlobalType(book, unit.TypeId), true) : ("", GlobalType(book, unit.TypeId), false);
    }

    /// <summary>Dm.NAMLEAD (DATAGAME.TXT:18537); только leader-категория и витринный отряд владельца.</summary>
    public string OwnName(string unitId, string typeId)
    {
        ArgumentNullException.ThrowIfNull(unitId);
        ArgumentNullException.ThrowIfNull(typeId);
        var book = Book;
        if (book == null || book.CategoryOf(typeId) != UnitCategory.Leader) return null;
        var stack = Map.Stacks.Values.FirstOrDefault(s => s.LeaderId.Equals(unitId, StringComparison.OrdinalIgnoreCase));
        if (stack == null) return null;
        // Returns null only for a non-leader type or a unit leading no stack. A stack with no look
        // or no name gives "".
        return (Looks.Stacks.FirstOrDefault(s => s.Id.Equals(stack.Id, StringComparison.OrdinalIgnoreCase))?.LeaderName ?? "").Trim();
    }

    /// <summary>SPRITE.CPP:4911-4913: IsLastChapter возвращает 1, если !info.ReadScroll() или idx==0.</summary>
    public bool LastChapter => State.Info.Campaign?.LastChapter ?? true;

    /// <summary>Отряды игрока, чей лидер — один из первых четырёх лидеров его расы.</summary>
    public IReadOnlyList<MapStack> ExportCandidates(string playerId)
    {
        var book = RequireBook();
        if (!Map.Players.TryGetValue(playerId, out var player)) return [];
        // Only the first four entries of the race's leader list qualify. A race missing from the
        // book gives no candidates.
        var kinds = book.RaceLeaders.GetValueOrDefault(player.RaceId)?.Take(4)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        return kinds == null ? [] : [.. Map.Stacks.Values.Where(s => s.Owner.Equals(playerId, StringComparison.OrdinalIgnoreCase)
            && Map.Units.TryGetValue(s.LeaderId, out var l) && kinds.Contains(GlobalType(book, l.TypeId)))];
    }

    public string ExportRefusal(MapStack stack)
    {
        ArgumentNullException.ThrowIfNull(stack);
        // §9.12 на витринный отряд; рекрутированный отряд не имеет SpecNew/SaveNew.
        if (stack.CreationLevel != 1) return "X005TA0726";
        var book = RequireBook();
        // Unit.CHL:742: старт разрешён при typ_NoLeader; MLOADLEA принимает только playable-раса (MLOADLEA.CPP:383).
        return Map.Units.TryGetValue(stack.LeaderId, out var leader)
            && book.Extras.Units.TryGetValue(GlobalType(book, leader.TypeId), out var extra)
            && book.Economy.Races.TryGetValue(extra.Race, out var race) && race.Playable ? null : "X005TA0729";
    }

    /// <summary>Корневой stack_vict: Экстрактор Boot-слоя DYNAMIC.CPP:2071-2122 наследует снап через Set_Stack_Vict; переносит один снап на SpecNew/SaveNew старта незахваченного лорда (UNIT.CHL:519,742,1141-1163).</summary>
    public ExportedLeader ExportOf(MapStack stack, Func<string, string> attackName)
    {
        ArgumentNullException.ThrowIfNull(stack);
        ArgumentNullException.ThrowIfNull(attackName);
        var book = RequireBook();
        // This throws if the leader is missing, so callers must first pass ExportRefusal, which
        // refuses that case.
        var leader = Map.Units[stack.LeaderId];
        var grown = book.Grown(leader.TypeId, leader.Level) ?? throw new InvalidDataException($"нет типа {leader.TypeId}");
        var global = GlobalType(book, leader.TypeId);
        var items = WornItems(book, stack);
        // Peestat.Effects(mods, 0, 0, 0, 0) без items: SpecNew/SaveNew пишутся только на старте и переносят сам снап.
        var mods = leader.Modifiers.Select(m => book.Rules.Modifiers?.GetValueOrDefault(m)).OfType<Modifier>().ToList();
        var stats = EffectiveStats.Of(grown.Type, mods);
        // The primary attack must exist in the rules; only the second attack is optional.
        var attack = EffectiveStats.OfAttack(book.Rules.Attacks[grown.Type.AttackId], mods).Attack;
        var second = book.Rules.Attacks.TryGetValue(grown.Type.Attack2Id, out var a2) ? EffectiveStats.OfAttack(a2, mods).Attack : null;
        var cap = Formulas.DamageMax(book.Rules.Constants, global);
        var options = MoveOptionsOf(stack);
        var sources = Immunities(grown.Type.ImmunitiesBySource, stats.Immunities);
        var classes = Immunities(grown.Type.ImmunitiesByClass, stats.ClassImmunities);
        var abilities = LeaderAbilitiesOf(stack);       // cat_Flag-прямые; сводки — ниже
        // LEADNEW.CHL:594-605 + MLOADLEA.CPP:577-587: сводки EquipModifier/SpellModifier интернируются
        // лоадером Win к прямому `local` модификатору; ExDev ему сериализует только `local`. AvInit не
        // вычитает крышу: MLOADLEA шлёт локальные локиды мимо UMack.
        var temporary = book.Spells.Values.Select(s => s.ModifierId).Where(m => m.Length > 0)
            .Concat(items.Select(w => book.Items.GetValueOrDefault(w.ItemType)?.EquipModifierId ?? "")).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A missing owner or race leaves race null, which exports Race as 0.
        book.Economy.Races.TryGetValue(Map.Players.TryGetValue(stack.Owner, out var owner) ? owner.RaceId : "", out var race);
        book.Extras.Units.TryGetValue(global, out var extra);
        return new()
        {
            Name = Looks.Stacks.FirstOrDefault(s => s.Id.Equals(stack.Id, StringComparison.OrdinalIgnoreCase))?.LeaderName ?? "",
            Race = race?.RaceType ?? 0, UnitType = global, Level = leader.Level,
            Leadership = Leadership(stack), Xp = leader.Xp, XpNext = grown.Type.XpNext,
            BattlesWon = stack.BattlesWon, HitPoints = stats.HitPoints, Armor = stats.Armor,
            Attack = new(attack.Id.ToUpperInvariant(), (int)attack.Class, attackName(attack.Id), attack.Power,
                AttackLevel(attack), Damage(attack, cap), attack.Source, attack.Initiative, attack.Reach),
            Attack2 = (second?.Id ?? "").ToUpperInvariant(), Attack2Name = second == null ? "" : attackName(second.Id),
            Attack2Power = second?.Power ?? 0, AttacksTwice = grown.Type.AttackTwice,
            Move = DayAllowance(stack), Scout = ScoutRange(stack),
            Negotiate = extra?.Negotiate ?? 0, TerrainBonus = options.PlainsBonus && options.ForestBonus && options.WaterBonus,
            ImmuneSources = [.. ExportSources.Where(s => sources.GetValueOrDefault(s) == ImmunityLevel.Always)],
            ImmuneClasses = [.. ExportClasses.Select(c => (int)c).Where(c => classes.GetValueOrDefault(c) == ImmunityLevel.Always)],
            WardSources = [.. ExportSources.Where(s => sources.GetValueOrDefault(s) == ImmunityLevel.Once)],
            WardClasses = [.. ExportClasses.Select(c => (int)c).Where(c => classes.GetValueOrDefault(c) == ImmunityLevel.Once)],
            Abilities = [.. ExportAbilities.Where(abilities.Contains)], Modifiers = [.. leader.Modifiers.Where(m => !temporary.Contains(m)).Select(Up)],
            Equipment = items, UpgradeCount = stack.UpgradeCount,
        };
    }

    /// <summary>
    /// Innate grants may be null; chain grants may not. For each category the largest ImmunityLevel
    /// value wins.
    /// </summary>
    static Dictionary<int, ImmunityLevel> Immunities(IReadOnlyList<ImmunityGrant> innate, IReadOnlyList<ImmunityGrant> chain) =>
        (innate ?? []).Concat(chain).GroupBy(g => g.Category).ToDictionary(g => g.Key, g => g.Max(x => x.Level));

    /// <summary>
    /// Only magic and blind attack classes export a level; every other class exports 0.
    /// </summary>
    static int AttackLevel(AttackType a) => a.Class is AttackClass.BoostDamage or AttackClass.LowerDamage or AttackClass.LowerInitiative ? a.Level : 0;            // ZList.H:766-783
    /// <summary>
    /// Damaging classes are capped: QtyDamage 300 with cap 250 exports 250. Heal exports QtyHeal
    /// uncapped, and all other classes export 0.
    /// </summary>
    static int Damage(AttackType a, int cap) => a.Class is AttackClass.Damage or AttackClass.Drain or AttackClass.DrainOverflow ? Math.Min(a.QtyDamage, cap) :            // Attk.QMax
        a.Class == AttackClass.Heal ? a.QtyHeal : 0;                                                                                            // ZList.H:683,691,832

    /// <summary>
    /// The slot is the position in Equipment counted before empty entries are skipped, so ["", "A"]
    /// gives A in slot 1. The item type is the resolved type id, or the raw id when the item is
    /// unknown; the charges are the item's talisman charges, 0 when it has none.
    /// </summary>
    IReadOnlyList<LeaderItem> WornItems(GameBook book, MapStack stack) =>
        [.. stack.Equipment.Select((id, slot) => (id, slot)).Where(x => x.id.Length != 0)
            .Select(x => new LeaderItem(x.slot, Up(ItemOf(x.id)?.Id ?? x.id), Map.TalismanCharges.GetValueOrDefault(x.id)))];

    /// <summary>
    /// The result is always upper-cased and falls back to the raw type id when no global type is
    /// found.
    /// </summary>
    static string GlobalType(GameBook book, string typeId) => Up(book.TryGlobal(typeId, out var global, out _) ? global : typeId);
    static string Up(string id) => id.ToUpperInvariant();

    /// <summary>Отряд в замке игрока с живым лидером: отряд, тип лидера и имя лидера.</summary>
    public (string Stack, string Unit, string Type)? FirstLeader(string playerId)
    {
        var site = Map.Sites.FirstOrDefault(s => s.Kind == SiteKind.Capital && s.Owner.Equals(playerId, StringComparison.OrdinalIgnoreCase));
        // Returns null when the player has no castle, the castle holds no stack, or the leader is
        // dead or missing.
        if (site == null || site.StackId.Length == 0 || !Map.Stacks.TryGetValue(site.StackId, out var stack) || !stack.LeaderAlive
            || !Map.Units.TryGetValue(stack.LeaderId, out var unit)) return null;
        return (stack.Id, unit.TypeId,
            Looks.Stacks.FirstOrDefault(x => x.Id.Equals(stack.Id, StringComparison.OrdinalIgnoreCase))?.LeaderName ?? "");
    }

    /// <summary>Leader_Name: прямой ввод; вне создания границы стека — чужая винка DATAGAME.CPP:3625.</summary>
    public string RenameLeader(string stackId, string name)
    {
        // A null name counts as empty and whitespace-only names are refused. Only the displayed
        // look changes, not the map. Null means success.
        var trimmed = (name ?? "").Trim();
        if (trimmed.Length == 0) return "X005TA0473";
        if (!Map.Stacks.ContainsKey(stackId)) return "X005TA0477";
        State = State with { Looks = Looks with { Stacks = [.. Looks.Stacks.Select(s =>
            s.Id.Equals(stackId, StringComparison.OrdinalIgnoreCase) ? s with { LeaderName = trimmed } : s)] } };
        return null;
    }

    internal void Given(TurnSightKind kind, string playerId, int x, int y, string source, IReadOnlyList<string> ids, bool library = false)
    {
        // Nothing is reported without an observer or a book, or for neutral players.
        if (Observer is not { } observer || Book is null || IsNeutral(playerId)) return;
        observer.Happened(new TurnSight(kind, playerId, x, y, source, false) { Ids = ids, Library = library });
    }

    /// <summary>MMAGIC.CPP:2715-2759: инвентарь отряда-кастера, раунды активы DVL FPROJECT.INI:258.</summary>
    public string ItemCastRefusal(string stackId, string itemId, int x, int y)
    {
        RequireBook();
        var map = Map;
        if (!map.Stacks.TryGetValue(stackId, out var stack)) return "нет отряда " + stackId;
        // The leader must be alive and have the wand and scroll ability.
        if (!map.Units.TryGetValue(stack.LeaderId, out var hero) || hero.Hp <= 0 || !LeaderAbilitiesOf(stack).Contains(WandScrollAbility)) return "герой не применяет посохи и свитки";
        if (!stack.Items.Contains(itemId, StringComparer.OrdinalIgnoreCase)) return "предмета нет в отряде";
        var item = ItemOf(itemId);
        if (item == null || ItemUse.SpellOf(item, Book.Spells) is not { } spell) return "у предмета нет заклинания";
        var player = map.Players[stack.Owner];
        // Wands need mana. A mage lord may have two live casts of the same wand at once;
        // every other lord may have one.
        if (item.Category == ItemCategory.Wand)
        {                                            // NOSPELL.DBF:3171-3175, ...DBF:40363-40377
            if (!ItemUse.CanPay(player.Bank, item)) return ItemCastNoMana;     // NOSPELL.DBF:3195-3200, SESSION.CPP:26502-26505, MOMAGIC.CPP:3772-3775
            var mage = (LordCategory)Book.LordCategory(player.LordId) == LordCategory.Mage;
            var casts = map.ItemCasts.Count(c => Same(c.PlayerId, stack.Owner) && Same(c.Origin, itemId) && SpellCast.Live(c.TurnStop, map.Turn, true));
            if (casts >= (mage ? CastsPerDayMage : CastsPerDay)) return mage ? ItemCastWandUsedTwice : ItemCastWandUsed;  // NOSPELL.DBF:8491-8497,61245-61251, MOMAGIC.CPP:3776-3782
        }
        // Whole-map spells skip all tile checks. Showing spells need a tile still under fog, all
        // others a tile already seen. A player with no fog entry counts every tile as seen.
        if (spell.Area != WholeMap)
        {
            if (!map.Contains(x, y)) return "клетка вне карты";
            var fogged = map.Fog.TryGetValue(player.FogId, out var f) && f[x, y];
            if ((spell.Category == SpellCategory.Unfog ? !fogged : fogged)) return spell.Category == SpellCategory.Unfog ? "клетка не под туманом" : "клетка под туманом";
        }
        return TargetRefusal(stack.Owner, spell, x, y);
    }
}
