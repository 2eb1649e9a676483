namespace D2.Data.Ui.Windows;

/// <summary>
/// A spell cast: wand or scroll at a spell-taking resident in the province
/// (EMBARBE.PAS:2745, button press spell with parameters), or magic of your own
/// (Main.Pas:3405) — the caster and the item both yours, Wand toward
/// the hero and the watchers (AutoSalu.Pas:489), no watcher, no try: CanUseProvincial.
/// </summary>
/// <param name="SpellId">The spell cast.</param>
/// <param name="StackId">The target stack's id, the caster's own when empty (Main.Pas:3436).</param>
/// <param name="ItemId">The item that casts it: the caster's own line when empty (Main.Pas:3409).</param>
public sealed record UiCast(string SpellId, string? StackId = null, string? ItemId = null) : UiRequest;
