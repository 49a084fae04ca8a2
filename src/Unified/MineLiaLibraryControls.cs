/*
 * Supplies the right-to-left Windows Forms pieces of the translation library screen, along with
 * the search and service-state logic behind them. A scrolling list is wrapped in a viewport next
 * to a custom rail. The rail redraws when the list raises ViewportChanged, and it scrolls the list
 * by page, drag, wheel or accessibility calls. Search filters and sorts releases using attributes
 * read from each release's XML template. The service client downloads a small JSON state document,
 * checks it, and refuses installation while maintenance is flagged. Theme helpers, a status box
 * that keeps its paragraphs right-aligned, and a three-row version summary finish the screen.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Windows.Forms;
using System.Xml.Linq;

namespace SolteBex.Unified
{
    public sealed class LibraryScrollRail : Control
    {
        private readonly LibraryScrollingList list;
        private bool hover, dragging; private int dragOffset, lastTop = -1, lastMaximum = -1, lastHeight = -1;
        /// <summary>
        /// The rail stays subscribed to the list's ViewportChanged for its whole life, and Dispose
        /// removes that handler so the list no longer calls into a disposed rail.
        /// </summary>
        public LibraryScrollRail(LibraryScrollingList list){this.list=list;Name=list.Name+"ScrollRail";Width=12;Dock=DockStyle.Right;TabStop=false;Cursor=Cursors.Hand;BackColor=LibraryTheme.Surface;AccessibleRole=AccessibleRole.ScrollBar;AccessibleName="تمرير قائمة التعريبات";SetStyle(ControlStyles.UserPaint|ControlStyles.ResizeRedraw|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);list.ViewportChanged+=Changed;}
        /// <summary>
        /// Enables the rail only when the list can scroll (LastTopIndex above zero). It caches top
        /// index, maximum and height so that repeated viewport notifications with nothing changed
        /// skip the repaint. An empty list counts as top 0.
        /// </summary>
        private void Changed(object sender,EventArgs e){var next=list.LastTopIndex;var top=list.Items.Count==0?0:list.TopIndex;var capable=next>0;if(Enabled!=capable)Enabled=capable;if(top==lastTop && next==lastMaximum && Height==lastHeight)return;lastTop=top;lastMaximum=next;lastHeight=Height;Invalidate();}
        /// <summary>
        /// Worked example at 96 DPI: Height 208 gives track 200. With 10 visible rows of 40 items
        /// the thumb is 200*10/40=50 (floor 30), so travel is 150. Top 15 of LastTopIndex 30 gives
        /// position 4+150*15/30=79. The width is 5, centred in the 12-pixel rail at x=3. The long
        /// casts keep the products from overflowing int on huge lists.
        /// </summary>
        public Rectangle ThumbBounds{get{var track=Math.Max(1,Height-8);var thumb=Math.Min(track,Math.Max((int)(30*DeviceDpi/96f),(int)((long)track*list.VisibleRows/Math.Max(1,list.Items.Count))));var travel=track-thumb;var position=4+(list.LastTopIndex==0?0:(int)((long)travel*Math.Min(list.TopIndex,list.LastTopIndex)/list.LastTopIndex));var width=Math.Max(4,(int)(5*DeviceDpi/96f));return new Rectangle((Width-width)/2,position,width,thumb);}}
        /// <summary>
        /// Paints only the background when nothing can scroll, so no thumb appears on a list that
        /// fits.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e){e.Graphics.Clear(BackColor);if(list.LastTopIndex==0)return;e.Graphics.SmoothingMode=SmoothingMode.AntiAlias;var bounds=ThumbBounds;using(var path=Brand.Round(bounds,Math.Max(1f,bounds.Width/2f)))using(var brush=new SolidBrush(dragging||hover?LibraryTheme.Muted:LibraryTheme.ScrollThumb))e.Graphics.FillPath(brush,path);}
        protected override void OnMouseEnter(EventArgs e){hover=true;Invalidate();base.OnMouseEnter(e);}
        protected override void OnMouseLeave(EventArgs e){hover=false;Invalidate();base.OnMouseLeave(e);}
        /// <summary>
        /// Pressing on the thumb starts a drag and captures the mouse, so moves outside the rail
        /// still arrive. Pressing above or below the thumb pages by one screen of rows in that
        /// direction.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e){base.OnMouseDown(e);if(e.Button!=MouseButtons.Left||list.LastTopIndex==0)return;var bounds=ThumbBounds;if(bounds.Contains(e.Location)){dragging=true;dragOffset=e.Y-bounds.Top;Capture=true;}else list.ScrollTo(list.TopIndex+(e.Y<bounds.Top?-list.VisibleRows:list.VisibleRows));Invalidate();}
        /// <summary>
        /// Maps the thumb's top back to an index, the inverse of ThumbBounds. Example: Y=100 with
        /// dragOffset 20, travel 150 and LastTopIndex 30 gives round(76*30/150)=15.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e){base.OnMouseMove(e);if(!dragging)return;var travel=Math.Max(1,Height-8-ThumbBounds.Height);list.ScrollTo((int)Math.Round((e.Y-dragOffset-4)*(double)list.LastTopIndex/travel));}
        protected override void OnMouseUp(MouseEventArgs e){dragging=false;Capture=false;Invalidate();base.OnMouseUp(e);}
        /// <summary>
        /// Also ends the drag when capture is taken away without a button release, so the thumb is
        /// not left in the dragging state.
        /// </summary>
        protected override void OnMouseCaptureChanged(EventArgs e){dragging=false;Invalidate();base.OnMouseCaptureChanged(e);}
        protected override void OnMouseWheel(MouseEventArgs e){list.ScrollByWheel(e.Delta);base.OnMouseWheel(e);}
        protected override void Dispose(bool disposing){if(disposing)list.ViewportChanged-=Changed;base.Dispose(disposing);}
        protected override AccessibleObject CreateAccessibilityInstance(){return new ScrollAccessibility(this);}
        private sealed class ScrollAccessibility:ControlAccessibleObject
        {
            private readonly LibraryScrollRail rail;
            public ScrollAccessibility(LibraryScrollRail rail):base(rail){this.rail=rail;}
            /// <summary>
            /// Exposes the top row index as the scrollbar value. A written value that is not an
            /// integer is ignored.
            /// </summary>
            public override string Value{get{return rail.list.TopIndex.ToString();}set{int index;if(int.TryParse(value,out index))rail.list.ScrollTo(index);}}
            public override string DefaultAction{get{return "تمرير لأسفل";}}
            /// <summary>
            /// The default accessible action pages down by one screen of rows.
            /// </summary>
            public override void DoDefaultAction(){rail.list.ScrollTo(rail.list.TopIndex+rail.list.VisibleRows);}
        }
    }

    public sealed class LibraryListViewport:Panel
    {
        public LibraryListViewport(LibraryScrollingList list)
        {
            Dock=DockStyle.Fill;Margin=Padding.Empty;BackColor=LibraryTheme.Surface;
            // The list is added before the rail so that docking places the right-docked rail first
            // and the filled list takes the remaining width.
            list.Dock=DockStyle.Fill;Controls.Add(list);Controls.Add(new LibraryScrollRail(list));
        }
    }
    public sealed class LibraryLocationList:LibraryScrollingList
    {
        public LibraryLocationList(){DrawMode=DrawMode.OwnerDrawFixed;BackColor=LibraryTheme.Surface;}
        /// <summary>
        /// Rejects index -1, which is passed when the list is empty, and any stale index. Selected
        /// rows get a rounded highlight inset by 2 pixels with an 8-pixel radius scaled by DPI.
        /// NoPrefix makes an ampersand in a name draw literally.
        /// </summary>
        protected override void OnDrawItem(DrawItemEventArgs e){if(e.Index<0||e.Index>=Items.Count)return;e.Graphics.Clear(BackColor);e.Graphics.SmoothingMode=SmoothingMode.AntiAlias;if((e.State&DrawItemState.Selected)!=0)using(var path=Brand.Round(Rectangle.Inflate(e.Bounds,-2,-2),8f*e.Graphics.DpiX/96f))using(var fill=new SolidBrush(LibraryTheme.Selection))e.Graphics.FillPath(fill,path);TextRenderer.DrawText(e.Graphics,Items[e.Index].ToString(),Font,Rectangle.Inflate(e.Bounds,-8,0),LibraryTheme.Text,TextFormatFlags.EndEllipsis|TextFormatFlags.HorizontalCenter|TextFormatFlags.NoPrefix|TextFormatFlags.SingleLine|TextFormatFlags.VerticalCenter);}
    }
    public sealed class LibraryHistoryToggle:CheckBox
    {
        public LibraryHistoryToggle(){SetStyle(ControlStyles.UserPaint|ControlStyles.ResizeRedraw|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);Cursor=Cursors.Hand;}
        protected override void OnCheckedChanged(EventArgs e){base.OnCheckedChanged(e);Invalidate();}
        protected override void OnEnabledChanged(EventArgs e){base.OnEnabledChanged(e);Invalidate();}
        /// <summary>
        /// Draws the box at the right edge with the label right-aligned to its left, leaving an
        /// 8-pixel gap scaled by DPI. At 144 DPI the scale is 1.5, so the box is 24 and the gap 12.
        /// The tick's three points are fractions of the box size, so they scale with it.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e){e.Graphics.Clear(Parent==null?LibraryTheme.Surface:Parent.BackColor);e.Graphics.SmoothingMode=SmoothingMode.AntiAlias;var scale=e.Graphics.DpiX/96f;var size=(int)(16f*scale);var label=(int)(8f*scale);var check=new Rectangle(Width-size-1,(Height-size)/2,size,size);using(var path=Brand.Round(check,5f*scale)){using(var fill=new SolidBrush(Checked?LibraryTheme.Accent:LibraryTheme.Field))e.Graphics.FillPath(fill,path);using(var border=new Pen(Focused?LibraryTheme.Accent:LibraryTheme.Border,scale))e.Graphics.DrawPath(border,path);}if(Checked)using(var tick=new Pen(LibraryTheme.Background,1.6f*scale){StartCap=LineCap.Round,EndCap=LineCap.Round})e.Graphics.DrawLines(tick,new[]{new PointF(check.Left+size*.24f,check.Top+size*.52f),new PointF(check.Left+size*.43f,check.Top+size*.70f),new PointF(check.Left+size*.77f,check.Top+size*.30f)});TextRenderer.DrawText(e.Graphics,Text,Font,new Rectangle(0,0,Math.Max(1,check.Left-label),Height),Enabled?ForeColor:LibraryTheme.Muted,TextFormatFlags.NoPrefix|TextFormatFlags.Right|TextFormatFlags.RightToLeft|TextFormatFlags.VerticalCenter|TextFormatFlags.NoPadding);}
    }

    public static class LibrarySearch
    {
        public static LibraryRelease[] Filter(IEnumerable<LibraryRelease> releases,string query,bool history)
        {
            // A null query becomes empty and a query longer than 160 characters is cut to 160. An
            // empty query yields no tokens, so every visible release matches.
            if(query==null||query.Length>160)query=(query??"").Substring(0,Math.Min(160,(query??"").Length));
            // A null separator array splits on whitespace, and every resulting token must match.
            var tokens=query.Split(null as char[],StringSplitOptions.RemoveEmptyEntries);
            // Without history, releases are grouped by gameId and each group keeps its highest
            // version. On a tie the earlier item stays. Releases with no gameId all share the null
            // key and collapse to one.
            var visible=history?releases:releases.GroupBy(r=>(string)r.Template.Root.Attribute("gameId"),StringComparer.Ordinal).Select(group=>group.Aggregate((latest,item)=>CompareVersion(item,latest)>0?item:latest));
            // Each release is matched against its readable game name, its searchNames and its Id,
            // which is included both with hyphens turned into spaces and as is. So "foo-bar" is
            // found by the tokens "foo bar". Matching ignores case and nonspacing marks such as
            // Arabic diacritics. Results are sorted by readable name in the current culture, then
            // by Id ordinally.
            return visible.Where(release=>{var text=PresentationText.Readable((string)release.Template.Root.Attribute("gameName"))+" "+(string)release.Template.Root.Attribute("searchNames")+" "+release.Id.Replace('-',' ')+" "+release.Id;return tokens.All(token=>CultureInfo.InvariantCulture.CompareInfo.IndexOf(text,token,CompareOptions.IgnoreCase|CompareOptions.IgnoreNonSpace)>=0);}).OrderBy(r=>PresentationText.Readable((string)r.Template.Root.Attribute("gameName")),StringComparer.CurrentCultureIgnoreCase).ThenBy(r=>r.Id,StringComparer.Ordinal).ToArray();
        }
        /// <summary>
        /// Compares patchVersion as Version objects, so "1.10" is greater than "1.2". If either
        /// side fails to parse, it falls back to an ordinal comparison of Ids.
        /// </summary>
        private static int CompareVersion(LibraryRelease a,LibraryRelease b){Version av,bv;return Version.TryParse((string)a.Template.Root.Attribute("patchVersion"),out av)&&Version.TryParse((string)b.Template.Root.Attribute("patchVersion"),out bv)?av.CompareTo(bv):StringComparer.Ordinal.Compare(a.Id,b.Id);}
    }
    /// <summary>
    /// Every member is required, so JSON that lacks any of the four makes the serializer throw
    /// rather than leave a default.
    /// </summary>
    [DataContract] public sealed class LibraryServiceState{[DataMember(Name="schema",IsRequired=true)]public string Schema;[DataMember(Name="maintenance",IsRequired=true)]public bool Maintenance;[DataMember(Name="version",IsRequired=true)]public string Version;[DataMember(Name="downloadPage",IsRequired=true)]public string DownloadPage;}
    public static class LibraryService
    {
        /// <summary>
        /// Redirects are not followed, and both connect and read time out after 5 seconds. A status
        /// other than OK that GetResponse returns, a declared length of zero, or one over 4096
        /// bytes raises an IOException. Its message says the service state could not be checked but
        /// restoring files still works. An unknown length (-1) passes here and is bounded in Parse.
        /// </summary>
        public static LibraryServiceState Read(){var request=(System.Net.HttpWebRequest)System.Net.WebRequest.Create("https://minelia.example/software/minelia/library/state.json");request.AllowAutoRedirect=false;request.Timeout=request.ReadWriteTimeout=5000;request.UserAgent="MineLia/0.5.0 (+https://minelia.example)";using(var response=(System.Net.HttpWebResponse)request.GetResponse()){if(response.StatusCode!=System.Net.HttpStatusCode.OK||response.ContentLength==0||response.ContentLength>4096)throw new System.IO.IOException("تعذر التحقق من حالة خدمة التثبيت. استرجاع ملفاتك ما زال متاحًا.");using(var stream=response.GetResponseStream())return Parse(stream);}}
        /// <summary>
        /// Reads in 1024-byte chunks and stops as soon as the total would pass 4096 bytes, so a
        /// 4096-byte body is accepted and 4097 is not. After deserializing, it also requires the
        /// exact schema string, a parseable version and the exact download page before returning.
        /// </summary>
        public static LibraryServiceState Parse(System.IO.Stream input){using(var buffer=new System.IO.MemoryStream()){var bytes=new byte[1024];int read;while((read=input.Read(bytes,0,bytes.Length))>0){if(buffer.Length+read>4096)throw new System.IO.IOException("حالة خدمة غير صالحة.");buffer.Write(bytes,0,read);}buffer.Position=0;var state=(LibraryServiceState)new DataContractJsonSerializer(typeof(LibraryServiceState)).ReadObject(buffer);Version remote;if(state.Schema!="minelia-client-state-v1"||!System.Version.TryParse(state.Version,out remote)||state.DownloadPage!="https://minelia.example/installer/")throw new System.IO.IOException("حالة خدمة غير صالحة.");return state;}}
        /// <summary>
        /// Errors from Read propagate unchanged. Only a valid state with maintenance set produces
        /// this IOException, which points the user to restoring earlier files or installing
        /// manually from the website.
        /// </summary>
        public static void AssertInstallationAvailable(){if(Read().Maintenance)throw new System.IO.IOException("المثبّت التلقائي تحت الصيانة حاليًا. تقدر تسترجع ملفاتك السابقة أو تستخدم التركيب اليدوي من الموقع.");}
    }
    public static class LibraryTheme
    {
        public static readonly Color Background=Brand.Background,Surface=Brand.Panel,Border=ColorTranslator.FromHtml("#1a1e1b"),Workspace=Brand.Panel,Field=Brand.Raised,ScrollThumb=ColorTranslator.FromHtml("#68736b"),Focus=Brand.Green,Wordmark=ColorTranslator.FromHtml("#4cf99f"),WordmarkText=ColorTranslator.FromHtml("#f8f9f8"),Text=Brand.Text,Muted=Brand.Muted,Accent=Brand.Green,Soft=Brand.Soft,Selection=ColorTranslator.FromHtml("#172e1d"),Warning=ColorTranslator.FromHtml("#e4c28e");
        /// <summary>
        /// Builds a left-to-right label that fills its cell with no margin and is aligned
        /// middle-right.
        /// </summary>
        public static Label Label(string name,string text,float size,bool bold=false){var l=Brand.Label(text,Rectangle.Empty,size,Text,bold);l.Name=name;l.Dock=DockStyle.Fill;l.Margin=new Padding(0);l.RightToLeft=RightToLeft.No;l.TextAlign=ContentAlignment.MiddleRight;return l;}
        public static LinkLabel Link(string name,string text){return new LinkLabel{Name=name,Text=text,AutoSize=false,Font=Brand.Font(10f,false),LinkColor=Muted,ActiveLinkColor=Accent,VisitedLinkColor=Muted,DisabledLinkColor=Border,LinkBehavior=LinkBehavior.HoverUnderline,BackColor=Color.Transparent,TextAlign=ContentAlignment.MiddleRight,RightToLeft=RightToLeft.Yes,Cursor=Cursors.Hand};}
        /// <summary>
        /// The arrow is wrapped in left-to-right marks so it keeps its place after the
        /// right-to-left text. The accessible name adds that the link opens the website in the
        /// browser.
        /// </summary>
        public static LinkLabel ExternalLink(string name,string text){var l=Link(name,text+" \u200e↗\u200e");l.LinkBehavior=LinkBehavior.AlwaysUnderline;l.LinkColor=l.VisitedLinkColor=Accent;l.AccessibleName=text+"، يفتح الموقع في المتصفح";return l;}
    }
    public sealed class LibraryStatusText:RichTextBox
    {
        [StructLayout(LayoutKind.Sequential)] private struct ScrollPoint{public int X,Y;}
        [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr handle,int message,IntPtr parameter,ref ScrollPoint point);
        /// <summary>
        /// aligning blocks re-entry while the whole text is reselected. alignmentQueued merges
        /// bursts of text and size changes into one deferred pass.
        /// </summary>
        private bool aligning,alignmentQueued;
        public int AlignmentPasses{get;private set;}
        public int LastHorizontalOffset{get;private set;}
        /// <summary>
        /// Clears the queued flag so that a flag left set under an earlier handle cannot stop
        /// alignment on the new one.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e){alignmentQueued=false;base.OnHandleCreated(e);QueueAlignment();}
        protected override void OnHandleDestroyed(EventArgs e){alignmentQueued=false;base.OnHandleDestroyed(e);}
        /// <summary>
        /// Selecting and re-aligning during a pass can raise TextChanged. That event is swallowed
        /// here, base handler included, so the pass does not queue itself again.
        /// </summary>
        protected override void OnTextChanged(EventArgs e){if(aligning)return;base.OnTextChanged(e);QueueAlignment();}
        protected override void OnSizeChanged(EventArgs e){base.OnSizeChanged(e);QueueAlignment();}
        protected override void WndProc(ref Message message)
        {
            const int wmPrint=0x0317,wmPrintClient=0x0318;
            // When asked to print into a device context passed in WParam, draws the text itself
            // with the same right-to-left word-wrapped layout instead of letting the native
            // control render.
            if((message.Msg==wmPrint||message.Msg==wmPrintClient)&&message.WParam!=IntPtr.Zero)
            {
                using(var graphics=Graphics.FromHdc(message.WParam))
                    TextRenderer.DrawText(graphics,Text,Font,ClientRectangle,ForeColor,BackColor,TextFormatFlags.NoPrefix|TextFormatFlags.Right|TextFormatFlags.RightToLeft|TextFormatFlags.WordBreak|TextFormatFlags.NoPadding);
                return;
            }
            base.WndProc(ref message);
        }
        private void QueueAlignment()
        {
            if(alignmentQueued||aligning||!IsHandleCreated||IsDisposed)return;
            alignmentQueued=true;
            // Posts through the owning form when there is one. BeginInvoke throws
            // InvalidOperationException when that control has no handle, and the flag is then
            // cleared so a later change can queue again.
            try{var owner=FindForm()??(Control)this;owner.BeginInvoke((MethodInvoker)delegate{alignmentQueued=false;AlignParagraphs();});}
            catch(InvalidOperationException){alignmentQueued=false;}
        }
        private void AlignParagraphs()
        {
            if(aligning||!IsHandleCreated||IsDisposed)return;
            aligning=true;
            try
            {
                var selected=SelectionStart;var selectedLength=SelectionLength;
                // Restores the user's selection clamped to the current text. For example, start 50
                // and length 10 on text now 55 long becomes Select(50,5), and a start past the end
                // becomes an empty selection at the end.
                SelectAll();SelectionAlignment=HorizontalAlignment.Right;Select(Math.Min(selected,TextLength),Math.Min(selectedLength,Math.Max(0,TextLength-selected)));
                // Fills the point with the control's scroll position and records its X and a pass
                // count. If X is not zero, the second message writes the point back with X set to
                // 0, scrolling to the horizontal origin.
                var horizontal=new ScrollPoint();SendMessage(Handle,1245,IntPtr.Zero,ref horizontal);AlignmentPasses++;LastHorizontalOffset=horizontal.X;
                if(horizontal.X!=0){horizontal.X=0;SendMessage(Handle,1246,IntPtr.Zero,ref horizontal);}
                Invalidate();
            }
            finally{aligning=false;}
        }
        /// <summary>
        /// Runs a pass at once instead of deferring it, unless a pass is already under way or the
        /// handle is missing.
        /// </summary>
        public void UpdateViewport(){AlignParagraphs();}
    }
    public sealed class LibrarySearchInput:TextBox
    {
        [DllImport("user32.dll",CharSet=CharSet.Unicode)] private static extern IntPtr SendMessage(IntPtr handle,int message,IntPtr parameter,string text);
        public LibrarySearchInput(){TextAlign=HorizontalAlignment.Center;RightToLeft=RightToLeft.Yes;}
        /// <summary>
        /// Sends its message with the prompt text, wrapped in right-to-left marks, to the native
        /// edit window. Because it targets the handle, it is sent again whenever the handle is
        /// recreated.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e){base.OnHandleCreated(e);SendMessage(Handle,5377,new IntPtr(1),"\u200Fابحث باسم اللعبة…\u200F");}
    }

    public sealed class LibraryVersionSummary:TableLayoutPanel
    {
        private readonly Label gameValue,patchValue,sizeValue,gameLabel,patchLabel,sizeLabel,gameSeparator,patchSeparator,sizeSeparator;
        public LibraryVersionSummary()
        {
            Name="SelectedGameVersions";Dock=DockStyle.Fill;Margin=Padding.Empty;ColumnCount=3;RowCount=3;RightToLeft=RightToLeft.No;
            // Column 0 takes the remaining width for values, column 1 is a fixed 14-pixel
            // separator and column 2 sizes to its caption. With layout left-to-right, the captions
            // sit on the right.
            ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100f));ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,14f));ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            for(var i=0;i<RowCount;i++)RowStyles.Add(new RowStyle(SizeType.Percent,100f/RowCount));
            gameValue=Value("GameVersionValue");
            patchValue=Value("PatchVersionValue");
            sizeValue=Value("PatchSizeValue");
            gameLabel=Caption("GameVersionLabel","إصدار اللعبة");
            patchLabel=Caption("PatchVersionLabel","إصدار التعريب");
            sizeLabel=Caption("PatchSizeLabel","حجم التعريب");
            gameSeparator=Separator("GameVersionSeparator");
            patchSeparator=Separator("PatchVersionSeparator");
            sizeSeparator=Separator("PatchSizeSeparator");
            Controls.Add(gameValue,0,0);Controls.Add(gameSeparator,1,0);Controls.Add(gameLabel,2,0);
            Controls.Add(patchValue,0,1);Controls.Add(patchSeparator,1,1);Controls.Add(patchLabel,2,1);
            Controls.Add(sizeValue,0,2);Controls.Add(sizeSeparator,1,2);Controls.Add(sizeLabel,2,2);
            // Starts in description mode, with only the prompt shown.
            ShowDescription();
        }
        /// <summary>
        /// Muted and ellipsized values, with mnemonics off so an ampersand in a version string is
        /// drawn literally.
        /// </summary>
        private static Label Value(string name){var label=LibraryTheme.Label(name,"",10f,false);label.ForeColor=LibraryTheme.Muted;label.AutoEllipsis=true;label.UseMnemonic=false;return label;}
        private static Label Caption(string name,string text){var label=Value(name);label.Text=text;label.AutoSize=true;label.AutoEllipsis=false;label.RightToLeft=RightToLeft.Yes;label.TextAlign=ContentAlignment.MiddleLeft;return label;}
        private static Label Separator(string name){var label=Value(name);label.Text=":";label.AutoEllipsis=false;label.TextAlign=ContentAlignment.MiddleCenter;return label;}
        public void ShowDescription()
        {
            gameLabel.Visible=patchLabel.Visible=patchValue.Visible=sizeLabel.Visible=sizeValue.Visible=false;
            gameSeparator.Visible=patchSeparator.Visible=sizeSeparator.Visible=false;
            sizeValue.Text="";
            // Spans the game value over all three columns and rows so the prompt text uses the
            // whole grid while the other labels are hidden. ShowRelease undoes the spans.
            SetColumnSpan(gameValue,3);
            gameValue.RightToLeft=RightToLeft.Yes;gameValue.TextAlign=ContentAlignment.MiddleLeft;
            SetRowSpan(gameValue,3);
            gameValue.Text="ابحث باسم اللعبة، أو اختر تعريبها من المكتبة.";
        }
        public void ShowRelease(LibraryRelease release)
        {
            // Layout is suspended while spans, visibility and text change together, so the grid
            // recalculates once at ResumeLayout.
            SuspendLayout();
            SetColumnSpan(gameValue,1);SetRowSpan(gameValue,1);
            gameValue.RightToLeft=RightToLeft.No;gameValue.TextAlign=ContentAlignment.MiddleRight;
            gameLabel.Visible=patchLabel.Visible=patchValue.Visible=sizeLabel.Visible=sizeValue.Visible=true;
            gameSeparator.Visible=patchSeparator.Visible=sizeSeparator.Visible=true;
            gameValue.Text=PresentationText.Readable((string)release.Template.Root.Attribute("gameVersion"));
            patchValue.Text=(string)release.Template.Root.Attribute("patchVersion");
            // The size text comes from LibraryOperation.Bytes applied to the release's byte count.
            sizeValue.Text=LibraryOperation.Bytes(release.Bytes);
            ResumeLayout();
        }
    }
}
