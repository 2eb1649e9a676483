/*
 * Drives the save-game screen. Open scans the save directory and pre-fills the name field with the
 * default title. Picking a list row copies that slot's title and description. The save button
 * writes the current game under the typed title and records the file path in Saved. The screen
 * then rescans, and slot deletion stays disabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using D2.Data.Menu;
using D2.Data.Ui;

namespace D2.Data.Play;

/// <summary>Поведение экрана SaveGame.glqa0.</summary>
public sealed class SaveGameLogic(string dir, Func<GameState> current, string defaultTitle)
    : IScreenLogic
{
    private const string List = "TLBOX_SAVE_LIST";
    private const string Edit = "EDIT_SAVE_EDIT";
    private const string Description = "TXT_DESCRIPTION";

    /// <summary>
    /// Slots from the last Refresh; list indices point into this array, so it is replaced together
    /// with the list items.
    /// </summary>
    private IReadOnlyList<SaveSlot> _slots = Array.Empty<SaveSlot>();

    /// <summary>Путь к записанному слоту или null.</summary>
    public string? Saved { get; private set; }

    /// <summary>Сканирует каталог и показывает слоты с описанием первого.</summary>
    public void Open(UiScreenState ui)
    {
        Refresh(ui);
        ui.SetText(Edit, defaultTitle);
    }

    /// <summary>Переход по выбранной строке и запись текущей партии по кнопке.</summary>
    public void Handle(UiEvent e, UiScreenState ui)
    {
        switch (e)
        {
            case UiListSelected s when s.Element == List:
                // Indices at or past the slot count are ignored instead of throwing.
                if (s.Index >= _slots.Count) return;
                ui.SetText(Edit, _slots[s.Index].Title);
                ui.SetText(Description, SaveText.Describe(_slots[s.Index]));
                break;
            case UiClicked c when c.Element == "BTN_SAVE":
                // Null or blank input falls back to defaultTitle, e.g. "  " becomes defaultTitle.
                var title = (ui.TextOf(Edit) ?? "").Trim();
                if (title.Length == 0) title = defaultTitle;
                var path = SaveSlots.PathFor(dir, title);
                GameSave.Write(path, current(), title);
                Saved = path;
                // Rescans so the new slot shows up; the description resets to the first slot.
                Refresh(ui);
                break;
        }
    }

    /// <summary>Кнопка удаления слота на этом экране недоступна.</summary>
    public bool Allows(string element, UiScreenState ui)
        => element != "BTN_DELETE_SLOT";

    private void Refresh(UiScreenState ui)
    {
        _slots = SaveSlots.List(dir);
        ui.SetItems(List, _slots.Select(SaveText.Row).ToList());
        // An empty directory leaves the description blank.
        ui.SetText(Description, _slots.Count > 0 ? SaveText.Describe(_slots[0]) : "");
    }
}
