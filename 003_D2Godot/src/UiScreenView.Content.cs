/*
 * Builds a UI screen from game content and keeps its Godot nodes in step with a UiScreenState.
 * After a screen is loaded, RefreshContent redraws it only when the state's revision has changed:
 * background, texts, list rows, cards and videos, in that order. A label taller than its box is
 * moved into a clipping Control tracked in _overflow, and a vertical text offset can take that
 * clip over as its own. _Ready either opens the screen inside the game, or runs a command-line
 * check that composes an image, prints counters and quits with an exit code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using Godot;
using D2.Data.Content;
using D2.Data.Ui;
using D2.Data.Menu;

namespace D2.Godot;

/// <summary>Рисует один UI-экран из <see cref="GameData.Content"/>.</summary>
public partial class UiScreenView : Node2D
{
    /// <summary>Текущее состояние экрана.</summary>
    public UiScreenState State => _state;

    /// <summary>Прячет под обрезку подпись, которая не влезла в свою область.</summary>
    private void ClipToBox(Label label, Rect2 box)
    {
        // Skips labels that have no recorded box or no parent. It also skips labels already inside
        // an offset clip from _clips, since that clip owns their position.
        if (!_boxes.ContainsKey(label)
            || label.GetParent() is not { } parent
            || (parent is Control control && _clips.ContainsValue(control)))
            return;
        // An existing overflow clip only follows the box's current position and size.
        if (_overflow.TryGetValue(label, out var clip))
        {
            clip.Position = box.Position;
            clip.Size = box.Size;
        }
        else
        {
            // A clip is made only for non-empty text that is taller than the box by more than half
            // a pixel. With a box 20 high, a label 20.4 high stays as it is, and a label 21 high
            // gets clipped.
            if (label.Text.Length == 0 || label.Size.Y <= box.Size.Y + 0.5f)
                return;
            clip = new Control
            {
                Name = label.Name + "_cut",
                Position = box.Position,
                Size = box.Size,
                ClipContents = true,
                MouseFilter = Control.MouseFilterEnum.Ignore,
            };
            parent.AddChild(clip);
            // Putting the clip at the label's old index keeps the drawing order among its
            // siblings.
            parent.MoveChild(clip, label.GetIndex());
            // The label keeps its local position when reparented, so the subtraction below turns
            // it into coordinates inside the clip.
            label.Reparent(clip, false);
            _overflow[label] = clip;
        }
        label.Position -= box.Position;
    }

    /// <summary>Имена видимых текстов, которые не влезли в свои области.</summary>
    public IReadOnlyList<string> CutLabels()
    {
        // Sorted with an ordinal comparer so the list comes out the same on every run and culture.
        return [.. _texts
            .Where(t => t.Value.Label.Visible && t.Value.Label.Text.Length > 0
                        && _overflow.ContainsKey(t.Value.Label))
            .Select(t => t.Key)
            .Order(StringComparer.Ordinal)];
    }

    /// <summary>Лежит ли подпись в корне экрана — сама или внутри своей обрезки.</summary>
    private bool OnRoot(Label label)
        => label.GetParent() == _root
            || (_overflow.TryGetValue(label, out var clip) && clip.GetParent() == _root);

    /// <summary>Верх подписи внутри её области: обрезанная подпись уже стоит
    /// в координатах своей обрезки.</summary>
    private float TopIn(Label label, Rect2 box)
        => _overflow.ContainsKey(label)
            ? label.Position.Y
            : label.Position.Y - box.Position.Y;

    /// <summary>Рисует видимый текст экрана поверх кадров.</summary>
    private void DrawTexts(Image canvas)
    {
        // Screen texts and row labels are drawn together. Labels under an offset clip are left
        // out, because neither they nor their clip sit on the root.
        var items = _texts.Values.Select(t => t.Label)
            .Concat(_rows.Values.SelectMany(r => r.Select(row => row.Text)))
            .Where(l => l.Visible && OnRoot(l));
        // An overflowed label is drawn at its clip position plus its local position, and cut to
        // the clip's rectangle.
        foreach (var label in items)
            if (_overflow.TryGetValue(label, out var clip))
                UiTextRaster.Draw(canvas, label,
                    (Vector2I)(clip.Position + label.Position),
                    new Rect2I((Vector2I)clip.Position, (Vector2I)clip.Size));
            else
                UiTextRaster.Draw(canvas, label, (Vector2I)label.Position);
    }

    // ---------------------------------------------------------------------
    //  Состояние на экране
    // ---------------------------------------------------------------------

    private void RefreshContent()
    {
        // Nothing is redrawn until a screen is built and the state has changed since the last
        // refresh.
        if (_root == null || _state.Revision == _revision)
            return;
        RefreshBackground();
        RefreshTexts();
        RefreshRows();
        RefreshCards();
        RefreshVideos();
        // The revision is stored only after every part has been refreshed.
        _revision = _state.Revision;
    }

    private void RefreshBackground()
    {
        // The underlay is rebuilt only when its frame name changes. A null name hides the sprite.
        if (_underlaySprite != null && _state.Underlay != _underlayFrame)
        {
            _underlayFrame = _state.Underlay;
            var back = _underlayFrame == null ? null : FrameImage(_underlayFrame, out _);
            // A named frame that cannot be found is logged, and the sprite is hidden.
            if (_underlayFrame != null && back == null)
                GD.PrintErr(_state.Screen.Id + ": нет кадра подложки " + _underlayFrame);
            _underlaySprite.Texture = back == null ? null : Texture(back);
            _underlaySprite.Visible = back != null;
        }
        // An empty background name hides the sprite without an error.
        if (_backgroundSprite == null || _state.Background == _backgroundFrame)
            return;
        _backgroundFrame = _state.Background;
        var image = _backgroundFrame.Length == 0 ? null
            : FrameImage(_backgroundFrame, out _);
        if (image == null && _backgroundFrame.Length > 0)
            GD.PrintErr(_state.Screen.Id + ": нет кадра фона " + _backgroundFrame);
        _backgroundSprite.Texture = image == null ? null : Texture(image);
        _backgroundSprite.Visible = image != null;
    }

    private void RefreshTexts()
    {
        foreach (var (id, slot) in _texts)
        {
            // Edit fields take their text straight from the state with the slot style. They skip
            // visibility, offset and scrolling.
            if (slot.Edit)
            {
                // У строки ввода в фокусе в конце стоит указатель.
                var value = _state.TextOf(id) ?? "";
                Apply(slot.Label, slot.Style with
                    { Text = _state.Focused == id ? value + "|" : value });
                continue;
            }
            slot.Label.Visible = !_state.IsHidden(id);
            // Text set in the state overrides the element's markup, which is parsed with the slot
            // style as its base.
            Apply(slot.Label, UiTextStyle.Parse(
                _state.TextOf(id) ?? slot.Markup, slot.Style));
            // A vertical offset takes precedence over line scrolling.
            if (_state.TextOffset(id) is { } offset)
            {
                Offset(id, slot.Label, offset);
                continue;
            }
            var scroll = _state.ScrollOf(id);
            // This also runs at scroll 0 when lines were skipped before, so the label resets to
            // its first line.
            if (scroll != 0 || slot.Label.LinesSkipped != 0)
            {
                // The height is cut back to the box minus the label's top inside it, so the
                // visible line count matches the box.
                if (_boxes.TryGetValue(slot.Label, out var original))
                    slot.Label.Size = original.Size
                        - new Vector2(0, TopIn(slot.Label, original));
                // Example: with 12 lines and 5 visible, over is 7. A scroll of 9 skips 7 lines and
                // is written back to the state as 7.
                var over = Math.Max(0, slot.Label.GetLineCount()
                    - slot.Label.GetVisibleLineCount());
                slot.Label.LinesSkipped = Math.Min(scroll, over);
                // Прокрутка не уходит дальше последней строки.
                if (scroll > over)
                    _state.SetScroll(id, over);
            }
        }
    }

    /// <summary>Сдвигает текст по вертикали внутри обрезки его области
    /// и сообщает состоянию полную высоту текста.</summary>
    private void Offset(string id, Label label, int offset)
    {
        // Обрезка не влезшей подписи становится обрезкой сдвига.
        if (!_clips.ContainsKey(id) && _overflow.Remove(label, out var past))
        {
            // The label now scrolls inside this clip and is no longer counted as overflowed.
            // ClipText is turned off so the label keeps every line.
            _clips[id] = past;
            label.ClipText = false;
        }
        if (!_clips.TryGetValue(id, out var clip))
        {
            // A new clip covers the label's original box, or its own rectangle if it has no box.
            clip = new Control
            {
                Name = id + "_clip",
                Position = _boxes.TryGetValue(label, out var box) ? box.Position
                    : label.Position,
                Size = _boxes.TryGetValue(label, out var original)
                    ? original.Size : label.Size,
                ClipContents = true,
                MouseFilter = Control.MouseFilterEnum.Ignore,
            };
            var parent = label.GetParent();
            parent.AddChild(clip);
            parent.MoveChild(clip, label.GetIndex());
            label.Reparent(clip);
            label.ClipText = false;
            _clips[id] = clip;
        }
        var count = label.GetLineCount();
        var spacing = label.LabelSettings?.LineSpacing ?? 0;
        // Full height is line count times line height plus spacing between lines. For example, 3
        // lines of 14 with spacing 2 give 46.
        var height = count == 0 ? 0 : Mathf.RoundToInt(
            count * label.GetLineHeight() + (count - 1) * spacing);
        label.Position = new Vector2(0, offset);
        // The label is never shorter than its clip, so a short text still fills the clip's width
        // and height.
        label.Size = new Vector2(clip.Size.X, Math.Max(clip.Size.Y, height));
        _state.ReportTextHeight(id, height);
    }

    private void RefreshRows()
    {
        foreach (var (id, list) in _rows)
        {
            // An element without list data gets an empty UiList and its default styles.
            var data = _state.Screen.Elements.First(e => e.Id == id).List ?? new UiList();
            var style = UiTextStyle.Parse(data.Style);
            // The selected style is parsed on top of the base list style.
            var selectedStyle = UiTextStyle.Parse(data.SelectedStyle, style);
            var items = _state.Items(id);
            var top = _state.ListTop(id);
            var selected = _state.ListSelected(id);
            for (var slot = 0; slot < list.Count; slot++)
            {
                // Rows show items from the list top down. With top 3, slot 2 shows item 5.
                var index = top + slot;
                var isSelected = index == selected;
                var mark = isSelected ? selectedStyle : style;
                // Slots past the end of the items get empty text in the base style.
                var current = index < items.Count
                    ? UiTextStyle.Parse(items[index], mark)
                    : style with { Text = "" };
                Apply(list[slot].Text, current);
                // The highlight is shown only on the selected slot, and only when its style has a
                // background and the slot holds a real item.
                list[slot].Back.Visible = isSelected
                    && current.Background is { } back
                    && index < items.Count;
                if (current.Background is { } v)
                    list[slot].Back.Color = Color.Color8(v.R, v.G, v.B);
            }
        }
    }

    /// <summary>Непустые строки списка одной строкой: текст с «_» вместо пробелов
    /// и после «#» цвет шрифта RRGGBB; без строк — «-».</summary>
    public string RowsLine(string id)
    {
        // Example: a row "New game" in red font gives "New_game#ff0000". Rows are joined with "|",
        // and ToHtml(false) drops the alpha.
        var shown = _rows.TryGetValue(id, out var rows)
            ? rows.Where(r => r.Text.Text.Length > 0).ToList() : null;
        if (shown == null || shown.Count == 0)
            return "-";
        return string.Join("|", shown.Select(r =>
            r.Text.Text.Replace(' ', '_') + "#"
            + (r.Text.LabelSettings?.FontColor ?? Colors.Black).ToHtml(false)));
    }

    private void RefreshVideos()
    {
        // Players whose id has left the state are freed. The keys are copied first so the
        // dictionary can be changed during the loop.
        foreach (var id in _players.Keys.Where(k => !_state.Videos.ContainsKey(k)).ToList())
        {
            _players[id].Player.QueueFree();
            _players.Remove(id);
        }
        foreach (var (id, video) in _state.Videos)
        {
            // A player with the same run number keeps playing. A new run restarts it.
            if (_players.TryGetValue(id, out var have) && have.Run == video.Run)
                continue;
            // When the id is missing, have is the default tuple, and its Player is null.
            if (have.Player != null)
                have.Player.QueueFree();
            _players.Remove(id);
            var path = VideoPath(video.Name);
            if (path == null)
            {
                GD.PrintErr($"{_state.Screen.Id}/{id}: нет ролика {video.Name} "
                    + "(ролики приносит шаг импорта video, ему нужен ffmpeg)");
                // Без файла ролик считается сразу закончившимся.
                if (!video.Loop && id != "BACKGROUND")
                    Callable.From(() => VideoEnded(id, video.Run)).CallDeferred();
                continue;
            }
            var player = NewPlayer(id, path, video.Loop);
            if (!video.Loop && id != "BACKGROUND")
            {
                // The run is captured so a finish from an older run is ignored by VideoEnded.
                var run = video.Run;
                player.Finished += () => VideoEnded(id, run);
            }
            _videoLayer.AddChild(player);
            player.Play();
            PortProbe.Video(player, video.Name);
            _players[id] = (player, video.Run);
        }
    }

    private VideoStreamPlayer NewPlayer(string id, string path, bool loop)
    {
        var origin = Origin(_state.Screen);
        // A background video covers the whole design area. Other videos use their element
        // rectangle. Both are placed relative to the screen origin.
        var rect = id == "BACKGROUND"
            ? new UiRect(origin.X, origin.Y,
                _state.Screen.Design.Width, _state.Screen.Design.Height)
            : _state.Screen.Elements.First(e => e.Id == id).Rect;
        var player = new VideoStreamPlayer
        {
            Name = "video_" + id,
            Stream = new VideoStreamTheora { File = path },
            Position = new Vector2(rect.X - origin.X, rect.Y - origin.Y),
            Size = new Vector2(rect.Width, rect.Height),
            Expand = true,
            Loop = loop,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        // Неповторяемый фоновый ролик по окончании прячется.
        if (!loop && id == "BACKGROUND")
            player.Finished += () => player.Visible = false;
        return player;
    }

    /// <summary>Ролик кончился: логика получает событие окончания, если под этим id
    /// всё ещё тот же запуск ролика.</summary>
    private void VideoEnded(string id, int run)
    {
        // A deferred or signal call can arrive after this node has been freed.
        if (!GodotObject.IsInstanceValid(this))
            return;
        // Only the current run of this id reports an end.
        if (_state.VideoOf(id)?.Run != run)
            return;
        Dispatch([new UiVideoEnded(id)]);
    }

    /// <summary>Путь к файлу ролика по имени; null, если ролика нет в наборе
    /// или файла нет на диске.</summary>
    private static string VideoPath(string name)
    {
        if (!GameData.Content.VideosByName.TryGetValue(name, out var video))
            return null;
        var path = UiVideos.PathOf(video, GameData.VideoRoot);
        return File.Exists(path) ? path : null;
    }

    /// <summary>Id экрана, когда вид встроен в игру; null — проверка из командной строки.</summary>
    public string Hosted { get; set; }

    public Vector2? SlotAt { get; set; }

    public event Action<IReadOnlyList<UiEvent>> Fired;

    private void HostedReady(string id)
    {
        // In the game, missing frames are logged but do not stop the screen from opening.
        var loaded = Load(id, Language, null);
        if (loaded == null)
            return;
        if (loaded.Skipped.Count > 0)
            GD.PrintErr(id + ": нет кадров: " + string.Join(", ", loaded.Skipped));
        // OpenFailed records whether the logic's Open call ran without failing under Guarded.
        OpenFailed = !Guarded(() => Logic?.Open(_state), "открытие");
        Refresh();
    }

    private Loaded Load(string id, string language, string items, string state = null)
    {
        UiScreen screen;
        IReadOnlyDictionary<string, UiAsset> assets;
        try
        {
            var content = GameData.Content;
            // Screen ids are matched without regard to case.
            var found = content.Screens.FirstOrDefault(
                s => s.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
            if (found == null)
            {
                Fail($"нет экрана {id} (в наборе {content.Screens.Count})");
                return null;
            }
            // The logic may give back a reshaped screen. Without one, the content's screen is used
            // as it is.
            screen = Logic?.Shape(found) ?? found;
            assets = content.AssetsByName;
            _fonts = GameData.Fonts;
            _strings = GameData.Strings(language);
            _state = new UiScreenState(screen);
            // The new state starts from the content defaults for this screen id.
            _state.Apply(content.Defaults.For(screen.Id));
        }
        catch (Exception e) when (e is IOException or InvalidDataException
            or FormatException or JsonException or KeyNotFoundException)
        {
            // Only these read and parse errors become a failure message. Any other exception goes
            // to the caller.
            Fail(e.GetType().Name + ": " + e.Message);
            return null;
        }
        _assets = assets;
        // A configuration failure quits with code 1, in the game as well as in a check.
        if (!Configure(screen, items))
        {
            GetTree().Quit(1);
            return null;
        }
        // An optional saved state is applied before frames and nodes are built, so they start from
        // it.
        if (state != null && !ApplyShotState(state))
            return null;
        var frames = new List<Frame>();
        var skipped = new List<string>();
        // Frames that cannot be found go to skipped instead of stopping the load.
        Collect(screen, frames, skipped);
        var captions = new List<Caption>();
        var text = CollectText(screen, captions);
        _design = new Vector2(screen.Design.Width, screen.Design.Height);
        BuildNodes(screen, frames);
        return new Loaded(screen, frames, skipped, text);
    }

    public override void _Ready()
    {
        // Numbers are printed in the invariant culture, so the decimal point stays the same on
        // every machine.
        string Num(double value, string format)
            => value.ToString(format, CultureInfo.InvariantCulture);

        if (Hosted is { } hosted)
        {
            HostedReady(hosted);
            return;
        }
        // The check modes are tested in this order, and the first flag found runs alone.
        var args = OS.GetCmdlineUserArgs();
        if (args.Contains("--ink"))
        {
            InkCheck(args);
            return;
        }
        if (args.Contains("--lines"))
        {
            LinesCheck();
            return;
        }
        if (args.Contains("--tabs"))
        {
            TabsCheck();
            return;
        }
        var id = MapSource.Arg(args, "--screen") ?? "DLG_ACTION_RESULT";
        var png = MapSource.Arg(args, "--png");
        var language = GameData.Language;
        var loaded = Load(id, language, MapSource.Arg(args, "--items"), MapSource.Arg(args, "--state"));
        if (loaded == null)
            return;
        var screen = loaded.Screen;
        var frames = loaded.Frames;
        var skipped = loaded.Skipped;
        var text = loaded.Text;
        var image = Compose(screen, frames);
        if (args.Contains("--text"))
            DrawTexts(image);
        if (png != null)
            image.SavePng(GameData.FromProject(png));
        // A magenta share above zero fails the check, just as missing frames do.
        var (magenta, opaque) = Shares(image);
        GD.Print($"screen={screen.Id} drawn={frames.Count} skipped={skipped.Count} "
            + $"magenta={Num(magenta, "F6")} opaque={Num(opaque, "F4")} lang={language} "
            + $"textids={text.Ids} strings={text.Resolved} nostring={text.Ids - text.Resolved} "
            + $"captions={text.Drawn} missing={List(text.Missing)} unknown={List(text.Unknown)}");
        if (skipped.Count > 0)
            GD.PrintErr("нет кадров: " + string.Join(", ", skipped));
        if (skipped.Count > 0 || magenta > 0)
        {
            GetTree().Quit(1);
            return;
        }
        var input = MapSource.Arg(args, "--input");
        // ManualTime is switched on when an input script is given, and never switched off here.
        ManualTime |= input != null;
        if (input != null && !RunInput(input))
        {
            GetTree().Quit(1);
            return;
        }
        // The window stays open only with --show. Otherwise the check quits with code 0.
        if (!args.Contains("--show"))
            GetTree().Quit(0);
    }

    private bool ApplyShotState(string path)
    {
        try
        {
            UiShotState.Load(GameData.FromProject(path)).ApplyTo(_state);
            return true;
        }
        catch (Exception e) when (e is IOException or FormatException
            or JsonException or KeyNotFoundException)
        {
            Fail($"--state {path}: {e.GetType().Name}: {e.Message}");
            return false;
        }
    }

    /// <summary>Два кадра один поверх другого, оба по центру общего размера.</summary>
    private static Image Layered(Image under, Image over)
    {
        // If either layer is missing, there is no combined frame.
        if (under == null || over == null)
            return null;
        var width = Math.Max(under.GetWidth(), over.GetWidth());
        var height = Math.Max(under.GetHeight(), over.GetHeight());
        var image = Image.CreateEmpty(width, height, false, Image.Format.Rgba8);
        foreach (var layer in new[] { under, over })
        {
            // Layers in other formats are blended from a converted copy, so the source image is
            // left unchanged.
            var rgba = layer.GetFormat() == Image.Format.Rgba8 ? layer : Converted(layer);
            // Each layer is centred. With 100x50 under 80x60, the canvas is 100x60, the under
            // layer goes at (0,5) and the over layer at (10,0).
            image.BlendRect(rgba, new Rect2I(Vector2I.Zero, rgba.GetSize()),
                new Vector2I((width - rgba.GetWidth()) / 2, (height - rgba.GetHeight()) / 2));
        }
        return image;
    }

    private static Image Converted(Image source)
    {
        var copy = (Image)source.Duplicate();
        copy.Convert(Image.Format.Rgba8);
        return copy;
    }

    private static string List(IReadOnlyList<string> items)
        => items.Count != 0 ? string.Join(",", items) : "-";

    private void Fail(string message)
    {
        // Inside the game the error is logged with the screen id and play goes on. A command-line
        // check quits with code 1.
        GD.PrintErr("UiScreenView" + (Hosted == null ? "" : " " + Hosted) + ": " + message);
        if (Hosted == null)
            GetTree().Quit(1);
    }
}
