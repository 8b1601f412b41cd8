using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace WaterRocketGroundStation
{
    public partial class MainFormV2 : StationForm
    {
        private sealed partial class ParameterReorderScope
        {
            /// <summary>
            /// Moves the given rows to a gap in the current order, where the position is counted
            /// before they are taken out. The moved rows keep their relative grid order, not their
            /// order in the list, and the scroll position is kept.
            /// </summary>
            public void InsertRows(List<DataGridViewRow> moving,int position)
            {
                int firstVisible=grid.FirstDisplayedScrollingRowIndex,horizontal=grid.HorizontalScrollingOffset;
                List<DataGridViewRow> all=grid.Rows.Cast<DataGridViewRow>().ToList();
                position=Math.Max(0,Math.Min(all.Count,position));
                // Shifts the target by the moved rows that sit above it. With rows A B C D E,
                // moving B and D to position 4 (before E): two moved rows precede it, so they go
                // in at 4-2=2 of A C E, giving A C B D E.
                int removedBefore=all.Take(position).Count(moving.Contains);
                List<DataGridViewRow> remaining=all.Where(row=>!moving.Contains(row)).ToList();
                remaining.InsertRange(Math.Max(0,Math.Min(remaining.Count,position-removedBefore)),all.Where(moving.Contains));

                // Drops the current cell before the rows are cleared, so the clear does not have
                // to move it.
                grid.CurrentCell=null;
                grid.Rows.Clear();
                // The same row objects are added back with their values; DataGridView refuses a
                // row that still belongs to a grid, so the clear must come first.
                foreach(DataGridViewRow row in remaining)grid.Rows.Add(row);
                grid.ClearSelection();
                foreach(DataGridViewRow row in moving)row.Selected=true;
                // Puts the first visible row back, clamped to the last row because the setter
                // rejects an index out of range; -1 means nothing was displayed and is left alone.
                if(firstVisible>=0&&grid.Rows.Count>0)grid.FirstDisplayedScrollingRowIndex=Math.Min(firstVisible,grid.Rows.Count-1);
                grid.HorizontalScrollingOffset=horizontal;refresh();
            }

            public void MoveSelection(int direction)
            {
                List<DataGridViewRow> rows=grid.SelectedRows.Cast<DataGridViewRow>().OrderBy(row=>row.Index).ToList();
                if(rows.Count==0)return;
                // ±2 jump to the top or the end. A one-step position is in pre-removal terms:
                // selected rows at 2 and 3 of 6 give 1 for up (ending at 1 and 2) and 3+2=5 for
                // down (ending at 3 and 4). Selected rows that were apart end up together.
                int position=direction==-2?0:direction==2?grid.Rows.Count:direction<0?Math.Max(0,rows[0].Index-1):Math.Min(grid.Rows.Count,rows[rows.Count-1].Index+2);
                insert(rows,position);
            }
            public int DropPositionAt(Point point)
            {
                // Keeps the hit test off the left border and the right 22 pixels, so a point over
                // those still finds a row.
                int x=Math.Max(1,Math.Min(grid.Width-22,point.X));
                DataGridView.HitTestInfo hit=grid.HitTest(x,point.Y);
                // Off any row: below the headers means after the last row; in the header area
                // means before the first displayed row, or 0 when nothing is displayed and the
                // index is -1.
                if(hit.RowIndex<0)return point.Y>=grid.ColumnHeadersHeight?grid.Rows.Count:Math.Max(0,grid.FirstDisplayedScrollingRowIndex);
                Rectangle rect=grid.GetRowDisplayRectangle(hit.RowIndex,false);
                // The lower half of a row drops after it, the upper half before it.
                return hit.RowIndex+(point.Y>rect.Top+grid.Rows[hit.RowIndex].Height/2?1:0);
            }
            public void PaintDropMarker(object sender,PaintEventArgs e)
            {
                if(dropPosition<0||grid.Rows.Count==0||grid.Width<4)return;
                Rectangle rect=grid.GetRowDisplayRectangle(Math.Min(dropPosition,grid.Rows.Count-1),false);
                // A drop past the last row is marked at that row's bottom edge.
                int y=dropPosition>=grid.Rows.Count?rect.Bottom-1:rect.Top;
                using(Pen pen=new Pen(owner.cyan,3)) e.Graphics.DrawLine(pen,0,y,grid.Width-20,y);
            }

            public void OnMouseDown(object sender,MouseEventArgs e){start=e.Location;canDrag=e.Button==MouseButtons.Left&&grid.HitTest(e.X,e.Y).RowIndex>=0;}
            public void OnMouseMove(object sender,MouseEventArgs e)
            {
                // A drag starts only from a row pressed with the left button and after a vertical
                // move of half the system drag height; sideways movement alone never starts one.
                if(!canDrag||e.Button!=MouseButtons.Left||Math.Abs(e.Y-start.Y)<SystemInformation.DragSize.Height/2)return;
                // Cleared first so moves arriving while DoDragDrop runs cannot start a second
                // drag.
                canDrag=false;
                grid.DoDragDrop(grid.SelectedRows.Cast<DataGridViewRow>().OrderBy(row=>row.Index).ToList(),DragDropEffects.Move);
            }

            public void OnMouseUp(object sender,MouseEventArgs e){canDrag=false;}
            public void OnDragOver(object sender,DragEventArgs e)
            {
                if(!e.Data.GetDataPresent(typeof(List<DataGridViewRow>)))return;
                e.Effect=DragDropEffects.Move;
                // DragEventArgs carries screen coordinates.
                Point point=grid.PointToClient(new Point(e.X,e.Y));
                int first=grid.FirstDisplayedScrollingRowIndex;
                // Autoscrolls one row per DragOver event while the pointer is within 20 pixels
                // under the headers or 24 above the bottom edge.
                if(first>=0&&point.Y<grid.ColumnHeadersHeight+20&&first>0)grid.FirstDisplayedScrollingRowIndex=first-1;
                else if(first>=0&&point.Y>grid.Height-24&&first<grid.Rows.Count-1)grid.FirstDisplayedScrollingRowIndex=first+1;
                dropPosition=positionAt(point);grid.Invalidate();
            }

            public void OnDragLeave(object sender,EventArgs e){dropPosition=-1;grid.Invalidate();}
            public void OnDragDrop(object sender,DragEventArgs e)
            {
                if(!e.Data.GetDataPresent(typeof(List<DataGridViewRow>)))return;
                Point point=grid.PointToClient(new Point(e.X,e.Y));
                int position=positionAt(point);
                // The marker is cleared before the rows are rebuilt, so the repaint after the move
                // shows none.
                dropPosition=-1;insert((List<DataGridViewRow>)e.Data.GetData(typeof(List<DataGridViewRow>)),position);
            }

            public void OnKeyDown(object sender,KeyEventArgs e)
            {
                if(!e.Control)return;
                // SuppressKeyPress keeps the grid from also moving the current cell with the arrow
                // key.
                if(e.KeyCode==Keys.Up||e.KeyCode==Keys.Down){move(e.KeyCode==Keys.Up?-1:1);e.Handled=e.SuppressKeyPress=true;}
            }

            public void OnSortClicked(object sender,EventArgs e)
            {
                List<string> names=owner.boardParameterGrid.Rows.Cast<DataGridViewRow>().Select(ParameterName).ToList();
                // Sorts by each name's place in the main parameter table. A name missing there
                // gets -1 and sorts first; OrderBy is stable, so ties keep their current order.
                List<DataGridViewRow> rows=grid.Rows.Cast<DataGridViewRow>().OrderBy(row=>names.IndexOf(Convert.ToString(row.Cells["Parameter"].Value))).ToList();
                grid.CurrentCell=null;grid.Rows.Clear();foreach(DataGridViewRow row in rows)grid.Rows.Add(row);refresh();
            }

            public void OnOkClicked(object sender,EventArgs e)
            {
                owner.ApplyParameterOrder(grid.Rows.Cast<DataGridViewRow>().Select(ParameterName).ToArray());
                owner.StyleBoardParameterGrid(owner.lightThemeActive);owner.SaveNamingSettings();owner.commandState.Text="参数顺序已保存";dialog.DialogResult=DialogResult.OK;
            }

            public void OnCancelClicked(object sender,EventArgs e){dialog.DialogResult=DialogResult.Cancel;}
            private static string ParameterName(DataGridViewRow row){return Convert.ToString(row.Cells["Parameter"].Value);}
        }
        private sealed class MoveButtonScope
        {
            public MainFormV2.ParameterReorderScope reorder;public int direction;
            public void OnClick(object sender,EventArgs e) { reorder.move(direction); }
        }
        private sealed class DialogScope
        {
            public Form dialog;
            public void OnCancel(object sender,EventArgs e) { dialog.DialogResult=DialogResult.Cancel; }
        }

        /// <summary>
        /// State of the add-parameter dialog; each card's Tag holds its English name, value, note
        /// and type controls, read back by OnApplyClicked.
        /// </summary>
        private sealed class ParameterEntryScope
        {
            public DialogScope dialogScope;
            public FlowLayoutPanel entries;
            public Label emptyState;
            public BufferedPanel entriesViewport;
            public ThemedVerticalScrollBar entriesScroll;
            public Action updateEntryScroll;
            public Action refreshEntryCards;
            public MouseEventHandler scrollEntries;
            public Action addEntry;
            public MainFormV2 owner;
            public void LayoutEntryCards()
            {
                int ni=1;
                // Renumbers card titles 1, 2, ... in control order after adds and removals,
                // keeping every card at least 720 pixels wide.
                foreach(Panel item in entries.Controls.OfType<Panel>()){Label title=item.Controls.Find("ParameterEntryTitle",true).FirstOrDefault() as Label;if(title!=null)title.Text="参数 "+ni;item.Width=Math.Max(720,entriesViewport.ClientSize.Width-28);ni++;}
                bool hasItems=entries.Controls.OfType<Panel>().Any();entries.Visible=hasItems;emptyState.Visible=!hasItems;if(!hasItems)emptyState.BringToFront();if(updateEntryScroll!=null)updateEntryScroll();
            }

            public void SyncEntryScroll()
            {
                int viewWidth=Math.Max(720,entriesViewport.ClientSize.Width);entries.Width=viewWidth;entries.PerformLayout();
                // Scroll height is the lowest card bottom plus the bottom padding; with no cards
                // it equals the viewport, leaving nothing to scroll.
                int required=entries.Controls.OfType<Panel>().Any()?entries.Controls.OfType<Panel>().Max(card=>card.Bottom)+entries.Padding.Bottom:entriesViewport.ClientSize.Height;
                // Never shorter than the viewport, so the list background fills it.
                entries.Height=Math.Max(entriesViewport.ClientSize.Height,required);
                entriesScroll.SetRange(required,entriesViewport.ClientSize.Height);
                entries.Top=-entriesScroll.Value;entries.Left=0;
            }

            public void OnEntriesScrolled(object sender,EventArgs e) { entries.Top=-entriesScroll.Value; }
            /// <summary>
            /// Integer division by 120: one notch scrolls 72 pixels, down for a negative delta, and
            /// a delta under 120 scrolls nothing.
            /// </summary>
            public void OnEntriesWheel(object scrollSender,MouseEventArgs wheel) { entriesScroll.ScrollBy(-(wheel.Delta/120)*72); }
            public void AddEntryCard()
            {
                entries.Visible=true;emptyState.Visible=false;Panel card=new Panel{Height=258,Width=Math.Max(720,entriesViewport.ClientSize.Width-28),BorderStyle=BorderStyle.None,Margin=new Padding(8,7,8,14),Padding=new Padding(22,12,20,12)};
                card.Paint+=delegate(object cardSender,PaintEventArgs paint){
                    paint.Graphics.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.AntiAlias;Rectangle area=new Rectangle(1,1,Math.Max(1,card.ClientSize.Width-3),Math.Max(1,card.ClientSize.Height-3));int radius=10;
                    using(System.Drawing.Drawing2D.GraphicsPath path=new System.Drawing.Drawing2D.GraphicsPath())
                    using(SolidBrush brush=new SolidBrush(owner.lightThemeActive?Color.FromArgb(248,251,252):Color.FromArgb(7,32,44)))
                    using(Pen pen=new Pen(owner.lightThemeActive?Color.FromArgb(194,210,218):Color.FromArgb(27,76,94),1))
                    {path.AddArc(area.Left,area.Top,radius,radius,180,90);path.AddArc(area.Right-radius,area.Top,radius,radius,270,90);path.AddArc(area.Right-radius,area.Bottom-radius,radius,radius,0,90);path.AddArc(area.Left,area.Bottom-radius,radius,radius,90,90);path.CloseFigure();paint.Graphics.FillPath(brush,path);paint.Graphics.DrawPath(pen,path);}
                };
                TableLayoutPanel stack=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=3,RowCount=5};
                stack.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,138));stack.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));stack.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,66));
                stack.RowStyles.Add(new RowStyle(SizeType.Absolute,42));for(int row=1;row<5;row++)stack.RowStyles.Add(new RowStyle(SizeType.Absolute,46));
                Label title=L("参数",12.5f,owner.cyan);title.Name="ParameterEntryTitle";title.Dock=DockStyle.Fill;title.TextAlign=ContentAlignment.MiddleLeft;title.Font=new Font("Microsoft YaHei UI",12.5f,FontStyle.Bold);
                // The hidden combo box holds the type choice, index 0 float and 1 integer; the two
                // buttons below only set it.
                TextBox english=new TextBox{AutoSize=false,Dock=DockStyle.Fill,Margin=new Padding(3,6,3,6)};TextBox value=new TextBox{AutoSize=false,Text="0.000",Dock=DockStyle.Fill,Margin=new Padding(3,6,3,6)};TextBox chinese=new TextBox{AutoSize=false,Dock=DockStyle.Fill,Margin=new Padding(3,6,3,6)};ComboBox type=new ComboBox{Visible=false};type.Items.AddRange(new object[]{"浮点型","整型"});type.SelectedIndex=0;
                FlowLayoutPanel segments=new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=false,FlowDirection=FlowDirection.LeftToRight,Margin=new Padding(0),Padding=new Padding(0)};
                Button floatType=owner.B("浮点型",null),integerType=owner.B("整型",null);floatType.Width=integerType.Width=128;floatType.Height=integerType.Height=40;floatType.Margin=new Padding(0,3,10,3);integerType.Margin=new Padding(0,3,0,3);
                Action updateTypeChoice=()=>{owner.SetButtonState(floatType,type.SelectedIndex==0?"positive":"normal");owner.SetButtonState(integerType,type.SelectedIndex==1?"positive":"normal");};
                floatType.Click+=delegate{type.SelectedIndex=0;updateTypeChoice();};integerType.Click+=delegate{type.SelectedIndex=1;updateTypeChoice();};
                segments.Controls.Add(floatType);segments.Controls.Add(integerType);
                Button remove=owner.B("",null);remove.AccessibleName="删除这一组参数";remove.Size=remove.MinimumSize=remove.MaximumSize=new Size(52,36);remove.Padding=Padding.Empty;remove.Anchor=AnchorStyles.Top|AnchorStyles.Right;owner.SetButtonState(remove,"danger");
                remove.Paint+=delegate(object removeSender,PaintEventArgs paint){paint.Graphics.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.AntiAlias;using(Pen iconPen=new Pen(Color.White,3)){iconPen.StartCap=iconPen.EndCap=System.Drawing.Drawing2D.LineCap.Round;paint.Graphics.DrawLine(iconPen,15,remove.ClientSize.Height/2,remove.ClientSize.Width-15,remove.ClientSize.Height/2);}};
                remove.Click+=delegate{entries.Controls.Remove(card);card.Dispose();refreshEntryCards();};
                stack.Controls.Add(title,0,0);stack.SetColumnSpan(title,2);stack.Controls.Add(remove,2,0);
                Label english_label=owner.Caption("英文参数名"),value_label=owner.Caption("参数值"),chinese_label=owner.Caption("中文说明"),type_label=owner.Caption("参数类型");english_label.Dock=value_label.Dock=chinese_label.Dock=type_label.Dock=DockStyle.Fill;
                stack.Controls.Add(english_label,0,1);stack.Controls.Add(english,1,1);stack.SetColumnSpan(english,2);stack.Controls.Add(value_label,0,2);stack.Controls.Add(value,1,2);stack.SetColumnSpan(value,2);
                stack.Controls.Add(chinese_label,0,3);stack.Controls.Add(chinese,1,3);stack.SetColumnSpan(chinese,2);stack.Controls.Add(type_label,0,4);stack.Controls.Add(segments,1,4);stack.SetColumnSpan(segments,2);
                // This tuple order (English, value, note, type) is what OnApplyClicked unpacks.
                card.Tag=Tuple.Create(english,value,chinese,type);card.Controls.Add(stack);entries.Controls.Add(card);owner.ApplyThemeToControl(card,owner.lightThemeActive);
                // Set after the theme is applied, so these colours are the ones left on the card.
                stack.BackColor=Color.Transparent;remove.ForeColor=Color.White;remove.BackColor=owner.lightThemeActive?Color.FromArgb(190,51,51):Color.FromArgb(139,45,53);remove.FlatAppearance.BorderColor=owner.lightThemeActive?Color.FromArgb(158,31,31):Color.FromArgb(221,91,101);remove.FlatAppearance.BorderSize=1;owner.SyncSmoothButtonBase(remove);
                updateTypeChoice();card.MouseWheel+=scrollEntries;stack.MouseWheel+=scrollEntries;
                // Scrolls as far as possible so the new card, added last, comes into view, then
                // puts the caret in its name box.
                new ToolTip().SetToolTip(remove,"删除这一组参数");refreshEntryCards();entriesScroll.ScrollBy(int.MaxValue);english.Focus();
            }

            public void OnAddClicked(object sender,EventArgs e) { addEntry(); }
            public void OnApplyClicked(object sender,EventArgs e) {
                if(!entries.Controls.OfType<Panel>().Any()){owner.ShowLargeMessage("新增参数","当前没有参数输入组，请先点击左下角“+”增加一组。");return;}
                // Every card is checked before any row is added, so one bad card adds nothing.
                // Names are compared without case, both within this batch and against the existing
                // table.
                List<Tuple<string,string,string,string>> validated=new List<Tuple<string,string,string,string>>();HashSet<string> seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach(Panel item in entries.Controls.OfType<Panel>())
                {
                    Tuple<TextBox,TextBox,TextBox,ComboBox> data=item.Tag as Tuple<TextBox,TextBox,TextBox,ComboBox>;
                    string key=data.Item1.Text.Trim(),value=data.Item2.Text.Trim(),note=data.Item3.Text.Trim(),kind=data.Item4.SelectedIndex==1?"int":"float";
                    // A letter followed by up to 63 letters, digits or underscores, 64 characters
                    // in all.
                    if(!System.Text.RegularExpressions.Regex.IsMatch(key,"^[A-Za-z][A-Za-z0-9_]{0,63}$")){owner.ShowLargeMessage("新增参数","英文参数名必须以字母开头，只能包含字母、数字和下划线，最长 64 个字符。");data.Item1.Focus();return;}
                    if(owner.FindBoardParameterRow(key)!=null||!seen.Add(key)){owner.ShowLargeMessage("新增参数","参数已存在或本次重复："+key);data.Item1.Focus();return;}
                    // Invariant culture is tried first, then the current one, so "1.5" and, under
                    // a comma-decimal culture, "1,5" both read as 1.5.
                    decimal number; if(!decimal.TryParse(value,System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out number)&&!decimal.TryParse(value,System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.CurrentCulture,out number)){owner.ShowLargeMessage("新增参数",key+" 的参数值不是有效数字。");data.Item2.Focus();return;}
                    // Checked on the raw text, so "1.0" or "1e3" is refused for an integer even
                    // though it parses.
                    if(kind=="int"&&!System.Text.RegularExpressions.Regex.IsMatch(value,"^[+-]?\\d+$")){owner.ShowLargeMessage("新增参数",key+" 是整型参数，不能输入小数。");data.Item2.Focus();return;}
                    // Stored normalized: float 1.23456 becomes "1.235", integer "+7" becomes "7".
                    validated.Add(Tuple.Create(key,number.ToString(kind=="int"?"0":"0.000",System.Globalization.CultureInfo.InvariantCulture),note,kind));
                }
                foreach(Tuple<string,string,string,string> item in validated)owner.AddBoardParameterRow(item.Item1,item.Item2,item.Item3,"自定义",item.Item4);
                owner.CaptureBoardParameterOrder();owner.StyleBoardParameterGrid(owner.lightThemeActive);owner.SyncNamingParameters(owner.boardParameterGrid.Rows.Cast<DataGridViewRow>());owner.SaveNamingSettings();owner.commandState.Text="已新增 "+validated.Count+" 个调试参数";owner.commandState.ForeColor=Color.LimeGreen;dialogScope.dialog.DialogResult=DialogResult.OK;
            }

            public void OnViewportResized(object sender,EventArgs e) { refreshEntryCards(); }
        }

        private void ShowAddBoardParameterDialog(object sender,EventArgs e)
        {
            using(Form dialog=new StationForm{Text="新增调试参数",Width=980,Height=780,StartPosition=FormStartPosition.CenterParent,MinimumSize=new Size(940,740),MaximizeBox=false,MinimizeBox=false,Font=new Font("Microsoft YaHei UI",11F)})
            {
                DialogScope dialogScope=new DialogScope{dialog=dialog};
                ParameterEntryScope scope=new ParameterEntryScope{dialogScope=dialogScope,owner=this,entries=new FlowLayoutPanel{FlowDirection=FlowDirection.TopDown,WrapContents=false,Padding=new Padding(0,4,0,8)},entriesViewport=new BufferedPanel{Dock=DockStyle.Fill},entriesScroll=new ThemedVerticalScrollBar{Dock=DockStyle.Right}};
                scope.emptyState=L("尚未添加参数\r\n点击左下角“+ 添加一组”开始填写",11F,Color.Silver);scope.emptyState.AutoSize=false;scope.emptyState.Dock=DockStyle.Fill;scope.emptyState.TextAlign=ContentAlignment.MiddleCenter;
                // These delegates must be set before the first AddEntryCard, which calls through
                // them.
                scope.updateEntryScroll=scope.SyncEntryScroll;scope.refreshEntryCards=scope.LayoutEntryCards;scope.scrollEntries=scope.OnEntriesWheel;scope.addEntry=scope.AddEntryCard;
                scope.entriesViewport.Controls.Add(scope.entries);scope.entriesViewport.Controls.Add(scope.emptyState);
                scope.entriesScroll.ValueChanged+=scope.OnEntriesScrolled;scope.entriesViewport.Resize+=scope.OnViewportResized;scope.entriesViewport.MouseWheel+=scope.scrollEntries;scope.entries.MouseWheel+=scope.scrollEntries;
                Panel frame=new Panel{Dock=DockStyle.Fill,Padding=new Padding(1)};frame.Controls.Add(scope.entriesViewport);frame.Controls.Add(scope.entriesScroll);
                Button add=B("+  添加参数",scope.OnAddClicked),apply=B("确认新增",scope.OnApplyClicked),cancel=B("取消",dialogScope.OnCancel);
                add.Width=158;apply.Width=152;cancel.Width=124;add.Height=apply.Height=cancel.Height=52;add.Dock=DockStyle.Left;apply.Dock=cancel.Dock=DockStyle.Right;SetButtonState(add,"positive");SetButtonState(apply,"positive");
                Panel toolbar=new Panel{Dock=DockStyle.Fill,Padding=new Padding(8,12,8,7)};toolbar.Controls.Add(apply);toolbar.Controls.Add(cancel);toolbar.Controls.Add(add);
                Label caption=L("填写参数信息；整型不接受小数，浮点型统一显示三位小数。可一次加入多组参数。",10.5F,Color.Silver);caption.AutoSize=false;caption.Dock=DockStyle.Fill;caption.TextAlign=ContentAlignment.MiddleLeft;
                TableLayoutPanel panel=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(20,16,20,16),RowCount=3,ColumnCount=1};
                panel.RowStyles.Add(new RowStyle(SizeType.Absolute,64));panel.RowStyles.Add(new RowStyle(SizeType.Percent,100));panel.RowStyles.Add(new RowStyle(SizeType.Absolute,82));
                panel.Controls.Add(caption,0,0);panel.Controls.Add(frame,0,1);panel.Controls.Add(toolbar,0,2);dialog.Controls.Add(panel);
                dialog.AcceptButton=apply;dialog.CancelButton=cancel;ApplyThemeToControl(dialog,lightThemeActive);scope.entriesScroll.SetTheme(lightThemeActive);
                // The dialog opens with one empty card already present.
                scope.AddEntryCard();
                dialog.ShowDialog(this);
            }
        }

    }
}
