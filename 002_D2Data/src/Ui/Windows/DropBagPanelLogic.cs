/*
 * Fills a small info panel for one stack, showing a text looked up by id and the small face of the
 * stack leader's unit type. Handle ignores every event, and Allows blocks only the close button.
 */
using D2.Data.Menu;

namespace D2.Data.Ui.Windows;

public sealed class DropBagPanelLogic : IScreenLogic
{
    public const string Screen = "DLG_DROP_BAG";
    private readonly WindowContext _context;
    private readonly string _stackId;
    private readonly string _textId;

    public DropBagPanelLogic(WindowContext context, string stackId, string textId = "X005TA0156")
    {
        _context = context;
        _stackId = stackId;
        _textId = textId;
    }

    public void Open(UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        ui.SetText("TXT_SPELL_INFO", _context.Text(_textId));
        string leader = _context.Map.Stacks.TryGetValue(_stackId, out var stack) &&
                        _context.Map.Units.TryGetValue(stack.LeaderId, out var unit) ? unit.TypeId : "";
        ui.SetImage("IMG_SPELL_ICON", leader.Length > 0 ? _context.Faces.Small(leader) : null, UiImageAlign.Fit);
    }

    public void Handle(UiEvent e, UiScreenState ui)
    {
    }

    public bool Allows(string element, UiScreenState ui) => element != "BTN_CLOSE";
}
