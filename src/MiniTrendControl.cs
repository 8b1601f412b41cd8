/*
 * Small sparkline that keeps the most recent 90 finite values and autoscales them to the control
 * height, with the caption drawn at the top left.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
namespace WaterRocketGroundStation { public class MiniTrendControl:Control { readonly string caption; readonly Queue<double> values=new Queue<double>(); public bool LightTheme { get; private set;}
 public MiniTrendControl(string name){caption=name; DoubleBuffered=true; BackColor=Color.FromArgb(8,24,40); ForeColor=Color.White;}
 public void SetTheme(bool light){ LightTheme=light; BackColor=light?Color.White:Color.FromArgb(8,24,40); ForeColor=light?Color.FromArgb(24,39,52):Color.White; Invalidate();}
 /// <summary>
 /// NaN and infinities are ignored. Beyond 90 values the oldest are dropped, and hidden controls
 /// skip the repaint.
 /// </summary>
 public void AddValue(double value){ if(double.IsNaN(value)||double.IsInfinity(value))return; values.Enqueue(value); while(values.Count>90)values.Dequeue(); if(Visible)Invalidate();}
 /// <summary>
 /// The minimum maps to the bottom and the maximum toward the top. The range is floored at 1e-6 so
 /// a flat series does not divide by zero. With width 192 and 90 values, points are spaced 180/89 ≈
 /// 2.02 px apart.
 /// </summary>
 protected override void OnPaint(PaintEventArgs e){base.OnPaint(e);e.Graphics.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.AntiAlias;using(var border=new Pen(LightTheme?Color.FromArgb(174,200,215):Color.FromArgb(28,91,120)))e.Graphics.DrawRectangle(border,0,0,Math.Max(0,Width-1),Math.Max(0,Height-1));using(var f=new Font("Microsoft YaHei UI",8.5F,FontStyle.Bold))using(var b=new SolidBrush(LightTheme?Color.FromArgb(45,72,90):Color.FromArgb(190,225,240)))e.Graphics.DrawString(caption,f,b,7F,5F);if(values.Count<2)return;var arr=values.ToArray();double min=arr.Min(),max=arr.Max(),range=Math.Max(1e-6,max-min);var pts=new PointF[arr.Length];for(int i=0;i<arr.Length;i++)pts[i]=new PointF(6+i*Math.Max(1F,Width-12F)/Math.Max(1,arr.Length-1),Height-8-(float)((arr[i]-min)/range*Math.Max(10,Height-34)));using(var pen=new Pen(LightTheme?Color.FromArgb(0,111,170):Color.FromArgb(38,211,255),2F))e.Graphics.DrawLines(pen,pts);}
}}
