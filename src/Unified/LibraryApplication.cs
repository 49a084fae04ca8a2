/*
 * Starts the library as a single-instance Windows Forms app, as PreviewApplication does for the
 * preview: Main reads the embedded public key and the catalogue to start from before any window
 * exists, the home window receives the first launch's arguments once it is shown, and each later
 * launch forwards its command line to that window. A failure during startup ends in one dialog.
 * Before any window, a helper run applies an application update and ends; otherwise the result of
 * an update that restarted the app, or of reconciling an unfinished one, is shown once the window
 * is up, and the window then connects the website.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.VisualBasic.ApplicationServices;

namespace SolteBex.Unified {
 internal sealed class LibraryApplication:WindowsFormsApplicationBase {
  readonly LibraryCatalog catalog;readonly string key;readonly string[]initial;readonly string notice;
  public LibraryApplication(LibraryCatalog catalog,string key,string[]args,string notice){this.catalog=catalog;this.key=key;initial=args;this.notice=notice;IsSingleInstance=true;EnableVisualStyles=true;SaveMySettingsOnExit=false;ShutdownStyle=ShutdownMode.AfterMainFormCloses;}
  protected override void OnCreateMainForm(){var home=new LibraryHome(catalog,key);MainForm=home;home.Shown+=delegate{if(notice!=null)home.ShowApplicationUpdateResult(notice);home.ConnectWebsite();home.AcceptActivation(initial);};}
  protected override void OnStartupNextInstance(StartupNextInstanceEventArgs e){e.BringToForeground=true;((LibraryHome)MainForm).AcceptActivation(e.CommandLine.ToArray());}
 }
 static class LibraryProgram {
  [STAThread] static void Main(string[]args){Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
   try{string key;using(var s=System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Library.PublicKey.xml"))using(var r=new StreamReader(s))key=r.ReadToEnd();if(ApplicationUpdater.IsApply(args)){ApplicationUpdater.Apply(args[1],key);return;}
    string notice,result=null;try{result=ApplicationUpdater.ResultId(args);notice=result!=null?ApplicationUpdater.Transaction(result,key).Acknowledge(System.Reflection.Assembly.GetExecutingAssembly().Location,"0.5.0"):ApplicationUpdater.Reconcile(key);}catch(Exception ex){notice=ex.Message;}
    LibraryCatalog catalog;try{catalog=LibraryCatalog.Load(LibraryEnvironment.DefaultCache,key);}catch{catalog=new LibraryCatalog();}new LibraryApplication(catalog,key,result!=null?new string[0]:args,notice).Run(args);}catch(Exception ex){using(var d=new BrandDialog(ApplicationUpdater.IsApply(args)?"تعذر إكمال تحديث التطبيق":"تعذر فتح مكتبة التعريبات",ex.Message,false))d.ShowDialog();}
  }
 }
}
