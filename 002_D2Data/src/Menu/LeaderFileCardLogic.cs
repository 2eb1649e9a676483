/*
 * Fills a read-only card from a saved leader profile. Open writes the portrait, name, description,
 * stats, attack text, leader figures and ability rows into named UI elements, each built by
 * filling resource text templates. Where the rules book has a base unit or attack type, a figure
 * is shown as that base value plus a signed difference to the leader's own value. A release of
 * either mouse button queues a close request, which the host pulls through TakeRequest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using D2.Data.Leaders;
using D2.Data.Play;
using D2.Data.Ui;
using D2.Data.Ui.Windows;
using D2.Rules.Battle;

namespace D2.Data.Menu;

/// <summary>The leader file card. It shows the saved leader's portrait, name, description, figures, attack and
/// abilities. A release of either mouse button closes it.</summary>
internal sealed class LeaderFileCardLogic : IWindowLogic, IScreenLogic
{
  MenuContext Context { get; }
  ExportedLeader Leader;
  /// <summary>
  /// Pending requests for the host: the release handlers add to it and TakeRequest takes from it.
  /// </summary>
  readonly UiRequests _requests = new();

  /// <param name="context">What the card reads: the resource texts, the book and the rules.</param>
  /// <param name="leader">The leader profile saved in that file.</param>
  public LeaderFileCardLogic(MenuContext context, ExportedLeader leader)
  {
    Context = context;
    Leader = leader;
  }

  public void Open(UiScreenState ui)
  {
    ArgumentNullException.ThrowIfNull(ui);
    // The same upper-case id names the portrait image and is the key for the description and unit
    // lookups.
    var id = Leader.UnitType.ToUpperInvariant();
    var book = Context.Book;
    ui.SetImage("IMG_UNIT_ICON", "gfx:Events/" + id, UiImageAlign.Center);
    ui.SetText("TXT_UNIT_NAME", UiTemplate.Fill(Text("X005TA0567"), ("NAME", Leader.Name)));
    // With no rules, or no description for this unit, the DESC slot is filled with an empty
    // string.
    ui.SetText("TXT_UNIT_INFO", UiTemplate.Fill(Text("X005TA0422"), ("DESC", Context.Rules?.UnitDescs.TryGetValue(id, out var desc) is true ? Text(desc) : "")));
    // Without a book or a unit entry, the base is the leader's own armor, so Difference adds
    // nothing; with base 20 and leader armor 30, ARMOR reads "20" followed by the filled
    // X005TA0486 template with NUMBER 10, then X005TA0488.
    var baseArmor = book?.Rules.Units.TryGetValue(id, out var def) is true
      ? def.Armor : Leader.Armor;
    // HP1 and HP2 both take HitPoints, so the card shows the leader at full health.
    ui.SetText("TXT_STATS", UiTemplate.Fill(Text("X005TA0423"),
      ("LEVEL", Leader.Level),
      ("XP", UiTemplate.Fill(Text("X005TA0649"), ("XP1", Leader.Xp), ("XP2", Leader.XpNext))),
      ("HP1", Leader.HitPoints),
      ("HP2", Leader.HitPoints),
      ("ARMOR", Num(baseArmor) + Difference(baseArmor, Leader.Armor)),
      ("IMMU", Immunities(Leader.ImmuneSources, Leader.ImmuneClasses)),
      ("WARD", Immunities(Leader.WardSources, Leader.WardClasses))));
    ui.SetText("TXT_ATTACK_INFO", AttackInfo(book));
    // The upgrade elements stay hidden because this card has no upgrade to show.
    foreach (var page in new[] { "IMG_UPGRADE", "TXT_NEED_UPGRADE" })
      ui.SetHidden(page, true);
    ui.SetText("TXT_LEADER_INFO", UiTemplate.Fill(Text("X005TA0809"),
      ("LDRSHP", UiTemplate.Fill(Text("X005TA0583"), ("MAX", Leader.Leadership))),
      ("AP", UiTemplate.Fill(Text("X005TA0650"), ("AP", Leader.Move))),
      ("NBBAT", UiTemplate.Fill(Text("X005TA0737"), ("VALUE", Leader.BattlesWon)))));
    var abilities = LeaderAbilities.Rows(Leader);
    // The abilities heading is blank when there are no ability rows.
    ui.SetText("TXT_LABILITIES", abilities.Count > 0 ? Text("X005TA0185") : "");
    // Item1 of a row is an icon name, and an empty name gives a card with no image; Item2 is a
    // text id.
    ui.SetCards("MLBOX_ITEM_ICON", new List<UiCard>(abilities.Select(row =>
      new UiCard(row.Item1.Length > 0 ? "Icons:" + row.Item1 : null, new UiPoint(0, 0),
        UiTemplate.Fill(Text("X005TA0891"), ("ABIL", Text(row.Item2))), new UiRect(36, 0, 89, 36)))));
  }

  string AttackInfo(Play.GameBook book)
  {
    var leader = Leader;
    var id = leader.Attack.Id.ToUpperInvariant();
    var attacks = book?.Rules.Attacks;
    var type = attacks?.GetValueOrDefault(id);
    var cls = (AttackClass)leader.Attack.Class;
    // The strength out of a hundred percent; an always-hit attack counts as a hundred.
    var power = UnitCardLogic.AlwaysHitClasses.Contains(cls) ? 100 : Math.Min(100, leader.Attack.Power);
    // With no attack type in the book, the base equals the leader's power and no difference is
    // shown; with a type power of 80 and a leader power of 120, power is capped at 100 and HIT
    // reads "80%" plus a difference of 20.
    var basePower = type is null ? power
      : UnitCardLogic.AlwaysHitClasses.Contains(type.Class) ? 100 : Math.Min(100, type.Power);
    // The second attack is looked up only when its id is non-empty, and only its source is used.
    var second = leader.Attack2.Length > 0 ? attacks?.GetValueOrDefault(leader.Attack2.ToUpperInvariant()) : null;
    var part1 = UiTemplate.Fill(Text("X005TA0787"),
      ("TWICE", leader.AttacksTwice ? UiTemplate.Fill(Text("X005TA0786"), ("BLANK", "")) : ""),
      ("ALTATTACK", ""),
      ("ATTACK", leader.Attack.Name),
      ("SECOND", leader.Attack2.Length == 0 ? "" : UiTemplate.Fill(Text("X005TA0785"), ("ATTACK", leader.Attack2Name))),
      ("HIT", Num(basePower) + "%" + Difference(basePower, power)),
      ("HIT2", leader.Attack2.Length == 0 ? "" : UiTemplate.Fill(Text("X005TA0881"), ("POWER", $"{leader.Attack2Power}%"))));
    // Boost and lower classes show a percent taken from the constants by attack level; without a
    // book they fall back to the raw damage.
    var damage = cls switch
    {
      AttackClass.BoostDamage when book is not null
        => UiTemplate.Fill(Text("X005TA0535"), ("BOOST", book.Rules.Constants.BoostDamagePercent(leader.Attack.Level))),
      AttackClass.LowerDamage when book is not null
        => UiTemplate.Fill(Text("X005TA0550"), ("LOWER", book.Rules.Constants.LowerDamagePercent(leader.Attack.Level))),
      _ => Num(leader.Attack.Damage),
    };
    // Initiative compares the leader's value to the type's, or to itself when the type is missing.
    var defaultInit = type?.Initiative ?? leader.Attack.Initiative;
    var part2 = UiTemplate.Fill(Text("X005TA0788"),
      ("EFFECT", Text(UnitCardLogic.EffectText(cls))), ("DAMAGE", damage),
      ("SOURCE", Source(leader.Attack.Source)),
      ("SOURCE2", second is null ? "" : UiTemplate.Fill(Text("X005TA0816"), ("SOURCE", Source(second.Source)))),
      ("INIT", Num(defaultInit) + Difference(defaultInit, leader.Attack.Initiative)),
      ("REACH", Text(leader.Attack.Reach == AttackReach.Adjacent ? "X005TA0201" : "X005TA0200")),
      ("TARGETS", Text(leader.Attack.Reach == AttackReach.All ? "X005TA0674" : "X005TA0675")));
    return UiTemplate.Fill(Text("X005TA0424"), ("PART1", part1), ("PART2", part2));
  }

  /// <summary>The names of the given sources and attack classes, or the text for none.</summary>
  string Immunities(IReadOnlyList<int> sources, IReadOnlyList<int> classes)
  {
    // Sources outside 0 to 7 are dropped, as are classes whose text id is empty.
    var names = sources.Where(s => s is >= 0 and < 8).Select(Source)
      .Concat(classes.Select(c => (AttackClass)c).Select(UnitCardLogic.ClassTextOf)
        .Where(t => t.Length > 0).Select(Text)).ToList();
    // An empty list gives the "none" text instead of an empty string.
    return names.Count == 0 ? Text("X005TA0469") : string.Join(", ", names);
  }

  string Source(int source) => source is >= 0 and < 8 ? Text(UnitCardLogic.SourceTextOf(source)) : "";

  /// <summary>The difference of a figure from its base value, as the card shows it; empty when they are equal.</summary>
  string Difference(int baseValue, int actual) => actual == baseValue ? ""
    : UiTemplate.Fill(Text(actual > baseValue ? "X005TA0486" : "X005TA0487"), ("NUMBER", Math.Abs(actual - baseValue))) + Text("X005TA0488");

  string Text(string id) => Context.Text(id);

  /// <summary>
  /// Uses the invariant culture, so numbers don't change form with the current culture.
  /// </summary>
  static string Num(int value) => value.ToString(System.Globalization.CultureInfo.InvariantCulture);

  /// <summary>
  /// The card ignores UI events and closes only on a mouse release.
  /// </summary>
  public void Handle(UiEvent e, UiScreenState ui)
  {
  }

  /// <summary>
  /// The click position is ignored.
  /// </summary>
  public void RightRelease(int x, int y, UiScreenState ui)
  {
    _requests.Add(new UiClose());
  }

  public void Release(int x, int y, UiScreenState ui)
  {
    _requests.Add(new UiClose());
  }

  public UiRequest? TakeRequest() => _requests.Take();
}
