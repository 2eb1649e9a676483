namespace D2.Data.Play;

/// <summary>How a proposal stood with the receiver's reply: null if it asked for something impossible.</summary>
public readonly record struct ProposalResult(bool? Accepted, string Refusal);
