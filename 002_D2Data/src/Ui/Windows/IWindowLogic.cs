using D2.Data.Menu;

namespace D2.Data.Ui.Windows;

/// <summary>A window's screen logic plus mouse and keyboard handling and a
/// queue of requests to the shell.</summary>
public interface IWindowLogic : IScreenLogic
{
    /// <summary>The next request to the shell, or null.</summary>
    UiRequest? TakeRequest();

    /// <summary>A left press on the window at window-local pixel coordinates.</summary>
    void Press(int x, int y, UiScreenState ui)
    {
    }

    /// <summary>The release of a left press.</summary>
    void Release(int x, int y, UiScreenState ui)
    {
    }

    /// <summary>The mouse moved over the window.</summary>
    void Motion(int x, int y, UiScreenState ui)
    {
    }

    /// <summary>A double click on the window.</summary>
    void DoubleClick(int x, int y, UiScreenState ui)
    {
    }

    /// <summary>A right press on the window.</summary>
    void RightPress(int x, int y, UiScreenState ui)
    {
    }

    /// <summary>The release of a right click; <see cref="RightPress"/>'s pair.</summary>
    void RightRelease(int x, int y, UiScreenState ui)
    {
    }

    /// <summary>Keyboard input before dispatch. A window which does
    /// not care returns false.</summary>
    bool Key(int vk, UiScreenState ui) => false;

    /// <summary>Whether a drop is accepted at this point; null when the window
    /// has no opinion.</summary>
    bool? DropAccepts(int x, int y, UiScreenState ui) => null;

    /// <summary>The cursor to show at this point, or null for the plain cursor.</summary>
    string? ToolCursor(int x, int y, UiScreenState ui) => null;

    /// <summary>The image shown while dragging, or null.</summary>
    string? DragImage => null;

    /// <summary>The window is shown again.</summary>
    void Resume(UiScreenState ui)
    {
    }

    /// <summary>A name for test comparison.</summary>
    string Summary => "";
}
