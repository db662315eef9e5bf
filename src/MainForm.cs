/*
 * Runs the program's single borderless window, whose title bar and buttons are drawn by the page
 * inside a WebView2. InitWeb maps three local folders to virtual hosts, loads the page and turns
 * each posted object into a PageMessage event, while Js runs script in the page only once Ready is
 * set. Placement, maximize, fullscreen and dragging are handled on the form; fullscreen keeps the
 * earlier state and bounds so that leaving it and SavedBounds can use them. Closing only hides the
 * window unless AllowClose was called first or Windows is shutting down, and WM_HOTKEY messages
 * surface as HotKey with their id.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Chiri {
    /// <summary>唯一的窗口：没有边框，标题栏、按钮都画在网页里。</summary>
    sealed class MainForm : Form {
        public readonly WebView2 Web = new WebView2 { Dock = DockStyle.Fill };
        public bool Ready;
        public event Action<Dictionary<string, object>> PageMessage;
        public event Action<int> HotKey;
        public event Action CloseClicked;
        public event Action<bool> FullscreenChanged;
        bool allowClose, fullscreen;
        FormWindowState stateBeforeFull;
        Rectangle boundsBeforeFull;

        public static string AppDir { get { return AppDomain.CurrentDomain.BaseDirectory; } }

        public MainForm() {
            Text = Store.Name;
            FormBorderStyle = FormBorderStyle.None;
            MinimumSize = new Size(720, 480);
            BackColor = Color.FromArgb(36, 26, 20);
            // A missing or unreadable icon file leaves the default icon.
            try { Icon = new Icon(Path.Combine(AppDir, "app.ico")); } catch { }
            Controls.Add(Web);
        }

        // ---------------------------------------------------------- 网页

        public async Task InitWeb(string userDataFolder) {
            var env = await CoreWebView2Environment.CreateAsync(null, userDataFolder);
            await Web.EnsureCoreWebView2Async(env);
            var core = Web.CoreWebView2;
            core.SetVirtualHostNameToFolderMapping("app.chiri", Path.Combine(AppDir, "web"), CoreWebView2HostResourceAccessKind.Allow);
            core.SetVirtualHostNameToFolderMapping("scenery.chiri", Store.Scenery, CoreWebView2HostResourceAccessKind.Allow);
            core.SetVirtualHostNameToFolderMapping("bing.chiri", Store.Cache, CoreWebView2HostResourceAccessKind.Allow);
            core.WebMessageReceived += (s, e) => {
                Dictionary<string, object> m;
                // Messages that aren't valid JSON or aren't objects, such as a posted bare string,
                // are dropped without raising PageMessage.
                try { m = Json.Obj(Json.Parse(e.WebMessageAsJson)); } catch { return; }
                if (m != null) PageMessage?.Invoke(m);
            };
            core.Navigate("https://app.chiri/index.html");
        }

        public void Js(string script) {
            // Fire and forget: the script's result and errors are discarded, and calls made before
            // Ready is set are dropped rather than queued.
            if (Ready && Web.CoreWebView2 != null) _ = Web.CoreWebView2.ExecuteScriptAsync(script);
        }

        // ---------------------------------------------------------- 位置

        public void PlaceWindow(int[] b, bool max) {
            // b holds x, y, width and height, the order SavedBounds returns; any other shape falls
            // back to the centered default.
            var r = b != null && b.Length == 4 ? new Rectangle(b[0], b[1], b[2], b[3]) : Rectangle.Empty;
            // 保存的位置得还在某块屏幕上，不然换了显示器就找不回窗口
            if (r.Width > 0 && r.Height > 0 && Screen.AllScreens.Any(s => s.WorkingArea.IntersectsWith(r))) {
                StartPosition = FormStartPosition.Manual;
                Bounds = r;
            } else {
                var wa = Screen.PrimaryScreen.WorkingArea;
                StartPosition = FormStartPosition.CenterScreen;
                // For example, a 1024×600 work area gives a 1024×600 window instead of 1100×720.
                Size = new Size(Math.Min(1100, wa.Width), Math.Min(720, wa.Height));
            }
            if (max) WindowState = FormWindowState.Maximized;
        }

        public int[] SavedBounds() {
            // While fullscreen this reports the bounds from before it, and while maximized or
            // minimized the restore size, so the saved rectangle is a normal window's.
            var r = fullscreen ? boundsBeforeFull : WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            return new[] { r.X, r.Y, r.Width, r.Height };
        }

        // ---------------------------------------------------------- 显示 / 收起

        public void ShowMain() {
            Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
            Js("ZM.show()");
        }

        public void HideMain() {
            Hide();
            Js("ZM.hide()");
        }

        public void Toggle() {
            if (Visible && WindowState != FormWindowState.Minimized) HideMain(); else ShowMain();
        }

        /// <summary>一轮结束时把窗口端到最前面，但不一直压着别的窗口。</summary>
        public void Peek() {
            ShowMain();
            TopMost = true;
            TopMost = false;
        }

        public void SetZoom(double scale, bool auto) {
            // 自动：跟着系统的缩放走；不自动：只按设置里的倍数，不管系统缩放
            float dpi;
            using (var g = CreateGraphics()) dpi = g.DpiX;
            double z = scale > 0 ? scale : 1;
            // At 144 DPI, scale 1 with auto off gives 1 × 96 / 144 ≈ 0.67, cancelling the system's
            // 150 % so the page keeps its 100 % size; with auto on it stays 1. A scale of 0 or
            // less counts as 1.
            Web.ZoomFactor = auto ? z : z * 96 / dpi;
        }

        public void ToggleZoom() {
            if (fullscreen) return;
            // 无边框的窗口最大化会盖住任务栏，所以限制在工作区里
            MaximizedBounds = Screen.FromControl(this).WorkingArea;
            WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
        }

        public void ToggleFullscreen() {
            fullscreen = !fullscreen;
            if (fullscreen) {
                stateBeforeFull = WindowState;
                boundsBeforeFull = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
                // The window is made normal before taking the whole screen's bounds, which cover
                // the taskbar unlike ToggleZoom's work-area maximize; leaving restores the bounds
                // first and then the earlier state.
                WindowState = FormWindowState.Normal;
                Bounds = Screen.FromControl(this).Bounds;
            } else {
                Bounds = boundsBeforeFull;
                WindowState = stateBeforeFull;
            }
            FullscreenChanged?.Invoke(fullscreen);
        }

        public void BeginDrag() {
            if (WindowState == FormWindowState.Maximized) return;
            // 让系统以为按在了标题栏上，它来负责拖动
            Native.ReleaseCapture();
            Native.SendMessage(Handle, Native.WM_NCLBUTTONDOWN, (IntPtr)Native.HTCAPTION, IntPtr.Zero);
        }

        public void AllowClose() { allowClose = true; }

        protected override void OnFormClosing(FormClosingEventArgs e) {
            // 叉掉只是藏起来；真的关掉要先 AllowClose，或者是 Windows 要关机
            if (!allowClose && e.CloseReason != CloseReason.WindowsShutDown) {
                e.Cancel = true;
                HideMain();
                // CloseClicked is raised after the window is already hidden.
                CloseClicked?.Invoke();
                return;
            }
            base.OnFormClosing(e);
        }

        protected override void WndProc(ref Message m) {
            // WParam carries the id the hotkey was registered with; the message still goes on to
            // the base handler.
            if (m.Msg == Native.WM_HOTKEY) HotKey?.Invoke(m.WParam.ToInt32());
            base.WndProc(ref m);
        }

        public static void OpenUrl(string url) {
            // Explorer opens the quoted URL with its default handler; failure to start it is
            // ignored.
            try { Process.Start("explorer.exe", "\"" + url + "\""); } catch { }
        }
    }
}
