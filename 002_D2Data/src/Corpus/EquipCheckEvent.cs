/*
 * Defines a sealed positional record that passes Seq and Tid to the CorpusEvent base and keeps the
 * other parameters as its own properties.
 */
namespace D2.Data.Corpus;

public sealed record EquipCheckEvent(
    long Seq,
    long Tid,
    long T,
    string Item,
    string ItemType,
    string Stack,
    long Slot,
    bool CheckEffect,
    string RetAddr,
    long Ret) : CorpusEvent(Seq, Tid);
