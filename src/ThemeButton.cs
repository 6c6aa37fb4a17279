/*
 * A button that paints itself for the Blue and Sepia themes and uses standard drawing otherwise,
 * tracking hover so the hover color can be chosen.
 */
using System; using System.Drawing; using System.Drawing.Drawing2D; using System.Windows.Forms;
namespace MagicFinder{
public class ThemeButton:Button{public bool Blue,Sepia;
 bool hover;
 protected override void OnMouseEnter(EventArgs e){hover=true;Invalidate();base.OnMouseEnter(e);}protected override void OnMouseLeave(EventArgs e){hover=false;Invalidate();base.OnMouseLeave(e);}
 protected override void OnPaint(PaintEventArgs e){if(!Blue&&!Sepia){base.OnPaint(e);return;}
  Color buttonColor=Enabled?(hover?FlatAppearance.MouseOverBackColor:BackColor):ColorTranslator.FromHtml("#E5D7BD");Color text=Enabled?ForeColor:ColorTranslator.FromHtml("#6B5A44");
  // In Blue, buttons labelled exactly Search, Cancel or Save get a dark-to-bright top-to-bottom
  // gradient with white text, and all others a light gradient with dark text. Hover and disabled
  // fill colors affect only the solid Sepia fill.
  if(Blue){bool primary=Text=="Search"||Text=="Cancel"||Text=="Save";using(LinearGradientBrush brush=new LinearGradientBrush(ClientRectangle,primary?Color.FromArgb(0,30,72):Color.FromArgb(187,220,255),primary?Color.FromArgb(0,107,232):Color.FromArgb(110,169,232),90F))e.Graphics.FillRectangle(brush,ClientRectangle);text=primary?Color.White:Color.FromArgb(0,31,63);}else using(SolidBrush b=new SolidBrush(buttonColor))e.Graphics.FillRectangle(b,ClientRectangle);
  if(Image!=null)e.Graphics.DrawImage(Image,(Width-Image.Width)/2,(Height-Image.Height)/2);
  TextRenderer.DrawText(e.Graphics,Text,Font,ClientRectangle,text,TextFormatFlags.EndEllipsis|TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter);
  // The border sits one pixel inside the edges so it stays within the client area, and the focus
  // rectangle is inset by four pixels.
  using(Pen pen=new Pen(Sepia?ColorTranslator.FromHtml("#BFA47B"):Color.FromArgb(76,112,153)))e.Graphics.DrawRectangle(pen,0,0,Width-1,Height-1);if(Focused&&ShowFocusCues)ControlPaint.DrawFocusRectangle(e.Graphics,Rectangle.Inflate(ClientRectangle,-4,-4),text,buttonColor);}}
}
