using D2.Rules.Map;

namespace D2.Rules.Magic;

/// <summary>Реестр применений посохов: раз в день на героя у предмета, Верховному магу — <see cref="MageUsesPerDay"/> раза.
/// Записи снимаются в начале хода игрока по сроку и целиком на смене дня.</summary>
public sealed class StaffUses
{
    /// <summary>Попыток для Верховного мага в день.</summary>
    public const int MageUsesPerDay = 2;

    /// <summary>
    /// TurnStop is the player's turn from which StartTurn may drop the record.
    /// </summary>
    private readonly List<(string Player, string Item, int TurnStop)> _used = [];

    public int Count => _used.Count;

    /// <summary>Загрузка сохранённых применений: идентификаторы игрока и предмета в верхнем регистре.</summary>
    public void Load(IEnumerable<CastRecord> itemCasts)
    {
        ArgumentNullException.ThrowIfNull(itemCasts);
        foreach (var cast in itemCasts)
        {
            // Ids are upper-cased so they match the keys built by Key, whatever case the save
            // used.
            _used.Add((cast.PlayerId.ToUpperInvariant(), cast.Origin.ToUpperInvariant(), cast.TurnStop));
        }
    }

    /// <summary>Пары (игрок, предмет) с записанными применениями.</summary>
    public IReadOnlyCollection<(string PlayerId, string InstanceId)> Keys =>
        [.. _used.Select(u => (u.Player, u.Item))];

    /// <summary>Сколько раз герой у предмета <paramref name="instanceId"/> пускал посох сегодня.</summary>
    public int UsesToday(string playerId, string instanceId)
    {
        var key = Key(playerId, instanceId);
        // Each record is one use, so the count is the number of uses today.
        return _used.Count(k => k.Player == key.Player && k.Item == key.Item);
    }

    /// <summary>Пускал ли герой посох у предмета <paramref name="instanceId"/> сегодня.</summary>
    public bool UsedToday(string playerId, string instanceId) => UsesToday(playerId, instanceId) > 0;

    /// <summary>Начало хода игрока: снимаются его записи, срок которых наступил.</summary>
    public void StartTurn(string playerId, int turn)
    {
        var player = playerId.ToUpperInvariant();
        // Only this player's records are removed, and only those whose stop turn has been reached.
        _used.RemoveAll(u => u.Player == player && turn >= u.TurnStop);
    }

    /// <summary>Новый день: сброс всех игроков.</summary>
    public void NewDay() => _used.Clear();

    /// <summary>Пуск посоха: предмет должен быть посохом, лидер жив и умеет применять, маны хватает, дневной лимит
    /// не исчерпан (<see cref="LordCategory.Mage"/> — <see cref="MageUsesPerDay"/>, остальным — один). При успехе
    /// применение записывается и стоимость списывается из казны.</summary>
    public StaffUse Use(
        Item item, string playerId, string instanceId, Bank treasury,
        bool leaderAlive = true, bool hasWandScrollUse = true,
        LordCategory lord = LordCategory.Warrior, int turn = 0)
    {
        ArgumentNullException.ThrowIfNull(item);
        // Checks run in a fixed order, and the first failure names the refusal. A hero at the
        // limit without mana is told NoMana.
        if (item.Category is not ItemCategory.Wand)
        {
            return Refuse(StaffRefusal.NotAStaff, treasury);
        }

        if (!leaderAlive || !hasWandScrollUse)
        {
            return Refuse(StaffRefusal.CannotUse, treasury);
        }

        if (Economy.NotEnough(treasury, item.CastingCost))
        {
            return Refuse(StaffRefusal.NoMana, treasury);
        }

        var used = UsesToday(playerId, instanceId);
        // A Mage gets MageUsesPerDay uses, and every other lord gets one.
        if (lord == LordCategory.Mage ? used >= MageUsesPerDay : used >= 1)
        {
            return Refuse(lord == LordCategory.Mage ? StaffRefusal.MageLimit : StaffRefusal.UsedToday, treasury);
        }

        var key = Key(playerId, instanceId);
        // The use is recorded only after every check has passed.
        _used.Add((key.Player, key.Item, SpellCast.TurnStop(turn)));
        return new StaffUse(true, StaffRefusal.Ok, SpellCast.PayCasting(treasury, item));
    }

    /// <summary>
    /// A refusal returns the treasury unchanged.
    /// </summary>
    private static StaffUse Refuse(StaffRefusal why, Bank treasury) => new(false, why, treasury);

    private static (string Player, string Item) Key(string playerId, string instanceId) =>
        (playerId.ToUpperInvariant(), instanceId.ToUpperInvariant());
}
