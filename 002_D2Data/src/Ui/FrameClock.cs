namespace D2.Data.Ui;

/// <summary>Часы в целых миллисекундах: дробный остаток переносится в следующий шаг.</summary>
public sealed class FrameClock {

  private double _carry;

  /// <summary>Продвигает часы на прошедшее время; возвращает число целых миллисекунд за этот шаг.</summary>
  public int Advance(double seconds) {
    // _carry keeps the sub-millisecond remainder between calls. Example: 0.0016 s gives 1.6 ms,
    // returns 1 and keeps 0.6. A second 0.0016 s gives 2.2 ms, returns 2 and keeps 0.2.
    _carry += seconds * 1000.0;
    int ticks = (int)Math.Floor(_carry);
    _carry -= ticks;
    return ticks;
  }
}
