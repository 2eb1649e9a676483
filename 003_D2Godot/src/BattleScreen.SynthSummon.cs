/*
 * Drives two scripted battle checks on the shared session. Each waits for a summoning turn through
 * the until callback, resolves screen points to cells the way a click would, attacks, awaits
 * settle, and prints one log line of counts and flags. The second also places a temporary fallen
 * unit under the summoned one and then drives a revive. Both read and change _session.State,
 * _field and _scene directly.
 */
using System.Globalization;
using D2.Rules.Battle;
using Godot;

namespace D2.Godot;

public partial class BattleScreen : Node
{
    /// Synthetic summon next to a large attacker: panel frames, the clicks on the big unit's
    /// other half and on a free cell, and what the summoned unit ends up as.
    private async Task SynthSummonBesideBig(Func<Func<BattleUnit, bool>, Task<bool>> until, Func<Task> settle)
    {
        var troll = _session.State.Units.FirstOrDefault(u => u.Attacker && u.OnField && !u.Type.SizeSmall);
        // The large unit is checked first, so until is never called when there is none on the
        // field. A failed wait or no current unit also ends the run with the no-turn line.
        if (troll == null || !await until(c => c.Attack.Class == AttackClass.Summon) || _session.Current is not { } summoner)
        {
            GD.Print("battle synth B1 summon нет_хода");
            return;
        }

        var cells = _session.SummonSlots();
        int marks = _field.EmptyMarks;
        int frames = _field.PanelFrames.Count(f => f.StartsWith("EMPTYSEL", StringComparison.OrdinalIgnoreCase));
        int trollPortraits = _field.PanelUnits.Count(p => p == troll.Id);
        // Slot ^ 1 flips the lowest bit to reach the large unit's other half, so slot 2 gives 3
        // and slot 3 gives 2. The same centre point is then tested both as a unit hit and as a
        // summon cell.
        var trollHalf = UnitAt(Center(_scene.PanelSlot(troll.Attacker, troll.Slot ^ 1, false)), false);
        int? onTroll = SummonCellAt(Center(_scene.PanelSlot(troll.Attacker, troll.Slot ^ 1, false)), cells);
        // -1 means every summon cell is covered by the large unit. In that case panel stays null
        // and no attack is made.
        int free = cells.FirstOrDefault(c => !troll.Covers(c), -1);
        int? panel = free >= 0 ? SummonCellAt(Center(_scene.PanelSlot(summoner.Attacker, free, false)), cells) : null;
        int before = _session.State.Units.Count(u => u.Summoned);
        if (panel is int cell)
            Attack(summoner, cell);
        await settle();

        // The newest summon is taken to be the last summoned unit in the list. The count
        // difference against before shows whether one was actually added.
        var placed = _session.State.Units.LastOrDefault(u => u.Summoned);
        GD.Print($"battle synth B1 summon клетки={string.Concat(cells)} клетка_тролля={(cells.Any(troll.Covers) ? 1 : 0)} меток_поля={marks} "
            + $"рамок_панели={frames} портретов_тролля={trollPortraits} половина_тролля={(trollHalf == troll ? 1 : 0)} "
            + $"по_троллю={onTroll?.ToString(CultureInfo.InvariantCulture) ?? "-"} "
            + $"панель={panel?.ToString(CultureInfo.InvariantCulture) ?? "-"} призвано={_session.State.Units.Count(u => u.Summoned) - before} "
            + $"встал={placed?.Slot.ToString(CultureInfo.InvariantCulture) ?? "-"} большой={(placed?.Type is { SizeSmall: false } ? 1 : 0)} "
            + $"тип={placed?.Type.Id ?? "-"} портретов_призванного={(placed == null ? 0 : _field.PanelUnits.Count(p => p == placed.Id))}");
    }

    /// Synthetic summon by a click on an empty cell, a fallen unit covered by the summoned one,
    /// then the revive of the squire.
    private async Task SynthSummonAndRevive(Func<string, BattleUnit> of, Func<Func<BattleUnit, bool>, Task<bool>> until, Func<Task> settle)
    {
        var squire = of("g000uu0001");
        var vampire = of("g000uu0175");
        GD.Print($"battle synth A2 vampire целей={(vampire == null ? 0 : BattleTargets.Possible(_session.State, vampire, vampire.Attack, true).Count)} "
            + $"у_ИИ={(vampire == null ? 0 : BattleTargets.Possible(_session.State, vampire, vampire.Attack, false).Count)}");

        if (await until(c => c.Attack.Class == AttackClass.Summon) && _session.Current is { } summoner)
        {
            var cells = _session.SummonSlots();
            int marks = _field.EmptyMarks;
            // Picks the first cell that is not the squire's slot, or the first cell when there is
            // no squire. With no cells at all this yields 0.
            int cell = cells.FirstOrDefault(c => squire == null || c != squire.Slot);
            var rect = _scene.HitSlot(summoner.Attacker, cell, true, false);
            var center = new Vector2(rect.X + rect.Width / 2f, rect.Y + rect.Height / 2f);
            // Confirms that the centre of the hit rectangle maps back to the same empty cell, as a
            // real click would.
            bool clicked = EmptySlotAt(center) == cell;
            int before = _session.State.Units.Count(u => u.Summoned);
            int shows = SummonShows.Count;
            Attack(summoner, cell);
            await settle();

            var placed = _session.State.Units.LastOrDefault(u => u.Summoned);
            GD.Print($"battle synth A2 summon клеток={cells.Count} клетки={string.Join("", cells)} "
                + $"с_костями={(squire != null && cells.Contains(squire.Slot) ? 1 : 0)} меток_поля={marks} щелчок_по_клетке={(clicked ? 1 : 0)} "
                + $"выбрана={cell} встал={placed?.Slot.ToString(CultureInfo.InvariantCulture) ?? "-"} "
                + $"призвано={_session.State.Units.Count(u => u.Summoned) - before}");
            GD.Print("battle synth A2 summon_show " + SummonShowLine(shows, placed));

            if (placed != null)
            {
                // A zero-hp unit on the same side and in the same slot models a fallen body under
                // the summoned one. The panels are rebuilt with it present to count how many
                // portraits of the live unit still appear.
                var fallen = new BattleUnit
                {
                    Id = "SYNTHFALLEN",
                    Type = placed.Type,
                    Attack = placed.Attack,
                    Attacker = placed.Attacker,
                    Slot = placed.Slot,
                    HpMax = 10,
                    Hp = 0,
                };
                _session.State.Units.Insert(0, fallen);
                _scene.SpotShown = true;
                RefreshPanels();
                int portraits = _field.PanelUnits.Count(p => p == placed.Id);
                GD.Print($"battle synth A2 covered клетка={placed.Slot} портретов={portraits}");
                // The extra unit and SpotShown are undone and the panels rebuilt, so the revive
                // step below sees the state as the summon left it.
                _session.State.Units.Remove(fallen);
                _scene.SpotShown = false;
                RefreshPanels();
            }
        }
        else
        {
            GD.Print("battle synth A2 summon нет_хода");
        }

        // Continues only on a turn of a unit on the squire's side whose attack is a revive. A null
        // squire skips the wait entirely.
        if (squire != null && await until(c => c.Attacker == squire.Attacker && c.Attack.Class == AttackClass.Revive))
        {
            int bones = _field.CorpsesShown;
            TryTarget(squire);
            // Yields one frame at a time until _playing clears, so Refresh and the later corpse
            // count run after playback.
            while (_playing)
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            Refresh();
            await settle();
            GD.Print($"battle synth A2 revive {squire.Id} hp={squire.Hp}/{squire.HpMax} воскрешён={(squire.Revived ? 1 : 0)} костей_до={bones} "
                + $"костей_после={_field.CorpsesShown}");
        }
        else
        {
            GD.Print("battle synth A2 revive нет_хода");
        }
    }
}
