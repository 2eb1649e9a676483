using D2.Data;
using D2.Rules.Map;
using D2.Rules.Rng;

namespace D2.Data.Play;

/// <summary>
/// One computer turn's working state for the tactic — the shared inputs,
/// the Purse it spends, the capture register, the attack-on-weak switch
/// its day set, the radius flag a swap may set. Consultation and
/// execution read and write the same fields, as the original's commands
/// did.
/// </summary>
public sealed class AiTacticTurn
{

    /// <summary>
    /// Memo is the only constructor input that stays settable; player, weights, grid and day are
    /// fixed for the turn.
    /// </summary>
    public AiTacticTurn(string player, AiWeights weights, byte[] grid, int day,
        AiTacticMemo memo)
    {
        Player = player;
        Weights = weights;
        Grid = grid;
        Day = day;
        Memo = memo;
    }

    public string Player { get; }
    public AiWeights Weights { get; }
    public byte[] Grid { get; }
    public int Day { get; }
    public AiTacticMemo Memo { get; set; }
    /// <summary>
    /// Maps a target to the stack that took it. Lookups ignore case, so differently cased ids land
    /// on one entry.
    /// </summary>
    public Dictionary<string, string> Captured { get; } =
        new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> Excluded { get; } =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Select resets FilterFor but leaves this, Excluded and Captured as they are.
    /// </summary>
    public (string Stack, int Target, int Turn) ExcludedFor { get; set; } = ("", -1, -1);
    public bool RadiusSpent { get; set; }
    public bool WeakAttacks { get; set; }
    /// <summary>Full decision reset at select time. Turn-scoped cache: a
    /// stack's best tactical hop is position-determined and only the first
    /// intent movement consumes a decision per selection (reselected
    /// stacks get a fresh selection pass), so one search per stack per
    /// computer turn. <c>RadiusFlag</c> cleared too — leaving it set lets
    /// BestRegroup plan toward a retired swap target reselected stacks can
    /// never reach.</summary>
    public void Select()
    {
        RadiusSpent = false;
        RadiusFlag = false;
        WeakAttacks = false;
        // Back to the same empty marker the property starts with.
        FilterFor = ("", -1, -1);
    }

    public (string Stack, int Target, int Turn) FilterFor { get; set; } = ("", -1, -1);
    public IReadOnlySet<string> WinTargets { get; init; } = new HashSet<string>();
    public string MainEnemy { get; init; } = "";
    /// <summary>Short-defence standoff reach for the selection screens —
    /// global (5 short) outside a survival turn, the hostile front
    /// neighbour's reach (3/6) inside one. Set the instant the front
    /// attacker is known, before selection runs. Command decisions use
    /// the radius directly, fresh per stack.</summary>
    public int Radius { get; set; }
    public bool RadiusFlag { get; set; }
    public IReadOnlyList<(int X, int Y)> ForeignCapitals { get; set; } =
        Array.Empty<(int, int)>();
    public AiForces Forces { get; set; } = new(Array.Empty<string>(), Array.Empty<string>());
    /// <summary>Selection-order picks with the sponsored-click probe.
    /// Starts on a throwaway engine so a bare selection pass leaves the
    /// game's unit-creation state untouched; the TURN.DEF runner swaps in
    /// the per-turn seeded engine before its screens.</summary>
    public CountingRng Rng { get; set; } = new(new EngineRng(47));
    public Bank Purse { get; set; } = Bank.Zero;

    /// <summary>
    /// Bank is passed through Treasury.Pay and Purse is replaced with the result, so every spend
    /// goes through the pay rule.
    /// </summary>
    public void Spend(Bank cost) => Purse = Treasury.Pay(Purse, cost);

    /// <summary>
    /// An empty target never counts as captured. A capture recorded under the same stack, in any
    /// case, counts as its own, not another's.
    /// </summary>
    public bool CapturedByOther(string stack, string target) =>
        target.Length > 0 && Captured.TryGetValue(target, out string? taker) &&
        !taker.Equals(stack, StringComparison.OrdinalIgnoreCase);
}
