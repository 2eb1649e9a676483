using System.Globalization;
using System.Text;
using D2.Data.Dbf;
using D2.Data.Gfx;
using D2.Data.Menu;
using D2.Data.Play;
using D2.Data.Ui;
using D2.Data.Ui.Windows;
using D2.Rules.Battle;
using D2.Rules.Map;

namespace D2.Data.Map;

/// <summary>
/// The map's information cards (<c>DLG_R_C_*</c>), built from the live map state for the square clicked.
/// A card may reshape its screen so that a unit taking two cells spans both of them.
/// </summary>
public static class MapCards
{
    /// <summary>A stack's six cell images, <c>IMG_UNIT_1..6</c>.</summary>
    private const string StackImage = "IMG_UNIT_{0}";

    /// <summary>
    /// The text under each stack cell, TXT_UNIT_1..6.
    /// </summary>
    private const string StackText = "TXT_UNIT_{0}";

    /// <summary>The city's visiting-stack images, <c>IMG_STACK_0..5</c>.</summary>
    private const string GuestImage = "IMG_STACK_{0}";

    /// <summary>
    /// The text under each visiting-stack cell, TXT_STACK_0..5.
    /// </summary>
    private const string GuestText = "TXT_STACK_{0}";

    /// <summary>The city's defenders, <c>IMG_DEFENSE_0..5</c>.</summary>
    private const string GuardImage = "IMG_DEFENSE_{0}";

    /// <summary>
    /// The text under each defender cell, TXT_DEFENSE_0..5.
    /// </summary>
    private const string GuardText = "TXT_DEFENSE_{0}";

    /// <summary>The small framed-unit border (<c>BORDERUNITSMALL</c>).</summary>
    public const string SmallBorder = "Icons:BORDERUNITSMALL";

    /// <summary>The large framed-unit border (<c>BORDERUNITLARGE</c>), for a unit that takes two cells.</summary>
    public const string LargeBorder = "Icons:BORDERUNITLARGE";

    /// <summary>The Thief's leader category.</summary>
    private const int ThiefCategory = 5;

    /// <summary>The card for the square at <c>(x, y)</c>, built from the current map — or <see langword="null"/>
    /// when there is nothing to show (the viewer cannot see it). <paramref name="raceNames"/> maps a race's
    /// <c>RACE_TYPE</c> to its name key; <paramref name="landmarkNames"/> maps a landmark type to its name key.</summary>
    public static MapCard? At(WindowContext c, IReadOnlyDictionary<string, string> raceNames,
                              IReadOnlyDictionary<string, string> landmarkNames, int x, int y,
                              Func<int, int, bool> hidden)
    {
        ArgumentNullException.ThrowIfNull(c);
        ArgumentNullException.ThrowIfNull(hidden);
        MapState map = c.Map;
        // A square off the map or hidden from the viewer yields no card before anything else is
        // looked up.
        if (!map.Contains(x, y) || hidden(x, y))
        {
            return null;
        }

        IReadOnlyList<string> toks = map.Plan.TryGetValue((x, y), out IReadOnlyList<string>? t) ? t : [];
        // A stack on the square wins over any site, tomb or rod listed there, whatever the token
        // order.
        MapStack? stack = toks.Select(id => map.Stacks.GetValueOrDefault(id)).OfType<MapStack>().FirstOrDefault();
        if (stack is not null)
        {
            // A stack with no look record is treated as visible.
            StackLook? look = c.Session.Looks.Stacks.FirstOrDefault(s => s.Id.Equals(stack.Id, StringComparison.OrdinalIgnoreCase));
            // An invisible stack shows nothing to anyone but its owner, and the search stops here,
            // so a site under it shows no card either.
            if (look is { Invisible: true } && !Same(stack.Owner, c.Viewer))
            {
                return null;
            }

            return Stack(c, raceNames, stack);
        }

        // Tokens are tried in plan order. A site whose card is null, such as a gone tower, does
        // not end the search, and the next token is tried.
        foreach (string id in toks)
        {
            MapSite? site = map.Sites.FirstOrDefault(s => s.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
            if (site is not null && Site(c, raceNames, site) is MapCard siteCard)
            {
                return siteCard;
            }

            MapTomb? tomb = map.Tombs.FirstOrDefault(t => Same(t.Id, id));
            if (tomb is not null)
            {
                return Card("DLG_TOMB", tomb.Id, ui => ui.SetText("TXT_INFO", TombText(c, raceNames, tomb)));
            }

            if (map.Rods.GetValueOrDefault(id) is MapRod rod)
            {
                return Card("DLG_R_C_ROD", rod.Id, ui => ui.SetText("TXT_INFO", Fill(c.Text("X005TA0658"), ("NAME", Player(c, rod.Owner)))));
            }
        }

        // Landmarks are found through the looks, not the tokens, and are shown only when nothing
        // else on the square produced a card.
        LandmarkLook? mark = c.Session.Looks.Landmarks.FirstOrDefault(l => Covers(map, l.Id, x, y));
        return mark is null
            ? null
            : Card("DLG_R_C_LANDMARK", mark.Id, ui => ui.SetText("TXT_INFO", Fill(c.Text("X005TA0877"),
                  ("NAME", c.Text(landmarkNames.GetValueOrDefault(mark.Type, ""))))));
    }

    /// <summary>The landmarks' type names, read from <c>GLmark.dbf</c>: each <c>LMARK_ID</c> to its
    /// <c>NAME_TXT</c> key.</summary>
    public static IReadOnlyDictionary<string, string> LandmarkNames(string rulesDir) =>
        GameTables.Read(rulesDir, "GLmark.dbf").Rows.ToDictionary(r => r.GetString("LMARK_ID"), r => r.GetString("NAME_TXT"), StringComparer.OrdinalIgnoreCase);

    /// <summary><c>DLG_R_C_STACK</c>: the stack's cells, its owner/race, and how many battles it has won.</summary>
    private static MapCard Stack(WindowContext c, IReadOnlyDictionary<string, string> races, MapStack stack)
    {
        MapState map = c.Map;
        string leaderType = map.Units.TryGetValue(stack.LeaderId, out MapUnit? leader) ? leader.TypeId : "";
        string leaderName = StackUnitName(c, stack, leaderType);
        string race = RaceOf(c, races, stack.Owner);
        if (!Known(c, stack.Owner))
        {
            // A stack you don't know: its leader's name, its owner's race, never its composition.
            return Card("DLG_R_C_STACK_NOSPY", stack.Id, ui =>
            {
                ui.SetText("TXT_INFO", Fill(c.Text("X005TA0409"), ("NAME", leaderName), ("RACE", race)));
                (bool boost, bool lower) = SpellMarks(c, leader);
                // A null image clears the mark.
                ui.SetImage("IMG_BOOST", boost ? "Battle:FIISOSPELLBOOST" : null, UiImageAlign.Fit);
                ui.SetImage("IMG_LOWER", lower ? "Battle:FIISOSPELLLOWER" : null, UiImageAlign.Fit);
            });
        }

        // The places are computed once and shared by the filler and the reshaper, so the drawn
        // borders and the widened layout agree.
        Place?[] places = Places(c, stack.UnitIds, stack.Slots);
        return Card("DLG_R_C_STACK", stack.Id, ui =>
        {
            ui.SetText("TXT_NAME", leaderName);
            ui.SetText("TXT_RACE", race);
            ui.SetText("TXT_BATTLES", Fill(c.Text("X005TA0887"), ("QTY", stack.BattlesWon)));
            ui.SetImage("IMG_LEADER", leaderType.Length > 0 ? c.Faces.Picture(leaderType) : null, UiImageAlign.Center);
            // Stack cell ids count from 1 (IMG_UNIT_1..6), while city groups count from 0.
            Group(c, ui, places, stack, StackImage, StackText, 1);
        }, screen => Widen(screen, places, StackImage, StackText, 1));
    }

    /// <summary>The two spell marks on a stack's badge (<c>FIISOSPELLBOOST</c>/<c>FIISOSPELLLOWER</c>) —
    /// set when the leader carries a modifier of the spell-boost or spell-lower set.</summary>
    public static (bool Boost, bool Lower) SpellMarks(WindowContext c, MapUnit? leader)
    {
        ArgumentNullException.ThrowIfNull(c);
        if (leader is null)
        {
            return (false, false);
        }

        BattleMarkSets marks = BattleMarkSets.Of(c.Session.RequireBook());
        // A leader carrying modifiers from both sets shows both marks.
        return (leader.Modifiers.Any(marks.SpellBoost.Contains), leader.Modifiers.Any(marks.SpellLower.Contains));
    }

    /// <summary>A site's card — a city, ruin, tower, resource building, lair, artifact site, library or
    /// node. <see langword="null"/> for sites with nothing to show.</summary>
    private static MapCard? Site(WindowContext c, IReadOnlyDictionary<string, string> races, MapSite site)
    {
        MapState map = c.Map;
        switch (site.Kind)
        {
            case SiteKind.Capital or SiteKind.Village:
            {
                string race = RaceOf(c, races, site.Owner);
                // A captured player's capital shows only its information line.
                if (site.Kind == SiteKind.Capital && map.Players.TryGetValue(site.Owner, out MapPlayer? vanquished) && vanquished.CapturedBy.Length > 0)
                {
                    return Card("DLG_R_C_MISC", site.Id, ui => ui.SetText("TXT_INFO", Fill(c.Text("X005TA0772"),
                          ("NAME", site.Name), ("RACE", race))));
                }

                if (!Known(c, site.Owner))
                {
                    return Card("DLG_R_C_MISC", site.Id, ui => ui.SetText("TXT_INFO", Fill(c.Text("X005TA0433"),
                          ("NAME", site.Name), ("RACE", race))));
                }

                // An empty StackId means no visiting stack; an id not in the map's stacks also
                // gives none.
                MapStack? guest = site.StackId.Length > 0 ? map.Stacks.GetValueOrDefault(site.StackId) : null;
                Place?[] guests = Places(c, guest?.UnitIds ?? [], guest?.Slots ?? []);
                Place?[] guards = Places(c, site.Guards, site.GuardSlots);
                // The two Widen passes touch disjoint ids, guests' IMG_STACK_* and defenders'
                // IMG_DEFENSE_*, so their order does not matter.
                return Card("DLG_R_C_CITY", site.Id, ui => City(c, ui, site, race, guest, guests, guards),
                    screen => Widen(Widen(screen, guests, GuestImage, GuestText, 0), guards, GuardImage, GuardText, 0));
            }

            case SiteKind.Ruin:
            {
                // A looted ruin, or one the viewer has not visited, shows only its information line.
                if (site.LooterId.Length > 0 || !site.Visitors.Contains(c.Viewer, StringComparer.OrdinalIgnoreCase))
                {
                    // The looted text takes priority over the not-visited text.
                    return Card("DLG_R_C_MISC", site.Id, ui => ui.SetText("TXT_INFO", Fill(c.Text(site.LooterId.Length > 0 ? "X005TA0186" : "X005TA0187"),
                          ("RUINNAME", site.Name))));
                }

                Place?[] guards = Places(c, site.Guards, site.GuardSlots);
                return Card("DLG_R_C_RUIN", site.Id, ui =>
                {
                    ui.SetText("TXT_NAME", site.Name);
                    Group(c, ui, guards, null, StackImage, StackText, 1);
                }, screen => Widen(screen, guards, StackImage, StackText, 1));
            }

            case SiteKind.Bag:
                // A bag that is gone shows no card.
                return site.Gone
                    ? null
                    : Card("DLG_R_C_MISC", site.Id, ui => ui.SetText("TXT_INFO", c.Text("X005TA0171")));

            case SiteKind.Mercenaries or SiteKind.Merchant or SiteKind.Mage or SiteKind.Trainer:
            {
                string type = c.Text(site.Kind switch
                {
                    SiteKind.Mercenaries => "X005TA0873",
                    SiteKind.Mage => "X005TA0874",
                    SiteKind.Merchant => "X005TA0875",
                    _ => "X005TA0876" // trainer
                });
                return Card("DLG_R_C_MISC", site.Id, ui => ui.SetText("TXT_INFO", Fill(c.Text("X005TA0868"),
                       ("NAME", site.Name), ("TYPE", type), ("DESC", site.Description))));
            }

            case SiteKind.Crystal:
            {
                // The building counts as free when it is unowned or its owner's race is not
                // playable.
                bool free = site.Owner.Length == 0 || (c.Session.RequireBook().Economy.Races.TryGetValue(map.Players.GetValueOrDefault(site.Owner)?.RaceId ?? "", out D2.Rules.Map.RaceInfo? ownerRace)
                            && !ownerRace.Playable);
                // INCOME is always filled with an empty string.
                return Card("DLG_R_C_RES", site.Id, ui => ui.SetText("TXT_INFO", Fill(c.Text("X005TA0869"),
                       ("TYPE", c.Text(free ? "X005TA0870" : "X005TA0871")), ("INCOME", ""),
                       ("TXT", c.Text(free ? "X005TA0342" : "X005TA0341")), ("TXT2", free ? c.Text("X005TA0343") : ""))));
            }
        }

        return null;
    }

    /// <summary><c>DLG_R_C_CITY</c>: the name, level, riot state, race and regeneration; the visiting
    /// stack's leader; the reinforcement line; the visiting stack's units, then the defenders.</summary>
    private static void City(WindowContext c, UiScreenState ui, MapSite site, string race, MapStack? guest,
                             Place?[] guests, Place?[] guards)
    {
        MapState map = c.Map;
        GameBook book = c.Session.RequireBook();
        // A riot lasts while RiotTurn is later than the current turn: RiotTurn 12 means a riot at
        // turn 10, none at turn 12.
        bool riot = site.RiotTurn is int t && t > map.Turn;
        string level = site.Kind == SiteKind.Capital
            ? c.Text("X005TA0095")
            : Fill(c.Text("X005TA0663"), ("LEVEL", (site.Size ?? 1).ToString(CultureInfo.InvariantCulture)));
        string owner = map.Players.GetValueOrDefault(site.Owner)?.RaceId ?? "";
        int hp;
        try
        {
            // A capital whose owner race is not in the economy shows 0% regeneration.
            hp = site.Kind == SiteKind.Capital
                ? book.Economy.Races.TryGetValue(owner, out D2.Rules.Map.RaceInfo? own) ? Regeneration.CapitalPercent(own) : 0
                : Regeneration.VillagePercent(book.Economy, owner, site.Size ?? 1, site.RegenBonus ?? 0, riot);
        }
        catch (ArgumentException) // the line shows no regeneration.
        {
            hp = 0;
        }

        ui.SetText("TXT_INFO", Fill(c.Text("X005TA0429"), ("NAME", site.Name), ("RIOT", riot ? c.Text("X005TA0690") : ""),
            ("LEVEL", level), ("RACE", race), ("HP", hp.ToString(CultureInfo.InvariantCulture))));

        // A visiting stack whose leader unit is missing shows an empty leader name.
        string who = guest is not null && map.Units.TryGetValue(guest.LeaderId, out MapUnit? gl) ? StackUnitName(c, guest, gl.TypeId) : "";
        // With no visiting stack, the line shows X005TA0619 instead of a leader.
        ui.SetText("TXT_STACK_NAME", guest is null ? c.Text("X005TA0619") : Fill(c.Text("X005TA0431"), ("LEADER", who)));
        ui.SetText("TXT_REINF", c.Text("X005TA0432"));

        // Only the visiting stack gets its leader's stack name; defenders pass no stack.
        Group(c, ui, guests, guest, GuestImage, GuestText, 0);
        Group(c, ui, guards, null, GuardImage, GuardText, 0);
    }

    /// <summary>The six cell places of a group — each occupant with whether its <i>pair partner</i> also
    /// holds its slot (a unit taking two cells). Out-of-range, duplicate or missing occupants are empty
    /// places.</summary>
    private static Place?[] Places(WindowContext c, IReadOnlyList<string> units, IReadOnlyList<int> slots)
    {
        // Always six places, however many slots or units the group has.
        Place?[] places = new Place?[6];
        HashSet<int> seen = [];
        for (int i = 0; i < places.Length; i++)
        {
            // A cell beyond the slot list counts as empty.
            int seat = i < slots.Count ? slots[i] : -1;
            // Each cell i names an index into units through slots[i]; the seen set lets only the
            // first cell naming an index claim it. If cell i and its pair both name seat 2, the
            // earlier cell gets the Place, marked Big, and the later one stays empty.
            if (seat < 0 || seat >= units.Count || !seen.Add(seat) || !c.Map.Units.TryGetValue(units[seat], out MapUnit? u))
            {
                continue;
            }

            int other = GroupArrange.Pair(i);
            // The other < slots.Count guard keeps a short slot list from reading past its end; a
            // missing partner slot means a one-cell unit.
            places[i] = new Place(u, other < slots.Count && slots[other] == seat);
        }

        return places;
    }

    private readonly record struct Place(MapUnit Unit, bool Big);

    /// <summary>Stretches each two-cell unit's image over both of its cells and centers its text over the
    /// pair; a group without such a unit keeps the screen as it is.</summary>
    private static UiScreen Widen(UiScreen screen, Place?[] places, string image, string text, int first)
    {
        // With no two-cell unit, the same screen instance is returned untouched.
        if (!places.Any(p => p is { Big: true }))
        {
            return screen;
        }

        // ToDictionary throws on duplicate keys, so the screen's element ids must be unique under
        // ordinal comparison.
        Dictionary<string, UiRect> rects = screen.Elements.ToDictionary(e => e.Id, e => e.Rect, StringComparer.Ordinal);
        Dictionary<string, UiRect> moved = new(StringComparer.Ordinal);
        // Maps a 0-based cell index to the screen's numbering.
        string Id(string format, int slot) => string.Format(CultureInfo.InvariantCulture, format, slot + first);
        for (int i = 0; i < places.Length; i++)
        {
            if (places[i] is not { Big: true })
            {
                continue;
            }

            int pair = GroupArrange.Pair(i);
            // An element is moved only when both it and its partner's element exist; otherwise it
            // keeps its place. The partner's own element is never moved.
            if (rects.TryGetValue(Id(image, i), out UiRect picture) && rects.TryGetValue(Id(image, pair), out UiRect partnerPicture))
            {
                moved[Id(image, i)] = Union(picture, partnerPicture);
            }

            if (rects.TryGetValue(Id(text, i), out UiRect label) && rects.TryGetValue(Id(text, pair), out UiRect partnerLabel))
            {
                UiRect span = Union(label, partnerLabel);
                // Only X moves; the label keeps its width and Y. Label X 100 width 40 with partner
                // X 160 width 40 gives a span of X 100 width 100, so the new X is 100 + (100 - 40)
                // / 2 = 130.
                moved[Id(text, i)] = label with { X = span.X + (span.Width - label.Width) / 2 };
            }
        }

        return screen with
        {
            Elements = [.. screen.Elements.Select(e => moved.TryGetValue(e.Id, out UiRect rect) ? e with { Rect = rect } : e)]
        };
    }

    private static UiRect Union(UiRect left, UiRect right) =>
        UiRect.FromCorners(Math.Min(left.X, right.X), Math.Min(left.Y, right.Y),
                           Math.Max(left.X + left.Width, right.X + right.Width), Math.Max(left.Y + left.Height, right.Y + right.Height));

    /// <summary>One group's presentation: empty → the small border, no text; an occupied cell → its framed
    /// portrait and its name with the rank suffix. The cell ids count from <paramref name="first"/>.</summary>
    private static void Group(WindowContext c, UiScreenState ui, Place?[] places, MapStack? stack,
                              string image, string text, int first)
    {
        for (int i = 0; i < places.Length; i++)
        {
            string imageId = string.Format(CultureInfo.InvariantCulture, image, i + first);
            string textId = string.Format(CultureInfo.InvariantCulture, text, i + first);
            if (places[i] is not { } place)
            {
                // An empty slot keeps its border only while its pair cell does not hold a two-cell unit.
                bool above = places[GroupArrange.Pair(i)] is { Big: true };
                ui.SetImage(imageId, above ? null : SmallBorder, UiImageAlign.Center);
                ui.SetText(textId, "");
                continue;
            }

            MapUnit unit = place.Unit;
            ui.SetImage(imageId, Framed(c, unit, place.Big), UiImageAlign.Center);
            // The stack's leader shows the stack's leader name; leader units get the leader suffix line.
            string name = stack is not null && unit.Id.Equals(stack.LeaderId, StringComparison.OrdinalIgnoreCase)
                ? StackUnitName(c, stack, unit.TypeId)
                : UnitName(c, unit.TypeId);
            ui.SetText(textId, Fill(c.Text(LeaderImpl(c, unit.TypeId) ? "X005TA0784" : "X005TA0783"), ("NAME", name)));
        }
    }

    /// <summary>One unit's framed portrait — the large border for a unit taking two cells, else the
    /// small one.</summary>
    public static string Framed(WindowContext c, MapUnit unit, bool big)
    {
        ArgumentNullException.ThrowIfNull(c);
        ArgumentNullException.ThrowIfNull(unit);
        return UiFrameRef.Layered(big ? LargeBorder : SmallBorder, UnitCellsView.Portrait(c, unit, c.Session.HpMax(unit), big));
    }

    /// <summary>A stack's leader name: the stack record's leader name for a leader unit, else the unit's
    /// <c>NAME_TXT</c>. Thieves and units of global categories 1 and 4 always show the unit's own name.</summary>
    private static string StackUnitName(WindowContext c, MapStack stack, string type)
    {
        string name = c.Session.Looks.Stacks.FirstOrDefault(s => s.Id.Equals(stack.Id, StringComparison.OrdinalIgnoreCase))?.LeaderName ?? "";
        GameBook? book = c.Session.Book;
        // The unit's own name is used when the stack records no leader name, the type is not a
        // leader, or no book is loaded.
        if (name.Length == 0 || !LeaderImpl(c, type) || book is null)
        {
            return UnitName(c, type);
        }

        // A type with no global section gets layer -1, which matches neither 1 nor 4.
        int layer = book.TryGlobal(type, out string section, out _) && book.Rules.Units.TryGetValue(section, out UnitType? global) ? global.Category : -1;
        bool thief = book.LeaderCategoryOf(type) == ThiefCategory;
        return thief || layer is 1 or 4
            ? UnitName(c, type)
            : name;
    }

    /// <summary>Whether the unit is a leader unit: the battle book gives it a leader category.</summary>
    private static bool LeaderImpl(WindowContext c, string type) => (c.Session.Book?.LeaderCategoryOf(type) ?? 0) > 0;

    /// <summary>Whether the viewer knows this player: themselves, an unknown player, a non-playable race,
    /// a player the viewer has spied on, or an ally of another race.</summary>
    private static bool Known(WindowContext c, string owner)
    {
        MapState map = c.Map;
        // Unowned things, the viewer's own, and owners not on the player list are always known.
        if (owner.Length == 0 || Same(owner, c.Viewer) || !map.Players.TryGetValue(owner, out MapPlayer? p))
        {
            return true;
        }

        GameBook book = c.Session.RequireBook();
        // An owner whose race is missing or not playable is always known.
        if (!book.Economy.Races.TryGetValue(p.RaceId, out RaceInfo? race) || !race.Playable)
        {
            return true;
        }

        // A viewer who is not on the player list knows no playable player.
        if (!map.Players.TryGetValue(c.Viewer, out MapPlayer? me))
        {
            return false;
        }

        // Alliance counts only between different race types; spying counts whatever the race.
        return me.Spied.Contains(owner, StringComparer.OrdinalIgnoreCase)
               || (book.Economy.Races.TryGetValue(me.RaceId, out RaceInfo? mine) && mine.RaceType != race.RaceType
                   && Diplomacy.AreAllies(map.Relations, mine.RaceType, race.RaceType));
    }

    /// <summary>A tomb's record: the X005TA0097 heading, then one X005TA0098 line per entry, with
    /// X005TA0099 naming the killer when there is one.</summary>
    public static string TombText(WindowContext c, IReadOnlyDictionary<string, string> races, MapTomb tomb)
    {
        ArgumentNullException.ThrowIfNull(c);
        ArgumentNullException.ThrowIfNull(tomb);
        // With no entries the text is empty, not a bare heading.
        if (tomb.Entries.Count == 0)
        {
            return "";
        }

        StringBuilder text = new(c.Text("X005TA0097"));
        foreach (TombEntry entry in tomb.Entries)
        {
            string defeated = entry.Killer.Length == 0 ? "" : Fill(c.Text("X005TA0099"), ("KILLER", KillerName(c, races, entry.Killer)));
            text.Append(Fill(c.Text("X005TA0098"), ("NAME", entry.StackName), ("DEFEATED", defeated)));
        }

        return text.ToString();
    }

    /// <summary>A tomb entry's <i>defeated by</i> name — the player's name for a playable race, else the
    /// race's name; a killer that is no player is named as a unit type.</summary>
    private static string KillerName(WindowContext c, IReadOnlyDictionary<string, string> races, string killer)
    {
        // A killer id that is no player is looked up as a unit type.
        if (!c.Map.Players.TryGetValue(killer, out MapPlayer? player))
        {
            return UnitName(c, killer);
        }

        GameBook? book = c.Session.Book;
        // Without a loaded book, the killer is named by race.
        return book is not null && book.Economy.Races.TryGetValue(player.RaceId, out RaceInfo? race) && race.Playable
            ? player.Name
            : RaceOf(c, races, killer);
    }

    /// <summary>
    /// Empty when the owner is no player or its race has no name key.
    /// </summary>
    private static string RaceOf(WindowContext c, IReadOnlyDictionary<string, string> races, string owner) =>
        c.Map.Players.TryGetValue(owner, out MapPlayer? p) && races.TryGetValue(p.RaceId, out string? race) ? c.Text(race) : "";

    private static string Player(WindowContext c, string owner) => c.Map.Players.TryGetValue(owner, out MapPlayer? p) ? p.Name : "";

    /// <summary>A unit's <c>NAME_TXT</c> through the campaign's art library.</summary>
    private static string UnitName(WindowContext c, string type) => c.Text(c.Session.Art.Unit(type)?.NameTxt ?? "");

    /// <summary>Whether the square plan at <c>(x, y)</c> holds <paramref name="id"/>.</summary>
    private static bool Covers(MapState map, string id, int x, int y) =>
        map.Plan.TryGetValue((x, y), out IReadOnlyList<string>? toks) && toks.Contains(id, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A null second id never matches; comparison ignores case.
    /// </summary>
    private static bool Same(string a, string? b) => b is not null && a.Equals(b, StringComparison.OrdinalIgnoreCase);

    private static string Fill(string template, params (string Name, object? Value)[] values) => UiTemplate.Fill(template, values);

    /// <summary>A card: its screen, the state filler and an optional reshaping of the screen.</summary>
    private static MapCard Card(string screen, string id, Action<UiScreenState> fill, Func<UiScreen, UiScreen>? shape = null) =>
        new(screen, id, new CardLogic(fill, shape));

    /// <summary>The cards' pure-presentation contract: no events. A card may carry its own reshaping.</summary>
    private sealed class CardLogic(Action<UiScreenState> fill, Func<UiScreen, UiScreen>? shape) : IScreenLogic
    {
        /// <summary>
        /// A card without a reshaper keeps its screen as loaded.
        /// </summary>
        public UiScreen Shape(UiScreen screen) => shape?.Invoke(screen) ?? screen;

        public void Open(UiScreenState ui) => fill(ui);

        /// <summary>
        /// Cards take no input, so every event is ignored.
        /// </summary>
        public void Handle(UiEvent e, UiScreenState ui) { }
    }
}
