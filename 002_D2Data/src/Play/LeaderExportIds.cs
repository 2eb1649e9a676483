namespace D2.Data.Play;

// Ids a leader export writes (GameSession.ExportSources / ExportAbilities), grouped under the
// names the export lists use.

/// <summary>Attack source ids of the export's first, fifth and ninth immunity slots.</summary>
internal static class GameData
{
    public const int Surface = 0;
    public const int DungeonOne = 4;
    public const int DungeonTwo = 8;
}

/// <summary>The remaining attack source ids of the export's immunity slots.</summary>
internal static class ShardSurface
{
    public const int BItem = 1;
    public const int Mountain = 2;
    public const int Ruins = 3;
    public const int BTerr = 5;
    public const int BMisl = 6;
    public const int Custom = 7;
    public const int Ccomnt = 9;
    public const int Ambient = 10;
    public const int Init = 11;
}

/// <summary>Leader ability ids the export carries, in the order the leader card lists them.</summary>
internal static class AbilityId
{
    public const int Haste = 7;
    public const int Missile = 8;
    public const int Breath = 9;
    public const int Jadow = 10;
    public const int Whammy = 13;
    public const int Regeneration = 3;
    public const int Healer = 6;
    public const int HealingTouch = 14;
}
