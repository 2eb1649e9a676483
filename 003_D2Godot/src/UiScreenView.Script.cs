/*
 * Drives a UI screen view from text scripts and self-checks, turning script steps into Godot input
 * events, redrawing sprites whose frame changed, and reporting clicks and enabled-state changes to
 * a trace. RunInput splits a script into steps and snapshots each sprite's FrameMeta. It runs Step
 * on each one, then prints the step's collected _events and the sprites whose frame changed. Step
 * turns a UI point or element id into viewport coordinates and sends events through Push, which
 * goes via the current ScreenStage when that stage owns this viewport. Refresh compares the stored
 * FrameMeta with the state's frame, so only changed sprites are reloaded and placed by Fit.
 * TabsCheck and LinesCheck measure temporary labels and quit the tree with exit code 0 or 1.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using D2.Data.Ui;

namespace D2.Godot;

public partial class UiScreenView : Node2D
{
    /// <summary>Время двигают шаги сценария, а не _Process.</summary>
    public static bool ManualTime { get; set; }

    /// <summary>Картинки, вышедшие за прямоугольник своего элемента. Пусто,
    /// когда всё уместилось как есть.</summary>
    public IReadOnlyList<string> ImagesOutside()
    {
        // Collects visible image sprites whose drawn area sticks out of their element's rect, each
        // as "id:WxH>WxH" with the drawn size first.
        var gone = new List<string>();
        gone.AddRange(_sprites.Where(p => p.Value.Visible && p.Value.Texture != null)
            .Select(p => (p.Key, p.Value, Element: _state.Screen.Elements.FirstOrDefault(e => e.Id == p.Key)))
            .Where(t => t.Element != null && t.Element.Kind == UiKind.Image)
            .Select(t =>
            {
                // The drawn size is the region size when a region crops the texture, otherwise the
                // whole texture, multiplied by the scale; Fit sets all three.
                var size = (t.Value.RegionEnabled ? t.Value.RegionRect.Size : t.Value.Texture.GetSize()) * t.Value.Scale;
                // Sprite positions are stored relative to Origin of the screen, so adding it back
                // gives UI coordinates comparable with the element rect.
                var pos = t.Value.Position + Origin(_state.Screen);
                var rect = t.Element.Rect;
                // Only the right and bottom edges get half a pixel of slack, so fractional sizes
                // after Fit scaling are not reported; any shift left or up counts.
                return pos.X < rect.X || pos.Y < rect.Y || pos.X + size.X > rect.X + rect.Width + 0.5f
                    || pos.Y + size.Y > rect.Y + rect.Height + 0.5f
                        ? $"{t.Key}:{(int)size.X}x{(int)size.Y}>{rect.Width}x{rect.Height}" : null;
            }).OfType<string>());
        return gone;
    }

    // Перерисовка узлов, у которых сменился кадр
    void Refresh()
    {
        foreach (var (id, sprite) in _sprites)
        {
            // A null frame is treated as empty, which hides the sprite.
            var frame = _state.Frame(id) ?? "";
            // FrameMeta holds the last frame applied to the sprite, so an unchanged frame skips
            // the reload.
            if ((string)sprite.GetMeta(FrameMeta) == frame) continue;

            // The id leaves _missing on every frame change and is put back below only if the new
            // frame's image is not found.
            _missing.Remove(id);
            if (frame.Length == 0)
            {
                sprite.Visible = false;
                sprite.SetMeta(FrameMeta, "");
                continue;
            }
            var image = FrameImage(frame, out _);
            if (image is null)
            {
                // FrameMeta is left unchanged here, so the next Refresh sees a difference and
                // retries the lookup while the sprite keeps its previous texture.
                _missing[id] = frame;
                continue;
            }
            sprite.Texture = Texture(image);
            Blend(sprite, frame);
            // Fit runs after the texture is set because its position and region depend on the new
            // image's size.
            Fit(sprite, id, image);
            sprite.Visible = true;
            sprite.SetMeta(FrameMeta, frame);
        }
        RefreshContent();
        // Called on every refresh; it reports only elements whose enabled state differs from the
        // last report.
        TraceEnabled();
    }

    // Позиция узла в прямоуголнике элемента с учётом способа выравнивания
    // (UiImageAlign). При Clip лишнее срезается регионом
    void Fit(Sprite2D sprite, string id, Image image)
    {
        // The id must belong to an element of the current screen; First throws otherwise.
        var element = _state.Screen.Elements.First(e => e.Id == id);
        var rect = element.Rect;
        // Elements that are not images always use Fit alignment.
        var align = element.Kind == UiKind.Image ? _state.ImageAlign(id) : UiImageAlign.Fit;
        var (dx, dy) = UiImagePlacement.Offset(align, rect.Width, rect.Height, image.GetWidth(), image.GetHeight());
        // The sprite goes to the rect corner plus the alignment offset, minus the screen origin
        // that ImagesOutside adds back.
        sprite.Position = new Vector2(rect.X + dx, rect.Y + dy) - Origin(_state.Screen);

        if (align == UiImageAlign.Clip && rect.Width > 0 && rect.Height > 0)
        {
            sprite.Scale = Vector2.One;
            // Clip never scales. It crops from the image's top-left only when the image is larger
            // than the rect in either direction. An 800x600 image in a 640x480 rect keeps 640x480.
            sprite.RegionEnabled = image.GetWidth() > rect.Width || image.GetHeight() > rect.Height;
            // A 500x300 image in a 640x480 rect gets region 500x300, but the region is disabled,
            // so the whole image shows.
            sprite.RegionRect = new Rect2(0, 0, Math.Min(image.GetWidth(), rect.Width), Math.Min(image.GetHeight(), rect.Height));
            return;
        }
        // Only Fit scales, and only when the image is wider than the rect. A narrow but tall
        // image stays at scale 1, and a zero-width rect never reaches the division.
        if (align != UiImageAlign.Fit || rect.Width <= 0 || image.GetWidth() <= rect.Width)
        {
            sprite.Scale = Vector2.One;
            sprite.RegionEnabled = false;
            return;
        }
        // Example: an 800x600 image in a 400x200 rect gives ratio 0.5 and visible height min(600,
        // 200/0.5) = 400 image rows, which scale to 200 screen pixels.
        var ratio = (float)rect.Width / image.GetWidth();
        sprite.Scale = new Vector2(ratio, ratio);
        var visibleHeight = Math.Min(image.GetHeight(), rect.Height / ratio);
        sprite.RegionEnabled = true;
        sprite.RegionRect = new Rect2(0, 0, image.GetWidth(), visibleHeight);
    }

    static ImageTexture Texture(Image image) => UiArt.Texture(image);

    bool Configure(UiScreen screen, string? items)
    {
        // Parses "id=n,id2=m" into counts; an entry without "=" or with a non-numeric count gets
        // 0, and a repeated id makes ToDictionary throw.
        var counts = (items ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Split('='))
            .ToDictionary(p => p[0].Trim(), p => p.Length > 1 && int.TryParse(p[1], out var n) ? n : 0);
        foreach (var element in screen.Elements)
        {
            // Every element removes its own id, so elements missing from the list get count 0, and
            // spins start at option 0.
            counts.Remove(element.Id, out var count);
            if (element.Kind == UiKind.Spin) _state.SetSpin(element.Id, count, 0);
            if (element.Kind is UiKind.TextList or UiKind.List)
            {
                int line = 0;
                if (element.Kind == UiKind.TextList)
                {
                    // A text list's line height is the font's declared Line, or the font height
                    // rounded up when Line is not positive.
                    var face = _fonts.Resolve(UiTextStyle.Parse(element.List?.Style).Font);
                    line = face.Line > 0 ? face.Line : Mathf.CeilToInt(UiArt.Face(face).GetHeight(face.Size));
                }
                _state.SetList(element.Id, count, line);
            }
        }
        // Only ids that matched no element at all remain; an id naming, for example, a button is
        // consumed without setting anything.
        if (counts.Count == 0) return true;
        GD.PrintErr("UiScreenView: --items — нет списков или счётчиков " + string.Join(", ", counts.Keys));
        return false;
    }

    // «type текст;key 13;wait 2;click X,Y» — шаги через Push, каждый шаг
    // печатает строку
    bool RunInput(string script)
    {
        // Empty steps are dropped and each step is trimmed.
        var steps = script.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        for (var i = 0; i < steps.Length; i++)
        {
            var step = steps[i];
            // Frames are snapshotted before the step so that only sprites whose frame changed
            // during it are printed.
            var before = _sprites.ToDictionary(p => p.Key, p => (string?)p.Value.GetMeta(FrameMeta));
            // Clearing per step makes the printed events those gathered during this step alone.
            _events.Clear();
            // The first step that fails to parse stops the script with false, after earlier steps
            // have already printed their lines.
            if (!Step(step, out var at)) { GD.PrintErr($"UiScreenView: шаг «{step}» не разобран"); return false; }
            var changed = _sprites.Where(p => (string?)p.Value.GetMeta(FrameMeta) != before[p.Key])
                .Select(p => $"{p.Key}:{p.Value.GetMeta(FrameMeta)}");
            // Spaces in the tooltip become underscores so the printed line stays a run of
            // space-separated fields.
            GD.Print($"input step={i + 1} do={step.Split(' ')[0]} at={at} hover={_state.Hovered ?? "-"} " +
                     $"events={List(_events.Select(Describe).ToList())} changed={List(changed.ToList())} " +
                     $"tip={(TooltipShown is { Length: > 0 } t ? t.Replace(' ', '_') : "-")}");
        }
        return true;
    }

    /// <summary>Один шаг сценария без печати — её делает вызывающий. at — куда
    /// пришлось нажатие в координатах UI.</summary>
    public bool Step(string step, out string at)
    {
        at = "-";
        // The step splits once, so "type hello world" gives op "type" and arg "hello world".
        var split = step.Split(' ', 2, StringSplitOptions.TrimEntries);
        var op = split[0];
        var arg = split.Length > 1 ? split[1] : "";

        if (op == "type")
        {
            // Each character becomes one pressed key event carrying only Unicode, with no release.
            foreach (var c in arg)
                Push(new InputEventKey { Unicode = c, Pressed = true });
            return true;
        }
        // wait feeds the given frame count to Advance, the same path _Process takes when time is
        // not manual.
        if (op == "wait") { if (!int.TryParse(arg, out var frames)) return false; Advance(frames); return true; }
        if (op == "key")
        {
            // The number is a virtual key code mapped by KeyOf; an unknown code fails the step,
            // and a known one is sent as a press followed by a release.
            if (!int.TryParse(arg, out var vk) || KeyOf(vk) is not { } key) return false;
            Push(new InputEventKey { Keycode = key, Pressed = true });
            Push(new InputEventKey { Keycode = key, Pressed = false });
            return true;
        }
        // Every other op needs a point, either "X,Y" or an element id; an unknown op still sets at
        // before failing in the switch.
        if (Point(arg) is not { } local) return false;
        at = $"{local.X},{local.Y}";

        // Экранные координаты события — те же, по которым стекло находит цель
        var point = _root.GetGlobalTransformWithCanvas() * (Vector2)(local - Origin(_state.Screen))
            + new Vector2(.5f, .5f) * _root.Scale;
        switch (op)
        {
            case "move": Push(new InputEventMouseMotion { Position = point }); break;
            case "press": Push(Button(point, true, false)); break;
            case "release": Push(Button(point, false, false)); break;
            case "click": Push(Button(point, true, false)); Push(Button(point, false, false)); break;
            // A double click is a single press flagged DoubleClick followed by a release.
            case "double": Push(Button(point, true, true)); Push(Button(point, false, false)); break;
            case "rpress": Push(new InputEventMouseButton { Position = point, ButtonIndex = MouseButton.Right, Pressed = true }); break;
            case "rrelease": Push(new InputEventMouseButton { Position = point, ButtonIndex = MouseButton.Right, Pressed = false }); break;
            case "wheelup": case "wheeldown":
                var wheel = op == "wheelup" ? MouseButton.WheelUp : MouseButton.WheelDown;
                Push(new InputEventMouseButton { Position = point, ButtonIndex = wheel, Pressed = true, Factor = 1 });
                Push(new InputEventMouseButton { Position = point, ButtonIndex = wheel, Pressed = false, Factor = 1 });
                break;
            default: return false;
        }
        return true;
    }

    void Push(InputEvent @event)
    {
        // Если экран открыт на стекле — событие идёт через стекло
        var stage = ScreenStage.Current;
        // Events go through the stage only when its viewport is this node's viewport; otherwise
        // they go to this viewport with local coordinates.
        if (stage != null && stage.Stage == GetViewport())
        {
            stage.PushFromStage(@event);
            return;
        }
        GetViewport().PushInput(@event, true);
    }

    /// <summary>Щелчки по кнопкам и переключателям — в AvTrace; у переключателя
    /// в отчёт идёт и Checked.</summary>
    void TraceClicks(IReadOnlyList<UiEvent> events, bool hotkey)
    {
        // With no trace attached, nothing is reported; only clicks and toggles are reported, and
        // only toggles carry Checked.
        if (PortProbe.Av is not { } av) return;
        foreach (var e in events)
        {
            if (e is UiClicked) av.UiClick("button", _state.Screen.Id, e.Element, hotkey, null, PortProbe.Top, PortProbe.TopClass);
            else if (e is UiToggled t) av.UiClick("toggle", _state.Screen.Id, e.Element, hotkey, t.Checked, PortProbe.Top, PortProbe.TopClass);
        }
    }

    // Включённость кнопок и переключателей — в AvTrace, только при смене
    void TraceEnabled()
    {
        // A hidden view or one outside the tree reports nothing and leaves the cache as it is.
        if (PortProbe.Av is not { } av || !Visible || !IsInsideTree()) return;
        // The cache is rebuilt when the state object changes or after RenewButtons, so each new
        // state starts from an empty record.
        if (_enabledShown == null || !ReferenceEquals(_enabledOf, _state))
        {
            _enabledShown = new Dictionary<string, bool>(StringComparer.Ordinal);
            _enabledOf = _state;
        }
        foreach (var element in _state.Screen.Elements)
        {
            if (element.Kind is not (UiKind.Button or UiKind.Toggle)) continue;
            var enabled = _state.IsEnabled(element.Id);
            // Unseen elements count as enabled, so a fresh cache reports only disabled elements;
            // enabled ones are reported only when they change.
            var shown = _enabledShown.GetValueOrDefault(element.Id, true);
            _enabledShown[element.Id] = enabled;
            if (shown != enabled) av.UiEnable(_state.Screen.Id, element.Id, enabled, PortProbe.Top, PortProbe.TopClass);
        }
    }

    /// <summary>
    /// Clearing the cache makes the next TraceEnabled report every disabled button and toggle
    /// again.
    /// </summary>
    public void RenewButtons() => _enabledShown = null;

    static InputEventMouseButton Button(Vector2 at, bool pressed, bool doubleClick) => new()
    {
        Position = at, ButtonIndex = MouseButton.Left, Pressed = pressed, DoubleClick = doubleClick,
    };

    // X,Y — готовая точка в координатах UI; id элемента — центр его прямоугольника
    Vector2I? Point(string arg)
    {
        // "320,240" is used as is; an element id maps to its rect centre with integer division, so
        // rect 100,50,80,21 gives 140,60; anything else gives null.
        var parts = arg.Split(',');
        if (parts.Length == 2 && int.TryParse(parts[0], out var x) && int.TryParse(parts[1], out var y))
            return new Vector2I(x, y);
        return _state.Screen.Elements.FirstOrDefault(el => el.Id == arg) is { } element
            ? new Vector2I(element.Rect.X + element.Rect.Width / 2, element.Rect.Y + element.Rect.Height / 2)
            : null;
    }

    /// <summary>Событие экрана одной строкой для отчёта input.</summary>
    public static string Describe(UiEvent e) => e switch
    {
        UiClicked c => "Clicked:" + c.Element,
        UiToggled t => $"Toggled:{t.Element}={(t.Checked ? 1 : 0)}",
        UiGroupChanged g => $"Group:{g.Element}={g.Index}:{g.Member}",
        UiSpinChanged s => $"Spin:{s.Element}={s.Option}",
        UiListSelected s => $"Selected:{s.Element}={s.Index}",
        UiListConfirmed c => $"Confirmed:{c.Element}={c.Index}",
        UiEdited d => "Edited:" + d.Element + "=" + d.Text.Replace(' ', '_'),
        _ => e.ToString() ?? ""
    };

    // Виртуальные коды ↔ Key: буквы и цифры совпадают, F1–F12 — диапазоном,
    // остальное — по Special
    static int? VirtualKey(Key key) => (long)key switch
    {
        >= 65 and <= 90 or >= 48 and <= 57 => (int)key,
        >= (long)Key.F1 and <= (long)Key.F12 => 112 + (int)((long)key - (long)Key.F1),
        _ => Special.FirstOrDefault(p => p.Key == key) is var (_, code) && code > 0 ? code : null
    };

    /// <summary>
    /// Reverses VirtualKey: letters and digits keep their code, 112–123 map onto F1–F12 (114 gives
    /// F3), other codes are looked up in Special, and unmatched codes give null.
    /// </summary>
    static Key? KeyOf(int vk) => vk switch
    {
        >= 65 and <= 90 or >= 48 and <= 57 => (Key)vk,
        >= 112 and <= 123 => (Key)((long)Key.F1 + vk - 112),
        _ => Special.Where(p => p.Code == vk).Select(p => (Key?)p.Key).FirstOrDefault()
    };

    /// <summary>
    /// Checks tab handling: style.Tab must be 110, text after the tab must measure as Tab plus the
    /// width of "1", and the second style's "М" must start at 90; bare and glued widths are printed
    /// only.
    /// </summary>
    void TabsCheck()
    {
        // Fonts are loaded from GameData here because Measure relies on them through Apply.
        _fonts = GameData.Fonts;
        var style = UiTextStyle.Parse(@"\s110;\fmedbold;Уровень:\t\fnormal;1");
        var width = Measure(style);
        var bare = Measure(style with { Tabs = Array.Empty<int>() });
        var glued = Measure(style with { Text = "Уровень:1", Tabs = Array.Empty<int>() });
        var want = style.Tab + Measure(style with { Text = "1", Tabs = Array.Empty<int>() });
        var shrunk = UiTextStyle.Parse(@"\s60;\t120 \s90;\tМ");
        var one = Measure(shrunk);
        var wantOne = 90 + Measure(shrunk with { Text = "М", Tabs = Array.Empty<int>() });
        var ok = style.Tab == 110 && Mathf.Abs(width - want) < .01f && Mathf.Abs(one - wantOne) < .01f;
        GD.Print(string.Create(CultureInfo.InvariantCulture,
            $"tabs tab={style.Tab} width={width:0.00} want={want:0.00} без_места={bare:0.00} слитно={glued:0.00}"));
        GD.Print(string.Create(CultureInfo.InvariantCulture,
            $"tabs2 места={string.Join(",", shrunk.TabStops())} width={one:0.00} want={wantOne:0.00}"));
        GetTree().Quit(ok ? 0 : 1);
    }

    float Measure(UiTextStyle style)
    {
        // Autowrap is off so the label's minimum width is the full single-line text width.
        var label = new Label { AutowrapMode = TextServer.AutowrapMode.Off };
        AddChild(label);
        Apply(label, style);
        var width = label.GetMinimumSize().X;
        // The temporary label is dropped from _applied and queued for freeing, so each measurement
        // removes its own node.
        _applied.Remove(label);
        label.QueueFree();
        return width;
    }

    /// <summary>Подсказка, которую экран показывает сейчас; null, если её нет.</summary>
    public string? TooltipShown => _tip.Shown ? TipText() : null;

    public override void _Process(double delta)
    {
        // With ManualTime set, only script wait steps move time.
        if (ManualTime) return;
        // The clock turns elapsed seconds into whole frames; a zero-frame tick skips Advance.
        var frames = _clock.Advance(delta);
        if (frames > 0) Advance(frames);
    }

    /// <summary>Сверка междустрочья: у каждой гарнитуры шаг строки (разность
    /// высот трёх строк и одной, пополам) должен совпасть с заявленным Line.</summary>
    void LinesCheck()
    {
        var ok = true;
        // Faces are sorted by name ordinally so the printed report has a stable order.
        foreach (var (face, font) in GameData.Fonts.Faces.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            var settings = UiArt.Settings(font, Colors.Black);
            var single = new Label { Text = LineSample, LabelSettings = settings };
            var triple = new Label { Text = LineSample + "\n" + LineSample + "\n" + LineSample, LabelSettings = settings };
            AddChild(single);
            AddChild(triple);
            // Three lines minus one line leaves two line steps; for example heights 56 and 20 give
            // a pitch of 18.
            var pitch = (triple.GetMinimumSize().Y - single.GetMinimumSize().Y) / 2;
            // Без заявленного Line шаг не проверяется
            var required = font.Line <= 0 || Mathf.Abs(pitch - font.Line) < .01f;
            // One failing face fails the run, but every face is still measured and printed.
            ok &= required;
            GD.Print(string.Create(CultureInfo.InvariantCulture,
                     $"lines face={face} size={font.Size} font={settings.Font.GetHeight(font.Size):0.00} " +
                     $"ascent={settings.Font.GetAscent(font.Size):0.00} spacing={settings.LineSpacing:0.00} " +
                     $"pitch={pitch:0.00} want={font.Line}"));
            single.QueueFree();
            triple.QueueFree();
        }
        GetTree().Quit(ok ? 0 : 1);
    }
}
