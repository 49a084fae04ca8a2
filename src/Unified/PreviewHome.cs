/*
 * Shows the home window with the catalog's releases and opens the installer for one release at a
 * time. Button clicks and activation links both end in OpenRelease. It verifies the archive on a
 * worker thread, hides this window while the installer runs modally, then shows the window again.
 * Requests that arrive while busy wait in a queue that OpenRelease drains after each run, and the
 * same busy state blocks closing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace SolteBex.Unified {
 public sealed class PreviewHome:BrandForm {
  /// <summary>
  /// pending holds at most 8 distinct release ids and never the one currently open.
  /// </summary>
  readonly PreviewCatalog catalog;readonly ComboBox games;readonly Label status;readonly BrandButton open;readonly Queue<string> pending=new Queue<string>();
  InstallerForm active;bool opening;public string ActiveRelease{get;private set;}
  public PreviewHome(PreviewCatalog catalog){
   this.catalog=catalog;Name="MineLiaUnifiedPreview";Text="عرب باتش — تجربة التطبيق الموحد";ClientSize=new Size(680,400);StartPosition=FormStartPosition.CenterScreen;
   var title=Brand.Label("عرب باتش.",new Rectangle(30,20,620,52),25,Brand.Soft,true);title.TextAlign=ContentAlignment.MiddleCenter;
   var heading=Brand.Label("كل تعريباتك، من تطبيق واحد",new Rectangle(30,84,620,38),18,Brand.Text,true);heading.TextAlign=ContentAlignment.MiddleCenter;
   var help=Brand.Label("اختَر اللعبة. نجهّز مسارها، وأنت تؤكد التثبيت.",new Rectangle(30,132,620,34),12,Brand.Muted);help.TextAlign=ContentAlignment.MiddleCenter;
   // Items display PreviewRelease.ToString. Index 0 exists because Load rejects an empty catalog.
   games=new ComboBox{Name="PreviewGameList",Bounds=new Rectangle(30,185,620,36),DropDownStyle=ComboBoxStyle.DropDownList,Font=Brand.Font(12),BackColor=Brand.Panel,ForeColor=Brand.Text,RightToLeft=RightToLeft.No};games.Items.AddRange(catalog.Releases);games.SelectedIndex=0;
   open=new BrandButton{Name="OpenLocalization",Text="فتح مثبّت التعريب",Primary=true,Bounds=new Rectangle(30,242,620,52)};
   status=Brand.Label("نسخة تجربة محلية — لم يتغير الموقع أو زر التحميل.",new Rectangle(30,310,620,65),11,Brand.Muted);status.TextAlign=ContentAlignment.MiddleCenter;
   Controls.AddRange(new Control[]{title,heading,help,games,open,status});open.Click+=async(s,e)=>await OpenRelease(((PreviewRelease)games.SelectedItem).Id);
   // Closing is refused while a release is being verified or its installer is open, so the form
   // stays alive under a running OpenRelease.
   FormClosing+=(sender,e)=>{if(opening||active!=null)e.Cancel=true;};
  }
  public string StatusText{get{return status.Text;}}
  public void AcceptActivation(string[]args){
   // A plain launch only brings the current window forward. A link is checked against the catalog
   // first, so unknown ids fail at once. While busy, a request for the open release or one already
   // waiting is dropped; otherwise it is queued, and a ninth waiting request throws. BeginInvoke
   // starts an idle open on a later message-loop turn rather than inside this call.
   try{var id=PreviewCatalog.Activation(args);if(id==null){if(active!=null)active.Activate();else{Show();Activate();}return;}catalog.Find(id);if(opening||active!=null){if(ActiveRelease!=id&&!pending.Contains(id)){if(pending.Count==8)throw new InvalidDataException("قائمة الطلبات ممتلئة. أكمل العملية الحالية أولًا.");pending.Enqueue(id);}if(active!=null)active.Activate();return;}BeginInvoke(new Action(async()=>await OpenRelease(id)));}
   catch(Exception error){ShowError(error);}
  }
  public async System.Threading.Tasks.Task OpenRelease(string id){
   // opening is set before any await, which blocks new opens from clicks or links during
   // verification; a link posted while idle that finds another open already started waits in the
   // queue.
   if(opening||active!=null){if(ActiveRelease!=id&&!pending.Contains(id))pending.Enqueue(id);return;}opening=true;ActiveRelease=id;open.Enabled=games.Enabled=false;status.Text="نتحقق من حزمة التعريب قبل فتحها…";PreviewPayload payload=null;
   // Hashing runs off the UI thread. The installer then runs modally with this window hidden, and
   // active is set for the installer's whole lifetime.
   try{var release=catalog.Find(id);games.SelectedItem=release;payload=await System.Threading.Tasks.Task.Run(()=>catalog.Open(release));Action<string,bool> preflight=(root,restoring)=>SpaceRequirements.Validate(payload.Package,root,restoring,null);using(active=new InstallerForm(payload.Package,null,5000,preflight,release.Notices)){Hide();active.ShowDialog();}status.Text="تقدر تختار تعريبًا آخر، أو تغلق التطبيق.";}
   catch(Exception error){ShowError(error);}
   finally{active=null;if(payload!=null)payload.Dispose();ActiveRelease=null;opening=false;open.Enabled=games.Enabled=true;Show();Activate();}
   // This runs after cleanup, so the next request finds an idle state. Queued ids open one after
   // another, and a failing one is reported by ShowError before the next is tried.
   if(pending.Count>0)await OpenRelease(pending.Dequeue());
  }
  /// <summary>
  /// The dialog is owned by this form, and the status line is replaced before it appears.
  /// </summary>
  void ShowError(Exception error){status.Text="لم تكتمل الخطوة. ملفات اللعبة محفوظة.";using(var message=new BrandDialog("تعذر فتح التعريب",error.Message,false))message.ShowDialog(this);}
 }
}
