using D2.Rules.Map;

namespace D2.Data.Map;

/// <summary>
/// The overlay palette: the switches that decide which layers the world draws.
///
/// The two palette screens both write one of these; the only decision left is
/// which screen the world is drawn under.
/// </summary>
public sealed class MapPalette
{
    public const string Pal = "DLG_ISO_PAL";
    public const string LandScreen = "DLG_ISO_LAND";

    /// <summary>
    ///     Banner colours are shared by the whole client, so this lives outside any game.
    /// </summary>
    public static bool Banners { get; set; }

    public bool Resources { get; set; } = true;

    public bool Land { get; set; }

    /// <summary>
    /// Land true selects the land-repartition screen, false the plain palette, so flipping Land
    /// moves the world to the other screen.
    /// </summary>
    public string Screen => Land ? LandScreen : Pal;
}
