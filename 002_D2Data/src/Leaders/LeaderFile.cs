/*
 * Stores leaders as JSON wrapped in an envelope that carries a format tag and version, and manages
 * a folder of such files. LeaderFile serializes with SaveJson.Options, checks the envelope when
 * reading, and writes through a temporary file that is then moved over the target. LeaderStore
 * lists the folder sorted by race and name, converts game exports through LdrFile.Read into JSON
 * files, saves under the leader's name with a numeric suffix when taken, and deletes files.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using D2.Data.Play;

namespace D2.Data.Leaders;

/// <summary>Герой порта как JSON.</summary>
public static class LeaderFile
{
   public const string Format="d2-port-leader";
   public const int Version=1;
   public const string Extension=".json";

   /// <summary>
   /// The envelope lets FromJson reject JSON that is not a leader.
   /// </summary>
   sealed record Envelope(string Format,int Version,ExportedLeader Leader);

   public static string ToJson(ExportedLeader leader)=>
      JsonSerializer.Serialize(new Envelope(Format,Version,leader),SaveJson.Options);

   public static ExportedLeader FromJson(string json)
   {
      Envelope? e;
      try{ e=JsonSerializer.Deserialize<Envelope>(json,SaveJson.Options); }
      catch(JsonException x){ throw new InvalidDataException("герой не читается: "+x.Message,x); }
      // Rejects a null result, any other format string, or an envelope without a leader.
      if(e is null or {Format:not Format} or {Leader:null}) throw new InvalidDataException("не герой порта");
      // Same or older versions are accepted; only newer ones are refused.
      if(e.Version>Version) throw new InvalidDataException($"герой версии {e.Version}, сборка знает до {Version}");
      return e.Leader;
   }

   /// <summary>Временный файл и замена, чтобы сбой не оставил полуиспорченный герой.</summary>
   public static void Write(string path,ExportedLeader leader)
   {
      // The path is resolved to a full path so that a bare file name still yields a directory to
      // create.
      Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
      // A leftover temp file from a failed write is simply overwritten by the next write.
      string temp=path+".tmp";
      File.WriteAllText(temp,ToJson(leader));
      File.Move(temp,path,overwrite:true);
   }

   public static ExportedLeader Read(string path)=>FromJson(File.ReadAllText(path));
}

public sealed record StoredLeader(string Path,ExportedLeader Leader)
{
   /// <summary>Имя файла без расширения.</summary>
   public string FileName=>System.IO.Path.GetFileNameWithoutExtension(Path);
}

/// <summary>Библиотека героев в папке.</summary>
public static class LeaderStore
{
   /// <summary>Все читаемые герои папки, по расе и имени файла. Нет папки — пустой список.</summary>
   public static IReadOnlyList<StoredLeader> List(string dir)
   {
      var loaded=new List<StoredLeader>();
      // Only files with the JSON extension are read.
      if(Directory.Exists(dir)) foreach(string path in Directory.GetFiles(dir,"*"+LeaderFile.Extension))
      {
         try{ loaded.Add(new StoredLeader(path,LeaderFile.Read(path))); }
         catch(Exception x) when(x is InvalidDataException or IOException){ /* чужой или испорченный, не мешает прочим */ }
      }
      // Example: races 0–3 keep their order, race 5 comes fifth, and races 4, 6 and others come
      // last; ties sort by file name ignoring case.
      return loaded
         .OrderBy(l=>RaceOrder(l.Leader.Race)).ThenBy(l=>l.FileName,StringComparer.OrdinalIgnoreCase)
         .ToList();
   }

   /// <summary>Порядок рас в списке; неизвестные в конце.</summary>
   static int RaceOrder(int race)=>race switch{0=>0,1=>1,2=>2,3=>3,5=>4,_=>5};

   /// <summary>Привозит из папки экспорта всё, чего в библиотеке ещё нет. Своя не трогается.
   /// Возвращает сколько привёз.</summary>
   public static int Import(string exportsDir,string dir)
   {
      if(!Directory.Exists(exportsDir)) return 0;
      int added=0;
      foreach(string path in Directory.GetFiles(exportsDir,"*"+LdrFile.Extension))
      {
         string name=System.IO.Path.GetFileNameWithoutExtension(path);
         // The export's file name is kept, and an empty name becomes "_".
         string target=System.IO.Path.Combine(dir,(name.Length==0?"_":name)+LeaderFile.Extension);
         // An existing target is skipped, so re-importing never overwrites an edited leader.
         if(File.Exists(target)) continue;
         try
         {
            LeaderFile.Write(target,LdrFile.Read(File.ReadAllBytes(path)));
            added++;
         }
         catch(Exception x) when(x is InvalidDataException or IOException){ /* не файл героя, не трогается */ }
      }
      return added;
   }

   /// <summary>По имени героя; занятое имя получает номер.</summary>
   public static string Save(string dir,ExportedLeader leader)
   {
      ArgumentNullException.ThrowIfNull(leader);
      // Such names are rejected as IOException before any path is built.
      if(leader.Name.IndexOfAny(System.IO.Path.GetInvalidFileNameChars())>=0)
         throw new IOException("имя героя не годится в имя файла: "+leader.Name);
      string path=System.IO.Path.Combine(dir,leader.Name+LeaderFile.Extension);
      // Example: if "Hero.json" exists, "Hero2.json" is tried, then "Hero3.json", and so on.
      for(int n=2;File.Exists(path);n++) path=System.IO.Path.Combine(dir,$"{leader.Name}{n}{LeaderFile.Extension}");
      LeaderFile.Write(path,leader);
      return path;
   }

   public static void Delete(StoredLeader leader)
   {
      ArgumentNullException.ThrowIfNull(leader);
      // An already missing file is a no-op.
      if(File.Exists(leader.Path)) File.Delete(leader.Path);
   }
}
