using System.Collections.ObjectModel;
using D2.Data.Play;
using D2.Rules.Map;

namespace D2.Data.Ui.Windows;

/// <summary>The players shown on the diplomacy screen, the human first.
/// </summary>
public sealed class DiplomacyModel
{
    /// <summary>
    /// Four face slots: the human plus three others.
    /// </summary>
    public const int Slots = 4;

    public DiplomacyModel(WindowContext context,
        IReadOnlyDictionary<string, string> raceNames)
    {
        this.Context = context;
        this.RaceNames = raceNames;
    }

    public WindowContext Context { get; }

    /// <summary>A race's name text id, by race id</summary>
    public IReadOnlyDictionary<string, string> RaceNames { get; }

    public event Action? Changed;

    public void Notify() => this.Changed?.Invoke();

    /// <summary>The human first, then at most three other playable, uncaptured players by player id.
    /// </summary>
    public IReadOnlyList<MapPlayer> Players
    {
        get
        {
            // The list is rebuilt on every read, so counts and order reflect the map as it is now.
            var bookG = this.Context.Session.RequireBook();
            // Playable means the race is in the economy table, marked playable, and its player is
            // not captured (empty CapturedBy).
            bool playable(MapPlayer p) =>
                bookG.Economy.Races.TryGetValue(p.RaceId, out var r) && r.Playable && p.CapturedBy.Length == 0;
            // The viewer must have an entry in Map.Players.
            var self = this.Context.Map.Players[this.Context.Viewer];
            var others = this.Context.Map.Players.Values
                .Where(p => !p.Id.Equals(self.Id, StringComparison.OrdinalIgnoreCase) && playable(p))
                .OrderBy(p => p.Id, StringComparer.Ordinal).Take(3);
            List<MapPlayer> list = [self, .. others];
            return new ReadOnlyCollection<MapPlayer>(list);
        }
    }

    /// <summary>The selected player's index among <see cref="Players"/> (index 0 is the human).</summary>
    public int Selected { get; set; }

    /// <summary>
    /// The clamp keeps a stale Selected on a real slot. Players always holds the human, so Count -
    /// 1 is at least 0.
    /// </summary>
    public MapPlayer SelectedPlayer => this.Players[Math.Clamp(this.Selected, 0, this.Players.Count - 1)];

    /// <summary>
    /// -1 stands for a race missing from the economy table and is passed on to the Diplomacy
    /// lookups.
    /// </summary>
    public int RaceType(MapPlayer p) =>
        this.Context.Session.RequireBook().Economy.Races.TryGetValue(p.RaceId, out var race)
            ? race.RaceType : -1;

    /// <summary>
    /// Without a name text, the race id itself is shown.
    /// </summary>
    public string RaceName(MapPlayer p) =>
        this.RaceNames.TryGetValue(p.RaceId, out var text) ? this.Context.Text(text) : p.RaceId;

    /// <summary>The pairing's relation, or null when none is recorded for it.
    /// </summary>
    public Relation? RelationOf(MapPlayer a, MapPlayer b)
    {
        // A miss gives the default Relation, whose Raw is 0, which is reported as null.
        var relation = this.Context.Map.Relations.FirstOrDefault(r => r.Pairs(this.RaceType(a), this.RaceType(b)));
        return relation.Raw == 0 ? null : relation;
    }

    public int Current(MapPlayer a, MapPlayer b) =>
        Diplomacy.Current(this.Context.Map.Relations, this.RaceType(a), this.RaceType(b));

    /// <summary>Whether two races are allied.</summary>
    public bool Allies(MapPlayer a, MapPlayer b) =>
        Diplomacy.AreAllies(this.Context.Map.Relations, this.RaceType(a), this.RaceType(b));

    /// <summary>Whether two races are at peace, per Diplomacy.IsPeaceful's raw level.</summary>
    public bool Peaceful(MapPlayer a, MapPlayer b) =>
        Diplomacy.IsPeaceful(this.Context.Session.RequireBook().Diplomacy, this.Current(a, b));

    /// <summary>Whether two races are at war, per Diplomacy.IsAtWar's raw level.</summary>
    public bool AtWar(MapPlayer a, MapPlayer b) =>
        Diplomacy.IsAtWar(this.Context.Session.RequireBook().Diplomacy, this.Current(a, b));
}
