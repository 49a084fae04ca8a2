/*
 * Starts the preview as a single-instance Windows Forms app. Main checks any link argument and
 * loads the signed catalog before any window exists. The home form receives the first launch's
 * arguments once it is shown, and each later launch forwards its command line to that same form. A
 * failure during startup ends in one error dialog.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Microsoft.VisualBasic.ApplicationServices;

namespace SolteBex.Unified {
 internal sealed class PreviewApplication:WindowsFormsApplicationBase {
  readonly PreviewCatalog catalog; readonly string[]initial;
  /// <summary>
  /// Single-instance mode makes a second launch raise OnStartupNextInstance in this process instead
  /// of opening another window.
  /// </summary>
  public PreviewApplication(PreviewCatalog catalog,string[]args){this.catalog=catalog;initial=args;IsSingleInstance=true;EnableVisualStyles=true;SaveMySettingsOnExit=false;ShutdownStyle=ShutdownMode.AfterMainFormCloses;}
  /// <summary>
  /// The first launch's request waits for Shown, so the home form is created and on screen before
  /// any installer is opened.
  /// </summary>
  protected override void OnCreateMainForm(){var home=new PreviewHome(catalog);MainForm=home;home.Shown+=delegate{home.AcceptActivation(initial);};}
  protected override void OnStartupNextInstance(StartupNextInstanceEventArgs e){e.BringToForeground=true;((PreviewHome)MainForm).AcceptActivation(e.CommandLine.ToArray());}
 }
 static class PreviewProgram {
  [STAThread] static void Main(string[]args){Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
   try{PreviewCatalog.Activation(args);string key;using(var s=System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Preview.PublicKey.xml"))using(var r=new System.IO.StreamReader(s))key=r.ReadToEnd();var catalog=PreviewCatalog.Load(AppDomain.CurrentDomain.BaseDirectory,key);new PreviewApplication(catalog,args).Run(args);}catch(Exception ex){using(var d=new BrandDialog("تعذر فتح عرب باتش",ex.Message,false))d.ShowDialog();}
  }
 }
}
