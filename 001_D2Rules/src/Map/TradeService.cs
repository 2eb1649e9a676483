namespace D2.Rules.Map;

/// <summary>Дипломатическое сообщение.</summary>
public enum AiMessage
{
    /// <summary>Игрок принимает союз.</summary>
    PlayerAcceptsAlliance,
    /// <summary>Игрок отказывается от союза.</summary>
    PlayerRefusedAlliance,
    /// <summary>ИИ разрывает союз.</summary>
    AiBreakAlliance,
    /// <summary>Игрок разрывает союз.</summary>
    PlayerBreakAlliance,
    /// <summary>ИИ предлагает союз.</summary>
    AiOffersAlliance,
    /// <summary>Игрок дарит золото.</summary>
    PlayerGiveGold,
    /// <summary>ИИ дарит золото.</summary>
    AiGiveGold,
    /// <summary>Обмен принят.</summary>
    TradeAccepted,
    /// <summary>Обмен отклонён.</summary>
    TradeRefused,
    /// <summary>Вражда.</summary>
    Hate,
    /// <summary>Не хватает золота.</summary>
    NoGold,
    /// <summary>Игрок дарит заданное количество золота.</summary>
    PlayerGiveGoldN
}

/// <summary>Вид подарка.</summary>
public enum AiGiftKind
{
    /// <summary>Предмет.</summary>
    Item = 0,
    /// <summary>Заклинание.</summary>
    Spell,
    /// <summary>Золото.</summary>
    Gold
}
