namespace D2.Data.Gfx;

/// <summary>The ground type.</summary>
public enum GroundType : byte
{
    /// <summary>
    /// Stored in a byte; the explicit values keep each ground's number fixed.
    /// </summary>
    Black = 0,
    Water = 1,
    Neutral = 2,
    Heretic = 3,
    Undead = 4,
    Human = 5,
    Elf = 6,
    Dwarf = 7,
}

/// <summary>
/// The world cell's art resources: ground patterns, masks, shore tiles and
/// the water background.
/// </summary>
public interface IGroundArt
{
    int PatternVariants(GroundType type);
    RgbaImage Pattern(GroundType type, int variant);

    /// <summary>
    /// Mask variants are counted per mask number, not per ground type.
    /// </summary>
    int MaskVariants(int mask);
    RgbaImage Mask(int mask, int variant);

    int ShoreVariants(int mask);
    RgbaImage Shore(int mask, int variant);

    RgbaImage WaterBackground { get; }
}
