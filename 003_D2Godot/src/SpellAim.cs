using Godot;
namespace D2.Godot;

// Aims a spell at a map cell: releasing the left button picks the spot, Escape backs out
public partial class SpellAim : Node
{
    public System.Func<(int X, int Y)?> MouseCell { get; set; } = () => null;
    public System.Func<bool> Active { get; set; } = () => false;

    // the left button was released over a cell
    public event System.Action<(int X, int Y)> Clicked;
    public event System.Action Cancelled;
    // the cell under the cursor changed; null when off the map
    public event System.Action<(int X, int Y)?> Hovered;

    (int X, int Y)? _last;
    bool _leftDown;                // the button went down while aiming

    // a press from before aiming began must not pick on release, so act once
    // per click and only on the mouse up
    public override void _UnhandledInput(InputEvent @event)
    {
        // Clearing here means a press from before aiming, or from an earlier aim, never counts as
        // a release.
        if (!Active()) { _leftDown = false; return; }

        if (@event is InputEventMouseButton press && press.ButtonIndex == MouseButton.Left)
        {
            var release = !press.Pressed && _leftDown;
            _leftDown = press.Pressed;
            // A release off the map picks nothing, but the click is still spent.
            if (release && MouseCell() is { } pick) Clicked?.Invoke(pick);
        }
        if (@event is InputEventKey key && key.Pressed && key.Keycode == Key.Escape)
            Cancelled?.Invoke();
    }

    public override void _Process(double delta)
    {
        if (!Active()) { _leftDown = false; return; }
        var cell = MouseCell();
        // _last is kept while inactive, so resuming over the same cell raises no Hovered.
        if (cell == _last) return;
        _last = cell;
        Hovered?.Invoke(cell);
    }
}
