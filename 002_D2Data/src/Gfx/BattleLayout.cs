using D2.Data.Ui;

namespace D2.Data.Gfx;

/// <summary>
/// How the battle screen is put together from the attacker's point of view and its
/// mirrored replay (DelphiBattle.pas): what is mirrored follows attacker versus
/// defender, whether the whole test runs mirrored is its own decision, and the two
/// differ in the shift, the background's direction and the left and right halves.
/// </summary>
public sealed record BattleLayout(bool OwnAttacks = true, bool Flipped = false)
{
    public const int ScreenWidth = 800;
    public const int MirrorShift = 173;
    public const int BackgroundLeft = -150;

    public static BattleLayout Default { get; } = new BattleLayout(true, false);

    /// <summary>
    /// The game's own test: DisplayBattle mirrors <c>F.x</c> into <c>800 - F.x</c>
    /// for the attackers and all particles, so their left and right halves trade
    /// places while a defender does not (Easy mode's gate defender on the right).
    /// </summary>
    public bool Mirrored => !OwnAttacks ^ Flipped;

    /// <summary>
    /// The attackers' side follows Flipped alone. Mirrored holds when exactly one of an enemy
    /// attack and Flipped is true, so a flipped enemy attack is drawn unmirrored.
    /// </summary>
    public bool AttackersLeft => !Flipped;

    public int Shift => Mirrored ? MirrorShift : 0;

    public int BackgroundX => Mirrored ? 0 : BackgroundLeft;

    public bool MainPanelRight => !Mirrored;

    public bool LeftSide(bool attacker) => attacker == AttackersLeft;

    public UiRect Mirror(UiRect rect)
    {
        // Reflects about the screen width: X 100 with width 50 becomes 650, so the right edge
        // lands where the left one was.
        return Mirrored ? rect with { X = ScreenWidth - rect.X - rect.Width } : rect;
    }
}
