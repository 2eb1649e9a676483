namespace D2.Rules.Map;

/// <summary>Дипломатическое действие ИИ.</summary>
public enum AiDiploAction
{
    /// <summary>Ничего.</summary>
    None = 0,
    /// <summary>Разорвать союз.</summary>
    Break = 1,
    /// <summary>Предложить союз.</summary>
    Offer = 2,
    /// <summary>Вражда.</summary>
    Hate = 3,
    /// <summary>Подарок.</summary>
    Gift = 4,
}
