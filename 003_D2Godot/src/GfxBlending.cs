using Godot;
using D2.Data.Gfx;

namespace D2.Godot;

/// <summary>how a record's frames land on what is already painted</summary>
public static class GfxBlending
{
    // a half-blended sprite draws at fifty percent
    const float HalfAlpha = 0.5f;

    static CanvasItemMaterial? _add, _subtract;

    /// <summary>
    /// One shared material per mode: every item using it sees any change made to it.
    /// </summary>
    static CanvasItemMaterial AddMaterial => _add ??= new CanvasItemMaterial { BlendMode = CanvasItemMaterial.BlendModeEnum.Add };
    static CanvasItemMaterial SubtractMaterial => _subtract ??= new CanvasItemMaterial { BlendMode = CanvasItemMaterial.BlendModeEnum.Sub };

    public static void Apply(CanvasItem item, GfxBlend blend)
    {
        // Each call resets all three properties, so an item reused with another mode drops earlier
        // alpha, material and hiding.
        item.Modulate = blend == GfxBlend.Half ? new Color(1, 1, 1, HalfAlpha) : Colors.White;
        item.Material = blend switch
        {
            GfxBlend.Add => AddMaterial,
            GfxBlend.Subtract => SubtractMaterial,
            _ => null,
        };
        item.Visible = blend != GfxBlend.Hidden;
    }

    /// <summary>what a sprite draws with — explicit blending wins, a shadow half-blends</summary>
    public static GfxBlend Of(MapSprite s, GfxAssets gfx)
    {
        var blend = gfx.BlendOf(s.Archive, s.Name, s.Anim);
        // Only a shadow with no explicit mode half-blends; a shadow marked Add keeps Add.
        return (s.Shadow && blend == GfxBlend.Opaque) ? GfxBlend.Half : blend;
    }
}
