using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
namespace WaterRocketGroundStation
{
    public partial class MainFormV2 : StationForm
    {
        /// <summary>
        /// Builds the simulation page: a scrolling settings form on the left, then the model view
        /// and the chart, with the progress bar and two button rows underneath. The show flags and
        /// the layout routine below are local to this page.
        /// </summary>
        private Panel SimulationPage()
        {
            var p = Page("虚拟仿真");
            var settings = new Panel { BackColor = panel, Padding = new Padding(12), AutoScroll = true };
            var form = new TableLayoutPanel
            {
                ColumnCount = 4,
                RowCount = 20,
                Dock = DockStyle.Top,
                Height = 1140,
                Padding = new Padding(5),
                Font = new Font("Microsoft YaHei UI", 11.5f, FontStyle.Bold)
            };
            form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 34));
            for (int i = 1; i < 4; i++) form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 22));
            // There are 20 fixed-height rows of 58 px, with three exceptions. Row 9 is 82 px for
            // the perturbation button and summary. Row 14 is 0 px because it holds the guidance
            // grid, which stays hidden until guidance mode. Row 16 is 112 px for the curve
            // checklist.
            for (int i = 0; i < 20; i++) form.RowStyles.Add(new RowStyle(SizeType.Absolute, i == 16 ? 112 : i == 14 ? 0 : i == 9 ? 82 : 58));
            modelBox.Items.Add("PID—喷管—舵机模型"); modelBox.SelectedIndex = 0;
            modelBox.DropDownStyle = ComboBoxStyle.DropDownList;
            simulationType.Items.AddRange(new object[] { "自稳仿真", "制导仿真" });
            simulationType.SelectedIndex = 0; simulationType.DropDownStyle = ComboBoxStyle.DropDownList;
            calculationProgram.Items.AddRange(new object[] { "内置计算程序", "外部 Python (.py)", "外部 MATLAB (.m)" });
            calculationProgram.SelectedIndex = 0; calculationProgram.DropDownStyle = ComboBoxStyle.DropDownList;
            SimSpanRow(form, 0, "仿真类型", simulationType);
            SimSpanRow(form, 1, "计算程序", calculationProgram);
            var chooseScript = B("选择 .py / .m 计算文件", SelectScript);
            SimSpanRow(form, 2, "外部程序", chooseScript);
            customScriptLabel.Dock = DockStyle.Fill;
            form.Controls.Add(customScriptLabel, 1, 3); form.SetColumnSpan(customScriptLabel, 3);
            SimSpanRow(form, 4, "仿真模型", modelBox);
            form.Controls.Add(Caption("仿真时长(s)"), 0, 5); duration.Dock = DockStyle.Fill; form.Controls.Add(duration, 1, 5);
            form.Controls.Add(Caption("初始角度"), 0, 6); form.Controls.Add(Caption("Roll"), 1, 6); form.Controls.Add(Caption("Pitch"), 2, 6); form.Controls.Add(Caption("Yaw"), 3, 6);
            // The order r0, p0, y0 has to match the Roll / Pitch / Yaw captions in row 6, columns
            // 1 to 3.
            NumericUpDown[] boxes = { r0, p0, y0 }; for (int i = 0; i < boxes.Length; i++) { boxes[i].Dock = DockStyle.Fill; form.Controls.Add(boxes[i], i + 1, 7); }
            var desiredCaption = Caption("期望角度");
            form.Controls.Add(desiredCaption, 0, 8);
            for (int i = 0; i < 3; i++) { desiredAngle[i].Dock = DockStyle.Fill; form.Controls.Add(desiredAngle[i], i + 1, 8); }
            form.Controls.Add(Caption("姿态环 / 参数"), 0, 10); form.Controls.Add(Caption("Kp"), 1, 10); form.Controls.Add(Caption("Ki"), 2, 10); form.Controls.Add(Caption("Kd"), 3, 10);
            string[] ax={"Roll 滚转","Pitch 俯仰","Yaw 偏航"};
            for (int i=0;i<3;i++){ form.Controls.Add(Caption(ax[i]),0,11+i); kp[i].Dock=ki[i].Dock=kd[i].Dock=DockStyle.Fill; form.Controls.Add(kp[i],1,11+i); form.Controls.Add(ki[i],2,11+i); form.Controls.Add(kd[i],3,11+i); }
            var guidanceForm = new TableLayoutPanel
            {
                ColumnCount = 4, RowCount = 12, Dock = DockStyle.Fill, BackColor = Color.FromArgb(9,34,54), Padding = new Padding(6),
                Font = new Font("Microsoft YaHei UI", 10.5f, FontStyle.Bold)
            };
            guidanceForm.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 34));
            for (int i=1;i<4;i++) guidanceForm.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 22));
            for (int i=0;i<12;i++) guidanceForm.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));
            // Every guidance PID box uses two decimals and steps by 0.05.
            foreach (var box in positionKp.Concat(positionKi).Concat(positionKd).Concat(velocityKp).Concat(velocityKi).Concat(velocityKd)) { box.DecimalPlaces=2; box.Increment=0.05m; }
            // Only the proportional gains get a floor, so a position or velocity Kp can never be
            // 0. Ki and Kd keep their own minimums.
            foreach (var box in positionKp.Concat(velocityKp)) box.Minimum=0.05m;
            guidanceForm.Controls.Add(GridCaption("目标位置 (m)"),0,0);
            guidanceForm.Controls.Add(GridCaption("X"),1,0); guidanceForm.Controls.Add(GridCaption("Y"),2,0); guidanceForm.Controls.Add(GridCaption("Z / 高度"),3,0);
            for (int i=0;i<3;i++){targetPosition[i].Dock=DockStyle.Fill;guidanceForm.Controls.Add(targetPosition[i],i+1,1);} 
            var positionTitle=L("位置环 PID：位置误差 → 目标速度",11,cyan); positionTitle.Dock=DockStyle.Fill; guidanceForm.Controls.Add(positionTitle,0,2); guidanceForm.SetColumnSpan(positionTitle,4);
            guidanceForm.Controls.Add(GridCaption("轴向 / 参数"),0,3);guidanceForm.Controls.Add(GridCaption("Kp"),1,3);guidanceForm.Controls.Add(GridCaption("Ki"),2,3);guidanceForm.Controls.Add(GridCaption("Kd"),3,3);
            string[] axesXYZ={"X 位置","Y 位置","Z 高度"};
            for(int i=0;i<3;i++){guidanceForm.Controls.Add(GridCaption(axesXYZ[i]),0,4+i);positionKp[i].Dock=positionKi[i].Dock=positionKd[i].Dock=DockStyle.Fill;guidanceForm.Controls.Add(positionKp[i],1,4+i);guidanceForm.Controls.Add(positionKi[i],2,4+i);guidanceForm.Controls.Add(positionKd[i],3,4+i);} 
            var velocityTitle=L("速度环 PID：速度误差 → 目标加速度与推力",11,Color.Orange); velocityTitle.Dock=DockStyle.Fill; guidanceForm.Controls.Add(velocityTitle,0,7); guidanceForm.SetColumnSpan(velocityTitle,4);
            guidanceForm.Controls.Add(GridCaption("轴向 / 参数"),0,8);guidanceForm.Controls.Add(GridCaption("Kp"),1,8);guidanceForm.Controls.Add(GridCaption("Ki"),2,8);guidanceForm.Controls.Add(GridCaption("Kd"),3,8);
            string[] axesV={"X 速度","Y 速度","Z 速度"};
            for(int i=0;i<3;i++){guidanceForm.Controls.Add(GridCaption(axesV[i]),0,9+i);velocityKp[i].Dock=velocityKi[i].Dock=velocityKd[i].Dock=DockStyle.Fill;guidanceForm.Controls.Add(velocityKp[i],1,9+i);guidanceForm.Controls.Add(velocityKi[i],2,9+i);guidanceForm.Controls.Add(velocityKd[i],3,9+i);} 
            // The guidance grid goes into row 14, which stays 0 px tall until the simulation type
            // switches to guidance.
            form.Controls.Add(guidanceForm,0,14);form.SetColumnSpan(guidanceForm,4);
            simQuantity.Items.AddRange(new object[]{"角度","加速度","速度","位置"}); simQuantity.SelectedIndex=0;
            simQuantity.DropDownStyle=ComboBoxStyle.DropDownList;
            SimSpanRow(form,15,"需求量",simQuantity);
            form.Controls.Add(Caption("需要显示的曲线"),0,16); simVisibility.Height=78;simVisibility.BackColor=ThemePalette.GridBgDark;simVisibility.ForeColor=Color.White;simVisibility.CheckOnClick=true;simVisibility.Dock=DockStyle.Fill;simVisibility.MultiColumn=false;
            simVisibility.Font=new Font("Microsoft YaHei UI",10.5f);
            form.Controls.Add(simVisibility,1,16);form.SetColumnSpan(simVisibility,3);
            simDisplayMode.Items.AddRange(new object[]{"姿态展示","位置展示"});
            simDisplayMode.SelectedIndex=0;
            simDisplayMode.DropDownStyle=ComboBoxStyle.DropDownList;
            SimSpanRow(form,17,"模型展示",simDisplayMode);
            simulationRate.DecimalPlaces=0;simulationRate.Increment=1;
            SimSpanRow(form,18,"播放速率(倍)",simulationRate);
            var perturbButtonText="微扰设置";
            var pb=B(perturbButtonText,OpenPerturbationSettings);
            pb.Dock=DockStyle.Fill;
            var perturbContainer=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=1,BackColor=Color.Transparent,Margin=new Padding(0)};
            perturbContainer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,38));
            perturbContainer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,62));
            perturbationSummary.AutoSize=false;perturbationSummary.Dock=DockStyle.Fill;
            perturbationSummary.TextAlign=ContentAlignment.MiddleLeft;perturbationSummary.AutoEllipsis=false;
            perturbContainer.Controls.Add(pb,0,0);perturbContainer.Controls.Add(perturbationSummary,1,0);
            // Grid position comes from the row index, not the order of adding, so this row still
            // lands at row 9 even though it is added late.
            form.Controls.Add(Caption("多时刻三轴微扰"),0,9);form.Controls.Add(perturbContainer,1,9);form.SetColumnSpan(perturbContainer,3);
            // 普通自稳仿真默认不展示大块制导 PID 区域，按仿真类型切换。
            guidanceForm.Visible=false;
            // Index 1 is guidance. In that mode the guidance grid appears, the external script
            // choice is locked to the built-in program, and only the Yaw setpoint stays editable.
            simulationType.SelectedIndexChanged += (_, __) => {
                bool guid = simulationType.SelectedIndex == 1;
                guidanceForm.Visible = guid;
                // The 620 px row comes on top of the normal form height: 1140 + 620 = 1760.
                form.RowStyles[14].Height = guid ? 620 : 0;
                form.Height = guid ? 1760 : 1140;
                chooseScript.Enabled = !guid; calculationProgram.Enabled = !guid;
                desiredCaption.Text = guid ? "制导偏航（仅 Yaw）" : "期望角度";
                // Yaw stays enabled in both modes. Roll and pitch setpoints are only used in
                // self-stabilising mode.
                desiredAngle[0].Enabled = desiredAngle[1].Enabled = !guid; desiredAngle[2].Enabled = true;
                // The order matters here. Changing the display mode to position fires its own
                // handler, which sets the quantity to velocity (2). The quantity is set to
                // position (3) afterwards so that it wins.
                if (guid) { calculationProgram.SelectedIndex = 0; simDisplayMode.SelectedIndex = 1; simQuantity.SelectedIndex = 3; }
            };
            simDisplayMode.SelectedIndexChanged += (_, __) => {
                simModel.DisplayMode = simDisplayMode.Text;
                // Position display always resets the required quantity to velocity.
                if (simDisplayMode.SelectedIndex == 1) simQuantity.SelectedIndex = 2;
                simModel.Invalidate();
            };
            simQuantity.SelectedIndexChanged += (_, __) => RefreshSimulationCurveChoices();
            // ItemCheck fires before the checked state changes, so the update is queued to run
            // after it. BeginInvoke needs a window handle, so nothing is queued before one exists.
            simVisibility.ItemCheck += (_, __) => { if (IsHandleCreated) BeginInvoke((MethodInvoker)UpdateSimulationVisibility); };
            settings.Controls.Add(form);
            SetupSimulationChart();
            var run = new Panel { BackColor = Color.FromArgb(9, 34, 54), Padding = new Padding(8) };
            var primaryRun = new FlowLayoutPanel { FlowDirection=FlowDirection.LeftToRight,WrapContents=false,BackColor=Color.Transparent,Padding=Padding.Empty };
            var secondaryRun = new FlowLayoutPanel { FlowDirection=FlowDirection.LeftToRight,WrapContents=false,BackColor=Color.Transparent,Padding=Padding.Empty };
            var gs = B("开始仿真", RunSimulation); gs.Width = 180; primaryRun.Controls.Add(gs);
            var gs2=B("继续仿真",ContinueSimulation);gs2.Width=180;primaryRun.Controls.Add(gs2);
            var gs3=B("停止仿真",StopSimulation);gs3.Width=180;primaryRun.Controls.Add(gs3);
            simLamp.AutoSize=false;simLamp.Width=300;simLamp.Height=46;simLamp.TextAlign=ContentAlignment.MiddleLeft;
            primaryRun.Controls.Add(simLamp);
            var sv = B("保存本次仿真 CSV", SaveSimulationCsv); sv.Width = 280; run.Controls.Add(sv);
            var tee = B("保存仿真 TEE", SaveSimulationTee); tee.Width = 210; run.Controls.Add(tee);
            var rd = B("读取仿真数据", LoadSimulationFile); rd.Width = 250; run.Controls.Add(rd);
            // These buttons get their click handlers below, once the toggle delegates exist.
            var hideSettings = B("隐藏设置", null); var hideModel = B("隐藏模型", null); var hideChart = B("隐藏图像", null);
            hideSettings.Width = hideModel.Width = hideChart.Width = 150;
            var runButtons = new[] { gs, gs2, gs3, sv, tee, rd, hideSettings, hideModel, hideChart };
            foreach (var rb in runButtons) { rb.Height = 46; rb.Font = new Font("Microsoft YaHei UI", 11.5f, FontStyle.Bold); }
            // A control can only have one parent, so adding these buttons here takes them out of
            // the run panel.
            secondaryRun.Controls.Add(sv); secondaryRun.Controls.Add(tee); secondaryRun.Controls.Add(rd);
            secondaryRun.Controls.Add(hideSettings); secondaryRun.Controls.Add(hideModel); secondaryRun.Controls.Add(hideChart);
            run.Controls.Clear();
            run.Controls.Add(primaryRun); run.Controls.Add(secondaryRun);
            var progressPanel = new Panel { BackColor = ThemePalette.GridBgDark };
            simProgress.Dock = DockStyle.Fill;
            progressPanel.Controls.Add(simProgress);
            // These flags are captured by the layout routine and by the three toggles, and they
            // only live inside those closures.
            bool showSettings = true, showModel = true, showChart = true;
            p.Controls.Add(settings); p.Controls.Add(simModel); p.Controls.Add(simChart); p.Controls.Add(progressPanel); p.Controls.Add(run);
            MethodInvoker layout = () =>
            {
                // Resize can still fire while the form closes or after the chart is disposed, so
                // layout stops in those cases.
                if (formClosing || p.IsDisposed || simChart.IsDisposed) return;
                int width = PageWidth(p), height = PageHeight(p), top = 180, gap = 8;
                // The bottom 180 px are reserved: a 42 px progress bar at +4 and a 126 px run bar
                // at +50, ending at +176. The view area never shrinks below 250 px.
                int available = Math.Max(250, height - top);
                int visibleViews = (showModel ? 1 : 0) + (showChart ? 1 : 0);
                // Each visible view is given at least 200 px, plus gaps between views. With both
                // views shown this is 2 × 200 + 8 = 408.
                int viewGap = visibleViews == 0 ? 0 : visibleViews * 200 + (visibleViews - 1) * gap;
                // The settings panel is 40% of the width, clamped to 690–760. A width of 1400
                // gives 560, which clamps to 690. A width of 2000 gives 800, which clamps to 760.
                int settingsLimit = Math.Min(760, Math.Max(690, (int)(width * .4)));
                // Example with width 1400 and everything shown: min(690, 1400 − 8 − 408) = 690.
                // That leaves a view area of 702, so the model gets 351 and the chart gets 702 −
                // 351 − 8 = 343.
                int settingsW = showSettings ? Math.Min(settingsLimit, Math.Max(200, width - gap - viewGap)) : 0;
                int viewAreaW = Math.Max(1, width - settingsW - (showSettings ? gap : 0));
                int viewW = showModel && showChart ? viewAreaW / 2 : (showModel ? viewAreaW : 0);
                int chartW = showChart ? viewAreaW - viewW - (showModel ? gap : 0) : 0;
                p.SuspendLayout();
                settings.Visible = showSettings; simModel.Visible = showModel; simChart.Visible = showChart;
                // Hidden panels are given zero width at their x position instead of being left at
                // their old size.
                if (showSettings) settings.SetBounds(0, 0, settingsW, available); else settings.SetBounds(0, 0, 0, available);
                int x = settingsW + (showSettings ? gap : 0);
                if (showModel) simModel.SetBounds(x, 0, viewW, available); else simModel.SetBounds(x, 0, 0, available);
                x += viewW + (showModel && showChart ? gap : 0);
                if (showChart) simChart.SetBounds(x, 0, chartW, available); else simChart.SetBounds(x, 0, 0, available);
                progressPanel.SetBounds(0, available + 4, width, 42);
                run.SetBounds(0, available + 50, width, 126);
                // The button rows never go below 300 px, even on a narrower page.
                primaryRun.SetBounds(8, 5, Math.Max(300, width - 16), 52);
                secondaryRun.SetBounds(8, 65, Math.Max(300, width - 16), 52);
                p.ResumeLayout(false); simModel.Invalidate(); simChart.Invalidate();
            };
            // The toggles are stored in fields so the self-test can drive them. Each one flips its
            // flag, relabels its button and lays the page out again.
            simulationToggleSettings = () => { showSettings = !showSettings; hideSettings.Text = showSettings ? "隐藏设置" : "显示设置"; layout(); };
            simulationToggleModel = () => { showModel = !showModel; hideModel.Text = showModel ? "隐藏模型" : "显示模型"; layout(); };
            simulationToggleChart = () => { showChart = !showChart; hideChart.Text = showChart ? "隐藏图像" : "显示图像"; layout(); };
            hideSettings.Click += (_, __) => simulationToggleSettings();
            hideModel.Click += (_, __) => simulationToggleModel();
            hideChart.Click += (_, __) => simulationToggleChart();
            simProgress.Scroll += (_, __) => SeekSimulation();
            p.Resize += (_, __) => layout();
            layout();
            return p;
        }
        /// <summary>
        /// Checks two things. Hiding settings or hiding the chart must widen the model view.
        /// Position mode must draw something at three widths. The model's bounds and mode are
        /// restored even on an early false.
        /// </summary>
        internal bool SimulationModelResizeSelfTest()
        {
            var oldBounds = simModel.Bounds;
            string oldMode = simModel.DisplayMode;
            try
            {
                var p = pages["虚拟仿真"];
                p.SetBounds(0, 0, 1400, 850);
                p.PerformLayout();
                // The buttons are found by their current text, so this only works while both
                // settings and chart are shown.
                var settingsToggle = AllControls(p).OfType<Button>().FirstOrDefault(x => x.Text == "隐藏设置");
                var chartToggle = AllControls(p).OfType<Button>().FirstOrDefault(x => x.Text == "隐藏图像");
                if (settingsToggle == null || chartToggle == null || simModel.Width <= 0 || simModel.Height <= 0) return false;
                int originalModelWidth = simModel.Width;
                simulationToggleSettings();
                p.PerformLayout();
                // For a 1400 px page, hiding settings should take the model from 351 to 700.
                // Hiding the chart should take it from 351 to 702.
                if (simModel.Width <= originalModelWidth || settingsToggle.Text != "显示设置") return false;
                simulationToggleSettings();
                p.PerformLayout();
                simulationToggleChart();
                p.PerformLayout();
                if (simModel.Width <= originalModelWidth || chartToggle.Text != "显示图像") return false;
                simulationToggleChart();
                p.PerformLayout();
                // The control gets a handle before it is invalidated, updated and drawn to a
                // bitmap.
                simModel.CreateControl();
                simModel.DisplayMode = "位置展示";
                foreach (var size in new[] { new Size(360, 620), new Size(760, 620), new Size(1280, 620) })
                {
                    simModel.SetBounds(0, 0, size.Width, size.Height);
                    simModel.Invalidate();
                    simModel.Update();
                    using (var bitmap = new Bitmap(size.Width, size.Height))
                    {
                        simModel.DrawToBitmap(bitmap, new Rectangle(Point.Empty, size));
                        var center = bitmap.GetPixel(size.Width / 2, size.Height / 2);
                        var corner = bitmap.GetPixel(2, 2);
                        // If the centre pixel matches the corner pixel, the frame is treated as
                        // blank.
                        if (center.ToArgb() == corner.ToArgb()) return false;
                    }
                }
                return true;
            }
            finally
            {
                simModel.DisplayMode = oldMode;
                simModel.Bounds = oldBounds;
                simModel.Invalidate();
            }
        }
    }
}
