/*
 * Runs map effects one at a time: battle start, noble theft, spells, deaths, stack creation, owner
 * change, mountain removal and screen shake. PlayEffect stops any running effect, puts frame
 * sprites on two layers created on first use, one beneath the objects node and one on top, starts
 * the sounds and resets the frame clock. StepSpell, called each frame, advances frames, fires the
 * optional middle callback at the half-way frame and stops at the end. StopSpell frees the
 * sprites, reports end or cut to PortProbe and runs a middle callback that has not fired yet, so
 * its map change still happens. SpellPlaying gates QueueEffect and the pending attack.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using D2.Data.Gfx;
using D2.Data.Map;
using D2.Rules.Map;
using Godot;

namespace D2.Godot;

public partial class MapView
{
    public bool PlayBattleStart(int x, int y, float speed = 1f, string? attacker = null)
    {
        // The noble variant is chosen when the attacker's leader is alive and of book category 1;
        // false comes back when the animation or all its frame files are missing.
        var noble = attacker != null && IsNoble(attacker);
        var anim = GameData.Content.Gfx.Anim("IsoCmon", noble ? "ANOBLE" : "ABATTLE");
        if (anim == null)
            return false;
        if (!PlayEffect([(anim, true)], x, y, speed, [(Archive, noble ? "SNOBLE" : "SBATTLE", 1f)], null, cls: "CMidAnim2Battle"))
            return false;
        GD.Print($"battlestart в=({x},{y}) кадров={_spellLength}{(noble ? " знатный" : "")}");
        return true;
    }

    public bool PlayNoble(string thief, int x, int y, float speed = 1f)
    {
        if (!Map.Stacks.TryGetValue(thief, out var stack))
            return false;
        var anim = GameData.Content.Gfx.Anim("IsoCmon", "ANOBLE");
        if (anim == null)
            return false;
        // The effect is centred halfway between the thief's cell and the target cell instead of on
        // the target.
        var between = (CellCentre(stack.X, stack.Y) + CellCentre(x, y)) / 2f;
        if (!PlayEffect([(anim, true)], x, y, speed, [(Archive, "SNOBLE", 1f)], null, between, "CMidAnim2Battle", thief))
            return false;
        GD.Print($"noble {thief} вор=({stack.X},{stack.Y}) цель=({x},{y}) кадров={_spellLength}");
        return true;
    }

    private bool IsNoble(string stackId) =>
        Map.Stacks.TryGetValue(stackId, out var stack) &&
        Map.Units.TryGetValue(stack.LeaderId, out var leader) && leader.Hp > 0 &&
        Session.Book is { } book && book.CategoryOf(leader.TypeId) == 1;

    private static Vector2 CellCentre(int x, int y)
    {
        // The (32, 16) offset from the cell origin is the point that effects and the noble
        // midpoint are centred on.
        var (ox, oy) = GroundGeometry.CellOrigin(x, y);
        return new Vector2(ox + 32f, oy + 16f);
    }

    private void StepPendingAttack()
    {
        // A pending attack or site visit fires only after every effect has finished. Avert selects
        // a visit instead of an attack.
        if (_pendingAttack is not { } pending || SpellPlaying)
            return;
        // Cleared before invoking so a handler that runs the step again cannot fire the same
        // attack twice.
        _pendingAttack = null;
        if (pending.Avert)
        {
            SiteVisited?.Invoke(pending.StackId, pending.City);
            return;
        }
        AttackRequested?.Invoke(pending.StackId, pending.City);
    }

    /// <summary>
    /// With --check among the user command-line args, effects run at CheckAiSpeed.
    /// </summary>
    private static float EffectSpeed =>
        Array.IndexOf(OS.GetCmdlineUserArgs(), "--check") < 0 ? 1f : CheckAiSpeed;

    public bool SpellPlaying => _spellFrame >= 0 || _spellSoundLeft > 0 || _shakeLeft > 0 || Scrolling || FogChanging;

    public bool ShowSpell(string spellId, int x, int y, bool shake, float speed)
    {
        // Shake ignores spellId and position and always reports success.
        if (!shake)
            return PlaySpell(spellId, x, y, speed);
        Shake(speed);
        return true;
    }

    public void Shake(float speed = 1f)
    {
        _shakeLeft = ShakeSteps;
        _shakeClock = 0;
        _spellSpeed = speed;
        _shakeStart = Time.GetTicksMsec();
        GD.Print($"shake шагов={ShakeSteps}");
    }

    private void StepShake(double delta)
    {
        if (_shakeLeft <= 0)
            return;
        _shakeClock += delta * _spellSpeed;
        // Each shake step lasts 0.066 s of scaled time; at speed 2 a 0.05 s frame adds 0.1,
        // consumes one step and leaves 0.034. At most one step is taken per frame.
        if (_shakeClock < 0.066)
            return;
        _shakeClock -= 0.066;
        _shakeLeft--;
        if (_shakeLeft == 0)
            PortProbe.Av?.MapAnim("end", "CMidAnim2Shake", null, null, null,
                (long)(Time.GetTicksMsec() - _shakeStart), ShakeSteps, null);
        // Each axis jumps to -1, 0 or 1 times 32 px horizontally or 16 px vertically; the last
        // step puts the camera back to zero.
        _camera.Offset = _shakeLeft == 0 ? Vector2.Zero
            : new Vector2(_shakeRandom.Next(-1, 2) * 32, _shakeRandom.Next(-1, 2) * 16);
    }

    /// <summary>Заклинание в клетке: его картинки идут одним движком — перед героем или за ним по его слою.</summary>
    public bool PlaySpell(string spellId, int x, int y, float speed = 1f)
    {
        var parts = SpellMapAnim.Parts(GameData.Content.Gfx, spellId);
        // Each part's Front flag picks the layer above or beneath the objects.
        if (!PlayEffect(parts.Select(p => (p.Anim, p.Front)).ToList(), x, y, speed, [(Archive, spellId, 1f)], null, cls: "CMidAnim2Spell"))
            return false;
        GD.Print($"spell {spellId} в=({x},{y}) картинок={_spellParts.Count} кадров={_spellLength} звук={_spellSoundLeft:0.###}");
        return true;
    }

    public bool PlayDeath(string stackId, int x, int y, float speed = 1f, bool tomb = false)
    {
        if (!Map.Stacks.TryGetValue(stackId, out var stack))
            return false;
        var hero = Map.Units.TryGetValue(stack.LeaderId, out var leader) ? leader.TypeId : "";
        // Book category 4 switches to the alternate gate animation and sound.
        var summon = Session.Book is { } book && book.CategoryOf(hero) == 4;
        var gate = GameData.Content.Gfx.Anim("IsoCmon", summon ? "G000UU9998DYIN8" : "G000UU9999DYIN8");
        if (gate == null)
            return false;
        var sounds = new List<(string, string, float)> { (Archive, summon ? "AUNN7788" : "AUNN7778", 1f) };
        if (hero.Length > 0)
            sounds.Add((Archive, hero + "KILL", AckVolume));
        // Halfway through, the stack is reloaded, and a tomb is drawn unless Looks already has one
        // in that cell.
        if (!PlayEffect([(gate, true)], x, y, speed, sounds, () =>
        {
            Reload(stackId);
            if (tomb && !Looks.Tombs.Any(t => t.X == x && t.Y == y))
                ShowTomb(x, y);
        }, CellCentre(x, y), "CMidAnim2Dying", stackId))
            return false;
        GD.Print($"death {stackId} в=({x},{y}) кадров={_spellLength} призыв={(summon ? 1 : 0)} могила={(tomb ? 1 : 0)} звук={_spellSoundLeft:0.###}");
        return true;
    }

    private void ShowTomb(int x, int y)
    {
        // Every tomb in _tombsShown is redrawn on the channel each call; cells on water use the
        // water sprite name.
        _tombsShown.Add((x, y));
        ShowLayered(TombChannel, [.. _tombsShown.Select(t => CellSprite("IsoCmon",
            Map.Contains(t.x, t.y) && Map.At(t.x, t.y).Ground == Ground.Water ? "G000TB0000W" : "G000TB0000G",
            t.x, t.y, TombCanvas, TombCanvas, GameData.Content.MapArt.Layer("TOMBS")))]);
    }

    private void DropShownTombs()
    {
        // Tombs that Looks now lists are dropped from the local list; if any went, the channel is
        // cleared and the remaining ones are redrawn through ShowTomb, which re-adds each to the
        // list.
        if (_tombsShown.Count == 0)
            return;
        var before = _tombsShown.Count;
        _tombsShown.RemoveAll(t => Looks.Tombs.Any(m => m.X == t.x && m.Y == t.y));
        if (_tombsShown.Count == before)
            return;
        var kept = _tombsShown.ToList();
        _tombsShown.Clear();
        ShowLayered(TombChannel, Array.Empty<MapSprite>());
        foreach (var (x, y) in kept)
            ShowTomb(x, y);
    }

    public bool PlayCreate(string stackId, int x, int y, float speed = 1f)
    {
        var parts = GameData.Content.Gfx.Anim("IsoCmon", "G000UU9999CREA8");
        if (parts == null)
            return false;
        // Reload(stackId) comes before the effect; Reload(null) follows at the midpoint, or at
        // once when the effect cannot play.
        Reload(stackId);
        if (!PlayEffect([(parts, true)], x, y, speed, [(Archive, "CREATSTK", 1f)],
            () => Reload(null), cls: "CMidAnim2CreateStack", obj: stackId))
        {
            Reload(null);
            return false;
        }
        GD.Print($"create {stackId} в=({x},{y}) кадров={_spellLength} звук={_spellSoundLeft:0.###}");
        return true;
    }

    public bool PlayOwnerChange(string stackId, string owner, int x, int y, float speed = 1f)
    {
        // A viewer-owned stack gets one animation and any other owner the other; this effect has
        // no sound.
        var name = string.Equals(owner, Viewer, StringComparison.OrdinalIgnoreCase) ? "G000UU9999COWNF" : "G000UU9999COWNE";
        var anim = GameData.Content.Gfx.Anim("IsoCmon", name);
        if (anim == null)
            return false;
        if (!PlayEffect([(anim, true)], x, y, speed, Array.Empty<(string, string, float)>(),
            () => Reload(null), cls: "CMidAnim2ChangeOwner", obj: stackId))
            return false;
        GD.Print($"owner {stackId} в=({x},{y}) картинка={name} кадров={_spellLength}");
        return true;
    }

    public bool PlayMountains(string zoneId, int x, int y, float speed = 1f)
    {
        // Apply runs at the midpoint, or directly when the animation is missing or cannot play, so
        // the map change happens either way; false is then returned so a queue moves on.
        void Apply()
        {
            GameAudio.Of(this).PlayFx(Archive, "OCCUPY", 1f);
            RefreshGround(false);
            Reload(null);
        }

        var parts = GameData.Content.Gfx.Anim("IsoCmon", "RMVMOUNTAIN7");
        if (parts != null && PlayEffect([(parts, true)], x, y, speed, Array.Empty<(string, string, float)>(), () => Apply(), CellCentre(x, y), "CMidAnim2Mountain", zoneId))
        {
            GD.Print($"mountains {zoneId} в=({x},{y}) картинка=RMVMOUNTAIN7 кадров={_spellLength}");
            return true;
        }
        Apply();
        return false;
    }

    public void QueueEffect(Func<bool> play)
    {
        // Each entry starts an effect and returns whether it played; when nothing is playing it
        // starts now, otherwise StepSpell starts it once SpellPlaying turns false.
        _effectQueue.Enqueue(play);
        if (!SpellPlaying)
            NextEffect();
    }

    private void NextEffect()
    {
        // Эффект вернул false — сразу следующий, а не затишье.
        while (_effectQueue.Count > 0 && !_effectQueue.Dequeue()())
        {
        }
    }

    private bool PlayEffect(IReadOnlyList<(GfxAnim Anim, bool Front)> parts, int x, int y, float speed, IReadOnlyList<(string Archive, string Name, float Volume)> sounds, Action? middle, Vector2? at = null, string cls = "CMidAnim2Animation", string? obj = null)
    {
        // Stopping first also runs the previous effect's pending middle callback before the new
        // effect replaces it.
        StopSpell();
        if (parts.Count == 0)
            return false;
        _spellUnder ??= SpellLayer("SpellsUnder", true);
        _spellOver ??= SpellLayer("SpellsOver", false);
        var center = at ?? CellCentre(x, y);
        foreach (var (part, front) in parts)
        {
            // Only frame files present on disk are used; a part with none is skipped, and if every
            // part is skipped no effect starts.
            var paths = GfxAssets.FramePaths(part, GameData.GfxRoot).Where(File.Exists).ToArray();
            var textures = paths.Select(Texture).ToArray();
            if (textures.Length == 0)
                continue;
            var sprite = new Sprite2D
            {
                Texture = textures[0],
                Centered = false,
                TextureFilter = TextureFilterEnum.Nearest,
                Position = center - textures[0]!.GetSize() / 2
            };
            GfxBlending.Apply(sprite, GfxAssets.BlendOf(part.Opacity));
            (front ? _spellOver : _spellUnder)!.AddChild(sprite);
            _spellParts.Add((sprite, textures!));
        }
        if (_spellParts.Count == 0)
            return false;
        // Length comes from the longest part's frame list, not from the files found, with a floor
        // of 1.
        _spellLength = Math.Max(1, parts.Max(p => p.Anim.Frames.Count));
        _spellFrame = 0;
        _spellClock = 0;
        _spellSpeed = speed;
        _spellMiddle = middle;
        // Kept so StopSpell can report class, cell, object and elapsed time.
        _anim = (cls, x, y, obj, Time.GetTicksMsec());
        _spellSoundLeft = 0;
        var audio = GameAudio.Of(this);
        // The longest sound sets _spellSoundLeft, so SpellPlaying stays true until it runs out
        // even after the frames end.
        foreach (var (archive, name, volume) in sounds)
            _spellSoundLeft = Math.Max(_spellSoundLeft, audio.PlayFx(archive, name, volume));
        return true;
    }

    private void StepSpell(double delta)
    {
        // The pending attack is checked before the queue, so it fires as soon as effects finish,
        // ahead of the next queued effect.
        StepPendingAttack();
        if (!SpellPlaying && _effectQueue.Count > 0)
            NextEffect();
        StepShake(delta);
        if (_spellSoundLeft > 0)
            _spellSoundLeft -= delta * _spellSpeed;
        if (_spellFrame < 0)
            return;
        _spellClock += delta * _spellSpeed;
        // Several frames can pass in one call; the frame check ends the loop once StopSpell sets
        // _spellFrame to -1.
        while (_spellClock >= SpellFrameSeconds && _spellFrame >= 0)
        {
            _spellClock -= SpellFrameSeconds;
            _spellFrame++;
            // The middle fires at integer half of the length: length 9 fires at frame 4. With
            // length 1, frame 1 is reached first, so StopSpell runs the callback instead.
            if (_spellFrame == _spellLength / 2)
            {
                var middle = _spellMiddle;
                if (middle != null)
                {
                    _spellMiddle = null;
                    middle();
                }
            }
            // The last frame index is never shown: length 9 stops when frame 8 is reached.
            if (_spellFrame >= _spellLength - 1)
            {
                StopSpell();
                return;
            }
            foreach (var (sprite, textures) in _spellParts)
            {
                // A part shorter than the effect is hidden once it reaches its own last texture.
                if (_spellFrame >= textures.Length - 1)
                    sprite.Visible = false;
                else
                    sprite.Texture = textures[_spellFrame];
            }
        }
    }

    private void StopSpell()
    {
        if (_anim is { } anim)
        {
            _anim = null;
            // "end" when the last frame was reached, otherwise "cut", as when a new effect
            // replaces a running one.
            PortProbe.Av?.MapAnim(_spellFrame >= _spellLength - 1 ? "end" : "cut", anim.Cls, anim.X, anim.Y, anim.Obj,
                (long)(Time.GetTicksMsec() - anim.Start), Math.Max(0, _spellFrame), _spellLength);
        }
        foreach (var (sprite, _) in _spellParts)
            sprite.QueueFree();
        _spellParts.Clear();
        _spellFrame = -1;
        // A middle callback that has not fired yet runs here, so an effect cut short still applies
        // its change.
        var pending = _spellMiddle;
        if (pending != null)
        {
            _spellMiddle = null;
            pending();
        }
    }

    private Node2D SpellLayer(string name, bool under)
    {
        var layer = new Node2D { Name = name };
        AddChild(layer);
        // The under layer takes _objects' index, which places it before the objects and draws it
        // beneath them; the over layer stays last and draws on top.
        if (under)
            MoveChild(layer, _objects.GetIndex());
        return layer;
    }
}
