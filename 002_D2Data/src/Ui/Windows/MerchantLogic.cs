/*
 * Drives a merchant-site window that lists the site's goods in stock beside the group's unworn
 * items, with an optional paperdoll of worn gear. A press records a drag in _drag as a kind letter
 * ('s' stock, 'b' bag, 'w' worn slot) plus an index, and DropAccepts, DragImage, RenderItemFrames
 * and Release all read that tuple. Buy and Sell do not change anything directly: they queue a
 * confirmation request whose callback calls the session and hands any refusal to Report.
 * Double-clicks use the same Buy and Sell paths, and most actions end in Refresh or a frame
 * redraw.
 */
using D2.Rules.Magic;
using D2.Rules.Map;
namespace D2.Data.Ui.Windows;
public sealed class MerchantLogic:SiteLogic
{
    public const string Screen="DLG_MERCHANT";
    /// <summary>
    /// Store is the merchant's list, Bag the group's unworn items, and Doll shows either the
    /// paperdoll background or the group background.
    /// </summary>
    const string Store="MLBOX_LINVENTORY",Bag="MLBOX_RINVENTORY",Doll="IMG_PAPERDOLL_BG",GroupBackground="DLG_MERCHANT_GROUP_BG";
    readonly PaperdollView _doll;
    readonly StackTexts _texts;
    readonly IReadOnlyList<UiScreen>? _screens;
    (char list,int index)? _drag;
    public MerchantLogic(WindowContext context,string stackId,string siteId,StackTexts texts,IReadOnlyList<UiScreen>? screens=null):base(context,stackId,siteId,"IMG_SLOT1","TXT_LEADER_NAME")
    {
        _texts=texts;
        _screens=screens;
        _doll=new PaperdollView();
    }
    public bool Paperdoll{get;private set;}
    /// <summary>
    /// Zero-count entries are hidden, so every Stock index refers to this filtered list, not to
    /// Site.Stock.
    /// </summary>
    public IReadOnlyList<MerchantStock> Stock=>Site.Stock.Where(s=>s.Count>0).ToList();
    public IReadOnlyList<string> BagItems
    {
        get
        {
            var o=new List<string>();
            // Items that fill an equipment slot are dropped by case-insensitive id match, so only
            // carried, unworn items remain.
            o.AddRange(Stack.Items.Where(i=>!Equipment.Slots(Stack).Contains(i,StringComparer.OrdinalIgnoreCase)));
            return o.ToArray();
        }
    }
    /// <summary>
    /// Bag positions returned by ListAt index these cells, and each cell's Top is the item acted
    /// on.
    /// </summary>
    public IReadOnlyList<ItemCell> BagCells=>ItemCells.Fold(BagItems,C.Map);
    public override string Summary
    {
        get
        {
            var summary=base.Summary;
            return $"{summary} товаров={Stock.Count} сумка={BagItems.Count} кукла={(Paperdoll?1:0)}";
        }
    }
    /// <summary>
    /// The group portrait area is hidden while the paperdoll is shown.
    /// </summary>
    protected override bool GroupShown=>!Paperdoll;
    public override UiScreen Shape(UiScreen screen)
    {
        var shaped=base.Shape(screen);
        var elements=shaped.Elements.ToList();
        PaperdollView.Underlay(elements,Doll);
        _doll.Insert(elements,_screens,Doll);
        ItemFrames.Insert(elements,[..ManageStackLogic.SlotImages,Bag,Store]);
        return shaped with { Elements=elements };
    }
    public override bool Allows(string element,UiScreenState ui)=>element switch
    {
        Store or Bag=>false,
        _=>true,
    };
    public override void DoubleClick(int x,int y,UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        // Stock is checked before the bag; a double-click outside both lists returns without
        // clearing the drag or redrawing.
        if(SiteLogic.ListAt(ui,Store,Stock.Count,x,y) is {} buyAt)
            Buy(buyAt);
        else if(SiteLogic.ListAt(ui,Bag,BagCells.Count,x,y) is {} sellAt)
            Sell(BagCells[sellAt].Top);
        else
            return;
        _drag=null;
        Frames(ui);
        RenderItemFrames(ui);
    }
    public override void Open(UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        ui.SetImage("IMG_MERCHANT",Site.Mission?"SITE0003":"SITE0002",UiImageAlign.Clip);
        // The paperdoll toggle is enabled only when a paperdoll background exists.
        ui.SetEnabled("TOG_PAPERDOLL",_doll.Background is not null);
        Refresh(ui);
        if(Stock.Count==0)
            Requests.Add(new UiTell(C.Text("X005TA0515")));
    }
    public override void Handle(UiEvent e,UiScreenState ui)
    {
        if(e is UiToggled toggled&&e.Element=="TOG_PAPERDOLL")
            Paperdoll=toggled.Checked&&_doll.Background is not null;
        Refresh(ui);
    }
    protected override void Refresh(UiScreenState ui)
    {
        base.Refresh(ui);
        ui.SetChecked("TOG_PAPERDOLL",Paperdoll);
        ui.SetImage(Doll,Paperdoll?_doll.Background:GroupBackground,UiImageAlign.Fit);
        PaperdollView.Render(ui,Paperdoll,Stack,C.Map);
        ui.SetText("TXT_LEADER",Paperdoll?"":UiTemplate.Fill(C.Text("X005TA0106"),("NAME",LeaderName)));
        ui.SetText("TXT_DESCRIPTION",C.Text(Site.Mission?"X005TA0493":"X005TA0494"));
        ui.SetText("TXT_DDFEEDBACK","");
        ui.SetCards(Store,Stock.Select(s=>new UiCard(ItemCells.IconFrame(s.Item,C),new UiPoint(7,0),UiTemplate.Fill(C.Text("X005TA0323"),("NUM",s.Count)))).ToArray());
        ui.SetCards(Bag,BagCells.Select(c=>ItemCells.Card(c,C,ItemCells.Spec(ui,Bag))).ToArray());
        RenderItemFrames(ui);
    }
    void RenderItemFrames(UiScreenState ui)
    {
        // Finds the held item: a bag drag whose index is out of range and any stock drag give
        // null.
        string? dragged=_drag switch
        {
            ('b',var b) when b<BagCells.Count=>BagCells[b].Top,
            ('w',var w)=>Worn(w),
            _=>null,
        };
        int? fromSlot=_drag is ('w',var ws) ?ws:null;
        // Slots are highlighted only while the paperdoll is visible and an item is held; a worn
        // item's own slot is passed as fromSlot.
        ItemFrames.Slots(ui,ManageStackLogic.SlotImages,Paperdoll&&dragged is {} it?slot=>ItemFrames.Slot(C.Session,StackId,it,slot,fromSlot):null);
        // The bag frame lights up for an affordable stock drag, or for a drag from a worn slot
        // that holds an item.
        ItemFrames.List(ui,Bag,_drag is ('s',var s)?Affordable(s):fromSlot is not null&&dragged is not null);
        // The store frame lights up only when the held item can be sold.
        ItemFrames.List(ui,Store,dragged is not null&&Sells(dragged));
    }
    public override void Press(int x,int y,UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        // Any earlier drag is dropped first, so if the press hits none of these areas, base
        // handling runs with no drag set.
        _drag=null;
        if(SiteLogic.ListAt(ui,Store,Stock.Count,x,y) is {} stockAt)
        {
            _drag=('s',stockAt);
            var item=C.Session.RequireBook().Items[Stock[stockAt].Item];
            var price=C.Session.ItemPrice(Stack,item).Gold;
            Describe(ui,Stock[stockAt].Item);
            // The price is the session's price for this stack; e.g. Gold 90 against price 100
            // picks the second text.
            ui.SetText("TXT_DDFEEDBACK",UiTemplate.Fill(C.Text(Gold>=price?"X005TA0100":"X005TA0109"),("PRICE",price)));
        }
        else if(SiteLogic.ListAt(ui,Bag,BagCells.Count,x,y) is {} bagAt)
        {
            _drag=('b',bagAt);
            Offer(ui,BagCells[bagAt].Top);
        }
        else if(Paperdoll&&_doll.SlotAt(x,y) is {} slot&&Worn(slot) is {} gear)
        {
            _drag=('w',slot);
            Offer(ui,gear);
        }
        else
        {
            base.Press(x,y,ui);
            return;
        }
        Frames(ui);
        RenderItemFrames(ui);
    }
    public override bool? DropAccepts(int x,int y,UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        if(_drag is not var (kind,index))
            return base.DropAccepts(x,y,ui);
        // A stock drag is accepted only on the bag and only when affordable. A bag drag is
        // accepted on the store, on a paperdoll slot that takes the item, or on a unit cell where
        // the potion rule gives a frame. A worn drag is accepted on either list or on a different
        // slot that takes it.
        return kind switch
        {
            's'=>SiteLogic.Inside(ui,Bag,x,y)&&Affordable(index),
            'b'=>index<BagCells.Count&&(SiteLogic.Inside(ui,Store,x,y)||SlotTarget(x,y,BagCells[index].Top,null)is not null||CellAt(x,y) is {} cell&&C.Session.GroupCells(StackId) is {} cells&&DropFrames.Potion(C,StackId,BagCells[index].Top,cells,cell)!=DropFrame.None),
            _=>SiteLogic.Inside(ui,Store,x,y)||SiteLogic.Inside(ui,Bag,x,y)||Worn(index) is {} gear&&SlotTarget(x,y,gear,index) is {} slot&&slot!=index,
        };
    }
    /// <summary>
    /// Any drag whose item is no longer valid shows no image instead of falling back to base.
    /// </summary>
    public override string? DragImage=>_drag switch
    {
        ('s',var s) when s<Stock.Count=>ItemCells.IconFrame(Stock[s].Item,C),
        ('b',var b) when b<BagCells.Count=>ItemCells.Icon(BagCells[b].Top,C),
        ('w',var w) when Worn(w) is {} gear=>ItemCells.Icon(gear,C),
        not null=>null,
        _=>base.DragImage,
    };
    /// <summary>
    /// During a bag drag, unit cells are framed by the potion rule for that item; otherwise base
    /// framing applies.
    /// </summary>
    protected override Func<int,DropFrame>? FrameState(UnitCells cells)=>_drag is ('b',var b)&&b<BagCells.Count&&BagCells[b].Top is var item ?p=>DropFrames.Potion(C,StackId,item,cells,p):base.FrameState(cells);
    public override void Release(int x,int y,UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        var grabbed=_drag;
        // The drag is cleared before any action, so an early return still leaves nothing held.
        _drag=null;
        if(grabbed is not var (kind,index))
        {
            base.Release(x,y,ui);
            return;
        }
        var group=StackId;
        string? item=kind switch
        {
            'b'=>index<BagCells.Count?BagCells[index].Top:null,
            'w'=>Worn(index),
            _=>null,
        };
        // The paperdoll slot under the cursor that accepts the item, with a worn item's own slot
        // passed as its origin.
        int? free=item is null?null:SlotTarget(x,y,item,kind=='w'?index:null);
        switch(kind)
        {
            case 's':
                // A refused purchase (too little gold) returns without Refresh; an accepted one
                // only queues a confirmation.
                if(SiteLogic.Inside(ui,Bag,x,y)&&!Buy(index))return;
                break;
            case 'b':
                // Order matters: selling to the store wins, then drinking on a unit cell, then
                // equipping into a slot.
                if(SiteLogic.Inside(ui,Store,x,y))
                    Sell(BagCells[index].Top);
                else if(CellAt(x,y) is {} at&&C.Session.GroupCells(StackId) is {} cells&&DropFrames.Potion(C,StackId,BagCells[index].Top,cells,at)!=DropFrame.None)
                    LastRefusal=PotionDrops.Drink(C,Requests,StackId,BagCells[index].Top,cells.Cells[at]);
                else if(free is {} bag)
                    Equip(BagCells[index].Top,bag);
                break;
            case 'w':
                if(SiteLogic.Inside(ui,Store,x,y)&&Worn(index) is {} gear)
                    Sell(gear);
                else if(SiteLogic.Inside(ui,Bag,x,y))
                {
                    // Dropping worn gear on the bag unequips it and clears any earlier refusal.
                    C.Session.UnequipItem(group,index);
                    LastRefusal=null;
                }
                else if(free is {} another&&another!=index&&item is not null)
                {
                    C.Session.UnequipItem(group,index);
                    Equip(item,another);
                }
                break;
        }
        Refresh(ui);
    }
    public override void RightPress(int x,int y,UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        string? item=null;
        if(SiteLogic.ListAt(ui,Store,Stock.Count,x,y) is {} stockAt)
        {
            // Stock cards use the stack's lower-cost percent, while bag and worn item cards pass 0
            // and false.
            if(ItemCards.For(C,Stock[stockAt].Item,_texts,true,C.Session.LowerCostPercent(Stack))is {} detail)Requests.Add(detail);
            return;
        }
        if(SiteLogic.ListAt(ui,Bag,BagCells.Count,x,y) is {} bagAt)
            item=BagCells[bagAt].Top;
        else if(Paperdoll&&_doll.SlotAt(x,y) is {} slot)
            item=Worn(slot);
        if(item is null)
        {
            base.RightPress(x,y,ui);
            return;
        }
        if(ItemCards.For(C,item,_texts,false,0)is {} gear)Requests.Add(gear);
    }
    /// <summary>
    /// Returns a slot only when the paperdoll is visible and the slot's drop rule gives a frame
    /// other than None.
    /// </summary>
    int? SlotTarget(int x,int y,string item,int? fromSlot)=>Paperdoll&&_doll.SlotAt(x,y) is {} slot&&ItemFrames.Slot(C.Session,StackId,item,slot,fromSlot)!=DropFrame.None?slot:null;
    void Equip(string item,int slot)
    {
        var r=C.Session.EquipItem(StackId,item,slot);
        // LastRefusal holds the refusal's name, or null on Ok; a message is shown only when
        // RefusalText maps the refusal.
        LastRefusal=r==EquipRefusal.Ok?null:r.ToString();
        if(ManageStackLogic.RefusalText(r) is {} text)
            Requests.Add(new UiTell(C.Text(text)));
    }
    /// <summary>
    /// Equal gold counts as affordable, e.g. 100 gold for a price of 100; an index out of range is
    /// never affordable.
    /// </summary>
    bool Affordable(int index)=>index<Stock.Count&&!(Gold<C.Session.ItemPrice(Stack,C.Session.RequireBook().Items[Stock[index].Item]).Gold);
    /// <summary>
    /// Unknown items and Special items cannot be sold.
    /// </summary>
    bool Sells(string item)=>C.Session.ItemOf(item) is {}d&&d.Category!=ItemCategory.Special;
    /// <summary>
    /// An empty string in a slot counts as no worn item.
    /// </summary>
    string? Worn(int slot)=>Equipment.Slots(Stack)is var slots&&slot<slots.Count&&slots[slot].Length>0?slots[slot]:null;
    void Offer(UiScreenState ui,string item)
    {
        // Items unknown to the session leave the description and feedback unchanged.
        if(C.Session.ItemOf(item) is not {}d)return;
        Describe(ui,C.Map.ItemTypes[item]);
        // Special items get a text without a price.
        var offer=d.Category switch
        {
            ItemCategory.Special=>C.Text("X005TA0346"),
            _=>UiTemplate.Fill(C.Text("X005TA0101"),("PRICE",SellPrice(item))),
        };
        ui.SetText("TXT_DDFEEDBACK",offer);
    }
    bool Buy(int index)
    {
        var group=StackId;
        var vault=SiteId;
        var type=Stock[index].Item;
        // The price is computed when the confirmation is built, and that same amount is shown in
        // its text.
        var cost=C.Session.ItemPrice(Stack,C.Session.RequireBook().Items[type]).Gold;
        if(Gold<cost)
        {
            LastRefusal="не хватает золота";
            return false;
        }
        // Local copies of StackId and SiteId are captured by the callback, which makes the
        // purchase and reports any refusal.
        Requests.Add(new UiAsk(UiTemplate.Fill(C.Text("X005TA0102"),("NAME",ItemName(type)),("GOLD",cost)),()=>Report(C.Session.BuyItem(group,vault,type))));
        return true;
    }
    void Sell(string item)
    {
        if(!Sells(item))
        {
            LastRefusal="особый предмет";
            return;
        }
        var group=StackId;
        var vault=SiteId;
        Requests.Add(new UiAsk(UiTemplate.Fill(C.Text("X005TA0103"),("NAME",ItemName(C.Map.ItemTypes[item])),("GOLD",SellPrice(item))),()=>Report(C.Session.SellItem(group,vault,item))));
    }
    /// <summary>
    /// Stores the session's refusal and also shows it as a message; null clears LastRefusal.
    /// </summary>
    void Report(string? refusal)
    {
        LastRefusal=refusal;
        if(refusal is not null)
            Requests.Add(new UiTell(refusal));
    }
    /// <summary>
    /// Uses the item's data and the economy sell ratio, plus talisman charges when the map records
    /// any; unknown items price at 0.
    /// </summary>
    long SellPrice(string item)=>C.Session.ItemOf(item) is {}d?Treasury.ItemSellPrice(d,C.Session.RequireBook().Economy.SellRatio,C.Map.TalismanCharges.TryGetValue(item,out var charges)?charges:null).Gold:0;
    /// <summary>
    /// The description part is empty when no description key exists for the type.
    /// </summary>
    void Describe(UiScreenState ui,string type)=>ui.SetText("TXT_DESCRIPTION",UiTemplate.Fill(C.Text("X005TA0491"),("NAME",ItemName(type)),("DESC",_texts.ItemDescs is{}d&&d.TryGetValue(type,out var k)?C.Text(k):"")));
    /// <summary>
    /// Falls back to the raw type id when no name text is known.
    /// </summary>
    string ItemName(string type)=>_texts.Items.TryGetValue(type,out var name)?C.Text(name):type;
}
