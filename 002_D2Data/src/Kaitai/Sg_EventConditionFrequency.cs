/*
 * Declares the frequency record field, the root and parent links, and a FromFile helper that reads
 * from a file path with no parent or root.
 */
#pragma warning disable 219, 162

namespace Kaitai
{
	public partial class Sg : KaitaiStruct
	{
		public partial class EventConditionFrequency : KaitaiStruct
		{
			private IntRecord _frequency;
			private Sg m_root;
			private Sg.EventCondition m_parent;
			public static EventConditionFrequency FromFile(string fileName)
			{
				return new EventConditionFrequency(new KaitaiStream(fileName));
			}
		}
	}
}
