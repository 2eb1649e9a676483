/*
 * Runs an AI turn on a background thread while the Godot frame loop shows it step by step on the
 * map. EndTurn either ends the turn at once when the next player is another human, or resets the
 * per-turn counters, installs AiHooks as the session observer and creates the worker thread.
 * StepAi runs each frame with the frame delta. It starts the worker, takes one queued AiRequest at
 * a time into _aiShowing and plays any fog reveal before it. Begin then turns the request into a
 * walk, a sight, an offer, a popup or a battle. AiRelease frees the showing slot and signals
 * _aiResume; once the worker is done and nothing is queued or animating, FinishAi logs the turn's
 * counters and AfterTurn refreshes the map.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using D2.Data;
using D2.Data.Gfx;
using D2.Data.Map;
using D2.Data.Play;
using D2.Data.Sound;
using D2.Rules.Battle;
using D2.Rules.Map;

namespace D2.Godot;

public partial class MapView : Node2D
{
    /// <summary>
    /// Fallback pause for a sight whose animation did not play; StepAi counts it down by delta
    /// times AiSpeed.
    /// </summary>
    private const double SightSeconds = 0.6;
    /// <summary>
    /// Remaining pause of the current sight; zero or less lets StepAi release it once no spell is
    /// playing.
    /// </summary>
    private double _aiPause;
    /// <summary>
    /// Sight kinds compared with AiSightRequest.Kind; OwnerKind is only matched as a prefix
    /// followed by a colon and the new owner.
    /// </summary>
    private const string SpellKind = "заклинание";
    private const string ShakeKind = "тряска";
    private const string DeathKind = "гибель";
    private const string TombDeathKind = "гибель-могила";
    private const string BattleKind = "бой";
    private const string GrowKind = "рост";
    private const string LootKind = "разграбление";
    private const string LandKind = "земля";
    private const string NobleKind = "знатный";
    private const string CreateKind = "создание";
    private const string MountainKind = "горы";
    private const string OwnerKind = "владелец";
    private Thread _mainThread;
    private Thread _aiThread;
    /// <summary>
    /// Fields marked volatile are shared with the worker thread; _aiError is written before _aiDone
    /// is set in RunAi's finally block.
    /// </summary>
    private volatile AiRequest _aiRequest;
    private volatile bool _aiDone;
    private volatile bool _aiCancel;
    private Exception _aiError;
    /// <summary>
    /// Request the main thread is presenting now; null means StepAi may take the next queued one.
    /// </summary>
    private AiRequest _aiShowing;
    private AiWalk _aiWalk;
    /// <summary>
    /// Request held back until the fog reveal started for it has finished.
    /// </summary>
    private AiRequest _aiAfterFog;
    /// <summary>
    /// State snapshot taken when the turn starts and again each time a request is taken.
    /// </summary>
    private GameState _aiShown;
    private DateTime _aiStart;
    private int _aiPlayers, _aiMoves, _aiShownMoves, _aiBattles, _aiHumanBattles;
    private int _aiSights;
    /// <summary>
    /// Counter values at turn start; FinishAi logs only the differences made during this turn.
    /// </summary>
    private (int Falls, int Kept, int Frames) _aiGapsFrom;
    private int _aiBuildsFrom, _aiKeptFrom, _aiJumpsFrom;
    /// <summary>
    /// Battle whose result still has to be reported; _battleEnding stays true until the report's
    /// callback runs.
    /// </summary>
    private (BattleState Battle, int Leader)? _battleNotes;
    private bool _battleEnding;
    /// <summary>
    /// Tick at walk start and count of slide frames shown, logged when the walk ends.
    /// </summary>
    private (ulong Start, int Epoch) _aiWalkAnim;
    private const int CancelJoinSeconds = 30;

    private const string CloudChannel = "clouds";
    private const double CloudTickMs = 66;
    private double _cloudClock;
    private const int ChunkSize = 256;
    private const int TextureLimit = 96;
    private const int EdgeZone = 4;
    private const int CheckTimeoutMs = 60000;
    internal const float CheckAiSpeed = 40f;
    internal const double CheckAiSeconds = 120;

    private volatile GroundChunks _chunks;
    private Camera2D _camera;
    private Node2D _groundLayer;
    private Rect2 _bounds;
    private bool _dragging;
    private double _sinceScroll;
    private int _groundAge;
    private MapObjects _objects;    // объекты и города, один слой
    private double _objectsMs;
    private string _hiddenNow;      // кого сейчас прячем на карте (бой, «осмотр»)
    private bool _leftDown;

    private Tile[,] _groundTiles;
    private GroundArt _groundArt;
    private bool[,] _shownFog;
    private bool _fogHold;
    private FogReveal _fogNow;      // шаг, что в окне сейчас
    private int _fogStep;           // в каком он по счёту
    private double _fogClockMs;     // игровые мс его окна
    private double _fogLastMs;      // игровая точка между кадрами
    private double _fogMinMs;       // нижняя граница соседнего кадра

    // Число клеток в теле хода = число кадров; лог обрывают, хвост итогом
    private int _fogCellCount;
    private const int MaxLoggedFogCells = 400;

    // Площадь, начиная с которой проявление считается всего карты и своих объектов
    // рисуется текущими, без кадров
    private const int WholeMapArea = 999;

    private string _selected;
    private StackPath _preview;
    private (int X, int Y)? _target;
    private string _attackTarget;
    private Walk _walk;
    private (ulong Start, int Epoch) _walkAnim;
    private double _walkClockMs;

    private const string HighlightChannel = "highlight";

    private const int FogLayers = 1024;

    private const double LandTick = 0.066;
    private const int LandEvery = 5;
    private Tile[,] _landBase;
    private bool _landDone;
    private int _landRun;

    private IReadOnlyList<(int, int)> _scrollPath;
    private int _scrollAt;
    private Vector2 _scrollTarget;
    private Action _afterScroll;

    private double _scrollClockMs;
    private double _scrollLastMs;
    private double _scrollMinMs;

    private bool _selectionHeld;

    private const string Archive = "Midgard";

    // Простой информации об отряде: с 20 до 40 с, не на каждом отряде разом
    private const string StepTag = "шаг";
    private const double IdleBase = 20;
    private const double IdleSpread = 20;

    private (string StackId, string City, bool Avert)? _pendingAttack;

    private const double RegionPeriod = 0.25;
    private IReadOnlyList<AudioSource> _regionSources;
    private double _regionClock;

    private const double SpellFrameSeconds = 0.066;
    private Node2D _spellUnder;
    private Node2D _spellOver;
    private int _spellLength;
    private double _spellClock;
    private double _spellSoundLeft;
    private const int ShakeSteps = 9;
    private int _shakeLeft;
    private ulong _shakeStart;
    private double _shakeClock;

    private const string TombChannel = "tomb";
    private const int TombCanvas = 320;
    private Action _spellMiddle;
    private (string Cls, int X, int Y, string Obj, ulong Start)? _anim;

    /// <summary>Гладь позади карты тянется текстурой по камере; без неё край вида в ничто</summary>
    private const string WaterAnim = "WATERBKGND1";
    private const int WaterTile = 128;
    private const double WaterFrameSeconds = 0.066;
    private Sprite2D _water;
    private double _waterClock;
    private int _waterFrame;

    public event Action AiStarted;
    public event Action<string> AiPlayer;
    public event Action<StackMove> AiMoving;
    public event Action<AiBattle> AiBattleRequested;
    public event Action<AllianceOffer> AiOfferRequested;
    /// <summary>
    /// True while an offer request occupies the showing slot.
    /// </summary>
    public bool AiOfferShowing => _aiShowing is AiOfferRequest;
    public event Action AiPopupRequested;
    public Func<bool> AiPopupOpen { get; set; }
    public event Action AiTurnFinished;
    public event Action<BattleState, int, Action> AiBattleEnded;

    /// <summary>
    /// True from EndTurn until FinishAi, including the frames before the thread has started.
    /// </summary>
    public bool AiRunning => _aiThread is not null;
    public bool Walking => _walk is not null;

    /// <summary>
    /// Clears the pending notes before playing them so the same battle is never played twice.
    /// </summary>
    private void FlushBattleNotes()
    {
        if (_battleNotes is not var (state, leader)) return;
        _battleNotes = null;
        PlayBattleNotes(state, leader);
    }

    /// <summary>
    /// Ignored while a human walk or an AI turn is running. The thread is only created here; StepAi
    /// starts it.
    /// </summary>
    public void EndTurn()
    {
        if (Walking || AiRunning) return;
        if (PassesToHuman())
        {
            Session.EndTurn();
            AfterTurn();
            return;
        }
        _aiShown = Session.State;
        _aiDone = false;
        _aiCancel = false;
        _aiError = null;
        _aiRequest = null;
        _aiShowing = null;
        _aiWalk = null;
        _aiAfterFog = null;
        _aiPlayers = _aiMoves = _aiShownMoves = _aiBattles = _aiHumanBattles = _aiSights = 0;
        _aiStart = DateTime.UtcNow;
        _aiGapsFrom = GroundGaps;
        _aiBuildsFrom = _objects.Builds;
        _aiKeptFrom = _objects.PhaseKept;
        _aiJumpsFrom = _objects.PhaseJumpsAvoided;
        Session.Observer = new AiHooks(this);
        // A background thread does not keep the process alive on exit.
        _aiThread = new Thread(RunAi) { IsBackground = true, Name = "ai-turn" };
        AiStarted?.Invoke();
    }
    /// <summary>
    /// Sets _aiDone in finally so StepAi can finish the turn even when EndTurn throws; the
    /// exception is kept for logging and AiFailed.
    /// </summary>
    private void RunAi()
    {
        try { Session.EndTurn(); }
        catch (Exception ex) { _aiError = ex; }
        finally { _aiDone = true; }
    }
    /// <summary>
    /// Order each frame: start the worker, wait for a battle report, deliver notes, take a request,
    /// run deferred fog, advance the walk, count down a sight, release finished offers or popups,
    /// then finish.
    /// </summary>
    private void StepAi(double delta)
    {
        if (_aiThread is null) return;
        // Starting on a later StepAi call means the worker begins only after EndTurn and its
        // AiStarted handlers have returned.
        if (_aiThread.ThreadState.HasFlag(ThreadState.Unstarted)) _aiThread.Start();
        if (_battleEnding) return;
        // Notes are reported only when nothing is showing and either another request waits or the
        // worker is done; until the callback clears _battleEnding, the early return above freezes
        // the queue.
        if (_battleNotes is { } note && AiBattleEnded is { } report && _aiShowing is null && (_aiRequest is not null || _aiDone))
        {
            _battleNotes = null;
            _battleEnding = true;
            report(note.Battle, note.Leader, () => _battleEnding = false);
            return;
        }
        // Clearing _aiRequest before showing frees the slot for the worker's next request. When
        // PlayFogChanges starts a reveal, the request waits in _aiAfterFog.
        if (_aiShowing is null && _aiRequest is { } queued)
        {
            _aiRequest = null;
            _aiShowing = queued;
            _aiShown = Session.State;
            Guarded(queued, () =>
            {
                if (PlayFogChanges(true)) _aiAfterFog = queued;
                else Begin(queued);
            });
        }
        if (_aiAfterFog is { } deferred)
        {
            // Returning here also skips the walk and sight steps for this frame until the fog
            // settles.
            if (FogChanging) return;
            _aiAfterFog = null;
            BeginGuarded(deferred);
        }
        if (_aiWalk is not null && !Scrolling) StepAiWalk(delta);
        // Example: SightSeconds 0.6 with AiSpeed 2 ends after 0.3 s of real time, counted only
        // once no spell is playing.
        if (_aiShowing is AiSightRequest && !SpellPlaying && (_aiPause -= delta * AiSpeed) <= 0) AiRelease();
        // Released once the offer has left State.Offers and no popup is open; a null AiPopupOpen
        // counts as closed.
        if (_aiShowing is AiOfferRequest offer && !Session.State.Offers.Contains(offer.Offer)
            && AiPopupOpen?.Invoke() != true) AiRelease();
        if (_aiShowing is AiPopupRequest && AiPopupOpen?.Invoke() != true) AiRelease();
        // FinalFog returning true means one more reveal has started, so finishing waits for it.
        if (_aiDone && _aiShowing is null && _aiRequest is null && !FogChanging && !FinalFog()) FinishAi();
    }
    private void BeginGuarded(AiRequest request) => Guarded(request, () => Begin(request));

    /// <summary>
    /// On failure the walk is dropped. If the request is still current, a battle is resolved or
    /// given Done(null) before release, so its outcome is not left pending.
    /// </summary>
    private void Guarded(AiRequest request, Action show)
    {
        // Исключение в обработчике оставляет кадр недорисованным, а фоновый ход так
        // и ждёт: ход повисает, и видно только чёрный экран
        try { show(); }
        catch (Exception ex)
        {
            Failures.Report(this, "MapView.Begin " + request.GetType().Name, ex);
            _aiWalk = null;
            // Another request has already taken the slot, so releasing here would free the wrong
            // one.
            if (!ReferenceEquals(_aiShowing, request)) return;
            if (request is AiBattleRequest { Battle: var battle })
            {
                if (battle.Resolve is not null) ResolveQuietly(battle);
                else battle.Done(null);
                if (ReferenceEquals(_aiShowing, request)) AiRelease();
            }
            else AiRelease();
        }
    }

    /// <summary>
    /// Player requests and moves that jump release at once. Offers, popups and battles keep the
    /// slot until their own release condition.
    /// </summary>
    private void Begin(AiRequest request)
    {
        FlushBattleNotes();
        switch (request)
        {
            case AiPlayerRequest p:
                _aiPlayers++;
                Reload();
                AiPlayer?.Invoke(p.PlayerId);
                AiRelease();
                break;
            case AiMoveRequest m:
                _aiShownMoves++;
                var cells = m.Move.Cells;
                // The visible count only feeds the log line.
                var seen = cells.Count(c => !Scene.Hidden(c.X, c.Y));
                GD.Print($"aimove {m.Move.StackId} игрок={m.Move.Owner} клеток={cells.Count - 1} видно={seen} " +
                    $"из=({cells[0].X},{cells[0].Y}) в=({cells[^1].X},{cells[^1].Y}) прыжок={(AiAnimate ? 0 : 1)}");
                // A move jumps when animation is off or it has under two cells; the camera centres
                // on its last visible cell, if there is one.
                if (!AiAnimate || cells.Count < 2)
                {
                    _objects.ShowMoving([], GameData.Content.Gfx, GameData.GfxRoot);
                    Reload();
                    if (cells.Where(c => !Scene.Hidden(c.X, c.Y)).Select(c => ((int X, int Y)?)c).LastOrDefault() is { } landing) CenterOn(landing);
                    AiMoving?.Invoke(m.Move);
                    AiRelease();
                    break;
                }
                // Scrolls to the first visible cell before walking; a fully hidden move walks
                // without a scroll.
                if (FirstSeenCell(m.Move, 0) is { } start) ScrollThen(start, true, () => BeginAiWalk(m.Move));
                else BeginAiWalk(m.Move);
                break;
            case AiSightRequest s:
                _aiSights++;
                _objects.ShowMoving([], GameData.Content.Gfx, GameData.GfxRoot);
                _aiPause = 0;
                var (at, move) = SightScroll(s);
                ScrollThen(at, move, () => ShowSight(s));
                break;
            case AiOfferRequest o:
                Reload();
                GD.Print($"aioffer {o.Offer.From} → {o.Offer.To} {(o.Offer.Trade is not null ? "сделка" : o.Offer.Exchange ? "обмен" : "союз")}");
                AiOfferRequested?.Invoke(o.Offer);
                break;
            case AiPopupRequest popup:
                _objects.ShowMoving([], GameData.Content.Gfx, GameData.GfxRoot);
                Reload();
                GD.Print($"aipopup для={popup.PlayerId} сообщений={Session.State.Messages.Count(m => m.PlayerId.Equals(popup.PlayerId, StringComparison.OrdinalIgnoreCase))}");
                AiPopupRequested?.Invoke();
                break;
            case AiBattleRequest br:
                _aiHumanBattles++;
                _objects.ShowMoving([], GameData.Content.Gfx, GameData.GfxRoot);
                Reload();
                AiBattleRequested?.Invoke(br.Battle);
                break;
        }
    }
    /// <summary>
    /// A walk starts at Step 0 with Shown -1 meaning no slide frame yet, so the StepAiWalk(0) call
    /// bypasses the ticker and shows the first frame at once.
    /// </summary>
    private void BeginAiWalk(StackMove move)
    {
        Reload(move.StackId);
        AiMoving?.Invoke(move);
        _aiWalk = new AiWalk(move, 0, -1);
        _aiWalkAnim = (Time.GetTicksMsec(), 0);
        _aiWalkTicker.Reset();
        ShowAiStep(_aiWalk);
        StepAiWalk(0);
    }

    /// <summary>Клетка, от которой камера поворачивает: первая видная, начиная с шага <paramref name="step"/></summary>
    private (int X, int Y)? FirstSeenCell(StackMove move, int step)
    {
        for (var i = step; i + 1 < move.Cells.Count; i++)
        {
            var (x, y) = move.Cells[i];
            if (!Scene.Hidden(x, y)) return (x, y);
            var (nx, ny) = move.Cells[i + 1];
            if (!Scene.Hidden(nx, ny)) return (nx, ny);
        }
        return null;
    }
    /// <summary>
    /// Spells and shakes scroll to the sight point with false passed on to ScrollThen. A battle
    /// centres on the stack's current cell when the stack still exists; every other kind uses the
    /// sight cell.
    /// </summary>
    private ((int, int), bool) SightScroll(AiSightRequest s) => s.Kind switch
    {
        SpellKind or ShakeKind => ((s.X, s.Y), false),
        BattleKind when Session.Map.Stacks.TryGetValue(s.Id, out var stack) => ((stack.X, stack.Y), true),
        _ => ((s.X, s.Y), true),
    };
    /// <summary>
    /// Each branch sets the pause to 0 when its animation played and to SightSeconds otherwise.
    /// Mountains are handled before Reload, and -1 marks a kind the first switch does not handle.
    /// </summary>
    private void ShowSight(AiSightRequest s)
    {
        if (s.Kind == MountainKind)
        {
            _aiPause = PlayMountains(s.Id, s.X, s.Y, AiSpeed) ? 0 : SightSeconds;
            GD.Print($"aisight {s.Kind} {s.Id} в=({s.X},{s.Y})");
            return;
        }
        Reload();
        if (s.Kind == BattleKind)
        {
            _aiPause = PlayBattleStart(s.X, s.Y, AiSpeed, s.Id) ? 0 : SightSeconds;
            GD.Print($"aisight {s.Kind} {s.Id} в=({s.X},{s.Y})");
            return;
        }
        _aiPause = s.Kind switch
        {
            GrowKind or LootKind => SoundPause(s.Kind == GrowKind ? "CITYGROW" : "LOOTRUIN"),
            LandKind => PlayLandSpread(s.Sight, AiSpeed),
            NobleKind => PlayNoble(s.Id, s.X, s.Y, AiSpeed) ? 0 : SightSeconds,
            _ => -1,
        };
        if (_aiPause < 0)
        {
            _aiPause = s.Kind switch
            {
                DeathKind or TombDeathKind => PlayDeath(s.Id, s.X, s.Y, AiSpeed, s.Kind == TombDeathKind) ? 0 : SightSeconds,
                CreateKind => PlayCreate(s.Id, s.X, s.Y, AiSpeed) ? 0 : SightSeconds,
                _ when s.Kind.StartsWith(OwnerKind + ':', StringComparison.Ordinal) => PlayOwnerChange(s.Id, s.Kind[(OwnerKind.Length + 1)..], s.X, s.Y, AiSpeed) ? 0 : SightSeconds,
                SpellKind or ShakeKind => ShowSpell(s.Id, s.X, s.Y, s.Kind == ShakeKind, AiSpeed) ? 0 : SightSeconds,
                _ => SightSeconds,
            };
        }
        // After a spell or shake, fog over the spell's range is held.
        if (s.Kind is SpellKind or ShakeKind)
            if (s.Sight is { } fog && SpellFog(fog.Id, fog.X, fog.Y) is { } range)
                HoldFog(range.X, range.Y, range.Radius);
        GD.Print($"aisight {s.Kind} {s.Id} в=({s.X},{s.Y})");
    }
    private double SoundPause(string name)
    {
        GameAudio.Of(this).PlayFx(Archive, name, 1f);
        return SightSeconds;
    }
    /// <summary>
    /// Hides the moving sprite when both cells are hidden or the stack has no look. The sound gets
    /// the first-step flag, and for attacks a flag that is true only on the last step.
    /// </summary>
    private void ShowAiStep(AiWalk walk)
    {
        var from = walk.Move.Cells[walk.Step];
        var to = walk.Move.Cells[walk.Step + 1];
        var seen = !Scene.Hidden(from.X, from.Y) || !Scene.Hidden(to.X, to.Y);
        var look = Looks.Stacks.FirstOrDefault(s => s.Id.Equals(walk.Move.StackId, StringComparison.OrdinalIgnoreCase));
        _objects.MoveOffset(Vector2.Zero);
        if (!seen || look is null) { _objects.ShowMoving([], GameData.Content.Gfx, GameData.GfxRoot); return; }
        StepSound(walk.Move.StackId, to.X, to.Y, walk.Step == 0, walk.Move.Attack ? walk.Step + 2 == walk.Move.Cells.Count : null);
        var facing = PathFinder.Facing(new PathPoint(from.X, from.Y, 0, 0), new PathPoint(to.X, to.Y, 0, 0));
        _objects.ShowMoving(Scene.StackSprites(look with { X = from.X, Y = from.Y }, facing, true), GameData.Content.Gfx, GameData.GfxRoot);
    }
    /// <summary>
    /// Unseen steps skip to the end of their slide at once. The last step sets the full cell
    /// offset, centres the camera, logs and releases. Other steps advance, and may scroll first;
    /// StepAi does not call this while scrolling.
    /// </summary>
    private void StepAiWalk(double delta)
    {
        var walk = _aiWalk;
        var from = walk.Move.Cells[walk.Step];
        var to = walk.Move.Cells[walk.Step + 1];
        var seen = !Scene.Hidden(from.X, from.Y) || !Scene.Hidden(to.X, to.Y);
        var slide = StepFrames(from, to, AiSpeed);
        // Example: a seen step with Shown -1 gives next 0, shows slide[0] and resets the ticker;
        // an unseen step gives slide.Count and falls through to the step's end.
        var next = seen ? walk.Shown + 1 : slide.Count;
        // Невидимый шаг без скользка прыгает разом, не дожидаясь кадра
        if (seen && walk.Shown >= 0 && !_aiWalkTicker.Advance(delta * 1000)) return;
        if (next < slide.Count)
        {
            _aiWalkAnim.Epoch++;
            _aiWalk = walk with { Shown = next };
            if (next == 0) _aiWalkTicker.Reset();
            var pos = new Vector2(slide[next].X, slide[next].Y);
            _objects.MoveOffset(pos);
            FollowStack(from, pos);
            return;
        }
        if (walk.Step + 2 >= walk.Move.Cells.Count)
        {
            var (fromX, fromY) = GroundGeometry.CellOrigin(from.X, from.Y);
            var (toX, toY) = GroundGeometry.CellOrigin(to.X, to.Y);
            _objects.MoveOffset(seen ? new Vector2(toX - fromX, toY - fromY) : Vector2.Zero);
            if (seen) CenterOn(to);
            PortProbe.Av?.MapAnim("end", "CMidAnim2Unit", to.X, to.Y, walk.Move.StackId,
                        (long)(Time.GetTicksMsec() - _aiWalkAnim.Start), _aiWalkAnim.Epoch, null,
                        _aiWalkTicker.Group == AnimGroup.Slow ? 1 : 0);
            _aiWalk = null;
            StepsDone();
            AiRelease();
            return;
        }
        // Shown -1 lets the recursive StepAiWalk(0) below show the new step's first frame in this
        // same call.
        var nextStep = new AiWalk(walk.Move, walk.Step + 1, -1);
        _aiWalk = nextStep;
        // After a hidden step, when the first visible cell is where the next step starts, the
        // camera scrolls there first and the callback restores _aiShowing to this request.
        if (!seen && FirstSeenCell(walk.Move, nextStep.Step) is (var sx, var sy) landed &&
            StepStart(nextStep) is var (atX, atY) && sx == atX && sy == atY &&
            _aiShowing is { } moving && StartScroll(landed, true, () => _aiShowing = moving))
            return;
        ShowAiStep(nextStep);
        StepAiWalk(0);
    }
    /// <summary>
    /// Returns the step's start cell if visible, else its end cell if visible, else null.
    /// </summary>
    private (int X, int Y)? StepStart(AiWalk walk)
    {
        var from = walk.Move.Cells[walk.Step];
        var to = walk.Move.Cells[walk.Step + 1];
        return Scene.Hidden(from.X, from.Y)
            ? Scene.Hidden(to.X, to.Y) ? null : (to.X, to.Y)
            : (from.X, from.Y);
    }
    /// <summary>
    /// A failed reveal resets animations and returns false, so finishing the turn is not blocked
    /// forever.
    /// </summary>
    private bool FinalFog()
    {
        try { return PlayFogChanges(true); }
        catch (Exception ex)
        {
            Failures.Report(this, "MapView.PlayFogChanges", ex);
            ResetAnimations();
            return false;
        }
    }
    /// <summary>
    /// Releasing only at count zero keeps repeated calls for one request from raising the count
    /// above one.
    /// </summary>
    private void AiRelease()
    {
        _aiShowing = null;
        if (_aiResume.CurrentCount == 0) _aiResume.Release();
    }
    /// <summary>
    /// Nulling the thread makes AiRunning false before AfterTurn notifies listeners.
    /// </summary>
    private void FinishAi()
    {
        FlushBattleNotes();
        _aiThread = null;
        _aiShown = null;
        // От сцен хода не остаётся ни отряда в прыжке, ни развёртки боя
        _objects.ShowMoving([], GameData.Content.Gfx, GameData.GfxRoot);
        _objects.MoveOffset(Vector2.Zero);
        if (_aiError is { } error) GD.PrintErr($"MapView: ход ИИ прерван: {error.GetType().Name}: {error.Message}\n{error.StackTrace}");
        GD.Print($"aiturn игроков={_aiPlayers} ходов={_aiMoves} показано={_aiShownMoves} под_туманом={_aiMoves - _aiShownMoves} " +
            $"боёв={_aiBattles} с_человеком={_aiHumanBattles} день={Map.Turn} ошибка={(_aiError is not null ? 1 : 0)} " +
            $"без_хода={_aiSights} " +
            $"провалов_земли={GroundGaps.Missing - _aiGapsFrom.Falls} удержано={GroundGaps.StillMissing - _aiGapsFrom.Kept} кадров={GroundGaps.All - _aiGapsFrom.Frames} " +
            $"пересборок={_objects.Builds - _aiBuildsFrom} кадр_сохранён={_objects.PhaseKept - _aiKeptFrom} " +
            $"скачков_кадра_снято={_objects.PhaseJumpsAvoided - _aiJumpsFrom} " +
            $"ms={(DateTime.UtcNow - _aiStart).TotalMilliseconds:F0}");
        AfterTurn();
    }

    /// <summary>
    /// Shared by both EndTurn paths, so a human-to-human handover refreshes the map the same way as
    /// an AI turn.
    /// </summary>
    private void AfterTurn()
    {
        RefreshGround();
        Reload();
        RouteAtTurnStart();
        Marks();
        Changed?.Invoke();
        AiTurnFinished?.Invoke();
    }

    /// <summary>
    /// True only with a book set, the game not over and the active human found among Humans but not
    /// last. With humans [a, b], active a gives index 0 and 0+1 &lt; 2, true; active b gives false,
    /// so the AI runs.
    /// </summary>
    private bool PassesToHuman()
    {
        var humans = Session.State.Info.Humans;
        var active = -1;
        for (var i = 0; i < humans.Count; i++)
            if (humans[i].Equals(Session.ActiveHuman, StringComparison.OrdinalIgnoreCase)) active = i;
        return Session.Book is not null && !Session.Over && active >= 0 && active + 1 < humans.Count;
    }
    /// <summary>
    /// Stays true after FinishAi until the next AI turn clears _aiError.
    /// </summary>
    public bool AiFailed => _aiError is not null;
}
