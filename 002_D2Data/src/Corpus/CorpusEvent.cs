using System.Collections.Immutable;

namespace D2.Data.Corpus;

/// <summary>
/// Движковый вызов move_cost. X, Y — координаты ЦЕЛИ (назначения) перемещения,
/// не стартовой позиции. Стартовый юнит берётся из предыдущего StackMove по Tid.
/// </summary>
public sealed record MoveCostEvent(
    long Seq,
    long Tid,
    long X,
    long Y,
    string Stack,
    bool LeaderAlive,
    bool Plains,
    bool Forest,
    bool Water,
    bool WaterOnly,
    bool ForbidWater,
    long Ret) : CorpusEvent(Seq, Tid);

/// <summary>
/// Движковый вызов canMove. X, Y — координаты ЦЕЛИ (назначения) перемещения,
/// не стартовой позиции. Интересен только при Ret=0 — точка, куда
/// токенайзер перемещения лезть не должен (граница карты).
/// </summary>
public sealed record CanMoveEvent(
    long Seq,
    long Tid,
    long X,
    long Y,
    string Stack,
    bool Ret) : CorpusEvent(Seq, Tid);

/// <summary>
/// Computed path for Stack. LastX/LastY and EndX/EndY are recorded as separate coordinate pairs.
/// </summary>
public sealed record PathEvent(
    long Seq,
    long Tid,
    string Stack,
    long Len,
    long LastX,
    long LastY,
    long EndX,
    long EndY) : CorpusEvent(Seq, Tid);

/// <summary>
/// Engine stack move call. A later MoveCostEvent with the same Tid takes its starting unit from the
/// preceding StackMoveEvent, so keep Tid consistent between the two.
/// </summary>
public sealed record StackMoveEvent(
    long Seq,
    long Tid,
    string Stack,
    long X,
    long Y,
    bool CheckArea,
    long MoveLeft,
    bool Ret) : CorpusEvent(Seq, Tid);
