using D2.Data.Game;
using D2.Data.Ui;
using D2.Rules.Map;

namespace D2.Data.Play;

/// <summary>
/// Finds who a hot-seat notice about a fight goes to.
/// </summary>
public static class HotseatCalls
{
    /// <summary>
    /// The owner of a defending group and the name the notice gives it: for a stack, its look's
    /// leader name, else the text name of its leader's unit type; for a site, the site's name.
    /// Null when the game is not hot-seat, the group is unknown, or its owner is not a human
    /// player of this game.
    /// </summary>
    public static (MapPlayer Player, string Name)? Defender(GameSession session, string defenderGroup,
        Func<string, string> text)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(text);
        // Non-hot-seat games return before any lookup.
        if (!session.Hotseat) return null;
        var map = session.Map;
        string owner;
        string name;
        // Stacks are tried before sites, so an id found in both resolves to the stack.
        if (map.Stacks.TryGetValue(defenderGroup, out var stack))
        {
            owner = stack.Owner;
            var lookName = session.Looks.Stacks.FirstOrDefault(s => s.Id.Equals(stack.Id, StringComparison.OrdinalIgnoreCase))
                ?.LeaderName;
            // An empty look name falls back to the leader's type name; a missing leader gives "".
            name = lookName is { Length: > 0 }
                ? lookName
                : (map.Units.TryGetValue(stack.LeaderId, out var leader)
                    ? text(session.Art.Unit(leader.TypeId)?.NameTxt ?? "") : "");
        }
        else if (map.Sites.FirstOrDefault(s => s.Id.Equals(defenderGroup, StringComparison.OrdinalIgnoreCase)) is { } site)
        {
            owner = site.Owner;
            name = site.Name;
        }
        else return null;
        // The owner must be listed in Humans and also be present in the map's players.
        return session.State.Info.Humans.Contains(owner, StringComparer.OrdinalIgnoreCase)
            && map.Players.TryGetValue(owner, out var player)
            ? (player, name)
            : null;
    }

    /// <summary>
    /// Whether both sides of a fight are owned by human players.
    /// </summary>
    public static bool BothHuman(GameSession session, string attackerGroup, string defenderGroup)
    {
        ArgumentNullException.ThrowIfNull(session);
        return Human(attackerGroup) && Human(defenderGroup);

        bool Human(string group)
        {
            // A group that is neither a stack nor a site gets an empty owner.
            var owner = session.Map.Stacks.TryGetValue(group, out var stack)
                ? stack.Owner
                : session.Map.Sites.FirstOrDefault(f => f.Id.Equals(group, StringComparison.OrdinalIgnoreCase))?.Owner ?? "";
            // An empty owner never counts as human, even if Humans holds an empty entry.
            return owner is { Length: > 0 } && session.State.Info.Humans.Contains(owner, StringComparer.OrdinalIgnoreCase);
        }
    }
}
