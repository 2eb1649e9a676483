/// <summary>
/// A battle action button's icon: its file stem and its pixel
/// placement within the atlas.
/// </summary>
namespace D2.Data.Gfx;

/// <param name="Name">Icon file stem, e.g. "ATTACK".</param>
/// <param name="X">Pixel X within the atlas.</param>
/// <param name="Y">Pixel Y within the atlas.</param>
public readonly record struct BattlePanelIcon(
    string Name,
    int X,
    int Y);
