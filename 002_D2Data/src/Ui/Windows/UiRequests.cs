namespace D2.Data.Ui.Windows;

/// <summary>A pending request from a window to the shell, read in order.</summary>
public abstract record UiRequest;

/// <summary>A first-in first-out queue of window requests.</summary>
public sealed class UiRequests
{
    private readonly Queue<UiRequest> _queue = new();

    public void Add(UiRequest request) => _queue.Enqueue(request);

    /// <summary>
    /// Returns null instead of throwing when empty, so callers can drain until null.
    /// </summary>
    public UiRequest? Take() => _queue.Count > 0 ? _queue.Dequeue() : null;

    public int Count => _queue.Count;
}
