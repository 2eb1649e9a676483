/*
 * Abstract base record for the requests a window logic hands back to its caller.
 */
namespace D2.Data.Ui.Windows;

public abstract record UiRequest;
