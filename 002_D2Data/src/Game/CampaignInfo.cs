namespace D2.Data.Game;

/// <param name="Id">
/// <para><b>Index 2</b> of the sub-entry in <b>SGAMCMP.LST</b> (Part 2).<br/>
/// Must be unique.</para>
/// </param>
/// <param name="Race">
/// <para><b>Index 3</b> of the sub-entry in <b>SGAMCMP.LST</b> (Part 2).<br/>
/// Defined by the IDs in <b>SNGetRac.TXT</b>.</para>
/// </param>
/// <param name="NameText">
/// <para><b>Index 4</b> of the sub-entry in <b>SGAMCMP.LST</b> (Part 2).<br/>
/// It refers to an entry number in <b>MOETXTXT.TXT</b>.</para>
/// </param>
/// <param name="DescText">
/// <para><b>Index 5</b> of the sub-entry in <b>SGAMCMP.LST</b> (Part 2).<br/>
/// It refers to an entry number in <b>MOETXTXT.TXT</b>.</para>
/// </param>
/// <param name="Conclusion">
/// <para><b>Index 11</b> of the sub-entry in <b>SGAMCMP.LST</b> (Part 2).<br/>
/// The look of this screen is set by the <b>Z_Format</b> in the scenario file.</para>
/// </param>
/// <param name="CanImport">
/// <para><b>Index 12</b> of the sub-entry in <b>SGAMCMP.LST</b> (Part 2).<br/>
/// Use any value other than <b>0</b> or <b>1</b> to hide it in the selection.</para>
/// </param>
/// <param name="Chapters">
/// <para><b>Indices 14 to 25</b> of the sub-entry in <b>SGAMCMP.LST</b> (Part 2).</para>
/// </param>
/// <param name="Custom">
/// <para><b>Index 31</b> of the sub-entry in <b>SGAMCMP.LST</b> (Part 2).<br/>
/// Skips loading some data, if it's set to <b>1</b>.</para>
/// </param>
/// <param name="Name">
/// <para>The campaign name is usually supplied by <b>M_Name:</b> in the scenario file.<br/>
/// If not, it takes the <b>*.CGP</b> file name.</para>
/// </param>
/// <param name="Description">
/// <para>The campaign description is usually supplied by <b>M_Comment:</b> in the scenario file.<br/>
/// If not, it takes the text from <paramref name="DescText"/>.</para>
/// </param>
/// <param name="Author">
/// <para><b>Index 13</b> of the sub-entry in <b>SGAMCMP.LST</b> (Part 2).</para>
/// </param>
/// <param name="LeaderLevel">
/// <para><b>Index 26</b> of the sub-entry in <b>SGAMCMP.LST</b> (Part 2).</para>
/// </param>
/// <remarks>
/// Based on the <a href="https://kaitai.io/#catalog">SLOT.ksy</a>.
/// </remarks>
public sealed record CampaignInfo
{
    /// <summary>
    /// Only Id is required. Every other member may be left out of the initializer and keeps its
    /// default.
    /// </summary>
    public required string Id { get; init; }
    /// <summary>
    /// Race and LeaderLevel stay 0 when unset.
    /// </summary>
    public int Race { get; init; }

    public string NameText { get; init; } = "";
    public string DescText { get; init; } = "";
    public string Conclusion { get; init; } = "";

    /// <summary>
    /// A campaign built without this value reads as false.
    /// </summary>
    public bool CanImport { get; init; }

    /// <summary>
    /// Defaults to an empty list. Chapters stay in the order given and are not sorted by their
    /// Number here. Record equality compares this list by reference.
    /// </summary>
    public IReadOnlyList<ChapterInfo> Chapters { get; init; } = [];

    public bool Custom { get; init; }

    /// <summary>
    /// Name and Description start empty. Nothing in this record falls back to the CGP file name or
    /// DescText, so whoever builds it must supply those values.
    /// </summary>
    public string Name { get; init; } = "";
    public string Description { get; init; } = "";
    public string Author { get; init; } = "";

    public int LeaderLevel { get; init; }
}
