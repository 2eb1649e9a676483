namespace D2.Data.Ui;

/*
 * UiEvent: an event the real UI emitted that the controller reacts to.
 *
 * NOT a completeness claim: this is the subset of the real UI’s signals that
 * the flow (ui.xml) actually consumes, translated for single-player (no
 * server). Signals the single-player flow never reacts to (option-list
 * accelerators/tooltips, text input, settings gauges) are not events — the
 * controller cannot observe what the flow does not use.
 */
/// <summary>The selected menu group (wmenu bar) changed.</summary>
public sealed record UiGroupChanged(string Element, int Index, string Member) : UiEvent(Element);

/// <summary>A spin box’s selected option changed.</summary>
public sealed record UiSpinChanged(string Element, int Option) : UiEvent(Element);

/// <summary>An option list’s selection moved (highlight only).</summary>
public sealed record UiListSelected(string Element, int Index) : UiEvent(Element);

/// <summary>An option list entry was confirmed.</summary>
public sealed record UiListConfirmed(string Element, int Index) : UiEvent(Element);

/// <summary>A text field’s committed content changed.</summary>
public sealed record UiEdited(string Element, string Text) : UiEvent(Element);

/// <summary>A playing video reached its end.</summary>
public sealed record UiVideoEnded(string Element) : UiEvent(Element);
