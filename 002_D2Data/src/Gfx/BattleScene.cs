/*
 * Works out, without drawing anything, which archive picture goes where and at what depth on the
 * 800x600 battle frame. Field cells, panel cells, big faces and item places are found by element
 * id on the UiScreen and then moved or mirrored through Layout. Unit frames, effects, deaths,
 * corpses, markers and place layers are found by building archive names from the injected
 * base-unit function, an action code and a side letter, then asking GfxAssets for an animation or
 * a still image. The results are BattleSprite records that carry the archive, the image, the
 * top-left corner, the layer and a source tag. Pictures that cannot be found are added to the
 * shared Missing list. Hit-testing uses the same cell geometry, so clicks land where the pictures
 * were placed.
 */
using System.Linq;
using D2.Data.Ui;
using D2.Rules.Battle;
using D2.Rules.Magic;

namespace D2.Data.Gfx;

/// <summary>
/// Содержимое боевой сцены: карта и экран задают места на 800x600, а здесь
/// к ним приложено то, что появляется в бою и уходит оттуда, — фон, юниты в
/// их позах и табло.
/// </summary>
/// <remarks>
/// Отрисовки здесь не делает ничего: объект лишь говорит, какая картинка и
/// где должна быть. Так одни и те же правила годятся для экрана и для компонента.
/// </remarks>
public sealed partial class BattleScene
{
    /// <summary>Ширина боевого кадра.</summary>
    public const int CanvasWidth = 800;

    /// <summary>Высота боевого кадра.</summary>
    public const int CanvasHeight = 600;

    /// <summary>
    /// Точка, которой ставится на место анимация шириной во весь кадр.
    /// </summary>
    public const int AnchorX = 400;

    /// <summary>Вторая половина той же точки.</summary>
    public const int AnchorY = 490;

    /// <summary>Слой фона: самый дальний, дальше него не уходит никто.</summary>
    public const int BackgroundLayer = 10;

    /// <summary>Слой переднего плана: самый ближний, перед ним не остаётся никто.</summary>
    public const int ForegroundLayer = 2000;

    /// <summary>Слой табло: поверх всего поля боя.</summary>
    public const int PanelLayer = 3000;

    /// <summary>Дополнительные строки под прямоугольником юнита, считающиеся попаданием по нему.</summary>
    public const int HitBelow = 32;

    /// <summary>Подслой анимации попадания над юнитом.</summary>
    public const int TouchSublayer = 1;

    /// <summary>Подслой эффектов и смерти над юнитом.</summary>
    public const int EffectSublayer = 6;

    /// <summary>Подслой тела погибшего: под юнитом.</summary>
    public const int CorpseSublayer = -1;

    /// <summary>Слой маркера текущего юнита.</summary>
    public const int CurrentMarkLayer = 190;

    /// <summary>
    /// Имя маркера, которым интерфейс помечает юнит, который сейчас ходит.
    /// </summary>
    public const string CurrentMark = "MRKCUR";

    /// <summary>Раса, чьи тела остаются лежать на поле.</summary>
    public const string CorpseRace = "HUMAN";

    /// <summary>Слой тени места боя.</summary>
    public const int PlaceShadowLayer = 138;

    /// <summary>
    /// Слои клеток боевого кадра слева и справа: в них встают кадры юнитов, и по
    /// ним же считается, какая клетка ближе к зрителю.
    /// </summary>
    private static readonly int[] LeftLayers = [300, 200, 500, 400, 700, 600];

    /// <summary>
    /// Each of these values is higher than every left-side value, so right-side units sort in front
    /// of left-side ones. The index is the slot number. Gaps of 100 leave room for the offsets used
    /// elsewhere, from -1 for shadows and corpses up to +6 for effects.
    /// </summary>
    private static readonly int[] RightLayers = [800, 900, 1000, 1100, 1200, 1300];

    /// <summary>Порядок проверки клеток при попадании указателем.</summary>
    private static readonly int[] HitOrderKey = [1, 0, 3, 2, 5, 4];

    /// <summary>Коды анимаций, что идут при попадании, по виду эффекта.</summary>
    private static readonly Dictionary<AttackClass, string> ClassCodes = new()
    {
        [AttackClass.Paralyze] = "PARA",
        [AttackClass.Petrify] = "PETR",
        [AttackClass.Damage] = "DAMA",
        [AttackClass.Drain] = "DRAN",
        [AttackClass.Heal] = "HEAL",
        [AttackClass.Fear] = "FEAR",
        [AttackClass.BoostDamage] = "BDAM",
        [AttackClass.LowerDamage] = "LDAM",
        [AttackClass.LowerInitiative] = "LINI",
        [AttackClass.Poison] = "POIS",
        [AttackClass.Frostbite] = "FBIT",
        [AttackClass.Blister] = "BLIS",
        [AttackClass.BestowWards] = "BWRD",
        [AttackClass.Shatter] = "SHAT",
        [AttackClass.Revive] = "RVIV",
        [AttackClass.DrainOverflow] = "DOVR",
        [AttackClass.Cure] = "CURE",
        [AttackClass.Summon] = "SUMM",
        [AttackClass.DrainLevel] = "DLVL",
        [AttackClass.GiveAttack] = "GATK",
        [AttackClass.TransformSelf] = "TSLF",
        [AttackClass.TransformOther] = "TOTH",
        [AttackClass.Doppelganger] = "DPEL",
    };

    /// <summary>
    /// Names are appended by Centered, Portrait, BigFace, Mark, MarkSlot, UnitEffect, Add and any
    /// required PlaceLayer. Duplicates are kept, and nothing here ever removes an entry.
    /// </summary>
    private readonly List<string> _missing = [];

    /// <summary>
    /// Source of every placement rectangle: cells are looked up in its Elements by Id.
    /// </summary>
    private readonly UiScreen _screen;

    private readonly GfxAssets _gfx;

    /// <summary>
    /// Turns a unit type id into the name prefix used for frames, faces and effects.
    /// </summary>
    private readonly Func<string, string> _baseUnit;

    /// <summary>
    /// По типу погибшего возвращает имя его анимации смерти, пустая строка —
    /// анимации нет; <see langword="null"/> — смерти не показываются.
    /// </summary>
    private readonly Func<string, string>? _deathRace;

    /// <summary>Брать ли анимированные рамки и маркеры вместо неподвижных картинок.</summary>
    public bool Animated { get; set; } = true;

    /// <summary>Узнаёт по типу атакующего эльфа: его лечение на цели не показывается.</summary>
    public Func<string, bool> IsElf { get; init; } = _ => false;

    /// <summary>
    /// Decides which side is drawn on the left (LeftSide), the field shift, panel placement,
    /// flipping and the background X position.
    /// </summary>
    public BattleLayout Layout { get; set; } = BattleLayout.Default;

    /// <summary>Чей отряд показывает табло, когда показано одно.</summary>
    public bool MainShowsAttackers { get; set; }

    /// <summary>Показываются ли оба табло.</summary>
    public bool BothPanels { get; set; } = true;

    /// <summary>
    /// screen, gfx and baseUnit are required. Leaving deathRace null turns off Death entirely.
    /// </summary>
    public BattleScene(UiScreen screen, GfxAssets gfx, Func<string, string> baseUnit, Func<string, string>? deathRace = null)
    {
        // All three checks run before any field is set, so a failed construction leaves no
        // half-built object.
        ArgumentNullException.ThrowIfNull(screen);
        ArgumentNullException.ThrowIfNull(gfx);
        ArgumentNullException.ThrowIfNull(baseUnit);
        _screen = screen;
        _gfx = gfx;
        _baseUnit = baseUnit;
        _deathRace = deathRace;
    }

    /// <summary>Картинки, которых в архиве не нашлось.</summary>
    public IReadOnlyList<string> Missing => _missing;

    /// <summary>Показывать ли покой неподвижной позой.</summary>
    public bool StillIdle { get; set; }

    /// <summary>
    /// When true, PanelLeft gives each side its own panel, just as it does when BothPanels is set.
    /// </summary>
    public bool SpotShown { get; set; }

    /// <summary>На левом ли табло сторона; <see langword="null"/> — её табло не показано.</summary>
    public bool? PanelLeft(bool attacker)
    {
        // The main panel sits on the left unless the layout puts it on the right.
        bool mainLeft = !Layout.MainPanelRight;
        // With two panels, the side equal to Layout.OwnAttacks takes the side opposite the main
        // panel. For example, with the main panel on the left, OwnAttacks true and attacker true,
        // the result is false, meaning the right panel.
        if (BothPanels || SpotShown) return attacker == Layout.OwnAttacks ? !mainLeft : mainLeft;
        // With one panel, only the side chosen by MainShowsAttackers gets it, on the main panel's
        // side. The other side gets null.
        return attacker == MainShowsAttackers ? mainLeft : null;
    }

    /// <summary>Показано ли табло этой стороны.</summary>
    public bool PanelShown(bool attacker) => PanelLeft(attacker) is not null;

    /// <summary>
    /// The active face looks left exactly when this side is the layout's own attacking side.
    /// </summary>
    public bool ActiveFaceLeft(bool attacker) => attacker == Layout.OwnAttacks;

    /// <summary>Клетка юнита на поле боя.</summary>
    public UiRect Slot(bool attacker, int position)
    {
        // The letter follows the drawn side (A for left, D for right), not the attacker flag. The
        // position is clamped, so 7 becomes 5 and gives UNIT6.
        string id = $"IMG_{(Layout.LeftSide(attacker) ? 'A' : 'D')}UNIT{Math.Clamp(position, 0, 5) + 1}";
        // A screen without the expected element fails at once with the screen id and the missing
        // element id.
        var spot = _screen.Elements.FirstOrDefault(e => e.Id == id)
                   ?? throw new KeyNotFoundException($"{_screen.Id}: нет места {id}");
        // Only X changes: every field cell moves by the layout shift.
        return spot.Rect with { X = spot.Rect.X + Layout.Shift };
    }

    /// <summary>Клетка крупного юнита: между двумя соседними малыми.</summary>
    public UiRect BigSlot(bool attacker, int position, bool retreating = false)
    {
        // Cells are paired as 0-1, 2-3 and 4-5. For example, position 3 gives 3/2*2 = 2, so the
        // cells used are 2 and 3.
        int quad = Math.Clamp(position, 0, 5) / 2 * 2;
        UiRect upper = Slot(attacker, quad);
        UiRect lower = Slot(attacker, quad + 1);
        // Records whether the second cell of the pair lies to the right of the first.
        bool leftRight = upper.X < lower.X;
        // A retreating unit starts from the other cell of the pair and shifts the opposite way.
        if (retreating)
        {
            leftRight = !leftRight;
            (upper, lower) = (lower, upper);
        }

        // The big rect is one cell wide and one and a half cells tall.
        int width = upper.Width;
        int height = 3 * upper.Height / 2;
        // The centre moves a third of the way from the first cell toward the second on both axes,
        // and the vertical sign follows leftRight. Example: upper centre 100 and bottom 300, lower
        // centre 160 and bottom 330, so dx is 60 and dy is 30, giving centre 120 and bottom 310.
        int dx = Math.Abs(Center(upper) - Center(lower));
        int dy = Math.Abs(Bottom(upper) - Bottom(lower));
        int centerX = leftRight ? Center(upper) + dx / 3 : Center(upper) - dx / 3;
        int bottom = leftRight ? Bottom(upper) + dy / 3 : Bottom(upper) - dy / 3;
        // The bottom-centre point is turned back into a rect. With width 80 and cell height 100,
        // this gives (80, 160, 80, 150) for the example above.
        return new UiRect(centerX - width / 2, bottom - height, width, height);
    }

    /// <summary>Место на поле боя: его клетка плюс хвост снизу.</summary>
    public UiRect HitSlot(bool attacker, int position, bool small = true, bool retreating = false)
    {
        // The clickable area is the drawn cell plus HitBelow (32) extra rows under it, with the
        // same top.
        UiRect r = small ? Slot(attacker, position) : BigSlot(attacker, position, retreating);
        return new UiRect(r.X, r.Y, r.Width, r.Height + HitBelow);
    }

    /// <summary>Юнит на поле боя под точкой.</summary>
    public BattleUnit? FieldUnitAt(IEnumerable<BattleUnit> units, int x, int y)
    {
        ArgumentNullException.ThrowIfNull(units);
        // false sorts before true, so defenders are tested before attackers. Within a side the
        // slot order is 1, 0, 3, 2, 5, 4. Where cells overlap, the first unit in this order takes
        // the click.
        foreach (BattleUnit unit in units.OrderBy(u => u.Attacker).ThenBy(u => HitOrderKey[Math.Clamp(u.Slot, 0, 5)]))
        {
            UiRect hit = HitSlot(unit.Attacker, unit.Slot, unit.Type.SizeSmall, unit.Retreating);
            // The left and top edges count as inside; the Right and Bottom edges do not.
            if (x >= hit.X && y >= hit.Y && x < hit.Right && y < hit.Bottom) return unit;
        }
        return null;
    }

    /// <summary>
    /// Stands the frame on the slot's bottom-centre. Frames at least AnchorX wide are placed by the
    /// fixed anchor instead.
    /// </summary>
    public static (int, int) Place(UiRect slot, int width, int height) => PlaceAt(Center(slot), Bottom(slot), width, height);

    /// <summary>Левый верхний угол кадра, стоящего серединой низа на точке; кадр во всю ширину ставится по якорю.</summary>
    public static (int, int) PlaceAt(int x, int y, int width, int height) =>
        width >= AnchorX ? (x - AnchorX, y - AnchorY) : (x - width / 2, y - height);

    /// <summary>Середина всех клеток стороны.</summary>
    public (int, int) GroupPoint(bool attacker)
    {
        // Mins start at int.MaxValue and maxes at 0. All six cells are visited, so the mins are
        // always replaced.
        int minX = int.MaxValue;
        int minY = int.MaxValue;
        int maxX = 0;
        int maxY = 0;
        for (int position = 0; position < 6; position++)
        {
            UiRect slot = Slot(attacker, position);
            minX = Math.Min(minX, Center(slot));
            maxX = Math.Max(maxX, Center(slot));
            minY = Math.Min(minY, Bottom(slot));
            maxY = Math.Max(maxY, Bottom(slot));
        }
        // Returns the middle of the extreme cell points, not their average. For example, centres
        // ranging from 100 to 300 give X 200.
        return ((minX + maxX) / 2, (minY + maxY) / 2);
    }

    /// <summary>Имя кадра юнита в архиве.</summary>
    public string NameOf(string unitType, BattleAction action, bool attacker, bool shadow = false, int layer = 1, int variant = 0)
    {
        // Any action without its own code falls back to IDLE.
        string act = action switch
        {
            BattleAction.Still => "STIL",
            BattleAction.Idle => "IDLE",
            BattleAction.Hit => "HMOV",
            BattleAction.Hurt => "HHIT",
            _ => "IDLE",
        };
        // The name is the base name, the action code, S for shadow or A otherwise, the layer, A or
        // D for the drawn side, and a two-digit variant. For example, base U, Idle, layer 1, left
        // side and variant 0 give UIDLEA1A00.
        return $"{_baseUnit(unitType)}{act}{(shadow ? 'S' : 'A')}{layer}{(Layout.LeftSide(attacker) ? 'A' : 'D')}{variant:00}";
    }

    /// <summary>Стоящий юнит: его тень и слои из картинки.</summary>
    public IReadOnlyList<BattleSprite> UnitSprites(BattleUnit unit, BattleAction action, bool small = true, bool retreating = false)
    {
        // Large units use the paired-cell rect, and retreating moves it the other way.
        ArgumentNullException.ThrowIfNull(unit);
        UiRect slot = small ? Slot(unit.Attacker, unit.Slot) : BigSlot(unit.Attacker, unit.Slot, retreating);
        // The depth comes from the drawn side's table at the clamped slot.
        int layer = Layers(unit.Attacker)[Math.Clamp(unit.Slot, 0, 5)];

        var sprites = new List<BattleSprite>();
        // The shadow sits one step below the unit's first image layer, and the second image layer
        // one step above it.
        Add(sprites, unit, action, slot, layer - 1, shadow: true, layerNo: 1);
        Add(sprites, unit, action, slot, layer, false, 1);
        // A missing second layer is not reported as missing. Any frame that is not found is
        // skipped, so the list holds zero to three sprites.
        Add(sprites, unit, action, slot, layer + 1, false, 2, quiet: true);
        return sprites;
    }

    /// <summary>Клетка места на табло.</summary>
    public UiRect PanelSlot(bool attacker, int position, bool meter = false)
    {
        // When attacker XOR Flipped is true, paired positions swap, so position 2 reads panel cell
        // 3.
        int index = PanelIndex(attacker ^ Layout.Flipped, Math.Clamp(position, 0, 5));
        // If this side's panel is hidden, the cell is taken from the main panel's side.
        bool left = PanelLeft(attacker) ?? !Layout.MainPanelRight;
        // Builds ids with L or R, SLOT or METER, and a number from 1 to 6, such as IMG_RMETER4.
        string id = $"IMG_{(left ? 'L' : 'R')}{(meter ? "METER" : "SLOT")}{index + 1}";
        var spot = _screen.Elements.FirstOrDefault(e => e.Id == id)
                   ?? throw new KeyNotFoundException(_screen.Id + ": нет места " + id);
        return spot.Rect;
    }

    /// <summary>
    /// XOR with 1 swaps 0↔1, 2↔3 and 4↔5.
    /// </summary>
    public static int PanelIndex(bool swapped, int position) => swapped ? position ^ 1 : position;

    /// <summary>Клетка лица: крупным занимается своя и соседняя.</summary>
    public UiRect PanelFace(BattleUnit unit, int width = 70)
    {
        // Small units get their own cell. Large units are centred over the union of their cell and
        // its pair.
        ArgumentNullException.ThrowIfNull(unit);
        UiRect mine = PanelSlot(unit.Attacker, unit.Slot);
        if (unit.Type.SizeSmall) return mine;
        UiRect next = PanelSlot(unit.Attacker, unit.Slot ^ 1);
        // The horizontal centre is the midpoint of the union's outer edges. Y and height come from
        // the unit's own cell, and the width comes from the caller.
        int centerX = (Math.Min(mine.X, next.X) + Math.Max(mine.Right, next.Right)) / 2;
        return new UiRect(centerX - width / 2, mine.Y, width, mine.Height);
    }

    /// <summary>Область всего табло стороны.</summary>
    public UiRect PanelArea(bool attacker)
    {
        // The result is the bounding box of all six cells. It uses the same fallback side as
        // PanelSlot when the panel is hidden.
        var cells = Enumerable.Range(0, 6).Select(p => PanelSlot(attacker, p)).ToList();
        int x = cells.Min(s => s.X);
        int y = cells.Min(s => s.Y);
        return new UiRect(x, y, cells.Max(s => s.Right) - x, cells.Max(s => s.Bottom) - y);
    }

    /// <summary>Рамка места на табло: малая или на два места.</summary>
    public BattleSprite? PanelFrame(bool attacker, int position, string kind, bool small)
    {
        // An empty or null kind throws before any lookup.
        ArgumentException.ThrowIfNullOrEmpty(kind);
        UiRect rect = small ? PanelSlot(attacker, position) : BigPanelRect(attacker, position);

        // The suffix is SMALL or LARGE. PanelLayer+2 keeps frames above portraits, which sit at
        // PanelLayer+1.
        return Centered(kind + (small ? "SMALL" : "LARGE"), rect, PanelLayer + 2, $"panel{position}");
    }

    /// <summary>Рамка вокруг всего табло стороны.</summary>
    public BattleSprite? PanelGroupFrame(bool attacker, string kind) => Centered(kind + "ALL", PanelArea(attacker), PanelLayer + 2, attacker ? "panelA" : "panelD");

    /// <summary>
    /// The union of a cell and its pair in width, with the cell's own Y and height.
    /// </summary>
    private UiRect BigPanelRect(bool attacker, int position)
    {
        UiRect mine = PanelSlot(attacker, position);
        UiRect next = PanelSlot(attacker, position ^ 1);
        int x = Math.Min(mine.X, next.X);
        return new UiRect(x, mine.Y, Math.Max(mine.Right, next.Right) - x, mine.Height);
    }

    private BattleSprite? Centered(string name, UiRect rect, int layer, string source)
    {
        // When Animated is set, an animation named with a trailing A is preferred. A still image
        // under the bare name comes next.
        GfxAnim? anim = Animated ? _gfx.Anim("Battle", name + "A") : null;
        var (archive, image, w, h) = anim != null
            ? ("Battle", anim.Name, anim.W, anim.H)
            : _gfx.Image("Battle", name) is { } picture
                ? ("Battle", picture.Name, picture.W, picture.H)
                : ("", "", 0, 0);
        // An empty image name means neither was found. The bare name, without the A, is recorded
        // as missing.
        if (image.Length == 0)
        {
            _missing.Add(name);
            return null;
        }
        // The picture is centred in the rect using integer division. A picture larger than the
        // rect gets a negative offset and spills over it.
        return new BattleSprite(archive, image, rect.X + (rect.Width - w) / 2, rect.Y + (rect.Height - h) / 2, layer, source, false);
    }

    /// <summary>Портрет юнита на табло.</summary>
    public BattleSprite? Portrait(BattleUnit unit)
    {
        ArgumentNullException.ThrowIfNull(unit);
        // The portrait is looked up in the Faces archive under the base name plus FACE.
        string name = _baseUnit(unit.Type.GlobalId) + "FACE";
        GfxImage? image = _gfx.Image("Faces", name);
        if (image == null)
        {
            _missing.Add(name);
            return null;
        }
        // The image width is passed in so that a large unit's portrait is centred across both of
        // its panel cells.
        UiRect face = PanelFace(unit, image.W);
        return new BattleSprite("Faces", image.Name, face.X, face.Y, PanelLayer + 1, unit.Id, false);
    }

    /// <summary>
    /// Follows the unit's field side through Layout.LeftSide, not the panel side.
    /// </summary>
    public UiRect BigFaceSlot(bool attacker, bool text = false) => BigFaceAt(Layout.LeftSide(attacker), text);

    /// <summary>
    /// Builds ids such as IMG_LBIGFACE or IMG_RBIGTEXT and throws when the element is absent.
    /// </summary>
    public UiRect BigFaceAt(bool left, bool text = false)
    {
        string id = $"IMG_{(left ? 'L' : 'R')}BIG{(text ? "TEXT" : "FACE")}";
        var spot = _screen.Elements.FirstOrDefault(e => e.Id == id)
                   ?? throw new KeyNotFoundException(_screen.Id + ": нет места " + id);
        return spot.Rect;
    }

    /// <summary>Большой портрет юнита.</summary>
    public BattleSprite? BigFace(BattleUnit unit)
    {
        ArgumentNullException.ThrowIfNull(unit);
        // The FACEB picture is placed at the slot's top-left corner without centring.
        string name = _baseUnit(unit.Type.GlobalId) + "FACEB";
        UiRect slot = BigFaceSlot(unit.Attacker);
        GfxImage? image = _gfx.Image("Faces", name);
        if (image == null)
        {
            _missing.Add(name);
            return null;
        }
        return new BattleSprite("Faces", image.Name, slot.X, slot.Y, PanelLayer + 1, unit.Id, false);
    }

    public UiRect ItemSlot(bool attacker, int index)
    {
        // The index is clamped to 0 or 1, so only two item places exist per side.
        string id = $"IMG_{(Layout.LeftSide(attacker) ? 'L' : 'R')}ITEM{Math.Clamp(index, 0, 1) + 1}";
        var spot = _screen.Elements.FirstOrDefault(e => e.Id == id)
                   ?? throw new KeyNotFoundException(_screen.Id + ": нет места " + id);
        return spot.Rect;
    }

    /// <summary>Значок предмета в руках лидера.</summary>
    public BattleSprite? ItemIcon(bool attacker, int index, string itemType)
    {
        // An empty type returns null before any lookup. An icon that is not found is not added to
        // Missing.
        if (itemType.Length == 0) return null;
        UiRect slot = ItemSlot(attacker, index);
        GfxImage? image = _gfx.Image("IconItem", itemType);
        return image != null ? new BattleSprite("IconItem", image.Name, slot.X, slot.Y, PanelLayer + 1, itemType, false) : null;
    }

    /// <summary>Маркер под юнитом.</summary>
    public BattleSprite? Mark(BattleUnit unit, string kind, bool small = true)
    {
        ArgumentNullException.ThrowIfNull(unit);
        ArgumentException.ThrowIfNullOrEmpty(kind);
        UiRect slot = small ? Slot(unit.Attacker, unit.Slot) : BigSlot(unit.Attacker, unit.Slot, unit.Retreating);
        string name = kind + (small ? "SMALL" : "LARGE");
        // CurrentMark uses the fixed layer 190, which is below every unit layer (the lowest is
        // 200). Other markers go one step below the unit, at the same depth as its shadow.
        int layer = kind == CurrentMark ? CurrentMarkLayer : Layers(unit.Attacker)[Math.Clamp(unit.Slot, 0, 5)] - 1;
        // The animated version, with a trailing A, is tried first; the still image comes next. If
        // neither exists, the name with its SMALL or LARGE suffix is recorded.
        if (Animated && _gfx.Anim("Battle", name + "A") is { } anim)
            return MarkSprite("Battle", anim.Name, anim.W, anim.H, slot, layer, unit.Id);
        if (_gfx.Image("Battle", name) is { } image)
            return MarkSprite("Battle", image.Name, image.W, image.H, slot, layer, unit.Id);
        _missing.Add(name);
        return null;
    }

    /// <summary>Маркер на пустой клетке.</summary>
    public BattleSprite? MarkSlot(bool attacker, int slot, string kind)
    {
        // The kind is used as given, with no SMALL or LARGE suffix. The layer and the cell use the
        // clamped slot, but the source tag uses the raw slot number.
        ArgumentException.ThrowIfNullOrEmpty(kind);
        UiRect rect = Slot(attacker, slot);
        int layer = Layers(attacker)[Math.Clamp(slot, 0, 5)] - 1;
        if (Animated && _gfx.Anim("Battle", kind + "A") is { } anim)
            return MarkSprite("Battle", anim.Name, anim.W, anim.H, rect, layer, $"slot{slot}");
        if (_gfx.Image("Battle", kind) is { } image)
            return MarkSprite("Battle", image.Name, image.W, image.H, rect, layer, $"slot{slot}");
        _missing.Add(kind);
        return null;
    }

    /// <summary>
    /// Centres the picture on the slot's bottom edge, so half of it hangs below the cell, unlike
    /// Sprite, which stands the picture on that edge.
    /// </summary>
    private static BattleSprite MarkSprite(string archive, string name, int w, int h, UiRect slot, int layer, string source) =>
        new(archive, name, Center(slot) - w / 2, Bottom(slot) - h / 2, layer, source, false);

    /// <summary>
    /// Stands the picture on the slot's bottom-centre through Place.
    /// </summary>
    private static BattleSprite Sprite(string archive, string name, int w, int h, UiRect slot, int layer, string source)
    {
        var (x, y) = Place(slot, w, h);
        return new BattleSprite(archive, name, x, y, layer, source, false);
    }

    /// <summary>Анимация попадания атакующего по цели.</summary>
    public BattleSprite? Effect(string attackerType, BattleUnit target) => Anim(_baseUnit(attackerType), "TUCH", 1, target);

    /// <summary>Анимации атаки по всей стороне.</summary>
    public IReadOnlyList<BattleSprite> CasterEffects(string attackerType, bool targetsAttackers)
    {
        // The targeted side decides both the side letter and the group point.
        bool left = Layout.LeftSide(targetsAttackers);
        var (x, y) = GroupPoint(targetsAttackers);
        var sprites = new List<BattleSprite>(2);
        // For each of the two layers, the shared B variant is tried first and then the
        // side-specific one. The first match is added and the loop breaks, so at most two sprites
        // result.
        foreach (int layer in new[] { 1, 2 })
        {
            foreach (char side in new[] { 'B', left ? 'A' : 'D' })
            {
                GfxAnim? anim = _gfx.Anim("BatUnits", $"{_baseUnit(attackerType)}HEFFA{layer}{side}00");
                if (anim == null) continue;
                var (px, py) = PlaceAt(x, y, anim.W, anim.H);
                // Layer 1 goes to 799 or 1399, above every unit layer on the left or right side.
                // Layer 2 goes to 79 or 139, below all units.
                int z = layer == 1 ? (left ? 799 : 1399) : (left ? 79 : 139);
                sprites.Add(new BattleSprite("BatUnits", anim.Name, px, py, z, targetsAttackers ? "attackers" : "defenders", false));
                break;
            }
        }
        return sprites;
    }

    /// <summary>Анимация на цели: своя у основной атаки, по виду эффекта — у прочих.</summary>
    public BattleSprite? Touch(string attackerType, AttackClass? attackClass, bool main, BattleUnit target)
    {
        // The main attack always uses the attacker's own touch animation.
        if (main) return Effect(attackerType, target);
        // Returns null when there is no class, and also when an attacker that IsElf recognises
        // heals.
        if (attackClass is not { } cls || (cls == AttackClass.Heal && IsElf(attackerType))) return null;
        return ClassEffect(cls, target);
    }

    /// <summary>Эффект над юнитом.</summary>
    public BattleSprite? UnitEffect(string name, BattleUnit unit, int sublayer = EffectSublayer)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        ArgumentNullException.ThrowIfNull(unit);
        // The suffix S or L follows the unit size. Large units use the paired rect without
        // retreating.
        string label = name + (unit.Type.SizeSmall ? "S" : "L");
        UiRect slot = unit.Type.SizeSmall ? Slot(unit.Attacker, unit.Slot) : BigSlot(unit.Attacker, unit.Slot);
        // The default sublayer of 6 places the effect above the unit's image layers, which sit at
        // +0 and +1.
        int layer = Layers(unit.Attacker)[Math.Clamp(unit.Slot, 0, 5)] + sublayer;
        // Unlike Mark, an animation is tried first whatever the Animated setting.
        if (_gfx.Anim("Battle", label) is { } anim)
            return Sprite("Battle", anim.Name, anim.W, anim.H, slot, layer, unit.Id);
        if (_gfx.Image("Battle", label) is { } image)
            return Sprite("Battle", image.Name, image.W, image.H, slot, layer, unit.Id);
        _missing.Add(label);
        return null;
    }

    /// <summary>
    /// Classes that are not in ClassCodes give null.
    /// </summary>
    public BattleSprite? ClassEffect(AttackClass attackClass, BattleUnit target) =>
        ClassCodes.TryGetValue(attackClass, out string? code) ? Anim(code, "TUCH", 1, target) : null;

    private BattleSprite? Anim(string prefix, string act, int layer, BattleUnit at, string archive = "BatUnits", int? above = null)
    {
        ArgumentNullException.ThrowIfNull(at);
        // Retreating changes the big rect only for item animations in BatItems.
        UiRect slot = at.Type.SizeSmall
            ? Slot(at.Attacker, at.Slot)
            : BigSlot(at.Attacker, at.Slot, archive == "BatItems" && at.Retreating);
        // The default offset is TouchSublayer (1); ItemEffect passes 0 to use the unit's own
        // layer.
        int z = Layers(at.Attacker)[Math.Clamp(at.Slot, 0, 5)] + (above ?? TouchSublayer);
        // Names follow the pattern prefix, act, A, layer, side letter, 00. The shared B is tried
        // before the side letter, and the first hit wins. A failed lookup is not recorded.
        foreach (char side in new[] { 'B', Layout.LeftSide(at.Attacker) ? 'A' : 'D' })
        {
            GfxAnim? anim = _gfx.Anim(archive, $"{prefix}{act}A{layer}{side}00");
            if (anim != null) return Sprite(archive, anim.Name, anim.W, anim.H, slot, z, at.Id);
        }
        return null;
    }

    /// <summary>Анимация применения предмета по его категории.</summary>
    public static string? ItemAnimation(ItemCategory category) => category switch
    {
        ItemCategory.PotionBoost or ItemCategory.PotionHeal or ItemCategory.PotionRevive or ItemCategory.PotionPermanent => "G000IG1111",
        ItemCategory.Orb => "G000IG2222",
        ItemCategory.Talisman => "G000IG3333",
        _ => null,
    };

    /// <summary>
    /// Categories with no animation code give null. Found animations run as HMOV from BatItems at
    /// the bearer's layer.
    /// </summary>
    public BattleSprite? ItemEffect(ItemCategory category, BattleUnit bearer)
    {
        string? prefix = ItemAnimation(category);
        return prefix != null ? Anim(prefix, "HMOV", 1, bearer, "BatItems", 0) : null;
    }

    /// <summary>Анимация смерти юнита.</summary>
    public BattleSprite? Death(BattleUnit unit)
    {
        ArgumentNullException.ThrowIfNull(unit);
        // A null function turns off deaths; an empty race means this unit type has none.
        if (_deathRace == null) return null;
        string race = _deathRace(unit.Type.GlobalId);
        if (race.Length == 0) return null;
        string prefix = $"DEATH_{race}_{(unit.Type.SizeSmall ? 'S' : 'L')}";
        // Takes the first animation in archive order whose name starts with the prefix, ignoring
        // case. A missing archive gives null.
        GfxAnim? anim = _gfx.Archive("Battle")?.Anims.FirstOrDefault(a => a.Name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
        if (anim == null) return null;
        UiRect slot = unit.Type.SizeSmall ? Slot(unit.Attacker, unit.Slot) : BigSlot(unit.Attacker, unit.Slot);
        // Placed at EffectSublayer, the same depth as unit effects.
        int layer = Layers(unit.Attacker)[Math.Clamp(unit.Slot, 0, 5)] + EffectSublayer;
        return Sprite("Battle", anim.Name, anim.W, anim.H, slot, layer, unit.Id);
    }

    /// <summary>Тело погибшего на его клетке.</summary>
    public BattleSprite? Corpse(BattleUnit unit, int variant = 0)
    {
        ArgumentNullException.ThrowIfNull(unit);
        // The race part is always CorpseRace, whatever the unit's type; only size and variant
        // change the name.
        string name = $"DEAD_{CorpseRace}_{(unit.Type.SizeSmall ? 'S' : 'L')}A{variant:00}";
        UiRect slot = unit.Type.SizeSmall ? Slot(unit.Attacker, unit.Slot) : BigSlot(unit.Attacker, unit.Slot);
        int layer = Layers(unit.Attacker)[Math.Clamp(unit.Slot, 0, 5)] + CorpseSublayer;
        // A still image is tried before an animation here, the reverse of other lookups. The body
        // is centred on the cell's bottom edge one step below the unit. A missing corpse is not
        // recorded.
        if (_gfx.Image("Battle", name) is { } image)
            return MarkSprite("Battle", image.Name, image.W, image.H, slot, layer, unit.Id);
        if (_gfx.Anim("Battle", name) is { } anim)
            return MarkSprite("Battle", anim.Name, anim.W, anim.H, slot, layer, unit.Id);
        return null;
    }

    /// <summary>Сколько вариантов фона есть у места боя; не меньше одного.</summary>
    public static int BackgroundVariants(GfxAssets gfx, string place)
    {
        ArgumentNullException.ThrowIfNull(gfx);
        // Counts variants 0, 1, 2, … up to the first gap, so any variants after a gap are not
        // counted.
        int count = 0;
        while (gfx.Anim("Battle", $"{place}_{count}_BG") != null || gfx.Image("Battle", $"{place}_{count}_BG") != null) count++;
        // Returns 1 even when no background exists, so variant 0 is always offered.
        return Math.Max(1, count);
    }

    /// <summary>
    /// Only the background is required, so only a missing background is reported.
    /// </summary>
    public BattleSprite? Background(string place, int variant = 0) => PlaceLayer(place, variant, "BG", BackgroundLayer, true);

    /// <summary>Фон, тень и передний план места боя.</summary>
    public IReadOnlyList<BattleSprite> PlaceLayers(string place, int variant = 0) =>
    [
        .. new[]
        {
            PlaceLayer(place, variant, "BG", BackgroundLayer, true),
            PlaceLayer(place, variant, "SHADOW", PlaceShadowLayer, false),
            PlaceLayer(place, variant, "FG", ForegroundLayer, false),
        }.OfType<BattleSprite>(),
    ];

    private BattleSprite? PlaceLayer(string place, int variant, string part, int layer, bool required)
    {
        // The name is place, variant and part joined by underscores, such as X_0_BG.
        string name = $"{place}_{variant}_{part}";
        if (_gfx.Anim("Battle", name) is { } anim)
            return new BattleSprite("Battle", anim.Name, Layout.BackgroundX, 0, layer, "фон", false);
        if (_gfx.Image("Battle", name) is { } image)
            return new BattleSprite("Battle", image.Name, Layout.BackgroundX, 0, layer, "фон", false);
        // A missing shadow or foreground layer just gives null.
        if (required) _missing.Add(name);
        return null;
    }

    /// <summary>Помогающие атаки, для которых выделяются свои.</summary>
    public static bool SupportFrame(AttackClass cls) =>
        cls is AttackClass.Heal or AttackClass.BoostDamage or AttackClass.Revive
            or AttackClass.Cure or AttackClass.GiveAttack or AttackClass.BestowWards;

    /// <summary>Показываются ли предметы лидера в ход игрока.</summary>
    public static bool ShowsItems(BattleUnit? unit, bool humanTurn) =>
        humanTurn && unit?.BattleItems is { Count: > 0 } && unit.Type.IsLeader && !unit.IsTransformed;

    /// <summary>Номера ещё не применённых предметов лидера.</summary>
    public static IEnumerable<int> ShownItems(BattleUnit? unit, bool humanTurn)
    {
        // Returns nothing unless it is a human turn and a non-transformed leader has items.
        if (!ShowsItems(unit, humanTurn)) return [];
        // Only the first two items are considered, and indices already in AppliedItems are
        // dropped.
        return Enumerable.Range(0, Math.Min(2, unit!.BattleItems.Count)).Where(i => !unit.AppliedItems.Contains(i));
    }

    /// <summary>Юнит на табло под точкой.</summary>
    public BattleUnit? PanelUnitAt(IEnumerable<BattleUnit> units, int x, int y)
    {
        ArgumentNullException.ThrowIfNull(units);
        foreach (BattleUnit unit in units)
        {
            // Units whose side panel is hidden cannot be picked from the panel.
            if (!PanelShown(unit.Attacker)) continue;
            // Hit widths are 70 for small units and 150 for large ones, centred as in PanelFace.
            // The first unit in input order that matches wins.
            UiRect face = PanelFace(unit, unit.Type.SizeSmall ? 70 : 150);
            if (x >= face.X && y >= face.Y && x < face.Right && y < face.Bottom) return unit;
        }
        return null;
    }

    /// <summary>Место на табло под точкой.</summary>
    public int? PanelPositionAt(bool attacker, int x, int y)
    {
        // A hidden panel answers null before any cell lookup.
        if (!PanelShown(attacker)) return null;
        for (int position = 0; position < 6; position++)
        {
            UiRect cell = PanelSlot(attacker, position);
            if (x >= cell.X && y >= cell.Y && x < cell.Right && y < cell.Bottom) return position;
        }
        return null;
    }

    /// <summary>Юнит под точкой: сначала на табло, потом на поле.</summary>
    public BattleUnit? UnitAt(IReadOnlyCollection<BattleUnit> units, int x, int y, bool withFallen = false)
    {
        ArgumentNullException.ThrowIfNull(units);
        // Only units still on the field are considered first.
        var onField = units.Where(u => u.OnField).ToList();
        // A panel hit takes priority over a field hit.
        if (!withFallen) return PanelUnitAt(onField, x, y) ?? FieldUnitAt(onField, x, y);
        // Fallen units exclude those that retreated or are hidden. They are checked only after the
        // on-field units in each area.
        var fallen = units.Where(u => !u.OnField && !u.Retreated && !u.Hidden).ToList();
        return PanelUnitAt(onField, x, y) ?? PanelUnitAt(fallen, x, y) ?? FieldUnitAt(onField, x, y) ?? FieldUnitAt(fallen, x, y);
    }

    private void Add(List<BattleSprite> sprites, BattleUnit unit, BattleAction action, UiRect slot, int z, bool shadow, int layerNo, bool quiet = false)
    {
        // With StillIdle set, idle is drawn as the still pose.
        if (action == BattleAction.Idle && StillIdle) action = BattleAction.Still;
        string name = NameOf(unit.Type.GlobalId, action, unit.Attacker, shadow, layerNo);
        GfxAnim? anim = _gfx.Anim("BatUnits", name);
        // If there is no still frame, the idle frame is used. The name variable is reassigned, so
        // a miss records the idle name.
        if (anim == null && action == BattleAction.Still)
            anim = _gfx.Anim("BatUnits", name = NameOf(unit.Type.GlobalId, BattleAction.Idle, unit.Attacker, shadow, layerNo));
        if (anim == null)
        {
            if (!quiet) _missing.Add(name);
            return;
        }
        // The frame stands on the slot's bottom-centre, or on the anchor when it is full-width.
        var (x, y) = Place(slot, anim.W, anim.H);
        sprites.Add(new BattleSprite("BatUnits", anim.Name, x, y, z, unit.Id, shadow));
    }

    /// <summary>
    /// The side drawn on the left takes the left depth table whatever its role, so flipping the
    /// layout swaps the depths.
    /// </summary>
    private int[] Layers(bool attacker) => Layout.LeftSide(attacker) ? LeftLayers : RightLayers;

    /// <summary>
    /// Integer division rounds the centre down for odd widths.
    /// </summary>
    private static int Center(UiRect rect) => rect.X + rect.Width / 2;

    private static int Bottom(UiRect rect) => rect.Y + rect.Height;
}
