namespace D2.Data.Play;

/// <summary>One link in a campaign: which campaign, which chapter, and whether it continues.</summary>
public sealed record CampaignRun(string CampaignId, int Chapter, int Chapters, bool Custom = false)
{
    /// <summary>
    /// Chapter counts from zero: with Chapters = 3, chapter 2 is last.
    /// </summary>
    public bool LastChapter => Chapter >= Chapters - 1;

    /// <summary>The immediate next link.</summary>
    public CampaignRun Next() => this with { Chapter = Chapter + 1 };
}
