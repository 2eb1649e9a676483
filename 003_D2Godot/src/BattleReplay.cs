/*
 * Replays one finished battle from a corpus journal as a Godot scene. _Ready picks the first
 * battle in the journal that has an End record and rebuilds its starting state from the port's
 * rules tables. BuildScene then places one idle sprite (or a coloured block) per unit, with an HP
 * label and a type label under it. Without --show the node prints the turn count and quits, which
 * serves as a headless check. With --show a timer calls Advance every 0.8 s; each call applies one
 * turn's HP values to the labels, and the node quits once the turns run out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Godot;
using D2.Data.Battle;
using D2.Data.Corpus;
using D2.Data.Gfx;
using D2.Rules.Battle;

namespace D2.Godot
{
    public partial class BattleReplay : Node2D
    {
        /// <summary>
        /// Timer period in seconds between replayed turns, so five turns take about four seconds.
        /// </summary>
        private const double TurnSeconds = 0.8;

        /// <summary>
        /// Index of the next turn for Advance to show; it only grows.
        /// </summary>
        private int _step;
        /// <summary>
        /// HP labels keyed by unit id, ignoring case, so the ids in a turn's HpAfter find their
        /// label regardless of letter case.
        /// </summary>
        private readonly Dictionary<string, Label> _hp =
            new(StringComparer.OrdinalIgnoreCase);
        private IReadOnlyList<ReplayTurn> _turns = Array.Empty<ReplayTurn>();

        // Базовая точка спрайта (GFX_BaseAttackPoint, как у GfxProbeView).
        private static readonly Vector2 FrameCenter = new(400, 300);

        public override void _Ready()
        {
            var args = OS.GetCmdlineUserArgs();
            // When there is no --journal argument, or it is the last argument with no value, the
            // bundled sample journal is used.
            var journal = ResolvePath(ArgValue(args, "--journal")
                ?? "../corpus/sample/one_battle.jsonl");
            if (!File.Exists(journal))
            {
                Fail($"журнал не найден ({journal})");
                return;
            }
            var dir = GameData.RulesDir;
            if (!Directory.Exists(dir))
            {
                Fail($"нет таблиц порта ({dir}); запустите tools/RulesImport");
                return;
            }

            try
            {
                // Only battles with an End record are replayed, and only the first of them.
                var battle = CorpusReader.Battles(journal).FirstOrDefault(b => b.End != null);
                if (battle == null)
                {
                    Fail("в журнале нет законченного боя");
                    return;
                }
                var rules = RulesLoader.Load(dir);
                // On failure, error carries the message that Fail prints.
                if (!CorpusBattleLoader.TryLoad(battle, rules, out var state, out var error))
                {
                    // Every failure path returns right after Fail, so no scene is built and no
                    // timer is started.
                    Fail(error);
                    return;
                }

                _turns = ReplayTurns.Of(battle);
                BuildScene(state, BaseUnits(dir));
            }
            catch (Exception e) when (e is IOException or System.Text.Json.JsonException)
            {
                Fail($"{e.GetType().Name}: {e.Message}");
                return;
            }

            // Headless: без --show выходим сразу, чтобы smoke проверил _Ready без ошибок.
            GD.Print($"turns: {_turns.Count}");
            if (!args.Contains("--show"))
            {
                GetTree().Quit();
                return;
            }
            // Autostart fires the first turn one period after the node enters the tree, then once
            // every period after that.
            var timer = new global::Godot.Timer { WaitTime = TurnSeconds, Autostart = true };
            timer.Timeout += Advance;
            AddChild(timer);
        }

        /// <summary>
        /// Prints the message to stderr and asks the tree to quit with exit code 1.
        /// </summary>
        private void Fail(string message)
        {
            GD.PrintErr($"BattleReplay: {message}");
            GetTree().Quit(1);
        }

        /// <summary>Спрайты бойцов с анимацией простоя (или цветной блок).
        /// HP-таблички и тип юнита — под спрайтами.</summary>
        private void BuildScene(BattleState state, IReadOnlyDictionary<string, string> baseUnits)
        {
            // Колонки оригинала: атакующие 1/3, защитники 2/3.
            foreach (var unit in state.Units)
            {
                // Attackers stand at x 330 and defenders at x 820, with each slot 90 px lower; for
                // example, slot 2 sits at y 280.
                var pos = new Vector2(unit.Attacker ? 330 : 820, 100 + unit.Slot * 90);
                var (frames, rect) = LoadIdle(unit.Type.GlobalId, unit.Attacker, baseUnits);
                if (frames != null)
                {
                    AddChild(new AnimatedSprite2D
                    {
                        Position = pos,
                        SpriteFrames = frames,
                        Autoplay = "idle",
                    });
                }
                else
                {
                    // Нет спрайта — цветной блок.
                    AddChild(new ColorRect
                    {
                        Position = pos - new Vector2(40, 60),
                        Size = new Vector2(80, 120),
                        Color = unit.Attacker ? Colors.SteelBlue : Colors.IndianRed,
                    });
                }
                var hp = new Label
                {
                    Text = $"{unit.Hp}/{unit.HpMax}",
                    // Под обрезкой кадра, по центру по горизонтали.
                    Position = pos + new Vector2(rect.Position.X + rect.Size.X / 2f,
                        rect.End.Y + 4) - FrameCenter - new Vector2(24, 0),
                };
                AddChild(hp);
                // A duplicate unit id keeps only the last label in the map, but both labels stay
                // in the scene.
                _hp[unit.Id] = hp;
                AddChild(new Label
                {
                    Text = unit.Type.Id,
                    Position = hp.Position + new Vector2(-30, 20),
                });
            }
        }

        private void Advance()
        {
            // After the last turn, the next tick quits the tree with exit code 0.
            if (_step >= _turns.Count)
            {
                GetTree().Quit();
                return;
            }
            var turn = _turns[_step++];
            foreach (var (id, hp) in turn.HpAfter)
            {
                if (_hp.TryGetValue(id, out var label))
                    label.Text = $"{hp}/{label.Text.Split('/')[1]}";
            }
            GD.Print(turn.Miss
                ? $"{_step}: {turn.Unit} miss"
                : $"{_step}: {turn.Unit} -> {turn.Target} dmg {turn.Damage}");
        }

        /// <summary>Кадры простоя <c>{UNIT}IDLEA1{A|D}00…</c>;
        /// unit-id без своей анимации берут её у базового юнита.</summary>
        private static (SpriteFrames Frames, Rect2I Rect) LoadIdle(
            string unitType, bool attacker, IReadOnlyDictionary<string, string> baseUnits)
        {
            GfxAssets gfx = GameData.Content.Gfx;
            string dir = attacker ? "A" : "D";
            // Animation names are upper-cased. For an attacker of type "u1" the name is
            // U1IDLEA1A00.
            var anim = gfx.Anim("BatUnits", $"{unitType.ToUpperInvariant()}IDLEA1{dir}00");
            // The base unit is only tried when the unit's own animation is absent.
            if (anim == null && baseUnits.TryGetValue(unitType, out var baseId))
                anim = gfx.Anim("BatUnits", $"{baseId.ToUpperInvariant()}IDLEA1{dir}00");

            // Frame files that do not exist on disk are dropped, so an animation with no files
            // falls back just like a missing one.
            var paths = anim == null
                ? new List<string>()
                : GfxAssets.FramePaths(anim, GameData.GfxRoot)
                    .Where(File.Exists).ToList();
            if (paths.Count == 0)
            {
                GD.PrintErr($"BattleReplay: нет кадров простоя {unitType} " +
                            "(python tools/gfx-assets/build_gfx_assets.py BatUnits)");
                // The fallback crop is an 80×260 box centred on FrameCenter horizontally, which
                // BuildScene uses for label placement.
                return (null, new Rect2I(360, 260, 80, 260));
            }

            var frames = new SpriteFrames();
            frames.AddAnimation("idle");
            frames.SetAnimationLoop("idle", true);
            frames.SetAnimationSpeed("idle", 10);
            Rect2I rect = default;
            foreach (var path in paths)
            {
                Image image;
                // A frame that throws or returns null is logged and skipped, and the rest still
                // load.
                try { image = GfxTextures.Canvas(path); }
                catch (Exception e)
                {
                    GD.PrintErr($"BattleReplay: кадр {path} не читается ({e.Message})");
                    continue;
                }
                if (image == null)
                {
                    GD.PrintErr($"BattleReplay: кадр {path} не читается");
                    continue;
                }
                // Непрозрачные пиксели первого кадра — одна обрезка для всей анимации.
                if (rect == default) rect = image.GetUsedRect();
                frames.AddFrame("idle",
                    ImageTexture.CreateFromImage(image));
            }
            // When every frame failed to load, the fallback crop is returned so placement matches
            // the coloured block.
            if (frames.GetFrameCount("idle") <= 0)
                return (null, new Rect2I(360, 260, 80, 260));
            return (frames, rect);
        }

        /// <summary>Юнит → базовый юнит (BASE_UNIT) из Gunits.dbf.</summary>
        private static Dictionary<string, string> BaseUnits(string dir)
        {
            // Keys ignore case because LoadIdle looks units up by the corpus type id.
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (!D2.Data.Dbf.GameTables.Has(dir, "Gunits.dbf"))
                return map;
            foreach (var row in D2.Data.Dbf.GameTables.Read(dir, "Gunits.dbf").Rows)
            {
                var baseUnit = row.GetString("BASE_UNIT");
                // Rows whose BASE_UNIT is G000000000 get no entry; if UNIT_ID repeats, the later
                // row overwrites the earlier one.
                if (!baseUnit.Equals("G000000000", StringComparison.OrdinalIgnoreCase))
                    map[row.GetString("UNIT_ID")] = baseUnit;
            }
            return map;
        }

        /// <summary>
        /// Takes the D2_GAME_DIR environment variable if it is set; otherwise it resolves the
        /// pristine game folder relative to the root.
        /// </summary>
        private static string GameDir() =>
            System.Environment.GetEnvironmentVariable("D2_GAME_DIR")
            ?? GameData.FromRoot(Path.Combine("..", "disciples-modding", "game-pristine"));

        private static string ResolvePath(string path) => GameData.FromProject(path);

        private static string ArgValue(string[] args, string name)
        {
            int index = Array.IndexOf(args, name);
            // Returns null when the flag is absent or is the last argument.
            return index < 0 || index + 1 >= args.Length ? null : args[index + 1];
        }
    }
}
