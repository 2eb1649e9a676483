/*
 * Maps unit type ids to names of face images in the Faces archive and to event pictures. Load
 * reads every row of Gunits.dbf and records a unit's base unit unless that field is empty or
 * equals "G000000000". Base resolves a type through that map, falls back to the type itself, and
 * uppercases the result. The other methods add suffixes and archive prefixes to that base.
 * PanelName prefers an "S" variant of the small face when the optional Has test reports that the
 * name exists.
 */
using D2.Data.Dbf;

namespace D2.Data.Ui.Windows;

public sealed class UnitFaces(IReadOnlyDictionary<string, string> baseUnits)
{
    public const string Archive = "Faces";

    public Func<string, bool>? Has { get; init; }

    public static UnitFaces Load(string rulesDir, Func<string, bool> has)
    {
        Dictionary<string, string> map = new(StringComparer.OrdinalIgnoreCase);
        foreach (var row in GameTables.Read(rulesDir, "Gunits.dbf").Rows)
        {
            var unit = row.GetString("UNIT_ID");
            var baseUnit = row.GetString("BASE_UNIT");
            // The map ignores case, so a later row with the same unit id replaces an earlier one.
            if (baseUnit.Length > 0 && !baseUnit.Equals("G000000000", StringComparison.OrdinalIgnoreCase)) map[unit] = baseUnit;
        }
        return new UnitFaces(map) { Has = has };
    }

    /// <summary>
    /// Has is left null here, so PanelName always falls back to the small name.
    /// </summary>
    public static UnitFaces Load(string rulesDir) => Load(rulesDir, null!);

    public string Base(string type) => (baseUnits.TryGetValue(type, out var b) ? b : type).ToUpperInvariant();

    public string SmallName(string type) => Base(type) + "FACE";

    public string PanelName(string type)
    {
        var small = SmallName(type);
        // For type "u1" with no base unit, the small name is "U1FACE", and "U1FACES" is used only
        // when Has returns true for it.
        return Has?.Invoke(small + "S") == true ? small + "S" : small;
    }

    public string Panel(string type) => Archive + ":" + PanelName(type);

    public string Small(string type) => Archive + ":" + SmallName(type);

    public string Large(string type) => Archive + ":" + Base(type) + "FACEB";

    public string Picture(string type) => "gfx:Events/" + Base(type);
}
