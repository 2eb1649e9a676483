using D2.Data.Menu;
using D2.Data.Ui;

namespace D2.Data.Play;

/// <summary>
/// One incoming message. Left boxes show the picture on the left; right
/// ones show it mirrored on the right.
/// </summary>
public sealed class EventPopupLogic(EventMessage message, Func<string, string>? unitName = null) : IScreenLogic
{
    /// <summary>The picture's frame reference.</summary>
    public static string GfxFrame(string archive, string name) => "gfx:" + archive + "/" + name;

    public void Open(UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        // The side is chosen once and is also used by Leader to decide whether to mirror.
        var side = message.Popup.LeftSide ? "IMG_LEFTSIDE" : "IMG_RIGHTSIDE";
        // the speaking unit's name then the text
        if (message.LeaderType.Length > 0)
        {
            // the message's own or overriding name, else the unit type's name
            var leader = (message.OwnName || message.LeaderName.Length > 0)
                ? message.LeaderName
                : unitName?.Invoke(message.LeaderType) ?? "";
            // OwnName adds the name line even when the name is empty, which gives "\nText".
            ui.SetText("TXT_RIGHTSIDE",
                leader.Length > 0 || message.OwnName ? leader + "\n" + message.Popup.Text : message.Popup.Text);
            // In this branch the picture comes from the leader type, and Popup.Image is ignored.
            Leader(GfxFrame("Events", message.LeaderType));
        }
        else
        {
            ui.SetText("TXT_RIGHTSIDE", message.Popup.Text);
            // With no leader type and no image, the picture element is not touched.
            if (message.Popup.Image.Length > 0)
                Leader(GfxFrame("Events", message.Popup.Image));
        }
        void Leader(string frame) => ui.SetImage(side,
            message.Popup.LeftSide ? frame : UiFrameRef.Mirrored(frame),
            UiImageAlign.Center);
    }

    /// <summary>
    /// The popup reacts to no events.
    /// </summary>
    public void Handle(UiEvent e, UiScreenState ui)
    {
    }
}
