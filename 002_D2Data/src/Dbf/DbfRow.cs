/*
 * Holds one non-deleted record's typed values and reads them by column name. The field list and
 * the column map are shared with every other row of the same DbfTable, and that map ignores case.
 * All accessors resolve the name through Index, so an unknown column raises KeyNotFoundException.
 * Each Get method converts the stored value (null, string, bool, long or double) to its own type.
 */
using System.Globalization;

namespace D2.Data.Dbf;

/// <summary>Запись таблицы dBASE: значения по именам колонок (регистр имени не важен).</summary>
public sealed class DbfRow
{
    private readonly IReadOnlyList<DbfField> _fields;
    private readonly IReadOnlyDictionary<string, int> _columns;
    /// <summary>
    /// Values in field order, as built by DbfTable; the array is exposed read-only through Values.
    /// </summary>
    private readonly object?[] _values;

    internal DbfRow(IReadOnlyList<DbfField> fields, IReadOnlyDictionary<string, int> columns, object?[] values)
    {
        _fields = fields;
        _columns = columns;
        _values = values;
    }

    /// <summary>Значения в порядке полей таблицы.</summary>
    public IReadOnlyList<object?> Values => _values;

    /// <summary>Значение колонки; <c>null</c> — поле пусто. Неизвестная колонка —
    /// <see cref="KeyNotFoundException"/>.</summary>
    public object? this[string column] => _values[Index(column)];

    /// <summary>Есть ли такая колонка.</summary>
    public bool Has(string column) => _columns.ContainsKey(column);

    /// <summary>Текст без набивки; пустое поле — "".</summary>
    public string GetString(string column)
    {
        var i = Index(column);
        // A double is printed with the field's own decimal count, so 3.5 in a field with Decimals
        // 2 gives "3.50".
        return _values[i] switch
        {
            null => "",
            string s => s,
            bool b => b ? "T" : "F",
            long n => n.ToString(CultureInfo.InvariantCulture),
            double d => d.ToString("F" + _fields[i].Decimals, CultureInfo.InvariantCulture),
            var v => Convert.ToString(v, CultureInfo.InvariantCulture) ?? "",
        };
    }

    /// <summary>Целое из числового или текстового поля; пустое поле — 0.</summary>
    public int GetInt(string column)
    {
        var value = _values[Index(column)];
        try
        {
            // Doubles round away from zero, so 2.5 gives 3 and -2.5 gives -3. A long or a rounded
            // double outside the int range overflows because of checked.
            return value switch
            {
                null => 0,
                long n => checked((int)n),
                double d => checked((int)Math.Round(d, MidpointRounding.AwayFromZero)),
                bool b => b ? 1 : 0,
                string s when s.Trim().Length == 0 => 0,
                string s => int.Parse(s.Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture),
                var v => Convert.ToInt32(v, CultureInfo.InvariantCulture),
            };
        }
        catch (Exception e) when (e is FormatException or OverflowException)
        {
            // Parse and overflow errors both surface as one FormatException that names the column
            // and value, with the cause kept as the inner exception.
            throw new FormatException($"колонка {column}: не целое «{value}»", e);
        }
    }

    /// <summary>Логическое поле: T/Y — истина, прочее (F, N, пусто) — ложь.</summary>
    public bool GetBool(string column) => _values[Index(column)] switch
    {
        bool b => b,
        string s => s.Trim().ToUpperInvariant() is "T" or "Y",
        long n => n != 0,
        double d => d != 0,
        _ => false,
    };

    private int Index(string column)
    {
        // A null name is rejected before it reaches the dictionary lookup.
        ArgumentNullException.ThrowIfNull(column);
        return _columns.TryGetValue(column, out var i)
            ? i
            : throw new KeyNotFoundException($"нет колонки {column}");
    }
}
