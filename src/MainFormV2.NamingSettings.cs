/*
 * Saves the station's local settings to a key=value text file and reads them back, and turns the
 * naming template into experiment file names and save paths. Free text such as templates, paths
 * and names is stored as Base64 of UTF-8, so separators inside it cannot break the line format.
 * Loading writes some values straight into controls and keeps others in saved* fields until the
 * serial page and other controls exist. Saving writes those saved* fields back whenever the serial
 * page is missing or the analysis list is empty. File names come from NamingTokens, which feeds
 * ExperimentStem, which feeds SuggestedFile and the dialog and next-file helpers.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Linq;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Media;
using System.Threading.Tasks;

namespace WaterRocketGroundStation
{
    // 上次选择的实验命名方案，只保存在本机并在下次启动时恢复。
    public partial class MainFormV2 : StationForm
    {
        /// <summary>
        /// Reads the config file and applies it entry by entry. Keys that are missing keep their
        /// current or default values.
        /// </summary>
        private void LoadNamingSettings()
        {
            // Any exception, such as bad Base64 or an unreadable file, ends loading silently at
            // that point. Entries already applied stay, and every later entry keeps its default.
            try
            {
                // On first run there is no file, so every control keeps the value it was built
                // with.
                if (!File.Exists(namingConfigPath)) return;
                var lines = File.ReadAllLines(namingConfigPath, Encoding.UTF8);
                // Only the first line that starts with each prefix counts, and the prefix is
                // matched without regard to case.
                var template = lines.FirstOrDefault(x => x.StartsWith("Template=", StringComparison.OrdinalIgnoreCase));
                var parameters = lines.FirstOrDefault(x => x.StartsWith("Parameters=", StringComparison.OrdinalIgnoreCase));
                // 9 is the length of "Template=". A line that is only the key, with no value,
                // leaves the template box unchanged.
                if (template != null && template.Length > 9)
                {
                    namingTemplate.Text = Encoding.UTF8.GetString(Convert.FromBase64String(template.Substring(9)));
                    // A stored template equal to the legacy default is replaced by the current
                    // default. Any template the user customised is kept as written.
                    if (string.Equals(namingTemplate.Text, LegacyDefaultNamingTemplate, StringComparison.Ordinal))
                        namingTemplate.Text = DefaultNamingTemplate;
                }
                // 11 is the length of "Parameters=".
                if (parameters != null && parameters.Length > 11)
                    namingParameters.Text = Encoding.UTF8.GetString(Convert.FromBase64String(parameters.Substring(11)));
                RestoreValues(lines, "CurrentKp", currentKp); RestoreValues(lines, "CurrentKi", currentKi); RestoreValues(lines, "CurrentKd", currentKd); RestoreValues(lines, "CurrentDb", currentDb);
                RestoreValues(lines, "SimKp", kp); RestoreValues(lines, "SimKi", ki); RestoreValues(lines, "SimKd", kd); RestoreValues(lines, "SimDeadband", deadband);
                // r0, p0 and y0 are packed into one array so that the InitialAngle entry keeps the
                // same order that SaveNamingSettings writes.
                RestoreValues(lines, "InitialAngle", new[] { r0, p0, y0 }); RestoreValues(lines, "DesiredAngle", desiredAngle); RestoreValues(lines, "TargetPosition", targetPosition);
                RestoreValues(lines, "PositionKp", positionKp); RestoreValues(lines, "PositionKi", positionKi); RestoreValues(lines, "PositionKd", positionKd);
                RestoreValues(lines, "VelocityKp", velocityKp); RestoreValues(lines, "VelocityKi", velocityKi); RestoreValues(lines, "VelocityKd", velocityKd);
                // The six display controls share one Display entry. Their order here must match
                // the order in SaveNamingSettings.
                RestoreValues(lines, "Display", new[] { xSpan, manualY, waveLineWidth, modelFaceLimit, simulationRate, duration });
                string autoValue = ConfigValue(lines, "AutoY"); bool auto; if (bool.TryParse(autoValue, out auto)) autoY.Checked = auto;
                string frequency = ConfigValue(lines, "CsvFrequency"); decimal savedFrequency;
                // The value is parsed with the invariant culture, matching the invariant
                // formatting used on save. It is then clamped into the control's range, so a
                // stored 0 with a minimum of 1 restores as 1 instead of throwing.
                if (!string.IsNullOrWhiteSpace(frequency) && decimal.TryParse(frequency, NumberStyles.Float, CultureInfo.InvariantCulture, out savedFrequency))
                    csvFrequency.Value = Math.Max(csvFrequency.Minimum, Math.Min(csvFrequency.Maximum, savedFrequency));
                // 串口和其它连接参数会在创建串口控件后恢复。
                savedPort = DecodeConfigText(ConfigValue(lines, "SerialPort"), ""); savedBaud = ConfigValue(lines, "SerialBaud") ?? "9600";
                // The port and baud are only kept in fields here, but the communication software
                // path is also shown in its text box right away.
                savedCommunicationSoftwarePath = DecodeConfigText(ConfigValue(lines, "CommSoftware"), ""); communicationSoftwarePath.Text = savedCommunicationSoftwarePath;
                // 只从 v1.31 起采用显式 opt-in 开关；旧配置中的自动启动值不再生效。
                bool commAutoStart;
                // Only the CommAutoStartOptIn key is read. The CommAutoStart key that is saved
                // alongside it is never consulted, and a missing or unparsable value means off.
                savedCommunicationAutoStart = bool.TryParse(ConfigValue(lines, "CommAutoStartOptIn"), out commAutoStart) && commAutoStart;
                autoStartCommunicationSoftware.Text = "自动打开通讯软件：" + (savedCommunicationAutoStart ? "开启" : "关闭");
                savedModelView = DecodeConfigText(ConfigValue(lines, "ModelView"), ""); savedPythonPath = DecodeConfigText(ConfigValue(lines, "PythonPath"), ""); savedMatlabPath = DecodeConfigText(ConfigValue(lines, "MatlabPath"), "");
                // When a key is missing, ConfigValue's null falls back to "original" parser mode
                // and "single" connection mode.
                savedParserMode = ConfigValue(lines, "ParserMode") ?? "original";
                savedConnectionMode = ConfigValue(lines, "ConnectionMode") ?? "single";
                // Alert flags change only when the stored text parses as a bool, so a corrupt
                // value leaves the fields' defaults in place.
                bool savedAlerts; if (bool.TryParse(ConfigValue(lines, "AlertsEnabled"), out savedAlerts)) savedAlertsEnabled = savedAlerts;
                bool savedSound; if (bool.TryParse(ConfigValue(lines, "AlertSoundEnabled"), out savedSound)) savedAlertSoundEnabled = savedSound;
                // 主题和软件启动动画只保存在本机，不影响串口、波形或配置文件兼容性。
                bool lightTheme;
                if (bool.TryParse(ConfigValue(lines, "LightTheme"), out lightTheme))
                    savedLightTheme = lightTheme;
                // 软件启动动画是本机显示偏好。
                bool startupAnimation;
                if (bool.TryParse(ConfigValue(lines, "StartupAnimation"), out startupAnimation))
                    startupAnimationBox.Checked = startupAnimation;
                savedAlertTemplate = DecodeConfigText(ConfigValue(lines, "AlertTemplate"), "");
                // 表格框架已经创建，可以直接把保存的规则写回可编辑表格。
                string restoredTemplateError;
                // An empty template is not applied, so the alert table keeps its current rules.
                // Any error text from TryApplyAlertTemplate is discarded.
                if (!string.IsNullOrWhiteSpace(savedAlertTemplate))
                {
                    // Both CRLF and LF line breaks are accepted, and blank lines are dropped
                    // before the rules are applied.
                    var templateLines = savedAlertTemplate.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                    TryApplyAlertTemplate(templateLines, out restoredTemplateError);
                }
                // Negative counts are raised to 0.
                int savedWaveCount; if (int.TryParse(ConfigValue(lines, "WaveQuantity"), out savedWaveCount)) savedWaveQuantity = Math.Max(0, savedWaveCount);
                // The wave mode is clamped to 0 or 1. For example, a stored 5 restores as 1.
                int savedWaveCurveMode; if (int.TryParse(ConfigValue(lines, "WaveMode"), out savedWaveCurveMode)) savedWaveMode = Math.Max(0, Math.Min(1, savedWaveCurveMode));
                savedWaveVisibility = ConfigValue(lines, "WaveVisibility") ?? "";
                savedCustomScriptPath = DecodeConfigText(ConfigValue(lines, "CustomScript"), "");
                savedModelPath = DecodeConfigText(ConfigValue(lines, "ModelPath"), "");
                // UserNames and UserEnabled stay in their raw, still-encoded form here. They are
                // used later, when the user data controls are filled.
                savedUserNames = ConfigValue(lines, "UserNames") ?? "";
                savedUserEnabled = ConfigValue(lines, "UserEnabled") ?? "";
                savedAnalysisVisibility = ConfigValue(lines, "AnalysisVisibility") ?? "";
                savedBoardParameters = ConfigValue(lines, "BoardParameters") ?? "";
                savedBoardParameterDefinitions = ConfigValue(lines, "BoardParameterDefinitions") ?? "";
                savedBottomParameters = DecodeConfigText(ConfigValue(lines, "BottomParameters"), "");
            }
            catch { }
        }
        /// <summary>
        /// Rewrites the whole config file each time it runs. Write errors are swallowed, so a
        /// failed save leaves the old file, or no file, with no message.
        /// </summary>
        private void SaveNamingSettings()
        {
            try
            {
                // Creates the config folder on first save, because WriteAllLines does not create
                // missing folders.
                Directory.CreateDirectory(Path.GetDirectoryName(namingConfigPath));
                bool serialPage = pages.ContainsKey("串口通讯"); // 串口页尚未建立时沿用已读入的设置，避免启动预热时清空端口与板卡参数
                // Each key written here must match a key that LoadNamingSettings reads. The file
                // is UTF-8 without a byte order mark, so the first key's prefix match is not
                // thrown off.
                File.WriteAllLines(namingConfigPath, new[] {
                    "Template=" + Convert.ToBase64String(Encoding.UTF8.GetBytes(namingTemplate.Text ?? "")),
                    "Parameters=" + Convert.ToBase64String(Encoding.UTF8.GetBytes(namingParameters.Text ?? "")),
                    "CurrentKp=" + Values(currentKp), "CurrentKi=" + Values(currentKi), "CurrentKd=" + Values(currentKd), "CurrentDb=" + Values(currentDb),
                    "SimKp=" + Values(kp), "SimKi=" + Values(ki), "SimKd=" + Values(kd), "SimDeadband=" + Values(deadband),
                    "InitialAngle=" + Values(new[] { r0, p0, y0 }), "DesiredAngle=" + Values(desiredAngle), "TargetPosition=" + Values(targetPosition),
                    "PositionKp=" + Values(positionKp), "PositionKi=" + Values(positionKi), "PositionKd=" + Values(positionKd),
                    "VelocityKp=" + Values(velocityKp), "VelocityKi=" + Values(velocityKi), "VelocityKd=" + Values(velocityKd),
                    "Display=" + Values(new[] { xSpan, manualY, waveLineWidth, modelFaceLimit, simulationRate, duration }),
                    "AutoY=" + autoY.Checked,
                    "CsvFrequency=" + V(csvFrequency.Value),
                    "SerialPort=" + Convert.ToBase64String(Encoding.UTF8.GetBytes((serialPage ? portBox.Text : savedPort) ?? "")),
                    "SerialBaud=" + ((serialPage ? baudBox.Text : savedBaud) ?? "9600").Trim(),
                    "CommSoftware=" + Convert.ToBase64String(Encoding.UTF8.GetBytes((serialPage ? communicationSoftwarePath.Text : savedCommunicationSoftwarePath) ?? "")),
                    "CommAutoStart=" + savedCommunicationAutoStart,
                    "CommAutoStartOptIn=" + savedCommunicationAutoStart,
                    "ModelView=" + Convert.ToBase64String(Encoding.UTF8.GetBytes(modelView.Text ?? "")),
                    "PythonPath=" + Convert.ToBase64String(Encoding.UTF8.GetBytes(pythonPath ?? "")),
                    "MatlabPath=" + Convert.ToBase64String(Encoding.UTF8.GetBytes(matlabPath ?? "")),
                    "ParserMode=" + (ProtocolProfile.IncludePwmMag ? "extended" : "original"),
                    "ConnectionMode=" + (serialPage ? (connectionModeBox.SelectedIndex == 1 ? "multi" : "single") : savedConnectionMode),
                    "AlertsEnabled=" + savedAlertsEnabled,
                    "AlertSoundEnabled=" + savedAlertSoundEnabled,
                    "LightTheme=" + lightThemeActive,
                    "StartupAnimation=" + startupAnimationBox.Checked,
                    "AlertTemplate=" + Convert.ToBase64String(Encoding.UTF8.GetBytes(CurrentAlertTemplateText())),
                    "WaveQuantity=" + Math.Max(0, waveQuantity.SelectedIndex),
                    "WaveMode=" + Math.Max(0, waveMode.SelectedIndex),
                    "WaveVisibility=" + savedWaveVisibility,
                    "CustomScript=" + Convert.ToBase64String(Encoding.UTF8.GetBytes(customScriptPath ?? "")),
                    "ModelPath=" + Convert.ToBase64String(Encoding.UTF8.GetBytes(activeModelPath ?? "")),
                    "UserNames=" + string.Join("|", userDataNames.Select(x => Convert.ToBase64String(Encoding.UTF8.GetBytes(x.Text ?? "")))),
                    "UserEnabled=" + string.Join(",", userDataEnabled.Select(x => x.Checked ? "1" : "0")),
                    "AnalysisVisibility=" + (analysisVisibility.Items.Count == 0 ? savedAnalysisVisibility : string.Join(",", Enumerable.Range(0, analysisVisibility.Items.Count).Select(i => analysisVisibility.GetItemChecked(i) ? "1" : "0"))),
                    "BoardParameters=" + (!serialPage ? savedBoardParameters : string.Join(";", boardParameterGrid.Rows.Cast<DataGridViewRow>().Select(row => Convert.ToString(row.Cells["Parameter"].Value) + "=" + Convert.ToString(row.Cells["Value"].Value)))),
                    "BoardParameterDefinitions=" + (serialPage ? SerializeBoardParameterDefinitions() : savedBoardParameterDefinitions),
                    "BottomParameters=" + Convert.ToBase64String(Encoding.UTF8.GetBytes(string.Join("|", bottomParameters)))
                }, new UTF8Encoding(false));
            }
            catch { }
        }

        /// <summary>
        /// Builds the token table for ExperimentStem. Later sources override earlier ones: first
        /// the built-in tokens, then board grid rows, then the user's naming parameters.
        /// </summary>
        private Dictionary<string, string> NamingTokens(int number, string type)
        {
            // Now is read once, so date, time and datetime agree within a single call.
            var now = DateTime.Now;
            // Token names ignore case, so {DATE} and {date} give the same value.
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "date", now.ToString("yyyyMMdd") },
                { "time", now.ToString("HHmmss") },
                { "datetime", now.ToString("yyyyMMdd_HHmmss") },
                { "type", type ?? "Data" },
                { "n", number.ToString(CultureInfo.InvariantCulture) },
                { "R_Kp", BoardParameterValue("Kp_att_roll", V(currentKp[0].Value)) }, { "R_Ki", BoardParameterValue("Ki_att_roll", V(currentKi[0].Value)) }, { "R_Kd", BoardParameterValue("Kd_att_roll", V(currentKd[0].Value)) }, { "R_DB", BoardParameterValue("ATTITUDE_DEADBAND_ROLL_DEG", V(currentDb[0].Value)) },
                { "P_Kp", BoardParameterValue("Kp_att_pitch", V(currentKp[1].Value)) }, { "P_Ki", BoardParameterValue("Ki_att_pitch", V(currentKi[1].Value)) }, { "P_Kd", BoardParameterValue("Kd_att_pitch", V(currentKd[1].Value)) }, { "P_DB", BoardParameterValue("ATTITUDE_DEADBAND_PITCH_DEG", V(currentDb[1].Value)) },
                { "Y_Kp", V(currentKp[2].Value) }, { "Y_Ki", V(currentKi[2].Value) }, { "Y_Kd", V(currentKd[2].Value) }, { "Y_DB", V(currentDb[2].Value) }
            };
            // Every grid row whose name is a letter followed by up to 63 letters, digits or
            // underscores becomes a token, and it can replace a built-in token of the same name.
            foreach (DataGridViewRow row in boardParameterGrid.Rows)
            {
                string key = Convert.ToString(row.Cells["Parameter"].Value).Trim();
                string value = Convert.ToString(row.Cells["Value"].Value).Trim();
                if (System.Text.RegularExpressions.Regex.IsMatch(key, @"^[A-Za-z][A-Za-z0-9_]{0,63}$")) values[key] = value;
            }

            // Naming parameters are split on semicolons or line breaks. For example,
            // "site=A;run=2" gives the tokens site=A and run=2.
            foreach (string pair in (namingParameters.Text ?? "").Split(new[] { ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int separator = pair.IndexOf('=');
                // A pair with no '=' or with an empty name, such as "=x", is skipped.
                if (separator <= 0) continue;
                string key = pair.Substring(0, separator).Trim();
                string value = pair.Substring(separator + 1).Trim();
                // Names here are limited to 32 characters, which is tighter than the grid's 64. An
                // invalid name is skipped without an error.
                if (System.Text.RegularExpressions.Regex.IsMatch(key, @"^[A-Za-z][A-Za-z0-9_]{0,31}$"))
                    values[key] = value;
            }
            return values;
        }

        /// <summary>
        /// Returns the trimmed grid value when a row with that name exists, and otherwise returns
        /// the fallback text.
        /// </summary>
        private string BoardParameterValue(string name, string fallback)
        {
            var row = FindBoardParameterRow(name);
            return row == null ? fallback : Convert.ToString(row.Cells["Value"].Value).Trim();
        }

        /// <summary>
        /// Expands the naming template into a file stem that is valid in file names and at most 180
        /// characters long.
        /// </summary>
        private string ExperimentStem(int number, string type = "Data")
        {
            string template = string.IsNullOrWhiteSpace(namingTemplate.Text) ? DefaultNamingTemplate : namingTemplate.Text.Trim();
            var values = NamingTokens(number, type);
            // Each {name} is replaced by its token. Unknown names become visible placeholders
            // instead of failing; for example, {foo} becomes "UNSET-foo".
            string result = System.Text.RegularExpressions.Regex.Replace(template, @"\{([A-Za-z][A-Za-z0-9_]*)\}", match =>
            {
                string value;
                return values.TryGetValue(match.Groups[1].Value, out value) ? value : "UNSET-" + match.Groups[1].Value;
            });
            // Characters that are not allowed in file names, such as '/' or ':', become '_'.
            foreach (char c in Path.GetInvalidFileNameChars()) result = result.Replace(c, '_');
            // Leading and trailing spaces and dots are removed. A result made only of these
            // characters becomes empty and is replaced on the next line.
            result = result.Trim(' ', '.');
            if (string.IsNullOrWhiteSpace(result)) result = DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + type;
            // 模板没有 {n} 时仍自动规避同名文件，避免覆盖历史实验。
            if (!System.Text.RegularExpressions.Regex.IsMatch(template, @"\{n\}", System.Text.RegularExpressions.RegexOptions.IgnoreCase) && number > 1)
                result += "_N" + number;
            // The 180-character cut is made after the _N suffix is added, so a very long stem can
            // lose its suffix. The cut is trimmed again so it cannot end in a space or dot.
            return result.Length <= 180 ? result : result.Substring(0, 180).TrimEnd(' ', '.');
        }

        /// <summary>
        /// Shows the stem for the first real-data file. Any exception from the template or the
        /// tokens is shown as the error text in orange-red instead of being thrown.
        /// </summary>
        private void UpdateNamingPreview()
        {
            if (namingPreview == null) return;
            try
            {
                namingPreview.Text = "命名预览：" + ExperimentStem(1, "真实数据") + ".csv";
                namingPreview.ForeColor = ThemePalette.SuccessDark;
            }
            catch (Exception ex) { namingPreview.Text = "命名格式错误：" + ex.Message; namingPreview.ForeColor = Color.OrangeRed; }
        }

        /// <summary>
        /// Tries numbers 1 to 9999 and returns the first path that does not exist yet. Each try
        /// runs ExperimentStem again, so time tokens can move forward between tries.
        /// </summary>
        private string SuggestedFile(string folder, string extension, string type)
        {
            Directory.CreateDirectory(folder);
            for (int i = 1; i < 10000; i++)
            {
                string path = Path.Combine(folder, ExperimentStem(i, type) + extension);
                if (!File.Exists(path)) return path;
            }
            // The loop stops at 9999 and does not wrap around. When all numbers are taken, the
            // caller gets an IOException.
            throw new IOException("同类文件编号已超过 9999");
        }

        /// <summary>
        /// Offers the next free numbered name in a save dialog. It returns the chosen path, or null
        /// if the user cancels. The user may still pick an existing file after the overwrite
        /// prompt.
        /// </summary>
        private string ChooseOutputFile(string folder, string extension, string type, string description)
        {
            string suggested = SuggestedFile(folder, extension, type);
            var dialog = new SaveFileDialog
            {
                InitialDirectory = folder,
                FileName = Path.GetFileName(suggested),
                DefaultExt = extension.TrimStart('.'),
                AddExtension = true,
                OverwritePrompt = true,
                Filter = description + "|*" + extension + "|所有文件|*.*"
            };
            return dialog.ShowDialog() == DialogResult.OK ? dialog.FileName : null;
        }
        /// <summary>
        /// Names the file with the prefix and a seconds timestamp instead of the template. A name
        /// that is already taken gets _N2, then _N3, and so on, until it is free.
        /// </summary>
        private string ChooseNamedOutputFile(string folder, string extension, string prefix, string description)
        {
            Directory.CreateDirectory(folder);
            string stamp = prefix + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
            string path = Path.Combine(folder, stamp + extension);
            int duplicate = 2;
            while (File.Exists(path)) path = Path.Combine(folder, stamp + "_N" + duplicate++ + extension);
            var dialog = new SaveFileDialog
            {
                InitialDirectory = folder,
                FileName = Path.GetFileName(path),
                DefaultExt = extension.TrimStart('.'),
                AddExtension = true,
                OverwritePrompt = true,
                Filter = description + "|*" + extension + "|所有文件|*.*"
            };
            return dialog.ShowDialog() == DialogResult.OK ? dialog.FileName : null;
        }

        /// <summary>
        /// Real-data files go under dataDir/subfolder and are named with the type 真实数据.
        /// </summary>
        private string NextExperimentFile(string subfolder, string extension)
        {
            string folder = Path.Combine(dataDir, subfolder);
            Directory.CreateDirectory(folder);
            return SuggestedFile(folder, extension, "真实数据");
        }

        /// <summary>
        /// Simulation files go under simulationDir/subfolder and are named with the type 虚拟仿真.
        /// </summary>
        private string NextSimulationFile(string subfolder, string extension)
        {
            string folder = Path.Combine(simulationDir, subfolder);
            Directory.CreateDirectory(folder);
            return SuggestedFile(folder, extension, "虚拟仿真");
        }

        /// <summary>
        /// The column order here is the layout of each row written by TeeLine. Changing one of the
        /// two without the other shifts every column after the change.
        /// </summary>
        private string DataHeader()
        {
            return "time,roll,pitch,yaw,target_roll,target_pitch,target_yaw,rate_roll,rate_pitch,rate_yaw,accel_x,accel_y,accel_z,torque_roll,torque_pitch,torque_yaw,position_x_m,position_y_m,position_z_m,altitude,vx,vy,vz,latitude,longitude,pwm_pe9_us,pwm_pe11_us,pwm_pd12_us,pwm_pd13_us,mag_x,mag_y,mag_z,user1,user2,user3,user4,user5,user6,user7,user8,user9,user10,user11,user12,sbus_active,sbus1,sbus2,sbus3,sbus4,sbus5,sbus6,sbus7,sbus8,sbus9,sbus10,frame_id,updated_mask";
        }

        /// <summary>
        /// Pushes the edited user data names to charts and lists, then saves. The timer is stopped
        /// first, so a pending tick does not run this a second time.
        /// </summary>
        private void FlushUserDataNames()
        {
            userNameRefreshTimer.Stop();
            // Returns if nothing changed or the form is closing or disposed. The dirty flag is
            // cleared only when the update goes ahead.
            if (!userNamesDirty || formClosing || IsDisposed) return;
            userNamesDirty = false;
            userNameRefreshCount++;
            // User data series are taken to sit at indices 12 to 23 in the wave chart. Series that
            // do not exist are skipped.
            for (int i = 0; i < 12; i++) if (waveChart.Series.Count > 12 + i) waveChart.Series[12 + i].LegendText = userDataNames[i].Text;
            // The visibility list is renamed only when quantity index 4 is selected and the list
            // has exactly 12 entries.
            if (waveQuantity.SelectedIndex == 4 && waveVisibility.Items.Count == 12) for (int i = 0; i < userDataNames.Length; i++) waveVisibility.Items[i] = userDataNames[i].Text;
            // Compare curves use the same offset of 12, and each label is prefixed with 用户数据 ·.
            for (int i = 0; i < userDataNames.Length && 12 + i < waveCompareCurves.Items.Count; i++) waveCompareCurves.Items[12 + i] = "用户数据 · " + userDataNames[i].Text;
            foreach (var list in new[] { nnInputList, nnOutputList, nnTrainInputs, nnTrainOutputs })
            {
                if (list == null) continue;
                // Only columns whose names start with "user" get new display text. Invalidate then
                // repaints each list, because changing an item's property does not repaint it.
                foreach (var item in list.Items.OfType<NnTrainColumnItem>())
                    if (item.Name != null && item.Name.StartsWith("user", StringComparison.OrdinalIgnoreCase)) item.Display = NnDisplayName(item.Name);
                list.Invalidate();
            }
            if (nnInferChart != null) foreach (var series in nnInferChart.Series)
                if (series.Name.StartsWith("user", StringComparison.OrdinalIgnoreCase)) series.LegendText = NnDisplayName(series.Name);
            SaveNamingSettings();
        }
        /// <summary>
        /// Copies names stored in a recording into the user data name boxes, then flushes at once
        /// instead of waiting for the timer.
        /// </summary>
        private void ApplyRecordedUserNames(string[] names)
        {
            if (names == null) return;
            // The flag is true only while the boxes are assigned. The finally block resets it even
            // if an assignment throws.
            applyingRecordedNames = true;
            // A null entry leaves that name unchanged. Entries beyond the number of boxes are
            // ignored.
            try { for (int i = 0; i < Math.Min(names.Length, userDataNames.Length); i++) if (names[i] != null) userDataNames[i].Text = names[i]; }
            finally { applyingRecordedNames = false; }
            userNamesDirty = true;
            FlushUserDataNames();
        }

        /// <summary>
        /// Writes the optional recorded user names block, then the column header line. It throws
        /// before writing anything if a required column is missing.
        /// </summary>
        private void WriteRawDataHeader(StreamWriter writer, bool includeUserNames = false)
        {
            string header = DataHeader();
            // 原始数据列名是回放加载器的契约，写文件前再次确认，避免封装模块返回旧表头。
            var columns = new HashSet<string>(header.Split(',').Select(x => x.Trim()), StringComparer.OrdinalIgnoreCase);
            // These four columns are the minimum that the check requires. The match ignores case
            // and surrounding spaces.
            string[] required = new[] { "time", "roll", "pitch", "yaw" };
            string[] missing = required.Where(x => !columns.Contains(x)).ToArray();
            if (missing.Length > 0) throw new InvalidOperationException("原始数据表头缺少：" + string.Join("、", missing));
            // The names block goes before the header line, so any reader has to handle it before
            // it reaches the column names.
            if (includeUserNames) RecordedUserNames.Write(writer, userDataNames.Select(x => x.Text));
            writer.WriteLine(header);
        }

        /// <summary>
        /// Formats one sample as a CSV row in DataHeader's column order. Position[2] is written
        /// twice, once as position_z_m and once as altitude.
        /// </summary>
        private string TeeLine(Sample s)
        {
            var n = new List<double> { s.T, s.Angle[0], s.Angle[1], s.Angle[2], s.Setpoint[0], s.Setpoint[1], s.Setpoint[2], s.Rate[0], s.Rate[1], s.Rate[2], s.Acceleration[0], s.Acceleration[1], s.Acceleration[2], s.Torque[0], s.Torque[1], s.Torque[2], s.Position[0], s.Position[1], s.Position[2], s.Position[2], s.Velocity[0], s.Velocity[1], s.Velocity[2], s.Latitude, s.Longitude };
            // The row lines up with the header when Pwm, Mag, UserData and Sbus hold 4, 3, 12 and
            // 10 values. The sbus_active column is written as 1 or 0.
            n.AddRange(s.Pwm); n.AddRange(s.Mag); n.AddRange(s.UserData); n.Add(s.HasSbus ? 1 : 0); n.AddRange(s.Sbus.Select(x => (double)x)); n.Add(s.FrameId); n.Add(s.UpdatedMask);
            // Each number is formatted with FormatRoundTrip, so the values can be read back
            // exactly.
            return string.Join(",", n.Select(FormatRoundTrip));
        }



        // 以 O(maximumPoints) 内存构造显示数组。
        private List<Sample> DecimateWaveSamples(List<Sample> data, int maximumPoints)
        {
            // When the data is small enough, a copy is returned, so the caller can change it
            // without touching the source list. Null input gives an empty list.
            if (data == null || data.Count <= maximumPoints) return data == null ? new List<Sample>() : new List<Sample>(data);
            var kept = new List<Sample>(maximumPoints);
            // The step spreads the picks evenly from the first sample to the last. For 10 samples
            // and 4 points, the step is 3 and the indices are 0, 3, 6 and 9.
            double step = (data.Count - 1.0) / (maximumPoints - 1.0);
            int lastIndex = -1;
            for (int point = 0; point < maximumPoints; point++)
            {
                // Math.Round rounds halves to even. For 6 samples and 5 points, the step is 1.25,
                // and 0, 1.25, 2.5, 3.75 and 5 give the indices 0, 1, 2, 4 and 5.
                int index = Math.Min(data.Count - 1, (int)Math.Round(point * step));
                // When rounding lands on the same index twice, that sample is added only once.
                if (index != lastIndex) { kept.Add(data[index]); lastIndex = index; }
            }
            // The last sample is added if it was not picked, so the trace still reaches the newest
            // point.
            if (!ReferenceEquals(kept[kept.Count - 1], data[data.Count - 1])) kept.Add(data[data.Count - 1]);
            return kept;
        }
    }
}
