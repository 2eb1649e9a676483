namespace D2.Data.Ui;

/// <summary>
/// Состояние одного разложенного экрана: что на чём нарисовано («жив/наведён/нажат»), что
/// сейчас отмечено, где стоит полоса. Класс хранит только это, а не описание экрана — оно в
/// <see cref="UiScreen"/>.
/// <para>
/// Обратная связь одна, <see cref="Activate"/> возвращает события и только их. Что событие
/// значит, решает экран.
/// </para>
/// </summary>
public sealed class UiScreenState
{
    private readonly UiScreen _screen;
    private readonly Dictionary<string, UiElement> _byId;
    private string? _hover, _captured;
    private int _held;

    /// <summary>Шаг автоповтора удержанной кнопки, мс.</summary>
    public const int AutorepeatMs = 250;

    public UiScreenState(UiScreen screen)
    {
        ArgumentNullException.ThrowIfNull(screen);
        _screen = screen;
        // ToDictionary throws on duplicate element ids.
        _byId = screen.Elements.ToDictionary(e => e.Id, StringComparer.Ordinal);
        // Старт группы — первый участник.
        foreach (var g in screen.Elements.Where(e => e.Kind == UiKind.RadioGroup && e.Members.Count > 0))
        {
            // A member listed in two groups belongs to the later one. Both groups still check
            // their first member.
            foreach (var m in g.Members) _groupOf[m] = g;
            _checked.Add(g.Members[0]);
        }
        foreach (var e in screen.Elements)
        {
            // Text lists get list state too, so they scroll and select like lists.
            if (e.Kind is UiKind.List or UiKind.TextList) _lists[e.Id] = new ListState();
            if (e.Kind == UiKind.Spin) _spins[e.Id] = new SpinState();
            if (e.List is { } l && _lists.ContainsKey(e.Id))
                foreach (var (button, move) in new[] { (l.Up,"up"),(l.Down,"down"),(l.Left,"left"),(l.Right,"right"),
                                                       (l.PageUp,"up"),(l.PageDown,"down") })
                    if (!string.IsNullOrEmpty(button)) _arrows.TryAdd(button, (e.Id, move));
            if (e.Spin is { } s && _spins.ContainsKey(e.Id))
            {
                if (!string.IsNullOrEmpty(s.Increment)) _arrows.TryAdd(s.Increment, (e.Id, "inc"));
                if (!string.IsNullOrEmpty(s.Decrement)) _arrows.TryAdd(s.Decrement, (e.Id, "dec"));
            }
        }
    }

    public UiScreen Screen => _screen;
    public string? Hovered => _hover;

    /// <summary>Какое поле ввода сейчас получает буквы.</summary>
    public string? Focused => _focus;
    string? _focus;

    public void SetFocus(string? id)
    {
        // Only Edit elements take focus. Null clears it.
        if (id is not null && Get(id).Kind != UiKind.Edit)
            throw new ArgumentException(_screen.Id + "/" + id + ": не поле ввода", nameof(id));
        _focus = id;
        Revision++;
    }

    /// <summary>
    /// Растёт на изменениях того, что видно на экране: текст, кадр, фон.
    /// </summary>
    public int Revision { get; private set; }

    // ---- фон ----
    // Кадр картинки поверх кадра из описания; нет записи — кадр описания.
    readonly Dictionary<string, string> _images = new(StringComparer.Ordinal);

    // Наборные спрайты в обход <c>UiElement.Sprites</c>.
    readonly Dictionary<string, UiSprites?> _sprites = new(StringComparer.Ordinal);

    /// <summary>Заменяет наборные спрайты живого элемента; null возвращает взятые из описания.</summary>
    public void SetSprites(string id, UiSprites? sprites)
    {
        Get(id);
        if (sprites is null) _sprites.Remove(id); else _sprites[id] = sprites;
        Revision++;
    }

    /// <summary>
    /// Кадр фона; null возвращает фон описания.
    /// </summary>
    public void SetBackground(string? frame)
    {
        _background = frame;
        Revision++;
    }

    public string? Background => _background ?? _screen.Background;
    string? _background;

    /// <summary>
    /// Подложка под фоном.
    /// </summary>
    public string? Underlay => _underlay;
    string? _underlay;

    public void SetUnderlay(string? frame)
    {
        _underlay = frame;
        Revision++;
    }

    /// <summary>
    /// Прячет элемент: его не видно, и в него не попасть ни указателем, ни клавишей.
    /// </summary>
    public void SetHidden(string id, bool hidden)
    {
        Get(id);
        if (hidden) _hidden.Add(id); else _hidden.Remove(id);
        Revision++;
    }
    /// <summary>
    /// An unknown id throws here instead of reporting false.
    /// </summary>
    public bool IsHidden(string id) => _hidden.Contains(Get(id).Id);

    /// <summary>
    /// Включает и выключает элемент; группа — всеми участниками сразу.
    /// </summary>
    public void SetEnabled(string id, bool enabled)
    {
        var e = Get(id);
        foreach (var m in e.Kind == UiKind.RadioGroup ? e.Members : [id])
            if (enabled) _disabled.Remove(m); else _disabled.Add(m);
    }

    public bool IsEnabled(string id)
    {
        var e = Get(id);
        // Группа включена, только если включены все её участники.
        return e.Kind == UiKind.RadioGroup ? e.Members.All(m => !Off(m)) : !Off(id);
    }

    // Выключен явно или упёрся в край того, что двигает.
    bool Off(string id) => _disabled.Contains(id) || AtEdge(id);

    bool AtEdge(string id)
    {
        // A button bound to no list or counter is never at an edge.
        if (!_arrows.TryGetValue(id, out var arrow)) return false;
        if (_spins.TryGetValue(arrow.owner, out var spin))
            return arrow.move == "inc" ? spin.Selected >= spin.Options - 1 : spin.Selected <= 0;
        var s = _lists[arrow.owner];
        var (cols, rows) = Grid(_byId[arrow.owner], s);
        var count = s.Count;
        var sel = s.Selected;
        // Без выделения стрелки листают, и край — край прокрутки.
        if (sel < 0)
            return arrow.move is "up" or "left" ? s.Top <= 0 : s.Top + cols * rows >= count;
        return arrow.move switch
        {
            "up" => sel <= cols - 1,
            "down" => sel >= count - (count - 1) % cols - 1,
            "left" => sel % cols == 0,
            _ => sel % cols >= cols - 1 || sel >= count - 1,
        };
    }

    readonly HashSet<string> _disabled = new(StringComparer.Ordinal);
    readonly HashSet<string> _hidden = new(StringComparer.Ordinal);

    // ---- переключатель/радиогруппа ----
    readonly HashSet<string> _checked = new(StringComparer.Ordinal);
    readonly Dictionary<string, UiElement> _groupOf = new(StringComparer.Ordinal);

    public bool IsChecked(string id) => _checked.Contains(Get(id).Id);

    /// <summary>Только положение значения, без событий.</summary>
    public void SetChecked(string id, bool value)
    {
        Get(id);
        if (value) _checked.Add(id); else _checked.Remove(id);
    }

    /// <summary>Индекс отмеченного в группе; -1, если ни одного.</summary>
    public int GroupIndex(string id)
    {
        var m = Get(id).Members;
        for (var i = 0; i < m.Count; i++) if (_checked.Contains(m[i])) return i;
        return -1;
    }

    /// <summary>Отмечает участника по индексу, снимая остальных. -1 — снять все.</summary>
    public void SetGroupIndex(string id, int index)
    {
        var m = Get(id).Members;
        for (var i = 0; i < m.Count; i++)
            if (i == index) _checked.Add(m[i]); else _checked.Remove(m[i]);
    }

    /// <summary>
    /// Начальные отметки экрана: группа → участник.
    /// </summary>
    public void Apply(IReadOnlyDictionary<string, string> defaults)
    {
        ArgumentNullException.ThrowIfNull(defaults);
        // Неизвестный участник — ошибка, а не тихое «ни одной отмеченной».
        foreach (var (id, member) in defaults)
        {
            var e = Get(id);
            // A non-group id also gives -1 and throws.
            var i = e.Kind == UiKind.RadioGroup ? e.Members.ToList().IndexOf(member) : -1;
            if (i < 0) throw new KeyNotFoundException($"{_screen.Id}/{id}: нет участника {member}");
            SetGroupIndex(id, i);
        }
    }

    // ---- счётчик ----
    sealed class SpinState { public int Options, Selected; }
    readonly Dictionary<string, SpinState> _spins = new(StringComparer.Ordinal);

    // Привязанная кнопка → её владелец и ход.
    readonly Dictionary<string, (string owner, string move)> _arrows = new(StringComparer.Ordinal);

    /// <summary>
    /// Задаёт счётчик целиком: число вариантов и выбранный.
    /// </summary>
    public void SetSpin(string id, int options, int selected = 0)
    {
        var s = Spin(id);
        s.Options = Math.Max(0, options);
        // Options of 0 leaves Selected at 0.
        s.Selected = Math.Clamp(selected, 0, Math.Max(0, s.Options - 1));
    }

    public int SpinOption(string id) => Spin(id).Selected;

    // ---- список ----
    sealed class ListState
    {
        public int Count, Top, RowHeight;
        public int Selected = -1;       // -1 — листается, выбранной строки нет
    }

    readonly Dictionary<string, ListState> _lists = new(StringComparer.Ordinal);

    /// <summary>
    /// Задаёт число строк и высоту строки (0 — высота клетки из описания);
    /// выделение и прокрутка сбрасываются.
    /// </summary>
    public void SetList(string id, int count, int rowHeight = 0)
    {
        var s = List(id);
        s.Count = Math.Max(0, count);
        s.RowHeight = rowHeight;
        s.Selected = -1;
        s.Top = 0;
    }

    public int ListSelected(string id) => List(id).Selected;

    /// <param name="index">Прижимается к границам списка.</param>
    public void Select(string id, int index)
    {
        var s = List(id);
        // An empty list ignores the call. The event list is discarded, so no event is reported.
        if (s.Count > 0) Select(Get(id), s, index, new());
    }

    // ---- текст ----
    /// <summary>
    /// Наибольшая длина строки в поле ввода.
    /// </summary>
    public const int EditLimit = 15;

    readonly Dictionary<string, string> _texts = new(StringComparer.Ordinal);

    /// <summary>
    /// Текст элемента; null снимает.
    /// </summary>
    public void SetText(string id, string? text)
    {
        Get(id);
        if (text is null) _texts.Remove(id); else _texts[id] = text;
        Revision++;
    }
    public string? TextOf(string id) => _texts.GetValueOrDefault(Get(id).Id);

    /// <summary>
    /// Первая видимая строка текста.
    /// </summary>
    readonly Dictionary<string, int> _scroll = new(StringComparer.Ordinal);
    /// <summary>
    /// Negative values are stored as 0.
    /// </summary>
    public void SetScroll(string id, int lines) { _scroll[Get(id).Id] = Math.Max(0, lines); Revision++; }
    public int ScrollOf(string id) => _scroll.GetValueOrDefault(Get(id).Id);

    /// <summary>
    /// Позиция текста. null — не ставили.
    /// </summary>
    readonly Dictionary<string, int> _offsets = new(StringComparer.Ordinal);
    public void SetTextOffset(string id, int offset) { _offsets[Get(id).Id] = offset; Revision++; }
    public int? TextOffset(string id) => _offsets.TryGetValue(Get(id).Id, out var v) ? v : null;

    readonly Dictionary<string, int> _heights = new(StringComparer.Ordinal);

    /// <summary>
    /// Полная высота того, что в прямоугольнике: её знает только тот, кто текст показывает.
    /// </summary>
    public void ReportTextHeight(string id, int height) => _heights[Get(id).Id] = Math.Max(0, height);

    /// <summary>
    /// This stays 0 until the drawing side reports a height.
    /// </summary>
    public int TextHeight(string id) => _heights.GetValueOrDefault(Get(id).Id);

    readonly Dictionary<string, UiImageAlign> _aligns = new(StringComparer.Ordinal);

    /// <summary>
    /// Кадр картинки; null возвращает кадр описания.
    /// </summary>
    public void SetImage(string id, string? frame, UiImageAlign align = UiImageAlign.Fit)
    {
        Get(id);
        if (frame is null) _images.Remove(id); else _images[id] = frame;
        // Only a non-Fit alignment is stored. Fit and clearing both drop the entry.
        if (frame is null || align == UiImageAlign.Fit) _aligns.Remove(id); else _aligns[id] = align;
        Revision++;
    }

    /// <summary>Как лежит кадр в прямоугольнике элемента.</summary>
    public UiImageAlign ImageAlign(string id) => _aligns.GetValueOrDefault(Get(id).Id);

    /// <summary>
    /// Ролик элемента или фона (<see cref="BackgroundId"/>); null снимает. Каждый вызов
    /// получает новый номер показа.
    /// </summary>
    public void SetVideo(string id, string? name, bool loop = false)
    {
        // BackgroundId is not an element, so the lookup is skipped for it.
        if (id != BackgroundId) Get(id);
        // The run number grows on every call, including clears. Set, clear, set gives runs 1, 2,
        // 3, so a repeated show always differs.
        var run = _videoRuns[id] = _videoRuns.GetValueOrDefault(id) + 1;
        if (name is null) _videos.Remove(id); else _videos[id] = new UiVideoRef(name, loop, run);
        Revision++;
    }

    public UiVideoRef? VideoOf(string id) => _videos.GetValueOrDefault(id);
    public IReadOnlyDictionary<string, UiVideoRef> Videos => _videos;
    readonly Dictionary<string, UiVideoRef> _videos = new(StringComparer.Ordinal);
    readonly Dictionary<string, int> _videoRuns = new(StringComparer.Ordinal);

    readonly Dictionary<string, IReadOnlyList<string>> _items = new(StringComparer.Ordinal);
    readonly Dictionary<string, IReadOnlyList<UiCard>> _cards = new(StringComparer.Ordinal);

    /// <summary>Подаёт строки списку <paramref name="id"/>.</summary>
    /// <param name="rowHeight">0 — прежняя высота строки.</param>
    public void SetItems(string id, IReadOnlyList<string> items, int rowHeight = 0)
    {
        ArgumentNullException.ThrowIfNull(items);
        // List(id) runs before SetList, so a non-list throws before anything changes. A rowHeight
        // of 0 keeps the previous height.
        SetList(id, items.Count, rowHeight > 0 ? rowHeight : List(id).RowHeight);
        _items[id] = items;
        Revision++;
    }
    public IReadOnlyList<string> Items(string id) => _items.GetValueOrDefault(Get(id).Id) ?? [];

    /// <summary>
    /// Карточки списка. Прокрутка и выделение остаются, насколько их допускает новое число.
    /// </summary>
    public void SetCards(string id, IReadOnlyList<UiCard> cards)
    {
        ArgumentNullException.ThrowIfNull(cards);
        var s = List(id);
        var was = s.Top;
        var selected = s.Selected;
        // SetList resets Top and Selected, which is why both are saved above.
        SetList(id, cards.Count, s.RowHeight);
        var (cols, vis) = Grid(Get(id), s);
        // This uses the same largest-Top formula as arrow scrolling. For an empty list (-1) / cols
        // truncates to 0, so the limit is 0.
        s.Top = Math.Clamp(was, 0, Math.Max(0, ((s.Count - 1) / cols - vis + 1) * cols));
        // The old selection is kept only if it still falls within the new count.
        s.Selected = selected < s.Count ? selected : -1;
        _cards[id] = cards;
        Revision++;
    }
    public IReadOnlyList<UiCard> Cards(string id) => _cards.GetValueOrDefault(Get(id).Id) ?? [];

    /// <summary>Цвет метки списка.</summary>
    public void SetMarkColor(string id, UiColor color) { List(id); _marks[id] = color; Revision++; }
    public UiColor? MarkColor(string id) => _marks.TryGetValue(Get(id).Id, out var c) ? c : null;

    /// <summary>Высота строки списка.</summary>
    public int RowHeight(string id) => Cell(Get(id), List(id)).Height;
    readonly Dictionary<string, UiColor> _marks = new(StringComparer.Ordinal);

    // ---- набор букв ----
    /// <summary>Печатная буква в поле ввода с фокусом; строка растёт, пока короче
    /// <see cref="EditLimit"/>.</summary>
    public IReadOnlyList<UiEvent> Type(char c)
    {
        // Control characters and typing without focus are ignored.
        if (_focus is null || char.IsControl(c)) return [];
        var cur = TextOf(_focus) ?? "";
        // At EditLimit characters, typing gives no event.
        if (cur.Length >= EditLimit) return [];
        return Edited(_focus, cur + c);
    }

    List<UiEvent> Edited(string id, string text)
    {
        // This writes directly because _focus only ever holds an Edit id from this screen.
        _texts[id] = text;
        Revision++;
        return [new UiEdited(id, text)];
    }

    /// <summary>Первая видимая строка списка.</summary>
    public int ListTop(string id) => List(id).Top;

    // ---- ввод -----------------------------------------------------------------------------
    /// <summary>Движение указателя: меняется только подсветка.</summary>
    public IReadOnlyList<UiEvent> Move(int x, int y)
    {
        _hover = Hit(x, y)?.Id;
        return [];
    }

    public IReadOnlyList<UiEvent> Press(int x, int y, bool doubleClick = false)
    {
        var e = Hit(x, y);
        _hover = e?.Id;
        if (e is null) return [];
        // Поле ввода берёт фокус нажатием и ничего иного не делает — содержание у экрана.
        if (e.Kind == UiKind.Edit) { _focus = e.Id; Revision++; return []; }
        // Pressing restarts the repeat clock. Only buttons and toggles are captured, so lists
        // react on press and not on release.
        if (e.Kind is UiKind.Button or UiKind.Toggle) { _captured = e.Id; _held = 0; return []; }
        return PressList(e, x, y, doubleClick);
    }

    public IReadOnlyList<UiEvent> Release(int x, int y)
    {
        _hover = Hit(x, y)?.Id;
        var c = _captured;
        _captured = null;
        // Activation fires only when release lands on the same element that was pressed. Releasing
        // elsewhere cancels it.
        return c is not null && c == _hover ? Activate(_byId[c]) : [];
    }

    /// <summary>
    /// Автоповтор удержанной кнопки: каждые <see cref="AutorepeatMs"/> — новое срабатывание,
    /// пока указатель на ней и она не упёрлась в край.
    /// </summary>
    public IReadOnlyList<UiEvent> Hold(int elapsedMs)
    {
        var c = _captured;
        if (c is null || !_byId[c].Autorepeat || _hover != c) return [];
        _held += Math.Max(0, elapsedMs);
        var events = new List<UiEvent>();
        // Off includes AtEdge, so repeating stops as soon as the bound list or counter reaches its
        // end.
        while (_held >= AutorepeatMs && !Off(c))
        {
            // The remainder carries over to the next call. A 600 ms tick fires twice and keeps 100
            // ms.
            _held -= AutorepeatMs;   // долгий такт — несколько срабатываний
            events.AddRange(Activate(_byId[c]));
        }
        return events;
    }

    /// <summary>Подсказка верхнего элемента под точкой; null — подсказки нет.</summary>
    public (string Id, string Text)? TooltipAt(int x, int y)
    {
        for (var i = _screen.Elements.Count - 1; i >= 0; i--)
        {
            var e = _screen.Elements[i];
            // Text and groups never block the pointer here.
            if (e.Kind is UiKind.Text or UiKind.RadioGroup || _hidden.Contains(e.Id)) continue;
            if (x < e.Rect.X || x >= e.Rect.Right || y < e.Rect.Y || y >= e.Rect.Bottom) continue;
            // Картинка без подсказки пропускает к тому, что под ней.
            if (e.Kind == UiKind.Image && e.Tooltip is null) continue;
            // A non-image element without a tooltip still stops the search and hides tooltips
            // beneath it. Unlike Hit, disabled elements are not skipped here.
            return e.Tooltip is null ? null : (e.Id, e.Tooltip);
        }
        return null;
    }

    /// <summary>Клавиша: Backspace стирает последнюю букву поля с фокусом, иначе — горячая
    /// клавиша первой живой кнопки.</summary>
    public IReadOnlyList<UiEvent> Key(int virtualKey)
    {
        // Virtual key 8 is Backspace. While a field has focus, it never falls through to hotkeys.
        if (virtualKey == 8 && _focus is not null)
        {
            var cur = TextOf(_focus) ?? "";
            // This drops the last character. An empty field gives no event.
            return cur.Length == 0 ? [] : Edited(_focus, cur[..^1]);
        }
        // The first match in element order wins. Off and hidden buttons are skipped.
        var button = _screen.Elements.FirstOrDefault(e =>
            e.Kind is UiKind.Button or UiKind.Toggle
            && e.Hotkeys.Contains(virtualKey)
            && !Off(e.Id) && !_hidden.Contains(e.Id));
        return button is null ? [] : Activate(button);
    }

    // ---- вид ------------------------------------------------------------------------------
    public UiLook Look(string id)
    {
        Get(id);
        // Disabled outranks pressed and hover.
        if (Off(id)) return UiLook.Disabled;
        // While a press is captured, no other element shows hover. The pressed one shows Pressed
        // only while the pointer is over it.
        if (_captured is not null) return _captured == id && _hover == id ? UiLook.Pressed : UiLook.Normal;
        return _hover == id ? UiLook.Hover : UiLook.Normal;
    }

    /// <summary>Кадр, которым сейчас рисуется элемент; null — рисовать нечего.</summary>
    public string? Frame(string id)
    {
        var e = Get(id);
        if (_hidden.Contains(id)) return null;
        // Images ignore the look state. Hidden is checked first, so a hidden image draws nothing.
        if (e.Kind == UiKind.Image) return _images.GetValueOrDefault(id) ?? Empty(e.Image);
        var sprites = _sprites.GetValueOrDefault(id) ?? e.Sprites;
        if (sprites is null) return null;
        var look = Look(id);
        // Checked sprites are used only for a checked, enabled toggle that has them.
        var set = e.Kind == UiKind.Toggle && _checked.Contains(id) && look != UiLook.Disabled && e.Checked is not null
            ? e.Checked : sprites;
        var frame = look switch
        {
            UiLook.Hover => set.Hover,
            UiLook.Pressed => set.Pressed,
            UiLook.Disabled => set.Disabled,
            _ => set.Normal,
        };
        // An empty frame for the current look falls back to Normal.
        return Empty(frame) ?? Empty(set.Normal);
    }

    public string? ElementAt(int x, int y) => Hit(x, y)?.Id;

    public const string BackgroundId = "BACKGROUND";

    // ---- внутреннее -----------------------------------------------------------------------
    UiElement? Hit(int x, int y)
    {
        for (var i = _screen.Elements.Count - 1; i >= 0; i--)
        {
            var e = _screen.Elements[i];
            // Only interactive kinds catch the pointer. Disabled, edge-blocked and hidden elements
            // let it pass to what lies beneath.
            if (e.Kind is not (UiKind.Button or UiKind.Toggle or UiKind.List or UiKind.TextList or UiKind.Edit)) continue;
            if (Off(e.Id) || _hidden.Contains(e.Id)) continue;
            if (x >= e.Rect.X && x < e.Rect.Right && y >= e.Rect.Y && y < e.Rect.Bottom) return e;
        }
        return null;
    }

    List<UiEvent> Activate(UiElement e)
    {
        // Toggles never reach the linked lists or counters.
        if (e.Kind == UiKind.Toggle) return ActivateToggle(e);
        var events = new List<UiEvent> { new UiClicked(e.Id) };
        foreach (var owner in _screen.Elements)
        {
            // One button can drive several lists and counters at once.
            if (owner.List is { } l && _lists.ContainsKey(owner.Id)) LinkedList(owner, l, e.Id, events);
            if (owner.Spin is { } s && _spins.ContainsKey(owner.Id)) LinkedSpin(owner, s, e.Id, events);
        }
        return events;
    }

    List<UiEvent> ActivateToggle(UiElement e)
    {
        if (_groupOf.TryGetValue(e.Id, out var group))
        {
            var index = group.Members.ToList().IndexOf(e.Id);
            // Clicking the member that is already checked gives no event.
            if (GroupIndex(group.Id) == index) return [];
            SetGroupIndex(group.Id, index);
            return [new UiGroupChanged(group.Id, index, e.Id)];
        }
        var value = !_checked.Contains(e.Id);
        SetChecked(e.Id, value);
        return [new UiToggled(e.Id, value)];
    }

    void LinkedSpin(UiElement owner, UiSpin spin, string button, List<UiEvent> events)
    {
        // If a button is both increment and decrement, increment wins.
        var step = button == spin.Increment ? 1 : button == spin.Decrement ? -1 : 0;
        if (step == 0) return;
        var s = _spins[owner.Id];
        var next = Math.Clamp(s.Selected + step, 0, Math.Max(0, s.Options - 1));
        if (next == s.Selected) return;
        s.Selected = next;
        events.Add(new UiSpinChanged(owner.Id, next));
    }

    void LinkedList(UiElement owner, UiList spec, string button, List<UiEvent> events)
    {
        var s = _lists[owner.Id];
        // The confirm button moves nothing. Only UiClicked is reported.
        if (button == spec.Confirm) return;
        var (cols, rows) = Grid(owner, s);
        var step = button == spec.Up ? -cols
            : button == spec.Down ? cols
            : button == spec.Left ? -1
            : button == spec.Right ? 1
            : button == spec.PageUp ? -cols * rows
            : button == spec.PageDown ? cols * rows
            : 0;
        if (step == 0 || s.Count == 0) return;
        if (s.Selected < 0)
        {
            // Без выделения стрелки только листают.
            var max = Math.Max(0, ((s.Count - 1) / cols - rows + 1) * cols);
            // Dividing and multiplying by cols rounds the step to whole rows. With several
            // columns, Left and Right (step ±1) become 0 and do not scroll. With one column they
            // move one row.
            s.Top = Math.Clamp(s.Top + step / cols * cols, 0, max);
            Revision++;
        }
        else Select(owner, s, s.Selected + step, events);
    }

    IReadOnlyList<UiEvent> PressList(UiElement list, int x, int y, bool doubleClick)
    {
        var s = _lists[list.Id];
        var row = RowAt(list, s, x - list.Rect.X, y - list.Rect.Y);
        if (row < 0) return [];
        var events = new List<UiEvent>();
        Select(list, s, row, events);
        if (doubleClick) events.Add(new UiListConfirmed(list.Id, s.Selected));
        return events;
    }

    void Select(UiElement list, ListState state, int index, List<UiEvent> events)
    {
        // This needs Count > 0, because Clamp throws when the maximum is below 0. Every caller
        // checks this first.
        index = Math.Clamp(index, 0, state.Count - 1);
        var (cols, rows) = Grid(list, state);
        var row = index / cols;
        // This scrolls just enough to bring the row into view. With 3 rows and 2 columns, index 9
        // is row 4, so Top becomes (4 - 3 + 1) * 2 = 4.
        if (index < state.Top) state.Top = row * cols;
        else if (index >= state.Top + cols * rows) state.Top = (row - rows + 1) * cols;
        // Revision is bumped even when the index is unchanged, because Top may have moved.
        Revision++;
        if (index == state.Selected) return;
        state.Selected = index;
        events.Add(new UiListSelected(list.Id, index));
    }

    int RowAt(UiElement list, ListState state, int lx, int ly)
    {
        if (lx < 0 || ly < 0 || lx >= list.Rect.Width || ly >= list.Rect.Height) return -1;
        var (width, height, gapX, gapY) = Cell(list, state);
        if (width <= 0 || height <= 0) return -1;
        var col = lx / (width + gapX);
        var row = ly / (height + gapY);
        // Попадание в зазор между клетками — мимо.
        if (lx - col * (width + gapX) >= width || ly - row * (height + gapY) >= height) return -1;
        var (cols, rows) = Grid(list, state);
        // Partial cells past the last whole column or row do not count.
        if (col >= cols || row >= rows) return -1;
        var index = state.Top + row * cols + col;
        return index < state.Count ? index : -1;
    }

    static (int Width, int Height, int GapX, int GapY) Cell(UiElement list, ListState state)
    {
        var spec = list.List ?? new UiList();
        // A cell width of 0 makes one full-width column.
        var width = spec.CellWidth > 0 ? spec.CellWidth : list.Rect.Width;
        // A row height set on the state overrides the cell height from the description.
        var height = state.RowHeight > 0 ? state.RowHeight : spec.CellHeight;
        return (width, height, spec.GapX, spec.GapY);
    }

    static (int Columns, int Rows) Grid(UiElement list, ListState state)
    {
        var (width, height, gapX, gapY) = Cell(list, state);
        // The gap is added once because the last cell has no gap after it. With width 100, cell 30
        // and gap 5, 105 / 35 = 3 columns.
        var cols = width > 0 ? (list.Rect.Width + gapX) / (width + gapX) : 1;
        var rows = height > 0 ? (list.Rect.Height + gapY) / (height + gapY) : 1;
        // The grid is at least 1 × 1, so dividing by cols is always defined.
        return (Math.Max(1, cols), Math.Max(1, rows));
    }

    UiElement Get(string id)
    {
        if (!_byId.TryGetValue(id, out var e)) throw new KeyNotFoundException(_screen.Id + ": нет элемента " + id);
        return e;
    }

    ListState List(string id)
    {
        if (!_lists.TryGetValue(Get(id).Id, out var s)) throw new KeyNotFoundException(_screen.Id + "/" + id + ": не список");
        return s;
    }

    SpinState Spin(string id)
    {
        if (!_spins.TryGetValue(Get(id).Id, out var s)) throw new KeyNotFoundException(_screen.Id + "/" + id + ": не счётчик");
        return s;
    }

    /// <summary>
    /// An empty string counts as no frame.
    /// </summary>
    static string? Empty(string? s) => string.IsNullOrEmpty(s) ? null : s;
}
