/*
 * Builds and runs the central controller's window. The window holds a flow panel, whose native
 * handle is passed to the Monitor for the camera tiles, and a status strip, whose label is
 * published as NumMachineLinker.timeLabel. The Monitor is created and started in the Load handler
 * and stopped once the window has closed.
 */
using NumMachine;
using parkMonitor.language;
using System;
using System.Windows.Forms;

namespace parkMonitor
{
    static class Program
    {
        /// <summary>
        /// 中控端入口：打开主窗口
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.Run(CreateMainWindow());
        }

        /// <summary>
        /// 主窗口：号牌机画面面板与时间状态栏；载入后启动系统，关闭时停止
        /// </summary>
        internal static Form CreateMainWindow()
        {
            Form form = new Form
            {
                Text = Language.ins.autoPackSys + " " + Language.ins.centralPort,
                Width = 800,
                Height = 600
            };
            FlowLayoutPanel panel = new FlowLayoutPanel { Dock = DockStyle.Fill };
            StatusStrip statusStrip = new StatusStrip();
            // The static label is set before Load fires, so it already exists when the Monitor
            // starts.
            NumMachineLinker.timeLabel = new ToolStripStatusLabel();
            statusStrip.Items.Add(NumMachineLinker.timeLabel);
            form.Controls.Add(panel);
            form.Controls.Add(statusStrip);
            form.Load += (sender, e) =>
            {
                Monitor.Monitor.ins = new Monitor.Monitor(panel.Handle);
                Monitor.Monitor.ins.Start();
            };
            form.FormClosed += (sender, e) => Monitor.Monitor.ins.Stop();
            return form;
        }
    }
}
