using D2.Data.Play;
using D2.Rules.Battle;
using D2.Rules.Map;
using MapPoint = (int X, int Y);

namespace D2.Data.Map;

/// Decides which cursor shape the map shows at a tile for the viewer, from the
/// current selection and what stands on the tile. Names only; the caller maps a
/// name to its art.
public static class MapCursors
{
    /// The cursor shapes, by name.
    public const string Default = "DEFAULT", SelectUnit = "SELECTUNIT",
        SelectCity = "SELECTCITY", ManageStack = "MANAGESTK", ViewCity = "VIEWCITY",
        Move = "MOVE", Alliance = "ALLIANCE", Nego = "NEGO", Battle = "BATTLE",
        EnterCity = "ENTERCITY", Visit = "VISIT", TakeBag = "TAKEBAG",
        BreakRod = "BREAKROD";

    /// Rod planter's leader category.
    private const int RodPlanter = 4;

    /// Everything the shape depends on: what the viewer sees, the game rules, the
    /// selection, and the two queries for hidden cells and reachable cells.
    public sealed record Context(
        MapLooks Looks,
        GameBook? Book,
        string? Viewer,
        string? SelectedStack,
        string? SelectedFort,
        Func<int, int, bool> Hidden,
        Func<MapStack, int, int, bool> CanMove);

    /// The shape for the viewer at (x, y), given their selection.
    public static string At(Context c, int x, int y)
    {
        ArgumentNullException.ThrowIfNull(c);
        MapState map = c.Looks.Map;
        // The stack must still exist and belong to the viewer. Otherwise the selection is treated
        // as absent.
        if (c.SelectedStack is { } id
            && map.Stacks.TryGetValue(id, out MapStack? mine)
            && Own(c, mine.Owner))
            return UnitTask(c, mine, x, y);
        return c.SelectedFort is { } f
               && FortAt(map, x, y) is { } fort
               && fort.Id.Equals(f, StringComparison.OrdinalIgnoreCase)
            ? ViewCity
            : Strat(c, x, y);
    }

    /// The shape when no own stack is selected: the viewer's own stack on the cell
    /// (or behind an empty cell) can be selected or managed, an own fort selected.
    private static string Strat(Context c, int x, int y)
    {
        MapState map = c.Looks.Map;
        if (!map.Contains(x, y) || c.Hidden(x, y)) return Default;
        // Strat follows an empty cell to (x+1, y+1) too. It does not check owner or visibility
        // there.
        MapStack? stack = StackAt(map, x, y)
                          ?? (Empty(map, x, y) ? StackAt(map, x + 1, y + 1) : null);
        // Only free-standing stacks (nothing in Inside) can be selected from the map.
        if (stack is not null && Own(c, stack.Owner) && stack.Inside.Length == 0)
            return stack.Id.Equals(c.SelectedStack, StringComparison.OrdinalIgnoreCase)
                ? ManageStack
                : SelectUnit;
        if (FortAt(map, x, y) is { } fort && Own(c, fort.Owner))
            return InGate(map, fort, x, y) && fort.StackId.Length == 0
                ? Default
                : SelectCity;
        return Default;
    }

    /// The shape when the viewer has selected one of their stacks: a stack on the
    /// cell (or the one behind an empty cell) comes first, then the sites there,
    /// then a rod, then plain movement.
    private static string UnitTask(Context c, MapStack selected, int x, int y)
    {
        MapState map = c.Looks.Map;
        if (!map.Contains(x, y) || c.Hidden(x, y)) return Strat(c, x, y);
        string type = map.Units.TryGetValue(selected.LeaderId, out MapUnit? leader) ? leader.TypeId : "";
        // With no book, kind is null, so noble and illusion are both false.
        int? kind = c.Book?.CategoryOf(type);
        bool noble = kind == UnitCategory.Noble, illusion = kind == UnitCategory.Illusion,
             leading = selected.LeaderAlive;
        MapStack? inCell = StackAt(map, x, y);
        // An empty cell can stand for someone else's visible, free-standing stack at (x+1, y+1).
        // Clicking (3, 4) then targets the stack at (4, 5).
        MapPoint probe = inCell is null ? ClickCell(map, selected.Owner, x, y, c.Hidden, Invisible(c)) : (x, y);
        // Re-query only when the probe moved; otherwise inCell is already the stack on (x, y).
        if (probe != (x, y)) inCell = StackAt(map, probe.X, probe.Y);
        if (inCell is not null)
        {
            // Pointing at one of the viewer's own stacks falls back to select or manage.
            if (Own(c, inCell.Owner)) return Strat(c, x, y);
            StackLook? work = c.Looks.Stacks.FirstOrDefault(s => s.Id.Equals(inCell.Id, StringComparison.OrdinalIgnoreCase));
            // An invisible stack shows plain Move, so the cursor does not give it away.
            return work is { Invisible: true } ? Move
                 : Allied(c, inCell.Owner) ? Alliance
                 : noble ? (leading ? Nego : Strat(c, x, y))
                 : illusion ? Strat(c, x, y)
                 : (!leading && inCell.Inside.Length > 0 ? Strat(c, x, y) : MapCursors.Battle);
        }
        // Sites are tried in plan order, and the first one that decides returns.
        foreach (MapSite site in SitesAt(map, x, y))
            switch (site.Kind)
            {
                case SiteKind.Village: case SiteKind.Capital:
                    if (Own(c, site.Owner))
                        return InGate(map, site, x, y) && site.StackId.Length == 0 && !illusion && kind != UnitCategory.Summon
                            ? EnterCity
                            : Strat(c, x, y);
                    // A city whose owner player has been captured offers no action.
                    if (site.Kind == SiteKind.Village
                        && map.Players.TryGetValue(site.Owner, out MapPlayer? other)
                        && other.CapturedBy.Length > 0)
                        return Strat(c, x, y);
                    if (Allied(c, site.Owner)) return Alliance;
                    return noble ? Nego : leading && !illusion ? MapCursors.Battle : Strat(c, x, y);
                case SiteKind.Ruin:
                    // This continue moves on to the next site in the loop. A looted ruin does not
                    // decide the shape.
                    if (site.LooterId.Length > 0) continue;
                    return !leading || illusion ? Strat(c, x, y) : noble ? Nego : MapCursors.Battle;
                case SiteKind.Bag:
                    // A cache that is gone does not decide the shape either.
                    if (site.Gone) continue;
                    return illusion ? Strat(c, x, y) : TakeBag;
                case SiteKind.Merchant: case SiteKind.Mage: case SiteKind.Mercenaries: case SiteKind.Trainer:
                    return !leading || illusion ? Strat(c, x, y) : noble ? Nego : Visit;
            }
        MapRod? rod = RodAt(map, x, y);
        // Rods are only broken by a leader whose leader category is RodPlanter. An allied rod
        // shows Alliance instead.
        if (rod is not null && c.Book?.LeaderCategoryOf(type) == RodPlanter)
            return Allied(c, rod.Owner) ? Alliance : BreakRod;
        if (Empty(map, x, y)) return c.CanMove(selected, x, y) ? Move : Strat(c, x, y);
        return Strat(c, x, y);
    }

    /// The cell a click at (x, y) stands for: an empty cell with someone else's
    /// visible, free-standing stack behind it at (x+1, y+1) stands for that stack's
    /// cell; anything else stands for itself.
    public static MapPoint ClickCell(
        MapState map,
        string owner,
        int x,
        int y,
        Func<int, int, bool> hidden,
        Func<string, bool> invisible)
    {
        ArgumentNullException.ThrowIfNull(map);
        ArgumentNullException.ThrowIfNull(hidden);
        ArgumentNullException.ThrowIfNull(invisible);
        MapPoint follower = (x + 1, y + 1);
        // The follower must be on the map and not hidden, else the click stands for itself.
        if (!Empty(map, x, y) || !map.Contains(follower.X, follower.Y) || hidden(follower.X, follower.Y))
            return (x, y);
        MapStack? behind = StackAt(map, follower.X, follower.Y);
        return behind is not null && !behind.Owner.Equals(owner, StringComparison.OrdinalIgnoreCase)
            && behind.Inside.Length == 0 && !invisible(behind.Id)
            ? follower
            : (x, y);
    }

    /// <summary>
    /// An id with no look counts as visible.
    /// </summary>
    private static Func<string, bool> Invisible(Context c) =>
        id => c.Looks.Stacks.FirstOrDefault(s => s.Id.Equals(id, StringComparison.OrdinalIgnoreCase))
              is { Invisible: true };

    /// Whether the owner is the viewer; with no viewer everything counts as own.
    private static bool Own(Context c, string owner) =>
        c.Viewer is null || owner.Equals(c.Viewer, StringComparison.OrdinalIgnoreCase);

    private static bool Allied(Context c, string owner)
    {
        MapState map = c.Looks.Map;
        // Needs a viewer and a book. Players of the same race type never count as allied here.
        return c.Viewer is not null && c.Book is not null
                                    && map.Players.TryGetValue(c.Viewer, out MapPlayer? mine)
                                    && map.Players.TryGetValue(owner, out MapPlayer? theirs)
                                    && RaceTypeOf(mine) is { } my
                                    && RaceTypeOf(theirs) is { } theirsType
                                    && my != theirsType
                                    && Diplomacy.AreAllies(map.Relations, my, theirsType);

        int? RaceTypeOf(MapPlayer player) =>
            c.Book!.Economy.Races.TryGetValue(player.RaceId, out RaceInfo? race) ? race.RaceType : null;
    }

    private static IEnumerable<string> Ids(MapState map, int x, int y) =>
        map.Plan.TryGetValue((x, y), out IReadOnlyList<string>? ids) ? ids : Array.Empty<string>();

    /// <summary>
    /// Takes the first id on the cell that names a stack and skips sites and rods.
    /// </summary>
    private static MapStack? StackAt(MapState map, int x, int y) =>
        Ids(map, x, y).Select(id => map.Stacks.GetValueOrDefault(id))
            .OfType<MapStack>().FirstOrDefault();

    private static IEnumerable<MapSite> SitesAt(MapState map, int x, int y) =>
        Ids(map, x, y).Select(id => map.Sites.FirstOrDefault(s => s.Id.Equals(id, StringComparison.OrdinalIgnoreCase)))
            .OfType<MapSite>();

    private static MapSite? FortAt(MapState map, int x, int y) =>
        SitesAt(map, x, y).FirstOrDefault(s => s.Kind is SiteKind.Village or SiteKind.Capital);

    private static MapRod? RodAt(MapState map, int x, int y) =>
        Ids(map, x, y).Select(id => map.Rods.GetValueOrDefault(id))
            .OfType<MapRod>().FirstOrDefault();

    /// <summary>
    /// A cell holding only a site or rod is not empty.
    /// </summary>
    private static bool Empty(MapState map, int x, int y) => !Ids(map, x, y).Any();

    /// Whether (x, y) lies in the two-by-two block whose lower-right cell is the
    /// fort's entrance.
    private static bool InGate(MapState map, MapSite fort, int x, int y)
    {
        MapPoint? door = PathFinder.EntranceOf(map, fort.Id);
        // For an entrance at (10, 8) this accepts x 9..10 and y 7..8. A fort without an entrance
        // is never in gate.
        return door is { } p && x >= p.X - 1 && x <= p.X && y >= p.Y - 1 && y <= p.Y;
    }
}
