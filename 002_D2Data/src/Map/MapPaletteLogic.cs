using System;
using System.Collections.Generic;
using System.Globalization;
using D2.Data.Menu;
using D2.Data.Ui;
using D2.Data.Ui.Windows;
using D2.Rules.Map;
using static D2.Data.Ui.Windows.UiTemplate;

namespace D2.Data.Map;

/// <summary>
/// The overlay palette screens: the row of ticks and the transparent screen
/// under the world. Two screens, one behaviour - the land one also draws the
/// race logos and their shares.
/// </summary>
public sealed class MapPaletteLogic : IScreenLogic
{
    /// <summary>
    /// The land screen has five race rows. Shares past the fifth are not drawn, and rows with no
    /// share are blanked.
    /// </summary>
    const int RaceSlots = 5;


    /// <param name="lands">
    ///     The share repartition of the realm in force - <see cref="LandShare.Of"/>.
    /// </param>
    public MapPaletteLogic(
        MapPalette palette,
        Func<IReadOnlyList<LandShare>> lands,
        Func<string, string> text)
    {
        Palette = palette;
        lands_ = lands;
        text_ = text;
    }

    public event Action? Changed;

    public MapPalette Palette { get; }
    Func<IReadOnlyList<LandShare>> lands_;
    Func<string, string> text_;

    public void Open(UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);

        ui.SetChecked("TOG_RESPOPUP", Palette.Resources);
        ui.SetChecked("TOG_BANNERS", MapPalette.Banners);

        // Only the land screen has race rows; the plain palette stops after setting the two ticks.
        if (ui.Screen.Id != MapPalette.LandScreen) return;
        var lands = lands_();
        for (var i = 0; i < RaceSlots; i++)
        {
            // Element names are 1-based: index 0 writes IMG_RACE_1 and TXT_RACE_1.
            var slot = (i + 1).ToString(CultureInfo.InvariantCulture);
            var share = i < lands.Count;
            ui.SetImage(
                "IMG_RACE_" + slot, share ? lands[i].Logo : null,
                UiImageAlign.Center);
            // A row with no share gets a null image and empty text, so a realm with fewer races
            // clears rows left from an earlier open.
            ui.SetText("TXT_RACE_" + slot,
                share ? Fill(text_("X005TA0707"), ("QTY", lands[i].Percent)) : "");
        }
    }

    public void Handle(UiEvent e, UiScreenState ui)
    {
        switch (e)
        {
            case UiToggled { Element: "TOG_RESPOPUP" } t: Palette.Resources = t.Checked; break;
            case UiToggled { Element: "TOG_BANNERS" } t: MapPalette.Banners = t.Checked; break;
            // Flipping Land also changes Palette.Screen to the other screen.
            case UiClicked { Element: "BTN_RES_PAL" }: Palette.Land = !Palette.Land; break;
            // Other events return before Changed, so listeners hear only about these three
            // switches.
            default: return;
        }

        Changed?.Invoke();
    }
}
