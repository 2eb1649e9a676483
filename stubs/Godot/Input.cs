// Stand-in for the Godot engine's C# API (GodotSharp 4.5), written from the calls 003_D2Godot makes:
// input event classes, Key / MouseButton enums (engine values) and the Input singleton's state.
namespace Godot;

public enum Key : long
{
    None = 0,
    Special = 4194304,
    Escape = 4194305, Tab = 4194306, Backtab = 4194307, Backspace = 4194308, Enter = 4194309, KpEnter = 4194310,
    Insert = 4194311, Delete = 4194312, Pause = 4194313, Print = 4194314, Sysreq = 4194315, Clear = 4194316,
    Home = 4194317, End = 4194318, Left = 4194319, Up = 4194320, Right = 4194321, Down = 4194322,
    Pageup = 4194323, Pagedown = 4194324, Shift = 4194325, Ctrl = 4194326, Meta = 4194327, Alt = 4194328,
    Capslock = 4194329, Numlock = 4194330, Scrolllock = 4194331,
    F1 = 4194332, F2 = 4194333, F3 = 4194334, F4 = 4194335, F5 = 4194336, F6 = 4194337,
    F7 = 4194338, F8 = 4194339, F9 = 4194340, F10 = 4194341, F11 = 4194342, F12 = 4194343,
    Space = 32,
    Key0 = 48, Key1 = 49, Key2 = 50, Key3 = 51, Key4 = 52, Key5 = 53, Key6 = 54, Key7 = 55, Key8 = 56, Key9 = 57,
    A = 65, B = 66, C = 67, D = 68, E = 69, F = 70, G = 71, H = 72, I = 73, J = 74, K = 75, L = 76, M = 77,
    N = 78, O = 79, P = 80, Q = 81, R = 82, S = 83, T = 84, U = 85, V = 86, W = 87, X = 88, Y = 89, Z = 90,
}

[Flags]
public enum KeyModifierMask : long
{
    MaskShift = 33554432,
    MaskAlt = 67108864,
    MaskMeta = 134217728,
    MaskCtrl = 268435456,
}

public enum MouseButton : long
{
    None = 0, Left = 1, Right = 2, Middle = 3, WheelUp = 4, WheelDown = 5, WheelLeft = 6, WheelRight = 7,
    Xbutton1 = 8, Xbutton2 = 9,
}

public abstract partial class InputEvent : Resource
{
    /// <summary>A copy with positions mapped by <paramref name="xform"/> (events without a position are returned as they are).</summary>
    public InputEvent XformedBy(Transform2D xform, Vector2? localOfs = null)
    {
        if (this is not InputEventMouse) return this;
        var copy = (InputEventMouse)MemberwiseClone();
        copy.Position = xform * (copy.Position + (localOfs ?? Vector2.Zero));
        if (copy is InputEventMouseMotion motion)
            motion.Relative = xform * motion.Relative - xform * Vector2.Zero;
        return copy;
    }
}

public abstract partial class InputEventWithModifiers : InputEvent
{
    public bool ShiftPressed { get; set; }
    public bool CtrlPressed { get; set; }
    public bool AltPressed { get; set; }
    public bool MetaPressed { get; set; }

    public KeyModifierMask GetModifiersMask()
        => (ShiftPressed ? KeyModifierMask.MaskShift : 0) | (AltPressed ? KeyModifierMask.MaskAlt : 0)
         | (MetaPressed ? KeyModifierMask.MaskMeta : 0) | (CtrlPressed ? KeyModifierMask.MaskCtrl : 0);
}

public partial class InputEventKey : InputEventWithModifiers
{
    public Key Keycode { get; set; }
    public bool Pressed { get; set; }
    public bool Echo { get; set; }
    public long Unicode { get; set; }

    public override string ToString() => $"InputEventKey: keycode={(long)Keycode} ({OS.GetKeycodeString(Keycode)}), pressed={Pressed}, echo={Echo}";
}

public abstract partial class InputEventMouse : InputEventWithModifiers
{
    public Vector2 Position { get; set; }
    public Vector2 GlobalPosition { get; set; }
}

public partial class InputEventMouseButton : InputEventMouse
{
    public MouseButton ButtonIndex { get; set; }
    public bool Pressed { get; set; }
    public bool DoubleClick { get; set; }
    public float Factor { get; set; } = 1f;

    public override string ToString() => $"InputEventMouseButton: button_index={ButtonIndex}, pressed={Pressed}, position={Position}";
}

public partial class InputEventMouseMotion : InputEventMouse
{
    public Vector2 Relative { get; set; }

    public override string ToString() => $"InputEventMouseMotion: position={Position}, relative={Relative}";
}

/// <summary>Keys and buttons held, as the window received them.</summary>
public static class Input
{
    public enum CursorShape
    {
        Arrow = 0, Ibeam = 1, PointingHand = 2, Cross = 3, Wait = 4, Busy = 5, Drag = 6, CanDrop = 7, Forbidden = 8,
        Vsize = 9, Hsize = 10, Bdiagsize = 11, Fdiagsize = 12, Move = 13, Vsplit = 14, Hsplit = 15, Help = 16,
    }

    private static readonly HashSet<Key> Keys = new();
    private static readonly HashSet<MouseButton> Buttons = new();
    private static readonly Dictionary<CursorShape, (Resource? Image, Vector2 Hotspot)> Cursors = new();

    /// <summary>The engine's default input map for the built-in ui_* actions (keyboard part).</summary>
    private static readonly Dictionary<string, Key[]> Actions = new()
    {
        ["ui_left"] = new[] { Key.Left },
        ["ui_right"] = new[] { Key.Right },
        ["ui_up"] = new[] { Key.Up },
        ["ui_down"] = new[] { Key.Down },
        ["ui_accept"] = new[] { Key.Enter, Key.KpEnter, Key.Space },
        ["ui_select"] = new[] { Key.Space },
        ["ui_cancel"] = new[] { Key.Escape },
        ["ui_page_up"] = new[] { Key.Pageup },
        ["ui_page_down"] = new[] { Key.Pagedown },
        ["ui_home"] = new[] { Key.Home },
        ["ui_end"] = new[] { Key.End },
    };

    public static bool IsActionPressed(StringName action, bool exactMatch = false)
    {
        lock (Keys) return Actions.TryGetValue(action!, out var keys) && keys.Any(Keys.Contains);
    }

    public static bool IsKeyPressed(Key keycode)
    {
        lock (Keys) return Keys.Contains(keycode);
    }

    public static bool IsMouseButtonPressed(MouseButton button)
    {
        lock (Keys) return Buttons.Contains(button);
    }

    public static void SetCustomMouseCursor(Resource image, CursorShape shape = CursorShape.Arrow, Vector2? hotspot = null)
    {
        lock (Keys) Cursors[shape] = (image, hotspot ?? Vector2.Zero);
    }

    internal static void Reset()
    {
        lock (Keys)
        {
            Keys.Clear();
            Buttons.Clear();
            Cursors.Clear();
        }
    }

    internal static void Track(InputEvent @event)
    {
        lock (Keys)
        {
            switch (@event)
            {
                case InputEventKey { Pressed: true } k: Keys.Add(k.Keycode); break;
                case InputEventKey k: Keys.Remove(k.Keycode); break;
                case InputEventMouseButton { Pressed: true } b when b.ButtonIndex is not (MouseButton.WheelUp or MouseButton.WheelDown or MouseButton.WheelLeft or MouseButton.WheelRight):
                    Buttons.Add(b.ButtonIndex); break;
                case InputEventMouseButton b: Buttons.Remove(b.ButtonIndex); break;
            }
        }
    }
}
