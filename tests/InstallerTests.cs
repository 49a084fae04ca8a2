/*
 * Drives the installer window against fresh copies of the sample game. Each test opens the form
 * over a package and folder, clicks buttons through Click, and lets Pump run the message loop
 * until the form takes input again. It then checks the hint, the status text and the files on
 * disk. Tests in the "Steam home" collection are not run in parallel by xUnit, which matters
 * because one of them swaps the process-wide HOME variable.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using SolteBex;
using Xunit;

namespace MineLia.Tests {
/// <summary>The installer's window driven as a user would: its buttons are clicked and its messages pumped.</summary>
[Collection("Steam home")] public class InstallerTests {
 /// <summary>
 /// Searches nested controls too. Single throws when the name matches no control or more than one,
 /// so a renamed control fails the test at once.
 /// </summary>
 internal static T Find<T>(Form form, string name) where T : Control { return (T)form.Controls.Find(name, true).Single(); }
 /// <summary>
 /// The Windows Forms synchronization context lets work the form starts resume on this thread while
 /// Pump runs the loop. The 300 ms pump lets the form finish showing before the first click.
 /// </summary>
 static InstallerForm Open(Package package, string root, int discovery = 0) { SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext()); var form = new InstallerForm(package, root, discovery, null, null); form.Show(); Pump(() => false, 300); return form; }
 /// <summary>
 /// Never throws on timeout; it returns at the limit and leaves the following assertions to fail.
 /// The 10 ms sleep keeps the loop from spinning.
 /// </summary>
 internal static void Pump(Func<bool> done, int milliseconds = 60000) { var clock = Stopwatch.StartNew(); while (!done() && clock.ElapsedMilliseconds < milliseconds) { Application.DoEvents(); Thread.Sleep(10); } }
 /// <summary>Clicks a button and waits for the form to take input again; returns the hint it shows.</summary>
 static string Click(InstallerForm form, string button) { Find<Button>(form, button).PerformClick(); Pump(() => Find<Button>(form, "Install").Enabled); return Find<Label>(form, "Hint").Text; }
 static string Text(string game) { return File.ReadAllText(Path.Combine(game, "LanternRoad_Data/StreamingAssets/text.txt")); }

 [Fact] public void InstallReplacesTheFilesThenSaysTheTranslationIsThere() {
  var game = Sample.Game(); using (var form = Open(Sample.Load(), game)) {
   Assert.Equal(InstallerCopy.InstalledTitle, Click(form, "Install"));
   Assert.StartsWith("أهلًا أيها المسافر.", Text(game)); Assert.Contains(InstallerCopy.Finish, Find<Label>(form, "Status").Text);
   Assert.Equal("installed", new Engine(Sample.Load()).VerifyGame(game));
   // A second Install on the same folder is recognised rather than repeated.
   Assert.Equal(InstallerCopy.AlreadyTitle, Click(form, "Install"));
  }
 }
 [Fact] public void RestoreBringsBackTheOriginalBytes() {
  var game = Sample.Game(); var original = Directory.GetFiles(game, "*", SearchOption.AllDirectories).ToDictionary(f => f, File.ReadAllBytes);
  using (var form = Open(Sample.Load(), game)) {
   Assert.False(Find<Button>(form, "Restore").Visible); Click(form, "Install"); Assert.True(Find<Button>(form, "Restore").Visible);
   Assert.Equal("تمت استعادة النسخة السابقة.", Click(form, "Restore"));
   foreach (var file in original) Assert.Equal(file.Value, File.ReadAllBytes(file.Key));
   Assert.False(Find<Button>(form, "Restore").Visible);
  }
 }
 [Fact] public void AFolderWithoutTheGameIsRefusedWithTheSteamSteps() {
  // Rewriting app.info with another publisher and game name makes the folder fail the game check.
  var game = Sample.Game(); File.WriteAllText(Path.Combine(game, "LanternRoad_Data/app.info"), "Night Owl Works\nAnother Road");
  using (var form = Open(Sample.Load(), game)) {
   Assert.Contains("لا يحتوي على ملفات اللعبة", Click(form, "Install")); Assert.True(Find<Control>(form, "SteamInstructions").Visible);
   // No .MineLia-* folder may appear, so a refused install leaves nothing behind in the game
   // folder.
   Assert.Empty(Directory.GetDirectories(game, ".MineLia-*"));
  }
 }
 [Fact] public void TheGameIsFoundInASteamLibraryByFolderOrByAppManifest() {
  // Builds a private home whose Steam libraryfolders.vdf points at a second library, so discovery
  // must follow that file to reach the game.
  var home = Path.Combine(Path.GetTempPath(), "minelia-home-" + Guid.NewGuid().ToString("N")); var library = Path.Combine(home, "library"); var steam = Path.Combine(home, ".local/share/Steam/steamapps");
  Directory.CreateDirectory(steam); Directory.CreateDirectory(Path.Combine(library, "steamapps/common"));
  File.WriteAllText(Path.Combine(steam, "libraryfolders.vdf"), "\"libraryfolders\"\n{\n\t\"1\"\n\t{\n\t\t\"path\"\t\t\"" + library + "\"\n\t}\n}\n");
  var named = Path.Combine(library, "steamapps/common/Lantern Road"); Directory.Move(Sample.Game(), named);
  // HOME is process-wide, so finally puts it back even when an assertion fails.
  var previous = Environment.GetEnvironmentVariable("HOME"); Environment.SetEnvironmentVariable("HOME", home);
  try {
   // No folder is given and 5000 is passed as the third constructor argument, so the form must
   // fill GameFolder itself; the pump waits for the text to appear.
   using (var form = Open(Sample.Load(), null, 5000)) { Pump(() => Find<TextBox>(form, "GameFolder").Text != ""); Assert.Equal(named, Find<TextBox>(form, "GameFolder").Text); }
   var renamed = Path.Combine(library, "steamapps/common/LanternRoadGame"); Directory.Move(named, renamed);
   // Once the folder no longer carries the game's name, only the appmanifest's installdir can lead
   // to it, and Discover is given no extra candidates.
   File.WriteAllText(Path.Combine(library, "steamapps/appmanifest_480999.acf"), "\"AppState\"\n{\n\t\"appid\"\t\t\"480999\"\n\t\"installdir\"\t\t\"LanternRoadGame\"\n}\n");
   Assert.Equal(new[] { renamed }, InstallerForm.Discover(Sample.Load().Manifest, new string[0], CancellationToken.None));
  } finally { Environment.SetEnvironmentVariable("HOME", previous); }
 }
}
}
