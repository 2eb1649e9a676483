/*
 * Applies map event effects to the session: swapping a landmark's type, setting fog around an
 * event zone, handing stacks to a new owner, flattening mountains in a zone and moving a stack
 * along a path. Each handler copies the map's dictionaries or tiles, changes only the affected
 * entries and builds a new map with With, WithObjects or WithTiles. It then replaces State with a
 * Looks rebuilt by Retold, so the view follows the new map. LeaveFort commits its own State change
 * before the caller applies its changes, and every handler returns true, including when it does
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using D2.Data.Map;
using D2.Rules.Map;

namespace D2.Data.Play
{
    public sealed partial class GameSession
    {
        private bool ChangeLandmark(ChangeLandmarkEffect c)
        {
            // A missing object or an unknown landmark type makes the effect a no-op that still
            // reports success.
            if (!Map.Objects.TryGetValue(c.LandmarkId, out var obj) || !Art.HasLandmark(c.LandmarkType)) return true;
            var from = Art.LandmarkFootprint(obj.TypeId);
            var to = Art.LandmarkFootprint(c.LandmarkType);
            // The type is swapped only when both footprints match, so the cells the landmark
            // covers stay the same.
            if (from != to) return true;

            // The copy keeps the case-insensitive key lookup used elsewhere, and the current map's
            // dictionary is left as it is.
            var objects = Map.Objects.ToDictionary(o => o.Key, o => o.Value, StringComparer.OrdinalIgnoreCase);
            objects[obj.Id] = new MapObject
            {
                Id = obj.Id,
                Kind = obj.Kind,
                X = obj.X,
                Y = obj.Y,
                Resource = obj.Resource,
                TypeId = c.LandmarkType.ToUpperInvariant()
            };
            var map = WithObjects(Map, objects);
            State = State with
            {
                Looks = Retold(Looks, map, Looks.Stacks) with
                {
                    Landmarks = [.. Looks.Landmarks.Select(l => Same(l.Id, obj.Id) ? l with { Type = c.LandmarkType.ToUpperInvariant() } : l)]
                }
            };
            return true;
        }

        private bool Unfog(UnfogEffect u)
        {
            var zone = State.Events.Zones.GetValueOrDefault(u.LocationId);
            if (zone is null) return true;
            // A value of -1 uses the zone's own radius, and one cell is always added, so a zone
            // radius of 2 gives 3 and a value of 0 gives 1.
            int radius = (u.Value == -1 ? zone.Radius : u.Value) + 1;
            foreach (var playerId in u.Entries.Select(e => e.PlayerId).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                // Neutral players, unknown player ids and players without a fog grid are skipped,
                // and each player is handled once even if listed twice.
                if (IsNeutral(playerId) || !Map.Players.TryGetValue(playerId, out var player) || !Map.Fog.TryGetValue(player.FogId, out var fog)) continue;
                for (int x = zone.X - radius; x <= zone.X + radius; x++)
                {
                    for (int y = zone.Y - radius; y <= zone.Y + radius; y++)
                    {
                        if (Map.Contains(x, y) && Fog.InSight(x - zone.X, y - zone.Y, radius, FogShape.Circle)) fog[x, y] = !u.Enable;
                    }
                }
                // Reveal is called for the player only when the effect clears fog.
                if (!u.Enable) Reveal(Map, playerId);
            }
            return true;
        }

        private bool ChangeOwner(ChangeOwnerEffect c, MapStack triggerer)
        {
            string owner, subrace;
            // An empty id or NoPlayer means the new owner and subrace come from the triggering
            // stack, and with no triggerer nothing changes.
            if (c.PlayerId.Length == 0 || c.PlayerId.Equals(NoPlayer, StringComparison.OrdinalIgnoreCase))
            {
                if (triggerer is null) return true;
                (owner, subrace) = (triggerer.Owner, triggerer.Subrace);
            }
            else if (State.Events.SubraceOwners.TryGetValue(c.PlayerId, out var subraceOwner))
            {
                (owner, subrace) = (subraceOwner, c.PlayerId);
            }
            else return true;

            foreach (var target in Targets(c.StackId, c.FirstOnly))
            {
                var stack = Map.Stacks[target.Id];
                // A stack inside a fort is first moved to an exit cell, and if no exit cell is
                // found it keeps its Inside value.
                if (stack.Inside.Length > 0 && ExitCell(stack) is { } exit) stack = LeaveFort(stack, exit);

                var stacks = Map.Stacks.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
                // Pending orders and targets are cleared, and the order becomes 2 for a neutral
                // owner and 1 otherwise.
                stacks[stack.Id] = stack with
                {
                    Owner = owner,
                    Subrace = subrace,
                    OrderTarget = "",
                    AiOrder = 1,
                    AiOrderTarget = "",
                    Order = IsNeutral(owner) ? 2 : 1
                };
                var map = StackOwnerChanged(With(Map, stacks, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null), stack.Id);
                // The new owner's fog is opened around the stack's position using the stack's
                // scout range, and neutral owners get no reveal.
                if (!IsNeutral(owner) && map.Players.TryGetValue(owner, out var player) && map.Fog.TryGetValue(player.FogId, out var fog))
                    Fog.Reveal(fog, stack.X, stack.Y, ScoutRange(map, stacks[stack.Id]), FogShape.Circle);

                State = State with
                {
                    Looks = Retold(Looks, map, [.. Looks.Stacks.Select(s => Same(s.Id, stack.Id)
                        ? s with { Owner = owner, Subrace = subrace, Facing = 7, X = stack.X, Y = stack.Y, Inside = stack.Inside }
                        : s)])
                };
                Observer?.Happened(new TurnSight(TurnSightKind.OwnerChanged, owner, stack.X, stack.Y, stack.Id, false));
            }
            return true;
        }

        private (int, int)? ExitCell(MapStack stack)
        {
            // Without an entrance cell for the fort there is no exit to choose.
            if (PathFinder.EntranceOf(Map, stack.Inside) is not { } entrance) return null;
            var options = MoveOptionsOf(stack);
            // Offsets are tried in ExitCells order, and the first on-map cell whose path cost is
            // not 0 is returned.
            foreach (var (dx, dy) in ExitCells)
            {
                int x = entrance.Item1 + dx;
                int y = entrance.Item2 + dy;
                if (Map.Contains(x, y) && PathFinder.CellCost(Map, stack, x, y, options, MovementRules.Vanilla) != 0) return (x, y);
            }
            return null;
        }

        private MapStack LeaveFort(MapStack stack, (int, int) at)
        {
            var moved = stack with { X = at.Item1, Y = at.Item2, Inside = "" };
            var stacks = Map.Stacks.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
            stacks[stack.Id] = moved;

            // The stack id is removed from every plan cell and then appended to the list at the
            // new cell, so it appears in exactly one cell.
            var plan = Map.Plan.ToDictionary(p => p.Key, IReadOnlyList<string> (p) => [.. p.Value.Where(id => !Same(id, stack.Id))]);
            plan[at] = [.. plan.GetValueOrDefault(at) ?? Array.Empty<string>(), stack.Id];

            // Any site that listed this stack is cleared.
            var sites = Map.Sites.Select(s => Same(s.StackId, stack.Id) ? s with { StackId = "" } : s).ToList();
            var map = With(Map, stacks, null, null, plan, null, null, null, sites, null, null, null, null, null, null, null, null, null);

            State = State with
            {
                Looks = Retold(Looks, map, [.. Looks.Stacks.Select(s => Same(s.Id, stack.Id)
                    ? s with { X = at.Item1, Y = at.Item2, Inside = "" }
                    : s)]) with { Forts = FortLooks(Looks.Forts, map) }
            };
            return moved;
        }

        private bool RemoveMountains(RemoveMountainsEffect m, string playerId)
        {
            var zone = State.Events.Zones.GetValueOrDefault(m.LocationId);
            if (zone is null) return true;
            // The next mountain id is computed once and kept: with mountain ids 3 and 7 it becomes
            // 8, and with none it is 0.
            _nextMountainId ??= Looks.Mountains.Select(g => g.Id + 1).DefaultIfEmpty(0).Max();

            Tile[,] tiles = null;
            var cells = new List<(int, int)>();
            int terrain = Economy.TerrainOfRace(NeutralRaceType);
            for (int x = zone.X - zone.Radius; x <= zone.X + zone.Radius; x++)
            {
                for (int y = zone.Y - zone.Radius; y <= zone.Y + zone.Radius; y++)
                {
                    if (!Map.Contains(x, y) || Map.Tiles[x, y].Ground != Ground.Mountain) continue;
                    // Tiles are cloned only when the first mountain cell is found, so a zone
                    // without mountains returns early and leaves the map untouched.
                    tiles ??= (Tile[,])Map.Tiles.Clone();
                    // The low six bits are replaced with the neutral race's terrain, and the bits
                    // above them are kept.
                    tiles[x, y] = new Tile((byte)(tiles[x, y].Raw & ~0x3F | terrain));
                    cells.Add((x, y));
                }
            }
            if (tiles is null) return true;

            // Mountain looks inside the zone are relaid in id order against the updated tiles, and
            // those outside are kept.
            var removed = Looks.Mountains.Where(g => InZone(g, zone)).OrderBy(g => g.Id).ToList();
            var kept = Looks.Mountains.Where(g => !InZone(g, zone)).ToList();
            var relaid = RelayMountains(removed, kept, tiles);

            State = State with
            {
                Looks = Retold(Looks, WithTiles(Map, tiles), Looks.Stacks) with { Mountains = [.. kept, .. relaid] }
            };
            // The sight is reported only when some mountain look was removed or relaid.
            if (removed.Count > 0 || relaid.Count > 0)
                Observer?.Happened(new TurnSight(TurnSightKind.MountainsRemoved, playerId, zone.X, zone.Y, zone.Id, false) { Cells = cells });
            return true;
        }

        private bool MoveByEvent(string stackId, int x, int y, bool beside = false)
        {
            if (!Map.Stacks.TryGetValue(stackId, out var stack)) return true;
            var path = PathFinder.Find(Map, stack, x, y, MoveOptionsOf(stack), MovementRules.Vanilla, 536870911, null, null, 0, null);
            // The stack's own cell is dropped, so the list holds only cells it would enter.
            var cells = path.Points.Select(p => (p.X, p.Y)).Where(p => p != (stack.X, stack.Y)).ToList();

            // With beside set, the stack stops one cell short of the target.
            if (beside && cells.Count > 0 && cells[^1] == (x, y)) cells.RemoveAt(cells.Count - 1);
            // Trailing cells held by other existing stacks are trimmed, so with path A, B, C and C
            // occupied the stack ends at B.
            while (cells.Count > 0 && Map.Plan.TryGetValue(cells[^1], out var ids)
                   && ids.Any(id => Map.Stacks.ContainsKey(id) && !Same(id, stackId)))
                cells.RemoveAt(cells.Count - 1);
            if (cells.Count == 0) return true;

            // A stack inside a fort leaves through the first cell of the path.
            if (stack.Inside.Length > 0) stack = LeaveFort(stack, cells[0]);
            // Facing runs from the second-to-last cell to the last one, and a one-cell path uses
            // the stack's current position as the start.
            var from = cells.Count > 1 ? cells[^2] : (stack.X, stack.Y);
            var to = cells[^1];
            Relocate(stack.Id, to, PathFinder.Facing(new PathPoint(from.X, from.Y, 0, 0), new PathPoint(to.X, to.Y, 0, 0)));

            var map = Map;
            if (map.Players.TryGetValue(stack.Owner, out var player) && !IsNeutral(stack.Owner) && map.Fog.TryGetValue(player.FogId, out var fog))
            {
                // Fog is opened around every cell passed, using the scout range of the stack as
                // stored after the move.
                foreach (var (cx, cy) in cells) Fog.Reveal(fog, cx, cy, ScoutRange(map, map.Stacks[stackId]), FogShape.Circle);
            }
            return true;
        }

        private void Relocate(string stackId, (int, int) at, int facing)
        {
            var stacks = Map.Stacks.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
            // Any fort occupancy is cleared along with the position change.
            stacks[stackId] = stacks[stackId] with { X = at.Item1, Y = at.Item2, Inside = "" };

            var plan = Map.Plan.ToDictionary(p => p.Key, IReadOnlyList<string> (p) => [.. p.Value.Where(id => !Same(id, stackId))]);
            plan[at] = [.. plan.GetValueOrDefault(at) ?? Array.Empty<string>(), stackId];

            State = State with
            {
                Looks = Retold(Looks, With(Map, stacks, null, null, plan, null, null, null, null, null, null, null, null, null, null, null, null, null),
                    [.. Looks.Stacks.Select(s => Same(s.Id, stackId)
                        ? s with { X = at.Item1, Y = at.Item2, Facing = facing, Inside = "" }
                        : s)])
            };
        }
    }
}
