/*
 * Handles the send-text button: the text is encoded into a frame before anything on screen
 * changes, then the button is locked and shows progress for 700 ms, the text box is rechecked and
 * the frame is sent. The button and commandState then show either success or a lost connection,
 * depending on SendBoardFrame's result. Argument errors from encoding or the recheck go only to
 * commandState. The finally block re-enables the button and, 1.2 seconds later, restores its idle
 * caption.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace WaterRocketGroundStation
{
    public partial class MainFormV2 : StationForm
    {
        private async void SendCustomBoardText(object sender, EventArgs e)
        {
            try
            {
                // Encoding runs before the button is disabled, so an ArgumentException here
                // changes only commandState apart from the finally block.
                byte[] frame = EncodeCustomBoardText(customTextBox.Text);
                customTextButton.Enabled = false;
                customTextButton.Text = "发送中…";
                customTextButton.BackColor = System.Drawing.Color.Wheat;
                commandState.Text = "文字指令发送中…";
                commandState.ForeColor = System.Drawing.Color.SteelBlue;
                await System.Threading.Tasks.Task.Delay(700);
                if (string.IsNullOrWhiteSpace(customTextBox.Text))
                    throw new ArgumentException("发送过程中不能清空文字指令。");
                if (SendBoardFrame(frame, "文字指令：" + customTextBox.Text))
                {
                    customTextButton.Text = "已发送";
                    customTextButton.BackColor = System.Drawing.Color.LightGreen;
                    commandState.Text = "文字指令已发送，等待电路板新状态刷新。";
                    commandState.ForeColor = System.Drawing.Color.Black;
                }
                else
                {
                    customTextButton.Text = "连接已断开";
                    customTextButton.BackColor = System.Drawing.Color.LightSalmon;
                    commandState.Text = "文字指令未发送：外部命令连接已断开。";
                    commandState.ForeColor = System.Drawing.Color.OrangeRed;
                }
            }
            catch (ArgumentException ex)
            {
                commandState.Text = ex.Message;
                commandState.ForeColor = System.Drawing.Color.OrangeRed;
            }
            finally
            {
                customTextButton.Enabled = true;
                await System.Threading.Tasks.Task.Delay(1200);
                // The caption is reset only if it still shows one of the two final results, so a
                // caption set by another click during the 1.2 s wait is left alone.
                if (customTextButton.Text == "已发送" || customTextButton.Text == "连接已断开")
                {
                    customTextButton.Text = "发送文字";
                    customTextButton.BackColor = System.Drawing.Color.LightSkyBlue;
                }
            }
        }

    }
}
