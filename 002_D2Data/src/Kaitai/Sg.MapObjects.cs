/*
 * Reads, in sequence, a group of nested records of the Sg structure: subraces, talisman charges,
 * tombs and their entries, units, villages, a header, map blocks, fog and plan lists, mountains
 * entries, player building and spell lists, positions, race info and ruin visiters. Every
 * constructor shown stores its parent and root and then calls _read, which takes fields from the
 * shared KaitaiStream in declaration order. The stream position after one object is where the next
 * begins. Most fields are labelled IntRecord, StringRecord or BoolRecord objects built on that
 * same stream, and list lengths come from a count record read just before the list. A few readers
 * branch on state held by the root: the NewBody flag, the header version or the header signature.
 */
using System;
using System.Collections.Generic;

namespace Kaitai
{

    /// <summary>
    /// A file format that allows players to save their game state during play and to
    /// reload it later to continue the game.
    /// </summary>
    public partial class Sg : KaitaiStruct
    {
        public partial class MidStackTemplate : KaitaiStruct
        {
            /// <summary>
            /// Each getter returns its backing field as is and reads nothing from the stream. Units
            /// and Modifiers hold their own record types, Positions holds plain IntRecord items,
            /// and UseFacing is a single BoolRecord next to a Facing int.
            /// </summary>
            public List<StackTemplateUnitRecord> Units { get { return _units; } }
            public List<IntRecord> Positions { get { return _positions; } }
            public BoolRecord UseFacing { get { return _useFacing; } }
            public IntRecord Facing { get { return _facing; } }
            public IntRecord ModifierCount { get { return _modifierCount; } }
            public List<UnitModifier> Modifiers { get { return _modifiers; } }
            public IntRecord Aipriority { get { return _aipriority; } }
            public Sg M_Root { get { return m_root; } }
            public Sg.ScenarioObject M_Parent { get { return m_parent; } }
        }
        public partial class MidSubrace : KaitaiStruct
        {
            /// <summary>
            /// Opens the named file as a fresh stream and parses one record from its start. Parent
            /// and root stay null, so the result has no link to an enclosing structure; the same
            /// pattern recurs in every class below.
            /// </summary>
            public static MidSubrace FromFile(string fileName)
            {
                return new MidSubrace(new KaitaiStream(fileName));
            }

            /// <summary>
            /// Parsing is eager: when the constructor returns, the stream has already advanced past
            /// all six records of this subrace.
            /// </summary>
            public MidSubrace(KaitaiStream p__io, Sg.ScenarioObject p__parent = null, Sg p__root = null) : base(p__io)
            {
                // Parent and root are stored before _read runs because every record built there is
                // handed m_root. Readers such as MidUnit and MidVillage also consult the root's
                // state during parsing.
                m_parent = p__parent;
                m_root = p__root;
                _read();
            }
            /// <summary>
            /// The constructor calls this once. A second call would read the next six records from
            /// wherever the stream now stands and overwrite every field.
            /// </summary>
            private void _read()
            {
                // Six records in fixed order: ID string, subrace int, player ID string, number
                // int, name text string, banner int. Nothing here seeks, so swapping any two reads
                // would misalign this record and everything read after it.
                _subraceId = new StringRecord("SUBRACE_ID", m_io, this, m_root);
                _subrace = new IntRecord("SUBRACE", m_io, this, m_root);
                _playerId = new StringRecord("PLAYER_ID", m_io, this, m_root);
                _number = new IntRecord("NUMBER", m_io, this, m_root);
                _nameTxt = new StringRecord("NAME_TXT", m_io, this, m_root);
                _banner = new IntRecord("BANNER", m_io, this, m_root);
            }
            private StringRecord _subraceId;
            private IntRecord _subrace;
            private StringRecord _playerId;
            private IntRecord _number;
            private StringRecord _nameTxt;
            private IntRecord _banner;
            private Sg m_root;
            private Sg.ScenarioObject m_parent;
            public StringRecord SubraceId { get { return _subraceId; } }
            public IntRecord Subrace { get { return _subrace; } }
            public StringRecord PlayerId { get { return _playerId; } }
            public IntRecord Number { get { return _number; } }
            public StringRecord NameTxt { get { return _nameTxt; } }
            public IntRecord Banner { get { return _banner; } }
            public Sg M_Root { get { return m_root; } }
            public Sg.ScenarioObject M_Parent { get { return m_parent; } }
        }
        public partial class MidTalismanCharges : KaitaiStruct
        {
            public static MidTalismanCharges FromFile(string fileName)
            {
                return new MidTalismanCharges(new KaitaiStream(fileName));
            }

            /// <summary>
            /// Like the other readers here, this one accepts ScenarioObject as its parent type.
            /// </summary>
            public MidTalismanCharges(KaitaiStream p__io, Sg.ScenarioObject p__parent = null, Sg p__root = null) : base(p__io)
            {
                m_parent = p__parent;
                m_root = p__root;
                _read();
            }
            private void _read()
            {
                // The count is read first and sets the loop length. A value of 0 or below yields
                // an empty list, while 3 reads three TalismanCharge records back to back, each
                // with this object as parent.
                _chargesCount = new IntRecord("XXXxxxXXXx", m_io, this, m_root);
                _charges = new List<TalismanCharge>();
                // ChargesCount.Value is re-read through the property on each pass, but it cannot
                // change during the loop because only _read assigns the field.
                for (var i = 0; i < ChargesCount.Value; i++)
                {
                    _charges.Add(new TalismanCharge(m_io, this, m_root));
                }
            }
            private IntRecord _chargesCount;
            private List<TalismanCharge> _charges;
            private Sg m_root;
            private Sg.ScenarioObject m_parent;
            public IntRecord ChargesCount { get { return _chargesCount; } }
            public List<TalismanCharge> Charges { get { return _charges; } }
            public Sg M_Root { get { return m_root; } }
            public Sg.ScenarioObject M_Parent { get { return m_parent; } }
        }
        public partial class MidTomb : KaitaiStruct
        {
            public static MidTomb FromFile(string fileName)
            {
                return new MidTomb(new KaitaiStream(fileName));
            }

            public MidTomb(KaitaiStream p__io, Sg.ScenarioObject p__parent = null, Sg p__root = null) : base(p__io)
            {
                m_parent = p__parent;
                m_root = p__root;
                _read();
            }
            private void _read()
            {
                // Tomb ID comes first, then a Position, which is two int records (POS_X, POS_Y).
                // These are followed by the QTY_EP count and that many entries.
                _tombId = new StringRecord("TOMB_ID", m_io, this, m_root);
                _position = new Position(m_io, this, m_root);
                _entryCount = new IntRecord("QTY_EP", m_io, this, m_root);
                _entries = new List<MidTombEntry>();
                // An entry count of 2 reads two MidTombEntry records. Each entry receives this
                // tomb as its parent, which is why MidTombEntry's parent type is MidTomb rather
                // than ScenarioObject.
                for (var i = 0; i < EntryCount.Value; i++)
                {
                    _entries.Add(new MidTombEntry(m_io, this, m_root));
                }
            }
            private StringRecord _tombId;
            private Position _position;
            private IntRecord _entryCount;
            private List<MidTombEntry> _entries;
            private Sg m_root;
            private Sg.ScenarioObject m_parent;
            public StringRecord TombId { get { return _tombId; } }
            public Position Position { get { return _position; } }
            public IntRecord EntryCount { get { return _entryCount; } }
            public List<MidTombEntry> Entries { get { return _entries; } }
            public Sg M_Root { get { return m_root; } }
            public Sg.ScenarioObject M_Parent { get { return m_parent; } }
        }
        public partial class MidTombEntry : KaitaiStruct
        {
            public static MidTombEntry FromFile(string fileName)
            {
                return new MidTombEntry(new KaitaiStream(fileName));
            }

            /// <summary>
            /// The parent is typed as MidTomb, matching the way MidTomb constructs its entries.
            /// </summary>
            public MidTombEntry(KaitaiStream p__io, Sg.MidTomb p__parent = null, Sg p__root = null) : base(p__io)
            {
                m_parent = p__parent;
                m_root = p__root;
                _read();
            }
            private void _read()
            {
                // Owner, killer, turn and stack name are read in that order. All four are present
                // in every entry, with no conditions.
                _stackOwner = new StringRecord("STACK_OWNR", m_io, this, m_root);
                _killer = new StringRecord("KILLER", m_io, this, m_root);
                _turn = new IntRecord("TURN", m_io, this, m_root);
                _stackName = new StringRecord("STACK_NAME", m_io, this, m_root);
            }
            private StringRecord _stackOwner;
            private StringRecord _killer;
            private IntRecord _turn;
            private StringRecord _stackName;
            private Sg m_root;
            private Sg.MidTomb m_parent;
            public StringRecord StackOwner { get { return _stackOwner; } }
            public StringRecord Killer { get { return _killer; } }
            public IntRecord Turn { get { return _turn; } }
            public StringRecord StackName { get { return _stackName; } }
            public Sg M_Root { get { return m_root; } }
            public Sg.MidTomb M_Parent { get { return m_parent; } }
        }
        public partial class MidUnit : KaitaiStruct
        {
            public static MidUnit FromFile(string fileName)
            {
                return new MidUnit(new KaitaiStream(fileName));
            }

            public MidUnit(KaitaiStream p__io, Sg.ScenarioObject p__parent = null, Sg p__root = null) : base(p__io)
            {
                m_parent = p__parent;
                m_root = p__root;
                _read();
            }
            private void _read()
            {
                // This is the fixed leading part of a unit: ID, type and level, then a modifier
                // count followed by that many MODIF_ID strings. With a count of 2, two string
                // records sit between the count and CREATION.
                _unitId = new StringRecord("UNIT_ID", m_io, this, m_root);
                _type = new StringRecord("TYPE", m_io, this, m_root);
                _level = new IntRecord("LEVEL", m_io, this, m_root);
                _modifierCount = new IntRecord("XXXxxxXXXx", m_io, this, m_root);
                _modifiers = new List<StringRecord>();
                for (var i = 0; i < ModifierCount.Value; i++)
                {
                    _modifiers.Add(new StringRecord("MODIF_ID", m_io, this, m_root));
                }
                // CREATION, NAME_TXT and TRANSF are always read, whatever the modifier count was.
                _creation = new IntRecord("CREATION", m_io, this, m_root);
                _nameTxt = new StringRecord("NAME_TXT", m_io, this, m_root);
                _transf = new BoolRecord("TRANSF", m_io, this, m_root);
                // TRANSF gates the next five records. Only when its Value equals exactly 1 are
                // ORIGTYPEID, KEEP_HP, ORIG_XP, HP_BEFORE and HP_BEF_MAX read, in that order. For
                // any other value none of them is read, their fields stay null, and parsing moves
                // on to the DYNLEVEL check.
                if (Transf.Value == 1) {
                    _origTypeId = new StringRecord("ORIGTYPEID", m_io, this, m_root);
                }
                if (Transf.Value == 1) {
                    _keepHp = new BoolRecord("KEEP_HP", m_io, this, m_root);
                }
                if (Transf.Value == 1) {
                    _origXp = new IntRecord("ORIG_XP", m_io, this, m_root);
                }
                if (Transf.Value == 1) {
                    _hpBefore = new IntRecord("HP_BEFORE", m_io, this, m_root);
                }
                if (Transf.Value == 1) {
                    _hpBeforeMax = new IntRecord("HP_BEF_MAX", m_io, this, m_root);
                }
                // NewBody is tested first, so the cast of Header.Data to MidfileHeader runs only
                // when NewBody is false. In that case a Data of another type throws
                // InvalidCastException. The root must be non-null here, and FromFile leaves it
                // null. Example: NewBody false with header version 35 reads DYNLEVEL; version 0
                // skips it and goes straight to HP.
                if (M_Root.NewBody || ((MidfileHeader) M_Root.Header.Data).Version == 35) {
                    _dynlevel = new BoolRecord("DYNLEVEL", m_io, this, m_root);
                }
                // HP and then XP close the unit and are read on every path, after whichever
                // optional records were present.
                _hp = new IntRecord("HP", m_io, this, m_root);
                _xp = new IntRecord("XP", m_io, this, m_root);
            }
            /// <summary>
            /// The five transform fields and _dynlevel stay null whenever their condition was
            /// false, so code reading OrigTypeId, KeepHp, OrigXp, HpBefore, HpBeforeMax or Dynlevel
            /// must check for null first.
            /// </summary>
            private StringRecord _unitId;
            private StringRecord _type;
            private IntRecord _level;
            private IntRecord _modifierCount;
            private List<StringRecord> _modifiers;
            private IntRecord _creation;
            private StringRecord _nameTxt;
            private BoolRecord _transf;
            private StringRecord _origTypeId;
            private BoolRecord _keepHp;
            private IntRecord _origXp;
            private IntRecord _hpBefore;
            private IntRecord _hpBeforeMax;
            private BoolRecord _dynlevel;
            private IntRecord _hp;
            private IntRecord _xp;
            private Sg m_root;
            private Sg.ScenarioObject m_parent;
            public StringRecord UnitId { get { return _unitId; } }
            public StringRecord Type { get { return _type; } }
            public IntRecord Level { get { return _level; } }
            public IntRecord ModifierCount { get { return _modifierCount; } }
            public List<StringRecord> Modifiers { get { return _modifiers; } }
            public IntRecord Creation { get { return _creation; } }
            public StringRecord NameTxt { get { return _nameTxt; } }
            public BoolRecord Transf { get { return _transf; } }
            public StringRecord OrigTypeId { get { return _origTypeId; } }
            public BoolRecord KeepHp { get { return _keepHp; } }
            public IntRecord OrigXp { get { return _origXp; } }
            public IntRecord HpBefore { get { return _hpBefore; } }
            public IntRecord HpBeforeMax { get { return _hpBeforeMax; } }
            public BoolRecord Dynlevel { get { return _dynlevel; } }
            public IntRecord Hp { get { return _hp; } }
            public IntRecord Xp { get { return _xp; } }
            public Sg M_Root { get { return m_root; } }
            public Sg.ScenarioObject M_Parent { get { return m_parent; } }
        }
        public partial class MidVillage : KaitaiStruct
        {
            /// <summary>
            /// As in the other readers, the new stream gets no root, and this reader dereferences
            /// M_Root.Header while parsing.
            /// </summary>
            public static MidVillage FromFile(string fileName)
            {
                return new MidVillage(new KaitaiStream(fileName));
            }

            public MidVillage(KaitaiStream p__io, Sg.ScenarioObject p__parent = null, Sg p__root = null) : base(p__io)
            {
                m_parent = p__parent;
                m_root = p__root;
                _read();
            }
            private void _read()
            {
                // A village begins with an embedded City object built on the same stream, then an
                // item count and that many ITEM_ID strings.
                _city = new City(m_io, this, m_root);
                _itemCount = new IntRecord("XXXxxxXXXx", m_io, this, m_root);
                _items = new List<StringRecord>();
                for (var i = 0; i < ItemCount.Value; i++)
                {
                    _items.Add(new StringRecord("ITEM_ID", m_io, this, m_root));
                }
                // A fixed run follows, always present: AIPRIORITY, PROTECT_B (a string), REGEN_B,
                // MORALE, GROWTH_T and SIZE, then four bool records.
                _aipriority = new IntRecord("AIPRIORITY", m_io, this, m_root);
                _protectB = new StringRecord("PROTECT_B", m_io, this, m_root);
                _regenB = new IntRecord("REGEN_B", m_io, this, m_root);
                _morale = new IntRecord("MORALE", m_io, this, m_root);
                _growthT = new IntRecord("GROWTH_T", m_io, this, m_root);
                _size = new IntRecord("SIZE", m_io, this, m_root);
                _pOUn = new BoolRecord("P_O_UN", m_io, this, m_root);
                _pOHe = new BoolRecord("P_O_HE", m_io, this, m_root);
                _pOHu = new BoolRecord("P_O_HU", m_io, this, m_root);
                _pODw = new BoolRecord("P_O_DW", m_io, this, m_root);
                // This is an ordinal, case-sensitive string comparison. Only this signature adds
                // P_O_EL between P_O_DW and RIOT_T. For any other signature _pOEl stays null and
                // RIOT_T is read right after P_O_DW.
                if (M_Root.Header.Signature == "D2EESFISIG") {
                    _pOEl = new BoolRecord("P_O_EL", m_io, this, m_root);
                }
                // RIOT_T is the last record of a village and is read on both paths.
                _riotT = new IntRecord("RIOT_T", m_io, this, m_root);
            }
            private City _city;
            private IntRecord _itemCount;
            private List<StringRecord> _items;
            private IntRecord _aipriority;
            private StringRecord _protectB;
            private IntRecord _regenB;
            private IntRecord _morale;
            private IntRecord _growthT;
            private IntRecord _size;
            private BoolRecord _pOUn;
            private BoolRecord _pOHe;
            private BoolRecord _pOHu;
            private BoolRecord _pODw;
            /// <summary>
            /// This field is null unless the signature test above matched.
            /// </summary>
            private BoolRecord _pOEl;
            private IntRecord _riotT;
            private Sg m_root;
            private Sg.ScenarioObject m_parent;
            public City City { get { return _city; } }
            public IntRecord ItemCount { get { return _itemCount; } }
            public List<StringRecord> Items { get { return _items; } }
            public IntRecord Aipriority { get { return _aipriority; } }
            public StringRecord ProtectB { get { return _protectB; } }
            public IntRecord RegenB { get { return _regenB; } }
            public IntRecord Morale { get { return _morale; } }
            public IntRecord GrowthT { get { return _growthT; } }
            public IntRecord Size { get { return _size; } }
            public BoolRecord POUn { get { return _pOUn; } }
            public BoolRecord POHe { get { return _pOHe; } }
            public BoolRecord POHu { get { return _pOHu; } }
            public BoolRecord PODw { get { return _pODw; } }
            /// <summary>
            /// Present only on files whose header signature is &quot;D2EESFISIG&quot;.
            /// </summary>
            public BoolRecord POEl { get { return _pOEl; } }
            public IntRecord RiotT { get { return _riotT; } }
            public Sg M_Root { get { return m_root; } }
            public Sg.ScenarioObject M_Parent { get { return m_parent; } }
        }
        public partial class MidfileHeader : KaitaiStruct
        {
            public static MidfileHeader FromFile(string fileName)
            {
                return new MidfileHeader(new KaitaiStream(fileName));
            }

            public MidfileHeader(KaitaiStream p__io, Sg.SgHeader p__parent = null, Sg p__root = null) : base(p__io)
            {
                m_parent = p__parent;
                m_root = p__root;
                _read();
            }
            private void _read()
            {
                // This header is read as raw bytes rather than labelled records: 6 bytes, then a
                // 2-byte little-endian version, then a block whose length depends on that version.
                _zeroes = m_io.ReadBytes(6);
                _version = m_io.ReadU2le();
                // Version 0 takes 2981 bytes and any other version takes 2725. For example,
                // version 35 gives 6 + 2 + 2725 = 2733 bytes in all, and version 0 gives 6 + 2 +
                // 2981 = 2989.
                _unknown = m_io.ReadBytes((Version == 0 ? 2981 : 2725));
            }
            private byte[] _zeroes;
            private ushort _version;
            private byte[] _unknown;
            private Sg m_root;
            private Sg.SgHeader m_parent;
            public byte[] Zeroes { get { return _zeroes; } }
            /// <summary>
            /// MidUnit reads this value through the root header, via a cast of Header.Data, to
            /// decide whether DYNLEVEL is present.
            /// </summary>
            public ushort Version { get { return _version; } }
            public byte[] Unknown { get { return _unknown; } }
            public Sg M_Root { get { return m_root; } }
            public Sg.SgHeader M_Parent { get { return m_parent; } }
        }
        public partial class MidgardMap : KaitaiStruct
        {
            public static MidgardMap FromFile(string fileName)
            {
                return new MidgardMap(new KaitaiStream(fileName));
            }

            public MidgardMap(KaitaiStream p__io, Sg.ScenarioObject p__parent = null, Sg p__root = null) : base(p__io)
            {
                m_parent = p__parent;
                m_root = p__root;
                _read();
            }
            private void _read()
            {
                // A single int record is the entire content of this object; nothing else is taken
                // from the stream.
                _unknown = new IntRecord("XXXxxxXXXx", m_io, this, m_root);
            }
            private IntRecord _unknown;
            private Sg m_root;
            private Sg.ScenarioObject m_parent;
            public IntRecord Unknown { get { return _unknown; } }
            public Sg M_Root { get { return m_root; } }
            public Sg.ScenarioObject M_Parent { get { return m_parent; } }
        }
        public partial class MidgardMapBlock : KaitaiStruct
        {
            public static MidgardMapBlock FromFile(string fileName)
            {
                return new MidgardMapBlock(new KaitaiStream(fileName));
            }

            public MidgardMapBlock(KaitaiStream p__io, Sg.ScenarioObject p__parent = null, Sg p__root = null) : base(p__io)
            {
                m_parent = p__parent;
                m_root = p__root;
                _read();
            }
            private void _read()
            {
                // The block ID string comes first, then BLOCKDATA, whose value sets how many tiles
                // follow.
                _blockid = new StringRecord("BLOCKID", m_io, this, m_root);
                _blockdata = new IntRecord("BLOCKDATA", m_io, this, m_root);
                _tiles = new List<Tile>();
                // BLOCKDATA is divided by 4 with integer division to get the tile count. A value
                // of 32 yields 8 Tile records, 30 yields 7, and anything below 4 yields none. Each
                // Tile gets this block as its parent.
                for (var i = 0; i < (Blockdata.Value / 4); i++)
                {
                    _tiles.Add(new Tile(m_io, this, m_root));
                }
            }
            private StringRecord _blockid;
            private IntRecord _blockdata;
            private List<Tile> _tiles;
            private Sg m_root;
            private Sg.ScenarioObject m_parent;
            public StringRecord Blockid { get { return _blockid; } }
            public IntRecord Blockdata { get { return _blockdata; } }
            public List<Tile> Tiles { get { return _tiles; } }
            public Sg M_Root { get { return m_root; } }
            public Sg.ScenarioObject M_Parent { get { return m_parent; } }
        }
        public partial class MidgardMapFog : KaitaiStruct
        {
            public static MidgardMapFog FromFile(string fileName)
            {
                return new MidgardMapFog(new KaitaiStream(fileName));
            }

            public MidgardMapFog(KaitaiStream p__io, Sg.ScenarioObject p__parent = null, Sg p__root = null) : base(p__io)
            {
                m_parent = p__parent;
                m_root = p__root;
                _read();
            }
            private void _read()
            {
                // A count followed by that many FogEntry records, with nothing else read. A count
                // of 0 leaves Entries empty but not null.
                _count = new IntRecord("XXXxxxXXXx", m_io, this, m_root);
                _entries = new List<FogEntry>();
                for (var i = 0; i < Count.Value; i++)
                {
                    _entries.Add(new FogEntry(m_io, this, m_root));
                }
            }
            private IntRecord _count;
            private List<FogEntry> _entries;
            private Sg m_root;
            private Sg.ScenarioObject m_parent;
            public IntRecord Count { get { return _count; } }
            public List<FogEntry> Entries { get { return _entries; } }
            public Sg M_Root { get { return m_root; } }
            public Sg.ScenarioObject M_Parent { get { return m_parent; } }
        }
        public partial class MidgardPlan : KaitaiStruct
        {
            public static MidgardPlan FromFile(string fileName)
            {
                return new MidgardPlan(new KaitaiStream(fileName));
            }

            public MidgardPlan(KaitaiStream p__io, Sg.ScenarioObject p__parent = null, Sg p__root = null) : base(p__io)
            {
                m_parent = p__parent;
                m_root = p__root;
                _read();
            }
            private void _read()
            {
                // An int record is read and stored before the count, and the loop length comes
                // from the second record only. Both are consumed on every read, so the first
                // cannot be skipped without shifting the entries.
                _unknown = new IntRecord("XXXxxxXXXx", m_io, this, m_root);
                _count = new IntRecord("XXXxxxXXXx", m_io, this, m_root);
                _entries = new List<PlanEntry>();
                // Each PlanEntry receives this plan as parent, which matches PlanEntry's
                // constructor signature.
                for (var i = 0; i < Count.Value; i++)
                {
                    _entries.Add(new PlanEntry(m_io, this, m_root));
                }
            }
            private IntRecord _unknown;
            private IntRecord _count;
            private List<PlanEntry> _entries;
            private Sg m_root;
            private Sg.ScenarioObject m_parent;
            public IntRecord Unknown { get { return _unknown; } }
            public IntRecord Count { get { return _count; } }
            public List<PlanEntry> Entries { get { return _entries; } }
            public Sg M_Root { get { return m_root; } }
            public Sg.ScenarioObject M_Parent { get { return m_parent; } }
        }
        public partial class MountainsEntry : KaitaiStruct
        {
            public static MountainsEntry FromFile(string fileName)
            {
                return new MountainsEntry(new KaitaiStream(fileName));
            }

            /// <summary>
            /// The parent is typed as MidMountains.
            /// </summary>
            public MountainsEntry(KaitaiStream p__io, Sg.MidMountains p__parent = null, Sg p__root = null) : base(p__io)
            {
                m_parent = p__parent;
                m_root = p__root;
                _read();
            }
            private void _read()
            {
                // ID_MOUNT, then Size and Position objects built on the same stream, then IMAGE
                // and RACE. The nested objects sit between the first and last int records, so
                // their reads must stay in this position.
                _idMount = new IntRecord("ID_MOUNT", m_io, this, m_root);
                _size = new Size(m_io, this, m_root);
                _position = new Position(m_io, this, m_root);
                _image = new IntRecord("IMAGE", m_io, this, m_root);
                _race = new IntRecord("RACE", m_io, this, m_root);
            }
            private IntRecord _idMount;
            private Size _size;
            private Position _position;
            private IntRecord _image;
            private IntRecord _race;
            private Sg m_root;
            private Sg.MidMountains m_parent;
            public IntRecord IdMount { get { return _idMount; } }
            public Size Size { get { return _size; } }
            public Position Position { get { return _position; } }
            public IntRecord Image { get { return _image; } }
            public IntRecord Race { get { return _race; } }
            public Sg M_Root { get { return m_root; } }
            public Sg.MidMountains M_Parent { get { return m_parent; } }
        }
        public partial class PlanEntry : KaitaiStruct
        {
            public static PlanEntry FromFile(string fileName)
            {
                return new PlanEntry(new KaitaiStream(fileName));
            }

            public PlanEntry(KaitaiStream p__io, Sg.MidgardPlan p__parent = null, Sg p__root = null) : base(p__io)
            {
                m_parent = p__parent;
                m_root = p__root;
                _read();
            }
            private void _read()
            {
                // A Position (POS_X then POS_Y) is followed by one ELEMENT string, pairing each
                // plan entry's coordinate with a string record.
                _position = new Position(m_io, this, m_root);
                _element = new StringRecord("ELEMENT", m_io, this, m_root);
            }
            private Position _position;
            private StringRecord _element;
            private Sg m_root;
            private Sg.MidgardPlan m_parent;
            public Position Position { get { return _position; } }
            public StringRecord Element { get { return _element; } }
            public Sg M_Root { get { return m_root; } }
            public Sg.MidgardPlan M_Parent { get { return m_parent; } }
        }
        public partial class PlayerBuildings : KaitaiStruct
        {
            public static PlayerBuildings FromFile(string fileName)
            {
                return new PlayerBuildings(new KaitaiStream(fileName));
            }

            public PlayerBuildings(KaitaiStream p__io, Sg.ScenarioObject p__parent = null, Sg p__root = null) : base(p__io)
            {
                m_parent = p__parent;
                m_root = p__root;
                _read();
            }
            private void _read()
            {
                // A count record, then that many BUILD_ID strings. A count of 0 or below reads
                // nothing further and leaves an empty list.
                _buildingsCount = new IntRecord("XxxxXXxxxx", m_io, this, m_root);
                _buildings = new List<StringRecord>();
                for (var i = 0; i < BuildingsCount.Value; i++)
                {
                    _buildings.Add(new StringRecord("BUILD_ID", m_io, this, m_root));
                }
            }
            private IntRecord _buildingsCount;
            private List<StringRecord> _buildings;
            private Sg m_root;
            private Sg.ScenarioObject m_parent;
            public IntRecord BuildingsCount { get { return _buildingsCount; } }
            public List<StringRecord> Buildings { get { return _buildings; } }
            public Sg M_Root { get { return m_root; } }
            public Sg.ScenarioObject M_Parent { get { return m_parent; } }
        }
        public partial class PlayerKnownSpells : KaitaiStruct
        {
            public static PlayerKnownSpells FromFile(string fileName)
            {
                return new PlayerKnownSpells(new KaitaiStream(fileName));
            }

            public PlayerKnownSpells(KaitaiStream p__io, Sg.ScenarioObject p__parent = null, Sg p__root = null) : base(p__io)
            {
                m_parent = p__parent;
                m_root = p__root;
                _read();
            }
            private void _read()
            {
                // The same count-then-list shape as the buildings reader, here with SPELL_ID
                // strings.
                _spellsCount = new IntRecord("XXXxxxXXXx", m_io, this, m_root);
                _spells = new List<StringRecord>();
                for (var i = 0; i < SpellsCount.Value; i++)
                {
                    _spells.Add(new StringRecord("SPELL_ID", m_io, this, m_root));
                }
            }
            private IntRecord _spellsCount;
            private List<StringRecord> _spells;
            private Sg m_root;
            private Sg.ScenarioObject m_parent;
            public IntRecord SpellsCount { get { return _spellsCount; } }
            public List<StringRecord> Spells { get { return _spells; } }
            public Sg M_Root { get { return m_root; } }
            public Sg.ScenarioObject M_Parent { get { return m_parent; } }
        }
        public partial class Position : KaitaiStruct
        {
            public static Position FromFile(string fileName)
            {
                return new Position(new KaitaiStream(fileName));
            }

            /// <summary>
            /// The parent is the general KaitaiStruct type because MidTomb, MountainsEntry and
            /// PlanEntry in this file all embed a Position. A caller must cast M_Parent to find
            /// which one it is.
            /// </summary>
            public Position(KaitaiStream p__io, KaitaiStruct p__parent = null, Sg p__root = null) : base(p__io)
            {
                m_parent = p__parent;
                m_root = p__root;
                _read();
            }
            private void _read()
            {
                // X is read before Y, so a position always takes two consecutive int records in
                // the enclosing object's stream.
                _x = new IntRecord("POS_X", m_io, this, m_root);
                _y = new IntRecord("POS_Y", m_io, this, m_root);
            }
            private IntRecord _x;
            private IntRecord _y;
            private Sg m_root;
            private KaitaiStruct m_parent;
            public IntRecord X { get { return _x; } }
            public IntRecord Y { get { return _y; } }
            public Sg M_Root { get { return m_root; } }
            public KaitaiStruct M_Parent { get { return m_parent; } }
        }
        public partial class RaceInfo : KaitaiStruct
        {
            public static RaceInfo FromFile(string fileName)
            {
                return new RaceInfo(new KaitaiStream(fileName));
            }

            /// <summary>
            /// This is a fixed-size entry of 4 + 36 = 40 bytes, read raw rather than as labelled
            /// records. Its parent is typed as D2eeHeader.
            /// </summary>
            public RaceInfo(KaitaiStream p__io, Sg.D2eeHeader p__parent = null, Sg p__root = null) : base(p__io)
            {
                m_parent = p__parent;
                m_root = p__root;
                _read();
            }
            private void _read()
            {
                // The race ID is an unsigned 32-bit little-endian integer, followed by 36 bytes
                // kept as a raw array. n consecutive entries therefore span 40 × n bytes.
                _raceId = m_io.ReadU4le();
                _unknown = m_io.ReadBytes(36);
            }
            private uint _raceId;
            private byte[] _unknown;
            private Sg m_root;
            private Sg.D2eeHeader m_parent;
            public uint RaceId { get { return _raceId; } }
            public byte[] Unknown { get { return _unknown; } }
            public Sg M_Root { get { return m_root; } }
            public Sg.D2eeHeader M_Parent { get { return m_parent; } }
        }
        public partial class RuinVisiter : KaitaiStruct
        {
            public static RuinVisiter FromFile(string fileName)
            {
                return new RuinVisiter(new KaitaiStream(fileName));
            }

            /// <summary>
            /// The parent is typed as MidRuin.
            /// </summary>
            public RuinVisiter(KaitaiStream p__io, Sg.MidRuin p__parent = null, Sg p__root = null) : base(p__io)
            {
                m_parent = p__parent;
                m_root = p__root;
                _read();
            }
            private void _read()
            {
                // Two string records: the ruin ID first, then the visiter ID. Neither is
                // conditional.
                _ruinId = new StringRecord("RUIN_ID", m_io, this, m_root);
                _visiter = new StringRecord("VISITER", m_io, this, m_root);
            }
            private StringRecord _ruinId;
            private StringRecord _visiter;
            private Sg m_root;
            private Sg.MidRuin m_parent;
            public StringRecord RuinId { get { return _ruinId; } }
            public StringRecord Visiter { get { return _visiter; } }
            public Sg M_Root { get { return m_root; } }
            public Sg.MidRuin M_Parent { get { return m_parent; } }
        }
    }
}
