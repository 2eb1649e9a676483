// Stand-in generator for the original game's installed folder: blank placeholder pictures and the capital scene.
namespace GameFolder;

internal static class Art
{
    private static readonly (byte, byte, byte) Grey = (96, 96, 96);

    /// <summary>A blank portrait (UNITIDFACE) for every unit type.</summary>
    public static Ff Faces()
    {
        var ff = new Ff();
        for (int race = 0; race < 2; race++)
            for (int n = 1; n <= 6; n++)
                ff.Plain(Tables.Unit(race, n) + "FACE", 64, 64, Grey);
        return ff;
    }

    /// <summary>Capital scenes: a background layer a race, with no clickable area.</summary>
    public static string CapitalDat() =>
        "; stand-in capital scenes\r\n[HUMAN]\r\nLAYER_0=,CAPITAL_HU_BG,0,0,0,-1,-1,-1,-1\r\n"
        + "LAYER_1=G000BB0001,CAPITAL_HU_GUILD,0,100,120,100,120,180,200\r\n"
        + "[UNDEAD]\r\nLAYER_0=,CAPITAL_UN_BG,0,0,0,-1,-1,-1,-1\r\n"
        + "LAYER_1=G000BB0003,CAPITAL_UN_GUILD,0,100,120,100,120,180,200\r\n";
}
