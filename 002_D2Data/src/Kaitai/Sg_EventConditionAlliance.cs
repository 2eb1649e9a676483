/*
 * Reads two string records naming a pair of players: the ID_PLAYER1 record first, then the
 * ID_PLAYER2 record.
 */
#pragma warning disable 219, 162

namespace Kaitai
{
	public partial class Sg : KaitaiStruct
	{
		public class EventConditionAlliance : KaitaiStruct
		{
			public static EventConditionAlliance FromFile(string fileName)
			{
				return new EventConditionAlliance(new KaitaiStream(fileName));
			}

			/// <summary>
			/// The parent is typed as EventCondition, which builds this reader when its category is
			/// 9.
			/// </summary>
			public EventConditionAlliance(KaitaiStream p__io, Sg.EventCondition p__parent = null, Sg p__root = null) : base(p__io)
			{
				m_parent = p__parent;
				m_root = p__root;
				_read();
			}
			private void _read()
			{
				// The first and second player are told apart only by read order, so the two reads
				// must stay in sequence.
				_idPlayer1 = new StringRecord("ID_PLAYER1", m_io, this, m_root);
				_idPlayer2 = new StringRecord("ID_PLAYER2", m_io, this, m_root);
			}
			private StringRecord _idPlayer1;
			private StringRecord _idPlayer2;
			private Sg m_root;
			private Sg.EventCondition m_parent;
			public StringRecord IdPlayer1 { get { return _idPlayer1; } }
			public StringRecord IdPlayer2 { get { return _idPlayer2; } }
			public Sg M_Root { get { return m_root; } }
			public Sg.EventCondition M_Parent { get { return m_parent; } }
		}
	}
}
