/*
 * Parses the payloads of many kinds of event effect out of a Kaitai stream, along with fog rows,
 * unit groups, merchant and mercenary entries, and the tagged integer record that most of them
 * share. Each constructor stores its parent and root and then calls _read, which pulls fields from
 * the shared stream strictly in source order, so the byte layout is the sequence of record reads.
 * Most fields are IntRecord, StringRecord or BoolRecord objects, each of which consumes a name tag
 * and then a value. Some types read extra trailing records only when the root's header signature
 * or its NewBody flag allows it, so during parsing the root object is shared input as well as a
 * back-reference. Counted lists take their length from a record read just before them, or use a
 * fixed count.
 */
#nullable enable
#pragma warning disable 612, 618
using System.Collections.Generic;

namespace Kaitai
{
    public partial class Sg : KaitaiStruct
    {
        public partial class EventEffectCreateNewStack : KaitaiStruct
        {
            /// <summary>
            /// Opens the named file as a fresh stream and parses from its first byte, passing
            /// neither parent nor root, so M_Parent and M_Root of the result are null.
            /// </summary>
            public static EventEffectCreateNewStack FromFile(string fileName)
            {
                return new EventEffectCreateNewStack(new KaitaiStream(fileName));
            }

            /// <summary>
            /// Parent and root are assigned before _read runs because _read hands m_root to every
            /// record it creates. Doing it in the other order would give each child a null root.
            /// All parsing happens here, starting at p__io's current position and leaving the
            /// stream just past the last record.
            /// </summary>
            public EventEffectCreateNewStack(KaitaiStream p__io, Sg.EventEffect p__parent = null, Sg p__root = null) : base(p__io)
            {
                m_parent = p__parent;
                m_root = p__root;
                _read();
            }

            /// <summary>
            /// Three records are read back to back with no conditions: NUM, then ID_STKTEMP, then
            /// ID_LOC. The stream is shared and read forward only, so swapping two of these lines
            /// would misalign every later read.
            /// </summary>
            private void _read()
            {
                _num = new IntRecord("NUM", m_io, this, m_root);
                _idStktemp = new StringRecord("ID_STKTEMP", m_io, this, m_root);
                _idLoc = new StringRecord("ID_LOC", m_io, this, m_root);
            }
            public IntRecord Num
            {
                get { return _num; }
            }
            public StringRecord IdStktemp
            {
                get { return _idStktemp; }
            }
            public StringRecord IdLoc
            {
                get { return _idLoc; }
            }
            /// <summary>
            /// The same root object is passed down to every record this struct creates. It is null
            /// when the struct was built through FromFile.
            /// </summary>
            public Sg M_Root
            {
                get { return m_root; }
            }
            public Sg.EventEffect M_Parent
            {
                get { return m_parent; }
            }
        }
        /// <summary>
        /// Effect payload of three records read unconditionally: a NUM integer, a TYPE_ITEM string
        /// and a TRIG_ONLY flag.
        /// </summary>
        public class EventEffectDestroyItem : KaitaiStruct
        {
            private IntRecord _num;
            private StringRecord _typeItem;
            private BoolRecord _trigOnly;
            private Sg m_root;
            private Sg.EventEffect m_parent;
            public static EventEffectDestroyItem FromFile(string fileName)
            {
                return new EventEffectDestroyItem(new KaitaiStream(fileName));
            }

            /// <summary>
            /// Stores parent and root first so that the records created in _read share this root,
            /// then parses at once.
            /// </summary>
            public EventEffectDestroyItem(KaitaiStream p__io, Sg.EventEffect p__parent = null, Sg p__root = null) : base(p__io)
            {
                m_parent = p__parent;
                m_root = p__root;
                _read();
            }

            /// <summary>
            /// Reads the records in stream order, so the order of these three lines is the layout.
            /// </summary>
            private void _read()
            {
                _num = new IntRecord("NUM", m_io, this, m_root);
                _typeItem = new StringRecord("TYPE_ITEM", m_io, this, m_root);
                _trigOnly = new BoolRecord("TRIG_ONLY", m_io, this, m_root);
            }
            public IntRecord Num
            {
                get { return _num; }
            }
            public StringRecord TypeItem
            {
                get { return _typeItem; }
            }
            public BoolRecord TrigOnly
            {
                get { return _trigOnly; }
            }
            public Sg M_Root
            {
                get { return m_root; }
            }
            public Sg.EventEffect M_Parent
            {
                get { return m_parent; }
            }
        }
        /// <summary>
        /// Popup-message effect payload. Eight records are always present, and a final BOOLVALUE
        /// flag is present only for one header signature.
        /// </summary>
        public class EventEffectDisplayPopupMessage : KaitaiStruct
        {
            private IntRecord _num;
            private StringRecord _popupTxt;
            private StringRecord _music;
            private StringRecord _sound;
            private StringRecord _image;
            private StringRecord _image2;
            private BoolRecord _leftSide;
            private StringRecord _popupShow;
            private BoolRecord _boolvalue;
            private Sg m_root;
            private Sg.EventEffect m_parent;
            public static EventEffectDisplayPopupMessage FromFile(string fileName)
            {
                return new EventEffectDisplayPopupMessage(new KaitaiStream(fileName));
            }

            /// <summary>
            /// Parses immediately. Because _read dereferences M_Root, this type needs a non-null
            /// root whose Header has already been read.
            /// </summary>
            public EventEffectDisplayPopupMessage(KaitaiStream p__io, Sg.EventEffect p__parent = null, Sg p__root = null) : base(p__io)
            {
                m_parent = p__parent;
                m_root = p__root;
                _read();
            }

            /// <summary>
            /// Reads NUM and the five string and flag records that follow it in fixed order, then
            /// LEFT_SIDE and POPUP_SHOW, and ends with the optional flag.
            /// </summary>
            private void _read()
            {
                _num = new IntRecord("NUM", m_io, this, m_root);
                _popupTxt = new StringRecord("POPUP_TXT", m_io, this, m_root);
                _music = new StringRecord("MUSIC", m_io, this, m_root);
                _sound = new StringRecord("SOUND", m_io, this, m_root);
                _image = new StringRecord("IMAGE", m_io, this, m_root);
                _image2 = new StringRecord("IMAGE2", m_io, this, m_root);
                _leftSide = new BoolRecord("LEFT_SIDE", m_io, this, m_root);
                _popupShow = new StringRecord("POPUP_SHOW", m_io, this, m_root);
                // The trailing flag is read only when the root header's Signature equals this
                // literal. For any other signature no bytes are consumed here, _boolvalue stays
                // null, and the next struct starts directly after POPUP_SHOW.
                if (M_Root.Header.Signature == "D2EESFISIG") {
                    _boolvalue = new BoolRecord("BOOLVALUE", m_io, this, m_root);
                }
            }
            public IntRecord Num
            {
                get { return _num; }
            }
            public StringRecord PopupTxt
            {
                get { return _popupTxt; }
            }
            public StringRecord Music
            {
                get { return _music; }
            }
            public StringRecord Sound
            {
                get { return _sound; }
            }
            public StringRecord Image
            {
                get { return _image; }
            }
            public StringRecord Image2
            {
                get { return _image2; }
            }
            public BoolRecord LeftSide
            {
                get { return _leftSide; }
            }
            public StringRecord PopupShow
            {
                get { return _popupShow; }
            }
            /// <summary>
            /// Null whenever the signature test in _read failed, so callers must check it before
            /// reading its value.
            /// </summary>
            public BoolRecord Boolvalue
            {
                get { return _boolvalue; }
            }
            public Sg M_Root
            {
                get { return m_root; }
            }
            public Sg.EventEffect M_Parent
            {
                get { return m_parent; }
            }
        }
        /// <summary>
        /// Effect payload of NUM, an ID_EVENT string and an ENABLE flag, always read in that order
        /// with no conditional fields.
        /// </summary>
        public class EventEffectEnableDisableAnotherEvent : KaitaiStruct
        {
            private IntRecord _num;
            private StringRecord _idEvent;
            private BoolRecord _enable;
            private Sg m_root;
            private Sg.EventEffect m_parent;
            public static EventEffectEnableDisableAnotherEvent FromFile(string fileName)
            {
                return new EventEffectEnableDisableAnotherEvent(new KaitaiStream(fileName));
            }

            public EventEffectEnableDisableAnotherEvent(KaitaiStream p__io, Sg.EventEffect p__parent = null, Sg p__root = null) : base(p__io)
            {
                m_parent = p__parent;
                m_root = p__root;
                _read();
            }

            /// <summary>
            /// Unlike the signature-dependent effects, this layout never varies, so the struct's
            /// size depends only on the three records it reads.
            /// </summary>
            private void _read()
            {
                _num = new IntRecord("NUM", m_io, this, m_root);
                _idEvent = new StringRecord("ID_EVENT", m_io, this, m_root);
                _enable = new BoolRecord("ENABLE", m_io, this, m_root);
            }
            public IntRecord Num
            {
                get { return _num; }
            }
            public StringRecord IdEvent
            {
                get { return _idEvent; }
            }
            public BoolRecord Enable
            {
                get { return _enable; }
            }
            public Sg M_Root
            {
                get { return m_root; }
            }
            public Sg.EventEffect M_Parent
            {
                get { return m_parent; }
            }
        }
        /// <summary>
        /// Item-giving effect payload. After NUM it reads the GIVETO integer and then TYPE_ITEM, so
        /// the item string sits after an extra integer, not right after NUM as it does in
        /// EventEffectDestroyItem.
        /// </summary>
        public class EventEffectGiveItem : KaitaiStruct
        {
            private IntRecord _num;
            private IntRecord _giveto;
            private StringRecord _typeItem;
            private Sg m_root;
            private Sg.EventEffect m_parent;
            public static EventEffectGiveItem FromFile(string fileName)
            {
                return new EventEffectGiveItem(new KaitaiStream(fileName));
            }

            public EventEffectGiveItem(KaitaiStream p__io, Sg.EventEffect p__parent = null, Sg p__root = null) : base(p__io)
            {
                m_parent = p__parent;
                m_root = p__root;
                _read();
            }

            /// <summary>
            /// GIVETO is an IntRecord, so it takes its six-byte tag plus four value bytes before
            /// TYPE_ITEM is read.
            /// </summary>
            private void _read()
            {
                _num = new IntRecord("NUM", m_io, this, m_root);
                _giveto = new IntRecord("GIVETO", m_io, this, m_root);
                _typeItem = new StringRecord("TYPE_ITEM", m_io, this, m_root);
            }
            public IntRecord Num
            {
                get { return _num; }
            }
            public IntRecord Giveto
            {
                get { return _giveto; }
            }
            public StringRecord TypeItem
            {
                get { return _typeItem; }
            }
            public Sg M_Root
            {
                get { return m_root; }
            }
            public Sg.EventEffect M_Parent
            {
                get { return m_parent; }
            }
        }
        /// <summary>
        /// The smallest effect payload here, made of just a NUM integer followed by a TYPE_SPELL
        /// string.
        /// </summary>
        public class EventEffectGiveSpell : KaitaiStruct
        {
            private IntRecord _num;
            private StringRecord _typeSpell;
            private Sg m_root;
            private Sg.EventEffect m_parent;
            public static EventEffectGiveSpell FromFile(string fileName)
            {
                return new EventEffectGiveSpell(new KaitaiStream(fileName));
            }

            public EventEffectGiveSpell(KaitaiStream p__io, Sg.EventEffect p__parent = null, Sg p__root = null) : base(p__io)
            {
                m_parent = p__parent;
                m_root = p__root;
                _read();
            }

            private void _read()
            {
                _num = new IntRecord("NUM", m_io, this, m_root);
                _typeSpell = new StringRecord("TYPE_SPELL", m_io, this, m_root);
            }
            public IntRecord Num
            {
                get { return _num; }
            }
            public StringRecord TypeSpell
            {
                get { return _typeSpell; }
            }
            public Sg M_Root
            {
                get { return m_root; }
            }
            public Sg.EventEffect M_Parent
            {
                get { return m_parent; }
            }
        }
        /// <summary>
        /// Payload of NUM, an ID_STACK string and a FIRST_ONLY flag. EventEffectRemoveStack has the
        /// same three records but is a separate class, so a change to one layout does not carry
        /// over to the other.
        /// </summary>
        public class EventEffectGoIntoBattle : KaitaiStruct
        {
            private IntRecord _num;
            private StringRecord _idStack;
            private BoolRecord _firstOnly;
            private Sg m_root;
            private Sg.EventEffect m_parent;
            public static EventEffectGoIntoBattle FromFile(string fileName)
            {
                return new EventEffectGoIntoBattle(new KaitaiStream(fileName));
            }

            public EventEffectGoIntoBattle(KaitaiStream p__io, Sg.EventEffect p__parent = null, Sg p__root = null) : base(p__io)
            {
                m_parent = p__parent;
                m_root = p__root;
                _read();
            }

            /// <summary>
            /// All three reads are unconditional, and the FIRST_ONLY flag always comes last.
            /// </summary>
            private void _read()
            {
                _num = new IntRecord("NUM", m_io, this, m_root);
                _idStack = new StringRecord("ID_STACK", m_io, this, m_root);
                _firstOnly = new BoolRecord("FIRST_ONLY", m_io, this, m_root);
            }
            public IntRecord Num
            {
                get { return _num; }
            }
            public StringRecord IdStack
            {
                get { return _idStack; }
            }
            public BoolRecord FirstOnly
            {
                get { return _firstOnly; }
            }
            public Sg M_Root
            {
                get { return m_root; }
            }
            public Sg.EventEffect M_Parent
            {
                get { return m_parent; }
            }
        }
        /// <summary>
        /// Payload of four integer records: NUM, LOOKUP, NUMVALUE and NUMVALUE2.
        /// </summary>
        public class EventEffectModifyVariable : KaitaiStruct
        {
            private IntRecord _num;
            private IntRecord _lookup;
            private IntRecord _numvalue;
            private IntRecord _numvalue2;
            private Sg m_root;
            private Sg.EventEffect m_parent;
            public static EventEffectModifyVariable FromFile(string fileName)
            {
                return new EventEffectModifyVariable(new KaitaiStream(fileName));
            }

            public EventEffectModifyVariable(KaitaiStream p__io, Sg.EventEffect p__parent = null, Sg p__root = null) : base(p__io)
            {
                m_parent = p__parent;
                m_root = p__root;
                _read();
            }

            /// <summary>
            /// Each IntRecord takes its tag length plus four bytes. NUM takes 3+4=7 bytes, LOOKUP
            /// 6+4=10, NUMVALUE 8+4=12 and NUMVALUE2 9+4=13, so this payload spans 42 bytes.
            /// </summary>
            private void _read()
            {
                _num = new IntRecord("NUM", m_io, this, m_root);
                _lookup = new IntRecord("LOOKUP", m_io, this, m_root);
                _numvalue = new IntRecord("NUMVALUE", m_io, this, m_root);
                _numvalue2 = new IntRecord("NUMVALUE2", m_io, this, m_root);
            }
            public IntRecord Num
            {
                get { return _num; }
            }
            public IntRecord Lookup
            {
                get { return _lookup; }
            }
            public IntRecord Numvalue
            {
                get { return _numvalue; }
            }
            public IntRecord Numvalue2
            {
                get { return _numvalue2; }
            }
            public Sg M_Root
            {
                get { return m_root; }
            }
            public Sg.EventEffect M_Parent
            {
                get { return m_parent; }
            }
        }
        /// <summary>
        /// Payload of a NUM integer and an ID_STACK string, read unconditionally.
        /// </summary>
        public class EventEffectMoveStackNextToTriggerer : KaitaiStruct
        {
            private IntRecord _num;
            private StringRecord _idStack;
            private Sg m_root;
            private Sg.EventEffect m_parent;
            public static EventEffectMoveStackNextToTriggerer FromFile(string fileName)
            {
                return new EventEffectMoveStackNextToTriggerer(new KaitaiStream(fileName));
            }

            public EventEffectMoveStackNextToTriggerer(KaitaiStream p__io, Sg.EventEffect p__parent = null, Sg p__root = null) : base(p__io)
            {
                m_parent = p__parent;
                m_root = p__root;
                _read();
            }

            private void _read()
            {
                _num = new IntRecord("NUM", m_io, this, m_root);
                _idStack = new StringRecord("ID_STACK", m_io, this, m_root);
            }
            public IntRecord Num
            {
                get { return _num; }
            }
            public StringRecord IdStack
            {
                get { return _idStack; }
            }
            public Sg M_Root
            {
                get { return m_root; }
            }
            public Sg.EventEffect M_Parent
            {
                get { return m_parent; }
            }
        }
        /// <summary>
        /// Starts with the same three records as EventEffectCreateNewStack (NUM, ID_STKTEMP,
        /// ID_LOC). It then adds a BOOLVALUE flag whose presence depends on the root header
        /// signature.
        /// </summary>
        public class EventEffectMoveStackToSpecificLocation : KaitaiStruct
        {
            private IntRecord _num;
            private StringRecord _idStktemp;
            private StringRecord _idLoc;
            private BoolRecord _boolvalue;
            private Sg m_root;
            private Sg.EventEffect m_parent;
            public static EventEffectMoveStackToSpecificLocation FromFile(string fileName)
            {
                return new EventEffectMoveStackToSpecificLocation(new KaitaiStream(fileName));
            }

            /// <summary>
            /// The root must be non-null here, because _read checks M_Root.Header before deciding
            /// whether to read the last flag.
            /// </summary>
            public EventEffectMoveStackToSpecificLocation(KaitaiStream p__io, Sg.EventEffect p__parent = null, Sg p__root = null) : base(p__io)
            {
                m_parent = p__parent;
                m_root = p__root;
                _read();
            }

            private void _read()
            {
                _num = new IntRecord("NUM", m_io, this, m_root);
                _idStktemp = new StringRecord("ID_STKTEMP", m_io, this, m_root);
                _idLoc = new StringRecord("ID_LOC", m_io, this, m_root);
                // The flag is read only for this exact signature. Otherwise nothing more is
                // consumed and Boolvalue remains null.
                if (M_Root.Header.Signature == "D2EESFISIG") {
                    _boolvalue = new BoolRecord("BOOLVALUE", m_io, this, m_root);
                }
            }
            public IntRecord Num
            {
                get { return _num; }
            }
            public StringRecord IdStktemp
            {
                get { return _idStktemp; }
            }
            public StringRecord IdLoc
            {
                get { return _idLoc; }
            }
            public BoolRecord Boolvalue
            {
                get { return _boolvalue; }
            }
            public Sg M_Root
            {
                get { return m_root; }
            }
            public Sg.EventEffect M_Parent
            {
                get { return m_parent; }
            }
        }
        /// <summary>
        /// Payload of NUM and an ID_LMARK string, followed by a BOOLVALUE flag that is read only
        /// for the matching header signature.
        /// </summary>
        public class EventEffectRemoveLandmark : KaitaiStruct
        {
            private IntRecord _num;
            private StringRecord _idLmark;
            private BoolRecord _boolvalue;
            private Sg m_root;
            private Sg.EventEffect m_parent;
            public static EventEffectRemoveLandmark FromFile(string fileName)
            {
                return new EventEffectRemoveLandmark(new KaitaiStream(fileName));
            }

            public EventEffectRemoveLandmark(KaitaiStream p__io, Sg.EventEffect p__parent = null, Sg p__root = null) : base(p__io)
            {
                m_parent = p__parent;
                m_root = p__root;
                _read();
            }

            /// <summary>
            /// The signature test is the same one used by the popup and move-stack effects, so all
            /// three grow by one flag record together when the signature matches.
            /// </summary>
            private void _read()
            {
                _num = new IntRecord("NUM", m_io, this, m_root);
                _idLmark = new StringRecord("ID_LMARK", m_io, this, m_root);
                if (M_Root.Header.Signature == "D2EESFISIG") {
                    _boolvalue = new BoolRecord("BOOLVALUE", m_io, this, m_root);
                }
            }
            public IntRecord Num
            {
                get { return _num; }
            }
            public StringRecord IdLmark
            {
                get { return _idLmark; }
            }
            /// <summary>
            /// Null when the header signature did not match and the flag was therefore never read.
            /// </summary>
            public BoolRecord Boolvalue
            {
                get { return _boolvalue; }
            }
            public Sg M_Root
            {
                get { return m_root; }
            }
            public Sg.EventEffect M_Parent
            {
                get { return m_parent; }
            }
        }
        /// <summary>
        /// Payload of a NUM integer and an ID_LOC string, with no optional records.
        /// </summary>
        public class EventEffectRemoveMountainsAroundALocation : KaitaiStruct
        {
            private IntRecord _num;
            private StringRecord _idLoc;
            private Sg m_root;
            private Sg.EventEffect m_parent;
            public static EventEffectRemoveMountainsAroundALocation FromFile(string fileName)
            {
                return new EventEffectRemoveMountainsAroundALocation(new KaitaiStream(fileName));
            }

            public EventEffectRemoveMountainsAroundALocation(KaitaiStream p__io, Sg.EventEffect p__parent = null, Sg p__root = null) : base(p__io)
            {
                m_parent = p__parent;
                m_root = p__root;
                _read();
            }

            private void _read()
            {
                _num = new IntRecord("NUM", m_io, this, m_root);
                _idLoc = new StringRecord("ID_LOC", m_io, this, m_root);
            }
            public IntRecord Num
            {
                get { return _num; }
            }
            public StringRecord IdLoc
            {
                get { return _idLoc; }
            }
            public Sg M_Root
            {
                get { return m_root; }
            }
            public Sg.EventEffect M_Parent
            {
                get { return m_parent; }
            }
        }
        /// <summary>
        /// Layout identical to EventEffectGoIntoBattle: NUM, an ID_STACK string and a FIRST_ONLY
        /// flag.
        /// </summary>
        public class EventEffectRemoveStack : KaitaiStruct
        {
            private IntRecord _num;
            private StringRecord _idStack;
            private BoolRecord _firstOnly;
            private Sg m_root;
            private Sg.EventEffect m_parent;
            public static EventEffectRemoveStack FromFile(string fileName)
            {
                return new EventEffectRemoveStack(new KaitaiStream(fileName));
            }

            public EventEffectRemoveStack(KaitaiStream p__io, Sg.EventEffect p__parent = null, Sg p__root = null) : base(p__io)
            {
                m_parent = p__parent;
                m_root = p__root;
                _read();
            }

            private void _read()
            {
                _num = new IntRecord("NUM", m_io, this, m_root);
                _idStack = new StringRecord("ID_STACK", m_io, this, m_root);
                _firstOnly = new BoolRecord("FIRST_ONLY", m_io, this, m_root);
            }
            public IntRecord Num
            {
                get { return _num; }
            }
            public StringRecord IdStack
            {
                get { return _idStack; }
            }
            public BoolRecord FirstOnly
            {
                get { return _firstOnly; }
            }
            public Sg M_Root
            {
                get { return m_root; }
            }
            public Sg.EventEffect M_Parent
            {
                get { return m_parent; }
            }
        }
        /// <summary>
        /// Payload with a counted list of entries followed by two records that exist only when the
        /// root's NewBody flag is set. It is the only effect here whose length depends on a count
        /// read from the stream.
        /// </summary>
        public class EventEffectUnfogOrFogAnAreaOnTheMap : KaitaiStruct
        {
            private IntRecord _num;
            private StringRecord _idLoc;
            /// <summary>
            /// Its Value sets how many EventEffectUnfogOrFogAnAreaOnTheMapEntry items follow it.
            /// </summary>
            private IntRecord _eventCount;
            private List<EventEffectUnfogOrFogAnAreaOnTheMapEntry> _events;
            private BoolRecord _enable;
            private IntRecord _numvalue;
            private Sg m_root;
            private Sg.EventEffect m_parent;
            public static EventEffectUnfogOrFogAnAreaOnTheMap FromFile(string fileName)
            {
                return new EventEffectUnfogOrFogAnAreaOnTheMap(new KaitaiStream(fileName));
            }

            public EventEffectUnfogOrFogAnAreaOnTheMap(KaitaiStream p__io, Sg.EventEffect p__parent = null, Sg p__root = null) : base(p__io)
            {
                m_parent = p__parent;
                m_root = p__root;
                _read();
            }

            /// <summary>
            /// The order is fixed: NUM, ID_LOC, the count, the entries, and then the optional
            /// ENABLE and NUMVALUE records. The count must be read before the loop, because the
            /// loop bound comes from it.
            /// </summary>
            private void _read()
            {
                _num = new IntRecord("NUM", m_io, this, m_root);
                _idLoc = new StringRecord("ID_LOC", m_io, this, m_root);
                // IntRecord reads as many tag bytes as this literal has characters and keeps them
                // in Name. The literal therefore fixes how many bytes the tag occupies.
                _eventCount = new IntRecord("XXXxxxXXXx", m_io, this, m_root);
                _events = new List<EventEffectUnfogOrFogAnAreaOnTheMapEntry>();
                // The int counter is compared with the uint Value, so both are widened to long and
                // the loop cannot wrap. A count of 0 leaves the list empty and consumes nothing. A
                // count of 2 reads two entries, each made of an EVENT_ID record and then a PLAYER
                // record.
                for (var i = 0; i < EventCount.Value; i++)
                {
                    // Each entry gets this struct as its parent and shares the same root and
                    // stream, so it reads from where the previous entry stopped.
                    _events.Add(new EventEffectUnfogOrFogAnAreaOnTheMapEntry(m_io, this, m_root));
                }
                // Both trailing records depend on the root's NewBody flag, which must be set
                // before this struct is parsed. When it is false, Enable and Numvalue stay null
                // and the struct ends right after the last entry.
                if (M_Root.NewBody) {
                    _enable = new BoolRecord("ENABLE", m_io, this, m_root);
                }
                // Checked separately but on the same condition, so ENABLE and NUMVALUE are either
                // both present, in that order, or both absent.
                if (M_Root.NewBody) {
                    _numvalue = new IntRecord("NUMVALUE", m_io, this, m_root);
                }
            }
            public IntRecord Num
            {
                get { return _num; }
            }
            public StringRecord IdLoc
            {
                get { return _idLoc; }
            }
            public IntRecord EventCount
            {
                get { return _eventCount; }
            }
            public List<EventEffectUnfogOrFogAnAreaOnTheMapEntry> Events
            {
                get { return _events; }
            }
            public BoolRecord Enable
            {
                get { return _enable; }
            }
            public IntRecord Numvalue
            {
                get { return _numvalue; }
            }
            public Sg M_Root
            {
                get { return m_root; }
            }
            public Sg.EventEffect M_Parent
            {
                get { return m_parent; }
            }
        }
        /// <summary>
        /// One item of the counted list in EventEffectUnfogOrFogAnAreaOnTheMap: an EVENT_ID string
        /// followed by a PLAYER string. Its parent is typed as that effect rather than as a generic
        /// effect.
        /// </summary>
        public class EventEffectUnfogOrFogAnAreaOnTheMapEntry : KaitaiStruct
        {
            private StringRecord _eventId;
            private StringRecord _player;
            private Sg m_root;
            private Sg.EventEffectUnfogOrFogAnAreaOnTheMap m_parent;
            public static EventEffectUnfogOrFogAnAreaOnTheMapEntry FromFile(string fileName)
            {
                return new EventEffectUnfogOrFogAnAreaOnTheMapEntry(new KaitaiStream(fileName));
            }

            public EventEffectUnfogOrFogAnAreaOnTheMapEntry(KaitaiStream p__io, Sg.EventEffectUnfogOrFogAnAreaOnTheMap p__parent = null, Sg p__root = null) : base(p__io)
            {
                m_parent = p__parent;
                m_root = p__root;
                _read();
            }

            /// <summary>
            /// Two string records with no conditions, so every entry in the list has the same
            /// record structure.
            /// </summary>
            private void _read()
            {
                _eventId = new StringRecord("EVENT_ID", m_io, this, m_root);
                _player = new StringRecord("PLAYER", m_io, this, m_root);
            }
            public StringRecord EventId
            {
                get { return _eventId; }
            }
            public StringRecord Player
            {
                get { return _player; }
            }
            public Sg M_Root
            {
                get { return m_root; }
            }
            public Sg.EventEffectUnfogOrFogAnAreaOnTheMap M_Parent
            {
                get { return m_parent; }
            }
        }
        /// <summary>
        /// Payload of NUM, a WIN_SCEN flag and an ID_PLAYER1 string. The flag comes before the
        /// string, unlike most effects here, which place the string first.
        /// </summary>
        public class EventEffectWinOrLoseScenario : KaitaiStruct
        {
            private IntRecord _num;
            private BoolRecord _winScen;
            private StringRecord _idPlayer1;
            private Sg m_root;
            private Sg.EventEffect m_parent;
            public static EventEffectWinOrLoseScenario FromFile(string fileName)
            {
                return new EventEffectWinOrLoseScenario(new KaitaiStream(fileName));
            }

            public EventEffectWinOrLoseScenario(KaitaiStream p__io, Sg.EventEffect p__parent = null, Sg p__root = null) : base(p__io)
            {
                m_parent = p__parent;
                m_root = p__root;
                _read();
            }

            private void _read()
            {
                _num = new IntRecord("NUM", m_io, this, m_root);
                _winScen = new BoolRecord("WIN_SCEN", m_io, this, m_root);
                _idPlayer1 = new StringRecord("ID_PLAYER1", m_io, this, m_root);
            }
            public IntRecord Num
            {
                get { return _num; }
            }
            public BoolRecord WinScen
            {
                get { return _winScen; }
            }
            public StringRecord IdPlayer1
            {
                get { return _idPlayer1; }
            }
            public Sg M_Root
            {
                get { return m_root; }
            }
            public Sg.EventEffect M_Parent
            {
                get { return m_parent; }
            }
        }
        /// <summary>
        /// One row of a fog map: a POS_Y integer, a FOG integer, and a mask of single bits whose
        /// length is derived from FOG.
        /// </summary>
        public class FogEntry : KaitaiStruct
        {
            private IntRecord _posY;
            private IntRecord _fog;
            /// <summary>
            /// Holds one bool per bit read, so its Count is always eight times Fog.Value.
            /// </summary>
            private List<bool> _fogMask;
            private Sg m_root;
            private Sg.MidgardMapFog m_parent;
            public static FogEntry FromFile(string fileName)
            {
                return new FogEntry(new KaitaiStream(fileName));
            }

            public FogEntry(KaitaiStream p__io, Sg.MidgardMapFog p__parent = null, Sg p__root = null) : base(p__io)
            {
                m_parent = p__parent;
                m_root = p__root;
                _read();
            }

            /// <summary>
            /// POS_Y and FOG must be read before the mask because the mask length is computed from
            /// Fog.Value.
            /// </summary>
            private void _read()
            {
                _posY = new IntRecord("POS_Y", m_io, this, m_root);
                _fog = new IntRecord("FOG", m_io, this, m_root);
                _fogMask = new List<bool>();
                // FOG counts bytes of mask data. For example, a Fog.Value of 3 gives 24
                // iterations, which read three bytes bit by bit. Since the bit count is a multiple
                // of 8, a mask that starts on a byte boundary also ends on one.
                for (var i = 0; i < Fog.Value * 8; i++)
                {
                    // ReadBitsIntBe(1) takes the next bit, starting from the most significant bit
                    // of each byte, and the comparison turns 1 into true and 0 into false.
                    _fogMask.Add(m_io.ReadBitsIntBe(1) != 0);
                }
            }
            public IntRecord PosY
            {
                get { return _posY; }
            }
            public IntRecord Fog
            {
                get { return _fog; }
            }
            public List<bool> FogMask
            {
                get { return _fogMask; }
            }
            public Sg M_Root
            {
                get { return m_root; }
            }
            public Sg.MidgardMapFog M_Parent
            {
                get { return m_parent; }
            }
        }
        /// <summary>
        /// A unit group: a GROUP_ID string, exactly six UNIT_N strings and then exactly six POS_N
        /// integers.
        /// </summary>
        public class Group : KaitaiStruct
        {
            private StringRecord _groupId;
            private List<StringRecord> _units;
            private List<IntRecord> _positions;
            private Sg m_root;
            /// <summary>
            /// Typed as the base KaitaiStruct, so a group can be created under any parent type, and
            /// callers have to cast to reach parent members.
            /// </summary>
            private KaitaiStruct m_parent;
            public static Group FromFile(string fileName)
            {
                return new Group(new KaitaiStream(fileName));
            }

            public Group(KaitaiStream p__io, KaitaiStruct p__parent = null, Sg p__root = null) : base(p__io)
            {
                m_parent = p__parent;
                m_root = p__root;
                _read();
            }

            /// <summary>
            /// The two counts are hard-coded, so every group has the same record structure no
            /// matter what the data holds.
            /// </summary>
            private void _read()
            {
                _groupId = new StringRecord("GROUP_ID", m_io, this, m_root);
                _units = new List<StringRecord>();
                // All six unit strings are read before any position, so the stream holds six names
                // and then six integers, not interleaved pairs.
                for (var i = 0; i < 6; i++)
                {
                    _units.Add(new StringRecord("UNIT_N", m_io, this, m_root));
                }
                _positions = new List<IntRecord>();
                // Positions has the same length as Units, and element i of each list sits at the
                // same index.
                for (var i = 0; i < 6; i++)
                {
                    _positions.Add(new IntRecord("POS_N", m_io, this, m_root));
                }
            }
            public StringRecord GroupId
            {
                get { return _groupId; }
            }
            public List<StringRecord> Units
            {
                get { return _units; }
            }
            public List<IntRecord> Positions
            {
                get { return _positions; }
            }
            public Sg M_Root
            {
                get { return m_root; }
            }
            public KaitaiStruct M_Parent
            {
                get { return m_parent; }
            }
        }
        /// <summary>
        /// A tagged unsigned integer. A name tag whose length comes from the expected tag string is
        /// followed by a four-byte little-endian value. Nearly every struct here is built from
        /// these records.
        /// </summary>
        public class IntRecord : KaitaiStruct
        {
            /// <summary>
            /// The tag as actually read from the stream, decoded through Cp1251.Encoding.
            /// </summary>
            private string _name;
            private uint _value;
            /// <summary>
            /// The expected tag passed in by the caller. Only its Length is used during parsing.
            /// </summary>
            private string _nameValue;
            private Sg m_root;
            private KaitaiStruct m_parent;

            /// <summary>
            /// The expected tag is stored before _read runs, because _read sizes the tag read from
            /// NameValue.Length. Unlike the other types, this one has no FromFile, since every
            /// instance needs a tag name.
            /// </summary>
            public IntRecord(string p_nameValue, KaitaiStream p__io, KaitaiStruct p__parent = null, Sg p__root = null) : base(p__io)
            {
                m_parent = p__parent;
                m_root = p__root;
                _nameValue = p_nameValue;
                _read();
            }

            private void _read()
            {
                // Length counts UTF-16 characters, so it matches the byte count only for tags of
                // single-byte characters. For "NUM" this reads three bytes. The decoded text is
                // kept in Name, and the code never compares it with NameValue.
                _name = Cp1251.Encoding.GetString(m_io.ReadBytes(NameValue.Length));
                // Reads four bytes, least significant first. The bytes 05 00 00 00 give 5, and FF
                // FF FF FF gives 4294967295, which the uint holds without turning negative.
                _value = m_io.ReadU4le();
            }
            public string Name
            {
                get { return _name; }
            }
            public uint Value
            {
                get { return _value; }
            }
            public string NameValue
            {
                get { return _nameValue; }
            }
            public Sg M_Root
            {
                get { return m_root; }
            }
            public KaitaiStruct M_Parent
            {
                get { return m_parent; }
            }
        }
        /// <summary>
        /// One merchant stock line: an ITEM_ID string followed by an ITEM_COUNT integer, with its
        /// parent typed as Sg.MidSiteMerchant.
        /// </summary>
        public class MerchantItemEntry : KaitaiStruct
        {
            private StringRecord _itemId;
            private IntRecord _itemCount;
            private Sg m_root;
            private Sg.MidSiteMerchant m_parent;
            public static MerchantItemEntry FromFile(string fileName)
            {
                return new MerchantItemEntry(new KaitaiStream(fileName));
            }

            public MerchantItemEntry(KaitaiStream p__io, Sg.MidSiteMerchant p__parent = null, Sg p__root = null) : base(p__io)
            {
                m_parent = p__parent;
                m_root = p__root;
                _read();
            }

            /// <summary>
            /// The string comes before the count. Both records are read unconditionally, so each
            /// entry has a fixed record structure.
            /// </summary>
            private void _read()
            {
                _itemId = new StringRecord("ITEM_ID", m_io, this, m_root);
                _itemCount = new IntRecord("ITEM_COUNT", m_io, this, m_root);
            }
            public StringRecord ItemId
            {
                get { return _itemId; }
            }
            public IntRecord ItemCount
            {
                get { return _itemCount; }
            }
            public Sg M_Root
            {
                get { return m_root; }
            }
            public Sg.MidSiteMerchant M_Parent
            {
                get { return m_parent; }
            }
        }
        /// <summary>
        /// One mercenary offer: a UNIT_ID string, a UNIT_LEVEL integer and a UNIT_UNIQ flag, read
        /// in that order.
        /// </summary>
        public class MercsUnitEntry : KaitaiStruct
        {
            private StringRecord _unitId;
            private IntRecord _unitLevel;
            private BoolRecord _unitUniq;
            private Sg m_root;
            private Sg.MidSiteMercs m_parent;
            public static MercsUnitEntry FromFile(string fileName)
            {
                return new MercsUnitEntry(new KaitaiStream(fileName));
            }

            public MercsUnitEntry(KaitaiStream p__io, Sg.MidSiteMercs p__parent = null, Sg p__root = null) : base(p__io)
            {
                m_parent = p__parent;
                m_root = p__root;
                _read();
            }

            /// <summary>
            /// UNIT_LEVEL is an IntRecord, so it takes ten tag bytes plus four value bytes between
            /// the unit string and the flag.
            /// </summary>
            private void _read()
            {
                _unitId = new StringRecord("UNIT_ID", m_io, this, m_root);
                _unitLevel = new IntRecord("UNIT_LEVEL", m_io, this, m_root);
                _unitUniq = new BoolRecord("UNIT_UNIQ", m_io, this, m_root);
            }
            public StringRecord UnitId
            {
                get { return _unitId; }
            }
            public IntRecord UnitLevel
            {
                get { return _unitLevel; }
            }
            public BoolRecord UnitUniq
            {
                get { return _unitUniq; }
            }
            public Sg M_Root
            {
                get { return m_root; }
            }
            public Sg.MidSiteMercs M_Parent
            {
                get { return m_parent; }
            }
        }
        public partial class MidBag : KaitaiStruct
        {
            /// <summary>
            /// The bag's identifier string record.
            /// </summary>
            private StringRecord _bagId;
            private Position _position;
            private IntRecord _image;
            private IntRecord _aipriority;
            /// <summary>
            /// Integer record read under the ITEM_COUNT tag name.
            /// </summary>
            private IntRecord _itemCount;
            private List<StringRecord> _items;
            private Sg m_root;
            /// <summary>
            /// Typed as Sg.ScenarioObject, so a bag can only be attached to that parent type.
            /// </summary>
            private Sg.ScenarioObject m_parent;
            public static MidBag FromFile(string fileName)
            {
                return new MidBag(new KaitaiStream(fileName));
            }

            /// <summary>
            /// As in the other structs, parent and root are stored before _read is called, so
            /// records created during parsing share this root.
            /// </summary>
            public MidBag(KaitaiStream p__io, Sg.ScenarioObject p__parent = null, Sg p__root = null) : base(p__io)
            {
                m_parent = p__parent;
                m_root = p__root;
                _read();
            }
        }
    }
}
