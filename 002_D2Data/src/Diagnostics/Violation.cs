namespace D2.Data.Diagnostics;

/// <summary>One broken rule of a map.</summary>
/// <param name="Code">What kind of rule, e.g. <c>capacity</c> or <c>plan</c>.</param>
/// <param name="Object">The stack, site, unit or item it concerns.</param>
/// <param name="Detail">A readable account of what is wrong.</param>
public sealed record Violation(string Code, string Object, string Detail);
