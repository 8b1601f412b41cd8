/*
 * Sends the selected board parameters to the board as SET lines. Every non-new grid row is
 * validated first, even when nothing ends up selected. If the command path is available, the
 * update time is stamped once. Each selected row is then recorded in lastBoardParameters and
 * written, with a 500 ms pause before the next. SaveNamingSettings runs only after the last row
 * has gone out.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Drawing.Printing;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace WaterRocketGroundStation
{
    public partial class MainFormV2 : StationForm
    {
        private async Task SendBoardParameters()
        {
            foreach (DataGridViewRow row in boardParameterGrid.Rows)
            {
                if (!row.IsNewRow)
                {
                    ValidateBoardParameterRow(row.Index);
                }
            }
            List<DataGridViewRow> selected = SelectedBoardParameterRows();
            if (selected.Count == 0)
            {
                return;
            }
            if (!BoardParameterCommandAvailable())
            {
                throw new InvalidOperationException("命令发送软件/串口不可用");
            }
            lastBoardUpdateUtc = DateTime.UtcNow;
            foreach (DataGridViewRow row in selected)
            {
                string assignment = BoardParameterAssignment(row);
                // Key and value are the first two '='-separated parts, so when two rows share a
                // key the later row's value is the one kept.
                lastBoardParameters[assignment.Split('=')[0]] = assignment.Split('=')[1];
                WriteLine("SET " + assignment);
                await Task.Delay(500);
            }
            SaveNamingSettings();
        }

    }
}
