/*
 * Turns the objects of a .sg save into MapSite records for the map. Load opens the file with
 * SgFile, maps each object through SiteOf and drops the nulls. SiteOf switches on the runtime type
 * of the object's data. Capitals and villages start from CityOf, and merchants, mercenaries,
 * trainers and mages start from Of; a with expression then adds the fields specific to each kind.
 * An empty reference becomes "" in single-reference fields and is dropped from id lists.
 */
using D2.Data.Sg;
using D2.Rules.Map;
using static Kaitai.Sg;

namespace D2.Data.Map;

/// <summary>Разбор объектов карты из файла сохранения .sg. Пустая ссылка
/// кодируется как "G000000000" или пустая строка.</summary>
public static class SiteLoader
{
    private const string EmptyId = "G000000000";

    /// <summary>
    /// The comparison ignores case, so "g000000000" also counts as empty.
    /// </summary>
    private static bool IsEmptyId(string id) => id.Length == 0 ||
        id.Equals(EmptyId, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Callers then test only for "" and never see the other empty form.
    /// </summary>
    private static string Ref(StringRecord record) => IsEmptyId(record.String) ? "" : record.String;

    /// <summary>Индексы рас, прежде владевших деревней (флаги PO*), или null,
    /// если таких нет.</summary>
    private static IReadOnlyList<int>? PreviousOwners(MidVillage v)
    {
        // The indices skip 4. With POHu and PODw set, the result is [0, 3]. With no flag set, the
        // result is null and not an empty list.
        var list = new List<int>();
        if (v.POHu.Value != 0) list.Add(0);
        if (v.POUn.Value != 0) list.Add(1);
        if (v.POHe.Value != 0) list.Add(2);
        if (v.PODw.Value != 0) list.Add(3);
        // POEl can be absent. In that case index 5 is never added.
        if (v.POEl is { } el && el.Value != 0) list.Add(5);
        return list.Count > 0 ? list : null;
    }

    /// <summary>Известные объекты карты из сохранения; прочие пропускаются;
    /// битый файл — InvalidDataException с именем файла.</summary>
    public static IReadOnlyList<MapSite> Load(string sgPath)
    {
        try
        {
            // ToList runs the whole enumeration inside the try, so a parse error raised while
            // reading any object is caught and wrapped here.
            return SgFile.Open(sgPath).Raw.Objects.Select(SiteOf).OfType<MapSite>().ToList();
        }
        catch (Exception ex) when (ex is not InvalidDataException and not FileNotFoundException
            and not DirectoryNotFoundException)
        {
            // The filter lets InvalidDataException and missing file or directory errors pass
            // unchanged. Any other failure is rethrown as InvalidDataException carrying the path,
            // with the original as the inner exception.
            throw new InvalidDataException($"{sgPath}: не читается как .sg", ex);
        }
    }

    /// <summary>Объект сохранения → объект карты: столица, деревня, руины, сумка,
    /// кристалл, лавка, наёмники, жезл, тренер, маг; прочее — null.</summary>
    internal static MapSite? SiteOf(ScenarioObject o)
    {
        // RawKind keeps the runtime type name of the data, for example MidRuin.
        string id = o.ObjId.String, raw = o.Data.GetType().Name;
        switch (o.Data)
        {
            // A capital gets its items and AI priority on top of the common city fields.
            case Capital c:
                return CityOf(id, SiteKind.Capital, raw, c.City) with
                {
                    Items = Ids(c.Items), AiPriority = (int)c.Aipriority.Value
                };
            // A village adds its size, growth, riot, regeneration and morale values. ProtectBonus
            // is a reference and passes through Ref. PreviousOwners may be null.
            case MidVillage v:
                return CityOf(id, SiteKind.Village, raw, v.City) with
                {
                    Items = Ids(v.Items),
                    Size = (int)v.Size.Value, GrowthTurn = (int)v.GrowthT.Value,
                    RiotTurn = (int)v.RiotT.Value, RegenBonus = (int)v.RegenB.Value,
                    ProtectBonus = Ref(v.ProtectB), Morale = (int)v.Morale.Value,
                    AiPriority = (int)v.Aipriority.Value,
                    PreviousOwners = PreviousOwners(v)
                };
            // A ruin is built directly. Its cash goes through BankOf, and its visitors are read
            // from each record's Visiter field.
            case MidRuin u:
                return new MapSite
                {
                    Id = id, Kind = SiteKind.Ruin, RawKind = raw,
                    X = (int)u.Position.X.Value, Y = (int)u.Position.Y.Value,
                    Name = u.Title.String.Trim(), Description = u.Desc.String.Trim(),
                    Cash = BankOf(u.Cash), ItemId = Ref(u.Item), LooterId = Ref(u.Looter),
                    Guards = UnitsOf(u.Group), GuardSlots = SlotsOf(u.Group),
                    Visitors = Ids(u.Visitors.Select(x => x.Visiter)),
                    AiPriority = (int)u.Aipriority.Value
                };
            case MidBag b:
                return new MapSite
                {
                    Id = id, Kind = SiteKind.Bag, RawKind = raw,
                    X = (int)b.Position.X.Value, Y = (int)b.Position.Y.Value,
                    Items = Ids(b.Items), AiPriority = (int)b.Aipriority.Value
                };
            case MidCrystal k:
                return new MapSite
                {
                    Id = id, Kind = SiteKind.Crystal, RawKind = raw,
                    X = (int)k.Position.X.Value, Y = (int)k.Position.Y.Value,
                    Resource = (int)k.Reource.Value, AiPriority = (int)k.Aipriority.Value
                };
            // Stock keeps each item id as read, paired with its count.
            case MidSiteMerchant m:
                return Of(id, SiteKind.Merchant, raw, m.Site, m.Visitors) with
                {
                    Stock = m.Items.Select(
                        i => new MerchantStock(i.ItemId.String, (int)i.ItemCount.Value)).ToList(),
                    Buys = BuysOf(m), Mission = m.Mission.Value != 0
                };
            // A mercenary offer is marked unique when its UnitUniq value is not zero.
            case MidSiteMercs m:
                return Of(id, SiteKind.Mercenaries, raw, m.Site, m.Visitors) with
                {
                    Roster = m.Units.Select(
                        u => new MercenaryOffer(u.UnitId.String, (int)u.UnitLevel.Value, u.UnitUniq.Value != 0)).ToList()
                };
            // A rod carries only its owner and position.
            case MidRod r:
                return new MapSite
                {
                    Id = id, Kind = SiteKind.Rod, RawKind = raw, Owner = Ref(r.Owner),
                    X = (int)r.Position.X.Value, Y = (int)r.Position.Y.Value
                };
            // A trainer has nothing beyond the fields shared through Of.
            case MidSiteTrainer t:
                return Of(id, SiteKind.Trainer, raw, t.Site, t.Visitors);
            case MidSiteMage g:
                return Of(id, SiteKind.Mage, raw, g.Site, g.Visitors) with
                {
                    Spells = Ids(g.Spells)
                };
            // Any other object type gives null, and the OfType filter in Load removes it.
            default:
                return null;
        }
    }
    /// <summary>Столица и обычный город: владелец, подраса, стек, защитники.</summary>
    private static MapSite CityOf(string id, SiteKind kind, string raw, City city) => new()
    {
        Id = id, Kind = kind, RawKind = raw,
        X = (int)city.Position.X.Value, Y = (int)city.Position.Y.Value,
        Name = city.NameTxt.String.Trim(), Description = city.DescTxt.String.Trim(),
        Owner = Ref(city.Owner), Subrace = Ref(city.Subrace), StackId = Ref(city.Stack),
        Guards = UnitsOf(city.Group), GuardSlots = SlotsOf(city.Group)
    };

    /// <summary>Заведение с посетителями: лавка, наёмники, тренер, маг.</summary>
    private static MapSite Of(string id, SiteKind kind, string raw, Site site,
        IEnumerable<SiteVisitor> visitors) => new()
    {
        Id = id, Kind = kind, RawKind = raw,
        X = (int)site.Position.X.Value, Y = (int)site.Position.Y.Value,
        Name = site.TxtTitle.String.Trim(), Description = site.TxtDesc.String.Trim(),
        VisitorId = Ref(site.Visiter), Visitors = Ids(visitors.Select(v => v.Visitor)),
        AiPriority = (int)site.Aipriority.Value
    };

    /// <summary>
    /// A flag is true when its value is not zero. The flags are passed by position, so their order
    /// has to match the MerchantBuys parameters.
    /// </summary>
    private static MerchantBuys BuysOf(MidSiteMerchant m) => new(
        m.BuyArmor.Value != 0, m.BuyJewel.Value != 0, m.BuyWeapon.Value != 0,
        m.BuyBanner.Value != 0, m.BuyPotion.Value != 0, m.BuyScroll.Value != 0,
        m.BuyWand.Value != 0, m.BuyValue.Value != 0);

    /// <summary>Идентификаторы юнитов группы обороны без пустых ссылок.</summary>
    private static IReadOnlyList<string> UnitsOf(Group group) =>
        group.Units.Select(u => u.String).Where(u => !IsEmptyId(u)).ToList();

    /// <summary>Позиции юнитов группы обороны.</summary>
    private static IReadOnlyList<int> SlotsOf(Group group) =>
        group.Positions.Select(p => (int)p.Value).ToList();
    /// <summary>
    /// Keeps the order of the records and any duplicates; only empty references are dropped.
    /// </summary>
    private static IReadOnlyList<string> Ids(IEnumerable<StringRecord> records) =>
        records.Select(r => r.String).Where(r => !IsEmptyId(r)).ToList();

    /// <summary>Кошелёк в виде строки валют <see cref="Bank"/> через двоеточие;
    /// отсутствующие валюты пропускаются.</summary>
    private static Bank BankOf(BankRecord b) => Bank.Parse(string.Join(':',
        new[] { b.Gold, b.InfernalMana, b.LifeMana, b.DeathMana, b.RunicMana, b.GroveMana }
            .Where(c => c is not null)
            .Select(c => $"{(char)c!.Type}{c.AmountStr}")));
}
