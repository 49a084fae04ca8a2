/*
 * Loads and checks the list of translations, then each package's archive. Load verifies an RSA
 * signature over the raw catalog bytes before it parses any XML. It then builds one PreviewRelease
 * per entry, and each one re-checks its fields and that its embedded manifest names the same id.
 * Activation turns a launch link into a release id that Find resolves. Open hands a release from
 * this list to PreviewPayload, which keeps the archive open while it compares the archive's size
 * and hash with the catalog.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace SolteBex.Unified {
 public sealed class PreviewRelease {
  public readonly string Id,ArchiveHash,ManifestBase64,Notices;
  public readonly long ArchiveBytes;
  public readonly Package Metadata;
  public PreviewRelease(string id,string hash,long bytes,string manifest,string notices){
   // Ids are 1 to 120 characters of lowercase letters, digits, dots and hyphens, starting with a
   // letter or digit. Hashes are 64 lowercase hex digits, and sizes run from 1 to 16,000,000,000
   // bytes. The manifest may be up to 1,048,576 characters, and notices must hold non-blank text
   // of up to 524,288 characters.
   if(!Regex.IsMatch(id??"","^[a-z0-9][a-z0-9.-]{0,119}$")||!Regex.IsMatch(hash??"","^[a-f0-9]{64}$")||bytes<1||bytes>16000000000L||manifest==null||manifest.Length>1048576||string.IsNullOrWhiteSpace(notices)||notices.Length>512*1024)throw new InvalidDataException("بيانات إصدار التعريب غير صالحة.");
   // The stream factory given here throws, so Metadata can describe the package but cannot read
   // its files; reading needs a PreviewPayload.
   Id=id;ArchiveHash=hash;ArchiveBytes=bytes;ManifestBase64=manifest;Notices=notices;using(var s=new MemoryStream(Convert.FromBase64String(manifest)))Metadata=new Package(Package.ReadXml(s),()=>{throw new InvalidOperationException("حزمة التعريب لم تُفتح بعد.");});
   if(Id!=Metadata.Id)throw new InvalidDataException("الإصدار لا يطابق حزمة التعريب.");
  }
  public override string ToString(){return Metadata.GameName+"  —  "+Metadata.PatchVersion;}
 }
 public sealed class PreviewCatalog {
  public readonly PreviewRelease[]Releases;public readonly string Root;
  PreviewCatalog(string root,PreviewRelease[]releases){Root=root;Releases=releases;}
  public static PreviewCatalog Load(string root,string publicKey){
   root=Path.GetFullPath(root);Engine.NoLinks(root);byte[]data=ReadLimited(Engine.Safe(root,"Catalog.xml"),2097152),signature=ReadLimited(Engine.Safe(root,"Catalog.sig"),384);
   // The signature is checked over the exact bytes read, before any parsing. Only a 3072-bit key
   // is accepted, and its signatures are exactly 384 bytes, which matches the read limit above.
   // PersistKeyInCsp=false keeps the imported key out of the key store.
   using(var key=new RSACryptoServiceProvider()){key.PersistKeyInCsp=false;key.FromXmlString(publicKey);if(key.KeySize!=3072||signature.Length!=384||!key.VerifyData(data,CryptoConfig.MapNameToOID("SHA256"),signature))throw new InvalidDataException("تعذر التحقق من مصدر قائمة التعريبات. لم تتغير ملفات اللعبة.");}
   XDocument document;using(var s=new MemoryStream(data))document=Package.ReadXml(s);var top=document.Root;
   // The root must carry only the schema attribute and contain nothing but Release elements.
   if(top==null||top.Name!="MineLiaCatalog"||(string)top.Attribute("schema")!="minelia-unified-local-preview-v1"||top.Attributes().Count()!=1||top.Elements().Any(e=>e.Name!="Release"))throw new InvalidDataException("صيغة قائمة التجربة غير مدعومة.");
   var list=new List<PreviewRelease>();var ids=new HashSet<string>(StringComparer.Ordinal);long bytes;
   foreach(var e in top.Elements("Release")){
    // Each entry needs exactly three attributes and exactly two child elements, PackageXml and
    // Notices, both holding plain text. NumberStyles.None rejects signs, spaces and separators, so
    // "1,024" or "-5" fails here.
    if(e.Attributes().Count()!=3||e.Elements().Count()!=2||e.Element("PackageXml")==null||e.Element("PackageXml").HasElements||e.Element("Notices")==null||e.Element("Notices").HasElements||!long.TryParse((string)e.Attribute("bytes"),NumberStyles.None,CultureInfo.InvariantCulture,out bytes))throw new InvalidDataException("تعريف إصدار غير مكتمل.");
    var release=new PreviewRelease((string)e.Attribute("id"),(string)e.Attribute("sha256"),bytes,e.Element("PackageXml").Value,e.Element("Notices").Value);
    // The count is checked before Add, which allows at most 100 releases: the 101st entry throws.
    // A repeated id also throws.
    if(!ids.Add(release.Id)||list.Count==100)throw new InvalidDataException("قائمة التعريبات مكررة أو أكبر من المسموح.");list.Add(release);
   }
   if(list.Count==0)throw new InvalidDataException("لا توجد تعريبات في نسخة التجربة.");return new PreviewCatalog(root,list.ToArray());
  }
  /// <summary>
  /// Read may return fewer bytes than requested, so the loop continues until the buffer is full; a
  /// zero return before then throws. Empty files and files over the limit are rejected before the
  /// buffer is allocated.
  /// </summary>
  internal static byte[]ReadLimited(string path,int maximum){using(var f=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read)){if(f.Length<1||f.Length>maximum)throw new InvalidDataException("حجم بيانات التجربة غير صالح.");var buffer=new byte[(int)f.Length];int offset=0;while(offset<buffer.Length){int n=f.Read(buffer,offset,buffer.Length-offset);if(n==0)throw new EndOfStreamException();offset+=n;}return buffer;}}
  /// <summary>
  /// Load keeps ids unique, so SingleOrDefault finds at most one match.
  /// </summary>
  public PreviewRelease Find(string id){var r=Releases.SingleOrDefault(item=>item.Id==id);if(r==null)throw new InvalidDataException("هذا الإصدار غير موجود في نسخة التجربة.");return r;}
  public static string Activation(string[]args){if(args.Length==0)return null;Uri u;if(args.Length!=1||args[0]==null||args[0].Length>180||!Regex.IsMatch(args[0],"^minelia://install/[a-z0-9][a-z0-9.-]{0,119}$")||!Uri.TryCreate(args[0],UriKind.Absolute,out u)||u.Host!="install"||u.Scheme!="minelia"||!string.IsNullOrEmpty(u.UserInfo)||u.Port!=-1)throw new InvalidDataException("رابط عرب باتش غير صالح. لم تُعدّل أي ملفات.");return u.AbsolutePath.Substring(1);}
  /// <summary>
  /// PreviewRelease does not override Equals, so Contains compares references: only objects built
  /// by this catalog's Load pass. The archive is found by its expected hash under Content.
  /// </summary>
  public PreviewPayload Open(PreviewRelease release){if(!Releases.Contains(release))throw new InvalidDataException("التعريب لا ينتمي إلى القائمة الموثوقة.");return new PreviewPayload(Engine.Safe(Root,"Content/"+release.ArchiveHash+".zip"),release);}
 }
 public sealed class PreviewPayload:IDisposable {
  readonly FileStream lease;readonly string path;public readonly Package Package;
  /// <summary>
  /// The lease stays open with FileShare.Read for the payload's lifetime, so other handles cannot
  /// open the archive for writing after it has been hashed.
  /// </summary>
  public PreviewPayload(string path,PreviewRelease release){this.path=path;Engine.NoLinks(path);lease=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);
   // Size is compared first, so a wrong-sized file fails without being hashed. On any failure the
   // lease is closed before rethrowing, because the caller never receives an object to dispose.
   try{if(lease.Length!=release.ArchiveBytes||Engine.Hash(lease)!=release.ArchiveHash)throw new InvalidDataException("ملفات التعريب ناقصة أو تغيرت. لم تتغير ملفات اللعبة.");using(var s=new MemoryStream(Convert.FromBase64String(release.ManifestBase64)))Package=new Package(SolteBex.Package.ReadXml(s),OpenRead);Package.VerifyPayload(_=>{});}catch{lease.Dispose();throw;}
  }
  /// <summary>
  /// Each read gets its own stream, so readers do not share the lease's position. After Dispose,
  /// the closed lease reports CanRead false and reads are refused.
  /// </summary>
  Stream OpenRead(){if(!lease.CanRead)throw new ObjectDisposedException("PreviewPayload");return new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);}
  public void Dispose(){lease.Dispose();}
 }
}
