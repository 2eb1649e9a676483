/*
 * Renders the whole game into an offscreen SubViewport whose size comes from ScreenFit, then draws
 * that buffer into the window through one Sprite2D with a uniform scale and offset. Refit
 * recomputes the fit when the node becomes ready and on every resize of the root viewport. The
 * same transform maps input from window to canvas and back again. Command-line user arguments can
 * add a test grid, collect frame statistics that are printed on exit, or take a timed screenshot
 * and quit. Current holds the last instance that entered the tree and is cleared when that
 * instance leaves.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using D2.Data.Ui;

namespace D2.Godot;

/// <summary>
/// Корень игры и внутренний холст.
///
/// Движок рисует во внутренний буфер, затем одним растяжением укладывает его
/// в окно с масштабом, который выбирает <see cref="ScreenFit"/> по режиму
/// <see cref="Mode"/>.
///
/// <para>Без фильтрации буфер выводится ближайшими пикселями, с фильтрацией —
/// шейдером усреднения по площади.</para>
///
/// <para>Вся игра собирается в Stage и затем укладывается в окно. Движок сам не
/// масштабирует сцену (content_scale_mode = disabled).</para>
/// </summary>
public partial class ScreenStage : Node
{
    public SubViewport Stage { get; } = new() { Name = "Buffer" };
    public StageHub Hub { get; } = new StageHub { Name = "Hub" };
    public ScreenScaling Mode { get; set; }
    public static ScreenStage? Current { get; private set; }

    /// <summary>Текущая укладка.</summary>
    public ScreenFit Fit => _fit;

    private readonly Sprite2D _view = new() { Name = "View", Centered = false };
    private ScreenFit _fit;

    /// <summary>
    /// For each output pixel, fwidth gives its footprint in source texels, clamped to 1–4 per axis.
    /// Every overlapping texel is weighted by its overlap area, and the sum is divided by the box
    /// area. For example, with w=1.5 at t=2.0 the box is 1.25..2.75, lo=1 and hi=2, and each texel
    /// gets weight 0.75. The 1e-4 nudges keep a box edge that falls exactly on a texel boundary
    /// from adding a zero-weight neighbour. Alpha is forced to 1.
    /// </summary>
    private const string AreaShader =
        """
shader_type canvas_item;
render_mode blend_disabled;

void fragment() {
    vec2 size = vec2(textureSize(TEXTURE, 0));
    vec2 t = UV * size;
    vec2 w = clamp(fwidth(t), vec2(1.0), vec2(4.0));
    vec2 t0 = t - w * 0.5;
    vec2 t1 = t + w * 0.5;
    ivec2 lo = ivec2(floor(t0 + 1e-4));
    ivec2 hi = ivec2(ceil(t1 - 1e-4)) - 1;
    ivec2 last = ivec2(size) - 1;
    vec4 sum = vec4(0.0);
    for (int y = lo.y; y <= hi.y; y++) {
        float wy = min(t1.y, float(y + 1)) - max(t0.y, float(y));
        for (int x = lo.x; x <= hi.x; x++) {
            float wx = min(t1.x, float(x + 1)) - max(t0.x, float(x));
            sum += texelFetch(TEXTURE, clamp(ivec2(x, y), ivec2(0), last), 0) * (wx * wy);
        }
    }
    COLOR = vec4(sum.rgb / (w.x * w.y), 1.0);
}
""";

    /// <summary>
    /// One material shared by all instances, created the first time a filtered fit is needed.
    /// </summary>
    private static ShaderMaterial? _area;
    private bool _stats;
    private const int StatFrames = 300; // 5 секунд при 60 fps
    /// <summary>
    /// Rolling window of per-frame samples: CPU frame milliseconds, then GPU milliseconds for the
    /// buffer and for the window.
    /// </summary>
    private readonly Queue<(double Cpu, double Buffer, double Window)> _frames = new();

    public override void _Ready()
    {
        // In a headless run with Nearest mode, the root's own content scale setting is left as it
        // is.
        var root = GetTree().Root;
        // Движок масштаба отключен: свой растягивает игру.
        if (Mode != ScreenScaling.Nearest || DisplayServer.GetName() != "headless")
            root.ContentScaleMode = Window.ContentScaleModeEnum.Disabled;
        // Copies the root's rendering settings so the game draws inside the buffer as it would in
        // the window.
        Stage.CanvasItemDefaultTextureFilter = root.CanvasItemDefaultTextureFilter;
        Stage.CanvasItemDefaultTextureRepeat = root.CanvasItemDefaultTextureRepeat;
        Stage.Snap2DTransformsToPixel = root.Snap2DTransformsToPixel;
        Stage.Snap2DVerticesToPixel = root.Snap2DVerticesToPixel;
        Stage.GuiEmbedSubwindows = root.GuiEmbedSubwindows;
        Stage.Msaa2D = root.Msaa2D;
        Stage.TransparentBg = false;
        // Буфер перерисовывается каждый кадр.
        Stage.RenderTargetUpdateMode = SubViewport.UpdateMode.Always;

        Stage.AddChild(Hub);
        AddChild(Stage);
        AddChild(_view);
        // The sprite shows the buffer's live texture, so no copy is made per frame.
        _view.Texture = Stage.GetTexture();

        // Gives the buffer its first size; later resizes arrive through the SizeChanged handler
        // hooked in _EnterTree.
        Refit();

        var args = OS.GetCmdlineUserArgs();
        if (args.Contains("--stage-pattern"))
            AddPattern();

        _stats = args.Contains("--stage-stats");
        if (_stats)
        {
            // GPU timing must be enabled on both viewports, or Measure reads no useful values.
            RenderingServer.ViewportSetMeasureRenderTime(Stage.GetViewportRid(), true);
            RenderingServer.ViewportSetMeasureRenderTime(GetViewport().GetViewportRid(), true);
        }
    }

    /// <summary>Время кадра на процессоре и отрисовки буфера и окна на GPU.</summary>
    private void Measure(double delta)
    {
        _frames.Enqueue(
            (
                delta * 1000.0,
                RenderingServer.ViewportGetMeasuredRenderTimeGpu(Stage.GetViewportRid()),
                RenderingServer.ViewportGetMeasuredRenderTimeGpu(GetViewport().GetViewportRid()))
        );
        // Keeps at most StatFrames samples, so only the most recent ones are reported.
        while (_frames.Count > StatFrames)
            _frames.Dequeue();
    }

    private void PrintStats()
    {
        if (!_stats || _frames.Count == 0)
            return;
        var cpu = _frames.Select(f => f.Cpu).OrderBy(v => v).ToArray();
        var avg = cpu.Average();
        // Index into the sorted times: with 300 frames it is 285-1=284, with 10 frames it is 9
        // (the maximum), and with 1 frame it is 0.
        var p95 = cpu[(int)(cpu.Length * 0.95)
            - (cpu.Length >= 20 ? 1 : 0)];
        // Invariant culture keeps a dot as the decimal separator in the log.
        var inv = CultureInfo.InvariantCulture;
        GD.Print(string.Create(inv,
            $"stage stats {Describe()} кадров={cpu.Length} кадр_мс={avg:0.00} "
            + $"p95_мс={p95:0.00} fps={1000.0 / avg:0} "
            + $"gpu_буфер_мс={_frames.Average(f => f.Buffer):0.000} "
            + $"gpu_окно_мс={_frames.Average(f => f.Window):0.000}"));
    }

    /// <summary>Контрольная сетка из тонких линий поверх буфера.</summary>
    private void AddPattern()
    {
        // An 800x600 white image with one-pixel black lines every 7 px: vertical lines in the
        // upper band and horizontal lines in the lower band.
        var image = Image.CreateEmpty(800, 600, false, Image.Format.Rgba8);
        image.Fill(Colors.White);
        for (int i = 10; i < 790; i += 7)
            image.FillRect(new Rect2I(i, 10, 1, 280), Colors.Black);
        for (int j = 310; j < 590; j += 7)
            image.FillRect(new Rect2I(10, j, 780, 1), Colors.Black);
        var pattern = new Sprite2D
        {
            Name = "Pattern",
            Centered = false,
            Texture = ImageTexture.CreateFromImage(image),
        };
        // Letterboxes the 800x600 grid into the current buffer size; it runs again whenever the
        // buffer is resized.
        void Position()
        {
            var (at, scale) = UiScreenView.Letterbox(
                Stage.GetVisibleRect().Size, new Vector2(800, 600));
            pattern.Position = at;
            pattern.Scale = new Vector2(scale, scale);
        }
        // Layer 100 puts the grid above game content drawn in lower layers.
        var nest = new CanvasLayer { Name = "PatternLayer", Layer = 100 };
        nest.AddChild(pattern);
        Stage.AddChild(nest);
        Position();
        Stage.SizeChanged += Position;
    }

    // --- _EnterTree/_ExitTree ---

    public override void _EnterTree()
    {
        Current = this;
        GetViewport().SizeChanged += Refit;
    }

    public override void _ExitTree()
    {
        PrintStats();
        GetViewport().SizeChanged -= Refit;
        if (Current == this)
            Current = null;
    }

    private void Refit()
    {
        if (!IsNodeReady())
            return;
        // A valid --window-size argument takes precedence over the real viewport size.
        var window = WindowSize()
            ?? GetViewport().GetVisibleRect().Size;
        _fit = ScreenFit.For(
            Mathf.RoundToInt(window.X),
            Mathf.RoundToInt(window.Y),
            Mode);
        Stage.Size = new Vector2I(_fit.StageWidth, _fit.StageHeight);
        _view.Position = new Vector2(_fit.X, _fit.Y);
        _view.Scale = new Vector2(_fit.Scale, _fit.Scale);
        // Выборка текселей без сглаживания; усреднение делает шейдер.
        _view.TextureFilter = CanvasItem.TextureFilterEnum.Nearest;
        // Nearest sampling alone is used when the fit is not filtered; the area shader replaces it
        // when it is.
        _view.Material = _fit.Filtered
            ? _area ??= new ShaderMaterial { Shader = new Shader { Code = AreaShader } }
            : null;
    }

    private static Vector2? WindowSize()
    {
        var args = OS.GetCmdlineUserArgs();
        var at = Array.IndexOf(args, "--window-size");
        if (at < 0 || at + 1 >= args.Length)
            return null;
        // "1280x720" gives (1280, 720); a malformed value, a value with more than one x, or a
        // non-positive value returns null.
        var parts = args[at + 1].Split('x');
        return parts.Length == 2
            && int.TryParse(parts[0], out var w)
            && int.TryParse(parts[1], out var h)
            && w > 0 && h > 0
                ? new Vector2(w, h)
                : null;
    }

    /// <summary>
    /// Преобразование из координат внутреннего холста в координаты окна.
    /// </summary>
    public Transform2D ToRoot => new(
        0f, new Vector2(_fit.Scale, _fit.Scale), 0f, new Vector2(_fit.X, _fit.Y));

    public override void _UnhandledInput(InputEvent @event)
    {
        if (!IsNodeReady())
            return;
        // Maps window coordinates to canvas coordinates; with Scale 2 and X 100, window x 300
        // becomes canvas x 100. The event counts as handled in the window only if the buffer
        // handled it.
        Stage.PushInput(@event.XformedBy(ToRoot.AffineInverse()), true);
        if (Stage.IsInputHandled())
            GetViewport().SetInputAsHandled();
    }

    /// <summary>
    /// Передаёт событие, заданное в координатах холста, корневому окну.
    /// </summary>
    public void PushFromStage(InputEvent @event)
    {
        ArgumentNullException.ThrowIfNull(@event);
        if (!IsNodeReady())
            return;
        // The reverse mapping, from canvas to window, for events the game creates itself.
        GetViewport().PushInput(@event.XformedBy(ToRoot), true);
    }

    // --- _Process ---

    private string? _shot;
    private double _shotAt, _clock;

    public override void _Process(double delta)
    {
        if (_stats)
            Measure(delta);
        // On the first frame, reads the screenshot path and its delay in milliseconds, e.g. 1500
        // gives 1.5 s; without a delay argument it defaults to 3 s.
        if (_shot == null)
        {
            var args = OS.GetCmdlineUserArgs();
            var at = Array.IndexOf(args, "--stage-shot");
            if (at < 0 || at + 1 >= args.Length)
            {
                // Ни снимка, ни статистики: обработка кадров не нужна.
                if (!_stats)
                    SetProcess(false);
                // With statistics on but no screenshot, processing stays enabled, and since _shot
                // stays null the arguments are read again each frame.
                return;
            }
            _shot = args[at + 1];
            var shotAt = Array.IndexOf(args, "--stage-shot-ms");
            _shotAt = shotAt >= 0 && shotAt + 1 < args.Length
                    && int.TryParse(args[shotAt + 1], out var milliseconds)
                ? milliseconds / 1000.0 : 3.0;
        }
        // Sums frame deltas until the screenshot time is reached.
        if ((_clock += delta) < _shotAt)
            return;
        // Saves the window's image, which is the scaled and filtered output rather than the raw
        // buffer.
        GetViewport().GetTexture().GetImage().SavePng(GameData.FromProject(_shot));
        GD.Print($"stage shot={_shot} {Describe()}");
        GetTree().Quit(0);
        // Keeps any frame that still runs before the quit from saving again.
        _shotAt = double.MaxValue;
    }

    /// <summary>
    /// One-line summary of mode, buffer size, scale, corner and filter, used in both the statistics
    /// and screenshot logs.
    /// </summary>
    public string Describe()
    {
        var inv = CultureInfo.InvariantCulture;
        return string.Create(inv,
            $"показ={Mode.ToString().ToLowerInvariant()} "
            + $"буфер={_fit.StageWidth}x{_fit.StageHeight} "
            + $"масштаб={_fit.Scale:0.####} "
            + $"угол={_fit.X},{_fit.Y} "
            + $"фильтр={(_fit.Filtered ? "area" : "nearest")}");
    }
}
