/*
 * Supplies the sample package and game that the other test classes build on. It also checks the
 * shared package and path rules: payload verification, the game check, refusal of relative names
 * that could leave a folder, and normalising Arabic presentation forms.
 */
using System;
using System.IO;
using System.Linq;
using SolteBex;
using Xunit;

namespace MineLia.Tests {
public static class Sample {
 /// <summary>
 /// Three levels up from the test output, inside obj/sample.
 /// </summary>
 public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../obj/sample"));
 /// <summary>
 /// The manifest is read once; the payload is given as a function that opens Payload.zip anew on
 /// each call.
 /// </summary>
 public static Package Load(string version = "1.0") { var folder = Path.Combine(Root, "package-" + version); using (var s = File.OpenRead(Path.Combine(folder, "Package.xml"))) return new Package(Package.ReadXml(s), () => File.OpenRead(Path.Combine(folder, "Payload.zip"))); }
 /// <summary>A fresh copy of the sample game in a temporary folder.</summary>
 public static string Game() { var target = Path.Combine(Path.GetTempPath(), "minelia-game-" + Guid.NewGuid().ToString("N")); foreach (var file in Directory.GetFiles(Path.Combine(Root, "game"), "*", SearchOption.AllDirectories)) { var copy = Path.Combine(target, file.Substring(Path.Combine(Root, "game").Length + 1)); Directory.CreateDirectory(Path.GetDirectoryName(copy)); File.Copy(file, copy); } return target; }
}
public class SharedTests {
 [Fact] public void PackageFromManifestChecksItsPayloadUnderThisSystemsPaths() {
  var package = Sample.Load(); package.VerifyPayload(_ => { });
  Assert.Equal("lantern-road-1.0", package.Id); Assert.Equal("طريق الفوانيس", package.GameName);
  // An untouched sample game is reported as "steam-1.2".
  var game = Sample.Game(); Assert.Equal("steam-1.2", new Engine(package).VerifyGame(game));
 }
 /// <summary>
 /// Parent steps, backslashes, a drive prefix, an empty segment and a reserved device name are each
 /// refused with IOException.
 /// </summary>
 [Theory] [InlineData("../x")] [InlineData("a/../b")] [InlineData("a\\b")] [InlineData("c:x")] [InlineData("a//b")] [InlineData("CON.txt")]
 public void SafeRefusesNamesThatLeaveTheFolder(string relative) { Assert.Throws<IOException>(() => Engine.Safe(Path.GetTempPath(), relative)); }
 /// <summary>
 /// Forward slashes in the relative name become the system's separators under the root.
 /// </summary>
 [Fact] public void SafeKeepsAPlainNameUnderTheRoot() { Assert.Equal(Path.Combine(Path.GetTempPath(), "a", "b.txt"), Engine.Safe(Path.GetTempPath(), "a/b.txt")); }
 [Fact] public void ReadableTurnsPresentationFormsIntoLetters() {
  // Applying Readable twice changes nothing, mixed Latin and Arabic text passes through, and null
  // stays null.
  Assert.Equal("طريق الفوانيس", PresentationText.Readable("ﻃﺮﻳﻖ ﺍﻟﻔﻮﺍﻧﻴﺲ")); Assert.Equal("Lantern طريق", PresentationText.Readable(PresentationText.Readable("Lantern طريق"))); Assert.Null(PresentationText.Readable(null));
 }
}
}
