using System.Linq;
using D2.Data.Menu;
using D2.Rules.Map;

namespace D2.Data.Ui.Windows;

/// <summary>
/// La lógica de la casilla del entrenador (dice-2.md §5): el entrenador y
/// el grupo que da la audiencia. Con la herramienta de entrenamiento activa,
/// soltar sobre una unidad del grupo pregunta por el precio de entrenarla,
/// entera o hasta donde llegue el oro del dueño (<c>Treasury.Training</c>),
/// y al aceptar la entrena y abre la confirmación.
/// </summary>
public sealed class TrainerLogic : SiteLogic
{
    /// <summary>El nombre en pantalla de la casilla del entrenador.</summary>
    public const string Screen = "DLG_TRAINING_CAMP";

    /// <summary>Crea la lógica sobre el estado del lote y sobre el entrenador visitado.</summary>
    public TrainerLogic(WindowContext context, string stackId, string siteId)
        : base(context, stackId, siteId, "IMG_RSLOT01", "TXT_LDR_NAME")
    {
    }

    /// <summary>Si la herramienta está activa.</summary>
    public bool Tool { get; private set; }

    /// <inheritdoc />
    public override void Open(UiScreenState ui) => Refresh(ui);

    /// <inheritdoc />
    public override void Handle(UiEvent e, UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        // The tool follows the toggle's checked state. Other events only repaint.
        if (e is UiToggled && e.Element == "TOG_TRAINING") Tool = ((UiToggled)e).Checked;
        Refresh(ui);
    }

    /// <inheritdoc />
    protected override void Refresh(UiScreenState ui)
    {
        base.Refresh(ui);
        // The toggle is set back from Tool, so when Release turns the tool off, the toggle
        // unchecks too.
        ui.SetChecked("TOG_TRAINING", Tool);
        ui.SetText("TXT_TRAINER_INFO", C.Text(Tool ? "X005TA0371" : "X005TA0498"));
        ui.SetText("TXT_STACK_INFO", UiTemplate.Fill(C.Text("X005TA0370"), ("NAME", LeaderName)));
    }

    /// <summary>Con la herramienta, los recuadros del grupo que da la audiencia marcan a quién se puede entrenar (dice-2.md §5).</summary>
    protected override System.Func<int, DropFrame>? FrameState(UnitCells cells) =>
        Tool ? p => DropFrames.Train(C, cells, p, Stack.Owner) : base.FrameState(cells);

    /// <inheritdoc />
    public override void Press(int x, int y, UiScreenState ui)
    {
        // With the tool on, a press starts no unit drag, so the release acts on the cell alone.
        if (!Tool) base.Press(x, y, ui);
    }

    /// <inheritdoc />
    public override void Release(int x, int y, UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        if (!Tool)
        {
            base.Release(x, y, ui);
            return;
        }

        // Con la herramienta activa, soltar sobre una unidad la apaga y
        // pregunta por su entrenamiento.
        if (CellAt(x, y) is not { } position
            || C.Session.GroupCells(StackId) is not { } cells
            || cells.Cells[position].Length == 0) return;
        // The tool is turned off before any refusal or question, so a refused unit also leaves it
        // off.
        Tool = false;
        Train(cells.Cells[position]);
        Refresh(ui);
    }

    /// <summary>
    /// Pregunta por entrenar la unidad: los puntos que da la tarifa
    /// (<c>Treasury.Training</c>) hasta lo que alcance el oro del dueño;
    /// al aceptar, la entrena y abre la confirmación.
    /// </summary>
    private void Train(string unitId)
    {
        // La negativa del entrenamiento, si la hay, elige el aviso.
        var refuse = C.Session.TrainRefusal(Stack.Owner, unitId);
        // These strings are matched ordinally and must equal what TrainRefusal returns. The exact
        // match is tried before the prefix and suffix ones, and any other non-null refusal gets
        // the generic message.
        var refuseText = refuse switch
        {
            null => null,
            "у хозяина нет золота" => "X005TA0678",
            _ when refuse.StartsWith("курс пройден", StringComparison.Ordinal) => "X110TA0017",
            _ when refuse.EndsWith("пал", StringComparison.Ordinal) => "X005TA0859",
            _ => "X005TA0618",
        };
        if (refuseText != null)
        {
            LastRefusal = refuse;
            Requests.Add(new UiTell(C.Text(refuseText)));
            return;
        }

        var unit = C.Map.Units[unitId];
        var next = C.Session.RequireBook().XpNextOf(unit.TypeId, unit.Level);
        // La lección que el dueño puede costear, por una sola cuenta (dice-2.md §12).
        var rate = C.Session.TrainingRate(unitId);
        // Without a rate, the refusal text is set here and the lack-of-gold message is shown.
        if (rate == null) { LastRefusal = "нет цены обучения"; Requests.Add(new UiTell(C.Text("X005TA0678"))); return; }
        var lesson = Treasury.Training(rate, next, unit.Xp, C.Map.Players[Stack.Owner].Bank);
        // Zero points means the treasury cannot pay for even one point, so nothing is asked.
        if (lesson.Points == 0)
        {
            LastRefusal = "казны не хватает ни на одно очко";
            Requests.Add(new UiTell(C.Text("X005TA0678")));
            return;
        }

        // Example: with next 100 and Xp 40, needed is 59. A lesson of 59 or more points counts as
        // full.
        var needed = next - 1 - unit.Xp;
        var full = lesson.Points >= needed;
        // La pregunta lleva el precio y, si no alcanza para todo, los puntos.
        var ask = full
            ? UiTemplate.Fill(C.Text("X005TA0377"), ("PRICE", lesson.Cost.Gold))
            : UiTemplate.Fill(C.Text("X005TA0392"),
                ("PRICE", lesson.Cost.Gold), ("XP", lesson.Points));
        // The callback works on these copies and on unitId.
        var stack = StackId;
        var site = SiteId;
        // Al aceptar la pregunta, se entrena y se abre la confirmación.
        Requests.Add(new UiAsk(ask, () =>
        {
            // Train decides again when the player accepts. Any refusal shows the lack-of-gold
            // message, and its out value is unused.
            LastRefusal = C.Session.Train(stack, site, unitId, out _, false);
            if (LastRefusal != null)
            {
                Requests.Add(new UiTell(C.Text("X005TA0678")));
                return;
            }
            // The confirmation opens only after a successful training, with full as it was worked
            // out when asking.
            Requests.Add(new UiOpen("DLG_TRAINING_CONFIRM",
                new TrainingDoneLogic(C, unitId, full)));
        }));
    }
}

/// <summary>
/// La pantalla de confirmación del entrenamiento:
/// el aviso de que la unidad ha aprendido, con su cara y los puntos que lleva.
/// </summary>
public sealed class TrainingDoneLogic : IWindowLogic, IScreenLogic
{
    /// <summary>El nombre en pantalla de la confirmación.</summary>
    public const string Screen = "DLG_TRAINING_CONFIRM";

    /// <summary>El contexto de la pantalla: datos del lote, estado y reglas.</summary>
    private readonly WindowContext _context;
    /// <summary>El identificador de la unidad entrenada.</summary>
    private readonly string _unitId;
    /// <summary>Si la caja dio para aprender el curso entero.</summary>
    private readonly bool _full;

    /// <summary>Las órdenes emitidas de vuelta hasta que nadie las lea.</summary>
    private readonly UiRequests _requests;
    /// <summary>La cara del aviso: la de la unidad y su marco de la ficha.</summary>
    private string _face;

    /// <summary>Crea la confirmación sobre el estado del lote, la unidad entrenada y si salió completa.</summary>
    public TrainingDoneLogic(WindowContext context, string unitId, bool full)
    {
        _context = context;
        _unitId = unitId;
        _full = full;
        _requests = new UiRequests();
        // Summary shows an empty face until Open has run.
        _face = "";
    }

    /// <inheritdoc />
    public UiRequest? TakeRequest() => _requests.Take();

    /// <summary>El estado del aviso en texto: la unidad, si salió completo y la cara.</summary>
    public string Summary => $"обучен={_unitId} полностью={(_full ? 1 : 0)}"
        + $" лицо={_face}";

    /// <inheritdoc />
    public void Open(UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        var unit = _context.Map.Units[_unitId];
        // El título depende de si el entrenamiento salió completo; el texto
        // viene por su identificador base (dice-2.md §16).
        ui.SetText("TXT_TITLE", _context.Text(_full ? "X005TA0453" : "X005TA0662"));
        // XPVALUE1 is the unit's experience after training, and XPVALUE2 is the threshold for its
        // current level.
        ui.SetText("TXT_XP_INFO", UiTemplate.Fill(_context.Text("X005TA0454"), // "$NAME: ...XPVALUE1...XPVALUE2..."
            ("NAME", _context.UnitName(unit.TypeId)),
            ("XPVALUE1", unit.Xp),
            ("XPVALUE2", _context.Session.RequireBook().XpNextOf(unit.TypeId, unit.Level))));
        // La unidad lleva el marco de su ficha, grande o pequeño (dice-2.md §11).
        _face = Face(_context, unit);
        ui.SetImage("IMG_UNIT_FACE", _face, UiImageAlign.Center);
    }

    /// <summary>
    /// El grafismo de la ficha de una unidad: el cuadro grande (<c>BORDERUNITLARGE</c>)
    /// o el pequeño según el tamaño del tipo en los datos (dice-2.md §11).
    /// </summary>
    public static string? Face(WindowContext context, MapUnit unit)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(unit);
        // A type missing from the rules leaves mini false and uses the small border. A listed type
        // that is not SizeSmall uses the large one.
        var mini = context.Session.RequireBook().Rules.Units.TryGetValue(unit.TypeId, out var type)
            && !type.SizeSmall;
        return UiFrameRef.Layered(mini ? "Icons:BORDERUNITLARGE" : "Icons:BORDERUNITSMALL",
            context.Faces.Small(unit.TypeId));
    }

    /// <inheritdoc />
    public bool Allows(string element, UiScreenState ui) => element != "BTN_OK";

    /// <inheritdoc />
    public void Handle(UiEvent e, UiScreenState ui)
    {
        // Only BTN_OK closes the screen; other events are ignored.
        if (e is UiClicked && e.Element == "BTN_OK") _requests.Add(new UiClose());
    }
}
