/*
 * Parses turn-summary entry variants and unit modifiers out of a save stream, each as a type
 * nested in Sg. Every type parses eagerly: its constructor stores parent and root and then calls
 * _read. _read builds one typed record after another from the same KaitaiStream, so the order of
 * lines in _read is the order of the data, and each record starts where the previous one stopped.
 * Parent and root are only kept and passed on to every record. The entry types take a
 * Sg.TurnSummaryEntry parent and UnitModifier takes a Sg.MidStackTemplate. Types 1 to 6 differ
 * only in which records they read, from five strings down to none.
 */
using Kaitai;

namespace Kaitai
{
    public partial class Sg : KaitaiStruct
    {
        public partial class TurnSummaryEntryType0 : KaitaiStruct
        {
            /// <summary>
            /// These getters only return fields that were filled during construction. They do no
            /// parsing, so the values stay fixed once the object exists.
            /// </summary>
            public StringRecord IdPlayer2 { get { return _idPlayer2; } }
            public StringRecord IdSpell { get { return _idSpell; } }
            public StringRecord IdStkD { get { return _idStkD; } }
            public StringRecord StrStkD { get { return _strStkD; } }
            public Sg M_Root { get { return m_root; } }
            public Sg.TurnSummaryEntry M_Parent { get { return m_parent; } }
        }
        public class TurnSummaryEntryType1 : KaitaiStruct
        {
            /// <summary>
            /// Opens the named file and parses from its start. Parent and root stay null here, so
            /// the records built in _read also get a null root, and M_Root returns null.
            /// </summary>
            public static TurnSummaryEntryType1 FromFile(string fileName)
            {
                return new TurnSummaryEntryType1(new KaitaiStream(fileName));
            }

            /// <summary>
            /// Parsing happens inside the constructor. When it returns, the stream has moved past
            /// all five records. m_root must be assigned before _read runs, because _read passes it
            /// to each record it builds.
            /// </summary>
            public TurnSummaryEntryType1(KaitaiStream p__io, Sg.TurnSummaryEntry p__parent = null, Sg p__root = null) : base(p__io)
            {
                m_parent = p__parent;
                m_root = p__root;
                _read();
            }
            private void _read()
            {
                // Order matters because every record is built from the one shared stream in turn.
                // Swapping two of these lines would give the bytes to the wrong fields. The first
                // argument is the record's name as handed to StringRecord.
                _idPlayer2 = new StringRecord("ID_PLAYER2", m_io, this, m_root);
                _idStkA = new StringRecord("ID_STK_A", m_io, this, m_root);
                _strStkA = new StringRecord("STR_STK_A", m_io, this, m_root);
                _idStkD = new StringRecord("ID_STK_D", m_io, this, m_root);
                _strStkD = new StringRecord("STR_STK_D", m_io, this, m_root);
            }
            public StringRecord IdPlayer2 { get { return _idPlayer2; } }
            public StringRecord IdStkA { get { return _idStkA; } }
            public StringRecord StrStkA { get { return _strStkA; } }
            public StringRecord IdStkD { get { return _idStkD; } }
            public StringRecord StrStkD { get { return _strStkD; } }
            public Sg M_Root { get { return m_root; } }
            public Sg.TurnSummaryEntry M_Parent { get { return m_parent; } }
            private StringRecord _idPlayer2;
            private StringRecord _idStkA;
            private StringRecord _strStkA;
            private StringRecord _idStkD;
            private StringRecord _strStkD;
            private Sg m_root;
            private Sg.TurnSummaryEntry m_parent;
        }
        /// <summary>
        /// Reads only the ID_STK_D and STR_STK_D pair. TurnSummaryEntryType5 reads the same two
        /// records in the same order, so the same bytes parse the same way as either type.
        /// </summary>
        public class TurnSummaryEntryType2 : KaitaiStruct
        {
            public static TurnSummaryEntryType2 FromFile(string fileName)
            {
                return new TurnSummaryEntryType2(new KaitaiStream(fileName));
            }

            public TurnSummaryEntryType2(KaitaiStream p__io, Sg.TurnSummaryEntry p__parent = null, Sg p__root = null) : base(p__io)
            {
                m_parent = p__parent;
                m_root = p__root;
                _read();
            }
            private void _read()
            {
                _idStkD = new StringRecord("ID_STK_D", m_io, this, m_root);
                _strStkD = new StringRecord("STR_STK_D", m_io, this, m_root);
            }
            public StringRecord IdStkD { get { return _idStkD; } }
            public StringRecord StrStkD { get { return _strStkD; } }
            public Sg M_Root { get { return m_root; } }
            public Sg.TurnSummaryEntry M_Parent { get { return m_parent; } }
            private StringRecord _idStkD;
            private StringRecord _strStkD;
            private Sg m_root;
            private Sg.TurnSummaryEntry m_parent;
        }
        /// <summary>
        /// Reads a single ID_CITY string record and nothing else.
        /// </summary>
        public class TurnSummaryEntryType3 : KaitaiStruct
        {
            public static TurnSummaryEntryType3 FromFile(string fileName)
            {
                return new TurnSummaryEntryType3(new KaitaiStream(fileName));
            }

            public TurnSummaryEntryType3(KaitaiStream p__io, Sg.TurnSummaryEntry p__parent = null, Sg p__root = null) : base(p__io)
            {
                m_parent = p__parent;
                m_root = p__root;
                _read();
            }
            private void _read()
            {
                _idCity = new StringRecord("ID_CITY", m_io, this, m_root);
            }
            public StringRecord IdCity { get { return _idCity; } }
            public Sg M_Root { get { return m_root; } }
            public Sg.TurnSummaryEntry M_Parent { get { return m_parent; } }
            private StringRecord _idCity;
            private Sg m_root;
            private Sg.TurnSummaryEntry m_parent;
        }
        /// <summary>
        /// A variant with no fields: building it reads nothing from the stream.
        /// </summary>
        public class TurnSummaryEntryType4 : KaitaiStruct
        {
            public static TurnSummaryEntryType4 FromFile(string fileName)
            {
                return new TurnSummaryEntryType4(new KaitaiStream(fileName));
            }

            public TurnSummaryEntryType4(KaitaiStream p__io, Sg.TurnSummaryEntry p__parent = null, Sg p__root = null) : base(p__io)
            {
                m_parent = p__parent;
                m_root = p__root;
                _read();
            }
            /// <summary>
            /// The empty body leaves the stream position exactly where the caller left it, so the
            /// next record the parent reads starts at those same bytes.
            /// </summary>
            private void _read()
            {
            }
            public Sg M_Root { get { return m_root; } }
            public Sg.TurnSummaryEntry M_Parent { get { return m_parent; } }
            private Sg m_root;
            private Sg.TurnSummaryEntry m_parent;
        }
        public class TurnSummaryEntryType5 : KaitaiStruct
        {
            public static TurnSummaryEntryType5 FromFile(string fileName)
            {
                return new TurnSummaryEntryType5(new KaitaiStream(fileName));
            }

            public TurnSummaryEntryType5(KaitaiStream p__io, Sg.TurnSummaryEntry p__parent = null, Sg p__root = null) : base(p__io)
            {
                m_parent = p__parent;
                m_root = p__root;
                _read();
            }
            private void _read()
            {
                _idStkD = new StringRecord("ID_STK_D", m_io, this, m_root);
                _strStkD = new StringRecord("STR_STK_D", m_io, this, m_root);
            }
            public StringRecord IdStkD { get { return _idStkD; } }
            public StringRecord StrStkD { get { return _strStkD; } }
            public Sg M_Root { get { return m_root; } }
            public Sg.TurnSummaryEntry M_Parent { get { return m_parent; } }
            private StringRecord _idStkD;
            private StringRecord _strStkD;
            private Sg m_root;
            private Sg.TurnSummaryEntry m_parent;
        }
        /// <summary>
        /// Reads the same two strings as TurnSummaryEntryType5, followed by one extra boolean
        /// record.
        /// </summary>
        public class TurnSummaryEntryType6 : KaitaiStruct
        {
            public static TurnSummaryEntryType6 FromFile(string fileName)
            {
                return new TurnSummaryEntryType6(new KaitaiStream(fileName));
            }

            public TurnSummaryEntryType6(KaitaiStream p__io, Sg.TurnSummaryEntry p__parent = null, Sg p__root = null) : base(p__io)
            {
                m_parent = p__parent;
                m_root = p__root;
                _read();
            }
            private void _read()
            {
                _idStkD = new StringRecord("ID_STK_D", m_io, this, m_root);
                _strStkD = new StringRecord("STR_STK_D", m_io, this, m_root);
                // ACQUIRE comes last and is read as a BoolRecord, so its bytes follow STR_STK_D
                // directly.
                _acquire = new BoolRecord("ACQUIRE", m_io, this, m_root);
            }
            public StringRecord IdStkD { get { return _idStkD; } }
            public StringRecord StrStkD { get { return _strStkD; } }
            public BoolRecord Acquire { get { return _acquire; } }
            public Sg M_Root { get { return m_root; } }
            public Sg.TurnSummaryEntry M_Parent { get { return m_parent; } }
            private StringRecord _idStkD;
            private StringRecord _strStkD;
            private BoolRecord _acquire;
            private Sg m_root;
            private Sg.TurnSummaryEntry m_parent;
        }
        /// <summary>
        /// One modifier entry under a Sg.MidStackTemplate parent: an integer position read first,
        /// then a modifier id string.
        /// </summary>
        public class UnitModifier : KaitaiStruct
        {
            public static UnitModifier FromFile(string fileName)
            {
                return new UnitModifier(new KaitaiStream(fileName));
            }

            /// <summary>
            /// Like the entry types, this parses at once. The stream ends up just past MODIF_ID
            /// when the constructor returns.
            /// </summary>
            public UnitModifier(KaitaiStream p__io, Sg.MidStackTemplate p__parent = null, Sg p__root = null) : base(p__io)
            {
                m_parent = p__parent;
                m_root = p__root;
                _read();
            }
            private void _read()
            {
                // UNIT_POS has to be read before MODIF_ID because both come from the same stream
                // in sequence. Reading the string first would misread both records.
                _unitPos = new IntRecord("UNIT_POS", m_io, this, m_root);
                _modifId = new StringRecord("MODIF_ID", m_io, this, m_root);
            }
            public IntRecord UnitPos { get { return _unitPos; } }
            public StringRecord ModifId { get { return _modifId; } }
            public Sg M_Root { get { return m_root; } }
            public Sg.MidStackTemplate M_Parent { get { return m_parent; } }
            private IntRecord _unitPos;
            private StringRecord _modifId;
            private Sg m_root;
            private Sg.MidStackTemplate m_parent;
        }
    }
}
