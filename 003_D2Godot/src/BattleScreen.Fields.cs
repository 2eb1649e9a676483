/*
 * Partial BattleScreen class that holds the screen's shared state and settings, plus helpers for
 * labels, test units and scripted play. SourceName and ReachName turn numeric ids into display
 * text through Text and Table lookups. PlayUntil advances the session with AI steps and player
 * defends until a chosen unit is current, then refreshes and waits for playback to end. Center and
 * Centre map a unit to the midpoint of its slot rectangle.
 */
using D2.Rules.Battle;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using D2.Data.Battle;
using D2.Data.Gfx;
using D2.Data.Map;
using D2.Data.Ui;
using D2.Rules.Units;
namespace D2.Godot;
public partial class BattleScreen : Node
{
    private static readonly IReadOnlySet<BattleCommand> EmptyCommands = new HashSet<BattleCommand>();
    private string _place = "NEUTRAL";
    private static readonly BattleFace[] CheckedFaces =
    [
        BattleFace.Hit, BattleFace.Missed, BattleFace.Shielded,
        BattleFace.Healed, BattleFace.Boosted, BattleFace.Paralyzed,
        BattleFace.Petrified, BattleFace.DrainHealed, BattleFace.Poisoned,
        BattleFace.Transformed, BattleFace.Summoned
    ];
    /// <summary>
    /// Started once when the type is initialized and shared by every instance, so times read from
    /// it are not per screen.
    /// </summary>
    private static readonly Stopwatch Clock = Stopwatch.StartNew();
    public BattleScreen()
    {
    }
    public bool Standalone { get; set; } = true;
    public bool PlayerIsAttacker { get; set; } = true;
    public bool OwnsAttackerStack { get; set; } = true;
    public int Speed { get; set; } = new MapSettings().BattleSpeed;
    public bool BattleAnim { get; set; } = true;
    public Func<string, string, string?> OwnName { get; set; } = (_, _) => null;
    public List<(int Index, int Action, double At)> TickOrder { get; } = [];
    private Vector2 _host = new(800f, 600f);
    private IReadOnlyDictionary<string, string> _strings = new Dictionary<string, string>();
    private readonly Dictionary<string, Dictionary<int, string>> _tables = new(StringComparer.OrdinalIgnoreCase);
    private string _dragItem = "";
    private readonly Dictionary<string, int> _xpBefore = new(StringComparer.OrdinalIgnoreCase);
    public List<string> TouchLog { get; } = [];
    private Vector2 _pointer = new(-1, -1);
    public List<string> SummonShows { get; } = [];
    private readonly List<(double Due, long Order, int Run, Action Act)> _later = new();
    private readonly Random _soundRandom = new();
    private readonly List<int> _dotsBeforeAction = new();
    private readonly Dictionary<int, double> _actionEnds = new();
    private readonly HashSet<string> _seenSummoned = new(StringComparer.OrdinalIgnoreCase);

    public sealed record EndSnapshot(IReadOnlyDictionary<string, BattleUnit> Units, IReadOnlyDictionary<string, string> Undo, int NotesFrom);

    /// <summary>
    /// Ids 6 and 7 have fixed text keys. Any other id outside 0..5 is read from the LattS.dbf
    /// table. Ids 0..5 build a key, e.g. id 2 gives 145 + 2 = 147, formatted "X005TA0147".
    /// </summary>
    private string SourceName(int id)
    {
        if (id is 6 or 7)
            return Text(id == 6 ? "X005TA0152" : "X005TA0151");
        if (id < 0 || id > 5)
            return Table("LattS.dbf", id);
        return Text($"X005TA{145 + id:0000}");
    }

    private string ReachName(int id)
    {
        // Id 3 picks one text key, and every other id falls back to the other.
        return id == 3 ? Text("X005TA0201") : Text("X005TA0200");
    }

    /// <summary>
    /// Builds a unit without loading game data. Its UnitType takes its max hit points from hpMax
    /// and its attack id from attack, so the two stay consistent.
    /// </summary>
    internal static BattleUnit TestUnit(string id, bool attacker, int slot, int hp, int hpMax, AttackType attack)
    {
        return new BattleUnit
        {
            Id = id,
            Attacker = attacker,
            Slot = slot,
            Hp = hp,
            HpMax = hpMax,
            Attack = attack,
            Type = new UnitType("g000uu0019", 1, hpMax, 0, attack.Id, "g000000000", false, true, 10, 100, null, null, "")
        };
    }

    private double? AfterDeath(string id)
    {
        // Offsets the time DeathAfter gives for this unit by 0.066, so whatever is scheduled with
        // it lands just after the death.
        return DeathAfter(id) + 0.066;
    }

    private async Task WaitPlayback()
    {
        // Always yields at least three frames, then yields one frame at a time while _playing is
        // true.
        for (int i = 0; i < 3; i++)
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        while (_playing)
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
    }

    private async Task<bool> PlayUntil(Func<BattleUnit, bool> pick)
    {
        // The 400-turn cap keeps a battle that never reaches a matching unit from looping forever.
        // In that case, or when the battle finishes first, the method returns false.
        for (int turns = 0; turns < 400 && !_session!.Finished; turns++)
        {
            // AI turns run until the session waits for player input or ends.
            while (!_session.Finished && !_session.WaitsPlayer)
                _session.AiStep();
            BattleUnit? current = _session.Current;
            if (current != null && pick(current))
            {
                Refresh();
                await WaitPlayback();
                return true;
            }
            // A non-matching player unit defends, which moves the turn order on.
            if (!_session.Finished)
                _session.Defend();
        }
        return false;
    }

    private BattleUnit? AttackerOfType(string type)
    {
        // Case-insensitive match on the type id. Returns null when no attacker has that type.
        return _session!.State.Units.FirstOrDefault(u => u.Attacker && u.Type.Id.Equals(type, StringComparison.OrdinalIgnoreCase));
    }

    internal static Vector2 Center(UiRect r)
    {
        // For example, X=10 and Width=40 give a centre x of 10 + 20 = 30.
        return new Vector2(r.X + r.Width / 2f, r.Y + r.Height / 2f);
    }

    /// <summary>
    /// Small units use the normal slot rectangle, and all others use the big slot.
    /// </summary>
    private Vector2 Centre(BattleUnit u) =>
        Center(u.Type.SizeSmall ? _scene.Slot(u.Attacker, u.Slot) : _scene.BigSlot(u.Attacker, u.Slot));
}
