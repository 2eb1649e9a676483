using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using D2.Data.Map;
using D2.Data.Menu;
using D2.Data.Play;
using D2.Data.Ui;
using D2.Data.Ui.Windows;
using D2.Rules.Map;
using Godot;

namespace D2.Godot;

/// <summary>Экран карты: раскладка кадра, панели вокруг карты и бой игрока.</summary>
public partial class MapScreen : Node
{
    /// <summary>Строка интерфейса по id; неизвестный id — пустая строка.</summary>
    private string Text(string id) => _strings.GetValueOrDefault(id, "");

    /// <summary>Кадр экрана карты: окна хода, предложения курьера, срок строк чата, жезл после ходьбы и знамёна.
    /// Каждая часть сама ждёт боя, хода компьютера и открытых окон.</summary>
    public override void _Process(double delta)
    {
        if (!_placed || _leaving)
            return;
        PumpOverlays();
        CourierOffers();
        ExpireChat();
        RodAfterWalk();
        UpdateBanners();
    }

    /// <summary>Место элемента экрана в его координатах (кадры <c>DLG_ISO_VIEW</c>: карта, палитра, панель).</summary>
    private static UiRect Slot(UiScreen screen, string elementId) =>
        screen.Elements.FirstOrDefault(e => e.Id == elementId)?.Rect
        ?? throw new InvalidOperationException($"{screen.Id}: нет элемента {elementId}");

    /// <summary>Панель в кадре экрана карты: в месте <paramref name="at"/> (null — во весь кадр).</summary>
    private UiScreenView AddScreen(string id, Vector2? at, IScreenLogic? logic)
    {
        var view = new UiScreenView { Hosted = id, Name = id, SlotAt = at, SlotHost = _host, Logic = logic };
        AddChild(view);
        _screens.Add(view);
        return view;
    }

    /// <summary>Что показывают панель лидера и панель ресурсов: выбранный свой отряд, ход и казна зрителя.</summary>
    private MapPanelState PanelState()
    {
        var map = _map.Map;
        if (_map.Viewer is not { } viewer || !map.Players.TryGetValue(viewer, out var player))
            return MapPanelState.Empty;
        var state = MapPanelState.Empty with { Turn = map.Turn, Bank = player.Bank, CanNextLeader = _map.NextLeaders().Count > 0 };
        // Only a stack of the viewer's own with its leader on the map fills the leader half.
        if (_map.SelectedStack is not { } stack || !stack.Owner.Equals(viewer, StringComparison.OrdinalIgnoreCase)
            || !map.Units.TryGetValue(stack.LeaderId, out var leader) || Windows is not { } windows)
            return state;
        var name = _map.Looks.Stacks.FirstOrDefault(s => s.Id.Equals(stack.Id, StringComparison.OrdinalIgnoreCase))?.LeaderName;
        var face = Faces.Panel(leader.TypeId);
        return state with
        {
            LeaderName = name is { Length: > 0 } ? name : windows.UnitName(leader.TypeId),
            LeaderFace = face,
            MoveLeft = stack.Move,
            MoveMax = _map.DayAllowance(stack),
            CanExchange = _map.Session.CanExchange(stack.Id),
            Face = PanelFace.Of(windows, leader, face, (int)_faceSlot.Size.X),
            CanContinueMove = _map.CanContinueMove,
            CanDropRod = DropRodLogic.StartRefusal(windows, stack.Id) is null,
            CanWandScroll = WandScrollLogic.CanOpen(windows, stack.Id),
        };
    }

    /// <summary>Панели вокруг карты заново по состоянию партии: лидер, ресурсы, палитра, мини-карта.</summary>
    private void SyncPanels()
    {
        if (!IsInstanceValid(_map) || _map.Session is null)
            return;
        if (_panelView is not null)
        {
            _panel.Refresh(_panelView.State);
            _panelView.Sync();
        }
        if (_resourceView is not null)
        {
            _resources.Refresh(_resourceView.State);
            _resourceView.Sync();
        }
        if (PaletteView is { Logic: { } palette } pal)
        {
            palette.Open(pal.State);
            pal.Sync();
        }
        // The mini-map frame follows the cell in the middle of the map view.
        if (_mini is not null)
        {
            _mini.Centre = _map.CentreCell;
            _mini.Place();
        }
        SyncCapital();
        CoverPalette();
        UpdateHighlight();
    }

    /// <summary>
    /// Карта и панели вокруг неё. <paramref name="shown"/> — карта открыта и принимает мышь;
    /// <paramref name="playback"/> — закрытая панелью или окном карта остаётся видна и доигрывает ходы.
    /// Под открытыми окнами карта видна всегда; без обоих и без окон её закрывает бой.
    /// </summary>
    private void ShowMap(bool shown, bool playback = false)
    {
        var visible = shown || playback || _dialogViews.Count > 0;
        _mapBox.Visible = visible;
        // Aiming, drop, exchange and rod modes keep the map pointer off until they end, and so do the
        // capital and the diplomacy field while they cover the map.
        _map.PointerEnabled = shown && !Aiming && !CoversMap && _dropStack is null && _exchangeStack is null && _rodStack is null;
        _map.ScrollEnabled = shown;
        _map.RegionsPaused = !visible;
        _screensVisible = visible;
        foreach (var view in _screens)
        {
            view.Visible = visible;
            view.SetProcessUnhandledInput(shown);
        }
        ApplyResources();
        if (_mini is not null)
        {
            _mini.Visible = visible && !_palette.Land;
            // A window, an overlay or a battle over the minimap takes its clicks.
            _mini.MouseFilter = shown ? Control.MouseFilterEnum.Pass : Control.MouseFilterEnum.Ignore;
        }
        if (_face is not null)
            _face.Visible = visible && _face.Texture is not null;
        UpdateHighlight();
    }

    /// <summary>Раскладка кадра экрана карты в окне: кадр вписан целиком с сохранением пропорций.</summary>
    private void Place()
    {
        var size = GetViewport().GetVisibleRect().Size;
        var k = Mathf.Min(size.X / _host.X, size.Y / _host.Y);
        var at = (size - _host * k) / 2;
        _mapBox.Position = at + _mapRect.Position * k;
        _mapBox.Size = _mapRect.Size;
        _mapBox.Scale = new Vector2(k, k);
        if (_mini is not null)
        {
            _mini.Position = at + _miniRect.Position * k;
            _mini.Scale = new Vector2(k, k);
        }
        if (_face is not null)
        {
            _face.Position = at + (_faceSlot.Position + _faceOffset) * k;
            _face.Scale = new Vector2(k, k);
        }
        PlaceCapital(size, k);
    }

    /// <summary>Мини-карта в кадре <c>IMG_PALMAP</c> палитры; щелчок по ней переносит туда карту.</summary>
    private void BuildMiniMap(IReadOnlyList<UiScreen> screens, MapLooks looks, string? viewer)
    {
        var iso = screens.First(s => s.Id == View);
        var palette = Slot(iso, "IMG_RESOURCE");
        var frame = Slot(screens.First(s => s.Id == "DLG_ISO_PAL"), "IMG_PALMAP");
        _miniRect = new Rect2(palette.X + frame.X, palette.Y + frame.Y, frame.Width, frame.Height);
        _mini = new MiniMapView { Name = "MiniMap", Covered = PaletteCovers };
        // Without a viewer nothing is hidden.
        Func<int, int, bool> hidden = viewer is null ? (_, _) => false : (x, y) => _map.Scene?.Hidden(x, y) ?? false;
        _mini.Build(looks, GameData.Content.Gfx, GameData.GfxRoot, hidden, _miniRect.Size);
        _mini.Centre = _map.CentreCell;
        _mini.Place();
        _mini.Picked += cell => CenterMapOn(cell);
        AddChild(_mini);
        // Right under the palette, whose buttons over the picture keep their clicks (Covered); on
        // the first build the panels are added after it anyway.
        if (PaletteView is { } paletteView)
            MoveChild(_mini, paletteView.GetIndex());
        _mini.Visible = _screensVisible && !_palette.Land;
    }

    /// <summary>Кнопки панели лидера; переходы, которых нет среди приказов, — по навигатору панели.</summary>
    private void Commands(IReadOnlyList<UiEvent> events)
    {
        foreach (var ev in events)
        {
            if (ev is not UiClicked || _panelView is null) continue;
            var id = ev.Element;
            if (!_panel.Allows(id, _panelView.State) || !_panelView.State.IsEnabled(id)) continue;
            GD.Print($"panel click {id}");
            switch (id)
            {
                case "BTN_END_TURN": EndTurn(); return;
                case "BTN_CAPITAL": OpenCapital(); return;
                case "BTN_DIPLOMACY": OpenDiplomacy(); return;
                case "BTN_OPTIONS": OpenWindow("DLG_OPTIONS", OptionsLogic()); return;
                case "BTN_EXCHANGE": StartExchange(); return;
                case "BTN_DROP_ROD": StartDropRod(); return;
                case "BTN_WAND_SCROLL": OpenWandScroll(); return;
                case "BTN_CAST_SPELL": OpenSpellBook(); return;
                case "BTN_NEXT_LEADER": _map.NextLeader(); SyncPanels(); return;
                case "BTN_CONT_MOVE": _map.ContinueMove(); SyncPanels(); return;
            }
            var step = PanelNav.Activate(id);
            if (step == null) continue;
            GD.Print($"panel {step.Action} {step.From}.{step.Element} -> {step.Target ?? "-"}");
            if (step.Action == UiFlowAction.Open && step.Target is { } target)
            {
                // The window is shown by OpenWindow, so the navigator stays on the panel.
                PanelNav.Pop();
                OpenWindow(target, DialogLogic(target));
                return;
            }
        }
    }

    /// <summary>Бой игрока поверх карты: ход нападающего тратится, бой — своим экраном.</summary>
    private void OpenBattleNow(string attacker, string defender, int? variant)
    {
        var session = _map.Session;
        if (_battle is not null || session.Book is null) return;
        NoteAttack(attacker, defender);
        var state = session.StartBattle(attacker, defender);
        // In a sortie the roles swap, so the side is read off the battle, not off the order.
        var playerIsAttacker = _map.Viewer is { } viewer
            && session.Map.Stacks.TryGetValue(state.AttackerGroup, out var stack)
            && stack.Owner.Equals(viewer, StringComparison.OrdinalIgnoreCase);
        _battleEnded = false;
        ShowMap(false, false);
        _battle = new BattleScreen
        {
            Name = "Battle",
            Standalone = false,
            Prepared = state,
            Rules = session.Book.Rules,
            Rng = session.Rng,
            PlaceName = MapBattle.PlaceOf(session.Map, state.DefenderGroup),
            PlayerIsAttacker = playerIsAttacker,
            OwnsAttackerStack = MapBattle.OwnsAttackerStack(session.Map, state.AttackerGroup, _map.Viewer),
            BothHuman = HotseatCalls.BothHuman(session, state.AttackerGroup, state.DefenderGroup),
            Flipped = _settings.FlippedBattle,
            OwnName = session.OwnName,
            BackgroundVariant = variant ?? BackgroundDraw(session, state),
            CardLogic = BattleCard(),
            LevelMarks = BattleLevelMarks(),
        };
        _battle.Closed += CloseBattle;
        _battle.EndReached += EndBattleOnScreen;
        AddChild(_battle);
        GD.Print($"battle start attacker={state.AttackerGroup} defender={state.DefenderGroup} units={state.Units.Count} " +
                 $"place={_battle.PlaceName} bg={_battle.BackgroundVariant}");
    }

    /// <summary>Бой дошёл до конца: итог считается в партии, экран доигрывает его заметки и показывает опыт.</summary>
    private void EndBattleOnScreen()
    {
        if (_battle is not { } screen || _battleEnded) return;
        _battleEnded = true;
        // The snapshot is taken before the session settles the battle, so the end notes compare
        // the units as they fought.
        var before = screen.BeforeEnd();
        _map.Session.EndBattle(screen.Session.Log);
        screen.PlayEnd(before, _map.UnitRaceType, screen.ShowEnd);
    }

    /// <summary>Экран боя закрыт: итог — на карту, карта снова открыта; следующий бой событий — следом.</summary>
    private void CloseBattle()
    {
        var screen = _battle;
        if (screen is null) return;
        _battle = null;
        screen.Closed -= CloseBattle;
        screen.EndReached -= EndBattleOnScreen;
        // A screen closed before its end was reached still leaves a finished battle to settle.
        if (!_battleEnded) _map.Session.EndBattle(screen.Session.Log);
        _battleEnded = false;
        // The report is null unless the winner entered a site.
        var report = _map.Session.CommitBattle();
        GD.Print($"battle end winner={screen.Session.Winner ?? "-"} turns={screen.Session.Log.Count} " +
                 $"победа={(report?.Victory == true ? 1 : 0)} захват={(report?.Captured == true ? 1 : 0)}");
        RemoveChild(screen);
        screen.QueueFree();
        ShowMap(_dialogViews.Count == 0, true);
        _map.RefreshGround();
        _map.Reload();
        SyncPanels();
        var attacker = screen.Prepared?.AttackerGroup;
        if (screen.Paperdoll && attacker is not null) OpenPaperdoll(attacker);
        else if (report is { Entered: true, Captured: false }) OnEntered(report.SiteId);
        OpenEventBattle();
    }

    /// <summary>Окна начала хода в проверке: всплывающие закрыты <paramref name="dismiss"/>, апгрейды и имя лидера приняты.</summary>
    private async Task PastTurnWindows(Action dismiss)
    {
        // A window closed brings the next one up a few frames later: the day's notice, then the
        // leader's name, then the upgrades.
        for (int round = 0; round < 3; round++)
        {
            for (int i = 0; i < 3; i++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            dismiss();
            await AcceptUpgrades();
            AcceptLeaderName();
        }
    }

    /// <summary>
    /// Проверка экрана карты (<c>--check</c>): ждёт землю, проходит шаги <c>--clicks</c> (клетки «x,y»,
    /// <c>end</c> — конец хода с ходом ИИ, <c>card:x,y</c> — карточка клетки, <c>city:capital|village|id</c> — окно
    /// города, <c>given:item|spell|empty</c> — окно подаренного, <c>window:ID</c> — щелчок по
    /// элементу верхнего окна (без окон — панели карты), <c>next</c> — следующий лидер), пишет снимок
    /// <paramref name="shot"/> и строку итога.
    /// </summary>
    private async Task RunCheck(string? shot)
    {
        var lines = new List<string>();
        var ok = true;
        var began = DateTime.UtcNow;
        // Kept: a game that ends back at the menu takes this screen off the tree before the check ends.
        var tree = GetTree();
        while (!_map.GroundReady && (DateTime.UtcNow - began).TotalSeconds < 60)
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        if (!_map.GroundReady) { lines.Add("земля: ТАЙМАУТ"); ok = false; }
        // The game's first windows: a handover, a resume message, the day's notice, the leader's name.
        await PastTurnWindows(DismissPopups);

        // The script runs once per process, even when the screen is built again after a load.
        var steps = _clicksDone ? Array.Empty<string>() : (MapSource.Arg(OS.GetCmdlineUserArgs(), "--clicks") ?? "")
            .Split(';', StringSplitOptions.RemoveEmptyEntries);
        _clicksDone = true;
        foreach (var step in steps)
        {
            if (step is "end" or "конец")
            {
                EndTurn();
                for (int i = 0; i < 3; i++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                await AiTurnDone();
                // The computer's popups are closed while it moves; the new day's windows are left.
                await PastTurnWindows(DismissBeginTurn);
                lines.Add($"end день={_map.Map.Turn} ИИ={(_map.AiRunning ? "идёт" : "кончил")} {WindowLine()}");
                if (_map.AiFailed) ok = false;
            }
            else if (step == "next")
            {
                _map.NextLeader();
                SyncPanels();
                lines.Add($"next {_map.RouteLine()}");
            }
            else if (step.StartsWith("card:", StringComparison.Ordinal))
            {
                OpenCard(MapView.ParseCell(step[5..]));
                lines.Add(CardLine());
                CloseCard();
            }
            else if (step.StartsWith("given:", StringComparison.Ordinal))
            {
                var ids = GivenForCheck(step[6..]);
                lines.Add($"given {step[6..]} ids={ids} {WindowLine()}");
            }
            else if (step.StartsWith("window:", StringComparison.Ordinal))
            {
                // The window on top, an overlay first, takes a click on the element; with none, the
                // panel or field on the map that holds it.
                var top = _overlay ?? _dialogViews.LastOrDefault()
                    ?? _screens.LastOrDefault(s => s.State.Screen.Elements.Any(e => e.Id == step[7..]));
                top?.Step("click " + step[7..], out _);
                lines.Add($"window {top?.Hosted ?? "-"}.{step[7..]} {WindowLine()}");
                for (int i = 0; i < 3; i++) await ToSignal(tree, SceneTree.SignalName.ProcessFrame);
                if (_leaving) break;
            }
            else if (step.StartsWith("city:", StringComparison.Ordinal))
            {
                OpenCityForCheck(step[5..]);
                for (int i = 0; i < 3; i++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                lines.Add($"city {WindowLine()}");
            }
            else
            {
                var (x, y) = MapView.ParseCell(step);
                _map.Click(x, y);
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                var t0 = DateTime.UtcNow;
                while ((_map.Walking || _battle is not null) && (DateTime.UtcNow - t0).TotalSeconds < 30)
                {
                    // A battle opened by the walk is fought out at once.
                    if (_battle is { } battle && !battle.Session.Finished) battle.AutoFinish();
                    await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                }
                lines.Add($"click {x},{y} {_map.RouteLine()} {WindowLine()}");
            }
        }

        for (int i = 0; i < 5; i++) await ToSignal(tree, SceneTree.SignalName.ProcessFrame);
        if (shot is not null)
        {
            GetViewport().GetTexture().GetImage().SavePng(shot);
            lines.Add("shot=" + shot);
        }
        var panel = PanelState();
        GD.Print($"mapscreen scenario={_map.MapName.Replace(' ', '_')} viewer={_map.Viewer ?? "none"} день={panel.Turn} " +
                 $"лидер={(panel.LeaderName.Length > 0 ? panel.LeaderName.Replace(' ', '_') : "-")} ходы={panel.MoveLeft}/{panel.MoveMax} " +
                 $"золото={panel.Bank.Gold} {PaletteLine()} {WindowLine()} | " + string.Join(" | ", lines));
        tree.Quit(ok ? 0 : 1);
    }
}
