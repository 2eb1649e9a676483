/*
 * Keeps the drawing state of one screen view: string-keyed tables of card slots, texts, rows,
 * video players, sprites and clips, per-label layout caches, and the state, assets, fonts and
 * strings that drawing reads. AddFrame turns one named frame into an entry of a caller's
 * FrameBatch, recording any frame whose art cannot be loaded instead of drawing it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using D2.Data;
using D2.Data.Ui;
using Godot;

namespace D2.Godot;

/// Draws one D2 screen from data.
public partial class UiScreenView : Node2D
{
    /// <summary>
    /// Keys here ignore case, unlike the ordinal-keyed clip, sprite and missing tables.
    /// </summary>
    private readonly Dictionary<string, string[]> _animFrames = new(StringComparer.OrdinalIgnoreCase);

    private readonly Dictionary<string, List<CardSlot>> _cardSlots = new();
    private readonly List<string> _imageless = new();
    private readonly Dictionary<string, TextSlot> _texts = new();
    private readonly Dictionary<string, List<Row>> _rows = new();
    private readonly Dictionary<string, (VideoStreamPlayer Player, int Run)> _players = new();
    private string _backgroundFrame = "";
    private int _revision = -1;

    private readonly HashSet<Label> _wrapping = new();
    private readonly Dictionary<Label, Rect2> _boxes = new();
    public Vector2 SlotHost { get; set; } = new(800, 600);
    private readonly Dictionary<Label, Applied> _applied = new();
    private readonly Dictionary<Label, Control> _overflow = new();
    private readonly Dictionary<string, Control> _clips = new(StringComparer.Ordinal);
    /// <summary>The screen's declared art size.</summary>
    private Vector2 _design = new(800, 600);
    private UiFonts _fonts = new();
    private IReadOnlyDictionary<string, string> _strings = new Dictionary<string, string>();

    public string DragImageKey { get; private set; } = "";
    private readonly Dictionary<string, string> _missing = new(StringComparer.Ordinal);
    public string Language { get; set; } = GameData.Language;
    private readonly Dictionary<string, Sprite2D> _sprites = new(StringComparer.Ordinal);
    private readonly List<UiEvent> _events = new();
    private UiScreenState _state = new(new UiScreen { Id = "-" });
    private readonly UiTooltip _tip = new();
    private readonly FrameClock _clock = new();
    private IReadOnlyDictionary<string, UiAsset> _assets = new Dictionary<string, UiAsset>();

    private static readonly Color CardMark = Colors.Black;

    /// <summary>Engine keys and the virtual-key codes the screens expect for them.</summary>
    private static readonly (Key Key, int Code)[] Special =
    {
        (Key.Backspace, 8),
        (Key.Tab, 9),
        (Key.Enter, 13),
        (Key.KpEnter, 13),
        (Key.Shift, 16),
        (Key.Ctrl, 17),
        (Key.Alt, 18),
        (Key.Pause, 19),
        (Key.Capslock, 20),
        (Key.Escape, 27),
        (Key.Space, 32),
        (Key.Pageup, 33),
        (Key.Pagedown, 34),
        (Key.End, 35),
        (Key.Home, 36),
        (Key.Left, 37),
        (Key.Up, 38),
        (Key.Right, 39),
        (Key.Down, 40),
        (Key.Insert, 45),
        (Key.Delete, 46),
    };

    /// <summary>
    /// The batch is passed by ref so frames and skip notes land in the caller's batch; a null
    /// element means no alignment offset is applied.
    /// </summary>
    private void AddFrame(string id, string frame, Vector2I at, [Optional, DefaultParameterValue(null)] UiElement? element, ref FrameBatch batch)
    {
        // An empty frame name is dropped silently, which also makes the frame[0] read below safe.
        if (string.IsNullOrEmpty(frame)) return;
        var art = FrameImage(frame, out var why);
        if (art is null)
        {
            // The note joins id and frame with a colon and appends the reason from FrameImage, so
            // a skip can be traced to both the element and its art.
            batch.skipped.Add($"{id}:{frame}{why}");
            return;
        }

        // An image sits inside its declared rectangle according to its alignment.
        if (element is not null && element.Kind == UiKind.Image)
        {
            // The offset comes from the element's declared width and height and the loaded image's
            // actual size.
            var (dx, dy) = UiImagePlacement.Offset(_state.ImageAlign(id), element.Rect.Width, element.Rect.Height, art.GetWidth(), art.GetHeight());
            at += new Vector2I(dx, dy);
        }

        // Positions are stored relative to the batch origin, so at (100, 50) with origin (40, 10)
        // gives (60, 40); the flag is true only for names starting with '+'.
        batch.frames.Add(new Frame(id, art, at - batch.origin, frame[0] == '+'));
    }
    private sealed record CardSlot(UiRect Cell, ReferenceRect Mark, Sprite2D Image, Label Text, Sprite2D Overlay);
}
