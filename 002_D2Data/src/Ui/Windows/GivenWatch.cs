using D2.Data.Play;
using D2.Rules.Battle;
using D2.Rules.Map;
namespace D2.Data.Ui.Windows;

/// <summary>Holds on to item and spell gifts made to human players until the
///  player they are meant for takes them with <see cref="Take"/>.</summary>
public sealed class GivenWatch : ITurnObserver
{
    private readonly List<(TurnSight Sight, string Giver)> _pending = [];
    private readonly Func<string, bool> _human;
    private readonly Func<string?>? _atPc;

    /// <param name="human">Whether a player is played by a person.</param>
    /// <param name="atPc">Who sits at the machine; when it gives nothing, the
    ///  receiving player is the one the gift is shown to.</param>
    public GivenWatch(Func<string, bool> human, Func<string?>? atPc = null) { _human = human; _atPc = atPc; }
    public void PlayerTurn(string playerId) { }
    public void StackMoving(StackMove move) { }
    public IReadOnlyList<TurnRecord>? Battle(BattleState state) => null;

    /// <summary>Queues an item or spell gift made to a human player.</summary>
    public void Happened(TurnSight sight)
    {
        ArgumentNullException.ThrowIfNull(sight);
        if (sight.Kind is not TurnSightKind.ItemsGiven and not TurnSightKind.SpellsGiven
            || !_human(sight.PlayerId)) return;
        string? id = _atPc?.Invoke();
        // When no one is named at the machine, the gift is kept for the receiving player.
        string giver = id is { Length: > 0 } ? id : sight.PlayerId;
        // Items are shown only to the player who received them.
        if (sight.Kind == TurnSightKind.ItemsGiven && !Same(giver, sight.PlayerId)) return;
        // Spell gifts are kept for whoever sits at the machine, even another player. All access to
        // the list goes through its lock.
        lock (_pending) _pending.Add((sight, giver));
    }

    /// <summary>Whether gifts are waiting for the viewer.</summary>
    public bool Has(string viewer) { lock (_pending) return _pending.Any(p => Same(p.Giver, viewer)); }

    /// <summary>Takes the gifts waiting for the viewer out of the queue.</summary>
    public IReadOnlyList<TurnSight> Take(string viewer)
    {
        lock (_pending)
        {
            // Selection and removal share one lock, so a gift added between them is neither lost
            // nor taken twice.
            List<TurnSight> mine = _pending.Where(p => Same(p.Giver, viewer)).Select(p => p.Sight).ToList();
            _pending.RemoveAll(p => Same(p.Giver, viewer));
            return mine;
        }
    }

    /// <summary>The window entries of a gift: each spell once, items grouped by
    ///  their type with a count. An item gift without ids is one empty entry,
    ///  which shows as the message that nothing arrived.</summary>
    public static IReadOnlyList<GivenEntry?> Entries(TurnSight sight, MapState map)
    {
        ArgumentNullException.ThrowIfNull(sight);
        ArgumentNullException.ThrowIfNull(map);
        // An item gift with no ids still shows the nothing-arrived box; a spell gift with none
        // shows nothing.
        if (sight.Ids.Count == 0) return sight.Kind == TurnSightKind.ItemsGiven ? [null] : [];
        if (sight.Kind == TurnSightKind.SpellsGiven) return [.. sight.Ids.Select(id => new GivenEntry(true, id, 1, sight.Library))];
        // Ids without a type stay as they are. Types group ignoring case and keep the first
        // spelling, so two ids of one type and one of another give counts 2 and 1.
        return [.. sight.Ids.Select(id => map.ItemTypes.TryGetValue(id, out string? type) ? type : id)
            .GroupBy(t => t, StringComparer.OrdinalIgnoreCase).Select(g => new GivenEntry(false, g.Key, g.Count()))];
    }
    /// <summary>
    /// Player ids compare ignoring case.
    /// </summary>
    private static bool Same(string a, string b) => a.Equals(b, StringComparison.OrdinalIgnoreCase);
}
