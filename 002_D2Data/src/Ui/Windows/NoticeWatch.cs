using D2.Data.Play;
using D2.Data.Menu;
using D2.Rules.Map;
using D2.Data.Game;

namespace D2.Data.Ui.Windows;

/// <summary>Holds the sights of a turn until the human they concern may see them</summary>
public sealed class NoticeWatch : ITurnObserver
{
    /// <summary>
    /// Every read and write of this list holds its lock; _aiTurn is volatile and is read outside
    /// it.
    /// </summary>
    private readonly List<TurnSight> _pending = [];
    /// <summary>Set once an AI player is handed the turn: from then on selection changes are discarded</summary>
    private volatile bool _aiTurn;

    public NoticeWatch(Func<string, bool> human) => this.Human = human;

    /// <summary>An AI player's turn: selections seen so far are dropped and later ones ignored</summary>
    public void PlayerTurn(string playerId)
    {
        // The flag is set before the purge, so from here on Happened drops new selections while
        // the held ones are removed.
        _aiTurn = true;
        lock (_pending)
            _pending.RemoveAll(s => IsSelection(s.Kind));
    }

    public void HumanTurn(string playerId) => _aiTurn = false;

    public void StackMoving(StackMove move) { }

    public IReadOnlyList<D2.Rules.Battle.TurnRecord>? Battle(D2.Rules.Battle.BattleState state) => null;

    public void Happened(TurnSight sight)
    {
        ArgumentNullException.ThrowIfNull(sight);
        // && binds tighter than ||. A sight is dropped when its kind is not kept, when it is a
        // selection during an AI turn, or when it is not an owner change and its player is not
        // human. Owner changes are kept for every player.
        if (!Kept(sight.Kind) || _aiTurn && IsSelection(sight.Kind)
            || sight.Kind != TurnSightKind.OwnerChanged && !this.Human(sight.PlayerId))
            return;
        lock (_pending)
            _pending.Add(sight);
    }

    /// <summary>Whether a notice awaits the viewer</summary>
    public bool HasMessages(string viewer)
    {
        lock (_pending)
            return _pending.Any(s => IsMessage(s.Kind) && Same(s.PlayerId, viewer));
    }

    /// <summary>The sights kept for the viewer, removed as they are taken: with messagesOnly only
    /// its notices, otherwise all that concern it and every change of owner.
    /// </summary>
    public IReadOnlyList<TurnSight> Take(string viewer, bool messagesOnly = false)
    {
        lock (_pending)
        {
            // Copy and removal use the same predicate under one lock, so nothing is added between
            // them. An owner change goes to the first viewer that takes without messagesOnly, and
            // is gone for the rest.
            var taken = _pending.Where(s => messagesOnly
                ? IsMessage(s.Kind) && Same(s.PlayerId, viewer)
                : Same(s.PlayerId, viewer) || s.Kind == TurnSightKind.OwnerChanged).ToList();
            _pending.RemoveAll(s => messagesOnly
                ? IsMessage(s.Kind) && Same(s.PlayerId, viewer)
                : Same(s.PlayerId, viewer) || s.Kind == TurnSightKind.OwnerChanged);
            return taken;
        }
    }

    /// <summary>
    /// Looted, ResourcesCaptured and AiChat are kept although they are neither selections nor messages.
    /// </summary>
    private static bool Kept(TurnSightKind kind) =>
        IsSelection(kind) || kind is TurnSightKind.Looted or TurnSightKind.ResourcesCaptured or TurnSightKind.AiChat
            || IsMessage(kind);

    /// <summary>The sights that change what a selection would offer</summary>
    private static bool IsSelection(TurnSightKind kind) =>
        kind is TurnSightKind.OwnerChanged;

    public static bool IsMessage(TurnSightKind kind) =>
        kind is TurnSightKind.SpyCaught or TurnSightKind.SpyLost or TurnSightKind.IllusionKilled
            or TurnSightKind.CaptureRefused;

    public const string RuinWonText = "X005TA0042";

    public const string RuinGoldText = "X005TA0044";

    public const string RuinSound = "ENTRRUIN";

    /// <summary>
    /// The gold line is added, after a newline, only when Gold is above zero. %CURRENCY% is worded
    /// from the whole bank, not just its gold.
    /// </summary>
    public static string RuinLoot(Bank found, Func<string, string> text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var won = text(RuinWonText);
        return found.Gold > 0
            ? won + "\n" + text(RuinGoldText).Replace("%CURRENCY%",
                PriceText.Words(text, found), StringComparison.Ordinal)
            : won;
    }

    public const string SpyCaughtText = "X005TA0536";

    public const string SpyLostText = "X005TA0605";

    public const string IllusionText = "X005TA0408";

    public const string CaptureRefusedText = "X005TA0458";

    /// <summary>A sight's outcome as a line of text, or null when it has none</summary>
    public static string? Text(TurnSight sight, MapState map, GameCatalog catalog,
        Func<string, string> text, Func<string, string> typeName)
    {
        ArgumentNullException.ThrowIfNull(sight);
        ArgumentNullException.ThrowIfNull(map);
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(typeName);
        switch (sight.Kind)
        {
            // sight.Id names the other player. An unknown player or race leaves its placeholder
            // empty rather than failing.
            case TurnSightKind.SpyCaught or TurnSightKind.SpyLost:
            {
                // The other lord and his race
                var other = map.Players.GetValueOrDefault(sight.Id);
                var race = other == null ? null
                    : catalog.Races.FirstOrDefault(r => Same(r.Id, other.RaceId));
                return text(sight.Kind == TurnSightKind.SpyCaught ? SpyCaughtText : SpyLostText)
                    .Replace("%PLAYER%", other?.Name.Trim() ?? "", StringComparison.Ordinal)
                    .Replace("%RACE%",
                        race == null ? "" : text(race.NameText), StringComparison.Ordinal);
            }
            case TurnSightKind.IllusionKilled:
                // The killer and the illusion: a unit's own name, or else its type's
                static string Of(TurnSight sight, int at, Func<string, string> typeName) =>
                    sight.Ids.Count < at + 2 ? "" :
                    sight.Ids[at].Length > 0 ? sight.Ids[at]
                        : typeName(sight.Ids[at + 1]);
                return text(IllusionText)
                    .Replace("%KILLER%", Of(sight, 0, typeName), StringComparison.Ordinal)
                    .Replace("%ILLUSION%", Of(sight, 2, typeName), StringComparison.Ordinal);
            case TurnSightKind.CaptureRefused:
                return text(CaptureRefusedText);
            default:
                // Kinds with no outcome text give null.
                return null;
        }
    }

    /// <summary>
    /// Player ids compare ordinally, ignoring case.
    /// </summary>
    private static bool Same(string a, string b) =>
        a.Equals(b, StringComparison.OrdinalIgnoreCase);

    private Func<string, bool> Human { get; }
}
