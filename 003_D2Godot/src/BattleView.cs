using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using D2.Data.Diagnostics;
using D2.Data.Gfx;
using D2.Data.Ui;
using D2.Rules.Battle;
using Godot;

namespace D2.Godot;

/// <summary>The battle field on screen: the place's pictures, the units' sprites and marks, and
/// the command panels with their faces, meters and notes, every animated sprite stepping at the
/// game's tick.</summary>
public partial class BattleView : Node2D
{
    /// <summary>One animation frame in milliseconds.</summary>
    private const double FrameMs = 66;

    private BattleScene? _scene;
    private Node2D? _layer;
    private double _clock;
    private readonly Dictionary<(string Archive, string Name), Texture2D[]> _textures = new();
    private readonly List<(Sprite2D Node, Texture2D[] Frames, int Phase)> _animated = new();
    private readonly Dictionary<string, List<Node>> _byUnit = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<(Label Label, double Age)> _fading = new();
    private BattleUnit? _hovered;
    private readonly List<Node> _hoverNodes = new();
    private Node2D? _notes;

    /// <summary>How many field sprites are up.</summary>
    public int Shown { get; private set; }

    /// <summary>How many item icons the last panel build laid.</summary>
    public int ItemIcons { get; private set; }

    /// <summary>The pictures the scene could not find.</summary>
    public IReadOnlyList<string> Missing => _scene?.Missing ?? Array.Empty<string>();

    /// <summary>The unit whose command is being chosen.</summary>
    public BattleUnit? Active { get; set; }

    public bool ActiveHuman { get; set; }

    /// <summary>Whether the command at hand targets a whole side.</summary>
    public bool TargetsAll { get; set; }

    /// <summary>The unit under the attack cursor.</summary>
    public BattleUnit? Focus { get; set; }

    /// <summary>The place variant the field is drawn in.</summary>
    public int Variant { get; set; }

    /// <summary>Parties marked for the command being chosen; empty = none.</summary>
    public IReadOnlyList<BattleUnit> Marked { get; set; } = Array.Empty<BattleUnit>();

    /// <summary>The kind of panel frame the marked parties and sides get.</summary>
    public string MarkKind { get; set; } = "SEL";

    /// <summary>The empty slots that are marked, each saying which side it belongs to.</summary>
    public IReadOnlyList<(bool Ours, int Slot)> EmptyMarked { get; set; } = Array.Empty<(bool, int)>();
    /// <summary>The name written under the acting unit's big face. Empty when there is nothing
    /// to write.</summary>
    public string ActiveName { get; set; } = "";

    /// <summary>The name written under the focused unit's big face. Empty off an attack.</summary>
    public string FocusName { get; set; } = "";

    /// <summary>Who the big faces show, left and right, as of the last panel build.</summary>
    public string BigFaces { get; private set; } = "-";

    /// <summary>The panel frames laid by the last panel build, by picture name.</summary>
    public List<string> PanelFrames { get; } = new();

    /// <summary>The units whose panel faces the last build laid.</summary>
    public List<string> PanelUnits { get; } = new();

    public BattleMarkSets Marks { get; set; } = BattleMarkSets.None;

    /// <summary>Looks up the game's text by its key.</summary>
    public Func<string, string> Text { get; set; } = _ => "";

    /// <summary>The meters' texts, as drawn.</summary>
    public List<string> MeterLines { get; } = new();

    /// <summary>The big-face texts, as laid out.</summary>
    public List<string> BigTextLines { get; } = new();

    public override void _EnterTree()
    {
        // Nearest filtering on this node; children left on Inherit take it too.
        TextureFilter = TextureFilterEnum.Nearest;
    }

    public override void _Notification(int what)
    {
        if (what != NotificationPredelete)
        {
            return;
        }
        // The cached frame arrays are let go, and the face textures made by this view are
        // disposed.
        _textures.Clear();
        foreach (var (_, bitmap) in _faces.Values)
        {
            bitmap.Dispose();
        }
        _faces.Clear();
    }

    /// <summary>The face a unit is drawn wearing: a running flash, else a fixed face, else the
    /// roster's.</summary>
    public BattleFace FaceOf(BattleUnit unit)
    {
        ArgumentNullException.ThrowIfNull(unit);
        // Precedence: a running flash beats a fixed face, which beats the roster face.
        return _flashes.TryGetValue(unit.Id, out var showing)
            ? showing.Flash.Face
            : _fixedFaces.TryGetValue(unit.Id, out var fixed_) ? fixed_ : BattleFaces.Of(unit);
    }

    /// <summary>Casts a face over a unit's panel for as long as the flash lasts.</summary>
    /// <param name="src">Where the face change comes from.</param>
    public void Flash(BattleScene scene, BattleUnit unit, BattleFlash flash, bool anyPanel = false,
        string src = "target")
    {
        ArgumentNullException.ThrowIfNull(scene);
        ArgumentNullException.ThrowIfNull(unit);
        // A flash arriving while another runs on the same unit first ends the old trace as cut.
        if (_flashes.ContainsKey(unit.Id))
        {
            TraceFlashEnd(unit.Id, "cut", null);
        }
        // Traced before the gate below, so flashes for panels not on screen still reach the trace,
        // marked as not shown.
        TraceFlash(scene, unit, (int)flash.Face, flash.Keep,
            "flash", anyPanel ? "xp_up" : src);
        // Off the main panel's side, or with its panel hidden, nothing is stored or repainted
        // unless anyPanel is set.
        if (!anyPanel && (unit.Attacker != scene.MainShowsAttackers || !scene.PanelShown(unit.Attacker)))
        {
            return;
        }
        _flashes[unit.Id] = (flash, 0);
        FlashLog.Add($"{unit.Id}:{flash.Face}");
        FlashTimes.Add((unit.Id, flash.Face, src, Time.GetTicksMsec()));
        Repaint(unit.Id);
    }

    /// <summary>Puts a unit's face up until it is put up again.</summary>
    public void FixFace(BattleUnit unit, BattleFace face)
    {
        ArgumentNullException.ThrowIfNull(unit);
        _fixedFaces[unit.Id] = face;
        // Traces in the "set" mode are not remembered in _tracedFlashes, so they never get an end
        // trace.
        TraceFlash(null, unit, (int)face, true, "set", face == BattleFace.Experience ? "xp" : "xp_up");
        Repaint(unit.Id);
    }

    /// <summary>The faces flashing over the panels, with how long they have been up.</summary>
    private readonly Dictionary<string, (BattleFlash Flash, double Age)> _flashes = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Every face the panels took on from a flash, in order.</summary>
    public List<string> FlashLog { get; } = new();

    /// <summary>Every face that went up, and when.</summary>
    public List<(string Unit, BattleFace Face, string Src, ulong At)> FlashTimes { get; } = new();

    /// <summary>Faces held until they are put up again.</summary>
    private readonly Dictionary<string, BattleFace> _fixedFaces = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (Sprite2D Image, BattleSprite Portrait, BattleUnit Unit)> _faceSprites = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (int State, ulong At)> _tracedFlashes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Shown face centre colours (R;G;B) by unit — from
    /// <see cref="PanelFace"/>.</summary>
    public Dictionary<string, string> FaceCenters { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Every recorded note's wrap, in order: how many lines it ran to and how many of
    /// them are wider than its box.</summary>
    public List<string> NoteWraps { get; } = new();

    /// <summary>The recorded notes' strings, as drawn, in order.</summary>
    public List<string> NoteLines { get; } = new();

    /// <summary>How long a balloon or a flash stays, in seconds.</summary>
    public double NoteSeconds { get; set; } = 1.056;

    /// <summary>Notes that stay until replaced; their label is null while they cannot be
    /// shown.</summary>
    private readonly Dictionary<string, (string Markup, Label? Label)> _steadyNotes =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<Label, (string UnitId, ulong At)> _noteUnits = new();
    private readonly List<(Sprite2D Node, Texture2D[] Frames, int Phase)> _once = new();

    // The most recent posing of every unit — a posing that repeats the last is not traced again.
    private readonly Dictionary<string, (BattleAction Action, string Kind)> _traced = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Units whose action sprites still have rows to play, with the rows left and the
    /// strip's length.</summary>
    private readonly Dictionary<string, (BattleUnit Unit, int Rows, int Total)> _actions = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>How many actions started and finished playing.</summary>
    public int ActionsStarted { get; private set; }
    public int ActionsFinished { get; private set; }

    /// <summary>How many times a running action's strip wrapped past its last row to its
    /// first.</summary>
    public int ActionRepeats { get; private set; }

    /// <summary>How many steady notes are on screen.</summary>
    public int SteadyNotes => _steadyNotes.Values.Count(n => GodotObject.IsInstanceValid(n.Label));

    /// <summary>The frame count of the longest of the sprites, 0 for none.</summary>
    public int Length(IEnumerable<BattleSprite> sprites) =>
        sprites.Select(s => Frames(s).Length).DefaultIfEmpty(0).Max();

    /// <summary>Plays one single-use picture over its place once, then removes it. Returns the
    /// frames it runs for, 0 when there is nothing to draw.</summary>
    public int PlayOnce(BattleSprite sprite, string? kind = null, BattleUnit? unit = null)
    {
        ArgumentNullException.ThrowIfNull(sprite);
        var frames = Frames(sprite);
        // Traced before the empty check, so a picture with no frames is still reported, with 0
        // frames.
        if (kind is not null && unit is not null && PortProbe.Av is { } av)
        {
            if (kind is "EFFECT" or "ITEM")
                av.BattleAnim(unit.Id, unit.Type.GlobalId, kind, frames.Length);
            else
                av.BattleFx(kind, unit.Id, sprite.Name, frames.Length);
        }
        if (frames.Length == 0)
        {
            return 0;
        }
        var node = new Sprite2D
        {
            Texture = frames[0], Centered = false, Position = new Vector2(sprite.X, sprite.Y),
            ZIndex = sprite.Layer, TextureFilter = TextureFilterEnum.Nearest,
        };
        Blend(node, sprite);
        _layer!.AddChild(node);
        _once.Add((node, frames, 0));
        return frames.Length;
    }

    /// <summary>Redraws a unit's sprites in the given posing. Returns the frames of its longest
    /// strip, 0 when it is off the field.</summary>
    public int Show(BattleUnit unit, BattleAction action)
    {
        ArgumentNullException.ThrowIfNull(unit);
        // The unit's old sprites leave the frame cycle before they are freed, so the step loop
        // never writes to a node queued for deletion. Shown drops by as many.
        if (_byUnit.TryGetValue(unit.Id, out var nodes))
        {
            foreach (var sprite in nodes)
            {
                _animated.RemoveAll(a => ReferenceEquals(a.Node, sprite));
                sprite.QueueFree();
            }
            _byUnit.Remove(unit.Id);
            Shown -= nodes.Count;
        }
        // Any countdown left from an earlier posing is dropped, so an old timer never sends a new
        // posing back to idle. A unit now off the field loses its entry too.
        _actions.Remove(unit.Id);
        if (!unit.OnField)
        {
            return 0;
        }
        var longest = 0;
        foreach (var sprite in _scene!.UnitSprites(unit, action, unit.Type.SizeSmall, false))
        {
            Put(sprite);
            longest = Math.Max(longest, Frames(sprite).Length);
        }
        if (PortProbe.Av is { } av)
        {
            var last = _traced.GetValueOrDefault(unit.Id);
            // Only a change of posing or unit type is traced. Repeating the last posing sends
            // nothing.
            if (last.Action != action || last.Kind != unit.Type.GlobalId)
            {
                _traced[unit.Id] = (action, unit.Type.GlobalId);
                av.BattleAnim(unit.Id, unit.Type.GlobalId, action switch
                {
                    BattleAction.Still => "STIL",
                    BattleAction.Idle => "IDLE",
                    BattleAction.Hit => "HMOV",
                    _ => "HHIT",
                }, longest);
            }
        }
        // Only Hit and Hurt are timed back to idle, one step per row of the longest strip. Still
        // and Idle stay until the unit is posed again.
        if ((action is BattleAction.Hit or BattleAction.Hurt) && longest > 0)
        {
            _actions[unit.Id] = (unit, longest, longest);
            ActionsStarted++;
        }
        return longest;
    }

    /// <summary>Draws a note over a unit's panel face; a steady one replaces the unit's last
    /// steady note and stays, the others fade after <see cref="NoteSeconds"/>.</summary>
    public void Note(BattleScene scene, BattleUnit unit, string markup, bool anyPanel = false, string src = "target", bool persist = false)
    {
        ArgumentNullException.ThrowIfNull(scene);
        ArgumentNullException.ThrowIfNull(unit);
        // A steady note always replaces the unit's earlier one, whether or not the new one can be
        // drawn.
        if (persist && _steadyNotes.Remove(unit.Id, out var old) && old.Label is { } stale && GodotObject.IsInstanceValid(stale))
        {
            stale.QueueFree();
        }
        // When the note cannot go on screen it is still traced. A steady one is kept with no label
        // so a later panel build can draw it; a passing one is lost.
        if (_notes is null || (!anyPanel && unit.Attacker != scene.MainShowsAttackers) || !scene.PanelShown(unit.Attacker))
        {
            if (persist) _steadyNotes[unit.Id] = (markup, null);
            PortProbe.Av?.BattleText(unit.Id, markup,
                new PortraitText(src, persist, false, !unit.Type.SizeSmall, 0, 0, -1, -1, 0));
            return;
        }
        var (label, style, rect) = DrawNote(scene, unit, markup, true);
        if (persist) _steadyNotes[unit.Id] = (markup, label);
        else _fading.Add((label, 0));
        if (PortProbe.Av is { } av)
        {
            // A trace failure is only warned about, so it never stops a note from showing;
            // out-of-memory still goes through.
            try { TraceNote(av, unit, markup, style.Text, src, persist, rect, label); }
            catch (Exception ex) when (ex is not OutOfMemoryException) { GD.PushWarning($"probe bat_text: {ex.Message}"); }
        }
    }

    /// <summary>Draws every steady note afresh, over the panels that show its unit.</summary>
    private void RedrawSteadyNotes(BattleScene scene, BattleState state)
    {
        // Walks a copy because every entry is written back in the loop. Redrawn notes are not
        // recorded again in NoteLines or NoteWraps. Unlike Note, any shown panel takes the note,
        // whatever side the main panel shows.
        foreach (var (unitId, (markup, label)) in _steadyNotes.ToList())
        {
            if (GodotObject.IsInstanceValid(label))
            {
                label!.QueueFree();
            }
            var unit = state.Unit(unitId);
            var shown = unit is not null && _notes is not null && scene.PanelShown(unit.Attacker);
            _steadyNotes[unitId] = (markup, shown ? DrawNote(scene, unit!, markup, false).Label : null);
        }
    }

    /// <summary>Lays one note over the unit's panel face, wrapped to its width.</summary>
    private (Label Label, UiTextStyle Style, UiRect Rect) DrawNote(BattleScene scene, BattleUnit unit, string markup, bool record)
    {
        // The face box is 70 wide for a small unit and 150 for a big one, and the note wraps to
        // that width.
        var rect = scene.PanelFace(unit, unit.Type.SizeSmall ? 70 : 150);
        // The text under that key goes before the markup, so it is parsed as the start of the
        // note's style.
        var style = UiTextStyle.Parse(Text("X008TA0028") + markup);
        if (record)
        {
            NoteLines.Add(style.Text);
        }
        var label = new Label { HorizontalAlignment = HorizontalAlignment.Center, ClipText = true };
        var face = UiFace(style.Font);
        var text = style.Text;
        if (face is not null)
        {
            label.LabelSettings = UiArt.Outlined(face, Colors.White, Colors.Black);
            var font = UiArt.Face(face);
            float Width(string chunk) => font.GetStringSize(chunk, fontSize: face.Size).X;
            // Wrapped here so the wrap can be measured and recorded. Trailing spaces are trimmed
            // off each line.
            var lines = UiTextWrap.Lines(text, rect.Width, Width).Select(l => l.TrimEnd(' ')).ToList();
            text = string.Join('\n', lines);
            if (record)
            {
                // Recorded as lines x lines wider than the box, e.g. "3x1" for three lines of
                // which one overflows.
                NoteWraps.Add(FormattableString.Invariant($"{lines.Count}x{lines.Count(l => Width(l) > rect.Width)}"));
            }
        }
        else
        {
            // Without a UI font the label falls back to theme colours and Godot's own word wrap,
            // and no wrap is recorded.
            label.AddThemeColorOverride("font_color", Colors.White);
            label.AddThemeColorOverride("font_outline_color", Colors.Black);
            label.AddThemeConstantOverride("outline_size", 2);
            label.AutowrapMode = TextServer.AutowrapMode.Word;
        }
        label.Text = text;
        _notes!.AddChild(label);
        UiArt.Place(label, new Rect2(rect.X, rect.Y, rect.Width, rect.Height), style.V,
            face is null ? (int)Mathf.Ceil(label.GetLineHeight()) : UiArt.LineStep(face));
        return (label, style, rect);
    }

    private void TraceNote(AvTrace av, BattleUnit unit, string markup, string plain, string src, bool persist, UiRect rect, Label label)
    {
        // Split always yields at least one line, so Max below never sees an empty sequence.
        var lines = label.Text.Split('\n');
        var widest = 0;
        var wrapped = lines.Length;
        var settings = label.LabelSettings;
        if (settings?.Font is { } font)
        {
            float Width(string chunk) => font.GetStringSize(chunk, fontSize: settings.FontSize).X;
            widest = (int)Mathf.Ceil(lines.Max(Width));
            // The wrap count is taken again from the plain text, so it can differ from the lines
            // the label holds.
            wrapped = UiTextWrap.Lines(plain, rect.Width, Width).Count;
        }
        av.BattleText(unit.Id, markup, new PortraitText(src, persist, true, !unit.Type.SizeSmall,
            rect.Width, rect.Height, lines.Length, wrapped, widest));
        // Remembered so the fade can report how long the note stayed.
        _noteUnits[label] = (unit.Id, Time.GetTicksMsec());
    }

    /// <summary>The variant is chosen with the current empires before this is built.</summary>
    public void Build(BattleScene scene, BattleState state, string place)
    {
        ArgumentNullException.ThrowIfNull(scene);
        ArgumentNullException.ThrowIfNull(state);
        _scene = scene;
        // The field layer is made once and reused; only its children are freed.
        _layer ??= AddLayer();
        foreach (var child in _layer.GetChildren())
        {
            child.QueueFree();
        }
        _once.Clear();
        _actions.Clear();

        _animated.Clear();
        _byUnit.Clear();
        Shown = 0;
        // Place layers first, then the corpses, the empty-slot marks, the marked parties' rings,
        // and the units with the acting one's mark.
        var puts = new List<(BattleSprite, bool)>();
        void Queue(BattleSprite sprite, bool fromMiddle = false) => puts.Add((sprite, fromMiddle));
        foreach (var sprite in scene.PlaceLayers(place, Variant))
        {
            Queue(sprite);
        }
        var corpses = new List<BattleSprite>();
        foreach (var unit in state.Units.Where(u => !u.Alive && !u.Retreated))
        {
            var flat = scene.Corpse(unit, 0);
            if (flat is not null)
            {
                Queue(flat);
                corpses.Add(flat);
            }
        }
        foreach (var (ours, slot) in EmptyMarked)
        {
            var mark = scene.MarkSlot(ours, slot, "MRKEMPTYSMALL");
            if (mark is not null)
            {
                Queue(mark);
            }
        }
        // The hover rings were children of the field layer and were just freed, so the list only
        // needs emptying. Resetting _hovered lets the next Hover lay them again.
        _hoverNodes.Clear();
        _hovered = null;
        // Field rings are drawn only when both sides have marked parties; otherwise the field gets
        // no rings for them.
        var twoRings = Marked.Any(m => m.Attacker) && Marked.Any(m => !m.Attacker);
        FieldMarks = 0;
        if (twoRings)
        {
            // With both sides marked, every marked party on the field gets its ring.
            foreach (var party in Marked.Where(static m => m.OnField))
            {
                var ring = scene.Mark(party, "MRK", party.Type.SizeSmall);
                // Two layers up, and starting from the middle of the strip.
                if (ring is not null) { Queue(ring with { Layer = ring.Layer + 2 }, fromMiddle: true); FieldMarks++; }
            }
        }
        foreach (var unit in state.Units.Where(static u => u.OnField))
        {
            if (unit == Active)
            {
                var mark = scene.Mark(unit, "MRKCUR", unit.Type.SizeSmall);
                if (mark is not null)
                {
                    Queue(mark);
                }
            }
            foreach (var sprite in scene.UnitSprites(unit, BattleAction.Idle, unit.Type.SizeSmall, false))
            {
                Queue(sprite);
            }
        }
        // Ask for every strip's frames first, then lay the sprites.
        Prefetch(puts.Select(static p => p.Item1));
        foreach (var (sprite, fromMiddle) in puts)
        {
            Put(sprite, fromMiddle);
        }
        // Corpses are counted only when their picture has frames. Icons and empty marks are
        // counted among everything queued, drawn or not.
        CorpsesShown = corpses.Count(c => Frames(c).Length != 0);
        FieldIcons = puts.Count(p => p.Item1.Name.StartsWith("FI", StringComparison.OrdinalIgnoreCase));
        EmptyMarks = puts.Count(p => p.Item1.Name.StartsWith("MRKEMPTY", StringComparison.OrdinalIgnoreCase));
    }

    public int FieldIcons { get; private set; }
    public int EmptyMarks { get; private set; }

    public int CorpsesShown { get; private set; }
    /// <summary>Moves the hover outline to whoever the cursor is over.</summary>
    public void Hover(BattleUnit? unit)
    {
        // A dead or off-field unit, or a field not yet built, counts as hovering nothing.
        if (unit is not null && (!unit.Alive || !unit.OnField || _scene is null))
        {
            unit = null;
        }
        // The same unit as before keeps its rings, and they keep their phase.
        if (ReferenceEquals(unit, _hovered))
        {
            return;
        }
        _hovered = unit;
        // Hover sprites animate: pull them out of the frame cycle before they go.
        _animated.RemoveAll(a => _hoverNodes.Contains(a.Node));
        foreach (var node in _hoverNodes)
        {
            node.QueueFree();
        }
        _hoverNodes.Clear();
        HoverMarks = 0;
        if (unit is null || _scene is null)
        {
            return;
        }
        // Hovering one of several marked parties outlines every live one of them when the
        // command targets a whole side.
        var over = TargetsAll && Marked.Any(m => ReferenceEquals(m, unit))
            ? (IEnumerable<BattleUnit>)Marked.Where(static m => m.Alive)
            : new[] { unit };
        foreach (var party in over)
        {
            var ring = _scene.Mark(party, "MRK", party.Type.SizeSmall);
            if (ring is null)
            {
                continue;
            }
            var frames = Frames(ring);
            if (frames is not { Length: > 0 })
            {
                continue;
            }
            var node = new Sprite2D
            {
                Texture = frames[0], Centered = false, Position = new Vector2(ring.X, ring.Y), ZIndex = ring.Layer,
                TextureFilter = TextureFilterEnum.Nearest,
            };
            Blend(node, ring);
            _layer!.AddChild(node);
            // A single-frame ring stays out of the frame cycle, so HoverFrame reads -1 for it.
            if (frames.Length > 1)
            {
                _animated.Add((node, frames, 0));
            }
            _hoverNodes.Add(node);
            HoverMarks++;
        }
    }

    /// <summary>The marked parties' rings drawn over the field.</summary>
    public int FieldMarks { get; private set; }

    /// <summary>The marks the cursor brought up.</summary>
    public int HoverMarks { get; private set; }

    /// <summary>The frame of the first mark the cursor brought up. -1 when nothing is up.</summary>
    public int HoverFrame =>
        _animated.FindIndex(a => _hoverNodes.Contains(a.Node)) is var i and >= 0 ? _animated[i].Phase : -1;

    /// <summary>The panel frames: around the acting unit, the marked ones, the marked empty
    /// slots, and over a whole targeted side.</summary>
    private void Frames(Node2D into, BattleScene scene, BattleState state)
    {
        PanelFrames.Clear();
        _panelFrames.Clear();
        var frames = new List<BattleSprite?>();
        // The acting unit's frame comes first and always uses the PLY kind.
        if (Active is { OnField: true } acting && scene.PanelShown(acting.Attacker))
            frames.Add(scene.PanelFrame(acting.Attacker, acting.Slot, "PLY", acting.Type.SizeSmall));
        // With a whole side targeted, the marked parties get one group frame per side below
        // instead of a frame each.
        if (!TargetsAll || Marked.Count == 0)
        {
            foreach (var unit in Marked.Where(m => scene.PanelShown(m.Attacker)))
                frames.Add(scene.PanelFrame(unit.Attacker, unit.Slot, MarkKind, unit.Type.SizeSmall));
        }
        foreach (var (ours, slot) in EmptyMarked.Where(e => scene.PanelShown(e.Ours)))
        {
            frames.Add(scene.PanelFrame(ours, slot, "EMPTYSEL", true));
        }
        if (TargetsAll && Marked.Count > 0)
        {
            foreach (var side in Marked.Select(static m => m.Attacker).Distinct()
                .Where(scene.PanelShown))
                frames.Add(scene.PanelGroupFrame(side, MarkKind));
        }
        foreach (var sprite in frames.Where(static f => f is not null))
        {
            var textures = Frames(sprite!);
            if (textures is not { Length: > 0 })
            {
                continue;
            }
            var node = new Sprite2D
            {
                // The frame follows the field's own clock, not the step of the current strip.
                Texture = textures[PanelFrame(textures.Length)], Centered = false,
                Position = new Vector2(sprite!.X, sprite.Y), ZIndex = sprite.Layer,
                TextureFilter = TextureFilterEnum.Nearest,
            };
            Blend(node, sprite);
            into.AddChild(node);
            PanelFrames.Add(sprite.Name);
            if (textures.Length > 1)
                _panelFrames.Add((node, textures));
        }
    }
    private readonly List<(Sprite2D Node, Texture2D[] Frames)> _panelFrames = new();
    /// <summary>The panel frame's picture at the field's clock.</summary>
    private int PanelFrame(int frames) => frames > 1 ? (int)(_since / FrameMs) % frames : 0;

    /// <summary>Lays the command panels: the big faces with their names and HP, the acting
    /// unit's items, the panel frames, and every shown unit's face, meter and status icons.</summary>
    public void BuildPanels(Node2D into, BattleScene scene, BattleState state)
    {
        ArgumentNullException.ThrowIfNull(into);
        ArgumentNullException.ThrowIfNull(scene);
        ArgumentNullException.ThrowIfNull(state);
        foreach (var child in into.GetChildren())
        {
            // The notes layer stays; its steady notes are redrawn below.
            if (!ReferenceEquals(child, _notes))
            {
                child.QueueFree();
            }
        }
        // A kept flash is gone with the panel it lived on.
        DropKeptFlashes();
        // The earlier face sprites were just queued for freeing, so Repaint must not reach them.
        _faceSprites.Clear();
        if (_notes is null || !GodotObject.IsInstanceValid(_notes))
        {
            // Absolute z 3005 puts the notes over the meter plate (3001) and over the meter and
            // big-face text (3002).
            _notes = new Node2D { Name = "Notes", ZIndex = 3005, ZAsRelative = false };
            into.AddChild(_notes);
        }
        RedrawSteadyNotes(scene, state);
        BigTextLines.Clear();
        BigFaces = "-";
        if (Active is { } actor)
        {
            var leftFace = scene.ActiveFaceLeft(actor.Attacker);
            var lines = new List<string>();
            // The acting unit's face on its side, the focused one's on the other.
            foreach (var left in new[] { true, false })
            {
                // The actor's face goes on its own side as given by ActiveFaceLeft. The other side
                // shows Focus, which may be null and is then only listed.
                var (who, name) = left == leftFace ? (actor, ActiveName) : (Focus, FocusName);
                // BigFaces then reads, for example, "L=u1 R=-" when no unit is focused.
                lines.Add($"{(left ? 'L' : 'R')}={who?.Id ?? "-"}");
                if (who is null)
                {
                    continue;
                }
                var face = scene.BigFace(who);
                if (face is null)
                {
                    continue;
                }
                var frames = Frames(face);
                if (frames is not { Length: > 0 })
                {
                    continue;
                }
                var at = scene.BigFaceAt(left, false);
                // The right-hand face is mirrored.
                into.AddChild(new Sprite2D
                { Texture = frames[0], Centered = false, Position = new Vector2(at.X, at.Y), TextureFilter = TextureFilterEnum.Nearest, FlipH = !left });
                // HP is shown no lower than 0.
                BigText(into, scene.BigFaceAt(left, true),
                    Text("X100TA0608").Replace("%NAME%", name).Replace("%HP%", Math.Max(0, who.Hp).ToString(CultureInfo.InvariantCulture))
                        .Replace("%HPMAX%", BattlePanel.ShownHpMax(who).ToString(CultureInfo.InvariantCulture)));
            }
            BigFaces = string.Join(" ", lines);
        }
        ItemIcons = 0;
        foreach (var unit in state.Units.Where(u => u.OnField && u == Active))
        {
            foreach (var slot in BattleScene.ShownItems(unit, ActiveHuman))
            {
                var icon = scene.ItemIcon(unit.Attacker, slot, unit.BattleItems[slot].Id);
                if (icon is null) continue;
                var frames = Frames(icon);
                if (frames is not { Length: > 0 }) continue;
                if (++ItemIcons > 0)
                {
                    into.AddChild(new Sprite2D
                    { Texture = frames[0], Centered = false, Position = new Vector2(icon.X, icon.Y), TextureFilter = TextureFilterEnum.Nearest });
                }
            }
        }
        PanelIcons = 0;
        _panelIconsShown.Clear();
        MeterLines.Clear();
        Frames(into, scene, state);
        PanelUnits.Clear();
        DeadMasks = 0;
        // Only units that InPanel admits and whose side's panel is up get a face, a meter and
        // icons.
        foreach (var unit in state.Units.Where(u => InPanel(u, state) && scene.PanelShown(u.Attacker)))
        {
            var portrait = scene.Portrait(unit);
            if (portrait is not null)
            {
                PanelUnits.Add(unit.Alive ? unit.Id : $"{unit.Id}:павший");
                if (BattlePanel.DeadMask(unit, !unit.Type.SizeSmall) is { } maskName
                    && Mask(maskName) is not null)
                    DeadMasks++;
                var rect = scene.PanelFace(unit, unit.Type.SizeSmall ? 70 : 150);
                var bitmap = PanelFace(portrait, unit);
                // A face picture 150 or more wide counts as covered, which sets the meter's layout
                // and the icon set.
                var covered = bitmap is not null && bitmap.GetWidth() >= 150;
                if (bitmap is not null)
                {
                    // Mirrored for a unit on the right side, and flipped the other way while it is
                    // retreating.
                    var faceImage = new Sprite2D
                    { Texture = bitmap, Centered = false, Position = new Vector2(portrait.X, portrait.Y), ZIndex = portrait.Layer, TextureFilter = TextureFilterEnum.Nearest, FlipH = unit.Retreating ^ !scene.Layout.LeftSide(unit.Attacker) };
                    into.AddChild(faceImage);
                    _faceSprites[unit.Id] = (faceImage, portrait, unit);
                }
                // Without a face picture, the icons are placed as if around a 70 x 85 face.
                var imageW = bitmap?.GetWidth() ?? 70;
                var imageH = bitmap?.GetHeight() ?? 85;
                Meter(into, scene, unit, covered, rect.X);
                var shade = LevelMarks?.Invoke(unit) ?? default;
                // The status icons, placed around the face picture.
                foreach (var ic in BattlePanel.Place(
                    BattlePanel.Icons(unit, covered, Marks, shade.None, shade.SelectedHp),
                    imageW, imageH, n => IconSize(n), !scene.Layout.LeftSide(unit.Attacker)))
                {
                    var frames = Frames(new BattleSprite("Battle", ic.Name, 0, 0, 0, unit.Id, false));
                    if (frames is { Length: > 0 })
                    {
                        into.AddChild(new Sprite2D
                        { Texture = frames[0], Centered = false, Position = new Vector2(portrait.X + ic.X, portrait.Y + ic.Y), ZIndex = portrait.Layer + 1, TextureFilter = TextureFilterEnum.Nearest });
                        PanelIcons++;
                        _panelIconsShown.Add($"{unit.Id}:{ic.Name}@{ic.X},{ic.Y}");
                    }
                }
            }
        }
    }

    /// <summary>
    /// A dead unit keeps its panel only when no unit on the field on its side shares its slot, in
    /// either direction. A large unit covering the slot therefore hides the dead unit's face.
    /// </summary>
    private static bool InPanel(BattleUnit u, BattleState state) => !u.Retreated && !u.Hidden &&
        (u.Alive || !state.Units.Any(o => o.Attacker == u.Attacker && o.OnField && (o.Covers(u.Slot) || u.Covers(o.Slot))));
    /// <summary>The level marks the status icons are drawn with, per unit.</summary>
    public Func<BattleUnit, (bool None, int SelectedHp)>? LevelMarks { get; set; }
    /// <summary>How many status icons the last build laid.</summary>
    public int PanelIcons { get; private set; }
    private readonly List<string> _panelIconsShown = new();
    public IReadOnlyList<string> PanelIconsShown => _panelIconsShown;

    /// <summary>The size of a battle picture's first frame, or null when it has none.</summary>
    private (int W, int H)? IconSize(string name)
    {
        var frames = Frames(new BattleSprite("Battle", name, 0, 0, 0, "", false));
        return frames is { Length: > 0 } ? (frames[0].GetWidth(), frames[0].GetHeight()) : null;
    }

    private Texture2D? PanelFace(BattleSprite portrait, BattleUnit unit)
    {
        var baseFace = FaceOf(unit);
        var look = BattleFaces.Look(baseFace);
        var wholeMul = look.Whole;
        var wounds = look.Wounds;
        var image = GameData.Content.Gfx.Image(portrait.Archive, portrait.Name);
        if (image is null) return null;
        var src = GfxAssets.PathOf(image, GameData.GfxRoot);
        // A wounded look keeps only part of the rows clean.
        var keep = wounds ? BattlePanel.KeptRows(unit, image.H) : image.H;
        // A dead unit's face is masked; the mask rides the cache key.
        var mask = baseFace == BattleFace.Dead ? BattlePanel.DeadMask(unit, image.W >= 150) : null;
        // The key changes whenever the face, the kept rows or the mask do. An equal key returns
        // the texture already made, without decoding again.
        var key = $"{portrait.Name}|{baseFace}|{keep}|{mask}";
        if (_faces.TryGetValue(unit.Id, out var cached) && cached.Key == key) return cached.Bitmap;
        if (Pixels(src) is not { } decoded) return null;
        var (px, w, h) = decoded;
        // The kept rows follow the picture's own height where it differs from the image's.
        if (h != image.H)
        {
            keep = wounds ? BattlePanel.KeptRows(unit, h) : h;
        }
        // The decoded pixels are cached per file and shared, so shading works on a copy.
        var shaded = (byte[])px.Clone();
        var maskPixels = mask is null ? null : Mask(mask);
        BattlePanel.Shade(shaded, w, wholeMul, keep, maskPixels?.Pixels, maskPixels?.W ?? 0, maskPixels?.H ?? 0, look.Alpha);
        var texture = ImageTexture.CreateFromImage(Image.CreateFromData(w, h, false, Image.Format.Rgba8, shaded));
        // The centre pixel's colour, as R;G;B.
        var mid = (h / 2 * w + w / 2) * 4;
        if (mid + 2 < shaded.Length)
        {
            FaceCenters[unit.Id] = $"{shaded[mid]};{shaded[mid + 1]};{shaded[mid + 2]}";
        }
        // The unit's previous texture is disposed once the new one takes its place in the cache.
        if (_faces.TryGetValue(unit.Id, out var old))
        {
            old.Bitmap.Dispose();
        }
        _faces[unit.Id] = (key, texture);
        return texture;
    }
    private readonly Dictionary<string, (byte[] Pixels, int W, int H)> _pixels = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (string Key, Texture2D Bitmap)> _faces = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>RGBA bytes of one image, or null off disk.</summary>
    private (byte[] Pixels, int W, int H)? Pixels(string path)
    {
        // Decoded images stay cached for the view's life. A missing file is not cached, so it is
        // looked for again on each call.
        if (_pixels.TryGetValue(path, out var hit)) return hit;
        if (!File.Exists(path)) return null;
        using var image = GfxTextures.Canvas(path);
        image.Convert(Image.Format.Rgba8);
        return _pixels[path] = (image.GetData(), image.GetWidth(), image.GetHeight());
    }

    /// <summary>A cached mask image's decoded pixels and size, or null when it has none.</summary>

    private static readonly Dictionary<string, (byte[] Pixels, int W, int H)?> _masks = new(StringComparer.OrdinalIgnoreCase);
    private static (byte[] Pixels, int W, int H)? Mask(string name)
    {
        // This cache is static, so every view shares it for the life of the process.
        if (_masks.TryGetValue(name, out var masked)) return masked;
        (byte[] Pixels, int W, int H)? decoded = null;
        if (GameData.Content.Gfx.Image("Faces", name) is { } image)
        {
            var src = GfxAssets.PathOf(image, GameData.GfxRoot);
            if (File.Exists(src) && GfxTextures.Canvas(src) is { } canvas)
            {
                canvas.Convert(Image.Format.Rgba8);
                decoded = (canvas.GetData(), canvas.GetWidth(), canvas.GetHeight());
                canvas.Dispose();
            }
        }
        // A missing mask is remembered too, so it is looked up once.
        return _masks[name] = decoded;
    }
    /// <summary>How many panels went up with a dead-unit mask this build.</summary>
    public int DeadMasks { get; private set; }

    /// <summary>The HP meter under a unit's panel face; a big face gets its plate behind it.</summary>
    private void Meter(Node2D into, BattleScene scene, BattleUnit unit, bool big, int faceX)
    {
        var slot = scene.PanelSlot(unit.Attacker, unit.Slot, true);
        if (big)
        {
            // A big face's meter moves under the face and spans 150 pixels instead of the slot's
            // width.
            slot = slot with { X = faceX };
        }
        var width = big ? 150 : slot.Width;
        if (big && UiAssetImage("SPLITLRG_BATTLE") is { } plate)
        {
            // The plate is centred in that span with integer division, so a 140-wide plate sits 5
            // pixels in.
            into.AddChild(new Sprite2D
            { Texture = plate, Centered = false, TextureFilter = TextureFilterEnum.Nearest, ZIndex = 3001,
              Position = new Vector2(slot.X + (width - plate.GetWidth()) / 2, slot.Y) });
        }
        // HP is shown no lower than 0.
        var text = Text("X008TA0006").Replace("%NOW%", Math.Max(0, unit.Hp).ToString(CultureInfo.InvariantCulture))
            .Replace("%MAX%", BattlePanel.ShownHpMax(unit).ToString(CultureInfo.InvariantCulture));
        var style = UiTextStyle.Parse(text);
        MeterLines.Add(style.Text);
        var label = new Label { HorizontalAlignment = HorizontalAlignment.Center, ZIndex = 3002 };
        if (MeterFont() is { } meterFont)
        {
            label.LabelSettings = new LabelSettings { Font = meterFont.Face, FontSize = meterFont.Size, FontColor = Colors.Black };
        }
        else
        {
            label.AddThemeColorOverride("font_color", Colors.Black);
        }
        label.Text = style.Text;
        into.AddChild(label);
        UiArt.Place(label, new Rect2(slot.X, slot.Y, width, slot.Height), style.V, BlockStep("medbold", label));
    }

    /// <summary>The row step of a font, falling back to the label's own line height when the
    /// font does not load.</summary>
    private static int BlockStep(string key, Label label) =>
        SharedFont(key) is not null ? UiArt.LineStep(GameData.Fonts.Resolve(key)) : (int)Mathf.Ceil(label.GetLineHeight());

    /// <summary>One label per line of <paramref name="markup"/> (split at its explicit breaks),
    /// each in its own style, the block aligned vertically in the rect by its last line.</summary>
    private void BigText(Node2D into, UiRect rect, string markup)
    {
        var lines = new List<(UiTextStyle Style, UiFont Font, int Height)>();
        var carry = UiTextStyle.Default;
        // Splits at a backslash followed by n in the text, not at a newline character. Each part
        // starts from the style of the part before it.
        foreach (var part in markup.Split("\\n"))
        {
            var style = UiTextStyle.Parse(part, carry);
            carry = style;
            // One part without a loadable font drops the whole block, and nothing is recorded.
            if (UiFace(style.Font) is not { } font) return;
            lines.Add((style, font, font.Line > 0 ? font.Line : (int)Mathf.Ceil(UiArt.Face(font).GetHeight(font.Size))));
        }
        var total = lines.Sum(static l => l.Height);
        // The block is aligned by its last line's vertical setting, and a block taller than the
        // rect starts at its top. Two 14-pixel lines in a 40-pixel rect set to Middle start 6
        // pixels down.
        var align = lines.Count > 0 ? lines[^1].Style.V : UiVAlign.Top;
        var y = rect.Y + (total > rect.Height ? 0
            : align switch { UiVAlign.Center => (rect.Height - total) / 2, UiVAlign.Bottom => rect.Height - total, _ => 0 });
        BigTextLines.Add(string.Join("|", lines.Select(static l => l.Style.Text)) + $" y={y} высоты={string.Join("+", lines.Select(static l => l.Height))}");
        foreach (var (style, font, height) in lines)
        {
            var color = style.Color ?? GameData.Fonts.Color;
            into.AddChild(new Label
            {
                LabelSettings = UiArt.Settings(font, Color.Color8(color.R, color.G, color.B, 255)), Text = style.Text,
                Position = new Vector2(rect.X, y), Size = new Vector2(rect.Width, height), ClipText = true,
                HorizontalAlignment = style.H switch { UiHAlign.Center => HorizontalAlignment.Center, UiHAlign.Right => HorizontalAlignment.Right, _ => HorizontalAlignment.Left },
                VerticalAlignment = VerticalAlignment.Top, ZIndex = 3002,
            });
            y += height;
        }
    }

    /// <summary>The UI font for a key, or null when the fonts do not load.</summary>
    private static UiFont? UiFace(string key) => SharedFont(key) is not null ? GameData.Fonts.Resolve(key) : null;

    /// <summary>The meter's font, once loaded.</summary>
    private static (FontFile Face, int Size)? _meterFont;
    private static bool _fontFailed;
    /// <summary>
    /// A null result is not kept, but after a failure SharedFont returns null at once.
    /// </summary>
    private static (FontFile Face, int Size)? MeterFont() => _meterFont ??= SharedFont("medbold");

    /// <summary>A font and its size by key; a failure to load turns fonts off for good.</summary>
    private static (FontFile Face, int Size)? SharedFont(string key)
    {
        // After any font fails to load, no view tries a font again, and callers fall back to theme
        // fonts.
        if (_fontFailed)
        {
            return null;
        }
        try
        {
            var font = GameData.Fonts.Resolve(key);
            return (UiArt.Face(font), font.Size);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or FormatException or JsonException)
        {
            _fontFailed = true;
            GD.PrintErr($"BattleView: шрифт {key ?? "по умолчанию"} — {ex.Message}");
            return null;
        }
    }

    private static readonly Dictionary<string, Texture2D?> _uiImages = new(StringComparer.OrdinalIgnoreCase);
    private static Texture2D? UiAssetImage(string name)
    {
        // A cached texture is reused unless it has been freed. A missing asset is cached as null
        // and never looked up again.
        if (_uiImages.TryGetValue(name, out var cached) && (cached is null || GodotObject.IsInstanceValid(cached)))
        {
            return cached;
        }
        var texture = GameData.Content.AssetsByName.TryGetValue(name, out var asset)
            && File.Exists(UiAssets.PathOf(asset, GameData.UiAssetsRoot))
                ? ImageTexture.CreateFromImage(Image.LoadFromFile(UiAssets.PathOf(asset, GameData.UiAssetsRoot))) : null;
        return _uiImages[name] = texture;
    }

    /// <summary>The clock the panel frames read, in milliseconds.</summary>
    private double _since;

    /// <summary>Counts every playing action down one row; returns the units whose strips are
    /// done, or null when none are.</summary>
    private List<BattleUnit>? TickActions()
    {
        // Walks a copy because entries are rewritten or removed in the loop. A unit with 1 row
        // left finishes on this step.
        List<BattleUnit>? done = null;
        foreach (var (id, (unit, rows, total)) in _actions.ToList())
        {
            if (rows > 1) _actions[id] = (unit, rows - 1, total);
            else { _actions.Remove(id); (done ??= new List<BattleUnit>()).Add(unit); }
        }
        return done;
    }

    /// <summary>Once a frame: ages the flashes and notes, steps the single-use pictures, the
    /// panel frames and the animated sprites, and poses the units whose actions finished back
    /// at idle.</summary>
    public override void _Process(double delta)
    {
        // _since is never reduced, so panel frames keep their phase across panel rebuilds. Only
        // _clock is wrapped below.
        _since += delta * 1000;
        _clock += delta * 1000;
        if (_clock < FrameMs)
        {
            return;
        }
        // Only one step is taken per call, however long the frame was, and the time past whole
        // steps is dropped. A 150 ms frame steps once and carries 18 ms, so slow frames slow the
        // animation instead of skipping frames.
        _clock %= FrameMs;
        TickFlashes();
        // Walked backwards so RemoveAt leaves the unvisited entries in place. A note ends when its
        // age reaches NoteSeconds or its label was freed elsewhere; the trace tells these apart as
        // end and gone.
        for (var i = _fading.Count - 1; i >= 0; i--)
        {
            var (label, age) = _fading[i];
            age += FrameMs / 1000;
            if (age >= NoteSeconds || !GodotObject.IsInstanceValid(label))
            {
                if (_noteUnits.Remove(label, out var noted))
                {
                    PortProbe.Av?.BattleTextEnd(noted.UnitId, GodotObject.IsInstanceValid(label) ? "end" : "gone", (long)(Time.GetTicksMsec() - noted.At));
                }
                if (GodotObject.IsInstanceValid(label))
                {
                    label.QueueFree();
                }
                _fading.RemoveAt(i);
            }
            else
            {
                _fading[i] = (label, age);
            }
        }
        for (var i = _once.Count - 1; i >= 0; i--)
        {
            var (node, frames, phase) = _once[i];
            if (!GodotObject.IsInstanceValid(node))
            {
                _once.RemoveAt(i);
                continue;
            }
            // Frame 0 is shown on placing, so each frame is shown once and the node is freed one
            // step after the last. Five frames go 1, 2, 3, 4, then the node is freed on the 5th
            // step.
            phase++;
            if (phase >= frames.Length)
            {
                node.QueueFree();
                _once.RemoveAt(i);
                continue;
            }
            node.Texture = frames[phase];
            _once[i] = (node, frames, phase);
        }
        for (var i = _panelFrames.Count - 1; i >= 0; i--)
        {
            var (node, frames) = _panelFrames[i];
            if (!GodotObject.IsInstanceValid(node))
            {
                _panelFrames.RemoveAt(i);
                continue;
            }
            node.Texture = frames[PanelFrame(frames.Length)];
        }
        // Actions are counted down before the sprites step. A unit whose action ends on this step
        // is already out of _actions when its strip wraps, so that last wrap is not counted as a
        // repeat. An 8-row strip is registered at 8, reaches 1 on the 7th step and is taken off on
        // the 8th, the same step its strip goes from row 7 back to 0.
        var done = TickActions();
        for (var i = _animated.Count - 1; i >= 0; i--)
        {
            var (node, frames, phase) = _animated[i];
            if (!GodotObject.IsInstanceValid(node))
            {
                _animated.RemoveAt(i);
                continue;
            }
            // A running action's strip wrapping to its first row counts as a repeat.
            if (phase + 1 == frames.Length && _actions.Count > 0 && RepeatsAction(node, frames.Length))
            {
                ActionRepeats++;
            }
            phase = (phase + 1) % frames.Length;
            node.Texture = frames[phase];
            _animated[i] = (node, frames, phase);
        }
        if (done is null)
        {
            return;
        }
        // The finished units are posed again only after the loop over _animated, because Show
        // removes entries from that list and would shift the indices the loop walks.
        foreach (var unit in done)
        {
            Show(unit, BattleAction.Idle);
            ActionsFinished++;
        }
    }

    /// <summary>Whether the sprite belongs to a unit whose action strip of that length is still
    /// playing.</summary>
    private bool RepeatsAction(Sprite2D sprite, int frames)
    {
        return _actions.Any(a => a.Value.Total == frames
            && _byUnit.TryGetValue(a.Key, out var nodes) && nodes.Contains(sprite));
    }

    private Node2D AddLayer()
    {
        var node = new Node2D { Name = "Field" };
        AddChild(node);
        return node;
    }

    private void Put(BattleSprite s, bool fromMiddle = false)
    {
        var frames = Frames(s);
        if (frames.Length == 0)
        {
            return;
        }
        // Starts from the middle frame when asked, e.g. frame 4 of 8, and cycles on from there.
        var node = new Sprite2D
        {
            Texture = frames[fromMiddle ? frames.Length / 2 : 0], Centered = false,
            Position = new Vector2(s.X, s.Y), ZIndex = s.Layer, TextureFilter = TextureFilterEnum.Nearest,
        };
        Blend(node, s);
        _layer!.AddChild(node);
        Shown++;
        // Single-frame pictures stay out of the frame cycle.
        if (frames.Length > 1)
        {
            _animated.Add((node, frames, fromMiddle ? frames.Length / 2 : 0));
        }
        // Nodes are grouped by the sprite's Source, so Show can find a unit's nodes by its id.
        if (!_byUnit.TryGetValue(s.Source, out var list))
        {
            _byUnit[s.Source] = list = new List<Node>();
        }
        list.Add(node);
    }

    /// <summary>How the sprite composites onto the canvas, as its picture names it.</summary>
    private static void Blend(Sprite2D sprite, BattleSprite s)
    {
        var assets = GameData.Content.Gfx;
        GfxBlending.Apply(sprite, assets.BlendOf(s.Archive, s.Name, assets.Anim(s.Archive, s.Name) is not null));
    }

    /// <summary>
    /// An empty frame list is cached as well, so a missing picture is looked up only once.
    /// </summary>
    private Texture2D[] Frames(BattleSprite s) =>
        _textures.TryGetValue((s.Archive, s.Name), out var cached)
            ? cached
            : _textures[(s.Archive, s.Name)] = GfxTextures.Of(Paths(s));

    /// <summary>The frame files of a battle picture.</summary>
    public static IReadOnlyList<string> FirstFramePaths(BattleSprite s) => Paths(s);

    private static List<string> Paths(BattleSprite s)
    {
        var list = new List<string>();
        var assets = GameData.Content.Gfx;
        if (assets.Anim(s.Archive, s.Name) is { } anim)
        {
            list.AddRange(GfxAssets.FramePaths(anim, GameData.GfxRoot));
        }
        else if (assets.Image(s.Archive, s.Name) is { } image)
        {
            list.Add(GfxAssets.PathOf(image, GameData.GfxRoot));
        }
        return list;
    }

    /// <summary>Asks for the frames of every sprite not yet loaded.</summary>
    public void Prefetch(IEnumerable<BattleSprite> sprites)
    {
        // Seeded with the pictures already loaded; Add also drops repeats within the batch.
        var seen = new HashSet<(string, string)>(_textures.Keys);
        GfxTextures.Prefetch(sprites.Where(s => seen.Add((s.Archive, s.Name))).SelectMany(Paths));
    }

    public void Warm(IEnumerable<BattleSprite> sprites)
    {
        var seen = new HashSet<(string, string)>(_textures.Keys);
        GfxTextures.Warm(sprites.Where(s => seen.Add((s.Archive, s.Name))).SelectMany(Paths));
    }

    /// <summary>Ages the flashes; one that ran out and is not kept ends and its panel face is
    /// repainted.</summary>
    private void TickFlashes()
    {
        if (_flashes.Count == 0)
        {
            return;
        }
        foreach (var (unitId, (flash, age)) in _flashes.ToList())
        {
            var next = age + FrameMs / 1000;
            // A kept flash keeps aging here but never ends; BuildPanels drops it once it is past
            // NoteSeconds. An unkept one ends on the step its age reaches NoteSeconds, about 16
            // steps at the defaults.
            if (next < NoteSeconds || flash.Keep)
            {
                _flashes[unitId] = (flash, next);
                continue;
            }
            _flashes.Remove(unitId);
            // The face traced after the flash is the held face if there is one. Failing that it is
            // the roster face of a unit whose panel face is up, else null.
            int? after = _fixedFaces.TryGetValue(unitId, out var held)
                ? (int)held
                : _faceSprites.TryGetValue(unitId, out var shown) ? (int?)(int)BattleFaces.Of(shown.Unit) : null;
            TraceFlashEnd(unitId, "end", after);
            Repaint(unitId);
        }
    }

    /// <summary>Drops the kept flashes that have run their time.</summary>
    private void DropKeptFlashes()
    {
        if (_flashes.Count == 0)
        {
            return;
        }
        foreach (var (unitId, (flash, age)) in _flashes.ToList())
        {
            if (flash.Keep && age >= NoteSeconds && _flashes.Remove(unitId))
            {
                TraceFlashEnd(unitId, "end", null);
            }
        }
    }

    private void Repaint(string unitId)
    {
        // The face may have been freed by a rebuild, or never laid because the unit's panel is not
        // shown. Then nothing is repainted, and the next build draws the current face.
        if (!_faceSprites.TryGetValue(unitId, out var shown) || !GodotObject.IsInstanceValid(shown.Image))
        {
            return;
        }
        if (PanelFace(shown.Portrait, shown.Unit) is { } texture)
        {
            shown.Image.Texture = texture;
        }
    }

    public void TraceFlash(BattleScene? scene, BattleUnit unit, int state, bool hold, string mode = "flash", string src = "target")
    {
        ArgumentNullException.ThrowIfNull(unit);
        if (PortProbe.Av is not { } av)
        {
            return;
        }
        // The same test as Flash's gate, without anyPanel. A null scene counts as shown.
        var shown = scene is null || (unit.Attacker == scene.MainShowsAttackers && scene.PanelShown(unit.Attacker));
        // The length a flash is traced as lasting: with NoteSeconds at 1.056, 1056 / 66 = 16, less
        // one gives 15. Other modes report -1.
        var frames = mode == "flash" ? (int)Math.Round(NoteSeconds * 1000 / FrameMs) - 1 : -1;
        av.BattleFlash(unit.Id, state, mode, src, hold, shown, !unit.Type.SizeSmall, frames);
        if (mode == "flash")
        {
            _tracedFlashes[unit.Id] = (state, Time.GetTicksMsec());
        }
    }

    public void TraceFlashEnd(string unitId, string how, int? after)
    {
        ArgumentNullException.ThrowIfNull(unitId);
        // Only flashes traced in flash mode get an end; for any other unit this does nothing.
        if (!_tracedFlashes.Remove(unitId, out var traced))
        {
            return;
        }
        PortProbe.Av?.BattleFlashEnd(unitId, traced.State, how, (long)(Time.GetTicksMsec() - traced.At), after);
    }
}
