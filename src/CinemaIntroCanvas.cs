/*
 * A Windows Forms control that plays a 2.5-second animated intro. A 15 ms timer advances a
 * playback position, and each paint renders the frame for that position. Render maps progress p in
 * [0,1] to eased sub-phases that fade in ribbons, dust, a seal of arcs, the rocket outline and
 * fill, glints and three title rows. Static artwork (background, halo, rocket and title paths,
 * perimeter samples) is built once in the constructor on a 1200x675 design canvas, then scaled and
 * centred into any client size. Callers start with Replay and may Skip. VisualCompleted fires once
 * when the last frame is reached, and Completed fires only once CompletionReady allows it.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;
namespace WaterRocketGroundStation
{
    /// <summary>
    /// All drawing below is written in 1200x675 design units; Render installs the transform that
    /// maps them into the control.
    /// </summary>
    internal sealed class CinemaIntroCanvas : Control
    {
        /// <summary>
        /// Filled through a ref bool by the constructor, which reads one system setting with it to
        /// decide reduced motion.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool SystemParametersInfo(uint action, uint param, ref bool value, uint flags);
        /// <summary>
        /// These GDI entry points are used only by BlitEffects, to copy the offscreen effects
        /// bitmap onto the paint surface.
        /// </summary>
        [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleDC(IntPtr dc);
        [DllImport("gdi32.dll")] private static extern IntPtr SelectObject(IntPtr dc,IntPtr value);
        [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr value);
        [DllImport("gdi32.dll")] private static extern bool DeleteDC(IntPtr dc);
        [DllImport("gdi32.dll")] private static extern int SetStretchBltMode(IntPtr dc,int mode);
        [DllImport("gdi32.dll")] private static extern bool StretchBlt(IntPtr destination,int x,int y,int width,int height,IntPtr source,int sx,int sy,int sw,int sh,uint operation);

        /// <summary>
        /// PositionMs is clamped to this value, and reaching it drives both completion events.
        /// </summary>
        internal const int DurationMs=2500;
        internal int PositionMs{get;private set;}
        /// <summary>
        /// Stays true past the end of the animation while Completed is held back by
        /// CompletionReady, because the timer keeps running until then.
        /// </summary>
        internal bool Playing{get{return timer.Enabled;}}
        internal event EventHandler Completed;
        /// <summary>
        /// Each tick adds at most 32 ms of playback, so a stalled UI thread makes the animation
        /// skip ahead slowly rather than jump.
        /// </summary>
        private readonly Timer timer=new Timer{Interval=15};
        private readonly Stopwatch clock=new Stopwatch();
        /// <summary>
        /// Stopwatch reading at the previous tick; Replay resets it to 0 together with a clock
        /// restart, so the first delta is measured from the restart.
        /// </summary>
        private long lastTickMs;
        /// <summary>
        /// Kept as a double so the fractional steps produced in Slow mode add up instead of being
        /// truncated on each tick.
        /// </summary>
        private double playbackMs;
        /// <summary>
        /// Converts the bitmap to a new HBITMAP on every call, selects it into a memory DC
        /// compatible with the target's HDC, and stretches it into destination using COLORONCOLOR
        /// sampling.
        /// </summary>
        private static void BlitEffects(Graphics target,Bitmap image,Rectangle destination)
        {
            IntPtr source=image.GetHbitmap(),destinationDc=IntPtr.Zero,memory=IntPtr.Zero,old=IntPtr.Zero;
            try
            {
                destinationDc=target.GetHdc(); memory=CreateCompatibleDC(destinationDc); old=SelectObject(memory,source);
                int oldMode=SetStretchBltMode(destinationDc,3); // COLORONCOLOR
                bool ok=StretchBlt(destinationDc,destination.X,destination.Y,destination.Width,destination.Height,memory,0,0,image.Width,image.Height,0x00CC0020);
                // The previous stretch mode is put back before any exception is thrown, so the
                // target DC is not left changed.
                SetStretchBltMode(destinationDc,oldMode);
                if(!ok) throw new Win32Exception();
            }
            finally
            {
                // The finally block deselects the bitmap before deleting the memory DC and the
                // bitmap, and releases the target HDC so the Graphics is usable again.
                if(old!=IntPtr.Zero) SelectObject(memory,old);
                if(memory!=IntPtr.Zero) DeleteDC(memory);
                if(destinationDc!=IntPtr.Zero) target.ReleaseHdc(destinationDc);
                DeleteObject(source);
            }
        }
        /// <summary>
        /// Size of the baked background and effects bitmaps; Render uses the same 1200 and 675
        /// values as literals.
        /// </summary>
        private const int W=1200,H=675;
        private readonly Bitmap background,halo;
        /// <summary>
        /// Reused by every cached frame; redrawing the opaque background into it first wipes the
        /// previous frame.
        /// </summary>
        private readonly Bitmap effects=new Bitmap(W,H,PixelFormat.Format32bppPArgb);
        /// <summary>
        /// The background already scaled to the current client size, rebuilt only when that size
        /// changes.
        /// </summary>
        private Bitmap viewportBackground;
        /// <summary>
        /// The outline and fill come from the same body shape, so the rocket's stroked and filled
        /// states line up exactly.
        /// </summary>
        private readonly GraphicsPath rocketOutline,rocketFill,rocketFins;
        private readonly GraphicsPath[] titlePaths;
        /// <summary>
        /// 129 evenly spaced points along the body outline, walked by DrawContourRunner.
        /// </summary>
        private readonly PointF[] perimeter;
        private readonly Color accent,ink,gold;
        private bool visualNotified;
        internal event Action VisualCompleted;
        /// <summary>
        /// PaintedFrames and PaintTotalMs accumulate in OnPaint. A non-zero EntryProgress adds a
        /// diagonal sweep line. Slow divides tick deltas by 2.5. CompletionReady, when set, must
        /// return true before Completed is raised.
        /// </summary>
        private readonly bool light,reducedMotion;internal int PaintedFrames; internal double PaintTotalMs; internal float EntryProgress; internal bool Slow; internal Func<bool> CompletionReady;
        /// <summary>
        /// If the system setting reports false, or high contrast is on, reducedMotion makes every
        /// render show the final frame. A missing entry point leaves enabled true. Colours and
        /// BackColor are set here before the bakes below, because both bakes read them.
        /// </summary>
        internal CinemaIntroCanvas(bool lightTheme){light=lightTheme;bool enabled=true;try{SystemParametersInfo(0x1042,0,ref enabled,0);}catch(EntryPointNotFoundException){}reducedMotion=!enabled||SystemInformation.HighContrast;accent=light?Color.FromArgb(18,125,153):Color.FromArgb(100,216,235);ink=light?Color.FromArgb(18,43,57):Color.FromArgb(230,248,248);gold=light?Color.FromArgb(164,117,48):Color.FromArgb(238,207,151);Dock=DockStyle.Fill;SetStyle(ControlStyles.OptimizedDoubleBuffer|ControlStyles.ResizeRedraw|ControlStyles.AllPaintingInWmPaint|ControlStyles.UserPaint,true);BackColor=light?Color.FromArgb(237,242,242):Color.FromArgb(3,10,20);
            background=BakeBackground();halo=BakeHalo();
            rocketOutline=RocketBody();
            // With Alternate fill mode, the window circle and the thin band overlap the body and
            // are left unfilled, so they appear as cut-outs.
            rocketFill=RocketBody();rocketFill.FillMode=FillMode.Alternate;rocketFill.AddEllipse(-10,-62,20,20);rocketFill.AddRectangle(new RectangleF(-25,-31,50,3));
            // Two mirrored fin polygons, one on each side of the body's x=0 axis.
            rocketFins=new GraphicsPath();rocketFins.AddPolygon(new[]{new PointF(-30,23),new PointF(-61,87),new PointF(-31,71),new PointF(-31,40)});rocketFins.AddPolygon(new[]{new PointF(30,23),new PointF(61,87),new PointF(31,71),new PointF(31,40)});
            titlePaths=BuildTitlePaths();perimeter=BuildPerimeter();
            // The wall-clock delta since the last tick is divided by 2.5 in Slow mode, then capped
            // at 32 ms. A 100 ms gap gives 32 normally, and 40 capped to 32 when Slow. Ticks of 15
            // ms give 15, or 6 when Slow. VisualCompleted fires once per replay. The timer stops
            // and Completed fires only when CompletionReady is null or returns true; otherwise
            // ticking continues and repaints the waiting indicator.
            timer.Tick+=delegate{long now=clock.ElapsedMilliseconds;playbackMs+=Math.Min(32,Math.Max(0,now-lastTickMs)/(Slow?2.5:1.0));lastTickMs=now;PositionMs=Math.Min(DurationMs,(int)playbackMs);Invalidate();if(PositionMs>=DurationMs&&!visualNotified){visualNotified=true;if(VisualCompleted!=null)VisualCompleted();}if(PositionMs>=DurationMs&&(CompletionReady==null||CompletionReady())){timer.Stop();clock.Stop();if(Completed!=null)Completed(this,EventArgs.Empty);}};
        }
        /// <summary>
        /// Clamp limits to [0,1]. Ease is the smoothstep 3x²−2x³, with Ease(.5)=.5. Part maps p
        /// over [from,to] to an eased 0..1, so Part(.3,.2,.4)=Ease(.5)=.5.
        /// </summary>
        private static double Clamp(double x){return Math.Max(0,Math.Min(1,x));}
        private static double Ease(double x){x=Clamp(x);return x*x*(3-2*x);}
        private static double Part(double p,double from,double to){return Ease((p-from)/(to-from));}
        /// <summary>
        /// Scales a 0..1 opacity to 0..255. An input of .5 gives Math.Round(127.5)=128.
        /// </summary>
        private static Color Alpha(Color c,double a){return Color.FromArgb((int)Math.Round(255*Clamp(a)),c.R,c.G,c.B);}
        /// <summary>
        /// Resets all playback state. Under reduced motion it jumps to the end, raises
        /// VisualCompleted at once, and raises Completed synchronously before returning when
        /// allowed; otherwise it starts the timer so CompletionReady is polled on each tick.
        /// </summary>
        internal void Replay(){PositionMs=reducedMotion?DurationMs:0;playbackMs=reducedMotion?DurationMs:0;lastTickMs=0;visualNotified=false;clock.Restart();if(reducedMotion){visualNotified=true;Invalidate();if(VisualCompleted!=null)VisualCompleted();if(CompletionReady==null||CompletionReady()){clock.Stop();if(Completed!=null)Completed(this,EventArgs.Empty);}else timer.Start();}else{timer.Start();Invalidate();}}
        /// <summary>
        /// Stops playback at the final frame without raising VisualCompleted or Completed, and
        /// makes Playing false.
        /// </summary>
        internal void Skip(){timer.Stop();clock.Stop();PositionMs=DurationMs;Invalidate();}
        internal event Action FirstFramePresented;
        protected override void OnPaint(PaintEventArgs e)
        {
            // Times the whole paint, including the overlays, for the PaintTotalMs and
            // PaintedFrames counters.
            Stopwatch paintClock=Stopwatch.StartNew();
            Render(e.Graphics,PositionMs,ClientSize,true);
            // The line's alpha is sin(π·EntryProgress)·.5, which peaks at .5 halfway through. It
            // spans 15% to 85% of the height and is slanted by 180 pixels.
            if(EntryProgress>0){float x=Width*EntryProgress;using(Pen line=new Pen(Alpha(gold,Math.Sin(Math.PI*EntryProgress)*.5),3))e.Graphics.DrawLine(line,x-90,Height*.15f,x+90,Height*.85f);}
            // Waiting indicator, drawn only while the animation has ended but CompletionReady
            // still returns false. A 50 px gold dash swings ±75 px along a 240 px track, with a
            // period of about 2π·650 ≈ 4084 ms.
            if(PositionMs>=DurationMs&&Playing&&CompletionReady!=null&&!CompletionReady()){float offset=(float)(Math.Sin(clock.ElapsedMilliseconds/650.0)*75);using(Pen p=new Pen(Alpha(accent,.15),2))e.Graphics.DrawLine(p,Width/2-120,Height-18,Width/2+120,Height-18);using(Pen p=new Pen(Alpha(gold,.75),2))e.Graphics.DrawLine(p,Width/2+offset-25,Height-18,Width/2+offset+25,Height-18);}
            paintClock.Stop(); PaintTotalMs+=paintClock.Elapsed.TotalMilliseconds; PaintedFrames++;
            // Raised on the first paint only, since PaintedFrames is never reset, even by Replay.
            if(PaintedFrames==1&&FirstFramePresented!=null)FirstFramePresented();
        }
        /// <summary>
        /// Returns on an empty size. It saves and restores the caller's graphics state and resets
        /// the transform, so the first steps work in device pixels. When RenderTrace is set, each
        /// report gives cumulative milliseconds since the start of the call.
        /// </summary>
        internal void Render(Graphics target,int milliseconds,Size size,bool cached=false){if(size.Width<=0||size.Height<=0)return;Stopwatch trace=RenderTrace==null?null:Stopwatch.StartNew();var saved=target.Save();target.ResetTransform();
            // The scale factor keeps the aspect ratio. For 1000x1000, f=min(.833,1.481)=.833, so
            // the background is 1000x562.5 and centred at y offset 218.75.
            if(cached){if(viewportBackground==null||viewportBackground.Size!=size){if(viewportBackground!=null)viewportBackground.Dispose();viewportBackground=new Bitmap(size.Width,size.Height,PixelFormat.Format32bppPArgb);using(Graphics g=Graphics.FromImage(viewportBackground)){g.Clear(BackColor);float f=Math.Min(size.Width/1200f,size.Height/675f);g.DrawImage(background,new RectangleF((size.Width-1200*f)/2,(size.Height-675*f)/2,1200*f,675*f));}}
                target.DrawImageUnscaled(viewportBackground,0,0);target.CompositingMode=CompositingMode.SourceOver;}else target.Clear(BackColor);
            // After this, all drawing uses design units with the same centring as the cached
            // background. A 1280x720 size gives a scale of about 1.0667 and no offset.
            float scale=Math.Min(size.Width/1200f,size.Height/675f);target.TranslateTransform((size.Width-1200*scale)/2,(size.Height-675*scale)/2);target.ScaleTransform(scale,scale);
            target.SmoothingMode=SmoothingMode.AntiAlias;target.InterpolationMode=InterpolationMode.Bilinear;target.PixelOffsetMode=PixelOffsetMode.HighQuality;
            if(!cached)target.DrawImageUnscaled(background,0,0);
            // Example: 1250 ms gives p=.5. Reduced motion always renders p=1.
            double p=reducedMotion?1:Clamp(milliseconds/(double)DurationMs);
            if(trace!=null)RenderTrace("background="+trace.ElapsedMilliseconds);
            // At p=.5: ribbonIn=1, ribbonOut=1, buildUp=1, rocketOut=Ease(.22/.31≈.71)≈.80, and
            // rocketCharged=sin(.55π)≈.99.
            double ribbonIn=Part(p,.02,.22),ribbonOut=1-Part(p,.58,.81),rocketOut=Part(p,.28,.59),buildUp=Part(p,.12,.49),rocketCharged=Math.Sin(Math.PI*Clamp((p-.28)/.4))*(1-Part(p,.67,.85));
            // The cached route moves the final geometry into an offscreen bitmap,
            // then performs a single integer-copy blit.  The visible frame remains
            // the same GDI+ antialiased source rather than a GPU-resampled layer.
            if(cached){using(Graphics fx=Graphics.FromImage(effects)){fx.DrawImageUnscaled(background,0,0);fx.SmoothingMode=SmoothingMode.AntiAlias;DrawRibbonBranches(fx,p);DrawRibbon(fx,p,ribbonIn*ribbonOut);DrawDust(fx,p);DrawSettlingDust(fx,p);DrawSealGlow(fx,buildUp);ImageAlpha(fx,halo,new RectangleF(340,50,520,440),Math.Max(0,rocketCharged)*(light?.18:.3));}
                // The blit uses the integer-rounded design rectangle and overwrites that area, so
                // the cached viewport background stays visible only in the margins around it.
                if(trace!=null)RenderTrace("fx-render="+trace.ElapsedMilliseconds);BlitEffects(target,effects,new Rectangle((int)((size.Width-1200*scale)/2),(int)((size.Height-675*scale)/2),(int)(1200*scale),(int)(675*scale)));
                if(trace!=null)RenderTrace("fx-copy="+trace.ElapsedMilliseconds);}
            else{DrawRibbonBranches(target,p);DrawRibbon(target,p,ribbonIn*ribbonOut);DrawDust(target,p);DrawSettlingDust(target,p);}
            // The seal's glow passes are requested only on the direct route, because the cached
            // route already drew them with DrawSealGlow.
            DrawSeal(target,buildUp,rocketOut,p,!cached);
            if(trace!=null)RenderTrace("effects+seal="+trace.ElapsedMilliseconds);
            DrawContourRunner(target,p);
            if(!cached)ImageAlpha(target,halo,new RectangleF(340,50,520,440),Math.Max(0,rocketCharged)*(light?.18:.3));
            // The outline is revealed bottom-up. At bottom=.5 the clip runs from y=238 with height
            // 174. The outline then fades out over p .53 to .73 as the fill takes over.
            var clip=target.Save();double bottom=Part(p,.16,.38);target.SetClip(new RectangleF(414,(float)(412-348*bottom),372,(float)(348*bottom)));DrawRocket(target,true,bottom*(1-Part(p,.53,.73)));target.Restore(clip);
            // The filled rocket is revealed left to right, with a clip width of 372·rocketOut.
            clip=target.Save();target.SetClip(new RectangleF(414,64,(float)(372*rocketOut),348));DrawRocket(target,false,rocketOut);target.Restore(clip);
            DrawEmblemSheen(target,p);
            DrawSpark(target,p);
            if(trace!=null)RenderTrace("rocket="+trace.ElapsedMilliseconds);
            // Title rows start at staggered times, and each settles into place as its reveal
            // reaches 1.
            RevealTitleBand(target,Part(p,.47,.68),432,0);RevealTitleBand(target,Part(p,.56,.77),478,1);RevealTitleBand(target,Part(p,.68,.89),541,2);
            DrawTitleSheen(target,p);
            DrawDividerResolve(target,p);
            if(trace!=null)RenderTrace("titles="+trace.ElapsedMilliseconds);
            target.Restore(saved);}
        /// <summary>
        /// Skips rows that are barely visible. Each row is drawn 4·(1−reveal) units lower, so a
        /// reveal of .5 sits 2 units below its final top.
        /// </summary>
        private void RevealTitleBand(Graphics g,double reveal,int top,int index)
        {
            if(reveal<=.001)return;
            var saved=g.Save();DrawTitle(g,index,top+(float)(4*(1-reveal)),reveal,false);g.Restore(saved);
        }
        /// <summary>
        /// The fixed seed 713 places the 1400 single-pixel motes identically on every bake. Radial
        /// glow, motes and three faint curves are drawn once here instead of on every frame.
        /// </summary>
        private Bitmap BakeBackground(){var image=new Bitmap(W,H,PixelFormat.Format32bppPArgb);using(Graphics g=Graphics.FromImage(image)){g.Clear(BackColor);g.SmoothingMode=SmoothingMode.AntiAlias;
                using(var path=new GraphicsPath()){path.AddEllipse(150,-60,900,720);using(var f=new PathGradientBrush(path)){f.CenterColor=light?Color.FromArgb(112,207,230,225):Color.FromArgb(155,12,64,78);f.SurroundColors=new[]{Color.FromArgb(0,accent)};g.FillPath(f,path);}}
                var random=new Random(713);using(Brush motes=new SolidBrush(Alpha(ink,light?.035:.055)))for(int i=0;i<1400;i++)g.FillRectangle(motes,random.Next(W),random.Next(H),1,1);
                for(int i=0;i<3;i++)using(Pen arc=new Pen(Alpha(accent,light?.025:.035),1))g.DrawBezier(arc,-120,570+i*28,340,450+i*22,815,680+i*9,1310,475+i*28);
            }return image;}
        /// <summary>
        /// A 520x440 radial gradient in the accent colour, fading to transparent at its edge;
        /// Render draws it into a rectangle of the same size.
        /// </summary>
        private Bitmap BakeHalo(){var bitmap=new Bitmap(520,440,PixelFormat.Format32bppPArgb);using(var g=Graphics.FromImage(bitmap)){using(var path=new GraphicsPath()){path.AddEllipse(0,0,520,440);using(var b=new PathGradientBrush(path)){b.CenterColor=Color.FromArgb(220,accent);b.SurroundColors=new[]{Color.FromArgb(0,accent)};g.FillPath(b,path);}}}return bitmap;}
        /// <summary>
        /// Works in rocket-local coordinates, with the origin moved to (600,237) and rotated 26°.
        /// Outline mode strokes the body and fins, fill mode paints them with detail lines, and
        /// both modes add the nose circle, base ticks and gold base bar.
        /// </summary>
        private void DrawRocket(Graphics g,bool outline,double opacity){
            if(opacity<=.001)return;var saved=g.Save();g.TranslateTransform(600,237);g.RotateTransform(26);
            if(outline){using(Pen p=new Pen(Alpha(accent,opacity),1.6f))g.DrawPath(p,rocketOutline);using(Pen p=new Pen(Alpha(gold,opacity),1.2f))g.DrawPath(p,rocketFins);}
            else{using(Brush b=new SolidBrush(Alpha(ink,opacity)))g.FillPath(b,rocketFill);using(Brush b=new SolidBrush(Alpha(accent,opacity)))g.FillPath(b,rocketFins);using(Pen p=new Pen(Alpha(accent,opacity*.85),1.2f)){g.DrawLine(p,9,-17,9,78);g.DrawLine(p,-16,-16,-16,46);}using(Pen p=new Pen(Alpha(gold,opacity*.7),1)){g.DrawLine(p,-22,-20,-22,67);g.DrawLine(p,-18,88,18,88);}using(Brush b=new SolidBrush(Alpha(accent,opacity*.28)))g.FillRectangle(b,-11,1,4,47);}
            using(Pen p=new Pen(Alpha(accent,opacity),1.6f))g.DrawEllipse(p,-11,-63,22,22);
            using(Pen p=new Pen(Alpha(outline?gold:accent,opacity*.75),1.2f)){g.DrawLine(p,-19,65,-8,65);g.DrawLine(p,8,65,19,65);g.DrawLine(p,-16,72,-8,72);g.DrawLine(p,8,72,16,72);DrawVectorArc(g,p,-7,-56,14,14,185,88);}
            using(Pen p=new Pen(Alpha(gold,opacity),3f))g.DrawLine(p,-17,103,17,103);
            g.Restore(saved);
        }
        /// <summary>
        /// A closed outline symmetric about x=0, from the tip at y=−141 to the base at y=96. It
        /// returns a new path each call, which the caller owns.
        /// </summary>
        private static GraphicsPath RocketBody(){var p=new GraphicsPath();p.AddBezier(0,-141,19,-112,25,-78,25,-43);p.AddLine(25,-43,25,71);p.AddLine(25,71,17,96);p.AddLine(17,96,-17,96);p.AddLine(-17,96,-25,71);p.AddLine(-25,71,-25,-43);p.AddBezier(-25,-43,-25,-78,-19,-112,0,-141);p.CloseFigure();return p;}
        /// <summary>
        /// Flattens the outline, appends the first point to close the loop, and builds cumulative
        /// segment lengths. It then resamples at distances total·i/128, so result[0] and
        /// result[128] both sit at the start. j only moves forward because the distances rise, and
        /// the .001 floor guards against zero-length segments.
        /// </summary>
        private static PointF[] BuildPerimeter(){using(var path=RocketBody()){path.Flatten(null,.35f);var raw=path.PathPoints;var points=new List<PointF>(raw);points.Add(raw[0]);var cumulative=new double[points.Count];for(int i=1;i<points.Count;i++)cumulative[i]=cumulative[i-1]+Math.Sqrt(Math.Pow(points[i].X-points[i-1].X,2)+Math.Pow(points[i].Y-points[i-1].Y,2));var result=new PointF[129];int j=1;for(int i=0;i<result.Length;i++){double distance=cumulative[cumulative.Length-1]*i/128.0;while(j<cumulative.Length-1&&cumulative[j]<distance)j++;double q=(distance-cumulative[j-1])/Math.Max(.001,cumulative[j]-cumulative[j-1]);result[i]=new PointF((float)(points[j-1].X+(points[j].X-points[j-1].X)*q),(float)(points[j-1].Y+(points[j].Y-points[j-1].Y)*q));}return result;}}
        /// <summary>
        /// The 1x1 bitmap only provides a Graphics for measuring. Each row is centred at x=330, and
        /// DrawTitle's offset of 270 puts that centre at 600. The fonts are disposed here, while
        /// the paths keep the glyph outlines.
        /// </summary>
        private GraphicsPath[] BuildTitlePaths(){using(var probe=new Bitmap(1,1))using(var g=Graphics.FromImage(probe))using(var small=new Font("Segoe UI",23,FontStyle.Regular,GraphicsUnit.Pixel))using(var large=new Font("Microsoft YaHei UI",40,FontStyle.Bold,GraphicsUnit.Pixel))using(var sub=new Font("Segoe UI",14,FontStyle.Regular,GraphicsUnit.Pixel))return new[]{TrackedTextPath(g,"WELLEVAN",small,330,8,6.5f),TrackedTextPath(g,"水上火箭地面站",large,330,5,8.5f),TrackedTextPath(g,"WATER ROCKET GROUND STATION",sub,330,24,3.7f)};}
        /// <summary>
        /// In sheen mode the colours swap: row 0 uses ink instead of gold, and row 1's vertical
        /// gradient ends in ink instead of gold.
        /// </summary>
        private void DrawTitle(Graphics g,int index,float top,double opacity,bool sheen){var saved=g.Save();g.TranslateTransform(270,top);var color=sheen?(index==0?ink:gold):(index==0?gold:ink);
            if(index==1){var bounds=titlePaths[index].GetBounds();using(var brush=new LinearGradientBrush(bounds,Alpha(color,opacity),Alpha(sheen?ink:gold,opacity*.9),90)) g.FillPath(brush,titlePaths[index]);}
            else using(Brush b=new SolidBrush(Alpha(color,opacity*(index==2?.72:1))))g.FillPath(b,titlePaths[index]);
            // Only row 2 gets the rule from x 202 to 458, with small diamonds at 196 and 464 just
            // outside its ends.
            if(index==2){using(Pen p=new Pen(Alpha(gold,opacity*.55),1))g.DrawLine(p,202,6,458,6);using(Brush d=new SolidBrush(Alpha(gold,opacity*.8)))foreach(int x in new[]{196,464})g.FillPolygon(d,new[]{new Point(x,3),new Point(x+3,6),new Point(x,9),new Point(x-3,6)});}g.Restore(saved);}
        /// <summary>
        /// Lays out characters one by one so that extra spacing can be added. The total width is
        /// the sum of glyph widths plus spacing·(length−1), so 8 characters at 6.5 add 45.5.
        /// MeasureTrailingSpaces makes spaces count their width.
        /// </summary>
        private static GraphicsPath TrackedTextPath(Graphics g,string text,Font font,float center,float top,float spacing){var path=new GraphicsPath();using(var format=(StringFormat)StringFormat.GenericTypographic.Clone()){format.FormatFlags|=StringFormatFlags.MeasureTrailingSpaces;float width=0;foreach(char c in text)width+=g.MeasureString(c.ToString(),font,PointF.Empty,format).Width;width+=spacing*(text.Length-1);float x=center-width/2;foreach(char c in text){string glyph=c.ToString();path.AddString(glyph,font.FontFamily,(int)font.Style,font.Size,new PointF(x,top),format);x+=g.MeasureString(glyph,font,PointF.Empty,format).Width+spacing;}}return path;}
        /// <summary>
        /// Cubic Bernstein form: t=0 gives a, t=1 gives d, and t=.5 gives (a+3b+3c+d)/8.
        /// </summary>
        private static PointF Bezier(PointF a,PointF b,PointF c,PointF d,double t){double u=1-t;return new PointF((float)(u*u*u*a.X+3*u*u*t*b.X+3*u*t*t*c.X+t*t*t*d.X),(float)(u*u*u*a.Y+3*u*u*t*b.Y+3*u*t*t*c.Y+t*t*t*d.Y));}
        /// <summary>
        /// Samples the part of the curve up to t=portion. Portion .5 gives 45 points covering t
        /// from 0 to .5, and the count never drops below 2.
        /// </summary>
        private void DrawRibbon(Graphics g,double p,double intensity){if(intensity<=.001)return;double portion=Part(p,.02,.66);int count=Math.Max(2,(int)(portion*90));var points=new PointF[count];for(int i=0;i<count;i++){double t=portion*i/(count-1);points[i]=Bezier(new PointF(-100,435),new PointF(330,650),new PointF(595,-65),new PointF(1310,330),t);}
            // Shells 4 to 1 lay faint glow strokes 32 to 8 wide, and shell 0 draws the 1.6 core;
            // the head dot is taken before the points are shifted below.
            for(int shell=4;shell>=0;shell--)using(Pen pen=new Pen(Alpha(accent,intensity*(shell==0?.85:.04)),shell==0?1.6f:shell*8)){pen.StartCap=pen.EndCap=LineCap.Round;g.DrawLines(pen,points);}PointF head=points[count-1];using(Brush b=new SolidBrush(Alpha(ink,intensity)))g.FillEllipse(b,head.X-2,head.Y-2,4,4);
            // The points are shifted in place to form a gold echo 11±7 units below, following a
            // slow wave.
            for(int i=0;i<points.Length;i++)points[i].Y+=11+(float)Math.Sin(i*.045)*7;using(Pen pen=new Pen(Alpha(gold,intensity*.46),.8f))g.DrawLines(pen,points);
        }
        /// <summary>
        /// Repeats the two wide glow passes that DrawSeal draws when its glow is on, for use on the
        /// cached route.
        /// </summary>
        private void DrawSealGlow(Graphics g,double reveal){for(int s=2;s>=1;s--)using(Pen p=new Pen(Alpha(accent,.032*reveal),10*s)){DrawVectorArc(g,p,448,83,304,304,146,216*reveal);DrawVectorArc(g,p,469,104,262,262,-38,104*reveal);}}
        /// <summary>
        /// The arc sweeps grow with reveal: the outer arc reaches 216° from 146°, and the inner arc
        /// 104° from −38°. With glow off, only the thin s=0 pass is drawn.
        /// </summary>
        private void DrawSeal(Graphics g,double reveal,double alpha,double p,bool glow=true){if(reveal<=0)return;
            for(int s=glow?2:0;s>=0;s--)using(Pen pen=new Pen(Alpha(accent,(s==0?.62:.032)*reveal),s==0?1.5f:10*s)){DrawVectorArc(g,pen,448,83,304,304,146,216*reveal);DrawVectorArc(g,pen,469,104,262,262,-38,104*reveal);}
            using(Pen pen=new Pen(Alpha(gold,.7*reveal),1))DrawVectorArc(g,pen,439,74,322,322,77,62*reveal);
            // Eleven dots lie on radius 163, 19° apart from 150°, each starting .017 later than
            // the previous one; every third dot is gold and brighter.
            for(int i=0;i<11;i++){double u=Part(p,.2+i*.017,.32+i*.017);double angle=(150+i*19)*Math.PI/180;float x=600+(float)Math.Cos(angle)*163,y=235+(float)Math.Sin(angle)*163;using(Brush b=new SolidBrush(Alpha(i%3==0?gold:accent,u*(i%3==0?.75:.3))))g.FillEllipse(b,x-1,y-1,2,2);}
            // The bottom swoosh is clipped to a window that widens from x=600 to 220 units.
            double sweep=Part(p,.52,.84);var clip=g.Save();float width=(float)(220*Part(p,.48,.82));g.SetClip(new RectangleF(600-width/2,382,width,42));
            using(Pen pen=new Pen(Alpha(accent,sweep*.6),1.7f))g.DrawBezier(pen,496,402,540,385,621,427,704,400);using(Pen pen=new Pen(Alpha(accent,sweep*.25),1))g.DrawBezier(pen,496,412,540,395,621,437,704,410);g.Restore(clip);
            // A short gold dash slides from x 515 to 675 while its alpha rises and falls.
            double sparkle=Math.Sin(Math.PI*Clamp((p-.58)/.25));if(sparkle>.001)using(Pen pen=new Pen(Alpha(gold,sparkle*.27),1)){float t=(float)Part(p,.58,.83),x=515+160*t;g.DrawLine(pen,x-13,408,x+13,408);}
        }
        /// <summary>
        /// Draws an elliptical arc as cubic Bézier segments of at most 45° each. It skips a
        /// transparent pen, a non-positive size, and tiny or non-finite sweeps, and clamps the
        /// sweep to ±360°.
        /// </summary>
        private static void DrawVectorArc(Graphics g,Pen pen,float x,float y,float width,float height,double start,double sweep)
        {
            if(pen.Color.A==0||width<=0||height<=0||Math.Abs(sweep)<.001||double.IsNaN(sweep)||double.IsInfinity(sweep))return;
            sweep=Math.Max(-360,Math.Min(360,sweep));
            // Sweeps under 1° are drawn as a straight chord, or not at all when the endpoints
            // coincide.
            if(Math.Abs(sweep)<1)
            {
                double pointStart=start*Math.PI/180,pointEnd=(start+sweep)*Math.PI/180;
                PointF a=new PointF(x+width/2+(float)(width/2*Math.Cos(pointStart)),y+height/2+(float)(height/2*Math.Sin(pointStart)));
                PointF b=new PointF(x+width/2+(float)(width/2*Math.Cos(pointEnd)),y+height/2+(float)(height/2*Math.Sin(pointEnd)));
                double dx=b.X-a.X,dy=b.Y-a.Y;
                if(dx*dx+dy*dy>=.0001)g.DrawLine(pen,a,b);
                return;
            }
            // Example: a sweep of 100° gives 3 segments of 33.3°.
            int segments=Math.Max(1,(int)Math.Ceiling(Math.Abs(sweep)/45));
            double step=sweep*Math.PI/180/segments,angleStart=start*Math.PI/180;
            double rx=width/2,ry=height/2,cx=x+rx,cy=y+ry;
            using(var path=new GraphicsPath())
            {
                for(int segment=0;segment<segments;segment++)
                {
                    double angleEnd=angleStart+step;
                    // Control-point distance for one segment. A 45° step gives 4/3·tan(11.25°) ≈
                    // .265 of the radius.
                    double alpha=4.0/3.0*Math.Tan(step/4);
                    double c1=Math.Cos(angleStart),s1=Math.Sin(angleStart),c2=Math.Cos(angleEnd),s2=Math.Sin(angleEnd);
                    path.AddBezier(
                        new PointF((float)(cx+rx*c1),(float)(cy+ry*s1)),
                        new PointF((float)(cx+rx*(c1-alpha*s1)),(float)(cy+ry*(s1+alpha*c1))),
                        new PointF((float)(cx+rx*(c2+alpha*s2)),(float)(cy+ry*(s2-alpha*c2))),
                        new PointF((float)(cx+rx*c2),(float)(cy+ry*s2)));
                    angleStart=angleEnd;
                }
                g.DrawPath(pen,path);
            }
        }
        /// <summary>
        /// Draws into a throwaway bitmap and checks nothing. It only runs DrawSeal over 290 to 450
        /// ms at five scales, and DrawVectorArc with zero, tiny, negative and full-circle sweeps,
        /// so any exception surfaces.
        /// </summary>
        internal void TestArcBoundaries()
        {
            using(var bitmap=new Bitmap(960,540))using(var g=Graphics.FromImage(bitmap))
            {
                foreach(float scale in new float[]{.65f,1f,1.25f,1.75f,3.2f})
                {
                    g.ResetTransform();g.ScaleTransform(scale,scale);
                    for(int ms=290;ms<=450;ms++){double p=ms/2500.0;DrawSeal(g,Part(p,.12,.49),Part(p,.28,.59),p);}
                    foreach(double sweep in new[]{0,.00001,.001,.01,.1,1,-1,360})using(Pen pen=new Pen(ink,20))DrawVectorArc(g,pen,448,83,304,304,146,sweep);
                }
            }
        }
        /// <summary>
        /// Two faint curves whose start times differ by .065. Each fades in and out as
        /// sin(π·raw)·.29 over a .65 span of p. Branch 1 is traced from right to left.
        /// </summary>
        private void DrawRibbonBranches(Graphics g,double p)
        {
            for(int branch=0;branch<2;branch++)
            {
                double raw=Clamp((p-.08-branch*.065)/.65);
                double alpha=Math.Sin(Math.PI*raw)*.29;
                if(alpha<=.001)continue;
                // The drawn length grows 1.3 times as fast as the fade, so a curve is fully drawn
                // once raw reaches about .77.
                double f=Ease(Clamp(raw*1.3));
                int count=Math.Max(2,(int)(72*f));
                var points=new PointF[count];
                for(int i=0;i<count;i++)
                {
                    double t=f*i/(count-1);
                    points[i]=branch==0
                        ?Bezier(new PointF(-100,373),new PointF(190,551),new PointF(650,135),new PointF(1270,260),t)
                        :Bezier(new PointF(1290,417),new PointF(957,484),new PointF(769,283),new PointF(-100,505),t);
                }
                var color=branch==0?accent:gold;
                using(var wide=new Pen(Alpha(color,alpha*.1),9))g.DrawLines(wide,points);
                using(var line=new Pen(Alpha(color,alpha),.75f))g.DrawLines(line,points);
            }
        }
        /// <summary>
        /// Sixteen motes, spaced 137.5° apart around (600,236) and squashed vertically by .78. Each
        /// drifts outward from radius 116 to 151 and rises 9 units over a .31 span of p, starting
        /// .009 later than the previous one.
        /// </summary>
        private void DrawSettlingDust(Graphics g,double p)
        {
            for(int i=0;i<16;i++)
            {
                double settle=(p-.35-i*.009)/.31;
                if(settle<=0||settle>=1)continue;
                double angle=(i*137.5+15)*Math.PI/180,distance=116+settle*35;
                float x=600+(float)(Math.Cos(angle)*distance),
                      y=236+(float)(Math.Sin(angle)*distance*.78-9*settle);
                double alpha=Math.Sin(Math.PI*settle)*(i%4==0?.54:.24);
                // Every fourth mote is gold, 2 units wide and brighter.
                using(Brush b=new SolidBrush(Alpha(i%4==0?gold:accent,alpha))) g.FillEllipse(b,x,y,i%4==0?2:1,i%4==0?2:1);
            }
        }
        /// <summary>
        /// A 22-sample trail runs along the perimeter over p .11 to .54. At life .5, end=64 and
        /// start=43. The end is capped at 128, the last valid index.
        /// </summary>
        private void DrawContourRunner(Graphics g,double p)
        {
            double life=Clamp((p-.11)/.43);
            double alpha=Math.Sin(Math.PI*life);
            if(alpha<=.001)return;
            int end=Math.Max(1,Math.Min(128,(int)(life*128)));
            int start=Math.Max(0,end-21),count=end-start+1;
            var points=new PointF[count];
            Array.Copy(perimeter,start,points,0,count);
            var saved=g.Save();
            g.TranslateTransform(600,237);g.RotateTransform(26);
            for(int shell=2;shell>=0;shell--)using(Pen p0=new Pen(Alpha(shell==0?gold:accent,alpha*(shell==0?.92:.08)),shell==0?1.6f:shell*5)){p0.StartCap=p0.EndCap=LineCap.Round;g.DrawLines(p0,points);}
            PointF head=perimeter[end];using(Brush b=new SolidBrush(Alpha(ink,alpha)))g.FillEllipse(b,head.X-1.6f,head.Y-1.6f,3.2f,3.2f);g.Restore(saved);
        }
        /// <summary>
        /// A slanted band moves from x 310 to 870 across the title block, and rows 0 and 1 are
        /// redrawn in sheen colours inside it.
        /// </summary>
        private void DrawTitleSheen(Graphics g,double p)
        {
            double sheen=Clamp((p-.73)/.17);
            double alpha=Math.Sin(Math.PI*sheen);
            if(alpha<=.001)return;
            float x=310+(float)(560*sheen);
            var saved=g.Save();
            using(var bands=new GraphicsPath())
            {
                bands.AddPolygon(new[]{new PointF(x,432),new PointF(x+38,432),new PointF(x+10,541),new PointF(x-28,541)});
                g.SetClip(bands);
                DrawTitle(g,0,432,alpha*.6,true);
                DrawTitle(g,1,478,alpha*.42,true);
            }
            g.Restore(saved);
        }
        /// <summary>
        /// Thirty particles sit along the ribbon curve at t=.14+.022i, so the last one is at .778.
        /// Each lives for .26 of p, starting .09+.013i. The sine and cosine of the index give a
        /// fixed scatter.
        /// </summary>
        private void DrawDust(Graphics g,double p)
        {
            for(int i=0;i<30;i++)
            {
                double start=.09+i*.013,t=(p-start)/.26;
                if(t<=0||t>=1)continue;
                var point=Bezier(new PointF(-100,435),new PointF(330,650),new PointF(595,-65),new PointF(1310,330),.14+i*.022);
                point.Y+=(float)(Math.Sin(i*8.4)*(10+28*t)-t*19);point.X+=(float)(Math.Cos(i*3.7)*t*20);
                // Every fifth particle is larger and brighter, and every third is gold.
                double alpha=Math.Sin(Math.PI*t)*(i%5==0?.7:.38);Color c=i%3==0?gold:accent;
                using(Brush b=new SolidBrush(Alpha(c,alpha)))g.FillEllipse(b,point.X,point.Y,i%5==0?2.6f:1.3f,i%5==0?2.6f:1.3f);
            }
        }
        /// <summary>
        /// A slanted strip sweeps from x 420 to 730, and the rocket outline is redrawn clipped to
        /// it.
        /// </summary>
        private void DrawEmblemSheen(Graphics g,double p)
        {
            double sheen=Clamp((p-.53)/.19);
            double alpha=Math.Sin(Math.PI*sheen);
            if(alpha<=.001)return;
            float strip=420+(float)sheen*310;
            var saved=g.Save();
            using(var shine=new GraphicsPath())
            {
                shine.AddPolygon(new[]{new PointF(strip,64),new PointF(strip+28,64),new PointF(strip-83,412),new PointF(strip-111,412)});
                g.SetClip(shine);
                DrawRocket(g,true,alpha*.9);
            }
            g.Restore(saved);
        }
        private void DrawSpark(Graphics g,double p)
        {
            // Glints at the nose tip, the window and a fin tip, at staggered times and with
            // decreasing strength.
            DrawGlint(g,RocketPoint(0,-141),Math.Sin(Math.PI*Clamp((p-.38)/.24)),58,19);
            DrawGlint(g,RocketPoint(-5,-57),Math.Sin(Math.PI*Clamp((p-.48)/.18))*.65,12,12);
            DrawGlint(g,RocketPoint(-55,77),Math.Sin(Math.PI*Clamp((p-.55)/.17))*.48,17,9);
        }
        /// <summary>
        /// Applies the same 26° rotation and (600,237) offset as DrawRocket, so glints can be drawn
        /// untransformed. The tip (0,−141) maps to about (661.8,110.3).
        /// </summary>
        private static PointF RocketPoint(float x,float y){double angle=26*Math.PI/180;return new PointF(600+(float)(x*Math.Cos(angle)-y*Math.Sin(angle)),237+(float)(x*Math.Sin(angle)+y*Math.Cos(angle)));}
        /// <summary>
        /// A cross whose arms scale with opacity. Two wide, faint gold shells sit under a thin ink
        /// core.
        /// </summary>
        private void DrawGlint(Graphics g,PointF point,double opacity,float width,float height)
        {
            if(opacity<=.001)return;
            for(int shell=2;shell>=0;shell--)using(Pen p=new Pen(Alpha(shell==0?ink:gold,opacity*(shell==0?.9:.065)),shell==0?.8f:shell*3))
            {g.DrawLine(p,point.X-(float)(width*opacity),point.Y,point.X+(float)(width*opacity),point.Y);g.DrawLine(p,point.X,point.Y-(float)(height*opacity),point.X,point.Y+(float)(height*opacity));}
        }
        /// <summary>
        /// A gold line grows out from x=600 to ±128 at y=547, with an ink dot at each end.
        /// </summary>
        private void DrawDividerResolve(Graphics g,double p)
        {
            double t=Clamp((p-.76)/.18);double alpha=Math.Sin(Math.PI*t);if(alpha<=.001)return;
            float d=(float)(128*Ease(t));
            using(Pen pen=new Pen(Alpha(gold,alpha*.65),1))g.DrawLine(pen,600-d,547,600+d,547);
            foreach(float x in new[]{600-d,600+d})using(Brush b=new SolidBrush(Alpha(ink,alpha*.8)))g.FillEllipse(b,x-1.2f,545.8f,2.4f,2.4f);
        }
        /// <summary>
        /// Partial opacity is applied by scaling the alpha channel through the colour matrix. Near
        /// 0 it draws nothing, and near 1 it uses a plain DrawImage.
        /// </summary>
        private static void ImageAlpha(Graphics g,Image image,RectangleF rect,double alpha)
        {
            if(alpha<=.001)return;if(alpha>=.999){g.DrawImage(image,rect);return;}
            using(var attributes=new ImageAttributes()){var matrix=new ColorMatrix{Matrix33=(float)Clamp(alpha)};attributes.SetColorMatrix(matrix);g.DrawImage(image,Rectangle.Round(rect),0,0,image.Width,image.Height,GraphicsUnit.Pixel,attributes);}
        }
        /// <summary>
        /// Static, so it is shared by all instances. While set, Render reports labelled cumulative
        /// timings to it.
        /// </summary>
        internal static Action<string> RenderTrace;
        /// <summary>
        /// For each of two sizes, a dark-theme canvas renders once cached to build the viewport
        /// background, then once with tracing. It then times 16 paired direct and cached renders at
        /// 300 to 1800 ms and reports element 8 of each sorted list, the upper median.
        /// </summary>
        internal static void BenchmarkLiveCache(List<string> report)
        {
            var sizes=new Size[]{new Size(1280,720),new Size(2560,1440)};
            for(int q=0;q<sizes.Length;q++){
            Action<string> t=null;
            var size=sizes[q];
            using(var canvas=new CinemaIntroCanvas(false))
            using(var bitmap=new Bitmap(size.Width,size.Height,PixelFormat.Format32bppPArgb))
            using(var g=Graphics.FromImage(bitmap))
            {
                var original=new List<double>();var cached=new List<double>();
                canvas.Render(g,500,size,true);t=detail=>report.Add(size+" "+detail);RenderTrace=t;canvas.Render(g,1500,size,true);RenderTrace=null;
                for(int i=0;i<16;i++)
                {
                    var sw=Stopwatch.StartNew();canvas.Render(g,300+i*100,size,false);sw.Stop();original.Add(sw.Elapsed.TotalMilliseconds);
                    sw.Restart();canvas.Render(g,300+i*100,size,true);sw.Stop();cached.Add(sw.Elapsed.TotalMilliseconds);
                }
                original.Sort();cached.Sort();
                report.Add("CPU render "+size.Width+"x"+size.Height+"; original p50="+original[8].ToString("0.00",System.Globalization.CultureInfo.InvariantCulture)+"ms; cached p50="+cached[8].ToString("0.00",System.Globalization.CultureInfo.InvariantCulture)+"ms; actual monitor pacing requires device verification");
            }}}
        /// <summary>
        /// Stops and disposes the timer before the bitmaps and paths, so no tick can repaint with
        /// freed resources.
        /// </summary>
        protected override void Dispose(bool disposing){if(disposing){timer.Stop();timer.Dispose();clock.Stop();background.Dispose(); effects.Dispose(); if(viewportBackground!=null){viewportBackground.Dispose();viewportBackground=null;}rocketOutline.Dispose();rocketFill.Dispose();rocketFins.Dispose();foreach(var p in titlePaths)p.Dispose();halo.Dispose();}base.Dispose(disposing);}
    }
}
