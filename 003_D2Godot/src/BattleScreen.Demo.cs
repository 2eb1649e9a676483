/*
 * Runs a scripted check of an already built battle screen, choosing its probes by command-line
 * user arguments and printing diagnostic lines as it goes. Demo waits a few frames, records the
 * unit and sprite counts, prints panel and hover readings, then runs each requested probe; some
 * probes change session units for a moment and put part of those changes back. It then switches
 * the session to automatic play, waits until playback stops, prints playback, memory and outcome
 * summaries and quits with an exit code. The screenshot is saved before autoplay or, with --after,
 * after it.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using D2.Data;
using D2.Data.Gfx;
using D2.Rules.Battle;
using Godot;
using STimer = Godot.Timer;
using Font = Godot.Font;

namespace D2.Godot;

/// <summary>Боевой экран одного эпизода: поле со спрайтами и тень сеанса <see cref="BattleSession"/>.</summary>
public partial class BattleScreen : Node
{
    /// <summary>Прогон собранного экрана вручную по ключам командной строки: подписи, наведение,
    /// плашка и проверки (<c>--card</c>, <c>--rmb</c>, <c>--item</c>, <c>--refusal</c>, <c>--marks</c>,
    /// <c>--cursor</c>, <c>--d1</c>, <c>--sides</c>, <c>--hover</c>, <c>--flash</c>, <c>--resolve</c>,
    /// <c>--synth</c>), затем автобой и итоговая сводка; снимок <paramref name="shot"/> делается до
    /// автобоя или, с <c>--after</c>, после него.</summary>
    async Task Demo(string shot)
    {
        // Start time feeds the ms figure in the last summary line.
        var start = DateTime.UtcNow;
        var args = OS.GetCmdlineUserArgs();
        // Three processed frames pass before the field is read, so pending node changes take
        // effect; the same wait follows each probe that alters the screen.
        for (var i = 0; i < 3; i++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        // Both counts are taken here, before any probe or autoplay, and are the ones reported and
        // tested at exit.
        var units = _session.State.Units.Count(u => u.OnField);
        var sprites = _field.Shown;
        GD.Print($"battle panel полосы={string.Join(",", _field.MeterLines)} значков={_field.PanelIcons} рамки={string.Join(",", _field.PanelFrames)}");
        // Hovering the first on-field unit and then null lets the hover mark count be printed and
        // the hover cleared again.
        _field.Hover(_session.State.Units.FirstOrDefault(u => u.OnField));
        GD.Print($"battle hover меток={_field.HoverMarks}");
        _field.Hover(null);
        // Read once and used by both screenshot branches.
        var after = args.Contains("--after");
        if (args.Contains("--card"))
        {
            Card(_session.State.Units.FirstOrDefault(u => u.OnField));
            for (var i = 0; i < 3; i++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        }
        GD.Print(VisibleLine());
        if (args.Contains("--rmb")) await CheckHeldCard();
        if (args.Contains("--item")) await CheckItemDrag();
        // AI steps run until the battle ends or the player must act, so the block below sees a
        // player unit in Current.
        if (args.Contains("--refusal")) while (!_session.Finished && !_session.WaitsPlayer) _session.AiStep();
        if (args.Contains("--refusal") && _session.WaitsPlayer && _session.Current is { } check &&
            _session.State.Rules?.Attacks.Values.FirstOrDefault(a => a.Class == AttackClass.Revive) is { } harmless)
        {
            // A revive attack and a zero-Hp revived target are set up only for this one
            // refusal attempt; Hp, Revived and the attack are put back afterwards.
            var oldAttack = check.Attack;
            check.Attack = harmless;
            // First throws if no living on-field unit exists with the opposite Attacker flag.
            var target = _session.State.Units.First(u => u.Attacker != check.Attacker && u.OnField && u.Alive);
            var hp = target.Hp;
            // Zero Hp plus Revived on an enemy is the first refusal case; the printed window shows
            // whether TryTarget raised a message box.
            target.Hp = 0;
            target.Revived = true;
            TryTarget(target);
            for (var i = 0; i < 3; i++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            GD.Print($"battle refusal враг окно={(_message is null ? "-" : "DLG_MESSAGE_BOX")}");
            target.Hp = hp;
            target.Revived = false;
            // The added ally takes the lowest slot from 0 to 5 not used on its side, e.g. with
            // slots 0, 1 and 3 taken it gets 2; First throws when all six are taken.
            var add = new BattleUnit { Id = "CHECK-ALLY", Type = check.Type, Attack = check.Attack, Attack2 = check.Attack2, Attacker = check.Attacker, Slot = Enumerable.Range(0, 6).First(s => !_session.State.Units.Any(u => u.Attacker == check.Attacker && u.Slot == s)), HpMax = check.HpMax, Hp = 0, Revived = true };
            _session.State.Units.Add(add);
            TryTarget(add);
            for (var i = 0; i < 3; i++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            GD.Print($"battle refusal окно={(_message is null ? "-" : "DLG_MESSAGE_BOX")}");
            // Clicking OK on the box, if one is open, lets the next print show whether _message
            // was cleared.
            _message?.Step("click BTN_OK", out _);
            for (var i = 0; i < 3; i++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            GD.Print($"battle refusal closed окно={(_message is null ? "-" : "DLG_MESSAGE_BOX")}");
            _session.State.Units.Remove(add);
            check.Attack = oldAttack;
        }
        if (args.Contains("--marks"))
        {
            // The first on-field unit with Attacker set gets a damage boost, paralysis, defence
            // and a short poison dot, so the panel shows status icons and a tint.
            var left = _session.State.Units.First(u => u.Attacker && u.OnField);
            left.BoostDamageLevel = 2;
            left.Paralyzed = true;
            left.Defending = true;
            left.Dots.Add(new DotEffect { Class = AttackClass.Poison, Damage = 1, AppliedRound = _session.Round, Long = false });
            Refresh();
            for (var i = 0; i < 3; i++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            GD.Print($"battle panel marks значков={_field.PanelIcons} подкраска={BattlePanel.Tint(left).Whole}");
            // Marking every living on-field unit, from both sides, and rebuilding the field lets
            // marks be counted across both groups.
            _field.Marked = [.. _session.State.Units.Where(u => u.OnField && u.Alive)];
            _field.Build(_scene, _session.State, _place);
            GD.Print($"battle both groups меток={_field.FieldMarks} целей={_field.Marked.Count}");
            left.Paralyzed = false;
            left.Dots.Clear();
        }
        if (args.Contains("--cursor"))
        {
            while (!_session.Finished && !_session.WaitsPlayer) _session.AiStep();
            Refresh();
            // The cursor check needs a current unit and at least one target; otherwise it prints
            // nothing.
            if (_session.Current is { } attacker && _session.Targets().FirstOrDefault() is { } target)
            {
                // по подобию врага курсор цели, затем своего подобия курсор своей стороны; вне поля возвращается обычный курсор
                Pointer(Centre(target));
                var aim = _cursor.Current ?? "-";
                Pointer(Centre(attacker));
                var own = _cursor.Current ?? "-";
                Pointer(new Vector2(400, 20));
                GD.Print($"battle cursor цель={aim} свой={own} вне={_cursor.Current ?? "-"} кадров={_cursor.Frames}");
            }
        }
        if (args.Contains("--d1"))
        {
            await CheckInterface();
        }
        if (args.Contains("--sides"))
        {
            await CheckSides();
        }
        if (args.Contains("--hover"))
        {
            CheckHover();
        }
        if (args.Contains("--flash"))
        {
            await CheckFlashes();
        }
        if (args.Contains("--resolve"))
        {
            await CheckResolve();
        }
        // The --synth value, when MapSource.Arg finds one, names the zone passed to CheckSynth.
        if (MapSource.Arg(args, "--synth") is { } zone)
        {
            await CheckSynth(zone);
        }
        // Without --after the image shows the screen with all probe changes still applied.
        if (shot is not null && !after)
        {
            GetViewport().GetTexture().GetImage().SavePng(shot);
        }
        // Auto hands every turn to the AI; the loop below waits until _playing turns false, then
        // three more frames.
        _session.Auto = true;
        Continue(200);
        while (_playing) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        for (var i = 0; i < 3; i++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        if (shot is not null && after)
        {
            GetViewport().GetTexture().GetImage().SavePng(shot);
        }
        GD.Print($"battle panel end полосы={string.Join(",", _field.MeterLines)} значков={_field.PanelIcons} надписи={string.Join(",", _field.NoteLines).Replace(' ', '_')}");
        // 1048576 is 1024 × 1024 bytes, so 3145728 bytes prints as 3.0.
        const double BytesPerMb = 1048576.0;
        // Invariant formatting keeps a dot as the decimal separator whatever the system culture.
        GD.Print(FormattableString.Invariant($"battle playback шагов={StepsShown} действий={_field.ActionsStarted} повторов={_field.ActionRepeats} ") +
                 FormattableString.Invariant($"синхронно_макс={SyncMsMax:0} портреты={string.Join(",", _field.PanelUnits)} {CorpseLine()} ") +
                 FormattableString.Invariant($"костей_на_поле={_field.CorpsesShown} черепов={_field.DeadMasks} видеопамять_мб={GfxTextures.Bytes / BytesPerMb:0.0}"));
        GD.Print($"battle units={units} sprites={sprites} missing={_scene.Missing.Count} round={_session.Round} " +
                 $"turns={_session.Log.Count} card={(CardShown ? 1 : 0)} winner={_session.Winner ?? "-"} " +
                 $"фильтр={(int)_field.TextureFilter} ms={(DateTime.UtcNow - start).TotalMilliseconds:F0}" + (shot is null ? "" : $" shot={shot}"));
        // Exit code 0 only when sprites were shown at the start, no scene textures are missing and
        // the battle finished; anything else gives 1.
        GetTree().Quit(sprites > 0 && _scene.Missing.Count == 0 && _session.Finished ? 0 : 1);
    }
}
