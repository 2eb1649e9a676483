/*
 * Reads a capital entry in fixed order: a City, an integer count record, that many string records,
 * then an integer record read under the AIPRIORITY name. Each nested reader continues from the
 * stream position left by the previous one.
 */
#pragma warning disable 219, 162

using System.Collections.Generic;

namespace Kaitai
{
	public partial class Sg : KaitaiStruct
	{
		public class Capital : KaitaiStruct
		{
			public static Capital FromFile(string fileName)
			{
				return new Capital(new KaitaiStream(fileName));
			}

			public Capital(KaitaiStream p__io, Sg.ScenarioObject p__parent = null, Sg p__root = null) : base(p__io)
			{
				m_parent = p__parent;
				m_root = p__root;
				_read();
			}
			private void _read()
			{
				// Passes itself as parent; City accepts any KaitaiStruct parent, so this nesting
				// is allowed.
				_city = new City(m_io, this, m_root);
				_itemCount = new IntRecord("XXXxxxXXXx", m_io, this, m_root);
				_items = new List<StringRecord>();
				// The loop bound comes from ItemCount.Value. A count of zero or less leaves Items
				// empty and moves straight on to the AIPRIORITY record.
				for (var i = 0; i < ItemCount.Value; i++)
				{
					_items.Add(new StringRecord("XXXxxxX", m_io, this, m_root));
				}
				_aipriority = new IntRecord("AIPRIORITY", m_io, this, m_root);
			}
			private City _city;
			private IntRecord _itemCount;
			private List<StringRecord> _items;
			private IntRecord _aipriority;
			private Sg m_root;
			private Sg.ScenarioObject m_parent;
			public City City { get { return _city; } }
			public IntRecord ItemCount { get { return _itemCount; } }
			public List<StringRecord> Items { get { return _items; } }
			public IntRecord Aipriority { get { return _aipriority; } }
			public Sg M_Root { get { return m_root; } }
			public Sg.ScenarioObject M_Parent { get { return m_parent; } }
		}
	}
}
