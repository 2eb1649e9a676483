using System.Text.Json;
using System.Text.Json.Serialization;

namespace D2.Data.Corpus;

/// Map click: x,y,button,action name + map cell, objects at the tile,
/// task system top/busy/ret.
public sealed record MapClickEvent(long Seq, long Tid, long T, long Msg, long Button, string Action, long X, long Y, MapClickCell Cell, IReadOnlyList<string> Objects, string Task, long Busy, long Ret, string Top, string TopClass) : CorpusEvent(Seq, Tid);

/// <summary>
/// Map cell of the click, separate from the event's own X,Y position.
/// </summary>
public sealed record MapClickCell(long X, long Y);
