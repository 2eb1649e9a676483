/*
 * Positional record holding one corpus event's values; Seq and Tid pass to the CorpusEvent base
 * constructor, and the record compares by value across every member.
 */
namespace D2.Data.Corpus
{
    /// <summary>
    /// Nullable members such as AllyTurn, NoBreak, D, Chance and Roll may be null.
    /// </summary>
    public sealed record AiBreakCheckEvent(
        long Seq,
        long Tid,
        long T,
        string Player,
        string Other,
        long FortsPlayer,
        long FortsOther,
        bool Strong,
        long Turn,
        long? AllyTurn,
        bool? NoBreak,
        long? D,
        long TBase,
        long TEff,
        long Cap,
        long? Chance,
        long? Roll,
        long RngBefore,
        long RngAfter,
        string RetAddr,
        bool Ret,
        long SeqEnd) : CorpusEvent(Seq, Tid);
}
