namespace Kaitai
{

public partial class Sg : KaitaiStruct
{
    /// <summary>
    /// This is the condition that is checked each turn after the trigger goes off.
    /// </summary>
    public partial class EventConditionFrequency : KaitaiStruct
    {
        /// <summary>
        /// Parent and root are stored before _read runs so that the frequency record is built with
        /// the root already set.
        /// </summary>
        public EventConditionFrequency(KaitaiStream p__io, Sg.EventCondition p__parent = null, Sg p__root = null) : base(p__io)
        {
            m_parent = p__parent;
            m_root = p__root;
            _read();
        }
        /// <summary>
        /// The whole body of this condition is a single integer record.
        /// </summary>
        private void _read()
        {
            _frequency = new IntRecord("FREQUENCY", m_io, this, m_root);
        }
        public IntRecord Frequency { get { return _frequency; } }
        public Sg M_Root { get { return m_root; } }
        public Sg.EventCondition M_Parent { get { return m_parent; } }
    }

    /// <summary>
    /// Triggers when an item of the specified type is at the specified location.
    /// </summary>
    public partial class EventConditionItemToLocation : KaitaiStruct
    {
        /// <summary>
        /// Parses this condition from the start of the named file with no parent or root, so
        /// M_Parent and M_Root are null on the result. The same holds for every FromFile in this
        /// file.
        /// </summary>
        public static EventConditionItemToLocation FromFile(string fileName)
        {
            return new EventConditionItemToLocation(new KaitaiStream(fileName));
        }

        /// <summary>
        /// Parent and root must be assigned before _read, because _read passes m_root on to each
        /// record it builds.
        /// </summary>
        public EventConditionItemToLocation(KaitaiStream p__io, Sg.EventCondition p__parent = null, Sg p__root = null) : base(p__io)
        {
            m_parent = p__parent;
            m_root = p__root;
            _read();
        }
        /// <summary>
        /// Records are read one after another from the same stream, each starting where the
        /// previous one stopped. TYPE_ITEM must come before ID_LOC; swapping the two reads would
        /// put each value in the other's field.
        /// </summary>
        private void _read()
        {
            // A blank TYPE_ITEM is kept exactly as read. The "any item" meaning is left to whoever
            // evaluates the condition; parsing does not treat blank specially.
            _typeItem = new StringRecord("TYPE_ITEM", m_io, this, m_root);
            _idLoc = new StringRecord("ID_LOC", m_io, this, m_root);
        }
        private StringRecord _typeItem;
        private StringRecord _idLoc;

        /// <summary>
        /// The ID of the item (defined in items.dbf) that must be brought
        /// to trigger the event. Note: This it the item ID, not the item name
        /// from items.dbf. Blank means ANY item.
        /// </summary>
        public StringRecord TypeItem { get { return _typeItem; } }

        /// <summary>
        /// The location to check for the trigger condition
        /// </summary>
        public StringRecord IdLoc { get { return _idLoc; } }
        private Sg m_root;
        private Sg.EventCondition m_parent;
        public Sg M_Root { get { return m_root; } }
        public Sg.EventCondition M_Parent { get { return m_parent; } }
    }

    /// <summary>
    /// This condition checks to see if a stack is exploring the specified
    /// ruin. Note: if the stack has completed the ruin, the condition is no
    /// longer true.
    /// </summary>
    public partial class EventConditionLootingARuin : KaitaiStruct
    {
        public static EventConditionLootingARuin FromFile(string fileName)
        {
            return new EventConditionLootingARuin(new KaitaiStream(fileName));
        }

        public EventConditionLootingARuin(KaitaiStream p__io, Sg.EventCondition p__parent = null, Sg p__root = null) : base(p__io)
        {
            m_parent = p__parent;
            m_root = p__root;
            _read();
        }
        /// <summary>
        /// The body is one string record, the ruin ID.
        /// </summary>
        private void _read()
        {
            _idRuin = new StringRecord("ID_RUIN", m_io, this, m_root);
        }
        private StringRecord _idRuin;

        /// <summary>
        /// The site that must be visited (ID_RUIN refers to the ID of the ruin
        /// defined in sites.dbf).
        /// </summary>
        public StringRecord IdRuin { get { return _idRuin; } }
        private Sg m_root;
        private Sg.EventCondition m_parent;
        public Sg M_Root { get { return m_root; } }
        public Sg.EventCondition M_Parent { get { return m_parent; } }
    }

    /// <summary>
    /// This condition checks whether the specified city is owned.
    /// </summary>
    public partial class EventConditionOwningACity : KaitaiStruct
    {
        public static EventConditionOwningACity FromFile(string fileName)
        {
            return new EventConditionOwningACity(new KaitaiStream(fileName));
        }

        public EventConditionOwningACity(KaitaiStream p__io, Sg.EventCondition p__parent = null, Sg p__root = null) : base(p__io)
        {
            m_parent = p__parent;
            m_root = p__root;
            _read();
        }
        /// <summary>
        /// The body is one string record, the city ID.
        /// </summary>
        private void _read()
        {
            _idCity = new StringRecord("ID_CITY", m_io, this, m_root);
        }
        private StringRecord _idCity;

        /// <summary>
        /// The id of the city (defined in sites.dbf) that must be owned to
        /// trigger the event.
        /// </summary>
        public StringRecord IdCity { get { return _idCity; } }
        private Sg m_root;
        private Sg.EventCondition m_parent;
        public Sg M_Root { get { return m_root; } }
        public Sg.EventCondition M_Parent { get { return m_parent; } }
    }

    /// <summary>
    /// Checks to see if any stack on the specified player owns an item
    /// matching the specified type.
    /// </summary>
    public partial class EventConditionOwningAnItem : KaitaiStruct
    {
        public static EventConditionOwningAnItem FromFile(string fileName)
        {
            return new EventConditionOwningAnItem(new KaitaiStream(fileName));
        }

        public EventConditionOwningAnItem(KaitaiStream p__io, Sg.EventCondition p__parent = null, Sg p__root = null) : base(p__io)
        {
            m_parent = p__parent;
            m_root = p__root;
            _read();
        }
        /// <summary>
        /// Same single-field layout as the owning-a-city condition, but the string is an item type.
        /// A blank value stays as read and is not mapped to "any item" here.
        /// </summary>
        private void _read()
        {
            _typeItem = new StringRecord("TYPE_ITEM", m_io, this, m_root);
        }
        private StringRecord _typeItem;

        /// <summary>
        /// The id of the item (defined in items.dbf) that the stack must carry
        /// to trigger the event. Note: This it the item ID, not the item name
        /// from items.dbf. Blank means ANY item.
        /// </summary>
        public StringRecord TypeItem { get { return _typeItem; } }
        private Sg m_root;
        private Sg.EventCondition m_parent;
        public Sg M_Root { get { return m_root; } }
        public Sg.EventCondition M_Parent { get { return m_parent; } }
    }

    /// <summary>
    /// Checks to see if any stack on the specified player owns an item
    /// matching the specified type. The carrier of this item also had to have
    /// become a LEADER at some point in the game. A stack that carried the
    /// specified item but did not have a leader does NOT trigger this
    /// condition. If the item is destroyed or the leader who carried this item
    /// dies, this condition can never be re-triggered.
    /// </summary>
    public partial class EventConditionSpecificLeaderOwningAnItem : KaitaiStruct
    {
        public static EventConditionSpecificLeaderOwningAnItem FromFile(string fileName)
        {
            return new EventConditionSpecificLeaderOwningAnItem(new KaitaiStream(fileName));
        }

        public EventConditionSpecificLeaderOwningAnItem(KaitaiStream p__io, Sg.EventCondition p__parent = null, Sg p__root = null) : base(p__io)
        {
            m_parent = p__parent;
            m_root = p__root;
            _read();
        }
        /// <summary>
        /// TYPE_ITEM comes before ID_STACK in the stream. A blank ID_STACK is not rejected during
        /// parsing, even though the condition needs a stack with a leader.
        /// </summary>
        private void _read()
        {
            _typeItem = new StringRecord("TYPE_ITEM", m_io, this, m_root);
            _idStack = new StringRecord("ID_STACK", m_io, this, m_root);
        }
        private StringRecord _typeItem;
        private StringRecord _idStack;

        /// <summary>
        /// The id of the item (defined in items.dbf) that the stack must carry
        /// to trigger the event. Note: This it the item ID, not the item name
        /// from items.dbf.
        /// </summary>
        public StringRecord TypeItem { get { return _typeItem; } }

        /// <summary>
        /// The id of the stack (defined in stack.dbf) that must own the item in
        /// order to trigger the event. Note: This it the stack ID, not the
        /// stack name from stack.dbf. BLANK STACKS ARE NOT ALLOWED. ONLY A
        /// STACK WITH A VALID LEADER CAN OWN AN ITEM OF THIS TYPE. If you want
        /// to simply own an item, then use the EVENT_COND_OWNING_AN_ITEM
        /// condition.
        /// </summary>
        public StringRecord IdStack { get { return _idStack; } }
        private Sg m_root;
        private Sg.EventCondition m_parent;
        public Sg M_Root { get { return m_root; } }
        public Sg.EventCondition M_Parent { get { return m_parent; } }
    }

    /// <summary>
    /// Triggers if the specified stack contains at least the specified number
    /// of men. Only regular troops are tabulated (no Heros or Summoned
    /// Monsters). A stack is considered alive if at least one man is living.
    /// </summary>
    public partial class EventConditionStackExistance : KaitaiStruct
    {
        public static EventConditionStackExistance FromFile(string fileName)
        {
            return new EventConditionStackExistance(new KaitaiStream(fileName));
        }

        public EventConditionStackExistance(KaitaiStream p__io, Sg.EventCondition p__parent = null, Sg p__root = null) : base(p__io)
        {
            m_parent = p__parent;
            m_root = p__root;
            _read();
        }
        /// <summary>
        /// ID_STACK is followed by the integer threshold. MISC_INT is stored as read, so zero or
        /// negative thresholds parse without error.
        /// </summary>
        private void _read()
        {
            _idStack = new StringRecord("ID_STACK", m_io, this, m_root);
            _miscInt = new IntRecord("MISC_INT", m_io, this, m_root);
        }
        private StringRecord _idStack;
        private IntRecord _miscInt;

        /// <summary>
        /// The id of the stack (defined in stack.dbf) that must cross the
        /// threshold to trigger the event. Note: This it the stack ID, not the
        /// stack name from stack.dbf.
        /// </summary>
        public StringRecord IdStack { get { return _idStack; } }

        /// <summary>
        /// This is the threshold number of men: a stack must be at least this
        /// big.
        /// </summary>
        public IntRecord MiscInt { get { return _miscInt; } }
        private Sg m_root;
        private Sg.EventCondition m_parent;
        public Sg M_Root { get { return m_root; } }
        public Sg.EventCondition M_Parent { get { return m_parent; } }
    }

    /// <summary>
    /// Triggers if the specified stack is AT the specified city. Stacks that
    /// are merely friendly in the city do not trigger this condition.
    /// </summary>
    public partial class EventConditionStackToCity : KaitaiStruct
    {
        public static EventConditionStackToCity FromFile(string fileName)
        {
            return new EventConditionStackToCity(new KaitaiStream(fileName));
        }

        public EventConditionStackToCity(KaitaiStream p__io, Sg.EventCondition p__parent = null, Sg p__root = null) : base(p__io)
        {
            m_parent = p__parent;
            m_root = p__root;
            _read();
        }
        /// <summary>
        /// The stack comes first, then the city. Both are string IDs, so swapping them would still
        /// parse but would give each field the other's value.
        /// </summary>
        private void _read()
        {
            _idStack = new StringRecord("ID_STACK", m_io, this, m_root);
            _idCity = new StringRecord("ID_CITY", m_io, this, m_root);
        }
        private StringRecord _idStack;
        private StringRecord _idCity;

        /// <summary>
        /// The id of the stack (defined in stack.dbf) that must be at the city
        /// to trigger the event. Note: This it the stack ID, not the stack name
        /// from stack.dbf.
        /// </summary>
        public StringRecord IdStack { get { return _idStack; } }

        /// <summary>
        /// The id of the city (defined in sites.dbf) that must be occupied by
        /// the specified stack to trigger the event.
        /// </summary>
        public StringRecord IdCity { get { return _idCity; } }
        private Sg m_root;
        private Sg.EventCondition m_parent;
        public Sg M_Root { get { return m_root; } }
        public Sg.EventCondition M_Parent { get { return m_parent; } }
    }

    /// <summary>
    /// Triggers if the specified stack is AT the specified location.
    /// Stacks that are merely friendly in the city do not trigger this
    /// condition.
    /// </summary>
    public partial class EventConditionStackToLocation : KaitaiStruct
    {
        public static EventConditionStackToLocation FromFile(string fileName)
        {
            return new EventConditionStackToLocation(new KaitaiStream(fileName));
        }

        public EventConditionStackToLocation(KaitaiStream p__io, Sg.EventCondition p__parent = null, Sg p__root = null) : base(p__io)
        {
            m_parent = p__parent;
            m_root = p__root;
            _read();
        }
        /// <summary>
        /// Same shape as the stack-to-city body, with a location ID in place of the city ID.
        /// </summary>
        private void _read()
        {
            _idStack = new StringRecord("ID_STACK", m_io, this, m_root);
            _idLoc = new StringRecord("ID_LOC", m_io, this, m_root);
        }
        private StringRecord _idStack;
        private StringRecord _idLoc;

        /// <summary>
        /// The id of the stack (defined in stack.dbf) that must occupy the
        /// location to trigger the event. Note: This it the stack ID, not the
        /// stack name from stack.dbf.
        /// </summary>
        public StringRecord IdStack { get { return _idStack; } }

        /// <summary>
        /// The id of the location (defined in sites.dbf) that must be occupied
        /// by the specified stack to trigger the event.
        /// </summary>
        public StringRecord IdLoc { get { return _idLoc; } }
        private Sg m_root;
        private Sg.EventCondition m_parent;
        public Sg M_Root { get { return m_root; } }
        public Sg.EventCondition M_Parent { get { return m_parent; } }
    }

    /// <summary>
    /// Percentage of land allowed to be transformed.
    /// </summary>
    public partial class EventConditionTransformingLand : KaitaiStruct
    {
        public static EventConditionTransformingLand FromFile(string fileName)
        {
            return new EventConditionTransformingLand(new KaitaiStream(fileName));
        }

        public EventConditionTransformingLand(KaitaiStream p__io, Sg.EventCondition p__parent = null, Sg p__root = null) : base(p__io)
        {
            m_parent = p__parent;
            m_root = p__root;
            _read();
        }
        /// <summary>
        /// The percentage is stored as read; no 0 to 100 bound is applied during parsing.
        /// </summary>
        private void _read()
        {
            _pctLand = new IntRecord("PCT_LAND", m_io, this, m_root);
        }
        private IntRecord _pctLand;
        public IntRecord PctLand { get { return _pctLand; } }
        private Sg m_root;
        private Sg.EventCondition m_parent;
        public Sg M_Root { get { return m_root; } }
        public Sg.EventCondition M_Parent { get { return m_parent; } }
    }

    /// <summary>
    /// Checks if a variable falls within a range.
    /// </summary>
    public partial class EventConditionVariableIsInRange : KaitaiStruct
    {
        public static EventConditionVariableIsInRange FromFile(string fileName)
        {
            return new EventConditionVariableIsInRange(new KaitaiStream(fileName));
        }

        public EventConditionVariableIsInRange(KaitaiStream p__io, Sg.EventCondition p__parent = null, Sg p__root = null) : base(p__io)
        {
            m_parent = p__parent;
            m_root = p__root;
            _read();
        }
        /// <summary>
        /// Seven integers in a fixed order, with no meaning given here for any single one. Keep the
        /// count and order exactly as they are: dropping or adding a read shifts every later field
        /// and every record after this condition.
        /// </summary>
        private void _read()
        {
            _miscInt = new IntRecord("MISC_INT", m_io, this, m_root);
            _miscInt2 = new IntRecord("MISC_INT2", m_io, this, m_root);
            _miscInt3 = new IntRecord("MISC_INT3", m_io, this, m_root);
            _miscInt4 = new IntRecord("MISC_INT4", m_io, this, m_root);
            _miscInt5 = new IntRecord("MISC_INT5", m_io, this, m_root);
            _miscInt6 = new IntRecord("MISC_INT6", m_io, this, m_root);
            _miscInt7 = new IntRecord("MISC_INT7", m_io, this, m_root);
        }
        private IntRecord _miscInt;
        private IntRecord _miscInt2;
        private IntRecord _miscInt3;
        private IntRecord _miscInt4;
        private IntRecord _miscInt5;
        private IntRecord _miscInt6;
        private IntRecord _miscInt7;
        public IntRecord MiscInt { get { return _miscInt; } }
        public IntRecord MiscInt2 { get { return _miscInt2; } }
        public IntRecord MiscInt3 { get { return _miscInt3; } }
        public IntRecord MiscInt4 { get { return _miscInt4; } }
        public IntRecord MiscInt5 { get { return _miscInt5; } }
        public IntRecord MiscInt6 { get { return _miscInt6; } }
        public IntRecord MiscInt7 { get { return _miscInt7; } }
        private Sg m_root;
        private Sg.EventCondition m_parent;
        public Sg M_Root { get { return m_root; } }
        public Sg.EventCondition M_Parent { get { return m_parent; } }
    }

    /// <summary>
    /// This condition determines if any stack has been to the specified site.
    /// </summary>
    public partial class EventConditionVisitingASite : KaitaiStruct
    {
        public static EventConditionVisitingASite FromFile(string fileName)
        {
            return new EventConditionVisitingASite(new KaitaiStream(fileName));
        }

        public EventConditionVisitingASite(KaitaiStream p__io, Sg.EventCondition p__parent = null, Sg p__root = null) : base(p__io)
        {
            m_parent = p__parent;
            m_root = p__root;
            _read();
        }
        /// <summary>
        /// The body is one string record. A blank (all spaces) ID_SITE is returned as read; the
        /// "any site" meaning belongs to the consumer.
        /// </summary>
        private void _read()
        {
            _idSite = new StringRecord("ID_SITE", m_io, this, m_root);
        }
        private StringRecord _idSite;

        /// <summary>
        /// If ID_SITE is blank (all spaces), then ANY site triggers
        /// the event. If ID_SITE is set to an actual site ID, then
        /// that specific site must the visited to trigger the event.
        /// </summary>
        public StringRecord IdSite { get { return _idSite; } }
        private Sg m_root;
        private Sg.EventCondition m_parent;
        public Sg M_Root { get { return m_root; } }
        public Sg.EventCondition M_Parent { get { return m_parent; } }
    }

    /// <summary>
    /// A event effect (EventEffect) defines the effect the event has upon the
    /// game world if the trigger goes off. The ordering of bytes are based
    /// upon the category (<see cref="Category"/>) as indicated by first four byte
    /// integer.
    /// </summary>
    public partial class EventEffect : KaitaiStruct
    {
        /// <summary>
        /// Parses from the start of the named file with no parent or root. The ally (11) and
        /// diplomacy (12) bodies read NewBody from the root, so those categories need a non-null
        /// root and cannot be read through this entry point.
        /// </summary>
        public static EventEffect FromFile(string fileName)
        {
            return new EventEffect(new KaitaiStream(fileName));
        }

        /// <summary>
        /// Parent and root are stored before _read because every effect body receives m_root, and
        /// the ally and diplomacy bodies dereference it.
        /// </summary>
        public EventEffect(KaitaiStream p__io, Sg.MidEvent p__parent = null, Sg p__root = null) : base(p__io)
        {
            m_parent = p__parent;
            m_root = p__root;
            _read();
        }
        /// <summary>
        /// The category must be read first, because it alone decides which effect layout follows.
        /// Each effect body starts right after this integer.
        /// </summary>
        private void _read()
        {
            _category = new IntRecord("CATEGORY", m_io, this, m_root);
            // The case labels are listed in text order (0, 1, 10 to 19, 2, 20 to 23, 3 to 9), not
            // numeric order. A switch matches by value, so this order has no effect. For a
            // category with no case, such as 24 or a negative number, Data stays null and nothing
            // after the category is read.
            switch (Category.Value) {
            case 0: {
                _data = new EventEffectWinOrLoseScenario(m_io, this, m_root);
                break;
            }
            case 1: {
                _data = new EventEffectCreateNewStack(m_io, this, m_root);
                break;
            }
            case 10: {
                _data = new EventEffectMoveStackToSpecificLocation(m_io, this, m_root);
                break;
            }
            case 11: {
                _data = new EventEffectAllyTwoAiPlayers(m_io, this, m_root);
                break;
            }
            case 12: {
                _data = new EventEffectChangePlayerDiplomacyMeter(m_io, this, m_root);
                break;
            }
            case 13: {
                _data = new EventEffectUnfogOrFogAnAreaOnTheMap(m_io, this, m_root);
                break;
            }
            case 14: {
                _data = new EventEffectRemoveMountainsAroundALocation(m_io, this, m_root);
                break;
            }
            case 15: {
                _data = new EventEffectRemoveLandmark(m_io, this, m_root);
                break;
            }
            case 16: {
                _data = new EventEffectChangeScenarioObjectiveText(m_io, this, m_root);
                break;
            }
            case 17: {
                _data = new EventEffectDisplayPopupMessage(m_io, this, m_root);
                break;
            }
            case 18: {
                _data = new EventEffectChangeStackOrder(m_io, this, m_root);
                break;
            }
            case 19: {
                _data = new EventEffectDestroyItem(m_io, this, m_root);
                break;
            }
            case 2: {
                _data = new EventEffectCastSpellOnTriggerer(m_io, this, m_root);
                break;
            }
            case 20: {
                _data = new EventEffectRemoveStack(m_io, this, m_root);
                break;
            }
            case 21: {
                _data = new EventEffectChangeLandmark(m_io, this, m_root);
                break;
            }
            case 22: {
                _data = new EventEffectChangeTerrain(m_io, this, m_root);
                break;
            }
            case 23: {
                _data = new EventEffectModifyVariable(m_io, this, m_root);
                break;
            }
            case 3: {
                _data = new EventEffectCastSpellAtSpecificLocation(m_io, this, m_root);
                break;
            }
            case 4: {
                _data = new EventEffectChangeStackOwner(m_io, this, m_root);
                break;
            }
            case 5: {
                _data = new EventEffectMoveStackNextToTriggerer(m_io, this, m_root);
                break;
            }
            case 6: {
                _data = new EventEffectGoIntoBattle(m_io, this, m_root);
                break;
            }
            case 7: {
                _data = new EventEffectEnableDisableAnotherEvent(m_io, this, m_root);
                break;
            }
            case 8: {
                _data = new EventEffectGiveSpell(m_io, this, m_root);
                break;
            }
            case 9: {
                _data = new EventEffectGiveItem(m_io, this, m_root);
                break;
            }
            }
        }
        private IntRecord _category;
        /// <summary>
        /// Declared as the common base type because each category has its own class. Callers must
        /// cast according to Category.
        /// </summary>
        private KaitaiStruct _data;

        /// <summary>
        /// This is the effect category by index:
        /// 
        /// 0 - End of the scenario
        /// 1 - Create a new stack
        /// 2 - Cast a spell on the stack that triggered the event
        /// 3 - Cast a spell at a specific location
        /// 4 - Change the owner of a stack
        /// 5 - Move a stack ending at a space neighboring the triggerer
        /// 6 - Put a stack into combat
        /// 7 - Disable or enable another event
        /// 8 - Give a spell to a realm
        /// 9 - Give an item to a realm
        /// 10 - Move a stack to a specific site
        /// 11 - Create a new alliance between two AI players
        /// 12 - Change a player's diplomacy meter towards another player
        /// 13 - Lift or reapply fog of war from a specific portions of the map
        /// 14 - Remove mountains from around an area
        /// 15 - Remove landmarks from a specific area
        /// 16 - Change the objective text for a scenario
        /// 17 - Display a popup message for the realm that triggered the event
        /// 18 - Change the orders of a stack
        /// 19 - Destroy an item of the specified type
        /// 20 - Remove a stack from the game
        /// 21 - Add or remove a landmark from a location
        /// 22 - Change a location's native terrain to the specified type
        /// 23 - Modify the value of a variable
        /// </summary>
        public IntRecord Category { get { return _category; } }
        /// <summary>
        /// Holds the EventEffect* object chosen by Category, or null when no case matched. Check
        /// Category or the runtime type before casting.
        /// </summary>
        public KaitaiStruct Data { get { return _data; } }
        private Sg m_root;
        private Sg.MidEvent m_parent;
        public Sg M_Root { get { return m_root; } }
        public Sg.MidEvent M_Parent { get { return m_parent; } }
    }

    /// <summary>
    /// Allys two AI players. This creates or increases an existing alliance
    /// (PERMALLI = False) or creates a permanent alliance (PERMALLI = True)
    /// between two AI players.
    /// 
    /// Note: if a player is no longer alive for any reason, this effect has no
    /// effect.
    /// </summary>
    public partial class EventEffectAllyTwoAiPlayers : KaitaiStruct
    {
        /// <summary>
        /// Reading this type alone passes a null root, but _read dereferences M_Root for NewBody. A
        /// parse through this method therefore needs a file whose layout never reaches that check,
        /// or it cannot be used.
        /// </summary>
        public static EventEffectAllyTwoAiPlayers FromFile(string fileName)
        {
            return new EventEffectAllyTwoAiPlayers(new KaitaiStream(fileName));
        }

        public EventEffectAllyTwoAiPlayers(KaitaiStream p__io, Sg.EventEffect p__parent = null, Sg p__root = null) : base(p__io)
        {
            m_parent = p__parent;
            m_root = p__root;
            _read();
        }
        /// <summary>
        /// Layout: NUM, ID_PLAYER1, ID_PLAYER2, and then PERMALLI only in the newer body format.
        /// </summary>
        private void _read()
        {
            // Effects stay in file order. Nothing here sorts them by NUM, so code that runs or
            // lists effects in play order must sort by Num itself.
            _num = new IntRecord("NUM", m_io, this, m_root);
            _idPlayer1 = new StringRecord("ID_PLAYER1", m_io, this, m_root);
            _idPlayer2 = new StringRecord("ID_PLAYER2", m_io, this, m_root);
            // PERMALLI exists only in the newer body format. When NewBody is false, the field is
            // not in the stream, nothing is read, and Permally stays null, so the record is one
            // field shorter. A non-null root is required at this point.
            if (M_Root.NewBody) {
                _permally = new BoolRecord("PERMALLI", m_io, this, m_root);
            }
        }
        private IntRecord _num;
        private StringRecord _idPlayer1;
        private StringRecord _idPlayer2;
        /// <summary>
        /// Stays null for files read without NewBody; check it before use.
        /// </summary>
        private BoolRecord _permally;

        /// <summary>
        /// This is the order that the effect is performed in. Effects are
        /// performed in order from LOWEST NUM ID -> HIGHEST NUM
        /// </summary>
        public IntRecord Num { get { return _num; } }

        /// <summary>
        /// The id of the RACE of the first player of the two AI players that
        /// are allied.
        /// </summary>
        public StringRecord IdPlayer1 { get { return _idPlayer1; } }

        /// <summary>
        /// The id of the RACE of the second player of the two AI players that
        /// are allied.
        /// </summary>
        public StringRecord IdPlayer2 { get { return _idPlayer2; } }

        /// <summary>
        /// If true, the players are allied for the rest of the game.
        /// </summary>
        public BoolRecord Permally { get { return _permally; } }
        private Sg m_root;
        private Sg.EventEffect m_parent;
        public Sg M_Root { get { return m_root; } }
        public Sg.EventEffect M_Parent { get { return m_parent; } }
    }

    /// <summary>
    /// Cast a Spell at a specific location. This effect attempts to cast the
    /// specified spell at the specified location. The effect will not perform
    /// if the triggerer no longer owns any spell books that match the color of
    /// the desired spell. Unless otherwise specified below, all variables are
    /// specified by the ID of the effected component.
    /// 
    /// Note: species spells are now owned by the player, just like in previous
    /// versions of the game.
    /// </summary>
    public partial class EventEffectCastSpellAtSpecificLocation : KaitaiStruct
    {
        public static EventEffectCastSpellAtSpecificLocation FromFile(string fileName)
        {
            return new EventEffectCastSpellAtSpecificLocation(new KaitaiStream(fileName));
        }

        public EventEffectCastSpellAtSpecificLocation(KaitaiStream p__io, Sg.EventEffect p__parent = null, Sg p__root = null) : base(p__io)
        {
            m_parent = p__parent;
            m_root = p__root;
            _read();
        }
        /// <summary>
        /// Layout: NUM, TYPE_SPELL, ID_LOC, ID_PLAYER1. This differs from the cast-on-triggerer
        /// body only by the ID_LOC between spell and player, so the two bodies cannot share one
        /// read sequence.
        /// </summary>
        private void _read()
        {
            _num = new IntRecord("NUM", m_io, this, m_root);
            _typeSpell = new StringRecord("TYPE_SPELL", m_io, this, m_root);
            _idLoc = new StringRecord("ID_LOC", m_io, this, m_root);
            _idPlayer1 = new StringRecord("ID_PLAYER1", m_io, this, m_root);
        }
        private IntRecord _num;
        private StringRecord _typeSpell;
        private StringRecord _idLoc;
        private StringRecord _idPlayer1;

        /// <summary>
        /// This is the order that the effect is performed in. Effects are
        /// performed in order from LOWEST NUM ID -> HIGHEST NUM
        /// </summary>
        public IntRecord Num { get { return _num; } }

        /// <summary>
        /// The type of spell (defined in spell.dbf) to be cast. Note: This it
        /// the spell ID, not the spell name from spell.dbf.
        /// </summary>
        public StringRecord TypeSpell { get { return _typeSpell; } }

        /// <summary>
        /// This is the location at which the spell is cast.
        /// </summary>
        public StringRecord IdLoc { get { return _idLoc; } }

        /// <summary>
        /// The id of the nation (defined in realm.dbf) that casts the spell.
        /// Note: This it the realm ID, not the realm name from realms.dbf.
        /// </summary>
        public StringRecord IdPlayer1 { get { return _idPlayer1; } }
        private Sg m_root;
        private Sg.EventEffect m_parent;
        public Sg M_Root { get { return m_root; } }
        public Sg.EventEffect M_Parent { get { return m_parent; } }
    }

    /// <summary>
    /// This effect attempts to cast the specified spell on the stack that
    /// triggered the event. The effect will not perform if the triggerer no
    /// longer owns any spell books that match the color of the desired spell.
    /// Unless otherwise specified below, all variables are specified by the ID
    /// of the effected component.
    /// 
    /// Note: species spells are now owned by the player, just like in previous
    /// versions of the game.
    /// </summary>
    public partial class EventEffectCastSpellOnTriggerer : KaitaiStruct
    {
        public static EventEffectCastSpellOnTriggerer FromFile(string fileName)
        {
            return new EventEffectCastSpellOnTriggerer(new KaitaiStream(fileName));
        }

        public EventEffectCastSpellOnTriggerer(KaitaiStream p__io, Sg.EventEffect p__parent = null, Sg p__root = null) : base(p__io)
        {
            m_parent = p__parent;
            m_root = p__root;
            _read();
        }
        /// <summary>
        /// Same as the location variant but without ID_LOC: NUM, TYPE_SPELL, ID_PLAYER1.
        /// </summary>
        private void _read()
        {
            _num = new IntRecord("NUM", m_io, this, m_root);
            _typeSpell = new StringRecord("TYPE_SPELL", m_io, this, m_root);
            _idPlayer1 = new StringRecord("ID_PLAYER1", m_io, this, m_root);
        }
        private IntRecord _num;
        private StringRecord _typeSpell;
        private StringRecord _idPlayer1;

        /// <summary>
        /// This is the order that the effect is performed in. Effects are
        /// performed in order from LOWEST NUM ID -> HIGHEST NUM
        /// </summary>
        public IntRecord Num { get { return _num; } }

        /// <summary>
        /// The type of spell (defined in spell.dbf) to be cast. Note: This it
        /// the spell ID, not the spell name from spell.dbf.
        /// </summary>
        public StringRecord TypeSpell { get { return _typeSpell; } }

        /// <summary>
        /// The id of the nation (defined in realm.dbf) that casts the spell.
        /// Note: This it the realm ID, not the realm name from realms.dbf.
        /// </summary>
        public StringRecord IdPlayer1 { get { return _idPlayer1; } }
        private Sg m_root;
        private Sg.EventEffect m_parent;
        public Sg M_Root { get { return m_root; } }
        public Sg.EventEffect M_Parent { get { return m_parent; } }
    }

    /// <summary>
    /// Adds or removes a landmark from a site. The landmark's ID must be
    /// uniquely defined.
    /// </summary>
    public partial class EventEffectChangeLandmark : KaitaiStruct
    {
        public static EventEffectChangeLandmark FromFile(string fileName)
        {
            return new EventEffectChangeLandmark(new KaitaiStream(fileName));
        }

        public EventEffectChangeLandmark(KaitaiStream p__io, Sg.EventEffect p__parent = null, Sg p__root = null) : base(p__io)
        {
            m_parent = p__parent;
            m_root = p__root;
            _read();
        }
        /// <summary>
        /// ID_LMARK comes before TYPE_LMARK. A blank TYPE_LMARK means removal, so when editing, a
        /// blank value must be written as blank and not dropped, or the record shortens and the
        /// effect's meaning changes.
        /// </summary>
        private void _read()
        {
            _num = new IntRecord("NUM", m_io, this, m_root);
            _idLmark = new StringRecord("ID_LMARK", m_io, this, m_root);
            _typeLmark = new StringRecord("TYPE_LMARK", m_io, this, m_root);
        }
        private IntRecord _num;
        private StringRecord _idLmark;
        private StringRecord _typeLmark;

        /// <summary>
        /// This is the order that the effect is performed in. Effects are
        /// performed in order from LOWEST NUM ID -> HIGHEST NUM
        /// </summary>
        public IntRecord Num { get { return _num; } }

        /// <summary>
        /// The id of the landmark that is added or removed.
        /// </summary>
        public StringRecord IdLmark { get { return _idLmark; } }

        /// <summary>
        /// If TYPE_LMARK is set to some landmark id, then this landmark is
        /// added. If TYPE_LMARK is blank, then the landmark is removed.
        /// </summary>
        public StringRecord TypeLmark { get { return _typeLmark; } }
        private Sg m_root;
        private Sg.EventEffect m_parent;
        public Sg M_Root { get { return m_root; } }
        public Sg.EventEffect M_Parent { get { return m_parent; } }
    }

    /// <summary>
    /// Changes a player's diplomacy meter towards another player. This has no
    /// effect on permanent alliances (which don't have diplomacy meters).
    /// </summary>
    public partial class EventEffectChangePlayerDiplomacyMeter : KaitaiStruct
    {
        public static EventEffectChangePlayerDiplomacyMeter FromFile(string fileName)
        {
            return new EventEffectChangePlayerDiplomacyMeter(new KaitaiStream(fileName));
        }

        public EventEffectChangePlayerDiplomacyMeter(KaitaiStream p__io, Sg.EventEffect p__parent = null, Sg p__root = null) : base(p__io)
        {
            m_parent = p__parent;
            m_root = p__root;
            _read();
        }
        /// <summary>
        /// Layout: NUM, ID_PLAYER1, ID_PLAYER2, DIPLOMACY, and then ENABLE only in the newer body
        /// format.
        /// </summary>
        private void _read()
        {
            _num = new IntRecord("NUM", m_io, this, m_root);
            _idPlayer1 = new StringRecord("ID_PLAYER1", m_io, this, m_root);
            _idPlayer2 = new StringRecord("ID_PLAYER2", m_io, this, m_root);
            // DIPLOMACY is stored as read. The -33 to +100 range described on the property is not
            // checked during parsing.
            _diplomacy = new IntRecord("DIPLOMACY", m_io, this, m_root);
            // ENABLE is present only when the root reports NewBody. Otherwise nothing is read and
            // Enable stays null. As with the ally effect, this requires a non-null root.
            if (M_Root.NewBody) {
                _enable = new BoolRecord("ENABLE", m_io, this, m_root);
            }
        }
        private IntRecord _num;
        private StringRecord _idPlayer1;
        private StringRecord _idPlayer2;
        private IntRecord _diplomacy;
        /// <summary>
        /// Null for files without NewBody.
        /// </summary>
        private BoolRecord _enable;

        /// <summary>
        /// This is the order that the effect is performed in. Effects are
        /// performed in order from LOWEST NUM ID -> HIGHEST NUM
        /// </summary>
        public IntRecord Num { get { return _num; } }

        /// <summary>
        /// The id of the race (defined in races.dbf) that wishes to adjust its
        /// diplomacy meter with the other player. Note: This it the race ID,
        /// not the race name from races.dbf.
        /// </summary>
        public StringRecord IdPlayer1 { get { return _idPlayer1; } }

        /// <summary>
        /// The id of the race (defined in races.dbf) of the other player.
        /// Note: This it the race ID, not the race name from races.dbf.
        /// </summary>
        public StringRecord IdPlayer2 { get { return _idPlayer2; } }

        /// <summary>
        /// The new diplomacy value. Can range from -33 to +100.
        /// </summary>
        public IntRecord Diplomacy { get { return _diplomacy; } }

        /// <summary>
        /// If FALSE, then the first player has a new goal to improve its
        /// relationship towards the second player -- but the first player still
        /// isn't really "friends" with the second player. If TRUE, then THIS
        /// player is friends with the specified player.
        /// </summary>
        public BoolRecord Enable { get { return _enable; } }
        private Sg m_root;
        private Sg.EventEffect m_parent;
        public Sg M_Root { get { return m_root; } }
        public Sg.EventEffect M_Parent { get { return m_parent; } }
    }

    /// <summary>
    /// This effect changes the objective summary within the current scenario.
    /// </summary>
    public partial class EventEffectChangeScenarioObjectiveText : KaitaiStruct
    {
        public static EventEffectChangeScenarioObjectiveText FromFile(string fileName)
        {
            return new EventEffectChangeScenarioObjectiveText(new KaitaiStream(fileName));
        }

        public EventEffectChangeScenarioObjectiveText(KaitaiStream p__io, Sg.EventEffect p__parent = null, Sg p__root = null) : base(p__io)
        {
            m_parent = p__parent;
            m_root = p__root;
            _read();
        }
        /// <summary>
        /// The body is NUM followed by a single string holding the new objective text.
        /// </summary>
        private void _read()
        {
            _num = new IntRecord("NUM", m_io, this, m_root);
            _objectTxt = new StringRecord("OBJECT_TXT", m_io, this, m_root);
        }
        private IntRecord _num;
        private StringRecord _objectTxt;

        /// <summary>
        /// This is the order that the effect is performed in. Effects are
        /// performed in order from LOWEST NUM ID -> HIGHEST NUM
        /// </summary>
        public IntRecord Num { get { return _num; } }
        public StringRecord ObjectTxt { get { return _objectTxt; } }
        private Sg m_root;
        private Sg.EventEffect m_parent;
        public Sg M_Root { get { return m_root; } }
        public Sg.EventEffect M_Parent { get { return m_parent; } }
    }

    /// <summary>
    /// Changes the orders of the specified stack. Note: this effect has no
    /// effect on stacks with diplomat orders.
    /// </summary>
    public partial class EventEffectChangeStackOrder : KaitaiStruct
    {
        public static EventEffectChangeStackOrder FromFile(string fileName)
        {
            return new EventEffectChangeStackOrder(new KaitaiStream(fileName));
        }

        public EventEffectChangeStackOrder(KaitaiStream p__io, Sg.EventEffect p__parent = null, Sg p__root = null) : base(p__io)
        {
            m_parent = p__parent;
            m_root = p__root;
            _read();
        }
        /// <summary>
        /// Layout: NUM, ID_STACK, ORDER_TARG, FIRST_ONLY, ORDER. The bool record sits between the
        /// target string and the order integer, so its width decides where ORDER begins.
        /// </summary>
        private void _read()
        {
            _num = new IntRecord("NUM", m_io, this, m_root);
            _idStack = new StringRecord("ID_STACK", m_io, this, m_root);
            _orderTarg = new StringRecord("ORDER_TARG", m_io, this, m_root);
            _firstOnly = new BoolRecord("FIRST_ONLY", m_io, this, m_root);
            // ORDER is kept as a plain integer and is not converted to an order type during
            // parsing. Values outside the known order types parse without error.
            _order = new IntRecord("ORDER", m_io, this, m_root);
        }
        private IntRecord _num;
        private StringRecord _idStack;
        private StringRecord _orderTarg;
        private BoolRecord _firstOnly;
        private IntRecord _order;

        /// <summary>
        /// This is the order that the effect is performed in. Effects are
        /// performed in order from LOWEST NUM ID -> HIGHEST NUM
        /// </summary>
        public IntRecord Num { get { return _num; } }

        /// <summary>
        /// The id of the stack whose orders are changed.
        /// </summary>
        public StringRecord IdStack { get { return _idStack; } }
        public StringRecord OrderTarg { get { return _orderTarg; } }
        public BoolRecord FirstOnly { get { return _firstOnly; } }

        /// <summary>
        /// New Orders of type EnquireStackOrderType.
        /// </summary>
        public IntRecord Order { get { return _order; } }
        private Sg m_root;
        private Sg.EventEffect m_parent;
        public Sg M_Root { get { return m_root; } }
        public Sg.EventEffect M_Parent { get { return m_parent; } }
    }

    /// <summary>
    /// This effect changes the owner of the specified stack.
    /// </summary>
    public partial class EventEffectChangeStackOwner : KaitaiStruct
    {
        public static EventEffectChangeStackOwner FromFile(string fileName)
        {
            return new EventEffectChangeStackOwner(new KaitaiStream(fileName));
        }

        public EventEffectChangeStackOwner(KaitaiStream p__io, Sg.EventEffect p__parent = null, Sg p__root = null) : base(p__io)
        {
            m_parent = p__parent;
            m_root = p__root;
            _read();
        }
        /// <summary>
        /// Layout: NUM, ID_STACK, ID_PLAYER1, FIRST_ONLY, PLAY_ANIM. The two bools must stay in
        /// this order, since both have the same record type and a swap would go unnoticed.
        /// </summary>
        private void _read()
        {
            _num = new IntRecord("NUM", m_io, this, m_root);
            _idStack = new StringRecord("ID_STACK", m_io, this, m_root);
            _idPlayer1 = new StringRecord("ID_PLAYER1", m_io, this, m_root);
            _firstOnly = new BoolRecord("FIRST_ONLY", m_io, this, m_root);
            _playAnim = new BoolRecord("PLAY_ANIM", m_io, this, m_root);
        }
        private IntRecord _num;
        private StringRecord _idStack;
        private StringRecord _idPlayer1;
        private BoolRecord _firstOnly;
        private BoolRecord _playAnim;

        /// <summary>
        /// This is the order that the effect is performed in. Effects are
        /// performed in order from LOWEST NUM ID -> HIGHEST NUM
        /// </summary>
        public IntRecord Num { get { return _num; } }

        /// <summary>
        /// The id of the stack whose ownership changes.
        /// </summary>
        public StringRecord IdStack { get { return _idStack; } }
        public StringRecord IdPlayer1 { get { return _idPlayer1; } }
        public BoolRecord FirstOnly { get { return _firstOnly; } }
        public BoolRecord PlayAnim { get { return _playAnim; } }
        private Sg m_root;
        private Sg.EventEffect m_parent;
        public Sg M_Root { get { return m_root; } }
        public Sg.EventEffect M_Parent { get { return m_parent; } }
    }

    /// <summary>
    /// Changes the native terrain of a site.
    /// </summary>
    public partial class EventEffectChangeTerrain : KaitaiStruct
    {
        public static EventEffectChangeTerrain FromFile(string fileName)
        {
            return new EventEffectChangeTerrain(new KaitaiStream(fileName));
        }

        public EventEffectChangeTerrain(KaitaiStream p__io, Sg.EventEffect p__parent = null, Sg p__root = null) : base(p__io)
        {
            m_parent = p__parent;
            m_root = p__root;
            _read();
        }
        /// <summary>
        /// Layout: NUM, ID_LOC, LOOKUP, NUMVALUE. LOOKUP and NUMVALUE are both integers read back
        /// to back, so swapping them would parse cleanly but exchange their values.
        /// </summary>
        private void _read()
        {
            _num = new IntRecord("NUM", m_io, this, m_root);
            _idLoc = new StringRecord("ID_LOC", m_io, this, m_root);
            // LOOKUP is the terrain's row number in the DBF. For example, with the Ash entry from
            // the property comment, LOOKUP is 71.
            _lookup = new IntRecord("LOOKUP", m_io, this, m_root);
            _numvalue = new IntRecord("NUMVALUE", m_io, this, m_root);
        }
        private IntRecord _num;
        private StringRecord _idLoc;
        private IntRecord _lookup;
        private IntRecord _numvalue;

        /// <summary>
        /// This is the order that the effect is performed in. Effects are
        /// performed in order from LOWEST NUM ID -> HIGHEST NUM
        /// </summary>
        public IntRecord Num { get { return _num; } }

        /// <summary>
        /// The id of the location (defined in sites.dbf) that will receive the
        /// new terrain type.
        /// </summary>
        public StringRecord IdLoc { get { return _idLoc; } }

        /// <summary>
        /// The number where the terrain type is located in the DBF (i.e.
        /// Ash=71).
        /// </summary>
        public IntRecord Lookup { get { return _lookup; } }

        /// <summary>
        /// The new terrain id.
        /// </summary>
        public IntRecord Numvalue { get { return _numvalue; } }
        private Sg m_root;
        private Sg.EventEffect m_parent;
        public Sg M_Root { get { return m_root; } }
        public Sg.EventEffect M_Parent { get { return m_parent; } }
    }

    /// <summary>
    /// Creates a new stack.
    /// </summary>
    public partial class EventEffectCreateNewStack : KaitaiStruct
    {
        private IntRecord _num;
        private StringRecord _idStktemp;
        private StringRecord _idLoc;
        private Sg m_root;
        private Sg.EventEffect m_parent;
    }
}
}
