/*
 * Builds read-only descriptions of races, scenarios and campaigns from the game's dbf tables and
 * sg scenario files. Races come first, because Scenarios, Campaigns and ScenarioOf all turn each
 * player's race id into a race type using the list it returns. Every scenario header is built by
 * the private Scenario method, which takes the ending lookup as a delegate. Scenarios passes the
 * Endings index built from a campaign folder, Campaigns passes each chapter's own row, and
 * ScenarioOf passes empty values.
 */
using D2.Data.Dbf;
using D2.Data.Sg;

namespace D2.Data.Game;

/// <summary>Импорт игровых данных: расы, сценарии, кампании.</summary>
public static class GameImport
{
    // Тип расы нейтралов.
    private const int Neutral = 4;

    // Тип расы эльфов.
    private const int ElfRaceType = 5;

    /// <summary>Расы с лордами, по возрастанию типа расы.</summary>
    public static IReadOnlyList<RaceInfo> Races(string globalsDir)
    {
        // Lords are read once and later matched to races by race id. Each tuple keeps the trimmed,
        // upper-cased race id next to its lord.
        var lords = GameTables.Read(globalsDir, "Glord.dbf").Rows
            .Select(r => (racе: Str(r, "RACE_ID"),
                          lord: new LordInfo(Str(r, "LORD_ID"), Int(r, "CATEGORY"), Str(r, "NAME_TXT"), Str(r, "DESC_TXT"))))
            .ToList();

        var races = new List<RaceInfo>();
        // Races are sorted by type after they are built. A type missing from Codes gets "??", and
        // a type missing from Art or Titles gets empty strings, which is how the neutral type 4
        // ends up with no image, briefing video or title.
        races.AddRange(GameTables.Read(globalsDir, "Grace.dbf").Rows
            .Select(r =>
            {
                var id = Str(r, "RACE_ID");
                var type = Int(r, "RACE_TYPE");
                // Each race keeps only the lords whose race id equals its own, ignoring case,
                // ordered by category.
                return new RaceInfo
                {
                    Type = type,
                    Id = id,
                    Code = Codes.GetValueOrDefault(type, "??"),
                    NameText = Str(r, "NAME_TXT"),
                    Playable = r.GetBool("PLAYABLE"),
                    Art = Art.TryGetValue(type, out var art) ? art.Image : "",
                    BriefingVideo = Art.TryGetValue(type, out var brief) ? brief.Briefing : "",
                    TitleText = Titles.GetValueOrDefault(type, ""),
                    Lords = lords
                        .Where(l => l.racе.Equals(id, StringComparison.OrdinalIgnoreCase))
                        .Select(l => l.lord)
                        .OrderBy(l => l.Category)
                        .ToList(),
                };
            })
            .OrderBy(r => r.Type));
        return races;
    }

    /// <summary>Сценарии из файлов <c>*.sg</c> каталога экспорта, по имени файла.</summary>
    public static IReadOnlyList<ScenarioInfo> Scenarios(string exportsDir, IReadOnlyList<RaceInfo> races, string campaignDir = "")
    {
        // ToDictionary throws if two races share an id, ignoring case.
        var typeById = races.ToDictionary(r => r.Id, r => r.Type, StringComparer.OrdinalIgnoreCase);
        // With the default empty campaignDir, Endings stays empty, so every scenario gets a null
        // ending and HasEnding is false.
        var endings = new Endings(campaignDir);
        var scenarios = new List<ScenarioInfo>();
        // Files are ordered by file name with ordinal comparison. The stored relative path uses
        // forward slashes, so sub\a.sg becomes sub/a.sg.
        scenarios.AddRange(Directory.GetFiles(exportsDir, "*.sg")
            .OrderBy(Path.GetFileName, StringComparer.Ordinal)
            .Select(path => Scenario(SgFile.Open(path), Path.GetFileNameWithoutExtension(path), Path.GetRelativePath(exportsDir, path).Replace('\\', '/'), typeById, endings.Of)));
        return scenarios;
    }

    /// <summary>Кампании (кроме схваток) и их главы; каждая глава — шапка своего сценария.</summary>
    public static IReadOnlyList<CampaignInfo> Campaigns(string gameDir, IReadOnlyList<RaceInfo> races)
    {
        var campaigns = Path.Combine(gameDir, "Campaign");
        var game = Path.Combine(gameDir, "Scens");
        // Both the Campaign and Scens folders are required. If either is missing, the result is an
        // empty list rather than an error.
        if (!Directory.Exists(campaigns) || !Directory.Exists(game)) return [];

        var typeById = races.ToDictionary(r => r.Id, r => r.Type, StringComparer.OrdinalIgnoreCase);
        var tables = ScensTables.Load(game);
        // Chapter rows are grouped by campaign id so that each campaign picks only its own rows. A
        // campaign with no rows gets an empty chapter list.
        var chapters = GameTables.Read(campaigns, "CScen.dbf").Rows.ToLookup(r => Str(r, "CAMP_ID"));

        var list = new List<CampaignInfo>();
        list.AddRange(GameTables.Read(campaigns, "CCamp.dbf").Rows.Where(r => !r.GetBool("SKIRMISH"))
            .Select(r =>
            {
                // Conclusion text is kept only for campaigns listed in ConclusionPlayed; all
                // others get an empty string.
                var info = new CampaignInfo
                {
                    Id = Str(r, "CAMP_ID"),
                    Race = Int(r, "PLAY_RACE"),
                    NameText = Str(r, "NAME_ID"),
                    DescText = Str(r, "DESC_ID"),
                    Conclusion = ConclusionPlayed.Contains(Str(r, "CAMP_ID")) ? Str(r, "CONCLUSION") : "",
                    CanImport = r.GetBool("CANIMPORT"),
                };
                // Chapters are sorted by SCEN_NO before Select runs, so index is the position in
                // that order, not the stored number. Chapters numbered 3, 1 and 7 get indexes 0, 1
                // and 2 for numbers 1, 3 and 7.
                info = info with { Chapters = [.. chapters[Str(r, "CAMP_ID")].OrderBy(c => Int(c, "SCEN_NO"))
                    .Select((c, index) =>
                    {
                        // The scenario id is trimmed but not upper-cased, unlike values read
                        // through Str. SagaSg.Build then assembles the chapter's scenario from the
                        // Scens tables.
                        var id = c.GetString("SCEN_ID").Trim();
                        var sg = SgFile.Load(SagaSg.Build(tables, id));
                        // The ending comes from the chapter's own row, so the delegate ignores the
                        // header and the Endings index is not used here.
                        var chapterEnding = new Ending(Str(c, "SMK_WIN"), Str(c, "SMK_LOSE"), Str(c, "WAV_WIN"));
                        // Only elf campaigns get a briefing name, numbered from one by position,
                        // so the first chapter gives BRIEFEL1. Every other race gets null.
                        var briefing = Int(r, "PLAY_RACE") == ElfRaceType ? $"BRIEFEL{index + 1}" : null;
                        return new ChapterInfo(Int(c, "SCEN_NO"),
                            Scenario(sg, id, "", typeById, _ => chapterEnding),
                            Str(c, "SMK_BRIEF"), Str(c, "WAV_WIN"), briefing);
                    })] };
                return info;
            }));
        return list;
    }

    /// <summary>Шапка сценария из уже открытого файла, без концовки.</summary>
    public static ScenarioInfo ScenarioOf(SgFile sg, string id, string file, IReadOnlyList<RaceInfo> races) =>
        Scenario(sg, id, file, races.ToDictionary(r => r.Id, r => r.Type, StringComparer.OrdinalIgnoreCase),
            _ => new Ending("", ""));

    /// <summary>
    /// The file must hold exactly one ScenarioInfo object, because Single throws on zero or
    /// several. The ending comes from endingOf and may be null.
    /// </summary>
    private static ScenarioInfo Scenario(SgFile sg, string id, string file, Dictionary<string, int> typeById, Func<Kaitai.Sg.ScenarioInfo, Ending> endingOf)
    {
        var objects = sg.Raw.Objects.Select(o => o.Data).ToList();
        var info = objects.OfType<Kaitai.Sg.ScenarioInfo>().Single();

        // An id missing from typeById throws InvalidDataException naming the scenario. Neutral
        // players are dropped and repeats removed in order of first appearance, so two human
        // players and one neutral give [0].
        var playerTypes = objects.OfType<Kaitai.Sg.MidPlayer>()
            .Select(p => typeById.TryGetValue(p.RaceId.String, out var t)
                ? t
                : throw new InvalidDataException($"{id}: неизвестная раса {p.RaceId.String}"))
            .Where(t => t != Neutral)
            .Distinct()
            .ToList();

        // A null ending leaves both videos and the win sound empty, and HasEnding false.
        var ending = endingOf(info);

        // The five long briefing parts are joined in order with no separator.
        var briefing = info.Brieflong1.String + info.Brieflong2.String + info.Brieflong3.String +
                       info.Brieflong4.String + info.Brieflong5.String;
        // In WinText a missing part adds nothing, because C# string concatenation treats null as
        // empty.
        var scenario = new ScenarioInfo
        {
            Id = id,
            File = file,
            Name = info.Name.String,
            Description = info.Desc.String,
            Briefing = info.Briefing.String,
            BriefingLong = briefing,
            WinText = info.Debunkw?.String + info.Debunkw2?.String + info.Debunkw3?.String +
                      info.Debunkw4?.String + info.Debunkw5?.String,
            LoseText = info.Debunkl?.String ?? "",
            MapSize = (int)info.MapSize.Value,
            Difficulty = (int)info.Diffscen.Value,
            SuggestedLevel = (int)info.SuggLvl.Value,
            Designer = info.Creator.String,
            Races = playerTypes,
            WinVideo = ending?.Win ?? "",
            LoseVideo = ending?.Lose ?? "",
            WinSound = ending?.WinSound ?? "",
            HasEnding = ending is not null,
        };
        return scenario;
    }

    /// <summary>
    /// Two-letter race codes by race type.
    /// </summary>
    private static readonly Dictionary<int, string> Codes = new()
    {
        [0] = "HU",
        [1] = "UN",
        [2] = "HE",
        [3] = "DW",
        [4] = "NE",
        [5] = "EL",
    };

    // Изображение расы и ролик брифинга; для нейтралов записи нет.
    private static readonly Dictionary<int, (string Image, string Briefing)> Art = new()
    {
        [0] = ("HUMAN", "BRIEF2H"),
        [1] = ("UNDEAD", "BRIEF2U"),
        [2] = ("HERETIC", "BRIEF2L"),
        [3] = ("DWARF", "BRIEF2D"),
        [5] = ("ELF", "BRIEF3EL"),
    };

    // Текстовый ключ заголовка расы по её типу.
    private static readonly Dictionary<int, string> Titles = new()
    {
        [0] = "X005TA0480",
        [1] = "X005TA0481",
        [3] = "X005TA0482",
        [2] = "X005TA0483",
        [5] = "X160TA0003",
    };

    // Кампании, для которых берётся заключительный текст.
    private static readonly HashSet<string> ConclusionPlayed = ["C000CC0002", "C000CC0003", "C000CC0004", "C000CC0005"];

    /// <summary>Ролики победы и поражения и звук победы сценария.</summary>
    private sealed record Ending(string Win, string Lose, string WinSound = "");

    /// <summary>Концовки глав кампаний из CScen.dbf, по кампании и коду сценария.</summary>
    private sealed class Endings
    {
        /// <summary>
        /// Scenarios of this campaign take the ending of its last chapter row instead of their own.
        /// </summary>
        private const string Quests = "C000CC0001";

        private readonly HashSet<string> _campaigns = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Endings keyed by campaign and scenario id. TryAdd keeps the first row when a pair is
        /// repeated.
        /// </summary>
        private readonly Dictionary<(string Campaign, string Id), Ending> _chapters = [];
        /// <summary>
        /// Holds the ending of the last row read for each campaign, in table order rather than by
        /// SCEN_NO.
        /// </summary>
        private readonly Dictionary<string, Ending> _last = new(StringComparer.OrdinalIgnoreCase);

        public Endings(string campaignDir)
        {
            // An empty or missing folder leaves all three collections empty, so Of returns null
            // for every scenario.
            if (campaignDir.Length == 0 || !Directory.Exists(campaignDir)) return;
            _campaigns.UnionWith(GameTables.Read(campaignDir, "CCamp.dbf").Rows.Select(r => Str(r, "CAMP_ID")));
            foreach (var r in GameTables.Read(campaignDir, "CScen.dbf").Rows)
            {
                var ending = new Ending(Str(r, "SMK_WIN"), Str(r, "SMK_LOSE"), Str(r, "WAV_WIN"));
                _chapters.TryAdd((Str(r, "CAMP_ID"), Str(r, "SCEN_ID")), ending);
                _last[Str(r, "CAMP_ID")] = ending;
            }
        }

        /// <summary>Концовка сценария или <see langword="null"/>, если его кампания неизвестна. Для квестовой кампании —
        /// концовка её последней главы; в десятизначном коде сценария символы 5–6 заменяются на SC.</summary>
        public Ending Of(Kaitai.Sg.ScenarioInfo info)
        {
            // Trimming and upper-casing here match the keys, which Str normalised the same way.
            var campaign = (info.Campaign?.String ?? "").Trim().ToUpperInvariant();
            if (!_campaigns.Contains(campaign)) return null;
            // This can still be null if the campaign is listed in CCamp.dbf but has no chapter
            // rows.
            if (campaign == Quests) return _last.GetValueOrDefault(campaign);
            var raw = (info.InfoId?.String ?? "").Trim().ToUpperInvariant();
            // For example, ABCDXYEFGH becomes ABCDSCEFGH. Ids of any other length are looked up
            // unchanged.
            var key = raw.Length == 10 ? raw[..4] + "SC" + raw[6..] : raw;
            return _chapters.GetValueOrDefault((campaign, key));
        }
    }

    // Значения колонок строки таблицы.
    private static string Str(DbfRow row, string column) => row.GetString(column).Trim().ToUpperInvariant();
    /// <summary>
    /// Str trims and upper-cases text so that ids from different tables compare equal. Int returns
    /// the column value just as GetInt gives it.
    /// </summary>
    private static int Int(DbfRow row, string column) => row.GetInt(column);
}
