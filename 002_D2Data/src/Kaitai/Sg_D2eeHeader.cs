#pragma warning disable 219, 162

using System.Collections.Generic;

namespace Kaitai
{
	public partial class Sg : KaitaiStruct
	{
		/// <summary>
		/// A fixed-layout block followed by a race table and padding whose sizes come from the
		/// block itself.
		/// </summary>
		public class D2eeHeader : KaitaiStruct
		{
			public static D2eeHeader FromFile(string fileName)
			{
				return new D2eeHeader(new KaitaiStream(fileName));
			}

			public D2eeHeader(KaitaiStream p__io, Sg.SgHeader p__parent = null, Sg p__root = null) : base(p__io)
			{
				m_parent = p__parent;
				m_root = p__root;
				_read();
			}
			/// <summary>
			/// The fixed part runs 2686 bytes up to the end of TotalRaces; the race table and then
			/// PaddingSize bytes follow.
			/// </summary>
			private void _read()
			{
				_zeroes = m_io.ReadU2le();
				_ones = m_io.ReadU4le();
				_size = m_io.ReadU4le();
				_unknown1 = m_io.ReadBytes(4);
				// This field and the next two are checked against constants; a mismatch throws
				// ValidationNotEqualError.
				if (!((KaitaiStream.ByteArrayCompare(Unknown1, new byte[] { 1, 0, 0, 0 }) == 0)))
				{
					throw new ValidationNotEqualError(new byte[] { 1, 0, 0, 0 }, Unknown1, m_io, "/types/d2ee_header/seq/3");
				}
				_unknown2 = m_io.ReadBytes(4);
				if (!((KaitaiStream.ByteArrayCompare(Unknown2, new byte[] { 35, 0, 0, 0 }) == 0)))
				{
					throw new ValidationNotEqualError(new byte[] { 35, 0, 0, 0 }, Unknown2, m_io, "/types/d2ee_header/seq/4");
				}
				_unknown3 = m_io.ReadBytes(4);
				if (!((KaitaiStream.ByteArrayCompare(Unknown3, new byte[] { 0, 0, 0, 0 }) == 0)))
				{
					throw new ValidationNotEqualError(new byte[] { 0, 0, 0, 0 }, Unknown3, m_io, "/types/d2ee_header/seq/5");
				}
				// Fixed-width text, starting at offset 22. The full width is always consumed; the
				// text is cut at the first zero byte, which is dropped.
				_scenarioId = Cp1251.Encoding.GetString(KaitaiStream.BytesTerminate(m_io.ReadBytes(11), 0, false));
				_scenarioDescription = Cp1251.Encoding.GetString(KaitaiStream.BytesTerminate(m_io.ReadBytes(256), 0, false));
				_designerName = Cp1251.Encoding.GetString(KaitaiStream.BytesTerminate(m_io.ReadBytes(21), 0, false));
				_officialMap = m_io.ReadU1();
				_questName = Cp1251.Encoding.GetString(KaitaiStream.BytesTerminate(m_io.ReadBytes(256), 0, false));
				// Offset 567, after 22 + 11 + 256 + 21 + 1 + 256 bytes.
				_mapSize = m_io.ReadU4le();
				_difficulty = m_io.ReadU4le();
				_turnNumber = m_io.ReadU4le();
				_unknown4 = m_io.ReadU4le();
				// Unlike the other text fields this one is not cut at a zero byte, so any trailing
				// zero bytes stay in the string.
				_campaignId = Cp1251.Encoding.GetString(m_io.ReadBytes(11));
				_suggLvl = m_io.ReadU4le();
				_unknown5 = m_io.ReadBytes(1);
				// Offset 599.
				_defaultPlayerName = Cp1251.Encoding.GetString(KaitaiStream.BytesTerminate(m_io.ReadBytes(256), 0, false));
				_race = m_io.ReadU4le();
				// Starts at offset 859 and ends at 1674.
				_unknown6 = m_io.ReadBytes(815);
				_unknownData = m_io.ReadU4le();
				_prngValues = new List<uint>();
				// Always exactly 250 values (1000 bytes), from offset 1678 to 2678.
				for (var i = 0; i < 250; i++)
				{
					_prngValues.Add(m_io.ReadU4le());
				}
				// PaddingSize is read before the races but applied after them; reading the padding
				// earlier would misplace the race table.
				_paddingSize = m_io.ReadU4le();
				_totalRaces = m_io.ReadU4le();
				_races = new List<RaceInfo>();
				// A TotalRaces of zero reads no races.
				for (var i = 0; i < TotalRaces; i++)
				{
					_races.Add(new RaceInfo(m_io, this, m_root));
				}
				_padding = new List<byte>();
				// Read one byte at a time into a list.
				for (var i = 0; i < PaddingSize; i++)
				{
					_padding.Add(m_io.ReadU1());
				}
			}
			private ushort _zeroes;
			private uint _ones;
			private uint _size;
			private byte[] _unknown1;
			private byte[] _unknown2;
			private byte[] _unknown3;
			private string _scenarioId;
			private string _scenarioDescription;
			private string _designerName;
			private byte _officialMap;
			private string _questName;
			private uint _mapSize;
			private uint _difficulty;
			private uint _turnNumber;
			private uint _unknown4;
			private string _campaignId;
			private uint _suggLvl;
			private byte[] _unknown5;
			private string _defaultPlayerName;
			private uint _race;
			private byte[] _unknown6;
			private uint _unknownData;
			private List<uint> _prngValues;
			private uint _paddingSize;
			private uint _totalRaces;
			private List<RaceInfo> _races;
			private List<byte> _padding;
			private Sg m_root;
			private Sg.SgHeader m_parent;

            /// <summary>
            /// Seems to be constant.
            /// </summary>
            public ushort Zeroes { get { return _zeroes; } }

            /// <summary>
            /// Seems to be constant.
            /// </summary>
            public uint Ones { get { return _ones; } }

            /// <summary>
            /// Size of this section.
            /// </summary>
            public uint Size { get { return _size; } }

            /// <summary>
            /// Seems to be constant.
            /// </summary>
            public byte[] Unknown1 { get { return _unknown1; } }

            /// <summary>
            /// Seems to be constant.
            /// </summary>
            public byte[] Unknown2 { get { return _unknown2; } }

            /// <summary>
            /// Seems to be constant.
            /// </summary>
            public byte[] Unknown3 { get { return _unknown3; } }

            /// <summary>
            /// The ID for this scenario, stored as a string (sn number).
            /// </summary>
            public string ScenarioId { get { return _scenarioId; } }

            /// <summary>
            /// The scenario description as entered into the map file.
            /// </summary>
            public string ScenarioDescription { get { return _scenarioDescription; } }

            /// <summary>
            /// The Designer's name for the scenario as entered in the map file.
            /// </summary>
            public string DesignerName { get { return _designerName; } }

            /// <summary>
            /// When this is the official map, this is set to 2, otherwise to 1.
            /// </summary>
            public byte OfficialMap { get { return _officialMap; } }

            /// <summary>
            /// The name of the quest as entered in the map file.
            /// </summary>
            public string QuestName { get { return _questName; } }

            /// <summary>
            /// Seems to be the same as the Required Number Of Regions in the map file.
            /// To be confirmed, but odd that this exists in the SG, as this value shouldn't change.
            /// </summary>
            public uint MapSize { get { return _mapSize; } }

            /// <summary>
            /// The Difficulty Setting from the new game screen.
            /// </summary>
            public uint Difficulty { get { return _difficulty; } }

            /// <summary>
            /// The current turn number of the scenario, should always equal 1.
            /// </summary>
            public uint TurnNumber { get { return _turnNumber; } }

            /// <summary>
            /// Suddenly goes from a zero-value to a negative value as the 'Subrace Offset for Neutrals placed in Revellion zone'.
            /// May need further research.
            /// </summary>
            public uint Unknown4 { get { return _unknown4; } }

            /// <summary>
            /// 10-11 char Background Group ID of the Campaign this scenario is part of. Only valid when the Scenario is part of a campaign.
            /// Scenario ID is repeated here when stand-alone scenario.
            /// </summary>
            public string CampaignId { get { return _campaignId; } }

            /// <summary>
            /// On the Host Setup panel, the 'Suggested Player Level'.
            /// </summary>
            public uint SuggLvl { get { return _suggLvl; } }

            /// <summary>
            /// Seems to be constant.
            /// </summary>
            public byte[] Unknown5 { get { return _unknown5; } }

            /// <summary>
            /// For all 1-4 characters, Player? names are of the pre-determined pool: Virgil, Justin, Guildmaster, Thug, Managarm, Conscripts, etc.
            /// Looks like for stand-alone scenarios this points to the lead AI player, not the Human player.
            /// </summary>
            public string DefaultPlayerName { get { return _defaultPlayerName; } }

            /// <summary>
            /// In Campaigns seems to list the Race of the Campaign Faction (1, 4, etc)?? Looks like for stand-alone scenarios this points to the lead AI Race, not the Human Race.
            /// </summary>
            public uint Race { get { return _race; } }

            /// <summary>
            /// Seems to be constant.
            /// Probably corresponces to lost 93 bytes from the original Dominions 2 file from #20 to #65 structure:
            /// 0 0 1 0 4 0 0 0 4 1 1 0 0 0 3 0 0 2 0 0 2 0 2 0 5 0 5 0 1 0 5 0 1 0 3 0 3 0 1 0 5 0 5 0 5 0 1 0 5 0 5 0 1 0 5 0 5 0 1 0 1 0 5 0 3 0 2 0 2 0 1 0 3 0 2 0 5 0 6 0 1 0 2 0 1 0 1 0 2 0 1 0 3 0 2 0 3 0 2 0 5 0 5 0 2 0 3 0 1 0 5 0 3 0
            /// Probably checks software version.
            /// </summary>
            public byte[] Unknown6 { get { return _unknown6; } }

            /// <summary>
            /// Another unknown data.<br/>
            /// Suddenly goes from a zero-value to a negative value. May need further research.
            /// </summary>
            public uint UnknownData { get { return _unknownData; } }

            /// <summary>
            /// A small array of PRNG values.
            /// This looks like a TUsedMap object.
            /// </summary>
            public List<uint> PrngValues { get { return _prngValues; } }

            /// <summary>
            /// The size of the padding data following the Tribe, Nation and AIPlayer tables.
            /// </summary>
            public uint PaddingSize { get { return _paddingSize; } }

            /// <summary>
            /// The total number of races contained in races table.
            /// </summary>
            public uint TotalRaces { get { return _totalRaces; } }

            /// <summary>
            /// Listing of race/player combinations.
            /// </summary>
            public List<RaceInfo> Races { get { return _races; } }
            /// <summary>
            /// The PaddingSize bytes that follow the race table; nothing is interpreted from them.
            /// </summary>
            public List<byte> Padding { get { return _padding; } }
            public Sg M_Root { get { return m_root; } }
            public Sg.SgHeader M_Parent { get { return m_parent; } }
		}
	}
}
