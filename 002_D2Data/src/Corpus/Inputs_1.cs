using System.Linq;
using System.Text;
using D2.Rules.Map;

namespace D2.Data.Corpus;

/// <summary>A player researches a spell and pays for it with resources.</summary>
public sealed record SpellResearchEvent(
    long Seq, long Tid, long T,
    string Player,            // the researching player
    string Spell,             // spell name
    bool Free,                // free spell: nothing is charged, Before and After hold the same amounts
    Bank Before, Bank After, long SeqEnd, bool Ret) : SpendEvent(Seq, Tid, T, Player, Before, After, SeqEnd, Ret);

/// <summary>A wizard casts a wand on a map location and pays for it with resources.</summary>
public sealed record WandCastEvent(
    long Seq, long Tid, long T,
    string Player,            // the casting wizard
    string Target,            // name of the target location
    string Owner,             // the army that owns the target, empty if none
    string Item,              // the magic item in creation, empty if none
    long X, long Y,           // the target location
    Bank Before, Bank After, long SeqEnd, bool Ret) : SpendEvent(Seq, Tid, T, Player, Before, After, SeqEnd, Ret);

/// <summary>A game save. Temp marks a temporary save.</summary>
public sealed record SaveEvent(long Seq, long Tid, long T, string Name, bool Temp, long Turn, bool Ok, long SeqEnd) : CorpusEvent(Seq, Tid)
{
    /// <summary>The save name, read as Windows-1251 when it holds single-byte characters above ASCII.</summary>
    public string NameText
    {
        get
        {
            // Only names made entirely of characters up to 255, with at least one at 128 or above,
            // are reinterpreted. Plain ASCII reads the same either way, and a character above 255
            // has no single Latin-1 byte to recover.
            if (Name.All(c => c < 128) || Name.Any(c => c > 255)) return Name;
            // Code page 1251 is not built into .NET, so GetEncoding(1251) needs this provider
            // registered first.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return Encoding.GetEncoding(1251).GetString(Encoding.Latin1.GetBytes(Name));
        }
    }
}

/// <summary>A stack attempts to capture a fort; records the owner before and after.</summary>
public sealed record FortCaptureEvent(
    long Seq, long Tid, long T,
    string Stack,             // the capturing stack
    string Fort,              // the fort
    string Owner,             // current fort owner
    string Subrace,           // current fort subrace
    bool SkipLeaderCheck,     // true = the leader check is bypassed
    string OwnerBefore,       // owner before the capture
    string SubraceBefore,
    string VisitorBefore,     // the visiting stack before the capture
    string OwnerAfter,        // owner after the capture
    bool Ret,
    long SeqEnd) : CorpusEvent(Seq, Tid)
{
    /// <summary>True if the fort was captured by a player change.</summary>
    public bool Captured => OwnerAfter != OwnerBefore;
}
