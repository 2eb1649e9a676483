using System.Text;

namespace D2.Data.Ui;

/// <summary>Перенос *.dlg (CP1251) в экраны UiScreen.</summary>
public static class DlgImport {

  // Виды элементов по ключевому слову строки; RADIO — группа без геометрии.
  private static readonly Dictionary<string, UiKind> Kinds = new(StringComparer.Ordinal) {
    ["IMAGE"] = UiKind.Image, ["TEXT"] = UiKind.Text, ["BUTTON"] = UiKind.Button, ["TOGGLE"] = UiKind.Toggle,

    ["LBOX"] = UiKind.List, ["TLBOX"] = UiKind.TextList, ["EDIT"] = UiKind.Edit, ["SPIN"] = UiKind.Spin,

    ["RADIO"] = UiKind.RadioGroup,
  };

  /// <summary>Файлы интерфейса из каталога игры; каталог game-dev рядом — запасной, если в дистрибутиве файла нет.</summary>
  public static IReadOnlyList<string> Sources(string gameDir = null) {
    string gameExe = gameDir ?? GamePaths.GameDir;
    // The game's own Interf directory is checked before the game-dev fallback. Each file name
    // keeps only the first root where it exists, and a name found in neither root is left out.
    string[] roots = [Path.Combine(gameExe, "Interf"), Path.Combine(gameExe, "..", "game-dev", "Interf")];
    return new[] { "Interf.dlg", "CustomLobby.dlg" }
      .Select(name => roots.Select(r => Path.GetFullPath(Path.Combine(r, name))).FirstOrDefault(File.Exists))
      .Where(p => p != null)
      .Select(p => p!)
      .ToList();
  }

  public static IReadOnlyList<UiScreen> LoadAll(IEnumerable<string> paths) {
    ArgumentNullException.ThrowIfNull(paths);
    List<UiScreen> screens = [];
    foreach (string path in paths)
      screens.AddRange(Load(path));

    return screens;
  }

  public static IReadOnlyList<UiScreen> Load(string path) {
    // Code page 1251 is not available on .NET until this provider is registered, so GetEncoding
    // would throw without this call.
    Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    return Parse(File.ReadAllText(path, Encoding.GetEncoding(1251)));
  }

  public static IReadOnlyList<UiScreen> Parse(string text) {
    ArgumentNullException.ThrowIfNull(text);

    List<UiScreen> screens = [];
    UiScreen? current = null;
    List<UiElement> elements = [];
    // Trim also strips the '\r' of CRLF line endings. Lines starting with ';' and the BEGIN
    // keyword carry no data.
    foreach (string raw in text.Split('\n')) {
      string line = raw.Trim();
      if (line.Length == 0 || line[0] == ';' || line == "BEGIN") continue;
      if (line == "END") {
        // A fresh list is started after each END, so screens never share one element list.
        screens.Add((current ?? throw new FormatException("END без DIALOG")) with { Elements = elements });
        elements = [];
        current = null;
        continue;
      }
      (string kind, List<string> fields) = Split(line);
      if (kind == "DIALOG") {
        // Dialogs cannot nest. A second DIALOG before END is a format error.
        if (current != null) throw new FormatException($"DIALOG {fields[0]} внутри {current.Id}");
        UiRect design = Rect(fields, fields[0]);
        current = new UiScreen {
          Id = fields[0],
          Design = design,
          Background = At(fields, 5),
          Cursor = At(fields, 6),
          Legacy = Trim(fields.Skip(7)),
        };
        continue;
      }
      if (current == null) throw new FormatException($"{kind} вне DIALOG");
      if (!Kinds.TryGetValue(kind, out UiKind k)) throw new FormatException($"неизвестный вид {kind}");
      // RADIO has no rectangle, so it goes through Group. Element would demand five fields and
      // four numeric corners.
      elements.Add(k == UiKind.RadioGroup ? Group(fields) : Element(k, fields, current.Design));
    }
    // A dialog still open at end of text is an error. Empty or comment-only text yields an empty
    // list.
    return current == null ? screens : throw new FormatException($"DIALOG {current.Id} без END");
  }

  // RADIO <id>, член1, член2, ... — без геометрии
  private static UiElement Group(List<string> fields) => new() {
    Id = fields[0],
    Kind = UiKind.RadioGroup,
    Members = Trim(fields.Skip(1)),
  };

  private static UiElement Element(UiKind kind, List<string> fields, UiRect design) {
    UiRect rect = Rect(fields, fields[0]);
    UiElement e = new() { Id = fields[0], Kind = kind, Rect = rect, Anchor = Anchor(rect, design) };
    return kind switch {
      // IMAGE <id>, x1, y1, x2, y2, картинка, textid, ...
      UiKind.Image => e with { Image = Empty(At(fields, 5)), TextId = Empty(At(fields, 6)), Legacy = Trim(fields.Skip(7)) },
      // TEXT <id>, x1, y1, x2, y2, стиль, textid, ...
      UiKind.Text => e with { Style = Empty(At(fields, 5)), TextId = Empty(At(fields, 6)), Legacy = Trim(fields.Skip(7)) },
      // BUTTON <id>, x1, y1, x2, y2, normal, hover, pressed, disabled, textid, ..., ключ1, ключ2
      UiKind.Button => e with {
        Sprites = new UiSprites(At(fields, 5), At(fields, 6), At(fields, 7), At(fields, 8)),
        TextId = Empty(At(fields, 9)),
        Hotkeys = Keys(fields, 11, 12),
        Legacy = Trim(fields.Skip(10).Take(1)),
      },
      // TOGGLE <id>, rect, normal, hover, pressed, disabled, checked_n, checked_h, checked_p, textid, ключ
      UiKind.Toggle => e with {
        Sprites = new UiSprites(At(fields, 5), At(fields, 6), At(fields, 7), At(fields, 8)),
        Checked = new UiSprites(At(fields, 9), At(fields, 10), At(fields, 11)),
        TextId = Empty(At(fields, 12)),
        Hotkeys = Keys(fields, 13),
      },
      // LBOX <id>, rect, ячейка_ширина, ячейка_высота, отступ_x, отступ_y,
      // up, down, left, right, page_up, page_down, ок, selection, ...
      UiKind.List => e with {
        List = Links(fields, 9) with {
          CellWidth = Number(fields, 5),
          CellHeight = Number(fields, 6),
          GapX = Number(fields, 7),
          GapY = Number(fields, 8),
          Selection = Empty(At(fields, 16)),
        },
        Legacy = Trim(fields.Skip(17)),
      },
      // TLBOX <id>, rect, ячейка_высота, count, increment, up, down, left, right, page_up, page_down,
      // ок, selected_style, style, ...
      UiKind.TextList => e with { List = Links(fields, 8) with { SelectedStyle = Empty(At(fields, 15)), Style = Empty(At(fields, 16)) }, Legacy = Trim(fields.Skip(5).Take(3).Concat(fields.Skip(17))) },
      // EDIT <id>, rect, стиль, ...
      UiKind.Edit => e with { Style = Empty(At(fields, 5)), Legacy = Trim(fields.Skip(6)) },
      // SPIN <id>, rect, короткий_spin_id, длинный_spin_id, loc, textid
      UiKind.Spin => e with { Spin = new UiSpin(Empty(At(fields, 5)), Empty(At(fields, 6))), Style = Empty(At(fields, 7)), TextId = Empty(At(fields, 8)), Legacy = Trim(fields.Skip(9)) },
      _ => e with { Legacy = Trim(fields.Skip(5)) },
    };
  }

  /// <summary>Якорь по третям сцены на каждой оси: по положению центра элемента относительно сцены design.</summary>
  public static UiAnchor Anchor(UiRect rect, UiRect design) {
    // The doubled centre keeps the maths in integers. Example: design X=0, Width=800, and an
    // element at X=700, Width=100 give 2*700+100=1500. Since 3*1500=4500 > 4*800=3200, it lands in
    // the last third.
    int h = Third(2 * (rect.X - design.X) + rect.Width, design.Width);
    int v = Third(2 * (rect.Y - design.Y) + rect.Height, design.Height);
    // Any row other than 0 or 1 falls through to the bottom anchors.
    return (h, v) switch {
      (0, 0) => UiAnchor.TopLeft, (1, 0) => UiAnchor.Top, (2, 0) => UiAnchor.TopRight,
      (0, 1) => UiAnchor.Left, (1, 1) => UiAnchor.Center, (2, 1) => UiAnchor.Right,
      (0, _) => UiAnchor.BottomLeft, (1, _) => UiAnchor.Bottom, _ => UiAnchor.BottomRight,
    };
  }

  // Удвоенный центр против размера: 0 — первая треть, 2 — последняя, 1 — середина вместе с границами.
  private static int Third(int twiceCenter, int size) =>
    size <= 0 ? 0 : 3 * twiceCenter < 2 * size ? 0 : 3 * twiceCenter > 4 * size ? 2 : 1;

  /// <summary>
  /// The seven navigation links sit in consecutive fields starting at first: up, down, left, right,
  /// page up, page down, confirm.
  /// </summary>
  private static UiList Links(List<string> fields, int first) => new() {
    Up = Empty(At(fields, first)),
    Down = Empty(At(fields, first + 1)),
    Left = Empty(At(fields, first + 2)),
    Right = Empty(At(fields, first + 3)),
    PageUp = Empty(At(fields, first + 4)),
    PageDown = Empty(At(fields, first + 5)),
    Confirm = Empty(At(fields, first + 6)),
  };

  /// <summary>
  /// A missing or non-numeric value becomes 0 instead of failing the load.
  /// </summary>
  private static int Number(List<string> fields, int i) => int.TryParse(At(fields, i), out int v) ? v : 0;

  // 0 — «нет ключа»
  private static IReadOnlyList<int> Keys(List<string> fields, params int[] indexes) =>
    indexes.Select(i => int.TryParse(At(fields, i), out int v) ? v : 0).Where(v => v != 0).ToList();

  private static (string Kind, List<string> Fields) Split(string line) {
    // The keyword ends at the first tab or space. The rest is split on commas, and each field is
    // trimmed and loses its surrounding quotes.
    int cut = line.IndexOfAny(['\t', ' ']);
    if (cut < 0) throw new FormatException("строка без полей: " + line);
    List<string> fields = [.. line[(cut + 1)..].Split(',').Select(f => f.Trim().Trim('"'))];
    return (line[..cut].Trim(), fields);
  }

  private static UiRect Rect(List<string> fields, string name) {
    // Fields 1 to 4 are the corners after the id. Unlike Number, a non-numeric corner is a format
    // error.
    if (fields.Count < 5) throw new FormatException($"{name}: меньше пяти полей");
    return UiRect.FromCorners(Int(fields[1], name), Int(fields[2], name), Int(fields[3], name), Int(fields[4], name));
  }

  /// <summary>
  /// Reading past the end returns an empty string, and Empty turns that into null.
  /// </summary>
  private static string At(List<string> fields, int i) => i < fields.Count ? fields[i] : "";
  private static string? Empty(string s) => s.Length == 0 ? null : s;

  // Пустые поля в середине сохраняются как есть, обрезается только пустой хвост
  private static IReadOnlyList<string> Trim(IEnumerable<string> tail) {
    List<string> rest = [.. tail];
    while (rest.Count > 0 && rest[^1].Length == 0) rest.RemoveAt(rest.Count - 1);
    return rest;
  }

  private static int Int(string s, string name) =>
    int.TryParse(s, out int v) ? v : throw new FormatException($"{name}: не число «{s}»");
}
