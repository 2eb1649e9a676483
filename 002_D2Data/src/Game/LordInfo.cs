/*
 * Immutable lord entry: id, integer category, name text and description text.
 */
namespace D2.Data.Game;

public sealed record LordInfo(string Id, int Category, string NameText, string DescText);
