/*
 * Immutable records for UI stack changes, stack clears and clicks, each passing Seq and Tid to its
 * CorpusEvent base.
 */
using System.Collections.Generic;

namespace D2.Data.Corpus;

/// <summary>
/// The last three parameters default to null, so callers may leave them out.
/// </summary>
public sealed record UiStackEvent(
    long Seq,
    long Tid,
    long T,
    string Action,
    string Screen,
    string Class,
    string Kind,
    long Depth,
    string Top,
    string RetAddr,
    string? Iface = null,
    string? TopClass = null,
    string? Base = null)
    : CorpusEvent(Seq, Tid);

/// <summary>
/// DepthBefore holds the stack depth before the clear.
/// </summary>
public sealed record UiClearEvent(
    long Seq,
    long Tid,
    long T,
    long DepthBefore,
    string RetAddr)
    : CorpusEvent(Seq, Tid);

/// <summary>
/// Hotkey, Key, Checked and Index are nullable but must still be supplied, while What, Child, Area,
/// TopClass and Base may be omitted.
/// </summary>
public sealed record UiClickEvent(
    long Seq,
    long Tid,
    long T,
    string Kind,
    string Screen,
    string Element,
    bool? Hotkey,
    long? Key,
    bool? Checked,
    long? Index,
    string Top,
    string RetAddr,
    string? What = null,
    long? Child = null,
    IReadOnlyList<long>? Area = null,
    string? TopClass = null,
    string? Base = null)
    : CorpusEvent(Seq, Tid);
