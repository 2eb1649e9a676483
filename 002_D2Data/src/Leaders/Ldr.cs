/*
 * Reads a leader record exported by the game. It checks the 14-byte header for the magic, the
 * version and a byte sum, then restores the 4096-byte body by subtracting each byte from 0xFF and
 * walks it field by field into an ExportedLeader. The nested Stream reader keeps a single read
 * position, so Parse must call its methods in exactly the on-disk field order. IdOf turns packed
 * 32-bit identifiers into text. A record that is cut short surfaces to callers as
 * InvalidDataException.
 */
using System.Buffers.Binary;

namespace D2.Data.Leaders;

public sealed record LeaderAttack(string Id,int Class,string Name,int Power,int Level,int Damage,int Source,int Initiative,int Reach);

public sealed record LeaderItem(int Slot,string ItemType,int Charges);

/// <summary>Герой из файла игры: заголовок четырнадцать байт, тело 4096 байт.</summary>
public static class LdrFile
{
   public const string Extension=".ldr";
   /// <summary>
   /// Header layout as read below: bytes 0–5 hold the magic, 6–9 the version and 10–13 the body
   /// sum, which gives 14 bytes.
   /// </summary>
   const int HeaderSize=14,BodySize=4096,MaxVersion=6,MaxString=1024;

   public static ExportedLeader Read(byte[] file)
   {
      ArgumentNullException.ThrowIfNull(file);
      // Only a minimum length is enforced, so any bytes after header plus body are ignored.
      if(file.Length<HeaderSize+BodySize||!file.AsSpan(0,6).SequenceEqual("D2LDR\0"u8))
         throw new InvalidDataException("не файл героя D2LDR");
      var version=BinaryPrimitives.ReadInt32LittleEndian(file.AsSpan(6));
      // Only an upper bound is checked, so every version up to 6 is parsed, with later fields
      // gated in Parse.
      if(version>MaxVersion) throw new InvalidDataException($"файл героя версии {version}, известно до {MaxVersion}");
      // сумма байтов тела, затем инверсия каждого байта
      uint sum=0;
      // The sum is taken over the stored, still inverted bytes and is at most 4096 × 255 =
      // 1,044,480, so the uint never wraps.
      foreach(byte b in file.AsSpan(HeaderSize,BodySize)) sum+=b;
      if(sum!=BinaryPrimitives.ReadUInt32LittleEndian(file.AsSpan(10))) throw new InvalidDataException("сумма файла героя не сходится");
      var body=new byte[BodySize];
      // Example: a stored 0x00 becomes 0xFF and a stored 0x3C becomes 0xC3.
      for(int i=0;i<BodySize;i++) body[i]=(byte)(0xFF-file[HeaderSize+i]);
      // Stream reads past the body throw ArgumentOutOfRangeException, which is turned into
      // InvalidDataException here; List's own InvalidDataException passes through unchanged.
      try{ return Parse(new Stream(body),version); }
      catch(ArgumentOutOfRangeException e){ throw new InvalidDataException("запись героя обрывается",e); }
   }

   static ExportedLeader Parse(Stream s,int version)
   {
      string name=s.Str(); int race=s.I32(); string unitType=s.Id();
      int level=s.I32(),leadership=s.I32(),xp=s.I32(),xpNext=s.I32(),battles=s.I32();
      int hitPoints=s.I32(),armor=s.I32();
      string aId=s.Id(),attack2=s.Id();
      int aClass=s.I32(); string aName=s.Str();
      int aPower=s.I32(),aLevel=s.I32(),aDamage=s.I32(),aSource=s.I32(),aInitiative=s.I32(),aReach=s.I32();
      string attack2Name=s.Str();
      int attack2Power=s.I32();
      // Flags take a single byte, and any nonzero value counts as true.
      bool twice=s.U8()!=0;
      int move=s.I32(),scout=s.I32(),negotiate=s.I32();
      bool terrain=s.U8()!=0;
      var immuneS=s.List(s.I32); var immuneC=s.List(s.I32); var wardS=s.List(s.I32); var wardC=s.List(s.I32);
      var abilities=s.List(s.I32); var modifiers=s.List(s.Id);
      var equipment=s.List(()=>new LeaderItem(s.I32(),s.Id(),s.I32()));
      // Version 6 and later store an upgrade count; older files yield 0.
      int upgrades=version>5?s.I32():0;
      return new ExportedLeader {Name=name,Race=race,UnitType=unitType,Level=level,Leadership=leadership,
         Xp=xp,XpNext=xpNext,BattlesWon=battles,HitPoints=hitPoints,Armor=armor,
         Attack=new LeaderAttack(aId,aClass,aName,aPower,aLevel,aDamage,aSource,aInitiative,aReach),
         Attack2=attack2,Attack2Name=attack2Name,Attack2Power=attack2Power,AttacksTwice=twice,
         Move=move,Scout=scout,Negotiate=negotiate,TerrainBonus=terrain,
         ImmuneSources=immuneS,ImmuneClasses=immuneC,WardSources=wardS,WardClasses=wardC,
         Abilities=abilities,Modifiers=modifiers,Equipment=equipment,UpgradeCount=upgrades};
   }

   /// <summary>uint32: два бита на источник, шесть бит на класс, восемь на группу, шестнадцать на номер.</summary>
   public static string IdOf(int raw)
   {
      // A zero identifier maps to an empty string rather than a formatted id.
      if(raw==0) return "";
      var u=(uint)raw;
      // The top two bits pick one of the four letters.
      char source="GCSX"[(int)(u>>30)];
      // Bits 16–21 give the class; the four listed codes get letter tags and any other is printed
      // as two hex digits, e.g. 0x0A gives "0A".
      string cls=((u>>16)&0x3F) switch{0x06=>"UU",0x08=>"UM",0x09=>"AA",0x0C=>"IG",var c=>c.ToString("X2",System.Globalization.CultureInfo.InvariantCulture)};
      // Example: source 1, group 5, class 0x06, number 0x2A gives "C005UU002A".
      return string.Create(System.Globalization.CultureInfo.InvariantCulture,
         $"{source}{(u>>22)&0xFF:D3}{cls}{u&0xFFFF:X4}");
   }

   /// <summary>Чтение тела записи: числа, строки со счётчиком длины, списки со счётчиком.</summary>
   sealed class Stream(byte[] data)
   {
      /// <summary>
      /// Offset of the next unread byte, advanced by every read.
      /// </summary>
      int at;
      /// <summary>
      /// AsSpan throws ArgumentOutOfRangeException when fewer than four bytes remain, which Read
      /// catches.
      /// </summary>
      public int I32(){int v=BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(at,4));at+=4;return v;}
      /// <summary>
      /// The explicit check throws the same exception type Read catches; plain indexing would throw
      /// IndexOutOfRangeException instead.
      /// </summary>
      public int U8(){if(at>=data.Length) throw new ArgumentOutOfRangeException(nameof(data),"байт за концом записи");return data[at++];}
      public string Id()=>IdOf(I32());
      public string Str()
      {
         int n=I32();
         // The length is a byte count from 0 to 1024; a longer or shorter body tail still fails in
         // AsSpan.
         if(n is<0 or>MaxString) throw new ArgumentOutOfRangeException(nameof(data),$"строка длины {n}");
         var bytes=data.AsSpan(at,n);at+=n;
         System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
         // Code page 1251 is available only after the provider is registered, and trailing NUL
         // padding is stripped.
         return System.Text.Encoding.GetEncoding(1251).GetString(bytes).TrimEnd('\0');
      }
      public IReadOnlyList<T> List<T>(Func<T> item)
      {
         int n=I32();
         // Counts are capped at 256 items.
         if(n is<0 or>256) throw new InvalidDataException($"список длины {n}");
         var list=new List<T>(n);
         // Each item delegate reads from this same stream, so items are consumed strictly in
         // sequence.
         for(int i=0;i<n;i++) list.Add(item());
         return list;
      }
   }
}
