/*
 * Hosts the main window of a translation installer. The user searches a release catalogue, picks a
 * game, confirms or discovers its folder, and then runs an install or a restore through the
 * injected environment object, with progress shown inline. Once the window is shown, the
 * service-state check, the catalogue refresh and the application-update check run side by side.
 * Shared flags (busy, restoreConfirming, filtering, settingPath) decide which event handlers may
 * react, so that changes made by the code itself do not set off filtering, selection resets or
 * revision counting. The selection and inputRevision counters let late background results be
 * dropped once the user has moved on, and LayoutActions resizes rows and animates the workspace
 * height after most state changes.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using System.Threading;
using System.Threading.Tasks;

namespace SolteBex.Unified {
public sealed class LibraryHome : BrandForm {
 /// <summary>
 /// Default label of the restore button. The restore confirmation changes that label, and this
 /// constant puts it back when the confirmation ends or is accepted.
 /// </summary>
 const string RemoveTranslation = "إزالة التعريب وإرجاع ملفات اللعبة الأصلية";
 /// <summary>
 /// Replaced only by RefreshCatalog, and only when the fetched catalogue has a higher Sequence than
 /// the one shown.
 /// </summary>
 LibraryCatalog catalog;
 /// <summary>
 /// A null publicKey turns off both the catalogue refresh and the application-update check. The
 /// cache folder holds the remembered game-path marker files and is passed to every install or
 /// restore run.
 /// </summary>
 readonly string publicKey, cache;
 readonly LibraryEnvironment environment;
 /// <summary>
 /// Cancelled when the form closes or is disposed. Its token goes to the catalogue update and the
 /// update read so they stop when the window goes away.
 /// </summary>
 readonly CancellationTokenSource lifetime = new CancellationTokenSource();
 /// <summary>
 /// A new discovery source is created for each discovery run and the old one is cancelled on every
 /// selection change. The operation source exists only while Run is executing.
 /// </summary>
 CancellationTokenSource discovery = new CancellationTokenSource(), operation;
 /// <summary>
 /// Kept past its timeout so that a new discovery does not start while an earlier background search
 /// is still running.
 /// </summary>
 Task<string[]> discoveryWorker;
 /// <summary>
 /// Release ids that arrive while an operation is running. It holds at most eight, and Run's
 /// finally block takes out one per completed operation.
 /// </summary>
 readonly System.Collections.Generic.Queue<string> pending = new System.Collections.Generic.Queue<string>();
 readonly LibraryGameList games;
 readonly TextBox search, folder;
 readonly LibraryLocationList locations;
 readonly Panel locationArea;
 readonly CheckBox history;
 readonly Label matches, title, pathHint, status, percent;
 readonly Label service;
 readonly LibraryVersionSummary versions;
 readonly LibraryStatusText statusDetail;
 readonly Label emptyResults;
 readonly BrandButton install, browse, cancel, preferences, restore;
 readonly TableLayoutPanel actions, stateArea;
 readonly LinkLabel manual, errorDetails, updateNotice;
 Label websiteConnectionState;
 Task websiteConnection;
 readonly ApplicationUpdateTransport updateTransport;
 ApplicationUpdate applicationUpdate;
 bool applicationRestart;
 readonly BrandProgress progress;
 readonly TableLayoutPanel folderArea, workspace;
 readonly Panel settings, content;
 readonly LibraryWorkspaceViewport viewport;
 readonly LibraryWorkspaceMotion motion;
 readonly LibraryFormEntrance entrance;
 /// <summary>
 /// The pulse timer moves the latest progress snapshot onto the UI every 100 ms. The path debounce
 /// waits 250 ms after the last folder edit before checking for a restore record.
 /// </summary>
 readonly System.Windows.Forms.Timer pulse = new System.Windows.Forms.Timer { Interval = 100 }, pathDebounce = new System.Windows.Forms.Timer { Interval = 250 };
 readonly ToolTip hints = new ToolTip { AutoPopDelay = 12000, InitialDelay = 400, ReshowDelay = 100, ShowAlways = true };
 /// <summary>
 /// Written from the worker thread and taken back out by the pulse timer, both through
 /// Interlocked.Exchange. Only the newest snapshot survives, so progress reports between two ticks
 /// are dropped.
 /// </summary>
 LibraryProgress latestProgress;
 Exception lastError;
 /// <summary>
 /// filtering silences list and checkbox handlers during changes made by the code. settingPath
 /// keeps folder clears made by the code from raising inputRevision. stateKnown stays false until
 /// the service state is read. layoutScaled is set in OnLoad and makes Px apply DPI scaling.
 /// </summary>
 bool busy, filtering, settingPath, stateKnown, maintenance, settingsOpen, cancellable, resourcesDisposed, layoutScaled;
 bool restoreAvailable, restoreConfirming, layoutActionsUpdating;
 /// <summary>
 /// Snapshot taken when restore confirmation starts, so that backing out can bring back the earlier
 /// status text, colour and view name.
 /// </summary>
 string restoreReleaseId, restoreRoot, previousStatus, previousDetail, previousView;
 Color previousStatusColor;
 /// <summary>
 /// selection goes up on each selection change. inputRevision goes up on each user edit of the
 /// folder and on each selection change. Background tasks compare the values they captured at start
 /// with these counters before applying a result.
 /// </summary>
 int selection, inputRevision;
 /// <summary>
 /// Ratio of the screen DPI to 96, measured in OnLoad.
 /// </summary>
 float nativeScale = 1;
 /// <summary>
 /// Set by this class to LIBRARY, SETTINGS, CONFIRM_RESTORE, INSTALLING, RESTORING, SUCCESS,
 /// CANCELLED or ERROR.
 /// </summary>
 public string CurrentView { get; private set; }
 /// <summary>Completes after the startup catalog and service checks finish. The form owns cancellation while the task runs.</summary>
 public Task StartupCompletion { get; private set; }
 /// <summary>
 /// Builds the whole control tree and wires up its events. No background work starts here; startup
 /// checks begin in the Shown handler.
 /// </summary>
 public LibraryHome(LibraryCatalog catalog, string publicKey = null, LibraryEnvironment environment = null, string cacheRoot = null, ApplicationUpdateTransport updateTransport = null) {
  this.catalog = catalog; this.publicKey = publicKey; this.environment = environment ?? new LibraryEnvironment(); this.updateTransport = updateTransport ?? new ApplicationUpdateTransport();
  // Without a cacheRoot, the cache sits in a fixed subfolder of the per-user local application
  // data folder.
  cache = cacheRoot ?? LibraryEnvironment.DefaultCache;
  Name = "MineLiaLibrary";
  Text = "MineLia — مكتبة التعريبات"; BackColor = LibraryTheme.Background;
  // These sizes are in unscaled pixels. OnLoad sets the minimum size again through Px once the DPI
  // is known.
  ClientSize = new Size(980, 660); MinimumSize = new Size(850, 620); FormBorderStyle = FormBorderStyle.Sizable; MaximizeBox = true; StartPosition = FormStartPosition.CenterScreen; KeyPreview = true;
  // Page grid with three rows: a 64 px header, the work area filling the rest, and a 24 px footer
  // for the version label.
  var page = Table(1, 3); page.Padding = new Padding(24, 10, 24, 20);
  page.RowStyles.Add(new RowStyle(SizeType.Absolute, 64)); page.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); page.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
  Controls.Add(page);
  // The version shown here and the literal passed to IsNewerThan in CheckApplicationUpdate are
  // separate literals, so a version change needs both edited.
  var versionLabel = LibraryTheme.Label("ApplicationVersion", "MineLia 0.5.0", 9); versionLabel.TextAlign = ContentAlignment.BottomLeft; versionLabel.ForeColor = LibraryTheme.Muted; page.Controls.Add(versionLabel, 0, 2);
  var header = Table(3, 1); header.Name = "LibraryHeader";
  // Two fixed 220 px side columns around a stretching centre, which holds the reminder text and
  // the update notice.
  header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 220)); header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 220));
  var wordmark = new LibraryWordmark { Name = "LibraryWordmark", Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 20) };
  var identity = Table(1, 2); identity.Name = "LibraryArabicIdentity"; identity.Margin = new Padding(12, 0, 0, 4);
  identity.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); identity.RowStyles.Add(new RowStyle(SizeType.Absolute, 16));
  var script = new LibraryArabicWordmark { Name = "LibraryArabicWordmark", Dock = DockStyle.Fill, Margin = Padding.Empty };
  var caption = LibraryTheme.Label("ApplicationCaption", "مثبّت التعريبات", 9, false); caption.ForeColor = LibraryTheme.Muted;
  identity.Controls.Add(script, 0, 0); identity.Controls.Add(caption, 0, 1);
  var update = Table(1, 2); update.Name = "LibraryUpdateArea";
  update.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); update.RowStyles.Add(new RowStyle(SizeType.Absolute, 20));
  var prayer = LibraryTheme.Label("PrayerReminder", "لا تلهيكم الألعاب عن الصلاة وذكر الله", 10, true);
  prayer.RightToLeft = RightToLeft.Yes; prayer.TextAlign = ContentAlignment.MiddleCenter; update.Controls.Add(prayer, 0, 0);
  // Hidden until CheckApplicationUpdate finds a newer version. Clicking it opens the same dialog
  // as the settings button.
  updateNotice = LibraryTheme.Link("ApplicationUpdateNotice", "يتوفر تحديث · ما الجديد؟"); updateNotice.AutoSize = true; updateNotice.Anchor = AnchorStyles.None;
  updateNotice.LinkColor = LibraryTheme.Accent; updateNotice.LinkBehavior = LinkBehavior.AlwaysUnderline; updateNotice.Visible = false;
  updateNotice.TextAlign = ContentAlignment.MiddleCenter; update.Controls.Add(updateNotice, 0, 1);
  updateNotice.LinkClicked += (_, _) => ShowApplicationUpdates();
  preferences = new BrandButton { UseWebsiteColors = true, Name = "LibrarySettings", Text = "الإعدادات", Dock = DockStyle.Fill, Margin = new Padding(0, 6, 0, 0), Font = Brand.Font(10), TabIndex = 3 };
  header.Controls.Add(wordmark, 0, 0); header.Controls.Add(update, 1, 0); header.Controls.Add(identity, 2, 0); page.Controls.Add(header, 0, 0);
  // Splits the window 66/34, with the install workspace on the left and the catalogue pane on the
  // right.
  var workArea = Table(2, 1); workArea.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 66)); workArea.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 34)); page.Controls.Add(workArea, 0, 1);
  // The viewport and the content both start at 294 px tall. LayoutActions later works out the real
  // content height, and the motion object animates toward it.
  viewport = new LibraryWorkspaceViewport { Name = "LibraryWorkspaceViewport", Dock = DockStyle.Top, Height = 294, BackColor = LibraryTheme.Workspace, Padding = Padding.Empty, Margin = new Padding(0, 10, 16, 0), TabIndex = 1 };
  content = new Panel { Name = "LibraryWorkspace", Dock = DockStyle.Top, Height = 294, BackColor = LibraryTheme.Workspace, Padding = new Padding(20, 12, 20, 18), Margin = Padding.Empty, TabIndex = 0 };
  viewport.Controls.Add(content); workArea.Controls.Add(viewport, 0, 0);
  // Workspace rows are title 72, versions 48, folder 132, state (fills the rest) and actions 88.
  // Dock is None because LayoutActions sets its Bounds by hand inside the padded content panel.
  workspace = Table(1, 5); workspace.Dock = DockStyle.None; workspace.RowStyles.Add(new RowStyle(SizeType.Absolute, 72)); workspace.RowStyles.Add(new RowStyle(SizeType.Absolute, 48)); workspace.RowStyles.Add(new RowStyle(SizeType.Absolute, 132)); workspace.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); workspace.RowStyles.Add(new RowStyle(SizeType.Absolute, 88)); content.Controls.Add(workspace);
  title = LibraryTheme.Label("SelectedGameTitle", "اختر اللعبة للبدء", 20, true); title.AutoEllipsis = true; title.TextAlign = ContentAlignment.BottomRight; title.Padding = new Padding(0, 0, 0, 10); workspace.Controls.Add(title, 0, 0);
  versions = new LibraryVersionSummary(); workspace.Controls.Add(versions, 0, 1);
  // Row 2 stays at 0 height, which hides the discovered-locations list, until discovery returns
  // more than one path and the row becomes 60.
  folderArea = Table(1, 4); folderArea.Padding = new Padding(0, 8, 0, 0); folderArea.RowStyles.Add(new RowStyle(SizeType.Absolute, 30)); folderArea.RowStyles.Add(new RowStyle(SizeType.Absolute, 42)); folderArea.RowStyles.Add(new RowStyle(SizeType.Absolute, 0)); folderArea.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
  var pathLabel = LibraryTheme.Label("LibraryPathLabel", "مجلد اللعبة", 11, true); folderArea.Controls.Add(pathLabel, 0, 0);
  var pathRow = Table(2, 1); pathRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); pathRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100));
  var pathSurface = new LibrarySurface { Name = "LibraryPathSurface", CornerRadius = 13, ShowBorder = true, Dock = DockStyle.Fill, BackColor = LibraryTheme.Field, Padding = new Padding(12, 8, 8, 7), Margin = new Padding(0, 0, 8, 0) };
  // Left-to-right on purpose, because file paths read that way even inside this right-to-left
  // interface.
  folder = new TextBox { Name = "LibraryFolder", AccessibleName = "مسار مجلد اللعبة", Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, BackColor = LibraryTheme.Field, ForeColor = LibraryTheme.Text, Font = Brand.Font(10), RightToLeft = RightToLeft.No, MaxLength = 220, TabIndex = 3 };
  pathSurface.Controls.Add(folder); browse = new BrandButton { UseWebsiteColors = true, Name = "LibraryBrowse", Text = "اختيار المجلد", Dock = DockStyle.Fill, Margin = Padding.Empty, Font = Brand.Font(10), TabIndex = 4 };
  pathRow.Controls.Add(pathSurface, 0, 0); pathRow.Controls.Add(browse, 1, 0); folderArea.Controls.Add(pathRow, 0, 1);
  locations = new LibraryLocationList { Name = "LibraryLocations", AccessibleName = "نسخ اللعبة التي عثرنا عليها", Dock = DockStyle.Fill, IntegralHeight = false, BackColor = LibraryTheme.Surface, ForeColor = LibraryTheme.Text, BorderStyle = BorderStyle.None, Font = Brand.Font(9), Visible = false, RightToLeft = RightToLeft.No };
  locationArea = new LibraryListViewport(locations) { Name = "LibraryLocationsViewport", Visible = false };
  folderArea.Controls.Add(locationArea, 0, 2);
  pathHint = LibraryTheme.Label("LibraryPathHint", "", 9); pathHint.RightToLeft = RightToLeft.Yes; pathHint.TextAlign = ContentAlignment.MiddleLeft; pathHint.ForeColor = LibraryTheme.Muted; pathHint.AutoEllipsis = true; folderArea.Controls.Add(pathHint, 0, 3);
  workspace.Controls.Add(folderArea, 0, 2);
  // State rows are status 30 and detail (fills the rest). The progress, percent and error-link
  // rows start at 0 and are sized by LayoutActions when those controls are visible.
  stateArea = Table(1, 5); stateArea.Padding = new Padding(0, 8, 0, 2); stateArea.RowStyles.Add(new RowStyle(SizeType.Absolute, 30)); stateArea.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); stateArea.RowStyles.Add(new RowStyle(SizeType.Absolute, 0)); stateArea.RowStyles.Add(new RowStyle(SizeType.Absolute, 0)); stateArea.RowStyles.Add(new RowStyle(SizeType.Absolute, 0));
  status = LibraryTheme.Label("LibraryStatus", "", 15, true);
  statusDetail = new LibraryStatusText { Name = "LibraryStatusDetail", AccessibleName = "تعليمات ونتيجة التعريب", Text = "", Dock = DockStyle.Fill, Margin = Padding.Empty, Multiline = true, ReadOnly = true, BorderStyle = BorderStyle.None, BackColor = LibraryTheme.Workspace, ForeColor = LibraryTheme.Muted, Font = Brand.Font(11), RightToLeft = RightToLeft.Yes, ScrollBars = RichTextBoxScrollBars.Vertical, DetectUrls = false };
  progress = new BrandProgress { SoftCorners = true, FillColor = LibraryTheme.Accent, TrackColor = LibraryTheme.Field, Name = "LibraryProgress", Dock = DockStyle.Fill, Visible = false, RightToLeft = RightToLeft.Yes };
  percent = LibraryTheme.Label("LibraryPercent", "", 9); percent.ForeColor = LibraryTheme.Muted;
  errorDetails = LibraryTheme.Link("LibraryErrorDetails", "عرض تفاصيل المشكلة"); errorDetails.AutoSize = true; errorDetails.Anchor = AnchorStyles.Right; errorDetails.Visible = false;
  stateArea.Controls.Add(status, 0, 0); stateArea.Controls.Add(statusDetail, 0, 1); stateArea.Controls.Add(progress, 0, 2); stateArea.Controls.Add(percent, 0, 3); stateArea.Controls.Add(errorDetails, 0, 4); workspace.Controls.Add(stateArea, 0, 3);
  // Column 1 is 0 wide, which hides the cancel button until progress reports that cancelling is
  // allowed. Row 1 holds the restore button and row 2 holds the manual-install link.
  actions = Table(2, 3); actions.Name = "LibraryActions"; actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); actions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 0)); actions.RowStyles.Add(new RowStyle(SizeType.Absolute, 50)); actions.RowStyles.Add(new RowStyle(SizeType.Absolute, 0)); actions.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
  install = new BrandButton { UseWebsiteColors = true, Name = "LibraryContinue", Text = "اختر لعبة من المكتبة", Primary = true, Dock = DockStyle.Fill, Margin = Padding.Empty, TabIndex = 5 }; cancel = new BrandButton { UseWebsiteColors = true, Name = "LibraryCancel", Text = "إلغاء التنزيل", Dock = DockStyle.Fill, Visible = false, Margin = new Padding(8, 0, 0, 0), Font = Brand.Font(10) };
  var actionLinks = new FlowLayoutPanel { Name = "LibrarySecondaryActions", Dock = DockStyle.Fill, WrapContents = false, FlowDirection = FlowDirection.RightToLeft, Margin = Padding.Empty };
  restore = new BrandButton { UseWebsiteColors = true, Name = "LibraryRestore", Text = RemoveTranslation, Primary = true, Dock = DockStyle.Fill, Margin = new Padding(0, 8, 0, 0), Visible = false, Font = Brand.Font(11, true), TabIndex = 6 };
  // Its Tag holds the destination URL, which SelectionChanged fills in for each release. The click
  // handler does nothing while the Tag is null.
  manual = LibraryTheme.ExternalLink("LibraryManualDownload", ""); manual.AutoSize = false; manual.UseCompatibleTextRendering = true; manual.TextAlign = ContentAlignment.MiddleCenter; manual.Margin = new Padding(8, 0, 8, 0); manual.Visible = false; manual.AccessibleName = "";
  actionLinks.Controls.Add(manual);
  actions.Controls.Add(install, 0, 0); actions.Controls.Add(cancel, 1, 0); actions.Controls.Add(restore, 0, 1); actions.SetColumnSpan(restore, 2); actions.Controls.Add(actionLinks, 0, 2); actions.SetColumnSpan(actionLinks, 2); workspace.Controls.Add(actions, 0, 4);
  var surface = new LibrarySurface { Name = "LibrarySurface", Dock = DockStyle.Fill, Padding = new Padding(16), Margin = new Padding(0, 10, 0, 0) }; var pane = Table(1, 7); pane.Name = "LibraryPane"; pane.TabIndex = 0; pane.BackColor = LibraryTheme.Surface; pane.Padding = Padding.Empty; surface.Controls.Add(pane); workArea.Controls.Add(surface, 1, 0);
  // Pane rows are heading, search box, match count, game list (fills the rest), history toggle,
  // service state and settings button.
  pane.RowStyles.Add(new RowStyle(SizeType.Absolute, 44)); pane.RowStyles.Add(new RowStyle(SizeType.Absolute, 42)); pane.RowStyles.Add(new RowStyle(SizeType.Absolute, 32)); pane.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); pane.RowStyles.Add(new RowStyle(SizeType.Absolute, 28)); pane.RowStyles.Add(new RowStyle(SizeType.Absolute, 46)); pane.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
  var heading = LibraryTheme.Label("LibraryHeading", "مكتبة التعريبات", 15, true); heading.TextAlign = ContentAlignment.MiddleCenter; pane.Controls.Add(heading, 0, 0);
  search = new LibrarySearchInput { Name = "LibrarySearch", AccessibleName = "ابحث باسم اللعبة", Dock = DockStyle.Fill, Font = Brand.Font(11), MaxLength = 160, BorderStyle = BorderStyle.None, BackColor = LibraryTheme.Field, ForeColor = LibraryTheme.Text, Margin = Padding.Empty, TabIndex = 0,
   RightToLeft = RightToLeft.Yes,
   TextAlign = HorizontalAlignment.Center };
  var searchSurface = new LibrarySurface { Name = "LibrarySearchSurface", CornerRadius = 13, ShowBorder = true, Dock = DockStyle.Fill, BackColor = LibraryTheme.Field, Padding = new Padding(12, 7, 12, 6), Margin = new Padding(0, 2, 0, 2) }; searchSurface.Controls.Add(search); pane.Controls.Add(searchSurface, 0, 1);
  matches = LibraryTheme.Label("LibraryMatches", "", 9); matches.ForeColor = LibraryTheme.Muted; matches.TextAlign = ContentAlignment.MiddleCenter;
  matches.RightToLeft = RightToLeft.Yes;
  pane.Controls.Add(matches, 0, 2);
  // The empty-results label sits inside the list viewport and is brought to the front whenever the
  // filter returns nothing.
  games = new LibraryGameList { Dock = DockStyle.Fill, TabIndex = 1 }; var gameArea = new LibraryListViewport(games) { Name = "LibraryListViewport" };
  emptyResults = LibraryTheme.Label("LibraryEmptyResults", "لا توجد نتائج. جرّب اسمًا آخر.", 11); emptyResults.Visible = false; emptyResults.TextAlign = ContentAlignment.MiddleCenter; gameArea.Controls.Add(emptyResults); pane.Controls.Add(gameArea, 0, 3);
  history = new LibraryHistoryToggle { Name = "LibraryHistory", Text = "إظهار الإصدارات السابقة", AutoSize = true, Anchor = AnchorStyles.None, Margin = Padding.Empty, Font = Brand.Font(9), ForeColor = LibraryTheme.Muted, RightToLeft = RightToLeft.Yes, TabIndex = 2 }; pane.Controls.Add(history, 0, 4);
  service = LibraryTheme.Label("LibraryServiceState", "نتحقق من حالة الخدمة…", 9); service.ForeColor = LibraryTheme.Muted; service.TextAlign = ContentAlignment.MiddleCenter; service.RightToLeft = RightToLeft.Yes; pane.Controls.Add(service, 0, 5);
  pane.Controls.Add(preferences, 0, 6);
  // The settings panel shares the content panel with the workspace, and ShowSettings swaps which
  // of the two is visible.
  settings = BuildSettings(); settings.Visible = false; content.Controls.Add(settings);
  // Both filters are guarded by the filtering flag, so list rebuilds made by the code do not set
  // off a nested filter pass.
  preferences.Click += (_, _) => ShowSettings(!settingsOpen); search.TextChanged += (_, _) => { if (!filtering) FilterGames(); }; history.CheckedChanged += (_, _) => { if (!filtering) FilterGames(); };
  // Any folder change cancels a pending restore confirmation, hides the restore button and
  // restarts the debounce. Only user edits raise inputRevision, so a discovery result that arrives
  // after the user has typed will not overwrite the typed path.
  games.SelectedIndexChanged += (_, _) => { if (!filtering) SelectionChanged(); }; folder.TextChanged += (_, _) => { if (restoreConfirming) CancelRestoreConfirmation(); if (!settingPath) inputRevision++; SetRestoreAvailable(false); UpdateActions(); pathDebounce.Stop(); pathDebounce.Start(); }; pathDebounce.Tick += (_, _) => { pathDebounce.Stop(); RefreshRestoreIndicator(); };
  // Copying the chosen location into the folder box counts as a user edit, because settingPath is
  // false here, so inputRevision goes up.
  locations.SelectedIndexChanged += (_, _) => { if (!filtering && locations.SelectedItem != null) { folder.Text = locations.SelectedItem.ToString(); pathHint.Text = "المسار محدد. راجع إصدار اللعبة قبل التثبيت."; } };
  browse.Click += (_, _) => { using (var dialog = new FolderBrowserDialog { Description = "اختر المجلد الرئيسي للعبة", ShowNewFolderButton = false }) if (dialog.ShowDialog(this) == DialogResult.OK) folder.Text = dialog.SelectedPath; };
  // During restore confirmation the install button acts as the confirm button.
  install.Click += async (_, _) => { if (restoreConfirming) await ConfirmRestore(); else await Run(false); };
  // During restore confirmation the restore button acts as the back-out button.
  restore.Click += (_, _) => { if (restoreConfirming) CancelRestoreConfirmation(); else RequestRestore(); };
  manual.LinkClicked += (_, _) => { var destination = manual.Tag as string; if (destination != null) OpenUrl(destination); };
  hints.SetToolTip(browse, "يفتح نافذة لاختيار مجلد اللعبة على جهازك.");
  hints.SetToolTip(install, "يثبّت التعريب في مجلد اللعبة المحدد، ويحفظ نسخة للرجوع.");
  hints.SetToolTip(restore, "يزيل التعريب ويعيد الملفات التي حُفظت قبل تثبيته، بعد تأكيدك داخل الواجهة.");
  hints.SetToolTip(errorDetails, "يعرض تفاصيل المشكلة في نافذة داخل التطبيق.");
  hints.SetToolTip(preferences, "يفتح إعدادات التطبيق هنا.");
  // Works only while the current operation step allows cancelling. The button disables itself so
  // the request cannot be sent twice.
  cancel.Click += (_, _) => { if (busy && cancellable && operation != null) { operation.Cancel(); cancel.Enabled = false; statusDetail.Text = "نوقف التنزيل ونحفظ تقدمك…"; } };
  errorDetails.LinkClicked += (_, _) => { if (lastError != null) using (var dialog = new BrandDialog("تفاصيل المشكلة", lastError.Message, false)) using (new LibraryFormEntrance(dialog)) dialog.ShowDialog(this); };
  // Runs on the UI thread and shows the newest snapshot, if any, clearing it so the same snapshot
  // is not shown twice.
  pulse.Tick += (_, _) => { var latest = Interlocked.Exchange(ref latestProgress, null); if (latest != null) PresentProgress(latest, actions); };
  // Enter in the search box selects the first result when nothing is selected, then moves focus to
  // the list.
  search.KeyDown += (_, e) => { if (e.KeyCode == Keys.Return) { if (games.Items.Count > 0 && games.SelectedIndex < 0) games.SelectedIndex = 0; games.Focus(); e.SuppressKeyPress = true; } };
  games.KeyDown += (_, e) => { if (e.KeyCode == Keys.Return) { folder.Focus(); e.SuppressKeyPress = true; } };
  folder.KeyDown += (_, e) => { if (e.KeyCode == Keys.Return) { install.Focus(); e.SuppressKeyPress = true; } };
  // Ctrl+F jumps to search except during restore confirmation. Escape first cancels a confirmation
  // and otherwise closes the settings view.
  KeyDown += (_, e) => { if (e.Control && e.KeyCode == Keys.F && !restoreConfirming) { search.Focus(); search.SelectAll(); e.SuppressKeyPress = true; } if (e.KeyCode == Keys.Escape && restoreConfirming) { CancelRestoreConfirmation(); e.SuppressKeyPress = true; } else if (e.KeyCode == Keys.Escape && settingsOpen) ShowSettings(false); };
  // Closing is refused while an operation runs, unless the app is restarting for an update. The
  // handler asks the operation to cancel if it can, so the user must close again once the
  // operation has finished.
  FormClosing += (_, e) => {
   if (busy && !applicationRestart) {
    e.Cancel = true;
    if (cancellable && operation != null) operation.Cancel();
    statusDetail.Text = "ننهي الخطوة الحالية بأمان قبل إغلاق التطبيق."; return;
   }
   // Stops discovery and every background call bound to the lifetime token.
   discovery.Cancel(); lifetime.Cancel();
  };
  // Startup is put off until the window is visible. FitWorkingArea first shrinks the window to fit
  // the current screen.
  Shown += (_, _) => { FitWorkingArea(); StartupCompletion = Startup(); search.Focus(); };
  motion = new LibraryWorkspaceMotion(this, viewport);
  // These relayout triggers only act after OnLoad, when scaled sizes are valid.
  viewport.Parent.SizeChanged += (_, _) => { if (layoutScaled) LayoutActions(); }; statusDetail.TextChanged += (_, _) => { if (layoutScaled) LayoutActions(); }; pathHint.TextChanged += (_, _) => { if (layoutScaled) LayoutActions(); };
  // A second Shown handler, which runs after the first because it was subscribed later. It
  // performs the first full layout and then starts the motion object.
  Shown += (_, _) =>
   {
    LayoutActions();
    motion.Initialize();
   };
  actions.SizeChanged += (_, _) => { if (layoutScaled) LayoutActions(); };
  // Completed placeholder, so callers can await StartupCompletion before the window is shown. The
  // Shown handler replaces it.
  StartupCompletion = Task.FromResult(false);
  // Fills the list from the initial catalogue. If exactly one release matches, it is selected
  // straight away.
  CurrentView = "LIBRARY"; AcceptButton = install; FilterGames(); entrance = new LibraryFormEntrance(this);
 }
 /// <summary>
 /// Fixed-size grid helper. A single column or row gets a 100% style, and callers add styles
 /// themselves for grids with more than one.
 /// </summary>
 static TableLayoutPanel Table(int columns, int rows) { var t = new TableLayoutPanel { ColumnCount = columns, RowCount = rows, Dock = DockStyle.Fill, Margin = Padding.Empty, Padding = Padding.Empty, GrowStyle = TableLayoutPanelGrowStyle.FixedSize }; if (columns == 1) t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); if (rows == 1) t.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); return t; }
 /// <summary>
 /// Measures DPI before any Px call scales. For example, at 144 DPI nativeScale is 1.5, so the game
 /// rows become Px(64) = 96 px tall.
 /// </summary>
 protected override void OnLoad(EventArgs e) { base.OnLoad(e); using (var graphics = CreateGraphics()) nativeScale = graphics.DpiX / 96f; layoutScaled = true; games.ItemHeight = Px(64); MinimumSize = new Size(Px(850), Px(620)); workspace.RowStyles[2].Height = Px(132); folderArea.RowStyles[2].Height = 0; workspace.RowStyles[1].Height = Px(games.SelectedItem == null ? 48 : 72); LayoutActions(); }
 /// <summary>
 /// Before OnLoad sets layoutScaled, values pass through unscaled.
 /// </summary>
 int Px(int value) { return layoutScaled ? (int)Math.Round(value * nativeScale) : value; }
 /// <summary>
 /// Keeps a 24 px margin inside the working area and centres the window. For example, with a 728 px
 /// tall working area the height is capped at 704, so the 660 px starting height still fits.
 /// </summary>
 void FitWorkingArea() { var area = Screen.FromControl(this).WorkingArea; MinimumSize = new Size(Math.Min(MinimumSize.Width, area.Width - 24), Math.Min(MinimumSize.Height, area.Height - 24)); Size = new Size(Math.Min(Width, area.Width - 24), Math.Min(Height, area.Height - 24)); Location = new Point(area.Left + (area.Width - Width) / 2, area.Top + (area.Height - Height) / 2); }
 Panel BuildSettings() {
  var panel = new Panel { Name = "LibrarySettingsView", Dock = DockStyle.Fill, BackColor = LibraryTheme.Workspace, Padding = new Padding(0, 28, 0, 0) };
  // Six fixed rows (heading, connection state, update button, two links, back button) followed by
  // a filler row.
  var page = Table(1, 7); foreach (var height in new[] { 60, 60, 60, 48, 48, 76 }) page.RowStyles.Add(new RowStyle(SizeType.Absolute, height)); page.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); panel.Controls.Add(page);
  var heading = LibraryTheme.Label("SettingsTitle", "الإعدادات", 22, true); heading.TextAlign = ContentAlignment.MiddleCenter; page.Controls.Add(heading, 0, 0);
  websiteConnectionState = LibraryTheme.Label("SettingsDescription", "نجهز اتصال التطبيق بالموقع تلقائيًا…", 10);
  websiteConnectionState.RightToLeft = RightToLeft.Yes; websiteConnectionState.TextAlign = ContentAlignment.MiddleCenter; websiteConnectionState.ForeColor = LibraryTheme.Muted;
  page.Controls.Add(websiteConnectionState, 0, 1);
  var updater = new BrandButton { UseWebsiteColors = true, Name = "UpdateApplication", Text = "تحديث التطبيق · ما الجديد؟", Size = new Size(330, 44), Anchor = AnchorStyles.None, Margin = new Padding(0, 0, 0, 8) };
  hints.SetToolTip(updater, "يعرض الإصدار الجديد وميزاته داخل التطبيق. لن يبدأ التحديث إلا عند ضغط حدّث الآن.");
  updater.Click += (_, _) => ShowApplicationUpdates();
 var website = LibraryTheme.ExternalLink("SettingsWebsite", "موقع عرب باتش · \u202Aminelia.com\u202C"); website.TextAlign = ContentAlignment.MiddleCenter; website.Anchor = AnchorStyles.None;
  website.AutoSize = true; website.UseCompatibleTextRendering = true;
  SetExternalDestination(website, "https://minelia.com/", "يفتح موقع عرب باتش في المتصفح."); website.LinkClicked += (_, _) => OpenUrl((string)website.Tag);
var social = LibraryTheme.ExternalLink("SettingsX", "حساب عرب باتش على إكس · \u202A@MineLia\u202C"); social.TextAlign = ContentAlignment.MiddleCenter; social.Anchor = AnchorStyles.None;
  social.AutoSize = true; social.UseCompatibleTextRendering = true;
  SetExternalDestination(social, "https://x.com/MineLia", "يفتح حساب عرب باتش على إكس في المتصفح."); social.LinkClicked += (_, _) => OpenUrl((string)social.Tag);
  var back = new BrandButton { UseWebsiteColors = true, Name = "BackToLibrary", Text = "العودة إلى مكتبة التعريبات", Primary = true, Size = new Size(330, 44), Anchor = AnchorStyles.None, Margin = new Padding(0, 20, 0, 8) }; back.Click += (_, _) => ShowSettings(false);
  page.Controls.Add(updater, 0, 2); page.Controls.Add(website, 0, 3); page.Controls.Add(social, 0, 4); page.Controls.Add(back, 0, 5);
  return panel;
 }
 /// <summary>
 /// Memoized: the first call starts registration, and later calls return the same task. With no
 /// delegate given, AppRegistration.InstallCurrent is used.
 /// </summary>
 public Task ConnectWebsite(Func<string> connect = null) { return websiteConnection ?? (websiteConnection = ConnectWebsiteCore(connect ?? new Func<string>(AppRegistration.InstallCurrent))); }
 async Task ConnectWebsiteCore(Func<string> connect) {
  // Registration runs on the thread pool. Any exception it throws ends in the failure message
  // instead of propagating.
  try { await Task.Run(connect); if (!IsDisposed) websiteConnectionState.Text = "التطبيق مرتبط بالموقع تلقائيًا. افتح أي تعريب من الموقع هنا."; }
  catch { ShowWebsiteConnectionFailure(); }
 }
 public void ShowWebsiteConnectionFailure() {
  if (!IsDisposed) websiteConnectionState.Text = "تعذر تجهيز فتح روابط الموقع. أعد فتح التطبيق للمحاولة؛ يمكنك استخدام المكتبة الآن.";
 }
 /// <summary>
 /// Ignored while an operation runs or a restore is being confirmed. Otherwise it swaps the
 /// workspace and settings visibility and records the view name.
 /// </summary>
 void ShowSettings(bool show) { if (busy || restoreConfirming) return; settingsOpen = show; workspace.Visible = !show; settings.Visible = show; if (show) settings.BringToFront(); else workspace.BringToFront(); CurrentView = show ? "SETTINGS" : "LIBRARY"; UpdateActions(); }
 /// <summary>
 /// The URL is kept in Tag for the click handler and is also written into the accessible
 /// description and the tooltip.
 /// </summary>
 void SetExternalDestination(Control control, string url, string explanation) { control.Tag = url; control.AccessibleDescription = explanation + " " + url; hints.SetToolTip(control, control.AccessibleDescription); }
 async Task Startup() {
  // Runs the three checks concurrently. Each one catches its own failures, so one slow or failing
  // check does not block the others.
  await Task.WhenAll(RefreshState(), RefreshCatalog(), CheckApplicationUpdate());
 }
 async Task CheckApplicationUpdate() {
  if (publicKey == null) return;
  try {
   var update = await Task.Run(ReadApplicationUpdate);
   if (IsDisposed) return;
   applicationUpdate = update;
   updateNotice.Text = "تحديث " + update.Version + " · ما الجديد؟";
   // The notice appears only when the offered version is newer than the literal current version.
   updateNotice.Visible = update.IsNewerThan("0.5.0");
  } catch { }
 }
 /// <summary>Shows the exact final result of an update that already restarted the application.</summary>
 public void ShowApplicationUpdateResult(string message) {
  // Confirmation is cancelled first because cancelling puts the earlier status back. Setting the
  // message afterwards keeps it from being overwritten.
  if (restoreConfirming) CancelRestoreConfirmation();
  status.Text = "تحديث تطبيق عرب باتش";
  statusDetail.Text = message;
 }
 void ShowApplicationUpdates() {
  if (busy || restoreConfirming) return;
  ApplicationUpdateTransaction prepared;
  // The dialog is told whether the service is unknown or under maintenance. Preparation runs on
  // the thread pool through the supplied delegate.
  using (var dialog = new ApplicationUpdateDialog(publicKey, updateTransport, !stateKnown || maintenance, applicationUpdate,
   (offer, token, observe) => Task.Run(() => ApplicationUpdater.Prepare(offer, publicKey, updateTransport, token, observe)))) {
   if (dialog.ShowDialog(this) != DialogResult.OK || dialog.Prepared == null) return;
   prepared = dialog.Prepared;
  }
  // Marks the form busy and locks the inputs while the update helper is launched.
  busy = true; preferences.Enabled = updateNotice.Enabled = search.Enabled = history.Enabled = games.Enabled = false;
  // A null helper raises an error. On success, applicationRestart lets FormClosing pass even
  // though busy is set, and the using block releases the helper handle.
  try { using (var helper = ApplicationUpdater.LaunchHelper(prepared)) if (helper == null) throw new IOException("تعذر بدء مساعد التحديث؛ بقي تطبيقك مفتوحًا."); applicationRestart = true; Close(); }
  catch (Exception error) { busy = false; prepared.CancelPrepared(); search.Enabled = history.Enabled = games.Enabled = true; ShowError(error); UpdateActions(); }
 }
 async Task RefreshState() {
  try {
   var state = await Task.Run(ReadState);
   if (IsDisposed) return;
   // Install stays disabled unless the state is known and the service is not under maintenance.
   stateKnown = true; maintenance = state.Maintenance;
   service.Text = maintenance ? "المثبّت تحت الصيانة\nالتركيب اليدوي متاح في الموقع" : "الخدمة متاحة · المكتبة محدّثة"; service.ForeColor = maintenance ? LibraryTheme.Warning : LibraryTheme.Muted;
  } catch {
   if (IsDisposed) return;
   // When the state cannot be read, install stays blocked, but restore remains possible because
   // Run skips the service check when restoring.
   stateKnown = false; service.Text = "تعذر الاتصال بالخدمة\nالاسترجاع المحفوظ يبقى متاحًا"; service.ForeColor = LibraryTheme.Warning;
  }
  UpdateActions();
 }
 ApplicationUpdate ReadApplicationUpdate() { return updateTransport.Read(publicKey, lifetime.Token); }
 LibraryServiceState ReadState() { return environment.ReadState(); }
 async Task RefreshCatalog() {
  if (publicKey == null) return;
  try {
   var current = await Task.Run(() => environment.Update(publicKey, catalog, lifetime.Token));
   // The new catalogue is discarded while an operation or confirmation is in progress, or if it is
   // not strictly newer. This keeps the list from being swapped under running work.
   if (busy || restoreConfirming || IsDisposed || current.Sequence <= catalog.Sequence) return;
   // The folder draft is saved because FilterGames can run SelectionChanged, which clears the
   // folder box.
   var selected = games.SelectedItem as LibraryRelease; var draft = folder.Text; catalog = current;
   FilterGames(selected == null ? null : catalog.Releases.FirstOrDefault(r => r.Id == selected.Id));
   // The draft is put back only when the same release id is still selected after the rebuild.
   if (selected != null && games.SelectedItem is LibraryRelease next && next.Id == selected.Id) folder.Text = draft;
  } catch { }
 }
 /// <summary>
 /// Returns at once while busy, so the list cannot change under a running operation.
 /// </summary>
 void FilterGames(LibraryRelease chosen = null) {
  if (busy) return;
  var previous = games.SelectedItem as LibraryRelease;
  var filtered = LibrarySearch.Filter(catalog.Releases, search.Text, history.Checked);
  // Chooses the selection in this order: an explicit release, then the previous release matched by
  // id, then the only result. For example, typing until a single game matches selects that game.
  filtering = true; games.BeginUpdate(); try { games.Items.Clear(); games.Items.AddRange(filtered); var retained = chosen ?? (previous == null ? null : Array.Find(filtered, r => r.Id == previous.Id)); games.SelectedItem = retained ?? (filtered.Length == 1 ? filtered[0] : null); } finally { games.EndUpdate(); filtering = false; }
  matches.Text = filtered.Length + " تعريب" + (search.Text.Length > 0 ? " مطابق للبحث" : " متاح في المكتبة");
  emptyResults.Visible = filtered.Length == 0; if (emptyResults.Visible) emptyResults.BringToFront();
  // Resets the workspace when the selected id changes or when either selection is empty. Keeping
  // the same game after a filter leaves the typed folder alone.
  var current = games.SelectedItem as LibraryRelease; if (previous == null || current == null || previous.Id != current.Id) SelectionChanged();
 }
 /// <summary>
 /// Resets the workspace for the newly selected release and starts path discovery. Returns at once
 /// while busy.
 /// </summary>
 void SelectionChanged() {
  if (busy) return;
  if (restoreConfirming) CancelRestoreConfirmation();
  ShowSettings(false);
  // Both counters go up, so discovery results and restore checks still running for the previous
  // game are thrown away.
  discovery.Cancel(); selection++; inputRevision++; lastError = null; errorDetails.Visible = false; progress.Visible = false; percent.Text = "";
  SetRestoreAvailable(false); locations.Items.Clear(); locationArea.Visible = locations.Visible = false; folderArea.RowStyles[2].Height = 0;
  workspace.RowStyles[2].Height = Px(132);
  // inputRevision was already raised above, so this clear is flagged to avoid raising it a second
  // time.
  settingPath = true; folder.Text = ""; settingPath = false;
  var release = games.SelectedItem as LibraryRelease;
  workspace.RowStyles[1].Height = Px(release == null ? 48 : 72);
  manual.Visible = false; manual.Text = ""; manual.Tag = null; manual.AccessibleName = ""; manual.AccessibleDescription = ""; hints.SetToolTip(manual, "");
  if (release != null) {
   var displayGame = PresentationText.Readable((string)release.Template.Root.Attribute("gameName"));
   var manualLabel = "افتح صفحة التركيب اليدوي للعبة " + displayGame + " في الموقع";
   // LTR embedding marks keep the game name readable, and the left-to-right marks around the arrow
   // keep it at the end of the right-to-left sentence.
   manual.Text = "افتح صفحة التركيب اليدوي للعبة \u202A" + displayGame + "\u202C في الموقع \u200E↗\u200E";
   manual.AccessibleName = manualLabel;
   // The page address is a fixed prefix followed by the release template's gameId attribute.
   SetExternalDestination(manual, "https://minelia.com/games/" + (string)release.Template.Root.Attribute("gameId") + "/", manualLabel + "؛ يفتح متصفحك لتنزيل ملفات التركيب اليدوي.");
  }
  if (release == null) { title.Text = "اختر اللعبة للبدء"; title.TextAlign = ContentAlignment.BottomRight; versions.ShowDescription(); pathHint.Text = ""; status.Text = ""; statusDetail.Text = ""; }
  else { title.Text = PresentationText.Readable((string)release.Template.Root.Attribute("gameName")); title.TextAlign = ContentAlignment.BottomLeft; versions.ShowRelease(release); status.Text = "راجع المسار، ثم ثبّت التعريب"; status.ForeColor = LibraryTheme.Text; statusDetail.Text = "نتحقق من نسخة اللعبة ونحفظ ملفات الرجوع تلقائيًا."; }
  UpdateActions();
  // Faults are observed here so a failed discovery does not leave an unobserved task exception.
  _ = Discover().ContinueWith(t => GC.KeepAlive(t.Exception), TaskContinuationOptions.OnlyOnFaulted);
 }
 /// <summary>
 /// Searches for the selected game's folder in the background, waits up to 4.5 seconds, then fills
 /// the folder box or the location list.
 /// </summary>
 async Task Discover() {
  var release = games.SelectedItem as LibraryRelease; if (release == null) return;
  // Only one search runs at a time. If an earlier worker is still running, for example one
  // abandoned after a timeout, the user is pointed to picking the folder by hand.
  if (discoveryWorker != null && !discoveryWorker.IsCompleted) { pathHint.Text = "يمكنك اختيار مجلد اللعبة مباشرة."; return; }
  discovery.Dispose(); discovery = new CancellationTokenSource(); var token = discovery.Token;
  // Counters are captured now so results can be dropped if the selection or the typed path changes
  // before the search finishes.
  int captured = selection, revision = inputRevision; pathHint.Text = "نبحث عن مسار اللعبة… يمكنك اختيار المجلد الآن.";
  try {
    var marker = Path.Combine(cache, "path-" + (string)release.Template.Root.Attribute("gameId") + ".txt");
    // Reads the path saved after the last successful install of this game, but only if the marker
    // file is under 1 KB. Otherwise it passes an empty candidate.
    var last = File.Exists(marker) && new FileInfo(marker).Length < 1024 ? File.ReadAllText(marker) : "";
    // The candidate roots are the remembered path, the application folder and the current
    // directory.
    discoveryWorker = Task.Run(() => environment.Discover(release, new[] { last, AppDomain.CurrentDomain.BaseDirectory, Environment.CurrentDirectory }, token));
    // If the token is cancelled, the delay finishes early as cancelled, which takes the timeout
    // branch. In that case cancelled is true, so no hint is written.
    var completed = await Task.WhenAny(discoveryWorker, Task.Delay(4500, token));
    if (completed != discoveryWorker) {
     var cancelled = token.IsCancellationRequested; discovery.Cancel();
     // The timed-out worker keeps running. Its fault, if any, is observed so it does not go
     // unobserved.
     _ = discoveryWorker.ContinueWith(t => GC.KeepAlive(t.Exception), TaskContinuationOptions.OnlyOnFaulted);
     if (!IsDisposed && captured == selection && !cancelled) pathHint.Text = "اختر المجلد يدويًا للمتابعة."; return;
    }
    // Drops the result if the form is gone, the search was cancelled or another game has been
    // selected.
    var found = await discoveryWorker; if (IsDisposed || token.IsCancellationRequested || captured != selection) return;
    // The single path is written only if the user has not edited the folder since the search
    // began.
    if (found.Length == 1) { if (revision == inputRevision) folder.Text = found[0]; pathHint.Text = "وجدنا المسار. تأكد أنه يخص نسخة اللعبة المطلوبة."; }
    else if (found.Length > 1) { filtering = true; locations.Items.AddRange(found); filtering = false; locationArea.Visible = locations.Visible = true; folderArea.RowStyles[2].Height = Px(60); workspace.RowStyles[2].Height = Px(192); pathHint.Text = "وجدنا أكثر من نسخة. اختر مسار اللعبة المقصودة."; }
    else pathHint.Text = "اختر المجلد الرئيسي الذي يحتوي ملف تشغيل اللعبة.";
   } catch (OperationCanceledException) { }
   catch { if (!IsDisposed && captured == selection) pathHint.Text = "اختر المجلد يدويًا للمتابعة."; }
   // Reached after a success, an empty result or an exception, so the buttons always match the
   // outcome. The timeout and stale-result paths return earlier.
   UpdateActions();
   }
 /// <summary>
 /// Checks in the background whether the chosen folder has a saved restore record for this release.
 /// The answer is applied on the UI thread only if nothing changed in the meantime.
 /// </summary>
 void RefreshRestoreIndicator() {
  if (busy || restoreConfirming) return;
  var release = games.SelectedItem as LibraryRelease; string root = folder.Text; int current = selection, revision = inputRevision;
  if (release == null || string.IsNullOrWhiteSpace(root)) { SetRestoreAvailable(false); return; }
  var task = Task.Run(() => environment.HasRestoreRecord(release, root));
  // Faulted or cancelled checks are ignored, which leaves the restore button hidden as set by the
  // folder edit.
  task.ContinueWith(t => { if (t.Status == TaskStatus.RanToCompletion && !IsDisposed && IsHandleCreated) BeginInvoke((MethodInvoker)(() => { if (!busy && !restoreConfirming && current == selection && revision == inputRevision) SetRestoreAvailable(t.Result); })); });
 }
 void SetRestoreAvailable(bool available) {
  restoreAvailable = available;
  // The null checks let this be called before the restore button and the action grid are built.
  if (restore != null && actions != null) LayoutActions();
 }
 /// <summary>
 /// Guarded against re-entry because resizing rows fires SizeChanged and TextChanged handlers that
 /// call back into this method.
 /// </summary>
 void LayoutActions() {
  if (layoutActionsUpdating) return;
  layoutActionsUpdating = true;
  try {
  restore.Visible = restoreAvailable && !busy;
  restore.Enabled = restore.Visible;
  actions.RowStyles[1].Height = Px(restore.Visible ? 58 : 0);
  int manualHeight = 0;
  if (manual.Visible) {
   // The manual link is word-wrapped to the content width, and its height comes from its preferred
   // size with a minimum of Px(32).
   int width = Math.Max(1, content.ClientSize.Width - content.Padding.Horizontal - manual.Margin.Horizontal);
   var size = manual.GetPreferredSize(new Size(width, 0));
   manual.Size = new Size(width, Math.Max(Px(32), size.Height + Px(8)));
   manualHeight = manual.Height;
  }
  actions.RowStyles[2].Height = manualHeight;
  // Action row height is install 50 plus restore 58 plus 6 spacing, plus the manual link. For
  // example, at scale 1 with restore visible and a 32 px link, the row is 114 + 32 = 146.
  workspace.RowStyles[4].Height = Px(50 + (restore.Visible ? 58 : 0) + 6) + manualHeight;
  workspace.RowStyles[0].Height = Px(restoreConfirming ? 60 : 72);
  pathHint.Visible = !string.IsNullOrEmpty(pathHint.Text);
  // Folder row height is 132 with a hint, 112 with a hint during confirmation, or 88 without a
  // hint, plus 60 when the location list is shown.
  workspace.RowStyles[2].Height = Px(((pathHint.Visible ? (restoreConfirming ? 112 : 132) : 88)) + (locations.Visible ? 60 : 0));
  bool showStatus = !string.IsNullOrEmpty(status.Text), showDetail = !string.IsNullOrEmpty(statusDetail.Text);
  // The whole state block is hidden when there is no status, detail, progress or error to show.
  // The status row grows to 56 during confirmation for the longer question.
  stateArea.Visible = showStatus || showDetail || progress.Visible || errorDetails.Visible; status.Visible = showStatus; statusDetail.Visible = showDetail; stateArea.RowStyles[0].Height = Px(showStatus ? (restoreConfirming ? 56 : 30) : 0);
  stateArea.RowStyles[2].Height = Px(progress.Visible ? 8 : 0); stateArea.RowStyles[3].Height = Px(progress.Visible ? 20 : 0); stateArea.RowStyles[4].Height = Px(errorDetails.Visible ? 20 : 0);
  if (layoutScaled) {
   // Measures the wrapped detail text at the width it will be drawn, so the state block is tall
   // enough without scrolling where it fits.
   int textHeight = statusDetail.Visible ? TextRenderer.MeasureText(statusDetail.Text, statusDetail.Font, new Size(Math.Max(1, content.ClientSize.Width - content.Padding.Horizontal - Px(18)), int.MaxValue), TextFormatFlags.RightToLeft | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding).Height + Px(12) : 0;
   // The state height is the sum of the fixed rows, plus the larger of the measured text and one
   // line of text, plus padding.
   int state = stateArea.Visible ? (int)(stateArea.RowStyles[0].Height + stateArea.RowStyles[2].Height + stateArea.RowStyles[3].Height + stateArea.RowStyles[4].Height) + Math.Max(textHeight, statusDetail.Visible ? statusDetail.Font.Height + Px(6) : 0) + stateArea.Padding.Vertical : 0;
   workspace.RowStyles[3].SizeType = stateArea.Visible ? SizeType.Percent : SizeType.Absolute; workspace.RowStyles[3].Height = stateArea.Visible ? 100 : 0;
   // The settings view uses a fixed Px(380). Otherwise the height is the sum of the workspace rows
   // plus the state block.
   int full = settingsOpen ? Px(380) : (int)(workspace.RowStyles[0].Height + workspace.RowStyles[1].Height + workspace.RowStyles[2].Height + workspace.RowStyles[4].Height) + state;
   var parent = viewport.Parent; int maximum = parent.ClientSize.Height - viewport.Margin.Vertical;
   // Clamped to the space the viewport's parent offers, and never less than 1 px.
   content.Height = Math.Max(1, Math.Min(maximum, full + content.Padding.Vertical));
   // The workspace is placed by hand inside the content padding because it is not docked.
   workspace.Bounds = new Rectangle(content.Padding.Left, content.Padding.Top, Math.Max(1, content.ClientSize.Width - content.Padding.Horizontal), Math.Max(1, content.ClientSize.Height - content.Padding.Vertical));
   // The motion object animates the viewport toward the new height instead of jumping there.
   motion.SetTargetHeight(content.Height);
   statusDetail.UpdateViewport();
  }
  } finally { layoutActionsUpdating = false; }
 }
 /// <summary>
 /// Enters restore confirmation only when a restore record was found for the current release and
 /// folder.
 /// </summary>
 void RequestRestore() {
  var release = games.SelectedItem as LibraryRelease; if (busy || restoreConfirming || !restoreAvailable || release == null || string.IsNullOrWhiteSpace(folder.Text)) return;
  // Records the release and folder to be restored, and the status, so the confirm step can check
  // that neither changed and backing out can restore the view.
  restoreReleaseId = release.Id; restoreRoot = folder.Text; previousStatus = status.Text; previousDetail = statusDetail.Text; previousView = CurrentView; previousStatusColor = status.ForeColor;
  // Discovery and the debounce are stopped so the path cannot change while the user is deciding.
  restoreConfirming = true; discovery.Cancel(); pathDebounce.Stop(); CurrentView = "CONFIRM_RESTORE";
  status.Text = "هل تريد إزالة التعريب وإرجاع ملفات اللعبة الأصلية؟";
  status.ForeColor = LibraryTheme.Warning;
  statusDetail.Text = "سنزيل هذا التعريب ونعيد ملفات اللعبة التي حُفظت قبل تثبيته. اضغط «إزالة التعريب الآن» للمتابعة، أو «تراجع» للإبقاء عليه.";
  install.Text = "إزالة التعريب الآن"; restore.Text = "تراجع"; restore.Primary = false; search.Enabled = history.Enabled = games.Enabled = false;
  // Enter now triggers the back-out button, so the destructive step needs an explicit click on the
  // install button.
  UpdateActions(); AcceptButton = restore; restore.Focus();
 }
 /// <summary>
 /// Leaves confirmation mode, restores the saved status and view, and unlocks the catalogue
 /// controls.
 /// </summary>
 void CancelRestoreConfirmation() {
  if (!restoreConfirming) return;
  restoreConfirming = false; restoreReleaseId = restoreRoot = null;
  status.Text = previousStatus; statusDetail.Text = previousDetail; status.ForeColor = previousStatusColor; CurrentView = previousView;
  restore.Text = RemoveTranslation; restore.Primary = true; AcceptButton = install; search.Enabled = history.Enabled = games.Enabled = true; UpdateActions();
 }
 /// <summary>
 /// Runs the restore only if the selected release and the folder still match what was recorded when
 /// confirmation began. If they differ, it backs out and rechecks.
 /// </summary>
 async Task ConfirmRestore() {
  var release = games.SelectedItem as LibraryRelease;
  if (!restoreConfirming || busy) return;
  if (release == null || release.Id != restoreReleaseId || folder.Text != restoreRoot) { CancelRestoreConfirmation(); RefreshRestoreIndicator(); return; }
  // Confirmation is cleared without bringing back the earlier status, because Run overwrites the
  // status straight away.
  restoreConfirming = false; restoreReleaseId = restoreRoot = null;
  restore.Text = RemoveTranslation; restore.Primary = true; AcceptButton = install;
  await Run(true);
 }
 /// <summary>
 /// Single place that decides which controls are enabled. Install needs a selection, no running
 /// operation and a folder, plus either a pending confirmation or a known service that is not under
 /// maintenance.
 /// </summary>
 void UpdateActions() {
  LibraryRelease release = games.SelectedItem as LibraryRelease;
  bool selected = release != null;
  folder.Enabled = browse.Enabled = selected && !busy && !restoreConfirming;
  preferences.Enabled = updateNotice.Enabled = !busy && !restoreConfirming;
  install.Enabled = selected && !busy && !string.IsNullOrWhiteSpace(folder.Text) && (restoreConfirming || (stateKnown && !maintenance));
  hints.SetToolTip(install, restoreConfirming ? "يبدأ إزالة التعريب وإعادة الملفات المحفوظة لهذه اللعبة." : maintenance ? "التثبيت التلقائي متوقف للصيانة. يمكنك تنزيل ملفات التركيب اليدوي من الموقع." : "يثبّت التعريب في مجلد اللعبة المحدد، ويحفظ نسخة للرجوع.");
  // The label follows the first unmet requirement, in this order: selection, service state,
  // maintenance, folder.
  if (!busy && !restoreConfirming) install.Text = !selected ? "اختر لعبة من المكتبة" : !stateKnown ? "بانتظار الاتصال بالخدمة" : maintenance ? "المثبّت تحت الصيانة" : string.IsNullOrWhiteSpace(folder.Text) ? "اختر مجلد اللعبة أولًا" : "ثبّت التعريب";
  manual.Visible = selected && !restoreConfirming && !busy;
  // When idle, the cancel column is collapsed and the cancel button hidden, undoing any progress
  // that showed them.
  if (!busy) { actions.ColumnStyles[1].Width = 0; cancel.Visible = false; }
  LayoutActions();
 }
 /// <summary>
 /// Handles an activation request. It gets a release id from the arguments, queues it while an
 /// operation runs, and otherwise selects the release, fetching the catalogue first if the id is
 /// unknown.
 /// </summary>
 public void AcceptActivation(string[] args) {
  try {
   var id = PreviewCatalog.Activation(args);
   if (id == null) return;
   if (busy) { QueueActivation(id); return; }
   if (restoreConfirming) CancelRestoreConfirmation();
   var release = catalog.Releases.FirstOrDefault(r => r.Id == id);
   if (release != null) SelectRelease(release);
   else AcceptAfterRefresh(id);
   // The window is raised only when no operation is running.
   if (!busy) { Show(); Activate(); }
  } catch (Exception error) { ShowError(error); }
 }
 /// <summary>
 /// Clears the search and turns on history only if the release is missing from the default
 /// non-history view, so the release ends up in the list.
 /// </summary>
 void SelectRelease(LibraryRelease release) {
  filtering = true; search.Text = "";
  history.Checked = LibrarySearch.Filter(catalog.Releases, "", false).All(r => r.Id != release.Id);
  filtering = false; FilterGames(release);
 }
 /// <summary>
 /// Skips the currently selected id and ids already queued. A ninth distinct id raises an error
 /// that asks the user to finish first.
 /// </summary>
 void QueueActivation(string id) {
  var selected = games.SelectedItem as LibraryRelease;
  if ((selected != null && selected.Id == id) || pending.Contains(id)) return;
  if (pending.Count == 8) throw new IOException("أكمل العملية الحالية قبل فتح تعريبات إضافية.");
  pending.Enqueue(id);
 }
 /// <summary>
 /// async void, so every exception is caught here and shown instead of escaping to the caller.
 /// </summary>
 async void AcceptAfterRefresh(string id) {
  try {
   if (busy) { QueueActivation(id); return; }
   await RefreshCatalog();
   if (IsDisposed) return;
   // Checked again because an operation may have started while the catalogue was being fetched.
   if (busy) { QueueActivation(id); return; }
   var release = catalog.Releases.FirstOrDefault(r => r.Id == id);
   if (release == null) throw new IOException("تعذر جلب هذا الإصدار. تحقق من اتصالك ثم افتح رابط اللعبة مجددًا.");
   SelectRelease(release); Show(); Activate();
  } catch (Exception error) { if (!IsDisposed) ShowError(error); }
 }
 /// <summary>
 /// Runs an install or a restore for the selected release and folder on a worker thread, streams
 /// progress into the UI, and unlocks the form when it finishes.
 /// </summary>
 async Task Run(bool restoring) {
  var release = games.SelectedItem as LibraryRelease; string root = folder.Text;
  // Install needs a known service that is not under maintenance, but restore does not, so it stays
  // possible when the service cannot be reached.
  if (busy || release == null || string.IsNullOrWhiteSpace(root) || (!restoring && (!stateKnown || maintenance))) return;
  busy = true; cancellable = true; operation = new CancellationTokenSource(); discovery.Cancel(); pathDebounce.Stop(); preferences.Enabled = search.Enabled = history.Enabled = games.Enabled = folder.Enabled = browse.Enabled = install.Enabled = restore.Enabled = false; manual.Visible = false; lastError = null; errorDetails.Visible = false; progress.Visible = true; progress.Value = 0; percent.Text = ""; CurrentView = restoring ? "RESTORING" : "INSTALLING"; status.ForeColor = LibraryTheme.Text; status.Text = restoring ? "نجهز استرجاع ملفات اللعبة" : "نجهز تعريب لعبتك"; statusDetail.Text = "كل الخطوات ستظهر هنا. لا تحتاج فتح نافذة أخرى."; LayoutActions(); pulse.Start();
  try {
   // The progress callback runs on the worker thread and only stores the latest snapshot. The
   // pulse timer shows it.
   var result = await Task.Run(() => environment.Run(release, root, cache, restoring, operation.Token, p => Interlocked.Exchange(ref latestProgress, p)));
   // The final snapshot is dropped so a late tick cannot overwrite the result text.
   pulse.Stop(); Interlocked.Exchange(ref latestProgress, null); cancel.Visible = false; progress.Visible = false; percent.Text = "";
   if (result.Success) {
    status.ForeColor = LibraryTheme.Accent; status.Text = restoring ? "استرجعنا ملفات اللعبة" : result.AlreadyInstalled ? "التعريب موجود وجاهز" : "تم تثبيت التعريب"; statusDetail.Text = restoring ? "عادت ملفاتك للحالة المحفوظة قبل هذا التعريب." : PresentationText.Readable(result.Hint); CurrentView = "SUCCESS";
    // Remembers the folder for this game's next discovery. A failure to write the marker is
    // ignored, because the install itself succeeded.
    if (!restoring) { try { Engine.NoLinks(cache); Directory.CreateDirectory(cache); File.WriteAllText(Engine.Safe(cache, "path-" + (string)release.Template.Root.Attribute("gameId") + ".txt"), root); } catch { } }
   } else if (result.Cancelled) { status.Text = "أوقفنا التنزيل"; statusDetail.Text = "تقدر تستكمله من زر التثبيت عندما تكون جاهزًا."; CurrentView = "CANCELLED"; }
   else ShowError(result.Error ?? new IOException("لم تكتمل العملية."));
   // The restore button follows what the run reports, whether it succeeded or not.
   SetRestoreAvailable(result.CanRestore);
      } catch (Exception error) { ShowError(error); } finally {
   // Always unlocks the form and rechecks the restore record. Then it takes one queued id and
   // replays it through AcceptActivation, rebuilding its argument from the fixed install prefix.
   pulse.Stop(); operation.Dispose(); operation = null; busy = false; cancellable = false; search.Enabled = history.Enabled = games.Enabled = true; UpdateActions(); RefreshRestoreIndicator(); if (pending.Count > 0) AcceptActivation(new[] { "minelia://install/" + pending.Dequeue() });
  }
 }
 /// <summary>
 /// A negative percent means an indeterminate check: the bar is clamped to 0 and a checking label
 /// is shown. The cancel column opens to Px(140) only while the current step can be cancelled.
 /// </summary>
 void PresentProgress(LibraryProgress p, TableLayoutPanel actions) { status.Text = p.Title; statusDetail.Text = p.Detail; progress.Visible = true; progress.Value = Math.Max(0, p.Percent); percent.Text = p.Percent < 0 ? "التحقق جارٍ…" : p.Percent + "%"; cancellable = p.CanCancel; cancel.Visible = p.CanCancel; cancel.Enabled = p.CanCancel; actions.ColumnStyles[1].Width = p.CanCancel ? Px(140) : 0; install.Text = p.Title; LayoutActions(); }
 /// <summary>
 /// Keeps the exception for the details link and shows its message in the status area.
 /// </summary>
 void ShowError(Exception error) { lastError = error; status.ForeColor = LibraryTheme.Warning; status.Text = "لم تكتمل العملية"; statusDetail.Text = error.Message; errorDetails.Visible = true; progress.Visible = false; percent.Text = ""; CurrentView = "ERROR"; LayoutActions(); }
 /// <summary>
 /// Opens the address through the shell. A launch failure is shown as an ordinary error.
 /// </summary>
 void OpenUrl(string url) { try { Brand.Browse(url); } catch (Exception error) { ShowError(error); } }
 /// <summary>
 /// Runs once. It cancels background work before disposing the timers, tooltip and token sources.
 /// </summary>
 protected override void Dispose(bool disposing) { if (disposing && !resourcesDisposed) { resourcesDisposed = true; if (motion != null) motion.Dispose(); if (entrance != null) entrance.Dispose(); discovery.Cancel(); lifetime.Cancel(); pulse.Dispose(); pathDebounce.Dispose(); hints.Dispose(); discovery.Dispose(); lifetime.Dispose(); } base.Dispose(disposing); }
}
}
