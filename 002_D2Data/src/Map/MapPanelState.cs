using D2.Rules.Map;

namespace D2.Data.Map;

/// <summary>
/// What the stat panel shows: the leader's face and line, the moves, the
/// turn, and the treasury. The world recomputes it after every move
/// so the panel draws what the engine counted.
/// </summary>
/// <param name="CanExchange">The Exchange button is available.</param>
/// <param name="CanNextLeader">The player holds another stack of his own.</param>
/// <param name="Face">The face array - body, then the pose icon drawn over it.</param>
/// <param name="CanContinueMove">The leader can continue his move.</param>
/// <param name="CanDropRod">The leader can drop a rod where he stands.</param>
/// <param name="CanWandScroll">The stack in focus can use a wand or scroll.</param>
/// <param name="CanGuard">The leader can guard where he stands.</param>
public sealed record MapPanelState(
    string LeaderName,
    string LeaderFace,
    int MoveLeft,
    int MoveMax,
    int Turn,
    Bank Bank,
    bool CanExchange = false,
    bool CanNextLeader = false,
    PanelFace? Face = null,
    bool CanContinueMove = false,
    bool CanDropRod = false,
    bool CanWandScroll = false,
    bool CanGuard = false)
{
    /// <summary>
    /// With an empty LeaderName the panels treat this as leaderless, so only the four always-on
    /// buttons respond. The turn starts at 1, every flag is false, and LeaderFace is null here.
    /// </summary>
    public static readonly MapPanelState Empty =
        new("", null!, 0, 0, 1, Bank.Zero);
}
