using D2.Data.Ui;

namespace D2.Data.Menu;

/// <summary>The logic behind one screen's elements.</summary>
public interface IScreenLogic
{
    /// <summary>Sets the screen up as it opens.</summary>
    void Open(UiScreenState ui);

    /// <summary>Reacts to one event on the screen.</summary>
    void Handle(UiEvent e, UiScreenState ui);

    /// <summary>The screen's layout as this logic shows it; unchanged by default.</summary>
    public UiScreen Shape(UiScreen screen) => screen;

    /// <summary>Whether <paramref name="element"/> may be used now; always by default.</summary>
    public bool Allows(string element, UiScreenState ui) => true;

    /// <summary>Why <paramref name="element"/> is refused, or none.</summary>
    public string? Refusal(string element, UiScreenState ui) => null;

    /// <summary>Whether any input closes the screen.</summary>
    public bool AnyInputLeaves => false;
}
