/*
 * Holds the shared state of the map view. It keeps tile sprites keyed by map cell, and uses
 * thread-safe collections to pass tile requests, finished images and errors between threads. It
 * also holds fog-reveal and cloud state, scroll and walk tickers, and effect queues. The nested
 * records wrap AI turn events as requests. AiBattle lets a battle's turn log be set once and then
 * wakes the view, and AiHooks ignores turn-observer callbacks unless they come from the AI thread
 * while it is not cancelled.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using D2.Data.Gfx;
using D2.Data.Map;
using D2.Data.Play;
using D2.Rules.Battle;
using Godot;

namespace D2.Godot;

public partial class MapView : Node2D
{
    private readonly AnimTicker _aiWalkTicker = new(AnimClock.StackWalk(true));
    /// <summary>
    /// Starts with no permits and allows at most one, so a Release while a permit is already held
    /// throws SemaphoreFullException instead of stacking wakeups.
    /// </summary>
    private readonly SemaphoreSlim _aiResume = new(0, 1);

    public float AiSpeed { get; set; } = 1f;

    public bool AiAnimate { get; set; } = true;

    private readonly List<Cloud> _clouds = new();
    private readonly Random _cloudRandom = new();

    public string MapName { get; private set; } = "";

    public bool Standalone { get; set; } = true;

    private readonly Dictionary<(int X, int Y), Sprite2D> _shown = new();

    private HashSet<(int X, int Y)> _drawnBefore = new();
    private readonly Dictionary<(int X, int Y), Sprite2D> _stale = new();

    private readonly List<(int X, int Y, int Level)> _fogHints
        = new();

    /// <summary>
    /// Unlike the BlockingCollection and the two ConcurrentQueues below, this HashSet is not
    /// thread-safe.
    /// </summary>
    private readonly HashSet<(int, int)> _requested = new();
    private readonly BlockingCollection<((int, int), int)> _queue = new();
    private readonly ConcurrentQueue<((int, int) Key, RgbaImage Image, int Age)> _done = new();
    private readonly ConcurrentQueue<Exception> _failed = new();
    private readonly List<Thread> _workers = new();

    private readonly Queue<FogReveal> _fogQueue = new();
    private readonly AnimTicker _fogTicker = new(AnimGroup.Slow);
    private readonly List<int> _fogChanged = new();
    private readonly List<string> _fogCells = new();
    private bool _cloudsOn = true;

    public bool PointerEnabled { get; set; } = true;

    public bool ScrollEnabled { get; set; } = true;

    public float WalkSpeed { get; set; } = 1f;

    private bool _stackSmooth = true;

    private readonly AnimTicker _walkTicker = new(AnimClock.StackWalk(stackSmoothScroll: true));
    private double _walkLastKeyMs = -1d;

    private readonly Dictionary<(int, int), GroundType> _landHeld = new();

    private readonly StackRoutes _routes = new();

    private IReadOnlyList<string> _markNames = Array.Empty<string>();
    /// <summary>
    /// Case-insensitive count of the entries equal to name; with the default empty list every name
    /// gives 0.
    /// </summary>
    private int MarkCount(string name) => _markNames.Count(n => n.Equals(name, StringComparison.OrdinalIgnoreCase));

    public bool SmoothScroll { get; set; } = true;

    private readonly AnimTicker _scrollTicker = new(AnimClock.SmoothScroll);
    private readonly List<(int, int)> _scrollShown = new();
    private IReadOnlyList<EventMessage> _heldBy = Array.Empty<EventMessage>();

    public float AckVolume { get; set; } = 0.66f;

    private readonly Random _soundRandom = new();
    private double _idleLeft = double.PositiveInfinity;

    public int RegionCount { get; set; } = 3;

    private readonly List<(Sprite2D, Texture2D[])> _spellParts = new();
    private int _spellFrame = -1;
    private float _spellSpeed = 1f;
    private readonly Random _shakeRandom = new();
    private readonly List<(int x, int y)> _tombsShown = new();
    private readonly Queue<Func<bool>> _effectQueue = new();
    private Texture2D[] _waterFrames = Array.Empty<Texture2D>();
    private bool _animatedIso = true;

    private static readonly Dictionary<string, Texture2D> SpellTextures = new();

    private abstract record AiRequest;

    private sealed record AiPlayerRequest(string PlayerId) : AiRequest;

    private sealed record AiMoveRequest(StackMove Move) : AiRequest;

    private sealed record AiBattleRequest(AiBattle Battle) : AiRequest;

    private sealed record AiOfferRequest(AllianceOffer Offer) : AiRequest;

    private sealed record AiPopupRequest(string PlayerId) : AiRequest;

    private sealed record AiSightRequest(string Kind, string Id, int X, int Y, TurnSight Sight = null) : AiRequest;

    private sealed record AiWalk(StackMove Move, int Step, int Shown);

    public sealed class AiBattle(BattleState state, MapView view)
    {
        private readonly ResolveOnce<IReadOnlyList<TurnRecord>> _log = new();

        public BattleState State { get; } = state;

        internal IReadOnlyList<TurnRecord> Log => _log.Value;

        public Func<IReadOnlyList<TurnRecord>> Resolve { get; set; }

        public void Done(IReadOnlyList<TurnRecord> log)
        {
            // AiRelease runs only when TrySet returns true, so a repeated Done call does not wake
            // the view a second time.
            if (_log.TrySet(log))
                view.AiRelease();
        }

        internal IReadOnlyList<TurnRecord> ResolveOnce() => _log.Run(() => Resolve?.Invoke());

        public void Done(IReadOnlyList<TurnRecord> log, int notesHeard)
        {
            // Returning here once the log is done keeps a late call from overwriting the notes of
            // a battle already settled. The notes are written before Done, so they are in place by
            // the time AiRelease runs.
            if (_log.Done)
                return;
            view._battleNotes = (State, notesHeard);
            Done(log);
        }
    }

    private sealed partial class AiHooks(MapView view) : ITurnObserver
    {
        private const int WholeMap = 999;

        /// <summary>
        /// True only on the view's AI thread and only while _aiCancel is false; callbacks from any
        /// other thread, or after cancelling, raise no request.
        /// </summary>
        private bool OnWorker => Thread.CurrentThread == view._aiThread && !view._aiCancel;

        public void PlayerTurn(string playerId)
        {
            if (OnWorker)
                Ask(new AiPlayerRequest(playerId));
        }

        public void StackMoving(StackMove move)
        {
            if (!OnWorker)
                return;
            // Counted before the filters below, so moves that end up skipped still increase
            // _aiMoves.
            view._aiMoves++;
            GameSession session = view.Session;
            // Moves whose owner is listed among the human players, matched ignoring case, raise no
            // request.
            if (session.State.Info.Humans.Contains(move.Owner, StringComparer.OrdinalIgnoreCase))
                return;
            // All returns true for an empty cell list, so a move with no cells is skipped, the
            // same as a move where Hidden reports every cell as hidden.
            if (move.Cells.All(c => Hidden(session, c)))
                return;
            Ask(new AiMoveRequest(move));
        }
    }
}
