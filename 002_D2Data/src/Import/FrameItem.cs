namespace D2.Data.Import;

/// <param name="Plain">Свой кадр = одна картинка без палитры и рисовалки.</param>
/// <param name="Trim">Подрезка по точке ключа.</param>
public readonly record struct FrameItem(bool Plain, string Name, string Rel, bool Trim);
