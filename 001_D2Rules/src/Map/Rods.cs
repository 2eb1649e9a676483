namespace D2.Rules.Map;

/// <summary>Game0.pas:6635 — TARGET_ROD снимается командой завоевания; Game.pas:12962 — casProgram=6 на own_rod
/// снимает чужой и оставляет свой жезл «на месте» (Blamed); Game.pas:12811 — территория тонет под своим жезлом.</summary>
public sealed record RodCommand(int MoveLeft, Bank Purse, MapRod? Placed = null, string Removed = "", bool Blamed = false, string? Refused = null)
{
    /// <summary>
    /// A refused command keeps the stack's moves and the purse as they were passed in.
    /// </summary>
    public bool Done => Refused is null;
}

public static class Rods
{
    /// <summary>L_ROD — способность лидера ставить жезл.</summary>
    public const int LeaderAbilityRod = 13;

    /// <summary>
    /// Half-side of the searched square: 2 covers the 5×5 block around the target, the target
    /// included.
    /// </summary>
    public const int RodKeepOut = 2; // MIN_XY MAX_XY в идентификаторе RD (game0.pas:203)

    /// <summary>Game.pas:9033 iFortKeepOut_D; MIN_XY MAX_XY FT (game0.pas:168).</summary>
    public const int FortKeepOut = 1;

    /// <summary>
    /// Kinds are matched case-insensitively against characters 4 and 5 of an object id.
    /// </summary>
    private const string LocationKind = "LO";
    private const string FortKind = "FT";
    private const string RodKind = "RD";

    /// <summary>Game.pas:12809…12888 + Game1.pas:22054 TaskLeaderRod_SetPos: жезл — расходник лидера
    /// (стоимость, сила max_cost для AI; Species=LeaderRod фигурирует только в лидер-строке res/roded…).
    /// allyTerrain: CanReceiveSpell лидера-владельца TARGET_TERRALLY (Game.pas:22245) — null = не проверяется
    /// (соперники). Своих жезлов как препятствия нет: GameProcessing2.pas:7761 — свой пропускается.</summary>
    public static string? PlaceRefusal(MapState map, int x, int y, Bank purse, TreasuryRules rules,
        IReadOnlyList<int> leaderAbilities, Func<int, bool>? allyTerrain = null)
    {
        ArgumentNullException.ThrowIfNull(map);
        ArgumentNullException.ThrowIfNull(rules);
        ArgumentNullException.ThrowIfNull(leaderAbilities);
        // This must come first because later checks read map.At for this cell.
        if (!map.Contains(x, y)) return $"клетка ({x},{y}) вне карты";
        if (!leaderAbilities.Contains(LeaderAbilityRod)) return $"у лидера отряда нет способности L_ROD ({LeaderAbilityRod})";
        // Only the first failing check is reported. Any rod in the square refuses, whoever owns
        // it.
        if (Near(map, x, y, RodKeepOut, RodKind) is { } rod) return $"жезл {rod} ближе чем через две клетки от ({x},{y})";
        if (map.At(x, y).Ground != 0) return $"клетка ({x},{y}) — грунт {map.At(x, y).Ground}, а жезл ставится только на равнину";
        // The first id that is not a location counts, and ids shorter than six characters have no
        // kind, so they count too.
        if (Foreign(map, x, y) is { } other) return $"в клетке ({x},{y}) стоит объект {other}";
        // FortKeepOut 1 checks the 3×3 block around the cell.
        if (Near(map, x, y, FortKeepOut, FortKind) is { } fort) return $"укрепление {fort} ближе чем через клетку от ({x},{y})";
        // The cell is refused when the callback returns true for its terrain; a null callback
        // skips the check.
        if (allyTerrain is not null && allyTerrain(map.At(x, y).Terrain)) return $"клетка ({x},{y}) — земля союзника";
        if (Treasury.Affordable(purse, Treasury.RodPrice(rules)) < 1) return $"казны не хватает на жезл ({Treasury.RodPrice(rules)}, есть {purse})";
        return null;
    }

    public static RodCommand Place(MapState map, MapStack stack, string rodId, int x, int y, Bank purse, TreasuryRules rules,
        IReadOnlyList<int> leaderAbilities, Func<int, bool>? allyTerrain = null)
    {
        ArgumentNullException.ThrowIfNull(stack);
        if (PlaceRefusal(map, x, y, purse, rules, leaderAbilities, allyTerrain) is { } refusal)
            return new RodCommand(stack.Move, purse, Refused: refusal);
        // On success all remaining moves and the rod price are spent, and the new rod belongs to
        // the stack owner.
        return new RodCommand(0, Treasury.Pay(purse, Treasury.RodPrice(rules)), new MapRod(rodId, stack.Owner, x, y));
    }

    /// <summary>Game.pas:12887 AlienID<>PlayerTurn → Blamed — снос чужого жезла виноватит владельца его клеток.
    /// Game0.pas:6635 — жезл в клетке, где стоит лидер, не снять; Game.pas:12962 — свой жезл не снимается.</summary>
    public static RodCommand Break(MapStack stack, MapRod rod, Bank purse, IReadOnlyList<int> leaderAbilities, bool rodOwnerIsAlly = false)
    {
        ArgumentNullException.ThrowIfNull(stack);
        ArgumentNullException.ThrowIfNull(rod);
        ArgumentNullException.ThrowIfNull(leaderAbilities);
        bool yours = rod.Owner.Equals(stack.Owner, StringComparison.OrdinalIgnoreCase);
        // The checks run in this order and the first match is the reason. An empty Inside means
        // the stack is outside.
        string? refusal =
            stack.Inside.Length > 0 ? $"отряд {stack.Id} внутри укрепления {stack.Inside}" :
            rodOwnerIsAlly && !yours ? $"жезл {rod.Id} принадлежит союзнику" :
            !leaderAbilities.Contains(LeaderAbilityRod) ? $"у лидера отряда нет способности L_ROD ({LeaderAbilityRod})" :
            null;
        // Breaking takes nothing from the purse but ends the stack's moves. Blamed is set whenever
        // the rod's owner differs from the stack owner.
        return refusal is null
            ? new RodCommand(0, purse, Removed: rod.Id, Blamed: !yours)
            : new RodCommand(stack.Move, purse, Refused: refusal);
    }

    /// <summary>GameProcessing2.pas:11542 casProgram=6 — свой жезл цел; попытка — ход тратится (Game0.pas:6571).</summary>
    public static string? SpellRefusal(MapRod rod, string casterPlayerId)
    {
        ArgumentNullException.ThrowIfNull(rod);
        return rod.Owner.Equals(casterPlayerId, StringComparison.OrdinalIgnoreCase)
            ? $"жезл {rod.Id} свой: своим заклинанием свой жезл не сносится" : null;
    }

    /// <summary>Нестенный объект плана на ячейке (локация — просто путь, enforce_walls не стоит ни разу).</summary>
    private static string? Foreign(MapState map, int x, int y) =>
        map.Plan.TryGetValue((x, y), out var here) ? here.FirstOrDefault(id => !Kind(id).Equals(LocationKind, StringComparison.OrdinalIgnoreCase)) : null;

    /// <summary>Проверка через viz-mask всё равно даёт квадрат расстояния half; Vizs1.pas:1010 xt*xt+yt*yt &lt;= r*r
    /// пропускает некоторые спеллы, строительство жезла оставляет прямоугольник от (x-half,y-half) до (x+half,y+half) включительно.</summary>
    private static string? Near(MapState map, int x, int y, int half, string kind)
    {
        // The whole square is scanned, corners included, and cells absent from the plan are
        // skipped. The first match in X-then-Y scan order is returned.
        for (var xt = -half; xt <= half; xt++)
            for (var yt = -half; yt <= half; yt++)
                if (map.Plan.TryGetValue((x + xt, y + yt), out var here)
                    && here.FirstOrDefault(id => Kind(id).Equals(kind, StringComparison.OrdinalIgnoreCase)) is { } found)
                    return found;
        return null;
    }

    private static string Kind(string id) => id.Length >= 6 ? id.Substring(4, 2) : "";
}

/// <summary>Жезл на карте: идентификатор, владелец и клетка.</summary>
public sealed record MapRod(string Id, string Owner, int X, int Y);
