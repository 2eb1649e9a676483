namespace D2.Data.Gfx;

/// <summary>
/// A picture of the battle screen: its file, where to place it and in which plane
/// (DelphiBattle.pas: PlacePicture, BackgroundPicture.Move, MonsterPicture /
/// AttackPicture / AttackPictureShadow planes).
/// </summary>
public sealed record BattleSprite(
    string Archive,
    string Name,
    int X,
    int Y,
    int Layer,
    string Source,
    bool Shadow = false);
