using System.Globalization;
using D2.Data.Play;
using D2.Rules.Battle;
using D2.Rules.Map;
namespace D2.Data.Ui.Windows;

/// <summary>
/// A fort's hire window: the units the fort may hire, or the leaders of its owner's race. The
/// list the player sees is the list the hire indexes, so what is shown and what is charged
/// cannot drift apart.
/// </summary>
public sealed class HireLogic(WindowContext context, string fortId, HireKind kind,
    int? cell = null) : IWindowLogic
{
    /// <summary>The one screen both kinds of hire open.</summary>
    public const string Screen = "DLG_HIRE_LEADER_2";

    /// <summary>The list of candidates.</summary>
    const string List = "LBOX_LEADER";

    /// <summary>Card geometry: text column, row width and row height.</summary>
    const int TextX = 160, RowW = 285, RowH = 85;

    /// <summary>The leader category that can only be hired with a guild building.</summary>
    const int ThiefCategory = 5;

    /// <summary>The building category of that guild.</summary>
    const int GuildCategory = 0;

    readonly WindowContext context = context ?? throw new ArgumentNullException(nameof(context));
    readonly UiRequests _requests = new();
    IReadOnlyList<string> _types = [];

    /// <summary>What this list holds.</summary>
    public HireKind Kind { get; } = kind;

    /// <summary>What is offered now.</summary>
    public IReadOnlyList<string> Types => _types;

    /// <summary>Why the last hire was refused.</summary>
    public string? LastRefusal { get; private set; }

    public UiRequest? TakeRequest() => _requests.Take();
    public string Summary => $"найм={Kind} пунктов={_types.Count}"
        + $" отказ={(LastRefusal ?? "-").Replace(' ', '_')}";

    /// <summary>Fills the list and the texts and selects the first entry.</summary>
    public void Open(UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        var book = context.Session.RequireBook();
        var owner = Owner;
        // Unit hires come from the economy's hire list. Leader hires come from the owner's race,
        // and are empty when the race has no entry.
        _types = Kind != HireKind.Unit
            ? book.RaceLeaders.GetValueOrDefault(owner.RaceId) ?? []
            : Economy.HireList(context.Map, owner.Id, book.Economy);
        ui.SetText("TXT_LEGENDE", context.Text(Kind == HireKind.Unit ? "X005TA0161" : "X005TA0160"));
        ui.SetText("TXT_GOLD", owner.Bank.Gold.ToString(CultureInfo.InvariantCulture));
        ui.SetCards(List, [.. _types.Select(Card)]);
        // An empty list leaves nothing selected.
        if (_types.Count > 0) ui.Select(List, 0);
    }

    /// <summary>Every element but the hire button is let through.</summary>
    public bool Allows(string element, UiScreenState ui) => element is not "BTN_HIRE_LEADER";

    public void Handle(UiEvent e, UiScreenState ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        switch (e)
        {
            case UiListConfirmed c when e.Element == List: Hire(c.Index); break;
            case UiClicked when e.Element == "BTN_HIRE_LEADER": Hire(ui.ListSelected(List)); break;
        }
    }

    /// <summary>
    /// Hires the entry at <paramref name="index"/>: a unit after a confirmation, a leader after
    /// the player names him in DLG_GETINFO_BOX; the chosen name goes up with the hire itself.
    /// </summary>
    public void Hire(int index)
    {
        // Casting to uint turns a negative index into a huge value, so one compare rejects both
        // negative and past-the-end indexes.
        if ((uint)index >= (uint)_types.Count) return;
        var type = _types[index];
        if (Kind == HireKind.Unit)
        {
            _requests.Add(new UiAsk(context.Text("X005TA0285"),
                () => Done(context.Session.HireUnit(fortId, type, Cell(type)))));
            return;
        }
        var book = context.Session.RequireBook();
        // Only buildings the economy knows count toward the guild check.
        if (book.LeaderCategoryOf(type) == ThiefCategory
            && !Owner.Buildings.Any(b => book.Economy.Buildings.TryGetValue(b, out var building)
                && building.Category == GuildCategory))
        {
            _requests.Add(new UiTell(context.Text("X005TA0451")));
            return;
        }
        // Gold is checked before the name prompt, so the player is never asked to name a leader
        // who cannot be paid for.
        if (Economy.NotEnough(Owner.Bank, Economy.HireCost(type, book.Economy)))
        {
            Done("не хватает казны");
            return;
        }
        var defaultName = DefaultName(type);
        _requests.Add(new UiOpen("DLG_GETINFO_BOX",
            new LeaderNameLogic(context, type, defaultName, chosen =>
            {
                // The window closes only on success. A refusal goes back to LeaderNameLogic
                // instead of closing anything.
                var refusal = context.Session.HireLeader(fortId, type,
                    StackOrder.Normal, chosen);
                if (refusal is null) Done();
                return refusal;
            })));
    }

    /// <summary>
    /// A suggested name for the new leader, leaving out the names stacks already carry; else one
    /// off the race's name list; else the unit's own name.
    /// </summary>
    string DefaultName(string type)
    {
        // Only a sex of "F" (any case) gives a female name. A missing entry defaults to "T", and
        // null rules also count as male.
        var male = context.Rules?.UnitSexes.GetValueOrDefault(type, "T") is not { } sex
                   || !sex.Equals("F", StringComparison.OrdinalIgnoreCase);
        // Stacks without a leader name carry an empty one, which must not block a suggestion.
        var taken = context.Session.Looks.Stacks.Select(s => s.LeaderName)
                           .Where(n => n.Length > 0);
        var suggested = context.LeaderNames?.Suggest(
            Owner.RaceId, male, taken, () => context.Session.Crt.Next());
        if (suggested is not null) return suggested;
        var names = context.Session.RequireBook().LeaderNames.GetValueOrDefault(Owner.RaceId)
                    ?? [];
        // An example: Next() = 7 with 3 names picks names[1].
        return names.Count > 0
            ? names[context.Session.Crt.Next() % names.Count]
            : context.UnitName(type);
    }

    /// <summary>Closes the window after a hire, otherwise tells the player why it was refused.</summary>
    void Done(string? refusal = null)
    {
        LastRefusal = refusal;
        if (refusal is null) _requests.Add(new UiClose());
        else
        {
            var site = context.Map.Sites.First(s => s.Id.Equals(fortId,
                StringComparison.OrdinalIgnoreCase));
            // "не хватает казны" is also raised by Hire itself, so both strings must match
            // exactly.
            var text = refusal switch
            {
                "не хватает казны" => context.Text("X005TA0510"),
                "в гарнизоне нет места" =>
                    UiTemplate.Fill(context.Text("X005TA0288"), ("CITY_LEVEL", site.Size ?? 1)),
                // any other refusal is shown as it is
                _ => refusal,
            };
            _requests.Add(new UiTell(text));
        }
    }

    /// <summary>
    /// The cell a hired unit goes to: a large unit takes the even cell of its pair, any other
    /// keeps the clicked cell.
    /// </summary>
    int? Cell(string type)
    {
        // With no clicked cell, no cell goes with the hire.
        if (cell is not { } target) return null;
        var large = context.Session.RequireBook().Rules.Units.TryGetValue(type, out var u)
                    && !u.SizeSmall;
        // Large units snap down to the even cell: 5 becomes 4, and 4 stays 4.
        return large ? target - target % 2 : target;
    }

    /// <summary>
    /// The fort is looked up on every read. First throws if fortId is not on the map.
    /// </summary>
    MapPlayer Owner => context.Map.Players[context.Map.Sites.First(s => s.Id.Equals(fortId,
        StringComparison.OrdinalIgnoreCase)).Owner];

    UiCard Card(string type)
    {
        var book = context.Session.RequireBook();
        var cost = Economy.HireCost(type, book.Economy).Gold;
        var text = UiTemplate.Fill(context.Text("X005TA0435"),
                       ("NAME", context.UnitName(type)))
                   + UiTemplate.Fill(context.Text("X005TA0614"),
                       ("COST", cost));
        if (Kind == HireKind.Leader)
        {
            var leadership = book.TryGlobal(type, out var globalId, out _) &&
                             book.Extras.Units.TryGetValue(globalId, out var extra)
                ? extra.Leadership : 0;
            text += UiTemplate.Fill(context.Text("X005TA0615"),
                ("LEADERSHIP", Math.Max(0, leadership - 1)));
            if (context.Rules?.UnitAbilities.TryGetValue(type, out var ability) == true
                && ability.Length > 0)
                text += context.Text(ability);
        }
        return new(context.Faces.Small(type), new(0, 0), text, new(TextX, 0, 125, RowH));
    }
}
