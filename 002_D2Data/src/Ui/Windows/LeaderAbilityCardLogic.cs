/*
 * Shows a leader ability card. Open fills one text field from a template with the ability's name
 * and description. Either mouse release queues a close request, which the caller collects through
 * TakeRequest.
 */
using System;
using D2.Data.Menu;

namespace D2.Data.Ui.Windows;

/// <summary>
/// Карта навыка вожака (DLG_R_C_LEADERABIL): название и описание навыка.
/// </summary>
public sealed class LeaderAbilityCardLogic : IWindowLogic
{
    public const string Screen = "DLG_R_C_LEADERABIL";

    private readonly WindowContext C;
    private readonly string _nameTxt;
    private readonly UiRequests _requests = new();

    public LeaderAbilityCardLogic(WindowContext context, string nameTxt)
    {
        C = context;
        _nameTxt = nameTxt;
    }

    public UiRequest TakeRequest() => _requests.Take();

    public string Summary => "навык=" + _nameTxt;

    public void Open(UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        // The description slot is left empty when HeroSkills.Describe returns null for this
        // ability.
        ui.SetText("TXT_INFO", UiTemplate.Fill(C.Text("X005TA0911"),
            ("NAME", C.Text(_nameTxt)),
            ("DESC", HeroSkills.Describe(_nameTxt) is { } d ? C.Text(d) : "")));
    }

    public void Handle(UiEvent e, UiScreenState ui) { }

    public void RightRelease(int x, int y, UiScreenState ui) => Close();

    public void Release(int x, int y, UiScreenState ui) => Close();

    private void Close()
    {
        // Queues a close only when nothing is pending, so several clicks before the caller takes
        // the request still yield a single UiClose.
        if (_requests.Count == 0) { _requests.Add(new UiClose()); }
    }
}
