using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using D2.Data.Gfx;
using D2.Rules.Map;
using Godot;
using Image = Godot.Image;

namespace D2.Godot;

/// <summary>
/// Composes a whole map's ground with the shared C# <see cref="GroundComposer"/>, a function of
/// cells and the map seed fed by a <see cref="GfxAssets"/>-backed <c>IGroundArt</c>
/// (<see cref="GroundArt"/>), and turns the result into one engine <see cref="Image"/>.
///
/// Prints one summary line (ground types, image size, painted coverage, magenta pass-through
/// count, render time, pixel hash) and quits: success when no magenta remains and more than
/// 49% of the image is painted.
///
///   godot --headless --path godot res://scenes/dev/GroundTest.tscn -- [--map file.sg|file.json] [--png file.png]
/// </summary>
public partial class GroundTest : Node
{
    public override void _Ready()
    {
        var args = OS.GetCmdlineUserArgs();
        // Optional. When null, no PNG is written.
        var png = MapSource.Arg(args, "--png");

        try
        {
            var (state, name) = MapSource.Load(args);
            var scenario = Path.GetFileNameWithoutExtension(name);
            var cells = MapSource.GroundCells(state);
            var size = state.Size;
            var composer = new GroundComposer(cells, state.MapSeed, new GroundArt(GameData.Content.Gfx, GameData.GfxRoot));
            var (x, y, width, height) = GroundChunks.MapBounds(size);

            // Timing covers Render only, not map loading or building the engine image.
            var started = DateTime.UtcNow;
            var rendered = composer.Render(x, y, width, height);
            var ms = (DateTime.UtcNow - started).TotalMilliseconds;

            var frame = Image.CreateFromData(rendered.Width, rendered.Height, false, Image.Format.Rgba8, rendered.Pixels);
            if (png != null)
                frame.SavePng(GameData.FromProject(png));

            long paintedGround = 0, magenta = 0;
            var pixels = rendered.Pixels;
            // Four bytes per pixel. Any nonzero alpha counts as painted, and exact 255,0,255
            // counts as magenta whatever its alpha.
            for (var i = 0; i < pixels.Length; i += 4)
            {
                if (pixels[i + 3] != 0)
                    paintedGround++;
                if (pixels[i] == 255 && pixels[i + 1] == 0 && pixels[i + 2] == 255)
                    magenta++;
            }
            // Per-type cell counts with absent types dropped, e.g. two types with 120 and 4 cells
            // print as Name:120,Name:4.
            var types = string.Join(",",
                Enum.GetValues<GroundType>().Select(t => $"{t}:{cells.Cast<GroundType>().Count(c => c == t)}")
                    .Where(s => !s.EndsWith(":0", StringComparison.Ordinal)));

            // For example, 3000 painted pixels in an 80x50 image give 0.7500.
            var coverage = (double)paintedGround / (width * height);
            // Spaces become underscores and numbers use the invariant culture, so the line stays
            // parseable as space-separated key=value pairs.
            GD.Print($"ground scenario={scenario.Replace(' ', '_')} size={size} seed={state.MapSeed} types={types} image={width}x{height} " +
                     $"painted={coverage.ToString("F4", CultureInfo.InvariantCulture)} magenta={magenta} ms={ms:F0} " +
                     $"sha={Convert.ToHexString(SHA256.HashData(pixels)).Substring(0, 16).ToLowerInvariant()}");

            // Passes only with zero magenta and coverage above 0.49.
            GetTree().Quit(magenta == 0 && coverage > 0.49 ? 0 : 1);
        }
        catch (Exception e) when (e is IOException or InvalidDataException or FormatException or KeyNotFoundException)
        {
            GD.PrintErr($"GroundTest: {e.GetType().Name}: {e.Message}");
            GetTree().Quit(1);
        }
    }
}
