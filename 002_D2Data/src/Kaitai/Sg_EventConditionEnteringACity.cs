/*
 * Reads a single string record under the ID_CITY name; EventCondition builds this reader when its
 * category is 3.
 */
#pragma warning disable 219, 162

namespace Kaitai
{
	public partial class Sg : KaitaiStruct
	{
		public class EventConditionEnteringACity : KaitaiStruct
		{
			public static EventConditionEnteringACity FromFile(string fileName)
			{
				return new EventConditionEnteringACity(new KaitaiStream(fileName));
			}

			public EventConditionEnteringACity(KaitaiStream p__io, Sg.EventCondition p__parent = null, Sg p__root = null) : base(p__io)
			{
				m_parent = p__parent;
				m_root = p__root;
				_read();
			}
			private void _read()
			{
				// This is the only field, so exactly one string record is consumed here.
				_idCity = new StringRecord("ID_CITY", m_io, this, m_root);
			}
			private StringRecord _idCity;
			private Sg m_root;
			private Sg.EventCondition m_parent;
			public StringRecord IdCity { get { return _idCity; } }
			public Sg M_Root { get { return m_root; } }
			public Sg.EventCondition M_Parent { get { return m_parent; } }
		}
	}
}
