/*
 * Shows the update dialog for the running 0.5.0 app. On Shown it either presents an offer it was
 * given or reads one through the transport on a worker thread. Present then fills the heading,
 * notes and button from a comparison of that offer with 0.5.0. The update button runs
 * PrepareAsync, which passes the shared cancellation token and the Progress callback to the
 * injected prepare delegate; on success it stores Prepared and closes with OK. The working flag
 * ties the close button, FormClosing and Progress together, so that closing during preparation
 * requests cancellation instead of closing.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Xml.Linq;
using System.Reflection;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SolteBex.Unified {
 public sealed class ApplicationUpdateDialog:BrandForm{
  readonly Label heading,state;readonly RichTextBox changes;readonly BrandButton update,close;readonly BrandProgress progress;
  readonly ApplicationUpdateTransport transport;readonly string key;readonly bool maintenance;
  readonly Func<ApplicationUpdate,CancellationToken,Action<long,long>,Task<ApplicationUpdateTransaction>> prepare;
  readonly CancellationTokenSource cancellation=new CancellationTokenSource();
  ApplicationUpdate offer;bool working;bool resourcesDisposed;
  readonly LibraryFormEntrance entrance;
  /// <summary>
  /// Computed once when the type initializes; a missing root or a version attribute other than
  /// "0.5.0" throws, and the first use of the class then fails with a TypeInitializationException.
  /// </summary>
  public static readonly string[] CurrentChanges=ReadCurrentChanges();
  static string[] ReadCurrentChanges(){
   using(var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("Library.ReleaseNotes.xml")){
    var notes=Package.ReadXml(stream);
    if(notes.Root==null||(string)notes.Root.Attribute("version")!="0.5.0")throw new InvalidOperationException("وصف الإصدار لا يطابق التطبيق.");
    return notes.Root.Elements("Change").Select(x=>x.Value).ToArray();
   }
  }
  public ApplicationUpdateTransaction Prepared{get;private set;}
  public ApplicationUpdateDialog(string key,ApplicationUpdateTransport transport,bool maintenance,ApplicationUpdate offer,Func<ApplicationUpdate,CancellationToken,Action<long,long>,Task<ApplicationUpdateTransaction>> prepare){
   this.key=key;this.transport=transport;this.maintenance=maintenance;this.offer=offer;this.prepare=prepare;Name="ApplicationUpdateDialog";Text="تحديث تطبيق عرب باتش";ClientSize=new Size(560,440);BackColor=LibraryTheme.Background;
   heading=LibraryTheme.Label("UpdateHeading","تحديث تطبيق عرب باتش",19,true);heading.Dock=DockStyle.None;heading.Bounds=new Rectangle(24,18,512,45);heading.TextAlign=ContentAlignment.MiddleCenter;
   state=LibraryTheme.Label("UpdateState","نتحقق من أحدث إصدار…",10);state.Dock=DockStyle.None;state.Bounds=new Rectangle(24,68,512,60);state.TextAlign=ContentAlignment.MiddleCenter;state.RightToLeft=RightToLeft.Yes;state.ForeColor=LibraryTheme.Muted;
   var notesLabel=LibraryTheme.Label("UpdateChangesHeading","ما الجديد؟",12,true);notesLabel.Dock=DockStyle.None;notesLabel.Bounds=new Rectangle(24,132,512,32);notesLabel.TextAlign=ContentAlignment.MiddleCenter;
   // Starts with the built-in notes; for example, changes "A" and "B" become "• A\n\n• B". Present
   // may replace them.
   changes=new RichTextBox{Name="UpdateChanges",ReadOnly=true,BorderStyle=BorderStyle.None,BackColor=LibraryTheme.Surface,ForeColor=LibraryTheme.Text,Font=Brand.Font(11),RightToLeft=RightToLeft.Yes,DetectUrls=false,Dock=DockStyle.Fill,Text="• "+string.Join("\n\n• ",CurrentChanges)};
   var notes=new LibrarySurface{Name="UpdateNotesSurface",CornerRadius=18,Padding=new Padding(14),Bounds=new Rectangle(24,170,512,155)};notes.Controls.Add(changes);
   progress=new BrandProgress{SoftCorners=true,Name="ApplicationUpdateProgress",FillColor=LibraryTheme.Accent,TrackColor=LibraryTheme.Surface,Bounds=new Rectangle(24,334,512,7),Visible=false};
   update=new BrandButton{UseWebsiteColors=true,Name="ApplicationUpdateNow",Text="حدّث الآن",Primary=true,Bounds=new Rectangle(204,356,332,48),Enabled=false};close=new BrandButton{UseWebsiteColors=true,Name="ApplicationUpdateClose",Text="لاحقًا",Bounds=new Rectangle(24,356,164,48)};
   Controls.AddRange(new Control[]{heading,state,notesLabel,notes,progress,update,close});
   var consent=LibraryTheme.Label("ApplicationUpdateConsent","لن يبدأ التحديث إلا بموافقتك. إعادة الفتح بعد التحقق من الملفات.",9);
   consent.Dock=DockStyle.None;consent.Bounds=new Rectangle(24,409,512,25);consent.TextAlign=ContentAlignment.MiddleCenter;Controls.Add(consent);
   // While preparing, this only requests cancellation and disables itself; the form stays open
   // until PrepareAsync's catch clears working.
   close.Click+=(_,__)=>{if(working){state.Text="نوقف تجهيز التحديث. ستبقى نسختك الحالية مفتوحة.";close.Enabled=false;cancellation.Cancel();}else Close();};
   update.Click+=async(_,__)=>await PrepareAsync().ConfigureAwait(true);
   // A close request during preparation is refused and turned into cancellation, so the form
   // outlives the prepare task until PrepareAsync resets working.
   FormClosing+=(_,e)=>{if(working){e.Cancel=true;cancellation.Cancel();}};
   // A supplied offer skips the network check.
   Shown+=async(_,__)=>{if(offer!=null)Present();else await CheckAsync().ConfigureAwait(true);};
   entrance=new LibraryFormEntrance(this);
  }
  /// <summary>
  /// A null key is thrown on purpose so that it lands in the same fallback message as a failed
  /// read. Read runs on the thread pool and ConfigureAwait(true) resumes on the UI thread. Any
  /// exception, including cancellation from Dispose, is swallowed, and the UI is touched only if
  /// the form still exists.
  /// </summary>
  async Task CheckAsync(){try{var key=this.key;if(key==null)throw new InvalidOperationException();this.offer=await Task.Run(()=>transport.Read(key,cancellation.Token)).ConfigureAwait(true);if(!IsDisposed)Present();}catch{if(!IsDisposed){state.Text="تعذر التحقق من التحديث الآن. هذه ميزات نسختك 0.5.0.";update.Enabled=false;}}}
  /// <summary>
  /// Notes are replaced only when the offer is newer than 0.5.0 or exactly 0.5.0; an older offer
  /// leaves the built-in notes. In maintenance a newer offer shows a disabled button with the
  /// maintenance text.
  /// </summary>
  void Present(){bool newer=offer.IsNewerThan("0.5.0");heading.Text=newer?"يتوفر تحديث "+offer.Version:"تطبيق عرب باتش 0.5.0";if(newer||offer.Version=="0.5.0")changes.Text="• "+string.Join("\n\n• ",offer.Changes);state.Text=newer?(maintenance?"التحديث متاح، وتنزيله متوقف حاليًا للصيانة.":"نسختك 0.5.0 ← الإصدار الجديد "+offer.Version+"\nسنحفظ نسختك السابقة ثم نعيد فتح التطبيق بعد التحقق."):"أنت تستخدم أحدث إصدار متاح من التطبيق.";update.Text=maintenance&&newer?"التنزيل تحت الصيانة":"حدّث الآن";update.Enabled=newer&&!maintenance;}
  /// <summary>
  /// Re-entry and non-newer offers are ignored. working is cleared before Close so FormClosing lets
  /// the form go. After a cancellation the token source stays cancelled, so retry is enabled only
  /// for other failures.
  /// </summary>
  async Task PrepareAsync(){if(working||offer==null||!offer.IsNewerThan("0.5.0")||maintenance)return;working=true;update.Enabled=false;close.Text="إلغاء التنزيل";progress.Visible=true;state.Text="ننزل تحديث التطبيق ونتحقق من ملفاته…";try{Prepared=await prepare(offer,cancellation.Token,Progress);working=false;DialogResult=DialogResult.OK;Close();}catch(Exception exception){working=false;progress.Visible=false;close.Enabled=true;close.Text="إغلاق";state.Text=exception is OperationCanceledException?"أُوقف التحديث. نسختك الحالية وملفاتك لم تتغير.":exception.Message;update.Text="إعادة المحاولة";update.Enabled=!cancellation.IsCancellationRequested;}}
  /// <summary>
  /// The callback may come from any thread, so the update is posted to the UI thread, and late
  /// calls after working ends are dropped. For example, done=50 and total=200 gives 25; total=0
  /// divides by 1, and the result is capped at 100.
  /// </summary>
  void Progress(long done,long total){if(IsDisposed||!IsHandleCreated)return;BeginInvoke((MethodInvoker)(()=>{if(!IsDisposed&&working){progress.Value=(int)Math.Min(100L,done*100L/Math.Max(1L,total));state.Text="تنزيل تحديث التطبيق: "+LibraryOperation.Bytes(done)+" من "+LibraryOperation.Bytes(total);}}));}
  /// <summary>
  /// resourcesDisposed makes repeated Dispose calls harmless. An in-flight check or prepare is
  /// cancelled before the token source is disposed.
  /// </summary>
  protected override void Dispose(bool disposing){if(disposing&&!resourcesDisposed){resourcesDisposed=true;if(entrance!=null)entrance.Dispose();cancellation.Cancel();cancellation.Dispose();}base.Dispose(disposing);}
 }
}
