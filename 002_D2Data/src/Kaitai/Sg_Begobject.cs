/*
 * Reads exactly 10 bytes and throws ValidationNotEqualError unless they equal a fixed marker
 * sequence byte for byte. The caller can rely on a successful construction meaning the marker was
 * found at the current stream position.
 */
#pragma warning disable 219, 162

namespace Kaitai
{
	public partial class Sg : KaitaiStruct
	{
		public class Begobject : KaitaiStruct
		{
			public static Begobject FromFile(string fileName)
			{
				return new Begobject(new KaitaiStream(fileName));
			}

			public Begobject(KaitaiStream p__io, Sg.ScenarioObject p__parent = null, Sg p__root = null) : base(p__io)
			{
				m_parent = p__parent;
				m_root = p__root;
				_read();
			}
			private void _read()
			{
				// The 10 bytes are consumed before the comparison, so on failure the stream has
				// already moved past them.
				_value = m_io.ReadBytes(10);
				if (!((KaitaiStream.ByteArrayCompare(Value, new byte[] { 66, 69, 71, 79, 66, 74, 69, 67, 84, 0 }) == 0)))
				{
					throw new ValidationNotEqualError(new byte[] { 66, 69, 71, 79, 66, 74, 69, 67, 84, 0 }, Value, m_io, "/types/begobject/seq/0");
				}
			}
			private byte[] _value;
			private Sg m_root;
			private Sg.ScenarioObject m_parent;
			public byte[] Value { get { return _value; } }
			public Sg M_Root { get { return m_root; } }
			public Sg.ScenarioObject M_Parent { get { return m_parent; } }
		}
	}
}
