namespace D2.Data.Battle;

/// <summary>
/// Повелитель расы: идентификатор, раса, категория и текстовые ключи имени и описания.
/// </summary>
public sealed record Lord(string Id, string RaceId, int Category, string NameTxt, string DescTxt);
