using System.Collections.Generic;
using System.Text.Json;

namespace D2.Data.Corpus;

/// <summary>
/// An <c>ai_object</c> event — one materialised at <c>0x521EE6</c> (the AI init, <c>sub_521CF0</c>'s tick-40
/// pool initialisation) — the class host data reachable from the AI's pool. <c>Vft</c> is the object's C++
/// vtable address as a hex string (for <c>Cls</c>/<c>Hand</c>/<c>Prov</c>) or <c>null</c> (for <c>Mem</c>);
/// <c>Class</c> is the class tag (<c>CBitArray</c> / <c>CBaseAI</c> / <c>CGameItem</c> / <c>CMonHand</c> /
/// <c>CInitTable</c> / <c>CModeAltItems</c> / <c>CObjSet</c> / <c>CObjSetFix</c> / <c>CHandVect</c> /
/// <c>CMonProvider</c> / <c>CList_int</c> / <c>ListElement</c> / <c>Mem</c>); <c>Type</c> is the object's
/// monster-type-table index (<c>null</c> where not applicable — item data / mode table / set containers /
/// member rows); <c>Fields</c> are class-specific key/value pairs in command-string form (the game's own
/// let's-debug shape) with contract-named keys (<c>hand_table</c> not <c>dword_864EC8</c>); <c>Raw</c> is
/// the exact <c>structure_header_bytes</c> hex for byte-exact differentiation.
/// </summary>
public sealed record AiObject(string? Vft, string Class, long? Type,
	IReadOnlyDictionary<string, JsonElement> Fields, string Raw);

/// <summary>
/// A tactical action of the monster AI. <c>Ptr</c>/<c>Vft</c>/<c>Stack</c> locate the AI host object;
/// <c>Type</c> is its monster-type-table index or <c>null</c>; <c>Target</c> identifies the target object;
/// <c>Point</c> is the position the action refers to.
/// </summary>
public sealed record AiTacticAction(string Ptr, string Vft, long? Type, string Stack,
	string Target, AiPoint Point);

/// <summary>
/// One position for <see cref="AiTacticAction"/>. <c>X</c>/<c>Y</c> are map coordinates.
/// </summary>
public sealed record AiPoint(long X, long Y);

/// <summary>
/// A tactical candidate: an <see cref="AiTacticAction"/> with its score, or <c>null</c> where unscored.
/// </summary>
public sealed record AiTacticCandidate(AiTacticAction Action, double? Score);
