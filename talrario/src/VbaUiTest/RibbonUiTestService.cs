using System;
using System.Drawing;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Automation;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace vba_uitest
{
    /// <summary>
    /// Works an Office/WPS ribbon through the framework's UI Automation: finds the host window of
    /// the given process, the tab (and for click the button), shows a red frame around the target,
    /// then clicks it with window messages. It does not move the mouse, read back or retry. Where
    /// UI Automation cannot run it answers with its own failure JSON.
    /// </summary>
    internal sealed class RibbonUiTestService
    {
        private const int WmLButtonDown = 0x0201, WmLButtonUp = 0x0202, MkLButton = 0x0001;

        [DllImport("user32.dll")] private static extern bool PostMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")] private static extern bool ScreenToClient(IntPtr window, ref Point point);
        [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr window);

        internal JObject Execute(JObject request)
        {
            try { return Run(request); }
            catch (Exception ex) when (ex is FileNotFoundException || ex is TypeLoadException || ex is DllNotFoundException || ex is EntryPointNotFoundException || ex is NotImplementedException || ex is PlatformNotSupportedException)
            {
                return Result(request, false, "ui_automation_unavailable", "本机无法使用 UI Automation/窗口消息，未执行功能区操作：" + ex.Message);
            }
        }

        // Kept apart so that a missing UI Automation assembly fails when this method is compiled,
        // inside Execute's handler.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private JObject Run(JObject request)
        {
            string action = (string)request["action"], title = (string)request["windowTitle"], ribbonName = (string)request["ribbonName"];
            int pid = (int)request["processId"], highlightMs = (int?)request["highlightMs"] ?? 700;
            Condition windowCondition = new PropertyCondition(AutomationElement.ProcessIdProperty, pid);
            if (title != null) windowCondition = new AndCondition(windowCondition, new PropertyCondition(AutomationElement.NameProperty, title));
            var windows = AutomationElement.RootElement.FindAll(TreeScope.Children, windowCondition);
            if (windows.Count != 1) return Result(request, false, windows.Count == 0 ? "window_not_found" : "window_ambiguous", "进程 " + pid + " 的匹配窗口数为 " + windows.Count + "；可用 --window-title 指定精确标题。");
            AutomationElement window = windows[0], scope = window;
            if (ribbonName != null)
            {
                scope = window.FindFirst(TreeScope.Descendants, new PropertyCondition(AutomationElement.NameProperty, ribbonName));
                if (scope == null) return Result(request, false, "ribbon_not_found", "未找到功能区容器 " + ribbonName + "。");
            }
            var tab = scope.FindFirst(TreeScope.Descendants, new AndCondition(new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.TabItem), new PropertyCondition(AutomationElement.NameProperty, (string)request["tab"])));
            if (tab == null) return Result(request, false, "tab_not_found", "未找到功能区标签 " + request["tab"] + "（按 UIA 名称匹配）。");
            if (action == "highlight") { Highlight(tab, highlightMs); return Result(request, true, "highlighted", "已标出标签，未点击。"); }
            if (request.Value<bool?>("activate") == true) SetForegroundWindow(new IntPtr(window.Current.NativeWindowHandle));
            Highlight(tab, highlightMs);
            Click(tab);
            if (action == "select-tab") return Result(request, true, "submitted", "已发送标签点击消息；未回读结果。");
            Thread.Sleep(300);
            AutomationElement container = scope;
            if (request["group"] != null)
            {
                container = scope.FindFirst(TreeScope.Descendants, new AndCondition(new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Group), new PropertyCondition(AutomationElement.NameProperty, (string)request["group"])));
                if (container == null) return Result(request, false, "group_not_found", "未找到功能区分组 " + request["group"] + "。");
            }
            var button = container.FindFirst(TreeScope.Descendants, new PropertyCondition(AutomationElement.NameProperty, (string)request["button"]));
            if (button == null) return Result(request, false, "button_not_found", "未找到按钮 " + request["button"] + "（按 UIA 名称匹配）。");
            Highlight(button, highlightMs);
            Click(button);
            return Result(request, true, "submitted", "已发送按钮点击消息；未回读结果。");
        }

        /// <summary>Posts a left click at the centre of the element to the nearest window that holds it.</summary>
        private static void Click(AutomationElement element)
        {
            var bounds = element.Current.BoundingRectangle;
            var holder = element;
            while (holder != null && holder.Current.NativeWindowHandle == 0) holder = TreeWalker.RawViewWalker.GetParent(holder);
            if (holder == null) throw new InvalidOperationException("目标没有可接收消息的窗口。");
            var window = new IntPtr(holder.Current.NativeWindowHandle);
            var point = new Point((int)(bounds.Left + bounds.Width / 2), (int)(bounds.Top + bounds.Height / 2));
            ScreenToClient(window, ref point);
            var position = new IntPtr((point.Y << 16) | (point.X & 0xFFFF));
            PostMessage(window, WmLButtonDown, new IntPtr(MkLButton), position);
            PostMessage(window, WmLButtonUp, IntPtr.Zero, position);
        }

        /// <summary>A red frame around the element for the given time, shown without taking focus.</summary>
        private static void Highlight(AutomationElement element, int milliseconds)
        {
            var bounds = element.Current.BoundingRectangle;
            var area = new Rectangle((int)bounds.Left - 3, (int)bounds.Top - 3, (int)bounds.Width + 6, (int)bounds.Height + 6);
            using (var frame = new HighlightFrame(area))
            {
                frame.Show();
                var until = DateTime.UtcNow.AddMilliseconds(milliseconds);
                while (DateTime.UtcNow < until) { Application.DoEvents(); Thread.Sleep(20); }
                frame.Close();
            }
        }

        private static JObject Result(JObject request, bool ok, string status, string message)
        {
            return new JObject { ["ok"] = ok, ["branch"] = "ribbon", ["action"] = request["action"], ["status"] = status, ["message"] = message, ["processId"] = request["processId"], ["tab"] = request["tab"], ["button"] = request["button"], ["safeToRetry"] = false };
        }

        private sealed class HighlightFrame : Form
        {
            internal HighlightFrame(Rectangle area)
            {
                FormBorderStyle = FormBorderStyle.None;
                ShowInTaskbar = false;
                TopMost = true;
                StartPosition = FormStartPosition.Manual;
                BackColor = Color.Red;
                Bounds = area;
                var region = new Region(new Rectangle(0, 0, area.Width, area.Height));
                region.Exclude(new Rectangle(3, 3, Math.Max(0, area.Width - 6), Math.Max(0, area.Height - 6)));
                Region = region;
            }

            protected override bool ShowWithoutActivation => true;
        }
    }
}
