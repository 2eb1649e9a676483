using System.Globalization;
using D2.Data.Gfx;
using D2.Data.Map;
using Godot;

namespace D2.Godot;

/// <summary>
/// The map's object sprites, each its own node, layered in painting order and animated;
/// banners can be shown or hidden together.
/// </summary>
public partial class MapObjects : Node2D
{
    readonly Dictionary<(string Archive, string Name), FrameSet> _textures = new();
    readonly List<(Sprite2D Node, FrameSet Frames, int Phase)> _animated = new();
    const double FrameMs = 66;   // about 15 frames per second
    double _clock;

    // Banners can be hidden apart from the rest of the map.
    static int? _bannerLayer;
    bool _bannersShown = MapPalette.Banners;
    readonly List<Sprite2D> _banners = new();

    /// <summary>Show or hide every banner, the map's default until told otherwise.</summary>
    public bool BannersShown
    {
        get => _bannersShown;
        set
        {
            if (_bannersShown == value) return;
            _bannersShown = value;
            foreach (var banner in _banners)
                if (GodotObject.IsInstanceValid(banner)) banner.Visible = value;
        }
    }

    /// <summary>
    /// The banner layer is looked up once and cached in a static field shared by every instance.
    /// </summary>
    static bool IsBanner(MapSprite s) =>
        s.Layer == (_bannerLayer ??= GameData.Content.MapArt.Layer("BANNERS"));

    void Track(Sprite2D sprite, MapSprite s)
    {
        if (!IsBanner(s)) return;
        sprite.Visible = _bannersShown;
        _banners.Add(sprite);
    }

    /// <summary>Banner nodes still in the tree, and those currently shown (diagnostic).</summary>
    public (int Nodes, int Visible) BannerCount()
    {
        _banners.RemoveAll(node => !GodotObject.IsInstanceValid(node));
        return (_banners.Count, _banners.Count(node => node.Visible));
    }

    /// <summary>How many of the scene's sprites named an artwork file that isn't there.</summary>
    public int MissingFiles { get; private set; }

    /// <summary>Path steps, renumbered in the travel order rather than the file's.</summary>
    public void ShowMarks(IReadOnlyList<MapSprite> marks, GfxAssets gfx, string root, string? pathStack = null)
    {
        // Sources made of the prefix and a number sort by that number; any other sorts as 0, ahead
        // of them. OrderBy is stable, so ties keep file order.
        PortProbe.Av?.MapMarks(marks
            .OrderBy(m => m.Source.StartsWith("путь ", StringComparison.Ordinal)
                          && int.TryParse(m.Source["путь ".Length..], out var n) ? n : 0)
            .Select(m => (m.Name, m.AnchorX, m.AnchorY)), pathStack);
        ShowLayered("marks", marks, gfx, root);
    }

    /// <summary>
    /// One named group of sprites, laid in among the map's by their keys. Each group is updated
    /// on its own. With <paramref name="carryPhase"/> the group's animation goes on from the
    /// frame it was drawing; without it, it starts over.
    /// </summary>
    public void ShowLayered(string channel, IReadOnlyList<MapSprite> sprites, GfxAssets gfx,
        string root, bool carryPhase = false)
    {
        ArgumentNullException.ThrowIfNull(sprites);
        // Read the phase before RemoveChannel takes the channel's nodes out of _animated, or there
        // would be nothing left to read.
        if (carryPhase) KeepPhase(channel);
        else _phases.Remove(channel);
        RemoveChannel(channel);
        _channels[channel] = (sprites, gfx, root);
        InsertChannel(channel);
    }

    /// <summary>
    /// A channel's sprites moved and nothing else changed: the new positions take effect with
    /// nothing torn down and no texture loaded. The nodes already made are them, in order.
    /// </summary>
    public void MoveLayered(string channel, IReadOnlyList<MapSprite> sprites)
    {
        ArgumentNullException.ThrowIfNull(sprites);
        // Nothing happens for a channel never shown, so a move cannot create one.
        if (!_channels.TryGetValue(channel, out var last) || !_channelNodes.TryGetValue(channel, out var nodes))
            return;
        _channels[channel] = (sprites, last.Gfx, last.Root);
        // i counts nodes and n counts sprites. A sprite with no frames made no node, so it is
        // skipped here as InsertChannel skipped it; the loop stops at whichever list runs out
        // first.
        for (int i = 0, n = 0; n < sprites.Count && i < nodes.Count; n++)
            if (Frames(sprites[n], last.Gfx, last.Root).Length > 0)
                nodes[i++].Position = new Vector2(sprites[n].X, sprites[n].Y);
    }

    void KeepPhase(string channel)
    {
        if (!_channelNodes.TryGetValue(channel, out var nodes) || nodes.Count == 0) return;
        var index = _animated.FindIndex(a => a.Node == nodes[0]);
        if (index >= 0) _phases[channel] = _animated[index].Phase;
    }

    /// <summary>
    /// The frame the channel's first sprite is drawing now, or -1 when the channel has no
    /// animated first sprite.
    /// </summary>
    public int PhaseOf(string channel)
    {
        var index = _channelNodes.TryGetValue(channel, out var nodes) && nodes.Count > 0
            ? _animated.FindIndex(a => a.Node == nodes[0])
            : -1;
        return index < 0 ? -1 : _animated[index].Phase;
    }

    readonly Dictionary<string, int> _phases = new();
    readonly Dictionary<string, (IReadOnlyList<MapSprite> Sprites, GfxAssets Gfx, string Root)> _channels = new();
    readonly Dictionary<string, List<Sprite2D>> _channelNodes = new();

    /// <summary>
    /// The sprites, kept in ascending <see cref="MapSprite.Key"/>, the painting order.
    /// </summary>
    Node2D Ordered => _ordered ??= MakeOrdered();
    Node2D _ordered;
    Node2D _days;
    /// <summary>
    /// Parallel to Ordered's children: _keys[i] is the key of child i. Every insert and removal
    /// updates both together.
    /// </summary>
    readonly List<long> _keys = new();
    List<(Sprite2D Node, Look Look)> _scene = new();

    Node2D MakeOrdered()
    {
        var ordered = new Node2D { Name = "Ordered" };
        AddChild(ordered);
        // Index 0 puts the sorted sprites beneath Moving and Days, which are added after it and so
        // draw on top.
        MoveChild(ordered, 0);
        return ordered;
    }

    void RemoveChannel(string channel)
    {
        if (!_channelNodes.Remove(channel, out var nodes)) return;
        var indices = new int[nodes.Count];
        // A channel node's index among Ordered's children is its index in _keys, since the two
        // lists are kept in step.
        for (int i = 0; i < nodes.Count; i++) indices[i] = nodes[i].GetIndex();
        Array.Sort(indices);
        // Removed from the highest index down, so each RemoveAt leaves the lower indices still to
        // be removed where they were.
        for (int i = indices.Length - 1; i >= 0; i--) _keys.RemoveAt(indices[i]);
        // RemoveChild now rather than relying on QueueFree alone: a queued node stays a child
        // until the frame ends and would still count in GetIndex, putting later inserts one place
        // off from _keys.
        foreach (var node in nodes) { Ordered.RemoveChild(node); node.QueueFree(); }
        var gone = new HashSet<Sprite2D>(nodes, ReferenceEqualityComparer.Instance);
        _animated.RemoveAll(a => gone.Contains(a.Node));
    }

    void InsertChannel(string channel)
    {
        if (!_channels.TryGetValue(channel, out var last)) return;
        var made = new List<Sprite2D>();
        for (int i = 0; i < last.Sprites.Count; i++)
        {
            var s = last.Sprites[i];
            var frames = Frames(s, last.Gfx, last.Root);
            if (frames.Length == 0) continue;
            // Sprites in a channel are staggered by their index. With a kept phase of 2 and 4
            // frames, the sprite at index 3 starts on frame (3 + 2) % 4 = 1.
            var frame = (i + (_phases.TryGetValue(channel, out var p) ? p : 0)) % frames.Length;
            var sprite = new Sprite2D
            {
                Texture = frames[frame],
                Centered = false,
                Position = new Vector2(s.X, s.Y),
                TextureFilter = CanvasItem.TextureFilterEnum.Nearest,
            };
            GfxBlending.Apply(sprite, GfxBlending.Of(s, last.Gfx));
            var at = UpperBound(s.Key);   // after every sprite with a lower or equal key
            Ordered.AddChild(sprite);
            // AddChild appends at the end; the move puts the node at the same index its key takes
            // in _keys.
            Ordered.MoveChild(sprite, at);
            _keys.Insert(at, s.Key);
            made.Add(sprite);
            if (frames.Length > 1) _animated.Add((sprite, frames, frame));
        }
        _channelNodes[channel] = made;
    }

    /// <summary>
    /// Index of the first key greater than key. With keys 1, 3, 3, 5 and key 3 it returns 3, so a
    /// new sprite goes after the sprites of equal key already there.
    /// </summary>
    int UpperBound(long key)
    {
        int lo = 0, hi = _keys.Count;
        while (lo < hi)
        {
            var mid = (lo + hi) / 2;
            if (_keys[mid] <= key) lo = mid + 1;
            else hi = mid;
        }
        return lo;
    }

    /// <summary>
    /// The objects the player is carrying: the same pictures as the map's, animated the same way.
    /// As a child of this node they move with <see cref="MoveOffset"/> whatever a rebuild does.
    /// </summary>
    public void ShowMoving(IReadOnlyList<MapSprite> sprites, GfxAssets gfx, string root)
    {
        ArgumentNullException.ThrowIfNull(sprites);
        _moving ??= Add(new Node2D { Name = "Moving" });
        foreach (var node in _moving.GetChildren()) node.QueueFree();
        // The new moving sprites all start on the frame the first old animated one was drawing, so
        // replacing them does not restart the animation.
        var start = sprites.Count > 0 && _movingFrames.Count > 0 ? _movingFrames[0].Phase : 0;
        _movingFrames.Clear();
        foreach (var s in sprites)
        {
            var frames = Frames(s, gfx, root);
            if (frames.Length == 0) continue;
            var frame = start % frames.Length;
            var sprite = new Sprite2D
            {
                Texture = frames[frame],
                Centered = false,
                Position = new Vector2(s.X, s.Y),
                TextureFilter = CanvasItem.TextureFilterEnum.Nearest,
            };
            GfxBlending.Apply(sprite, GfxBlending.Of(s, gfx));
            Track(sprite, s);
            _moving.AddChild(sprite);
            if (frames.Length > 1) _movingFrames.Add((sprite, frames, frame));
        }
        // A rebuild puts the objects back at their own positions; MoveOffset shifts them again.
        _moving.Position = Vector2.Zero;
    }

    /// <summary>Each map's day, drawn as a label at its point.</summary>
    public void ShowDays(IReadOnlyList<(Vector2 At, int Day)> days)
    {
        ArgumentNullException.ThrowIfNull(days);
        _days ??= Add(new Node2D { Name = "Days" });
        foreach (var node in _days.GetChildren()) node.QueueFree();
        foreach (var (at, day) in days)
        {
            var label = new Label { Text = day.ToString(CultureInfo.InvariantCulture) };
            label.Position = at;
            label.Size = new Vector2(72, 24);
            label.HorizontalAlignment = HorizontalAlignment.Center;
            label.AddThemeColorOverride("font_color", Colors.White);
            label.AddThemeColorOverride("font_outline_color", Colors.Black);
            label.AddThemeConstantOverride("outline_size", 4);
            _days.AddChild(label);
        }
    }

    /// <summary>Where the moving objects currently stand off their own positions (diagnostic).</summary>
    public Vector2 MovingOffset => _moving?.Position ?? Vector2.Zero;

    /// <summary>Shifts the moving objects, without rebuilding them.</summary>
    public void MoveOffset(Vector2 offset)
    {
        if (_moving != null) _moving.Position = offset;
    }

    Node2D Add(Node2D node)
    {
        AddChild(node);
        return node;
    }
    Node2D? _moving;
    readonly List<(Sprite2D Node, FrameSet Frames, int Phase)> _movingFrames = new();

    /// <summary>How many sprites are half-bright, how many brightened and how many blend some other way.</summary>
    public (int Half, int Added, int Other) BlendCounts()
    {
        int half = 0, added = 0, other = 0;
        foreach (var child in Ordered.GetChildren())
        {
            if (child is not CanvasItem { Material: CanvasItemMaterial m } canvas)
            {
                if (child is CanvasItem { Modulate.A: < 1f }) half++;
                continue;
            }
            if (m.BlendMode == CanvasItemMaterial.BlendModeEnum.Add) added++;
            else other++;
        }
        return (half, added, other);
    }

    public int Shown { get; private set; }

    /// <summary>
    /// How many rebuilds kept a sprite's place and animation rather than starting it over, and how
    /// many of those would otherwise have jumped to another frame (diagnostic).
    /// </summary>
    public int PhaseKept { get; private set; }
    public int PhaseJumpsAvoided { get; private set; }

    /// <summary>Every time the sprites were laid out again (diagnostic), kept or not.</summary>
    public int Builds { get; private set; }

    /// <summary>
    /// Re-lay the map out from a scene already read, without it being read again. Sprites that
    /// look the same as before keep their node and their animation; the rest are made anew,
    /// and the channels go back in among them.
    /// </summary>
    public void Build(MapScene scene, GfxAssets gfx, string root)
    {
        Builds++;
        // First, so every channel rebuilt below keeps the frame it was drawing.
        foreach (var channel in _phases.Keys.ToList()) KeepPhase(channel);
        // Channels come out first so Ordered holds only the scene's nodes while Arrange matches
        // children by position. They go back in at the end, after _keys is rebuilt.
        foreach (var channel in _channelNodes.Keys.ToList()) RemoveChannel(channel);
        // What animated last, and the frame each was drawing.
        var carried = new Dictionary<Sprite2D, int>(_animated.Count, ReferenceEqualityComparer.Instance);
        foreach (var (node, _, phase) in _animated) carried[node] = phase;
        // One queue per look: several identical sprites each reuse one old node, in their old
        // order. Any beyond the old count are made new.
        var kept = new Dictionary<Look, Queue<Sprite2D>>(_scene.Count);
        foreach (var (node, look) in _scene)
        {
            if (!kept.TryGetValue(look, out var queue)) kept[look] = queue = new Queue<Sprite2D>(1);
            queue.Enqueue(node);
        }
        _animated.Clear();
        // Freed or queued nodes are dropped so the Contains below cannot match a node Arrange or
        // ShowMoving is about to free.
        _banners.RemoveAll(node => !GodotObject.IsInstanceValid(node) || node.IsQueuedForDeletion());
        Shown = 0;
        Prepare(scene.Sprites, gfx, root);   // which files the scene's sprites have
        var sets = new FrameSet[scene.Sprites.Count];
        var first = new int[sets.Length];
        // Each animation starts at a frame of its own, the same ones every time.
        var random = new Random(1);
        for (int i = 0; i < sets.Length; i++)
        {
            sets[i] = Frames(scene.Sprites[i], gfx, root);
            first[i] = sets[i].Length > 1 ? random.Next(sets[i].Length) : 0;
        }
        Load(sets, first);
        var made = new List<(Sprite2D Node, Look Look)>(scene.Sprites.Count);
        var keepOne = new HashSet<Sprite2D>(ReferenceEqualityComparer.Instance);
        for (int i = 0; i < sets.Length; i++)
        {
            var s = scene.Sprites[i];
            var frames = sets[i];
            // Counted across every build; it is never reset.
            if (frames.Length == 0) { MissingFiles++; continue; }
            var frame = first[i];
            var look = Look.Of(s);
            Sprite2D sprite;
            if (kept.TryGetValue(look, out var queue) && queue.Count > 0)
            {
                sprite = queue.Dequeue();   // ends up wherever its own key says, which is where it stood
                keepOne.Add(sprite);
                // A kept sprite that was animating goes on from its frame, wrapped to the new
                // length: a kept frame of 7 with 4 frames continues at 3.
                if (frames.Length > 1 && carried.TryGetValue(sprite, out var wasDrawing))
                {
                    if (wasDrawing % frames.Length != frame) PhaseJumpsAvoided++;
                    frame = wasDrawing % frames.Length;
                }
                else if (frames.Length > 1) sprite.Texture = frames[frame];
                PhaseKept++;
            }
            else
            {
                // The whole sprite: its blend and its picture both come from GFX
                sprite = new Sprite2D
                {
                    Texture = frames[frame],
                    Centered = false,
                    Position = new Vector2(s.X, s.Y),
                    TextureFilter = CanvasItem.TextureFilterEnum.Nearest,
                };
                GfxBlending.Apply(sprite, GfxBlending.Of(s, gfx));
            }
            // A kept node is already in the banner list; this keeps it from being added twice.
            if (!_banners.Contains(sprite)) Track(sprite, s);   // a kept one is the node that is still there
            made.Add((sprite, look));
            Shown++;
            if (frames.Length > 1) _animated.Add((sprite, frames, frame));
        }
        Arrange(made, keepOne);
        _scene = made;
        _keys.Clear();
        foreach (var (_, look) in made) _keys.Add(look.Key);

        // The channels go back in among them by key.
        foreach (var channel in _channels.Keys) InsertChannel(channel);
    }

    /// <summary>
    /// Bring the nodes into the rebuild's own order: the ones no longer wanted are freed, new ones
    /// go in at their place, and a kept one is moved only when it is not where it belongs.
    /// </summary>
    void Arrange(List<(Sprite2D Node, Look Look)> next, HashSet<Sprite2D> kept)
    {
        // Afterwards, current mirrors Ordered's children. This holds only because the channels
        // were removed first.
        var current = new List<Sprite2D>(next.Count);
        foreach (var (node, _) in _scene)
        {
            if (kept.Contains(node)) current.Add(node);
            else
            {
                Ordered.RemoveChild(node);
                node.QueueFree();
            }
        }
        for (int i = 0; i < next.Count; i++)
        {
            var node = next[i].Node;
            if (i < current.Count && current[i] == node) continue;
            if (!kept.Contains(node))
            {
                Ordered.AddChild(node);
                // A new node appended at the end is already at index i when i equals the count, so
                // it is moved only when it lands earlier.
                if (i < current.Count) Ordered.MoveChild(node, i);
                current.Insert(i, node);
            }
            else
            {
                // Every position before i already matches next, so a kept node out of place can
                // only be further on.
                var from = current.IndexOf(node, i + 1);
                current.RemoveAt(from);
                current.Insert(i, node);
                Ordered.MoveChild(node, i);
            }
        }
    }

    /// <summary>The sprites a channel was last laid out with (diagnostic).</summary>
    public IReadOnlyList<MapSprite> Channel(string channel) => _channels.TryGetValue(channel, out var last)
        ? last.Sprites : Array.Empty<MapSprite>();

    /// <summary>One channel's sprite as it was drawn (diagnostic), its place counted among all the map's, or -1 if it is not drawn.</summary>
    public (int Index, int Count) OrderOf(string channel, int index) => _channelNodes.TryGetValue(channel, out var nodes)
        && index < nodes.Count
        ? (nodes[index].GetIndex(), _keys.Count)
        : (-1, _keys.Count);

    /// <summary>
    /// Of a channel's first sprite, how many of its drawn pixels no later visible sprite covers,
    /// and how many it draws in all (diagnostic).
    /// </summary>
    public (int Free, int Total) Visibility(string channel)
    {
        if (!_channelNodes.TryGetValue(channel, out var nodes) || nodes.Count == 0) return (0, 0);
        if (Opaque(nodes[0]) is not { } art) return (0, 0);

        var coverers = new List<OpaqueImage>();
        // Only children after this one draw over it; the moving objects also draw above all of
        // Ordered.
        for (int at = nodes[0].GetIndex() + 1; at < Ordered.GetChildCount(); at++)
        {
            if (Ordered.GetChild(at) is not Sprite2D node || !node.Visible) continue;
            if (Opaque(node) is { } hides) coverers.Add(hides);
        }
        if (_moving != null) foreach (var node in _moving.GetChildren())
        {
            if (node is not Sprite2D sprite || !sprite.Visible) continue;
            // The moving objects are tested where they are drawn, with the offset applied.
            if (Opaque(sprite, _moving.Position) is { } hides) coverers.Add(hides);
        }
        int total = 0, free = 0;
        foreach (var cell in art.Points())
        {
            total++;
            if (!coverers.Any(c => c.Covers(cell))) free++;
        }
        return (free, total);
    }

    static OpaqueImage? Opaque(Sprite2D node, Vector2 shift = default)
    {
        var (texture, inAtlas) = node.Texture is AtlasTexture plate
            ? ((Texture2D?)plate.Atlas, plate.Margin.Position) : (node.Texture, Vector2.Zero);
        var image = texture?.GetImage();
        return image is null || image.IsEmpty() ? (OpaqueImage?)null
            : new OpaqueImage(image, node.Position + shift + inAtlas);
    }

    /// <summary>What a sprite put on a map is drawn with, without the texture behind it.</summary>
    readonly record struct Look(string Archive, string Name, bool Anim, bool Shadow, int X, int Y, long Key)
    {
        public static Look Of(MapSprite s) => new(s.Archive, s.Name, s.Anim, s.Shadow, s.X, s.Y, s.Key);
    }

    /// <summary>
    /// One sprite's picture as pixels: where it stands on the map and which of those it draws.
    /// </summary>
    readonly record struct OpaqueImage(Image Image, Vector2 At)
    {
        public IEnumerable<Vector2I> Points()
        {
            for (int y = 0; y < Image.GetHeight(); y++)
                for (int x = 0; x < Image.GetWidth(); x++)
                    if (Image.GetPixel(x, y).A > 0f)
                        yield return new Vector2I(x + (int)At.X, y + (int)At.Y);
        }

        public bool Covers(Vector2I p)
        {
            var x = p.X - (int)At.X;
            var y = p.Y - (int)At.Y;
            return x >= 0 && y >= 0 && x < Image.GetWidth() && y < Image.GetHeight()
                   && Image.GetPixel(x, y).A > 0f;
        }
    }

    public override void _Process(double delta)
    {
        // The clock is in milliseconds. At most one frame step is taken per call however long the
        // delta; a 100 ms delta steps once and leaves 34 ms.
        _clock += delta * 1000;
        if (_clock < FrameMs) return;
        _clock %= FrameMs;
        Advance(_animated);
        Advance(_movingFrames);
    }

    static void Advance(List<(Sprite2D Node, FrameSet Frames, int Phase)> list)
    {
        for (int i = 0; i < list.Count; i++)
        {
            var (node, frames, phase) = list[i];
            phase = (phase + 1) % frames.Length;
            node.Texture = frames[phase];
            list[i] = (node, frames, phase);
        }
    }

    FrameSet Frames(MapSprite s, GfxAssets gfx, string root)
    {
        var key = (s.Archive, s.Name);
        // Cached per archive and name. On a miss every frame is loaded at once, but sets made by
        // Prepare are found here and are left to load lazily.
        if (_textures.TryGetValue(key, out var cached)) return cached;
        var set = FrameSet.Existing(Paths(s, gfx, root));
        set.LoadAll();
        return _textures[key] = set;
    }

    static List<string> Paths(MapSprite s, GfxAssets gfx, string root)
    {
        var paths = new List<string>();
        if (s.Anim && gfx.Anim(s.Archive, s.Name) is { } anim)
            paths.AddRange(GfxAssets.FramePaths(anim, root));
        else if (gfx.Image(s.Archive, s.Name) is { } image)
            paths.Add(GfxAssets.PathOf(image, root));
        return paths;
    }

    /// <summary>
    /// Every sprite not yet known gets its frame set, with only the files that exist, checked
    /// all at once; the textures themselves load when first drawn.
    /// </summary>
    void Prepare(IEnumerable<MapSprite> sprites, GfxAssets gfx, string root)
    {
        // Seeded with the cached keys, so Add is false both for those and for a repeat within this
        // scene, and each key is checked once.
        var seen = new HashSet<(string, string)>(_textures.Keys);
        var wanted = sprites
            .Where(s => seen.Add((s.Archive, s.Name)))
            .Select(s => (Key: (s.Archive, s.Name), Paths: Paths(s, gfx, root)))
            .ToList();
        var all = new List<string>();
        all.AddRange(wanted.SelectMany(w => w.Paths));
        var exist = GfxTextures.Exist(all);
        // exist is parallel to all, and at walks it in the same order the paths were appended.
        int at = 0;
        foreach (var (key, paths) in wanted)
        {
            var found = new List<string>(paths.Count);
            foreach (var path in paths)
                if (exist[at++]) found.Add(path);
            _textures[key] = new FrameSet(found.ToArray());
        }
    }

    /// <summary>Textures the file list named, kept in order so they can step through them.</summary>
    sealed class FrameSet
    {
        string[] _paths;
        readonly Texture2D?[] _textures;

        public FrameSet(string[] paths)
        {
            _paths = paths;
            _textures = new Texture2D?[paths.Length];
        }

        public int Length => _paths.Length;
        /// <summary>
        /// Each texture is loaded the first time it is indexed and kept after that.
        /// </summary>
        public Texture2D this[int i] => _textures[i] ??= GfxTextures.Of(_paths[i]);

        /// <summary>The file behind frame <paramref name="i"/>, unless it is already here.</summary>
        public string? Unloaded(int i) => _textures[i] == null ? _paths[i] : null;

        public void LoadAll()
        {
            for (int i = 0; i < _paths.Length; i++) _ = this[i];
        }

        /// <summary>Only the files there are: a map that names what a mod removed still shows the rest.</summary>
        public static FrameSet Existing(IReadOnlyList<string> paths)
        {
            var exist = GfxTextures.Exist(paths);
            return new FrameSet(paths.Where((_, i) => exist[i]).ToArray());
        }
    }

    /// <summary>Worker threads for warming the later animation frames.</summary>
    static readonly int WarmThreads = Math.Clamp(System.Environment.ProcessorCount / 8, 1, 4);

    /// <summary>
    /// Decode what the sprites name in the order it will be needed rather than file order: each
    /// sprite's first frame now (<see cref="GfxTextures.Prefetch"/>), then the animations' later
    /// frames, one step on at a time, in the background.
    /// </summary>
    static void Load(FrameSet[] sets, int[] first)
    {
        var head = new List<string>();
        for (int i = 0; i < sets.Length; i++)
        {
            if (sets[i].Length == 0) continue;
            // Only the frame each sprite shows first; it is null when that frame is already
            // loaded.
            var path = sets[i].Unloaded(first[i]);
            if (path != null) head.Add(path);
        }
        GfxTextures.Prefetch(head);

        // Each distinct set and start frame once.
        var pairs = new HashSet<(FrameSet Set, int First)>();
        var animated = new List<(FrameSet Set, int First)>();
        for (int i = 0; i < sets.Length; i++)
            if (sets[i].Length > 1 && pairs.Add((sets[i], first[i])))
                animated.Add((sets[i], first[i]));
        var longest = animated.Count == 0 ? 0 : animated.Max(p => p.Set.Length);
        var ahead = new List<string>();
        // Step-major order: every animation's second frame is queued before any third, following
        // the order in which they will be shown.
        for (int step = 1; step < longest; step++)
            foreach (var (set, start) in animated)
                if (step < set.Length && set.Unloaded((start + step) % set.Length) is { } next)
                    ahead.Add(next);
        GfxTextures.Warm(ahead, WarmThreads);
    }
}
