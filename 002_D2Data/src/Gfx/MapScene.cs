namespace D2.Data.Gfx;

using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using D2.Data.Map;
using D2.Rules.Map;

/// <summary>
/// The map view as drawable tile art with isometric anchors. It knows nothing about rendering
/// backends — the viewer feeds <see cref="Sprites"/> to a scene graph.
/// </summary>
public sealed partial class MapScene {
    /// <summary>
    /// Fallback race id for unknown players or empty race ids. RaceIndex reads it as 4, which Race
    /// maps to "NE".
    /// </summary>
    private const string NeutralRace = "G000RR0004";

    /// <summary>
    /// Indexed by race index 0 to 5; any other index draws as "NE".
    /// </summary>
    private static readonly string[] RaceCodes = ["HU", "DW", "HE", "UN", "NE", "EL"];

    /// <summary>
    /// Indexed by terrain number. AddTrees only uses 1 to 6, so it never reads the empty entry at
    /// 0.
    /// </summary>
    private static readonly string[] TerrainCodes = ["", "HU", "DW", "HE", "UN", "NE", "EL"];
    /// <summary>
    /// Indexed by crystal resource. Crystals outside 0 to 5 are skipped and not listed as missing.
    /// </summary>
    private static readonly string[] CrystalCodes = ["GL", "RD", "YE", "RG", "WH", "GR"];
    private readonly MapLooks _looks;
    private readonly MapArtData _art;
    private readonly GfxAssets _gfx;
    private readonly bool _animated;
    private readonly string? _viewer;
    /// <summary>
    /// Null when there is no viewer or the viewer has no fog mask. Then Hidden is always false and
    /// nothing is culled.
    /// </summary>
    private readonly bool[,]? _fog;

    /// <summary>The id of a stack left out of the scene.</summary>
    private string? _hidden;

    /// <summary>
    /// Working list. StackSprites, Marks and Highlight append to it and remove what they added, so
    /// Sprites, copied from it in Build, stays as it was.
    /// </summary>
    private readonly List<MapSprite> _sprites = [];
    private readonly List<string> _missing = [];

    private MapScene(MapLooks looks, MapArtData art, GfxAssets gfx, bool animated, string? viewer,
        bool[,]? fog) {
        _looks = looks;
        _art = art;
        _gfx = gfx;
        _animated = animated;
        _viewer = viewer;
        // A caller's fog array replaces the map's mask only when both dimensions match; otherwise
        // the map's own mask is used.
        if (viewer is not null && looks.Map.Players.TryGetValue(viewer, out var player)
            && looks.Map.Fog.TryGetValue(player.FogId, out var mask))
            _fog = fog is not null && fog.GetLength(0) == mask.GetLength(0)
                && fog.GetLength(1) == mask.GetLength(1) ? fog : mask;
    }

    /// <summary>The fog hides a cell: out of the map, or not yet seen by the viewer.</summary>
    public bool Hidden(int x, int y) =>
        _fog is not null && (!_looks.Map.Contains(x, y) || _fog[x, y]);

    /// <summary>The scene, back to front. Immutable until the next build.</summary>
    public IReadOnlyList<MapSprite> Sprites { get; private set; } = [];

    /// <summary>Marks every object whose id the objectives name, and every objective zone by
    /// its square.</summary>
    private void AddObjectives(MapObjectives objectives) {
        // Ids match regardless of case. With no ids nothing is marked, not even zones.
        var ids = new HashSet<string>(objectives.Ids, StringComparer.OrdinalIgnoreCase);
        if (ids.Count == 0) return;

        // Objective art is named by footprint size, e.g. OBJECTIVE5 for a capital. Missing
        // objective art is not listed.
        void Mark(string id, int x, int y, int size) {
            if (ids.Contains(id)) Obj("OBJECTIVE" + size, "SYM_OBJECTIVE", x, y, size, size,
                "цель " + id, quiet: true);
        }

        foreach (var f in _looks.Forts) Mark(f.Id, f.X, f.Y, f.Capital ? 5 : 4);
        foreach (var ruin in _looks.Ruins) Mark(ruin.Id, ruin.X, ruin.Y, 3);
        foreach (var site in _looks.Sites) Mark(site.Id, site.X, site.Y, 3);
        foreach (var crystal in _looks.Crystals) Mark(crystal.Id, crystal.X, crystal.Y, 1);
        foreach (var bag in _looks.Bags) Mark(bag.Id, bag.X, bag.Y, 1);
        foreach (var rod in _looks.Rods) Mark(rod.Id, rod.X, rod.Y, 1);
        foreach (var stack in _looks.Stacks) {
            // No mark for a stack inside a fortress, for the left-out stack, or for another
            // player's invisible stack when there is a viewer.
            if (stack.Inside.Length > 0 || (_hidden is not null
                && stack.Id.Equals(_hidden, StringComparison.OrdinalIgnoreCase))) continue;
            var viewer = _viewer;
            if (stack.Invisible && viewer is not null &&
                !stack.Owner.Equals(viewer, StringComparison.OrdinalIgnoreCase)) continue;
            Mark(stack.Id, stack.X, stack.Y, 1);
        }
        // A zone's mark covers the square around its centre: radius 2 at 10,10 gives corner 8,8
        // and size 5.
        foreach (var zone in objectives.Zones.Values)
            Mark(zone.Id, zone.X - zone.Radius, zone.Y - zone.Radius, 2 * zone.Radius + 1);
    }

    /// <summary>Fog over every unexplored cell, with its border frame at the map's edge.</summary>
    private void AddFog() {
        if (_fog is null) return;
        var size = _looks.Map.Size;
        for (int x = 0; x < size; x++) for (int y = 0; y < size; y++) {
            if (!_fog[x, y]) continue;
            // A fixed variant 0 to 4 per cell, so rebuilds pick the same picture. The products may
            // wrap, and the cast to uint keeps the remainder non-negative. Cell 1,0 gives 73856093
            // % 5 = 3.
            var variant = (int)(((uint)(x * 73856093 ^ y * 19349663)) % 5);
            // fog: true keeps Put from culling the fog itself.
            Add("IsoTerrn", MapFog.Name(MapFog.Mask(Hidden, x, y, size), variant),
                "FOG", x, y, 1, 1, $"туман {x},{y}", fog: true);
            if (MapFog.Border(x, y, size) is { } ring)
                Add("IsoTerrn", ring, "FOG_BORDER", x, y, 1, 1, $"рамка {x},{y}", fog: true);
        }
    }

    /// <summary>Builds the whole scene: trees, roads, mountains, fortresses, objects and stacks,
    /// then the fog and the objective marks, sorted back to front.</summary>
    public static MapScene Build(MapLooks looks, MapArtData art, GfxAssets gfx,
        bool animated = true, string? viewer = null, string? hiddenStack = null,
        MapObjectives? objectives = null, bool[,]? fog = null) {
        ArgumentNullException.ThrowIfNull(looks);
        ArgumentNullException.ThrowIfNull(art);
        ArgumentNullException.ThrowIfNull(gfx);
        // _hidden must be set before AddAll and AddObjectives read it.
        var scene = new MapScene(looks, art, gfx, animated, viewer, fog) {_hidden = hiddenStack};
        scene.AddAll();
        if (objectives is not null) scene.AddObjectives(objectives);
        var sprites = scene._sprites;
        // Draw order is layer key, then Y, then X. OrderBy is stable, so equal sprites keep the
        // order they were added in.
        scene.Sprites = [.. sprites.OrderBy(s => s.Key).ThenBy(s => s.Y).ThenBy(s => s.X)];
        return scene;
    }

    /// <summary>Anchor tile of a <paramref name="sx"/>×<paramref name="sy"/> footprint whose
    /// corner tile sits at <paramref name="x"/>,<paramref name="y"/>: the footprint's centre,
    /// with even widths shifted back one tile and half a tile to the side on screen.</summary>
    public static (int AX, int AY, int DX) Anchor(int x, int y, int sx, int sy) {
        // odd is true for even widths. A 4×4 at 10,20 anchors on 11,22 shifted 32 px; a 3×3 at
        // 10,20 anchors on 11,21 unshifted. Only the width's parity shifts anything; the anchor
        // row is always y + sy/2.
        bool odd = sx % 2 == 0;
        return (x + sx / 2 - (odd ? 1 : 0), y + sy / 2, odd ? 32 : 0);
    }

    /// <summary>Screen left-top of a picture centred on tile (ax, ay): tiles are 64 wide and
    /// 32 high on screen; <paramref name="dx"/> and <paramref name="dy"/> shift it.</summary>
    public static (int X, int Y) Place(int ax, int ay, int width, int height, int dx = 0, int dy = 0) =>
        ((ax - ay) * 32 + 32 + width / -2 + dx, (ax + ay) * 16 + 16 + height / -2 + dy);

    private void AddAll() {
        AddTrees();
        foreach (var r in _looks.Roads) AddRoad(r);
        foreach (var m in _looks.Mountains)
            Add("IsoTerrn", $"MOM{MountainLook.RaceCode(m.Race)}{m.Width:00}{m.Image:00}", "MOUNTAINS", m.X, m.Y,
                m.Width, m.Height, $"гора {m.Id}");
        foreach (var f in _looks.Forts) AddFort(f);
        foreach (var r in _looks.Ruins)
            Obj($"G000RU0000{(r.Looted ? 1 : 0)}{r.Image:00}", "RUINS", r.X, r.Y, 3, 3, r.Id);
        foreach (var s in _looks.Sites) Obj($"G000SI0000{s.Type}{s.Image:00}", "SITES", s.X, s.Y, 3, 3, s.Id);
        foreach (var c in _looks.Crystals)
            if (c.Resource >= 0 && c.Resource < CrystalCodes.Length)
                Obj("G000CR0000" + CrystalCodes[c.Resource], "CRYSTALS", c.X, c.Y, 1, 1, c.Id);
        // Bag art ends in 0 on water or 1 on land, then the two-digit image. A negative image
        // drops the image part.
        foreach (var b in _looks.Bags)
            Obj($"G000BG0000{(IsWater(b.X, b.Y) ? 0 : 1)}{(b.Image < 0 ? "" : b.Image.ToString("00", CultureInfo.InvariantCulture))}", "BAGS", b.X, b.Y, 1, 1, b.Id);
        foreach (var t in _looks.Tombs)
            Obj("G000TB0000" + (IsWater(t.X, t.Y) ? "W" : "G"), "TOMBS", t.X, t.Y, 1, 1, t.Id);
        foreach (var rod in _looks.Rods)
            Obj(PlayerRace(rod.Owner) + "RROD8", "RODS", rod.X, rod.Y, 1, 1, rod.Id);
        foreach (var l in _looks.Landmarks) {
            var (sx, sy) = _art.LandmarkFootprint(l.Type);
            Obj(l.Type, "LANDMARKS", l.X, l.Y, sx, sy, l.Id);
        }
        foreach (var s in _looks.Stacks) AddStack(s, moving: false);
        AddFog();
    }

    // A capital takes its race's art, marked when captured; a village its level's art with the
    // owner's flag and a riot mark. The garrison's shield goes on top of either.
    private void AddFort(FortLook f) {
        int size = f.Capital ? 5 : 4;
        if (f.Capital) {
            var player = _looks.Map.Players.GetValueOrDefault(f.Owner);
            // Captured only when the owner is a known player with a non-empty CapturedBy.
            var captured = player?.CapturedBy is { Length: > 0 } ? "C" : "";
            // Race id G000RR0002 gives index 2, so art G000FT0000HE0, or G000FT0000HEC0 when
            // captured.
            var art = "G000FT0000" + Race(RaceIndex(PlayerRace(f.Owner))) + captured + "0";
            Obj(art, "CAPITALS", f.X, f.Y, size, size, f.Id);
            Obj(art + "S", "STACKS_SHADOW", f.X, f.Y, size, size, f.Id, quiet: true);
        } else {
            Obj($"G000FT0000NE{f.Level}", "VILLAGES", f.X, f.Y, size, size, f.Id);
            Obj($"G000FT0000NE{f.Level}S", "STACKS_SHADOW", f.X, f.Y, size, size, f.Id, quiet: true);
            var race = PlayerRace(f.Owner);
            // Only an owned village of a non-neutral race gets a flag.
            if (f.Owner.Length > 0 && !race.Equals(NeutralRace, StringComparison.OrdinalIgnoreCase))
                Obj(race + "FLAG8", "FLAGS", f.X, f.Y, size, size, f.Id, quiet: true);
            if (f.Riot)
                Obj("G000FT0000RIOT", "RIOTS", f.X, f.Y, size, size, f.Id);
        }
        // A garrison id that names no stack draws no shield. A neutral holder gets the village
        // shield even on a capital.
        if (f.Garrison.Length > 0 && _looks.Map.Stacks.TryGetValue(f.Garrison, out var holder)) {
            var race = PlayerRace(holder.Owner);
            var shield = race.Equals(NeutralRace, StringComparison.OrdinalIgnoreCase) ? "G000RR8888SHLV8"
                : f.Capital ? race + "SHLC8" : race + "SHLV8";
            Obj(shield, "SHIELDS", f.X, f.Y, size, size, f.Id);
        }
    }

    /// <summary>The layers of one stack with the given facing, standing or moving, sorted back
    /// to front; they are not kept in the scene.</summary>
    public IReadOnlyList<MapSprite> StackSprites(StackLook stack, int facing, bool moving) {
        ArgumentNullException.ThrowIfNull(stack);
        // Everything added from here is temporary and removed below, so the scene keeps only what
        // Build put in it.
        var mark = _sprites.Count;
        // Inside is cleared so a stack standing in a fortress still draws.
        AddStack(stack with { Facing = facing, Inside = "" }, moving);
        var layers = _sprites.Skip(mark).OrderBy(m => m.Key).ThenBy(m => m.Y).ThenBy(m => m.X).ToList();
        _sprites.RemoveRange(mark, _sprites.Count - mark);
        return layers;
    }

    /// <summary>A stack on its cell: the leader's picture for its facing, standing or moving, its
    /// shadow and the banner of its subrace. Left out: a stack inside a fortress, the stack the
    /// scene hides, another player's invisible stack when there is a viewer, and a stack with
    /// nobody alive.</summary>
    private void AddStack(StackLook s, bool moving) {
        if (s.Inside.Length > 0 || !s.AnyAlive || s.LeaderType.Length == 0) return;
        if (_hidden is not null && s.Id.Equals(_hidden, StringComparison.OrdinalIgnoreCase)) return;
        if (s.Invisible && _viewer is not null
            && !s.Owner.Equals(_viewer, StringComparison.OrdinalIgnoreCase)) return;
        // A leader that cannot swim is drawn afloat on water: G000UU0001MOVE3 walks facing 3,
        // G000UU0001WMOV3 is the same step on water.
        var water = IsWater(s.X, s.Y) && !SwimsBonus(s.LeaderType);
        var action = (moving, water) switch {
            (true, false) => "MOVE",
            (false, false) => "STOP",
            (true, true) => "WMOV",
            _ => "WSTP",
        };
        var art = string.Create(CultureInfo.InvariantCulture, $"{s.LeaderType}{action}{s.Facing}");
        Add(Unit(), art, "STACKS", s.X, s.Y, 1, 1, s.Id);
        Add(Unit(), art + "S", "STACKS_SHADOW", s.X, s.Y, 1, 1, s.Id, shadow: true, quiet: true);
        // The banner number comes from the subrace; a subrace without one carries no banner.
        if (_looks.Banners.TryGetValue(s.Subrace, out var banner))
            Obj(string.Create(CultureInfo.InvariantCulture, $"BANNER{banner:00}"), "BANNERS", s.X, s.Y, 1, 1, s.Id,
                quiet: true);
    }

    /// <summary>The archive that holds the unit art.</summary>
    private static string Unit() => "IsoUnit";

    /// <summary>Whether the unit's move bonuses include water (ground 3).</summary>
    private bool SwimsBonus(string unit) {
        var row = _art.MoveBonuses.FirstOrDefault(
            b => b.Unit.Equals(unit, StringComparison.OrdinalIgnoreCase));
        return row is not null && row.Grounds.Contains(3);
    }

    /// <summary>An object picture: from the common archive first, then from the animated or
    /// the still one; a missing one is listed unless quiet.</summary>
    private void Obj(string name, string layer, int x, int y, int sx, int sy, string? source,
        bool quiet = false) {
        // The common archive wins; otherwise the animated or still archive is chosen by how the
        // scene was built.
        if ((Find("IsoCmon", name) ?? Find(_animated ? "IsoAnim" : "IsoStill", name)) is { } art)
            Put(art, layer, x, y, sx, sy, source);
        else if (!quiet)
            _missing.Add(name);
    }

    /// <summary>Forest on every land cell of terrain 1 to 6, with the group and image the
    /// looks give for that cell.</summary>
    private void AddTrees() {
        var map = _looks.Map;
        for (int x = 0; x < map.Size; x++)
            for (int y = 0; y < map.Size; y++) {
                var cell = map.Tiles[x, y];
                if (cell.Ground != Ground.Forest || cell.Terrain is < 1 or > 6) continue;
                // Terrain 2, group 3 and image 7 give DWF0307.
                Add("IsoTerrn", $"{TerrainCodes[cell.Terrain]}F{_looks.TreeGroup[x, y]:00}{_looks.TreeImage[x, y]:00}",
                    "TREES", x, y, 1, 1, $"лес {x},{y}");
            }
    }

    /// <summary>A road cell: one of the <c>ROADnn…</c> pictures of its index, picked by the
    /// cell's variant.</summary>
    private void AddRoad(RoadLook r) {
        var prefix = $"ROAD{r.Index:00}";
        // Only names of six to eight characters that start with the prefix count. Sorting makes a
        // variant pick the same picture whatever the archive's order. A missing archive leaves the
        // list empty.
        var images = (_gfx.Archive("IsoTerrn")?.Images.Select(i => i.Name) ?? [])
            .Where(n => n.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                && n.Length is >= 6 and <= 8)
            .Order(StringComparer.OrdinalIgnoreCase).ToList();
        if (images.Count == 0) {
            _missing.Add(prefix);
            return;
        }
        // The double modulo keeps negative variants in range: variant -1 with 3 pictures picks the
        // last.
        Add("IsoTerrn", images[((r.Variant % images.Count) + images.Count) % images.Count],
            "ROADS", r.X, r.Y, 1, 1, r.Id);
    }

    public IReadOnlyList<string> Missing => _missing;

    /// <summary>The selection mark on the stack's cell and the route after it: normal steps up
    /// to the reachable part, then out-of-reach or action steps; when an action ends the route,
    /// the last reachable step shows a battle or, for <paramref name="noble"/>, a negotiation.
    /// The marks are not kept in the scene.</summary>
    public IReadOnlyList<MapSprite> Marks(
        (int X, int Y)? selected, IReadOnlyList<(int X, int Y)> path, int reachable,
        bool actionAtEnd, bool noble = false) {
        ArgumentNullException.ThrowIfNull(path);
        var mark = _sprites.Count;
        if (selected is { } cell)
            Add("IsoCmon", "SELECTED", "SYM_STACK_SEL", cell.X, cell.Y, 1, 1, "выбор");
        // With reachable 0 or less, no step is normal and no battle or negotiation mark is drawn.
        var normal = reachable > 0;
        // Starts at 1 because path[0] is the stack's own cell, which only the selection marks.
        for (var i = 1; i < path.Count; i++) {
            var art = normal ? "MOVENORMAL"
                : actionAtEnd ? "MOVEOUT" : "MOVEACTION";
            // Take a path of 5 cells with reachable 2. Steps 1 and 2 are normal, but step 2
            // becomes battle or negotiation when an action ends the route. Steps 3 and 4 are out
            // or action. When reachable is at least the path's length, every step is normal.
            if (i == reachable) {
                normal = false;
                if (actionAtEnd) art = noble ? "MOVENEGO" : "MOVEBATTLE";
            }
            Add("IsoCmon", art, "SYM_MOVE_PATH", path[i].X, path[i].Y, 1, 1, $"путь {i}");
        }

        var layers = _sprites.Skip(mark).OrderBy(m => m.Key).ThenBy(m => m.Y).ThenBy(m => m.X)
            .ToList();
        _sprites.RemoveRange(mark, _sprites.Count - mark);
        return layers;
    }

    /// <summary>The highlight over the tile under the cursor, drawn even under fog; not kept in
    /// the scene.</summary>
    public MapSprite? Highlight(int x, int y) {
        if (!_looks.Map.Contains(x, y)) return null; // outside the map: nothing to draw
        var mark = _sprites.Count;
        Add("IsoCmon", "TILE_HIGHLIGHT", "TILE_HIGHLIGHT", x, y, 1, 1, "подсветка", fog: true);
        // Missing highlight art is listed in Missing on every call, and nothing is returned.
        if (_sprites.Count == mark) return null;
        var result = _sprites[^1];
        _sprites.RemoveAt(_sprites.Count - 1);
        return result;
    }

    /// <summary>Adds a picture from an archive by its name; a missing one is listed unless
    /// quiet.</summary>
    private void Add(string archive, string name, string layer, int x, int y, int sx, int sy,
        string? source, bool shadow = false, bool quiet = false, bool fog = false) {
        if (Find(archive, name) is { } art) Put(art, layer, x, y, sx, sy, source, shadow, fog);
        else if (!quiet) _missing.Add(name);
    }

    /// <summary>Places a picture on its footprint's anchor tile; anything but fog is left out
    /// where the fog hides it.</summary>
    private void Put(ArtRef art, string layer, int x, int y, int sx, int sy, string? source,
        bool shadow = false, bool fog = false) {
        var (ax, ay, dx) = Anchor(x, y, sx, sy);
        // Culling tests the whole footprint and the picture's height, not just the anchor.
        if (!fog && _fog is not null
            && MapFog.Hides(Hidden, ax, ay, sx, sy, art.Height, _looks.Map.Size)) return;
        var (px, py) = Place(ax, ay, art.Width, art.Height, dx);
        _sprites.Add(new MapSprite(art.Archive, art.Name, art.Anim, art.Frames, px, py,
            art.Width, art.Height, _art.Layer(layer), ax, ay, source, shadow));
    }

    private ArtRef? Find(string archive, string name) {
        // A still image wins over an animation of the same name and counts as one frame.
        if (_gfx.Image(archive, name) is { } image)
            return new ArtRef(archive, image.Name, false, 1, image.W, image.H);
        if (_gfx.Anim(archive, name) is { } anim)
            return new ArtRef(archive, anim.Name, true, anim.Frames.Count, anim.W, anim.H);
        return null;
    }

    /// <summary>
    /// Cells off the map are not water, so objects there take the land art.
    /// </summary>
    private bool IsWater(int x, int y) => _looks.Map.Contains(x, y) && _looks.Map.Tiles[x, y].Ground == Ground.Water;

    /// <summary>The player's race id in upper case, or the neutral race.</summary>
    private string PlayerRace(string player) =>
        _looks.Map.Players.TryGetValue(player, out var value) && value.RaceId.Length > 0
            ? value.RaceId.ToUpperInvariant()
            : NeutralRace;

    /// <summary><c>G000RR0004</c> → index 4: the number after the sixth character of a race id;
    /// neutral when it isn't one.</summary>
    private static int RaceIndex(string raceId) {
        // G000RR0004 gives "0004", so 4. Any other length or a non-numeric tail also gives 4.
        return raceId.Length == 10 && int.TryParse(raceId[6..], out var n) ? n : 4;
    }

    /// <summary>Fortress code for a race index, <c>NE</c> when out of range.</summary>
    private static string Race(int index) =>
        index is >= 0 and < 6 ? RaceCodes[index] : "NE";
}
