/*
 * Drives a screen view's per-frame update and its hover tooltip. Advance runs animation,
 * held-input dispatch and optional logic ticking, then lets the shared _tip state decide when the
 * tooltip appears. TipMove records the mouse position and updates the hovered tooltip target.
 * ShowTip builds the tooltip nodes under _root on first use, sizes them to the measured text and
 * places them with UiTooltip.Place inside TipBounds.
 */
using System;
using D2.Data.Menu;
using D2.Data.Ui;
using Godot;

namespace D2.Godot;

public partial class UiScreenView : Node2D
{
    public void Advance(int ms)
    {
        if (_root == null)
            return;

        Animate(ms);
        // While input is off or the view is hidden, an open tooltip is closed and the hold, tick
        // and tip timing steps are skipped.
        if (!IsProcessingUnhandledInput() || !IsVisibleInTree())
        {
            if (_tip.Element != null)
                HideTip();

            return;
        }

        var hold = _state.Hold(ms);
        if (hold.Count > 0)
            Dispatch(hold);

        if (Logic is IUiTicking ticking)
        {
            // A changed revision after Tick means the logic altered the state, so the view
            // refreshes once.
            var revision = _state.Revision;
            Guarded(() => ticking.Tick(ms, _state), "tick");
            if (_state.Revision != revision)
                Refresh();
        }

        if (_tip.Tick(ms))
            ShowTip();
    }

    void TipMove(int x, int y)
    {
        _mouse = new Vector2I(x, y);
        var t = _state.TooltipAt(x, y);
        var element = _tip.Element;
        var shown = _tip.Shown;
        _tip.Move(t?.Item1, t?.Item2);

        // Redraw only when the hovered element or the shown flag changed, not on every mouse move.
        if (_tip.Element != element || _tip.Shown != shown)
            ShowTip();
    }

    void HideTip()
    {
        _tip.Hide();
        // ShowTip is also the hide path: when the tip is not shown it only makes the node
        // invisible.
        ShowTip();
    }

    string TipText()
    {
        // The tip text is looked up as a key in _strings; if found, its markup is stripped to
        // plain text, otherwise the raw text is used.
        return _tip.Text != null && _strings.TryGetValue(_tip.Text, out var markup)
            ? UiTextStyle.Parse(markup).Text
            : _tip.Text ?? "";
    }

    void ShowTip()
    {
        if (!_tip.Shown || _root == null)
        {
            if (_tipNode != null)
                _tipNode.Visible = false;

            return;
        }

        if (_tipNode == null)
        {
            _tipNode = new()
            {
                Name = "Tooltip",
                ZIndex = 100,
                ZAsRelative = false,
            };
            _tipBorder = new()
            {
                Name = "Border",
                Color = Colors.Black,
                MouseFilter = Control.MouseFilterEnum.Ignore,
            };
            _tipBack = new()
            {
                Name = "Back",
                Color = Colors.White,
                Position = Vector2.One,
                MouseFilter = Control.MouseFilterEnum.Ignore,
            };
            var font = _fonts!.Resolve(null);
            _tipLabel = new()
            {
                Name = "Text",
                AutowrapMode = TextServer.AutowrapMode.Word,
                ClipText = true,
                LabelSettings = UiArt.Settings(font, Colors.Black),
            };
            _tipNode.AddChild(_tipBorder);
            _tipNode.AddChild(_tipBack);
            _tipNode.AddChild(_tipLabel);
            _root.AddChild(_tipNode);
        }

        var text = TipText();
        var ls = _tipLabel!.LabelSettings!;
        var size = ls.Font.GetMultilineStringSize(
            text,
            HorizontalAlignment.Left,
            500f,
            ls.FontSize);
        // For example, a measured height of 40 with a font height of 20 gives 2 lines, adding one
        // LineSpacing.
        var lines = Math.Max(1, Mathf.RoundToInt(size.Y / ls.Font.GetHeight(ls.FontSize)));
        var height = size.Y + (lines - 1) * ls.LineSpacing;
        var rect = UiTooltip.Place(
            _mouse.X,
            _mouse.Y,
            Mathf.CeilToInt(size.X),
            Mathf.CeilToInt(height),
            TipBounds());
        var origin = Origin(_state.Screen);

        // The rect is in screen coordinates, so the screen origin is subtracted to get a
        // root-local position.
        _tipNode.Position = new(rect.X - origin.X, rect.Y - origin.Y);
        _tipBorder!.Size = new(rect.Width, rect.Height);
        // The back panel sits 1 pixel inside the border and is 2 pixels smaller, leaving a 1-pixel
        // black edge.
        _tipBack!.Size = new(rect.Width - 2, rect.Height - 2);
        _tipLabel.Position = new(4f, 1f);
        _tipLabel.Size = new(rect.Width - 8, rect.Height - 2);
        _tipLabel.Text = text;
        _tipNode.Visible = true;
    }

    UiRect TipBounds()
    {
        var bounds = _state.Screen.Design;
        // With SlotAt set, the bounds are shifted by the host position and sized to SlotHost.
        return SlotAt is Vector2 host
            ? new(bounds.X - (int)host.X, bounds.Y - (int)host.Y, (int)SlotHost.X, (int)SlotHost.Y)
            : bounds;
    }
}
