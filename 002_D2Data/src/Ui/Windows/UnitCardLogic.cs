/*
 * Builds a read-only card for one unit. Open takes the unit from a detached copy held in _shown,
 * or else from the map by id. It then resolves the grown type and the modifier chain and fills the
 * name, description, stats, immunities and attack lines. It ends with either the leader section or
 * the upgrade hint. OfType and InBattle create that detached copy so the card can show values the
 * map unit does not hold. Any left or right release queues one close request, which the host
 * collects through TakeRequest. UnitCards.For opens the card from a group cell and returns null
 * for an empty cell.
 */
using System.Collections.Concurrent;
using System.Globalization;
using D2.Data.Battle;
using D2.Data.Menu;
using D2.Data.Play;
using D2.Rules.Battle;
using D2.Rules.Map;
using D2.Rules.Units;

namespace D2.Data.Ui.Windows;

/// <summary>
/// Карточка юнита (`menuUnitCard`, DLG_R_C_UNIT).
/// Открывается только для чтения и закрывается любым щелчком.
/// </summary>
public sealed class UnitCardLogic : IWindowLogic
{
    public const string Screen = "DLG_R_C_UNIT";
    /// <summary>
    /// Compared with the raw attack's Reach in AttackInfo: a reach equal to this value selects text
    /// X005TA0201, any other reach selects X005TA0200.
    /// </summary>
    private const int ReachAdjacent = 3;

    private readonly WindowContext _context;
    private readonly UiRequests _requests;
    /// <summary>
    /// Empty when the card was built by OfType. Summary then falls back to TypeId, and Open looks
    /// up no stack.
    /// </summary>
    private string _unitId;
    /// <summary>
    /// When set, it takes precedence over the map lookup in both Open and TypeId, so hp, xp, type
    /// and level come from this copy.
    /// </summary>
    private MapUnit? _shown; // показываемый юнит вне карты или из боя

    // Классы без силы (Formulas.ClassHasPower) не промахиваются: AttackPower даёт им 100.
    private static readonly AttackClass[] AlwaysHit = [.. Enum.GetValues<AttackClass>().Where(c => !Formulas.ClassHasPower(c))];
    // Источники 0–5 — X005TA0145…0150, 6 и 7 — свои тексты (как в BattleScreen.SourceName).
    private static readonly string[] SourceTexts =
        ["X005TA0145", "X005TA0146", "X005TA0147", "X005TA0148", "X005TA0149", "X005TA0150", "X005TA0152", "X005TA0151"];
    // Тексты классов — те, что класс несёт в бою (StrikeNotes.ClassText); класс без текста карточка пропускает.
    private static readonly Dictionary<AttackClass, string> ClassTexts = Enum.GetValues<AttackClass>()
        .Where(c => StrikeNotes.ClassText(c) is not null).ToDictionary(c => c, c => StrikeNotes.ClassText(c)!);

    /// <summary>
    /// With shown null, Open reads the unit from the map by unitId each time it runs.
    /// </summary>
    public UnitCardLogic(WindowContext context, string unitId, MapUnit? shown = null)
    {
        _context = context;
        _unitId = unitId;
        _shown = shown;
        _requests = new UiRequests();
    }

    /// <summary>Просмотр типа юнита: без юнита на карте.</summary>
    public static UnitCardLogic OfType(WindowContext context, string typeId)
    {
        ArgumentNullException.ThrowIfNull(context);
        GameBook book = context.Session.RequireBook();
        // An unknown type id falls back to level 1 instead of failing.
        int level = book.Rules.Units.TryGetValue(typeId, out UnitType? raw) ? raw.Level : 1;
        MapUnit view = new() { Id = "", TypeId = typeId, Level = level };
        // Hp is set to HpMax of the view, so a type card always shows full health.
        return new UnitCardLogic(context, "", view with { Hp = context.Session.HpMax(view) });
    }

    /// <summary>Карточка юнита боя: тип, уровень, здоровье и опыт берутся из боя.</summary>
    public static UnitCardLogic? InBattle(
        WindowContext context, string unitId, string battleTypeId, int battleLevel, int hp, int xp)
    {
        ArgumentNullException.ThrowIfNull(context);
        // No card is built for a battle unit that is missing from the map.
        if (!context.Map.Units.TryGetValue(unitId, out MapUnit? unit)) return null;
        // The battle type replaces the map type only when it differs case-insensitively and exists
        // in the rules. For example, a map unit of type A shown in battle as a known type B is
        // shown as B at battleLevel, while an unknown B keeps A and the map level. Battle hp and
        // xp are used in both cases.
        bool converted = !battleTypeId.Equals(unit.TypeId, StringComparison.OrdinalIgnoreCase)
            && context.Session.RequireBook().Rules.Units.ContainsKey(battleTypeId);
        MapUnit view = unit with { Hp = hp, Xp = xp };
        return new UnitCardLogic(context, unitId, converted
            ? view with { TypeId = battleTypeId, Level = battleLevel }
            : view);
    }

    /// <summary>
    /// Yields an empty string when there is no shown copy and the unit has left the map.
    /// </summary>
    public string TypeId => _shown?.TypeId ?? (_context.Map.Units.TryGetValue(_unitId, out MapUnit? current) ? current.TypeId : "");
    public string UnitId => _unitId;

    public UiRequest? TakeRequest() => _requests.Take();
    public string Summary => "карточка=" + (_unitId.Length > 0 ? _unitId : TypeId);

    public void Open(UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        MapUnit? unit = _shown ?? _context.Map.Units.GetValueOrDefault(_unitId);
        // A missing unit leaves every widget unchanged.
        if (unit is null) return;

        GameBook book = _context.Session.RequireBook();
        // A type that the book cannot grow to this level sets only the icon, name and description,
        // because of the return below.
        UnitType? type = book.Grown(unit.TypeId, unit.Level)?.Type;
        RulesTexts? rules = _context.Rules;

        ui.SetImage("IMG_UNIT_ICON", _context.Faces.Picture(unit.TypeId), UiImageAlign.Center);
        ui.SetText("TXT_UNIT_NAME", UiTemplate.Fill(Text("X005TA0567"), ("NAME", _context.UnitName(unit.TypeId))));
        ui.SetText("TXT_UNIT_INFO", UiTemplate.Fill(Text("X005TA0422"),
            ("DESC", rules?.UnitDescs.TryGetValue(unit.TypeId, out string? desc) == true ? Text(desc) : "")));

        if (type is null) return;

        // Модификаторы юнита из правил.
        List<Modifier> chain = unit.Modifiers
            .Select(m => book.Rules.Modifiers?.GetValueOrDefault(m))
            .OfType<Modifier>().ToList();
        EffectiveStats stats = EffectiveStats.Of(type, chain);

        // HP1 is clamped at 0, so a negative battle hp is shown as 0.
        ui.SetText("TXT_STATS", UiTemplate.Fill(Text("X005TA0423"),
            ("LEVEL", unit.Level),
            ("XP", Experience(unit)),
            ("HP1", Math.Max(0, unit.Hp)), ("HP2", _context.Session.HpMax(unit)),
            ("ARMOR", Armor(unit, type, chain)),
            ("IMMU", Immunities(type, stats, ImmunityLevel.Always)),
            ("WARD", Immunities(type, stats, ImmunityLevel.Once))));

        ui.SetText("TXT_ATTACK_INFO", AttackInfo(type, chain));

        // A stack is found only when this unit is its leader. A type card always passes null.
        MapStack? stack = _unitId.Length == 0 ? null
            : _context.Map.Stacks.Values.FirstOrDefault(s => s.LeaderId.Equals(_unitId, StringComparison.OrdinalIgnoreCase));
        if (type.IsLeader) Leader(ui, stack);
        else NeedUpgrade(ui, unit);
    }

    /// <summary>
    /// Броня: база и значение после модификаторов, оба в пределах 0..90.
    /// Модификаторы укрепления: крепость и город.
    /// </summary>
    private string Armor(MapUnit unit, UnitType grown, IReadOnlyList<Modifier> chain)
    {
        // The base value uses the ungrown rules type, falling back to the grown type when the id
        // is absent.
        GameBook book = _context.Session.RequireBook();
        UnitType baseType = book.Rules.Units.GetValueOrDefault(unit.TypeId) ?? grown;
        // Only modifiers with a 10-character id whose tail from index 6 parses as hex in
        // 0x9000..0x9999 count toward the base. For example, a tail parsing to 0x9A00 is above
        // 0x9999 and is dropped.
        List<Modifier> baseChain = chain.Where(m => m.Id.Length == 10
            && int.TryParse(m.Id[6..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int slot)
            && slot is >= 0x9000 and <= 0x9999).ToList();
        int baseValue = Math.Clamp(EffectiveStats.Of(baseType, baseChain).Armor, 0, 90);
        // The actual value adds the fortification modifiers to the full chain and is computed on
        // the grown type.
        List<Modifier> withFort = [.. chain,
            .. FortModifiers(unit).Select(m => book.Rules.Modifiers?.GetValueOrDefault(m)).OfType<Modifier>()];
        int actual = Math.Clamp(EffectiveStats.Of(grown, withFort).Armor, 0, 90);
        // Example: base 30 and actual 45 give "30" followed by the X005TA0486 text filled with 15
        // and the X005TA0488 suffix.
        return Num(baseValue) + Difference(baseValue, actual);
    }

    private IEnumerable<string> FortModifiers(MapUnit unit)
    {
        MapState map = _context.Map;
        EconomyRules economy = _context.Session.RequireBook().Economy;
        // A unit in a stack standing inside a site uses that site. Otherwise the site is the one
        // listing the unit among its guards.
        string fortId = map.Stacks.Values.FirstOrDefault(s => s.UnitIds.Contains(unit.Id, StringComparer.OrdinalIgnoreCase))?.Inside ?? "";
        MapSite? fort = map.Sites.FirstOrDefault(s => fortId.Length > 0
            ? s.Id.Equals(fortId, StringComparison.OrdinalIgnoreCase)
            : s.Guards.Contains(unit.Id, StringComparer.OrdinalIgnoreCase));
        // Only capitals and villages contribute, and the method is a lazy iterator, so nothing
        // runs until it is enumerated.
        if (fort is not { Kind: SiteKind.Capital or SiteKind.Village }) yield break;
        // An owner that is not a map player falls back to the race whose RaceType is 4, or to an
        // empty race when none matches.
        string race = map.Players.TryGetValue(fort.Owner, out MapPlayer? owner)
            ? owner.RaceId
            : economy.Races.Values.FirstOrDefault(r => r.RaceType == 4)?.Id ?? "";
        if (fort.Kind == SiteKind.Capital)
        {
            if (economy.Races.TryGetValue(race, out RaceInfo? info)) yield return info.ProtectionId;
            yield break;
        }
        // A village matches the city entry with the same race and size, with a missing size
        // treated as 1. Its own ProtectBonus, when non-empty, is added as well.
        CityInfo? city = economy.Cities.FirstOrDefault(c =>
            c.RaceId.Equals(race, StringComparison.OrdinalIgnoreCase) && c.Size == (fort.Size ?? 1));
        if (city is not null) yield return city.ProtectionId;
        if (fort.ProtectBonus.Length > 0) yield return fort.ProtectBonus;
    }

    private string Experience(MapUnit unit)
    {
        int next = _context.Session.RequireBook().XpNextOf(unit.TypeId, unit.Level);
        // A next-level threshold of zero or below is shown as the maximum text instead of "xp /
        // next".
        return next <= 0 ? Text("X005TA0648") // Maximum
            : UiTemplate.Fill(Text("X005TA0649"), ("XP1", unit.Xp), ("XP2", next));
    }

    /// <summary>
    /// Returns an empty string when the values are equal. Otherwise it picks the up or down text,
    /// fills in the absolute gap and appends the suffix text. For example, base 50 and actual 40
    /// give X005TA0487 with 10.
    /// </summary>
    private string Difference(int baseValue, int actual) => actual == baseValue ? ""
        : UiTemplate.Fill(Text(actual > baseValue ? "X005TA0486" : "X005TA0487"), ("NUMBER", Math.Abs(actual - baseValue)))
          + Text("X005TA0488"); // after modifications

    private string Immunities(UnitType type, EffectiveStats stats, ImmunityLevel level)
    {
        // Type immunities and modifier-granted immunities are merged, filtered to one level and
        // deduplicated by category. Sources outside 0..7 are dropped, and sources are listed
        // before classes.
        IEnumerable<string> sources = (type.ImmunitiesBySource ?? []).Concat(stats.Immunities)
            .Where(g => g.Level == level).Select(g => g.Category).Distinct()
            .Where(s => s is >= 0 and < 8).Select(s => Text(SourceTexts[s]));
        IEnumerable<string> classes = (type.ImmunitiesByClass ?? []).Concat(stats.ClassImmunities)
            .Where(g => g.Level == level).Select(g => g.Category).Distinct()
            .Select(c => ClassTexts.TryGetValue((AttackClass)c, out string? text) ? Text(text) : "")
            .Where(t => t.Length > 0);
        List<string> all = [.. sources, .. classes];
        // An empty result shows the X005TA0469 text instead of an empty string.
        return all.Count == 0 ? Text("X005TA0469") : string.Join(", ", all);
    }

    private string AttackInfo(UnitType type, IReadOnlyList<Modifier> chain)
    {
        IReadOnlyDictionary<string, AttackType> attacks = _context.Session.RequireBook().Rules.Attacks;
        // Without a resolvable primary attack, the whole attack block is empty.
        if (!attacks.TryGetValue(type.AttackId, out AttackType? raw)) return "";
        // The modified attack is used only for the accuracy and initiative differences and the
        // alt-attack check. Names, class, source and reach come from the raw attack.
        AttackType attack = EffectiveStats.OfAttack(raw, chain).Attack;
        AttackType? second = type.Attack2Id.Length > 0 && attacks.TryGetValue(type.Attack2Id, out AttackType? secondRaw) ? secondRaw : null;
        // The alt attack is looked up only when the modified attack reports one.
        AttackType? alt = attack.HasAltAttack && attacks.TryGetValue(attack.AltAttackId, out AttackType? altRaw) ? altRaw : null;

        string attackLine = UiTemplate.Fill(Text("X005TA0787"),
            ("TWICE", type.AttackTwice ? UiTemplate.Fill(Text("X005TA0786"), ("BLANK", "")) : ""),
            ("ALTATTACK", alt is null ? "" : UiTemplate.Fill(Text("X005TA0829"), ("ATTACK", AttackName(alt.Id)), ("BLANK", ""))),
            ("ATTACK", AttackName(raw.Id)),
            ("SECOND", second is null ? "" : UiTemplate.Fill(Text("X005TA0785"), ("ATTACK", AttackName(second.Id)))),
            ("HIT", Num(Accuracy(raw)) + "%" + Difference(Accuracy(raw), Accuracy(attack))),
            ("HIT2", second is null ? "" : UiTemplate.Fill(Text("X005TA0881"), ("POWER", $"{Accuracy(second)}%"))));
        // Reach and target texts are chosen by comparing the raw Reach with ReachAdjacent and with
        // AttackReach.All.
        string effectLine = UiTemplate.Fill(Text("X005TA0788"),
            ("EFFECT", Text(Effect(raw.Class))),
            ("DAMAGE", Damage(type, raw, attack, second)),
            ("SOURCE", Source(raw.Source)),
            ("SOURCE2", second is null ? "" : UiTemplate.Fill(Text("X005TA0816"), ("SOURCE", Source(second.Source)))),
            ("INIT", Num(raw.Initiative) + Difference(raw.Initiative, attack.Initiative)),
            ("REACH", Text(raw.Reach == ReachAdjacent ? "X005TA0201" : "X005TA0200")),
            ("TARGETS", Text(raw.Reach == AttackReach.All ? "X005TA0674" : "X005TA0675")));
        return UiTemplate.Fill(Text("X005TA0424"), ("PART1", attackLine), ("PART2", effectLine));
    }

    /// <summary>Попадание: классы без промаха дают 100%, иначе сила, не выше 100 %.</summary>
    private static int Accuracy(AttackType attack) => AlwaysHit.Contains(attack.Class)
        ? 100 : Math.Min(100, attack.Power);

    internal static IReadOnlyCollection<AttackClass> AlwaysHitClasses => AlwaysHit;
    internal static string EffectText(AttackClass c) => Effect(c);
    /// <summary>
    /// Indexes the array directly, so any source outside 0..7 throws instead of returning empty
    /// text as Source does.
    /// </summary>
    internal static string SourceTextOf(int source) => SourceTexts[source];
    internal static string ClassTextOf(AttackClass c) => ClassTexts.TryGetValue(c, out string? text) ? text : "";

    /// <summary>
    /// Any class not listed falls to the X005TA0503 text.
    /// </summary>
    private static string Effect(AttackClass c) => c switch
    {
        AttackClass.Heal or AttackClass.BestowWards => "X005TA0504",
        AttackClass.BoostDamage => "X005TA0534",
        AttackClass.LowerDamage => "X005TA0547",
        AttackClass.LowerInitiative => "X005TA0551",
        _ => "X005TA0503",
    };

    private string Damage(UnitType type, AttackType raw, AttackType attack, AttackType? second)
    {
        RulesConstants constants = _context.Session.RequireBook().Rules.Constants;
        switch (raw.Class)
        {
            // Boost and lower classes show a percentage that the constants derive from the
            // attack's Level. Heal shows the raw heal amount. None of these three show a cap or a
            // difference.
            case AttackClass.BoostDamage:
                return UiTemplate.Fill(Text("X005TA0535"), ("BOOST", constants.BoostDamagePercent(raw.Level)));
            case AttackClass.LowerDamage:
                return UiTemplate.Fill(Text("X005TA0550"), ("LOWER", constants.LowerDamagePercent(raw.Level)));
            case AttackClass.Heal:
                return Num(raw.QtyHeal);
        }
        // A 10-character GlobalId with "uu" at positions 4–5 gets a per-type cap from
        // Formulas.DamageMax. All other types use the global MaxDamage.
        int typeCap = type.GlobalId.Length == 10
            && type.GlobalId[4..6].Equals("uu", StringComparison.OrdinalIgnoreCase)
            ? Formulas.DamageMax(constants, type.GlobalId)
            : constants.MaxDamage;
        int baseValue = Math.Min(raw.QtyDamage, typeCap);
        int actual = Math.Min(attack.QtyDamage, typeCap);
        string damage = Num(baseValue) + Difference(baseValue, actual);
        // Example: with a cap of 300, raw damage of 250 and modified damage of 320, actual becomes
        // 300. The text is "250" plus a difference of 50, wrapped in the maximum template.
        if (actual == typeCap) damage = UiTemplate.Fill(Text("X005TA0811"), ("DMG", damage)); // макс
        // Second attacks of the Poison, Frostbite or Blister class append their own capped damage
        // after " / ".
        if (second is { Class: AttackClass.Poison or AttackClass.Frostbite or AttackClass.Blister })
            return damage + " / " + Num(Math.Min(second.QtyDamage, typeCap));
        // For BestowWards with a healing second attack, the heal amount replaces the damage text
        // entirely.
        return raw.Class == AttackClass.BestowWards && second is { Class: AttackClass.Heal }
            ? Num(second.QtyHeal) : damage;
    }

    /// <summary>
    /// Out-of-range sources give an empty string instead of throwing.
    /// </summary>
    private string Source(int source) => source is >= 0 and < 8 ? Text(SourceTexts[source]) : "";

    /// <summary>
    /// Falls back to the raw attack id when rules texts are absent or have no entry for it.
    /// </summary>
    private string AttackName(string attackId)
        => _context.Rules?.AttackNames.TryGetValue(attackId, out string? row) == true ? Text(row) : attackId;

    private void Leader(UiScreenState ui, MapStack? stack)
    {
        foreach (string widget in new[] { "IMG_UPGRADE", "TXT_NEED_UPGRADE" }) ui.SetHidden(widget, true);
        // Leadership and battles won are shown only when the unit leads a stack. AP is always
        // blank.
        string leadership = stack is null ? "" : UiTemplate.Fill(Text("X005TA0583"), ("MAX", _context.Session.Leadership(stack) - 1));
        ui.SetText("TXT_LEADER_INFO", UiTemplate.Fill(Text("X005TA0809"),
            ("LDRSHP", leadership), ("AP", ""),
            ("NBBAT", stack is null ? "" : UiTemplate.Fill(Text("X005TA0737"), ("VALUE", stack.BattlesWon)))));

        // Skills are listed only when the stack owner is a map player with a non-empty race.
        IReadOnlyList<(string Picture, string Text)> skills = stack is not null
            && _context.Map.Players.TryGetValue(stack.Owner, out MapPlayer? player) && player.RaceId.Length > 0
            ? HeroSkills.Rows(_context, stack) : [];
        ui.SetText("TXT_LABILITIES", skills.Count > 0 ? Text("X005TA0185") : "");
        // Each skill becomes an icon card at (0,0), with its text in the rectangle (36,0,89,36).
        ui.SetCards("MLBOX_ITEM_ICON", [.. skills.Select(row => new UiCard("Icons:" + row.Picture,
            new UiPoint(0, 0), UiTemplate.Fill(Text("X005TA0891"), ("ABIL", Text(row.Text))),
            new UiRect(36, 0, 89, 36), null))]);
    }

    private void NeedUpgrade(UiScreenState ui, MapUnit unit)
    {
        ui.SetHidden("MLBOX_ITEM_ICON", true);
        // The owner is taken from the stack holding the unit, then from a site guarding it, and is
        // empty when neither matches.
        string? stackOwner = _context.Map.Stacks.Values
            .FirstOrDefault(s => s.UnitIds.Contains(_unitId, StringComparer.OrdinalIgnoreCase))?.Owner;
        string owner = stackOwner ?? _context.Map.Sites
            .FirstOrDefault(s => s.Guards.Contains(_unitId, StringComparer.OrdinalIgnoreCase))?.Owner ?? "";
        string text = "";
        string? picture = null;
        RulesTexts? rules = _context.Rules;
        if (UnitCellsView.ReadyToUpgrade(_context, unit, owner))
        {
            string race = rules?.UnitRaces.GetValueOrDefault(unit.TypeId, "") ?? "";
            // The building list appears only when the owner's race matches the unit's race in the
            // rules. Otherwise the card names the unit's race instead.
            if (_context.Map.Players.TryGetValue(owner, out MapPlayer? player) && player.RaceId.Equals(race, StringComparison.OrdinalIgnoreCase))
            {
                GameBook book = _context.Session.RequireBook();
                // Buildings come from the upgrade successors of this type and level. Entries
                // without a building are skipped, duplicates are removed case-insensitively, and
                // names are localized when a text exists.
                IEnumerable<string> buildings = UnitUpgrade.Successors(book.Rules.Units, unit.TypeId, unit.Level)
                    .Select(s => book.UpgradeBuilding.GetValueOrDefault(s.Id, "")).Where(b => b.Length > 0)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Select(b => rules?.BuildingNames.TryGetValue(b, out string? name) == true ? Text(name) : b);
                text = UiTemplate.Fill(Text("X005TA0513"), ("BUILDING", string.Join(Text("X005TA0459"), buildings)));
                picture = "Battle:FIUPGRADE";
            }
            else text = UiTemplate.Fill(Text("X005TA0822"),
                ("RACE", rules?.RaceNames.TryGetValue(race, out string? name) == true ? Text(name) : race));
        }
        else if (unit.DynLevel) text = Text("X005TA0941");
        // When the unit is neither ready nor DynLevel, the text stays empty and the picture is
        // null.
        ui.SetText("TXT_NEED_UPGRADE", text);
        ui.SetImage("IMG_UPGRADE", picture, UiImageAlign.Fit);
        // The leader fields are cleared so a non-leader card never shows them.
        ui.SetText("TXT_LEADER_INFO", "");
        ui.SetText("TXT_LABILITIES", "");
    }

    private string Text(string id) => _context.Text(id);
    private static string Num(int value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Widget events are ignored, so only mouse releases affect this card.
    /// </summary>
    public void Handle(UiEvent e, UiScreenState ui) { }

    public void RightRelease(int x, int y, UiScreenState ui) => Close();
    public void Release(int x, int y, UiScreenState ui) => Close();
    /// <summary>
    /// The queue check means repeated clicks before the host takes the request still queue only one
    /// close.
    /// </summary>
    private void Close() { if (_requests.Count == 0) _requests.Add(new UiClose()); }
}

/// <summary>Точка входа карточки из ячейки группы.</summary>
public static class UnitCards
{
    /// <summary>Карточка ячейки группы. Null, если ячейка пуста.</summary>
    public static UiOpen? For(WindowContext context, string? groupId, int? position)
    {
        ArgumentNullException.ThrowIfNull(context);
        if (groupId is null || position is null) return null;
        D2.Rules.Map.UnitCells? group = context.Session.GroupCells(groupId);
        // An empty id string marks an empty cell. A position outside Cells throws instead of
        // returning null.
        if (group is null || group.Cells[position.Value].Length == 0) return null;
        // No detached copy is passed, so Open reads this unit live from the map.
        return new UiOpen(UnitCardLogic.Screen, new UnitCardLogic(context, group.Cells[position.Value]));
    }

    public static string Num(int value) => value.ToString(CultureInfo.InvariantCulture);
}
