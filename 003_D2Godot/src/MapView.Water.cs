/*
 * Draws an animated water layer under the map and switches between still and animated iso
 * graphics. BuildWater loads the water frames and makes one tiled sprite over the map bounds;
 * StepWater then swaps its texture on a fixed clock. Toggling AnimatedIso or changing the viewer
 * rebuilds ground and scene. Spell textures are cached per path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using D2.Data.Gfx;
using D2.Rules.Map;

namespace D2.Godot;

public partial class MapView : Node2D
{
    /// <summary>
    /// True only after BuildWater loaded at least one frame.
    /// </summary>
    public bool WaterAnimated => _waterFrames.Length != 0;

    public bool AnimatedIso
    {
        get => _animatedIso;
        set
        {
            if (_animatedIso == value) return;
            _animatedIso = value;
            if (_water != null) _water.Visible = value;
            // Before chunks exist, only the flag and water visibility change; the rebuild waits.
            if (_chunks == null) return;
            _chunks = Chunks(Map);
            RefreshGround();
            Reload();
            GD.Print($"animiso {(value ? 1 : 0)} IsoStill={Scene.Sprites.Count(s => s.Archive == "IsoStill")} IsoAnim={Scene.Sprites.Count(s => s.Archive == "IsoAnim")}");
        }
    }

    void BuildWater()
    {
        var anim = GameData.Content.Gfx.Anim("IsoAnim", WaterAnim);
        if (anim == null) return;
        // Frame paths whose files are absent are dropped, so fewer frames than the animation lists
        // may load.
        _waterFrames = GfxAssets.FramePaths(anim, GameData.GfxRoot).Where(System.IO.File.Exists)
            .Select(p => ImageTexture.CreateFromImage(GfxTextures.Canvas(p))).ToArray();
        // With no frames, no water sprite is made here, so StepWater returns early.
        if (_waterFrames.Length == 0) return;
        // Origin snaps down and size up to the tile grid, e.g. X=-70, End.X=100, tile 64: ox=-128,
        // w=ceil(228/64)*64=256.
        float ox = MathF.Floor(_bounds.Position.X / WaterTile) * WaterTile;
        float oy = MathF.Floor(_bounds.Position.Y / WaterTile) * WaterTile;
        float w = MathF.Ceiling((_bounds.End.X - ox) / WaterTile) * WaterTile;
        float h = MathF.Ceiling((_bounds.End.Y - oy) / WaterTile) * WaterTile;
        _water = new()
        {
            Name = "Water",
            Texture = _waterFrames[0],
            Centered = false,
            Position = new Vector2(ox, oy),
            RegionEnabled = true,
            RegionRect = new Rect2(0, 0, w, h),
            TextureRepeat = CanvasItem.TextureRepeatEnum.Enabled,
            TextureFilter = CanvasItem.TextureFilterEnum.Nearest,
        };
        AddChild(_water);
        GD.Print($"water кадров={_waterFrames.Length} плитка={WaterTile}");
    }

    /// <summary>Кадры воды поочерёдно.</summary>
    void StepWater(double delta)
    {
        if (_water == null) return;
        _waterClock += delta;
        if (_waterClock < WaterFrameSeconds) return;          // 15 fps
        // Leftover time is kept so frame timing doesn't drift, but at most one frame advances per
        // call.
        _waterClock %= WaterFrameSeconds;
        _waterFrame = (_waterFrame + 1) % _waterFrames.Length;
        _water.Texture = _waterFrames[_waterFrame];
    }

    /// <summary>Смена наблюдающего игрока: сбрасывает анимации, селект и превью,
    /// пересобирает подложку и сцену.</summary>
    public void ChangeViewer(string viewer)
    {
        // Case-insensitive, so the same viewer in another case changes nothing.
        if (string.Equals(Viewer, viewer, StringComparison.OrdinalIgnoreCase)) return;
        Viewer = viewer;
        ResetAnimations();
        _selected = null;
        _selectionHeld = false;
        SelectedFort = null;
        _preview = null;
        _target = null;
        RefreshGround();
        Reload();
        Marks();
        Changed?.Invoke();
    }

    /// <summary>
    /// Static cache shared by all views; each path is loaded once, on first request.
    /// </summary>
    static Texture2D Texture(string path) =>
        SpellTextures.TryGetValue(path, out var texture)
            ? texture
            : SpellTextures[path] = ImageTexture.CreateFromImage(GfxTextures.Canvas(path));
}
