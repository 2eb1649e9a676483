/*
 * Builds lord portrait resource names from race and face numbers, and loads race names keyed
 * case-insensitively by RACE_ID from Grace.dbf.
 */
using D2.Data.Dbf;
namespace D2.Data.Ui.Windows;
public static class LordFaces
{
    /// <summary>
    /// Face is clamped to 0..3 and made 1-based, except race 4, which always gets 01; e.g. race 2,
    /// face 7 gives Lords:LORDHEL04.
    /// </summary>
    public static string Large(int raceType,int face)=>$"Lords:LORD{raceType switch{1=>"UN",2=>"HE",3=>"DW",4=>"NE",5=>"EL",_=>"HU"}}L{(raceType==4?0:Math.Clamp(face,0,3))+1:00}";
    public static string Small(int raceType,int face)=>Large(raceType,face).Replace("L0","S0",StringComparison.Ordinal);
    public static string Round(string raceId,int face)=>$"Faces:{raceId}LORD{Math.Clamp(face,0,3)+1}";
}
public static class RaceNames
{
    public static IReadOnlyDictionary<string,string> Load(string rulesDir)=>GameTables.Read(rulesDir,"Grace.dbf").Rows.ToDictionary(r=>r.GetString("RACE_ID"),r=>r.GetString("NAME_TXT"),StringComparer.OrdinalIgnoreCase);
}
