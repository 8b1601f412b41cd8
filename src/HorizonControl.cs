/*
 * Draws an attitude indicator from public Roll, Pitch and Yaw in degrees. Setting these fields
 * does not repaint; a repaint must be requested separately. OnPaint draws a round dial and clips
 * to its inner circle. It then rotates the frame by −Roll and shifts the horizon by Pitch times a
 * pixels-per-degree factor, restores the graphics state, and overlays the fixed aircraft symbol,
 * bank ticks, heading and a numeric readout. Resizing and theme changes trigger a repaint.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;
namespace WaterRocketGroundStation { public class HorizonControl : Control { public double Roll, Pitch, Yaw; public bool LightTheme { get; private set; }
 internal bool ResizeRedrawEnabled => GetStyle(ControlStyles.ResizeRedraw);
 public HorizonControl(){ SetStyle(ControlStyles.UserPaint|ControlStyles.ResizeRedraw|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true); DoubleBuffered=true; BackColor=Color.FromArgb(8,18,34); UpdateStyles(); }
 /// <summary>
 /// Invalidates the parent over the union of the old and new bounds so the vacated area repaints.
 /// This is skipped when the previous size was empty.
 /// </summary>
 protected override void SetBoundsCore(int x,int y,int width,int height,BoundsSpecified specified){ Rectangle before=Bounds; base.SetBoundsCore(x,y,width,height,specified); if(before!=Bounds) { if(Parent!=null && before.Width>0 && before.Height>0) Parent.Invalidate(Rectangle.Union(before,Bounds),false); Invalidate(); }}
 protected override void OnResize(EventArgs e){ base.OnResize(e); Invalidate(); }
 public void SetTheme(bool light){ LightTheme=light; BackColor=light?Color.FromArgb(246,250,252):Color.FromArgb(8,18,34); Invalidate(); }
 /// <summary>
 /// Below 100×80 only the base background is drawn.
 /// </summary>
 protected override void OnPaint(PaintEventArgs e){ base.OnPaint(e); e.Graphics.SmoothingMode=SmoothingMode.AntiAlias; if(Width<100 || Height<80) return;
  // With a 300×260 control, size is min(284,214) = 214 and outer starts at x=43. Inflating by −9
  // gives a 196-pixel inner dial.
  int header=30; int size=Math.Max(60,Math.Min(Width-16,Height-header-16)); Rectangle outer=new Rectangle((Width-size)/2,6,size,size); Rectangle r=Rectangle.Inflate(outer,-9,-9); int cx=r.Left+r.Width/2, cy=r.Top+r.Height/2;
  using(Brush b=new SolidBrush(LightTheme?Color.FromArgb(31,43,52):Color.FromArgb(5,11,18))) e.Graphics.FillEllipse(b,outer);
  using(Pen p=new Pen(LightTheme?Color.FromArgb(91,112,126):Color.FromArgb(74,104,126),3)) e.Graphics.DrawEllipse(p,outer);
  // After translating to the centre and rotating by −Roll, everything until Restore tilts together
  // and stays inside the circle.
  var st=e.Graphics.Save(); using(var path=new GraphicsPath()){ path.AddEllipse(r); e.Graphics.SetClip(path);} e.Graphics.TranslateTransform(cx,cy); e.Graphics.RotateTransform((float)(-Roll));
  // Pixels per degree is at least 3.2; with r.Height 196 it is about 4.08, so pitch 10 moves the
  // horizon about 40.8 px down. The 2.2× span keeps the sky and ground rectangles covering the
  // circle at any rotation.
  float ppd=Math.Max(3.2f,r.Height/48f); float dy=(float)Pitch*ppd; float span=Math.Max(r.Width,r.Height)*2.2f;
  using(Brush sky=new SolidBrush(Color.FromArgb(32,103,194))) e.Graphics.FillRectangle(sky,-span,-span*2+dy,span*2,span*2);
  using(Brush ground=new SolidBrush(Color.FromArgb(126,76,36))) e.Graphics.FillRectangle(ground,-span,dy,span*2,span*2);
  using(Pen zero=new Pen(Color.White,3.2f)) e.Graphics.DrawLine(zero,-span,dy,span,dy);
  // Marks run every 5° from −30 to 30, and y = dy − d·ppd puts positive marks above the horizon.
  // Every 10° the mark is longer and labelled on both sides.
  using(Pen white=new Pen(Color.White,1.6f)) using(Font font=new Font("Segoe UI",Math.Max(8,Math.Min(12,r.Height/24f)),FontStyle.Bold)) using(Brush textBrush=new SolidBrush(Color.White)) for(int d=-30;d<=30;d+=5){ if(d==0) continue; float y=dy-d*ppd; float half=d%10==0?r.Width*.16f:r.Width*.09f; e.Graphics.DrawLine(white,-half,y,half,y); if(d%10==0){ string t=Math.Abs(d).ToString(CultureInfo.InvariantCulture); SizeF s=e.Graphics.MeasureString(t,font); e.Graphics.DrawString(t,font,textBrush,-half-s.Width-7,y-s.Height/2); e.Graphics.DrawString(t,font,textBrush,half+7,y-s.Height/2);} }
  // Removes the clip and rotation so the overlays below stay level and fixed.
  e.Graphics.Restore(st);
  using(Pen scaleRing=new Pen(Color.FromArgb(168,191,205),1.5f)) e.Graphics.DrawEllipse(scaleRing,r);
  using(Pen aircraft=new Pen(Color.FromArgb(255,196,32),Math.Max(3,r.Height/75f))){ float wing=Math.Min(72,r.Width*.18f); e.Graphics.DrawLine(aircraft,cx-wing,cy,cx-16,cy); e.Graphics.DrawLine(aircraft,cx+16,cy,cx+wing,cy); e.Graphics.DrawLine(aircraft,cx-16,cy,cx,cy+10); e.Graphics.DrawLine(aircraft,cx+16,cy,cx,cy+10); e.Graphics.DrawEllipse(aircraft,cx-5,cy-5,10,10);}
  // Bank ticks every 15° across ±60° are measured from straight up, and those at multiples of 30
  // are longer.
  using(Pen tick=new Pen(Color.White,1.5f)) for(int a=-60;a<=60;a+=15){ double th=(-90+a)*Math.PI/180; float rr=(float)Math.Min(r.Width,r.Height)*.37f; float len=a%30==0?13:8; e.Graphics.DrawLine(tick,cx+(float)Math.Cos(th)*rr,cy+(float)Math.Sin(th)*rr,cx+(float)Math.Cos(th)*(rr-len),cy+(float)Math.Sin(th)*(rr-len)); }
  PointF[] ptr=new[]{new PointF(cx,r.Top+5),new PointF(cx-7,r.Top+18),new PointF(cx+7,r.Top+18)}; using(Brush b=new SolidBrush(Color.White)) e.Graphics.FillPolygon(b,ptr);
  // Heading is wrapped into 0–360, so −30 shows as "HDG 330°".
  double yaw=Yaw%360; if(yaw<0)yaw+=360; using(Font f=new Font("Consolas",Math.Max(8,size/36f),FontStyle.Bold)) using(Brush cb=new SolidBrush(Color.FromArgb(120,235,255))) using(var sf=new StringFormat{Alignment=StringAlignment.Center}) e.Graphics.DrawString(string.Format(CultureInfo.InvariantCulture,"HDG {0:000}°",yaw),f,cb,cx,r.Top+19,sf);
  using(Font angleFont=new Font("Consolas",9,FontStyle.Bold)) using(Brush textBrush=new SolidBrush(LightTheme?Color.FromArgb(35,55,68):Color.FromArgb(220,235,242))) using(var sf=new StringFormat{Alignment=StringAlignment.Center}) e.Graphics.DrawString(string.Format(CultureInfo.InvariantCulture,"ROLL {0:F1}°   PITCH {1:F1}°   YAW {2:F1}°",Roll,Pitch,Yaw),angleFont,textBrush,Width/2f,outer.Bottom+6,sf);
 }
}}
