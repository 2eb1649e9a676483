using D2.Data.Play;
using D2.Data.Map;
using D2.Rules.Battle;
using D2.Rules.Magic;
using D2.Rules.Map;
using System.Collections.Generic;
using System.Linq;

namespace D2.Data.Ui.Windows;

/// <summary>Registers the events of a turn that concern the watched player: an attack on one of
/// his stacks or sites, another player's spell by its area, the loss of one of his stacks, a site
/// taken from him, a stack made or changing hands by the part of the map its tile lies in, and a
/// rod of his that was used.</summary>
public sealed class TurnSummaryWatch : ITurnObserver
{
    /// <summary>
    /// Spell areas with their own lines: 999 covers the whole map, and 1 aims at a single tile. Any
    /// other area is named by the part of the map its tile lies in.
    /// </summary>
    private const int WholeMap = 999;
    private const int Target = 1;
    private readonly WindowContext _context;
    private readonly MapLooks _before;
    private readonly IReadOnlyDictionary<string, SpellText>? _spellTexts;
    private readonly IReadOnlyDictionary<string, string> _raceNames;
    private readonly PendingSummary? _resumed;
    private readonly List<TurnSummaryEntry> _entries;
    private readonly Dictionary<string, string> _stackOwners, _siteOwners;
    private Aimed? _aimed;
    public TurnSummaryWatch(WindowContext c, string viewer, MapLooks before, IReadOnlyDictionary<string, SpellText> spellTexts,
        IReadOnlyDictionary<string, string> raceNames, PendingSummary? resumed = null)
    {
        _context = c; Viewer = viewer; _before = before; _spellTexts = spellTexts; _raceNames = raceNames; _resumed = resumed;
        // A resumed summary's lines come first, so a reopened turn keeps its earlier lines.
        _entries = (_resumed?.Entries ?? System.Array.Empty<TurnSummaryEntry>()).ToList();
        // Owners as they stood before the turn; later captures and transfers are compared against
        // these. Ids match ignoring case, so two ids differing only in case make ToDictionary
        // throw.
        _stackOwners = _before.Map.Stacks.Values.ToDictionary(s => s.Id, s => s.Owner, System.StringComparer.OrdinalIgnoreCase);
        _siteOwners = _before.Map.Sites.ToDictionary(s => s.Id, s => s.Owner, System.StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Which player this watches.</summary>
    public string Viewer { get; }
    /// <summary>The game day whose events the watch registers — the resumed summary's day,
    /// else the watched map's turn.</summary>
    public int Day => _resumed?.Day ?? _before.Map.Turn;
    /// <summary>A player's turn settles the last aimed spell.</summary>
    public void PlayerTurn(string playerId) => Settle();

    /// <summary>A stack moving settles the last aimed spell.</summary>
    public void StackMoving(StackMove move) => Settle();

    /// <summary>A battle is noted as an attack of its attacking group on its defending one.</summary>
    public IReadOnlyList<TurnRecord>? Battle(BattleState state)
    {
        System.ArgumentNullException.ThrowIfNull(state);
        Attacked(state.AttackerGroup, state.DefenderGroup);
        return null;
    }
    public void Attacked(string attackerId, string defenderId)
    {
        Settle();
        MapState map = _context.Session.Map;
        // Only an attack by another player's stack is noted. The defender is looked up first as a
        // stack, then as a site, and it must belong to the watched player.
        if (!map.Stacks.TryGetValue(attackerId, out MapStack? aggressor) || Mine(aggressor.Owner)) return;
        string defendant;
        int dx, dy;
        if (map.Stacks.TryGetValue(defenderId, out MapStack? stack))
        { if (!Mine(stack.Owner)) return; defendant = StackName(_context.Session.Looks, stack); dx = stack.X; dy = stack.Y; }
        else if (map.Sites.FirstOrDefault(s => s.Id.Equals(defenderId, System.StringComparison.OrdinalIgnoreCase)) is MapSite site
            && Mine(site.Owner)) { defendant = site.Name.Length > 0 ? site.Name : site.Id; dx = site.X; dy = site.Y; }
        else return;
        // 'Напали на <защ> <раса напавшего> <часть карты>'.
        Add(1, UiTemplate.Fill(_context.Text("X160TA0026"), ("DEFEND", defendant), ("ASSAIL", StackName(_context.Session.Looks, aggressor)),
            ("ASSAILRACE", Race(aggressor.Owner)), ("MAPPART", Part(dx, dy))), aggressor.Id);
    }

    /// <summary>One event of the turn. The death of the aimed spell's stack keeps the aim held;
    /// any other event settles it first.</summary>
    public void Happened(TurnSight sight)
    {
        System.ArgumentNullException.ThrowIfNull(sight);
        bool aimDies;
        // The aim is read under the entries lock, the same lock Settle uses to take it.
        lock (_entries) { aimDies = sight.Kind == TurnSightKind.Death && sight.Id.Equals(_aimed?.StackId, System.StringComparison.OrdinalIgnoreCase); }
        // When the aimed stack dies, the aim is kept. It is settled by a later event or by Finish,
        // so the spell's line is still written.
        if (!aimDies) Settle();
        MapLooks looks = _context.Session.Looks;
        MapState map = looks.Map;
        switch (sight.Kind)
        {
            case TurnSightKind.Spell: Spell(sight); break;
            case TurnSightKind.Death:
                // A loss is written only for the watched player's stack that is still found on the
                // map.
                if (!Mine(sight.PlayerId) || !map.Stacks.TryGetValue(sight.Id, out MapStack? dead)) return;
                // 'Ваш_отряд <отряд>_утрачен'.
                Add(2, UiTemplate.Fill(_context.Text("X005TA0923"), ("STACK", StackName(looks, dead))), dead.Id);
                break;
            case TurnSightKind.Capture:
                // The new owner is recorded even when no line is written, so a later capture
                // compares with the latest owner. A site missing from the snapshot has no former
                // owner.
                string former = Swap(_siteOwners, sight.Id, sight.PlayerId);
                if (Mine(former) && !Mine(sight.PlayerId) && map.Sites.FirstOrDefault(s => s.Id.Equals(sight.Id, System.StringComparison.OrdinalIgnoreCase)) is MapSite site)
                    Add(3, UiTemplate.Fill(_context.Text("X005TA0924"), ("CITY", site.Name.Length > 0 ? site.Name : site.Id)), site.Id);
                break;
            case TurnSightKind.Created:
                if (!map.Stacks.TryGetValue(sight.Id, out MapStack? made)) return;
                // The new stack's owner is recorded so that a later change of hands compares with
                // it.
                Swap(_stackOwners, made.Id, made.Owner);
                if (Mine(made.Owner)) Add(5, UiTemplate.Fill(_context.Text("X160TA0030"), ("STACK", StackName(looks, made)), ("MAPPART", Part(made.X, made.Y))), made.Id);
                break;
            case TurnSightKind.OwnerChanged:
                if (!map.Stacks.TryGetValue(sight.Id, out MapStack? now)) return;
                string was = Swap(_stackOwners, now.Id, sight.PlayerId);
                // A transfer between two other players, or back to the same owner, adds nothing.
                // Gains and losses share kind 6 and differ only in their text.
                bool gained = Mine(sight.PlayerId) && !Mine(was), lost = Mine(was) && !Mine(sight.PlayerId);
                if (gained || lost) Add(6, UiTemplate.Fill(_context.Text(gained ? "X160TA0031" : "X160TA0032"),
                    ("STACK", StackName(looks, now)), ("MAPPART", Part(now.X, now.Y))), now.Id);
                break;
        }
    }

    /// <summary>Another player's spell: a whole-map one names only the caster's race, a targeted
    /// one is held until it is settled, any other names the part of the map of its tile.</summary>
    private void Spell(TurnSight sight)
    {
        // The watched player's own spells and ids missing from the spell book are skipped. The
        // name falls back to the spell id.
        if (Mine(sight.PlayerId) || !_context.Session.RequireBook().Spells.TryGetValue(sight.Id, out Spell? spell)) return;
        MapState map = _context.Session.Looks.Map;
        string name = _spellTexts != null && _spellTexts.TryGetValue(spell.Id, out SpellText? text) ? _context.Text(text.NameTxt) : spell.Id;
        string race = Race(sight.PlayerId);
        if (spell.Area == WholeMap)
            Add(0, UiTemplate.Fill(_context.Text("X005TA0921"), ("SPELL", name), ("CASTERRACE", race)), spell.Id);
        else if (spell.Area == Target)
        {
            Aimed aimed = new(spell.Id, name, race, sight.X, sight.Y,
                map.Plan.TryGetValue((sight.X, sight.Y), out var on) ? on.FirstOrDefault(map.Stacks.ContainsKey) : null);
            // Happened settles any earlier aim before calling Spell, so a held aim is not
            // overwritten unsettled.
            lock (_entries) _aimed = aimed;
        }
        else Add(0, UiTemplate.Fill(_context.Text("X160TA0028"),
            ("SPELL", name), ("CASTERRACE", race), ("MAPPART", Part(sight.X, sight.Y))), spell.Id);
    }

    /// <summary>Closes the watch: any spell still held is settled, and each of the watched
    /// player's rods that left the map adds a line.</summary>
    public IReadOnlyList<TurnSummaryEntry> Finish(MapLooks after)
    {
        System.ArgumentNullException.ThrowIfNull(after);
        Settle();
        lock (_entries)
        {
            // Rod lines go only into this copy, so calling Finish again does not repeat them in
            // the stored lines.
            var entries = _entries.ToList();
            // A rod of the watched player's that is present before the turn but missing after it
            // counts as used.
            foreach (MapRod used in _before.Map.Rods.Values.Where(r => Mine(r.Owner) && !after.Map.Rods.ContainsKey(r.Id)))
                entries.Add(new(4, UiTemplate.Fill(_context.Text("X160TA0029"), ("MAPPART", Part(used.X, used.Y))), used.Id));
            return entries;
        }
    }
    private void Settle()
    {
        Aimed aimed;
        // The aim is taken and cleared in one locked step, so it is settled at most once.
        lock (_entries) { if (_aimed is null) return; aimed = _aimed; _aimed = null; }
        MapLooks looks = _context.Session.Looks;
        // The target is the aimed stack while it still stands on the aim's tile.
        MapStack? target = aimed.StackId is { } id && looks.Map.Stacks.TryGetValue(id, out MapStack? found)
            && found.X == aimed.X && found.Y == aimed.Y ? found : null;
        // A spell aimed at a stack the watched player doesn't own leaves no line.
        if (target is not null && !Mine(target.Owner)) return;
        // When there is no target stack, the line is still written, with an empty target name.
        Add(0, UiTemplate.Fill(_context.Text("X160TA0027"),
            ("SPELL", aimed.Name), ("CASTERRACE", aimed.Race),
            ("TARGET", target is null ? "" : StackName(looks, target)), ("MAPPART", Part(aimed.X, aimed.Y))),
            aimed.SpellId);
    }


    /// <summary>
    /// Kinds: 0 spell, 1 attack, 2 lost stack, 3 captured site, 4 used rod, 5 new stack, 6 stack
    /// changing hands.
    /// </summary>
    private void Add(int kind, string text, string id)
    { lock (_entries) _entries.Add(new(kind, text, id)); }
    /// <summary>
    /// Returns the owner before the change, or an empty string for an id not yet known.
    /// </summary>
    private static string Swap(Dictionary<string, string> owners, string id, string owner)
    { lock (owners) { string previous = owners.GetValueOrDefault(id, ""); owners[id] = owner; return previous; } }
    private bool Mine(string owner) => owner.Equals(Viewer, System.StringComparison.OrdinalIgnoreCase);
    private string Part(int x, int y) => _context.Text(TurnSummaryLogic.MapPart(_context.Session.Map.Size, x, y));
    private string Race(string playerId)
    {
        MapState map = _context.Session.Map;
        // Falls back to the player id when the player or his race has no known name.
        return map.Players.TryGetValue(playerId, out MapPlayer? player) && _raceNames.TryGetValue(player.RaceId, out string? key)
            ? _context.Text(key) : playerId;
    }
    private string StackName(MapLooks looks, MapStack stack) =>
        looks.Stacks.FirstOrDefault(l => l.Id.Equals(stack.Id, System.StringComparison.OrdinalIgnoreCase)) is StackLook look
            && !string.IsNullOrEmpty(look.LeaderName) ? look.LeaderName
            : looks.Map.Units.TryGetValue(stack.LeaderId, out MapUnit? leader) ? _context.UnitName(leader.TypeId) : stack.Id;

    private sealed record Aimed(string SpellId, string Name, string Race, int X, int Y, string? StackId);
}
