using D2.Rules.Map;

namespace D2.Data.Play;

/// <summary>
/// One choice on a hex's screen as the computer reads it — the option the
/// classification leaves behind (an action, the stack it belongs to, who
/// gets the blow for an attack) plus the one datum the exchange calculator
/// must seed from: where the option's stack stood, which is where the
/// choice is executed from. Type is the original's action type; KeyStack
/// is the stack the hex's memo is kept under (for an attack, the blow's
/// taker — memo, exclusion and capture records all key there); Target is
/// the defender the option attacks or moves toward.
/// </summary>
public sealed record AiTacticOption(AiActionType Type, string Stack, string Target,
    int X, int Y, AiFortStep? Fort = null, bool Direct = false,
    AiPrep? Prep = null, int Reach = 0, string Guest = "", AiMoveAct Act = AiMoveAct.Move,
    AiEvalTarget? Eval = null)
{
    /// <summary>The key the hex's memo is kept under. An eval move is one
    /// click for both its stacks (the main hop and its guest), so it keys
    /// under the guest. A helper prep step keys under its helper
    /// unless it is known not to be ready; anything else keys under its
    /// stack.</summary>
    public string KeyStack => Guest.Length > 0 ? Guest
        : Prep is { Kind: AiPrepKind.Assist } && Ready != false ? Prep.Id
        : Stack;

    /// <summary>Whether the prep move is currently due (stack at its build
    /// cell, every engineer on its spot), or null when not known.</summary>
    public bool? Ready { get; init; }

    /// <summary>The target's live priority the candidate is weighed with.</summary>
    public int Priority { get; init; } = AiTacticScore.DefaultPriority;

    /// <summary>Why the priority was set ("cover", "nobleFriend"), empty when it was not.</summary>
    public string Reason { get; init; } = "";
}
