using System.Linq;
using D2.Data.Map;
using D2.Data.Menu;
using D2.Rules.Map;

namespace D2.Data.Ui.Windows;

/// <summary>
/// Lo común de las pantallas de casilla — mago, entrenador, ciudad y el resto que
/// llegan después (dice-2.md §5): todas dan audiencia y se leen en el disco, así
/// que reducen su estado a texto en <see cref="IWindowLogic.Summary"/> —
/// el grupo que da la audiencia en <c>S</c>, la casilla, lo que la pantalla
/// tenga propio y el resultado de la última orden.
/// </summary>
public abstract partial class SiteLogic : IWindowLogic, IScreenLogic
{
    /// <summary>El nombre de los casilleros del grupo que da la audiencia.</summary>
    public const string Group = "S";

    /// <summary>El contexto de la pantalla: datos del lote, estado y reglas.</summary>
    protected readonly WindowContext C;

    /// <summary>El identificador en pantalla del marco anclado de las casillas de fuerzas.</summary>
    private readonly string _anchor;
    /// <summary>El identificador del texto del nombre del líder.</summary>
    private readonly string _nameText;

    /// <summary>El rectángulo de la primera casilla: el ancla de los recuadros de la fuente de arrastre.</summary>
    protected UiRect First;

    /// <summary>El casillero de unidad arrastrado, si hay alguno.</summary>
    private int? _unitDrag;

    /// <summary>Rellena la pantalla al abrirla.</summary>
    public abstract void Open(UiScreenState ui);
    /// <summary>Las pulsaciones propias de la pantalla y las comunes a cualquiera de las de la casilla.</summary>
    public abstract void Handle(UiEvent e, UiScreenState ui);

    /// <summary>Las órdenes emitidas de vuelta hasta que nadie las lea.</summary>
    protected readonly UiRequests Requests = new();

    /// <summary>Crea la lógica sobre el estado del lote y sobre la casilla con la que se entró.</summary>
    protected SiteLogic(WindowContext context, string stackId, string siteId,
        string anchor, string nameText)
    {
        // Only the context is checked for null here. The ids and element names are stored as given
        // and used later as lookup keys.
        ArgumentNullException.ThrowIfNull(context);
        C = context;
        StackId = stackId;
        SiteId = siteId;
        _anchor = anchor;
        _nameText = nameText;
    }

    /// <summary>La pila con la que se entra en la casilla.</summary>
    public string StackId { get; }

    /// <summary>La casilla en la que esta pantalla comercia.</summary>
    public string SiteId { get; }

    /// <summary>El resultado de la última orden: su mensaje, o <c>null</c> si salió.</summary>
    public string? LastRefusal { get; protected set; }

    /// <summary>La pila de la partida.</summary>
    protected MapStack Stack => C.Map.Stacks[StackId];
    /// <summary>La casilla por la que se entró.</summary>
    protected MapSite Site => C.Map.Sites.First(s => s.Id.Equals(SiteId, StringComparison.OrdinalIgnoreCase));

    /// <summary>El oro del dueño de la pila.</summary>
    protected long Gold => C.Map.Players[Stack.Owner].Bank.Gold;

    /// <summary>El nombre de la casilla desde la sesión: los textos de la pantalla se fijan al abrirla, pero el nombre de una ciudad se refunda.</summary>
    public string Title =>
        C.Session.Map.Sites.FirstOrDefault(s => s.Id.Equals(SiteId, StringComparison.OrdinalIgnoreCase))?.Name ?? "";

    /// <summary>El elemento del título: <c>TXT_LABEL1</c> en casi todas; el mago pone <c>TXT_MAGE_NAME</c> y la ciudad, <c>TXT_CITY_NAME</c>.</summary>
    protected virtual string TitleElement => "TXT_LABEL1";

    /// <summary>Si se ve y se rellena el grupo que da la audiencia: este <c>S</c> es de la pantalla, no de la audiencia — una pantalla de edificio ni lo reordena ni le sirve filas, y ve a sus dos cuidadores.</summary>
    protected virtual bool GroupShown => true;

    /// <summary>Qué elementos atiende la pantalla: en general, todos.</summary>
    public virtual bool Allows(string element, UiScreenState ui) => true;

    /// <inheritdoc />
    public UiRequest? TakeRequest() => Requests.Take();

    /// <summary>El estado de la pantalla en texto: casilla, nombre, grupo, oro y última negativa.</summary>
    public virtual string Summary
    {
        get
        {
            // A null group prints "------". Otherwise each cell becomes '.' if its id is empty and
            // 'x' if not, so ["", "a", "", "", "b", ""] prints ".x..x.".
            var g = C.Session.GroupCells(StackId);
            var f = g == null
                ? "------"
                : new string(Enumerable.Select(g.Cells, id => id.Length == 0 ? '.' : 'x').ToArray());
            // Spaces in the title and the refusal become underscores, so each key=value pair stays
            // one space-separated token. An empty title or a null refusal prints "-".
            return $"площадка={SiteId} имя={(Title.Length > 0 ? Title.Replace(' ', '_') : "-")}"
                + $" S={f} золото={Gold} "
                + $"отказ={(LastRefusal ?? "-").Replace(' ', '_')}";
        }
    }

    /// <summary>Amplía la pantalla con los casilleros del grupo que da la audiencia, anclados a su marco.</summary>
    public virtual UiScreen Shape(UiScreen screen)
    {
        ArgumentNullException.ThrowIfNull(screen);
        // First throws if the screen has no element with the anchor id. First must be set before
        // any press or release, because CellAt measures the group's cells from this rectangle.
        First = screen.Elements.First(e => e.Id == _anchor).Rect;
        return UnitGroupLayout.Expand(screen, _anchor, "S", leftSide: true);
    }

    /// <inheritdoc />
    public virtual void Resume(UiScreenState ui) => Refresh(ui);

    /// <summary>Imagen, nombre del líder y grupo que da la audiencia, comunes a todas las pantallas de la casilla.</summary>
    protected virtual void Refresh(UiScreenState ui)
    {
        var stack = Stack;
        // If the leader is not in the map's units, the type is empty and the leader image is
        // cleared instead of looked up.
        var type = C.Map.Units.TryGetValue(stack.LeaderId, out var leader) ? leader.TypeId : "";
        ui.SetImage("IMG_LEADER", GroupShown && type.Length > 0 ? C.Faces.Large(type) : null,
            UiImageAlign.Fit);
        ui.SetText(_nameText, GroupShown ? LeaderName : "");
        ui.SetText(TitleElement, Title);
        ui.SetText("TXT_GOLD", $"{Gold}");
        // A hidden group renders with null cells, so its slots show nothing.
        UnitCellsView.Render(ui, "S", GroupShown ? C.Session.GroupCells(StackId) : null, C, stack.Owner, false);
        Frames(ui);
    }

    /// <summary>Los recuadros del grupo que da la audiencia: ranura y estado lleno o vacío de cada uno.</summary>
    protected void Frames(UiScreenState ui)
    {
        // FrameState is only asked when there are cells, so overrides may rely on a non-null
        // argument.
        var cells = GroupShown ? C.Session.GroupCells(StackId) : null;
        UnitCellsView.Frames(ui, "S", cells, cells == null ? null : FrameState(cells));
    }

    /// <summary>El estado de cada recuadro mientras se arrastra una unidad del grupo que da la audiencia: dónde se puede soltar para reordenarla.</summary>
    protected virtual System.Func<int, DropFrame>? FrameState(UnitCells cells)
    {
        // With no unit drag there is no drop state, and the frames show only filled or empty.
        if (_unitDrag is not { } from) return null;
        return p => DropFrames.Unit(C.Session, StackId, from, StackId, p);
    }

    /// <summary>Suelta el arrastre del grupo que da la audiencia, si lo había: sobre otro de sus casilleros reordena dentro de él; en cualquier otro sitio no pasa nada, como no se suelta nada en la casilla donde se pulsó.</summary>
    protected bool ReleaseUnit(int x, int y)
    {
        // The drag ends before the move is tried, so a refused move also clears it.
        if (_unitDrag is not { } from) return false;
        _unitDrag = null;
        // Dropping on the starting cell or outside the group moves nothing and keeps the previous
        // LastRefusal.
        if (CellAt(x, y) is { } to && to != from)
            LastRefusal = C.Session.MoveInGroup(StackId, from, to);
        // True means a drag was pending, even if nothing moved, so Release still repaints.
        return true;
    }

    /// <summary>Engancha para arrastrar la unidad del casillero pulsado del grupo que da la audiencia; un casillero vacío o un punto fuera del grupo no enganchan nada.</summary>
    protected void PressUnit(int x, int y) =>
        _unitDrag = CellAt(x, y) is { } position && C.Session.GroupCells(StackId) is { } cells
            && cells.Cells[position].Length > 0 ? position : null;

    /// <summary>Si el arrastre del grupo que da la audiencia se suelta aquí: sin arrastre no hay opinión; fuera del grupo, no; dentro, lo que diga su recuadro.</summary>
    public virtual bool? DropAccepts(int x, int y, UiScreenState ui)
    {
        if (_unitDrag is not { } from) return null;
        return CellAt(x, y) is { } to && DropFrames.Unit(C.Session, StackId, from, StackId, to) == DropFrame.Valid;
    }

    /// <summary>La ficha del ratón que lleva lo que se está arrastrando: la imagen de la unidad del casillero.</summary>
    public virtual string? DragImage =>
        _unitDrag is { } position && C.Session.GroupCells(StackId) is { } cells
            ? ItemCells.Face(cells.Cells[position], C)
            : null;

    /// <summary>
    /// El nombre que va bajo la imagen del líder en todas las pantallas de la
    /// casilla: el apodo que guarda el aspecto de la pila, o, si no lo hay,
    /// el nombre del tipo de su líder.
    /// </summary>
    protected string LeaderName
    {
        get
        {
            // A leader missing from the map's units gives an empty type to the name lookup.
            var type = C.Map.Units.TryGetValue(Stack.LeaderId, out var leader) ? leader.TypeId : "";
            // The stack's look is matched case-insensitively by id.
            var street = C.Session.Looks.Stacks
                .FirstOrDefault(s => s.Id.Equals(StackId, StringComparison.OrdinalIgnoreCase));
            // An empty nickname counts as none and falls back to the type name.
            return street?.LeaderName is { Length: > 0 } name ? name : C.UnitName(type);
        }
    }

    /// <summary>Engancha la unidad del grupo que da la audiencia para arrastrarla y repinta los recuadros.</summary>
    public virtual void Press(int x, int y, UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        PressUnit(x, y);
        // Frames are repainted right away so the drop markers show as soon as the drag starts.
        Frames(ui);
    }

    /// <summary>Suelta la unidad arrastrada y repinta la pantalla si había arrastre.</summary>
    public virtual void Release(int x, int y, UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        // Without a pending drag, a release leaves the screen untouched.
        if (ReleaseUnit(x, y)) Refresh(ui);
    }

    /// <summary>En general, la pulsación no hace nada — la tira la pantalla si la quiere.</summary>
    public virtual void DoubleClick(int x, int y, UiScreenState ui) { }

    /// <summary>
    /// La unidad del grupo lleva su estadística (dice-2.md §11): la del líder o la de una
    /// de las demás. Los casilleros vacíos y la línea que lo separa no llevan ninguna.
    /// </summary>
    public virtual void RightPress(int x, int y, UiScreenState ui)
    {
        // A card request is queued only when the point hits a cell and UnitCards gives a screen
        // for that position.
        if (CellAt(x, y) is { } position && UnitCards.For(C, StackId, position) is { } open)
            Requests.Add(open);
    }

    /// <summary>A qué casilla cae un punto de la pantalla: el grupo que da la audiencia va detrás del marco anclado.</summary>
    protected int? CellAt(int x, int y)
    {
        // The position is computed from First, so a hidden group never yields a cell.
        if (GroupShown && UnitGroupLayout.PositionAt(First, true, x, y) is { } position)
        {
            var cells = C.Session.GroupCells(StackId);
            // An occupied cell maps through PositionOf of its unit id, so every cell holding the
            // same id gives the same position. An empty cell gives its own position.
            return cells is { } && cells.Cells[position].Length > 0 ? cells.PositionOf(cells.Cells[position]) : position;
        }

        // Points outside the group give null, and callers treat that as no target.
        return null;
    }

    /// <summary>Cierra la pantalla y deja la respuesta —el texto base del evento de que se trate.</summary>
    protected void CloseWith(string textId)
    {
        // The close is queued before the message.
        Requests.Add(new UiClose());
        Requests.Add(new UiTell(C.Text(textId)));
    }

    /// <summary>El hueco de una lista al que cae un punto, si el punto está sobre ella — la geometría de filas iguales vive en <see cref="SiteLogicLists"/>.</summary>
    protected static int? ListAt(UiScreenState ui, string id, int count, int x, int y) =>
        SiteLogicLists.At(ui, id, count, x, y);

    /// <summary>Si un punto cae dentro del rectángulo de un elemento.</summary>
    protected static bool Inside(UiScreenState ui, string id, int x, int y) =>
        SiteLogicLists.Inside(ui, id, x, y);
}
