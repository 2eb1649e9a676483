/*
 * Reads a city as six string records, then a Position and a Group, all from the same stream in a
 * fixed sequence. Each record takes the next bytes, so the order of the calls in _read defines the
 * layout.
 */
#pragma warning disable 219, 162

namespace Kaitai
{
	public partial class Sg : KaitaiStruct
	{
		public class City : KaitaiStruct
		{
			public static City FromFile(string fileName)
			{
				return new City(new KaitaiStream(fileName));
			}

			/// <summary>
			/// The parent is typed as KaitaiStruct rather than a specific type, which lets Capital
			/// pass itself in.
			/// </summary>
			public City(KaitaiStream p__io, KaitaiStruct p__parent = null, Sg p__root = null) : base(p__io)
			{
				m_parent = p__parent;
				m_root = p__root;
				_read();
			}
			private void _read()
			{
				// The order matters: moving any of these reads shifts every later field onto the
				// wrong bytes.
				_cityId = new StringRecord("CITY_ID", m_io, this, m_root);
				_nameTxt = new StringRecord("NAME_TXT", m_io, this, m_root);
				_descTxt = new StringRecord("DESC_TXT", m_io, this, m_root);
				_owner = new StringRecord("OWNER", m_io, this, m_root);
				_subrace = new StringRecord("SUBRACE", m_io, this, m_root);
				_stack = new StringRecord("STACK", m_io, this, m_root);
				// Position and Group are nested readers that start exactly where the STACK record
				// ended.
				_position = new Position(m_io, this, m_root);
				_group = new Group(m_io, this, m_root);
			}
			private StringRecord _cityId;
			private StringRecord _nameTxt;
			private StringRecord _descTxt;
			private StringRecord _owner;
			private StringRecord _subrace;
			private StringRecord _stack;
			private Position _position;
			private Group _group;
			private Sg m_root;
			private KaitaiStruct m_parent;
			public StringRecord CityId { get { return _cityId; } }
			public StringRecord NameTxt { get { return _nameTxt; } }
			public StringRecord DescTxt { get { return _descTxt; } }
			public StringRecord Owner { get { return _owner; } }
			public StringRecord Subrace { get { return _subrace; } }
			public StringRecord Stack { get { return _stack; } }
			public Position Position { get { return _position; } }
			public Group Group { get { return _group; } }
			public Sg M_Root { get { return m_root; } }
			public KaitaiStruct M_Parent { get { return m_parent; } }
		}
	}
}
