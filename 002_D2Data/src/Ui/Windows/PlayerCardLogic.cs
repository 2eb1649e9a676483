/*
 * Shows a card for one map player, with a large portrait and a text describing how the viewer
 * relates to that player. Open looks up the player, stores the face and text for Summary, and
 * writes both to the screen. Any left or right mouse release queues a close request, which the
 * host takes through TakeRequest.
 */
using D2.Data.Menu;
using D2.Rules.Map;

namespace D2.Data.Ui.Windows;

public sealed class PlayerCardLogic : IWindowLogic, IScreenLogic
{
    public const string Screen = "DLG_R_C_PLAYER";
    private readonly WindowContext _context;
    private readonly string _playerId;
    private readonly UiRequests _requests = new();
    /// <summary>
    /// These placeholders keep Summary readable before Open runs, or when the player id is not in
    /// the map.
    /// </summary>
    private string _face = "-";
    private string _text = "";

    public PlayerCardLogic(WindowContext context, string playerId)
    {
        _context = context;
        _playerId = playerId;
    }

    public UiRequest? TakeRequest() => _requests.Take();

    /// <summary>
    /// Flattens the text into one token: spaces become underscores, and both literal backslash-n
    /// pairs and real newlines become slashes, so "a b\nc" gives "a_b/c".
    /// </summary>
    public string Summary =>
        $"игрок={_playerId} лицо={_face} текст={_text.Replace(' ', '_').Replace("\\n", "/", StringComparison.Ordinal).Replace('\n', '/')}";

    public void Open(UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        if (!_context.Map.Players.TryGetValue(_playerId, out var player)) return;
        _face = LordFaces.Large(RaceType(player), player.Face);
        _text = Text(player);
        ui.SetImage("IMG_FACE", _face, UiImageAlign.Fit);
        ui.SetText("TXT_PLAYER", _text);
    }

    public string Text(MapPlayer player)
    {
        ArgumentNullException.ThrowIfNull(player);
        string relation;
        // The viewer's own card gets its own text, and ids are compared case-insensitively.
        if (player.Id.Equals(_context.Viewer, StringComparison.OrdinalIgnoreCase))
            relation = _context.Text("X005TA0350");
        else
        {
            var book = _context.Session.RequireBook();
            // A viewer with no player entry, or a race missing from the economy table, passes race
            // type -1 to the diplomacy lookups.
            int self = _context.Map.Players.TryGetValue(_context.Viewer, out var me) ? RaceType(me) : -1;
            int race = RaceType(player);
            int type = D2.Rules.Map.Diplomacy.Current(_context.Map.Relations, self, race);
            // War is checked first. A peaceful relation appends a second text chosen by alliance,
            // and a relation that is neither adds nothing.
            string war = D2.Rules.Map.Diplomacy.IsAtWar(book.Diplomacy, type)
                ? _context.Text("X005TA0352")
                : D2.Rules.Map.Diplomacy.IsPeaceful(book.Diplomacy, type)
                    ? _context.Text("X005TA0353") +
                      _context.Text(D2.Rules.Map.Diplomacy.AreAllies(_context.Map.Relations, self, race)
                          ? "X005TA0355"
                          : "X005TA0354")
                    : "";
            relation = _context.Text("X005TA0351") + "\n\n" + war;
        }

        // The PLAYER and TYPE placeholders in the chosen relation text are filled with the name
        // and the lord category text.
        return UiTemplate.Fill(relation, ("PLAYER", player.Name), ("TYPE", _context.Text(LordType(player))));
    }

    /// <summary>
    /// Any category other than Warrior or Mage gets the third text.
    /// </summary>
    private string LordType(MapPlayer player) =>
        (LordCategory)_context.Session.RequireBook().LordCategory(player.LordId) switch
        {
            LordCategory.Warrior => "X005TA0066",
            LordCategory.Mage => "X005TA0065",
            _ => "X005TA0067"
        };

    /// <summary>
    /// Returns -1 when the player's race id has no entry in the economy races.
    /// </summary>
    private int RaceType(MapPlayer player) =>
        _context.Session.RequireBook().Economy.Races.TryGetValue(player.RaceId, out var race) ? race.RaceType : -1;

    public void Handle(UiEvent e, UiScreenState ui)
    {
    }

    public void RightRelease(int x, int y, UiScreenState ui) => Close();

    public void Release(int x, int y, UiScreenState ui) => Close();

    private void Close()
    {
        // Keeps at most one close request pending, even when both release handlers fire before the
        // host takes it.
        if (_requests.Count == 0) _requests.Add(new UiClose());
    }
}
