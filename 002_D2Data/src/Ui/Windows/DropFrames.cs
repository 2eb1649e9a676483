using D2.Rules.Map;
using D2.Data.Play;
using D2.Rules.Magic;

namespace D2.Data.Ui.Windows;

/// <summary>
/// Рамки подсветки ячейки отряда при переносе: малая и большая, зелёная и красная.
/// </summary>
public static class DropFrames
{
	public const string SmallValid = "DRAGDROP_SMALL_VALID";

	public const string SmallInvalid = "DRAGDROP_SMALL_INVALID";

	public const string LargeValid = "DRAGDROP_LARGE_VALID";

	public const string LargeInvalid = "DRAGDROP_LARGE_INVALID";

	/// <summary>Кадр по исходу: Valid зелёная, Invalid красная, None без рамки.</summary>
	public static string? Image(DropFrame frame, bool large) => frame switch
	{
		DropFrame.Valid => large ? LargeValid : SmallValid,
		DropFrame.Invalid => large ? LargeInvalid : SmallInvalid,
		_ => null,
	};

	/// <summary>Исход переноски отряда между ячейками групп.</summary>
	public static DropFrame Unit(GameSession session, string fromGroup, int fromPos, string toGroup, int toPos)
	{
		ArgumentNullException.ThrowIfNull(session);
		// Between different groups, only the session's swap rule decides; a refusal shows no frame
		// rather than a red one.
		if (!string.Equals(fromGroup, toGroup, StringComparison.OrdinalIgnoreCase))
		{
			return session.SwapRefusal(fromGroup, fromPos, toGroup, toPos) is null ? DropFrame.Valid : DropFrame.None;
		}

		UnitCells? cells = session.GroupCells(fromGroup);
		// An empty source cell cannot be dragged, so there is no frame.
		if (cells is null || cells.Cells[fromPos].Length == 0)
		{
			return DropFrame.None;
		}

		// Inside one group, a drop is green on its own column or cell, or when Within finds a
		// move; otherwise no frame, never red.
		return SameColumnOrCell(cells, fromPos, toPos) || GameSession.Within(cells, fromPos, toPos) is not null
			? DropFrame.Valid
			: DropFrame.None;
	}

	/// <summary>Для большого бойца — та же колонка, для малого — та же ячейка.</summary>
	private static bool SameColumnOrCell(UnitCells cells, int fromPos, int toPos) => IsBig(cells, cells.Cells[fromPos])
		|| cells.Cells[toPos].Length > 0 && IsBig(cells, cells.Cells[toPos])
			? GroupArrange.ColumnFront(fromPos) == GroupArrange.ColumnFront(toPos)
			: fromPos == toPos;

	/// <summary>Большой боец занимает и парную ячейку.</summary>
	private static bool IsBig(UnitCells cells, string id)
	{
		int position = cells.PositionOf(id);
		// A unit counts as big only when its id also fills the pair of its first position; an id
		// not found (position below 0) is small.
		return position >= 0 && string.Equals(cells.Cells[GroupArrange.Pair(position)], id, StringComparison.OrdinalIgnoreCase);
	}

	private static MapUnit? UnitAt(WindowContext c, UnitCells cells, int position)
	{
		string id = cells.Cells[position];
		// An empty cell or an id missing from the map's units gives null.
		return id is { Length: > 0 } && c.Map.Units.TryGetValue(id, out MapUnit? unit) ? unit : null;
	}

	/// <summary>
	/// Исход переноски в окне лечения: без храма или без бойца рамки нет; при
	/// воскрешении зелёная для павшего, иначе — для раненого, чьё лечение по карману.
	/// </summary>
	public static DropFrame Care(WindowContext c, UnitCells cells, int position, string owner, bool revive)
	{
		ArgumentNullException.ThrowIfNull(c);
		ArgumentNullException.ThrowIfNull(cells);
		GameBook book = c.Session.RequireBook();
		// An unknown owner or one without a temple gets no frame, before the cell is even looked
		// at.
		if (!c.Map.Players.TryGetValue(owner, out MapPlayer? player)
			|| !Healing.HasTemple(player.Buildings, book.Economy.Buildings))
		{
			return DropFrame.None;
		}

		MapUnit? unit = UnitAt(c, cells, position);
		if (unit is null)
		{
			return DropFrame.None;
		}

		if (revive)
		{
			// When reviving, only a fallen unit (Hp 0 or below) is green; any living unit is red.
			return unit.Hp <= 0 ? DropFrame.Valid : DropFrame.Invalid;
		}

		int hpMax = c.Session.HpMax(unit);
		// Green needs a wounded unit (0 < Hp < max), known costs for its type, and a bank that
		// pays for at least one point; for example, max 100 and Hp 60 asks healing for 40.
		return unit.Hp > 0 && unit.Hp < hpMax && book.Treasury.Units.TryGetValue(unit.TypeId, out UnitCosts cost)
			&& Treasury.Heal(cost.Heal, hpMax - unit.Hp, player.Bank).Points > 0
				? DropFrame.Valid
				: DropFrame.Invalid;
	}

	/// <summary>
	/// Исход отпуска из окна группы: бойца без ячейки нечего отпускать, дальше
	/// правило сервера; с <paramref name="garrison"/> отказ 2 даёт красную рамку.
	/// </summary>
	public static DropFrame Dismiss(WindowContext c, string groupId, UnitCells cells, int position, bool garrison)
	{
		ArgumentNullException.ThrowIfNull(c);
		ArgumentNullException.ThrowIfNull(cells);
		string id = cells.Cells[position];
		if (id is not { Length: > 0 })
		{
			return DropFrame.None;
		}

		int refusal = c.Session.DismissCheck(groupId, id);
		// Refusal 0 is green; refusal 2 is red only in a garrison; every other code shows no
		// frame.
		return refusal == 0 ? DropFrame.Valid : garrison && refusal == 2 ? DropFrame.Invalid : DropFrame.None;
	}

	/// <summary>Исход переноски отряда в окно остановки роста: без бойца рамки нет, отказы 17 и 18 — красная.</summary>
	public static DropFrame StopGrowth(WindowContext c, UnitCells cells, int position)
	{
		ArgumentNullException.ThrowIfNull(c);
		ArgumentNullException.ThrowIfNull(cells);
		string id = cells.Cells[position];
		if (id is not { Length: > 0 })
		{
			return DropFrame.None;
		}

		int refusal = c.Session.DynLevelCheck(id);
		// Only codes 17 and 18 turn red; every other code, zero included, is green.
		return refusal is 17 or 18 ? DropFrame.Invalid : DropFrame.Valid;
	}

	/// <summary>Исход переноски отряда в окно подготовки: без бойца рамки нет, дальше отказ сервера.</summary>
	public static DropFrame Train(WindowContext c, UnitCells cells, int position, string owner)
	{
		ArgumentNullException.ThrowIfNull(c);
		ArgumentNullException.ThrowIfNull(cells);
		string id = cells.Cells[position];
		return id is not { Length: > 0 }
			? DropFrame.None
			: c.Session.TrainRefusal(owner, id) is null ? DropFrame.Valid : DropFrame.Invalid;
	}

	/// <summary>
	/// Исход переноски предмета на бойца: зелёный — предмет применим к нему,
	/// красный — не подействует, без бойца или предмета рамки нет.
	/// </summary>
	public static DropFrame Potion(WindowContext c, string holderId, string itemId, UnitCells cells, int position)
	{
		ArgumentNullException.ThrowIfNull(c);
		ArgumentNullException.ThrowIfNull(cells);
		MapUnit? unit = UnitAt(c, cells, position);
		// The item is looked up only when a unit stands in the cell.
		Item? item = unit is null ? null : c.Session.ItemOf(itemId);
		if (item is null || unit is null)
		{
			return DropFrame.None;
		}

		// Свитки и жезлы проверяются отдельно.
		if (WandScrollDrops.Handles(item))
		{
			return WandScrollDrops.Frame(c, holderId, itemId, unit.Id);
		}

		// Не зелье и не свиток с жезлом — боям такая вещь не впрок.
		if (!item.IsPotion)
		{
			return DropFrame.None;
		}

		// An empty modifier id never counts as already held.
		bool modifierHeld = item.PotionModifierId.Length > 0
			&& unit.Modifiers.Contains(item.PotionModifierId, StringComparer.OrdinalIgnoreCase);
		PotionResult result = ItemUse.CanApplyPotion(
			item, c.Session.Holds(holderId, itemId), unit.Hp, c.Session.HpMax(unit), modifierHeld);
		return result switch
		{
			PotionResult.Ok => DropFrame.Valid,
			PotionResult.AlreadyAtFullHp or PotionResult.AlreadyApplied => DropFrame.Invalid,
			_ => DropFrame.None,
		};
	}

	/// <summary>
	/// Исход переноски наёмника в окне найма: на занятой ячейке рамки нет; малому
	/// нужна одна свободная ячейка, большому — две и пустая парная, иначе рамки нет.
	/// </summary>
	public static DropFrame Mercenary(bool big, int freeCells, UnitCells cells, int position)
	{
		ArgumentNullException.ThrowIfNull(cells);
		// Any occupied cell gives no frame; a big unit also needs its pair cell empty and at least
		// two free cells.
		return cells.Cells[position].Length > 0
			? DropFrame.None
			: !big
				? freeCells > 0 ? DropFrame.Valid : DropFrame.None
				: freeCells > 1 && cells.Cells[GroupArrange.Pair(position)].Length == 0
					? DropFrame.Valid
					: DropFrame.None;
	}

	/// <summary>Рамки шести ячеек группы строкой: V/I — большая, v/i — малая, точка — без рамки.</summary>
	public static string Line(UiScreenState ui, string group)
	{
		ArgumentNullException.ThrowIfNull(ui);
		char[] cells = new char[6];
		// Each of the three anchors covers positions 2a and 2a+1; a large frame on the anchor
		// overrides the small frames of both cells.
		for (int anchor = 0; anchor < 3; anchor++)
		{
			string? big = ui.Frame(UnitGroupLayout.BigDropImage(group, anchor));
			for (int position = anchor * 2; position < anchor * 2 + 2; position++)
			{
				// Any large frame other than LargeValid is written as 'I'.
				cells[position] = big is not null ? big == LargeValid ? 'V' : 'I'
					: ui.Frame(UnitGroupLayout.DropImage(group, position)) switch
					{
						SmallValid => 'v',
						SmallInvalid => 'i',
						_ => '.',
					};
			}
		}

		return new string(cells);
	}
}
