namespace D2.Data.Menu;

using System.Collections.Generic;

// Какие ролики идут при старте и из меню.
public sealed record CinematicClip(string Video, bool Framed);

public static class Cinematic {
	public const int MenuMusicFadeMs = 1500;

	// С интро: заставка без рамки, затем интро в рамке. Без интро: только заставка.
	public static IReadOnlyList<CinematicClip> Startup(bool intro) => intro
		? [new CinematicClip("SF", false), new CinematicClip("INTRO", true)]
		: [new CinematicClip("SF", false)];

	/// <summary>
	/// From the menu the splash is skipped and only the framed intro plays.
	/// </summary>
	public static IReadOnlyList<CinematicClip> Menu { get; } = [new CinematicClip("INTRO", true)];
}
