/*
 * Shows a heading, a read-only scrollable message and one OK button that closes the form. With
 * notices set, the dialog is taller and the message uses smaller left-to-right text; otherwise the
 * message reads right to left.
 */
using System.Drawing;
using System.Windows.Forms;

namespace SolteBex {
public sealed class BrandDialog:BrandForm {
public BrandDialog(string heading,string message,bool notices=false){Text="عرب باتش";ClientSize=new Size(640,notices?500:300);
var title=Brand.Label(heading,new Rectangle(30,20,580,50),23,Brand.Text,true);
var text=new TextBox{Bounds=new Rectangle(30,90,580,notices?320:120),Font=Brand.Font(notices?9:11,false),BackColor=Brand.Background,ForeColor=Brand.Muted,BorderStyle=BorderStyle.None,Multiline=true,ReadOnly=true,RightToLeft=notices?RightToLeft.No:RightToLeft.Yes,ScrollBars=ScrollBars.Vertical,Text=message};
// The button is placed 64 pixels above the bottom, so it follows the height chosen above. It is
// both accept and cancel, so Enter and Escape both close the dialog.
var ok=new BrandButton{Text="تمام",Primary=true,Bounds=new Rectangle(400,ClientSize.Height-64,210,40)};ok.Click+=(sender,args)=>Close();
Controls.AddRange(new Control[]{title,text,ok});AcceptButton=ok;CancelButton=ok;}}
}
