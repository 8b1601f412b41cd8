/*
 * Builds two pages of the ground-station form and runs the camera behind the second one. The
 * flight-status page has an attitude horizon, a three-row X/Y/Z grid and nine small trend tiles on
 * the left. On the right, a split panel holds the 3D model above a detail grid. The camera page
 * lists devices from DirectShow, or falls back to probing the older VFW capture drivers.
 * Connecting opens either a DirectShowCameraSession or a VFW capture window as a child of the
 * preview host, and the shared fields for these two decide whether a camera counts as connected.
 * Both pages rebuild their geometry in a layout delegate that runs once at build time and again on
 * each resize.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
namespace WaterRocketGroundStation
{
    public partial class MainFormV2 : StationForm
    {
        /// <summary>
        /// Assembles the status page and returns it; the grids, horizon, model and trend tiles are
        /// form fields that are only placed and sized here.
        /// </summary>
        private Panel StatusPage()
        {
            Panel p=Page("飞控状态");
            // SetupStatusGrid runs before statusGrid is added to the panel, and its own guard
            // makes repeated calls harmless.
            Panel hbox=new Panel{BackColor=panel,Padding=new Padding(8)};Label htitle=L("真实飞控姿态",11,cyan);SetupStatusGrid();
            // The layout below positions statusTrends[0] through [8], so the collection needs at
            // least nine tiles.
            Panel trends=new Panel{BackColor=panel};foreach(MiniTrendControl m in statusTrends)trends.Controls.Add(m);
            hbox.Controls.Add(htitle);hbox.Controls.Add(liveFlightMode);hbox.Controls.Add(liveHorizon);hbox.Controls.Add(statusGrid);hbox.Controls.Add(trends);
            Panel modelBoxPanel=new Panel{BackColor=panel,Padding=new Padding(8)};Label b=L("真实姿态三维模型　X=Roll　Y=Pitch　Z=Yaw（Z 为箭体纵轴）",11,cyan);
            SetupStatusDetailGrid();
            SplitContainer modelSplit=new SplitContainer{Orientation=Orientation.Horizontal,BackColor=Color.FromArgb(28,83,108),SplitterWidth=8,Dock=DockStyle.Fill,Panel1MinSize=20,Panel2MinSize=20,Cursor=Cursors.HSplit};
            Panel modelTop=new Panel{BackColor=panel,Dock=DockStyle.Fill,Padding=new Padding(8,0,8,6)};
            b.AutoSize=false;b.Dock=DockStyle.Top;b.Height=44;b.TextAlign=ContentAlignment.MiddleLeft;
            statusModel.Dock=DockStyle.Fill;
            statusDetailGrid.Dock=DockStyle.Fill;
            modelTop.Controls.Add(statusModel);modelTop.Controls.Add(b);
            modelSplit.Panel1.Controls.Add(modelTop);modelSplit.Panel2.Controls.Add(statusDetailGrid);
            modelBoxPanel.Controls.Add(modelSplit);
            p.Controls.Add(hbox);p.Controls.Add(modelBoxPanel);
            // All geometry is computed from the page size here, so controls get no anchoring of
            // their own and move only when this delegate runs.
            MethodInvoker layout=delegate
            {
                int W=PageWidth(p),H=PageHeight(p),gap=12;
                // The left column takes 47% of the width left after the gap; for W=1200 that is
                // (1188*0.47)=558, so the model panel starts at x=570 and is 630 wide.
                int leftW=(int)((W-gap)*0.47);
                hbox.SetBounds(0,0,leftW,H);modelBoxPanel.SetBounds(leftW+gap,0,Math.Max(100,W-leftW-gap),H);
                htitle.SetBounds(14,10,Math.Max(100,hbox.ClientSize.Width-28),30);
                liveFlightMode.SetBounds(Math.Max(180,hbox.ClientSize.Width-250),10,230,30);
                // The horizon is square: 38% of the column height with a 260 floor, capped by the
                // column width minus 44 and by 620. For a 558x900 client area, max(260,342)=342
                // and min(514,620)=514, so the side is 342.
                int ball=Math.Min(Math.Min(hbox.ClientSize.Width-44,620),Math.Max(260,(int)(hbox.ClientSize.Height*0.38)));
                liveHorizon.SetBounds((hbox.ClientSize.Width-ball)/2,52,ball,ball);
                // The fixed grid height of 210 matches the 48-pixel header plus three 52-pixel
                // rows set in SetupStatusGrid.
                int gridY=52+ball+22;int gridH=210;statusGrid.SetBounds(10,gridY,Math.Max(100,hbox.ClientSize.Width-36),gridH);
                // The trends area takes whatever height is left, but never less than 90, so on a
                // short page it can extend past the bottom of the column.
                int trendY=gridY+gridH+12;int trendH=Math.Max(90,hbox.ClientSize.Height-trendY-10);trends.SetBounds(10,trendY,Math.Max(100,hbox.ClientSize.Width-36),trendH);
                // Two 6-pixel gaps separate three tiles per row and column, hence the 12
                // subtracted before dividing by 3.
                int tw=Math.Max(80,(trends.ClientSize.Width-12)/3),th=Math.Max(20,(trends.ClientSize.Height-12)/3);
                for(int i=0;i<9;i++)statusTrends[i].SetBounds((i%3)*(tw+6),(i/3)*(th+6),tw,th);
                // On tall splits the distance is first pulled into [220, Height-188] (else reset
                // to 58%), so it already leaves at least 180 above and 180 below the 8-pixel
                // splitter before the 180 minimums are applied; shorter splits keep the 20-pixel
                // minimums.
                if(modelSplit.Height>430){if(modelSplit.SplitterDistance<220||modelSplit.SplitterDistance>modelSplit.Height-188)modelSplit.SplitterDistance=(int)(modelSplit.Height*0.58);modelSplit.Panel1MinSize=180;modelSplit.Panel2MinSize=180;}
            };
            // Dragging the splitter re-lays out the model panel and forces an immediate repaint of
            // the model instead of waiting for the next paint cycle.
            modelSplit.SplitterMoved+=delegate{modelTop.PerformLayout();statusModel.Invalidate();statusModel.Update();};
            p.Resize+=delegate{layout();};layout();
            return p;
        }
        /// <summary>
        /// Styles the detail grid and fills it with seven rows of category, item and a
        /// current-value cell that starts as NULL.
        /// </summary>
        private void SetupStatusDetailGrid()
        {
            // Existing columns mean the grid was already built; returning here keeps a second call
            // from adding duplicate columns and rows.
            if(statusDetailGrid.Columns.Count>0)return;
            statusDetailGrid.BackgroundColor=ThemePalette.GridBgDark;statusDetailGrid.BorderStyle=BorderStyle.None;
            statusDetailGrid.AllowUserToAddRows=false;statusDetailGrid.AllowUserToDeleteRows=false;statusDetailGrid.ReadOnly=true;statusDetailGrid.RowHeadersVisible=false;statusDetailGrid.EnableHeadersVisualStyles=false;
            statusDetailGrid.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill;
            statusDetailGrid.Font=new Font("Microsoft YaHei UI",11.5f);
            statusDetailGrid.ColumnHeadersDefaultCellStyle.BackColor=ThemePalette.GridHeaderBgDark;statusDetailGrid.ColumnHeadersDefaultCellStyle.ForeColor=Color.White;statusDetailGrid.ColumnHeadersDefaultCellStyle.Alignment=DataGridViewContentAlignment.MiddleCenter;
            statusDetailGrid.DefaultCellStyle.BackColor=ThemePalette.GridBgDark;statusDetailGrid.DefaultCellStyle.ForeColor=Color.White;statusDetailGrid.DefaultCellStyle.Alignment=DataGridViewContentAlignment.MiddleCenter;statusDetailGrid.DefaultCellStyle.Padding=new Padding(6);statusDetailGrid.DefaultCellStyle.SelectionBackColor=Color.FromArgb(14,103,137);
            statusDetailGrid.RowTemplate.Height=68;statusDetailGrid.ColumnHeadersHeight=58;
            statusDetailGrid.Columns.Add("group","类别");statusDetailGrid.Columns.Add("item","数据");statusDetailGrid.Columns.Add("value","当前值");
            foreach(string[] row in new[]{new[]{"飞控","飞行模式","NULL"},new[]{"飞控","差分 GPS","NULL"},new[]{"飞行","高度 (m)","NULL"},new[]{"飞行","水平速度 (m/s)","NULL"},new[]{"飞行","垂直速度 (m/s)","NULL"},new[]{"GPS","纬度 (°)","NULL"},new[]{"GPS","经度 (°)","NULL"}})statusDetailGrid.Rows.Add(row);
        }

        /// <summary>
        /// Styles the attitude grid and adds three rows (angle, angular rate, acceleration) with
        /// NULL in each of the X/Roll, Y/Pitch and Z/Yaw columns.
        /// </summary>
        private void SetupStatusGrid()
        {
            // Same guard as the detail grid: a second call adds nothing.
            if(statusGrid.Columns.Count>0)return;
            statusGrid.BackgroundColor=ThemePalette.GridBgDark;statusGrid.BorderStyle=BorderStyle.FixedSingle;
            statusGrid.AllowUserToAddRows=false;statusGrid.AllowUserToDeleteRows=false;statusGrid.ReadOnly=true;
            statusGrid.RowHeadersVisible=false;statusGrid.EnableHeadersVisualStyles=false;
            statusGrid.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill;
            statusGrid.ColumnHeadersDefaultCellStyle.BackColor=ThemePalette.GridHeaderBgDark;statusGrid.ColumnHeadersDefaultCellStyle.ForeColor=Color.White;statusGrid.ColumnHeadersDefaultCellStyle.Alignment=DataGridViewContentAlignment.MiddleCenter;
            statusGrid.DefaultCellStyle.BackColor=ThemePalette.GridBgDark;statusGrid.DefaultCellStyle.ForeColor=Color.White;statusGrid.DefaultCellStyle.Alignment=DataGridViewContentAlignment.MiddleCenter;statusGrid.DefaultCellStyle.Padding=new Padding(6);
            statusGrid.DefaultCellStyle.SelectionBackColor=Color.FromArgb(14,103,137);statusGrid.DefaultCellStyle.SelectionForeColor=Color.White;
            statusGrid.AlternatingRowsDefaultCellStyle.BackColor=Color.FromArgb(12,34,49);
            statusGrid.Font=new Font("Microsoft YaHei UI",12f);statusGrid.ColumnHeadersHeight=48;statusGrid.RowTemplate.Height=52;
            statusGrid.Columns.Add("item","真实飞控物理量");statusGrid.Columns.Add("x","X / Roll");statusGrid.Columns.Add("y","Y / Pitch");statusGrid.Columns.Add("z","Z / Yaw");
            foreach(string value in new[]{"姿态角 (°)","角速度 (°/s)","加速度 (m/s²)"})
                statusGrid.Rows.Add(value,"NULL","NULL","NULL");
        }
        /// <summary>
        /// Assembles the camera page: a toolbar row, the preview host on the left and a scrollable
        /// information panel on the right.
        /// </summary>
        private Panel CameraPage()
        {
            Panel p=Page("视频跟踪");
            FlowLayoutPanel tools=new FlowLayoutPanel{BackColor=bg,FlowDirection=FlowDirection.LeftToRight,Padding=new Padding(2,3,2,3),WrapContents=false,AutoScroll=true};
            Button refresh=B("刷新摄像头",delegate{RefreshCameraDevices();});refresh.Width=155;
            Button phoneHelp=B("手机摄像头设置",delegate{ShowPhoneCameraHelp();});phoneHelp.Width=170;
            // Opens the Windows camera privacy settings; any failure to launch the settings URI is
            // ignored.
            Button permission=B("相机权限",delegate{try{Process.Start("ms-settings:privacy-webcam");}catch{}});permission.Width=125;
            cameraConnectButton.Text="连接摄像头";cameraConnectButton.Width=165;StyleButton(cameraConnectButton);cameraConnectButton.Click+=ToggleCameraConnection;
            cameraRecordButton.Text="开始录像";cameraRecordButton.Width=145;StyleButton(cameraRecordButton);cameraRecordButton.Click+=ToggleCameraRecording;
            // Both dialog buttons go through ShowCameraDialog, which only sends the message when a
            // VFW window is connected and not recording.
            Button source=B("画面参数",delegate{ShowCameraDialog(WM_CAP_DLG_VIDEOSOURCE);});source.Width=140;
            Button format=B("分辨率 / 格式",delegate{ShowCameraDialog(WM_CAP_DLG_VIDEOFORMAT);});format.Width=175;
            foreach(Button b in new[]{refresh,phoneHelp,permission,cameraConnectButton,cameraRecordButton,source,format})b.Height=46;
            tools.Controls.Add(cameraDeviceBox);tools.Controls.Add(refresh);tools.Controls.Add(phoneHelp);tools.Controls.Add(permission);tools.Controls.Add(cameraConnectButton);tools.Controls.Add(cameraRecordButton);tools.Controls.Add(source);tools.Controls.Add(format);
            cameraPreviewHost.BackColor=Color.Black;cameraPreviewHost.BorderStyle=BorderStyle.FixedSingle;
            Panel info=new Panel{BackColor=panel,Padding=new Padding(22),AutoScroll=true};
            Label title=L("摄像头与波形联动",13,cyan);title.AutoSize=true;
            cameraState.AutoSize=false;cameraState.Height=58;cameraState.TextAlign=ContentAlignment.MiddleLeft;
            // A maximum height of 0 leaves the height unlimited while the width is held to 310.
            cameraFileState.AutoSize=false;cameraFileState.Height=96;cameraFileState.MaximumSize=new Size(310,0);
            Label help=L(
                "使用方法\r\n\r\n"
                +"1. 在顶部选择摄像头，单击“连接摄像头”。连接成功后，左侧持续显示实时画面。\r\n\r\n"
                +"2. 勾选“随实时波形自动开始和停止录像”后，在“数据波形”页开始实时绘图会同步开始录像，停止绘图、断开飞控或关闭程序时自动结束并保存。\r\n\r\n"
                +"3. 联动录像自动保存到“飞行数据\\视频”，格式为 AVI，并按当前实验参数命名，不会覆盖已有文件。\r\n\r\n"
                +"4. 单击“开始录像”可以不依赖波形单独录像；再次单击“停止并保存录像”即可完成保存。\r\n\r\n"
                +"5. “画面参数”用于选择摄像头输入源、亮度等驱动参数；“分辨率 / 格式”用于选择摄像头支持的画面尺寸与像素格式。录像过程中需先停止录像再修改。\r\n\r\n"
                +"6. 摄像头未连接、被其他软件占用或不支持所选格式时，视频页会显示原因，但不会阻止波形绘制。",
                12,Color.Silver);
            help.AutoSize=false;help.AutoEllipsis=false;help.Tag="readable-explanation";
            info.Controls.Add(title);info.Controls.Add(cameraState);info.Controls.Add(cameraWaveSync);info.Controls.Add(cameraLegacyMode);info.Controls.Add(cameraFileState);info.Controls.Add(help);
            // Switching between modern and compatibility mode first disconnects, because
            // RefreshCameraDevices does nothing while a camera is connected.
            cameraLegacyMode.CheckedChanged+=delegate { if(CameraConnected)DisconnectCamera();RefreshCameraDevices(); };
            MethodInvoker layout=delegate
            {
                // The info column is a quarter of the width held between 430 and 480: W=1600 gives
                // 400, raised to 430; W=2000 gives 500, cut to 480.
                int W=PageWidth(p),H=PageHeight(p),topH=62;int infoW=Math.Min(480,Math.Max(430,W/4));
                tools.SetBounds(0,0,W,topH);
                cameraPreviewHost.SetBounds(0,topH+8,Math.Max(320,W-infoW-8),Math.Max(240,H-topH-8));
                info.SetBounds(Math.Max(320,W-infoW),topH+8,infoW,Math.Max(240,H-topH-8));
                title.SetBounds(22,22,Math.Max(220,infoW-44),34);cameraState.SetBounds(22,68,Math.Max(220,infoW-44),58);
                cameraWaveSync.Location=new Point(22,140);cameraLegacyMode.Location=new Point(22,174);cameraFileState.SetBounds(22,214,Math.Max(220,infoW-44),104);
                // Measures the wrapped help text at the label's width so the label can be made
                // tall enough to show all of it, plus 20 pixels of margin.
                int helpWidth=Math.Max(220,infoW-60);int helpHeight=TextRenderer.MeasureText(help.Text,help.Font,new Size(helpWidth,10000),TextFormatFlags.WordBreak|TextFormatFlags.NoPadding).Height+20;
                // The help label fills the rest of the panel, or its measured height if that is
                // larger.
                help.SetBounds(22,334,helpWidth,Math.Max(helpHeight,info.ClientSize.Height-356));
                // The scroll minimum follows the help label's bottom, so the panel scrolls when
                // the text is taller than the visible area.
                info.AutoScrollMinSize=new Size(0,help.Bottom+24);
                ResizeCameraPreview();
            };
            p.Controls.Add(tools);p.Controls.Add(cameraPreviewHost);p.Controls.Add(info);
            p.Resize+=delegate{layout();};cameraPreviewHost.Resize+=delegate{ResizeCameraPreview();};
            // The device list is filled before the first layout pass, which then sizes the preview
            // for any running camera.
            RefreshCameraDevices();layout();
            return p;
        }
        /// <summary>
        /// Fills the device box and the parallel cameraDriverIndices list, mapping each combo
        /// position to a driver or device index.
        /// </summary>
        private void RefreshCameraDevices()
        {
            // Leaves the list alone while connected, so the selected position keeps matching the
            // open device.
            if(CameraConnected)return;
            cameraDeviceBox.Items.Clear();cameraDriverIndices.Clear();cameraListUsesDirectShow=false;
            try
            {
                if(!cameraLegacyMode.Checked)
                {
                    // In modern mode a device's index is simply its position in the DirectShow
                    // name list.
                    System.Collections.Generic.List<string> names=DirectShowCamera.DeviceNames();
                    for(int i=0;i<names.Count;i++){cameraDriverIndices.Add(i);cameraDeviceBox.Items.Add(names[i]);}
                    cameraListUsesDirectShow=cameraDeviceBox.Items.Count>0;
                }
                // With no DirectShow devices (or in compatibility mode), VFW driver slots 0–9 are
                // probed; hits can be sparse, e.g. drivers 0 and 3 become items 0 and 1 mapped to
                // 0 and 3.
                if(cameraDeviceBox.Items.Count==0)for(int i=0;i<10;i++){
                    StringBuilder name=new StringBuilder(256),version=new StringBuilder(256);
                    if(GetCaptureDriverDescription(i,name,name.Capacity,version,version.Capacity)){
                        // A blank driver name is shown with a 1-based number, so slot 3 appears as
                        // camera 4.
                        cameraDriverIndices.Add(i);cameraDeviceBox.Items.Add(string.IsNullOrWhiteSpace(name.ToString())?"摄像头 "+(i+1):name.ToString());
                    }
                }
            }catch(Exception ex){cameraState.Text="● 无法读取摄像头："+ex.Message;cameraState.ForeColor=Color.OrangeRed;}
            if(cameraDeviceBox.Items.Count>0)
            {
                // The drop-down is made wide enough for the longest name plus 48 pixels, never
                // narrower than the box itself.
                int widest=cameraDeviceBox.Items.Cast<object>().Select(x=>TextRenderer.MeasureText(Convert.ToString(x),cameraDeviceBox.Font).Width).DefaultIfEmpty(cameraDeviceBox.Width).Max();
                cameraDeviceBox.DropDownWidth=Math.Max(cameraDeviceBox.Width,widest+48);
                cameraDeviceBox.SelectedIndex=0;cameraState.Text="● 已发现 "+cameraDeviceBox.Items.Count+" 个摄像头 · "+(cameraListUsesDirectShow?"现代模式":"兼容模式");cameraState.ForeColor=Color.DeepSkyBlue;
                // Phone detection is only a case-insensitive substring match on the device names.
                bool phoneFound=cameraDeviceBox.Items.Cast<object>().Any(x=>{string n=Convert.ToString(x).ToLowerInvariant();return n.Contains("phone")||n.Contains("mobile")||n.Contains("android")||n.Contains("pixel")||n.Contains("手机");});
                if(!phoneFound){
                    cameraFileState.Text="未发现手机摄像头。手机必须先在 Windows 中显示为摄像头设备；可单击顶部‘手机摄像头设置’查看连接方法。";
                    cameraFileState.ForeColor=Color.DarkOrange;
                }
            }
            else if(!cameraState.Text.StartsWith("● 无法",StringComparison.Ordinal)){cameraState.Text="● 未发现可用摄像头";cameraState.ForeColor=Color.OrangeRed;}
        }
        /// <summary>
        /// Shows how to make a phone appear as a Windows camera and lists the current devices; on
        /// Yes it opens the mobile-devices settings and falls back to camera privacy settings,
        /// ignoring failures.
        /// </summary>
        private void ShowPhoneCameraHelp()
        {
            string text="地面站会读取 Windows 已注册的摄像头，手机不能只处于‘充电’或‘文件传输’状态。\r\n\r\n"
                +"USB 有线方式：若手机支持 UVC 摄像头模式，请连接支持数据传输的 USB 线，在手机的 USB 用途通知中选择‘摄像头 / Webcam’，等待 Windows 安装摄像头驱动后再刷新。\r\n\r\n"
                +"Windows 11 Android 方式：进入‘设置 → 蓝牙和设备 → 移动设备 → 管理设备’，关联手机并启用‘用作连接的摄像头’，同时允许手机端‘连接至 Windows’使用相机。\r\n\r\n"
                +"当前系统只检测到："+(cameraDeviceBox.Items.Count==0?"无摄像头":string.Join("、",cameraDeviceBox.Items.Cast<object>().Select(Convert.ToString).ToArray()))+"。\r\n\r\n是否打开 Windows 移动设备设置？";
            if(StationMessageBox.Show(text,"手机摄像头设置",MessageBoxButtons.YesNo,MessageBoxIcon.Information)==DialogResult.Yes)
            {
                try{Process.Start("ms-settings:mobile-devices");}
                catch{try{Process.Start("ms-settings:privacy-webcam");}catch{}}
            }
        }
        /// <summary>
        /// Connects the selected device, or disconnects if a camera is already open.
        /// </summary>
        private void ToggleCameraConnection(object sender,EventArgs e)
        {
            if(CameraConnected){DisconnectCamera();return;}
            // Rejects an empty selection or a position with no entry in cameraDriverIndices.
            if(cameraDeviceBox.SelectedIndex<0||cameraDeviceBox.SelectedIndex>=cameraDriverIndices.Count){StationMessageBox.Show("请先连接摄像头并单击“刷新摄像头”。",Text);return;}
            try
            {
                // Forcing the host control to be created gives it a window handle for the video to
                // render into.
                cameraPreviewHost.CreateControl();cameraSelectedDeviceIndex=cameraDriverIndices[cameraDeviceBox.SelectedIndex];
                if(cameraListUsesDirectShow)
                {
                    // Sizes are clamped to 1 so a collapsed host still passes a positive size to
                    // the session.
                    cameraDirectShowSession=new DirectShowCameraSession(cameraSelectedDeviceIndex,cameraPreviewHost.Handle,Math.Max(1,cameraPreviewHost.ClientSize.Width),Math.Max(1,cameraPreviewHost.ClientSize.Height),null);
                    ResizeCameraPreview();
                    cameraDeviceBox.Enabled=false;cameraLegacyMode.Enabled=false;cameraConnectButton.Text="断开摄像头";
                    SetButtonState(cameraConnectButton,"positive");
                    cameraState.Text="● 摄像头已连接 · DirectShow 实时预览中";
                    cameraState.ForeColor=ThemePalette.SuccessDark;
                    return;
                }
                // Compatibility path: a VFW capture window is created as a child of the preview
                // host.
                cameraCaptureWindow=CreateCaptureWindow("WaterRocket Camera",WS_CHILD_VISIBLE,0,0,Math.Max(1,cameraPreviewHost.ClientSize.Width),Math.Max(1,cameraPreviewHost.ClientSize.Height),cameraPreviewHost.Handle,1);
                if(cameraCaptureWindow==IntPtr.Zero)throw new InvalidOperationException("无法创建摄像头预览窗口");
                // A zero reply to the connect message is treated as failure, which the catch block
                // turns into guidance for the user.
                if(SendMessage(cameraCaptureWindow,WM_CAP_DRIVER_CONNECT,(IntPtr)cameraSelectedDeviceIndex,IntPtr.Zero)==IntPtr.Zero)throw new InvalidOperationException("摄像头正在被其他程序占用，或驱动无法连接");
                // Turns on scaling to the window, sets 33 milliseconds between preview frames, and
                // starts the preview.
                SendMessage(cameraCaptureWindow,WM_CAP_SET_SCALE,(IntPtr)1,IntPtr.Zero);SendMessage(cameraCaptureWindow,WM_CAP_SET_PREVIEWRATE,(IntPtr)33,IntPtr.Zero);SendMessage(cameraCaptureWindow,WM_CAP_SET_PREVIEW,(IntPtr)1,IntPtr.Zero);
                ResizeCameraPreview();cameraDeviceBox.Enabled=false;cameraLegacyMode.Enabled=false;cameraConnectButton.Text="断开摄像头";
                SetButtonState(cameraConnectButton,"positive");
                cameraState.Text="● 摄像头已连接 · 实时预览中";cameraState.ForeColor=ThemePalette.SuccessDark;
            }
            catch(Exception ex)
            {
                // Tearing down here releases whatever was partly created and re-enables the device
                // box and mode switch.
                DisconnectCamera();
                // An access-denied error gets privacy-settings guidance and a Yes/No prompt that
                // opens those settings; other errors get a plain OK message.
                string guidance=ex is UnauthorizedAccessException?
                    "Windows 拒绝了摄像头访问。请关闭其他地面站窗口、系统相机、微信和会议软件，并在‘设置 → 隐私和安全性 → 相机’中允许桌面应用访问相机。":
                    "请关闭相机、微信、会议软件等可能占用摄像头的程序后重试。若设备是老式采集卡，可再尝试旧摄像头兼容模式（VFW）。";
                string message="无法连接摄像头："+ex.Message+"\r\n\r\n"+guidance+(ex is UnauthorizedAccessException?"\r\n\r\n是否现在打开 Windows 相机权限设置？":"");
                if(StationMessageBox.Show(message,Text,ex is UnauthorizedAccessException?MessageBoxButtons.YesNo:MessageBoxButtons.OK,MessageBoxIcon.Warning)==DialogResult.Yes)
                {
                    try{Process.Start("ms-settings:privacy-webcam");}catch{}
                }
            }

        }
        /// <summary>
        /// Connected means either a DirectShow session or a VFW window handle is held;
        /// DisconnectCamera clears both.
        /// </summary>
        private bool CameraConnected { get { return cameraDirectShowSession!=null||cameraCaptureWindow!=IntPtr.Zero; } }
        private void ResizeCameraPreview()
        {
            if(cameraDirectShowSession!=null)cameraDirectShowSession.Resize(Math.Max(1,cameraPreviewHost.ClientSize.Width),Math.Max(1,cameraPreviewHost.ClientSize.Height));
            // IsWindow guards against a handle whose window is already gone.
            if(cameraCaptureWindow!=IntPtr.Zero&&IsWindow(cameraCaptureWindow))
                MoveWindow(cameraCaptureWindow,0,0,Math.Max(1,cameraPreviewHost.ClientSize.Width),Math.Max(1,cameraPreviewHost.ClientSize.Height),true);
        }
        /// <summary>
        /// Stops any recording first, then releases whichever camera backend is open and resets the
        /// controls; each release step swallows its own exception so the rest still run.
        /// </summary>
        private void DisconnectCamera()
        {
            // cameraDisconnecting stays true for the whole teardown, including the recording stop.
            cameraDisconnecting=true;
            StopCameraRecording(false);
            if(cameraDirectShowSession!=null){try{cameraDirectShowSession.Dispose();}catch{}cameraDirectShowSession=null;}
            if(cameraCaptureWindow!=IntPtr.Zero)
            {
                try{SendMessage(cameraCaptureWindow,WM_CAP_SET_PREVIEW,IntPtr.Zero,IntPtr.Zero);}catch{}
                try{SendMessage(cameraCaptureWindow,WM_CAP_DRIVER_DISCONNECT,IntPtr.Zero,IntPtr.Zero);}catch{}
                try{if(IsWindow(cameraCaptureWindow))DestroyWindow(cameraCaptureWindow);}catch{}
            }
            // The handle and selected index are reset even when the release calls above failed.
            cameraCaptureWindow=IntPtr.Zero;cameraSelectedDeviceIndex=-1;
            cameraDeviceBox.Enabled=true;cameraLegacyMode.Enabled=true;
            cameraDisconnecting=false;
            cameraConnectButton.Text="连接摄像头";
            SetButtonState(cameraConnectButton,"normal");
            cameraState.Text="● 摄像头未连接";cameraState.ForeColor=Color.Silver;
        }
        /// <summary>
        /// Sends a VFW driver dialog message, but only when connected through VFW and not
        /// recording; modern mode gets an explanation instead.
        /// </summary>
        private void ShowCameraDialog(uint message)
        {
            if(!CameraConnected){StationMessageBox.Show("请先连接摄像头。",Text);return;}
            if(cameraRecording){StationMessageBox.Show("请先停止录像，再修改摄像头参数。",Text);return;}
            if(cameraDirectShowSession!=null){StationMessageBox.Show("现代摄像头模式会自动协商画面分辨率和格式。若需要打开传统驱动的参数面板，请断开摄像头并勾选‘旧摄像头兼容模式（VFW）’。",Text);return;}
            SendMessage(cameraCaptureWindow,message,IntPtr.Zero,IntPtr.Zero);ResizeCameraPreview();
        }
        /// <summary>
        /// Stopping passes true and starting passes false; disconnecting stops recording with false
        /// instead.
        /// </summary>
        private void ToggleCameraRecording(object sender,EventArgs e){if(cameraRecording)StopCameraRecording(true);else StartCameraRecording(false);}
    }
}
