/*
 * Checks the preview's catalogue as loaded from beside the test assembly: its signature, the
 * activation links that pick a release, and the verification of each release's archive when
 * opened. Tests that change bytes work on a copy made by Copy, so the shared files stay intact for
 * the other tests.
 */
using System;
using System.IO;
using System.Linq;
using SolteBex.Unified;
using Xunit;

namespace MineLia.Tests {
/// <summary>The preview's signed catalogue, written beside the test assembly as beside Preview.exe.</summary>
public class PreviewTests {
 /// <summary>
 /// The public key is an embedded resource, read as text and passed unchanged to every load.
 /// </summary>
 public static string Key() { using (var s = typeof(PreviewTests).Assembly.GetManifestResourceStream("Library.PublicKey.xml")) using (var r = new StreamReader(s)) return r.ReadToEnd(); }
 /// <summary>A copy of the catalogue folder that a test may change.</summary>
 static string Copy() { var target = Path.Combine(Path.GetTempPath(), "minelia-catalogue-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(Path.Combine(target, "Content")); foreach (var file in new[] { "Catalog.xml", "Catalog.sig" }.Concat(Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Content")).Select(f => "Content/" + Path.GetFileName(f)))) File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(target, file)); return target; }

 [Fact] public void TheSignedCatalogueListsBothReleasesAndRefusesChangedBytes() {
  var catalog = PreviewCatalog.Load(AppDomain.CurrentDomain.BaseDirectory, Key());
  Assert.Equal(new[] { "lantern-road-1.0", "lantern-road-1.1" }, catalog.Releases.Select(r => r.Id));
  // Replacing one space with an underscore in the XML, with no new signature, must fail the check.
  var changed = Copy(); var xml = File.ReadAllText(Path.Combine(changed, "Catalog.xml")); File.WriteAllText(Path.Combine(changed, "Catalog.xml"), xml.Replace("sample data", "sample_data"));
  Assert.Contains("تعذر التحقق", Assert.Throws<InvalidDataException>(() => PreviewCatalog.Load(changed, Key())).Message);
 }
 [Fact] public void AnActivationLinkNamesAReleaseAndAnythingElseIsRefused() {
  var catalog = PreviewCatalog.Load(AppDomain.CurrentDomain.BaseDirectory, Key());
  Assert.Equal("lantern-road-1.1", catalog.Find(PreviewCatalog.Activation(new[] { "minelia://install/lantern-road-1.1" })).Id);
  Assert.Null(PreviewCatalog.Activation(new string[0]));
  // An id of the wrong form, another verb, an extra path segment and another scheme are each
  // refused with an exception rather than ignored.
  foreach (var link in new[] { "minelia://install/Lantern", "minelia://remove/lantern-road-1.1", "minelia://install/a/b", "https://install/lantern-road-1.1" }) Assert.Throws<InvalidDataException>(() => PreviewCatalog.Activation(new[] { link }));
  Assert.Throws<InvalidDataException>(() => catalog.Find("lantern-road-9.9"));
 }
 [Fact] public void OpeningAReleaseVerifiesItsArchiveAndRefusesChangedContent() {
  var catalog = PreviewCatalog.Load(AppDomain.CurrentDomain.BaseDirectory, Key());
  // The first release's payload must install into a fresh game, and the first line of the result
  // must be the success message.
  using (var payload = catalog.Open(catalog.Releases[0])) { Assert.Equal("lantern-road-1.0", payload.Package.Id); var game = Sample.Game(); Assert.Equal("تم تثبيت التعريب.", new SolteBex.Engine(payload.Package).Install(game, _ => { }).Split('\n')[0]); }
  // Archives are stored under Content by hash. One bit flipped in the middle of the second
  // release's archive makes Open throw.
  var changed = Copy(); var copy = PreviewCatalog.Load(changed, Key()); var archive = Path.Combine(changed, "Content", copy.Releases[1].ArchiveHash + ".zip"); var bytes = File.ReadAllBytes(archive); bytes[bytes.Length / 2] ^= 1; File.WriteAllBytes(archive, bytes);
  Assert.Throws<InvalidDataException>(() => copy.Open(copy.Releases[1]));
 }
}
}
