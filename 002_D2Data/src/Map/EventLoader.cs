/*
 * Reads a scenario or save file through the Kaitai-generated Sg tree and converts its object
 * records into the rules-side event model. Load walks the object list once per kind of record.
 * Event records become ScenarioEvent values, with their conditions and effects mapped by record
 * type. Locations become zones keyed case-insensitively, scenario variables become an id-to-value
 * map, and stack templates and subrace owners fill the init properties. LoadProgress reads the
 * quest-log sequences of a save and attaches them to progress derived from an already loaded event
 * set. Absent records read as "", 0 or false.
 */
using D2.Rules.Map;
using Kaitai;
using static Kaitai.Sg;
using EventCondition = D2.Rules.Map.EventCondition;
using EventEffect = D2.Rules.Map.EventEffect;

namespace D2.Data.Map;

/// <summary>
/// Scenario-graph reader: the event chapter of a .sg through Kaitai (SgFile.Raw →
/// ScenarioObject), and the surviving quest-log instances of a save. No own decoding — only
/// pulls what the tree already decodes.
/// </summary>
public static class EventLoader
{
    /// <summary>The whole event chapter of the scenario.</summary>
    public static ScenarioEventSet Load(string sgPath) => Load(sgPath, null);

    // A .sg that is truncated or of the wrong version raises the reader's own exceptions; they
    // leave as InvalidDataException.
    public static ScenarioEventSet Load(string sgPath, Sg.SgFile? file)
    {
        // Opening the file happens inside the try, so errors from Open are rewrapped along with
        // errors from decoding.
        try
        {
            // When a preloaded file is passed, sgPath is not opened and serves only in the error
            // message.
            var root = (file ?? Sg.SgFile.Open(sgPath)).Raw;
            var objects = root.Objects;
            // Events keep file order. Duplicate zone ids or variable ids make the Dictionary
            // constructors throw ArgumentException, which the catch below turns into
            // InvalidDataException.
            return new ScenarioEventSet(
                [.. objects.Select(o => new { o.ObjId.String, Record = o.Data as MidEvent })
                    .Where(p => p.Record is not null)
                    .Select(p => EventOf(p.String, p.Record!))],
                new Dictionary<string, EventZone>(
                    objects.Select(o => o.Data).OfType<MidLocation>().Select(l =>
                        KeyValuePair.Create(Id(l.LocId), new EventZone(
                            Id(l.LocId), (int)l.Position.X.Value, (int)l.Position.Y.Value, (int)l.Radius.Value))),
                    StringComparer.OrdinalIgnoreCase),
                new Dictionary<int, int>(
                    objects.Select(o => o.Data).OfType<MidScenVariables>()
                        .SelectMany(v => v.Variables)
                        .Select(v => KeyValuePair.Create(Int(v.Id), Int(v.Value)))))
            {
                // ToDictionary also throws on two templates whose trimmed ids differ only in case,
                // because the comparer ignores case.
                Templates = objects.Select(o => o.Data).OfType<MidStackTemplate>().Select(TemplateOf)
                    .ToDictionary(t => t.Id, StringComparer.OrdinalIgnoreCase),
                SubraceOwners = new Dictionary<string, string>(
                    objects.Select(o => o.Data).OfType<MidSubrace>()
                        .Select(s => KeyValuePair.Create(Id(s.SubraceId), Id(s.PlayerId))),
                    StringComparer.OrdinalIgnoreCase),
            };
        }
        catch (Exception exc) when (exc is not (InvalidDataException or FileNotFoundException or DirectoryNotFoundException))
        {
            // The filter lets InvalidDataException and missing file or directory errors through
            // unchanged. Every other exception leaves wrapped, with the path prefixed to the
            // message and the cause kept as the inner exception.
            throw new InvalidDataException(sgPath + ": не читается как .sg", exc);
        }
    }

    /// <summary>The event chapter of a save: the quest log of every player.</summary>
    public static EventProgress LoadProgress(string sgPath, ScenarioEventSet events)
    {
        // This check sits before the try, so a null event set surfaces as ArgumentNullException
        // rather than being rewrapped.
        ArgumentNullException.ThrowIfNull(events);
        try
        {
            // The save is always opened from its path. Entries keep the order of the quest logs
            // and their sequences in the file and are not sorted here.
            var log = Sg.SgFile.Open(sgPath).Raw.Objects.Select(o => o.Data).OfType<MidQuestLog>()
                .SelectMany(q => q.Sequences)
                .Select(e => new QuestLogEntry(Id(e.IdPlayer), Int(e.SeqNum), Int(e.CurTurn),
                    Id(e.IdEvent), Int(e.EffNum))).ToList();
            // The with-expression keeps everything EventProgress.From derives from the events and
            // replaces only Log with the entries read above.
            return EventProgress.From(events) with { Log = log };
        }
        catch (Exception exc) when (exc is not (InvalidDataException or FileNotFoundException or DirectoryNotFoundException))
        {
            throw new InvalidDataException(sgPath + ": не читается как .sg", exc);
        }
    }

    /// <summary>
    /// A missing record counts as false, and any non-zero value counts as true.
    /// </summary>
    private static bool Flag(BoolRecord? r) => r is not null && r.Value != 0;

    /// <summary>
    /// The event's own id is used when it is non-empty, otherwise the object id. This id is not
    /// trimmed, unlike the ids read through Id. Both race-flag arrays follow the same order: human,
    /// dwarf, undead, heretic, neutral, elf. Conditions keep file order. Effects are sorted by NUM,
    /// and because OrderBy is stable, equal NUMs keep file order.
    /// </summary>
    private static ScenarioEvent EventOf(string objectId, MidEvent e) => new(
        e.Id.String.Length > 0 ? e.Id.String : objectId,
        e.Enabled.Value != 0, e.OccurOnce.Value != 0,
        (int)e.Chance.Value, (int)e.Order.Value,
        [Flag(e.Human), Flag(e.Dwarf), Flag(e.Undead), Flag(e.Heretic), Flag(e.Neutral), Flag(e.Elf)],
        [.. e.Conditions.Select(ConditionOf)],
        [.. e.Effects.OrderBy(x => Num(x.Data)).Select(EffectOf)],
        Text(e.NameTxt),
        [Flag(e.Verhuman), Flag(e.Verdwarf), Flag(e.Verundead), Flag(e.Verheretic),
         Flag(e.Verneutral), Flag(e.Verelf)]);

    /// <summary>The NUM of an effect, by which the effects are ordered.</summary>
    private static long Num(KaitaiStruct? data) =>
        data?.GetType().GetProperty("Num")?.GetValue(data) is IntRecord r
        ? r.Value
        : data is null ? 0
        : throw new InvalidDataException("у эффекта " + data.GetType().Name + " нет поля NUM");

    /// <summary>
    /// Ids are trimmed, so padded ids compare equal to unpadded ones. A null record or a null
    /// string both give "".
    /// </summary>
    private static string Id(StringRecord? r) => r?.String?.Trim() ?? "";

    /// <summary>
    /// Unlike Id, text keeps its surrounding whitespace as stored.
    /// </summary>
    private static string Text(StringRecord? r) => r?.String ?? "";

    /// <summary>
    /// A missing record reads as 0.
    /// </summary>
    private static int Int(IntRecord? r) => (int)(r?.Value ?? 0);

    /// <summary>
    /// Follows the same rule as Flag.
    /// </summary>
    private static bool B(BoolRecord? r) => r is not null && r.Value != 0;

    /// <summary>One stack template.</summary>
    private static StackTemplate TemplateOf(MidStackTemplate t)
    {
        // The units run to the first empty id; a non-empty id after an empty one drops the unit.
        var kept = new List<int>();
        // IsEmpty is checked after trimming. Example: units A, G000000000, B give kept = [0], so B
        // is dropped. The kept indices are always 0..n-1, which lets a kept index double as a
        // position in the units list.
        for (int i = 0; i < t.Units.Count && !IsEmpty(Id(t.Units[i].Unit)); i++)
            kept.Add(i);
        // A position outside the kept units becomes -1.
        var positions = t.Positions.Select(p => (int)p.Value)
            .Select(i => i >= 0 && i < kept.Count ? i : -1).ToList();
        // Ids are trimmed through Id, while the display name goes through Text and stays
        // untrimmed.
        string id = Id(t.Id), owner = Id(t.Owner), subrace = Id(t.Subrace),
            leader = Id(t.Leader), name = Text(t.NameTxt), orderTarg = Id(t.OrderTarg);
        int leaderLvl = Int(t.LeaderLvl), order = Int(t.Order), facing = Int(t.Facing), aipriority =
            Int(t.Aipriority);
        bool useFacing = B(t.UseFacing);
        // Units are built only from kept indices, so their count equals kept.Count, the bound that
        // the positions were checked against.
        List<TemplateUnit> units = new(kept.Select(i =>
            new TemplateUnit(Id(t.Units[i].Unit), Int(t.Units[i].Level))));
        // The positions are already range-checked. With two kept units, raw values 1, 5 and -1
        // become 1, -1 and -1.
        List<int> pos = positions;

        // A null modifier list is read as empty. Modifier unit positions are taken as stored,
        // without the range check applied to positions.
        List<TemplateModifier> modifiers = new(
            (t.Modifiers ?? []).Select(m => new TemplateModifier(Int(m.UnitPos), Id(m.ModifId))));
        return new(id, owner, subrace, leader, leaderLvl, name, order, orderTarg, units, pos,
                           useFacing, facing, modifiers, aipriority);
    }

    /// <summary>
    /// Only the order target of the stack-order effect passes through this, so the G000000000 id
    /// reaches that effect as "".
    /// </summary>
    private static string EmptyToBlank(string id) => IsEmpty(id) ? "" : id;

    /// <summary>True of the empty id — none set, or "G000000000".</summary>
    private static bool IsEmpty(string id) =>
        id.Length == 0 || id.Equals("G000000000", StringComparison.OrdinalIgnoreCase);


    /// <summary>One condition record — switched on its record type.</summary>
    private static EventCondition ConditionOf(Kaitai.Sg.EventCondition c)
    {
        // The category is used only for the fallback, where ScenarioEvents supplies its name.
        int category = (int)c.Category.Value;
        // Dispatch is on the runtime type of Data, not on the category. A null Data or an unlisted
        // type matches no pattern and falls to UnsupportedCondition. The variable-range condition
        // receives the seven MiscInt fields in order.
        return c.Data switch
        {
            EventConditionFrequency e => new FrequencyCondition(Int(e.Frequency)),
            EventConditionEnteringAPredefinedZone e => new ZoneCondition(Id(e.IdLoc)),
            EventConditionEnteringACity e => new EnterCityCondition(Id(e.IdCity)),
            EventConditionOwningACity e => new OwnCityCondition(Id(e.IdCity)),
            EventConditionDestroyStack e => new KillStackCondition(Id(e.IdStack)),
            EventConditionOwningAnItem e => new OwnItemCondition(Id(e.TypeItem)),
            EventConditionSpecificLeaderOwningAnItem e =>
                new LeaderOwnItemCondition(Id(e.TypeItem), Id(e.IdStack)),
            EventConditionDiplomacyRelations e =>
                new DiplomacyCondition(Id(e.IdPlayer1), Id(e.IdPlayer2), Int(e.Diplomacy)),
            EventConditionAlliance e => new AllianceCondition(Id(e.IdPlayer1), Id(e.IdPlayer2)),
            EventConditionLootingARuin e => new LootRuinCondition(Id(e.IdRuin)),
            EventConditionTransformingLand e => new TransformLandCondition(Int(e.PctLand)),
            EventConditionVisitingASite e => new VisitSiteCondition(Id(e.IdSite)),
            EventConditionStackToLocation e => new LeaderToZoneCondition(Id(e.IdStack), Id(e.IdLoc)),
            EventConditionStackToCity e => new LeaderToCityCondition(Id(e.IdStack), Id(e.IdCity)),
            EventConditionItemToLocation e => new ItemToZoneCondition(Id(e.TypeItem), Id(e.IdLoc)),
            EventConditionStackExistance e => new StackExistsCondition(Id(e.IdStack), Int(e.MiscInt)),
            EventConditionVariableIsInRange e => new VariableInRangeCondition([
                Int(e.MiscInt), Int(e.MiscInt2), Int(e.MiscInt3), Int(e.MiscInt4), Int(e.MiscInt5),
                Int(e.MiscInt6), Int(e.MiscInt7),
            ]),
            _ => new UnsupportedCondition(category, ScenarioEvents.ConditionName(category)),
        };
    }

    /// <summary>One effect record — switched on its record type.</summary>
    private static EventEffect EffectOf(Kaitai.Sg.EventEffect e)
    {
        // As with conditions, the category serves only the unsupported fallback, named through
        // ScenarioEvents.EffectName.
        int category = (int)e.Category.Value;
        // Effects arrive here already sorted by NUM. A null or unlisted Data yields
        // UnsupportedEffect. Each unfog entry pairs an event id with a player id, both trimmed.
        return e.Data switch
        {
            EventEffectWinOrLoseScenario d => new WinEffect(B(d.WinScen), Id(d.IdPlayer1)),
            EventEffectCreateNewStack d => new CreateStackEffect(Id(d.IdStktemp), Id(d.IdLoc)),
            EventEffectCastSpellOnTriggerer d =>
                new CastSpellOnTriggererEffect(Id(d.TypeSpell), Id(d.IdPlayer1)),
            EventEffectCastSpellAtSpecificLocation d =>
                new CastSpellAtEffect(Id(d.TypeSpell), Id(d.IdLoc), Id(d.IdPlayer1)),
            EventEffectChangeStackOwner d =>
                new ChangeOwnerEffect(Id(d.IdStack), Id(d.IdPlayer1), B(d.FirstOnly), B(d.PlayAnim)),
            EventEffectMoveStackNextToTriggerer d => new MoveBesideEffect(Id(d.IdStack)),
            EventEffectGoIntoBattle d => new BattleEffect(Id(d.IdStack), B(d.FirstOnly)),
            EventEffectEnableDisableAnotherEvent d => new EnableEventEffect(Id(d.IdEvent), B(d.Enable)),
            EventEffectGiveSpell d => new GiveSpellEffect(Id(d.TypeSpell)),
            EventEffectGiveItem d => new GiveItemEffect(Int(d.Giveto), Id(d.TypeItem)),
            EventEffectMoveStackToSpecificLocation d =>
                new MoveStackEffect(Id(d.IdStktemp), Id(d.IdLoc), B(d.Boolvalue)),
            EventEffectAllyTwoAiPlayers d =>
                new AllyEffect(Id(d.IdPlayer1), Id(d.IdPlayer2), B(d.Permally)),
            EventEffectChangePlayerDiplomacyMeter d =>
                new DiplomacyEffect(Id(d.IdPlayer1), Id(d.IdPlayer2), Int(d.Diplomacy), B(d.Enable)),
            EventEffectUnfogOrFogAnAreaOnTheMap d => new UnfogEffect(Id(d.IdLoc), B(d.Enable), Int(d.Numvalue), [.. d.Events.Select(u => new UnfogEntry(Id(u.EventId), Id(u.Player)))]),
            EventEffectRemoveMountainsAroundALocation d => new RemoveMountainsEffect(Id(d.IdLoc)),
            EventEffectRemoveLandmark d => new RemoveLandmarkEffect(Id(d.IdLmark), B(d.Boolvalue)),
            EventEffectChangeScenarioObjectiveText d => new ChangeObjectiveEffect(Text(d.ObjectTxt)),
            EventEffectDisplayPopupMessage d => new PopupEffect(
                Text(d.PopupTxt), Id(d.Music), Id(d.Sound), Id(d.Image), Id(d.Image2),
                B(d.LeftSide), Id(d.PopupShow), B(d.Boolvalue)),
            EventEffectChangeStackOrder d => new ChangeOrderEffect(
                Id(d.IdStack), EmptyToBlank(Id(d.OrderTarg)), B(d.FirstOnly), Int(d.Order)),
            EventEffectDestroyItem d => new DestroyItemEffect(Id(d.TypeItem), B(d.TrigOnly)),
            EventEffectRemoveStack d => new RemoveStackEffect(Id(d.IdStack), B(d.FirstOnly)),
            EventEffectChangeLandmark d => new ChangeLandmarkEffect(Id(d.IdLmark), Id(d.TypeLmark)),
            EventEffectChangeTerrain d => new ChangeTerrainEffect(Id(d.IdLoc), Int(d.Lookup), Int(d.Numvalue)),
            EventEffectModifyVariable d => new ModifyVariableEffect(Int(d.Numvalue2), Int(d.Lookup), Int(d.Numvalue)),
            _ => new UnsupportedEffect(category, ScenarioEvents.EffectName(category)),
        };
    }
}
