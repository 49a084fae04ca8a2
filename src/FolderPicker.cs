/*
 * Shows a dialog where the user browses drives in a lazily filled tree or types a path, and
 * accepts a folder only when the game's executable is found in it. Each drive or folder node
 * starts with one untagged placeholder child, which is swapped for its real subfolders when the
 * node is first expanded. Selecting a node copies its path into the text box. The choose button
 * checks that text and closes with OK. Path errors go to the hint label instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace SolteBex {
public sealed class FolderPicker:BrandForm {
/// <summary>
/// SelectedPath stays null unless the choose check succeeds, so callers should read it only after
/// an OK result.
/// </summary>
public string SelectedPath{get;private set;}readonly TreeView folders;readonly TextBox path;readonly Label hint;readonly BrandButton choose;
public FolderPicker(string current,string executable){Text="عرب باتش | اختَر مجلد اللعبة";ClientSize=new Size(660,500);var heading=Brand.Label("وين مثبّت اللعبة؟",new Rectangle(28,20,604,43),22,Brand.Text,true);
hint=Brand.Label("اختَر مجلد اللعبة الرئيسي.",new Rectangle(28,68,604,32),11,Brand.Muted,false);
var address=new FolderSurface{Bounds=new Rectangle(28,116,604,44)};
path=new TextBox{BorderStyle=BorderStyle.None,Bounds=new Rectangle(14,10,576,27),Font=Brand.Font(11f,false),BackColor=Brand.Panel,ForeColor=Brand.Text,RightToLeft=RightToLeft.No};address.Controls.Add(path);
folders=new TreeView{Bounds=new Rectangle(28,176,604,228),BackColor=Brand.Panel,ForeColor=Brand.Text,BorderStyle=BorderStyle.None,Font=Brand.Font(11f,false),HideSelection=false,FullRowSelect=true,ShowLines=false,ItemHeight=30,LineColor=Brand.Muted};
// The placeholder child has no Tag, which is how BeforeExpand tells a node that has not been
// loaded from one whose children are real folders.
foreach(var drive in Environment.GetLogicalDrives()){var node=new TreeNode(drive){Tag=drive};node.Nodes.Add("…");folders.Nodes.Add(node);}
// A node loads only once: after loading it has zero children or real tagged ones, so later
// expansions return early. If listing fails, the placeholder is already cleared, so the node stays
// empty on later expansions.
folders.BeforeExpand+=(sender,args)=>{var node=args.Node;if(node.Nodes.Count!=1||node.Nodes[0].Tag!=null)return;node.Nodes.Clear();
// Subfolders are sorted by full path and capped at the first 1500, so very large folders show only
// part of their children.
try{foreach(var item in Directory.EnumerateDirectories((string)node.Tag).OrderBy(x=>x).Take(1500)){
// Hidden, system and reparse-point folders are skipped. An exception from any entry ends the whole
// listing, and it is reported through the handlers below.
FileAttributes attributes=File.GetAttributes(item);if((attributes&(FileAttributes.Hidden|FileAttributes.System|FileAttributes.ReparsePoint))!=0)continue;
var child=new TreeNode(Path.GetFileName(item)){Tag=item};child.Nodes.Add("…");node.Nodes.Add(child);}}
catch(IOException){hint.Text="ما قدرنا نفتح هالمجلد. جرّب مجلد ثاني.";}
catch(UnauthorizedAccessException){hint.Text="ما عندك صلاحية تفتح هالمجلد.";}};
folders.AfterSelect+=(sender,args)=>path.Text=(string)folders.SelectedNode.Tag;
choose=new BrandButton{Text="هذا مجلد اللعبة",Primary=true,Bounds=new Rectangle(352,432,280,44)};
var back=new BrandButton{Text="رجوع",Bounds=new Rectangle(28,432,128,44)};
// Path.GetFullPath resolves relative text against the current directory. The folder is accepted
// only if the file at Engine.Safe(selected, executable) exists.
choose.Click+=(sender,args)=>{try{string selected=Path.GetFullPath(path.Text);
if(!File.Exists(Engine.Safe(selected,executable))){hint.Text="ما لقينا ملف تشغيل اللعبة هنا. اختَر مجلدها الرئيسي.";return;}
SelectedPath=selected;DialogResult=DialogResult.OK;Close();}
catch(Exception exception) when(exception is ArgumentException||exception is NotSupportedException||exception is IOException||exception is UnauthorizedAccessException){hint.Text="ما قدرنا نستخدم هالمسار. اختَر مجلد اللعبة الأصلي.";}};
back.Click+=(sender,args)=>{DialogResult=DialogResult.Cancel;Close();};
// The starting path is filled in last. Enter triggers choose and Escape triggers back.
Controls.AddRange(new Control[]{heading,hint,address,folders,choose,back});path.Text=current;AcceptButton=choose;CancelButton=back;}
}}
