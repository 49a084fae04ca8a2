/*
 * The plain moving parts of the library window: the rounded surface, the list base that tells its
 * rail when the visible rows change, the workspace viewport and the easing of its height, and the
 * short fade-in of a form. Animation runs only when the system allows interface effects.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace SolteBex.Unified {
public sealed class LibrarySurface:FolderSurface {public LibrarySurface(){BackColor=LibraryTheme.Surface;CornerRadius=18;}}
public class LibraryScrollingList:ListBox {
int lastTop=-1,lastCount=-1,lastRows=-1;public event EventHandler ViewportChanged;
public int VisibleRows{get{return Math.Max(1,ClientSize.Height/Math.Max(1,ItemHeight));}}
public int LastTopIndex{get{return Math.Max(0,Items.Count-VisibleRows);}}
public void ScrollTo(int index){if(Items.Count==0)return;TopIndex=Math.Max(0,Math.Min(LastTopIndex,index));Notify();}
/// <summary>
/// One notch (120) moves by the system's wheel lines, upward for a positive delta.
/// </summary>
public void ScrollByWheel(int delta){ScrollTo(TopIndex-delta/120*Math.Max(1,SystemInformation.MouseWheelScrollLines));}
/// <summary>
/// After every message the top row, item count and row count are compared with the last ones, so
/// scrolling, filling and resizing all reach ViewportChanged once.
/// </summary>
protected override void WndProc(ref Message m){base.WndProc(ref m);Notify();}
void Notify(){if(!IsHandleCreated)return;int top=Items.Count==0?0:TopIndex;if(top==lastTop&&Items.Count==lastCount&&VisibleRows==lastRows)return;lastTop=top;lastCount=Items.Count;lastRows=VisibleRows;ViewportChanged?.Invoke(this,EventArgs.Empty);}}
public sealed class LibraryWorkspaceViewport:Panel {public LibraryWorkspaceViewport(){DoubleBuffered=true;}}
public sealed class LibraryWorkspaceMotion:IDisposable {
readonly Form form;readonly Control viewport;readonly Timer timer=new Timer{Interval=15};readonly Stopwatch clock=new Stopwatch();int from,target;bool ready;
public static bool UserAllowsAnimation{get{return SystemInformation.UIEffectsEnabled;}}
public LibraryWorkspaceMotion(Form form,Control viewport){this.form=form;this.viewport=viewport;timer.Tick+=delegate{double n=Math.Min(1,clock.Elapsed.TotalMilliseconds/160);viewport.Height=from+(int)Math.Round((target-from)*(1-Math.Pow(1-n,3)));if(n>=1)timer.Stop();};}
public void Initialize(){ready=true;viewport.Height=target>0?target:viewport.Height;}
/// <summary>
/// Before Initialize, or without animation, the height is set at once; otherwise it eases out over
/// 160 ms from where it stands.
/// </summary>
public void SetTargetHeight(int height){if(height==target&&(timer.Enabled||viewport.Height==height))return;target=height;if(!ready||!UserAllowsAnimation||form.IsDisposed){timer.Stop();viewport.Height=height;return;}from=viewport.Height;clock.Restart();timer.Start();}
public void Dispose(){timer.Stop();timer.Dispose();}}
public sealed class LibraryFormEntrance:IDisposable {
readonly Form form;readonly Timer timer=new Timer{Interval=15};readonly Stopwatch clock=new Stopwatch();
public LibraryFormEntrance(Form form){this.form=form;if(!LibraryWorkspaceMotion.UserAllowsAnimation)return;form.Opacity=0;form.Shown+=Start;timer.Tick+=delegate{double n=Math.Min(1,clock.Elapsed.TotalMilliseconds/140);if(!form.IsDisposed)form.Opacity=n;if(n>=1)timer.Stop();};}
void Start(object sender,EventArgs e){clock.Restart();timer.Start();}
public void Dispose(){timer.Stop();timer.Dispose();form.Shown-=Start;if(!form.IsDisposed)form.Opacity=1;}}
}
