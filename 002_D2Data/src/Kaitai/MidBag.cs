/*
 * Parses the scenario-object payloads of an Sg stream. Each nested type reads a fixed sequence of
 * labelled integer, string, bool, bank and position records from the shared KaitaiStream inside
 * its constructor, so an object is fully populated once it is built. Counted collections read a
 * count record first and then that many child structures. A few fields are read only when the
 * root's header signature matches a constant or the root's NewBody flag is set. Every type keeps
 * references to its parent and to the Sg root, and field order mirrors stream order, so
 * rearranging reads misaligns every later record.
 */
using System;
using System.Collections.Generic;
using Kaitai;

namespace Kaitai
{
    public partial class Sg : KaitaiStruct
    {
        public partial class MidBag : KaitaiStruct
        {
            /// <summary>
            /// Each record property is set by _read. The getters only return the stored references
            /// and do no parsing of their own.
            /// </summary>
            public StringRecord BagId { get { return _bagId; } }
            public Position Position { get { return _position; } }
            public IntRecord Image { get { return _image; } }
            public IntRecord Aipriority { get { return _aipriority; } }
            public IntRecord ItemCount { get { return _itemCount; } }
            /// <summary>
            /// After _read this holds exactly ItemCount.Value entries, or none when that value is
            /// zero or negative.
            /// </summary>
            public List<Sg.StringRecord> Items { get { return _items; } }
            public Sg M_Root { get { return m_root; } }
            public Sg.ScenarioObject M_Parent { get { return m_parent; } }
            /// <summary>
            /// Reads the bag's fields in stream order: the BAG_ID string, a position, the IMAGE and
            /// AIPRIORITY integers, then a count followed by that many ITEM_ID strings. Each call
            /// consumes bytes from m_io, so swapping two lines would make every later record read
            /// from the wrong offset.
            /// </summary>
            private void _read()
            {
                _bagId = new Sg.StringRecord("BAG_ID", m_io, this, m_root);
                _position = new Sg.Position(m_io, this, m_root);
                _image = new Sg.IntRecord("IMAGE", m_io, this, m_root);
                _aipriority = new Sg.IntRecord("AIPRIORITY", m_io, this, m_root);
                // This integer is used only as the bound of the loop below, and its label string
                // is passed through as it stands.
                _itemCount = new Sg.IntRecord("XXXxxxXXXx", m_io, this, m_root);
                _items = new List<Sg.StringRecord>();
                // The bound is re-read from ItemCount on each iteration. With Value 3 the loop
                // reads three ITEM_ID records and stops; with Value 0 it reads nothing and leaves
                // the list empty.
                for (var i = 0; i < ItemCount.Value; i++)
                {
                    _items.Add(new Sg.StringRecord("ITEM_ID", m_io, this, m_root));
                }
            }
        }

        /// <summary>
        /// Reads a crystal object as four consecutive records: the CRYSTAL_ID string, an integer
        /// stored in _reource, a position and an AIPRIORITY integer. It has no conditional or
        /// repeated fields, so its length in the stream is the sum of those four records.
        /// </summary>
        public class MidCrystal : KaitaiStruct
        {
            private Sg.StringRecord _crystalId;
            private Sg.IntRecord _reource;
            private Sg.Position _position;
            private Sg.IntRecord _aipriority;
            private Sg m_root;
            private Sg.ScenarioObject m_parent;

            /// <summary>
            /// Opens the named file as a new KaitaiStream and parses one instance from its start,
            /// with both parent and root left null.
            /// </summary>
            public static MidCrystal FromFile(string fileName)
            {
                return new MidCrystal(new KaitaiStream(fileName));
            }


            /// <summary>
            /// Parent and root are stored before _read runs because every record constructor
            /// receives m_root, and some sibling types read root flags while parsing. Assigning
            /// them afterwards would hand null to every child record.
            /// </summary>
            public MidCrystal(KaitaiStream p__io, Sg.ScenarioObject p__parent = null, Sg p__root = null) : base(p__io)
            {
                m_parent = p__parent;
                m_root = p__root;
                _read();
            }
            /// <summary>
            /// Consumes the crystal's records in fixed order from the current stream position,
            /// leaving the stream just after the AIPRIORITY record.
            /// </summary>
            private void _read()
            {
                _crystalId = new Sg.StringRecord("CRYSTAL_ID", m_io, this, m_root);
                _reource = new Sg.IntRecord("RESOURCE", m_io, this, m_root);
                _position = new Sg.Position(m_io, this, m_root);
                _aipriority = new Sg.IntRecord("AIPRIORITY", m_io, this, m_root);
            }
            public StringRecord CrystalId { get { return _crystalId; } }
            public IntRecord Reource { get { return _reource; } }
            public Position Position { get { return _position; } }
            public IntRecord Aipriority { get { return _aipriority; } }
            public Sg M_Root { get { return m_root; } }
            public Sg.ScenarioObject M_Parent { get { return m_parent; } }
        }
        /// <summary>
        /// Reads a diplomacy block: one count record followed by that many DiplomacyEntry
        /// structures, each built on the same stream with this object as parent.
        /// </summary>
        public class MidDiplomacy : KaitaiStruct
        {
            private Sg.IntRecord _count;
            private List<Sg.DiplomacyEntry> _entries;
            private Sg m_root;
            private Sg.ScenarioObject m_parent;

            public static MidDiplomacy FromFile(string fileName)
            {
                return new MidDiplomacy(new KaitaiStream(fileName));
            }


            public MidDiplomacy(KaitaiStream p__io, Sg.ScenarioObject p__parent = null, Sg p__root = null) : base(p__io)
            {
                m_parent = p__parent;
                m_root = p__root;
                _read();
            }
            private void _read()
            {
                _count = new Sg.IntRecord("XXXxxxXXXx", m_io, this, m_root);
                _entries = new List<Sg.DiplomacyEntry>();
                // With Count.Value 4 the loop builds four entries in stream order. A zero or
                // negative value leaves Entries as an empty list rather than null.
                for (var i = 0; i < Count.Value; i++)
                {
                    _entries.Add(new Sg.DiplomacyEntry(m_io, this, m_root));
                }
            }
            public IntRecord Count { get { return _count; } }
            /// <summary>
            /// Index order matches stream order, so Entries[0] is the first entry read after the
            /// count.
            /// </summary>
            public List<Sg.DiplomacyEntry> Entries { get { return _entries; } }
            public Sg M_Root { get { return m_root; } }
            public Sg.ScenarioObject M_Parent { get { return m_parent; } }
        }
        /// <summary>
        /// Reads an event definition. It reads ID and NAME_TXT strings, flags labelled HUMAN
        /// through NEUTRAL, a matching run of VER-prefixed flags, then ENABLED and OCCUR_ONCE flags
        /// and CHANCE and ORDER integers. It ends with a counted list of EventCondition and a
        /// counted list of EventEffect. The ELF and VERELF flags are present only when the root
        /// header signature equals the compared constant, so the layout differs between signatures.
        /// </summary>
        public class MidEvent : KaitaiStruct
        {
            private Sg.StringRecord _id;
            private Sg.StringRecord _nameTxt;
            private Sg.BoolRecord _human;
            private Sg.BoolRecord _dwarf;
            private Sg.BoolRecord _undead;
            private Sg.BoolRecord _heretic;
            private Sg.BoolRecord _neutral;
            private Sg.BoolRecord _elf;
            /// <summary>
            /// The VER-prefixed flags follow the plain flags as a separate run rather than
            /// interleaved with them, so each group is contiguous in the stream.
            /// </summary>
            private Sg.BoolRecord _verhuman;
            private Sg.BoolRecord _verdwarf;
            private Sg.BoolRecord _verundead;
            private Sg.BoolRecord _verheretic;
            private Sg.BoolRecord _verneutral;
            private Sg.BoolRecord _verelf;
            private Sg.BoolRecord _enabled;
            private Sg.BoolRecord _occurOnce;
            private Sg.IntRecord _chance;
            private Sg.IntRecord _order;
            private Sg.IntRecord _condQty;
            private List<Sg.EventCondition> _conditions;
            private Sg.IntRecord _effectQty;
            private List<Sg.EventEffect> _effects;
            private Sg m_root;
            private Sg.ScenarioObject m_parent;

            public static MidEvent FromFile(string fileName)
            {
                return new MidEvent(new KaitaiStream(fileName));
            }


            /// <summary>
            /// The root must be non-null for this type, because _read dereferences M_Root.Header
            /// before the ELF flag.
            /// </summary>
            public MidEvent(KaitaiStream p__io, Sg.ScenarioObject p__parent = null, Sg p__root = null) : base(p__io)
            {
                m_parent = p__parent;
                m_root = p__root;
                _read();
            }
            private void _read()
            {
                _id = new Sg.StringRecord("ID", m_io, this, m_root);
                _nameTxt = new Sg.StringRecord("NAME_TXT", m_io, this, m_root);
                _human = new Sg.BoolRecord("HUMAN", m_io, this, m_root);
                _dwarf = new Sg.BoolRecord("DWARF", m_io, this, m_root);
                _undead = new Sg.BoolRecord("UNDEAD", m_io, this, m_root);
                _heretic = new Sg.BoolRecord("HERETIC", m_io, this, m_root);
                _neutral = new Sg.BoolRecord("NEUTRAL", m_io, this, m_root);
                // When the signature does not match, no bytes are consumed and _elf stays null, so
                // callers of Elf must handle null. The VERHUMAN record is then read where ELF
                // would otherwise have been.
                if (M_Root.Header.Signature == "D2EESFISIG")
                {
                    _elf = new Sg.BoolRecord("ELF", m_io, this, m_root);
                }
                _verhuman = new Sg.BoolRecord("VERHUMAN", m_io, this, m_root);
                _verdwarf = new Sg.BoolRecord("VERDWARF", m_io, this, m_root);
                _verundead = new Sg.BoolRecord("VERUNDEAD", m_io, this, m_root);
                _verheretic = new Sg.BoolRecord("VERHERETIC", m_io, this, m_root);
                _verneutral = new Sg.BoolRecord("VERNEUTRAL", m_io, this, m_root);
                // Uses the same signature test as for ELF, so for a given root both conditional
                // flags are read together or neither is.
                if (M_Root.Header.Signature == "D2EESFISIG")
                {
                    _verelf = new Sg.BoolRecord("VERELF", m_io, this, m_root);
                }
                _enabled = new Sg.BoolRecord("ENABLED", m_io, this, m_root);
                _occurOnce = new Sg.BoolRecord("OCCUR_ONCE", m_io, this, m_root);
                _chance = new Sg.IntRecord("CHANCE", m_io, this, m_root);
                _order = new Sg.IntRecord("ORDER", m_io, this, m_root);
                // The condition count sits directly before its conditions, and the effect count
                // comes only after all conditions. Effects therefore cannot be reached without
                // first reading every condition.
                _condQty = new Sg.IntRecord("COND_QTY", m_io, this, m_root);
                _conditions = new List<Sg.EventCondition>();
                // Example: with CondQty.Value 2 and EffectQty.Value 0, this reads two
                // EventCondition structures, then the EFFECT_QTY record, and leaves Effects empty.
                for (var i = 0; i < CondQty.Value; i++)
                {
                    _conditions.Add(new Sg.EventCondition(m_io, this, m_root));
                }
                _effectQty = new Sg.IntRecord("EFFECT_QTY", m_io, this, m_root);
                _effects = new List<Sg.EventEffect>();
                for (var i = 0; i < EffectQty.Value; i++)
                {
                    _effects.Add(new Sg.EventEffect(m_io, this, m_root));
                }
            }
            public StringRecord Id { get { return _id; } }
            public StringRecord NameTxt { get { return _nameTxt; } }
            public BoolRecord Human { get { return _human; } }
            public BoolRecord Dwarf { get { return _dwarf; } }
            public BoolRecord Undead { get { return _undead; } }
            public BoolRecord Heretic { get { return _heretic; } }
            public BoolRecord Neutral { get { return _neutral; } }
            /// <summary>
            /// Null unless the root signature matched during _read.
            /// </summary>
            public BoolRecord Elf { get { return _elf; } }
            public BoolRecord Verhuman { get { return _verhuman; } }
            public BoolRecord Verdwarf { get { return _verdwarf; } }
            public BoolRecord Verundead { get { return _verundead; } }
            public BoolRecord Verheretic { get { return _verheretic; } }
            public BoolRecord Verneutral { get { return _verneutral; } }
            /// <summary>
            /// Null under the same signature condition as Elf.
            /// </summary>
            public BoolRecord Verelf { get { return _verelf; } }
            public BoolRecord Enabled { get { return _enabled; } }
            public BoolRecord OccurOnce { get { return _occurOnce; } }
            public IntRecord Chance { get { return _chance; } }
            public IntRecord Order { get { return _order; } }
            public IntRecord CondQty { get { return _condQty; } }
            public List<Sg.EventCondition> Conditions { get { return _conditions; } }
            public IntRecord EffectQty { get { return _effectQty; } }
            public List<Sg.EventEffect> Effects { get { return _effects; } }
            public Sg M_Root { get { return m_root; } }
            public Sg.ScenarioObject M_Parent { get { return m_parent; } }
        }
        /// <summary>
        /// Reads an item as two string records, ITEM_ID followed by ITEM_TYPE, with nothing
        /// optional.
        /// </summary>
        public class MidItem : KaitaiStruct
        {
            private Sg.StringRecord _itemId;
            private Sg.StringRecord _itemType;
            private Sg m_root;
            private Sg.ScenarioObject m_parent;

            public static MidItem FromFile(string fileName)
            {
                return new MidItem(new KaitaiStream(fileName));
            }


            public MidItem(KaitaiStream p__io, Sg.ScenarioObject p__parent = null, Sg p__root = null) : base(p__io)
            {
                m_parent = p__parent;
                m_root = p__root;
                _read();
            }
            private void _read()
            {
                _itemId = new Sg.StringRecord("ITEM_ID", m_io, this, m_root);
                _itemType = new Sg.StringRecord("ITEM_TYPE", m_io, this, m_root);
            }
            public StringRecord ItemId { get { return _itemId; } }
            public StringRecord ItemType { get { return _itemType; } }
            public Sg M_Root { get { return m_root; } }
            public Sg.ScenarioObject M_Parent { get { return m_parent; } }
        }
        /// <summary>
        /// Reads a landmark: LMARK_ID and TYPE strings, a position, and a DESC_TXT string that is
        /// read only when the root reports NewBody.
        /// </summary>
        public class MidLandmark : KaitaiStruct
        {
            private Sg.StringRecord _lmarkId;
            private Sg.StringRecord _type;
            private Sg.Position _position;
            private Sg.StringRecord _descTxt;
            private Sg m_root;
            private Sg.ScenarioObject m_parent;

            public static MidLandmark FromFile(string fileName)
            {
                return new MidLandmark(new KaitaiStream(fileName));
            }


            public MidLandmark(KaitaiStream p__io, Sg.ScenarioObject p__parent = null, Sg p__root = null) : base(p__io)
            {
                m_parent = p__parent;
                m_root = p__root;
                _read();
            }
            private void _read()
            {
                _lmarkId = new Sg.StringRecord("LMARK_ID", m_io, this, m_root);
                _type = new Sg.StringRecord("TYPE", m_io, this, m_root);
                _position = new Sg.Position(m_io, this, m_root);
                // If NewBody is false, the description is skipped without reading and DescTxt
                // stays null. Whatever follows in the stream then starts right after the position.
                if (M_Root.NewBody)
                {
                    _descTxt = new Sg.StringRecord("DESC_TXT", m_io, this, m_root);
                }
            }
            public StringRecord LmarkId { get { return _lmarkId; } }
            public StringRecord Type { get { return _type; } }
            public Position Position { get { return _position; } }
            public StringRecord DescTxt { get { return _descTxt; } }
            public Sg M_Root { get { return m_root; } }
            public Sg.ScenarioObject M_Parent { get { return m_parent; } }
        }
        /// <summary>
        /// Reads a location as a LOC_ID string, a position, a NAME_TXT string and a RADIUS integer,
        /// always in that order and with no optional parts.
        /// </summary>
        public class MidLocation : KaitaiStruct
        {
            private Sg.StringRecord _locId;
            private Sg.Position _position;
            private Sg.StringRecord _nameTxt;
            private Sg.IntRecord _radius;
            private Sg m_root;
            private Sg.ScenarioObject m_parent;

            public static MidLocation FromFile(string fileName)
            {
                return new MidLocation(new KaitaiStream(fileName));
            }


            public MidLocation(KaitaiStream p__io, Sg.ScenarioObject p__parent = null, Sg p__root = null) : base(p__io)
            {
                m_parent = p__parent;
                m_root = p__root;
                _read();
            }
            private void _read()
            {
                _locId = new Sg.StringRecord("LOC_ID", m_io, this, m_root);
                _position = new Sg.Position(m_io, this, m_root);
                _nameTxt = new Sg.StringRecord("NAME_TXT", m_io, this, m_root);
                _radius = new Sg.IntRecord("RADIUS", m_io, this, m_root);
            }
            public StringRecord LocId { get { return _locId; } }
            public Position Position { get { return _position; } }
            public StringRecord NameTxt { get { return _nameTxt; } }
            public IntRecord Radius { get { return _radius; } }
            public Sg M_Root { get { return m_root; } }
            public Sg.ScenarioObject M_Parent { get { return m_parent; } }
        }
        /// <summary>
        /// Reads a count record followed by that many MountainsEntry structures, the same
        /// count-then-list layout used by the diplomacy and quest-log blocks.
        /// </summary>
        public class MidMountains : KaitaiStruct
        {
            private Sg.IntRecord _mountainsCount;
            private List<Sg.MountainsEntry> _mountains;
            private Sg m_root;
            private Sg.ScenarioObject m_parent;

            public static MidMountains FromFile(string fileName)
            {
                return new MidMountains(new KaitaiStream(fileName));
            }


            public MidMountains(KaitaiStream p__io, Sg.ScenarioObject p__parent = null, Sg p__root = null) : base(p__io)
            {
                m_parent = p__parent;
                m_root = p__root;
                _read();
            }
            private void _read()
            {
                _mountainsCount = new Sg.IntRecord("XXXxxxXXXx", m_io, this, m_root);
                _mountains = new List<Sg.MountainsEntry>();
                // A count of 0 gives an empty Mountains list. Whenever MountainsCount.Value is
                // positive, Mountains.Count equals that value.
                for (var i = 0; i < MountainsCount.Value; i++)
                {
                    _mountains.Add(new Sg.MountainsEntry(m_io, this, m_root));
                }
            }
            public IntRecord MountainsCount { get { return _mountainsCount; } }
            public List<Sg.MountainsEntry> Mountains { get { return _mountains; } }
            public Sg M_Root { get { return m_root; } }
            public Sg.ScenarioObject M_Parent { get { return m_parent; } }
        }

        /// <summary>
        /// Reads a player. It reads eight string records, FACE and QTY_BREAKS integers, BANK and
        /// SPELL_BANK records with IS_HUMAN between them, and three more integers. Then come
        /// exactly three SPY_N strings, a CAPT_BY string, and two optional parts. ALWAYSAI is read
        /// only when the root reports NewBody, and three exmap records follow only when the header
        /// signature matches the compared constant. The two conditions are independent, so four
        /// layouts are possible.
        /// </summary>
        public class MidPlayer : KaitaiStruct
        {
            private Sg.StringRecord _playerId;
            private Sg.StringRecord _nameTxt;
            private Sg.StringRecord _descTxt;
            private Sg.StringRecord _lordId;
            private Sg.StringRecord _raceId;
            private Sg.StringRecord _fogId;
            private Sg.StringRecord _knownId;
            private Sg.StringRecord _buildsId;
            private Sg.IntRecord _face;
            private Sg.IntRecord _qtyBreaks;
            private Sg.BankRecord _bank;
            private Sg.BoolRecord _isHuman;
            private Sg.BankRecord _spellBank;
            private Sg.IntRecord _attitude;
            private Sg.IntRecord _researT;
            private Sg.IntRecord _constrT;
            private List<Sg.StringRecord> _spies;
            private Sg.StringRecord _captBy;
            private Sg.BoolRecord _alwaysai;
            private List<Sg.MidPlayerExmapRecord> _exmapRecords;
            private Sg m_root;
            private Sg.ScenarioObject m_parent;

            public static MidPlayer FromFile(string fileName)
            {
                return new MidPlayer(new KaitaiStream(fileName));
            }


            public MidPlayer(KaitaiStream p__io, Sg.ScenarioObject p__parent = null, Sg p__root = null) : base(p__io)
            {
                m_parent = p__parent;
                m_root = p__root;
                _read();
            }
            private void _read()
            {
                // The eight string records are read back to back before any integer, so FACE
                // starts only after BUILDS_ID has been consumed.
                _playerId = new Sg.StringRecord("PLAYER_ID", m_io, this, m_root);
                _nameTxt = new Sg.StringRecord("NAME_TXT", m_io, this, m_root);
                _descTxt = new Sg.StringRecord("DESC_TXT", m_io, this, m_root);
                _lordId = new Sg.StringRecord("LORD_ID", m_io, this, m_root);
                _raceId = new Sg.StringRecord("RACE_ID", m_io, this, m_root);
                _fogId = new Sg.StringRecord("FOG_ID", m_io, this, m_root);
                _knownId = new Sg.StringRecord("KNOWN_ID", m_io, this, m_root);
                _buildsId = new Sg.StringRecord("BUILDS_ID", m_io, this, m_root);
                _face = new Sg.IntRecord("FACE", m_io, this, m_root);
                _qtyBreaks = new Sg.IntRecord("QTY_BREAKS", m_io, this, m_root);
                // BANK and SPELL_BANK share the BankRecord type, and the IS_HUMAN flag is read
                // between them.
                _bank = new Sg.BankRecord("BANK", m_io, this, m_root);
                _isHuman = new Sg.BoolRecord("IS_HUMAN", m_io, this, m_root);
                _spellBank = new Sg.BankRecord("SPELL_BANK", m_io, this, m_root);
                _attitude = new Sg.IntRecord("ATTITUDE", m_io, this, m_root);
                _researT = new Sg.IntRecord("RESEAR_T", m_io, this, m_root);
                _constrT = new Sg.IntRecord("CONSTR_T", m_io, this, m_root);
                _spies = new List<Sg.StringRecord>();
                // The spy count is fixed at three rather than read from the stream, so after _read
                // the list always has three entries, each read under the SPY_N label.
                for (var i = 0; i < 3; i++)
                {
                    _spies.Add(new Sg.StringRecord("SPY_N", m_io, this, m_root));
                }
                _captBy = new Sg.StringRecord("CAPT_BY", m_io, this, m_root);
                // This is checked before the signature test, so when both conditions hold the
                // ALWAYSAI flag precedes the exmap records in the stream.
                if (M_Root.NewBody)
                {
                    _alwaysai = new Sg.BoolRecord("ALWAYSAI", m_io, this, m_root);
                }
                if (M_Root.Header.Signature == "D2EESFISIG")
                {
                    // The list is created only inside this branch, so for a non-matching signature
                    // ExmapRecords is null rather than empty.
                    _exmapRecords = new List<Sg.MidPlayerExmapRecord>();
                    for (var i = 0; i < 3; i++)
                    {
                        _exmapRecords.Add(new Sg.MidPlayerExmapRecord(m_io, this, m_root));
                    }
                }
            }
            public StringRecord PlayerId { get { return _playerId; } }
            public StringRecord NameTxt { get { return _nameTxt; } }
            public StringRecord DescTxt { get { return _descTxt; } }
            public StringRecord LordId { get { return _lordId; } }
            public StringRecord RaceId { get { return _raceId; } }
            public StringRecord FogId { get { return _fogId; } }
            public StringRecord KnownId { get { return _knownId; } }
            public StringRecord BuildsId { get { return _buildsId; } }
            public IntRecord Face { get { return _face; } }
            public IntRecord QtyBreaks { get { return _qtyBreaks; } }
            public BankRecord Bank { get { return _bank; } }
            public BoolRecord IsHuman { get { return _isHuman; } }
            public BankRecord SpellBank { get { return _spellBank; } }
            public IntRecord Attitude { get { return _attitude; } }
            public IntRecord ResearT { get { return _researT; } }
            public IntRecord ConstrT { get { return _constrT; } }
            public List<Sg.StringRecord> Spies { get { return _spies; } }
            public StringRecord CaptBy { get { return _captBy; } }
            /// <summary>
            /// Null when the root's NewBody flag was false during _read.
            /// </summary>
            public BoolRecord Alwaysai { get { return _alwaysai; } }
            public List<Sg.MidPlayerExmapRecord> ExmapRecords { get { return _exmapRecords; } }
            public Sg M_Root { get { return m_root; } }
            public Sg.ScenarioObject M_Parent { get { return m_parent; } }
        }
        /// <summary>
        /// Reads one exmap entry of a player as an id string followed by a turn integer. Its parent
        /// is typed as MidPlayer rather than ScenarioObject.
        /// </summary>
        public class MidPlayerExmapRecord : KaitaiStruct
        {
            private Sg.StringRecord _id;
            private Sg.IntRecord _turn;
            private Sg m_root;
            private Sg.MidPlayer m_parent;

            public static MidPlayerExmapRecord FromFile(string fileName)
            {
                return new MidPlayerExmapRecord(new KaitaiStream(fileName));
            }

            public MidPlayerExmapRecord(KaitaiStream p__io, Sg.MidPlayer p__parent = null, Sg p__root = null) : base(p__io)
            {
                m_parent = p__parent;
                m_root = p__root;
                _read();
            }
            private void _read()
            {
                _id = new Sg.StringRecord("EXMAPIDx", m_io, this, m_root);
                _turn = new Sg.IntRecord("EXMAPTURNx", m_io, this, m_root);
            }
            public StringRecord Id { get { return _id; } }
            public IntRecord Turn { get { return _turn; } }
            public Sg M_Root { get { return m_root; } }
            public Sg.MidPlayer M_Parent { get { return m_parent; } }
        }
        /// <summary>
        /// Reads a quest log: a count record and then that many MidQuestLogSequence entries, each
        /// receiving this log as its parent.
        /// </summary>
        public class MidQuestLog : KaitaiStruct
        {
            private Sg.IntRecord _logCount;
            private List<Sg.MidQuestLogSequence> _sequences;
            private Sg m_root;
            private Sg.ScenarioObject m_parent;

            public static MidQuestLog FromFile(string fileName)
            {
                return new MidQuestLog(new KaitaiStream(fileName));
            }


            public MidQuestLog(KaitaiStream p__io, Sg.ScenarioObject p__parent = null, Sg p__root = null) : base(p__io)
            {
                m_parent = p__parent;
                m_root = p__root;
                _read();
            }
            private void _read()
            {
                _logCount = new Sg.IntRecord("XxxxXXxxxx", m_io, this, m_root);
                _sequences = new List<Sg.MidQuestLogSequence>();
                // Example: with LogCount.Value 5, five sequences are read back to back, with no
                // other reads between them.
                for (var i = 0; i < LogCount.Value; i++)
                {
                    _sequences.Add(new Sg.MidQuestLogSequence(m_io, this, m_root));
                }
            }
            public IntRecord LogCount { get { return _logCount; } }
            public List<Sg.MidQuestLogSequence> Sequences { get { return _sequences; } }
            public Sg M_Root { get { return m_root; } }
            public Sg.ScenarioObject M_Parent { get { return m_parent; } }
        }
        /// <summary>
        /// Reads one quest-log sequence as six records in fixed order: ID_PLAYER string, SEQ_NUM,
        /// CUR_TURN and TYPE integers, ID_EVENT string, and EFF_NUM integer.
        /// </summary>
        public class MidQuestLogSequence : KaitaiStruct
        {
            private Sg.StringRecord _idPlayer;
            private Sg.IntRecord _seqNum;
            private Sg.IntRecord _curTurn;
            private Sg.IntRecord _type;
            private Sg.StringRecord _idEvent;
            private Sg.IntRecord _effNum;
            private Sg m_root;
            private Sg.MidQuestLog m_parent;

            public static MidQuestLogSequence FromFile(string fileName)
            {
                return new MidQuestLogSequence(new KaitaiStream(fileName));
            }

            public MidQuestLogSequence(KaitaiStream p__io, Sg.MidQuestLog p__parent = null, Sg p__root = null) : base(p__io)
            {
                m_parent = p__parent;
                m_root = p__root;
                _read();
            }
            private void _read()
            {
                _idPlayer = new Sg.StringRecord("ID_PLAYER", m_io, this, m_root);
                _seqNum = new Sg.IntRecord("SEQ_NUM", m_io, this, m_root);
                _curTurn = new Sg.IntRecord("CUR_TURN", m_io, this, m_root);
                _type = new Sg.IntRecord("TYPE", m_io, this, m_root);
                _idEvent = new Sg.StringRecord("ID_EVENT", m_io, this, m_root);
                _effNum = new Sg.IntRecord("EFF_NUM", m_io, this, m_root);
            }
            public StringRecord IdPlayer { get { return _idPlayer; } }
            public IntRecord SeqNum { get { return _seqNum; } }
            public IntRecord CurTurn { get { return _curTurn; } }
            public IntRecord Type { get { return _type; } }
            public StringRecord IdEvent { get { return _idEvent; } }
            public IntRecord EffNum { get { return _effNum; } }
            public Sg M_Root { get { return m_root; } }
            public Sg.MidQuestLog M_Parent { get { return m_parent; } }
        }
        /// <summary>
        /// Reads a road as a ROAD_ID string, INDEX and VAR integers, then a position. Here the
        /// position comes last, unlike crystals and landmarks where it comes earlier.
        /// </summary>
        public class MidRoad : KaitaiStruct
        {
            private Sg.StringRecord _roadId;
            private Sg.IntRecord _index;
            private Sg.IntRecord _var;
            private Sg.Position _position;
            private Sg m_root;
            private Sg.ScenarioObject m_parent;

            public static MidRoad FromFile(string fileName)
            {
                return new MidRoad(new KaitaiStream(fileName));
            }


            public MidRoad(KaitaiStream p__io, Sg.ScenarioObject p__parent = null, Sg p__root = null) : base(p__io)
            {
                m_parent = p__parent;
                m_root = p__root;
                _read();
            }
            private void _read()
            {
                _roadId = new Sg.StringRecord("ROAD_ID", m_io, this, m_root);
                _index = new Sg.IntRecord("INDEX", m_io, this, m_root);
                _var = new Sg.IntRecord("VAR", m_io, this, m_root);
                _position = new Sg.Position(m_io, this, m_root);
            }
            public StringRecord RoadId { get { return _roadId; } }
            public IntRecord Index { get { return _index; } }
            public IntRecord Var { get { return _var; } }
            public Position Position { get { return _position; } }
            public Sg M_Root { get { return m_root; } }
            public Sg.ScenarioObject M_Parent { get { return m_parent; } }
        }
        /// <summary>
        /// Reads a rod as a ROD_ID string, an OWNER string and a position, with no optional parts.
        /// </summary>
        public class MidRod : KaitaiStruct
        {
            private Sg.StringRecord _rodId;
            private Sg.StringRecord _owner;
            private Sg.Position _position;
            private Sg m_root;
            private Sg.ScenarioObject m_parent;

            public static MidRod FromFile(string fileName)
            {
                return new MidRod(new KaitaiStream(fileName));
            }


            public MidRod(KaitaiStream p__io, Sg.ScenarioObject p__parent = null, Sg p__root = null) : base(p__io)
            {
                m_parent = p__parent;
                m_root = p__root;
                _read();
            }
            private void _read()
            {
                _rodId = new Sg.StringRecord("ROD_ID", m_io, this, m_root);
                _owner = new Sg.StringRecord("OWNER", m_io, this, m_root);
                _position = new Sg.Position(m_io, this, m_root);
            }
            public StringRecord RodId { get { return _rodId; } }
            public StringRecord Owner { get { return _owner; } }
            public Position Position { get { return _position; } }
            public Sg M_Root { get { return m_root; } }
            public Sg.ScenarioObject M_Parent { get { return m_parent; } }
        }
        /// <summary>
        /// Reads a ruin. It reads RUIN_ID, TITLE and DESC strings, an IMAGE integer, a position, a
        /// CASH bank record, ITEM and LOOTER strings, and AIPRIORITY. It ends with a counted list
        /// of RuinVisiter entries and finally a Group structure. Because the Group is read after
        /// the visitor loop, where it starts depends on how many visitors were consumed.
        /// </summary>
        public class MidRuin : KaitaiStruct
        {
            private Sg.StringRecord _ruinId;
            private Sg.StringRecord _title;
            private Sg.StringRecord _desc;
            private Sg.IntRecord _image;
            private Sg.Position _position;
            private Sg.BankRecord _cash;
            private Sg.StringRecord _item;
            private Sg.StringRecord _looter;
            private Sg.IntRecord _aipriority;
            private Sg.IntRecord _visitorCount;
            private List<Sg.RuinVisiter> _visitors;
            private Sg.Group _group;
            private Sg m_root;
            private Sg.ScenarioObject m_parent;

            public static MidRuin FromFile(string fileName)
            {
                return new MidRuin(new KaitaiStream(fileName));
            }


            public MidRuin(KaitaiStream p__io, Sg.ScenarioObject p__parent = null, Sg p__root = null) : base(p__io)
            {
                m_parent = p__parent;
                m_root = p__root;
                _read();
            }
            private void _read()
            {
                _ruinId = new Sg.StringRecord("RUIN_ID", m_io, this, m_root);
                _title = new Sg.StringRecord("TITLE", m_io, this, m_root);
                _desc = new Sg.StringRecord("DESC", m_io, this, m_root);
                _image = new Sg.IntRecord("IMAGE", m_io, this, m_root);
                _position = new Sg.Position(m_io, this, m_root);
                _cash = new Sg.BankRecord("CASH", m_io, this, m_root);
                _item = new Sg.StringRecord("ITEM", m_io, this, m_root);
                _looter = new Sg.StringRecord("LOOTER", m_io, this, m_root);
                _aipriority = new Sg.IntRecord("AIPRIORITY", m_io, this, m_root);
                _visitorCount = new Sg.IntRecord("XxxxXXxxxx", m_io, this, m_root);
                _visitors = new List<Sg.RuinVisiter>();
                // With VisitorCount.Value 0 the loop is skipped, and the Group begins immediately
                // after the count record.
                for (var i = 0; i < VisitorCount.Value; i++)
                {
                    _visitors.Add(new Sg.RuinVisiter(m_io, this, m_root));
                }
                // Built on the same stream with this ruin as parent, continuing from where the
                // last visitor ended.
                _group = new Sg.Group(m_io, this, m_root);
            }
            public StringRecord RuinId { get { return _ruinId; } }
            public StringRecord Title { get { return _title; } }
            public StringRecord Desc { get { return _desc; } }
            public IntRecord Image { get { return _image; } }
            public Position Position { get { return _position; } }
            public BankRecord Cash { get { return _cash; } }
            public StringRecord Item { get { return _item; } }
            public StringRecord Looter { get { return _looter; } }
            public IntRecord Aipriority { get { return _aipriority; } }
            public IntRecord VisitorCount { get { return _visitorCount; } }
            public List<Sg.RuinVisiter> Visitors { get { return _visitors; } }
            public Sg.Group Group { get { return _group; } }
            public Sg M_Root { get { return m_root; } }
            public Sg.ScenarioObject M_Parent { get { return m_parent; } }
        }
        public partial class MidScenVariables : KaitaiStruct
        {
            /// <summary>
            /// Holds a count record and a list of SceneVariable entries, plus the parent and root
            /// links that every type here keeps.
            /// </summary>
            private Sg.IntRecord _variablesCount;
            private List<Sg.SceneVariable> _variables;
            private Sg m_root;
            private Sg.ScenarioObject m_parent;
        }
    }
}
