/*
 * Finds the first subdirectory under BatUnits/anims whose name contains IDLEA1A, looks that anim
 * up in the game content by directory name, and loads its frame images into one looping 10 fps
 * "idle" animation. The sprite then plays it centered in the viewport at double scale. A missing
 * directory or zero loaded frames prints an error and quits with code 1.
 */
using System.IO;
using D2.Data.Gfx;
using Godot;

namespace D2.Godot;

/// <summary>
/// Plays a decoded idle anim through an <see cref="AnimatedSprite2D"/> — the Godot proof that
/// BLTZ/WRP imagery runs as ordinary engine frames.
///
/// Exits after the first frame unless <c>--show</c> is given, which stays open.
/// </summary>
public partial class AnimTest : AnimatedSprite2D
{
    public override void _Ready()
    {
        var animsRoot = $"{GameData.GfxRoot}/BatUnits/anims";
        var dir = FindIdleAnimDir(animsRoot);

        var frames = new SpriteFrames();
        frames.AddAnimation("idle");
        frames.SetAnimationLoop("idle", true);
        frames.SetAnimationSpeed("idle", 10);

        // A null dir skips loading, so count is 0 and the error path runs, naming the anims root
        // instead.
        var count = dir == null ? 0 : LoadFrames(dir, frames);
        if (count == 0)
        {
            GD.PrintErr($"AnimTest: no frames in {dir ?? animsRoot}");
            GetTree().Quit(1);
            return;
        }

        SpriteFrames = frames;
        Play("idle");
        GD.Print($"frames: {count}");

        Position = GetViewportRect().Size / 2;
        Scale = new Vector2(2, 2);

        var show = false;
        foreach (var arg in OS.GetCmdlineUserArgs())
            if (arg == "--show")
                show = true;
        if (!show)
            GetTree().Quit(0);
    }

    private static string? FindIdleAnimDir(string animsRoot)
    {
        using var dir = DirAccess.Open(animsRoot);
        if (dir == null)
            return null;
        dir.ListDirBegin();
        // GetNext returns an empty string once the listing is exhausted, ending the loop.
        for (var name = dir.GetNext(); name != ""; name = dir.GetNext())
        {
            if (dir.CurrentIsDir() && name.Contains("IDLEA1A"))
            {
                // The early return ends the listing here too, before the open DirAccess is
                // disposed.
                dir.ListDirEnd();
                return $"{animsRoot}/{name}";
            }
        }
        dir.ListDirEnd();
        return null;
    }

    private static int LoadFrames(string animDir, SpriteFrames frames)
    {
        var anim = GameData.Content.Gfx.Anim("BatUnits", Path.GetFileName(animDir));
        if (anim == null)
            return 0;
        foreach (var path in GfxAssets.FramePaths(anim, GameData.GfxRoot))
        {
            // Missing frame files are skipped, so the result can be smaller than the anim's frame
            // list.
            if (!File.Exists(path))
                continue;
            var image = GfxTextures.Canvas(path);
            frames.AddFrame("idle", ImageTexture.CreateFromImage(image));
        }
        // Counting from SpriteFrames reports only frames actually added.
        return frames.GetFrameCount("idle");
    }
}
