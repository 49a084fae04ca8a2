using System;using System.IO;using System.Threading;using System.Xml.Linq;
namespace SolteBex.Unified {
// pending issue 7
public sealed class LibraryRelease{public string Id;public XDocument Template;public long Bytes;}
// pending issue 7
public sealed class LibraryCatalog{public LibraryRelease[] Releases=new LibraryRelease[0];public long Sequence;}
// pending issue 7
public sealed class LibraryProgress{public string Title,Detail;public int Percent;public bool CanCancel;}
// pending issue 7
public sealed class LibraryResult{public bool Success,AlreadyInstalled,Cancelled,CanRestore;public string Hint;public Exception Error;}
// pending issue 7
public class LibraryEnvironment{public virtual LibraryServiceState ReadState(){return LibraryService.Read();}public virtual LibraryCatalog Update(string key,LibraryCatalog catalog,CancellationToken token){return catalog;}public virtual string[] Discover(LibraryRelease release,string[] candidates,CancellationToken token){return InstallerForm.Discover(release.Template,candidates,token);}public virtual bool HasRestoreRecord(LibraryRelease release,string root){return false;}public virtual LibraryResult Run(LibraryRelease release,string root,string cache,bool restoring,CancellationToken token,Action<LibraryProgress> progress){return new LibraryResult{Error=new NotImplementedException()};}}
/// <summary>
/// A size in Arabic units, with one decimal from the kilobyte up: 1536 gives "1.5 كيلوبايت".
/// </summary>
public static class LibraryOperation{static readonly string[] Units={"بايت","كيلوبايت","ميجابايت","جيجابايت","تيرابايت"};public static string Bytes(long bytes){double value=Math.Max(0,bytes);int unit=0;while(value>=1024&&unit<Units.Length-1){value/=1024;unit++;}return value.ToString(unit==0?"0":"0.#",System.Globalization.CultureInfo.InvariantCulture)+" "+Units[unit];}}
// pending issue 7
public sealed class CachedContent:IDisposable{public Stream Open(){throw new NotImplementedException();}public void Dispose(){}}
// pending issue 7
public static class ContentCache{public static CachedContent Acquire(string cache,string url,long bytes,string sha256,CancellationToken token,Action<long,long> progress){throw new NotImplementedException();}}
// pending issue 8
public static class AppRegistration{public static string Command(string binary){return null;}public static string OwnedBinary(string command){return null;}public static string ReadOwnedCommand(){return null;}public static bool ReplaceOwnedCommand(string expected,string replacement){return false;}public static string InstallCurrent(){throw new NotImplementedException();}}
}
