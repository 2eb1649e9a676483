using D2.Rules.Map;
using D2.Rules.Units;

namespace D2.Rules.Magic;

/// <summary>
/// Заклинание: категория, уровень, стоимость применения и покупки, область действия и полезная нагрузка.
/// </summary>
/// <param name="Ground">Вид клетки, в который переводит эффект смены местности.</param>
/// <param name="Wards">Виды оберегов (<c>WARD1..4</c>); нужны только категории GiveWards.</param>
public sealed record Spell(
    string Id,
    SpellCategory Category,
    int Level,
    Bank CastingCost,
    Bank BuyCost,
    int Area,
    string ModifierId,
    string SummonUnitId,
    int RestoreMovePercent,
    int DamageSource,
    int DamageQty,
    int HealQty,
    int Ground,
    IReadOnlyList<string> Wards)
{
    /// <summary>Уровни заклинаний — 1..5.</summary>
    public const int MinLevel = 1;
    public const int MaxLevel = 5;

    /// <summary>Область «вся карта».</summary>
    public const int WholeMapArea = 999;

    /// <summary>
    /// Радиус области действия в клетках вокруг центра: <c>(Area - 1) / 2</c>.
    /// </summary>
    public int AreaRadius => (Area - 1) / 2;
}

/// <summary>
/// Один эффект заклинания (см. <see cref="SpellCast.Effects"/>).
/// </summary>
/// <param name="Kind">Какой эффект.</param>
/// <param name="Amount">Величина эффекта (урон, лечение, процент восстановления хода); для остальных видов не значит ничего.</param>
/// <param name="Source">Вид урона; только для урона, иначе -1.</param>
/// <param name="Id">Ссылка на запись другой таблицы (модификатор, существо, оберег) или "".</param>
/// <param name="Ground">Вид клетки; только для смены местности, иначе -1.</param>
public readonly record struct SpellEffect(SpellEffectKind Kind, int Amount = 0, int Source = -1, string Id = "",
    int Ground = -1);

/// <summary>
/// Логика применения заклинания: оплата, разложение на эффекты, область действия и лечение.
/// </summary>
public static class SpellCast
{
    /// <summary>
    /// Полные ходы действия эффекта на карте.
    /// </summary>
    public const int MapEffectDays = 1;

    private const int NoStack = -1;

    /// <summary>
    /// Ход, с которого область эффекта уже не действует.
    /// </summary>
    public static int TurnStop(int turn) => turn + 1;

    /// <summary>
    /// Действует ли область эффекта на данном ходу: до хода остановки, а на нём — пока владелец не начал ход.
    /// </summary>
    public static bool Live(int turnStop, int turn, bool ownerStarted = true)
        => turn < turnStop || (turn == turnStop && !ownerStarted);

    /// <summary>Хватает ли казны на применение.</summary>
    public static bool CanPay(Bank treasury, Spell spell)
    {
        var cost = spell.CastingCost;
        // Each resource is checked on its own, so a surplus in one resource never covers a
        // shortfall in another.
        return treasury.Gold >= cost.Gold
            && treasury.Infernal >= cost.Infernal
            && treasury.Life >= cost.Life
            && treasury.Death >= cost.Death
            && treasury.Runic >= cost.Runic
            && treasury.Grove >= cost.Grove;
    }

    /// <summary>
    /// Остаток казны после оплаты применения; если казны не хватает — исключение.
    /// </summary>
    public static Bank Pay(Bank treasury, Spell spell)
    {
        // On failure nothing is charged, because the caller only receives a new treasury on
        // success.
        if (!CanPay(treasury, spell))
            throw new InvalidOperationException(
                $"заклинание {spell.Id}: на применение не хватает казны " +
                $"(нужно {spell.CastingCost}, есть {treasury})");

        return treasury - spell.CastingCost;
    }

    /// <summary>
    /// Казна и банк заклинаний для оплаты: если казны не хватает и банк разрешён, проверяется их сумма;
    /// списание — сначала казна, недостающее по каждому ресурсу берётся из банка.
    /// </summary>
    public static bool CanPay(Bank treasury, Bank spellBank, Spell spell, bool useSpellBank)
    {
        ArgumentNullException.ThrowIfNull(spell);
        // If the treasury alone is enough, the bank is never consulted, whatever useSpellBank
        // says.
        if (CanPay(treasury, spell)) return true;
        // The sum is checked per resource, just like the treasury alone.
        return useSpellBank && CanPay(treasury + spellBank, spell);
    }

    /// <inheritdoc cref="CanPay(Bank, Bank, Spell, bool)"/>
    public static (Bank Treasury, Bank SpellBank) Pay(Bank treasury, Bank spellBank, Spell spell, bool useSpellBank)
    {
        ArgumentNullException.ThrowIfNull(spell);
        // This check must come first so the bank is left untouched whenever the treasury alone can
        // pay.
        if (CanPay(treasury, spell)) return (treasury - spell.CastingCost, spellBank);
        if (!CanPay(treasury, spellBank, spell, useSpellBank))
            throw new InvalidOperationException(
                $"заклинание {spell.Id}: на применение не хватает казны " +
                $"(нужно {spell.CastingCost}, есть {treasury} и {spellBank})");

        var cost = spell.CastingCost;
        // The bank covers only each resource's shortfall. For example, with a cost of 100 gold and
        // 60 gold in the treasury, 40 gold comes from the bank. With 150 gold in the treasury,
        // nothing comes from the bank.
        var fromBank = new Bank(
            Math.Max(0, cost.Gold - treasury.Gold),
            Math.Max(0, cost.Infernal - treasury.Infernal),
            Math.Max(0, cost.Life - treasury.Life),
            Math.Max(0, cost.Death - treasury.Death),
            Math.Max(0, cost.Runic - treasury.Runic),
            Math.Max(0, cost.Grove - treasury.Grove));
        // Here cost - fromBank equals the smaller of cost and treasury for each resource, so the
        // treasury drops to zero at most. The earlier check guarantees the bank holds the rest.
        return (treasury - (cost - fromBank), spellBank - fromBank);
    }

    /// <summary>
    /// Казна после оплаты применения предмета. Если казны не хватает — исключение.
    /// </summary>
    public static Bank PayCasting(Bank treasury, Item item)
    {
        ArgumentNullException.ThrowIfNull(item);
        return !Economy.NotEnough(treasury, item.CastingCost)
            ? treasury - item.CastingCost
            : throw new InvalidOperationException(
                $"предмет {item.Id}: на применение не хватает казны " +
                $"(нужно {item.CastingCost}, есть {treasury})");
    }

    /// <summary>
    /// Разложение заклинания на эффекты. Категория GiveWards даёт по эффекту на каждый оберег.
    /// Остальные категории — урон, лечение, модификатор, призыв, восстановление хода (по заполненным колонкам),
    /// затем эффект самой категории: смена местности до вида Ground, туман, снятие тумана, невидимость, снятие жезла.
    /// Заклинание без единого эффекта — брак данных.
    /// </summary>
    public static IReadOnlyList<SpellEffect> Effects(Spell spell)
    {
        // Wards alone make up the result for this category, and the damage, heal and other payload
        // columns are not read.
        if (spell.Category == SpellCategory.GiveWards)
        {
            if (spell.Wards.Count <= 0)
                throw new InvalidDataException($"заклинание {spell.Id} категории GiveWards без оберегов (WARD1..4 пусты)");
            var wards = new List<SpellEffect>();
            wards.AddRange(spell.Wards.Select(w => new SpellEffect(SpellEffectKind.Ward, Id: w)));
            return wards.AsReadOnly();
        }

        // The order is fixed: damage, heal, modifier, summon and move restore come first, followed
        // by at most one category effect.
        var effects = new List<SpellEffect>(2);
        if (spell.DamageQty != 0)
            effects.Add(new SpellEffect(SpellEffectKind.Damage, spell.DamageQty, spell.DamageSource));
        if (spell.HealQty != 0)
            effects.Add(new SpellEffect(SpellEffectKind.Heal, spell.HealQty));
        // An empty id means no modifier.
        if (spell.ModifierId.Length > 0)
            effects.Add(new SpellEffect(SpellEffectKind.Modifier, Id: spell.ModifierId));
        if (spell.SummonUnitId.Length > 0)
            effects.Add(new SpellEffect(SpellEffectKind.Summon, Id: spell.SummonUnitId));
        if (spell.RestoreMovePercent != 0)
            effects.Add(new SpellEffect(SpellEffectKind.RestoreMove, spell.RestoreMovePercent));

        // Categories not listed here add no effect of their own, so only the payload columns count
        // for them.
        SpellEffect? effect = spell.Category switch
        {
            SpellCategory.ChangeTerrain => new SpellEffect(SpellEffectKind.ChangeGround, Ground: spell.Ground),
            SpellCategory.Fog => new SpellEffect(SpellEffectKind.Fog),
            SpellCategory.Unfog => new SpellEffect(SpellEffectKind.Unfog),
            SpellCategory.Invisibility => new SpellEffect(SpellEffectKind.Invisibility),
            SpellCategory.RemoveRod => new SpellEffect(SpellEffectKind.RemoveRod),
            _ => null,
        };
        if (effect is { } current) effects.Add(current);

        // This throws, for example, for a category with no effect of its own and all payload
        // columns zero or empty.
        if (effects.Count <= 0)
            throw new InvalidDataException(
                $"заклинание {spell.Id} (категория {spell.Category}) не несёт ни одного эффекта: " +
                $"ни одна колонка полезной нагрузки не заполнена");

        return effects;
    }

    /// <summary>
    /// Заклинание категории "снять жезл": при отказе казна не меняется, иначе оплата и команда снятия жезла.
    /// </summary>
    public static RodCommand RemoveRod(Spell spell, Bank treasury, MapRod rod, string casterPlayerId)
    {
        ArgumentNullException.ThrowIfNull(spell);
        if (spell.Category != SpellCategory.RemoveRod)
            throw new ArgumentException(
                $"заклинание {spell.Id} категории {spell.Category}, " +
                $"а не RemoveRod", nameof(spell));

        // The refusal is checked before paying, so a refused cast costs nothing and names no rod.
        // On the accepted path, Pay still throws if the treasury is short.
        var refusal = Rods.SpellRefusal(rod, casterPlayerId);
        return refusal is not null
            ? new RodCommand(NoStack, treasury, null, "", false, refusal)
            : new RodCommand(NoStack, Pay(treasury, spell), null, rod.Id);
    }

    /// <summary>Модификатор, на который ссылается заклинание; <c>null</c>, если ссылки нет.</summary>
    public static Modifier? ModifierOf(
        Spell spell, IReadOnlyDictionary<string, Modifier> catalogue)
    {
        // An empty id returns null without looking in the catalogue.
        if (spell.ModifierId.Length == 0) return null;
        // Нет записи — это брак данных: домысливать значение нельзя.
        if (!catalogue.TryGetValue(spell.ModifierId, out var modifier))
            throw new InvalidDataException(
                $"заклинание {spell.Id}: модификатор \"{spell.ModifierId}\" в Gmodif не найден");
        return modifier;
    }

    /// <summary>
    /// Клетки карты в области действия вокруг центра, обрезанные краями карты.
    /// </summary>
    public static IEnumerable<(int X, int Y)> Tiles(Spell spell, int centerX, int centerY, int mapWidth, int mapHeight)
    {
        // Integer division truncates toward zero. Area 1 or 0 gives radius 0, a single tile. Area
        // 3 or 4 gives 1, a 3x3 block. WholeMapArea (999) gives 499, which reaches every tile from
        // any center on maps up to 500 tiles per side.
        var radius = spell.AreaRadius;
        // Clamping to the edges shrinks the block near borders. A center far enough off the map
        // leaves x0 > x1 or y0 > y1, and then nothing is yielded.
        var x0 = Math.Max(0, centerX - radius);
        var x1 = Math.Min(mapWidth - 1, centerX + radius);
        var y0 = Math.Max(0, centerY - radius);
        var y1 = Math.Min(mapHeight - 1, centerY + radius);

        // Tiles are yielded row by row, top to bottom.
        for (var y = y0; y <= y1; y++)
            for (var x = x0; x <= x1; x++)
                yield return (x, y);
    }

    /// <summary>
    /// Сколько очков жизни даёт лечение: не больше недостающего до максимума и не меньше нуля.
    /// </summary>
    public static int HealAmount(Spell spell, int hp, int hpMax)
        => Math.Max(0, Math.Min(spell.HealQty, hpMax - hp));
}
