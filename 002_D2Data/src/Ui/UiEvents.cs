namespace D2.Data.Ui;

/// <summary>
///     An input event delivered to a UI element: a component
///     <see cref="UiClicked"/>, or a label button inside a box <see cref="UiToggled"/>.
/// </summary>
public abstract record UiEvent(string Element);

/// <summary>
///     A press the input delivered to <paramref name="Element"/>.
/// </summary>
public sealed record UiClicked(string Element) : UiEvent(Element);

/// <summary>
///     The label button inside a box reports its new state:
///     <paramref name="Element"/> is the source box, <paramref name="Checked"/> whether it is checked.
/// </summary>
public sealed record UiToggled(string Element, bool Checked) : UiEvent(Element);
