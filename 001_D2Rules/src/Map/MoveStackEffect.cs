namespace D2.Rules.Map;

/// <summary>
/// Effect that moves a stack from its current location to a specified location.
/// </summary>
/// <param name="StackId">The identifier of the stack to move.</param>
/// <param name="LocationId">The identifier of the destination location.</param>
public sealed record MoveStackEffect(string StackId, string LocationId, bool Flag) : EventEffect(10, "L_MOVE_STACK");
