using D2.Rules.Battle;

namespace D2.Rules.Units;

/// Ссылки юнита на прибавки роста из GUnits.dbf (DYN_UPG1, DYN_UPG2) и уровень, с которого действует вторая.
public sealed record GrowthRef(string DynUpg1Id, int DynUpgLevel, string DynUpg2Id);

/// Реализация юнита, выросшая до своего уровня: тип и обе атаки, выращенные прибавками роста.
public sealed record UnitImpl(UnitType Type, AttackType? Attack, AttackType? Attack2);

/// Строит реализации юнита по уровню.
/// Порождающий юнит Gunits на уровне 1, уровни 2..LevelMax выращиваются прибавками роста.
public sealed class UnitGenerator {
	private const int TypeIndexRange = 0xFFFF;//Диапазон номеров из четырёх шестнадцатеричных цифр
	private const int FirstGeneratedLevel = 2;
	private const string GeneratedKind = "UG";

	private readonly string[] _globals; //порождающие юниты, отсортированные по номеру
	private readonly Dictionary<string, int> _indexOf;
	private readonly IReadOnlyDictionary<string, GrowthRef> _growth;
	private readonly IReadOnlyDictionary<string, DynUpgrade> _upgrades;

	/// До какого уровня доходит реализация: диапазон номеров, поделённый на число порождающих юнитов.
	public int LevelMax { get; }

	private int Stride { get => LevelMax - 1; }



	public UnitGenerator(
		IEnumerable<string> globalUnitIds, IReadOnlyDictionary<string, GrowthRef> growth, IReadOnlyDictionary<string, DynUpgrade> upgrades
	) {
		// The sorted position becomes the index encoded in generated ids, so changing the set of
		// global units changes existing ids. Every id must be 10 characters long or TypeIndex
		// throws.
		_globals = [.. globalUnitIds.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(TypeIndex)];
		_indexOf = new Dictionary<string, int>(_globals.Length, StringComparer.OrdinalIgnoreCase);
		for (var i = 0; i < _globals.Length; i++) _indexOf[_globals[i]] = i;
		_growth = growth;
		_upgrades = upgrades;
		// Each global unit gets an equal share of the 0xFFFF number range. For example, 3 globals
		// give LevelMax 21845, and each owns 21844 numbers for levels 2 to 21845.
		LevelMax = _globals.Length == 0 ? 0 : TypeIndexRange / _globals.Length;
	}



	#region По идентификатору


	/// Идентификатор реализации уровня level вида G000UG####, "" вне диапазона
	/// или если юнит не порождающий.
	public string GeneratedId(string globalId, int level) {
		if (level < FirstGeneratedLevel || level > LevelMax) return "";
		if (!_indexOf.TryGetValue(globalId, out var index)) return ""; //не порождающий юнит

		// For example, Stride 21844, index 1 and level 5 give n 21847 and the id "G000UG5557". For
		// any valid level, n stays below 0xFFFF.
		var n = Stride * index + level - FirstGeneratedLevel;
		return $"G000{GeneratedKind}{n:x4}";
	}

	/// Порождающий юнит и номер его реализации уровня по идентификатору вида G000UG####, иначе false.
	public bool TryDecode(string implId, out string globalId, out int level) {
		globalId = "";
		level = 0;
		// With no globals, or with LevelMax of 1, no unit owns any numbers, and n / Stride below
		// would fail.
		if (!IsGenerated(implId) || Stride <= 0) return false;

		var n = TypeIndex(implId);
		var index = n / Stride;
		if (index >= _globals.Length) return false;

		globalId = _globals[index];
		// This reverses GeneratedId: n 21847 with Stride 21844 gives index 1 and level 5.
		level = n - Stride * index + FirstGeneratedLevel;
		return true;
	}


	/// Реализация уровня level: тип, выросший прибавками роста, с идентификатором implId,
	/// и атаки, выросшие на те же шаги.
	public UnitImpl Grow(string implId, UnitType type, AttackType? attack, AttackType? attack2, int level) {
		if (!_growth.TryGetValue(type.Id, out var growth))
			throw new InvalidDataException($"у типа {type.Id} нет строки Gunits с DYN_UPG1/DYN_UPG2 — вырастить порождённую реализацию не из чего");

		var up1 = Upgrade(growth.DynUpg1Id, type.Id);
		var up2 = Upgrade(growth.DynUpg2Id, type.Id);
		var steps = UnitGrowth.StepsFor(type.Level, growth.DynUpgLevel, level);

		var grown = UnitGrowth.Of(type, growth.DynUpgLevel, level, up1, up2);
		var attackOf = (AttackType? a) => a is null ? null : UnitGrowth.OfAttack(a, steps, up1, up2);
		// The grown type takes implId as its Id and keeps the source type's id as GlobalId.
		return new UnitImpl(grown.Type with { Id = implId, GlobalId = type.Id }, attackOf(attack), attackOf(attack2));
	}

	/// Прибавка роста по идентификатору: null для "" у юнита без прибавок,
	/// исключение, если её нет в выборке.
	private DynUpgrade? Upgrade(string id, string unitId) {
		if (id.Length == 0) return null;
		if (!_upgrades.TryGetValue(id, out var upgrade))
			throw new InvalidDataException($"прибавка роста {id} юнита {unitId} не найдена в GDynUpgr.dbf");
		return upgrade;
	}
	#endregion



	public static bool IsGenerated(string implId) => implId.Length == 10 &&
		implId.AsSpan(4, 2).Equals(GeneratedKind, StringComparison.OrdinalIgnoreCase);

	private static int TypeIndex(string id) =>
		id.Length == 10 ? Convert.ToInt32(id.Substring(6, 4), 16) : throw new ArgumentException($"id не 10 символов: '{id}'", nameof(id));
}
