using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using D2.Data.Battle;
using D2.Rules.Battle;
using D2.Rules.Magic;
using Godot;

namespace D2.Godot;

public partial class BattleScreen : Node
{
    private static readonly string[] TurnButtons = ["BTN_DEFEND", "BTN_WAIT", "BTN_RETREAT", "BTN_RESOLVE", "TOG_AUTOBATTLE"];

    // Счётчики проверки кнопок (--synth K): когда начата, сколько раз «защита» гасла и зажигалась.
    DateTime begun;
    int dimmed, lit;
    bool wasOn;

    /// <summary>
    /// Курсор цели под точкой поля: при тащении предмета — его курсор; в ход игрока над юнитом — курсор
    /// атаки ходящего (перечёркнутый, если юнит не цель); иначе обычный.
    /// </summary>
    private void TargetCursor(Vector2 at)
    {
        _pointer = at;
        if (_cursor is null) return;
        if (_itemDrag is not null)
        {
            DragCursor(UnitAt(at, true));
            return;
        }
        if (!AwaitsHuman || !HumanTurn || _session.Current is not { } actor || UnitAt(at) is not { } over)
        {
            _cursor.ShowFrom(BattleCursors.Archive, BattleCursors.Default, BattleAnim);
            return;
        }
        bool allowed = _session.Targets().Any(u => ReferenceEquals(u, over));
        _cursor.ShowFrom(BattleCursors.Archive, BattleCursors.Of(actor.Attack.Class, allowed), BattleAnim);
    }

    /// <summary>
    /// Надписи и вспышки удара: урон и лечение по записям хода, вклад союзников и лечение иссушением.
    /// <paramref name="part"/> — номер атаки части анимации (null — всё сразу); союзники и иссушение идут
    /// с последней частью.
    /// </summary>
    private void Numbers(IReadOnlyList<TurnRecord> records, StrikeNotes before, IReadOnlyList<AllyNote> gained,
        IReadOnlyList<DrainHeal> healed, IReadOnlyList<TurnRecord>? shown, int? part)
    {
        var state = _session.State;
        var all = shown ?? records;
        IReadOnlyList<TurnRecord> strikes = part is { } attack ? [.. records.Where(r => r.Attack == attack)] : records;
        IReadOnlyList<TurnRecord> faces = part is { } face ? [.. all.Where(r => r.Attack == face)] : all;
        // The notes book each record's hp in turn, so the parts must come in attack order.
        var notes = before.After(strikes, state, Text).ToList();
        var flashes = before.Faces(faces, state).ToList();
        bool last = part is not { } p || records.Count == 0 || p == records.Max(r => r.Attack);
        if (last)
        {
            notes.AddRange(StrikeNotes.Allies(gained, Text));
            notes.AddRange(StrikeNotes.Drains(healed, Text));
            flashes.AddRange(StrikeNotes.AllyFaces(gained));
            flashes.AddRange(StrikeNotes.DrainFaces(healed));
        }
        bool first = part is not { } q || records.Count == 0 || q == records[0].Attack;
        ShowNotes((strikes.FirstOrDefault() ?? faces.FirstOrDefault())?.Target, notes, flashes, first);
    }

    /// <summary>
    /// Разрешения сессии — в кнопки хода: вне хода игрока они погашены. true — что-то изменилось и панель
    /// надо перерисовать.
    /// </summary>
    private bool SyncButtons()
    {
        if (_panel?.Logic is not BattleButtons buttons) return false;
        var key = (_session, _session.Current, _playing, _session.Finished, _message is not null,
            _session.Log.Count, _session.State.Round, _session.Allowed.Count);
        if (_buttonsKey == key) return false;
        _buttonsKey = key;
        foreach (string id in TurnButtons)
            _panel.State.SetEnabled(id, AwaitsHuman && _message is null && buttons.Allows(id, _panel.State));
        return true;
    }

    /// <summary>Что поле находит под точкой (x, y): id юнита или «-».</summary>
    private string HoverAt(int x, int y) => UnitAt(new Vector2(x, y))?.Id ?? "-";

    // ---- проверка --synth: общие шаги сценариев

    /// <summary>Окно сообщения держит щелчки: сценарий дальше не играет.</summary>
    private bool ClickSuspended => _message is not null;

    /// <summary>Юнит по id или по id типа; нет такого — null.</summary>
    private BattleUnit UnitById(string id) =>
        _session.State.Units.FirstOrDefault(u => u.Id.Equals(id, StringComparison.OrdinalIgnoreCase))
        ?? _session.State.Units.FirstOrDefault(u => u.Type.Id.Equals(id, StringComparison.OrdinalIgnoreCase))!;

    /// <summary>Дождаться, пока доиграют показы и ход снова ждёт игрока или бой кончен.</summary>
    private async Task RoundEnd()
    {
        var started = DateTime.UtcNow;
        do await Frames(1);
        while ((_playing || !_session.Finished && !_session.WaitsPlayer && !ClickSuspended)
            && (DateTime.UtcNow - started).TotalSeconds < 30);
    }

    /// <summary>Ходы ИИ до первого хода игрока, с их показом.</summary>
    private async Task Rounds()
    {
        if (!_session.Finished && !_session.WaitsPlayer) Continue(200);
        await RoundEnd();
        await Frames(3);
    }

    /// <summary>
    /// Играть до хода юнита, подходящего под <paramref name="match"/>: ходы ИИ идут своим чередом, свои
    /// неподходящие — защитой. false — бой кончился раньше или ход так и не настал.
    /// </summary>
    private async Task<bool> WaitFor(Func<BattleUnit, bool> match)
    {
        for (int guard = 0; guard < 400 && !_session.Finished && !ClickSuspended; guard++)
        {
            await RoundEnd();
            if (_session.Finished || ClickSuspended) break;
            if (_session.WaitsPlayer && _session.Current is { } unit)
            {
                if (match(unit)) return true;
                BeforeAction();
                _session.Defend();
            }
            Continue(200);
        }
        return false;
    }

    /// <summary>Счёт переключений кнопки «защита»: погасла или зажглась с прошлого взгляда.</summary>
    private void SampleButtons()
    {
        bool on = _panel!.State.IsEnabled("BTN_DEFEND");
        if (on == wasOn) return;
        if (on) lit++;
        else dimmed++;
        wasOn = on;
    }

    /// <summary>Предмет ходящего в ячейке <paramref name="slot"/> призывает.</summary>
    private bool IsSummonItem(int slot) => _session.ItemSummonSlots(slot).Count > 0;

    /// <summary>Первая ячейка предмета ходящего нужного рода; нет — −1.</summary>
    private int ItemSlot(ItemCategory category) => _session.Current is { } unit
        ? Enumerable.Range(0, unit.BattleItems.Count).FirstOrDefault(i => unit.BattleItems[i].Category == category, -1)
        : -1;
}
