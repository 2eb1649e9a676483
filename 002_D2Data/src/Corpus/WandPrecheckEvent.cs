/*
 * Positional record holding one corpus event's fields, passing Seq and Tid to the CorpusEvent
 * base.
 */
using System.Collections.Generic;

namespace D2.Data.Corpus
{
    public sealed record WandPrecheckEvent(
        long Seq,
        long Tid,
        long T,
        string Item,
        string ItemType,
        string Stack,
        long DailyUses,
        string RetAddr,
        long Ret) : CorpusEvent(Seq, Tid);
}
