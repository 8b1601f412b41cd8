/*
 * Sends a batch of board command lines and, only when every line was accepted, shows an orange
 * waiting notice and holds for 1.8 seconds before returning true; a rejected batch returns false
 * at once without touching the label.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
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
        async Task<bool> SendBoardParameterCommands(List<string> commands, string description)
        {
            bool allAccepted = SendBoardCommandLines(commands);
            if (!allAccepted) return false;
            try
            {
                communicationSoftwareState.Text = "外部通讯软件：" + description + "（发送后等待板卡回传）";
                communicationSoftwareState.ForeColor = Color.Orange;
                // A failure while setting the label or waiting is swallowed by the empty catch, so
                // an accepted batch still returns true.
                await Task.Delay(1800);
            }
            catch { }
            return true;
        }

    }
}
