/*
 * Runs a scripted check of the battle screen once the session is waiting for the player. Each step
 * temporarily changes unit or view state, calls Refresh, reads back what the field, panels and
 * message box show, and then undoes the change. Three-frame waits after the opening refresh and
 * around the message box let Godot process the scene before anything is read. All results are
 * joined into one printed line of name=value pairs.
 */
using Godot;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using D2.Rules.Battle;
using D2.Rules.Magic;
using D2.Data.Gfx;

namespace D2.Godot;

public partial class BattleScreen : Node
{
    private async Task CheckInterface()
    {
        while (!_session.Finished && !_session.WaitsPlayer) _session.AiStep();
        Refresh();
        for (int i = 0; i < 3; i++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        var mover = _session.Current;
        if (mover == null) return;
        // Elements missing from the screen show as "-" in the list.
        string tips = string.Join(",", new[] { "IMG_LITEMSBG", "IMG_RITEMSBG", "IMG_BIGFACESBG", "IMG_LUNITGROUPBG", "IMG_RUNITGROUPBG", "TOG_RIGHTUNITS" }.Select(n => _panel!.State.Screen.Elements.FirstOrDefault(e => e.Id == n)?.Tooltip ?? "-"));
        string caption = _field.BigTextLines.FirstOrDefault() ?? "-";
        // First throws if the rules contain no orb item, so at least one is needed.
        var groupItem = D2.Data.Play.GameBook.Load(GameData.RulesDir).Items.Values.First(i => i.Category == ItemCategory.Orb);
        UnitType moverType = mover.Type;
        BattleUnit partner = _session.State.Units.Where(u => u.Attacker == mover.Attacker && u != mover)
            .OrderBy(u => u.Slot).FirstOrDefault();
        int foreignIcons;
        if (partner != null)
        {
            UnitType partnerType = partner.Type;
            // Unit types are swapped as records via with, so the originals stay intact for
            // restoring.
            mover.Type = moverType with { IsLeader = false };
            partner.Type = partnerType with { IsLeader = true };
            partner.BattleItems.Add(groupItem);
            Refresh();
            // Adding 100 marks that the mover's first item slot holds an item. For example, one
            // icon with an occupied slot gives 101.
            foreignIcons = _field.ItemIcons + (ItemAt(Center(_scene.ItemSlot(mover.Attacker, 0))) != null ? 100 : 0);
            partner.BattleItems.Remove(groupItem);
            partner.Type = partnerType;
        }
        else foreignIcons = -1;
        // The orb is added twice. This makes two shown items, and lets a second count compare a
        // group item with the single-leader view.
        mover.Type = moverType with { IsLeader = true };
        mover.BattleItems.Add(groupItem);
        Refresh();
        int leaderIcons = _field.ItemIcons
            + (ItemAt(Center(_scene.ItemSlot(mover.Attacker, 0))) != null ? 100 : 0);
        mover.BattleItems.Add(groupItem);
        Refresh();
        int groupIcons = _field.ItemIcons;
        // Marking item 0 as applied shows whether the icon count drops after use.
        mover.AppliedItems.Add(0);
        Refresh();
        // Reads as icons before and after the use, then the items the first two tiles still show, e.g. "2>1:-id".
        var tiles = BattleScene.ShownItems(mover, true).ToList();
        string consume = $"{groupIcons}>{_field.ItemIcons}:{string.Concat(Enumerable.Range(0, 2).Select(i => tiles.Contains(i) ? mover.BattleItems[i].Id : "-"))}";
        // These undo steps reverse the changes made above, so the later panel checks see the
        // mover's original state.
        mover.AppliedItems.Remove(0);
        mover.BattleItems.Remove(groupItem);
        mover.BattleItems.Remove(groupItem);
        mover.Type = moverType;
        int foreign = ForeignLeaderItems(groupItem);
        Refresh();
        // The panels rebuilt around the focused unit: the units they list and their meters.
        string StatPanel(BattleUnit? target)
        {
            if (target is null) return "-";
            // This keeps _focus on the last unit passed in, since nothing resets it afterwards.
            _focus = target;
            RefreshPanels();
            return string.Join("+", _field.PanelUnits.Concat(_field.MeterLines)).Replace(' ', '_');
        }
        string panelTarget = StatPanel(_session.Targets().FirstOrDefault(u => !u.Attacker));
        bool mainAttacker = _scene.MainShowsAttackers;
        // The main view is switched to the mover's side, and the previous value is restored right
        // after reading.
        _scene.MainShowsAttackers = mover.Attacker;
        Refresh();
        string panelOwn = StatPanel(mover);
        _scene.MainShowsAttackers = mainAttacker;
        _scene.SpotShown = true;
        Refresh();
        string panelSpot = StatPanel(mover);
        _scene.SpotShown = false;
        Refresh();
        string panels = string.Join(",", _field.PanelIconsShown);
        // If no unit attacks twice, StatPanel gets null and records "-".
        string panelHaste = StatPanel(_session.State.Units.FirstOrDefault(u => u.Type.AttackTwice));
        Message(ResolveAsk);
        for (int i = 0; i < 3; i++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        // Records the box's slot position, with -1 for missing parts, and the canvas layer it sits
        // on.
        string messageSlot = _message is { } box
            ? $"{box.SlotAt?.X ?? -1},{box.SlotAt?.Y ?? -1} слой={((box.GetParent() as CanvasLayer)?.Layer ?? 0)}" : "-";
        // A screenshot is saved only when the --message-shot user argument gives a path.
        if (MapSource.Arg(OS.GetCmdlineUserArgs(), "--message-shot") is { } shotPath) GetViewport().GetTexture().GetImage().SavePng(shotPath);
        // Clicks OK so that "закрыто" can report whether the box was cleared after the frame
        // waits.
        _message?.Step("click BTN_OK", out _);
        for (int i = 0; i < 3; i++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        string places = string.Join(",", _scene.PlaceLayers("UNDEAD").Concat(_scene.PlaceLayers("NEUTRAL")).Select(s => $"{s.Name}:{s.Layer}"));
        string healers = HealerButtons();
        string wait = WaitToRoundEnd();
        GD.Print($"battle d1 подсказки={tips} подпись={caption.Replace(' ', '_')} имена={Names(_session.State)} предметы_не_лидер={foreignIcons} " +
            $"предметы_лидер={leaderIcons} выпито={consume} " +
            $"панель_цель={panelTarget} панель_свой={panelOwn} spot={panelSpot} окно={messageSlot} закрыто={(_message == null ? 1 : 0)} место={places} " +
            $"панели={panels} вторая={panelHaste} предметы_ИИ={foreign} лекарь={healers} ждать={wait}");
    }
}
