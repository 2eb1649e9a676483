namespace D2.Data.Game;

/// <param name="Id">
/// <para><b>Index 2</b> of the sub-entry in <b>SCENAR.TXT</b> (Scenario_).<br/>
/// Must be unique within a campaign.</para>
/// </param>
/// <param name="File">
/// <para><b>Index 8</b> of the sub-entry in <b>SCENAR.TXT</b> (Scenario_).<br/>
/// The contents of this file define basic game logic: if the relevant script or
/// dialog file is specified in the <b>*.CGP</b>, its source code will be executed
/// There, rules to show direction arrows are specified, for example.</para>
/// <para>The file name can be with or without extension. The file should be in the game root directory
/// or inside the current campaign subdirectory. If <b>*.DLL</b> exists with the same name, then it will
/// be loaded instead of the <b>*.DO</b>.</para>
/// </param>
/// <param name="Name">
/// <para>Mission title, also referenced in the <b>*.CGP</b>: <b>M_Name:MIS01</b>.</para>
/// </param>
/// <param name="Description">
/// <para><b>Index 1</b> of the entry in <b>MOEMAIL.TXT</b> (EMails).</para>
/// </param>
/// <param name="Briefing">
/// <para><b>Index 1</b> of the sub-entry in <b>SCENAR.TXT</b> (Scenario_).</para>
/// </param>
/// <param name="BriefingLong">
/// <para><b>Index 2</b> of the sub-entry in <b>SCENAR.TXT</b> (Scenario_).</para>
/// </param>
/// <param name="MapSize">
/// <para><b>Index 3</b> of the sub-entry in <b>SCENAR.TXT</b> (Scenario_).</para>
/// </param>
/// <param name="Difficulty">
/// <para><b>Index 4</b> of the sub-entry in <b>SCENAR.TXT</b> (Scenario_).</para>
/// </param>
/// <param name="SuggestedLevel">
/// <para><b>Index 14</b> of the sub-entry in <b>SCENAR.TXT</b> (Scenario_).</para>
/// </param>
/// <param name="Designer">
/// <para><b>Index 5</b> of the sub-entry in <b>SCENAR.TXT</b> (Scenario_).</para>
/// </param>
/// <param name="Races">
/// <para><b>Indices 9, 10, 11</b> of the sub-entry in <b>SCENAR.TXT</b> (Scenario_).<br/>
/// Races are defined by their ID in <b>SNGetRac.TXT</b>.<br/>
/// Can be <b>0</b> if not specified.</para>
/// </param>
/// <param name="WinText">
/// <para><b>Index 15</b> of the sub-entry in <b>SCENAR.TXT</b> (Scenario_).</para>
/// </param>
/// <param name="LoseText">
/// <para><b>Index 16</b> of the sub-entry in <b>SCENAR.TXT</b> (Scenario_).</para>
/// </param>
/// <param name="WinVideo">
/// <para><b>Index 17</b> of the sub-entry in <b>SCENAR.TXT</b> (Scenario_).</para>
/// </param>
/// <param name="LoseVideo">
/// <para><b>Index 18</b> of the sub-entry in <b>SCENAR.TXT</b> (Scenario_).</para>
/// </param>
/// <param name="WinSound">
/// <para><b>Index 19</b> of the sub-entry in <b>SCENAR.TXT</b> (Scenario_).</para>
/// </param>
/// <param name="HasEnding">
/// <para><b>Index 20</b> of the sub-entry in <b>SCENAR.TXT</b> (Scenario_).<br/>
/// Should always be <b>1</b>.</para>
/// </param>
/// <remarks>
/// Based on the <a href="https://kaitai.io/#catalog">D2.ksy</a>.
/// </remarks>
public sealed record ScenarioInfo
{
    /// <summary>
    /// Id, File and Name are required, so any object initializer that leaves out one of the three
    /// will not compile.
    /// </summary>
    public required string Id { get; init; }
    public required string File { get; init; }
    public required string Name { get; init; }

    /// <summary>
    /// Optional texts default to an empty string rather than null, so readers can use them without
    /// null checks.
    /// </summary>
    public string Description { get; init; } = "";
    public string Briefing { get; init; } = "";
    public string BriefingLong { get; init; } = "";

    /// <summary>
    /// Numeric fields left unset stay 0.
    /// </summary>
    public int MapSize { get; init; }
    public int Difficulty { get; init; }
    public int SuggestedLevel { get; init; }

    public string Designer { get; init; } = "";

    /// <summary>
    /// Defaults to an empty list. Record equality compares this list by reference, so two scenarios
    /// holding equal race IDs in separate lists are not equal.
    /// </summary>
    public IReadOnlyList<int> Races { get; init; } = [];

    public string WinText { get; init; } = "";
    public string LoseText { get; init; } = "";

    public string WinVideo { get; init; } = "";
    public string LoseVideo { get; init; } = "";
    public string WinSound { get; init; } = "";

    /// <summary>
    /// Defaults to true, so a scenario built without this value still counts as having an ending,
    /// matching the expected value of 1.
    /// </summary>
    public bool HasEnding { get; init; } = true;
}
