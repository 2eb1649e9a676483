using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;
using D2.Data.Ui;

namespace D2.Data.Map;

/// <summary>User preferences: speeds, volumes, animation, audio regions, rendering.</summary>
[SuppressMessage("Naming", "CA1720", Justification = "Step (slider) is a declared API name")]
public sealed record MapSettings(
    int PlayerSpeed = 1,
    int OpponentSpeed = 1,
    bool PlayAiMoves = true,
    int FxVolume = 83,
    int MusicVolume = 80,
    int Acknowledgements = 66,
    int AudioRegions = 3,
    bool ShowTurnSummary = false,
    bool FlippedBattle = false,
    bool AnimatedIso = true,
    bool IsoHighlight = true,
    bool IsoClouds = true,
    int BattleSpeed = 2,
    bool BattleAnim = true,
    bool Banners = false,
    string Scaling = "sharp",
    bool AutoSave = true,
    bool ConfirmEndOfTurn = true,
    bool SmoothScroll = true,
    bool StackSmoothScroll = true,
    bool LowEndVideoCard = false,
    bool HighAlpha = true,
    bool PathBattle = true,
    bool InversedPalMap = false,
    int ScrollSpeed = 0,
    bool Intro = true)
{
    /// <summary>
    /// InstantBattleSpeed is the same value as MaxBattleSpeed, so the top battle slider step is the
    /// instant one. NoteTicks gives 6 ticks for both 3 and 4.
    /// </summary>
    public const int MinBattleSpeed = 1, MaxBattleSpeed = 4, InstantBattleSpeed = 4,
                     MaxAcknowledgements = 100, MaxAudioRegions = 4, MaxScrollSpeed = 100,
                     MaxVolume = 127;

    /// <summary>The sliders' step values.</summary>
    public static readonly int[] FxSteps = [0, 41, 83, MaxVolume];
    public static readonly int[] MusicSteps = [0, 25, 55, 80];
    public static readonly int[] AckSteps = [0, 33, 66, MaxAcknowledgements];
    /// <summary>
    /// SpeedSteps must stay 1..3 in a row, because SpeedFactor uses them as indexes into
    /// PixelsPerFrame.
    /// </summary>
    public const int MinSpeed = 1, MaxSpeed = 3;
    public static readonly int[] SpeedSteps = [MinSpeed, 2, MaxSpeed];
    /// <summary>Scroll speed in percent (100 = instant, 0 = slowest glide).</summary>
    public static readonly int[] ScrollSteps = [MaxScrollSpeed, 50, 0];
    public static readonly int[] BattleSteps = [MinBattleSpeed, 2, 3, MaxBattleSpeed];
    /// <summary>
    /// Preset uses only the first entry (0) and the last (4), so those two ends must stay the
    /// low-end and full choices.
    /// </summary>
    public static readonly int[] RegionSteps = [0, 2, MaxAudioRegions - 1, MaxAudioRegions];
    /// <summary>
    /// Indexed by speed level minus one. For example, SpeedFactor(3) = 52 / 14 ≈ 3.71 and
    /// SpeedFactor(1) = 1.
    /// </summary>
    private static readonly int[] PixelsPerFrame = [14, 30, 52];

    /// <summary>
    /// Property names are the JSON keys. A key missing from an older file takes the constructor
    /// parameter's default.
    /// </summary>
    public int PlayerSpeed { get; init; } = PlayerSpeed;
    public int OpponentSpeed { get; init; } = OpponentSpeed;
    public bool PlayAiMoves { get; init; } = PlayAiMoves;
    public int FxVolume { get; init; } = FxVolume;
    public int MusicVolume { get; init; } = MusicVolume;
    public int Acknowledgements { get; init; } = Acknowledgements;
    public int AudioRegions { get; init; } = AudioRegions;
    public bool ShowTurnSummary { get; init; } = ShowTurnSummary;
    public bool FlippedBattle { get; init; } = FlippedBattle;
    /// <summary>Animated terrain/water overlays.</summary>
    public bool AnimatedIso { get; init; } = AnimatedIso;
    /// <summary>Highlight the unit under the mouse cursor on the map.</summary>
    public bool IsoHighlight { get; init; } = IsoHighlight;
    /// <summary>Animate the cloud/fog overlay (when the scenario has one).</summary>
    public bool IsoClouds { get; init; } = IsoClouds;
    public int BattleSpeed { get; init; } = BattleSpeed;
    public bool BattleAnim { get; init; } = BattleAnim;
    /// <summary>Faction banners for leaderless bases.</summary>
    public bool Banners { get; init; } = Banners;
    /// <summary>Render-scaling mode name: sharp | blur | integer.</summary>
    public string Scaling { get; init; } = Scaling;
    public bool AutoSave { get; init; } = AutoSave;
    public bool ConfirmEndOfTurn { get; init; } = ConfirmEndOfTurn;

    /// <summary>Smooth map scrolling. When off, the map jumps straight to a new position.</summary>
    public bool SmoothScroll { get; init; } = SmoothScroll;
    /// <summary>Chain several scroll steps in one glide instead of one tile per
    /// step (StackSmoothScroll).</summary>
    public bool StackSmoothScroll { get; init; } = StackSmoothScroll;
    /// <summary>Low-end video card preset (the Video dialog's LowEndPC): every
    /// heavy visual effect — road shine, map highlight alpha, region blend —
    /// is switched off.</summary>
    public bool LowEndVideoCard { get; init; } = LowEndVideoCard;
    /// <summary>The map highlights' per-pixel alpha blend (when off, solid tints).</summary>
    public bool HighAlpha { get; init; } = HighAlpha;
    /// <summary>Draw a battle's 3D animation over the map, in place
    /// (CombatStrike + CombatPathSeen).</summary>
    public bool PathBattle { get; init; } = PathBattle;
    /// <summary>Flip the palette's sea-depth ramp (InversedPalMap /
    /// UseInversedPalMap): the brightness ramps run from dark to light (Atlantis).</summary>
    public bool InversedPalMap { get; init; } = InversedPalMap;
    /// <summary>Map scroll speed in percent: 100 = instant jumps, 0 = the slowest
    /// glide.</summary>
    public int ScrollSpeed { get; init; } = ScrollSpeed;
    public bool Intro { get; init; } = Intro;

    /// <summary>
    /// Not written to JSON, so only the Scaling string is stored. When ScreenFit.Parse yields null,
    /// this falls back to Sharp.
    /// </summary>
    [JsonIgnore]
    public ScreenScaling ScreenScaling => ScreenFit.Parse(Scaling) ?? ScreenScaling.Sharp;

    /// <summary>The battle-note precalc interval in ticks per tile crossed
    /// (BattleSpeeds/16/11/6): Slowest 16, Normal 11, Fast 6.</summary>
    public static int NoteTicks(int battleSpeed) => Math.Clamp(battleSpeed, MinBattleSpeed, 4) switch
    {
        MinBattleSpeed => 16,
        2 => 11,
        _ => 6
    };

    /// <summary>A completed multiplayer turn always shows the clock — "you no
    /// longer need to activate the option: it only takes effect in a
    /// multiplayer game". A hot-seat game is multiplayer too.</summary>
    public bool TurnSummaryShown(int humans) => humans > 1 || ShowTurnSummary;

    /// <summary>The index of the step nearest to <paramref name="value"/> (ties take the
    /// earlier step in <paramref name="steps"/>).</summary>
    public static int Step(int[] steps, int value)
        => Array.IndexOf(steps, steps.OrderBy(s => Math.Abs(s - value)).First());

    /// <summary>Speed multiplier of a <see cref="SpeedSteps">speed level</see> over
    /// the slowest (14 → 30 → 52 px/frame).</summary>
    public static float SpeedFactor(int speed)
        => PixelsPerFrame[Math.Clamp(speed, MinSpeed, MaxSpeed) - 1] / (float)PixelsPerFrame[0];

    /// <summary>Clamps every value back into its slider range and normalizes the
    /// scaling mode name.</summary>
    public MapSettings Clamped() => this with
    {
        PlayerSpeed = Math.Clamp(PlayerSpeed, MinSpeed, MaxSpeed),
        OpponentSpeed = Math.Clamp(OpponentSpeed, MinSpeed, MaxSpeed),
        FxVolume = Math.Clamp(FxVolume, 0, MaxVolume),
        MusicVolume = Math.Clamp(MusicVolume, 0, MaxVolume),
        Acknowledgements = Math.Clamp(Acknowledgements, 0, MaxAcknowledgements),
        AudioRegions = Math.Clamp(AudioRegions, 0, MaxAudioRegions),
        BattleSpeed = Math.Clamp(BattleSpeed, MinBattleSpeed, MaxBattleSpeed),
        ScrollSpeed = Math.Clamp(ScrollSpeed, 0, MaxScrollSpeed),
        Scaling = ScreenScaling.ToString().ToLowerInvariant()
    };

    /// <summary>LowEndPC in one move: plain battles, the fewest audio regions,
    /// none of the costly visual effects (road shine, map highlight alpha,
    /// region blend) and no scroll sweeps — the map jumps.</summary>
    public MapSettings Preset(bool lowEnd) => this with
    {
        AudioRegions = lowEnd ? RegionSteps[0] : RegionSteps[^1],
        BattleAnim = !lowEnd,
        AnimatedIso = !lowEnd,
        LowEndVideoCard = lowEnd,
        SmoothScroll = !lowEnd,
        StackSmoothScroll = !lowEnd,
        IsoHighlight = !lowEnd,
        IsoClouds = !lowEnd,
        HighAlpha = !lowEnd,
    };

    /// <summary>
    /// A missing file or a literal "null" file gives defaults. Parsed values are clamped back into
    /// slider range. Any other exception type propagates to the caller.
    /// </summary>
    public static MapSettings Load(string path)
    {
        try
        {
            return File.Exists(path)
                ? (JsonSerializer.Deserialize<MapSettings>(File.ReadAllText(path))
                   ?? new MapSettings()).Clamped()
                : new MapSettings();
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            // Unparseable or unreadable files fall back to defaults and are left on disk
            // untouched.
            return new MapSettings();
        }
    }

    public void Save(string path)
    {
        // An empty path would otherwise fail later in GetFullPath with a less clear error.
        ArgumentException.ThrowIfNullOrEmpty(path);
        // GetFullPath lets a bare file name resolve to the current directory. GetDirectoryName
        // returns null for a root path, which the next check skips.
        string? dir = Path.GetDirectoryName(Path.GetFullPath(path));
        if (dir is { Length: > 0 }) Directory.CreateDirectory(dir);
        // The file is written to a sibling temp file and then moved over the target, so a failure
        // mid-write leaves the previous settings file whole. A stale .tmp file from an earlier
        // failure is overwritten.
        var tmp = path + ".tmp";
        // The file always holds in-range values and a lower-case scaling name, whatever the
        // in-memory record holds.
        File.WriteAllText(tmp, JsonSerializer.Serialize(Clamped()));
        File.Move(tmp, path, overwrite: true);
    }
}
