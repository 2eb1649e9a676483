using D2.Data.Battle;
using D2.Data.Map;
using D2.Rules.Battle;
using D2.Rules.Map;

namespace D2.Data.Play;

public sealed partial class GameSession
    {
    private sealed record InvisibleIds(IReadOnlyList<StackLook> Of, HashSet<string> Ids);

    private sealed record BattleStart(
        BattleState State,
        IReadOnlyDictionary<string, int> HpBefore,
        string Target,
        BattleIds Ids,
        IReadOnlyDictionary<string, int> XpBefore);

    /// <summary>
    /// The session's sequential unit-id counter (<see cref="NewId"/>), reserved
    /// for the remainder of one protocol verb. Every issue advances the held
    /// dictionary.
    /// </summary>
    private sealed class BattleIds(
        IReadOnlyDictionary<string, int> next, IReadOnlyList<string> units, string sample)
        {
        /// <summary>
        /// Not readonly, because NewUnit passes it by ref and NewId replaces it on every issue.
        /// </summary>
        private IReadOnlyDictionary<string, int> _next = next;
        private readonly List<string> _issued = [];

        /// <summary>The counter as advanced by this verb's issues so far.</summary>
        public IReadOnlyDictionary<string, int> Next => _next;

        /// <summary>How many ids this verb issued.</summary>
        public int Issued => _issued.Count;

        public string NewUnit()
            {
            // Passing the ids already issued in this verb alongside the existing units keeps NewId
            // from handing out a second id that collides with one issued earlier in the same verb.
            // The ref lets NewId replace the held counter.
            string id = NewId(
                ref _next, units.Concat(_issued), sample, "UN");
            // Recording the id makes later calls treat it as taken and counts it in Issued.
            _issued.Add(id);
            return id;
            }
        }

    private sealed record BattleSummary(
        IReadOnlyList<string> AttackerClasses,
        IReadOnlyList<string> DefenderClasses,
        IReadOnlyList<string> Items,
        int AttackersRetreated,
        int DefendersRetreated,
        IReadOnlyList<string> RetreatedUnits);

    private sealed record LootResult(
        MapState Map,
        string Receiver,
        IReadOnlyList<string> Items,
        BagLook Bag);

    /// <summary>
    /// What a riot did, in reader order (<see cref="ApplyRiot"/>): per hit unit
    /// its id and losses, and the ids of the guests it withdrew.
    /// </summary>
    private sealed record RiotEnding(
        IReadOnlyList<(string Unit, int Lost)> Hits,
        IReadOnlyList<string> Guests);

    /// <summary>
    /// One stack's day: the silent sub-moves in table order (empty = the stack
    /// stands), the events they fired, whether a fired event cut the walk
    /// short, and the object the day strikes, if any. Revealed points and flips are not held here; each planning
    /// tick derives them from <see cref="Path"/> and the complement instead.
    /// </summary>
    private readonly partial record struct AiStep(
        IReadOnlyList<PathPoint> Today,
        IReadOnlyList<EventFiring> Fired,
        bool Cut,
        string? Attack,
        StackPath Path)
        {
        public IReadOnlyList<PathPoint> Today { get; init; } = Today;
        public IReadOnlyList<EventFiring> Fired { get; init; } = Fired;
        public bool Cut { get; init; } = Cut;
        public string? Attack { get; init; } = Attack;
        public StackPath Path { get; init; } = Path;

        /// <summary>
        /// This three-part form yields only the walk and whether it was cut short. Attack and Path
        /// must be read by name.
        /// </summary>
        public void Deconstruct(
            out IReadOnlyList<PathPoint> today,
            out IReadOnlyList<EventFiring> fired,
            out bool cut)
            => (today, fired, cut) = (Today, Fired, Cut);
        }
    }
