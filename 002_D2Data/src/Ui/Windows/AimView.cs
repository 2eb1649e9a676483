using System.Collections.Generic;

namespace D2.Data.Ui.Windows;

/// <summary>One aiming mark: an absolute place and its sprite frame.</summary>
/// <param name="X">Absolute horizontal place.</param>
/// <param name="Y">Absolute vertical place.</param>
/// <param name="Frame">Sprite of the mark.</param>
public sealed record AimMark(int X, int Y, string Frame);

/// <summary>What an aiming tool shows while it waits for its target — the geometry and the cursor.</summary>
/// <param name="CanCast">Whether the spell can be cast right now.</param>
/// <param name="Cursor">The cursor sprite shown over the map.</param>
/// <param name="Area">The area marks under the cursor.</param>
/// <param name="AreaOverFog">Whether the area marks are drawn in the fog overlay.</param>
/// <param name="Targets">The target marks.</param>
public sealed record AimView(bool CanCast, string Cursor, IReadOnlyList<AimMark> Area, bool AreaOverFog, IReadOnlyList<AimMark> Targets);
