namespace D2.Rules.Battle;

/// <summary>Вид уведомления о событии боя.</summary>
public enum BattleNoteKind
{
    /// <summary>Паралич снят.</summary>
    Unparalyzed = 0,
    /// <summary>Окаменение снято.</summary>
    Unpetrified = 1,
    /// <summary>Превращение снято.</summary>
    Untransformed = 2,
    /// <summary>Призванный исчез.</summary>
    Unsummoned = 3,
    /// <summary>Повышение уровня.</summary>
    LevelUp = 4,
    /// <summary>Призванный исчез в бою.</summary>
    UnsummonedInBattle = 5,
    /// <summary>Юнит бежал с поля боя.</summary>
    Fled = 6,
    /// <summary>Бежать не удалось.</summary>
    RefusedToFlee = 7
}

/// <summary>Результат отступления.</summary>
public enum RetreatStatus
{
    /// <summary>Отступления нет.</summary>
    NoRetreat = 0,
    /// <summary>Полное отступление.</summary>
    Full = 1,
    /// <summary>Отступление под прикрытием.</summary>
    Cover = 2
}
