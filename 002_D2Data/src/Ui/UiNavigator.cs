namespace D2.Data.Ui;

/// <summary>
///     Walks a <see cref="UiFlow"/> with a screen stack.
///     <para>
///         An Open pushes its target, a Goto replaces the top, a Close pops;
///         an edge's phase, when it has one, becomes the current phase.
///     </para>
/// </summary>
public sealed class UiNavigator
{
    readonly UiFlow _flow;

    readonly List<string> _stack;

    /// <summary><paramref name="start"/> is the screen at the bottom of the stack.</summary>
    public UiNavigator(UiFlow flow, string start, UiPhase phase = UiPhase.Menu)
    {
        ArgumentNullException.ThrowIfNull(flow);
        ArgumentException.ThrowIfNullOrEmpty(start);
        _flow = flow;
        _stack = [start];
        Phase = phase;
    }

    /// <summary>The stack, bottom first — the last entry is the screen drawn.</summary>
    public IReadOnlyList<string> Stack => _stack;

    /// <summary>The screen drawn, or null once the stack empties (the flow's exit).</summary>
    public string? Top => _stack.Count == 0 ? null : _stack[^1];

    /// <summary>The phase the last activation left the client in.</summary>
    public UiPhase Phase { get; private set; }

    /// <summary>True once a Close popped the stack empty — the flow exited.</summary>
    public bool Quit => _stack.Count == 0;

    /// <summary>The recorded edges of the screen drawn that an activation of <paramref name="element"/> could fire.</summary>
    public IReadOnlyList<UiFlowEdge> EdgesOf(string element)
    {
        // Screen ids match ignoring case, element names only exactly.
        var screen = _flow.Screens.FirstOrDefault(s => string.Equals(s.Id, Top, StringComparison.OrdinalIgnoreCase));
        return screen is null
            ? []
            : [.. screen.Edges.Where(e => e.Element == element)];
    }

    /// <summary>
    ///     Fires an edge the drawn screen recorded for <paramref name="element"/>.
    ///     <paramref name="choose"/> picks among them; by default the most often
    ///     seen edge that acts, else the first. With none, null — the UI did not move.
    /// </summary>
    public UiTransition? Activate(string element, Func<IReadOnlyList<UiFlowEdge>, UiFlowEdge?>? choose = null)
    {
        // Once the stack is empty nothing fires; only Push puts a screen back.
        if (Top is not { } from)
            return null;

        var edges = EdgesOf(element);
        if (edges.Count == 0)
            return null;

        // A chooser returning null leaves both stack and phase untouched.
        if ((choose ?? Default)(edges) is not { } edge)
            return null;

        switch (edge.Action)
        {
            // An Open or Goto without a target falls through: the stack stays, but the phase still
            // changes and a transition is returned.
            case UiFlowAction.Open when edge.Target is { } target:
                _stack.Add(target);

                break;

            case UiFlowAction.Goto when edge.Target is { } target:
                _stack[^1] = target;

                break;

            case UiFlowAction.Close:
                // Close may pop the root, which empties the stack and sets Quit.
                _stack.RemoveAt(_stack.Count - 1);

                break;
        }

        if (edge.Phase is { } phase)
            Phase = phase;

        // From is the screen drawn before the move.
        return new UiTransition(from, element, edge.Action, edge.Target, edge.Via, edge.Phase, edge.Message);
    }

    /// <summary>Places a screen on the stack directly.</summary>
    public void Push(string screen)
    {
        ArgumentException.ThrowIfNullOrEmpty(screen);
        _stack.Add(screen);
    }

    /// <summary>
    ///     A return: the top screen leaves without an activation. Refused at
    ///     the root — only <see cref="Activate"/>'s Close empties the stack.
    /// </summary>
    public bool Pop()
    {
        if (_stack.Count < 2)
            return false;

        _stack.RemoveAt(_stack.Count - 1);

        return true;
    }

    /// <summary>
    /// Acting edges with the most Seen come first; the sort is stable, so ties keep recorded order.
    /// Seen None 9, Open 2, Close 5 picks Close; only None edges fire the first.
    /// </summary>
    static UiFlowEdge? Default(IReadOnlyList<UiFlowEdge> edges) =>
        edges.Where(e => e.Action != UiFlowAction.None).OrderByDescending(e => e.Seen).FirstOrDefault()
        ?? edges.FirstOrDefault();
}
