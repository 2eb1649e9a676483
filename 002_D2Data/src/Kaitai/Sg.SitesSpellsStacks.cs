// This is a generated file! Please edit source .ksy file and use kaitai-struct-compiler to rebuild

using System.Collections.Generic;
using Kaitai;

namespace Kaitai
{
    public partial class Sg : KaitaiStruct
    {
        public partial class MidScenVariables : KaitaiStruct
        {
            /// <summary>
            /// Opens a KaitaiStream on the named file and parses one MidScenVariables from the
            /// start of it, with no parent and no root, so M_Parent and M_Root read back as null on
            /// the result.
            /// </summary>
            public static MidScenVariables FromFile(string fileName)
            {
                return new MidScenVariables(new KaitaiStream(fileName));
            }

            /// <summary>
            /// Parent and root are stored before _read runs so that each SceneVariable built there
            /// receives this object's root. All parsing happens inside the constructor, so a
            /// returned object is fully populated and the stream has advanced past every byte it
            /// consumed.
            /// </summary>
            public MidScenVariables(KaitaiStream p__io, Sg.ScenarioObject p__parent = null, Sg p__root = null) : base(p__io)
            {
                m_parent = p__parent;
                m_root = p__root;
                _read();
            }
            private void _read()
            {
                // The count is parsed before the list because its Value sets how many
                // SceneVariable entries follow on the same stream. The record is constructed with
                // a name string that is passed on unchanged.
                _variablesCount = new IntRecord("XXXxxxXXXx", m_io, this, m_root);
                _variables = new List<SceneVariable>();
                // Each pass constructs one SceneVariable on m_io with this as its parent, so
                // entries are read back to back in stream order. For example, a count Value of 3
                // reads three entries and leaves the stream just after the third. A Value of zero
                // or less reads none and leaves an empty list, not null.
                for (var i = 0; i < VariablesCount.Value; i++)
                {
                    _variables.Add(new SceneVariable(m_io, this, m_root));
                }
            }
            /// <summary>
            /// The getters return the stored instances directly, so a caller that edits the
            /// Variables list changes what every other holder of this object sees.
            /// </summary>
            public IntRecord VariablesCount { get { return _variablesCount; } }
            public List<SceneVariable> Variables { get { return _variables; } }
            /// <summary>
            /// M_Root is the root passed to the constructor, or null when the object came from
            /// FromFile. M_Parent is the ScenarioObject that was passed in, or null.
            /// </summary>
            public Sg M_Root { get { return m_root; } }
            public Sg.ScenarioObject M_Parent { get { return m_parent; } }
        }
        public partial class MidSiteMage : KaitaiStruct
        {
            /// <summary>
            /// Builds a KaitaiStream over the file and parses a MidSiteMage from its start without
            /// a parent or root.
            /// </summary>
            public static MidSiteMage FromFile(string fileName)
            {
                return new MidSiteMage(new KaitaiStream(fileName));
            }

            /// <summary>
            /// Stores the links to parent and root, then reads eagerly. Every child built in _read
            /// shares m_io, so the order of the constructor calls in _read is the order of the
            /// bytes on disk.
            /// </summary>
            public MidSiteMage(KaitaiStream p__io, Sg.ScenarioObject p__parent = null, Sg p__root = null) : base(p__io)
            {
                m_parent = p__parent;
                m_root = p__root;
                _read();
            }
            private void _read()
            {
                // The Site block is read first. The merchant, mercenary and trainer classes below
                // also start with it, so all four site kinds share the same header layout before
                // their own fields.
                _site = new Site(m_io, this, m_root);
                // The QTY_SPELL count gives how many SPELL_ID strings follow immediately after it.
                _spellCount = new IntRecord("QTY_SPELL", m_io, this, m_root);
                _spells = new List<StringRecord>();
                // For example, a SpellCount Value of 2 reads two SPELL_ID string records, and the
                // next bytes are then taken as the visitor count. A count of zero reads no spells
                // and goes straight on to the visitors.
                for (var i = 0; i < SpellCount.Value; i++)
                {
                    _spells.Add(new StringRecord("SPELL_ID", m_io, this, m_root));
                }
                // The visitor count can only be found once the spell list has been fully consumed,
                // so a wrong spell count shifts every later field. This name string is the same
                // one the other site classes use for their visitor counts.
                _visitorCount = new IntRecord("SnnnSInnnn", m_io, this, m_root);
                _visitors = new List<SiteVisitor>();
                for (var i = 0; i < VisitorCount.Value; i++)
                {
                    _visitors.Add(new SiteVisitor(m_io, this, m_root));
                }
            }
            /// <summary>
            /// These fields are set once, in _read, during construction. Nothing else in the class
            /// assigns them afterwards.
            /// </summary>
            private Site _site;
            private IntRecord _spellCount;
            private List<StringRecord> _spells;
            private IntRecord _visitorCount;
            private List<SiteVisitor> _visitors;
            private Sg m_root;
            private Sg.ScenarioObject m_parent;
            /// <summary>
            /// Plain pass-through getters. The lists are the ones filled during parsing.
            /// </summary>
            public Site Site { get { return _site; } }
            public IntRecord SpellCount { get { return _spellCount; } }
            public List<StringRecord> Spells { get { return _spells; } }
            public IntRecord VisitorCount { get { return _visitorCount; } }
            public List<SiteVisitor> Visitors { get { return _visitors; } }
            public Sg M_Root { get { return m_root; } }
            public Sg.ScenarioObject M_Parent { get { return m_parent; } }
        }
        public partial class MidSiteMerchant : KaitaiStruct
        {
            /// <summary>
            /// Parses a MidSiteMerchant from the start of the named file, with no parent or root
            /// attached.
            /// </summary>
            public static MidSiteMerchant FromFile(string fileName)
            {
                return new MidSiteMerchant(new KaitaiStream(fileName));
            }

            /// <summary>
            /// Reading is eager and strictly sequential on the shared stream. Parent and root are
            /// set first so the nested Site, item entries and visitors all see this object's root.
            /// </summary>
            public MidSiteMerchant(KaitaiStream p__io, Sg.ScenarioObject p__parent = null, Sg p__root = null) : base(p__io)
            {
                m_parent = p__parent;
                m_root = p__root;
                _read();
            }
            private void _read()
            {
                // The Site header comes first, as it does for the mage, mercenary and trainer
                // sites.
                _site = new Site(m_io, this, m_root);
                // Eight flag records follow in a fixed order with no count in front of them. Each
                // is always read, and reordering these lines would pair the stored bytes with the
                // wrong flags.
                _buyArmor = new BoolRecord("BUY_ARMOR", m_io, this, m_root);
                _buyJewel = new BoolRecord("BUY_JEWEL", m_io, this, m_root);
                _buyWeapon = new BoolRecord("BUY_WEAPON", m_io, this, m_root);
                _buyBanner = new BoolRecord("BUY_BANNER", m_io, this, m_root);
                _buyPotion = new BoolRecord("BUY_POTION", m_io, this, m_root);
                _buyScroll = new BoolRecord("BUY_SCROLL", m_io, this, m_root);
                _buyWand = new BoolRecord("BUY_WAND", m_io, this, m_root);
                _buyValue = new BoolRecord("BUY_VALUE", m_io, this, m_root);
                // The QTY_ITEM count sets how many MerchantItemEntry records are read next.
                _itemCount = new IntRecord("QTY_ITEM", m_io, this, m_root);
                _items = new List<MerchantItemEntry>();
                // For example, an ItemCount Value of 4 reads four MerchantItemEntry records, each
                // with this merchant as its parent, and then the MISSION flag. A Value of zero or
                // less skips straight to MISSION.
                for (var i = 0; i < ItemCount.Value; i++)
                {
                    _items.Add(new MerchantItemEntry(m_io, this, m_root));
                }
                // MISSION sits between the item list and the visitor count, so it is located
                // correctly only once every item entry has been consumed.
                _mission = new BoolRecord("MISSION", m_io, this, m_root);
                // The visitor block closes the merchant record, using the same count name and
                // SiteVisitor layout as the other site kinds.
                _visitorCount = new IntRecord("SnnnSInnnn", m_io, this, m_root);
                _visitors = new List<SiteVisitor>();
                for (var i = 0; i < VisitorCount.Value; i++)
                {
                    _visitors.Add(new SiteVisitor(m_io, this, m_root));
                }
            }
            /// <summary>
            /// Every field, including the eight flags, is assigned exactly once in _read, in the
            /// same order in which they are declared here.
            /// </summary>
            private Site _site;
            private BoolRecord _buyArmor;
            private BoolRecord _buyJewel;
            private BoolRecord _buyWeapon;
            private BoolRecord _buyBanner;
            private BoolRecord _buyPotion;
            private BoolRecord _buyScroll;
            private BoolRecord _buyWand;
            private BoolRecord _buyValue;
            private IntRecord _itemCount;
            private List<MerchantItemEntry> _items;
            private BoolRecord _mission;
            private IntRecord _visitorCount;
            private List<SiteVisitor> _visitors;
            private Sg m_root;
            private Sg.ScenarioObject m_parent;
            public Site Site { get { return _site; } }
            public BoolRecord BuyArmor { get { return _buyArmor; } }
            public BoolRecord BuyJewel { get { return _buyJewel; } }
            public BoolRecord BuyWeapon { get { return _buyWeapon; } }
            public BoolRecord BuyBanner { get { return _buyBanner; } }
            public BoolRecord BuyPotion { get { return _buyPotion; } }
            public BoolRecord BuyScroll { get { return _buyScroll; } }
            public BoolRecord BuyWand { get { return _buyWand; } }
            public BoolRecord BuyValue { get { return _buyValue; } }
            public IntRecord ItemCount { get { return _itemCount; } }
            public List<MerchantItemEntry> Items { get { return _items; } }
            public BoolRecord Mission { get { return _mission; } }
            public IntRecord VisitorCount { get { return _visitorCount; } }
            public List<SiteVisitor> Visitors { get { return _visitors; } }
            public Sg M_Root { get { return m_root; } }
            public Sg.ScenarioObject M_Parent { get { return m_parent; } }
        }
        public partial class MidSiteMercs : KaitaiStruct
        {
            /// <summary>
            /// Parses a MidSiteMercs from the start of the named file, with no parent or root.
            /// </summary>
            public static MidSiteMercs FromFile(string fileName)
            {
                return new MidSiteMercs(new KaitaiStream(fileName));
            }

            /// <summary>
            /// Stores parent and root, then reads the whole record. The stream ends up positioned
            /// just after the last visitor.
            /// </summary>
            public MidSiteMercs(KaitaiStream p__io, Sg.ScenarioObject p__parent = null, Sg p__root = null) : base(p__io)
            {
                m_parent = p__parent;
                m_root = p__root;
                _read();
            }
            private void _read()
            {
                // The shared Site header comes first, followed by the mercenary-specific unit list
                // and then the visitors.
                _site = new Site(m_io, this, m_root);
                // QTY_UNIT gives the number of MercsUnitEntry records that follow directly.
                _unitCount = new IntRecord("QTY_UNIT", m_io, this, m_root);
                _units = new List<MercsUnitEntry>();
                // With a UnitCount Value of 3, three MercsUnitEntry records are read one after
                // another, each with this object as its parent. A Value of zero gives an empty
                // Units list.
                for (var i = 0; i < UnitCount.Value; i++)
                {
                    _units.Add(new MercsUnitEntry(m_io, this, m_root));
                }
                // The visitor count is read right after the last unit entry, with the same name
                // string as the other site kinds.
                _visitorCount = new IntRecord("SnnnSInnnn", m_io, this, m_root);
                _visitors = new List<SiteVisitor>();
                for (var i = 0; i < VisitorCount.Value; i++)
                {
                    _visitors.Add(new SiteVisitor(m_io, this, m_root));
                }
            }
            /// <summary>
            /// These fields are filled in the same order as _read parses them. The lists are never
            /// null once construction has finished.
            /// </summary>
            private Site _site;
            private IntRecord _unitCount;
            private List<MercsUnitEntry> _units;
            private IntRecord _visitorCount;
            private List<SiteVisitor> _visitors;
            private Sg m_root;
            private Sg.ScenarioObject m_parent;
            public Site Site { get { return _site; } }
            public IntRecord UnitCount { get { return _unitCount; } }
            public List<MercsUnitEntry> Units { get { return _units; } }
            public IntRecord VisitorCount { get { return _visitorCount; } }
            public List<SiteVisitor> Visitors { get { return _visitors; } }
            public Sg M_Root { get { return m_root; } }
            public Sg.ScenarioObject M_Parent { get { return m_parent; } }
        }
        public partial class MidSiteTrainer : KaitaiStruct
        {
            /// <summary>
            /// Parses a MidSiteTrainer from the start of the named file, with no parent or root.
            /// </summary>
            public static MidSiteTrainer FromFile(string fileName)
            {
                return new MidSiteTrainer(new KaitaiStream(fileName));
            }

            /// <summary>
            /// Stores parent and root, then reads eagerly. A trainer site carries only the shared
            /// header and the visitor list.
            /// </summary>
            public MidSiteTrainer(KaitaiStream p__io, Sg.ScenarioObject p__parent = null, Sg p__root = null) : base(p__io)
            {
                m_parent = p__parent;
                m_root = p__root;
                _read();
            }
            private void _read()
            {
                // The trainer has nothing of its own between the Site header and the visitor
                // count, so the count is read immediately after Site.
                _site = new Site(m_io, this, m_root);
                _visitorCount = new IntRecord("SnnnSInnnn", m_io, this, m_root);
                _visitors = new List<SiteVisitor>();
                // With a VisitorCount Value of 2, exactly two SiteVisitor records are read. A
                // Value of zero or less leaves Visitors empty.
                for (var i = 0; i < VisitorCount.Value; i++)
                {
                    _visitors.Add(new SiteVisitor(m_io, this, m_root));
                }
            }
            private Site _site;
            private IntRecord _visitorCount;
            private List<SiteVisitor> _visitors;
            private Sg m_root;
            private Sg.ScenarioObject m_parent;
            public Site Site { get { return _site; } }
            public IntRecord VisitorCount { get { return _visitorCount; } }
            public List<SiteVisitor> Visitors { get { return _visitors; } }
            public Sg M_Root { get { return m_root; } }
            public Sg.ScenarioObject M_Parent { get { return m_parent; } }
        }
        public partial class MidSpellCast : KaitaiStruct
        {
            /// <summary>
            /// Parses a MidSpellCast from the start of the named file, with no parent or root.
            /// </summary>
            public static MidSpellCast FromFile(string fileName)
            {
                return new MidSpellCast(new KaitaiStream(fileName));
            }

            /// <summary>
            /// Stores parent and root, then reads two count-prefixed lists, one after the other, on
            /// the same stream.
            /// </summary>
            public MidSpellCast(KaitaiStream p__io, Sg.ScenarioObject p__parent = null, Sg p__root = null) : base(p__io)
            {
                m_parent = p__parent;
                m_root = p__root;
                _read();
            }
            private void _read()
            {
                // The first count sets how many MidSpellCastItem records go into Items.
                _count = new IntRecord("XXXxxxXXXx", m_io, this, m_root);
                _items = new List<MidSpellCastItem>();
                // Each item is built with this object as its parent, which matches the
                // MidSpellCast parent type that MidSpellCastItem requires.
                for (var i = 0; i < Count.Value; i++)
                {
                    _items.Add(new MidSpellCastItem(m_io, this, m_root));
                }
                // The second count is read only after every entry of the first list, and it uses
                // the same name string as the first. For example, Count 2 followed by ItemCount 1
                // reads 2 items, then the second count, then 1 item into ItemCasts.
                _itemCount = new IntRecord("XXXxxxXXXx", m_io, this, m_root);
                _itemCasts = new List<MidSpellCastItem>();
                // ItemCasts holds the same MidSpellCastItem type as Items, and it is filled only
                // from the entries that follow the second count.
                for (var i = 0; i < ItemCount.Value; i++)
                {
                    _itemCasts.Add(new MidSpellCastItem(m_io, this, m_root));
                }
            }
            /// <summary>
            /// Both lists share one element type but come from separate places in the stream, so
            /// their contents are never merged.
            /// </summary>
            private IntRecord _count;
            private List<MidSpellCastItem> _items;
            private IntRecord _itemCount;
            private List<MidSpellCastItem> _itemCasts;
            private Sg m_root;
            private Sg.ScenarioObject m_parent;
            /// <summary>
            /// Count and ItemCount are the parsed count records themselves. Their Value matches the
            /// length of the list that follows each one when it is read.
            /// </summary>
            public IntRecord Count { get { return _count; } }
            public List<MidSpellCastItem> Items { get { return _items; } }
            public IntRecord ItemCount { get { return _itemCount; } }
            public List<MidSpellCastItem> ItemCasts { get { return _itemCasts; } }
            public Sg M_Root { get { return m_root; } }
            public Sg.ScenarioObject M_Parent { get { return m_parent; } }
        }
        public partial class MidSpellCastItem : KaitaiStruct
        {
            /// <summary>
            /// Parses a single MidSpellCastItem from the start of the named file, with no parent.
            /// </summary>
            public static MidSpellCastItem FromFile(string fileName)
            {
                return new MidSpellCastItem(new KaitaiStream(fileName));
            }

            /// <summary>
            /// The parent parameter is typed as MidSpellCast, so only that class, or a caller
            /// passing null, can own an item.
            /// </summary>
            public MidSpellCastItem(KaitaiStream p__io, Sg.MidSpellCast p__parent = null, Sg p__root = null) : base(p__io)
            {
                m_parent = p__parent;
                m_root = p__root;
                _read();
            }
            private void _read()
            {
                // Three records are read in a fixed order, PLAYER_ID, ORIGIN and TURN_STOP, with
                // no count and no optional parts. The stream advances by exactly their combined
                // size.
                _playerId = new StringRecord("PLAYER_ID", m_io, this, m_root);
                _origin = new StringRecord("ORIGIN", m_io, this, m_root);
                _turnStop = new IntRecord("TURN_STOP", m_io, this, m_root);
            }
            private StringRecord _playerId;
            private StringRecord _origin;
            private IntRecord _turnStop;
            private Sg m_root;
            /// <summary>
            /// A typed back-reference to the owning MidSpellCast. It is null when the item came
            /// from FromFile.
            /// </summary>
            private Sg.MidSpellCast m_parent;
            public StringRecord PlayerId { get { return _playerId; } }
            public StringRecord Origin { get { return _origin; } }
            public IntRecord TurnStop { get { return _turnStop; } }
            public Sg M_Root { get { return m_root; } }
            public Sg.MidSpellCast M_Parent { get { return m_parent; } }
        }
        public partial class MidSpellEffectItem : KaitaiStruct
        {
            /// <summary>
            /// Parses a MidSpellEffectItem from the start of the named file, with no parent or
            /// root.
            /// </summary>
            public static MidSpellEffectItem FromFile(string fileName)
            {
                return new MidSpellEffectItem(new KaitaiStream(fileName));
            }

            /// <summary>
            /// The parent parameter is typed as MidSpellEffects, the list class that builds these
            /// items below.
            /// </summary>
            public MidSpellEffectItem(KaitaiStream p__io, Sg.MidSpellEffects p__parent = null, Sg p__root = null) : base(p__io)
            {
                m_parent = p__parent;
                m_root = p__root;
                _read();
            }
            private void _read()
            {
                // Five fixed records in this order: four strings (UNIT_ID, ORIGIN_ID, MODIF_ID and
                // CASTER_ID), then the TURN_STOP integer. Swapping any two lines would misread
                // every later effect.
                _unitId = new StringRecord("UNIT_ID", m_io, this, m_root);
                _originId = new StringRecord("ORIGIN_ID", m_io, this, m_root);
                _modifId = new StringRecord("MODIF_ID", m_io, this, m_root);
                _casterId = new StringRecord("CASTER_ID", m_io, this, m_root);
                _turnStop = new IntRecord("TURN_STOP", m_io, this, m_root);
            }
            private StringRecord _unitId;
            private StringRecord _originId;
            private StringRecord _modifId;
            private StringRecord _casterId;
            private IntRecord _turnStop;
            private Sg m_root;
            private Sg.MidSpellEffects m_parent;
            public StringRecord UnitId { get { return _unitId; } }
            public StringRecord OriginId { get { return _originId; } }
            public StringRecord ModifId { get { return _modifId; } }
            public StringRecord CasterId { get { return _casterId; } }
            public IntRecord TurnStop { get { return _turnStop; } }
            public Sg M_Root { get { return m_root; } }
            public Sg.MidSpellEffects M_Parent { get { return m_parent; } }
        }
        public partial class MidSpellEffects : KaitaiStruct
        {
            /// <summary>
            /// Parses a MidSpellEffects from the start of the named file, with no parent or root.
            /// </summary>
            public static MidSpellEffects FromFile(string fileName)
            {
                return new MidSpellEffects(new KaitaiStream(fileName));
            }

            /// <summary>
            /// Stores parent and root, then reads a single count-prefixed list of effect items.
            /// </summary>
            public MidSpellEffects(KaitaiStream p__io, Sg.ScenarioObject p__parent = null, Sg p__root = null) : base(p__io)
            {
                m_parent = p__parent;
                m_root = p__root;
                _read();
            }
            private void _read()
            {
                // The count is parsed first, and its Value sets how many MidSpellEffectItem
                // records follow.
                _count = new IntRecord("XXXxxxXXXx", m_io, this, m_root);
                _items = new List<MidSpellEffectItem>();
                // For example, a Count Value of 5 reads five effect items back to back, each with
                // this object as its parent. Zero or less leaves Items empty.
                for (var i = 0; i < Count.Value; i++)
                {
                    _items.Add(new MidSpellEffectItem(m_io, this, m_root));
                }
            }
            private IntRecord _count;
            private List<MidSpellEffectItem> _items;
            private Sg m_root;
            private Sg.ScenarioObject m_parent;
            public IntRecord Count { get { return _count; } }
            public List<MidSpellEffectItem> Items { get { return _items; } }
            public Sg M_Root { get { return m_root; } }
            public Sg.ScenarioObject M_Parent { get { return m_parent; } }
        }
        public partial class MidStack : KaitaiStruct
        {
            /// <summary>
            /// Parses a MidStack from the start of the named file, with no parent or root.
            /// </summary>
            public static MidStack FromFile(string fileName)
            {
                return new MidStack(new KaitaiStream(fileName));
            }

            /// <summary>
            /// Stores parent and root, then reads about thirty records in a fixed order. Everything
            /// after the item list depends on that list having been consumed completely.
            /// </summary>
            public MidStack(KaitaiStream p__io, Sg.ScenarioObject p__parent = null, Sg p__root = null) : base(p__io)
            {
                m_parent = p__parent;
                m_root = p__root;
                _read();
            }
            private void _read()
            {
                // The Group block is read first, before anything that identifies the stack.
                _group = new Group(m_io, this, m_root);
                // The item count sits between Group and STACK_ID, so the stack's own identifier is
                // found only after all ITEM_ID strings.
                _itemCount = new IntRecord("XXXxxxXXXx", m_io, this, m_root);
                _items = new List<StringRecord>();
                // With an ItemCount Value of 3, three ITEM_ID strings are read, and the next
                // record is taken as STACK_ID. A Value of zero moves directly to STACK_ID.
                for (var i = 0; i < ItemCount.Value; i++)
                {
                    _items.Add(new StringRecord("ITEM_ID", m_io, this, m_root));
                }
                _stackId = new StringRecord("STACK_ID", m_io, this, m_root);
                _srctmplId = new StringRecord("SRCTMPL_ID", m_io, this, m_root);
                _leaderId = new StringRecord("LEADER_ID", m_io, this, m_root);
                _leaderAliv = new BoolRecord("LEADR_ALIV", m_io, this, m_root);
                // Position is a nested structure read in place, between the LEADR_ALIV flag and
                // MORALE.
                _position = new Position(m_io, this, m_root);
                _morale = new IntRecord("MORALE", m_io, this, m_root);
                _move = new IntRecord("MOVE", m_io, this, m_root);
                _facing = new IntRecord("FACING", m_io, this, m_root);
                _banner = new StringRecord("BANNER", m_io, this, m_root);
                _tome = new StringRecord("TOME", m_io, this, m_root);
                _battle1 = new StringRecord("BATTLE1", m_io, this, m_root);
                _battle2 = new StringRecord("BATTLE2", m_io, this, m_root);
                _artifact1 = new StringRecord("ARTIFACT1", m_io, this, m_root);
                _artifact2 = new StringRecord("ARTIFACT2", m_io, this, m_root);
                _boots = new StringRecord("BOOTS", m_io, this, m_root);
                _owner = new StringRecord("OWNER", m_io, this, m_root);
                _inside = new StringRecord("INSIDE", m_io, this, m_root);
                _subrace = new StringRecord("SUBRACE", m_io, this, m_root);
                // From here to the end the records are read unconditionally, with no checks for
                // format or version, unlike the template class below.
                _invisible = new BoolRecord("INVISIBLE", m_io, this, m_root);
                _aiIgnore = new BoolRecord("AI_IGNORE", m_io, this, m_root);
                _upgcount = new IntRecord("UPGCOUNT", m_io, this, m_root);
                _order = new IntRecord("ORDER", m_io, this, m_root);
                _orderTarg = new StringRecord("ORDER_TARG", m_io, this, m_root);
                _aiorder = new IntRecord("AIORDER", m_io, this, m_root);
                _aiordertar = new StringRecord("AIORDERTAR", m_io, this, m_root);
                _aipriority = new IntRecord("AIPRIORITY", m_io, this, m_root);
                _creatLvl = new IntRecord("CREAT_LVL", m_io, this, m_root);
                _nbbattle = new IntRecord("NBBATTLE", m_io, this, m_root);
            }
            /// <summary>
            /// Each field corresponds to one step of _read, and all are assigned during
            /// construction. None are optional.
            /// </summary>
            private Group _group;
            private IntRecord _itemCount;
            private List<StringRecord> _items;
            private StringRecord _stackId;
            private StringRecord _srctmplId;
            private StringRecord _leaderId;
            private BoolRecord _leaderAliv;
            private Position _position;
            private IntRecord _morale;
            private IntRecord _move;
            private IntRecord _facing;
            private StringRecord _banner;
            private StringRecord _tome;
            private StringRecord _battle1;
            private StringRecord _battle2;
            private StringRecord _artifact1;
            private StringRecord _artifact2;
            private StringRecord _boots;
            private StringRecord _owner;
            private StringRecord _inside;
            private StringRecord _subrace;
            private BoolRecord _invisible;
            private BoolRecord _aiIgnore;
            private IntRecord _upgcount;
            private IntRecord _order;
            private StringRecord _orderTarg;
            private IntRecord _aiorder;
            private StringRecord _aiordertar;
            private IntRecord _aipriority;
            private IntRecord _creatLvl;
            private IntRecord _nbbattle;
            private Sg m_root;
            private Sg.ScenarioObject m_parent;
            /// <summary>
            /// Read-only getters over the parsed records. The Items list is the same instance that
            /// was built in _read.
            /// </summary>
            public Group Group { get { return _group; } }
            public IntRecord ItemCount { get { return _itemCount; } }
            public List<StringRecord> Items { get { return _items; } }
            public StringRecord StackId { get { return _stackId; } }
            public StringRecord SrctmplId { get { return _srctmplId; } }
            public StringRecord LeaderId { get { return _leaderId; } }
            public BoolRecord LeaderAliv { get { return _leaderAliv; } }
            public Position Position { get { return _position; } }
            public IntRecord Morale { get { return _morale; } }
            public IntRecord Move { get { return _move; } }
            public IntRecord Facing { get { return _facing; } }
            public StringRecord Banner { get { return _banner; } }
            public StringRecord Tome { get { return _tome; } }
            public StringRecord Battle1 { get { return _battle1; } }
            public StringRecord Battle2 { get { return _battle2; } }
            public StringRecord Artifact1 { get { return _artifact1; } }
            public StringRecord Artifact2 { get { return _artifact2; } }
            public StringRecord Boots { get { return _boots; } }
            public StringRecord Owner { get { return _owner; } }
            public StringRecord Inside { get { return _inside; } }
            public StringRecord Subrace { get { return _subrace; } }
            public BoolRecord Invisible { get { return _invisible; } }
            public BoolRecord AiIgnore { get { return _aiIgnore; } }
            public IntRecord Upgcount { get { return _upgcount; } }
            public IntRecord Order { get { return _order; } }
            public StringRecord OrderTarg { get { return _orderTarg; } }
            public IntRecord Aiorder { get { return _aiorder; } }
            public StringRecord Aiordertar { get { return _aiordertar; } }
            public IntRecord Aipriority { get { return _aipriority; } }
            public IntRecord CreatLvl { get { return _creatLvl; } }
            public IntRecord Nbbattle { get { return _nbbattle; } }
            public Sg M_Root { get { return m_root; } }
            public Sg.ScenarioObject M_Parent { get { return m_parent; } }
        }
        public partial class MidStackDestroyed : KaitaiStruct
        {
            /// <summary>
            /// Parses a MidStackDestroyed from the start of the named file, with no parent or root.
            /// </summary>
            public static MidStackDestroyed FromFile(string fileName)
            {
                return new MidStackDestroyed(new KaitaiStream(fileName));
            }

            /// <summary>
            /// Stores parent and root, then reads a single count-prefixed list of destroyed-stack
            /// entries.
            /// </summary>
            public MidStackDestroyed(KaitaiStream p__io, Sg.ScenarioObject p__parent = null, Sg p__root = null) : base(p__io)
            {
                m_parent = p__parent;
                m_root = p__root;
                _read();
            }
            private void _read()
            {
                // The name string given to this count record differs from the one used for the
                // counts in MidSpellCast and MidStack.
                _count = new IntRecord("XxxxXXxxxx", m_io, this, m_root);
                _stacks = new List<MidStackDestroyedEntry>();
                // With a Count Value of 2, two MidStackDestroyedEntry records are read, each with
                // this object as its parent. Zero or less gives an empty Stacks list.
                for (var i = 0; i < Count.Value; i++)
                {
                    _stacks.Add(new MidStackDestroyedEntry(m_io, this, m_root));
                }
            }
            private IntRecord _count;
            private List<MidStackDestroyedEntry> _stacks;
            private Sg m_root;
            private Sg.ScenarioObject m_parent;
            public IntRecord Count { get { return _count; } }
            public List<MidStackDestroyedEntry> Stacks { get { return _stacks; } }
            public Sg M_Root { get { return m_root; } }
            public Sg.ScenarioObject M_Parent { get { return m_parent; } }
        }
        public partial class MidStackDestroyedEntry : KaitaiStruct
        {
            /// <summary>
            /// Parses a single MidStackDestroyedEntry from the start of the named file, with no
            /// parent.
            /// </summary>
            public static MidStackDestroyedEntry FromFile(string fileName)
            {
                return new MidStackDestroyedEntry(new KaitaiStream(fileName));
            }

            /// <summary>
            /// The parent is typed as MidStackDestroyed, the class whose loop creates these
            /// entries.
            /// </summary>
            public MidStackDestroyedEntry(KaitaiStream p__io, Sg.MidStackDestroyed p__parent = null, Sg p__root = null) : base(p__io)
            {
                m_parent = p__parent;
                m_root = p__root;
                _read();
            }
            private void _read()
            {
                // Three strings are read in a fixed order: ID_STACK, ID_KILLER and SRCTMPL_ID. The
                // entry contains nothing else.
                _idStack = new StringRecord("ID_STACK", m_io, this, m_root);
                _idKiller = new StringRecord("ID_KILLER", m_io, this, m_root);
                _srctmplId = new StringRecord("SRCTMPL_ID", m_io, this, m_root);
            }
            private StringRecord _idStack;
            private StringRecord _idKiller;
            private StringRecord _srctmplId;
            private Sg m_root;
            private Sg.MidStackDestroyed m_parent;
            public StringRecord IdStack { get { return _idStack; } }
            public StringRecord IdKiller { get { return _idKiller; } }
            public StringRecord SrctmplId { get { return _srctmplId; } }
            public Sg M_Root { get { return m_root; } }
            public Sg.MidStackDestroyed M_Parent { get { return m_parent; } }
        }
        public partial class MidStackTemplate : KaitaiStruct
        {
            /// <summary>
            /// Parses a MidStackTemplate from the start of the named file, with no parent and no
            /// root.
            /// </summary>
            public static MidStackTemplate FromFile(string fileName)
            {
                return new MidStackTemplate(new KaitaiStream(fileName));
            }

            /// <summary>
            /// Stores parent and root before reading, because _read needs M_Root to decide whether
            /// the last record exists. Here the root has to be non-null for _read to complete.
            /// </summary>
            public MidStackTemplate(KaitaiStream p__io, Sg.ScenarioObject p__parent = null, Sg p__root = null) : base(p__io)
            {
                m_parent = p__parent;
                m_root = p__root;
                _read();
            }
            private void _read()
            {
                // Eight scalar records come first in a fixed order, ending with the ORDER integer,
                // before the unit slots.
                _id = new StringRecord("ID", m_io, this, m_root);
                _owner = new StringRecord("OWNER", m_io, this, m_root);
                _leader = new StringRecord("LEADER", m_io, this, m_root);
                _leaderLvl = new IntRecord("LEADER_LVL", m_io, this, m_root);
                _nameTxt = new StringRecord("NAME_TXT", m_io, this, m_root);
                _orderTarg = new StringRecord("ORDER_TARG", m_io, this, m_root);
                _subrace = new StringRecord("SUBRACE", m_io, this, m_root);
                _order = new IntRecord("ORDER", m_io, this, m_root);
                _units = new List<StackTemplateUnitRecord>();
                // Exactly six unit records are always read, because the loop bound is the constant
                // 6 and no count is stored in the stream.
                for (var i = 0; i < 6; i++)
                {
                    _units.Add(new StackTemplateUnitRecord(m_io, this, m_root));
                }
                _positions = new List<IntRecord>();
                // Six POS_N integers follow, again a fixed number with no count in front of them.
                // The Positions list therefore always ends up with six entries.
                for (var i = 0; i < 6; i++)
                {
                    _positions.Add(new IntRecord("POS_N", m_io, this, m_root));
                }
                // The USE_FACING flag is read and then FACING. Both are read every time, whatever
                // value the flag holds.
                _useFacing = new BoolRecord("USE_FACING", m_io, this, m_root);
                _facing = new IntRecord("FACING", m_io, this, m_root);
                // The modifier list is the template's only list with a count prefix. Its Value
                // sets how many UnitModifier records follow.
                _modifierCount = new IntRecord("XXXxxxXXXx", m_io, this, m_root);
                _modifiers = new List<UnitModifier>();
                // For example, a ModifierCount Value of 2 reads two UnitModifier records, each
                // with this template as its parent. Zero reads none.
                for (var i = 0; i < ModifierCount.Value; i++)
                {
                    _modifiers.Add(new UnitModifier(m_io, this, m_root));
                }
                // AIPRIORITY is read only when the root's NewBody is true. Otherwise no bytes are
                // consumed here and the field stays null, so a template read with NewBody false
                // ends right after its last modifier.
                if (M_Root.NewBody) {
                    _aipriority = new IntRecord("AIPRIORITY", m_io, this, m_root);
                }
            }
            private StringRecord _id;
            private StringRecord _owner;
            private StringRecord _leader;
            private IntRecord _leaderLvl;
            private StringRecord _nameTxt;
            private StringRecord _orderTarg;
            private StringRecord _subrace;
            private IntRecord _order;
            private List<StackTemplateUnitRecord> _units;
            private List<IntRecord> _positions;
            private BoolRecord _useFacing;
            private IntRecord _facing;
            private IntRecord _modifierCount;
            private List<UnitModifier> _modifiers;
            /// <summary>
            /// Remains null whenever the root's NewBody was false during reading.
            /// </summary>
            private IntRecord _aipriority;
            private Sg m_root;
            private Sg.ScenarioObject m_parent;
            /// <summary>
            /// Getters returning the records parsed in _read. They return the same instances that
            /// were stored there.
            /// </summary>
            public StringRecord Id { get { return _id; } }
            public StringRecord Owner { get { return _owner; } }
            public StringRecord Leader { get { return _leader; } }
            public IntRecord LeaderLvl { get { return _leaderLvl; } }
            public StringRecord NameTxt { get { return _nameTxt; } }
            public StringRecord OrderTarg { get { return _orderTarg; } }
            public StringRecord Subrace { get { return _subrace; } }
            public IntRecord Order { get { return _order; } }
        }
    }
}
