/*
 * Reads two consecutive integer records built with the same name value, exposed as Id1 and Id2 in
 * the order they appear in the stream.
 */
#pragma warning disable 219, 162

namespace Kaitai
{
	public partial class Sg : KaitaiStruct
	{
		public class DoubleId : KaitaiStruct
		{
			public static DoubleId FromFile(string fileName)
			{
				return new DoubleId(new KaitaiStream(fileName));
			}

			public DoubleId(KaitaiStream p__io, KaitaiStruct p__parent = null, Sg p__root = null) : base(p__io)
			{
				m_parent = p__parent;
				m_root = p__root;
				_read();
			}
			private void _read()
			{
				// Because both records use an identical name value, only the read order tells Id1
				// from Id2.
				_id1 = new IntRecord("XXXxxxXXXx", m_io, this, m_root);
				_id2 = new IntRecord("XXXxxxXXXx", m_io, this, m_root);
			}
			private IntRecord _id1;
			private IntRecord _id2;
			private Sg m_root;
			private KaitaiStruct m_parent;
			public IntRecord Id1 { get { return _id1; } }
			public IntRecord Id2 { get { return _id2; } }
			public Sg M_Root { get { return m_root; } }
			public KaitaiStruct M_Parent { get { return m_parent; } }
		}
	}
}
