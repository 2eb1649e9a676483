/*
 * Reads a single string record under the ID_LOC name; EventCondition builds this reader when its
 * category is 2.
 */
#pragma warning disable 219, 162

namespace Kaitai
{
	public partial class Sg : KaitaiStruct
	{
		public class EventConditionEnteringAPredefinedZone : KaitaiStruct
		{
			public static EventConditionEnteringAPredefinedZone FromFile(string fileName)
			{
				return new EventConditionEnteringAPredefinedZone(new KaitaiStream(fileName));
			}

			public EventConditionEnteringAPredefinedZone(KaitaiStream p__io, Sg.EventCondition p__parent = null, Sg p__root = null) : base(p__io)
			{
				m_parent = p__parent;
				m_root = p__root;
				_read();
			}
			private void _read()
			{
				// This is the only field, so exactly one string record is consumed before control
				// returns to EventCondition.
				_idLoc = new StringRecord("ID_LOC", m_io, this, m_root);
			}
			private StringRecord _idLoc;
			private Sg m_root;
			private Sg.EventCondition m_parent;
			public StringRecord IdLoc { get { return _idLoc; } }
			public Sg M_Root { get { return m_root; } }
			public Sg.EventCondition M_Parent { get { return m_parent; } }
		}
	}
}
