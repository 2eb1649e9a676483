/*
 * Partial state and small helpers for the map screen: AI wait state, display settings, open UI
 * screens and dialogs, overlay, gift and upgrade queues, aim marks and cached textures. The
 * helpers keep the main map and minimap centred together, start a screen change at most once, and
 * look up sites and stacks through the shared map model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using D2.Data.Map;
using D2.Data.Menu;
using D2.Data.Ui.Windows;
using D2.Rules.Map;

namespace D2.Godot;

public partial class MapScreen : Node
{
    private AiWaitState _waitState = AiWaitState.Empty;
    private MapSettings _settings = new MapSettings(1, 1, true, 83, 80, 66, 3, false, false, true, true, true, 2, true, false, "sharp", true, true, true, true, false, true, true, false, 0, true);
    private readonly List<UiScreenView> _screens = new();
    private string _faceName = ""; // имя лица для портрета
    private string _faceKey = "";
    private IReadOnlyDictionary<string, string> _strings = new Dictionary<string, string>();
    private string _cursorName = "";

    private void CenterMapOn((int, int) cell)
    {
        // The main map and minimap are given the same cell, so both views stay centred on it.
        _map.CenterOn(cell);
        _mini.Centre = cell;
        _mini.Place();
    }

    /// Переход на другой экран только через LoadRequested; повторный вызов
    /// ничего не делает.
    private void RequestLoad(string path)
    {
        // The flag is set before the event fires, so a handler that calls back here returns at
        // once instead of loading twice.
        if (_leaving) return;
        _leaving = true;
        GD.Print("dialog load " + path);
        // With no subscribers nothing loads, but the flag stays set and every later request is
        // ignored.
        LoadRequested?.Invoke(path);
    }

#region Windows
    private IReadOnlyList<AimMark> _exchangeMarks = System.Array.Empty<AimMark>();
    private readonly Queue<GiveItemLogic> _givenQueue = new();
    private readonly Queue<(string, IScreenLogic Logic, string)> _overlayQueue = new();

    /// Своё сооружение под пару видов площадок.
    private bool IsOwnSite(MapSite f)
    {
        // Only a capital or a village counts, and the owner name is compared with the viewer
        // ignoring case.
        return f.Kind is SiteKind.Capital or SiteKind.Village
            && f.Owner.Equals(_map.Viewer, System.StringComparison.OrdinalIgnoreCase);
    }

    private string SiteLine(MapSite f)
    {
        // For site S1, a capital whose entrance is (4,7) and which has no stack, the result is
        // "S1:Capital@4,7:гость=-". A missing entrance prints "-".
        var at = PathFinder.EntranceOf(_map.Map, f.Id);
        return $"{f.Id}:{f.Kind}@{(at is {} e ? $"{e.Item1},{e.Item2}" : "-")}" +
            $":гость={(f.StackId.Length > 0 ? f.StackId : "-")}";
    }

    /// Первый стек среди объектов клетки, иначе null.
    private string StackAt((int, int) c)
    {
        // A cell with no entry in Plan has no stack.
        if (!_map.Map.Plan.TryGetValue(c, out var ids))
            return null;
        // Ids are checked in their stored order, and the first one that is a key of Stacks wins.
        // If none is, FirstOrDefault gives null.
        return ids.FirstOrDefault(_map.Map.Stacks.ContainsKey);
    }
#endregion

    private string _overlayClose = "";
    private readonly Dictionary<IScreenLogic, Action<string>> _overlayAnswers = new();
    private readonly HashSet<string> _named = new(StringComparer.OrdinalIgnoreCase);
    private (string, int) _turnShown = ("", -1);
    private readonly Queue<string> _upgradeQueue = new();

    private readonly MapPalette _palette = new();
    private bool _screensVisible = true;

    private IReadOnlyList<AimMark> _rodMarks = System.Array.Empty<AimMark>();
    private string _rodCursor = "-";

    private readonly Dictionary<string, Texture2D> _aimTextures = new();
    private readonly List<UiScreenView> _dialogViews = new();
    private readonly List<IScreenLogic> _logics = new();
    private readonly Dictionary<string, TurnSummaryWatch> _summaryWatches = new(StringComparer.OrdinalIgnoreCase);

    private static readonly string[] CoveredPalette = { "BTN_REPORT", "BTN_QUESTLOG", "BTN_OPTIONS" };
    private static readonly (string, string)[] Panels =
    {
        ("DLG_ISO", "IMG_MAIN"),
        ("DLG_ISO_PAL", "IMG_RESOURCE"),
        ("DLG_STRATEGIC", "IMG_PALETTE"),
    };
    /// <summary>
    /// Static, so every MapScreen shares one face-mask cache, keyed by name ignoring case.
    /// </summary>
    private static readonly Dictionary<string, (byte[], int, int)?> _faceMasks = new(StringComparer.OrdinalIgnoreCase);
}
