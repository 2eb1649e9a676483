using System;
using System.Collections.Generic;
using D2.Rules.Map;
using D2.Rules.Rng;

namespace D2.Data.Play;

/// <summary>
/// A popup the simulation owes a player. <paramref name="PlayerId"/> addresses it.
/// </summary>
public sealed record EventMessage(
    string PlayerId,
    int Day,
    string EventId,
    PopupEffect Popup,
    string LeaderName = "",
    string LeaderType = "",
    bool OwnName = false);

/// <summary>An alliance/exchange offer from one player to another.</summary>
public sealed record AllianceOffer(
    string From,
    string To,
    int Day,
    AiTradeOffer? Trade = null,
    bool Exchange = false)
{
    /// <summary>A plain pact rather than a tech/gold exchange.</summary>
    public bool IsAlliance => Trade is null && !Exchange;
}

/// <summary>
/// The deterministic-random stream: position, table and CRT value.
/// </summary>
public sealed record RandomStreams(
    int Index,
    IReadOnlyList<ushort> Table,
    uint Crt);

/// <summary>
/// Reseeds a state's random stream for a draw keyed on a seed.
/// </summary>
public static class RandomReseed
{
    /// <summary>Reseed <paramref name="state"/>'s stream for a draw keyed on <paramref name="seed"/>.</summary>
    public static GameState Reseeded(this GameState state, uint seed, bool keepCrt = false)
    {
        ArgumentNullException.ThrowIfNull(state);

        // An existing table is reused so reseeding moves only the position; a fresh snapshot is
        // taken only when the state has no stream.
        var table = state.Random?.Table ?? new EngineRng(47).TableSnapshot();

        // The index always falls in 0 to 249, so different seeds can share a position: seed 1003
        // and seed 3 both start at index 3.
        var index = (int)(seed % 250u);
        // The CRT value carries over only when asked for and a stream already exists; otherwise it
        // restarts at 1.
        var crt = keepCrt && state.Random is not null ? state.Random.Crt : 1u;
        return state with { Random = new RandomStreams(index, table, crt) };
    }
}
