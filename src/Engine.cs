/*
 * Installs and removes a game patch inside a chosen game folder, with every relative path checked
 * by Safe and every file identified by its SHA-256 hex hash or the word "absent". VerifyGame,
 * Install and Restore each normalise the root with Root. Install and Restore then take a
 * per-folder mutex, check the game executable and identity files, and match the current files
 * against the manifest's sources. Install records a state.xml in the backup folder and moves its
 * phase from PREPARING through INSTALLING to COMPLETE. Restore moves it through RESTORING to
 * RESTORED, and a failed install calls RestoreCore to roll back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
namespace SolteBex { public sealed class Engine {
 readonly Package package; readonly Action<int> afterReplace; readonly Action requireClosed;
 public string BackupName { get { return package.BackupName; } }
 /// <summary>
 /// When no requireClosed callback is given, the engine falls back to Closed, which checks the
 /// package's process names.
 /// </summary>
 public Engine(Package package, Action<int> afterReplace = null, Action requireClosed = null) { this.package=package; this.afterReplace=afterReplace; this.requireClosed=requireClosed ?? new Action(Closed); }
 /// <summary>
 /// Returns the 64-character lowercase hex SHA-256 of whatever the stream holds from its current
 /// position onward.
 /// </summary>
 public static string Hash(Stream input) { using (SHA256 sha=SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(input)).Replace("-",""). ToLowerInvariant(); }
 public static string HashFile(string path) { using (FileStream stream=File.OpenRead(path)) return Hash(stream); }
 public static string HashText(string text) { using (MemoryStream stream=new MemoryStream(System.Text.Encoding.UTF8.GetBytes(text))) return Hash(stream); }
 /// <summary>
 /// Walks from the full path up to the drive root and rejects any existing component that is a
 /// reparse point, so a junction or symlink anywhere in the chain is refused. The loop stops when
 /// GetDirectoryName returns null at the root or stops changing.
 /// </summary>
 public static void NoLinks(string path) { string current=Path.GetFullPath(path); while(!string.IsNullOrEmpty(current)) { if(File.Exists(current)||Directory.Exists(current)) { if((File.GetAttributes(current)&FileAttributes.ReparsePoint)!=0) throw new IOException("اختر مجلد اللعبة الأصلي، وليس رابطًا إليه."); } string next=Path.GetDirectoryName(current); if(next==current) break; current=next; } }
 /// <summary>
 /// Accepts only '/'-separated relative paths with no empty, "." or ".." segment, no trailing space
 /// or dot, no invalid characters and no reserved device name before the first dot; for example
 /// "a//b" or "x/../y" is refused. The combined path must then fall strictly under root plus a
 /// separator and must contain no links.
 /// </summary>
 public static string Safe(string root, string relative) { if(string.IsNullOrWhiteSpace(relative)||relative.Contains("\\")||relative.Contains(":")||relative.Split('/').Any(x=>x.Length==0||x=="."||x==".."||x.IndexOfAny(Path.GetInvalidFileNameChars())>=0||x.EndsWith(" ")||x.EndsWith(".")||Regex.IsMatch(x.Split('.')[0],"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])$",RegexOptions.IgnoreCase))) throw new IOException("مسار ملف غير آمن."); string full=Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar))); string rootFull=Path.GetFullPath(root).TrimEnd('\\',Path.DirectorySeparatorChar); if(!full.StartsWith(rootFull+Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("مسار خارج مجلد اللعبة."); NoLinks(full); return full; }
 /// <summary>
 /// The drive that the free-space checks ask about for path: its root on Windows; where '/' is the
 /// separator, the mount point that holds it, the longest DriveInfo.GetDrives() name that the full
 /// path starts with, so that "/" does not stand for a game on a separate /home or second disk.
 /// </summary>
 public static string Drive(string path) { if(Path.DirectorySeparatorChar!='/') return Path.GetPathRoot(path); string full=Path.GetFullPath(path).TrimEnd('/')+"/"; return DriveInfo.GetDrives().Select(d=>d.Name).Where(name=>full.StartsWith(name.TrimEnd('/')+"/",StringComparison.Ordinal)).OrderBy(name=>name.Length).LastOrDefault() ?? Path.GetPathRoot(full); }
 /// <summary>
 /// Throws on the first running process that matches; the using disposes that Process object as the
 /// exception leaves.
 /// </summary>
 void Closed() { foreach(Process process in package.ProcessNames.SelectMany(Process.GetProcessesByName)) using(process) throw new IOException("أغلق اللعبة ثم أعد المحاولة."); }
 /// <summary>
 /// Requires a drive-letter path such as "C:\Games\X", or, where '/' is the separator, an absolute
 /// path such as "/home/x/Games/X". The longest paths the engine will create are
 /// built with 32 zeros in place of a "N"-format GUID and checked before anything is touched; with
 /// a 200-character root, a 47-character relative path gives 200+1+47=248 and is rejected.
 /// </summary>
 string Root(string root) { if(string.IsNullOrWhiteSpace(root)||root.Length<3||(!char.IsLetter(root[0])||root[1]!=':'||(root[2]!='\\'&&root[2]!='/'))&&(root[0]!='/'||Path.DirectorySeparatorChar!='/')) throw new IOException("اختر مسارًا محليًا كاملًا لمجلد اللعبة."); root=Path.GetFullPath(root).TrimEnd('\\',Path.DirectorySeparatorChar); string[] longPaths=new [] { BackupName+"-reserve-"+new string('0',32)+"/state.xml.new-"+new string('0',32), BackupName+"/state.xml.new-"+new string('0',32), BackupName+"/restore-"+new string('0',32) }.Concat(package.Files.Select(item => { string file=(string)item.Attribute("path"); return new [] { file, BackupName+"/original/"+file, BackupName+"/stage/"+file }; }).SelectMany(item => item)).Distinct().ToArray(); if(longPaths.Any(path => root.Length+1+path.Length>=248)) throw new IOException("مسار اللعبة طويل على هذا المثبّت. انقلها من ستيم إلى مكتبة بمسار أقصر، ثم أعد المحاولة. لم تتغير ملفات اللعبة."); if(!Directory.Exists(root)||!File.Exists(Safe(root,package.Executable))) throw new IOException("اختر مجلد اللعبة الذي يحتوي على ملف تشغيلها."); NoLinks(root); return root; }
 /// <summary>
 /// The executable only has to match one of the sources' Executable hashes, but every identity file
 /// must exist and match its single recorded hash.
 /// </summary>
 void Identity(string root, ProgressWork work=null) { if(work!=null) work.File(package.Executable); string executable=ReadHash(Safe(root,package.Executable),work); if(!package.Sources.Any(source => source.Elements("Executable").Any(entry => (string)entry.Attribute("sha")==executable))) throw new IOException("ملف تشغيل اللعبة لا يطابق الإصدارات المدعومة."); if(work!=null) work.Done(); foreach(XElement item in package.Identities) { string file=(string)item.Attribute("path"); string path=Safe(root,file); if(work!=null) work.File(file); if(!File.Exists(path)||ReadHash(path,work)!=(string)item.Attribute("sha")) throw new IOException("هذه النسخة لا تطابق إصدار اللعبة المدعوم: "+package.GameVersion); if(work!=null) work.Done(); } }
 /// <summary>
 /// Hashes every match item, recording "absent" for missing files, then returns the id of the first
 /// source whose File entries all equal those hashes and which lists the current executable hash.
 /// The executable must therefore be among the match items, and a duplicate match path makes Add
 /// throw.
 /// </summary>
 string Match(string root, ProgressWork work=null) { Dictionary<string,string> current=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase); foreach(XElement item in package.MatchItems) { string file=(string)item.Attribute("path"); string path=Safe(root,file); if(work!=null) work.File(file); current.Add(file, Current(path,work)); if(work!=null) work.Done(); } foreach(XElement source in package.Manifest.Root.Element("Sources").Elements("Source")) { if(source.Elements("File").All(x => current[(string)x.Attribute("path")]==Package.Expected(x)) && source.Elements("Executable").Any(exe => (string)exe.Attribute("sha")==current[package.Executable])) return (string)source.Attribute("id"); } throw new IOException("ملفات اللعبة مختلفة أو معدلة. لم يُغيّر المثبّت أي ملف من ملفات اللعبة."); }
 /// <summary>
 /// The mutex name joins the game id and a hash of the upper-cased root, so two installers aimed at
 /// the same folder exclude each other in the same session. WaitOne(0) does not wait, and an
 /// abandoned mutex is treated as acquired.
 /// </summary>
 IDisposable Lock(string root) { Mutex mutex=new Mutex(false, "Local\\MineLia-"+package.GameId+"-"+HashText(root.ToUpperInvariant())); bool owned; try { owned=mutex.WaitOne(0); } catch(AbandonedMutexException) { owned=true; } if(!owned) { mutex.Dispose(); throw new IOException("توجد عملية تثبيت أخرى. انتظر اكتمالها."); } return new ReleaseMutex(mutex); }
 /// <summary>
 /// Release must happen on the thread that called WaitOne, because a Mutex has thread affinity.
 /// </summary>
 sealed class ReleaseMutex : IDisposable { readonly Mutex mutex; public ReleaseMutex(Mutex value) { mutex=value; } public void Dispose() { mutex.ReleaseMutex(); mutex.Dispose(); } }
 static string ReadHash(string path, ProgressWork work) { return work==null ? HashFile(path) : work.HashFile(path, "فحص الملف"); }
 /// <summary>
 /// A directory standing where a file is expected is an error rather than being reported as
 /// "absent".
 /// </summary>
 static string Current(string path, ProgressWork work=null) { NoLinks(path); if(Directory.Exists(path)) throw new IOException("يوجد مجلد مكان ملف مطلوب."); return File.Exists(path) ? ReadHash(path,work) : "absent"; }
 /// <summary>
 /// Sums the lengths of the files that exist and counts missing files as 0; the prefix lets the
 /// same list be measured under the backup's "original/" folder.
 /// </summary>
 long Size(string root, IEnumerable<XElement> files, string prefix="") { return files.Sum(item => { string path=Safe(root,prefix+(string)item.Attribute("path")); return File.Exists(path) ? new FileInfo(path).Length : 0L; }); }
 static long PayloadSize(Package value) { return value.Files.Sum(item => (long)item.Attribute("bytes")); }
 /// <summary>
 /// CreateNew makes the copy fail rather than overwrite an existing target, and Flush(true) pushes
 /// the data to disk before the handle closes.
 /// </summary>
 static void Copy(string source, string target, ProgressWork work = null) { Directory.CreateDirectory(Path.GetDirectoryName(target)); using (FileStream input=File.OpenRead(source)) using (FileStream output=new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { if(work == null) input.CopyTo(output); else work.Copy(input, output, input.Length, "نسخ الملف"); output.Flush(true); } }
 /// <summary>
 /// Writes to a uniquely named sibling and flushes it, then swaps it in with Replace or Move, so
 /// state.xml is never left half-written.
 /// </summary>
 static void Save(string file, XDocument state) { string next=file+".new-"+Guid.NewGuid().ToString("N"); using(FileStream stream=new FileStream(next,FileMode.CreateNew,FileAccess.Write,FileShare.None)) { state.Save(stream); stream.Flush(true); } if(File.Exists(file)) File.Replace(next,file,null); else File.Move(next,file); }
 /// <summary>
 /// Rejects a record made for another package or root, an unknown phase, a file set that differs
 /// from the package's in count or in case-insensitive paths, an unknown source, or the "installed"
 /// source. Each recorded hash must equal the source's. Backup copies are rehashed unless
 /// allowPreparing is set and the phase is PREPARING, because backups may still be incomplete in
 /// that phase.
 /// </summary>
 XDocument State(string root, ProgressWork work=null, bool allowPreparing=false) { XDocument state; string statePath=Safe(root,BackupName+"/state.xml"); using(FileStream stream=File.OpenRead(statePath)) state=Package.ReadXml(stream); if((string)state.Root.Attribute("package")!=package.Id||(string)state.Root.Attribute("root")!=root) throw new IOException("سجل الاستعادة لا يطابق هذا المجلد."); string phase=(string)state.Root.Attribute("phase"); if(!new [] { "PREPARING","INSTALLING","COMPLETE","RESTORING","RESTORED" }.Contains(phase)) throw new IOException("حالة سجل الاستعادة غير معروفة."); XElement[] entries=state.Root.Elements("File").ToArray(); if(entries.Length!=package.Files.Length||!new HashSet<string>(entries.Select(x=>(string)x.Attribute("path")),StringComparer.OrdinalIgnoreCase).SetEquals(package.Files.Select(x=>(string)x.Attribute("path")))) throw new IOException("سجل الاستعادة غير مكتمل."); XElement source=package.Manifest.Root.Element("Sources").Elements("Source").SingleOrDefault(x=>(string)x.Attribute("id")==(string)state.Root.Attribute("source")); if(source==null||(string)source.Attribute("id")=="installed") throw new IOException("مصدر الاستعادة غير معروف."); foreach(XElement entry in entries) { string file=(string)entry.Attribute("path"); XElement known=source.Elements("File").Single(x=>(string)x.Attribute("path")==file); if(Package.Expected(entry)!=Package.Expected(known)) throw new IOException("بصمة الاستعادة لا تطابق المصدر."); string backup=Safe(root,BackupName+"/original/"+file); if(work!=null) work.File(file); if(!allowPreparing || phase!="PREPARING") { if(Current(backup,work)!=Package.Expected(entry)) throw new IOException("نسخة الرجوع غير مطابقة: "+file); } if(work!=null) work.Done(); } return state; }
 /// <summary>
 /// Any failure, including a missing or invalid record, yields false; a valid record counts as
 /// restorable in every phase except RESTORED.
 /// </summary>
 public bool CanRestore(string root) { try { root=Root(root); string statePath=Safe(root,BackupName+"/state.xml"); if(!File.Exists(statePath)) return false; string phase=(string)State(root,null).Root.Attribute("phase"); return phase!="RESTORED"; } catch { return false; } }
 public string VerifyGame(string root) { root=Root(root); requireClosed(); Identity(root); return Match(root); }
 public string Install(string root, Action<string> progress) { return InstallCore(root, progress, null); }
 /// <summary>
 /// The plain-text progress callback is replaced with a no-op, so all reporting goes through
 /// ProgressWork, which is marked complete or failed before the result or exception leaves.
 /// </summary>
 public string InstallDetailed(string root, Action<InstallationProgress> observer) { ProgressWork work=new ProgressWork(observer, "INSTALL"); try { string message=InstallCore(root, _ => { }, work); work.Complete(); return message; } catch { work.Fail(); throw; } }
 /// <summary>
 /// Runs the install in a fixed order: verify the game, check any previous backup, verify the
 /// payload, check disk space, write the PREPARING record, back up the originals, stage the patched
 /// files, recheck the game, replace files under the INSTALLING phase, verify, then mark COMPLETE.
 /// </summary>
 string InstallCore(string root, Action<string> progress, ProgressWork work) {
  root=Root(root);
  using(Lock(root)) {
  requireClosed();
  // The fourth and fifth Stage arguments chain from one stage to the next (0–12, 12–16, 16–28 and
  // so on up to 99).
  if(work!=null) work.Stage(InstallStage.CheckingGame,1,9,0,12,package.IdentityItems.Length+package.MatchItems.Length,Size(root,package.IdentityItems)+Size(root,package.MatchItems));
  // When the game already matches "installed", a record left in INSTALLING or RESTORING is moved
  // to COMPLETE, because the files on disk are the patched set; State without allowPreparing first
  // confirms the backups.
  Identity(root,work); progress("جارٍ التحقق من نسخة اللعبة…"); string source=Match(root,work); if(source=="installed") { string statePath=Safe(root,BackupName+"/state.xml"); if(File.Exists(statePath)) { if(work!=null) work.Stage(InstallStage.CheckingPrevious,2,9,12,99,package.Files.Length,Size(root,package.Files,BackupName+"/original/")); XDocument previous=State(root,work); string phase=(string)previous.Root.Attribute("phase"); if(phase=="INSTALLING"||phase=="RESTORING") { previous.Root.SetAttributeValue("phase","COMPLETE"); Save(statePath,previous); } } return "التعريب مثبت بالفعل. "+package.CompletionHint; }
  // An existing backup folder blocks the install unless its phase is RESTORED or it is a PREPARING
  // record for the same source. allowPreparing lets a half-built backup pass validation so it can
  // be set aside.
  string backupDirectory=Safe(root,BackupName); bool resumePrepared=false; if(work!=null) work.Stage(InstallStage.CheckingPrevious,2,9,12,16,Directory.Exists(backupDirectory)?package.Files.Length:0,Size(root,package.Files,BackupName+"/original/")); if(Directory.Exists(backupDirectory)) { XDocument previous=State(root,work,true); string phase=(string)previous.Root.Attribute("phase"); resumePrepared=phase=="RESTORED"||(phase=="PREPARING"&&(string)previous.Root.Attribute("source")==source); } if(File.Exists(backupDirectory)||(Directory.Exists(backupDirectory)&&!resumePrepared)) throw new IOException("توجد نسخة رجوع سابقة. استخدم «استعادة النسخة السابقة» أولًا.");
  if(work!=null) work.Stage(InstallStage.CheckingPackage,3,9,16,28,package.StoredInventory.Length,package.StoredBytes);
  package.VerifyPayload(progress,work);
  // Needs the current size of every file to be replaced, plus the payload size, plus 128 MiB; 2
  // GiB plus 1 GiB gives about 3.125 GiB, which the message rounds up to 4. The checked sum throws
  // on overflow.
  long required=checked(Size(root,package.Files)+PayloadSize(package)+128L*1024*1024);
  if(new DriveInfo(Drive(root)).AvailableFreeSpace<required) throw new IOException("المساحة غير كافية للتثبيت وحفظ الملفات الأصلية. تحتاج نحو "+Math.Ceiling(required/1024d/1024/1024).ToString("0",CultureInfo.InvariantCulture)+" جيجا فارغة على قرص اللعبة.");
  // A reusable old backup is renamed to a unique "-previous-" folder instead of being deleted.
  if(resumePrepared) Directory.Move(backupDirectory,Safe(root,BackupName+"-previous-"+Guid.NewGuid().ToString("N")));
  XElement selected=package.Manifest.Root.Element("Sources").Elements("Source").Single(x=>(string)x.Attribute("id")==source);
  XDocument started=new XDocument(new XElement("Installation", new XAttribute("package",package.Id), new XAttribute("root",root), new XAttribute("source",source), new XAttribute("phase","PREPARING")));
  foreach(XElement file in selected.Elements("File")) started.Root.Add(new XElement("File",file.Attributes()));
  // The record is written inside a hidden reserve folder that is then moved to the backup name, so
  // the backup folder never exists without its state.xml.
  string prepared=Safe(root,BackupName+"-reserve-"+Guid.NewGuid().ToString("N")); Directory.CreateDirectory(prepared); File.SetAttributes(prepared,File.GetAttributes(prepared)|FileAttributes.Hidden); Save(Path.Combine(prepared,"state.xml"),started); Directory.Move(prepared,backupDirectory);
  // changed becomes true only once game files may be touched; the catch uses it to choose between
  // a rollback and a plain report.
  string saved=Safe(root,BackupName+"/state.xml"); bool changed=false;
  try {
    progress("جارٍ حفظ نسخة الرجوع…"); if(work!=null) work.Stage(InstallStage.BackingUp,4,9,28,46,package.Files.Length,Size(root,package.Files)*2);
    // Present originals are copied and rehashed against the source's expected hash; for files the
    // source lists as absent, the code only confirms they are still missing.
    foreach(XElement file in selected.Elements("File")) { string relative=(string)file.Attribute("path"); string backupFile=Safe(root,BackupName+"/original/"+relative); if(work!=null) work.File(relative); if(!Package.IsAbsent(file)) { Copy(Safe(root,relative),backupFile,work); if(ReadHash(backupFile,work)!=Package.Expected(file)) throw new IOException("تغيرت ملفات اللعبة أثناء التحضير."); } else if(Current(Safe(root,relative),work)!="absent") throw new IOException("ظهر ملف غير متوقع أثناء التحضير."); if(work!=null) work.Done(); }
    if(work!=null) work.Stage(InstallStage.PreparingFiles,5,9,46,72,package.Files.Length,PayloadSize(package)*2);
    using(Stream payload=package.OpenPayload()) using(ZipArchive archive=new ZipArchive(payload,ZipArchiveMode.Read)) {
      foreach(XElement item in package.Files) {
        string relative=(string)item.Attribute("path"); string stage=Safe(root,BackupName+"/stage/"+relative); if(work!=null) work.File(relative); Directory.CreateDirectory(Path.GetDirectoryName(stage));
        // CreateNew fails if a stage file already exists, for example when two package entries
        // share a path.
        using(Stream input=archive.GetEntry(package.ArchivePath(item)).Open()) using(FileStream output=new FileStream(stage,FileMode.CreateNew,FileAccess.Write,FileShare.None)) {
          // A Delta entry is rebuilt from the backed-up original, not the live file, and its
          // output length comes from the item's "bytes" attribute.
          XElement delta=item.Element("Delta");
          if(delta==null) { if(work==null) input.CopyTo(output); else work.Copy(input,output,(long)item.Attribute("bytes"),"فك ملف التعريب"); }
          else using(FileStream original=File.OpenRead(Safe(root,BackupName+"/original/"+relative))) using(DeltaReadStream stream=new DeltaReadStream(input,original,(long)delta.Attribute("sourceBytes"),(long)item.Attribute("bytes")))
            { if(work==null) stream.CopyTo(output); else work.Copy(stream,output,stream.Length,"تجهيز ملف التعريب"); }
          output.Flush(true);
        }
        // Every staged file, whether copied directly or rebuilt from a delta, must hash to the
        // item's target sha before anything is replaced.
        if(ReadHash(stage,work)!=(string)item.Attribute("sha")) throw new IOException("فشل التحقق من الملف المجهز: "+relative);
        if(work!=null) work.Done();
      }
    }
    // The game is rechecked after the slow staging step, and INSTALLING is saved before the first
    // replacement, so a crash mid-swap leaves a record that Restore accepts. If Save throws,
    // changed stays false and the error reports that nothing changed.
    requireClosed(); if(work!=null) work.Stage(InstallStage.RecheckingGame,6,9,72,80,package.MatchItems.Length,Size(root,package.MatchItems)); if(Match(root,work)!=source) throw new IOException("تغيرت ملفات اللعبة أثناء التحضير."); started.Root.SetAttributeValue("phase","INSTALLING"); Save(saved,started); changed=true;
    int done=0; if(work!=null) work.Stage(InstallStage.Installing,7,9,80,94,package.Files.Length,Size(root,package.Files)+PayloadSize(package));
    // Each file is rechecked against its original hash just before the swap. A file that was
    // absent is moved in, and an existing one is swapped with File.Replace. The result is then
    // rehashed, and afterReplace receives the running count, from 1 to the number of files.
    foreach(XElement item in package.Files) { string relative=(string)item.Attribute("path"); if(work!=null) work.File(relative); requireClosed(); string expected=Package.Expected(selected.Elements("File").Single(x=>(string)x.Attribute("path")==relative)); string path=Safe(root,relative); if(Current(path,work)!=expected) throw new IOException("تغير ملف قبل الاستبدال: "+relative); Directory.CreateDirectory(Path.GetDirectoryName(path)); if(expected=="absent") File.Move(Safe(root,BackupName+"/stage/"+relative),path); else File.Replace(Safe(root,BackupName+"/stage/"+relative),path,null); if(ReadHash(Safe(root,relative),work)!=(string)item.Attribute("sha")) throw new IOException("فشل التحقق بعد التثبيت: "+relative); if(work!=null) work.Done(); progress("جارٍ تثبيت التعريب… "+(++done)+"/"+package.Files.Length); if(afterReplace!=null) afterReplace(done); }
    // COMPLETE is written only after the whole game matches the "installed" source.
    if(work!=null) work.Stage(InstallStage.Verifying,8,9,94,99,package.MatchItems.Length,Size(root,package.MatchItems)); if(Match(root,work)!="installed") throw new IOException("فشل التحقق النهائي."); if(work!=null) work.Stage(InstallStage.Finalizing,9,9,99,99,0,0); started.Root.SetAttributeValue("phase","COMPLETE"); Save(saved,started); return "تم تثبيت التعريب.\n"+package.CompletionHint;
  } catch(Exception failure) { if(changed) { try { if(work!=null) work.Recovery(); RestoreCore(root,progress,work); } catch(Exception restoreFailure) { throw new IOException("لم تكتمل العملية. نسخة الرجوع محفوظة؛ استخدم الاستعادة.\n"+failure.Message+"\n"+restoreFailure.Message); } throw new IOException("لم يكتمل التثبيت، وأُعيدت الملفات السابقة بالكامل.\n"+failure.Message); } throw new IOException("لم يكتمل التحضير. لم تتغير ملفات اللعبة.\n"+failure.Message); }
  }
 }
 public string Restore(string root, Action<string> progress) { return RestoreCoreEntry(root, progress, null); }
 public string RestoreDetailed(string root, Action<InstallationProgress> observer) { ProgressWork work=new ProgressWork(observer, "RESTORE"); try { string message=RestoreCoreEntry(root, _ => { }, work); work.Complete(); return message; } catch { work.Fail(); throw; } }
 /// <summary>
 /// Unlike install, only the identity check runs here; the source match happens in RestoreCore
 /// after the swaps.
 /// </summary>
 string RestoreCoreEntry(string root, Action<string> progress, ProgressWork work) { root=Root(root); using(Lock(root)) { requireClosed(); if(work!=null) work.Stage(InstallStage.CheckingGame,1,6,0,10,package.IdentityItems.Length,Size(root,package.IdentityItems)); Identity(root,work); return RestoreCore(root,progress,work); } }
 /// <summary>
 /// Shared by Restore and by install rollback; on the rollback path it runs inside the install's
 /// lock.
 /// </summary>
 string RestoreCore(string root, Action<string> progress, ProgressWork work) {
  if(work!=null) work.Stage(InstallStage.CheckingBackup,2,6,10,25,package.Files.Length,Size(root,package.Files,BackupName+"/original/"));
  // Backups are fully rehashed here, since allowPreparing is not passed.
  XDocument state=State(root,work); if((string)state.Root.Attribute("phase")=="RESTORED") return "النسخة السابقة مستعادة بالفعل.";
  if(work!=null) work.Stage(InstallStage.CheckingRestore,3,6,25,40,package.Files.Length,Size(root,package.Files));
  // Before anything changes, each file must be either the patched version or the recorded
  // original; anything else stops the restore so user edits are not overwritten.
  foreach(XElement entry in state.Root.Elements("File")) { string relative=(string)entry.Attribute("path"); if(work!=null) work.File(relative); string current=Current(Safe(root,relative),work); string targetHash=(string)package.Files.Single(x=>(string)x.Attribute("path")==relative).Attribute("sha"); if(current!=targetHash && current!=Package.Expected(entry)) throw new IOException("تغير ملف بعد التثبيت؛ لن تُستبدل تعديلاتك: "+relative); if(work!=null) work.Done(); }
  // RESTORING is saved before any file changes, so an interrupted restore can be recognised later.
  string saved=Safe(root,BackupName+"/state.xml"); state.Root.SetAttributeValue("phase","RESTORING"); Save(saved,state);
  if(work!=null) work.Stage(InstallStage.Restoring,4,6,40,90,package.Files.Length,Size(root,package.Files)*2+Size(root,package.Files,BackupName+"/original/")*3);
  foreach(XElement entry in state.Root.Elements("File")) {
   // Files already back to their original hash are skipped, which lets a restore finish after
   // partial progress or a partial install.
   requireClosed(); string relative=(string)entry.Attribute("path"); if(work!=null) work.File(relative); string path=Safe(root,relative); string current=Current(path,work); if(current==Package.Expected(entry)) { if(work!=null) work.Done(); continue; }
   // A file the patch added is deleted only after its hash is confirmed to be the patch's version,
   // and its absence is then confirmed.
   if(Package.IsAbsent(entry)) { string added=(string)package.Files.Single(x=>(string)x.Attribute("path")==relative).Attribute("sha"); if(Current(path,work)!=added) throw new IOException("تغير الملف المضاف أثناء الاستعادة: "+relative); File.Delete(path); if(Current(path,work)!="absent") throw new IOException("تعذر استرجاع حالة غياب الملف: "+relative); if(work!=null) work.Done(); progress("جارٍ استعادة النسخة السابقة…"); continue; }
   // The backup is copied rather than moved, so the original stays in "original/" if the swap
   // fails. The copy is verified, the live file is confirmed to be the patched version, and after
   // the swap the result is rehashed.
   string temporary=Safe(root,BackupName+"/restore-"+Guid.NewGuid().ToString("N")); Copy(Safe(root,BackupName+"/original/"+relative),temporary,work); if(ReadHash(temporary,work)!=(string)entry.Attribute("sha")) throw new IOException("فشل التحقق من الاستعادة."); string changedVersion=(string)package.Files.Single(x=>(string)x.Attribute("path")==relative).Attribute("sha"); if(ReadHash(path,work)!=changedVersion) throw new IOException("تغير ملف أثناء الاستعادة: "+relative); File.Replace(temporary,path,null); if(ReadHash(path,work)!=(string)entry.Attribute("sha")) throw new IOException("فشل التحقق بعد الاستعادة."); if(work!=null) work.Done(); progress("جارٍ استعادة النسخة السابقة…");
  }
  // RESTORED is written only after the game matches the source recorded at install time.
  if(work!=null) work.Stage(InstallStage.VerifyingRestore,5,6,90,99,package.MatchItems.Length,Size(root,package.MatchItems)); if(Match(root,work)!=(string)state.Root.Attribute("source")) throw new IOException("لم يكتمل فحص الاستعادة."); if(work!=null) work.Stage(InstallStage.Finalizing,6,6,99,99,0,0); state.Root.SetAttributeValue("phase","RESTORED"); Save(saved,state); return "تمت استعادة النسخة السابقة.";
 }
}}
