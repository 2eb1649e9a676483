// Stand-in generator for the original game's installed folder: blank placeholder pictures and the capital scene.
namespace GameFolder;

internal static class Art
{
    private static readonly (byte, byte, byte) Grey = (96, 96, 96);

    /// <summary>Every unit type: nine a race and the summoned sprite.</summary>
    private static IEnumerable<string> Units() =>
        Enumerable.Range(0, 2).SelectMany(race => Enumerable.Range(1, 9).Select(n => Tables.Unit(race, n))).Append(Tables.Sprite);

    /// <summary>A blank portrait (UNITIDFACE) for every unit type and the round lord portraits of both playable races.</summary>
    public static Ff Faces()
    {
        var ff = new Ff();
        foreach (var unit in Units()) ff.Plain(unit + "FACE", 64, 64, Grey).Plain(unit + "FACEB", 150, 150, Grey);
        foreach (var race in new[] { Tables.Race0, Tables.Race1 })
            for (int face = 1; face <= 4; face++) ff.Plain($"{race}LORD{face}", 64, 64, Grey);
        return ff;
    }

    /// <summary>The lords' portraits, large and small: faces 1–4 of both playable races and the neutral lord's one.</summary>
    public static Ff Lords()
    {
        var ff = new Ff();
        foreach (var (race, faces) in new[] { ("HU", 4), ("UN", 4), ("NE", 1) })
            for (int face = 1; face <= faces; face++)
                ff.Plain($"LORD{race}L{face:00}", 100, 120, Grey).Plain($"LORD{race}S{face:00}", 60, 72, Grey);
        return ff;
    }

    /// <summary>Battle art: the neutral and the undead fields' backgrounds and the marks under units and around panel cells.</summary>
    public static Ff Battle()
    {
        var ff = new Ff().Plain("NEUTRAL_0_BG", 800, 600, (60, 70, 50)).Plain("UNDEAD_0_BG", 800, 600, (50, 40, 60))
            .Plain("MRKEMPTYSMALL", 100, 40, Grey);
        foreach (var kind in new[] { "PLY", "SEL", "ISEL", "HEA", "MRK", "MRKCUR" })
            foreach (var size in kind.StartsWith("MRK") ? new[] { "SMALL", "LARGE" } : new[] { "SMALL", "LARGE", "ALL" })
                ff.Plain(kind + size, size == "SMALL" ? 100 : 200, 40, Grey);
        return ff;
    }

    /// <summary>Battle figures: every unit standing, striking and hit, with its shadow, on either side; one frame each.</summary>
    public static Ff BatUnits()
    {
        var ff = new Ff();
        foreach (var unit in Units())
            foreach (var action in new[] { "IDLE", "HMOV", "HHIT" })
                foreach (var layer in new[] { "S1", "A1" })
                    foreach (var side in new[] { 'A', 'D' })
                    {
                        string anim = $"{unit}{action}{layer}{side}00";
                        ff.Frame(anim + "F0", unit.EndsWith('6') ? 200 : 100, 120, Grey).Anim(anim, anim + "F0");
                    }
        return ff;
    }

    /// <summary>A ground pattern (192x192 tile) for each land, as the map's ground is composed from them.</summary>
    public static Ff Ground()
    {
        var ff = new Ff();
        foreach (var land in new[] { "HU", "DW", "HE", "UN", "NE", "EL" }) ff.Plain(land + "_00", 192, 192, (70, 90, 50));
        return ff;
    }

    /// <summary>Terrain art: the fog of every side mask (five variants each) and its frames at the map's edge.</summary>
    public static Ff IsoTerrn()
    {
        var ff = new Ff();
        for (int mask = 0; mask < 16; mask++)
        {
            for (int v = 0; v < 5; v++) ff.Plain($"FOG{mask:00}{v}", 64, 32, (20, 20, 24));
            if (mask > 0) ff.Plain($"FOGBORDER{mask:00}", 64, 32, (10, 10, 12));
        }
        return ff;
    }

    /// <summary>Common map objects: the capitals (and taken ones) and their shields, the selection, route and highlight marks.</summary>
    public static Ff IsoCmon()
    {
        var ff = new Ff();
        // a capital's art is named by the number of its owner's race id (0 HU, 1 DW, ...)
        foreach (var (race, code) in new[] { (Tables.Race0, "HU"), (Tables.Race1, "DW") })
            ff.Plain($"G000FT0000{code}0", 320, 200, Grey).Plain($"G000FT0000{code}C0", 320, 200, Grey).Plain(race + "SHLC8", 32, 32, Grey);
        foreach (var mark in new[] { "SELECTED", "MOVENORMAL", "MOVEOUT", "MOVEACTION", "MOVEBATTLE", "MOVENEGO", "TILE_HIGHLIGHT" })
            ff.Plain(mark, 64, 32, Grey);
        // the sites, a ruin (and looted), a bag on land and a village of level 1
        foreach (var site in new[] { "G000SI0000MERH00", "G000SI0000MAGE00", "G000SI0000MERC00", "G000SI0000TRAI00", "G000RU0000000",
                     "G000RU0000100", "G000BG0000100", "G000FT0000NE1" })
            ff.Plain(site, 192, 96, Grey);
        return ff;
    }

    /// <summary>Leaders (and the thief and rod planter) on the map: standing and walking, in the eight facings.</summary>
    public static Ff IsoUnit()
    {
        var ff = new Ff();
        for (int race = 0; race < 2; race++)
            foreach (var n in new[] { 1, 2, 3, 7, 8 })
                foreach (var action in new[] { "STOP", "MOVE" })
                    for (int facing = 0; facing < 8; facing++)
                        ff.Plain($"{Tables.Unit(race, n)}{action}{facing}", 64, 64, Grey);
        return ff;
    }

    /// <summary>Capital scenes: a background layer a race, with no clickable area.</summary>
    public static string CapitalDat() =>
        "; stand-in capital scenes\r\n[HUMAN]\r\nLAYER_0=,CAPITAL_HU_BG,0,0,0,-1,-1,-1,-1\r\n"
        + "LAYER_1=G000BB0001,CAPITAL_HU_GUILD,0,100,120,100,120,180,200\r\n"
        + "[UNDEAD]\r\nLAYER_0=,CAPITAL_UN_BG,0,0,0,-1,-1,-1,-1\r\n"
        + "LAYER_1=G000BB0003,CAPITAL_UN_GUILD,0,100,120,100,120,180,200\r\n";
}
