using D2.Data.Leaders;

namespace D2.Data.Menu;

/// <summary>
/// What the stored-leaders window needs of the lobby that asked for it: which race's leaders to
/// list and what to hand back for that race.
/// </summary>
public sealed record LeaderPick(int Race, int SuggestedLevel, string CurrentFile, Action<StoredLeader> Chosen);
