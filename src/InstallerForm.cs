/*
 * The installer's window for one package: it names the game and both versions, looks for the game
 * folder (the given candidates and the Steam libraries) for at most discoveryMilliseconds, and
 * otherwise shows the Steam steps so the user can paste the path or pick it. Install and Restore
 * run the Engine on a worker thread and show each InstallationProgress. A folder counts as the game
 * only when Matches accepts it, and an engine error is shown in a dialog with the form left usable.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Win32;

namespace SolteBex {
public sealed class InstallerForm:BrandForm {
/// <summary>
/// One text per InstallStage, in the enum's order.
/// </summary>
internal static readonly string[] Stages={"نتحقق من نسخة اللعبة","نراجع التثبيت السابق","نتحقق من حزمة التعريب","نحفظ نسخة الرجوع","نجهّز ملفات التعريب","نعيد فحص اللعبة","نثبّت التعريب","نتحقق من التثبيت","ننهي العملية","نتحقق من نسخة الرجوع","نراجع ملفات اللعبة","نستعيد الملفات الأصلية","نتحقق من الاستعادة"};
readonly Package package;readonly Action<string,bool> preflight;readonly TextBox path;readonly Label hint,status;readonly SteamSteps steps;readonly BrandButton install,restore,browse;readonly BrandProgress progress;bool busy;
public InstallerForm(Package package,string root,int discoveryMilliseconds,Action<string,bool> preflight,string notices){this.package=package;this.preflight=preflight;Name="MineLiaInstaller";Text="عرب باتش | "+package.GameName;ClientSize=new Size(760,640);
var title=Brand.Label(package.GameName,new Rectangle(36,20,688,46),22,Brand.Text,true);
var versions=Brand.Label("نسخة اللعبة: "+package.GameVersion+"   ·   نسخة التعريب: "+package.PatchVersion,new Rectangle(36,68,688,28),11,Brand.Muted);
hint=Brand.Label("",new Rectangle(36,104,688,30),12,Brand.Soft,true);hint.Name="Hint";
steps=new SteamSteps(package.GameName){Bounds=new Rectangle(36,140,688,124),Visible=false};
var address=new FolderSurface{Bounds=new Rectangle(184,276,540,44)};
path=new TextBox{Name="GameFolder",BorderStyle=BorderStyle.None,Bounds=new Rectangle(14,10,512,27),Font=Brand.Font(11f),BackColor=Brand.Panel,ForeColor=Brand.Text,RightToLeft=RightToLeft.No,Text=root??""};address.Controls.Add(path);
browse=new BrandButton{Name="Browse",Text="تصفّح…",Bounds=new Rectangle(36,276,136,44)};
install=new BrandButton{Name="Install",Text=InstallerCopy.Install,Primary=true,Bounds=new Rectangle(404,336,320,48)};
restore=new BrandButton{Name="Restore",Text="استعادة النسخة السابقة",Bounds=new Rectangle(36,336,320,48),Visible=false};
progress=new BrandProgress{Bounds=new Rectangle(36,402,688,8),SoftCorners=true};
status=Brand.Label("",new Rectangle(36,416,688,72),11,Brand.Muted);status.Name="Status";status.TextAlign=ContentAlignment.TopRight;
var reminder=Brand.Label(InstallerCopy.Reminder,new Rectangle(36,500,688,28),10,Brand.Muted);var free=Brand.Label(InstallerCopy.FreeForever,new Rectangle(36,528,688,28),10,Brand.Soft);
// Each link opens its address in the browser; the notices link is there only when notices exist.
var links=new[]{Link("حسابنا على X",InstallerCopy.XProfile,new Rectangle(524,580,200,28)),Link("اطلب تعريب لعبة",InstallerCopy.Requests,new Rectangle(300,580,200,28)),Link("إشعارات المصادر",null,new Rectangle(36,580,240,28))};
links[2].Visible=notices!=null;links[2].Click+=(sender,args)=>{using(var dialog=new BrandDialog("إشعارات المصادر",notices,true))dialog.ShowDialog(this);};
browse.Click+=(sender,args)=>{using(var picker=new FolderPicker(path.Text,package.Executable))if(picker.ShowDialog(this)==DialogResult.OK)path.Text=picker.SelectedPath;};
path.TextChanged+=(sender,args)=>Check();install.Click+=async(sender,args)=>await Run(false);restore.Click+=async(sender,args)=>await Run(true);
// Closing waits for a running install or restore, so the engine is never left mid-swap.
FormClosing+=(sender,args)=>{if(busy)args.Cancel=true;};
Shown+=async(sender,args)=>{if(root==null)await Find(discoveryMilliseconds);else Check();};
Controls.AddRange(new Control[]{title,versions,hint,steps,address,browse,install,restore,progress,status,reminder,free});Controls.AddRange(links);AcceptButton=install;}
Label Link(string text,string url,Rectangle bounds){var link=Brand.Label(text,bounds,10,Brand.Green);link.Font=new Font(link.Font,FontStyle.Underline);link.Cursor=Cursors.Hand;link.TextAlign=ContentAlignment.MiddleCenter;if(url!=null)link.Click+=(sender,args)=>{try{Brand.Browse(url);}catch(Exception error){Show(error);}};return link;}
/// <summary>
/// The search runs off the UI thread and is cancelled after the given time. A path that the user
/// typed in the meantime is kept.
/// </summary>
async Task Find(int milliseconds){hint.Text="نبحث عن مجلد اللعبة…";Task<string[]> search;using(var token=new CancellationTokenSource()){search=Task.Run(()=>Discover(package.Manifest,new string[0],token.Token));await Task.WhenAny(search,Task.Delay(milliseconds));token.Cancel();}if(IsDisposed)return;
var found=search.Status==TaskStatus.RanToCompletion?search.Result:new string[0];if(found.Length>0){if(path.Text.Trim()=="")path.Text=found[0];hint.Text="وجدنا مجلد اللعبة. تأكد منه ثم ثبّت التعريب.";}else{steps.Visible=true;hint.Text="ما لقينا اللعبة تلقائيًا. الصق مسارها أو اختره.";}Check();}
void Check(){restore.Visible=!busy&&new Engine(package).CanRestore(path.Text.Trim());}
/// <summary>
/// Refuses a folder without the game before the engine runs; otherwise calls preflight and the
/// engine on a worker thread, with each progress snapshot passed back to the UI thread.
/// </summary>
async Task Run(bool restoring){var root=path.Text.Trim();if(busy)return;if(!Matches(package.Manifest,root)){steps.Visible=true;hint.Text="هذا المجلد لا يحتوي على ملفات اللعبة. اختَر مجلدها الرئيسي.";return;}
busy=true;install.Enabled=restore.Enabled=browse.Enabled=path.Enabled=false;steps.Visible=false;progress.Value=0;hint.Text=restoring?"نستعيد النسخة السابقة…":"نثبّت التعريب…";
try{Action<InstallationProgress> observer=p=>BeginInvoke(new Action(()=>{progress.Value=p.Percent;status.Text=Stages[(int)p.Stage]+"… "+p.Percent+"%"+(p.FilePath==""?"":"\n"+p.FilePath);}));
var message=await Task.Run(()=>{if(preflight!=null)preflight(root,restoring);var engine=new Engine(package);return restoring?engine.RestoreDetailed(root,observer):engine.InstallDetailed(root,observer);});
progress.Value=100;if(restoring){hint.Text=message;status.Text="";}else{hint.Text=message.StartsWith(InstallerCopy.InstalledTitle)?InstallerCopy.InstalledTitle:InstallerCopy.AlreadyTitle;status.Text=package.CompletionHint+"\n"+InstallerCopy.Finish;}}
catch(Exception error){progress.Value=0;hint.Text="لم تكتمل العملية.";status.Text="";Show(error);}
finally{busy=false;install.Enabled=restore.Enabled=browse.Enabled=path.Enabled=true;Check();}}
void Show(Exception error){using(var dialog=new BrandDialog("لم تكتمل العملية",error.Message))dialog.ShowDialog(this);}
/// <summary>
/// A folder is the game when the executable and every discovery file are there and, when the
/// manifest has UnityInfo, the first two lines of that file are its company and product. Any path
/// error counts as no match.
/// </summary>
public static bool Matches(XDocument manifest,string root){try{var discovery=manifest.Root.Element("Discovery");var unity=discovery.Element("UnityInfo");if(string.IsNullOrWhiteSpace(root)||!File.Exists(Engine.Safe(root,(string)manifest.Root.Attribute("executable")))||discovery.Elements("File").Any(f=>!File.Exists(Engine.Safe(root,(string)f.Attribute("path")))))return false;if(unity==null)return true;
var lines=File.ReadLines(Engine.Safe(root,(string)unity.Attribute("path"))).Take(2).ToArray();return lines.Length==2&&lines[0]==(string)unity.Attribute("company")&&lines[1]==(string)unity.Attribute("product");}catch(Exception){return false;}}
/// <summary>
/// Returns, in order and once each, the candidates and Steam folders that Matches accepts. In each
/// Steam library the game is looked for under steamapps/common, by the package's SteamFolder and by
/// the installdir of its SteamAppId's appmanifest.
/// </summary>
public static string[] Discover(XDocument manifest,IEnumerable<string> candidates,CancellationToken token){string folder=(string)manifest.Root.Attribute("steamFolder")??"",app=(string)manifest.Root.Attribute("steamAppId")??"";var folders=new List<string>(candidates.Where(c=>!string.IsNullOrWhiteSpace(c)));
foreach(var library in SteamLibraries()){token.ThrowIfCancellationRequested();var apps=Path.Combine(library,"steamapps");if(folder!="")folders.Add(Path.Combine(apps,"common",folder));var manifestFile=Path.Combine(apps,"appmanifest_"+app+".acf");if(app!=""&&File.Exists(manifestFile)){var installdir=Regex.Match(File.ReadAllText(manifestFile),"\"installdir\"\\s+\"([^\"]+)\"",RegexOptions.IgnoreCase);if(installdir.Success)folders.Add(Path.Combine(apps,"common",installdir.Groups[1].Value.Replace("\\\\","\\")));}}
var found=new List<string>();foreach(var candidate in folders){token.ThrowIfCancellationRequested();string full;try{full=Path.GetFullPath(candidate).TrimEnd('\\',Path.DirectorySeparatorChar);}catch(Exception){continue;}if(!found.Contains(full,StringComparer.OrdinalIgnoreCase)&&Matches(manifest,full))found.Add(full);}return found.ToArray();}
/// <summary>
/// Steam's own folder comes from the registry on Windows and from the home folder elsewhere; each
/// one also names its other libraries in steamapps/libraryfolders.vdf.
/// </summary>
static IEnumerable<string> SteamLibraries(){var roots=new List<string>();try{roots.Add(Registry.GetValue("HKEY_CURRENT_USER\\Software\\Valve\\Steam","SteamPath",null) as string);}catch(Exception){}var home=Environment.GetEnvironmentVariable("HOME");if(!string.IsNullOrEmpty(home))roots.AddRange(new[]{Path.Combine(home,".steam","steam"),Path.Combine(home,".local","share","Steam")});
var libraries=new List<string>();foreach(var root in roots.Where(r=>!string.IsNullOrEmpty(r)&&Directory.Exists(r))){libraries.Add(root);var vdf=Path.Combine(root,"steamapps","libraryfolders.vdf");try{if(File.Exists(vdf))foreach(Match entry in Regex.Matches(File.ReadAllText(vdf),"\"path\"\\s+\"([^\"]+)\"",RegexOptions.IgnoreCase))libraries.Add(entry.Groups[1].Value.Replace("\\\\","\\"));}catch(IOException){}}return libraries;}
}}
