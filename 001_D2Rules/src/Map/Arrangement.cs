namespace D2.Rules.Map;

/// <summary>Линия расстановки.</summary>
public enum ArrangeLine { Big, Melee, Back }

/// <summary>Роль при расстановке.</summary>
public enum ArrangeRole { Sideshow, Archer, Support, Other }
