/*
 * Reads a condition category integer and dispatches on its value to one of 17 condition readers.
 * That reader consumes the rest of the condition from the same stream. Data holds the chosen
 * parsed object typed only as KaitaiStruct, so callers must cast it according to Category.Value. A
 * category with no case leaves Data null and reads nothing beyond the category record. The next
 * read then starts right after it.
 */
#pragma warning disable 219, 162

namespace Kaitai
{
	public partial class Sg : KaitaiStruct
	{
		public class EventCondition : KaitaiStruct
		{
			public static EventCondition FromFile(string fileName)
			{
				return new EventCondition(new KaitaiStream(fileName));
			}

			public EventCondition(KaitaiStream p__io, Sg.MidEvent p__parent = null, Sg p__root = null) : base(p__io)
			{
				m_parent = p__parent;
				m_root = p__root;
				_read();
			}
			private void _read()
			{
				_category = new IntRecord("CATEGORY", m_io, this, m_root);
				// The order of the cases does not affect matching. For example, value 14 selects
				// EventConditionStackToLocation and value 2 selects
				// EventConditionEnteringAPredefinedZone. Values such as 1 or 13 match no case.
				switch (Category.Value) {
				case 0: {
					_data = new EventConditionFrequency(m_io, this, m_root);
					break;
				}
				case 10: {
					_data = new EventConditionLootingARuin(m_io, this, m_root);
					break;
				}
				case 11: {
					_data = new EventConditionTransformingLand(m_io, this, m_root);
					break;
				}
				case 12: {
					_data = new EventConditionVisitingASite(m_io, this, m_root);
					break;
				}
				case 14: {
					_data = new EventConditionStackToLocation(m_io, this, m_root);
					break;
				}
				case 15: {
					_data = new EventConditionStackToCity(m_io, this, m_root);
					break;
				}
				case 16: {
					_data = new EventConditionItemToLocation(m_io, this, m_root);
					break;
				}
				case 17: {
					_data = new EventConditionStackExistance(m_io, this, m_root);
					break;
				}
				case 18: {
					_data = new EventConditionVariableIsInRange(m_io, this, m_root);
					break;
				}
				case 2: {
					_data = new EventConditionEnteringAPredefinedZone(m_io, this, m_root);
					break;
				}
				case 3: {
					_data = new EventConditionEnteringACity(m_io, this, m_root);
					break;
				}
				case 4: {
					_data = new EventConditionOwningACity(m_io, this, m_root);
					break;
				}
				case 5: {
					_data = new EventConditionDestroyStack(m_io, this, m_root);
					break;
				}
				case 6: {
					_data = new EventConditionOwningAnItem(m_io, this, m_root);
					break;
				}
				case 7: {
					_data = new EventConditionSpecificLeaderOwningAnItem(m_io, this, m_root);
					break;
				}
				case 8: {
					_data = new EventConditionDiplomacyRelations(m_io, this, m_root);
					break;
				}
				case 9: {
					_data = new EventConditionAlliance(m_io, this, m_root);
					break;
				}
				}
			}
			private IntRecord _category;
			/// <summary>
			/// Null when Category.Value matched no case. Otherwise it is the reader for that
			/// category, built with this condition as its parent.
			/// </summary>
			private KaitaiStruct _data;
			private Sg m_root;
			private Sg.MidEvent m_parent;
			public IntRecord Category { get { return _category; } }
			public KaitaiStruct Data { get { return _data; } }
			public Sg M_Root { get { return m_root; } }
			public Sg.MidEvent M_Parent { get { return m_parent; } }
		}
	}
}
