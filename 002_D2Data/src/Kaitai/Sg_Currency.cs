/*
 * Reads a one-byte type and a four-byte text amount. Amount parses that text as base 10 on first
 * access and then returns the cached value.
 */
#pragma warning disable 219, 162

using System;

namespace Kaitai
{
	public partial class Sg : KaitaiStruct
	{
		public class Currency : KaitaiStruct
		{
			public static Currency FromFile(string fileName)
			{
				return new Currency(new KaitaiStream(fileName));
			}

			public Currency(KaitaiStream p__io, Sg.BankRecord p__parent = null, Sg p__root = null) : base(p__io)
			{
				m_parent = p__parent;
				m_root = p__root;
				f_amount = false;
				_read();
			}
			private void _read()
			{
				_type = m_io.ReadU1();
				// Exactly 4 bytes are taken, so the text holds at most four digits, for example up
				// to "9999".
				_amountStr = Cp1251.Encoding.GetString(m_io.ReadBytes(4));
			}
			private bool f_amount;
			private int _amount;
			public int Amount
			{
				get
				{
					if (f_amount)
						return _amount;
					f_amount = true;
					// For example, AmountStr "0150" gives 150. Text that is not a base-10 number
					// makes Convert.ToInt64 throw FormatException.
					_amount = (int) (Convert.ToInt64(AmountStr, 10));
					return _amount;
				}
			}
			private byte _type;
			private string _amountStr;
			private Sg m_root;
			private Sg.BankRecord m_parent;
			public byte Type { get { return _type; } }
			public string AmountStr { get { return _amountStr; } }
			public Sg M_Root { get { return m_root; } }
			public Sg.BankRecord M_Parent { get { return m_parent; } }
		}
	}
}
