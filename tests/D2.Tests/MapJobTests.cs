/*
 * Drives the strategic map's windows headlessly: each test begins a session on the small game,
 * builds a window logic for one screen and plays presses, releases and answers through the nested
 * Window class. Assertions are then made on the session's map state and gold. Begin is called at
 * the start of each test and places two human field stacks, four sites and a village onto the
 * small game's map. Rules builds the extended rule tables once for every test in the class.
 * Changed rebuilds a session from a changed map when a test needs wounds, buildings or an empty
 * bank.
 */
using D2.Data.Map;
using D2.Data.Menu;
using D2.Data.Play;
using D2.Data.Ui;
using D2.Data.Ui.Windows;
using D2.Rules.Map;

namespace D2.Tests;

/// <summary>The strategic map: the windows the map screen opens, driven through the same
/// 002 logic classes and session calls, on the small game with a village, four sites, two items, a spell
/// and a temple added, and on the stand-in game's screens.</summary>
public class MapJobTests(StandInGame game) : IClassFixture<StandInGame>
{
    /// <summary>
    /// Type ids added to the rules by Rules: two item types, a spell and two buildings.
    /// </summary>
    const string Gem = "G000IG0001", Potion = "G000IG0002", Spell = "G000SS0001", Temple = "G000BB0001", Tower = "G000BB0002";
    /// <summary>
    /// Map item ids, mapped to the Gem and Potion types in Begin's ItemTypes.
    /// </summary>
    const string GemItem = "S143IM0001", PotionItem = "S143IM0002";
    const string Village = "S143FT0003";
    /// <summary>
    /// Begin puts these sites on row 6 at x 5, 6, 7 and 8.
    /// </summary>
    const string Merchant = "S143SI0001", Mage = "S143SI0002", Trainer = "S143SI0003", Camp = "S143SI0004";
    /// <summary>
    /// Begin adds Field at (5,4) with a leader and a soldier and Friend at (6,4) with a leader
    /// alone. Stack comes from the small game's own map and is given the gem.
    /// </summary>
    const string Field = "S143KC0003", Friend = "S143KC0004", Stack = "S143KC0001";

    /// <summary>The small game's rules plus two items, a spell, a temple and a tower, the lord's building list
    /// (the temple alone) and the human race's village sizes.</summary>
    static readonly Lazy<string> Rules = new(() =>
    {
        // Lazy runs this only once, so every test shares one temporary rules folder: the small
        // game's rule files plus the tables below.
        var dir = Directory.CreateTempSubdirectory("d2-maprules-").FullName;
        foreach (var file in Directory.GetFiles(SmallGame.RulesDir)) File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
        // The gem has category 10 and value g200; the potion has category 5 and heals 100 hit
        // points, which the manage test sees as 20 to 120.
        SmallGame.Table(dir, "GItem", "ITEM_ID ITEM_CAT NAME_TXT DESC_TXT VALUE MOD_EQUIP MOD_POTION HP_POTION SPELL_ID CASTING ATTACK_ID UNIT_ID",
            [Gem, 10, "", "", "g200", "", "", 0, "", "", "", ""], [Potion, 5, "", "", "g50", "", "", 100, "", "", "", ""]);
        SmallGame.Table(dir, "LmagItm", "ID TEXT", [5, "L_POTION_HEAL"], [10, "L_VALUABLE"]);
        SmallGame.Table(dir, "Gspells", "SPELL_ID CATEGORY LEVEL CASTING_C BUY_C AREA MODIF_ID UNIT_ID RESTORE_M DAMAGE_SRC "
            + "DAMAGE_QTY HEAL_QTY GROUND_CAT WARD1 WARD2 WARD3 WARD4 AI_CAT NAME_TXT DESC_TXT MODIF_TXT",
            [Spell, 2, 1, "g10", "g100", 1, "", "", 0, 0, 0, 20, 0, "", "", "", "", 0, "", "", ""]);
        // Only the temple uses Healing.TempleCategory. Both buildings have level 1 and no
        // requirement, and the temple costs g200, the 200 the build test pays.
        SmallGame.Table(dir, "Gbuild", "BUILD_ID CATEGORY BRANCH LEVEL REQUIRED COST NAME_TXT DESC_TXT",
            [Temple, Healing.TempleCategory, 0, 1, "", "g200", "", ""], [Tower, 2, 0, 1, "", "g100", "", ""]);
        // The lord's list holds only the temple, which keeps the tower's icon hidden in the build
        // test.
        SmallGame.Table(dir, "GbuiList", "LORD_ID BUILD_ID", [SmallGame.HumanLord, Temple]);
        // One row for each village size from 1 to 5, with the growth value g100 to g500. The
        // village in Begin starts at size 1, and growing it costs 100.
        SmallGame.Table(dir, "GcityInf", "RACE_ID SIZE SCOUT REGEN_F PROTECTION GROWTH RES_M",
            [.. Enumerable.Range(1, 5).Select(size => new object?[] { SmallGame.HumanRace, size, 2, 10, "", $"g{size}00", 0 })]);
        return dir;
    });

    IReadOnlyList<UiScreen> Screens => DlgImport.Load(Path.Combine(game.GameDir, "Interf", "Interf.dlg"));

    /// <summary>
    /// Throws unless exactly one loaded screen has this id.
    /// </summary>
    UiScreen ScreenOf(string id) => Screens.Single(s => s.Id == id);

    [Fact]
    public void RightClickCardsShowOwnStacksHideStrangersAndTheMiniMapAndPaletteDrawTheLand()
    {
        var s = Begin();
        var c = Context(s);
        var none = new Dictionary<string, string>();
        // No extra text dictionaries, and a hidden-cell test that hides nothing. (5,4) is where
        // Begin put Field, a stack of the player, so its full stack card comes back.
        var own = MapCards.At(c, none, none, 5, 4, (_, _) => false)!;
        Assert.Equal(("DLG_R_C_STACK", Field), (own.Screen, own.ObjectId));
        UiElement Element(string id, UiKind kind) => new() { Id = id, Kind = kind, Rect = new UiRect(0, 0, 10, 10) };
        // A hand-made card screen with text fields, a leader image and six image/text pairs is
        // enough for the logic to fill the unit cells.
        var card = new Window(own.Logic, new UiScreen
        {
            Id = own.Screen,
            Elements = [.. "TXT_NAME TXT_RACE TXT_BATTLES".Split(' ').Select(id => Element(id, UiKind.Text)), Element("IMG_LEADER", UiKind.Image),
                .. Enumerable.Range(1, 6).SelectMany(i => new[] { Element("IMG_UNIT_" + i, UiKind.Image), Element("TXT_UNIT_" + i, UiKind.Text) })],
        });
        // The leader and the soldier fill the first two cells; the empty ones keep the small border.
        Assert.NotEqual(MapCards.SmallBorder, card.Ui.Frame("IMG_UNIT_1"));
        Assert.NotEqual(MapCards.SmallBorder, card.Ui.Frame("IMG_UNIT_2"));
        Assert.Equal(MapCards.SmallBorder, card.Ui.Frame("IMG_UNIT_3"));
        // The stack at (9,9) gets the card without a spy view.
        Assert.Equal("DLG_R_C_STACK_NOSPY", MapCards.At(c, none, none, 9, 9, (_, _) => false)!.Screen);
        Assert.Equal("DLG_R_C_CITY", MapCards.At(c, none, none, 1, 1, (_, _) => false)!.Screen);
        // (5,6) is the merchant Begin placed, which gets the generic card.
        Assert.Equal("DLG_R_C_MISC", MapCards.At(c, none, none, 5, 6, (_, _) => false)!.Screen);
        // When every cell counts as hidden, no card opens, even on the player's own stack.
        Assert.Null(MapCards.At(c, none, none, 5, 4, (_, _) => true));
        // No object stands at (4,9), so no card opens.
        Assert.Null(MapCards.At(c, none, none, 4, 9, (_, _) => false));

        // The minimap asks the art of the field stacks' race icon; hidden cells get the fog pattern.
        var asked = new HashSet<string>();
        // The art callback records each name asked and returns null. Every cell with x above 9
        // counts as hidden.
        new D2.Data.Gfx.MiniMap(s.Looks, name => { asked.Add(name); return null; }, (x, _) => x > 9).Render();
        Assert.Contains("STCKHU", asked);
        Assert.Contains("ISOFO", asked);

        var palette = new MapPalette();
        // The land share is a function, so it is worked out from the map and economy when the
        // logic needs it, not at construction.
        var logic = new MapPaletteLogic(palette, () => LandShare.Of(s.Map, s.Book!.Economy), c.Text);
        var changed = 0;
        logic.Changed += () => changed++;
        var pal = new Window(logic, ScreenOf(palette.Screen));
        pal.Click("BTN_RES_PAL");
        // One click switches the palette to its land screen and raises Changed exactly once.
        Assert.Equal((1, MapPalette.LandScreen), (changed, palette.Screen));
        var land = new Window(logic, ScreenOf(palette.Screen));
        // Two races have land and get their logo frames; the third slot has no frame and an empty
        // text.
        Assert.Equal(["Icons:LOGOHU", "Icons:LOGOUD", null], new[] { 1, 2, 3 }.Select(i => land.Ui.Frame("IMG_RACE_" + i)));
        Assert.Equal("", land.Ui.TextOf("TXT_RACE_3"));
    }

    [Fact]
    public void TheCapitalHealsItsWoundedVisitorAndLetsItLeave()
    {
        var begun = Begin();
        var leader = LeaderOf(begun, Stack);
        // The leader is wounded to 50 of 150, and the human player is given the temple, since
        // healing is checked against the player's buildings.
        var s = Changed(begun, m => Wounded(m, leader, 50) with
        {
            Players = m.Players.ToDictionary(p => p.Key, p => p.Key == SmallGame.Human ? p.Value with { Buildings = [Temple] } : p.Value,
                StringComparer.OrdinalIgnoreCase),
        });
        var panel = new Window(new CapitalPanelLogic(Context(s), SmallGame.HumanCapital), ScreenOf(CapitalPanelLogic.Screen));
        // The capital panel finds Stack as the stack visiting the capital.
        Assert.Equal(Stack, ((CapitalPanelLogic)panel.Logic).VisitorId);
        var w = new Window(new CityStackLogic(Context(s), SmallGame.HumanCapital, Screens), ScreenOf(CityStackLogic.Screen));
        var gold = Gold(s);

        // Toggle the heal tool, then drop the leader's own cell onto itself to apply it; the
        // confirmation must be answered before anything is paid.
        w.Click("TOG_HEAL");
        var cell = w.At("IMG_LCELL" + s.GroupCells(Stack)!.PositionOf(leader));
        w.Drag(cell, cell);
        w.Yes();
        // One gold a hit point: the 100 missing of 150.
        Assert.Equal(150, s.Map.Units[leader].Hp);
        Assert.Equal(gold - 100, Gold(s));
        // After use the tool returns to None, so the next drag is an ordinary move.
        Assert.Equal(CityTool.None, ((CityStackLogic)w.Logic).Tool);

        w.Click("BTN_EXIT_CITY");
        // Leaving the city closes the window and then asks to focus the stack, in that order, and
        // clears the stack's Inside.
        Assert.IsType<UiClose>(w.Take());
        Assert.Equal(Stack, Assert.IsType<UiFocus>(w.Take()).StackId);
        Assert.Equal("", s.Map.Stacks[Stack].Inside);
    }

    [Fact]
    public void AVillageGrowsOnceADayForThePriceOfItsSize()
    {
        var s = Begin();
        var w = new Window(new CityStackLogic(Context(s), Village, Screens), ScreenOf(CityStackLogic.Screen));
        var gold = Gold(s);

        // Growing asks for confirmation; size 1 becomes 2 for 100 gold.
        w.Click("BTN_GROW_CITY");
        w.Yes();
        Assert.Equal(2, s.Map.Sites.Single(x => x.Id == Village).Size);
        Assert.Equal(gold - 100, Gold(s));

        // Grown today: the button is off, and the session refuses too.
        Assert.False(w.Ui.IsEnabled("BTN_GROW_CITY"));
        Assert.Equal(CityGrowCheck.GrewToday, s.GrowCity(Village));
        Assert.Equal(2, s.Map.Sites.Single(x => x.Id == Village).Size);
    }

    [Fact]
    public void OnlyTheLordsBuildingsShowAndOneDoubleClickedInItsBranchIsBuiltForItsPrice()
    {
        var s = Begin();
        // The flow links TOG_SUPPORT to the DLG_H_SUPPORT panel, which holds one branch's building
        // icons.
        var flow = UiFlows.FromJson("""
            { "Screens": [ { "Id": "DLG_BUILD_STRUCTURE", "Edges": [
                { "Element": "TOG_SUPPORT", "Action": "Panel", "Target": "DLG_H_SUPPORT" } ] } ] }
            """);
        // Two 60×60 icon cells whose centres are (90,130) and (190,130). The temple fills IMG_1
        // and the tower's slot is IMG_2.
        var panel = new UiScreen { Id = "DLG_H_SUPPORT", Design = new UiRect(0, 0, 300, 300),
            Elements = [new UiElement { Id = "IMG_1", Kind = UiKind.Image, Rect = new UiRect(60, 100, 60, 60) },
                new UiElement { Id = "IMG_2", Kind = UiKind.Image, Rect = new UiRect(160, 100, 60, 60) }] };
        // BuildLogic gets the flow, the panel list and the texts read from the extended rules.
        var w = new Window(new BuildLogic(Context(s), flow, [panel], BuildLogic.LoadTexts(Rules.Value)), ScreenOf(BuildLogic.Screen));
        var gold = Gold(s);

        w.Click("TOG_SUPPORT");
        Assert.Equal("TOG_SUPPORT", ((BuildLogic)w.Logic).Branch);
        // The tower is not in the lord's list: it has no icon, and a double click on its place asks nothing.
        Assert.True(w.Ui.IsHidden("IMG_2"));
        w.DoubleClick(w.At("IMG_2"));
        // A double click on the hidden icon raises no request at all, not even a refusal.
        Assert.Null(w.Take());
        w.DoubleClick(w.At("IMG_1"));
        w.Yes();

        // Building closes the window, the temple is added to the player's buildings for 200, and
        // its icon then shows as Built.
        Assert.IsType<UiClose>(w.Take());
        Assert.Equal([Temple], s.Map.Players[SmallGame.Human].Buildings);
        Assert.Equal(gold - 200, Gold(s));
        Assert.Equal(BuildIcon.Built, ((BuildLogic)w.Logic).Icon(Temple));
    }

    [Fact]
    public void ManagingAStackMovesAUnitHealsWithAPotionAndDismissesASoldier()
    {
        var begun = Begin();
        var leader = LeaderOf(begun, Field);
        // The field leader is wounded to 20 of 150.
        var s = Changed(begun, m => Wounded(m, leader, 20));
        var w = new Window(new ManageStackLogic(Context(s), Field, Screens, StackTexts.Load(Rules.Value)), ScreenOf(ManageStackLogic.Screen));
        // Slots put the leader in cell 0 and the soldier in cell 1.
        var soldier = s.GroupCells(Field)!.Cells[1];

        // Dragging cell 1 to the free cell 3 moves the soldier with no confirmation.
        w.Drag(w.At("IMG_SCELL1"), w.At("IMG_SCELL3"));
        Assert.Equal(soldier, s.GroupCells(Field)!.Cells[3]);

        // Dropping the potion from the inventory onto the leader's cell drinks it: 20 + 100 = 120
        // hp, and the item is gone.
        w.Drag(w.First("MLBOX_INVENTORY"), w.At("IMG_SCELL0"));
        Assert.Equal(120, s.Map.Units[leader].Hp);
        Assert.Empty(s.Map.Stacks[Field].Items);

        // With the dismiss tool on, dropping the soldier's cell onto itself and confirming removes
        // it, so only the leader stays.
        w.Click("TOG_DISMISS");
        w.Drag(w.At("IMG_SCELL3"), w.At("IMG_SCELL3"));
        w.Yes();
        Assert.Equal([leader], s.Map.Stacks[Field].UnitIds);
        Assert.Equal(CityTool.None, ((ManageStackLogic)w.Logic).Tool);
    }

    [Fact]
    public void NeighbouringStacksExchangeAUnitAndAnItem()
    {
        var s = Begin();
        // The exchange check refuses with a reason for (3,3) from Stack. For (6,4), next to Field,
        // it accepts and gives back the stack standing there.
        Assert.NotNull(s.ExchangeCheck(Stack, 3, 3, out _));
        Assert.Null(s.ExchangeCheck(Field, 6, 4, out var other));
        Assert.Equal(Friend, other);
        var w = new Window(new ExchangeLogic(Context(s), Field, other, Screens), ScreenOf(ExchangeLogic.Screen));
        var soldier = s.GroupCells(Field)!.Cells[1];
        // An empty id marks a free cell in the cell list.
        var free = s.GroupCells(Friend)!.Cells.ToList().FindIndex(c => c.Length == 0);

        // Left cells are Field's and right cells are Friend's; the soldier in left cell 1 moves to
        // Friend's first free cell.
        w.Drag(w.At("IMG_LCELL1"), w.At("IMG_RCELL" + free));
        Assert.Null(((ExchangeLogic)w.Logic).LastRefusal);
        Assert.Contains(soldier, s.Map.Stacks[Friend].UnitIds);
        Assert.DoesNotContain(soldier, s.Map.Stacks[Field].UnitIds);

        // The potion moves from the left inventory to the right one by a drag, with no
        // confirmation.
        w.Drag(w.First("MLBOX_LINVENTORY"), w.At("MLBOX_RINVENTORY"));
        Assert.Equal([PotionItem], s.Map.Stacks[Friend].Items);
        Assert.Empty(s.Map.Stacks[Field].Items);
    }

    [Fact]
    public void AnItemDroppedInABagNextToTheStackIsPickedUpAgainAndTheEmptyBagGoes()
    {
        var s = Begin();
        // A bag cannot be dropped at (7,7), away from Field at (5,4). At (5,5), next to it, the
        // bag is created and its id returned.
        Assert.NotNull(s.DropCheck(Field, 7, 7, out _));
        Assert.Null(s.DropBag(Field, 5, 5, out var bag));
        s.ActInPlace(Field, false, 0);
        var texts = StackTexts.Load(Rules.Value);
        var w = new Window(new PickupDropLogic(Context(s), Field, bag, texts, Screens), ScreenOf(PickupDropLogic.Screen));

        // The right inventory is the stack's and the left is the bag's; dragging right to left
        // puts the potion in the bag.
        w.Drag(w.First("MLBOX_RINVENTORY"), w.At("MLBOX_LINVENTORY"));
        Assert.Equal([PotionItem], s.ItemsOf(bag));
        w.Click("BTN_BACK");
        Assert.IsType<UiClose>(w.Take());
        // A bag with something in it stays on the map and its card says so.
        Assert.Contains(bag, s.Map.Plan[(5, 5)]);

        var again = new Window(new PickupDropLogic(Context(s), Field, bag, texts, Screens), ScreenOf(PickupDropLogic.Screen));
        again.Drag(again.First("MLBOX_LINVENTORY"), again.At("MLBOX_RINVENTORY"));
        // Taking the potion back and pressing Back removes the now empty bag from the sites and
        // from the plan cell.
        Assert.Equal([PotionItem], s.Map.Stacks[Field].Items);
        again.Click("BTN_BACK");
        Assert.DoesNotContain(s.Map.Sites, x => x.Id == bag);
        Assert.DoesNotContain(bag, s.Map.Plan[(5, 5)]);
    }

    [Fact]
    public void AMerchantSellsFromItsStockAndBuysFromTheBag()
    {
        var s = Begin();
        var texts = StackTexts.Load(Rules.Value);
        var w = new Window(new MerchantLogic(Context(s), Stack, Merchant, texts, Screens), ScreenOf(MerchantLogic.Screen));
        // The price comes from the session for this stack and item type, the same amount the
        // merchant window charges.
        var price = s.ItemPrice(s.Map.Stacks[Stack], s.Book!.Items[Gem]).Gold;
        var gold = Gold(s);

        // The merchant's first stock line is double-clicked and confirmed: one gem is bought, the
        // stock falls from 2 to 1, and the stack now holds two gems.
        w.DoubleClick(w.First("MLBOX_LINVENTORY"));
        w.Yes();
        Assert.Equal(gold - price, Gold(s));
        Assert.Equal(2, s.Map.Stacks[Stack].Items.Count);
        Assert.Equal([new MerchantStock(Gem, 1)], s.Map.Sites.Single(x => x.Id == Merchant).Stock);

        // The bag's first cell holds the two gems: one of them is sold at the sell ratio of its value.
        w.DoubleClick(w.First("MLBOX_RINVENTORY"));
        w.Yes();
        Assert.Null(((MerchantLogic)w.Logic).LastRefusal);
        Assert.Equal([Gem], s.Map.Stacks[Stack].Items.Select(i => s.Map.ItemTypes[i]));
        // Selling one gem valued g200 brings back 100.
        Assert.Equal(gold - price + 100, Gold(s));
    }

    [Fact]
    public void AMageTowerSellsASpellDroppedOnTheBoughtColumnOnce()
    {
        var s = Begin();
        var w = new Window(new MageLogic(Context(s), Stack, Mage, SpellBookLogic.LoadTexts(Rules.Value)), ScreenOf(MageLogic.Screen));
        // With a spell left to learn, opening raises no request.
        Assert.Null(w.Take());
        var gold = Gold(s);

        // Dragging the spell from the tower's list onto the learned column and confirming teaches
        // it for 100, the g100 buy price, and removes it from the tower.
        w.Drag(w.First("LBOX_MAGE_INV"), w.At("LBOX_SPELL"));
        w.Yes();

        Assert.Contains(Spell, s.Map.Players[SmallGame.Human].KnownSpells);
        Assert.Equal(gold - 100, Gold(s));
        Assert.Empty(((MageLogic)w.Logic).Offered);
        Assert.Empty(s.Map.Sites.Single(x => x.Id == Mage).Spells);
        // A second visit finds nothing left to learn and closes with the notice.
        var again = new Window(new MageLogic(Context(s), Stack, Mage, SpellBookLogic.LoadTexts(Rules.Value)), ScreenOf(MageLogic.Screen));
        // The tower's spell list is now empty, so the new window's first request is to close.
        Assert.IsType<UiClose>(again.Take());
    }

    [Fact]
    public void ATrainerTeachesTheUnitTheToolIsDroppedOnForGold()
    {
        var s = Begin();
        var leader = LeaderOf(s, Stack);
        var w = new Window(new TrainerLogic(Context(s), Stack, Trainer), ScreenOf(TrainerLogic.Screen));

        w.Click("TOG_TRAINING");
        // The toggle turns the training tool on, and dropping the leader's cell onto itself
        // applies it.
        Assert.True(((TrainerLogic)w.Logic).Tool);
        w.Drag(w.At("IMG_SCELL0"), w.At("IMG_SCELL0"));
        w.Yes();

        // After confirming, training opens its result screen and turns the tool off.
        var done = Assert.IsType<UiOpen>(w.Take());
        Assert.Equal(TrainingDoneLogic.Screen, done.Screen);
        Assert.False(((TrainerLogic)w.Logic).Tool);
        // Paid point by point at 10 gold: the 600 in the bank buy 60 of the 99 points to the next level.
        Assert.Equal(60, s.Map.Units[leader].Xp);
        Assert.Equal(0, Gold(s));
    }

    [Fact]
    public void AMercenaryDroppedOnAFreeCellIsHiredIntoTheStack()
    {
        var s = Begin();
        var w = new Window(new MercenaryLogic(Context(s), Stack, Camp), ScreenOf(MercenaryLogic.Screen));
        // Opening the camp raises no request.
        Assert.Null(w.Take());
        var gold = Gold(s);
        var free = s.GroupCells(Stack)!.Cells.ToList().FindIndex(c => c.Length == 0);

        // The first roster entry is dropped onto Stack's first free cell and confirmed; a soldier
        // is hired there for 50.
        w.Drag(w.First("LBOX_UNIT_LIST"), w.At("IMG_SCELL" + free));
        w.Yes();

        Assert.Null(((MercenaryLogic)w.Logic).LastRefusal);
        var hired = s.GroupCells(Stack)!.Cells[free];
        Assert.Equal(SmallGame.Soldier, s.Map.Units[hired].TypeId);
        Assert.Equal(gold - 50, Gold(s));
        // A common offer stays on the roster.
        Assert.Single(s.Map.Sites.Single(x => x.Id == Camp).Roster);
    }

    [Fact]
    public void SiteWindowsRefuseWhatAnEmptyBankCannotPayWithoutAsking()
    {
        // Every player's bank is set to zero through a rebuilt session.
        var s = Changed(Begin(), m => m with
        {
            Players = m.Players.ToDictionary(p => p.Key, p => p.Value with { Bank = Bank.Zero }, StringComparer.OrdinalIgnoreCase),
        });
        var c = Context(s);
        var merchant = new Window(new MerchantLogic(c, Stack, Merchant, StackTexts.Load(Rules.Value), Screens), ScreenOf(MerchantLogic.Screen));
        merchant.DoubleClick(merchant.First("MLBOX_LINVENTORY"));
        // With no gold, the merchant refuses before asking anything: no request, only a refusal
        // text.
        Assert.Null(merchant.Take());
        Assert.Equal("не хватает золота", ((MerchantLogic)merchant.Logic).LastRefusal);

        var mage = new Window(new MageLogic(c, Stack, Mage, SpellBookLogic.LoadTexts(Rules.Value)), ScreenOf(MageLogic.Screen));
        mage.Drag(mage.First("LBOX_MAGE_INV"), mage.At("LBOX_SPELL"));
        // The mage, trainer and camp each report the lack of gold as a UiTell carrying a string
        // id.
        Assert.Equal("X005TA0577", Assert.IsType<UiTell>(mage.Take()).Text);

        var trainer = new Window(new TrainerLogic(c, Stack, Trainer), ScreenOf(TrainerLogic.Screen));
        trainer.Click("TOG_TRAINING");
        trainer.Drag(trainer.At("IMG_SCELL0"), trainer.At("IMG_SCELL0"));
        Assert.Equal("X005TA0678", Assert.IsType<UiTell>(trainer.Take()).Text);

        var camp = new Window(new MercenaryLogic(c, Stack, Camp), ScreenOf(MercenaryLogic.Screen));
        camp.Drag(camp.First("LBOX_UNIT_LIST"), camp.At("IMG_SCELL1"));
        Assert.Equal("X005TA0590", Assert.IsType<UiTell>(camp.Take()).Text);
        // Nothing was hired: the capital has no guards and Stack still holds only its leader.
        Assert.Empty(s.Map.Sites.Single(x => x.Id == SmallGame.HumanCapital).Guards);
        Assert.Equal(1, s.GroupCells(Stack)!.Occupied);
    }

    [Fact]
    public void AUnitCardOnAStackShowsItsLeadersAttackLine()
    {
        var s = Begin();
        // Each string id maps to a template with placeholders, which the card fills with the
        // leader's attack values.
        var strings = new Dictionary<string, string>
        {
            ["X005TA0424"] = "%PART1% / %PART2%", ["X005TA0787"] = "hit %HIT%", ["X005TA0788"] = "source %SOURCE%",
            ["X005TA0145"] = "weapon",
        };
        var c = new WindowContext(s, SmallGame.Human, strings, new UnitFaces(new Dictionary<string, string>()));
        var card = new Window(new UnitCardLogic(c, LeaderOf(s, Field)), ScreenOf(UnitCardLogic.Screen));
        // The template puts the hit line and the source line side by side: "hit 80%" and "source
        // weapon".
        Assert.Equal("hit 80% / source weapon", card.Ui.TextOf("TXT_ATTACK_INFO"));
    }

    /// <summary>The small game begun with a village of the human and four sites south-east of the capital, the capital's stack carrying a
    /// gem, and two stacks of the human standing side by side in the field, the first with a soldier and a potion.</summary>
    static GameSession Begin()
    {
        var scenario = SmallGame.Scenario();
        var map = scenario.Looks.Map;
        // The map's tables are copied into new dictionaries, and the test's additions go into
        // these copies, which replace the map's through the with expression below.
        var plan = map.Plan.ToDictionary(p => p.Key, p => p.Value);
        // Each site goes on row 6 at the given x and takes over that plan cell.
        MapSite Site(string id, SiteKind kind, int x) { plan[(x, 6)] = [id]; return new() { Id = id, Kind = kind, RawKind = kind.ToString(), X = x, Y = 6 }; }
        var units = map.Units.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        var stacks = map.Stacks.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        var looks = scenario.Looks.Stacks.ToList();
        // The first unit given is the leader with 150 hp; every other unit is a soldier with 50
        // hp.
        void Troop(string id, int x, params string[] unitIds)
        {
            foreach (var (u, i) in unitIds.Select((u, i) => (u, i)))
                units[u] = new MapUnit { Id = u, TypeId = i == 0 ? SmallGame.HumanLeader : SmallGame.Soldier, Hp = i == 0 ? 150 : 50 };
            // The leader sits in cell 0 and a second unit, if any, in cell 1; -1 marks the other
            // four cells as empty. Seven empty equipment slots are given.
            stacks[id] = new MapStack { Id = id, Owner = SmallGame.Human, Subrace = "S143SR0001", LeaderId = unitIds[0], X = x, Y = 4,
                Inside = "", UnitIds = unitIds, Slots = [0, unitIds.Length > 1 ? 1 : -1, -1, -1, -1, -1], Move = 20,
                Equipment = [.. Enumerable.Repeat("", 7)] };
            plan[(x, 4)] = [id];
            // Each added stack also gets a look, so the map draws it.
            looks.Add(new StackLook(id, x, 4, SmallGame.Human, "S143SR0001", SmallGame.HumanLeader, true, true, 0, "", false));
        }
        Troop(Field, 5, "S143UN0003", "S143UN0004");
        Troop(Friend, 6, "S143UN0005");
        stacks[Stack] = stacks[Stack] with { Items = [GemItem] };
        stacks[Field] = stacks[Field] with { Items = [PotionItem] };
        map = map with
        {
            Plan = plan, Units = units, Stacks = stacks,
            ItemTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { [GemItem] = Gem, [PotionItem] = Potion },
            Sites =
            [
                .. map.Sites,
                Site(Merchant, SiteKind.Merchant, 5) with { Stock = [new MerchantStock(Gem, 2)] },
                Site(Mage, SiteKind.Mage, 6) with { Spells = [Spell] },
                Site(Trainer, SiteKind.Trainer, 7),
                Site(Camp, SiteKind.Mercenaries, 8) with { Roster = [new MercenaryOffer(SmallGame.Soldier, 1, false)] },
                Site(Village, SiteKind.Village, 3) with { Owner = SmallGame.Human, Subrace = "S143SR0001", Size = 1 },
            ],
        };
        // The session begins from the changed scenario with the extended rules, no map art and a
        // Random seeded with 1.
        return NewGame.Begin(scenario with { Looks = scenario.Looks with { Map = map, Stacks = looks } }, SmallGame.Setup(),
            SmallGame.Catalog(), GameBook.Load(Rules.Value), MapArtData.Empty, new Random(1), 7);
    }

    /// <summary>The session with its map changed, as a loaded save would give it.</summary>
    static GameSession Changed(GameSession s, Func<MapState, MapState> change)
    {
        // The snapshot's map is changed and a new session is built from it with the same book, so
        // the session passed in is not changed.
        var state = s.Snapshot();
        return new GameSession(state with { Looks = state.Looks with { Map = change(state.Looks.Map) } }, MapArtData.Empty, s.Book);
    }

    /// <summary>
    /// Only the named unit's hp changes; every other unit is kept as it is.
    /// </summary>
    static MapState Wounded(MapState map, string unitId, int hp) => map with
    {
        Units = map.Units.ToDictionary(p => p.Key, p => p.Key == unitId ? p.Value with { Hp = hp } : p.Value, StringComparer.OrdinalIgnoreCase),
    };

    static WindowContext Context(GameSession s) =>
        new(s, SmallGame.Human, new Dictionary<string, string>(), new UnitFaces(new Dictionary<string, string>()));

    /// <summary>
    /// The human player's gold, read before and after each action to check what it cost.
    /// </summary>
    static long Gold(GameSession s) => s.Map.Players[SmallGame.Human].Bank.Gold;

    static string LeaderOf(GameSession s, string stack) => s.Map.Stacks[stack].LeaderId;

    /// <summary>A window as the shell hosts it: the logic shapes the screen and opens it; a press or a
    /// release goes to the screen state, then to the window, then its events to the logic.</summary>
    sealed class Window
    {
        public readonly IScreenLogic Logic;
        public readonly UiScreenState Ui;

        public Window(IScreenLogic logic, UiScreen screen)
        {
            Logic = logic;
            // The logic shapes the screen before the screen state is built on it, and it is opened
            // on that state before any input arrives.
            Ui = new UiScreenState(logic.Shape(screen));
            logic.Open(Ui);
        }

        /// <summary>
        /// Only window logics take raw presses and requests; for any other logic W is null and
        /// those calls are skipped.
        /// </summary>
        IWindowLogic? W => Logic as IWindowLogic;

        public (int X, int Y) At(string id)
        {
            var r = Ui.Screen.Elements.Single(e => e.Id == id).Rect;
            // The centre of the element's rectangle, so a press lands inside it.
            return (r.X + r.Width / 2, r.Y + r.Height / 2);
        }

        /// <summary>The first cell of a list of cells.</summary>
        public (int X, int Y) First(string list)
        {
            var e = Ui.Screen.Elements.Single(x => x.Id == list);
            // The centre of the list's first cell, worked out from the list's cell size and not
            // its full rectangle.
            return (e.Rect.X + e.List!.CellWidth / 2, e.Rect.Y + e.List.CellHeight / 2);
        }

        public void Press((int X, int Y) p, bool twice = false)
        {
            // The screen state turns the press into UI events first. The window logic then sees
            // the raw press, or a double click when twice is set, and the events go to Handle
            // last.
            var events = Ui.Press(p.X, p.Y, twice);
            if (twice) W?.DoubleClick(p.X, p.Y, Ui); else W?.Press(p.X, p.Y, Ui);
            foreach (var e in events) Logic.Handle(e, Ui);
        }

        public void Release((int X, int Y) p)
        {
            var events = Ui.Release(p.X, p.Y);
            W?.Release(p.X, p.Y, Ui);
            foreach (var e in events) Logic.Handle(e, Ui);
        }

        /// <summary>
        /// A drag is a press at one point and a release at another, and Click presses and releases
        /// at the element's centre.
        /// </summary>
        public void Drag((int X, int Y) from, (int X, int Y) to) { Press(from); Release(to); }

        public void Click(string id) => Drag(At(id), At(id));

        /// <summary>
        /// A double click is one full click, then a second press marked as a double click, then a
        /// release.
        /// </summary>
        public void DoubleClick((int X, int Y) p) { Press(p); Release(p); Press(p, true); Release(p); }

        /// <summary>
        /// Takes the logic's next pending request, or null if it has none. It fails if the logic is
        /// not a window logic.
        /// </summary>
        public UiRequest? Take() => W!.TakeRequest();

        /// <summary>The window asked a question; the player says yes, the message box closes and the
        /// window is shown again.</summary>
        public void Yes()
        {
            // The next request must be a question. After the yes, Resume shows the window again,
            // so later input reaches it.
            Assert.IsType<UiAsk>(Take()).Yes();
            W!.Resume(Ui);
        }
    }
}
