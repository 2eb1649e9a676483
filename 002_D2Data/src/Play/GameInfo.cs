namespace D2.Data.Play;

using D2.Data.Map;

/// <summary>Combined descriptive record of a saved game.</summary>
public sealed record GameInfo(
	string ScenarioId,
	string ScenarioName,
	IReadOnlyList<string> Humans,
	int Difficulty,
	int SuggestedLevel = 0,
	string Winner = "") {
	/// <summary>
	/// Differs from the empty default of Winner; FromMap sets neither, so a fresh game carries the
	/// empty string.
	/// </summary>
	public const string NoWinner = "-";

	/// <summary>
	/// FromMap leaves this unset, so a freshly built GameInfo holds the type's default until a
	/// with-copy supplies one.
	/// </summary>
	public CampaignRun Campaign { get; init; }

	/// <summary>Builds the GameInfo half of a freshly-loaded game.</summary>
	public static GameInfo FromMap(string name, MapLooks looks)
		=> new("",
			name,
			[.. looks.Map.Players.Values.Where(p => p.IsHuman).Select(p => p.Id)],
			looks.Map.Limits?.DifficultyGame ?? 1,
			looks.Map.Limits?.SuggestedLevel ?? 1);
}
