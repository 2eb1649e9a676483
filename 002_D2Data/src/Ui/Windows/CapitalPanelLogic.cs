namespace D2.Data.Ui.Windows;

using System.Globalization;
using D2.Data.Map;
using D2.Data.Menu;
using D2.Rules.Map;

/// <summary>SCREENS:DLG_CAPITAL — the city dialog (Capital.EMM): @X005TA0399 opens the dialog
/// on the guest hero's situation (CApit.FillSituationForGuest).</summary>
public sealed class CapitalPanelLogic(WindowContext context, string capitalId) : IScreenLogic
{
    public const string Screen = "DLG_CAPITAL";

    private const string NameLine = "X005TA0399";

    /// <summary>The city whose guest is shown.</summary>
    public string CapitalId { get; } = capitalId;

    public void Open(UiScreenState ui) => Refresh(ui);

    public void Handle(UiEvent e, UiScreenState ui)
    {
    }

    public bool Allows(string element, UiScreenState ui) => true;

    /// <summary>The id of the stack staying in the city, empty when there is none.</summary>
    public string VisitorId =>
        context.Map.Sites.First(s => s.Id.Equals(CapitalId, StringComparison.OrdinalIgnoreCase))
            .StackId;

    /// <summary>CApit.FillSituationForGuest (Guest = true, Room takes over).</summary>
    public void Refresh(UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        // The exit button is enabled only while a stack is staying in the city. VisitorId throws
        // when no site matches CapitalId.
        ui.SetEnabled("BTN_EXIT_CAPITAL", VisitorId.Length > 0);
        MapSite site = context.Map.Sites
            .First(s => s.Id.Equals(CapitalId, StringComparison.OrdinalIgnoreCase));

        // The short-circuit order matters: the leader is looked up only after the stack is found.
        // A missing stack or leader falls back to the empty panel, just as an empty StackId does.
        if (site.StackId.Length == 0
            || !context.Map.Stacks.TryGetValue(site.StackId, out MapStack? stack)
            || !context.Map.Units.TryGetValue(stack.LeaderId, out MapUnit? leader))
            // FillNoHumanForGuest (CAPIT.PAS:170)
        {
            ui.SetImage("IMG_LEADER", null, UiImageAlign.Fit); // CAPIT.PAS:172 — empty face
            ui.SetText("TXT_LEADER_NAME", ""); // CAPIT.PAS:173
            ui.SetText("TXT_LEADER_STATS", ""); // CAPIT.PAS:174
            return;
        }

        // FillSituationForGuest (CAPIT.PAS:154): the leader's name or type.
        StackLook? look = context.Session.Looks.Stacks
            .FirstOrDefault(s => s.Id.Equals(stack.Id, StringComparison.OrdinalIgnoreCase));
        // A recorded leader name wins only when it is non-empty. Otherwise the unit type's name is
        // shown.
        string name = !string.IsNullOrEmpty(look?.LeaderName)
            ? look!.LeaderName! // CAPIT.PAS:158
            : (context.UnitName(leader.TypeId)); // CAPIT.PAS:164

        // GuestFace (CAPIT.PAS:126): the panel face of the leader's type, masked when dead
        // and tinted when wounded.
        ui.SetImage("IMG_LEADER", UiFrameRef.Mirrored(CapitalGuestFace.Of(context, leader)), UiImageAlign.Fit);
        ui.SetText("TXT_LEADER_NAME", UiTemplate.Fill(context.Text(NameLine), ("NAME", name)));

        // CAPIT.PAS:165–166: the movement left and the day's allowance, colored by whether any is left.
        int allowance = context.Session.DayAllowance(stack);
        // Zero movement left picks the other color text. Any positive remainder shares one color.
        string color = context.Text(stack.Move == 0 ? "X005TA0398" : "X005TA0397");
        ui.SetText("TXT_LEADER_STATS", context.Text("X005TA0396")
            .Replace("%COLOR%", color, StringComparison.Ordinal)
            .Replace("%MOVE1%", stack.Move.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal)
            .Replace("%MOVE2%", allowance.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal));
    }
}

/// <summary>The guest hero's portrait (CAPIT.PAS:126 GuestFace): the panel face of his type;
/// a dead hero is drawn through the dead mask of his size class, a wounded one is tinted red
/// by the share of toughness he has left.</summary>
public static class CapitalGuestFace
{
    private static readonly UiColor Wounded = new(255, 0, 0);

    /// <summary>The portrait frame of the leader of the guest's stack.</summary>
    public static string Of(WindowContext context, MapUnit leader)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(leader);
        string panel = context.Faces.PanelName(leader.TypeId); // CAPIT.PAS:122 FACEPICTURE(LEAD.TYPE)
        string large = context.Faces.Panel(leader.TypeId);
        // The large dead mask is used only when the panel name does not end in FACES and the rules
        // mark the type as not small. Without a book, or for an unknown type, the small mask is
        // used.
        if (leader.Hp <= 0) // CAPIT.PAS:138
            return UiFrameRef.Masked(large,
                !panel.EndsWith("FACES", StringComparison.OrdinalIgnoreCase)
                && (context.Session.Book?.Rules.Units.TryGetValue(leader.TypeId, out Rules.Battle.UnitType? t) == true && !t.SizeSmall)
                    ? "MASKDEADL" : "MASKDEADS"); // CAPIT.PAS:142—143
        // Without a book the toughness is 0, so the portrait is returned untinted.
        int toughness = context.Session.Book is null ? 0 : context.Session.HpMax(leader);
        // The tint share is in whole percent, rounded down: 30 HP of 120 gives 30*100/120 = 25.
        return toughness > 0 && leader.Hp < toughness // CAPIT.PAS:153
            ? UiFrameRef.Tinted(large, Wounded, leader.Hp * 100 / toughness) // CAPIT.PAS:152/154
            : large; // CAPIT.PAS:160
    }
}
