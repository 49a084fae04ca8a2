/*
 * Exercises the library client against a local service process. It covers the signed catalogue and
 * its updates, discovery of game folders, install and restore, resumable downloads, the registered
 * open command, and the application's own update transaction. One Service is shared by every test
 * in the class as an xUnit class fixture. The helpers give each test its own cache folder and, for
 * update tests, its own XDG_DATA_HOME, swapped only inside try/finally.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using SolteBex;
using SolteBex.Unified;
using Xunit;

namespace MineLia.Tests {
/// <summary>
/// Runs the stand-in service (stubs/service/serve.py) over the service files that the build writes
/// beside the test assembly, slowed so that a download can be cancelled midway. It needs
/// stubs/service/setup.sh to have run.
/// </summary>
public sealed class Service : IDisposable {
 public static readonly string Root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "service");
 readonly Process server;
 /// <summary>
 /// Starts serve.py over Root with --rate 32768, then polls loopback port 443 up to 100 times, 100
 /// ms apart. If nothing answers, the constructor simply returns and the tests fail on their first
 /// request.
 /// </summary>
 public Service() { server = Process.Start(new ProcessStartInfo("python3", "\"" + Path.GetFullPath(Path.Combine(Sample.Root, "../../../stubs/service/serve.py")) + "\" \"" + Root + "\" --rate 32768") { UseShellExecute = false }); for (int i = 0; i < 100; i++) { try { using (new System.Net.Sockets.TcpClient("127.0.0.1", 443)) return; } catch { Thread.Sleep(100); } } }
 /// <summary>
 /// Rewrites the whole state file each time, so switching maintenance off also puts back the other
 /// fields.
 /// </summary>
 public void Maintenance(bool on) { File.WriteAllText(Path.Combine(Root, "software/minelia/library/state.json"), "{\"schema\":\"minelia-client-state-v1\",\"maintenance\":" + (on ? "true" : "false") + ",\"version\":\"0.5.0\",\"downloadPage\":\"https://minelia.example/installer/\"}"); }
 public void Dispose() { server.Kill(); server.WaitForExit(); }
}
[Collection("Steam home")] public class LibraryTests : IClassFixture<Service> {
 readonly Service service; public LibraryTests(Service service) { this.service = service; }
 static string Folder() { return Path.Combine(Path.GetTempPath(), "minelia-cache-" + Guid.NewGuid().ToString("N")); }
 /// <summary>
 /// Fetches the catalogue from the service into a fresh cache and picks the release by id; Single
 /// throws if the id is missing.
 /// </summary>
 static LibraryRelease Release(string id) { return new LibraryEnvironment(Folder()).Update(PreviewTests.Key(), new LibraryCatalog(), CancellationToken.None).Releases.Single(r => r.Id == id); }
 /// <summary>
 /// Whatever the code keeps under XDG_DATA_HOME starts empty for each test, and the old value
 /// returns even when run throws.
 /// </summary>
 static void InFreshData(Action run) { var kept = Environment.GetEnvironmentVariable("XDG_DATA_HOME"); Environment.SetEnvironmentVariable("XDG_DATA_HOME", Folder()); try { run(); } finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", kept); } }
 static ApplicationUpdateTransaction PrepareUpdate(string key, Action<long, long> progress) { var update = new ApplicationUpdateTransport().Read(key, CancellationToken.None); Assert.Equal("0.5.1", update.Version); return ApplicationUpdater.Prepare(update, key, new ApplicationUpdateTransport(), CancellationToken.None, progress); }
 /// <summary>
 /// A child of type T stands for itself; any other child stands for the result of searching inside
 /// it, which may be null. Nulls are dropped, and SingleOrDefault throws if two T controls are
 /// found; the search does not descend into a T.
 /// </summary>
 static T Only<T>(Control parent) where T : Control { return parent.Controls.Cast<Control>().SelectMany(c => c is T ? new[] { (T)c } : new[] { Only<T>(c) }).SingleOrDefault(c => c != null); }

 [Fact] public void SizesAreShownInArabicUnits() {
  // 1023 still prints as bytes, 1536 divides by 1024 to 1.5 kilobytes, and 5L << 30 prints as a
  // whole 5 in gigabytes. So the units step by 1024, and whole values print without a fraction.
  Assert.Equal("0 بايت", LibraryOperation.Bytes(0)); Assert.Equal("1023 بايت", LibraryOperation.Bytes(1023)); Assert.Equal("1.5 كيلوبايت", LibraryOperation.Bytes(1536)); Assert.Equal("5 جيجابايت", LibraryOperation.Bytes(5L << 30));
 }
 [Fact] public void TheLibraryOpensWithTheServiceCatalogueAndItsSearchAndHistoryNarrowTheList() {
  SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext()); var cache = Folder();
  using (var home = new LibraryHome(new LibraryCatalog(), PreviewTests.Key(), new LibraryEnvironment(cache), cache)) {
   // The window loads the catalogue while it starts, so the checks wait until StartupCompletion
   // exists and has finished.
   home.Show(); InstallerTests.Pump(() => home.StartupCompletion != null && home.StartupCompletion.IsCompleted);
   var games = Only<LibraryGameList>(home); Func<string[]> listed = () => games.Items.Cast<LibraryRelease>().Select(r => r.Id).ToArray();
   Assert.Equal("الخدمة متاحة · المكتبة محدّثة", InstallerTests.Find<Label>(home, "LibraryServiceState").Text); Assert.Equal(new[] { "lantern-road-1.1" }, listed());
   // By default only the newest release is listed. Ticking LibraryHistory brings back the older
   // one, and the search text then narrows that list; a query that no release matches leaves it
   // empty.
   InstallerTests.Find<CheckBox>(home, "LibraryHistory").Checked = true; Assert.Equal(new[] { "lantern-road-1.0", "lantern-road-1.1" }, listed());
   InstallerTests.Find<TextBox>(home, "LibrarySearch").Text = "الفوانيس 1.0"; Assert.Equal(new[] { "lantern-road-1.0" }, listed());
   InstallerTests.Find<TextBox>(home, "LibrarySearch").Text = "road ghost"; Assert.Empty(listed());
  }
 }
 [Fact] public void TheCatalogueIsVerifiedKeptOnlyWhenNewerAndRefusedWhenChanged() {
  var folder = Folder(); var environment = new LibraryEnvironment(folder); var key = PreviewTests.Key();
  var catalog = environment.Update(key, new LibraryCatalog(), CancellationToken.None);
  // The first update from an empty catalogue yields sequence 1 and stores a copy that loads back
  // with the same archive hashes.
  Assert.Equal(1, catalog.Sequence); Assert.Equal(catalog.Releases.Select(r => r.ArchiveHash), LibraryCatalog.Load(folder, key).Releases.Select(r => r.ArchiveHash));
  // Updating with a catalogue of the same sequence does not write the deleted file back, so a copy
  // is stored only when the service's sequence is newer.
  File.Delete(Path.Combine(folder, "Catalog.xml")); environment.Update(key, catalog, CancellationToken.None); Assert.False(File.Exists(Path.Combine(folder, "Catalog.xml")));
  // Raising the sequence in the XML without a new signature must make Parse fail verification.
  var listing = Path.Combine(Service.Root, "software/minelia/library/"); var data = File.ReadAllText(listing + "catalog.xml").Replace("sequence=\"1\"", "sequence=\"9\"");
  Assert.Contains("تعذر التحقق", Assert.Throws<InvalidDataException>(() => LibraryCatalog.Parse(System.Text.Encoding.UTF8.GetBytes(data), File.ReadAllBytes(listing + "catalog.sig"), key)).Message);
 }
 [Fact] public void DiscoveryKeepsOnlyCandidatesThatHoldTheGame() {
  var game = Sample.Game();
  // Of an empty string, the temp folder, the game, and the game with a trailing slash, only the
  // game comes back, and only once.
  Assert.Equal(new[] { game }, new LibraryEnvironment().Discover(Release("lantern-road-1.0"), new[] { "", Path.GetTempPath(), game, game + "/" }, CancellationToken.None));
 }
 [Fact] public void RunInstallsFromTheServiceAndRestoresEvenUnderMaintenance() {
  var release = Release("lantern-road-1.1"); var game = Sample.Game(); var cache = Folder(); var environment = new LibraryEnvironment(cache);
  var original = Directory.GetFiles(game, "*", SearchOption.AllDirectories).ToDictionary(f => f, File.ReadAllBytes);
  Assert.False(environment.HasRestoreRecord(release, game));
  var installed = environment.Run(release, game, cache, false, CancellationToken.None, _ => { });
  Assert.True(installed.Success, "" + installed.Error); Assert.False(installed.AlreadyInstalled); Assert.Equal("شغّل اللعبة من ستيم واستمتع بالتعريب.", installed.Hint); Assert.True(installed.CanRestore && environment.HasRestoreRecord(release, game));
  Assert.True(environment.Run(release, game, cache, false, CancellationToken.None, _ => { }).AlreadyInstalled);
  // The fixture is shared, so finally turns maintenance off again; left on, later installs through
  // the service would be refused.
  service.Maintenance(true);
  try {
   // Under maintenance, installing is refused but the restore record survives. A restore, selected
   // by the fourth argument, still runs and brings back every original byte.
   var refused = environment.Run(release, game, cache, false, CancellationToken.None, _ => { }); Assert.False(refused.Success); Assert.Contains("تحت الصيانة", refused.Error.Message); Assert.True(refused.CanRestore);
   var restored = environment.Run(release, game, cache, true, CancellationToken.None, _ => { }); Assert.True(restored.Success, "" + restored.Error); Assert.False(restored.CanRestore);
   foreach (var file in original) Assert.Equal(file.Value, File.ReadAllBytes(file.Key));
  } finally { service.Maintenance(false); }
 }
 [Fact] public void ACancelledDownloadKeepsItsPartWhichTheNextAcquireResumesAndAChangedFileIsDropped() {
  var release = Release("lantern-road-1.0"); var cache = Folder(); var cancel = new CancellationTokenSource(); var part = Path.Combine(cache, release.ArchiveHash + ".zip.part");
  // The callback cancels as soon as any bytes arrive, and the slowed service makes this land
  // midway. That leaves a .part file named by the archive hash.
  Assert.ThrowsAny<Exception>(() => ContentCache.Acquire(cache, release.Url, release.Bytes, release.ArchiveHash, cancel.Token, (done, total) => { if (done > 0) cancel.Cancel(); }));
  long kept = new FileInfo(part).Length, resumed = -1; Assert.InRange(kept, 1, release.Bytes - 1);
  // The first progress report of the second call gives the count it starts from, which must equal
  // the kept part's length. The finished content must hash to the catalogue's value.
  using (var content = ContentCache.Acquire(cache, release.Url, release.Bytes, release.ArchiveHash, CancellationToken.None, (done, total) => { if (resumed < 0) resumed = done; })) using (var stream = content.Open()) Assert.Equal(release.ArchiveHash, Engine.Hash(stream));
  Assert.Equal(kept, resumed);
  // Flipping one bit of the cached archive makes the next Acquire throw and delete the file rather
  // than hand it out.
  var archive = Path.Combine(cache, release.ArchiveHash + ".zip"); var bytes = File.ReadAllBytes(archive); bytes[0] ^= 1; File.WriteAllBytes(archive, bytes);
  Assert.Throws<InvalidDataException>(() => ContentCache.Acquire(cache, release.Url, release.Bytes, release.ArchiveHash, CancellationToken.None, (done, total) => { })); Assert.False(File.Exists(archive));
 }
 [Fact] public void TheOpenCommandNamesItsBinaryAndIsReplacedOnlyWhileItIsTheExpectedOne() {
  var binary = Path.Combine(Path.GetTempPath(), "minelia app", "MineLia.exe"); Assert.Equal(binary, AppRegistration.OwnedBinary(AppRegistration.Command(binary)));
  // A quoted path followed by %1, or a command with unbalanced quotes, is not recognised as owned.
  Assert.Null(AppRegistration.OwnedBinary("\"" + binary + "\" %1")); Assert.Null(AppRegistration.OwnedBinary("\"a\"b\" \"%1\""));
  var installed = AppRegistration.InstallCurrent(); Assert.Equal(installed, AppRegistration.ReadOwnedCommand());
  // ReplaceOwnedCommand changes the command only when the current one equals the expected value
  // given first. Otherwise it returns false and leaves the command as it was.
  Assert.False(AppRegistration.ReplaceOwnedCommand(AppRegistration.Command(binary), "changed")); Assert.Equal(installed, AppRegistration.ReadOwnedCommand());
  Assert.True(AppRegistration.ReplaceOwnedCommand(installed, AppRegistration.Command(binary))); Assert.Equal(binary, AppRegistration.OwnedBinary(AppRegistration.ReadOwnedCommand()));
 }
 [Fact] public void AnUpdateFromTheServiceIsPreparedThenAppliedAndTheNewVersionAcknowledgesIt() { InFreshData(() => {
  var key = PreviewTests.Key(); AppRegistration.InstallCurrent(); long done = 0; var transaction = PrepareUpdate(key, (d, total) => done = d);
  // The last progress report must equal the size of the served zip, so the whole archive was
  // downloaded.
  Assert.Equal("Prepared", transaction.Phase); Assert.Equal(new FileInfo(Path.Combine(Service.Root, "software/minelia/library/0.5.1/MineLia-0.5.1.zip")).Length, done);
  int started = 0;
  // The launcher delegate records the started process's id so finally can kill it.
  // ArgumentException is swallowed when no process has that id any more.
  try { transaction.Apply((path, arguments) => { var process = ApplicationUpdater.Launch(path, arguments); started = process.Id; return process; }, 20000); } finally { try { Process.GetProcessById(started).Kill(); } catch (ArgumentException) { } }
  // Reloading the journal shows the phase the launched version left, and the open command now
  // names the new target.
  transaction.Load(); Assert.Equal("Complete", transaction.Phase); Assert.Equal(AppRegistration.Command(transaction.Target), AppRegistration.ReadOwnedCommand());
 }); }
 [Fact] public void TheHelperWaitsForTheClosingLibraryButNotForAnotherProcessUnderItsId() { InFreshData(() => {
  var transaction = PrepareUpdate(PreviewTests.Key(), (done, total) => { }); var binary = typeof(LibraryTests).Assembly.Location;
  // The shell starts a two-second sleep in the background and prints its process id, giving a
  // process that ends on its own shortly after.
  using (var shell = Process.Start(new ProcessStartInfo("sh", "-c \"sleep 2 >/dev/null & echo $!\"") { UseShellExecute = false, RedirectStandardOutput = true })) using (var closing = Process.GetProcessById(int.Parse(shell.StandardOutput.ReadLine()))) {
   var started = closing.StartTime.ToUniversalTime().Ticks;
   // With a start time one minute off, the helper must refuse to wait and treat the id as another
   // process's.
   transaction.RebaseParent(binary, closing.Id, started - TimeSpan.TicksPerMinute); Assert.Contains("تغيرت هوية", Assert.Throws<IOException>(() => transaction.WaitForParent(30000)).Message);
   // With the true start time it waits for the sleep to end; the range allows for time the sleep
   // has already used.
   transaction.RebaseParent(binary, closing.Id, started); var wait = Stopwatch.StartNew(); transaction.WaitForParent(30000); Assert.InRange(wait.ElapsedMilliseconds, 500, 20000);
  }
 }); }
 [Fact] public void AnUpdateInterruptedWhileSwitchingIsRolledBackByTheNextStart() { InFreshData(() => {
  var key = PreviewTests.Key(); var transaction = PrepareUpdate(key, (done, total) => { });
  // Rewriting the journal's phase from Prepared to Switching leaves it as if the process had
  // stopped mid-switch.
  var journal = Path.Combine(ApplicationUpdateTransaction.DefaultRoot, transaction.Id, "transaction.xml"); File.WriteAllText(journal, File.ReadAllText(journal).Replace("phase=\"Prepared\"", "phase=\"Switching\""));
  // Reconcile reports the rollback once; a second call finds nothing to do and returns null.
  Assert.Contains("استعدنا حالة تحديث لم يكتمل", ApplicationUpdater.Reconcile(key)); transaction.Load(); Assert.Equal("RolledBack", transaction.Phase); Assert.Null(ApplicationUpdater.Reconcile(key));
 }); }
}
}
