/*
 * Starts the standalone installer: reads the embedded package and shows InstallerForm for it. A
 * package that cannot be read ends in one error dialog with the reason.
 */
using System;
using System.Windows.Forms;

namespace SolteBex {
static class InstallerProgram {
[STAThread] static void Main(){Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);Package package;
try{package=Package.Embedded();}catch(Exception ex){using(var d=new BrandDialog("تعذر فتح المثبّت",ex.Message,false))d.ShowDialog();return;}
using(var form=new InstallerForm(package,null,5000,null,null))Application.Run(form);}}
}
