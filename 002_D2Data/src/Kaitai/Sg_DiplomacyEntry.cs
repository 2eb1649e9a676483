/*
 * Reads one diplomacy entry as three integer records in order: the first race, the second race,
 * and the relation between them.
 */
#pragma warning disable 219, 162

namespace Kaitai
{
	public partial class Sg : KaitaiStruct
	{
		public class DiplomacyEntry : KaitaiStruct
		{
			public static DiplomacyEntry FromFile(string fileName)
			{
				return new DiplomacyEntry(new KaitaiStream(fileName));
			}

			/// <summary>
			/// The parent is typed as MidDiplomacy, and each IntRecord receives this entry as its
			/// own parent.
			/// </summary>
			public DiplomacyEntry(KaitaiStream p__io, Sg.MidDiplomacy p__parent = null, Sg p__root = null) : base(p__io)
			{
				m_parent = p__parent;
				m_root = p__root;
				_read();
			}
			private void _read()
			{
				// The two race records precede the relation; swapping these reads would misassign
				// all three values.
				_race1 = new IntRecord("RACE_1", m_io, this, m_root);
				_race2 = new IntRecord("RACE_2", m_io, this, m_root);
				_relation = new IntRecord("RELATION", m_io, this, m_root);
			}
			private IntRecord _race1;
			private IntRecord _race2;
			private IntRecord _relation;
			private Sg m_root;
			private Sg.MidDiplomacy m_parent;
			public IntRecord Race1 { get { return _race1; } }
			public IntRecord Race2 { get { return _race2; } }
			public IntRecord Relation { get { return _relation; } }
			public Sg M_Root { get { return m_root; } }
			public Sg.MidDiplomacy M_Parent { get { return m_parent; } }
		}
	}
}
