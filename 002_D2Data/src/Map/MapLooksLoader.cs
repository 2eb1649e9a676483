/*
 * Builds a drawing-oriented view of a saved map from one SgFile. It first loads the rule-level
 * state through MapLoader, then takes every raw object record from the same file and maps each
 * record kind to its look record. Tile bitmaps come from map blocks, stack names come from unit
 * records, and a stack's liveness is checked against the loaded state's units. Any failure while
 * building is rethrown as InvalidDataException naming the file, unless it is already an
 * invalid-data or missing-file error.
 */
using D2.Data.Sg;
using D2.Rules.Map;
using Kaitai;
using static Kaitai.Sg;

namespace D2.Data.Map;

/// <summary>
/// Отрисовочная копия карты: берём всё, что есть в бинарнике, без отбора.
/// </summary>
public static class MapLooksLoader {
    /// <summary>
    /// Opens the file itself and hands it to the overload below.
    /// </summary>
    public static MapLooks Load(string sgPath) => Load(sgPath, SgFile.Open(sgPath));

    public static MapLooks Load(string sgPath, SgFile file) {
        ArgumentNullException.ThrowIfNull(file);
        // MapLoader.Load runs before the try, so its exceptions are not wrapped here.
        var map = MapLoader.Load(sgPath, file);
        try {
            // The raw records are copied into a list once, so each OfType pass in Build walks the
            // same list.
            return Build(map, [.. file.Raw.Objects.Select(o => o.Data)]);
        } catch (Exception e) when (e is not (InvalidDataException or FileNotFoundException or DirectoryNotFoundException)) {
            throw new InvalidDataException($"{sgPath}: объекты карты не читаются", e);
        }
    }

    private static MapLooks Build(MapState map, IReadOnlyList<KaitaiStruct> data) {
        var (image, group) = TreeBits(data, map.Size);
        // ToDictionary throws on a unit id repeated in any letter case; the catch in Load rewraps
        // that as InvalidDataException.
        var names = data.OfType<MidUnit>().ToDictionary(u => u.UnitId.String, u => u.NameTxt.String, StringComparer.OrdinalIgnoreCase);

        return new MapLooks {
            Map = map,
            TreeImage = image,
            TreeGroup = group,
            Forts = [
                .. data.OfType<Capital>().Select(c => Fort(c.City, true, 0, false)),
                .. data.OfType<MidVillage>().Select(v => Fort(v.City, false, (int)v.Size.Value, v.RiotT.Value != 0))],
            Ruins = [.. data.OfType<MidRuin>().Select(r => new RuinLook(r.RuinId.String, X(r.Position), Y(r.Position), !IsEmpty(r.Looter.String), (int)r.Image.Value))],
            Sites = [.. Sites(data)],
            Crystals = [.. data.OfType<MidCrystal>().Select(c => new CrystalLook(c.CrystalId.String, X(c.Position), Y(c.Position), (int)c.Reource.Value))],
            Bags = [.. data.OfType<MidBag>().Select(b => new BagLook(b.BagId.String, X(b.Position), Y(b.Position), (int)b.Image.Value))],
            Tombs = [.. data.OfType<MidTomb>().Select(t => new TombLook(t.TombId.String, X(t.Position), Y(t.Position)))],
            Rods = [.. data.OfType<MidRod>().Select(r => new RodLook(r.RodId.String, X(r.Position), Y(r.Position), r.Owner.String))],
            Landmarks = [.. data.OfType<MidLandmark>().Select(l => new LandmarkLook(l.LmarkId.String, X(l.Position), Y(l.Position), l.Type.String.ToUpperInvariant()))],
            Mountains = [.. data.OfType<MidMountains>().SelectMany(m => m.Mountains).Select(m => new MountainLook((int)m.IdMount.Value, X(m.Position), Y(m.Position), (int)m.Size.X.Value, (int)m.Size.Y.Value, (int)m.Image.Value, (int)m.Race.Value))],
            Roads = [.. data.OfType<MidRoad>().Select(r => new RoadLook(r.RoadId.String, X(r.Position), Y(r.Position), (int)r.Index.Value, (int)r.Var.Value))],
            Stacks = [.. data.OfType<MidStack>().Select(s => Stack(s, map, names))],
            Banners = data.OfType<MidSubrace>().ToDictionary(s => s.SubraceId.String, s => (int)s.Banner.Value, StringComparer.OrdinalIgnoreCase),
        };
    }

    private const int BlockWidth = 8;
    /// <summary>
    /// An id equal to this, in any letter case, counts as no reference, just like an empty id.
    /// </summary>
    private const string EmptyId = "G000000000";

    /// <summary>
    /// Тайлы блоков карты: в блоке 8x8 тайлов. Тайл n блока, чей идентификатор несёт строку Y и столбец X,
    /// стоит в столбце X+n%8 строке Y+n/8.
    /// </summary>
    private static (byte[,] Image, byte[,] Group) TreeBits(IReadOnlyList<KaitaiStruct> data, int size) {
        var image = new byte[size, size];
        var group = new byte[size, size];
        foreach (var b in data.OfType<MidgardMapBlock>()) {
            var id = b.Blockid.String;
            // Characters 6–7 of the block id give its top row and 8–9 its left column, both read
            // as hex; a block with row 08 and column 10 puts tile 9 at column 16+9%8=17, row
            // 8+9/8=9.
            var y = Convert.ToInt32(id.Substring(6, 2), 16);
            var x = Convert.ToInt32(id.Substring(8, 2), 16);
            for (var i = 0; i < b.Tiles.Count; i++) {
                var column = x + i % BlockWidth;
                var row = y + i / BlockWidth;
                // Tiles that fall past the map edge are skipped instead of throwing; two hex
                // digits never parse negative, so no lower-bound check is needed.
                if (column >= size || row >= size) continue;
                var tile = b.Tiles[i];
                // Image holds ImageId without its two low bits; group packs bits 11–15 of Unknown
                // into bits 0–4 and those two low ImageId bits into bits 5–6.
                image[column, row] = (byte)(tile.ImageId >> 2);
                group[column, row] = (byte)((tile.Unknown >> 11 & 0x1F) | ((tile.ImageId & 3) << 5));
            }
        }
        return (image, group);
    }

    private static FortLook Fort(City c, bool capital, int level, bool riot) =>
        new(c.CityId.String, capital, X(c.Position), Y(c.Position), Ref(c.Owner.String), level, riot, Ref(c.Stack.String));

    /// <summary>
    /// Точки покупки: торговец, маг, наёмники, тренер.
    /// </summary>
    private static IEnumerable<SiteLook> Sites(IReadOnlyList<KaitaiStruct> data) {
        foreach (var d in data) {
            // Any record that is not one of the four site kinds maps to a null site and is skipped
            // below.
            var (site, kind) = d switch {
                MidSiteMerchant m => (m.Site, "MERH"),
                MidSiteMage m => (m.Site, "MAGE"),
                MidSiteMercs m => (m.Site, "MERC"),
                MidSiteTrainer m => (m.Site, "TRAI"),
                _ => (null, ""),
            };
            if (site is not null)
                yield return new SiteLook(site.SiteId.String, X(site.Position), Y(site.Position), kind, (int)site.ImgIso.Value);
        }
    }

    private static StackLook Stack(MidStack s, MapState map, IReadOnlyDictionary<string, string> names) {
        var leader = Ref(s.LeaderId.String);
        // An empty leader id or one missing from map.Units gives an empty leader type.
        var leaderType = map.Units.TryGetValue(leader, out var l) ? l.TypeId.ToUpperInvariant() : "";
        // A stack counts as fighting only if the loaded state knows it and at least one of its
        // listed units is found with Hp above zero.
        var hasFighting = map.Stacks.TryGetValue(s.StackId.String, out var stk) && stk.UnitIds.Any(id => map.Units.TryGetValue(id, out var u) && u.Hp > 0);
        return new StackLook(
            s.StackId.String,
            X(s.Position),
            Y(s.Position),
            Ref(s.Owner.String),
            Ref(s.Subrace.String),
            leaderType,
            s.LeaderAliv.Value != 0,
            hasFighting,
            (int)s.Facing.Value,
            Ref(s.Inside.String),
            s.Invisible.Value != 0,
            // Имя лидера — имя стека.
            names.GetValueOrDefault(leader, "").Trim());
    }

    private static int X(Position p) => (int)p.X.Value;
    private static int Y(Position p) => (int)p.Y.Value;
    /// <summary>
    /// Ref uses this so that both empty and placeholder ids come out as "" for callers.
    /// </summary>
    private static bool IsEmpty(string id) => id.Length == 0 || id.Equals(EmptyId, StringComparison.OrdinalIgnoreCase);
    private static string Ref(string id) => IsEmpty(id) ? "" : id;
}
