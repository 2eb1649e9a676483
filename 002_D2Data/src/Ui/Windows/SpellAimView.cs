using D2.Data.Map;
using D2.Data.Menu;
using D2.Data.Play;
using D2.Rules.Magic;
using D2.Rules.Map;

namespace D2.Data.Ui.Windows;

/// <summary>What an aimed spell looks at while it waits for its target: whether the cell under the
/// pointer is a valid target, the area the spell reaches and the targets it can be cast at.</summary>
public static class SpellAimView
{
    /// <summary>
    /// An area at or above this value counts as the whole map, so no area marks are drawn for it.
    /// </summary>
    private const int WholeMap = 999;

    /// <summary>
    /// Validity and the cursor name are always returned, even off the map. The area and target
    /// lists stay empty when the spell is not in the book or the cell is off the map.
    /// </summary>
    public static AimView At(GameSession session, string viewer, string spellId, int x, int y, Func<int, int, bool>? canCast = null)
    {
        ArgumentNullException.ThrowIfNull(session);
        var map = session.Map;
        // A caller-supplied check replaces the session's refusal test; the default accepts a cell
        // only when SpellRefusal returns null.
        var accepted = canCast ?? ((cx, cy) => CanCast(session, viewer, spellId, cx, cy));
        // Contains is tested first so the check is never asked about a cell outside the map.
        var valid = map.Contains(x, y) && accepted(x, y);
        var wanted = valid ? "SPELLVAL" : "SPELLINV";
        if (session.Book?.Spells.TryGetValue(spellId, out var spell) != true || spell is null || !map.Contains(x, y))
            return new AimView(valid, wanted, Array.Empty<AimMark>(), false, Array.Empty<AimMark>());
        // The flag is true only for fog and unfog spells.
        return new AimView(valid, wanted, Area(session, viewer, spell, x, y),
            spell.Category is SpellCategory.Fog or SpellCategory.Unfog,
            Target(session, viewer, spell, x, y, accepted));
    }

    private static bool CanCast(GameSession session, string viewer, string spellId, int x, int y)
        => session.Map.Contains(x, y) && session.SpellRefusal(viewer, spellId, x, y, false) is null;

    /// <summary>The area a spell reaches.</summary>
    private static IReadOnlyList<AimMark> Area(GameSession session, string viewer, Spell spell, int x, int y)
    {
        // An area of 1 or less is a single cell and needs no outline.
        if (spell.Area <= 1 || spell.Area >= WholeMap) return Array.Empty<AimMark>();
        // Spells other than fog get one mark at the pointer whose name carries the area, e.g. area 3
        // gives "SPLAREA3".
        if (spell.Category != SpellCategory.Fog) return [new(x, y, $"SPLAREA{spell.Area}")];
        // Half-width of the square: area 5 gives radius 2, a 5x5 block of 25 cells, and area 4
        // also gives 5x5. At the map edge the block is clipped, e.g. the pointer at (0,0) with
        // radius 2 keeps 3x3 = 9 cells. Size bounds both axes.
        var radius = spell.Area / 2;
        var size = session.Map.Size;
        var seen = session.ForeignSight(viewer, x, y, radius);
        var cells = from cy in Enumerable.Range(y - radius, 2 * radius + 1)
                    from cx in Enumerable.Range(x - radius, 2 * radius + 1)
                    where cx >= 0 && cy >= 0 && cx < size && cy < size
                    select new { cx, cy };
        return cells.Select(c => new AimMark(c.cx, c.cy, seen[c.cx, c.cy] ? "SPLAREAFOGN" : "SPLAREAFOG")).ToList();
    }

    /// <summary>What a spell is cast at, marked in the spot; summonings and area spells mark no target.</summary>
    private static IReadOnlyList<AimMark> Target(GameSession session, string viewer, Spell spell, int x, int y, Func<int, int, bool> canCast)
        => spell.Category is SpellCategory.Summon or SpellCategory.Fog or SpellCategory.Unfog
            ? Array.Empty<AimMark>() : TargetMarks(session, viewer, x, y, canCast);

    /// <summary>The cells a spell can be aimed at - a group of four cells from the pointer - and whether
    /// the cast can begin at each. Cells fogged for the viewer are not shown.</summary>
    public static IReadOnlyList<AimMark> TargetMarks(GameSession session, string viewer, int x, int y, Func<int, int, bool> can)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(can);
        var map = session.Map;
        // Without a fog layer for the viewer, no cell is skipped for fog.
        var seen = map.Players.TryGetValue(viewer, out var viewing) && map.Fog.TryGetValue(viewing.FogId, out var fog) ? fog : null;
        var marks = new List<AimMark>();
        foreach (var (dx, dy) in TargetCells)
        {
            int cx = x + dx, cy = y + dy;
            if (!map.Contains(cx, cy) || seen != null && seen[cx, cy] || !Selectable(session, viewer, cx, cy)) continue;
            marks.Add(new(cx, cy, can(cx, cy) ? "SELECT_YES" : "SELECT_NO"));
        }
        return marks;
    }

    /// <summary>
    /// The pointer cell and its right, lower and diagonal neighbours: a 2x2 block with the pointer
    /// at the top left.
    /// </summary>
    private static readonly (int dx, int dy)[] TargetCells = { (0, 0), (0, 1), (1, 0), (1, 1) };

    /// <summary>Whether the viewer's own stack stands in the cell, in the open or inside a site.</summary>
    public static bool OwnStackAt(GameSession session, string viewer, int x, int y)
    {
        ArgumentNullException.ThrowIfNull(session);
        var map = session.Map;
        bool Held(string? stackId) => stackId is not null && map.Stacks.TryGetValue(stackId, out var stack) && stack.Owner.Equals(viewer, StringComparison.OrdinalIgnoreCase);
        // Either an own stack standing in the open (empty Inside) or a capital or village site whose
        // StackId resolves to a stack of the viewer. Owners compare ignoring case.
        return map.Stacks.Values.Any(s => s.X == x && s.Y == y && s.Inside.Length == 0 && s.Owner.Equals(viewer, StringComparison.OrdinalIgnoreCase))
            || map.Sites.Any(s => s.Kind is SiteKind.Capital or SiteKind.Village && s.X == x && s.Y == y && s.StackId.Length > 0 && Held(s.StackId));
    }

    /// <summary>Whether anything stands at the cell - a visible stack, a guarded site,
    /// a bag, a crystal, a rod or a tomb.</summary>
    private static bool Selectable(GameSession session, string viewer, int x, int y)
    {
        var map = session.Map;
        var looks = session.Looks;
        // Another player's stack counts unless its look marks it invisible, and a stack with no
        // look entry counts. A bag counts only while a site with the same id exists and is not
        // gone.
        return map.Stacks.Values.Any(s => s.X == x && s.Y == y && s.Inside.Length == 0
                && (s.Owner.Equals(viewer, StringComparison.OrdinalIgnoreCase)
                    || looks.Stacks.FirstOrDefault(l => l.Id.Equals(s.Id, StringComparison.OrdinalIgnoreCase))?.Invisible != true))
            || map.Sites.Any(s => (s.Kind is SiteKind.Capital or SiteKind.Village) && s.StackId.Length > 0 && s.X == x && s.Y == y)
            || looks.Bags.Any(b => b.X == x && b.Y == y && map.Sites.Any(s => s.Id.Equals(b.Id, StringComparison.OrdinalIgnoreCase) && !s.Gone))
            || looks.Crystals.Any(c => c.X == x && c.Y == y)
            || looks.Rods.Any(r => r.X == x && r.Y == y)
            || looks.Tombs.Any(t => t.X == x && t.Y == y);
    }
}
