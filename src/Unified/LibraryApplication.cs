/*
 * Starts the library as a single-instance Windows Forms app, as PreviewApplication does for the
 * preview: Main reads the embedded public key and the catalogue to start from before any window
 * exists, the home window receives the first launch's arguments once it is shown, and each later
 * launch forwards its command line to that window. A failure during startup ends in one dialog.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.VisualBasic.ApplicationServices;

namespace SolteBex.Unified {
 internal sealed class LibraryApplication:WindowsFormsApplicationBase {
  readonly LibraryCatalog catalog;readonly string key;readonly string[]initial;
  public LibraryApplication(LibraryCatalog catalog,string key,string[]args){this.catalog=catalog;this.key=key;initial=args;IsSingleInstance=true;EnableVisualStyles=true;SaveMySettingsOnExit=false;ShutdownStyle=ShutdownMode.AfterMainFormCloses;}
  protected override void OnCreateMainForm(){var home=new LibraryHome(catalog,key);MainForm=home;home.Shown+=delegate{home.AcceptActivation(initial);};}
  protected override void OnStartupNextInstance(StartupNextInstanceEventArgs e){e.BringToForeground=true;((LibraryHome)MainForm).AcceptActivation(e.CommandLine.ToArray());}
 }
 static class LibraryProgram {
  [STAThread] static void Main(string[]args){Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
   try{string key;using(var s=System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Library.PublicKey.xml"))using(var r=new StreamReader(s))key=r.ReadToEnd();LibraryCatalog catalog;try{catalog=LibraryCatalog.Load(LibraryEnvironment.DefaultCache,key);}catch{catalog=new LibraryCatalog();}new LibraryApplication(catalog,key,args).Run(args);}catch(Exception ex){using(var d=new BrandDialog("تعذر فتح مكتبة التعريبات",ex.Message,false))d.ShowDialog();}
  }
 }
}
