/*
 * Renders a window of the map with the game's ground and sprite compositing, lines it up against a
 * reference screenshot and prints how many pixels agree. Run reads the command-line options,
 * builds the scene and the ground frame, then either takes the shift between frame and shot from
 * --shift or searches for it. It then overlays the outline image, scores the match, and can write
 * diff images and rank mismatches by sprite or by map cell. An owner array, filled during
 * compositing, ties each frame pixel to a sprite index, to ground (negative) or to the outline
 * marker, and the scoring and blame steps read it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Godot;
using D2.Data.Gfx;
using D2.Data.Map;
using D2.Data.Play;
using D2.Data.Ui;
using D2.Rules.Map;

namespace D2.Godot;

/// <summary>
/// Сравнитель: рисует карту теми же пикселями, что и игра, и печатает число
/// совпавших точек с эталонным снимком.
/// </summary>
public partial class ShotCompare : Node
{
    /// <summary>
    /// The reference is an 800×600 screen, of which Area is the 640×600 map part; Interface
    /// rectangles are in Area coordinates and are left out of scoring unless --nomask is given or
    /// the shot is synthetic.
    /// </summary>
    const int ScreenWidth = 800, ScreenHeight = 600, DefaultMargin = 96;
    static readonly (int X, int Y, int W, int H) Area = (0, 0, 640, 600);
    static readonly (int X, int Y, int W, int H)[] Interface =
        [(320, 0, 320, 25), (0, 565, 640, 25)];
    /// <summary>
    /// Owner value stamped on outline pixels, so blame can tell them from other negative,
    /// ground-owned pixels; OutlineStrip is the 46-pixel column at the right edge of Area that the
    /// shift search also skips.
    /// </summary>
    const int OutlineOwner = -2;
    static readonly (int X, int Y, int W, int H) OutlineStrip = (594, 0, 46, 600);

    /// <summary>
    /// Sprite pictures keyed by archive and name; a null result is stored too, so missing art is
    /// looked up only once.
    /// </summary>
    readonly Dictionary<(string, string), RgbaImage?> _images = [];

    public override void _Ready()
    {
        string[] args = OS.GetCmdlineUserArgs();
        // The process exit code is Run's return value; the listed exception types print their type
        // and message and exit with 1, while any other exception is not caught here.
        try { GetTree().Quit(Run(args)); }
        catch (Exception e) when (e is IOException or InvalidDataException or FormatException
                                    or ArgumentException or KeyNotFoundException)
        {
            GD.PrintErr($"ShotCompare: {e.GetType().Name}: {e.Message}");
            GetTree().Quit(1);
        }
    }

    int Run(string[] args)
    {
        (MapLooks looks, string path) = MapSource.LoadLooks(args);
        // "--player human" picks the first human player's Id; any other value is used as the
        // viewer id as given, and without the option the viewer is null.
        string? viewer = MapSource.Arg(args, "--player") is "human"
            ? looks.Map.Players.Values.FirstOrDefault(p => p.IsHuman)?.Id
            : MapSource.Arg(args, "--player");
        (int centerX, int centerY) = MapSource.Arg(args, "--center") is { } c
            ? Cell(c) : (looks.Map.Size / 2, looks.Map.Size / 2);
        // Margin is extra frame around Area on each side, giving the shift search room to move the
        // window.
        int margin = MapSource.Arg(args, "--margin") is { } m ? int.Parse(m, System.Globalization.CultureInfo.InvariantCulture) : DefaultMargin;
        string expected = MapSource.Arg(args, "--shot")
            ?? throw new ArgumentException("нужен --shot снимок.png или --shot self");

        MapScene scene = MapScene.Build(looks, GameData.Content.MapArt, GameData.Content.Gfx, false, viewer, null,
            Objectives(looks, path, viewer));
        (int ox, int oy) = GroundGeometry.CellOrigin(centerX, centerY);
        // With the default margin of 96, the frame is 832×792 and starts at (ox − 384, oy − 380),
        // so the centre cell's point (ox + 32, oy + 16) lands at the middle of Area.
        int left = ox + 32 - Area.W / 2 - margin, top = oy + 16 - Area.H / 2 - margin;
        int width = Area.W + 2 * margin, height = Area.H + 2 * margin;

        (ushort[] Stage, int BoardSize)? stage = args.Contains("--hash") ? null : GroundVariantDraws.ReadSaveState(path);
        // With --hash, no save state is read and draws stays null; the report line then shows
        // "хэш" for the variant source.
        GroundVariantDraws? draws = args.Contains("--hash") ? null : GroundVariantDraws.ForSave(stage?.Stage, stage?.BoardSize ?? 0, looks.Map.Size);
        RgbaImage frame = new GroundComposer(MapSource.GroundCells(looks.Map), looks.Map.MapSeed, new GroundArt(GameData.Content.Gfx, GameData.GfxRoot))
        { Hidden = scene.Hidden, Draws = draws,
          Rgb565 = !args.Contains("--rgb888") }
            .Render(left, top, width, height);
        bool r565 = !args.Contains("--rgb888");

        // One entry per frame pixel; MapComposite fills it, and the blame code reads negative
        // values as ground and non-negative values as indexes into scene.Sprites.
        int[] owner = new int[width * height];
        RgbaImage shot = MapComposite.Render(left, top, frame, scene.Sprites,
            s => (Picture(s), GfxBlending.Of(s, GameData.Content.Gfx)), r565, owner);

        // "self" cuts the reference out of the rendered frame itself, so its expected shift is
        // known (see SelfShot) and no interface mask applies.
        RgbaImage captured = expected == "self" ? SelfShot(shot, margin) : LoadShot(expected);
        bool synthetic = expected == "self";
        (int X, int Y, int W, int H)[]? mask = args.Contains("--nomask") || synthetic ? null : Interface;
        int dx, dy;
        if (MapSource.Arg(args, "--shift") is { } shift)
            (dx, dy) = Cell(shift);                         // координата эталона известна заранее, окно не нужно
        else
        {
            // The search runs before the outline is drawn, so the outline strip is skipped along
            // with the interface rectangles; a self shot is searched over the whole Area.
            ShotMatch found = MapComposite.Match(shot, captured, Area, margin,
                synthetic ? null : [.. mask ?? [], OutlineStrip]);
            (dx, dy) = (found.Dx, found.Dy);
        }
        // The outline is placed only after the shift is fixed, at the same offset Score uses to
        // read the frame, and its pixels are tagged OutlineOwner in owner.
        if (!synthetic)
            if (Outline(r565) is { } frame565)
                MapComposite.Draw(shot, frame565, margin + dx - Area.X, margin + dy - Area.Y, GfxBlend.Opaque, r565,
                    (owner, OutlineOwner));

        ShotMatch match = MapComposite.Score(shot, captured, Area, margin, dx, dy, 1, mask);
        (int outline, int zone) = OutlineMatch(shot, captured, margin, match, owner, mask);

        if (MapSource.Arg(args, "--diff") is { } difOut)
            Save(MapComposite.Difference(shot, captured, Area, margin, match), difOut);
        if (MapSource.Arg(args, "--frame") is { } frameOut)
            Save(shot, frameOut);
        string mapName = Path.GetFileNameWithoutExtension(path).Replace(' ', '_');
        GD.Print(string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"shotcompare карта={mapName} зритель={viewer ?? "-"} центр={centerX},{centerY} сдвиг={match.Dx},{match.Dy} " +
            $"равно={match.Equal:F4} близко={match.Near:F4} разница={match.MeanDiff:F2} " +
            $"точек={match.Points} картинок={scene.Sprites.Count} цвет={(r565 ? "565" : "888")} " +
            $"варианты={(draws?.Origin ?? "хэш").Replace(' ', '_')} рамка={outline}/{zone}"));

        if (MapSource.Arg(args, "--blame") is { } blame)
        {
            // Sums mismatching pixels per owner and prints the N largest, where N is the --blame
            // value; -2 is printed as the outline, other negatives as ground, and the rest as the
            // sprite's archive, name and source.
            foreach ((int item, int count) in MapComposite.Blame(shot, captured, Area, margin, match, owner, mask)
                .OrderByDescending(p => p.Value).Take(int.Parse(blame, System.Globalization.CultureInfo.InvariantCulture)))
            {
                GD.Print(FormattableString.Invariant($"blame {(item == OutlineOwner ? "рамка" : item < 0 ? "земля" : $"{scene.Sprites[item].Archive}/{scene.Sprites[item].Name} {scene.Sprites[item].Source}")} точек={count}"));
            }
        }
        if (MapSource.Arg(args, "--blame-ground") is { } blameGround)
        {
            Dictionary<(int, int), int> byCell = [];
            // Walks every Area pixel at the chosen shift and counts RGB mismatches on
            // ground-owned, unmasked pixels per map cell, converting frame coordinates back to
            // world coordinates by adding left and top.
            for (int y = 0; y < Area.H; y++)
                for (int x = 0; x < Area.W; x++)
                {
                    int frameX = margin + match.Dx + x, frameY = margin + match.Dy + y;
                    int ia = shot.Offset(frameX, frameY), ib = captured.Offset(Area.X + x, Area.Y + y);
                    // Only the first three bytes are compared, so alpha differences are ignored;
                    // ia / 4 turns the byte offset into the pixel index used by owner.
                    if (owner[ia / 4] < 0
                        && (mask is null || !mask.Any(r => x >= r.X && y >= r.Y && x < r.X + r.W && y < r.Y + r.H))
                        && !captured.Pixels.AsSpan(ib, 3).SequenceEqual(shot.Pixels.AsSpan(ia, 3)))
                    {
                        (int cx, int cy) = GroundGeometry.CellAt(left + frameX, top + frameY);
                        byCell[(cx, cy)] = byCell.GetValueOrDefault((cx, cy)) + 1;
                    }
                }
            foreach ((var cellKey, int count) in byCell.OrderByDescending(p => p.Value).Take(int.Parse(blameGround, System.Globalization.CultureInfo.InvariantCulture)))
            {
                (int cx, int cy) = cellKey;
                // Cells outside the map can occur near the window edge, so the tile lookup clamps
                // coordinates to 0..Size−1 while the printed cell stays unclamped.
                GD.Print(FormattableString.Invariant($"ground {cx},{cy} точек={count} тип={looks.Map.Tiles[Math.Clamp(cx, 0, looks.Map.Size - 1), Math.Clamp(cy, 0, looks.Map.Size - 1)].Ground}"));
            }
            GD.Print(FormattableString.Invariant($"ground клеток={byCell.Count} точек={byCell.Values.Sum()}"));
        }
        return 0;
    }

    RgbaImage? Picture(MapSprite s)
    {
        // An animated sprite uses the path of its first frame; when neither an animation nor an
        // image resolves to an existing file, null is cached and returned.
        if (_images.TryGetValue((s.Archive, s.Name), out RgbaImage? known)) return known;
        GfxAssets gfx = GameData.Content.Gfx;
        string? path = s.Anim && gfx.Anim(s.Archive, s.Name) is { } anim
            ? GfxAssets.FramePaths(anim, GameData.GfxRoot)[0]
            : gfx.Image(s.Archive, s.Name) is { } image ? GfxAssets.PathOf(image, GameData.GfxRoot) : null;
        RgbaImage? result = null;
        if (path is not null && File.Exists(path))
        {
            global::Godot.Image godot = GfxTextures.Canvas(path);
            godot.Convert(global::Godot.Image.Format.Rgba8);
            result = new(godot.GetWidth(), godot.GetHeight(), godot.GetData());
        }
        return _images[(s.Archive, s.Name)] = result;
    }

    static RgbaImage? Outline(bool rgb565)
    {
        UiAsset? asset = GameData.Content.Assets.FirstOrDefault(a => a.Name == "ISO_OUTLINE");
        string? path = asset is null ? null : UiAssets.PathOf(asset, GameData.UiAssetsRoot);
        if (path is null || !File.Exists(path)) return null;
        global::Godot.Image godot = global::Godot.Image.LoadFromFile(path);
        godot.Convert(global::Godot.Image.Format.Rgba8);
        RgbaImage result = new(godot.GetWidth(), godot.GetHeight(), godot.GetData());
        // In 565 mode the outline colours are reduced the same way as the frame, so that exact RGB
        // comparison can still match.
        if (rgb565) MapComposite.To565(result);
        return result;
    }

    /// <summary>
    /// Сколько точек владельца-знака OutlineOwner (-2) окна совпало с
    /// эталоном, и сколько их вообще.
    /// </summary>
    static (int Matched, int Total) OutlineMatch(RgbaImage frame, RgbaImage shot,
        int margin, ShotMatch match, int[] owner, (int X, int Y, int W, int H)[]? mask)
    {
        int matched = 0, total = 0;
        for (int y = 0; y < Area.H; y++)
            for (int x = 0; x < Area.W; x++)
            {
                int ia = frame.Offset(margin + match.Dx + x, margin + match.Dy + y);
                int ib = shot.Offset(Area.X + x, Area.Y + y);
                // Counts only pixels stamped with the outline marker, applying the same
                // Area-coordinate mask test as scoring.
                if (owner[ia / 4] != OutlineOwner) continue;
                if (mask is not null && mask.Any(r => x >= r.X && y >= r.Y && x < r.X + r.W && y < r.Y + r.H)) continue;
                total++;
                if (shot.Pixels.AsSpan(ib, 3).SequenceEqual(frame.Pixels.AsSpan(ia, 3))) matched++;
            }
        return (matched, total);
    }

    /// <summary>Эталон загружается и масштабируется до 800×600 (только 4:3).</summary>
    static RgbaImage LoadShot(string file)
    {
        global::Godot.Image godot = global::Godot.Image.LoadFromFile(file)
            ?? throw new FileNotFoundException($"нет снимка {file}", file);
        // A 1600×1200 shot passes the 4:3 check (1600·3 = 1200·4 = 4800) and is scaled with
        // nearest-neighbour; 1280×720 fails (3840 ≠ 2880) and throws.
        if (godot.GetWidth() != ScreenWidth || godot.GetHeight() != ScreenHeight)
        {
            if (godot.GetWidth() * 3 != godot.GetHeight() * 4)
                throw new FormatException($"снимок {godot.GetWidth()}×{godot.GetHeight()} — не 4:3");
            godot.Resize(ScreenWidth, ScreenHeight, global::Godot.Image.Interpolation.Nearest);
        }
        godot.Convert(global::Godot.Image.Format.Rgba8);
        return new RgbaImage(godot.GetWidth(), godot.GetHeight(), godot.GetData());
    }

    /// <summary>Эталон, вырезанный из самого холста кадра со сдвигом.</summary>
    static RgbaImage SelfShot(RgbaImage frame, int margin)
    {
        RgbaImage shot = new(ScreenWidth, ScreenHeight);
        // Each row of Area is copied from frame position (margin − 7, margin + 5 + y), so a
        // correct match finds dx = −7, dy = 5; pixels outside Area are left as the new image holds
        // them.
        for (int y = 0; y < Area.H; y++)
            frame.Pixels.AsSpan(frame.Offset(margin - 7, margin + 5 + y), Area.W * 4)
                .CopyTo(shot.Pixels.AsSpan(shot.Offset(Area.X, Area.Y + y)));
        return shot;
    }

    static void Save(RgbaImage image, string file)
    {
        global::Godot.Image godot = global::Godot.Image.CreateFromData(image.Width, image.Height, false, global::Godot.Image.Format.Rgba8, image.Pixels);
        godot.SavePng(GameData.FromProject(file));
    }

    static MapObjectives? Objectives(MapLooks looks, string path, string? viewer)
    {
        // Objectives are shown only for a known viewer on a .sg file; the session is built only to
        // ask it for that player's objective list, which is paired with the event zones.
        if (viewer is null || !path.EndsWith(".sg", StringComparison.OrdinalIgnoreCase)) return null;
        ScenarioEventSet events = EventLoader.Load(path);
        GameSession session = new(new GameState(GameInfo.FromMap(Path.GetFileNameWithoutExtension(path), looks), looks)
        { Events = events, EventProgress = EventProgress.From(events) }, GameData.Content.MapArt, GameData.Book);
        IReadOnlyList<string> objectives = session.Objectives(viewer);
        GD.Print($"objectives {viewer} {string.Join(",", objectives)}");
        return new MapObjectives(objectives, events.Zones);
    }

    static (int X, int Y) Cell(string text)
    {
        // Expects "x,y" as two invariant-culture integers, such as "40,12".
        string[] parts = text.Split(',');
        return (int.Parse(parts[0], System.Globalization.CultureInfo.InvariantCulture), int.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture));
    }
}
