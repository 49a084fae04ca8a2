/*
 * Drives the update process around ApplicationUpdateTransaction. The running app calls Prepare to
 * download into a new transaction or reuse a matching prepared one. LaunchHelper then starts the
 * transaction's Previous executable with --apply-application-update and the id, and that helper,
 * recognised by IsApply, runs Apply: it waits for the parent, takes the lease and applies. On
 * startup, Reconcile scans pending transactions to acknowledge a finished switch or recover an
 * unfinished one.
 */
using System;using System.Collections.Generic;using System.Diagnostics;using System.IO;using System.Linq;using System.Reflection;using System.Threading;using System.Xml.Linq;

namespace SolteBex.Unified {
  /// <summary>
  /// Adapts AppRegistration's owned command to IUpdateAssociation; Transaction gives every
  /// transaction it builds its own new instance.
  /// </summary>
  public sealed class UpdateAssociation:IUpdateAssociation {
    public string Read(){return AppRegistration.ReadOwnedCommand();}
    public bool Replace(string expected,string replacement){return AppRegistration.ReplaceOwnedCommand(expected,replacement);}
  }
  public static class ApplicationUpdater{
    /// <summary>
    /// Returns null unless there are exactly two arguments and the first is the result flag. A
    /// malformed id throws instead of returning null, and a valid one is returned as given, as 32
    /// hex digits.
    /// </summary>
    public static string ResultId(string[] args){
     if(args.Length!=2||args[0]!="--application-update-result")return null;
     Guid id;if(!Guid.TryParseExact(args[1],"N",out id))throw new InvalidDataException("هوية نتيجة التحديث غير صالحة.");
     return args[1];
    }
    public static bool IsApply(string[] args){return args.Length==2&&args[0]=="--apply-application-update";}
    public static ApplicationUpdateTransaction Transaction(string id,string key){return new ApplicationUpdateTransaction(ApplicationUpdateTransaction.DefaultRoot,ApplicationUpdateTransaction.DefaultAppRoot,id,key,new UpdateAssociation());}
    public static void Apply(string id,string key){var transaction=Transaction(id,key);
     // Only the executable recorded as the transaction's Previous may apply it; the path
     // comparison ignores case.
     if(!string.Equals(Assembly.GetExecutingAssembly().Location,transaction.Previous,StringComparison.OrdinalIgnoreCase))throw new IOException("مساعد التحديث ليس نسخة الرجوع المعتمدة لهذه العملية.");
     // Order matters: wait for the parent, then hold the lease for the whole Apply, which receives
     // Launch to start processes.
     try{transaction.WaitForParent(30000);using(transaction.AcquireLease())transaction.Apply(Launch,20000);}catch{
      // If the phase cannot be reloaded, recover stays true. The previous version is relaunched
      // unless the phase is RolledBack, NeedsReview or Complete, and the original exception is
      // rethrown either way.
      bool recover=true;try{transaction.Load();recover=transaction.Phase!="RolledBack"&&transaction.Phase!="NeedsReview"&&transaction.Phase!="Complete";}catch{}
      // Disposing the Process only releases the handle; the relaunched app keeps running.
      if(recover)using(var previous=Launch(Assembly.GetExecutingAssembly().Location,"")){}
     throw;}
    }
    public static Process Launch(string path,string arguments){return Process.Start(new ProcessStartInfo(path,arguments){UseShellExecute=false,WorkingDirectory=Path.GetDirectoryName(path)});}
    public static Process LaunchHelper(ApplicationUpdateTransaction transaction){return Process.Start(new ProcessStartInfo(transaction.Previous,"--apply-application-update "+transaction.Id){UseShellExecute=false,WorkingDirectory=Path.GetDirectoryName(transaction.Previous),WindowStyle=ProcessWindowStyle.Hidden});}
    /// <summary>
    /// A missing root gives an empty array. At most 128 directories are inspected. A name that is
    /// not an "N" GUID, or a directory without transaction.xml, is skipped, but a failing Load
    /// propagates.
    /// </summary>
    static ApplicationUpdateTransaction[] Pending(string key){var root=ApplicationUpdateTransaction.DefaultRoot;if(!Directory.Exists(root))return new ApplicationUpdateTransaction[0];Engine.NoLinks(root);var result=new List<ApplicationUpdateTransaction>();
     foreach(var directory in Directory.EnumerateDirectories(root).Take(128)){Guid id;if(!Guid.TryParseExact(Path.GetFileName(directory),"N",out id)||!File.Exists(Engine.Safe(directory,"transaction.xml")))continue;var transaction=Transaction(id.ToString("N"),key);transaction.Load();
      if(new[]{"Prepared","Switching","Started","NeedsReview"}.Contains(transaction.Phase))result.Add(transaction);
     }return result.ToArray();
    }
    /// <summary>
    /// If this executable is the Target of a pending transaction, the switch is acknowledged and
    /// its message returned. Otherwise each transaction is reconciled under its lease, and the
    /// first one that recovers returns the notice. Null means nothing needed attention.
    /// </summary>
    public static string Reconcile(string key){var identity=Assembly.GetExecutingAssembly().Location;foreach(var transaction in Pending(key)){
      if(string.Equals(identity,transaction.Target,StringComparison.OrdinalIgnoreCase))return transaction.Acknowledge(identity,"0.5.0");
      using(transaction.AcquireLease())if(transaction.Reconcile(identity))return"استعدنا حالة تحديث لم يكتمل. نسختك السابقة وملفات تعريبك محفوظة؛ يمكنك إعادة المحاولة من الإعدادات.";
     }return null;
    }
    public static ApplicationUpdateTransaction Prepare(ApplicationUpdate update,string key,ApplicationUpdateTransport transport,CancellationToken cancellation,Action<long,long> progress){
     // The new transaction's lease is held for the whole method, including scanning and reusing
     // pending ones.
     var transaction=Transaction(Guid.NewGuid().ToString("N"),key);using(transaction.AcquireLease()){var process=Process.GetCurrentProcess();try{transport.EnsureAvailable();cancellation.ThrowIfCancellationRequested();
       // Any pending transaction beyond Prepared blocks a new download.
       foreach(var pending in Pending(key)){if(pending.Phase!="Prepared")throw new IOException("عملية تحديث سابقة تحتاج معالجة قبل تنزيل تحديث جديد. أعد فتح التطبيق لفحصها.");var offer=pending.PendingOffer(true);
        // A prepared transaction that has not expired and matches version, hash and signature
        // (compared as Base64) is rebased onto this process's path, id and start ticks and is
        // reused without downloading.
        if(offer.ExpiresUtc>DateTime.UtcNow&&offer.Version==update.Version&&offer.ArchiveHash==update.ArchiveHash&&Convert.ToBase64String(offer.Signature)==Convert.ToBase64String(update.Signature)){pending.RebaseParent(Assembly.GetExecutingAssembly().Location,process.Id,process.StartTime.ToUniversalTime().Ticks);transport.EnsureAvailable();cancellation.ThrowIfCancellationRequested();return pending;}
        pending.CancelPrepared();
       }
       // The download goes under Downloads in the default root. Prepare receives the archive, this
       // executable, the process identity and the current version "0.5.0".
       using(var download=transport.Download(update,Path.Combine(ApplicationUpdateTransaction.DefaultRoot,"Downloads"),cancellation,progress))using(var archive=download.Open())transaction.Prepare(update,archive,Assembly.GetExecutingAssembly().Location,process.Id,process.StartTime.ToUniversalTime().Ticks,"0.5.0",cancellation);
       // If the final availability or cancellation check fails, the new transaction is cancelled
       // so that it is not left in the Prepared phase.
       try{transport.EnsureAvailable();cancellation.ThrowIfCancellationRequested();return transaction;}catch{transaction.CancelPrepared();throw;}
      }finally{process.Dispose();}
     }
    }
  }
}
