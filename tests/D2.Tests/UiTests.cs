/*
 * Drives menu and window logic without the engine. Hand-made elements form a screen that its logic
 * shapes, UiScreenState wraps it, and Click feeds it input, while UiNavigator follows a flow graph
 * parsed from inline JSON. The race screen tests check the setup's Race and the navigator stack,
 * and the navigator test checks Goto, phases and quitting. The hire tests run on a SmallGame
 * session and read what HireLogic asks for through TakeRequest.
 */
using D2.Data.Map;
using D2.Data.Menu;
using D2.Data.Play;
using D2.Data.Ui;
using D2.Data.Ui.Windows;

namespace D2.Tests;

/// <summary>Screens driven through UiScreenState and UiNavigator as the menu drives them,
/// and the hire window's rules.</summary>
public class UiTests
{
    /// <summary>A click as the shell makes it: press and release on the element's centre, each
    /// event to the screen's logic, and the flow graph follows what the logic lets through.</summary>
    static void Click(UiScreenState ui, IScreenLogic logic, UiNavigator? nav, string id)
    {
        // Single fails if the id is missing or repeated.
        var r = ui.Screen.Elements.Single(e => e.Id == id).Rect;
        ui.Press(r.X + r.Width / 2, r.Y + r.Height / 2);
        // Each released event reaches the logic before the navigator, so state the logic changes
        // is already in place when Allows is asked.
        foreach (var e in ui.Release(r.X + r.Width / 2, r.Y + r.Height / 2))
        {
            logic.Handle(e, ui);
            // Navigation follows only clicks that the logic allows, and a null nav, as in the hire
            // tests, skips it.
            if (nav is not null && e is UiClicked c && logic.Allows(c.Element, ui)) nav.Activate(c.Element);
        }
    }

    /// <summary>
    /// Every element is 100×30 at x 10, so elements at different y values never overlap under a
    /// click.
    /// </summary>
    static UiElement Element(string id, UiKind kind, int y = 0, string? text = null) =>
        new() { Id = id, Kind = kind, Rect = new UiRect(10, y, 100, 30), TextId = text };

    [Fact]
    public void TheRaceScreenStepsToTheNextRaceAndItsButtonOpensTheLordScreen()
    {
        var flow = UiFlows.FromJson("""
            { "Screens": [ { "Id": "DLG_CHOOSE_RACE", "Edges": [
                { "Element": "BTN_NEXT", "Action": "Open", "Target": "DLG_CHOOSE_LORD", "Seen": 3 },
                { "Element": "BTN_BACK", "Action": "Close" } ] } ] }
            """);
        var screen = new UiScreen
        {
            Id = "DLG_CHOOSE_RACE",
            Elements =
            [
                Element("IMG_WATER", UiKind.Image), Element("IMG_FIREFLY", UiKind.Image),
                Element("TXT_RACE_DESC", UiKind.Text),
                Element("BTN_RIGHT", UiKind.Button, 100, "X100TA0129"), Element("BTN_NEXT", UiKind.Button, 200),
            ],
        };
        var setup = SmallGame.Setup();
        // The text map gives the race description key a %RACE% template, and For's result is
        // nullable, hence the !.
        var logic = MenuLogic.For("DLG_CHOOSE_RACE", new MenuContext(SmallGame.Catalog(),
            new Dictionary<string, string> { ["X005TA0484"] = "race %RACE%" }, setup, "user"))!;
        // The navigator starts at DLG_SINGLE_PLAYER with the race screen pushed on top, giving the
        // two entries the last assertion extends.
        var nav = new UiNavigator(flow, "DLG_SINGLE_PLAYER");
        nav.Push("DLG_CHOOSE_RACE");
        var ui = new UiScreenState(logic.Shape(screen));
        logic.Open(ui);
        Assert.Equal(0, setup.Race);

        // BTN_RIGHT has no flow edge, so only the logic reacts: Race moves from 0 to 1 and the top
        // of the stack stays.
        Click(ui, logic, nav, "BTN_RIGHT");
        Assert.Equal(1, setup.Race);
        Assert.Equal("DLG_CHOOSE_RACE", nav.Top);

        // BTN_NEXT has an Open edge, which pushes DLG_CHOOSE_LORD onto the stack.
        Click(ui, logic, nav, "BTN_NEXT");
        Assert.Equal(["DLG_SINGLE_PLAYER", "DLG_CHOOSE_RACE", "DLG_CHOOSE_LORD"], nav.Stack);
    }

    [Fact]
    public void TheRaceScreenOfAOneRaceScenarioOffersThatRaceAlone()
    {
        var setup = SmallGame.Setup();
        // Limiting the scenario to race 1 makes Open select it even though Setup starts at 0.
        setup.Scenario = setup.Scenario with { Races = [1] };
        var logic = MenuLogic.For("DLG_CHOOSE_RACE", new MenuContext(SmallGame.Catalog(), new Dictionary<string, string>(), setup, "user"))!;
        var ui = new UiScreenState(logic.Shape(new UiScreen
        {
            Id = "DLG_CHOOSE_RACE",
            Elements = [Element("IMG_WATER", UiKind.Image), Element("IMG_FIREFLY", UiKind.Image),
                Element("TXT_RACE_DESC", UiKind.Text), Element("BTN_RIGHT", UiKind.Button, 100, "X100TA0129")],
        }));
        logic.Open(ui);

        Assert.Equal(1, setup.Race);
        Assert.True(ui.IsHidden("BTN_RIGHT"));
    }

    [Fact]
    public void ANavigatorGotoReplacesTheTopAndCloseOfTheRootQuits()
    {
        var flow = UiFlows.FromJson("""
            { "Screens": [
                { "Id": "DLG_MAIN_MENU", "Edges": [ { "Element": "BTN_QUIT", "Action": "Close" },
                    { "Element": "BTN_OPTIONS", "Action": "Goto", "Target": "DLG_OPTIONS", "Phase": "Game" } ] },
                { "Id": "DLG_OPTIONS", "Edges": [ { "Element": "BTN_BACK", "Action": "Goto", "Target": "DLG_MAIN_MENU" } ] } ] }
            """);
        var nav = new UiNavigator(flow, "DLG_MAIN_MENU");

        // An element with no edge returns null and changes nothing.
        Assert.Null(nav.Activate("BTN_NONE"));
        Assert.Equal(UiFlowAction.Goto, nav.Activate("BTN_OPTIONS")!.Action);
        Assert.Equal(["DLG_OPTIONS"], nav.Stack);
        // The Goto edge carries Phase Game, which the navigator takes on.
        Assert.Equal(UiPhase.Game, nav.Phase);
        // With DLG_OPTIONS as the only entry, Pop refuses instead of emptying the stack.
        Assert.False(nav.Pop());
        nav.Activate("BTN_BACK");
        // Goto returns to the main menu, then Close at the root sets Quit, after which any further
        // activation returns null.
        nav.Activate("BTN_QUIT");
        Assert.True(nav.Quit);
        Assert.Null(nav.Activate("BTN_QUIT"));
    }

    /// <summary>
    /// Builds the hire window for the human's capital. The same BTN_HIRE_LEADER button hires for
    /// both kinds.
    /// </summary>
    static (HireLogic Logic, UiScreenState Ui) Hire(GameSession session, HireKind kind)
    {
        var screen = new UiScreen
        {
            Id = HireLogic.Screen,
            Elements =
            [
                Element("TXT_LEGENDE", UiKind.Text), Element("TXT_GOLD", UiKind.Text),
                Element("LBOX_LEADER", UiKind.List) with { Rect = new UiRect(10, 100, 285, 255), List = new UiList { CellHeight = 85 } },
                Element("BTN_HIRE_LEADER", UiKind.Button, 400),
            ],
        };
        // X005TA0510 maps to the refusal text that the leader test expects.
        var context = new WindowContext(session, SmallGame.Human,
            new Dictionary<string, string> { ["X005TA0510"] = "no gold" }, new UnitFaces(new Dictionary<string, string>()));
        var logic = new HireLogic(context, SmallGame.HumanCapital, kind);
        var ui = new UiScreenState(((IScreenLogic)logic).Shape(screen));
        logic.Open(ui);
        return (logic, ui);
    }

    [Fact]
    public void AConfirmedUnitHireIsPaidAndJoinsTheCapitalGuard()
    {
        var session = SmallGame.Begin();
        var (logic, ui) = Hire(session, HireKind.Unit);
        // The human race offers only its SOLDIER_1 type.
        Assert.Equal([SmallGame.Soldier], logic.Types);
        var gold = session.Map.Players[SmallGame.Human].Bank.Gold;

        // The hire first asks for confirmation, and answering Yes pays and closes the window.
        Click(ui, logic, null, "BTN_HIRE_LEADER");
        var ask = Assert.IsType<UiAsk>(logic.TakeRequest());
        ask.Yes();

        Assert.IsType<UiClose>(logic.TakeRequest());
        // The soldier's cost is g50, so the bank drops by exactly 50, and the new unit becomes the
        // capital's only guard.
        Assert.Equal(gold - 50, session.Map.Players[SmallGame.Human].Bank.Gold);
        var guard = Assert.Single(session.Map.Sites.First(s => s.Id == SmallGame.HumanCapital).Guards);
        Assert.Equal(SmallGame.Soldier, session.Map.Units[guard].TypeId);
    }

    [Fact]
    public void ALeaderHireWithoutGoldIsRefusedBeforeTheNameIsAsked()
    {
        var rich = SmallGame.Begin();
        var (logic, ui) = Hire(rich, HireKind.Leader);
        Click(ui, logic, null, "BTN_HIRE_LEADER");
        // With gold the first request is the name box, so the gold check has already passed when
        // the name is asked.
        Assert.Equal("DLG_GETINFO_BOX", Assert.IsType<UiOpen>(logic.TakeRequest()).Screen);

        // A second session is built from a snapshot in which only the human's bank is set to Zero,
        // keeping the other players and the book.
        var state = rich.Snapshot();
        var map = state.Looks.Map;
        var players = map.Players.ToDictionary(p => p.Key, p => p.Key == SmallGame.Human
            ? p.Value with { Bank = D2.Rules.Map.Bank.Zero } : p.Value, StringComparer.OrdinalIgnoreCase);
        var poor = new GameSession(state with { Looks = state.Looks with { Map = map with { Players = players } } },
            MapArtData.Empty, rich.Book);
        (logic, ui) = Hire(poor, HireKind.Leader);
        Click(ui, logic, null, "BTN_HIRE_LEADER");

        // Without gold the refusal comes as a UiTell with the mapped text and nothing after it,
        // while LastRefusal holds its own fixed message.
        Assert.Equal("no gold", Assert.IsType<UiTell>(logic.TakeRequest()).Text);
        Assert.Null(logic.TakeRequest());
        Assert.Equal("не хватает казны", logic.LastRefusal);
    }
}
