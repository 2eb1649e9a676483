/*
 * Reads two player string records followed by an integer DIPLOMACY record; EventCondition builds
 * this reader when its category is 8.
 */
#pragma warning disable 219, 162

namespace Kaitai
{
	public partial class Sg : KaitaiStruct
	{
		public class EventConditionDiplomacyRelations : KaitaiStruct
		{
			public static EventConditionDiplomacyRelations FromFile(string fileName)
			{
				return new EventConditionDiplomacyRelations(new KaitaiStream(fileName));
			}

			public EventConditionDiplomacyRelations(KaitaiStream p__io, Sg.EventCondition p__parent = null, Sg p__root = null) : base(p__io)
			{
				m_parent = p__parent;
				m_root = p__root;
				_read();
			}
			private void _read()
			{
				// Player 1 comes before player 2, and both come before the integer. Any reordering
				// would shift each value onto the wrong bytes.
				_idPlayer1 = new StringRecord("ID_PLAYER1", m_io, this, m_root);
				_idPlayer2 = new StringRecord("ID_PLAYER2", m_io, this, m_root);
				// The diplomacy value is read as an IntRecord, unlike the two player fields.
				_diplomacy = new IntRecord("DIPLOMACY", m_io, this, m_root);
			}
			private StringRecord _idPlayer1;
			private StringRecord _idPlayer2;
			private IntRecord _diplomacy;
			private Sg m_root;
			private Sg.EventCondition m_parent;
			public StringRecord IdPlayer1 { get { return _idPlayer1; } }
			public StringRecord IdPlayer2 { get { return _idPlayer2; } }
			public IntRecord Diplomacy { get { return _diplomacy; } }
			public Sg M_Root { get { return m_root; } }
			public Sg.EventCondition M_Parent { get { return m_parent; } }
		}
	}
}
