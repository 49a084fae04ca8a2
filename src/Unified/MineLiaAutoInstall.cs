/*
 * Runs an application self-update as a journaled transaction. Prepare checks signed metadata
 * against the archive, unpacks exactly three allowed files into a Staged folder, keeps a copy of
 * the running executable under Previous, and writes transaction.xml in phase Prepared. Apply moves
 * the staged files into a version-and-hash folder under AppRoot, switches the association command
 * to the new binary, launches it, and polls the journal until that process calls Acknowledge and
 * sets Complete. On a throw or an early exit, the association is restored, the phase becomes
 * RolledBack and Previous is relaunched; a process that keeps running unacknowledged leaves
 * NeedsReview for Reconcile or Acknowledge. Every journal access holds the exclusive journal.lock
 * lease, and WebsiteAssociation reads and registers the per-user minelia protocol command.
 */
using System;using System.IO;using System.IO.Compression;using System.Linq;using System.Security.Cryptography;using System.Xml.Linq;
namespace SolteBex.Unified{
/// <summary>
/// Configuration is the exact text expected in each MineLia.exe.config. VerifyTarget and
/// VerifyPrevious compare it by string equality, so any whitespace change fails verification. The
/// journal field stays null until Load, LoadUnlocked or Prepare fills it, and Phase, Offer and
/// Target all depend on it.
/// </summary>
public sealed class ApplicationUpdateTransaction{public const string Configuration="<?xml version=\"1.0\"?><configuration><startup><supportedRuntime version=\"v4.0\" sku=\".NETFramework,Version=v4.8\"/></startup></configuration>";public readonly string Root,AppRoot,Id,DirectoryPath;readonly string key;readonly IUpdateAssociation association;XDocument journal;public static string DefaultRoot{get{return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"MineLia/Updates/v1");}}
public static string DefaultAppRoot{get{return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"MineLia/App");}}
public string Phase{get{return (string)journal.Root.Attribute("phase");}}
public string Previous{get{return Engine.Safe(DirectoryPath,"Previous/MineLia.exe");}}
/// <summary>
/// The install folder combines the version with the first 12 characters of the binary hash, so a
/// version "2.1.0" whose hash starts "abcdef012345" lands in
/// AppRoot/2.1.0-abcdef012345/MineLia.exe. Metadata is parsed with expired receipts allowed, so
/// the path stays resolvable after the receipt ages out.
/// </summary>
public string Target{get{var offer=Offer(true);return Engine.Safe(AppRoot,offer.Version+"-"+offer.BinaryHash.Substring(0,12)+"/MineLia.exe");}}
/// <summary>
/// The id must be a 32-digit hex Guid in "N" form, and it becomes the name of the transaction
/// folder under Root. Both roots are made absolute before any paths are derived from them.
/// </summary>
public ApplicationUpdateTransaction(string root,string appRoot,string id,string publicKey,IUpdateAssociation association){Guid parsed;if(!Guid.TryParseExact(id,"N",out parsed))throw new InvalidDataException("هوية عملية تحديث غير صالحة.");Root=Path.GetFullPath(root);AppRoot=Path.GetFullPath(appRoot);Id=id;key=publicKey;this.association=association;Engine.NoLinks(Root);Engine.NoLinks(AppRoot);DirectoryPath=Engine.Safe(Root,id);}
string FilePath{get{return Engine.Safe(DirectoryPath,"transaction.xml");}}
/// <summary>
/// Re-verifies the stored metadata against the stored signature and the public key on every call,
/// rather than caching a parsed offer.
/// </summary>
ApplicationUpdate Offer(bool allowExpiredReceipt=false){return ApplicationUpdate.Parse(Convert.FromBase64String(journal.Root.Element("Metadata").Value),Convert.FromBase64String(journal.Root.Element("Signature").Value),key,DateTime.UtcNow,allowExpiredReceipt);}
/// <summary>
/// Rejects empty files and files over the maximum before allocating. The read loop repeats until
/// the buffer is full, because a single Read may return fewer bytes.
/// </summary>
static byte[] ReadBounded(string path,int maximum){Engine.NoLinks(path);using(var f=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read)){if(f.Length<1||f.Length>maximum)throw new InvalidDataException("ملف تحديث غير صالح.");var output=new byte[(int)f.Length];int read=0,chunk;while(read<output.Length&&(chunk=f.Read(output,read,output.Length-read))>0)read+=chunk;if(read!=output.Length)throw new EndOfStreamException();return output;}}
public void Load(){using(JournalLease())LoadUnlocked();}
/// <summary>
/// Retries the exclusive open every 10 ms and rethrows the IOException once 1500 ms have passed.
/// The caller must dispose the returned stream to release the lock.
/// </summary>
FileStream JournalLease(){var wait=System.Diagnostics.Stopwatch.StartNew();while(true){try{return new FileStream(Engine.Safe(DirectoryPath,"journal.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);}catch(IOException){if(wait.ElapsedMilliseconds>1500)throw;System.Threading.Thread.Sleep(10);}}}
/// <summary>
/// A journal is accepted only with schema "1", a matching id, one of the seven known phases, a
/// positive parent id and start time, and all three child elements. Offer(true) then confirms that
/// the signature still verifies.
/// </summary>
void LoadUnlocked(){using(var s=new MemoryStream(ReadBounded(FilePath,65536)))journal=Package.ReadXml(s);var r=journal.Root;int parent;long started;if(r==null||r.Name!="ApplicationUpdateTransaction"||(string)r.Attribute("schema")!="1"||(string)r.Attribute("id")!=Id||new[]{"Prepared","Switching","Started","Complete","RolledBack","NeedsReview","Cancelled"}.Contains(Phase)==false||!int.TryParse((string)r.Attribute("parent"),out parent)||parent<1||!long.TryParse((string)r.Attribute("started"),out started)||started<1||r.Element("Metadata")==null||r.Element("Signature")==null||r.Element("OldCommand")==null)throw new InvalidDataException("سجل تحديث التطبيق غير مكتمل.");Package.CheckHash((string)r.Attribute("previousSha256"));Offer(true);}
void Save(string phase){
 using(JournalLease())SaveUnlocked(phase);
}
void SaveUnlocked(string phase){
 // If another process has already recorded Complete, any non-Complete save adopts that on-disk
 // journal and writes nothing, so a late rollback or review state cannot overwrite a successful
 // acknowledgement.
 if(File.Exists(FilePath)){XDocument current;using(var stream=new MemoryStream(ReadBounded(FilePath,65536)))current=Package.ReadXml(stream);if((string)current.Root.Attribute("phase")=="Complete"&&phase!="Complete"){journal=current;return;}}
 journal.Root.SetAttributeValue("phase",phase);
 var temporary=Engine.Safe(DirectoryPath,"journal-"+Guid.NewGuid().ToString("N")+".new");
 // Flush(true) pushes the bytes to disk before the swap, so the journal is only ever replaced by a
 // fully written copy.
 using(var destination=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None)){var bytes=System.Text.Encoding.UTF8.GetBytes(journal.ToString(SaveOptions.DisableFormatting));destination.Write(bytes,0,bytes.Length);destination.Flush(true);}
 if(File.Exists(FilePath))File.Replace(temporary,FilePath,Engine.Safe(DirectoryPath,"journal-"+Guid.NewGuid().ToString("N")+".previous"));else File.Move(temporary,FilePath);
}
/// <summary>
/// Locks update.lock under Root, which is separate from the per-transaction journal.lock. The
/// caller holds the stream for as long as the update must stay exclusive.
/// </summary>
public FileStream AcquireLease(){Engine.NoLinks(Root);Directory.CreateDirectory(Root);return new FileStream(Engine.Safe(Root,"update.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);}
/// <summary>
/// Only a Prepared transaction becomes Cancelled; every other phase is left unchanged.
/// </summary>
public void CancelPrepared(){Load();if(Phase=="Prepared")Save("Cancelled");}
public ApplicationUpdate PendingOffer(bool allowExpiredReceipt=false){Load();return Offer(allowExpiredReceipt);}
/// <summary>
/// Lets a prepared transaction be handed to a relaunched parent. The running binary must hash to
/// the recorded previousSha256 and the preserved copy must still verify before the new process id
/// and start time are stored.
/// </summary>
public void RebaseParent(string currentBinary,int process,long started){Load();if(Phase!="Prepared"||Engine.HashFile(currentBinary)!=(string)journal.Root.Attribute("previousSha256"))throw new IOException("عملية التحديث السابقة تخص نسخة مختلفة.");VerifyPrevious();journal.Root.SetAttributeValue("parent",process);journal.Root.SetAttributeValue("started",started);Save("Prepared");}
public bool Reconcile(string currentBinary){using(var journalLock=JournalLease()){
 LoadUnlocked();
 // Only interrupted phases are eligible, and only when the caller is running the preserved
 // previous version. Otherwise it returns false and changes nothing.
 if((Phase!="Switching"&&Phase!="Started"&&Phase!="NeedsReview")||Engine.HashFile(currentBinary)!=(string)journal.Root.Attribute("previousSha256"))return false;
 // Refuses to roll back while any MineLia process runs from Target. If a process's module path
 // cannot be read, that is treated as a possible match and also refused.
 foreach(var process in System.Diagnostics.Process.GetProcessesByName("MineLia"))using(process)
  try{if(!process.HasExited&&string.Equals(process.MainModule.FileName,Target,StringComparison.OrdinalIgnoreCase))throw new IOException("نسخة التحديث الجديدة ما زالت مفتوحة. أغلقها قبل استكمال المعالجة.");}catch(System.ComponentModel.Win32Exception){throw new IOException("تعذر التحقق من عملية تحديث مفتوحة. بقيت النسخة السابقة محفوظة.");}
 // An empty OldCommand means Prepare did not trust the existing association, so it is not touched.
 var oldCommand=journal.Root.Element("OldCommand").Value;if(oldCommand.Length>0)association.Replace(AppRegistration.Command(Target),oldCommand);
 SaveUnlocked("RolledBack");return true;
}}
public void Prepare(ApplicationUpdate update,Stream archive,string currentBinary,int parentId,long parentStarted,string currentVersion,System.Threading.CancellationToken cancellation){
 // The metadata is re-parsed with expired receipts disallowed, so only freshly verified data
 // drives the rest of Prepare.
 var trusted=ApplicationUpdate.Parse(update.Data,update.Signature,key,DateTime.UtcNow,false);if(!trusted.IsNewerThan(currentVersion))throw new InvalidDataException("لا يمكن استبدال التطبيق بإصدار أقدم أو مكرر.");
 // An existing transaction folder blocks a second Prepare with the same id. The archive must be
 // seekable because it is hashed first and unzipped afterwards.
 if(Directory.Exists(DirectoryPath))throw new IOException("عملية التحديث موجودة. افحص نتيجتها قبل إعادتها.");if(!archive.CanSeek)throw new InvalidDataException("ملف التحديث لا يسمح بالتحقق.");archive.Position=0;if(archive.Length!=trusted.ArchiveBytes||Engine.Hash(archive)!=trusted.ArchiveHash)throw new InvalidDataException("حزمة التحديث لا تطابق الإصدار المعتمد.");
 // Requires three times the binary size plus 64 MiB of free space; a 10 MB binary needs about 94
 // MB.
 if(new DriveInfo(Engine.Drive(Root)).AvailableFreeSpace<trusted.BinaryBytes*3+64L*1024*1024)throw new IOException("المساحة الحرة لا تكفي لتحديث آمن مع نسخة الرجوع.");
 cancellation.ThrowIfCancellationRequested();Engine.NoLinks(currentBinary);
 Directory.CreateDirectory(DirectoryPath);var staged=Engine.Safe(DirectoryPath,"Staged");Directory.CreateDirectory(staged);archive.Position=0;
 using(var zip=new ZipArchive(archive,ZipArchiveMode.Read,true)){
  var allowed=new[]{"MineLia.exe","MineLia.exe.config","ابدأ هنا.txt"};
  // The archive must hold exactly the three allowed names, with no case-insensitive duplicates.
  // Entries whose Unix mode bits mark a symbolic link (0xA000) are rejected.
  if(zip.Entries.Count!=3||zip.Entries.Select(e=>e.FullName).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=3||zip.Entries.Any(e=>!allowed.Contains(e.FullName)||(e.ExternalAttributes>>16&0xf000)==0xa000))throw new InvalidDataException("تحتوي حزمة التطبيق على ملفات غير مسموحة.");
  // Each entry is capped twice: its declared length must fit the limit, and the bytes actually
  // decompressed are counted so output cannot exceed the limit. CreateNew keeps an existing file
  // from being overwritten.
  foreach(var entry in zip.Entries){cancellation.ThrowIfCancellationRequested();long maximum=entry.FullName=="MineLia.exe"?trusted.BinaryBytes:entry.FullName=="MineLia.exe.config"?trusted.ConfigurationBytes:65536;if(entry.Length<1||entry.Length>maximum)throw new InvalidDataException("حجم ملف داخل التحديث غير مطابق.");using(var source=entry.Open()){using(var destination=new FileStream(Engine.Safe(staged,entry.FullName),FileMode.CreateNew,FileAccess.Write,FileShare.None)){var buffer=new byte[65536];int read;while((read=source.Read(buffer,0,buffer.Length))>0){cancellation.ThrowIfCancellationRequested();if(read>maximum-destination.Length)throw new InvalidDataException("فك ضغط التحديث تجاوز الحجم المعتمد.");destination.Write(buffer,0,read);}destination.Flush(true);if(destination.Length!=entry.Length)throw new EndOfStreamException();}}}
 }
 VerifyTarget(staged,trusted);
 var previousDirectory=Engine.Safe(DirectoryPath,"Previous");Directory.CreateDirectory(previousDirectory);
 // The running binary is hashed, copied, then hashed again from disk. A different second hash
 // means it changed during the copy.
 using(var current=new FileStream(currentBinary,FileMode.Open,FileAccess.Read,FileShare.Read))using(var preserved=new FileStream(Engine.Safe(previousDirectory,"MineLia.exe"),FileMode.CreateNew,FileAccess.Write,FileShare.None)){var expected=Engine.Hash(current);current.Position=0;current.CopyTo(preserved);preserved.Flush(true);if(Engine.HashFile(currentBinary)!=expected)throw new IOException("تغير ملف التطبيق أثناء تجهيز التحديث.");}
 File.WriteAllText(Engine.Safe(previousDirectory,Path.GetFileName(Previous)+".config"),Configuration,new System.Text.UTF8Encoding(false));
 // The old command is kept only if it launches the current binary, or names a binary identical to
 // the preserved copy. Otherwise it is blanked, and every later association step skips the swap.
 string oldCommand=association.Read();if(oldCommand!=AppRegistration.Command(currentBinary)){var recoveredBinary=AppRegistration.OwnedBinary(oldCommand);if(recoveredBinary==null||!File.Exists(recoveredBinary)||Engine.HashFile(recoveredBinary)!=Engine.HashFile(Previous))oldCommand="";}
 journal=new XDocument(new XElement("ApplicationUpdateTransaction",new XAttribute("schema","1"),new XAttribute("id",Id),new XAttribute("parent",parentId),new XAttribute("started",parentStarted),new XAttribute("previousSha256",Engine.HashFile(Previous)),new XElement("OldCommand",oldCommand??""),new XElement("Metadata",Convert.ToBase64String(trusted.Data)),new XElement("Signature",Convert.ToBase64String(trusted.Signature))));cancellation.ThrowIfCancellationRequested();Save("Prepared");
}
/// <summary>
/// Besides sizes, hashes and the exact config text, the assembly must be named MineLia with
/// Major.Minor.Build equal to the signed version and a revision of 0; "2.1.3" must be 2.1.3.0.
/// </summary>
static void VerifyTarget(string directory,ApplicationUpdate update){var executable=Engine.Safe(directory,"MineLia.exe");var configuration=Engine.Safe(directory,"MineLia.exe.config");if(new FileInfo(executable).Length!=update.BinaryBytes||Engine.HashFile(executable)!=update.BinaryHash||new FileInfo(configuration).Length!=update.ConfigurationBytes||Engine.HashFile(configuration)!=update.ConfigurationHash||File.ReadAllText(configuration)!=Configuration)throw new InvalidDataException("فشل التحقق من ملفات التطبيق. بقيت نسختك السابقة محفوظة.");var assembly=System.Reflection.AssemblyName.GetAssemblyName(executable);var parsedVersion=ApplicationUpdate.ParseVersion(update.Version);if(assembly.Name!="MineLia"||assembly.Version.Major!=parsedVersion.Major||assembly.Version.Minor!=parsedVersion.Minor||assembly.Version.Build!=parsedVersion.Build||assembly.Version.Revision!=0)throw new InvalidDataException("البرنامج داخل الحزمة لا يطابق رقم الإصدار.");}
void VerifyPrevious(){if(Engine.HashFile(Previous)!=(string)journal.Root.Attribute("previousSha256")||File.ReadAllText(Previous+".config")!=Configuration)throw new IOException("تغيرت نسخة الرجوع؛ توقف التحديث دون استبدالها.");}
/// <summary>
/// A missing parent process id counts as already exited. The start time is compared in UTC ticks so
/// a reused process id is detected, and the method throws rather than killing the parent if it is
/// still running after the wait. On Unix the start time need only agree to within a second, because
/// Mono reads it from clock ticks since boot and the reading differs by milliseconds between
/// processes, and the wait polls HasExited, because Mono's WaitForExit returns at once for a process
/// that it did not start.
/// </summary>
public void WaitForParent(int milliseconds){Load();int process=int.Parse((string)journal.Root.Attribute("parent"));long started=long.Parse((string)journal.Root.Attribute("started"));System.Diagnostics.Process parent;try{parent=System.Diagnostics.Process.GetProcessById(process);}catch(ArgumentException){return;}using(parent){var parentStarted=parent.StartTime;var unix=Environment.OSVersion.Platform==PlatformID.Unix;if(Math.Abs(parentStarted.ToUniversalTime().Ticks-started)>(unix?TimeSpan.TicksPerSecond:0))throw new IOException("تغيرت هوية عملية التطبيق السابقة.");if(!(unix?System.Threading.SpinWait.SpinUntil(()=>parent.HasExited,milliseconds):parent.WaitForExit(milliseconds)))throw new IOException("أغلق التطبيق السابق لإكمال التحديث. لم نفرض إغلاقه.");}}
public void Apply(Func<string,string,System.Diagnostics.Process> launch,int acknowledgementMilliseconds){
 // Complete and RolledBack make Apply a no-op. Only Prepared and Switching can proceed; other
 // phases need Reconcile or Acknowledge.
 Load();VerifyPrevious();if(Phase=="Complete"||Phase=="RolledBack")return;if(Phase!="Prepared"&&Phase!="Switching")throw new IOException("تحتاج عملية التحديث السابقة إلى مصالحة قبل المتابعة.");
 var update=Offer();var directory=Path.GetDirectoryName(Target);
 var oldCommand=journal.Root.Element("OldCommand").Value;var newCommand=AppRegistration.Command(Target);var changedAssociation=false;
 // Phase Switching is saved before any file move, so an interrupted run can resume. If the target
 // folder already exists from an earlier attempt, Staged is not moved and the existing folder is
 // verified instead.
 try{Save("Switching");Directory.CreateDirectory(AppRoot);Engine.NoLinks(directory);var staged=Engine.Safe(DirectoryPath,"Staged");if(Directory.Exists(staged))VerifyTarget(staged,update);
  if(!Directory.Exists(directory)){VerifyTarget(staged,update);Directory.Move(staged,directory);}
  VerifyTarget(directory,update);
  // Replace is expected to succeed only if the current command still equals oldCommand, or an
  // interrupted run already switched it to newCommand; anything else aborts into rollback.
  if(oldCommand.Length>0){changedAssociation=association.Replace(oldCommand,newCommand)||association.Read()==newCommand;if(!changedAssociation)throw new IOException("تغير ربط الموقع أثناء التحديث. احتفظنا به دون استبداله.");}
  // Polls every 50 ms, reloading the journal, until the new process sets Complete or exits. An
  // exit, or a timeout with no acknowledgement, throws. A timeout while the process is still
  // running first records NeedsReview, and a Complete that raced in wins.
  journal.Root.SetAttributeValue("associationChanged",changedAssociation?"true":"false");Save("Started");using(var started=launch(Target,"--application-update-result "+Id)){var wait=System.Diagnostics.Stopwatch.StartNew();while(wait.ElapsedMilliseconds<acknowledgementMilliseconds){System.Threading.Thread.Sleep(50);Load();if(Phase=="Complete")return;if(started.HasExited)break;}Load();if(Phase=="Complete")return;if(!started.HasExited){Save("NeedsReview");if(Phase=="Complete")return;throw new IOException("النسخة الجديدة لم تؤكد اكتمال الفتح بعد. لم نفرض إغلاقها، والنسخة السابقة محفوظة.");}}throw new IOException("لم تكتمل بداية النسخة الجديدة؛ سنرجع إلى النسخة السابقة.");
 }catch{bool rolledBack;using(JournalLease()){LoadUnlocked();if(Phase=="Complete")return;if(changedAssociation)association.Replace(newCommand,oldCommand);rolledBack=Phase!="NeedsReview";if(rolledBack)SaveUnlocked("RolledBack");}if(rolledBack)using(launch(Previous,"--application-update-result "+Id)){}throw;}
}
public string Acknowledge(string runningBinary,string runningVersion){
 string message;
 using(JournalLease()){
  LoadUnlocked();
  var runningHash=Engine.HashFile(runningBinary);var update=Offer(true);
  // A RolledBack journal acknowledged by the preserved previous binary only produces the rollback
  // message.
  if(Phase=="RolledBack"&&runningHash==(string)journal.Root.Attribute("previousSha256")){message="لم يكتمل تحديث التطبيق. رجعنا إلى نسختك السابقة، وملفات تعريبك كما هي.";}
  else{if((Phase!="Started"&&Phase!="Complete"&&Phase!="NeedsReview")||runningVersion!=update.Version||runningHash!=update.BinaryHash||!string.Equals(Path.GetFullPath(runningBinary),Target,StringComparison.OrdinalIgnoreCase))throw new IOException("إيصال تشغيل التحديث لا يطابق النسخة الحالية.");VerifyTarget(Path.GetDirectoryName(Target),update);var oldCommand=journal.Root.Element("OldCommand").Value;if(Phase=="NeedsReview"&&oldCommand.Length>0)association.Replace(oldCommand,AppRegistration.Command(Target));SaveUnlocked("Complete");message="تم تحديث تطبيق عرب باتش إلى "+update.Version+".\n\nما الجديد؟\n• "+string.Join("\n• ",update.Changes);}
 }
 return message;
}
}
public sealed class WebsiteAssociation:IWebsiteAssociation{
internal const string Root=@"Software\Classes\minelia";
/// <summary>
/// Returns the default value of the open command key, or null when the key does not exist.
/// </summary>
public string Read(){using(var key=Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Root+@"\shell\open\command"))return key==null?null:key.GetValue("") as string;}
/// <summary>
/// Writes only if the current command still equals the expected one. A null expected value matches
/// a missing key, so first registration succeeds.
/// </summary>
public void Register(string expected,string binary){if(!string.Equals(Read(),expected,StringComparison.Ordinal))throw new System.IO.IOException("تغير ربط التطبيق أثناء تجهيزه. أعد فتح التطبيق للمحاولة.");using(var key=Microsoft.Win32.Registry.CurrentUser.CreateSubKey(Root)){key.SetValue("","URL:MineLia Protocol");key.SetValue("URL Protocol","");}using(var icon=Microsoft.Win32.Registry.CurrentUser.CreateSubKey(Root+@"\DefaultIcon"))icon.SetValue("","\""+binary+"\",0");using(var command=Microsoft.Win32.Registry.CurrentUser.CreateSubKey(Root+@"\shell\open\command"))command.SetValue("",AppRegistration.Command(binary));}
}
}
