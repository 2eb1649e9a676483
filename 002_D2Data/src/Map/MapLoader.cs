/*
 * Turns a `.sg` scenario file into a `MapState` snapshot. `Load` takes an already parsed `SgFile`
 * or opens one from the path, and hands its flat object list to `LoadCore`. `LoadCore` picks
 * records out by their runtime type and converts each kind with a small helper into tiles, stacks,
 * units, players, fog masks, plan cells and other collections. Most resulting dictionaries are
 * keyed by id strings compared ignoring case. Empty references, meaning zero-length ids or ids
 * equal to `EmptyId`, become "" through `Ref` or are dropped through `Ids`.
 */
using System.Globalization;
using D2.Data.Sg;
using D2.Rules.Map;
using Kaitai;
using static Kaitai.Sg;
using Tile = D2.Rules.Map.Tile;

namespace D2.Data.Map;

/// <summary>
/// Материализует «.sg»-файл в снимок карты (<see cref="MapState"/>): нетипизированные
/// деревья Kaitai отдаёт <see cref="SgFile"/>, отсюда данные поднимаются в мир.
/// </summary>
public static class MapLoader
{
    /// <summary>
    /// Tiles per row inside one map block: `TilesOf` lays a block's tile list out row by row in
    /// rows of this width, so tile index 10 lands at column 2, row 1 of the block.
    /// </summary>
    private const int BlockWidth = 8;

    /// <summary>
    /// Id treated as an empty reference; `IsEmptyId` compares against it ignoring case.
    /// </summary>
    private const string EmptyId = "G000000000";

    /// <summary>
    /// Both the zero-length id and `EmptyId` count as empty, so every helper below treats them the
    /// same way.
    /// </summary>
    private static bool IsEmptyId(string id) => id.Length == 0 ||
                                                id.Equals(EmptyId, StringComparison.OrdinalIgnoreCase);

    /// <summary>Ссылка пустой стороны — «».</summary>
    private static string Ref(StringRecord record) => IsEmptyId(record.String) ? "" : record.String;

    /// <summary>
    /// Passing null makes the internal overload open the file from `sgPath` itself.
    /// </summary>
    public static MapState Load(string sgPath) => Load(sgPath, null);

    /// <summary>То же, но по уже разобранному файлу.</summary>
    internal static MapState Load(string sgPath, SgFile? file)
    {
        // Only the `Objects` list of the raw tree is used; everything else in `MapState` is
        // derived from it.
        try { return LoadCore((file ?? SgFile.Open(sgPath)).Raw.Objects); }
        catch (Exception ex) when (ex is not (InvalidDataException or FileNotFoundException
                                                        or DirectoryNotFoundException))
        {
            // Any other failure, such as `Single()` finding zero or two records or `ToDictionary`
            // meeting a duplicate key, is rethrown as `InvalidDataException` carrying the path.
            // Invalid-data and missing-file or missing-directory errors pass through unchanged.
            throw new InvalidDataException($"{sgPath}: не читается как .sg", ex);
        }
    }

    private static MapState LoadCore(List<ScenarioObject> objects)
    {
        // `Single()` requires exactly one `ScenarioInfo` and one `MidgardMap`; the map side length
        // is read from the latter's `Unknown` field.
        var info = objects.Select(o => o.Data).OfType<ScenarioInfo>().Single();
        var size = (int)objects.Select(o => o.Data).OfType<MidgardMap>().Single().Unknown.Value;
        // Materialised once so the many `OfType` passes below do not re-project the object list.
        var datas = objects.Select(o => o.Data).ToList();

        // The `ToDictionary` calls throw on ids that repeat ignoring case, and `Load` turns that
        // into `InvalidDataException`.
        var state = new MapState
        {
            Size = size,
            Tiles = TilesOf(objects, size),
            Stacks = datas.OfType<MidStack>().ToDictionary(s => s.StackId.String, StackOf,
                StringComparer.OrdinalIgnoreCase),
            Units = datas.OfType<MidUnit>().ToDictionary(u => u.UnitId.String, UnitOf,
                StringComparer.OrdinalIgnoreCase),
            Players = PlayersOf(objects),
            Objects = ObjectsOf(objects),
            Plan = PlanOf(objects),
            Fog = FogOf(objects, size),
            Turn = (int)info.CurTurn.Value,
            Rods = datas.OfType<MidRod>().ToDictionary(r => r.RodId.String, RodOf,
                StringComparer.OrdinalIgnoreCase),
            Sites = objects.Select(SiteLoader.SiteOf).OfType<MapSite>().ToList(),
            Relations = RelationsOf(datas),
            TalismanCharges = ChargesOf(datas),
            SpellCasts = CastsOf(datas, static c => c.Items),
            ItemCasts = CastsOf(datas, static c => c.ItemCasts),
            SpellEffects = [.. datas.OfType<MidSpellEffects>().SelectMany(e => e.Items).Select(
                e => new SpellEffectRecord(e.UnitId.String, e.OriginId.String, e.ModifId.String,
                                            Ref(e.CasterId), (int)e.TurnStop.Value))],
            ItemTypes = datas.OfType<MidItem>()
                             .ToDictionary(i => i.ItemId.String, i => i.ItemType.String,
                                           StringComparer.OrdinalIgnoreCase),
            Limits = LimitsOf(info),
            MapSeed = info.MapSeed.Value,
            Destroyed = [.. datas.OfType<MidStackDestroyed>()
                .SelectMany(d => d.Stacks)
                .Select(e => new DestroyedStack(Ref(e.IdStack), Ref(e.IdKiller), Ref(e.SrctmplId)))],
            Tombs = [.. datas.OfType<MidTomb>().Select(t =>
            {
                var id = t.TombId.String;
                var x = (int)t.Position.X.Value;
                var y = (int)t.Position.Y.Value;
                // Owner and killer go through `Ref`, so empty ones become "", while the stack name
                // is copied as stored.
                return new MapTomb(id, x, y, [.. t.Entries.Select(e => new TombEntry(Ref(e.StackOwner),
                    Ref(e.Killer), (int)e.Turn.Value, e.StackName.String))]);
            })],
            Subraces = datas.OfType<MidSubrace>()
                            .ToDictionary(s => s.SubraceId.String, s => (int)s.Subrace.Value,
                                          StringComparer.OrdinalIgnoreCase),
            IdNext = IdNextOf(objects.Select(o => o.ObjId.String)),
        };
        return state;
    }

    /// <summary>
    /// Следующий свободный счётчик каждого префикса (символы 4–5 id) по
    /// шестнадцатеричному хвосту десятисимвольных id.
    /// </summary>
    internal static Dictionary<string, int> IdNextOf(IEnumerable<string> ids)
    {
        // Example: ids `ABCDKC0010` and `WXYZKC001F` give the prefix `KC`, whose hex tails are 16
        // and 31, so the result maps `KC` to 32.
        var next = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var id in ids)
        {
            // Ids that are not exactly ten characters, or whose last four characters do not parse
            // as hexadecimal, do not affect any counter.
            if (id.Length != 10 || !int.TryParse(id.AsSpan(6), NumberStyles.HexNumber,
                    CultureInfo.InvariantCulture, out var t))
                continue;
            var prefix = id.Substring(4, 2).ToUpperInvariant();
            // `GetValueOrDefault` yields 0 for an unseen prefix, so a first tail of 0 still sets
            // the counter to 1. The comparison keeps the counter at the highest tail plus one,
            // whatever order the ids come in.
            if (next.GetValueOrDefault(prefix) <= t) next[prefix] = t + 1;
        }
        return next;
    }

    private static Tile[,] TilesOf(IReadOnlyList<ScenarioObject> objects, int size)
    {
        // Indexed `[x, y]`. Cells not covered by any block keep the element type's default value.
        var grid = new Tile[size, size];
        foreach (var block in objects.Select(o => o.Data).OfType<MidgardMapBlock>())
        {
            var raw = block.Blockid.String;
            // The block origin is read from the block id: characters 6–7 give the row and 8–9 the
            // column, both in hex. A block id ending in `1008` has origin y=16, x=8, and its tile
            // k=10 lands at x=10, y=17.
            var by = Convert.ToInt32(raw.Substring(6, 2), 16);
            var bx = Convert.ToInt32(raw.Substring(8, 2), 16);
            for (var k = 0; k < block.Tiles.Count; k++)
            {
                var tx = bx + k % BlockWidth;
                var ty = by + k / BlockWidth;
                // Tiles that would fall outside the square map are skipped instead of throwing.
                if (tx < size && ty < size)
                    grid[tx, ty] = new Tile(block.Tiles[k].Type);
            }
        }
        return grid;
    }

    /// <summary>
    /// `UnitIds` drops empty slots while `Slots` keeps every position entry, so the two lists can
    /// differ in length. `Equipment` always has seven entries in the fixed order banner, tome, two
    /// battle items, two artifacts, boots, with "" for an empty slot.
    /// </summary>
    private static MapStack StackOf(MidStack s) => new()
    {
        Id = s.StackId.String,
        Owner = s.Owner.String,
        Subrace = s.Subrace.String,
        LeaderId = Ref(s.LeaderId),
        LeaderAlive = s.LeaderAliv.Value != 0,
        X = (int)s.Position.X.Value,
        Y = (int)s.Position.Y.Value,
        Move = (int)s.Move.Value,
        Inside = Ref(s.Inside),
        UnitIds = s.Group.Units.Select(u => u.String).Where(id => !IsEmptyId(id)).ToList(),
        Slots = s.Group.Positions.Select(p => (int)p.Value).ToList(),
        Items = Ids(s.Items),
        Equipment = new[] { s.Banner, s.Tome, s.Battle1, s.Battle2, s.Artifact1,
                             s.Artifact2, s.Boots }.Select(Ref).ToList(),
        Order = (int)s.Order.Value,
        OrderTarget = Ref(s.OrderTarg),
        AiOrder = (int)s.Aiorder.Value,
        AiOrderTarget = Ref(s.Aiordertar),
        AiIgnore = s.AiIgnore.Value != 0,
        UpgradeCount = (int)s.Upgcount.Value,
        BattlesWon = (int)s.Nbbattle.Value,
        CreationLevel = (int)s.CreatLvl.Value,
        TemplateId = Ref(s.SrctmplId),
        AiPriority = (int)s.Aipriority.Value,
    };

    /// <summary>
    /// `DynLevel` is false both when the field is absent and when it is zero.
    /// </summary>
    private static MapUnit UnitOf(MidUnit u) => new()
    {
        Id = u.UnitId.String,
        TypeId = u.Type.String,
        Level = (int)u.Level.Value,
        Hp = (int)u.Hp.Value,
        Xp = (int)u.Xp.Value,
        Creation = (int)u.Creation.Value,
        Modifiers = u.Modifiers.Select(m => m.String).ToList(),
        DynLevel = u.Dynlevel != null && u.Dynlevel.Value != 0,
    };

    /// <summary>Обмены картами: по каждому id — последний ход; без записей — null.</summary>
    private static Dictionary<string, int>? Exchanges(MidPlayer p)
    {
        // A missing record list is treated as empty and rows with an empty id are dropped. If one
        // id appears with turns 3 and 7, the dictionary keeps 7.
        var rows = (p.ExmapRecords ?? new())
            .Select(r => (Ref(r.Id), (int)r.Turn.Value)).Where(r => r.Item1.Length > 0).ToList();
        return rows.Count == 0 ? null
            : rows.GroupBy(r => r.Item1, StringComparer.OrdinalIgnoreCase)
                  .ToDictionary(g => g.Key, g => g.Max(r => r.Item2), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Maps the object id of every object whose data is `T` to the id list chosen by `list`,
    /// without empty slots. Players look these lists up by the ids they reference.
    /// </summary>
    private static Dictionary<string, IReadOnlyList<string>> ListsById<T>(
        IReadOnlyList<ScenarioObject> objects,
        Func<T, IEnumerable<StringRecord>> list) where T : KaitaiStruct =>
        objects.Where(o => o.Data is T)
               .ToDictionary(o => o.ObjId.String,
                             o => Ids(list((T)o.Data)),
                             StringComparer.OrdinalIgnoreCase);

    /// <summary>Содержимое списка без пустых слотов.</summary>
    private static IReadOnlyList<string> Ids(IEnumerable<StringRecord> records) =>
        records.Select(r => r.String).Where(id => !IsEmptyId(id)).ToList();

    /// <summary>
    /// An empty owner becomes "".
    /// </summary>
    private static MapRod RodOf(MidRod r) => new(r.RodId.String, Ref(r.Owner),
        (int)r.Position.X.Value, (int)r.Position.Y.Value);

    /// <summary>
    /// Entries from every diplomacy record are concatenated in file order. The relation value is
    /// kept as read, without a cast.
    /// </summary>
    private static IReadOnlyList<Relation> RelationsOf(IEnumerable<KaitaiStruct> data) =>
        data.OfType<MidDiplomacy>().SelectMany(d => d.Entries).Select(e => new Relation((int)e.Race1.Value, (int)e.Race2.Value, e.Relation.Value)).ToList();

    /// <summary>
    /// Charges from all talisman records go into one dictionary, so the same talisman id appearing
    /// twice fails the load.
    /// </summary>
    private static IReadOnlyDictionary<string, int> ChargesOf(IEnumerable<KaitaiStruct> data) =>
        data.OfType<MidTalismanCharges>().SelectMany(c => c.Charges)
            .ToDictionary(c => c.IdTalis.String, c => (int)c.Charges.Value,
                          StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Constructor argument order: unit, spell, leader and city limits, then scenario and game
    /// difficulty, then suggested level.
    /// </summary>
    private static ScenarioLimits LimitsOf(ScenarioInfo i) =>
        new((int)i.MaxUnit.Value, (int)i.MaxSpell.Value, (int)i.MaxLeader.Value,
            (int)i.MaxCity.Value, (int)i.Diffscen.Value, (int)i.Diffgame.Value,
            (int)i.SuggLvl.Value);

    /// <summary>
    /// Сборка текста «вид + количество» через «:» для каждой валюты — разбор
    /// живёт в <see cref="D2.Rules.Map.Bank.Parse"/>.
    /// </summary>
    private static Bank BankOf(BankRecord b) => D2.Rules.Map.Bank.Parse(string.Join(':',
        new[] { b.Gold, b.InfernalMana, b.LifeMana, b.DeathMana,
                b.RunicMana, b.GroveMana }.Where(c => c != null)
            .Select(c => $"{(char)c.Type}{c.AmountStr}")));

    /// <summary>
    /// Only objects whose data carries a position are included; a later object with the same id
    /// replaces the earlier one. `Kind` is taken from id characters 4–5. `Resource` is filled only
    /// for crystals and `TypeId` only for landmarks.
    /// </summary>
    private static IReadOnlyDictionary<string, MapObject> ObjectsOf(IReadOnlyList<ScenarioObject> objects)
    {
        var result = new Dictionary<string, MapObject>(StringComparer.OrdinalIgnoreCase);
        foreach (var o in objects)
        {
            var at = PositionOf(o.Data);
            if (at == null) continue;
            var id = o.ObjId.String;
            result[id] = new MapObject
            {
                Id = id,
                Kind = id.Length >= 6 ? id.Substring(4, 2) : "",
                X = at.Value.X,
                Y = at.Value.Y,
                Resource = o.Data is MidCrystal crystal ? (int)crystal.Reource.Value : 0,
                TypeId = (o.Data as MidLandmark)?.Type.String ?? "",
            };
        }
        return result;
    }

    /// <summary>
    /// Cities and sites keep their position one level deeper, in `City` or `Site`. Any type not
    /// listed returns null and is left out of `ObjectsOf`.
    /// </summary>
    private static (int X, int Y)? PositionOf(KaitaiStruct data) => data switch
    {
        Capital c => At(c.City.Position),
        MidVillage v => At(v.City.Position),
        MidSiteMage s => At(s.Site.Position),
        MidSiteMerchant s => At(s.Site.Position),
        MidSiteMercs s => At(s.Site.Position),
        MidSiteTrainer s => At(s.Site.Position),
        MidStack s => At(s.Position),
        MidRoad s => At(s.Position),
        MidRuin s => At(s.Position),
        MidBag s => At(s.Position),
        MidCrystal s => At(s.Position),
        MidLandmark s => At(s.Position),
        MidLocation s => At(s.Position),
        MidRod s => At(s.Position),
        MidTomb s => At(s.Position),
        _ => null,
    };

    /// <summary>
    /// Narrows the parsed coordinate values to int.
    /// </summary>
    private static (int, int) At(Position p) => ((int)p.X.Value, (int)p.Y.Value);

    private static IReadOnlyDictionary<(int X, int Y), IReadOnlyList<string>> PlanOf(
        IReadOnlyList<ScenarioObject> objects)
    {
        // One list per coordinate, collecting element ids in file order; cells with no plan entry
        // have no key.
        var cells = new Dictionary<(int, int), IReadOnlyList<string>>();
        foreach (var entry in objects.Select(o => o.Data).OfType<MidgardPlan>()
                     .SelectMany(p => p.Entries))
        {
            var at = At(entry.Position);
            if (!cells.TryGetValue(at, out var tiles))
                cells[at] = tiles = new List<string>();
            ((List<string>)tiles).Add(entry.Element.String);
        }
        return cells;
    }

    /// <summary>
    /// По одной битовой матрице на объект тумана; биты внутри каждого байта
    /// маски переворачиваются.
    /// </summary>
    private static IReadOnlyDictionary<string, bool[,]> FogOf(
        IReadOnlyList<ScenarioObject> objects, int size)
    {
        // One mask per fog object, keyed by its object id, which is what a player's `FogId` refers
        // to.
        var masks = new Dictionary<string, bool[,]>(StringComparer.OrdinalIgnoreCase);
        foreach (var o in objects)
        {
            if (o.Data is not MidgardMapFog fog) continue;
            var grid = new bool[size, size];
            foreach (var entry in fog.Entries)
            {
                // Rows beyond the map size are ignored, and rows that never appear stay all false.
                var y = (int)entry.PosY.Value;
                if (y >= size) continue;
                for (var k = 0; k < entry.FogMask.Count; k++)
                {
                    // Bit order is reversed within each group of eight while the group offset is
                    // kept: k=0 goes to x=7, k=7 to x=0, and k=9 to 8|6 = 14.
                    var x = (k & ~7) | (7 - k % 8);
                    if (x < size)
                        grid[x, y] = entry.FogMask[k];
                }
            }
            masks[o.ObjId.String] = grid;
        }
        return masks;
    }

    private static IReadOnlyDictionary<string, MapPlayer> PlayersOf(IReadOnlyList<ScenarioObject> objects)
    {
        // Building and known-spell lists are indexed by object id first, so each player can fetch
        // its lists through `BuildsId` and `KnownId`. An unknown id yields an empty list.
        var buildings = ListsById<PlayerBuildings>(objects, static b => b.Buildings);
        var known = ListsById<PlayerKnownSpells>(objects, static k => k.Spells);
        return objects.Select(o => o.Data).OfType<MidPlayer>().ToDictionary(p => p.PlayerId.String, p => new MapPlayer
        {
            Id = p.PlayerId.String,
            RaceId = p.RaceId.String,
            LordId = p.LordId.String,
            Name = p.NameTxt.String,
            Face = (int)p.Face.Value,
            IsHuman = p.IsHuman.Value != 0,
            Bank = BankOf(p.Bank),
            FogId = p.FogId.String,
            BuildingsId = p.BuildsId.String,
            Buildings = buildings.GetValueOrDefault(p.BuildsId.String, Array.Empty<string>()),
            SpellBank = BankOf(p.SpellBank),
            QtyBreaks = (int)p.QtyBreaks.Value,
            KnownSpells = KnownSpellOrder.Sort(known.GetValueOrDefault(p.KnownId.String, Array.Empty<string>())),
            Spied = p.Spies.Select(Ref).Where(id => id.Length > 0).ToList(),
            MapExchanges = Exchanges(p),
            Attitude = (int)p.Attitude.Value,
            CapturedBy = Ref(p.CaptBy),
            ConstructionTurn = (int)p.ConstrT.Value,
            ResearchTurn = (int)p.ResearT.Value,
        }, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Spell casts and item casts live in the same `MidSpellCast` records; the selector chooses
    /// which inner list is flattened.
    /// </summary>
    private static IReadOnlyList<CastRecord> CastsOf(IEnumerable<KaitaiStruct> data,
        Func<MidSpellCast, IEnumerable<MidSpellCastItem>> list) =>
        data.OfType<MidSpellCast>().SelectMany(list)
            .Select(c => new CastRecord(c.PlayerId.String, c.Origin.String, (int)c.TurnStop.Value))
            .ToList();
}
