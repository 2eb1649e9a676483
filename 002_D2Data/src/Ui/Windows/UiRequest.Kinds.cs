using D2.Data.Menu;

namespace D2.Data.Ui.Windows;

/// <summary>Ask the player a yes/no question.</summary>
public sealed record UiAsk(string Text, Action Yes) : UiRequest;

/// <summary>Show the player an informational dialog.</summary>
public sealed record UiTell(string Text) : UiRequest;

/// <summary>Open a screen over this one with its own logic.</summary>
public sealed record UiOpen(string Screen, IScreenLogic Logic) : UiRequest;

/// <summary>Close the innermost screen.</summary>
public sealed record UiClose() : UiRequest;

/// <summary>Leave the game.</summary>
public sealed record UiLeave() : UiRequest;

/// <summary>Focus a screen in the stack by id.</summary>
public sealed record UiFocus(string StackId) : UiRequest;

/// <summary>Play a sound by script name.</summary>
public sealed record UiSound(string Name) : UiRequest;

/// <summary>Play background music with a fade time in milliseconds.</summary>
public sealed record UiTune(string Name, int FadeMs) : UiRequest;

public static class UiTemplate
{
    /// <summary>Replace each %NAME% placeholder with its invariant-culture value.</summary>
    public static string Fill(
        string template,
        params (string Name, object Value)[] values)
    {
        System.ArgumentNullException.ThrowIfNull(template);
        // Pairs are applied in order, so a value that itself contains a later %NAME% gets filled
        // too. Invariant culture keeps the text the same in any locale: ("SUM", 1.5) always gives
        // "1.5", never "1,5".
        foreach ((string name, object value) in values)
            template = template.Replace("%" + name + "%",
                System.Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture), StringComparison.Ordinal);
        return template;
    }
}
