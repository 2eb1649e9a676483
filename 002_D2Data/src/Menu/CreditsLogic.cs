using D2.Data.Ui;

namespace D2.Data.Menu;

/// <summary>The credits screen — every element stands hidden, and any input leaves.</summary>
internal sealed class CreditsLogic : IScreenLogic
{
    public void Open(UiScreenState ui)
    {
        // Every element is hidden; any input closes the screen.
        foreach (UiElement element in ui.Screen.Elements)
            ui.SetHidden(element.Id, true);
    }

    /// <summary>
    /// Nothing to handle here, since any input leaves.
    /// </summary>
    public void Handle(UiEvent e, UiScreenState ui) { }
    public bool AnyInputLeaves => true;
}
