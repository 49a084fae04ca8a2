/*
 * Parses a translation-patch manifest, validates it, and then checks the bundled zip payload
 * against it. The private constructor does all validation in a fixed order: root schema and
 * section counts, text and identity attributes, the file list with optional Delta recipes, the
 * optional ArchiveEntries index, identity files, the Sources compatibility records (skipped for
 * templates), and finally discovery, process and Unity data. Every property reads the manifest
 * again on each access, so they rely on that validation having passed. VerifyPayload opens the
 * payload stream and compares each zip entry's length and hash with StoredInventory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace SolteBex {
 public sealed class Package {
  /// <summary>
  /// Installed is the id of the Sources record that describes the files after patching. Absent is
  /// both the attribute name and the value Expected returns for a file that must not exist.
  /// </summary>
  public const string Installed="installed", Absent="absent";
  public readonly XDocument Manifest;
  public readonly Func<Stream> OpenPayload;
  public string Id{get{return (string)Manifest.Root.Attribute("id");}}
  public string GameId{get{return (string)Manifest.Root.Attribute("gameId");}}
  public string GameName{get{return PresentationText.Readable((string)Manifest.Root.Attribute("gameName"));}}
  public string GameVersion{get{return PresentationText.Readable((string)Manifest.Root.Attribute("gameVersion"));}}
  public string PatchVersion{get{return (string)Manifest.Root.Attribute("patchVersion");}}
  public string Executable{get{return (string)Manifest.Root.Attribute("executable");}}
  public string SteamAppId{get{return (string)Manifest.Root.Attribute("steamAppId")??"";}}
  public string SteamFolder{get{return (string)Manifest.Root.Attribute("steamFolder")??"";}}
  public string CompletionHint{get{return PresentationText.Readable((string)Manifest.Root.Element("CompletionHint"))??"شغّل اللعبة واستمتع بالتعريب.";}}
  /// <summary>
  /// With baseline "captured-recipient-v1" the name holds the first 24 characters of
  /// Engine.HashText over "gameId-patchVersion". Otherwise the game id and patch version appear
  /// directly. Both forms start with the prefix that Relative rejects, so no manifest path can use
  /// that name.
  /// </summary>
  public string BackupName{get{return (string)Manifest.Root.Attribute("baseline")=="captured-recipient-v1"?".MineLia-installer-v2-"+Engine.HashText(GameId+"-"+PatchVersion).Substring(0,24):".MineLia-installer-v1-"+GameId+"-"+PatchVersion;}}
  public XElement[] Files{get{return Manifest.Root.Element("Files").Elements("File").ToArray();}}
  public XElement[] Identities{get{return Manifest.Root.Element("Identity").Elements("File").ToArray();}}
  public XElement[] Sources{get{var s=Manifest.Root.Element("Sources");return s==null?new XElement[0]:s.Elements("Source").ToArray();}}
  /// <summary>
  /// The executable always comes first, followed by the Identity files.
  /// </summary>
  public XElement[] IdentityItems{get{return new[]{new XElement("File",new XAttribute("path",Executable))}.Concat(Identities).ToArray();}}
  public bool ExecutableInPayload{get{return Files.Any(f=>string.Equals((string)f.Attribute("path"),Executable,StringComparison.OrdinalIgnoreCase));}}
  /// <summary>
  /// The executable is appended only when the payload does not already ship it, so it appears
  /// exactly once either way. The check ignores case.
  /// </summary>
  public XElement[] MatchItems{get{return ExecutableInPayload?Files:Files.Concat(new[]{new XElement("File",new XAttribute("path",Executable))}).ToArray();}}
  public string[] DiscoveryFiles{get{return Manifest.Root.Element("Discovery").Elements("File").Select(f=>(string)f.Attribute("path")).ToArray();}}
  public string[] ProcessNames{get{return Manifest.Root.Element("Processes").Elements("Process").Select(f=>(string)f.Attribute("name")).ToArray();}}
  public XElement UnityInfo{get{return Manifest.Root.Element("Discovery").Element("UnityInfo");}}
  public string ArchivePath(XElement file){return (string)file.Attribute("archivePath")??(string)file.Attribute("path");}
  /// <summary>
  /// Null, rather than an empty array, signals that the manifest has no index, and StoredInventory
  /// then falls back to Files.
  /// </summary>
  public XElement[] ArchiveEntries{get{return Manifest.Root.Element("ArchiveEntries")==null?null:Manifest.Root.Element("ArchiveEntries").Elements("File").ToArray();}}
  public XElement[] StoredInventory{get{return ArchiveEntries??Files;}}
  /// <summary>
  /// A file with a Delta counts the recipe's size, not the size of the finished file. For example,
  /// a 500-byte File whose Delta has bytes="40" adds 40.
  /// </summary>
  public long StoredBytes{get{return StoredInventory.Sum(f=>(long)(f.Element("Delta")??f).Attribute("bytes"));}}
  public Package(XDocument manifest, Func<Stream> payload):this(manifest,payload,false){}
  /// <summary>
  /// Template mode is chosen only when Sources is missing. It relaxes the Sources requirements but
  /// forbids Delta recipes. The payload opener throws if it is ever called.
  /// </summary>
  public static void ValidateTemplate(XDocument manifest){new Package(manifest,()=>{throw new InvalidOperationException("Metadata validation does not open content.");},manifest!=null && manifest.Root!=null && manifest.Root.Element("Sources")==null);}
  /// <summary>
  /// Fields are assigned before the checks because the properties used below read Manifest. Each of
  /// the five sections must occur exactly once, except Sources in template mode, where it is
  /// absent.
  /// </summary>
  private Package(XDocument manifest, Func<Stream> payload, bool template){Manifest=manifest;OpenPayload=payload;if(manifest==null || manifest.Root==null || payload==null || manifest.Root.Name!="Package" || (string)manifest.Root.Attribute("schema")!="minelia-installer-package-v1")throw new InvalidDataException("صيغة حزمة التعريب غير مدعومة.");foreach(var expected in new[]{"Files","Identity","Sources","Discovery","Processes"}) if(!(template && expected=="Sources") && manifest.Root.Elements(expected).Count()!=1)throw new InvalidDataException("تعريف الحزمة غير مكتمل.");
    // CompletionHint falls back to a default text, so a missing hint passes, and it may span
    // lines. Id must equal GameId, "-" and PatchVersion: gameId "demo" with patchVersion "1.2"
    // requires id "demo-1.2". A full package needs 2 to 32 Sources.
    RequireText(GameName,80);RequireText(GameVersion,48);RequireText(CompletionHint,360,true);if(!Match(GameId,"^[a-z0-9][a-z0-9-]{0,63}$") || !Match(PatchVersion,"^[A-Za-z0-9][A-Za-z0-9._-]{0,31}$") || Id!=GameId+"-"+PatchVersion || Files.Length<1 || Files.Length>10000 || Identities.Length>16 || (!template && (Sources.Length<2 || Sources.Length>32)))throw new InvalidDataException("هوية حزمة التعريب غير صالحة.");
    // The executable must end in .exe, or in .xex when targetKind is "xbox360". A non-empty app id
    // is 1 to 12 digits with no leading zero. A non-empty folder must be a single segment with no
    // slash of either kind.
    Relative(Executable);if(!Executable.EndsWith(".exe",StringComparison.OrdinalIgnoreCase) && !((string)manifest.Root.Attribute("targetKind")=="xbox360" && Executable.EndsWith(".xex",StringComparison.OrdinalIgnoreCase)))throw new InvalidDataException("ملف تشغيل اللعبة غير صالح.");if(SteamAppId!="" && !Match(SteamAppId,"^[1-9][0-9]{0,11}$"))throw new InvalidDataException("معرّف ستيم غير صالح.");if(!(SteamFolder==""||!SteamFolder.Contains("/")&&!SteamFolder.Contains("\\")))throw new InvalidDataException("مجلد ستيم غير صالح.");if(SteamFolder!="")Relative(SteamFolder);
    var paths=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    // Paths must be unique ignoring case, and sizes must lie between 0 and 8796093022208 bytes.
    // archivePath is checked on its own because it may differ from path. A file may have at most
    // one Delta.
    foreach(var file in Files){var path=(string)file.Attribute("path");Relative(path);if(!paths.Add(path)||!long.TryParse((string)file.Attribute("bytes"),out var size)||size<0||size>8796093022208L)throw new InvalidDataException("حجم أو مسار غير صالح في حزمة التعريب.");CheckHash((string)file.Attribute("sha"));Relative(ArchivePath(file));if(file.Elements("Delta").Count()>1)throw new InvalidDataException("تعريف تجهيز مكرر.");
      var delta=file.Element("Delta");
      // Templates reject Delta because its sourceSha must be matched against Sources records. A
      // recipe must use format copy-insert-v1, be 28 to 67108864 bytes long, and name a source of
      // at least one byte.
      if(delta!=null){if(template)throw new InvalidDataException("وصفة تجهيز التعريب تتطلب مصدرًا أصليًا محدد البصمة.");if((string)delta.Attribute("format")!="copy-insert-v1" || !long.TryParse((string)delta.Attribute("bytes"),out var deltaSize) || deltaSize<28 || deltaSize>67108864L || !long.TryParse((string)delta.Attribute("sourceBytes"),out var sourceSize) || sourceSize<1 || sourceSize>8796093022208L)throw new InvalidDataException("تعريف تجهيز غير صالح.");CheckHash((string)delta.Attribute("sha"));CheckHash((string)delta.Attribute("sourceSha"));}}
    // The index must list at least as many entries as there are files, at most 12000, and only
    // File children. Every file's archive path must be distinct and must map to an entry whose sha
    // and bytes equal the Delta's values when a Delta exists, and the file's own values otherwise.
    // The entry lookup compares exact case. Extra index entries are allowed.
    if(Manifest.Root.Elements("ArchiveEntries").Count()>1)throw new InvalidDataException("فهرس أرشيف مكرر.");if(ArchiveEntries!=null){var archivePaths=new HashSet<string>(StringComparer.OrdinalIgnoreCase);if(ArchiveEntries.Length<Files.Length || ArchiveEntries.Length>12000 || ArchiveEntries.Length!=Manifest.Root.Element("ArchiveEntries").Elements().Count())throw new InvalidDataException("فهرس الأرشيف غير صالح.");foreach(var entry in ArchiveEntries){var path=(string)entry.Attribute("path");Relative(path);if(!archivePaths.Add(path) || !long.TryParse((string)entry.Attribute("bytes"),out var size) || size<0 || size>8796093022208L)throw new InvalidDataException("فهرس الأرشيف متعارض.");CheckHash((string)entry.Attribute("sha"));}if(Files.Select(ArchivePath).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=Files.Length)throw new InvalidDataException("ملف أرشيف مستخدم مرتين.");foreach(var file in Files){var entry=ArchiveEntries.SingleOrDefault(e=>(string)e.Attribute("path")==ArchivePath(file));var delta=file.Element("Delta")??file;if(entry==null || (string)entry.Attribute("sha")!=(string)delta.Attribute("sha") || (long)entry.Attribute("bytes")!=(long)delta.Attribute("bytes"))throw new InvalidDataException("مسار التثبيت غير مربوط بالأرشيف المعتمد.");}
    }
	    // Identity paths must be unique, must not be written by the payload and must not be the
	    // executable. Each one carries a hash.
	    var identityPaths=new HashSet<string>(StringComparer.OrdinalIgnoreCase);foreach(var id in Identities){var path=(string)id.Attribute("path");Relative(path);if(!identityPaths.Add(path)||paths.Contains(path)||string.Equals(path,Executable,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("ملف هوية متعارض مع حزمة التعريب.");CheckHash((string)id.Attribute("sha"));}
    // Each Source id is unique, with case counted. Its File list must equal the payload paths;
    // because the counts match and the sets are equal, duplicates are impossible. A Source has 1
    // to 32 Executable hashes. The absent attribute may only be "true", an absent file has no sha,
    // and the installed record may mark nothing absent. When the payload ships the executable, a
    // Source must have exactly one Executable hash, and it must equal that file's hash.
    if(!template){var sourceIds=new HashSet<string>(StringComparer.Ordinal);foreach(var source in Sources){var sourceId=(string)source.Attribute("id");if(!Match(sourceId,"^[A-Za-z0-9][A-Za-z0-9._-]{0,63}$")||!sourceIds.Add(sourceId))throw new InvalidDataException("إصدار مصدر غير صالح.");var sourceFiles=source.Elements("File").ToArray();if(sourceFiles.Length!=Files.Length||!new HashSet<string>(sourceFiles.Select(x=>(string)x.Attribute("path")),StringComparer.OrdinalIgnoreCase).SetEquals(paths))throw new InvalidDataException("سجل توافق غير مكتمل.");var executableSources=source.Elements("Executable").ToArray();if(executableSources.Length<1||executableSources.Length>32)throw new InvalidDataException("بصمة التشغيل مفقودة.");foreach(var executableSource in executableSources)CheckHash((string)executableSource.Attribute("sha"));foreach(var sourceFile in sourceFiles){var absent=(string)sourceFile.Attribute(Absent);if(absent!=null && absent!="true")throw new InvalidDataException("حالة غياب ملف غير صالحة.");if(IsAbsent(sourceFile)){if(sourceFile.Attribute("sha")!=null || sourceId==Installed)throw new InvalidDataException("بصمة ملف غائب غير صالحة.");}else CheckHash((string)sourceFile.Attribute("sha"));}if(ExecutableInPayload){var executableFile=sourceFiles.Single(f=>string.Equals((string)f.Attribute("path"),Executable,StringComparison.OrdinalIgnoreCase));if(IsAbsent(executableFile) || executableSources.Length!=1 || (string)executableSources[0].Attribute("sha")!=(string)executableFile.Attribute("sha"))throw new InvalidDataException("بصمة ملف التشغيل متعارضة مع سجل الملفات.");}}
    // The installed record must exist. Without it, the hash checks below would have no target
    // state.
    if(!sourceIds.Contains(Installed))throw new InvalidDataException("بصمات التعريب المثبت مفقودة.");
	    // Every original version other than the installed one must hold each Delta's source file
	    // with exactly sourceSha, so that one recipe serves every allowed original.
	    foreach(var file in Files.Where(f=>f.Element("Delta")!=null))foreach(var source in Sources.Where(s=>(string)s.Attribute("id")!=Installed)){var alt=source.Elements("File").Single(f=>(string)f.Attribute("path")==(string)file.Attribute("path"));if(IsAbsent(alt) || Expected(alt)!=(string)file.Element("Delta").Attribute("sourceSha"))throw new InvalidDataException("بيانات التجهيز لا تطابق جميع النسخ الأصلية المسموحة.");}
    // Expected returns the sha here, since the installed record cannot mark a file absent. Each
    // payload file must therefore hash exactly as the installed record states.
    var installed=Sources.Single(s=>(string)s.Attribute("id")==Installed);foreach(var file in Files)if(Expected(file)!=Expected(installed.Elements("File").Single(f=>(string)f.Attribute("path")==(string)file.Attribute("path"))))throw new InvalidDataException("بصمة الحزمة لا تطابق سجل التثبيت.");}
   // Discovery allows up to 32 files, and at least one of up to 32 process names is required.
   if(DiscoveryFiles.Length>32 || ProcessNames.Length<1 || ProcessNames.Length>32)throw new InvalidDataException("تعريف اكتشاف اللعبة غير صالح.");foreach(var item in DiscoveryFiles)Relative(item);
   var xex=Manifest.Root.Element("Discovery").Elements("Xex").ToArray();
   // Xex entries, up to nine, are only allowed when targetKind is "xbox360".
   if(xex.Length>9 || (xex.Length>0 && (string)Manifest.Root.Attribute("targetKind")!="xbox360"))throw new InvalidDataException("تعريف هوية المحاكي غير صالح.");
   // titleId is eight uppercase hex digits, and disc runs from 1 to total, with total at most 9.
   // For example, disc=2 with total=3 passes, while disc=4 with total=3 fails.
   foreach(var item in xex){Relative((string)item.Attribute("path"));if(!Match((string)item.Attribute("titleId"),"^[0-9A-F]{8}$") || !int.TryParse((string)item.Attribute("disc"),out int disc) || !int.TryParse((string)item.Attribute("total"),out int total) || disc<1 || total<disc || total>9)throw new InvalidDataException("تعريف قرص اللعبة غير صالح.");}
   // Only letters, digits, underscore, dot, apostrophe, space and hyphen are allowed, from 1 to
   // 100 characters.
   foreach(var item in ProcessNames)if(!Match(item,"^[A-Za-z0-9_.' -]{1,100}$"))throw new InvalidDataException("اسم عملية غير صالح.");
    // UnityInfo is optional, but when present it needs a valid path, company and product.
    if(UnityInfo!=null){Relative((string)UnityInfo.Attribute("path"));RequireText((string)UnityInfo.Attribute("company"),160);RequireText((string)UnityInfo.Attribute("product"),160);}}
  static bool Match(string value,string pattern){return value!=null && Regex.IsMatch(value,pattern);}
  /// <summary>
  /// In multiline text only '\n' is allowed among control characters, so a "\r\n" line break is
  /// rejected.
  /// </summary>
  static void RequireText(string text,int maximum,bool multiline=false){if(string.IsNullOrWhiteSpace(text) || text.Length>maximum || text.Any(c=>char.IsControl(c) && !(multiline && c=='\n')))throw new InvalidDataException("نص تعريف الحزمة غير صالح.");}
  /// <summary>
  /// The path also goes through Engine.Safe against the temp folder. Any '/'-separated segment that
  /// starts with the backup prefix is refused, ignoring case.
  /// </summary>
  static void Relative(string path){Engine.Safe(Path.GetTempPath(),path);foreach(var part in path.Split('/'))if(part.StartsWith(".MineLia-",StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("مسار الحزمة يتعارض مع بيانات الاسترجاع.");}
  public static bool IsAbsent(XElement file){return (string)file.Attribute(Package.Absent)=="true";}
  /// <summary>
  /// A real hash can never equal "absent", because CheckHash demands 64 hex digits. Comparing two
  /// Expected values therefore checks presence and content at once.
  /// </summary>
  public static string Expected(XElement file){return IsAbsent(file)?Package.Absent:(string)file.Attribute("sha");}
  public static void CheckHash(string hash){if(!Match(hash,"^[0-9a-f]{64}$"))throw new InvalidDataException("بصمة ملف غير صالحة.");}
  /// <summary>
  /// DTDs are prohibited, no resolver is used, and input is capped at 32M characters.
  /// </summary>
  public static XDocument ReadXml(Stream stream){using(var reader=XmlReader.Create(stream,new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=32L*1024*1024}))return XDocument.Load(reader);}
  /// <summary>
  /// The manifest comes from the "Package.xml" resource. The payload is not opened here; each call
  /// to OpenPayload opens it again from the assembly file.
  /// </summary>
  public static Package Embedded(){var asm=typeof(Package).Assembly;using(var stream=asm.GetManifestResourceStream("Package.xml"))return new Package(ReadXml(stream),()=>PayloadContainer.Open(asm.Location));}
  public void VerifyPayload(Action<string> progress){VerifyPayload(progress,null);}
  /// <summary>
  /// The stream and the zip are disposed when the method returns. ArchiveEntries, when present, is
  /// the inventory to match; otherwise Files is used.
  /// </summary>
  internal void VerifyPayload(Action<string> progress,ProgressWork work){using(var stream=OpenPayload()) using(var zip=new ZipArchive(stream,ZipArchiveMode.Read)){var items=ArchiveEntries??Files;
  // Entries whose names end with "/" count as directories. All other entries must match the
  // inventory count exactly.
  var directories=zip.Entries.Where(e=>e.FullName.EndsWith("/",StringComparison.Ordinal)).ToArray();if(zip.Entries.Count-directories.Length!=items.Length || directories.Length>10000)throw new InvalidDataException("حزمة التعريب غير مكتملة.");
  var folders=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
  // A directory entry must be empty, unique, and a prefix of at least one item path, so stray
  // folders fail. For example, "data/" passes when an item is "data/a.bin".
  foreach(var directory in directories){Relative(directory.FullName.TrimEnd('/'));if(directory.Length!=0 || !folders.Add(directory.FullName) || !items.Any(item=>(ArchiveEntries==null?ArchivePath(item):(string)item.Attribute("path")).StartsWith(directory.FullName,StringComparison.Ordinal)))throw new InvalidDataException("مجلد أرشيف غير مطابق.");}
  var seen=new HashSet<string>(StringComparer.Ordinal);
  // Entries are found by exact name, and seen stops two items from resolving to the same entry.
  // Size and hash are compared with the Delta values when present. The per-file calls to work
  // surround the hashing. progress is called after every file, so it must not be null.
  foreach(var manifest in items){var path=ArchiveEntries==null?ArchivePath(manifest):(string)manifest.Attribute("path");var entry=zip.GetEntry(path);var check=manifest.Element("Delta")??manifest;if(entry==null || !seen.Add(entry.FullName) || entry.Length!=(long)check.Attribute("bytes"))throw new InvalidDataException("حجم غير مطابق: "+path);if(work!=null)work.File(path);using(var content=entry.Open())if((work==null?Engine.Hash(content):work.Hash(content,entry.Length,"فحص ملف التعريب"))!=(string)check.Attribute("sha"))throw new InvalidDataException("ملف التعريب تالف: "+path);if(work!=null)work.Done();progress("جارٍ التحقق من ملفات التعريب…");}}}
 }
}
