namespace D2.Data.Play;

/// <summary>
/// What the computer orders a hero to do: a move across the path, an attack
/// on the target, a bag call or a stand.
/// </summary>
public enum AiMoveAct
{
    /// <summary>
    /// Each act keeps its explicit number whatever the member order.
    /// </summary>
    Move = 0,
    Attack = 1,
    Bag = 2,
    Stand = 3,
}
