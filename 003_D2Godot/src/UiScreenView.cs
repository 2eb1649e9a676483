/*
 * Builds and refreshes the Godot nodes for one UI screen: sprites for images, buttons and toggles,
 * labels for text and edit fields, backing rects and labels for text-list rows, and a grid of card
 * slots for each list. Every node position is the element's screen rect minus Origin(screen), and
 * the read-outs add that origin back to report screen coordinates. RefreshCards re-reads _state on
 * each call to fill the card slots, and Animate steps multi-frame sprites on a shared clock. Label
 * text always passes through Apply, which remembers the last style given to each label and only
 * changes the properties that differ.
 */
using System.Linq;
using Godot;
namespace D2.Godot;

public partial class UiScreenView : Node2D {
  /// <summary>
  /// Length of one animation frame in milliseconds; Animate only swaps textures when the
  /// accumulated clock crosses a multiple of this.
  /// </summary>
  const int AnimFrameMs = 66;
  /// <summary>
  /// Total milliseconds fed to Animate; dividing it by AnimFrameMs gives the current frame number
  /// shared by all animated sprites.
  /// </summary>
  int _animClock;
  Sprite2D? _backgroundSprite;
  Sprite2D? _underlaySprite;
  string? _underlayFrame;
  const string UnderlayId = "UNDERLAY";
  Node2D? _videoLayer;
  /// <summary>
  /// Static, so one additive material is created lazily by Blend and shared by every sprite of
  /// every view.
  /// </summary>
  static CanvasItemMaterial? _additive;
  Node2D? _root;
  bool _sizeHooked;
  /// <summary>
  /// Returns the frame chain for an id, caching misses as null too. A chain exists only when the id
  /// itself is no asset but id/000 is; then id/000, id/001 and so on are collected up to the first
  /// missing number, so ICON with ICON/000 to ICON/002 present gives three entries. An empty id or
  /// a plain asset gives null.
  /// </summary>
  string[] AnimFrames(string frame) {
    if (_animFrames.TryGetValue(frame, out var known)) return known;
    string[]? chain = null;
    if (frame.Length > 0 && !_assets.ContainsKey(frame) && _assets.ContainsKey(frame + "/000")) {
      var list = new System.Collections.Generic.List<string>();
      for (var n = 0; _assets.ContainsKey($"{frame}/{n:D3}"); n++) list.Add($"{frame}/{n:D3}");
      chain = list.ToArray();
    }
    _animFrames[frame] = chain;
    return chain;
  }
  /// <summary>
  /// Counts visible card overlays, over all lists, whose material is set to additive blending.
  /// </summary>
  public int AdditiveOverlays => _cardSlots.Values.SelectMany(slots => slots)
    .Count(s => s.Overlay.Visible && s.Overlay.Material is CanvasItemMaterial m && m.BlendMode == CanvasItemMaterial.BlendModeEnum.Add);
  /// <summary>
  /// With the clock at 60 and ms 10, before is 0 and after is 1, so frames change; calls that stay
  /// inside one frame return early. A call spanning several frames jumps straight to the latest
  /// one, and each chain shows after modulo its length, so all chains stay in step.
  /// </summary>
  void Animate(int ms) {
    var before = _animClock / AnimFrameMs; _animClock += ms;
    var after = _animClock / AnimFrameMs; if (after == before) return;
    foreach (var sprite in _sprites.Values)
    if (sprite.Visible) { var chain = AnimFrames((string)sprite.GetMeta(FrameMeta));
      if (chain != null && chain.Length > 1) { var image = FrameImage(chain[after % chain.Length], out _); if (image != null) sprite.Texture = Texture(image); } }
  }
  /// <summary>
  /// Column count is (width + gapX) / (cellWidth + gapX), at least 1, because the last cell needs
  /// no trailing gap: width 300, cell 60, gap 4 gives 304 / 64 = 4 columns. Rows work the same way
  /// vertically.
  /// </summary>
  void BuildCards(Node2D root, D2.Data.Ui.UiScreen screen) {
    var origin = Origin(screen);
    foreach (var element in screen.Elements.Where(e => e.Kind == D2.Data.Ui.UiKind.List && e.List is { CellWidth: > 0, CellHeight: > 0 })) {
      var list = element.List!; var pitchX = list.CellWidth + list.GapX; var pitchY = list.CellHeight + list.GapY;
      var columns = System.Math.Max(1, (element.Rect.Width + list.GapX) / pitchX);
      var rows = System.Math.Max(1, (element.Rect.Height + list.GapY) / pitchY);
      var slots = new System.Collections.Generic.List<CardSlot>();
      for (var row = 0; row < rows; row++)
      for (var column = 0; column < columns; column++) {
        var cell = new D2.Data.Ui.UiRect(element.Rect.X + column * pitchX, element.Rect.Y + row * pitchY, list.CellWidth, list.CellHeight);
        var at = new Vector2(cell.X - origin.X, cell.Y - origin.Y);
        // One-pixel selection border, hidden until RefreshCards decides which slot is selected.
        var mark = new ReferenceRect { Name = $"{element.Id}_mark{slots.Count}", Position = at, Size = new Vector2(cell.Width, cell.Height),
          BorderColor = CardMark, BorderWidth = 1, EditorOnly = false, Visible = false, MouseFilter = Control.MouseFilterEnum.Ignore };
        var image = new Sprite2D { Name = $"{element.Id}_image{slots.Count}", Centered = false, Visible = false };
        var text = NewLabel($"{element.Id}_text{slots.Count}", cell, origin); text.Visible = false;
        var overlay = new Sprite2D { Name = $"{element.Id}_over{slots.Count}", Centered = false, Visible = false };
        // Child order sets draw order: image, then overlay over it, then text, then the mark on
        // top.
        root.AddChild(image); root.AddChild(overlay); root.AddChild(text); root.AddChild(mark);
        slots.Add(new CardSlot(cell, mark, image, text, overlay));
      }
      _cardSlots[element.Id] = slots;
    }
  }
  public System.Collections.Generic.IReadOnlyList<string> ImagelessCards => _imageless;
  /// <summary>
  /// Slot i shows card top + i, so scrolling only changes which cards land in the fixed slots.
  /// </summary>
  void RefreshCards() {
    _imageless.Clear();
    foreach (var (id, slots) in _cardSlots) {
      var cards = _state.Cards(id); var top = _state.ListTop(id); var selected = _state.ListSelected(id); var mark = _state.MarkColor(id);
      var origin = Origin(_state.Screen);
      for (var i = 0; i < slots.Count; i++) {
        var slot = slots[i]; var index = top + i;
        D2.Data.Ui.UiCard? card = index < cards.Count ? cards[index] : null;
        // With a custom mark colour any card at the selected index is marked; without one, only a
        // selected card with non-empty text is.
        slot.Mark.Visible = index == selected && (mark.HasValue ? card != null : card is { Text.Length: > 0 });
        slot.Mark.BorderColor = mark.HasValue ? Color.Color8(mark.Value.R, mark.Value.G, mark.Value.B) : CardMark;
        // Everything is hidden first so slots past the end of the card list, or cards lacking an
        // image or text, show nothing left over from the previous refresh.
        slot.Image.Visible = slot.Text.Visible = slot.Overlay.Visible = false;
        if (card == null) continue;
        // The overlay sits at the same point as the image, and its blend mode comes from the frame
        // reference.
        if (card.Overlay is { Length: > 0 } flare && FrameImage(flare, out _) is { } flareImage) {
          slot.Overlay.Texture = Texture(flareImage);
          slot.Overlay.Position = new Vector2(slot.Cell.X + card.ImageAt.X - origin.X, slot.Cell.Y + card.ImageAt.Y - origin.Y);
          GfxBlending.Apply(slot.Overlay, D2.Data.Ui.UiFrameRef.BlendOf(flare, GameData.Content.Gfx));
          slot.Overlay.Visible = true; }
        if (card.Image is { Length: > 0 } frame && FrameImage(frame, out _) is { } framed) {
          slot.Image.Texture = Texture(framed); slot.Image.SetMeta(FrameMeta, frame);
          slot.Image.Position = new Vector2(slot.Cell.X + card.ImageAt.X - origin.X, slot.Cell.Y + card.ImageAt.Y - origin.Y);
          // Dimmed cards are drawn at about half brightness.
          slot.Image.Modulate = card.Dimmed ? new Color(0.49803922f, 0.49803922f, 0.49803922f) : Colors.White;
          slot.Image.Visible = true; }
        else if (card.Image is { Length: > 0 } pending) _imageless.Add($"{id}:{pending}");
        if (card.Text is { Length: > 0 } caption) {
          // The card's own text box replaces the cell box in _boxes before Apply, so placement and
          // wrapping use the card's text area.
          _boxes[slot.Text] = new Rect2(slot.Cell.X + card.TextAt.X - origin.X, slot.Cell.Y + card.TextAt.Y - origin.Y, card.TextAt.Width, card.TextAt.Height);
          Apply(slot.Text, D2.Data.Ui.UiTextStyle.Parse(caption)); slot.Text.Visible = true;
        }
      }
    }
  }
  /// <summary>
  /// Describes the first slot showing an image or text as frame@x,y followed by the text box and up
  /// to 24 non-whitespace characters; each missing part, or an unknown list id, yields "-".
  /// </summary>
  public string FirstCard(string id) {
    if (!_cardSlots.TryGetValue(id, out var slots) || slots.FirstOrDefault(s => s.Image.Visible || s.Text.Visible) is not { } slot) return "-";
    var origin = Origin(_state.Screen);
    var pic = slot.Image.Visible ? $"{slot.Image.GetMeta(FrameMeta, "?")}@{(int)slot.Image.Position.X + origin.X},{(int)slot.Image.Position.Y + origin.Y}" : "-";
    var cap = slot.Text.Visible && _boxes.TryGetValue(slot.Text, out var box) ? $"{(int)box.Position.X + origin.X},{(int)box.Position.Y + origin.Y}:{(int)box.Size.X}x{(int)box.Size.Y}=" + new string(slot.Text.Text.Where(c => !char.IsWhiteSpace(c)).Take(24).ToArray()) : "-";
    return pic + " текст@" + cap;
  }
  /// <summary>
  /// Number of slots currently showing an image or text; 0 for an unknown list id.
  /// </summary>
  public int CardsShown(string id) => _cardSlots.TryGetValue(id, out var slots)
    ? slots.Count(s => s.Image.Visible || s.Text.Visible) : 0;

  public D2.Data.Menu.IScreenLogic? Logic { get; set; }
  /// <summary>
  /// Only KeyNotFoundException, InvalidOperationException and ArgumentException are caught, printed
  /// and turned into false; any other exception propagates to the caller.
  /// </summary>
  bool Guarded(System.Action call, string what) { try { call(); return true; }
    catch (System.Exception error) when (error is System.Collections.Generic.KeyNotFoundException or System.InvalidOperationException or System.ArgumentException) {
      GD.PrintErr($"{_state.Screen.Id}: логика экрана ({what}) — {error.GetType().Name}: {error.Message}"); return false; } }
  public bool OpenFailed { get; private set; }
  const string FrameMeta = "frame";
  const int VkUp = 0x26, VkDown = 0x28;
  const string LineSample = "Жу";
  /// <summary>
  /// Frames are keyed by id; ToDictionary throws if two frames share one. The underlay is added
  /// before the background so it draws beneath it. Elements not marked OverVideo are built before
  /// the Videos node and the rest after it, so those draw above anything later placed in that
  /// layer.
  /// </summary>
  void BuildSprites(Node2D root, D2.Data.Ui.UiScreen screen, System.Collections.Generic.IReadOnlyList<Frame> frames) {
    var byId = frames.ToDictionary(f => f.Id, System.StringComparer.Ordinal);
    Frame? background = byId.TryGetValue("BACKGROUND", out var value) ? value : null;
    Frame? underlay = byId.TryGetValue(UnderlayId, out var under) ? under : null;
    _underlaySprite = Sprite(root, UnderlayId, underlay, Vector2I.Zero);
    _underlayFrame = _state.Underlay;
    _backgroundSprite = Sprite(root, "BACKGROUND", background, Vector2I.Zero);
    _backgroundFrame = screen.Background;
    var origin = Origin(screen);
    var elements = screen.Elements.Where(e => e.Kind is D2.Data.Ui.UiKind.Image or D2.Data.Ui.UiKind.Button or D2.Data.Ui.UiKind.Toggle).ToList();
    void Build(D2.Data.Ui.UiElement e) {
      var has = byId.TryGetValue(e.Id, out var frame);
      var sprite = Sprite(root, e.Id, has ? frame : null, new Vector2I(e.Rect.X, e.Rect.Y) - origin);
      // Elements without a frame get "" as meta, which makes AnimFrames return null and Blend
      // clear the material.
      sprite.SetMeta(FrameMeta, has ? _state.Frame(e.Id) ?? "" : "");
      Blend(sprite, has ? _state.Frame(e.Id) ?? "" : "");
      _sprites[e.Id] = sprite; }
    foreach (var e in elements.Where(e => e.OverVideo != true)) Build(e);
    _videoLayer = new Node2D { Name = "Videos" };
    root.AddChild(_videoLayer);
    foreach (var e in elements.Where(e => e.OverVideo == true)) Build(e);
  }
  /// <summary>
  /// A frame id starting with '+' and longer than one character gets the shared additive material;
  /// any other id clears it.
  /// </summary>
  static void Blend(Sprite2D sprite, string frame) =>
    sprite.Material = frame.Length > 1 && frame[0] == '+'
      ? _additive ??= new CanvasItemMaterial { BlendMode = CanvasItemMaterial.BlendModeEnum.Add }
      : null;
  Sprite2D Sprite(Node2D root, string id, Frame? frame, Vector2I at) {
    // A frame's own At position wins over the given one; without a frame the sprite is created
    // hidden and untextured.
    var sprite = new Sprite2D { Name = id, Texture = frame == null ? null : Texture(frame.Value.Image), Position = frame?.At ?? at, Centered = false, Visible = frame != null };
    root.AddChild(sprite); return sprite; }
  void BuildTexts(Node2D root, D2.Data.Ui.UiScreen screen) {
    var origin = Origin(screen);
    foreach (var element in screen.Elements.Where(e => e.Kind is D2.Data.Ui.UiKind.Text or D2.Data.Ui.UiKind.Edit)) {
      // Edit fields start empty. The others take their string from the table, or "" when it is
      // missing.
      var text = element.Kind == D2.Data.Ui.UiKind.Edit ? "" : element.TextId != null && _strings.TryGetValue(element.TextId, out var value) ? value : "";
      var label = NewLabel(element.Id, element.Rect, origin);
      // Edit fields and list rows never wrap.
      if (element.Kind == D2.Data.Ui.UiKind.Edit) _wrapping.Remove(label);
      root.AddChild(label); _texts[element.Id] = new TextSlot(label, D2.Data.Ui.UiTextStyle.Parse(element.Style), text, element.Kind == D2.Data.Ui.UiKind.Edit);
    }
    foreach (var list in screen.Elements.Where(e => e.Kind == D2.Data.Ui.UiKind.TextList)) {
      var rowHeight = _state.RowHeight(list.Id);
      // Lists without a positive row height are skipped, which also keeps the row division below
      // away from zero.
      if (rowHeight <= 0) continue;
      var rows = new System.Collections.Generic.List<Row>();
      // Whole rows only: height 100 with rows of 16 gives 6 rows, leaving 4 pixels unused.
      for (var row = 0; row < list.Rect.Height / rowHeight; ++row) {
        var rect = new D2.Data.Ui.UiRect(list.Rect.X, list.Rect.Y + row * rowHeight, list.Rect.Width, rowHeight);
        var back = new ColorRect { Name = $"{list.Id}_back{row}", Position = new Vector2(rect.X - origin.X, rect.Y - origin.Y), Size = new Vector2(rect.Width, rect.Height), Visible = false, MouseFilter = Control.MouseFilterEnum.Ignore };
        var label = NewLabel($"{list.Id}_row{row}", rect, origin); _wrapping.Remove(label);
        root.AddChild(back); root.AddChild(label); rows.Add(new Row(back, label));
      }
      _rows[list.Id] = rows;
    }
  }
  /// <summary>
  /// Each new label is registered in _boxes with its origin-relative rect and in _wrapping; callers
  /// remove it from _wrapping when it must not wrap.
  /// </summary>
  Label NewLabel(string name, D2.Data.Ui.UiRect rect, Vector2I origin) {
    var label = new Label { Name = name, Position = new Vector2(rect.X - origin.X, rect.Y - origin.Y), Size = new Vector2(rect.Width, rect.Height),
      AutowrapMode = TextServer.AutowrapMode.Off, ClipText = true };
    _boxes[label] = new Rect2(label.Position, rect.Width, rect.Height);
    _wrapping.Add(label);
    return label; }
  /// <summary>
  /// Reports the current text of the name and maxload labels as id=text lines.
  /// </summary>
  public System.Collections.Generic.IEnumerable<string> LabelLines() { foreach (var id in new[] { "name", "maxload" }) yield return $"{id}={_texts[id].Label.Text}"; }
  /// <summary>
  /// Reports frame@x,y:WxH:opaque for a visible sprite, where opaque counts pixels with alpha above
  /// zero inside the sprite's region, or the whole image when no region is set. A 10x4 region at
  /// scale 2 gives 20x8.
  /// </summary>
  public string SpriteLine(string id) {
    if (!_sprites.TryGetValue(id, out var sprite) || !sprite.Visible || !sprite.HasMeta(FrameMeta)) return "-";
    var frameId = (string)sprite.GetMeta(FrameMeta);
    if (frameId.Length == 0 || FrameImage(frameId, out _) is not { } image) return "-";
    var source = sprite.RegionEnabled
      ? new Rect2I((Vector2I)sprite.RegionRect.Position, (Vector2I)sprite.RegionRect.Size)
      : new Rect2I(Vector2I.Zero, image.GetSize());
    var opaque = 0;
    for (var y = source.Position.Y; y < source.End.Y; y++)
      for (var x = source.Position.X; x < source.End.X; x++)
        if (image.GetPixel(x, y).A > 0f) opaque++;
    var at = (Vector2I)sprite.Position + Origin(_state.Screen);
    var dst = (Vector2I)((Vector2)source.Size * sprite.Scale);
    return $"{frameId}@{at.X},{at.Y}:{dst.X}x{dst.Y}:{opaque}";
  }
  /// <summary>
  /// Text containing tabs, or settings without a font, falls back to Godot's word autowrap.
  /// Otherwise autowrap is turned off and the text is broken by UiTextWrap.Lines, measured with the
  /// font at its set size against the box width, then each line has its trailing spaces trimmed and
  /// the lines are joined with newlines.
  /// </summary>
  string Wrapped(Label label, string text, Rect2 box, LabelSettings settings) {
    if (!_wrapping.Contains(label) || text.Length == 0) return text;
    if (text.Contains('\t', System.StringComparison.Ordinal) || settings.Font is not { } font) {
      label.AutowrapMode = TextServer.AutowrapMode.Word;
      return text; }
    label.AutowrapMode = TextServer.AutowrapMode.Off;
    var size = settings.FontSize;
    return string.Join('\n', D2.Data.Ui.UiTextWrap.Lines(text, box.Size.X,
      chunk => font.GetStringSize(chunk, HorizontalAlignment.Left, -1, size).X)
      .Select(line => line.TrimEnd(' ')));
  }
  /// <summary>
  /// Tab stops are kept as one comma-joined string so the whole applied state can be compared with
  /// the previous one; when nothing differs Apply returns at once. Otherwise it sets settings,
  /// alignment and tab stops only when they changed and the text only when it differs, then always
  /// re-places and clips the label in its box.
  /// </summary>
  void Apply(Label label, D2.Data.Ui.UiTextStyle style) {
    var font = _fonts.Resolve(style.Font);
    var color = style.Color ?? _fonts.Color;
    var applied = new Applied(style.Text, style.H switch { D2.Data.Ui.UiHAlign.Center => HorizontalAlignment.Center, D2.Data.Ui.UiHAlign.Right => HorizontalAlignment.Right, _ => HorizontalAlignment.Left },
      style.V, UiArt.Settings(font, Color.Color8(color.R, color.G, color.B)), string.Join(",", style.TabStops()),
      _boxes.TryGetValue(label, out var box) ? box : new Rect2(label.Position, label.Size), UiArt.LineStep(font));
    // On a label's first Apply, previous stays null, so every property below is set.
    if (_applied.TryGetValue(label, out var previous) && previous == applied) return;
    if (previous == null || previous.Settings != applied.Settings) label.LabelSettings = applied.Settings;
    var wrapped = Wrapped(label, applied.Text, applied.Box, applied.Settings);
    if (label.Text != wrapped) label.Text = wrapped;
    if (previous == null || previous.H != applied.H) label.HorizontalAlignment = applied.H;
    if (previous == null || previous.Tabs != applied.Tabs) label.TabStops = applied.Tabs.Length == 0 ? [] : applied.Tabs.Split(',').Select(float.Parse).ToArray();
    UiArt.Place(label, applied.Box, applied.V, applied.Step);
    ClipToBox(label, applied.Box);
    _applied[label] = applied;
  }
  System.Collections.Generic.Dictionary<string, bool>? _enabledShown;
  D2.Data.Ui.UiScreenState? _enabledOf;
  Node2D? _tipNode;
  ColorRect? _tipBorder;
  ColorRect? _tipBack;
  Label? _tipLabel;
  Vector2I _mouse;
}
