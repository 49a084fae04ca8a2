/*
 * Custom-painted Windows Forms controls that draw a two-part wordmark, each part in its own theme
 * color, and an owner-drawn list of releases shown as rounded cards. Each wordmark measures its
 * parts and places them side by side, so measuring and drawing must use the same font and format.
 * On each selection change the list restarts a 15 ms timer, eases a progress value over 120 ms,
 * and repaints only the selected card until the easing ends.
 */
namespace SolteBex.Unified {
    using System;
    using System.Diagnostics;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.Drawing.Text;
    using System.Windows.Forms;

    public sealed class LibraryWordmark : Control {
        public LibraryWordmark() {
            Font=new Font("Arial",21f,FontStyle.Bold);
            SetStyle(ControlStyles.UserPaint|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);
        }
        protected override void OnPaint(PaintEventArgs e) {
            var flags=TextFormatFlags.SingleLine|TextFormatFlags.VerticalCenter|TextFormatFlags.NoPadding;
            // The first part's measured width becomes the left edge of the second part's
            // rectangle. NoPadding on both calls keeps the two parts joined without a visible
            // seam.
            var first=TextRenderer.MeasureText(e.Graphics,"Arab",Font,Size.Empty,flags).Width;
            TextRenderer.DrawText(e.Graphics,"Arab",Font,ClientRectangle,LibraryTheme.WordmarkText,flags);
            // Math.Max keeps the width at least 1 when the control is narrower than the first
            // part.
            TextRenderer.DrawText(e.Graphics,"Patch.",Font,new Rectangle(first,0,Math.Max(1,Width-first),Height),LibraryTheme.Wordmark,flags);
        }
    }

    public sealed class LibraryArabicWordmark : Control {
        public LibraryArabicWordmark() {
            Text="\u0639\u0631\u0628 \u0628\u0627\u062a\u0634.";AccessibleName=Text;AccessibleRole=AccessibleRole.StaticText;
            Font=new Font("Tahoma",21f,FontStyle.Bold,GraphicsUnit.Point);TabStop=false;
            SetStyle(ControlStyles.UserPaint|ControlStyles.ResizeRedraw|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);
        }
        /// <summary>
        /// Sums the same three widths and the DPI-scaled 7 px gap that OnPaint uses, rounded up, so
        /// a control this wide paints with start at 0; at 144 DPI the gap is 7*144/96 = 10.5 px.
        /// </summary>
        public int RequiredWidth {
            get {
                using(var g=CreateGraphics())using(var format=WordFormat()){
                    var first=g.MeasureString("\u0639\u0631\u0628",Font,int.MaxValue,format).Width;
                    return (int)Math.Ceiling(first+g.MeasureString("\u0628\u0627\u062a\u0634",Font,int.MaxValue,format).Width+g.MeasureString(".",Font,int.MaxValue,format).Width+7f*g.DpiX/96f);
                }
            }
        }
        /// <summary>
        /// Returns a new clone on each call because every caller disposes it. GenericTypographic
        /// drops the default padding, and NoWrap keeps each word on one line.
        /// </summary>
        static StringFormat WordFormat() {
            var format=(StringFormat)StringFormat.GenericTypographic.Clone();
            format.FormatFlags|=StringFormatFlags.DirectionRightToLeft|StringFormatFlags.NoWrap;
            format.LineAlignment=StringAlignment.Center;
            return format;
        }
        protected override void OnPaint(PaintEventArgs e) {
            e.Graphics.TextRenderingHint=TextRenderingHint.AntiAliasGridFit;
            using(var format=WordFormat())using(var accent=new SolidBrush(LibraryTheme.Wordmark))using(var text=new SolidBrush(LibraryTheme.WordmarkText)){
                var first=e.Graphics.MeasureString("\u0639\u0631\u0628",Font,int.MaxValue,format).Width;
                var second=e.Graphics.MeasureString("\u0628\u0627\u062a\u0634",Font,int.MaxValue,format).Width;
                var dot=e.Graphics.MeasureString(".",Font,int.MaxValue,format).Width;
                var gap=7f*e.Graphics.DpiX/96f;
                // Layout runs from the right edge: the first word sits flush right, the gap comes
                // next, then the second word, with the dot leftmost. Clamping at 0 pins the dot to
                // the left edge on a narrow control. The extra 1 px on each rectangle stops
                // rounding from clipping a glyph.
                var start=Math.Max(0f,Width-first-second-dot-gap);
                e.Graphics.DrawString(".",Font,accent,new RectangleF(start,0f,dot+1f,Height),format);
                e.Graphics.DrawString("\u0628\u0627\u062a\u0634",Font,accent,new RectangleF(start+dot,0f,second+1f,Height),format);
                e.Graphics.DrawString("\u0639\u0631\u0628",Font,text,new RectangleF(Width-first,0f,first+1f,Height),format);
            }
        }
    }

    public sealed class LibraryGameList : LibraryScrollingList {
        /// <summary>
        /// Null defers to LibraryWorkspaceMotion.UserAllowsAnimation; true or false forces
        /// animation on or off.
        /// </summary>
        public bool? AnimationOverride;
        public bool SelectionAnimationRunning { get { return selectionTimer.Enabled; } }
        /// <summary>
        /// Incremented on every tick and never reset.
        /// </summary>
        public int SelectionFrames { get; private set; }
        Font titleFont=Brand.Font(11f,true),versionFont=Brand.Font(9f,false);
        Timer selectionTimer=new Timer{Interval=15};
        Stopwatch selectionClock=new Stopwatch();
        /// <summary>
        /// 1 means the full selection color; it stays 1 whenever no animation runs.
        /// </summary>
        float selectionProgress=1f;
        public LibraryGameList() {
            Name="LibraryGame";AccessibleName="قائمة التعريبات";
            DrawMode=DrawMode.OwnerDrawFixed;ItemHeight=64;IntegralHeight=false;BorderStyle=BorderStyle.None;BackColor=LibraryTheme.Surface;ForeColor=LibraryTheme.Text;Font=titleFont;
            HorizontalScrollbar=false;RightToLeft=RightToLeft.No;
            // Ease-out cubic: n = elapsed/120 ms capped at 1, and progress = 1-(1-n)^3, so at 60
            // ms n = 0.5 and progress = 0.875. The timer and clock stop once n reaches 1.
            selectionTimer.Tick+=delegate{double n=Math.Min(1,selectionClock.Elapsed.TotalMilliseconds/120);selectionProgress=(float)(1-Math.Pow(1-n,3));SelectionFrames++;if(SelectedIndex>=0&&IsHandleCreated)Invalidate(GetItemRectangle(SelectedIndex));if(n>=1){selectionTimer.Stop();selectionClock.Stop();}};
        }
        protected override void OnSelectedIndexChanged(EventArgs e) {
            // Resetting first means that clearing the selection, or selecting before the handle
            // exists, paints at full color with no animation.
            selectionTimer.Stop();selectionClock.Stop();selectionProgress=1f;
            if(SelectedIndex>=0&&IsHandleCreated&&(AnimationOverride??LibraryWorkspaceMotion.UserAllowsAnimation)){selectionProgress=0f;selectionClock.Restart();selectionTimer.Start();}
            base.OnSelectedIndexChanged(e);
        }
        /// <summary>
        /// Blends each channel from Surface toward Selection, starting 70% of the way there. A red
        /// of 240 blending to 40 at progress 0 gives 240-200*0.7 = 100. The result is opaque.
        /// </summary>
        Color SelectionColor(){float t=.70f+.30f*selectionProgress;var rest=LibraryTheme.Surface;var on=LibraryTheme.Selection;return Color.FromArgb((int)(rest.R+(on.R-rest.R)*t),(int)(rest.G+(on.G-rest.G)*t),(int)(rest.B+(on.B-rest.B)*t));}
        protected override void OnDrawItem(DrawItemEventArgs e) {
            if(e.Index<0||e.Index>=Items.Count)return;
            var release=(LibraryRelease)Items[e.Index];
            var selected=(e.State&DrawItemState.Selected)!=0;
            // The page color goes down first because the rounded card leaves its corners
            // uncovered.
            using(var page=new SolidBrush(LibraryTheme.Surface))e.Graphics.FillRectangle(page,e.Bounds);
            float s=e.Graphics.DpiX/96f;e.Graphics.SmoothingMode=SmoothingMode.AntiAlias;
            // The card is inset 3 px with a 13 px radius, both DPI-scaled. Only the selected card
            // is filled, but a focused card gets a ring either way.
            var card=Rectangle.Inflate(e.Bounds,-(int)(3*s),-(int)(3*s));using(var path=Brand.Round(card,13*s)){if(selected)using(var fill=new SolidBrush(SelectionColor()))e.Graphics.FillPath(fill,path);if((e.State&DrawItemState.Focus)!=0)using(var ring=new Pen(LibraryTheme.Focus,s))e.Graphics.DrawPath(ring,path);}
            // With ItemHeight 64, 64/6 = 10, so the inset is 10 px.
            var inset=Math.Max(10,ItemHeight/6);
            var titleRect=new Rectangle(e.Bounds.X+inset,e.Bounds.Y+7,e.Bounds.Width-inset*2,ItemHeight/2);
TextRenderer.DrawText(e.Graphics,PresentationText.Readable((string)release.Template.Root.Attribute("gameName")),titleFont,titleRect,LibraryTheme.Text,TextFormatFlags.EndEllipsis|TextFormatFlags.HorizontalCenter|TextFormatFlags.NoPrefix|TextFormatFlags.SingleLine|TextFormatFlags.VerticalCenter);
	            var versionRect=new Rectangle(titleRect.X,e.Bounds.Y+ItemHeight/2,titleRect.Width,ItemHeight/2-4);
// The version sits between left-to-right embedding and pop-formatting marks, so its digits and
// dots keep their order inside the right-to-left label.
TextRenderer.DrawText(e.Graphics,"\u062a\u0639\u0631\u064a\u0628 \u202a"+(string)release.Template.Root.Attribute("patchVersion")+"\u202c",versionFont,versionRect,selected?LibraryTheme.Accent:LibraryTheme.Muted,TextFormatFlags.HorizontalCenter|TextFormatFlags.NoPrefix|TextFormatFlags.RightToLeft|TextFormatFlags.SingleLine|TextFormatFlags.VerticalCenter);
        }
        /// <summary>
        /// Stops the timer before disposing it, and disposes both fonts this list created.
        /// </summary>
        protected override void Dispose(bool disposing){if(disposing){selectionTimer.Stop();selectionTimer.Dispose();titleFont.Dispose();versionFont.Dispose();}base.Dispose(disposing);}
    }
}
