/*
 * Reads a single string record under the ID_STACK name; EventCondition builds this reader when its
 * category is 5.
 */
#pragma warning disable 219, 162

namespace Kaitai
{
	public partial class Sg : KaitaiStruct
	{
		public class EventConditionDestroyStack : KaitaiStruct
		{
			public static EventConditionDestroyStack FromFile(string fileName)
			{
				return new EventConditionDestroyStack(new KaitaiStream(fileName));
			}

			public EventConditionDestroyStack(KaitaiStream p__io, Sg.EventCondition p__parent = null, Sg p__root = null) : base(p__io)
			{
				m_parent = p__parent;
				m_root = p__root;
				_read();
			}
			private void _read()
			{
				// This is the only field, so the reader consumes exactly one string record from
				// the stream.
				_idStack = new StringRecord("ID_STACK", m_io, this, m_root);
			}
			private StringRecord _idStack;
			private Sg m_root;
			private Sg.EventCondition m_parent;
			public StringRecord IdStack { get { return _idStack; } }
			public Sg M_Root { get { return m_root; } }
			public Sg.EventCondition M_Parent { get { return m_parent; } }
		}
	}
}
