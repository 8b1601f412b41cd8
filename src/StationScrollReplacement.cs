/*
 * Replaces the native scroll bars of list boxes, text boxes, data grids and auto-scrolling panels
 * with two StationScrollBar controls placed beside the target in its parent. Apply attaches one
 * adapter per control. The adapter subclasses the control's window to keep the scroll styles
 * stripped, reserve room in the non-client area and take over wheel input. Control events and
 * window messages call Queue, which merges requests into one posted Sync. A full Sync recomputes
 * ranges and bar placement, while a position-only Sync just copies the control's current offsets
 * into the bars. Moving a bar raises Changed, and Move applies the value to the control and then
 * queues a position refresh.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
namespace WaterRocketGroundStation {
    internal sealed class StationScrollReplacement:NativeWindow {
        /// <summary>
        /// Rect matches the rectangle the non-client size message passes in LParam; Style matches
        /// the old/new pair carried by the style-changing message.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]struct Rect { public int Left,Top,Right,Bottom; }
        [StructLayout(LayoutKind.Sequential)]struct Style { public int Old,New; }
        [DllImport("user32.dll")]static extern int GetWindowLong(IntPtr h,int index);
        [DllImport("user32.dll")]static extern int SetWindowLong(IntPtr h,int index,int value);
        [DllImport("user32.dll")]static extern bool SetWindowPos(IntPtr h,IntPtr after,int x,int y,int w,int ht,uint flags);
        [DllImport("user32.dll")]static extern IntPtr SetParent(IntPtr h,IntPtr parent);
        [DllImport("user32.dll")]static extern bool ShowWindow(IntPtr h,int cmd);
        [DllImport("user32.dll")]static extern IntPtr SendMessage(IntPtr h,int msg,IntPtr w,IntPtr l);
        /// <summary>
        /// Vertical and horizontal scroll-bar window style bits; Sync and WndProc both clear them
        /// from the control so its native bars stay off.
        /// </summary>
        const int ScrollStyles=0x00300000;
        /// <summary>
        /// Thickness is 10 pixels scaled by screen DPI, for example round(10*144/96)=15 at 144 DPI,
        /// and never below 10. It is recomputed on each read, so the reserved strip and the bar
        /// size use the same formula.
        /// </summary>
        int BarSize { get { using (Graphics screen = Graphics.FromHwnd(IntPtr.Zero)) return Math.Max(10, (int)Math.Round(10*screen.DpiX/96.0)); } }

        /// <summary>
        /// busy is set during a full Sync to block re-entry and make Move ignore bar changes;
        /// queued marks a posted Sync not yet run; layoutDirty records that some pending request
        /// asked for a full pass; shownV and shownH mirror what ShowWindow last set.
        /// </summary>
        readonly Control control; bool light,busy,queued,needV,needH,layoutDirty,shownV,shownH;
        /// <summary>
        /// cachedWidth holds the widest measured item or line, with -1 meaning measure again. The
        /// two horizontal positions track offsets that are not read back from the control, and the
        /// pass counters are read by SelfTest.
        /// </summary>
        int cachedWidth=-1,textHorizontalPosition,listHorizontalPosition,geometryPasses,positionPasses;
        readonly StationScrollBar vertical=new StationScrollBar(false),horizontal=new StationScrollBar(true);
        /// <summary>
        /// One adapter per control; the table holds its key weakly, so an entry does not keep a
        /// discarded control alive.
        /// </summary>
        static readonly ConditionalWeakTable<Control,StationScrollReplacement> adapters=new ConditionalWeakTable<Control,StationScrollReplacement>();
        /// <summary>
        /// Bar changes flow back into Move, and the bool tells Move which axis moved.
        /// </summary>
        StationScrollReplacement(Control c) { control=c; vertical.Changed+=delegate { Move(false,vertical.Value); }; horizontal.Changed+=delegate { Move(true,horizontal.Value); };
            // Subclassing follows the handle: a recreated handle is attached again and re-synced,
            // and a destroyed one is released with both bars hidden.
            c.HandleCreated+=delegate { AssignHandle(c.Handle); Queue(); }; c.HandleDestroyed+=delegate { ReleaseHandle(); Show(false,false); };
            c.Disposed+=delegate { vertical.Dispose(); horizontal.Dispose(); }; c.LocationChanged+=delegate { Queue(); }; c.SizeChanged+=delegate { Queue(); }; c.ParentChanged+=delegate { Queue(); };
            c.VisibleChanged+=delegate { Queue(); };
            // Measured widths depend on both font and text, so either change forces a new
            // measurement.
            c.FontChanged+=delegate { cachedWidth=-1; Queue(); }; c.TextChanged+=delegate { cachedWidth=-1; Queue(); };
            // Grids are not queued on Layout. Their own scroll event asks only for a position
            // pass, while row and column changes ask for a full one.
            c.Layout+=delegate { if(!(c is DataGridView)) Queue(); }; var grid=c as DataGridView; var parameterGrid=c as ParameterRangeSelectionGrid; if(grid!=null) { grid.Scroll+=delegate { Queue(false); }; grid.RowsAdded+=delegate { Queue(); };
                // Only visibility or frozen-state changes alter the scrollable extents, so other
                // state changes are ignored.
                grid.RowsRemoved+=delegate { Queue(); }; grid.ColumnWidthChanged+=delegate { Queue(); }; grid.ColumnStateChanged+=delegate(object sender,DataGridViewColumnStateChangedEventArgs e){ if((e.StateChanged&(DataGridViewElementStates.Visible|DataGridViewElementStates.Frozen))!=0) Queue(); };
                grid.RowStateChanged+=delegate(object sender,DataGridViewRowStateChangedEventArgs e){ if((e.StateChanged&(DataGridViewElementStates.Visible|DataGridViewElementStates.Frozen))!=0) Queue(); };
                grid.RowHeightChanged+=delegate { Queue(); }; }
            // The grid's SingleRowWheel is copied once, at creation. An existing handle is
            // attached now, because HandleCreated will not fire for it.
            vertical.SingleRowWheel=parameterGrid!=null&&parameterGrid.SingleRowWheel; if(c.IsHandleCreated) AssignHandle(c.Handle); }
        internal static void Apply(Control c,bool light) {
            // Only these control kinds get an adapter, and a Form is excluded. A repeat call for
            // the same control reuses its adapter, updating only the theme flag and scheduling a
            // sync.
            if(!(c is TextBoxBase||c is ListBox||c is DataGridView||(c is ScrollableControl&&!(c is Form)&&((ScrollableControl)c).AutoScroll))) return;
            var adapter=adapters.GetValue(c,x=>new StationScrollReplacement(x)); adapter.light=light;adapter.Queue();
        }
        /// <summary>
        /// While a Sync is already posted, later calls only OR their full flag into layoutDirty,
        /// which the callback reads when it runs, so a full request is never lost. Calls made while
        /// busy, disposed or without a handle keep only that flag. If BeginInvoke throws, queued is
        /// cleared so later calls can post again.
        /// </summary>
        void Queue(bool full=true) { layoutDirty|=full; if(queued||busy||control.IsDisposed||!control.IsHandleCreated) return; queued=true; try { control.BeginInvoke(new MethodInvoker(delegate { queued=false; bool doFull=layoutDirty; layoutDirty=false;Sync(doFull); })); } catch(InvalidOperationException) { queued=false; } }
        /// <summary>
        /// A mouse-button or key press stops any wheel animation. For style index -16, the
        /// style-changing message has the scroll bits removed from its new style before the control
        /// sees it. While a vertical bar is needed, the wheel delta (the signed high word of
        /// WParam, such as -120 for one notch) goes to the custom bar and the message is swallowed.
        /// </summary>
        protected override void WndProc(ref Message m) { if(m.Msg==513||m.Msg==256) vertical.StopWheel(); if(m.Msg==124&&(int)m.WParam.ToInt64()==-16) { var style=(Style)Marshal.PtrToStructure(m.LParam,typeof(Style)); style.New&=~ScrollStyles; Marshal.StructureToPtr(style,m.LParam,false); } if(m.Msg==522&&needV) { vertical.Wheel((short)((m.WParam.ToInt64()>>16)&0xffff)); m.Result=IntPtr.Zero; return; } base.WndProc(ref m);
            // List content messages reset the measured width and need a full pass, while the
            // top-index message needs only a position pass. The non-client size message shrinks
            // the proposed client rectangle by BarSize on each needed side, never below zero,
            // which leaves the strip the bars cover.
            if(m.Msg==384||m.Msg==385||m.Msg==386||m.Msg==388||m.Msg==423) { cachedWidth=-1; Queue(); } if(m.Msg==407) Queue(false); if(m.Msg==131&&m.LParam!=IntPtr.Zero) { var r=(Rect)Marshal.PtrToStructure(m.LParam,typeof(Rect));
                // Resizing and text changes need a full pass; keys, native scroll messages, line
                // scrolling and the wheel only move content.
                if(needV) r.Right=Math.Max(r.Left,r.Right-BarSize); if(needH) r.Bottom=Math.Max(r.Top,r.Bottom-BarSize); Marshal.StructureToPtr(r,m.LParam,false); } if(m.Msg==0x5||m.Msg==0xC) Queue(); if(m.Msg==0x0100||m.Msg==0x0101||m.Msg==0x0114||m.Msg==0x0115||m.Msg==0x00B6||m.Msg==0x020a) Queue(false); }
        /// <summary>
        /// ShowWindow is called only on a real change and only after a bar has a handle; 4 shows
        /// without activating and 0 hides.
        /// </summary>
        void Show(bool v,bool h) { if(vertical.IsHandleCreated&&shownV!=v) { ShowWindow(vertical.Handle,v?4:0); shownV=v; } if(horizontal.IsHandleCreated&&shownH!=h) { ShowWindow(horizontal.Handle,h?4:0); shownH=h; } }
        /// <summary>
        /// Nothing happens during a full pass, after disposal, without a handle, or while there is
        /// no parent to host the bars.
        /// </summary>
        void Sync(bool full=true) { if(busy||control.IsDisposed||Handle==IntPtr.Zero||control.Parent==null) return;
            // A position pass keeps each bar's current maximum and page and refreshes only its
            // value, so no text is measured and no window moves.
            if(!full) { positionPasses++; var position=control as ListBox;var text=control as TextBoxBase;var grid=control as DataGridView;var scroll=control as ScrollableControl;
                int verticalValue=vertical.Value,horizontalValue=horizontal.Value;
                // List boxes report a horizontal offset only through IStationHorizontalList;
                // otherwise the last value Move stored is reused, as it is for text boxes.
                if(position!=null) { verticalValue=position.TopIndex;horizontalValue=position is IStationHorizontalList?((IStationHorizontalList)position).ScrollOffset:listHorizontalPosition; }
                else if(text!=null) { verticalValue=(int)SendMessage(Handle,0xce,IntPtr.Zero,IntPtr.Zero);horizontalValue=textHorizontalPosition; }
                else if(grid!=null) { verticalValue=Math.Max(0,grid.FirstDisplayedScrollingRowIndex);horizontalValue=grid.HorizontalScrollingOffset; }
                else if(scroll!=null) { verticalValue=-scroll.AutoScrollPosition.Y;horizontalValue=-scroll.AutoScrollPosition.X; }
                // A full pass sets busy until finally, so Move ignores any bar change raised while
                // it runs and no nested Sync starts.
                vertical.UpdateRange(vertical.Maximum,vertical.Page,verticalValue,light);horizontal.UpdateRange(horizontal.Maximum,horizontal.Page,horizontalValue,light); return; } geometryPasses++;busy=true;try {
            // Each axis gets a maximum first value, a page size and a current value. Pages start
            // at 1 so ranges stay valid, and the horizontal page is the client width in pixels.
            int maxV=0,pageV=1,valueV=0,maxH=0,pageH=1,valueH=0;var size=control.ClientSize;pageH=Math.Max(1,size.Width);
            var list=control as ListBox;var text=control as TextBoxBase;var grid=control as DataGridView;var scroll=control as ScrollableControl;
            // For list rows, a 150-pixel client with 15-pixel items gives page 10, and 100 items
            // give maximum 90, the highest useful TopIndex.
            if(list!=null) { pageV=Math.Max(1,size.Height/Math.Max(1,list.ItemHeight));maxV=Math.Max(0,list.Items.Count-pageV);valueV=list.TopIndex;
                // The widest item is measured once with 12 pixels of padding and reused until
                // cachedWidth is reset; an empty list measures 0.
                if(list.HorizontalScrollbar) { if(cachedWidth<0)cachedWidth=list.Items.Cast<object>().Select(item=>TextRenderer.MeasureText(list.GetItemText(item),list.Font).Width+12).DefaultIfEmpty(0).Max();
                    // HorizontalExtent is only raised, never lowered, so a larger extent set
                    // elsewhere is kept.
                    int targetExtent=Math.Max(list.HorizontalExtent,cachedWidth);if(list.HorizontalExtent!=targetExtent)list.HorizontalExtent=targetExtent;maxH=Math.Max(0,targetExtent-pageH);valueH=list is IStationHorizontalList?((IStationHorizontalList)list).ScrollOffset:listHorizontalPosition; }
            } else if(text!=null&&text.Multiline) { pageV=Math.Max(1,size.Height/Math.Max(1,text.Font.Height));maxV=Math.Max(0,(int)SendMessage(Handle,0xba,IntPtr.Zero,IntPtr.Zero)-pageV);valueV=(int)SendMessage(Handle,0xce,IntPtr.Zero,IntPtr.Zero);
                // Text rows come from the native line-count and first-visible-line messages. A
                // horizontal range exists only without word wrap, taken from the widest line in
                // pixels.
                if(!text.WordWrap) { if(cachedWidth<0)cachedWidth=text.Lines.Select(line=>TextRenderer.MeasureText(line,text.Font).Width).DefaultIfEmpty(0).Max();maxH=Math.Max(0,cachedWidth-pageH);valueH=textHorizontalPosition; }
            } else if(grid!=null) { if(grid.ScrollBars!=ScrollBars.None)grid.ScrollBars=ScrollBars.None;
                // Grid values count rows, and the page is the number of fully displayed rows; the
                // grid's own bars were switched off just above.
                pageV=Math.Max(1,grid.DisplayedRowCount(false));maxV=Math.Max(0,grid.Rows.Count-pageV);valueV=Math.Max(0,grid.FirstDisplayedScrollingRowIndex);
                // The horizontal range is visible column widths plus the row header minus client
                // width: 700 pixels of columns with headers hidden in a 460-pixel client gives
                // 240.
                maxH=Math.Max(0,grid.Columns.Cast<DataGridViewColumn>().Where(col=>col.Visible).Sum(col=>col.Width)+(grid.RowHeadersVisible?grid.RowHeadersWidth:0)-pageH);valueH=grid.HorizontalScrollingOffset;
            } else if(scroll!=null) { pageV=Math.Max(1,size.Height);maxV=Math.Max(0,scroll.DisplayRectangle.Height-pageV);valueV=-scroll.AutoScrollPosition.Y;maxH=Math.Max(0,scroll.DisplayRectangle.Width-pageH);valueH=-scroll.AutoScrollPosition.X; }
            // A bar is needed only when its maximum is positive; changed notes whether the
            // reserved strip must be recomputed.
            bool needNewV=maxV>0,needNewH=maxH>0; bool changed=needNewV!=needV||needNewH!=needH;needV=needNewV;needH=needNewH;
            // Scroll bits that reappeared are cleared here as well, which also forces a frame
            // update.
            int style=GetWindowLong(Handle,-16),withoutScroll=style&~ScrollStyles;if(style!=withoutScroll){SetWindowLong(Handle,-16,withoutScroll);changed=true;}
            // This SetWindowPos moves, sizes, reorders and activates nothing and only marks the
            // frame changed, so the non-client size message runs again and WndProc adds or drops
            // the strip.
            if(changed)SetWindowPos(Handle,IntPtr.Zero,0,0,0,0,0x0037u);
            // Panel values are pixels, so a vertical step is a text line plus 4 pixels. List, text
            // and grid values are rows or lines and step by 1, while horizontal steps are the font
            // height.
            vertical.UpdateRange(maxV,pageV,valueV,light);horizontal.UpdateRange(maxH,pageH,valueH,light);vertical.SmallStep=scroll!=null&&grid==null?Math.Max(1,control.Font.Height+4):1;horizontal.SmallStep=Math.Max(1,control.Font.Height);
            // origin is the control's client top-left corner in parent coordinates, the point the
            // bars are placed from.
            if(!needV&&!needH) { Show(false,false);return; } var origin=control.Parent.PointToClient(control.PointToScreen(Point.Empty));
            // Each needed bar becomes a native child of the control's parent: its handle is
            // created on first use, and it is re-parented if the control moved.
            foreach(var bar in new[]{vertical,horizontal}) if((bar!=vertical||needV)&&(bar!=horizontal||needH)) { var parent=control.Parent.Handle;bool changedParent=bar.NativeParent!=parent;bar.NativeParent=parent;if(!bar.IsHandleCreated)bar.CreateControl();else if(changedParent)SetParent(bar.Handle,parent); }
            // Bars sit just right of and below the client area, inside the reserved strip, and
            // show only while the control is visible.
            vertical.SetBounds(origin.X+control.ClientSize.Width,origin.Y,BarSize,control.ClientSize.Height);
            horizontal.SetBounds(origin.X,origin.Y+control.ClientSize.Height,control.ClientSize.Width,BarSize);Show(needV&&control.Visible,needH&&control.Visible);
            // Needed bars are raised to the top of the z-order without moving, sizing or
            // activating, so they stay above the control.
            if(needV)SetWindowPos(vertical.Handle,IntPtr.Zero,0,0,0,0,0x0013u);if(needH)SetWindowPos(horizontal.Handle,IntPtr.Zero,0,0,0,0,0x0013u);
        } finally { busy=false; } }
        /// <summary>
        /// Move applies a bar value to the control and is ignored during a full Sync, so range
        /// updates cannot scroll content.
        /// </summary>
        void Move(bool x,int value) { if(busy||control.IsDisposed) return;
            var list=control as ListBox;var text=control as TextBoxBase;var grid=control as DataGridView;var scroll=control as ScrollableControl;
            // TopIndex is clamped to the last item, and an empty list ignores vertical moves. A
            // horizontal value is stored even when the list cannot take it.
            if(list!=null) { if(!x&&list.Items.Count>0)list.TopIndex=Math.Min(list.Items.Count-1,value); else if(x) { var horizontalList=list as IStationHorizontalList;if(horizontalList!=null)horizontalList.ScrollOffset=value;listHorizontalPosition=value; } }
            else if(text!=null) { int delta=x?value-textHorizontalPosition:value-(int)SendMessage(Handle,0xce,IntPtr.Zero,IntPtr.Zero);
                // Text boxes scroll by relative amounts through the line-scroll message. Vertical
                // deltas are lines, and horizontal pixel deltas are divided by half the font
                // height to get characters, so a 40-pixel move with a 16-pixel font scrolls 5. The
                // stored horizontal position becomes value whatever the control did.
                SendMessage(Handle,0xb6,x?new IntPtr(delta/Math.Max(1,text.Font.Height/2)):IntPtr.Zero,x?IntPtr.Zero:new IntPtr(delta));if(x)textHorizontalPosition=value; }
            else if(grid!=null) { if(x) { if(grid.HorizontalScrollingOffset!=value)grid.HorizontalScrollingOffset=value; } else { while(value<grid.Rows.Count&&(!grid.Rows[value].Visible||grid.Rows[value].Frozen))value++;
                    // A hidden or frozen row cannot be the first scrolling row, so value advances
                    // to the next usable row; if none is left, the grid is unchanged.
                    if(value<grid.Rows.Count&&grid.FirstDisplayedScrollingRowIndex!=value)grid.FirstDisplayedScrollingRowIndex=value; } }
            else if(scroll!=null) scroll.AutoScrollPosition=new Point(x?value:-scroll.AutoScrollPosition.X,x?-scroll.AutoScrollPosition.Y:value);
            // A position pass then copies back the offset the control actually accepted.
            Queue(false);
        }
        /// <summary>
        /// SelfTest builds a form with one control of each supported kind and drives their bars
        /// through the checks below. It logs each result to scroll-replacement-validation.txt in
        /// directory and returns true only if every check passed.
        /// </summary>
        internal static bool SelfTest(string directory) { Directory.CreateDirectory(directory);bool ok=true;var log=new List<string>();
            using(var form=new StationForm{ClientSize=new Size(800,480),ShowInTaskbar=false})using(var list=new StationListBox{Bounds=new Rectangle(10,10,230,150),IntegralHeight=false,HorizontalScrollbar=true})
            using(var textBox=new TextBox{Bounds=new Rectangle(250,10,230,150),Multiline=true,ScrollBars=ScrollBars.Vertical})
            using(var grid=new ParameterRangeSelectionGrid{SingleRowWheel=true,Bounds=new Rectangle(10,180,470,250),AllowUserToAddRows=false})
            using(var panel=new Panel{Bounds=new Rectangle(490,10,250,300),AutoScroll=true}) {
                // One hundred long items give the list both a vertical and a horizontal range.
                for(int i=0;i<100;i++)list.Items.Add("列表行 "+i+" · 一段用于水平滚动的较长文本说明");
                textBox.Text=string.Join("\r\n",Enumerable.Range(0,100).Select(i=>"文字行 "+i));grid.Columns.Add("value","数据");grid.Columns[0].Width=700;for(int i=0;i<100;i++)grid.Rows.Add(i);
                // A label at y=1000 makes the panel's display area taller than its 300-pixel
                // client.
                panel.Controls.Add(new Label{Text="滚动终点",Location=new Point(0,1000),Size=new Size(120,35)});
                form.Controls.Add(list);form.Controls.Add(textBox);form.Controls.Add(grid);form.Controls.Add(panel);form.Show();
                // Pumping messages lets the handle events and posted Syncs run.
                foreach(Control c in new Control[]{list,textBox,grid,panel})Apply(c,false);for(int i=0;i<5;i++)Application.DoEvents();
                // Apply already created each adapter, so GetValue returns it, and the direct Sync
                // forces a full pass.
                foreach(Control c in new Control[]{list,textBox,grid,panel}) { var adapter=adapters.GetValue(c,x=>new StationScrollReplacement(x));adapter.Sync();
                    ok&=(GetWindowLong(c.Handle,-16)&ScrollStyles)==0&&adapter.needV&&adapter.vertical.IsHandleCreated;log.Add(c.GetType().Name+": styles="+(GetWindowLong(c.Handle,-16)&ScrollStyles)+"; needV="+adapter.needV+"; handle="+adapter.vertical.IsHandleCreated+"; maximum="+adapter.vertical.Maximum);
                    // The panel moves 300 pixels and the others 20 rows or lines, capped at each
                    // bar's maximum.
                    adapter.vertical.SetValue(Math.Min(adapter.vertical.Maximum,c==panel?300:20)); } for(int i=0;i<5;i++)Application.DoEvents();
                ok&=list.TopIndex>0&&(int)SendMessage(textBox.Handle,0xce,IntPtr.Zero,IntPtr.Zero)>0&&grid.FirstDisplayedScrollingRowIndex>0&&-panel.AutoScrollPosition.Y>0;
                var positions=new[]{list.TopIndex,(int)SendMessage(textBox.Handle,0xce,IntPtr.Zero,IntPtr.Zero),grid.FirstDisplayedScrollingRowIndex,-panel.AutoScrollPosition.Y};log.Add("afterScroll="+string.Join(",",positions));
                var listAdapter=adapters.GetValue(list,x=>new StationScrollReplacement(x));var gridAdapter=adapters.GetValue(grid,x=>new StationScrollReplacement(x));listAdapter.horizontal.SetValue(Math.Min(40,listAdapter.horizontal.Maximum));gridAdapter.horizontal.SetValue(Math.Min(40,gridAdapter.horizontal.Maximum));
                for(int i=0;i<3;i++)Application.DoEvents();bool horizontalWorks=listAdapter.horizontal.Maximum>0&&((IStationHorizontalList)list).ScrollOffset>0&&grid.HorizontalScrollingOffset>0;ok&=horizontalWorks;log.Add("horizontalListContentOffset="+((IStationHorizontalList)list).ScrollOffset+"; gridOffset="+grid.HorizontalScrollingOffset+"; horizontalWorks="+horizontalWorks);
                // Twenty single-row moves must end on row 40 with position passes only and no new
                // geometry pass.
                for(int i=0;i<5;i++)Application.DoEvents();int directBefore=gridAdapter.geometryPasses,directPositionBefore=gridAdapter.positionPasses;for(int value=21;value<41;value++){gridAdapter.vertical.SetValue(value);Application.DoEvents();}bool guaranteedFastScroll=grid.FirstDisplayedScrollingRowIndex==40&&gridAdapter.geometryPasses==directBefore&&gridAdapter.positionPasses>directPositionBefore;ok&=guaranteedFastScroll;log.Add("twentyScrollsGeometryPasses="+(gridAdapter.geometryPasses-directBefore)+"; positionPasses="+(gridAdapter.positionPasses-directPositionBefore)+"; fastScroll="+guaranteedFastScroll);gridAdapter.vertical.SetValue(positions[2]);Application.DoEvents();
                {
                    var bar=gridAdapter.vertical;
                    // With SingleRowWheel set on the grid, one notch moves exactly one row.
                    bar.Wheel(-120);var oneRow=grid.FirstDisplayedScrollingRowIndex==positions[2]+1;
                    // Half notches add up: the first -60 moves nothing and the second completes a
                    // row.
                    bar.Wheel(-60);oneRow&=grid.FirstDisplayedScrollingRowIndex==positions[2]+1;
                    bar.Wheel(-60);oneRow&=grid.FirstDisplayedScrollingRowIndex==positions[2]+2;
                    // A three-notch burst moves one row at once, and the rest is released by
                    // AdvanceWheel one row per call.
                    bar.Wheel(-360);oneRow&=grid.FirstDisplayedScrollingRowIndex==positions[2]+3;
                    bar.AdvanceWheel();oneRow&=grid.FirstDisplayedScrollingRowIndex==positions[2]+4;
                    bar.AdvanceWheel();oneRow&=grid.FirstDisplayedScrollingRowIndex==positions[2]+5;
                    bar.StopWheel();bar.SetValue(positions[2]);Application.DoEvents();
                    ok&=oneRow;log.Add("parameterWheelOneRowHighResolutionAndBurst="+oneRow);
                    // Reversing direction must return at once to the start row, with nothing left
                    // pending.
                    bar.Wheel(-480);bar.Wheel(120);var reversed=grid.FirstDisplayedScrollingRowIndex==positions[2];
                    bar.AdvanceWheel();reversed&=grid.FirstDisplayedScrollingRowIndex==positions[2];
                    // StopWheel must drop pending rows.
                    bar.Wheel(-360);int before=grid.FirstDisplayedScrollingRowIndex;bar.StopWheel();bar.AdvanceWheel();
                    var stops=grid.FirstDisplayedScrollingRowIndex==before;
                    // At the maximum, pending rows must not move past the end.
                    bar.SetValue(bar.Maximum);bar.Wheel(-360);bar.AdvanceWheel();
                    var edgeStops=grid.FirstDisplayedScrollingRowIndex==bar.Maximum;
                    ok&=reversed&&stops&&edgeStops;
                    log.Add("wheelReverseImmediate="+reversed+"; cancelStops="+stops+"; edgeStops="+edgeStops);
                    bar.StopWheel();bar.SetValue(positions[2]);Application.DoEvents();
                    // After coalesced drag moves, the grid must sit on the bar's final value.
                    int verticalNotifications;bool releaseMatchesTarget=gridAdapter.vertical.TestDragCoalescing(out verticalNotifications);releaseMatchesTarget&=grid.FirstDisplayedScrollingRowIndex==gridAdapter.vertical.Value;ok&=releaseMatchesTarget;log.Add("thirtyDragMovesNotifications="+verticalNotifications+"; releaseMatchesLastTarget="+releaseMatchesTarget);
                    gridAdapter.vertical.SetValue(positions[2]);Application.DoEvents();
                }
                // Switching the theme both ways must keep every scroll position, keep the native
                // styles stripped and set each vertical bar's Light flag.
                foreach(bool theme in new[]{true,false}) { foreach(Control c in new Control[]{list,textBox,grid,panel}) { Apply(c,theme);adapters.GetValue(c,x=>new StationScrollReplacement(x)).Sync(); } for(int i=0;i<3;i++)Application.DoEvents();
                    ok&=list.TopIndex==positions[0]&&(int)SendMessage(textBox.Handle,0xce,IntPtr.Zero,IntPtr.Zero)==positions[1]&&grid.FirstDisplayedScrollingRowIndex==positions[2]&&-panel.AutoScrollPosition.Y==positions[3];log.Add("theme="+theme+"; positions="+list.TopIndex+","+(int)SendMessage(textBox.Handle,0xce,IntPtr.Zero,IntPtr.Zero)+","+grid.FirstDisplayedScrollingRowIndex+","+(-panel.AutoScrollPosition.Y));
                    foreach(Control c in new Control[]{list,textBox,grid,panel}) { var adapter=adapters.GetValue(c,x=>new StationScrollReplacement(x));log.Add("themeCheck "+c.GetType().Name+": styles="+(GetWindowLong(c.Handle,-16)&ScrollStyles)+"; light="+adapter.vertical.Light);ok&=(GetWindowLong(c.Handle,-16)&ScrollStyles)==0&&adapter.vertical.Light==theme; } } form.Close();
            } log.Add("nativeBarsRemovedCustomBarsDriveContentAndThemeKeepsPosition="+ok);File.WriteAllLines(Path.Combine(directory,"scroll-replacement-validation.txt"),log);return ok; }
    }
}
