/*
 * Reads a named one-byte value: a name whose byte count equals the length of the given name value,
 * then a single byte.
 */
#pragma warning disable 219, 162

namespace Kaitai
{
	public partial class Sg : KaitaiStruct
	{
		public class BoolRecord : KaitaiStruct
		{
			public BoolRecord(string p_nameValue, KaitaiStream p__io, KaitaiStruct p__parent = null, Sg p__root = null) : base(p__io)
			{
				m_parent = p__parent;
				m_root = p__root;
				_nameValue = p_nameValue;
				_read();
			}
			private void _read()
			{
				// The name is decoded as code page 1251 and not compared with NameValue.
				_name = Cp1251.Encoding.GetString(m_io.ReadBytes(NameValue.Length));
				// Stored as a raw byte; any value from 0 to 255 is kept, with no mapping to true
				// or false.
				_value = m_io.ReadU1();
			}
			private string _name;
			private byte _value;
			private string _nameValue;
			private Sg m_root;
			private KaitaiStruct m_parent;
			public string Name { get { return _name; } }
			public byte Value { get { return _value; } }
			public string NameValue { get { return _nameValue; } }
			public Sg M_Root { get { return m_root; } }
			public KaitaiStruct M_Parent { get { return m_parent; } }
		}
	}
}
