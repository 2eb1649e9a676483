#pragma warning disable 219, 162

using System.Collections.Generic;

namespace Kaitai
{

	/// <summary>
	/// Master header and global data for the game session file.<br/>
	/// Approximate structure: Header -> Bank (Resources) -> Map Size ->
	/// Wonders/Parameters -> Diplomacy -> Variables -> Events ->
	/// Cities -> Summons (Stacks) -> Items.<br/>
	/// Contains all persistent game state between sessions.
	/// </summary>
	public partial class Sg : KaitaiStruct
	{
		private bool f_newBody;
		private bool _newBody;
		private SgHeader _header;
		private IntRecord _total;
		private List<ScenarioObject> _objects;
		private Sg m_root;
		private KaitaiStruct m_parent;
		public static Sg FromFile(string fileName)
		{
			return new Sg(new KaitaiStream(fileName));
		}

		/// <summary>
		/// With no root given, this object becomes the root that nested records consult.
		/// </summary>
		public Sg(KaitaiStream p__io, KaitaiStruct p__parent = null, Sg p__root = null) : base(p__io)
		{
			m_parent = p__parent;
			m_root = p__root ?? this;
			f_newBody = false;
			_read();
		}
		private void _read()
		{
			// Header must be read first, because NewBody and the bank records depend on
			// Header.Signature.
			_header = new SgHeader(m_io, this, m_root);
			_total = new IntRecord("SxxxOBxxxx", m_io, this, m_root);
			_objects = new List<ScenarioObject>();
			// A Total of zero or less reads no objects.
			for (var i = 0; i < Total.Value; i++)
			{
				_objects.Add(new ScenarioObject(m_io, this, m_root));
			}
		}
		public bool NewBody
		{
			get
			{
				if (f_newBody)
					return _newBody;
				f_newBody = true;
				// Computed once and cached. The signature test goes first, so the Data cast is
				// skipped for "D2EESFISIG".
				_newBody = (Header.Signature == "D2EESFISIG" || ((MidfileHeader) Header.Data).Version == 0);
				return _newBody;
			}
		}
		public SgHeader Header { get { return _header; } }
		public IntRecord Total { get { return _total; } }
		public List<ScenarioObject> Objects { get { return _objects; } }
		public Sg M_Root { get { return m_root; } }
		public KaitaiStruct M_Parent { get { return m_parent; } }
	}
}
