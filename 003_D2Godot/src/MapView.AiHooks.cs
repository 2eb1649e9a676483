/*
 * Connects the AI turn runner to the map view, and the thread an event arrives on decides what
 * happens. On the view's main thread, turn events play their sound at once. They also queue map
 * effects such as spell, death or land-spread animations, but only when the viewer can see them.
 * On the worker thread that runs the AI, each event the viewer should watch is stored as a request
 * in the view's pending-request field. The worker then blocks until the view signals resume or
 * sets cancel. All visibility checks share one rule: a cell is hidden only when it lies off the
 * map or the viewer's fog marks it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using D2.Data.Gfx;
using D2.Data.Play;
using D2.Data.Sound;
using D2.Data.Ui.Windows;
using D2.Rules.Battle;
using D2.Rules.Magic;
using D2.Rules.Map;
using Godot;
using Xy = (int X, int Y);

namespace D2.Godot;

public partial class MapView : Node2D
{
    /// <summary>
    /// Наблюдатель хода ИИ: на главном потоке сразу звучит и ставит эффекты в очередь,
    /// на рабочем — просит вид показать событие и ждёт, пока тот его доиграет.
    /// </summary>
    private sealed partial class AiHooks : ITurnObserver
    {
        /// <summary>
        /// Only the worker waits here, and only for offers addressed to the viewer; the names are
        /// compared case-insensitively.
        /// </summary>
        public void Offered(AllianceOffer offer)
        {
            if (!OnWorker || view.AiOfferRequested == null
                || !offer.To.Equals(view.Viewer, StringComparison.OrdinalIgnoreCase)) return;
            Ask(new AiOfferRequest(offer));
        }

        public IReadOnlyList<TurnRecord> Battle(BattleState state)
        {
            if (!OnWorker) return null;
            // The counter grows for every battle seen on the worker, including battles the view is
            // never asked to show.
            view._aiBattles++;
            // Null hands the battle back to the caller; the view is asked only when the defending
            // side belongs to a human player.
            if (view.AiBattleRequested == null || !HumanDefends(view.Session, state)) return null;
            var battle = new AiBattle(state, view);
            Ask(new AiBattleRequest(battle));
            var log = battle.Log;
            // An empty log after the wait means the view did not finish the battle. Null is
            // returned unless the wait ended by cancel; after a cancel, the battle is resolved
            // once here so the turn still gets a result.
            if (log == null)
            {
                if (!view._aiCancel) return null;
                log = battle.ResolveOnce();
            }
            return log;
        }

        public void Happened(TurnSight sight)
        {
            // The main-thread path never blocks; effects go into the view's queue and play in the
            // order they were queued.
            if (System.Threading.Thread.CurrentThread == view._mainThread)
            {
                // These three kinds take no sound from the sight table; looting uses the view's
                // own loot sound below.
                if (sight.Kind is not (TurnSightKind.LandSpread or TurnSightKind.Looted or TurnSightKind.NobleAction))
                {
                    var sound = WindowSounds.OfSight(sight, view.Session.Book);
                    if (sound != null) GameAudio.Of(view).PlayFx(Archive, sound, 1f, "");
                }
                if (sight.Kind == TurnSightKind.Looted) view.LootSound();
                if (sight.Kind == TurnSightKind.LandSpread && Seen(view.Session, sight))
                    view.QueueEffect(() => view.ScrolledPlay((sight.X, sight.Y), true,
                        () => view.PlayLandSpread(sight, 1f) > 0d));
                Xy cell = (sight.X, sight.Y);
                // Spell effects play at the point SpellPoint picks, which may differ from the cast
                // cell, and pass false where the other effects pass true.
                if (sight.Kind == TurnSightKind.Spell && SpellPoint(sight) is { } at)
                    view.QueueEffect(() => view.ScrolledPlay((at.X, at.Y), false,
                        () => view.ShowSpell(sight.Id, at.X, at.Y, at.Felt, 1f)));
                // HoldFog runs immediately, while the fog replay waits in the queue behind any
                // earlier effects.
                if (sight.Kind == TurnSightKind.Spell && view.SpellFog(sight.Id, sight.X, sight.Y) is { } fog)
                {
                    view.HoldFog(fog.X, fog.Y, fog.Radius);
                    view.QueueEffect(() => view.PlayFogChanges(false));
                }
                if (sight.Kind == TurnSightKind.Death && Seen(view.Session, sight))
                    view.QueueEffect(() => view.ScrolledPlay(cell, true,
                        () => view.PlayDeath(sight.Id, sight.X, sight.Y, 1f, sight.Tomb)));
                if (sight.Kind == TurnSightKind.Created && Seen(view.Session, sight))
                    view.QueueEffect(() => view.ScrolledPlay(cell, true,
                        () => view.PlayCreate(sight.Id, sight.X, sight.Y, 1f)));
                if (sight.Kind == TurnSightKind.OwnerChanged && Seen(view.Session, sight))
                    view.QueueEffect(() => view.ScrolledPlay(cell, true,
                        () => view.PlayOwnerChange(sight.Id, sight.PlayerId, sight.X, sight.Y, 1f)));
                if (sight.Kind == TurnSightKind.MountainsRemoved && Seen(view.Session, sight))
                    view.QueueEffect(() => view.ScrolledPlay(cell, true,
                        () => view.PlayMountains(sight.Id, sight.X, sight.Y, 1f)));
                return;
            }

            // Popups and messages block the worker only when they belong to the viewer; those of
            // other players are dropped.
            if (sight.Kind == TurnSightKind.EventPopup || NoticeWatch.IsMessage(sight.Kind))
            {
                if (OnWorker && view.AiPopupRequested != null
                    && sight.PlayerId.Equals(view.Viewer, StringComparison.OrdinalIgnoreCase))
                    Ask(new AiPopupRequest(sight.PlayerId));
                return;
            }
            if (sight.Kind == TurnSightKind.BattleStarted)
            {
                // A battle start is shown when any cell reached from the attacker by a SeenFrom
                // offset is unfogged, so the attacker's own cell need not be visible.
                if (OnWorker && view.AiAnimate
                    && view.Session.Map.Stacks.TryGetValue(sight.Id, out var attacker)
                    && SpellMapAnim.SeenFrom.Any(d => !Hidden(view.Session, (attacker.X + d.Dx, attacker.Y + d.Dy))))
                    Ask(new AiSightRequest(BattleKind, sight.Id, sight.X, sight.Y, null));
                return;
            }
            // On any thread that is neither the main thread nor the worker, processing stops here.
            if (!OnWorker) return;
            if (sight.Kind == TurnSightKind.Capture && sight.Occupy)
                Callable.From<double>(() => GameAudio.Of(view).PlayFx(Archive, "OCCUPY", 1f, "")).CallDeferred();

            // Ходы людей показываются всегда, ходы ИИ — только с анимацией ИИ.
            bool shown = view.AiAnimate
                || view.Session.State.Info.Humans.Contains(sight.PlayerId, StringComparer.OrdinalIgnoreCase);
            switch (sight.Kind)
            {
            case TurnSightKind.CityGrown:
            case TurnSightKind.Looted:
                if (shown && Seen(view.Session, sight))
                    Ask(new AiSightRequest(sight.Kind == TurnSightKind.CityGrown ? GrowKind : LootKind,
                        sight.Id, sight.X, sight.Y, null));
                return;
            case TurnSightKind.LandSpread:
                if (shown && Seen(view.Session, sight))
                    Ask(new AiSightRequest(LandKind, sight.Cells.Count.ToString(CultureInfo.InvariantCulture),
                        sight.X, sight.Y, sight));
                return;
            case TurnSightKind.MountainsRemoved:
                if (shown && Seen(view.Session, sight))
                    Ask(new AiSightRequest(MountainKind, sight.Id, sight.X, sight.Y, null));
                return;
            case TurnSightKind.NobleAction:
                // A noble action is shown if either the acting stack's cell or the target cell is
                // visible; an unknown stack id skips it.
                if (shown && view.Session.Map.Stacks.TryGetValue(sight.Id, out var stack)
                    && (!Hidden(view.Session, (stack.X, stack.Y)) || !Hidden(view.Session, (sight.X, sight.Y))))
                    Ask(new AiSightRequest(NobleKind, sight.Id, sight.X, sight.Y, null));
                return;
            default:
                // Every case below needs AI animation switched on, even for human moves, and
                // window actions never become map requests.
                if (!view.AiAnimate || WindowSounds.IsWindowAction(sight.Kind)) return;
                if (sight.Kind == TurnSightKind.Spell)
                {
                    // Felt points use the shake request type instead of the spell type.
                    if (SpellPoint(sight) is { } point)
                        Ask(new AiSightRequest(point.Felt ? ShakeKind : SpellKind, sight.Id, point.X, point.Y, sight));
                    return;
                }
                if (sight.Kind is TurnSightKind.Death or TurnSightKind.Created or TurnSightKind.OwnerChanged)
                {
                    // An ownership change puts the new owner into the request type, so player id
                    // p2 gives "владелец:p2".
                    string type = sight.Kind switch
                    {
                        TurnSightKind.Death => sight.Tomb ? TombDeathKind : DeathKind,
                        TurnSightKind.Created => CreateKind,
                        _ => "владелец:" + sight.PlayerId,
                    };
                    if (Seen(view.Session, sight))
                        Ask(new AiSightRequest(type, sight.Id, sight.X, sight.Y, null));
                    return;
                }
                // The remaining kinds need their exact cell unfogged, not just a cell reached by
                // an offset. Capture is labelled "захват" and every other kind "наём".
                if (Hidden(view.Session, (sight.X, sight.Y))) return;
                Ask(new AiSightRequest(sight.Kind == TurnSightKind.Capture ? "захват" : "наём",
                    sight.Id, sight.X, sight.Y, null));
                return;
            }
        }

        /// <summary>
        /// Клетка, где зритель увидит заклинание; <c>Felt</c> — чужое всемирное
        /// заклинание из скрытой столицы ощущается у своей столицы.
        /// </summary>
        private (int X, int Y, bool Felt)? SpellPoint(TurnSight sight)
        {
            var session = view.Session;
            var map = session.Map;
            Spell spell = null;
            // A missing book, an unknown spell id or a null entry gives no point.
            if (session.Book?.Spells.TryGetValue(sight.Id, out spell) != true || spell is null) return null;
            if (spell.Area == WholeMap)
            {
                var home = map.Sites.FirstOrDefault(s => s.Kind == SiteKind.Capital
                    && s.Owner.Equals(sight.PlayerId, StringComparison.OrdinalIgnoreCase));
                // If the caster has no capital, a whole-map spell falls back to the cast cell and
                // is not felt.
                if (home is null) return (sight.X, sight.Y, false);
                // A capital is placed at the entrance cell PathFinder reports; without one, the
                // site's own coordinates are used.
                var corner = Corner(map, home);
                if (string.Equals(sight.PlayerId, view.Viewer, StringComparison.OrdinalIgnoreCase)
                    || !Hidden(session, corner))
                    return (corner.X, corner.Y, false);
                // At this point the caster's capital corner is hidden from the viewer, so the
                // effect moves to the viewer's own capital.
                var own = map.Sites.FirstOrDefault(s => s.Kind == SiteKind.Capital
                    && s.Owner.Equals(view.Viewer, StringComparison.OrdinalIgnoreCase));
                if (own is not null)
                {
                    var at = Corner(map, own);
                    return (at.X, at.Y, true);
                }
                // A viewer with no capital sees nothing of a hidden foreign whole-map spell.
                return null;
            }
            // Whole-map spells show at the cast cell even under fog. Other spells need a
            // visible cell nearby.
            if (spell.Area != WholeMap && !Seen(session, sight))
                return null;
            return (sight.X, sight.Y, false);
        }

        /// <summary>
        /// True if any SeenFrom offset from the sight cell lands on an unhidden cell. For example,
        /// if the offsets were (0,0) and (1,0) and only the east cell were clear, the sight would
        /// count as seen.
        /// </summary>
        private bool Seen(GameSession session, TurnSight sight)
            => SpellMapAnim.SeenFrom.Any(d => !Hidden(session, (sight.X + d.Dx, sight.Y + d.Dy)));

        private static Xy Corner(MapState map, MapSite site)
            => PathFinder.EntranceOf(map, site.Id) ?? (site.X, site.Y);

        /// <summary>
        /// Returns false when there is no viewer, when the viewer has no player entry, or when that
        /// player has no fog grid; off-map cells are hidden; otherwise the fog cell's value
        /// decides.
        /// </summary>
        private bool Hidden(GameSession session, Xy cell)
        {
            string viewer = view.Viewer;
            if (viewer == null) return false;
            var map = session.Map;
            return map.Players.TryGetValue(viewer, out var player)
                && map.Fog.TryGetValue(player.FogId, out var fog)
                && (!map.Contains(cell.X, cell.Y) || fog[cell.X, cell.Y]);
        }

        private static bool HumanDefends(GameSession session, BattleState state)
        {
            var map = session.Map;
            string group = state.DefenderGroup;
            // The defender group is tried first as a stack id, then as a site id compared
            // case-insensitively, and the owner found is checked against the human list.
            string owner = map.Stacks.TryGetValue(group, out var stack)
                ? stack.Owner
                : map.Sites.FirstOrDefault(s => s.Id.Equals(group, StringComparison.OrdinalIgnoreCase))?.Owner ?? "";
            return session.State.Info.Humans.Contains(owner, StringComparer.OrdinalIgnoreCase);
        }

        private void Ask(AiRequest request)
        {
            // The request is published before waiting so the view can pick it up. Waiting in 100
            // ms slices lets a cancel end the wait within about that time; this method never
            // clears the request.
            view._aiRequest = request;
            while (!view._aiResume.Wait(100))
            {
                if (view._aiCancel) break;
            }
        }
    }

    /// <summary>
    /// Wraps a map sprite with an offset that can change after creation and a speed fixed at
    /// creation; every member must be set in the initializer.
    /// </summary>
    private sealed class Cloud
    {
        public required MapSprite Sprite { get; set; }
        public required int Dx { get; set; }
        public required int Dy { get; set; }
        public required int Speed { get; init; }
    }

    /// <summary>
    /// A positional record, so a `with` expression can advance Step or Shown while keeping the
    /// other fields; Charge and Target default to null.
    /// </summary>
    private sealed record Walk(
        MapStack Stack,
        StackPath Path,
        IReadOnlyList<PathPoint> Today,
        int Step,
        IReadOnlyList<EventFiring> Fired,
        int Shown,
        int? Charge = null,
        Xy? Target = null);
}
