/*
 * Runs diagnostic self-checks on the battle screen. VisibleLine walks every living unit on the
 * field and reports several problem lists: units whose still sprites have no opaque pixels, units
 * more than half covered by a unit-group background, and units whose panel portrait is undrawn or
 * absent from the field's panel set. ShownPanelAreas supplies those background rectangles, and
 * BodyDots and Opaque count each unit's first-frame opaque pixels against them. CheckHeldCard
 * presses and releases the right mouse button over the first field unit and prints the card state
 * at both moments.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using D2.Data.Battle;
using D2.Data.Gfx;
using D2.Data.Ui;
using D2.Rules.Battle;
using Godot;

namespace D2.Godot;

/// <summary>Экран боя D2 (DLG_BATTLE_A) + движок боя в окне битвы.</summary>
public partial class BattleScreen : Node
{
    /// <summary>Строка состояния в кадрах для доказательный проверки: что на поле и есть ли у него кадр, и
    /// что показано в панелях.</summary>
    private string VisibleLine()
    {
        // Empty lists print as "-" so the space-separated fields keep their shape.
        static string List(List<string> items) => items.Count > 0 ? string.Join(",", items) : "-";

        var noFrame = new List<string>();
        var noPortrait = new List<string>();
        var underPanel = new List<string>();
        var panels = ShownPanelAreas();
        var onField = 0;
        var shown = 0;
        foreach (var u in _session.State.Units.Where(u => u.OnField && u.Alive))
        {
            onField++;
            var (total, hidden) = BodyDots(u, panels);
            if (total == 0) noFrame.Add($"{u.Id}:{u.Type.Id}");
            else if (hidden * 2 > total) underPanel.Add(FormattableString.Invariant($"{u.Id}:{u.Slot}:{100 * hidden / total}%"));
            if (_scene.PanelShown(u.Attacker))
            {
                shown++;
                var p = _scene.Portrait(u);
                // Only the portrait's first frame path is checked, and it must have at least one
                // opaque pixel.
                var drawn = p is not null && BattleView.FirstFramePaths(p).Take(1).Sum(p => Opaque(p).Dots) > 0;
                if (!drawn || !_field.PanelUnits.Contains(u.Id)) noPortrait.Add($"{u.Id}:{u.Type.Id}");
            }
        }
        return $"battle visible на_поле={onField} без_кадра={noFrame.Count} в_панели={shown} без_портрета={noPortrait.Count} " +
               $"нет_поля={List(noFrame)} нет_портрета={List(noPortrait)} под_панелью={List(underPanel)}";
    }

    /// <summary>Области открытых фонов карточек в координатах DLG_BATTLE_A.</summary>
    private List<Rect2I> ShownPanelAreas()
    {
        var screen = GameData.Content.Screens.First(s => s.Id is Screen);
        // OfType<bool> drops sides for which PanelLeft yields no bool, and Distinct keeps one
        // rectangle per side, so there are at most two; a missing element is also dropped.
        return _session.State.Units.Select(u => u.Attacker).Distinct().Select(_scene.PanelLeft).OfType<bool>().Distinct()
            .Select(left => screen.Elements.FirstOrDefault(e => e.Id == $"IMG_{(left ? 'L' : 'R')}UNITGROUPBG")?.Rect)
            .OfType<UiRect>().Select(r => new Rect2I(r.X, r.Y, r.Width, r.Height)).ToList();
    }

    /// <summary>Сколько точек внешнего вида есть и сколько из них закрыто открытой карточкой.</summary>
    private (int total, int hidden) BodyDots(BattleUnit unit, List<Rect2I> panels)
    {
        var total = 0;
        var hidden = 0;
        var sprites = _scene.UnitSprites(unit, BattleAction.Still, unit.Type.SizeSmall)
            .Where(s => s.Archive == "BatUnits" && s.Name.Length > 4 && s.Name[^5] != 'S');
        foreach (var sprite in sprites)
            foreach (var path in BattleView.FirstFramePaths(sprite).Take(1))
            {
                var (dots, points) = Opaque(path);
                total += dots;
                foreach (var point in points)
                    if (panels.Any(r => r.HasPoint(point + new Vector2I(sprite.X, sprite.Y)))) hidden++;
            }
        return (total, hidden);
    }

    /// <summary>Сколько непрозрачных точек в кадре и где они: берётся только альфа-слой, он же показывается.</summary>
    private static (int Dots, List<Vector2I> Points) Opaque(string path)
    {
        var points = new List<Vector2I>();
        // A missing or unloadable file yields zero pixels, which VisibleLine reports as a unit
        // without a frame.
        if (!File.Exists(path)) return (0, points);
        using var image = GfxTextures.Canvas(path);
        if (image is null) return (0, points);
        // Rgba8 gives four bytes per pixel, so i = 3, 7, 11… reads alpha; with width 2, byte 11 is
        // pixel 2 at (0,1).
        image.Convert(Image.Format.Rgba8);
        var data = image.GetData();
        var width = image.GetWidth();
        for (var i = 3; i < data.Length; i += 4)
            if (data[i] != 0) points.Add(new Vector2I((i / 4) % width, (i / 4) / width));
        return (points.Count, points);
    }

    /// <summary>Самопроверка: на поле стоит существо; правая кнопка над ним
    /// по карте экрана открывает карточку, а отпускание — закрывает.</summary>
    private async Task CheckHeldCard()
    {
        var unit = _session.State.Units.FirstOrDefault(u => u.OnField && u.Alive);
        if (unit is null) return;
        // Small units use the regular slot rectangle, the others the big one.
        var slot = unit.Type.SizeSmall ? _scene.Slot(unit.Attacker, unit.Slot) : _scene.BigSlot(unit.Attacker, unit.Slot);
        var viewport = GetViewport().GetVisibleRect().Size;
        // The host area is fitted to the viewport and centered: a 1600×900 viewport with an
        // 800×600 host gives scale 1.5 and offset (200,0).
        var scale = Mathf.Min(viewport.X / _host.X, viewport.Y / _host.Y);
        var at = (viewport - _host * scale) / 2 + new Vector2(slot.X + slot.Width / 2f, slot.Y + slot.Height / 2f) * scale;
        GetViewport().PushInput(new InputEventMouseButton { Position = at, GlobalPosition = at, ButtonIndex = MouseButton.Right, Pressed = true }, true);
        // Three frames pass so the pressed event is handled before CardShown is read.
        for (var i = 0; i < 3; i++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        var opened = CardShown;
        GetViewport().PushInput(new InputEventMouseButton { Position = at, GlobalPosition = at, ButtonIndex = MouseButton.Right, Pressed = false }, true);
        // CardShown is read again after release; it should be 0 if release closes the card.
        for (var i = 0; i < 3; i++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        GD.Print($"battle rmb юнит={unit.Id} нажата_карточка={(opened ? 1 : 0)} отпущена_карточка={(CardShown ? 1 : 0)}");
    }
}
