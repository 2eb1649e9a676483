namespace D2.Rules.Map;

/// <summary>
/// Show a popup/banner with optional image, sound, music, and player filter.
/// Corresponds to log_cmd_L_POPUP.
/// </summary>
public sealed record class PopupEffect(
    string Text,
    string Music = "",
    string Sound = "",
    string Image = "",
    string Image2 = "",
    bool LeftSide = false,
    string ShowTo = "",
    bool Flag = false) : EventEffect(17, "L_POPUP");
