/*
 * Parses one bank record from the stream. It reads a name, a 4-byte little-endian length, and a
 * run of Currency entries separated by single bytes that must each equal 58, then a one-byte
 * terminator. Each Currency reads from the same stream, so the position advances strictly in field
 * order. Whether a fifth separator and an extra currency appear depends on the signature in the
 * root Sg header. That header must already be parsed when this record is built. Any separator
 * mismatch throws ValidationNotEqualError and stops the parse.
 */
#pragma warning disable 219, 162

namespace Kaitai
{
	public partial class Sg : KaitaiStruct
	{
		public class BankRecord : KaitaiStruct
		{
			/// <summary>
			/// p_nameValue only sets how many name bytes to consume. For example, a 6-character
			/// name value consumes 6 bytes. Its content is never compared with what is read.
			/// </summary>
			public BankRecord(string p_nameValue, KaitaiStream p__io, KaitaiStruct p__parent = null, Sg p__root = null) : base(p__io)
			{
				m_parent = p__parent;
				m_root = p__root;
				_nameValue = p_nameValue;
				_read();
			}
			private void _read()
			{
				// The bytes are decoded as code page 1251 and kept as they are, so Name may differ
				// from NameValue without any error.
				_name = Cp1251.Encoding.GetString(m_io.ReadBytes(NameValue.Length));
				// The length is stored only; none of the reads below use it to bound the record.
				_length = m_io.ReadU4le();
				_gold = new Currency(m_io, this, m_root);
				_colon1 = m_io.ReadBytes(1);
				// Each separator read consumes exactly one byte, and anything other than 58 aborts
				// with the schema path of the failing field.
				if (!((KaitaiStream.ByteArrayCompare(Colon1, new byte[] { 58 }) == 0)))
				{
					throw new ValidationNotEqualError(new byte[] { 58 }, Colon1, m_io, "/types/bank_record/seq/3");
				}
				_infernalMana = new Currency(m_io, this, m_root);
				_colon2 = m_io.ReadBytes(1);
				if (!((KaitaiStream.ByteArrayCompare(Colon2, new byte[] { 58 }) == 0)))
				{
					throw new ValidationNotEqualError(new byte[] { 58 }, Colon2, m_io, "/types/bank_record/seq/5");
				}
				_lifeMana = new Currency(m_io, this, m_root);
				_colon3 = m_io.ReadBytes(1);
				if (!((KaitaiStream.ByteArrayCompare(Colon3, new byte[] { 58 }) == 0)))
				{
					throw new ValidationNotEqualError(new byte[] { 58 }, Colon3, m_io, "/types/bank_record/seq/7");
				}
				_deathMana = new Currency(m_io, this, m_root);
				_colon4 = m_io.ReadBytes(1);
				if (!((KaitaiStream.ByteArrayCompare(Colon4, new byte[] { 58 }) == 0)))
				{
					throw new ValidationNotEqualError(new byte[] { 58 }, Colon4, m_io, "/types/bank_record/seq/9");
				}
				_runicMana = new Currency(m_io, this, m_root);
				// Needs a non-null root whose Header is already read; with the default null root
				// this line throws.
				if (M_Root.Header.Signature == "D2EESFISIG") {
					_colon5 = m_io.ReadBytes(1);
					if (!((KaitaiStream.ByteArrayCompare(Colon5, new byte[] { 58 }) == 0)))
					{
						throw new ValidationNotEqualError(new byte[] { 58 }, Colon5, m_io, "/types/bank_record/seq/11");
					}
				}
				// The same signature test as the separator above, so GroveMana is read only
				// together with Colon5. Otherwise both stay null.
				if (M_Root.Header.Signature == "D2EESFISIG") {
					_groveMana = new Currency(m_io, this, m_root);
				}
				// The terminator is read as a raw byte and not validated.
				_terminator = m_io.ReadU1();
			}
			private string _name;
			private uint _length;
			private Currency _gold;
			private byte[] _colon1;
			private Currency _infernalMana;
			private byte[] _colon2;
			private Currency _lifeMana;
			private byte[] _colon3;
			private Currency _deathMana;
			private byte[] _colon4;
			private Currency _runicMana;
			private byte[] _colon5;
			private Currency _groveMana;
			private byte _terminator;
			private string _nameValue;
			private Sg m_root;
			private KaitaiStruct m_parent;
			public string Name { get { return _name; } }
			public uint Length { get { return _length; } }
			public Currency Gold { get { return _gold; } }
			public byte[] Colon1 { get { return _colon1; } }
			public Currency InfernalMana { get { return _infernalMana; } }
			public byte[] Colon2 { get { return _colon2; } }
			public Currency LifeMana { get { return _lifeMana; } }
			public byte[] Colon3 { get { return _colon3; } }
			public Currency DeathMana { get { return _deathMana; } }
			public byte[] Colon4 { get { return _colon4; } }
			public Currency RunicMana { get { return _runicMana; } }
			public byte[] Colon5 { get { return _colon5; } }
			public Currency GroveMana { get { return _groveMana; } }
			public byte Terminator { get { return _terminator; } }
			public string NameValue { get { return _nameValue; } }
			public Sg M_Root { get { return m_root; } }
			public KaitaiStruct M_Parent { get { return m_parent; } }
		}
	}
}
