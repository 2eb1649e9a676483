/*
 * Tests of the map screen's later jobs, driven the way the screen drives them. Magic builds one
 * extended rules folder and book for the whole process, and BeginMagic starts each new game from
 * it. Edit, Player and Stack reshape the looks of a running game into a fresh GameSession. Screen
 * builds a fake window layout. Show opens a window logic on it, Click routes a press and release
 * through it, and Requests drains what the logic asks the shell to do. Each test then checks the
 * session's map, banks and messages, so the helpers must be called in the shell's order: Shape,
 * Open, then events, then TakeRequest.
 */
using D2.Data.Battle;
using D2.Data.Map;
using D2.Data.Menu;
using D2.Data.Play;
using D2.Data.Ui;
using D2.Data.Ui.Windows;
using D2.Rules.Battle;
using D2.Rules.Map;
using D2.Rules.Units;

namespace D2.Tests;

/// <summary>The map's later jobs: spells, items, research, rods, diplomacy, offers, thieves, AI battles,
/// leader upgrades, quest log, events and the end of a scenario — through the window logic classes and
/// GameSession calls in the order the map screen makes them.</summary>
public class GameJobTests
{
    /// <summary>
    /// Type ids written as rows into the extra tables below and looked up again by the tests; each
    /// must match between the table row and the asserts.
    /// </summary>
    const string Fireball = "G000SS0001", Scroll = "G000IG0001", Tower = "G000BB0001", RodPlanter = "G000UU0005",
        Thief = "G000UU0006", Toughness = "G000UM0001";

    /// <summary>The small game's rules with more in them: an attack spell the human lord can research, a
    /// scroll of it, a magic building, a leader who reads scrolls, a rod planter, a thief, a leader's skill
    /// and the diplomacy's numbers.</summary>
    static readonly Lazy<(string Dir, GameBook Book)> Magic = new(() =>
    {
        // The Lazy runs this body once, on the first BeginMagic or Magic.Value, so every test
        // shares one folder and one loaded GameBook.
        var dir = Directory.CreateTempSubdirectory("d2-magic-").FullName;
        // The small game's rules are copied into the new folder, so the table and JSON edits below
        // change only the copy and leave SmallGame.RulesDir as other tests expect it.
        foreach (var file in Directory.GetFiles(SmallGame.RulesDir)) File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
        // Twenty-one columns, matched one for one by the row below. CASTING_C w10 and DAMAGE_QTY
        // 30 give the cast test its numbers: the target's 50 hit points fall to 20, and a Runic
        // balance of 25 falls to 15.
        const string spellColumns = "SPELL_ID CATEGORY LEVEL CASTING_C BUY_C AREA MODIF_ID UNIT_ID RESTORE_M DAMAGE_SRC "
            + "DAMAGE_QTY HEAL_QTY GROUND_CAT WARD1 WARD2 WARD3 WARD4 AI_CAT NAME_TXT DESC_TXT MODIF_TXT";
        SmallGame.Table(dir, "Gspells", spellColumns,
            [Fireball, 0, 1, "w10", "w50", 1, "", "", 0, 0, 30, 0, 0, "", "", "", "", 0, "", "", ""]);
        // Puts the spell on the human lord's research list at w40; the research test reads the
        // real price from ResearchCheck rather than assuming this figure.
        SmallGame.Table(dir, "GspellR", "LORD_ID SPELL_ID RESEARCH", [SmallGame.HumanLord, Fireball, "w40"]);
        // Names item category 8; the GItem row below uses the same 8, which makes Scroll a scroll
        // that casts Fireball.
        SmallGame.Table(dir, "LmagItm", "ID TEXT", [8, "L_SCROLL"]);
        SmallGame.Table(dir, "GItem", "ITEM_ID ITEM_CAT VALUE MOD_EQUIP MOD_POTION HP_POTION SPELL_ID CASTING ATTACK_ID UNIT_ID NAME_TXT DESC_TXT",
            [Scroll, 8, "g100", "", "", 0, Fireball, "", "", "", "", ""]);
        // The wand-scroll ability on the human leader's type is what lets WandScrollLogic.CanOpen
        // accept the human's leader stack; the rod ability is what DropRodLogic checks on the
        // planter.
        SmallGame.Table(dir, "GLabi", "UNIT_ID L_ABILITY", [SmallGame.HumanLeader, GameSession.WandScrollAbility],
            [RodPlanter, Rods.LeaderAbilityRod]);
        // A human rod planter and a thief: the human leader's row as leaders of their categories.
        var units = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "Gunits.json")))!;
        // DeepClone is needed because a JsonNode can have only one parent; adding row 0 itself to
        // the array a second time would throw.
        var planter = units["Rows"]![0]!.DeepClone();
        // Column 0 is the unit type id, which is how GameBook and the Stack helper find the new
        // type.
        planter[0] = RodPlanter;
        // Column 3 takes the category value written here; every other column keeps row 0's values,
        // hit points included.
        planter[3] = 4;
        units["Rows"]!.AsArray().Add(planter);
        // The same cloning gives the thief its own row, with the category taken from
        // Thieves.LeaderCategory so that ThiefWindows.IsThief recognises it.
        var thief = units["Rows"]![0]!.DeepClone();
        thief[0] = Thief;
        thief[3] = Thieves.LeaderCategory;
        units["Rows"]!.AsArray().Add(thief);
        // Written back before GameBook.Load at the end, which reads the file from this folder.
        File.WriteAllText(Path.Combine(dir, "Gunits.json"), units.ToJsonString());
        // Diplomacy: a point of relation for each 100 gold given; above 50 is peace, 10 and below war.
        var vars = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "GVars.json")))!;
        // Field names give each variable's column in the single row. A name missing from Fields
        // would give IndexOf -1, and the indexer would then throw.
        var names = vars["Fields"]!.AsArray().Select(f => (string)f!["Name"]!).ToList();
        // With D_GOLD at 100, the diplomacy test's three steps of 100 gold each raise the relation
        // from 90 to 93.
        foreach (var (name, value) in new[] { ("D_GOLD", 100), ("D_NEUTRAL", 50), ("D_WAR", 10), ("D_MK_ALLY", 95) })
            vars["Rows"]![0]![names.IndexOf(name)] = value;
        // Saved for GameBook.Load, like the units file above.
        File.WriteAllText(Path.Combine(dir, "GVars.json"), vars.ToJsonString());
        // Every thief action succeeds.
        SmallGame.Table(dir, "Gaction", "CATEGORY CHANCE NAME_TXT DESC_TXT",
            [.. Enum.GetValues<ThiefAction>().Select(a => new object?[] { (int)a, 100, "", "" })]);
        // A skill the human lord's leaders learn: a fifth more hit points.
        SmallGame.Table(dir, "Gmodif", "MODIF_ID", [Toughness]);
        // PERCENT 20 is the fifth more hit points: the upgrade test expects 180, which is 150
        // raised by 20 percent.
        SmallGame.Table(dir, "GmodifL", "BELONGS_TO TYPE PERCENT NUMBER ABILITY IMMUNITY IMMUNECAT MOVE",
            [Toughness, 6, 20, 0, 0, 0, 0, 0]);
        // MIN_LEVEL 1 makes the skill available to the human lord's leaders from their first
        // level, so the upgrade window offers exactly Toughness.
        SmallGame.Table(dir, "GleaUpg", "BELONGS_TO MODIF_ID MIN_LEVEL PRIORITY NAME_TXT DESC_TXT",
            [SmallGame.HumanLord, Toughness, 1, 1, "", ""]);
        // Tower's category is ResearchSpellLogic.MagicCategory, so a player whose Buildings
        // include it passes HasMagic.
        SmallGame.Table(dir, "Gbuild", "BUILD_ID REQUIRED COST LEVEL CATEGORY BRANCH NAME_TXT DESC_TXT",
            [Tower, "", "g100", 1, ResearchSpellLogic.MagicCategory, 0, "", ""]);
        // The folder is returned with the book because the windows load their texts from it
        // through LoadTexts and the Load methods.
        return (dir, GameBook.Load(dir));
    });

    /// <summary>
    /// The fixed Random(1) keeps the start of every game the same from run to run; each call builds
    /// a new session over the one shared book.
    /// </summary>
    static GameSession BeginMagic() => NewGame.Begin(SmallGame.Scenario(), SmallGame.Setup(), SmallGame.Catalog(),
        Magic.Value.Book, MapArtData.Empty, new Random(1), 7);

    /// <summary>A copy of the game with its looks edited, as a loaded save would bring it.</summary>
    static GameSession Edit(GameSession s, Func<MapLooks, MapLooks> edit)
    {
        // The edit works on a snapshot, and the test carries on with the session returned here.
        var state = s.Snapshot();
        // s.Book is passed on, so a game begun from the magic rules keeps them after an edit.
        return new GameSession(state with { Looks = edit(state.Looks) }, MapArtData.Empty, s.Book);
    }

    /// <summary>
    /// Rebuilds the players dictionary with a case-insensitive comparer and replaces only the
    /// player with the given id; an id absent from the map leaves every player as they were.
    /// </summary>
    static MapLooks Player(MapLooks looks, string id, Func<MapPlayer, MapPlayer> edit) => looks with
    {
        Map = looks.Map with
        {
            Players = looks.Map.Players.ToDictionary(p => p.Key, p => p.Key == id ? edit(p.Value) : p.Value,
                StringComparer.OrdinalIgnoreCase),
        },
    };

    /// <summary>A one-unit stack standing in the open.</summary>
    static MapLooks Stack(MapLooks looks, string stackId, string owner, string type, int hp, int x, int y)
    {
        // Adds one stack and its single unit to the map and to the drawn stack list together, so
        // both views of the map agree.
        var map = looks.Map;
        // The unit id reuses the stack id's numeric tail: "S143KC0009"[6..] is "0009", which gives
        // "S143UN0009".
        var unitId = "S143UN" + stackId[6..];
        // Borrows the subrace of the owner's first stack; First throws if the owner has no stack
        // yet.
        var subrace = map.Stacks.Values.First(s => s.Owner == owner).Subrace;
        // Copying into a new dictionary leaves the original map's units untouched.
        var units = new Dictionary<string, MapUnit>(map.Units, StringComparer.OrdinalIgnoreCase)
            { [unitId] = new MapUnit { Id = unitId, TypeId = type, Hp = hp } };
        // Slot 0 holds the leader and -1 marks the five empty slots. Move 20 is the full allowance
        // that the thief test sees shrink.
        var stacks = new Dictionary<string, MapStack>(map.Stacks, StringComparer.OrdinalIgnoreCase)
        {
            [stackId] = new MapStack { Id = stackId, Owner = owner, Subrace = subrace, LeaderId = unitId, X = x, Y = y, Inside = "", Move = 20,
                UnitIds = [unitId], Slots = [0, -1, -1, -1, -1, -1], Equipment = [.. Enumerable.Repeat("", 7)] },
        };
        // The cell's plan entry is replaced by this stack alone, so anything listed there before
        // drops out of the plan.
        var plan = new Dictionary<(int, int), IReadOnlyList<string>>(map.Plan) { [(x, y)] = [stackId] };
        // The StackLook appended here mirrors the new MapStack, so drawn stacks match map stacks.
        return looks with
        {
            Map = map with { Units = units, Stacks = stacks, Plan = plan },
            Stacks = [.. looks.Stacks, new StackLook(stackId, x, y, owner, subrace, type, true, true, 0, "", false)],
        };
    }

    /// <summary>
    /// The human is the viewer, and both text dictionaries are empty, so the windows get no text
    /// lookups from them.
    /// </summary>
    static WindowContext Context(GameSession s) =>
        new(s, SmallGame.Human, new Dictionary<string, string>(), new UnitFaces(new Dictionary<string, string>()));

    /// <summary>A screen with the named elements, their kind told by the id's prefix, one under another;
    /// a radio group gets five toggles.</summary>
    static UiScreen Screen(string id, params string[] ids)
    {
        // Elements are stacked one under another at 40-pixel steps, counted over everything
        // already added, radio toggles included.
        var elements = new List<UiElement>();
        foreach (var e in ids)
        {
            // For example, the third plain element gets Y = 80; after a radio group and its five
            // toggles the next element lands six steps lower.
            var rect = new UiRect(10, 40 * elements.Count, 100, 30);
            // The kind comes from the text before the first underscore. "LBOX_SPELL_LIST" becomes
            // a list, and any unknown prefix such as TXT becomes text.
            elements.Add(e.Split('_')[0] switch
            {
                "BTN" => new UiElement { Id = e, Kind = UiKind.Button, Rect = rect },
                "IMG" => new UiElement { Id = e, Kind = UiKind.Image, Rect = rect },
                "LBOX" => new UiElement { Id = e, Kind = UiKind.List, Rect = rect with { Height = 255 },
                    List = new UiList { CellHeight = 85 } },
                "TLBOX" => new UiElement { Id = e, Kind = UiKind.TextList, Rect = rect with { Height = 255 },
                    List = new UiList { CellHeight = 20 } },
                "EDIT" => new UiElement { Id = e, Kind = UiKind.Edit, Rect = rect },
                "SPIN" => new UiElement { Id = e, Kind = UiKind.Spin, Rect = rect },
                "TOG" => new UiElement { Id = e, Kind = UiKind.Toggle, Rect = rect },
                "RAD" => new UiElement { Id = e, Kind = UiKind.RadioGroup, Rect = rect,
                    Members = [.. Enumerable.Range(1, 5).Select(i => $"{e}_{i}")] },
                _ => new UiElement { Id = e, Kind = UiKind.Text, Rect = rect },
            });
            // A radio group's five toggles follow it on the same row, at X 160 to 320, named after
            // the group with suffixes _1 to _5 to match its Members.
            if (e.StartsWith("RAD_"))
                elements.AddRange(Enumerable.Range(1, 5).Select(i => new UiElement
                    { Id = $"{e}_{i}", Kind = UiKind.Toggle, Rect = new UiRect(120 + 40 * i, rect.Y, 30, 30) }));
        }
        // Element order matters, because Click and the logics look elements up by id in this list.
        return new UiScreen { Id = id, Elements = elements };
    }

    /// <summary>
    /// Shape must come before the state is built and Open after, so that the logic fills an already
    /// shaped screen; tests then read the returned state.
    /// </summary>
    static UiScreenState Show(IScreenLogic logic, UiScreen screen)
    {
        var ui = new UiScreenState(logic.Shape(screen));
        logic.Open(ui);
        return ui;
    }

    /// <summary>A click as the shell makes it: press and release on the element's centre, each event to
    /// the screen's logic.</summary>
    static void Click(UiScreenState ui, IScreenLogic logic, string id)
    {
        // Single throws when the id is absent, so a misspelt element id fails loudly instead of
        // clicking nothing.
        var r = ui.Screen.Elements.Single(e => e.Id == id).Rect;
        // Integer halves give the centre: a rect at (10, 0) sized 100×30 is pressed at (60, 15).
        ui.Press(r.X + r.Width / 2, r.Y + r.Height / 2);
        // Only the release produces events, and each one goes to the logic in order, the way the
        // shell hands them over.
        foreach (var e in ui.Release(r.X + r.Width / 2, r.Y + r.Height / 2)) logic.Handle(e, ui);
    }

    /// <summary>
    /// Takes every pending request in order until TakeRequest returns null, so a second call right
    /// away returns an empty list.
    /// </summary>
    static List<UiRequest> Requests(IWindowLogic logic)
    {
        var list = new List<UiRequest>();
        for (UiRequest? r; (r = logic.TakeRequest()) is not null;) list.Add(r);
        return list;
    }

    /// <summary>
    /// Element ids shared by the spell book windows; each test adds its window's own action button.
    /// </summary>
    static readonly string[] Book =
    [
        "RAD_SPELL_LEVEL", "LBOX_SPELL_LIST", "TXT_AVAILABLE", "TXT_NO_SPELL", "IMG_SPELL", "TXT_SPELL_INFO_2",
        "TXT_SPELL_STATS", "TXT_COST", "TXT_ORANGE", "TXT_BLANC", "TXT_JAUNE", "TXT_ROUGE", "TXT_BLUE", "TXT_LABEL1",
        "BTN_TRADE_SPELL", "BTN_CLOSE",
    ];

    // ---------------------------------------------------------------- cast a spell on the map

    [Fact]
    public void ASpellFromTheBookIsAimedAtAnEnemyStackPaidAndRefusedASecondTimeThatDay()
    {
        // The human knows Fireball and gets 25 more Runic, and a computer soldier with 50 hit
        // points stands at (4,4).
        var s = Edit(BeginMagic(), l => Stack(Player(l, SmallGame.Human, p => p with
            { KnownSpells = [Fireball], Bank = p.Bank + Bank.Parse("w25") }), "S143KC0009", SmallGame.Computer,
            SmallGame.ComputerSoldier, 50, 4, 4));
        // AnyKnown must be true first, since a book with no known spell would have nothing to
        // cast.
        var view = Context(s);
        Assert.True(CastSpellLogic.AnyKnown(view));
        var book = new CastSpellLogic(view, SpellBookLogic.LoadTexts(Magic.Value.Dir));
        var ui = Show(book, Screen(CastSpellLogic.Screen, [.. Book, "BTN_CAST_SPELL"]));
        Assert.Equal([Fireball], book.Shown);

        // The cast button closes the book and then asks for a cast, in that order.
        Click(ui, book, "BTN_CAST_SPELL");
        var requests = Requests(book);
        Assert.IsType<UiClose>(requests[0]);
        var cast = Assert.IsType<UiCast>(requests[1]);
        // The map screen puts the spell panel in place of its own and aims.
        var panel = new StratSpellLogic(view, cast.SpellId, SpellBookLogic.LoadTexts(Magic.Value.Dir));
        Show(panel, Screen(StratSpellLogic.Screen, "IMG_SPELL_ICON", "TXT_SPELL_INFO", "TXT_ORANGE", "TXT_BLANC",
            "TXT_JAUNE", "TXT_ROUGE", "TXT_BLUE"));

        // An empty cell is no target; the enemy stack is.
        Assert.Equal("нет цели", s.SpellRefusal(SmallGame.Human, cast.SpellId, 4, 2, true));
        // The refusal check runs first, and CastSpell runs only when it returns null, so a null
        // result here means both passed.
        Assert.Null(s.SpellRefusal(SmallGame.Human, cast.SpellId, 4, 4, true) ?? s.CastSpell(SmallGame.Human, cast.SpellId, 4, 4, true));
        // 50 hit points less the row's 30 damage.
        Assert.Equal(20, s.Map.Units["S143UN0009"].Hp);
        // 25 less the row's casting cost of w10.
        Assert.Equal(15, s.Map.Players[SmallGame.Human].Bank.Runic);

        // A lord who is no mage casts each spell once a day: the book says so and the session refuses.
        Click(ui, book, "BTN_CAST_SPELL");
        // A second cast on the same day makes the book tell a refusal text, with no close and no
        // cast request.
        Assert.Equal("X005TA0445", Assert.IsType<UiTell>(Assert.Single(Requests(book))).Text);
        Assert.Equal("уже брошено сегодня", s.SpellRefusal(SmallGame.Human, Fireball, 4, 4, true));
    }

    // ---------------------------------------------------------------- wands, scrolls and orbs

    [Fact]
    public void AScrollOfTheLeaderIsReadAtAnEnemyStackAndGoesFromTheBag()
    {
        // The item id is bound to the Scroll type through ItemTypes below.
        const string leaderStack = "S143KC0001", scroll = "S143IM0001";
        var s = Edit(BeginMagic(), l => Stack(l, "S143KC0009", SmallGame.Computer, SmallGame.ComputerSoldier, 50, 4, 4));
        // ItemTypes is replaced with a one-entry dictionary, and only the leader stack's Items
        // change.
        s = Edit(s, l => l with
        {
            Map = l.Map with
            {
                ItemTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { [scroll] = Scroll },
                Stacks = l.Map.Stacks.ToDictionary(p => p.Key, p => p.Key == leaderStack ? p.Value with { Items = [scroll] } : p.Value,
                    StringComparer.OrdinalIgnoreCase),
            },
        });
        // The view's viewer is the human, so the computer's stack is refused even though it
        // exists.
        var view = Context(s);
        // Only a leader who reads scrolls opens them: the computer's stack is not the viewer's.
        Assert.False(WandScrollLogic.CanOpen(view, "S143KC0009"));
        Assert.True(WandScrollLogic.CanOpen(view, leaderStack));
        var logic = new WandScrollLogic(view, leaderStack, SpellBookLogic.LoadTexts(Magic.Value.Dir), StackTexts.Load(Magic.Value.Dir));
        var ui = Show(logic, Screen(WandScrollLogic.Screen, [.. Book, "BTN_CAST_SPELL"]));
        Assert.Equal(scroll, Assert.Single(logic.Entries).Item);

        // Like the book, the scroll window closes first and then asks to cast, carrying the stack
        // and item ids as well.
        Click(ui, logic, "BTN_CAST_SPELL");
        var requests = Requests(logic);
        Assert.IsType<UiClose>(requests[0]);
        var cast = Assert.IsType<UiCast>(requests[1]);
        Assert.Equal((Fireball, leaderStack, scroll), (cast.SpellId, cast.StackId, cast.ItemId));
        // The map screen's aim: the refusal first, then the cast.
        Assert.Equal("нет цели", s.ItemCastRefusal(leaderStack, scroll, 4, 2));
        // The same refusal-then-act pattern as the spell cast: CastItem runs only if
        // ItemCastRefusal returns null.
        Assert.Null(s.ItemCastRefusal(leaderStack, scroll, 4, 4) ?? s.CastItem(leaderStack, scroll, 4, 4));

        Assert.Equal(20, s.Map.Units["S143UN0009"].Hp);
        // Reading the scroll used it up, so the cast is refused once it is gone.
        Assert.Empty(s.Map.Stacks[leaderStack].Items);
        Assert.Equal("предмета нет в отряде", s.ItemCastRefusal(leaderStack, scroll, 4, 4));
    }

    // ---------------------------------------------------------------- research spells

    [Fact]
    public void AResearchNeedsAMagicBuildingAndOnceConfirmedTeachesTheSpellForItsPrice()
    {
        // The player has Runic but no magic building yet.
        var bare = Edit(BeginMagic(), l => Player(l, SmallGame.Human, p => p with { Bank = p.Bank + Bank.Parse("w100") }));
        var texts = SpellBookLogic.LoadTexts(Magic.Value.Dir);
        var screen = Screen(ResearchSpellLogic.Screen, [.. Book, "BTN_RESEARCH_SPELL"]);
        Assert.False(ResearchSpellLogic.HasMagic(Context(bare)));
        var logic = new ResearchSpellLogic(Context(bare), texts);
        var ui = Show(logic, screen);
        Click(ui, logic, "BTN_RESEARCH_SPELL");
        // Without a magic building the research button only tells a refusal text.
        Assert.Equal("X005TA0074", Assert.IsType<UiTell>(Assert.Single(Requests(logic))).Text);

        // Buildings is replaced with the tower alone, which is enough for HasMagic.
        var s = Edit(bare, l => Player(l, SmallGame.Human, p => p with { Buildings = [Tower] }));
        var view = Context(s);
        Assert.True(ResearchSpellLogic.HasMagic(view));
        logic = new ResearchSpellLogic(view, texts);
        ui = Show(logic, screen);
        // The lord's research list offers the spell before it is known.
        Assert.Equal([Fireball], logic.Shown);
        // The price is read before the research so the balance can be checked against it
        // afterwards.
        var price = s.ResearchCheck(SmallGame.Human, Fireball).Price;
        Click(ui, logic, "BTN_RESEARCH_SPELL");
        // The research happens only once the UiAsk is answered Yes.
        Assert.IsType<UiAsk>(Assert.Single(Requests(logic))).Yes();

        Assert.Null(logic.LastRefusal);
        Assert.Contains(Fireball, s.Map.Players[SmallGame.Human].KnownSpells, StringComparer.OrdinalIgnoreCase);
        // The balance check assumes the human starts with no Runic, so it ends at the added 100
        // less the price.
        Assert.Equal(100 - price.Runic, s.Map.Players[SmallGame.Human].Bank.Runic);
        Assert.True(price.Runic > 0);
        // A known spell is marked and no longer researched.
        Assert.Equal("уже известно", s.ResearchCheck(SmallGame.Human, Fireball).Refused);
        Assert.True(CastSpellLogic.AnyKnown(view));
    }

    // ---------------------------------------------------------------- rods

    [Fact]
    public void ARodPlanterPlantsARodBesideHimAndBreaksAnEnemyRod()
    {
        // The planter stands at (4,2) with 150 hit points.
        var s = Edit(BeginMagic(), l => Stack(l, "S143KC0008", SmallGame.Human, RodPlanter, 150, 4, 2));
        var view = Context(s);
        var stack = s.Map.Stacks["S143KC0008"];
        // A leader of another kind plants none.
        Assert.Equal(DropRodLogic.NeedLeader, DropRodLogic.StartRefusal(view, "S143KC0001"));
        Assert.Null(DropRodLogic.StartRefusal(view, stack.Id));

        // A cell by the fort is refused, the one beside him is taken at once after the question.
        Assert.Equal(DropRodLogic.CursorInvalid, DropRodLogic.Cursor(view, stack.Id, 3, 2));
        Assert.Equal(DropRodLogic.CursorValid, DropRodLogic.Cursor(view, stack.Id, 5, 2));
        Assert.False(DropRodLogic.NeedsWalk(s.Map.Stacks[stack.Id], 5, 2));
        // Gold is read first so the rod's cost can be measured: planting takes 100 gold and all
        // remaining moves.
        var gold = s.Map.Players[SmallGame.Human].Bank.Gold;
        // ActInPlace comes before PlaceRod, as NeedsWalk said no walk was needed.
        s.ActInPlace(stack.Id, false);
        Assert.Null(s.PlaceRod(stack.Id, 5, 2));
        var rod = Assert.Single(s.Map.Rods.Values);
        Assert.Equal((SmallGame.Human, 5, 2), (rod.Owner, rod.X, rod.Y));
        Assert.Equal(gold - 100, s.Map.Players[SmallGame.Human].Bank.Gold);
        Assert.Equal(0, s.Map.Stacks[stack.Id].Move);
        // No second rod within two cells of the first.
        Assert.Equal(DropRodLogic.RodNear, DropRodLogic.ClickMessage(view, stack.Id, 6, 3));

        // An enemy rod on the cell beside him is one he may break.
        s = Edit(s, l => l with { Map = l.Map with
        {
            Rods = new Dictionary<string, MapRod>(l.Map.Rods, StringComparer.OrdinalIgnoreCase)
                { ["S143RD0009"] = new("S143RD0009", SmallGame.Computer, 4, 3) },
            Plan = new Dictionary<(int, int), IReadOnlyList<string>>(l.Map.Plan) { [(4, 3)] = ["S143RD0009"] },
        } });
        // The enemy rod at (4,3) is directly below the planter.
        Assert.Equal("S143RD0009", s.BreakableRodAt(stack.Id, 4, 3)?.Id);
        Assert.Null(s.BreakRod(stack.Id, "S143RD0009"));
        Assert.Equal([rod.Id], s.Map.Rods.Keys);
        // GetValueOrDefault with ?? [] covers the cell's plan entry being removed entirely rather
        // than emptied.
        Assert.DoesNotContain("S143RD0009", s.Map.Plan.GetValueOrDefault((4, 3)) ?? []);
    }

    // ---------------------------------------------------------------- diplomacy

    [Fact]
    public void TheDiplomacyPanelRefusesAllianceAtWarAndAtPeaceGivesGoldMakesAndBreaksAnAlliance()
    {
        // One DiplomacyModel is shared by the field and the panel, so a pick on the field is what
        // the panel acts on.
        var s = BeginMagic();
        var model = new DiplomacyModel(Context(s), new Dictionary<string, string>());
        var field = new DiplomacyFieldLogic(model);
        var fieldUi = Show(field, Screen("DLG_ISO_DIPLO", "IMG_RACE1", "IMG_RACE2", "IMG_RACE3", "IMG_RACE4", "TXT_RACE1",
            "TXT_RACE2", "TXT_RACE3", "TXT_RACE4", "TXT_PLAYER_CUR", "TXT_PLAYER_SEL", "IMG_METER1", "IMG_TENDENCY1_L",
            "IMG_TENDENCY1_R", "IMG_TENDENCYA1"));
        var panel = new DiplomacyPanelLogic(model);
        var panelScreen = Screen(DiplomacyPanelLogic.Screen, "IMG_LORD_FACE", "TXT_LABEL1", "TXT_LABEL2", "BTN_TRADE_ITEM",
            "BTN_TRADE_SPELL", "BTN_GIVE_RESS", "BTN_EXCHANGE_FOG", "BTN_PROPOSE_ALLIANCE", "BTN_BREAK_ALLIANCE", "BTN_BACK");
        var ui = Show(panel, panelScreen);
        // The map screen redraws the panel when the model changes.
        model.Changed += () => panel.Refresh(ui);
        // The computer is picked by a release over its face.
        var face = fieldUi.Screen.Elements.Single(e => e.Id == "IMG_RACE2").Rect;
        // A release one pixel inside the computer's face picks it, without any press.
        field.Release(face.X + 1, face.Y + 1, fieldUi);
        Assert.Equal(SmallGame.Computer, model.SelectedPlayer.Id);
        // At the game's start the two are at war, and proposing an alliance is then refused with a
        // text.
        Assert.True(model.AtWar(model.Players[0], model.SelectedPlayer));
        Click(ui, panel, "BTN_PROPOSE_ALLIANCE");
        Assert.Equal("X005TA0597", Assert.IsType<UiTell>(Assert.Single(Requests(panel))).Text);

        // At peace: three steps of gold are given, and raise the relation three points.
        s = Edit(s, l => l with { Map = l.Map with { Relations = [new Relation(0, 1, 90u << 1)] } });
        // Selected = 1 picks the computer directly, with no field needed. The relation was set to
        // 90, not allied, because bit 0 is left clear.
        model = new DiplomacyModel(Context(s), new Dictionary<string, string>()) { Selected = 1 };
        panel = new DiplomacyPanelLogic(model);
        ui = Show(panel, panelScreen);
        model.Changed += () => panel.Refresh(ui);
        var gold = (s.Map.Players[SmallGame.Human].Bank.Gold, s.Map.Players[SmallGame.Computer].Bank.Gold);
        Click(ui, panel, "BTN_GIVE_RESS");
        var give = Assert.IsType<GiveResourceLogic>(Assert.IsType<UiOpen>(Assert.Single(Requests(panel))).Logic);
        var giveUi = Show(give, Screen(GiveResourceLogic.Screen, "TXT_ACTION", "TXT_INFO", "IMG_FACE1", "IMG_FACE2", "TXT_GOLD",
            "BTN_UP", "BTN_DOWN", "BTN_OK", "BTN_CANCEL"));
        // Three clicks of BTN_UP make 300 gold; at 100 gold a point that is +3, so 90 becomes 93.
        for (var i = 0; i < 3; i++) Click(giveUi, give, "BTN_UP");
        Click(giveUi, give, "BTN_OK");
        Assert.IsType<UiClose>(Assert.Single(Requests(give)));
        Assert.Equal((gold.Item1 - 300, gold.Item2 + 300),
            (s.Map.Players[SmallGame.Human].Bank.Gold, s.Map.Players[SmallGame.Computer].Bank.Gold));
        Assert.Equal(93, model.Current(model.Players[0], model.SelectedPlayer));

        Click(ui, panel, "BTN_PROPOSE_ALLIANCE");
        // The proposal asks for confirmation, and after Yes the panel tells the acceptance text.
        Assert.IsType<UiAsk>(Assert.Single(Requests(panel))).Yes();
        Assert.Equal("X005TA0290", Assert.IsType<UiTell>(Assert.Single(Requests(panel))).Text);
        Assert.True(model.Allies(model.Players[0], model.SelectedPlayer));
        Assert.True(ui.IsEnabled("BTN_BREAK_ALLIANCE"));
        Click(ui, panel, "BTN_BREAK_ALLIANCE");
        Assert.IsType<UiAsk>(Assert.Single(Requests(panel))).Yes();
        Assert.Equal("союз разорван", panel.LastResult);
        Assert.False(model.Allies(model.Players[0], model.SelectedPlayer));
    }

    // ---------------------------------------------------------------- answer AI offers

    [Fact]
    public void OffersOfTheComputerOpenOneBoxEachAndTheAnswersMakeTheAllianceAndShareTheMap()
    {
        // The computer's capital holds the scroll that is traded at the end of this test.
        const string scroll = "S143IM0001";
        var s = Edit(BeginMagic(), l => l with { Map = l.Map with { Relations = [new Relation(0, 1, 90u << 1)],
            ItemTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { [scroll] = Scroll },
            Sites = [.. l.Map.Sites.Select(x => x.Id == SmallGame.ComputerCapital ? x with { Items = [scroll] } : x)] } });
        s.ProposeAllianceBy(SmallGame.Computer, SmallGame.Human);
        s.ProposeExchangeMapBy(SmallGame.Computer, SmallGame.Human);
        var view = Context(s);
        var fog = s.Map.Fog[s.Map.Players[SmallGame.Human].FogId];
        // Before the map exchange, cell (9,9) is set in the human's fog.
        Assert.True(fog[9, 9]);

        // As the map screen shows them: each offer to the viewer in a box of its own.
        var boxes = s.State.Offers.Where(o => (o.IsAlliance || o.Exchange) && o.To == SmallGame.Human)
            .Select(o => new AllianceOfferLogic(view, o, new Dictionary<string, string>())).ToList();
        // One box for each offer, in the order they were proposed: the alliance first, then the
        // map exchange.
        Assert.Equal(["X005TA0289", "X160TA0008"], boxes.Select(b => b.Question));
        var screen = Screen(AllianceOfferLogic.Screen, "TXT_MESSAGE", "IMG_FACE", "BTN_OK", "BTN_OK2", "BTN_CANCEL");
        foreach (var box in boxes)
        {
            Click(Show(box, screen), box, "BTN_OK");
            Assert.Null(box.LastRefusal);
            Assert.IsType<UiClose>(Assert.Single(Requests(box)));
        }

        // Answering removes each offer from the session.
        Assert.Empty(s.State.Offers);
        Assert.True(new DiplomacyModel(view, new Dictionary<string, string>()).Allies(s.Map.Players[SmallGame.Human],
            s.Map.Players[SmallGame.Computer]));
        // What the computer had seen is the human's too.
        Assert.False(s.Map.Fog[s.Map.Players[SmallGame.Human].FogId][9, 9]);
        // An offer answered once is gone: a second answer is refused and told.
        var again = boxes[0];
        // Answering an offer that no longer exists fails; the told refusal is the second request.
        Click(Show(again, screen), again, "BTN_CANCEL");
        Assert.NotNull(again.LastRefusal);
        Assert.IsType<UiTell>(Requests(again)[1]);

        // An item of the computer's capital offered for trade and taken leaves it for the human's capital.
        s.ProposeTradeBy(SmallGame.Computer, SmallGame.Human, AiGiftKind.Item, scroll, 50, SmallGame.ComputerCapital);
        Assert.Null(s.AnswerTradeOffer(SmallGame.Computer, SmallGame.Human, true));
        Assert.Contains(scroll, s.Map.Sites.First(x => x.Id == SmallGame.HumanCapital).Items);
        Assert.DoesNotContain(scroll, s.Map.Sites.First(x => x.Id == SmallGame.ComputerCapital).Items);
    }

    // ---------------------------------------------------------------- thief actions

    [Fact]
    public void AThiefBesideAnEnemyStackGetsItsActionsAndASpyingEndsInTheResultWindow()
    {
        // The thief at (4,3) stands next to the enemy soldier at (4,4).
        var s = Edit(BeginMagic(), l => Stack(Stack(l, "S143KC0007", SmallGame.Human, Thief, 150, 4, 3),
            "S143KC0009", SmallGame.Computer, SmallGame.ComputerSoldier, 50, 4, 4));
        var view = Context(s);
        var texts = ThiefTexts.Load(Magic.Value.Dir);
        Assert.False(ThiefWindows.IsThief(view, "S143KC0001"));
        Assert.True(ThiefWindows.IsThief(view, "S143KC0007"));

        var open = ThiefWindows.For(view, "S143KC0007", "S143KC0009", texts);
        var logic = Assert.IsType<ThiefActionsLogic>(open?.Logic);
        Assert.Equal(ThiefActionsLogic.Screen, open!.Screen);
        var ui = Show(logic, Screen(ThiefActionsLogic.Screen, "TLBOX_ACTIONS", "TXT_DESC", "IMG_ACTION", "BTN_OK", "BTN_CANCEL"));
        Assert.Contains(ThiefAction.Spy, logic.Available);
        // The row of spying is picked in the list.
        logic.Handle(new UiListSelected("TLBOX_ACTIONS", logic.Shown.ToList().IndexOf(ThiefAction.Spy)), ui);
        Click(ui, logic, "BTN_OK");

        // Report is set by the OK click; a refused action would show in Refused.
        var report = logic.Report!;
        Assert.Equal((ThiefAction.Spy, null), (report.Action, report.Refused));
        var requests = Requests(logic);
        Assert.IsType<UiClose>(requests[0]);
        Assert.Equal(ThiefResultLogic.Screen, Assert.IsType<UiOpen>(requests[1]).Screen);
        // The spying costs the thief moves; a second order from the same window is not sent.
        Assert.True(s.Map.Stacks["S143KC0007"].Move < 20);
        // A second OK neither replaces the report nor queues any request.
        Click(ui, logic, "BTN_OK");
        Assert.Same(report, logic.Report);
        Assert.Empty(Requests(logic));
    }

    // ---------------------------------------------------------------- AI battles

    /// <summary>The map view's watcher of a computer turn: a battle the human defends is played on the
    /// battle screen's own session, automatic, to its end.</summary>
    sealed class BattleWatcher(GameSession game) : ITurnObserver
    {
        /// <summary>
        /// Record every battle played and every outcome reported, for the asserts.
        /// </summary>
        public List<BattleSession> Played { get; } = [];
        public List<BattleOutcome> Ended { get; } = [];
        public void PlayerTurn(string playerId) { }
        public void StackMoving(StackMove move) { }
        public void BattleEnded(BattleOutcome outcome) => Ended.Add(outcome);

        /// <summary>
        /// Plays the battle on the game's own Rng, so the map's random stream carries on through
        /// the fight. The log it returns is what FinishBattle takes.
        /// </summary>
        public IReadOnlyList<TurnRecord>? Battle(BattleState state)
        {
            var rules = game.Book!.Rules;
            var session = new BattleSession(state, new BattleSim(state, game.Rng, rules.Constants),
                rules.Constants, false) { HoldTurnStart = true };
            // Auto set before PlayOut lets both sides act on their own; int.MaxValue lets the
            // fight run until it ends.
            session.Auto = true;
            session.PlayOut(int.MaxValue);
            Played.Add(session);
            return session.Log;
        }
    }

    /// <summary>
    /// The computer leader with 150 hit points fights the human soldier with 5.
    /// </summary>
    [Fact]
    public void AComputerAttackOnAHumanStackIsPlayedOutAndItsEndReachesTheMap()
    {
        // A lone wounded soldier of the human stands by a computer leader out in the field.
        var s = Edit(SmallGame.Begin(), l => Stack(Stack(l, "S143KC0009", SmallGame.Human, SmallGame.Soldier, 5, 5, 5),
            "S143KC0008", SmallGame.Computer, SmallGame.ComputerLeader, 150, 6, 6));
        var watcher = new BattleWatcher(s);
        s.Observer = watcher;

        // The computer's fight as its turn starts it: the battle goes to the watcher, whose log ends it.
        var state = s.StartBattle("S143KC0008", "S143KC0009");
        // The session stays in battle between StartBattle and FinishBattle.
        Assert.True(s.InBattle);
        s.FinishBattle(watcher.Battle(state)!);

        // The test calls Battle itself; the session only reports the end to the observer.
        var battle = Assert.Single(watcher.Played);
        Assert.True(battle.Finished);
        Assert.Equal("S143KC0008", battle.Winner);
        Assert.False(s.InBattle);
        Assert.False(s.Map.Stacks.ContainsKey("S143KC0009"));
        Assert.True(s.Map.Stacks.ContainsKey("S143KC0008"));
        var outcome = Assert.Single(watcher.Ended);
        Assert.Equal((SmallGame.Computer, SmallGame.Human), (outcome.AttackerOwner, outcome.DefenderOwner));
        Assert.True(outcome.AttackerWon);
    }

    // ---------------------------------------------------------------- leader upgrade

    [Fact]
    public void ALeaderWithAPendingUpgradeIsQueuedAndTheChosenSkillRaisesHisHitPoints()
    {
        const string stack = "S143KC0001";
        // UpgradeCount 1 marks one pending upgrade on the human's leader stack.
        var s = Edit(BeginMagic(), l => l with { Map = l.Map with
        {
            Stacks = l.Map.Stacks.ToDictionary(p => p.Key, p => p.Key == stack ? p.Value with { UpgradeCount = 1 } : p.Value,
                StringComparer.OrdinalIgnoreCase),
        } });
        var view = Context(s);
        var leader = s.Map.Stacks[stack].LeaderId;
        // The queue is per owner: only the human's stack is listed.
        Assert.Equal([stack], UpgradeLeaderQueue.For(s, SmallGame.Human));
        Assert.Empty(UpgradeLeaderQueue.For(s, SmallGame.Computer));

        var open = UpgradeLeaderQueue.Window(view, stack, SkillTexts.Load(Magic.Value.Dir))!;
        var logic = Assert.IsType<UpgradeLeaderLogic>(open.Logic);
        var ui = Show(logic, Screen(UpgradeLeaderLogic.Screen, "TLBOX_BONUS_LIST", "IMG_LEADER", "TXT_INSTRUCT", "TXT_INFO", "BTN_OK"));
        Assert.Equal([Toughness], logic.Offer.Select(u => u.ModifId));
        // OK takes the offered skill, here the only one, and the queue empties afterwards.
        Click(ui, logic, "BTN_OK");

        Assert.Equal(Toughness, logic.Chosen);
        Assert.IsType<UiClose>(Assert.Single(Requests(logic)));
        Assert.Contains(Toughness, s.Map.Units[leader].Modifiers, StringComparer.OrdinalIgnoreCase);
        // 150 raised by the skill's 20 percent.
        Assert.Equal(180, s.Map.Units[leader].Hp);
        Assert.Equal(0, s.Map.Stacks[stack].UpgradeCount);
        Assert.Empty(UpgradeLeaderQueue.For(s, SmallGame.Human));
        // A skill is learned once: it is offered no more.
        Assert.NotEqual(SkillRefusal.None, s.ChooseSkill(stack, Toughness));
    }

    // ---------------------------------------------------------------- events, quest log, end

    /// <summary>The small game with two events: a stack of the human on the tower's cell (4,2) shows a
    /// popup and sets the objective, once; on the field's cell (5,5) the human wins.</summary>
    static GameSession BeginWithEvents()
    {
        // The same six flags are set for both events.
        bool[] all = [true, true, true, true, true, true];
        // Each zone is a single cell: (4,2) for the popup event and (5,5) for the win.
        var events = new ScenarioEventSet(
        [
            new ScenarioEvent("S143EV0001", true, true, 100, 0, all, [new ZoneCondition("S143LO0001")],
                [new PopupEffect("The tower is near"), new ChangeObjectiveEffect("Reach the field")]),
            new ScenarioEvent("S143EV0002", true, true, 100, 1, all, [new ZoneCondition("S143LO0002")],
                [new WinEffect(true, SmallGame.Human)]),
        ], new Dictionary<string, EventZone>(StringComparer.OrdinalIgnoreCase)
        {
            ["S143LO0001"] = new("S143LO0001", 4, 2, 0), ["S143LO0002"] = new("S143LO0002", 5, 5, 0),
        }, new Dictionary<int, int>());
        // Events are set on the scenario before the game begins, so they are part of the session
        // from the start.
        return NewGame.Begin(SmallGame.Scenario() with { Events = events }, SmallGame.Setup(), SmallGame.Catalog(),
            SmallGame.Book(), MapArtData.Empty, new Random(1), 7);
    }

    /// <summary>A walk as the map view makes it: the path, its plan and the move.</summary>
    static void Walk(GameSession s, string stackId, int x, int y)
    {
        // The path is planned first; the stack moves only to the last cell it reaches today, so a
        // long path stops short. The events fired on the way are passed to MoveStack.
        var path = s.PathTo(s.Map.Stacks[stackId], x, y);
        var leg = PlayerMove.Plan(s, stackId, path);
        var to = leg.Today[^1];
        s.MoveStack(stackId, to.X, to.Y, 0, path.Spend, leg.Fired, leg.Today);
        // LeftFort follows each move, as the map view does.
        s.LeftFort(stackId);
    }

    /// <summary>
    /// The event popup's layout, shared by the event tests.
    /// </summary>
    static readonly UiScreen Popup = Screen("DLG_EVENT_POPUP", "TXT_RIGHTSIDE", "IMG_LEFTSIDE", "IMG_RIGHTSIDE", "BTN_RIGHTSIDE");

    [Fact]
    public void AStackOnAnEventsCellFiresItOnceWithAPopupAndANewObjective()
    {
        var s = BeginWithEvents();
        // (3,3) is in no zone, so no message is sent.
        Walk(s, "S143KC0001", 3, 3);
        Assert.Empty(s.TakeMessages(SmallGame.Human));

        Walk(s, "S143KC0001", 4, 2);
        var message = Assert.Single(s.TakeMessages(SmallGame.Human));
        Assert.Equal("S143EV0001", message.EventId);
        var ui = Show(new EventPopupLogic(message), Popup);
        Assert.Equal("The tower is near", ui.TextOf("TXT_RIGHTSIDE"));
        // The popup shows the first effect, and the second effect has already changed the
        // objective.
        Assert.Equal("Reach the field", s.State.EventProgress.Objective);
        // Taken once; an event that occurs once does not fire again.
        Assert.Empty(s.TakeMessages(SmallGame.Human));
        Walk(s, "S143KC0001", 3, 2);
        // Stepping off and back onto (4,2) does not fire the event again.
        Walk(s, "S143KC0001", 4, 2);
        Assert.Empty(s.TakeMessages(SmallGame.Human));
        Assert.False(s.Over);
    }

    [Fact]
    public void ALandShareEventCountsOnlyThePlainGround()
    {
        // The human's land on the forest of columns 0–5 and on half the plain, columns 6–8 of 6–11.
        bool[] all = [true, true, true, true, true, true];
        // Each event fires when the human's share of the land reaches its percent.
        ScenarioEvent Share(string id, int percent) =>
            new(id, true, true, 100, 0, all, [new TransformLandCondition(percent)], [new PopupEffect(id)]);
        var scenario = SmallGame.Scenario();
        var tiles = scenario.Looks.Map.Tiles;
        for (var x = 0; x < SmallGame.Size; x++)
            for (var y = 0; y < SmallGame.Size; y++)
                tiles[x, y] = new Tile((byte)(x < 6 ? 1 | (int)Ground.Forest << 3 : x < 9 ? 1 : 0));
        var events = new ScenarioEventSet([Share("S143EV0001", 40), Share("S143EV0002", 60)],
            new Dictionary<string, EventZone>(StringComparer.OrdinalIgnoreCase), new Dictionary<int, int>());

        var s = NewGame.Begin(scenario with { Events = events }, SmallGame.Setup(), SmallGame.Catalog(),
            SmallGame.Book(), MapArtData.Empty, new Random(1), 7);

        // Three of the six plain columns is 50 percent, which reaches 40 but not 60. The check
        // already runs when the game begins.
        Assert.Equal(["S143EV0001"], s.TakeMessages(SmallGame.Human).Select(m => m.EventId));
    }

    [Fact]
    public void TheQuestLogListsTheHumansPopupsAndShowsTheNewestText()
    {
        var s = BeginWithEvents();
        var screen = Screen(QuestLogLogic.Screen, "LBOX_LOGS", "TXT_TEXT", "IMG_LEFTSIDE", "IMG_RIGHTSIDE", "BTN_CLOSE");
        var log = new QuestLogLogic(Context(s));
        var ui = Show(log, screen);
        // Before any event fires, the log lists a single text id and nothing is selected.
        Assert.Equal(["X005TA0916"], ui.Items("LBOX_LOGS"));
        Assert.Equal(-1, log.Selected);

        Walk(s, "S143KC0001", 4, 2);
        log = new QuestLogLogic(Context(s));
        ui = Show(log, screen);
        var entry = Assert.Single(log.Entries);
        // Effect 0 is the popup, fired on turn 1, and the newest entry is selected with its text
        // shown.
        Assert.Equal(("S143EV0001", 0, 1), (entry.EventId, entry.EffectNum, entry.Turn));
        Assert.Equal(0, log.Selected);
        Assert.Equal("The tower is near", ui.TextOf("TXT_TEXT"));
        // The computer's log is its own.
        Assert.Empty(new QuestLogLogic(Context(s) with { Viewer = SmallGame.Computer }).Entries);
        Click(ui, log, "BTN_CLOSE");
        Assert.IsType<UiClose>(Assert.Single(Requests(log)));
    }

    [Fact]
    public void AWinningEventEndsTheGameWithTheWinLineForTheHumanAndTheOtherLineForTheComputer()
    {
        var s = BeginWithEvents();
        // (5,5) is the winning event's zone.
        Walk(s, "S143KC0001", 5, 5);

        Assert.True(s.Over);
        Assert.True(s.Won(SmallGame.Human));
        Assert.False(s.Won(SmallGame.Computer));
        // Passing id => id returns text ids unchanged, so the message compares directly with the
        // constants.
        Assert.Equal(GameEnd.WinText, GameEnd.Message(s.State.Info, SmallGame.Human, s.Map, SmallGame.Catalog(), id => id));
        Assert.Equal(GameEnd.OtherWonText, GameEnd.Message(s.State.Info, SmallGame.Computer, s.Map, SmallGame.Catalog(), id => id));
        // The epilogue of a scenario without an ending shows no text and plays nothing.
        var end = new EndScenarioLogic(s.Won(SmallGame.Human) == true, SmallGame.Setup().Scenario, id => id);
        var ui = Show(end, Screen("DLG_END_WIN_LOSE_", "TXT_TEXT_SCROLL", "IMG_END_LOSE", "BTN_REPLAY", "BTN_SCROLL_UP",
            "BTN_SCROLL_DOWN", "BTN_CLOSE"));
        Assert.Equal("", ui.TextOf("TXT_TEXT_SCROLL"));
        Assert.False(ui.IsEnabled("BTN_REPLAY"));
        // A won game lets no computer play on.
        var report = s.EndTurn();
        Assert.DoesNotContain("ход " + SmallGame.Computer, report.Events);
    }
}
