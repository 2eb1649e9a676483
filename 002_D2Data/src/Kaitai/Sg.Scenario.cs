/*
 * Reads the scenario-object part of the Sg save format. Each nested type parses its own fields
 * from a shared KaitaiStream inside its constructor, so the order of the statements in each _read
 * is the byte layout. ScenarioObject reads a WHAT tag, an OBJ_ID and a begin marker, then picks a
 * body type by the exact WHAT text, such as ScenarioInfo or TurnSummary, and finally reads an end
 * marker. TurnSummary reads a count and that many TurnSummaryEntry items, and each entry in turn
 * picks its body by its TYPE value. StringRecord is the text leaf: a tag, a 32-bit little-endian
 * length, then Windows-1251 text. Every reader passes itself as parent and forwards one shared
 * root, and ScenarioInfo checks that root to decide whether some fields exist.
 */
#pragma warning disable 162, 219, 252, 414
using System;
using System.Collections.Generic;
using System.Text;
using Kaitai;

namespace Kaitai
{
    /// <summary>
    /// Serialization format of Disciples 2 game data. Depending on game version
    /// and turn file type, could be saved games, whole scenarios files, turn report
    /// data files, or interactive objects state data.
    /// </summary>
    public partial class Sg : KaitaiStruct
    {
        /// <summary>
        /// Reads the body that ScenarioObject picks for the ".?AVCScenarioInfo@@" tag. Its fields
        /// are read strictly one after another: leading strings and counts, four optional strings
        /// that depend on the root, briefing strings, limits and difficulty integers, a fixed block
        /// of thirteen player records, and two trailing integers.
        /// </summary>
        public class ScenarioInfo : KaitaiStruct
        {

            /// <summary>
            /// Convenience factory method for loading an instance of class D2.Sg.ScenarioInfo from a local file.
            /// </summary>
            public static Sg.ScenarioInfo FromFile(string fileName)
            {
                // Opens the named file as a new stream and parses from its first byte, with parent
                // and root left null.
                return new Sg.ScenarioInfo(new KaitaiStream(fileName));
            }

            /// <summary>
            /// All parsing happens here, so once the constructor returns, the stream position is
            /// just past MAP_SEED. The caller's next read from the same stream starts there.
            /// </summary>
            public ScenarioInfo(KaitaiStream p__io, Sg.ScenarioObject p__parent = null, Sg p__root = null) : base(p__io)
            {
                // Parent and root must be stored before _read runs, because _read reads M_Root for
                // the optional fields and passes m_root to every child record.
                m_parent = p__parent;
                m_root = p__root;
                _read();
            }
            private void _read()
            {
                // Each record consumes its bytes as soon as it is constructed. Swapping any two of
                // these lines would change which bytes land in which field.
                _infoId = new StringRecord("INFO_ID", m_io, this, m_root);
                _campaign = new StringRecord("CAMPAIGN", m_io, this, m_root);
                _sourceM = new BoolRecord("SOURCE_M", m_io, this, m_root);
                _qtyCities = new IntRecord("QTY_CITIES", m_io, this, m_root);
                _name = new StringRecord("NAME", m_io, this, m_root);
                _desc = new StringRecord("DESC", m_io, this, m_root);
                _briefing = new StringRecord("BRIEFING", m_io, this, m_root);
                _debunkw = new StringRecord("DEBUNKW", m_io, this, m_root);
                // DEBUNKW2 to DEBUNKW5 are read only when the root has NewBody set or its MidFile
                // header version is 35. M_Root must be non-null here. Because || short-circuits,
                // the cast is evaluated only when NewBody is false; in that case
                // M_Root.Header.Data must be a MidfileHeader, or the cast or the Version access
                // throws.
                if ((M_Root.NewBody) || (((Sg.MidfileHeader)(M_Root.Header.Data)).Version == 35))
                {
                    _debunkw2 = new StringRecord("DEBUNKW2", m_io, this, m_root);
                }
                // This repeats the same test for the next optional field. With a root that does
                // not change during the read, the four optional strings are either all read or all
                // skipped.
                if ((M_Root.NewBody) || (((Sg.MidfileHeader)(M_Root.Header.Data)).Version == 35))
                {
                    _debunkw3 = new StringRecord("DEBUNKW3", m_io, this, m_root);
                }
                if ((M_Root.NewBody) || (((Sg.MidfileHeader)(M_Root.Header.Data)).Version == 35))
                {
                    _debunkw4 = new StringRecord("DEBUNKW4", m_io, this, m_root);
                }
                if ((M_Root.NewBody) || (((Sg.MidfileHeader)(M_Root.Header.Data)).Version == 35))
                {
                    _debunkw5 = new StringRecord("DEBUNKW5", m_io, this, m_root);
                }
                // DEBUNKL and the five BRIEFLONG strings are read unconditionally. When the
                // optional fields are skipped, DEBUNKL starts right after DEBUNKW.
                _debunkl = new StringRecord("DEBUNKL", m_io, this, m_root);
                _brieflong1 = new StringRecord("BRIEFLONG1", m_io, this, m_root);
                _brieflong2 = new StringRecord("BRIEFLONG2", m_io, this, m_root);
                _brieflong3 = new StringRecord("BRIEFLONG3", m_io, this, m_root);
                _brieflong4 = new StringRecord("BRIEFLONG4", m_io, this, m_root);
                _brieflong5 = new StringRecord("BRIEFLONG5", m_io, this, m_root);
                _o = new BoolRecord("O", m_io, this, m_root);
                _curTurn = new IntRecord("CUR_TURN", m_io, this, m_root);
                _maxUnit = new IntRecord("MAX_UNIT", m_io, this, m_root);
                _maxSpell = new IntRecord("MAX_SPELL", m_io, this, m_root);
                _maxLeader = new IntRecord("MAX_LEADER", m_io, this, m_root);
                _maxCity = new IntRecord("MAX_CITY", m_io, this, m_root);
                _mapSize = new IntRecord("MAP_SIZE", m_io, this, m_root);
                _diffscen = new IntRecord("DIFFSCEN", m_io, this, m_root);
                _diffgame = new IntRecord("DIFFGAME", m_io, this, m_root);
                _creator = new StringRecord("CREATOR", m_io, this, m_root);
                // The list starts empty and is filled in stream order, so Players[i] is the i-th
                // player record as it appears in the file.
                _players = new List<IntRecord>();
                // Exactly thirteen records are read. No count is taken from the file for this
                // block.
                for (var i = 0; i < 13; i++)
                {
                    // The branches differ only in the expected tag passed to IntRecord: "PLAYER_N"
                    // for indices 0 to 8 and "PLAYER_NN" for 9 to 12. For example, i = 4 falls to
                    // default and i = 11 hits case 11. The four NN cases build the same record, so
                    // their order in the switch has no effect.
                    switch (i)
                    {
                    case 10:
                        _players.Add(new IntRecord("PLAYER_NN", m_io, this, m_root));
                        break;
                    case 11:
                        _players.Add(new IntRecord("PLAYER_NN", m_io, this, m_root));
                        break;
                    case 12:
                        _players.Add(new IntRecord("PLAYER_NN", m_io, this, m_root));
                        break;
                    case 9:
                        _players.Add(new IntRecord("PLAYER_NN", m_io, this, m_root));
                        break;
                    default:
                        _players.Add(new IntRecord("PLAYER_N", m_io, this, m_root));
                        break;
                    }
                }
                // SUGG_LVL and MAP_SEED follow directly after the thirteenth player record and are
                // the last fields of this structure.
                _suggLvl = new IntRecord("SUGG_LVL", m_io, this, m_root);
                _mapSeed = new IntRecord("MAP_SEED", m_io, this, m_root);
            }
            /// <summary>
            /// The properties only return what _read already stored. Nothing is parsed lazily, and
            /// no setter exists.
            /// </summary>
            private StringRecord _infoId;
            public StringRecord InfoId { get { return _infoId; } }
            private StringRecord _campaign;
            public StringRecord Campaign { get { return _campaign; } }
            private BoolRecord _sourceM;
            public BoolRecord SourceM { get { return _sourceM; } }
            private IntRecord _qtyCities;
            public IntRecord QtyCities { get { return _qtyCities; } }
            private StringRecord _name;
            public StringRecord Name { get { return _name; } }
            private StringRecord _desc;
            public StringRecord Desc { get { return _desc; } }
            private StringRecord _briefing;
            public StringRecord Briefing { get { return _briefing; } }
            private StringRecord _debunkw;
            public StringRecord Debunkw { get { return _debunkw; } }
            /// <summary>
            /// This stays null when the DEBUNKW2 condition in _read was false, and the same holds
            /// for Debunkw3 to Debunkw5.
            /// </summary>
            private StringRecord _debunkw2;
            public StringRecord Debunkw2 { get { return _debunkw2; } }
            private StringRecord _debunkw3;
            public StringRecord Debunkw3 { get { return _debunkw3; } }
            private StringRecord _debunkw4;
            public StringRecord Debunkw4 { get { return _debunkw4; } }
            private StringRecord _debunkw5;
            public StringRecord Debunkw5 { get { return _debunkw5; } }
            private StringRecord _debunkl;
            public StringRecord Debunkl { get { return _debunkl; } }
            private StringRecord _brieflong1;
            public StringRecord Brieflong1 { get { return _brieflong1; } }
            private StringRecord _brieflong2;
            public StringRecord Brieflong2 { get { return _brieflong2; } }
            private StringRecord _brieflong3;
            public StringRecord Brieflong3 { get { return _brieflong3; } }
            private StringRecord _brieflong4;
            public StringRecord Brieflong4 { get { return _brieflong4; } }
            private StringRecord _brieflong5;
            public StringRecord Brieflong5 { get { return _brieflong5; } }
            private BoolRecord _o;
            public BoolRecord O { get { return _o; } }
            private IntRecord _curTurn;
            public IntRecord CurTurn { get { return _curTurn; } }
            private IntRecord _maxUnit;
            public IntRecord MaxUnit { get { return _maxUnit; } }
            private IntRecord _maxSpell;
            public IntRecord MaxSpell { get { return _maxSpell; } }
            private IntRecord _maxLeader;
            public IntRecord MaxLeader { get { return _maxLeader; } }
            private IntRecord _maxCity;
            public IntRecord MaxCity { get { return _maxCity; } }
            private IntRecord _mapSize;
            public IntRecord MapSize { get { return _mapSize; } }
            private IntRecord _diffscen;
            public IntRecord Diffscen { get { return _diffscen; } }
            private IntRecord _diffgame;
            public IntRecord Diffgame { get { return _diffgame; } }
            private StringRecord _creator;
            public StringRecord Creator { get { return _creator; } }
            /// <summary>
            /// After a successful parse this holds exactly thirteen entries: indices 0 to 8 tagged
            /// PLAYER_N and 9 to 12 tagged PLAYER_NN.
            /// </summary>
            private List<IntRecord> _players;
            public List<IntRecord> Players { get { return _players; } }
            private IntRecord _suggLvl;
            public IntRecord SuggLvl { get { return _suggLvl; } }
            private IntRecord _mapSeed;
            public IntRecord MapSeed { get { return _mapSeed; } }
            /// <summary>
            /// The shared root whose NewBody flag and header Version decide whether the optional
            /// DEBUNKW fields are present.
            /// </summary>
            private Sg m_root;
            public Sg M_Root { get { return m_root; } }
            /// <summary>
            /// The ScenarioObject whose WHAT tag selected this type. It is null when the object is
            /// loaded through FromFile.
            /// </summary>
            private Sg.ScenarioObject m_parent;
            public Sg.ScenarioObject M_Parent { get { return m_parent; } }
        }

        /// <summary>
        /// Generic object wrapper for all non-primitive data.
        /// </summary>
        public class ScenarioObject : KaitaiStruct
        {

            /// <summary>
            /// Convenience factory method for loading an instance of class D2.Sg.ScenarioObject from a local file.
            /// </summary>
            public static Sg.ScenarioObject FromFile(string fileName)
            {
                return new Sg.ScenarioObject(new KaitaiStream(fileName));
            }

            /// <summary>
            /// The parent parameter is typed as Sg itself, so these wrappers sit directly below the
            /// top-level parse. Every body they create receives the wrapper as its parent.
            /// </summary>
            public ScenarioObject(KaitaiStream p__io, Sg p__parent = null, Sg p__root = null) : base(p__io)
            {
                m_parent = p__parent;
                m_root = p__root;
                _read();
            }
            private void _read()
            {
                // WHAT must be read first because its text picks the body type below. OBJ_ID and
                // the begin marker sit between the tag and the body.
                _what = new StringRecord("WHAT", m_io, this, m_root);
                _objId = new StringRecord("OBJ_ID", m_io, this, m_root);
                _begobject = new Begobject(m_io, this, m_root);
                // What.String is compared exactly and case-sensitively after StringRecord has cut
                // it at the first zero byte. A value not listed here leaves _data null and reads
                // no body bytes, so Endobject is then read from where that body would have begun.
                switch (What.String)
                {
                // Each case builds its body on the same stream with this object as parent, so all
                // of the body's bytes are consumed before Endobject is read.
                case ".?AVCCapital@@": {
                    _data = new Capital(m_io, this, m_root);
                    break;
                }
                case ".?AVCMidBag@@": {
                    _data = new MidBag(m_io, this, m_root);
                    break;
                }
                case ".?AVCMidCrystal@@": {
                    _data = new MidCrystal(m_io, this, m_root);
                    break;
                }
                case ".?AVCMidDiplomacy@@": {
                    _data = new MidDiplomacy(m_io, this, m_root);
                    break;
                }
                case ".?AVCMidEvent@@": {
                    _data = new MidEvent(m_io, this, m_root);
                    break;
                }
                case ".?AVCMidItem@@": {
                    _data = new MidItem(m_io, this, m_root);
                    break;
                }
                case ".?AVCMidLandmark@@": {
                    _data = new MidLandmark(m_io, this, m_root);
                    break;
                }
                case ".?AVCMidLocation@@": {
                    _data = new MidLocation(m_io, this, m_root);
                    break;
                }
                case ".?AVCMidMountains@@": {
                    _data = new MidMountains(m_io, this, m_root);
                    break;
                }
                case ".?AVCMidPlayer@@": {
                    _data = new MidPlayer(m_io, this, m_root);
                    break;
                }
                case ".?AVCMidQuestLog@@": {
                    _data = new MidQuestLog(m_io, this, m_root);
                    break;
                }
                case ".?AVCMidRoad@@": {
                    _data = new MidRoad(m_io, this, m_root);
                    break;
                }
                case ".?AVCMidRod@@": {
                    _data = new MidRod(m_io, this, m_root);
                    break;
                }
                case ".?AVCMidRuin@@": {
                    _data = new MidRuin(m_io, this, m_root);
                    break;
                }
                case ".?AVCMidScenVariables@@": {
                    _data = new MidScenVariables(m_io, this, m_root);
                    break;
                }
                case ".?AVCMidSiteMage@@": {
                    _data = new MidSiteMage(m_io, this, m_root);
                    break;
                }
                case ".?AVCMidSiteMerchant@@": {
                    _data = new MidSiteMerchant(m_io, this, m_root);
                    break;
                }
                case ".?AVCMidSiteMercs@@": {
                    _data = new MidSiteMercs(m_io, this, m_root);
                    break;
                }
                case ".?AVCMidSiteTrainer@@": {
                    _data = new MidSiteTrainer(m_io, this, m_root);
                    break;
                }
                case ".?AVCMidSpellCast@@": {
                    _data = new MidSpellCast(m_io, this, m_root);
                    break;
                }
                case ".?AVCMidSpellEffects@@": {
                    _data = new MidSpellEffects(m_io, this, m_root);
                    break;
                }
                case ".?AVCMidStack@@": {
                    _data = new MidStack(m_io, this, m_root);
                    break;
                }
                case ".?AVCMidStackDestroyed@@": {
                    _data = new MidStackDestroyed(m_io, this, m_root);
                    break;
                }
                case ".?AVCMidStackTemplate@@": {
                    _data = new MidStackTemplate(m_io, this, m_root);
                    break;
                }
                // The tag uses a capital R in SubRace while the class is MidSubrace. The match is
                // case-sensitive, so the literal must keep this exact spelling.
                case ".?AVCMidSubRace@@": {
                    _data = new MidSubrace(m_io, this, m_root);
                    break;
                }
                case ".?AVCMidTalismanCharges@@": {
                    _data = new MidTalismanCharges(m_io, this, m_root);
                    break;
                }
                case ".?AVCMidTomb@@": {
                    _data = new MidTomb(m_io, this, m_root);
                    break;
                }
                case ".?AVCMidUnit@@": {
                    _data = new MidUnit(m_io, this, m_root);
                    break;
                }
                case ".?AVCMidVillage@@": {
                    _data = new MidVillage(m_io, this, m_root);
                    break;
                }
                case ".?AVCMidgardMap@@": {
                    _data = new MidgardMap(m_io, this, m_root);
                    break;
                }
                case ".?AVCMidgardMapBlock@@": {
                    _data = new MidgardMapBlock(m_io, this, m_root);
                    break;
                }
                case ".?AVCMidgardMapFog@@": {
                    _data = new MidgardMapFog(m_io, this, m_root);
                    break;
                }
                case ".?AVCMidgardPlan@@": {
                    _data = new MidgardPlan(m_io, this, m_root);
                    break;
                }
                case ".?AVCPlayerBuildings@@": {
                    _data = new PlayerBuildings(m_io, this, m_root);
                    break;
                }
                case ".?AVCPlayerKnownSpells@@": {
                    _data = new PlayerKnownSpells(m_io, this, m_root);
                    break;
                }
                // ScenarioInfo takes a ScenarioObject as its parent, which is why this object is
                // passed in.
                case ".?AVCScenarioInfo@@": {
                    _data = new ScenarioInfo(m_io, this, m_root);
                    break;
                }
                // TurnSummary reads a count record followed by that many TurnSummaryEntry items
                // before control returns here for Endobject.
                case ".?AVCTurnSummary@@": {
                    _data = new TurnSummary(m_io, this, m_root);
                    break;
                }
                }
                // The end marker is read for every object, whether or not a body type matched.
                _endobject = new Endobject(m_io, this, m_root);
            }
            private StringRecord _what;
            public StringRecord What { get { return _what; } }
            private StringRecord _objId;
            public StringRecord ObjId { get { return _objId; } }
            private Begobject _begobject;
            public Begobject Begobject { get { return _begobject; } }
            /// <summary>
            /// This is typed as KaitaiStruct because the concrete class depends on WHAT. Callers
            /// cast it to the class matching What.String, and it is null for unlisted tags.
            /// </summary>
            private KaitaiStruct _data;
            public KaitaiStruct Data { get { return _data; } }
            private Endobject _endobject;
            public Endobject Endobject { get { return _endobject; } }
            private Sg m_root;
            public Sg M_Root { get { return m_root; } }
            private Sg m_parent;
            public Sg M_Parent { get { return m_parent; } }
        }

        /// <summary>
        /// Scenario variable: identifier, name and value.
        /// </summary>
        public class SceneVariable : KaitaiStruct
        {

            /// <summary>
            /// Convenience factory method for loading an instance of class D2.Sg.SceneVariable from a local file.
            /// </summary>
            public static Sg.SceneVariable FromFile(string fileName)
            {
                return new Sg.SceneVariable(new KaitaiStream(fileName));
            }

            /// <summary>
            /// The parent is typed as MidScenVariables, the body that owns these entries.
            /// </summary>
            public SceneVariable(KaitaiStream p__io, Sg.MidScenVariables p__parent = null, Sg p__root = null) : base(p__io)
            {
                m_parent = p__parent;
                m_root = p__root;
                _read();
            }
            private void _read()
            {
                // Three records are read in fixed order: ID, then NAME, then VALUE.
                _id = new IntRecord("ID", m_io, this, m_root);
                _name = new StringRecord("NAME", m_io, this, m_root);
                _value = new IntRecord("VALUE", m_io, this, m_root);
            }
            private IntRecord _id;
            public IntRecord Id { get { return _id; } }
            private StringRecord _name;
            public StringRecord Name { get { return _name; } }
            private IntRecord _value;
            public IntRecord Value { get { return _value; } }
            private Sg m_root;
            public Sg M_Root { get { return m_root; } }
            private Sg.MidScenVariables m_parent;
            public Sg.MidScenVariables M_Parent { get { return m_parent; } }
        }

        /// <summary>
        /// File header, first 10 bytes at the file begining, defines file type as
        /// being some sort of part of the interactive objects state or otherwise.
        /// </summary>
        public class SgHeader : KaitaiStruct
        {

            /// <summary>
            /// Convenience factory method for loading an instance of class D2.Sg.SgHeader from a local file.
            /// </summary>
            public static Sg.SgHeader FromFile(string fileName)
            {
                return new Sg.SgHeader(new KaitaiStream(fileName));
            }

            /// <summary>
            /// After construction, the stream has moved past the 10 signature bytes plus whichever
            /// sub-header the signature selected.
            /// </summary>
            public SgHeader(KaitaiStream p__io, Sg p__parent = null, Sg p__root = null) : base(p__io)
            {
                m_parent = p__parent;
                m_root = p__root;
                _read();
            }
            private void _read()
            {
                // Exactly 10 bytes are consumed whatever they contain. BytesTerminate cuts at the
                // first zero byte and drops it, so "MidFile" followed by three zero bytes compares
                // equal to "MidFile". "D2EESFISIG" fills all ten bytes and needs no terminator.
                _signature = Cp1251.Encoding.GetString(KaitaiStream.BytesTerminate(m_io.ReadBytes(10), 0, false));
                // An unmatched signature leaves _data null and reads nothing more, so the next
                // read starts right after the 10 signature bytes.
                switch (Signature)
                {
                case "D2EESFISIG": {
                    _data = new D2eeHeader(m_io, this, m_root);
                    break;
                }
                case "MidFile": {
                    _data = new MidfileHeader(m_io, this, m_root);
                    break;
                }
                }
            }
            private string _signature;
            public string Signature { get { return _signature; } }
            private KaitaiStruct _data;
            /// <summary>
            /// Holds a D2eeHeader or a MidfileHeader depending on Signature, or null when neither
            /// matched.
            /// </summary>
            public KaitaiStruct Data { get { return _data; } }
            private Sg m_root;
            public Sg M_Root { get { return m_root; } }
            private Sg m_parent;
            public Sg M_Parent { get { return m_parent; } }
        }
        /// <summary>
        /// Wraps one IntRecord with the literal expected tag "XXXxxxXXXx". The parent is typed as
        /// KaitaiStruct, so any struct can own it.
        /// </summary>
        public class SingleId : KaitaiStruct
        {

            /// <summary>
            /// Convenience factory method for loading an instance of class D2.Sg.SingleId from a local file.
            /// </summary>
            public static Sg.SingleId FromFile(string fileName)
            {
                return new Sg.SingleId(new KaitaiStream(fileName));
            }

            public SingleId(KaitaiStream p__io, KaitaiStruct p__parent = null, Sg p__root = null) : base(p__io)
            {
                m_parent = p__parent;
                m_root = p__root;
                _read();
            }
            private void _read()
            {
                _id = new IntRecord("XXXxxxXXXx", m_io, this, m_root);
            }
            private IntRecord _id;
            public IntRecord Id { get { return _id; } }
            private Sg m_root;
            public Sg M_Root { get { return m_root; } }
            private KaitaiStruct m_parent;
            public KaitaiStruct M_Parent { get { return m_parent; } }
        }
        /// <summary>
        /// Reads the fields common to sites in a fixed order: the SITE_ID, IMG_ISO, IMG_INTF,
        /// TXT_TITLE and TXT_DESC records, then a Position, then VISITER and AIPRIORITY.
        /// </summary>
        public class Site : KaitaiStruct
        {

            /// <summary>
            /// Convenience factory method for loading an instance of class D2.Sg.Site from a local file.
            /// </summary>
            public static Sg.Site FromFile(string fileName)
            {
                return new Sg.Site(new KaitaiStream(fileName));
            }

            public Site(KaitaiStream p__io, KaitaiStruct p__parent = null, Sg p__root = null) : base(p__io)
            {
                m_parent = p__parent;
                m_root = p__root;
                _read();
            }
            private void _read()
            {
                _siteId = new StringRecord("SITE_ID", m_io, this, m_root);
                _imgIso = new IntRecord("IMG_ISO", m_io, this, m_root);
                _imgIntf = new StringRecord("IMG_INTF", m_io, this, m_root);
                _txtTitle = new StringRecord("TXT_TITLE", m_io, this, m_root);
                _txtDesc = new StringRecord("TXT_DESC", m_io, this, m_root);
                // Position is a nested structure built on the same stream, not a single record. It
                // sits between TXT_DESC and VISITER.
                _position = new Position(m_io, this, m_root);
                _visiter = new StringRecord("VISITER", m_io, this, m_root);
                _aipriority = new IntRecord("AIPRIORITY", m_io, this, m_root);
            }
            private StringRecord _siteId;
            public StringRecord SiteId { get { return _siteId; } }
            private IntRecord _imgIso;
            public IntRecord ImgIso { get { return _imgIso; } }
            private StringRecord _imgIntf;
            public StringRecord ImgIntf { get { return _imgIntf; } }
            private StringRecord _txtTitle;
            public StringRecord TxtTitle { get { return _txtTitle; } }
            private StringRecord _txtDesc;
            public StringRecord TxtDesc { get { return _txtDesc; } }
            private Position _position;
            public Position Position { get { return _position; } }
            private StringRecord _visiter;
            public StringRecord Visiter { get { return _visiter; } }
            private IntRecord _aipriority;
            public IntRecord Aipriority { get { return _aipriority; } }
            private Sg m_root;
            public Sg M_Root { get { return m_root; } }
            private KaitaiStruct m_parent;
            public KaitaiStruct M_Parent { get { return m_parent; } }
        }

        /// <summary>
        /// Helper structure.
        /// </summary>
        public class SiteVisitor : KaitaiStruct
        {

            /// <summary>
            /// Convenience factory method for loading an instance of class D2.Sg.SiteVisitor from a local file.
            /// </summary>
            public static Sg.SiteVisitor FromFile(string fileName)
            {
                return new Sg.SiteVisitor(new KaitaiStream(fileName));
            }

            public SiteVisitor(KaitaiStream p__io, KaitaiStruct p__parent = null, Sg p__root = null) : base(p__io)
            {
                m_parent = p__parent;
                m_root = p__root;
                _read();
            }
            private void _read()
            {
                // Reads only SITE_ID and VISITER. The file tag keeps the spelling VISITER even
                // though the property is named Visitor.
                _siteId = new StringRecord("SITE_ID", m_io, this, m_root);
                _visitor = new StringRecord("VISITER", m_io, this, m_root);
            }
            private StringRecord _siteId;
            public StringRecord SiteId { get { return _siteId; } }
            private StringRecord _visitor;
            public StringRecord Visitor { get { return _visitor; } }
            private Sg m_root;
            public Sg M_Root { get { return m_root; } }
            private KaitaiStruct m_parent;
            public KaitaiStruct M_Parent { get { return m_parent; } }
        }

        /// <summary>
        /// Different type of Size structures are used for different sizes in file.
        /// </summary>
        public class Size : KaitaiStruct
        {

            /// <summary>
            /// Convenience factory method for loading an instance of class D2.Sg.Size from a local file.
            /// </summary>
            public static Sg.Size FromFile(string fileName)
            {
                return new Sg.Size(new KaitaiStream(fileName));
            }

            /// <summary>
            /// The parent is typed as MountainsEntry. X comes from SIZE_X and Y from SIZE_Y, read
            /// in that order.
            /// </summary>
            public Size(KaitaiStream p__io, Sg.MountainsEntry p__parent = null, Sg p__root = null) : base(p__io)
            {
                m_parent = p__parent;
                m_root = p__root;
                _read();
            }
            private void _read()
            {
                _x = new IntRecord("SIZE_X", m_io, this, m_root);
                _y = new IntRecord("SIZE_Y", m_io, this, m_root);
            }
            private IntRecord _x;
            public IntRecord X { get { return _x; } }
            private IntRecord _y;
            public IntRecord Y { get { return _y; } }
            private Sg m_root;
            public Sg M_Root { get { return m_root; } }
            private Sg.MountainsEntry m_parent;
            public Sg.MountainsEntry M_Parent { get { return m_parent; } }
        }
        /// <summary>
        /// One unit slot of a stack template, holding a UNIT_N string and then its UNIT_N_LVL
        /// integer. StringRecord reads exactly six tag bytes for UNIT_N and does not compare them
        /// to the expected text.
        /// </summary>
        public class StackTemplateUnitRecord : KaitaiStruct
        {

            /// <summary>
            /// Convenience factory method for loading an instance of class D2.Sg.StackTemplateUnitRecord from a local file.
            /// </summary>
            public static Sg.StackTemplateUnitRecord FromFile(string fileName)
            {
                return new Sg.StackTemplateUnitRecord(new KaitaiStream(fileName));
            }

            public StackTemplateUnitRecord(KaitaiStream p__io, Sg.MidStackTemplate p__parent = null, Sg p__root = null) : base(p__io)
            {
                m_parent = p__parent;
                m_root = p__root;
                _read();
            }
            private void _read()
            {
                _unit = new StringRecord("UNIT_N", m_io, this, m_root);
                _level = new IntRecord("UNIT_N_LVL", m_io, this, m_root);
            }
            private StringRecord _unit;
            public StringRecord Unit { get { return _unit; } }
            private IntRecord _level;
            public IntRecord Level { get { return _level; } }
            private Sg m_root;
            public Sg M_Root { get { return m_root; } }
            private Sg.MidStackTemplate m_parent;
            public Sg.MidStackTemplate M_Parent { get { return m_parent; } }
        }

        /// <summary>
        /// String record - one of the basic building blocks of the .sg files.
        /// Designed to hold any arbitrary string, but in practice used after
        /// MagOffset as Windows-1251 encoded gamedata string identifiers (i.e. 
        /// blds, abils, weapons, amor, etc.) and some text strings (mostly
        /// translatable IDs with some exceptions for per scenario texts).
        /// </summary>
        public class StringRecord : KaitaiStruct
        {
            /// <summary>
            /// p_nameValue is the expected tag. During reading only its length is used, to know how
            /// many tag bytes to take from the stream.
            /// </summary>
            public StringRecord(string p_nameValue, KaitaiStream p__io, KaitaiStruct p__parent = null, Sg p__root = null) : base(p__io)
            {
                m_parent = p__parent;
                m_root = p__root;
                _nameValue = p_nameValue;
                _read();
            }
            private void _read()
            {
                // Reads NameValue.Length bytes as the tag and stores what was actually found in
                // Name. For example, "NAME" takes 4 bytes. Nothing compares the bytes with
                // NameValue, so a different tag of the same length is accepted.
                _name = Cp1251.Encoding.GetString(m_io.ReadBytes(NameValue.Length));
                // A 32-bit little-endian byte count follows the tag. It covers every stored byte
                // of the text, including any zero terminator or padding.
                _length = m_io.ReadU4le();
                // All Length bytes are consumed, but the text stops before the first zero byte.
                // With Length 6 and bytes 'A','B',0,'x','y',0 the string is "AB" and the stream
                // still advances 6 bytes. Length 0 gives an empty string.
                _string = Cp1251.Encoding.GetString(KaitaiStream.BytesTerminate(m_io.ReadBytes(Length), 0, false));
            }
            private string _name;
            public string Name { get { return _name; } }
            /// <summary>
            /// The raw count from the file. It can be larger than String.Length whenever the stored
            /// text was zero-terminated or padded.
            /// </summary>
            private uint _length;
            public uint Length { get { return _length; } }
            private string _string;
            public string String { get { return _string; } }
            /// <summary>
            /// Name holds what was read and NameValue what was expected; the two can differ because
            /// _read accepts any tag bytes.
            /// </summary>
            private string _nameValue;
            public string NameValue { get { return _nameValue; } }
            private Sg m_root;
            public Sg M_Root { get { return m_root; } }
            private KaitaiStruct m_parent;
            public KaitaiStruct M_Parent { get { return m_parent; } }
        }
        /// <summary>
        /// Pairs an ID_TALIS string with its CHARGES record, read in that order. The parent is
        /// typed as MidTalismanCharges.
        /// </summary>
        public class TalismanCharge : KaitaiStruct
        {

            /// <summary>
            /// Convenience factory method for loading an instance of class D2.Sg.TalismanCharge from a local file.
            /// </summary>
            public static Sg.TalismanCharge FromFile(string fileName)
            {
                return new Sg.TalismanCharge(new KaitaiStream(fileName));
            }

            public TalismanCharge(KaitaiStream p__io, Sg.MidTalismanCharges p__parent = null, Sg p__root = null) : base(p__io)
            {
                m_parent = p__parent;
                m_root = p__root;
                _read();
            }
            private void _read()
            {
                _idTalis = new StringRecord("ID_TALIS", m_io, this, m_root);
                _charges = new IntRecord("CHARGES", m_io, this, m_root);
            }
            private StringRecord _idTalis;
            public StringRecord IdTalis { get { return _idTalis; } }
            private IntRecord _charges;
            public IntRecord Charges { get { return _charges; } }
            private Sg m_root;
            public Sg M_Root { get { return m_root; } }
            private Sg.MidTalismanCharges m_parent;
            public Sg.MidTalismanCharges M_Parent { get { return m_parent; } }
        }

        /// <summary>
        /// Generic midgard map tile 
        /// Contains 4 bytes with some unknown meanings:
        /// Byte with offset 0x0 is of tile type, with offset 0x1&amp;0x2 is some unknown,
        /// sort of garbage data, probably misinterpreted legacy bits. Last byte (offset 0x3)
        /// defines tile image to be taken from isometric tileset .reu file.
        /// </summary>
        public class Tile : KaitaiStruct
        {

            /// <summary>
            /// Convenience factory method for loading an instance of class D2.Sg.Tile from a local file.
            /// </summary>
            public static Sg.Tile FromFile(string fileName)
            {
                return new Sg.Tile(new KaitaiStream(fileName));
            }

            /// <summary>
            /// The parent is typed as MidgardMapBlock, which owns the tiles.
            /// </summary>
            public Tile(KaitaiStream p__io, Sg.MidgardMapBlock p__parent = null, Sg p__root = null) : base(p__io)
            {
                m_parent = p__parent;
                m_root = p__root;
                _read();
            }
            private void _read()
            {
                // Each tile takes exactly 4 bytes: a type byte, a little-endian 16-bit value, then
                // the image byte. For example, bytes 07 34 12 09 give Type 7, Unknown 0x1234 and
                // ImageId 9.
                _type = m_io.ReadU1();
                _unknown = m_io.ReadU2le();
                _imageId = m_io.ReadU1();
            }
            private byte _type;
            public byte Type { get { return _type; } }
            private ushort _unknown;
            public ushort Unknown { get { return _unknown; } }
            private byte _imageId;
            public byte ImageId { get { return _imageId; } }
            private Sg m_root;
            public Sg M_Root { get { return m_root; } }
            private Sg.MidgardMapBlock m_parent;
            public Sg.MidgardMapBlock M_Parent { get { return m_parent; } }
        }

        /// <summary>
        /// Each entry in Summary list describe some action that will require user input.
        /// Bad performing AI can&apos;t assign moves to all units, garrisons that can&apos;t be
        /// completely described by common AI actions, another player approached or attacks unit, etc.
        /// Such summary info could be used for pre-turn analysis and resolution of important issues.
        /// </summary>
        public class TurnSummary : KaitaiStruct
        {

            /// <summary>
            /// Convenience factory method for loading an instance of class D2.Sg.TurnSummary from a local file.
            /// </summary>
            public static Sg.TurnSummary FromFile(string fileName)
            {
                return new Sg.TurnSummary(new KaitaiStream(fileName));
            }

            /// <summary>
            /// The parent is the ScenarioObject that selected this body through its WHAT tag.
            /// </summary>
            public TurnSummary(KaitaiStream p__io, Sg.ScenarioObject p__parent = null, Sg p__root = null) : base(p__io)
            {
                m_parent = p__parent;
                m_root = p__root;
                _read();
            }
            private void _read()
            {
                // The count record uses the literal expected tag "SxxxTS0000", and its Value
                // bounds the loop below.
                _summaryCount = new IntRecord("SxxxTS0000", m_io, this, m_root);
                _summary = new List<TurnSummaryEntry>();
                // SummaryCount.Value is read through the property on each test but does not change
                // during the loop. With Value 0 the loop does not run and Summary is an empty
                // list; with Value 3, three entries are read back to back.
                for (var i = 0; i < SummaryCount.Value; i++)
                {
                    // Each entry is parsed in place from the shared stream, so an entry must be
                    // fully read before the next one's first byte is reached.
                    _summary.Add(new TurnSummaryEntry(m_io, this, m_root));
                }
            }
            private IntRecord _summaryCount;
            public IntRecord SummaryCount { get { return _summaryCount; } }
            private List<TurnSummaryEntry> _summary;
            public List<TurnSummaryEntry> Summary { get { return _summary; } }
            private Sg m_root;
            public Sg M_Root { get { return m_root; } }
            private Sg.ScenarioObject m_parent;
            public Sg.ScenarioObject M_Parent { get { return m_parent; } }
        }

        /// <summary>
        /// Another variant of generic object record, this one depends on record
        /// type (the TYPE record) and used in array of TurnSummaryEntries
        /// </summary>
        public class TurnSummaryEntry : KaitaiStruct
        {

            /// <summary>
            /// Convenience factory method for loading an instance of class D2.Sg.TurnSummaryEntry from a local file.
            /// </summary>
            public static Sg.TurnSummaryEntry FromFile(string fileName)
            {
                return new Sg.TurnSummaryEntry(new KaitaiStream(fileName));
            }

            /// <summary>
            /// The parent is the TurnSummary whose count loop is creating this entry.
            /// </summary>
            public TurnSummaryEntry(KaitaiStream p__io, Sg.TurnSummary p__parent = null, Sg p__root = null) : base(p__io)
            {
                m_parent = p__parent;
                m_root = p__root;
                _read();
            }
            private void _read()
            {
                // The common fields come first, ID_PLAYER, TYPE and a Position, and only then the
                // type-specific body.
                _idPlayer = new StringRecord("ID_PLAYER", m_io, this, m_root);
                _type = new IntRecord("TYPE", m_io, this, m_root);
                _position = new Position(m_io, this, m_root);
                // TYPE values 0 to 6 select a body class. Any other value leaves _data null and
                // reads nothing more, so the next entry begins right after the Position.
                switch (Type.Value)
                {
                case 0: {
                    _data = new TurnSummaryEntryType0(m_io, this, m_root);
                    break;
                }
                case 1: {
                    _data = new TurnSummaryEntryType1(m_io, this, m_root);
                    break;
                }
                case 2: {
                    _data = new TurnSummaryEntryType2(m_io, this, m_root);
                    break;
                }
                case 3: {
                    _data = new TurnSummaryEntryType3(m_io, this, m_root);
                    break;
                }
                case 4: {
                    _data = new TurnSummaryEntryType4(m_io, this, m_root);
                    break;
                }
                case 5: {
                    _data = new TurnSummaryEntryType5(m_io, this, m_root);
                    break;
                }
                case 6: {
                    _data = new TurnSummaryEntryType6(m_io, this, m_root);
                    break;
                }
                }
            }
            private StringRecord _idPlayer;
            public StringRecord IdPlayer { get { return _idPlayer; } }
            private IntRecord _type;
            public IntRecord Type { get { return _type; } }
            private Position _position;
            public Position Position { get { return _position; } }
            /// <summary>
            /// The concrete class is TurnSummaryEntryType0 to TurnSummaryEntryType6, chosen by
            /// TYPE, or null for any other value.
            /// </summary>
            private KaitaiStruct _data;
            public KaitaiStruct Data { get { return _data; } }
            private Sg m_root;
            public Sg M_Root { get { return m_root; } }
            private Sg.TurnSummary m_parent;
            public Sg.TurnSummary M_Parent { get { return m_parent; } }
        }
        public partial class TurnSummaryEntryType0 : KaitaiStruct
        {
            /// <summary>
            /// Fields for the type 0 body, filled by _read in the order ID_PLAYER2, ID_SPELL,
            /// ID_STK_D, STR_STK_D.
            /// </summary>
            private StringRecord _idPlayer2;
            private StringRecord _idSpell;
            private StringRecord _idStkD;
            private StringRecord _strStkD;
            private Sg m_root;
            private Sg.TurnSummaryEntry m_parent;

            /// <summary>
            /// Convenience factory method for loading an instance of class D2.Sg.TurnSummaryEntryType0 from a local file.
            /// </summary>
            public static Sg.TurnSummaryEntryType0 FromFile(string fileName)
            {
                return new Sg.TurnSummaryEntryType0(new KaitaiStream(fileName));
            }

            /// <summary>
            /// The parent is the TurnSummaryEntry whose TYPE value 0 selected this body.
            /// </summary>
            public TurnSummaryEntryType0(KaitaiStream p__io, Sg.TurnSummaryEntry p__parent = null, Sg p__root = null) : base(p__io)
            {
                m_parent = p__parent;
                m_root = p__root;
                _read();
            }
            private void _read()
            {
                // ID_PLAYER2 comes after the ID_PLAYER, TYPE and Position that TurnSummaryEntry
                // has already read. The four strings follow one another with nothing between them.
                _idPlayer2 = new StringRecord("ID_PLAYER2", m_io, this, m_root);
                _idSpell = new StringRecord("ID_SPELL", m_io, this, m_root);
                _idStkD = new StringRecord("ID_STK_D", m_io, this, m_root);
                _strStkD = new StringRecord("STR_STK_D", m_io, this, m_root);
            }
        }
    }
}
