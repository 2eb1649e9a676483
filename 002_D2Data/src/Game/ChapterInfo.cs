namespace D2.Data.Game;

/// <summary>
/// Defines a chapter in a campaign.
/// </summary>
/// <param name="Number">
/// <para>The chapter number, used internally and for sorting. This is <b>not</b> the sorting order.</para>
/// <para><b>Index 2</b> of the sub-entry in <b>SNGetCmp.TXT</b> (Chapter).<br/>
/// Starting with <b>8</b>.</para>
/// </param>
/// <param name="BriefingVideo">
/// <para><b>Index 27</b> of the sub-entry in <b>SNGetCmp.TXT</b> (Chapter).</para>
/// </param>
/// <param name="WinSound">
/// <para><b>Index 28</b> of the sub-entry in <b>SNGetCmp.TXT</b> (Chapter).</para>
/// </param>
/// <param name="BriefingMusic">
/// <para><b>Index 29</b> of the sub-entry in <b>SNGetCmp.TXT</b> (Chapter).</para>
/// </param>
/// <remarks>
/// Based on the <a href="https://kaitai.io/#catalog">D2.ksy</a>.
/// </remarks>
public sealed record ChapterInfo(int Number, ScenarioInfo Scenario, string BriefingVideo = "", string WinSound = "", string? BriefingMusic = null)
{

}
