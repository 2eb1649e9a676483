using System.Collections.Immutable;

namespace D2.Rules.Map;

/// <summary>
/// Проигрывает ходы игрока по карте: перемещение, туман, казна. Случайный шаг
/// проигрыватель не ведёт: к нему приходят уже загаданные ходы (<c>moves</c>), по одному на ход
/// и отряд. Другие отряды на клетках не учитываются.
/// </summary>
public sealed class MapSim
{
    /// <summary>
    /// _pos and _left are changed in place by Run; _map itself is never changed, so experience and
    /// squad makeup in snapshots are always the starting ones.
    /// </summary>
    private readonly MapState _map;
    private readonly MapSimSettings _cfg;
    private readonly MapPlayer _player;
    private readonly Dictionary<string, (int X, int Y)> _pos;
    private readonly bool[,] _fog;
    private readonly Dictionary<string, int> _left = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<SimNote> _notes = [];
    private readonly LandModel? _land;
    private Bank _bank;
    /// <summary>
    /// Day counter for land income: StartDay passes the current value to Certain and then advances
    /// it, so the day before the first turn uses day 1.
    /// </summary>
    private int _day = 1;

    /// <summary>Текущий ход (1-based).</summary>
    public int Turn { get; private set; }

    /// <summary>Казна игрока. До первого дня — казна карты.</summary>
    public Bank Bank => _bank;

    /// <summary>Текущие позиции отрядов по их идентификаторам.</summary>
    public IReadOnlyDictionary<string, (int X, int Y)> Positions => _pos;

    /// <summary>Расхождения с КОДОМ в порядке возникновения.</summary>
    public IReadOnlyList<SimNote> Notes => _notes;

    /// <summary>Земля; <c>null</c>, когда карта не пускает проигрыватель (нет городов игрока и т.п.).</summary>
    public LandModel? Land => _land;

    public MapSim(MapState start, MapSimSettings settings)
    {
        _map = start;
        _cfg = settings;
        if (!start.Players.TryGetValue(settings.PlayerId, out var player))
            throw new ArgumentException($"игрока {settings.PlayerId} нет на карте (есть: {string.Join(", ", start.Players.Keys)})", nameof(settings));
        _player = player;
        _bank = player.Bank;
        _pos = Movement.Positions(start);
        _fog = Fog.Empty(start.Size);
        // Own squads reveal around their starting cells before any turn, so the first snapshot
        // already includes this area.
        foreach (var s in Own()) Reveal(s.X, s.Y, RadiusOf(s));
        foreach (var (x, y, radius) in _cfg.Eyes ?? []) Fog.Reveal(_fog, x, y, radius, _cfg.Shape);
        Note(0, "казна", "траты не моделируются: найм, постройка, покупка у лавки, обучение (остаток задач 7 и 8) — расхождение казны может быть тратой, а не доходом");

        // Земля строится на стартовой карте: рост городов не пересчитывается.
        try
        {
            // If Build throws ArgumentException, _land stays null and Certain is never called, so
            // daily income is computed without land.
            _land = LandModel.Build(start, settings.PlayerId, settings.Economy, null, null);
            Note(0, "казна", "квота деревни — по её уровню на старте: рост города (трата) не моделируется");
        }
        catch (ArgumentException e)
        {
            _land = null;
            Note(0, "казна", $"рост земли не считается ({e.Message}) — доход по стартовой карте");
        }

        Note(0, "опыт", "опыт даёт бой (Ф4) и наставник (не моделируется) — модель опыт не меняет");
        Note(0, "состав", "найм и обучение не моделируются — модель состав отрядов не меняет");
        if (_cfg.Eyes is null || _cfg.Eyes.Count == 0)
            Note(0, "туман", "города как источники обзора не поданы (у MapObject нет владельца) — открытым считается только то, что видели отряды");
    }

    /// <summary>Проигрывает маршрут отряда ход за ходом и возвращает снимки на заданных ходах.</summary>
    public IReadOnlyList<MapCheckpoint> Run(MapRoute route, IReadOnlyList<int> checkpointTurns)
    {
        if (!_map.Stacks.TryGetValue(route.StackId, out var stack))
            throw new ArgumentException($"отряда {route.StackId} нет на стартовой карте", nameof(route));
        if (route.Path.Count == 0) throw new ArgumentException("маршрут пуст", nameof(route));
        if (route.Path[0].X != stack.X || route.Path[0].Y != stack.Y)
        {
            // Интерьер (`Inside`): стек стоит в комнате, а не на своих (x, y), и маршрут начинается на двери.
            if (stack.Inside.Length == 0) throw new ArgumentException($"маршрут начинается в {route.Path[0]}, а отряд {stack.Id} стоит в ({stack.X},{stack.Y})", nameof(route));
            // The squad is placed on the door cell; later steps and fog are measured from there.
            _pos[stack.Id] = route.Path[0];
        }
        // Repeated checkpoint turns give one snapshot; a turn absent from route.Turns never gives
        // a snapshot.
        var wanted = new HashSet<int>(checkpointTurns);
        var taken = new List<MapCheckpoint>();
        var index = 0;
        // Without this call the first turn would walk with no movement points in _left.
        StartDay(); // казна и очки первого дня — до первого хода

        foreach (var (turn, x, y) in route.Turns.OrderBy(t => t.Turn))
        {
            Turn = turn;
            // The path index carries over, so the next turn resumes where this one stopped, not
            // from the start of the path.
            index = Walk(stack, route.Path, index, (x, y), turn);
            StartDay(); // казна и очки дня этого хода — до действий хода (sim.js: Turn = Day)
            // Positions are after this turn's walk; bank and movement points are already refreshed
            // by the following StartDay.
            if (wanted.Contains(turn)) taken.Add(Snapshot(turn));
        }

        return taken;
    }

    /// <summary>
    /// Начало дня: доход земли и обязательные затраты казны, затем новый запас очков движения
    /// каждого своего отряда.
    /// </summary>
    private void StartDay()
    {
        _bank = Treasury.Apply(_bank, Economy.DailyIncome(_map, _cfg.PlayerId, _cfg.Economy, _cfg.Difficulty, _land?.Certain(_day)));
        _day++;
        foreach (var s in Own())
            _left[s.Id] = Movement.StartMovement(s, _map, _cfg.MoveByType ?? new Dictionary<string, int>(), s.Move, _cfg.Modifiers);
    }

    /// <summary>Ведёт отряд шаг за шагом по пути, пока очков хватает; при недоборе — стоит ТАМ. Возвращает новую позицию в path.</summary>
    private int Walk(MapStack stack, IReadOnlyList<(int X, int Y)> path, int index, (int X, int Y) target, int turn)
    {
        var options = _cfg.Options ?? new MoveOptions(stack.LeaderAlive, false, false, false, false, true);
        var radius = RadiusOf(stack);
        Reveal(_pos[stack.Id].X, _pos[stack.Id].Y, radius);
        // Stops at the path end or on the turn's target; if the target is not ahead on the path,
        // the squad walks until points or path run out.
        while (index + 1 < path.Count && _pos[stack.Id] != target)
        {
            var (nx, ny) = path[index + 1];
            var cost = Movement.Cost(_map, nx, ny, options, _cfg.Costs);
            if (cost == 0) { Note(turn, "позиции", $"клетка ({nx},{ny}) запрещена местностью — маршрут дальше не проигран"); break; }
            // A step is taken whole or not at all; unspent points stay in _left.
            if (cost > _left[stack.Id]) break;
            _left[stack.Id] -= cost;
            _pos[stack.Id] = (nx, ny);
            index++;
            if (_cfg.RevealEachStep) Reveal(nx, ny, radius);
        }
        // Without RevealEachStep, cells passed through stay fogged; only the stopping cell is
        // revealed.
        if (!_cfg.RevealEachStep) Reveal(_pos[stack.Id].X, _pos[stack.Id].Y, radius); // стоянка хода в клетке
        if (_pos[stack.Id] != target) Note(turn, "позиции", $"ход кончился в {_pos[stack.Id]}, цель хода {target} — очков не хватило или клетка запрещена");
        return index;
    }

    private MapCheckpoint Snapshot(int turn) => new(turn, _bank,
        _map.Stacks.Keys.ToDictionary(id => id, id => (_pos[id].X, _pos[id].Y, _left.GetValueOrDefault(id)), StringComparer.OrdinalIgnoreCase),
        _map.Units.Values.ToDictionary(u => u.Id, u => u.Xp, StringComparer.OrdinalIgnoreCase),
        _map.Stacks.Values.ToDictionary(s => s.Id, s => s.UnitIds, StringComparer.OrdinalIgnoreCase),
        (bool[,])_fog.Clone(),
        _map.Units.Values.ToDictionary(u => u.Id, u => u.TypeId, StringComparer.OrdinalIgnoreCase));

    private IEnumerable<MapStack> Own() => _map.Stacks.Values.Where(s => s.Owner.Equals(_cfg.PlayerId, StringComparison.OrdinalIgnoreCase));

    /// <summary>Радиус разведки отряда (базовый радиус 1).</summary>
    private int RadiusOf(MapStack stack) => Fog.Radius(stack, _map, _cfg.ScoutByType ?? new Dictionary<string, int>(), 1, _cfg.Modifiers);
    private void Reveal(int x, int y, int radius) => Fog.Reveal(_fog, x, y, radius, _cfg.Shape);

    private void Note(int turn, string quantity, string reason)
    {
        // Identical notes are kept once, so repeated shortfalls on one turn give a single entry.
        if (!_notes.Any(n => n.Turn == turn && n.Quantity == quantity && n.Reason == reason))
            _notes.Add(new SimNote(turn, quantity, reason));
    }

    /// <summary>Идентификатор игрока для тумана, если он отличается.</summary>
    public string FogId => _player.FogId;
}
