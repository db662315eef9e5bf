/*
 * Runs a Windows tray app whose interface is a web page hosted in WebView2. Run wires together the
 * focus timer, tray icon, hotkeys, named events and page messages, then starts the message loop.
 * The page sends messages that Handle dispatches on their type field, and the app answers by
 * calling ZM.* script functions through main.Js. Settings, window bounds and a DPAPI-protected
 * room token live in one state dictionary saved to state.json, while rounds, diaries and data go
 * through Store. Timer events drive the tray badge, page updates and room status posts; background
 * loops find newer builds, and the installer is checked by SHA-256 before the app hands over to
 * it. Quit, update handover, WebView2 failure and an outside window close all end in Shutdown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Chiri {
    sealed class ChiriApp {
        /// <summary>
        /// Version checks and installer downloads share this client; the 30-minute timeout has to
        /// cover a slow installer download streamed in InstallUpdate.
        /// </summary>
        static readonly HttpClient updHttp = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
        /// <summary>
        /// Used only by the long-poll in ReleaseLoop. The 75-second timeout bounds one wait
        /// request, and a timeout lands in that loop's catch, which backs off and polls again.
        /// </summary>
        static readonly HttpClient waitHttp = new HttpClient { Timeout = TimeSpan.FromSeconds(75) };
        /// <summary>
        /// Extra entropy for ProtectedData in both LoadState and SaveState. Changing it makes
        /// previously saved tokens fail to decrypt, which LoadState turns into an empty token.
        /// </summary>
        static readonly byte[] Entropy = System.Text.Encoding.UTF8.GetBytes("chiri-room-token");
        readonly MainForm main = new MainForm();
        readonly FocusTimer timer = new FocusTimer();
        readonly NotifyIcon tray = new NotifyIcon();
        readonly ContextMenuStrip menu = new ContextMenuStrip();
        /// <summary>
        /// The focus timer gets its Tick calls from this one-second UI timer, so they run on the
        /// window thread.
        /// </summary>
        readonly System.Windows.Forms.Timer ticker = new System.Windows.Forms.Timer { Interval = 1000 };
        /// <summary>
        /// Posts the timer status to the room every 30 seconds; ApplyRoom starts it only when the
        /// room is ready, and logout or shutdown stops it.
        /// </summary>
        readonly System.Windows.Forms.Timer roomBeat = new System.Windows.Forms.Timer { Interval = 30000 };
        readonly Room room;
        readonly bool startHidden;
        /// <summary>
        /// Kept as fields so RefreshMenu can change their text, visibility and checks each time the
        /// menu opens.
        /// </summary>
        ToolStripMenuItem updItem, openItem, timerItem, stopItem, statItem, loginItem;

        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        static string LocalDir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Chiri"); } }
        static string StateFile { get { return Path.Combine(LocalDir, "state.json"); } }

        /// <summary>
        /// state is the whole state.json object and stays null until LoadState runs, which
        /// SaveState checks. config is the settings object the page sends, written back under
        /// "config" on every save.
        /// </summary>
        Dictionary<string, object> state, config = new Dictionary<string, object>();
        /// <summary>
        /// Held decrypted in memory only; SaveState writes just its protected Base64 form.
        /// </summary>
        string token = "";
        /// <summary>
        /// In-memory copy of the recorded rounds, loaded from Store at start and appended in
        /// TimerEnded. It feeds the boot payload, the menu's daily totals and room uploads.
        /// </summary>
        List<object> roundLog = new List<object>();
        /// <summary>
        /// Null until CheckUpdate finds a newer build. It is both the payload for ZM.update and the
        /// source InstallUpdate downloads from.
        /// </summary>
        Dictionary<string, object> updateFound;
        /// <summary>
        /// The build already announced by balloon, so repeated checks for the same build show the
        /// tip only once.
        /// </summary>
        int notifiedBuild;
        /// <summary>
        /// updating blocks overlapping checks and installs. quitting stops both update loops and
        /// makes Quit and the FormClosed handler run Shutdown only once.
        /// </summary>
        bool updating, quitting;
        bool[] hotKeyOK = { true, true };                                // [0] Alt+J [1] Alt+Shift+J，是否注册成功
        IntPtr trayIconHandle = IntPtr.Zero;
        /// <summary>
        /// Signature of what the tray badge last showed; UpdateTray redraws the icon only when it
        /// changes.
        /// </summary>
        string traySig = "";
        Icon appIconSmall;

        /// <summary>
        /// The room reads the token through a getter and writes it back through a callback that
        /// turns null into empty and persists the state at once.
        /// </summary>
        public ChiriApp(bool hidden) {
            startHidden = hidden;
            room = new Room("https://focus-room.example", () => token, t => { token = t ?? ""; SaveState(); });
        }

        /// <summary>
        /// Config values come from JSON, so numbers arrive as double and flags as bool. A missing
        /// key or a value of another type falls back to the default.
        /// </summary>
        double CfgNum(string k, double d) { object v = Json.Get(config, k); return v is double ? (double)v : d; }
        bool CfgBool(string k, bool d) { object v = Json.Get(config, k); return v is bool ? (bool)v : d; }
        string CfgStr(string k) { return Json.Get(config, k) as string ?? ""; }
        /// <summary>
        /// Default lengths are 25 minutes for focus, 5 for short and 15 for any other kind. Each
        /// can be overridden by a config key named after the kind.
        /// </summary>
        double MinutesFor(string k) { return CfgNum(k, k == "focus" ? 25 : k == "short" ? 5 : 15); }

        // ---------------------------------------------------------- 启动

        public void Run() {
            // Storage is prepared before anything reads rounds or the page asks for its data.
            Store.Init();
            Store.Ensure();
            Directory.CreateDirectory(LocalDir);
            // Temp folders left by earlier updates are cleared before a new download can create
            // another one.
            CleanUpdateLeftovers();
            roundLog = Store.Rounds();
            // LoadState has to run before PlaceWindow, ApplyRoom and any SaveState, because all of
            // them read state or config.
            LoadState();
            BuildTray();

            // OnTick only repaints the tray. OnChange also pushes state to the page and the room,
            // and OnEnd records finished rounds.
            timer.OnTick += UpdateTray;
            timer.OnChange += TimerChanged;
            timer.OnEnd += TimerEnded;
            ticker.Tick += (s, e) => timer.Tick();
            ticker.Start();
            roomBeat.Tick += (s, e) => RoomStatus();

            main.PageMessage += Handle;
            // Hotkey id 1 (Alt+J) shows or hides the window; any other id toggles the timer.
            main.HotKey += id => { if (id == 1) main.Toggle(); else ToggleTimer(); };
            main.CloseClicked += CloseHint;
            main.FullscreenChanged += on => main.Js("ZM.fullscreen(" + (on ? "true" : "false") + ")");
            // A close coming from outside shuts down with closing=true, so Shutdown does not try
            // to close the form a second time. quitting guards against running shutdown twice.
            main.FormClosed += (s, e) => { if (!quitting) { quitting = true; Shutdown(true); } };

            // Bounds are restored before the handle exists so the window appears where it was
            // left. A missing bounds entry reaches PlaceWindow as null.
            main.PlaceWindow(IntList(Json.Get(state, "bounds")), Json.Bool(state, "max", false));
            // Hotkey registration, the event thread's BeginInvoke and later script calls all need
            // real handles, even while the window stays hidden.
            _ = main.Handle;          // 先把窗口句柄造好
            _ = main.Web.Handle;
            RegisterHotKeys();
            ListenEvents();
            ApplyRoom();
            UpdateTray();

            // StartWeb is async void and returns at its first await, so the window can show and
            // the update loop can start while WebView2 initialises.
            StartWeb();
            if (!startHidden) main.ShowMain();   // 开机自启时留在后台
            UpdateLoop();

            // Blocks until Application.Exit in Shutdown ends the loop.
            Application.Run();                  // 到这里才开启消息泵
        }

        /// <summary>
        /// Initialises WebView2 with its user data under the local app folder. Any failure ends the
        /// app, because there is no interface without it.
        /// </summary>
        async void StartWeb() {
            try { await main.InitWeb(Path.Combine(LocalDir, "WebView2")); }
            catch (WebView2RuntimeNotFoundException) {
                if (MessageBox.Show("迟日用 Microsoft Edge WebView2 显示界面，这台电脑上还没有安装。点「确定」打开微软的下载页面，安装完成后重新打开迟日。",
                        "需要安装 WebView2", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) == DialogResult.OK)
                    MainForm.OpenUrl("https://go.microsoft.com/fwlink/p/?LinkId=2124703");
                // quitting is set before Shutdown so the FormClosed handler, raised by the close
                // inside Shutdown, does not start a second shutdown.
                quitting = true; Shutdown(closing: false);
            } catch (Exception e) {
                MessageBox.Show("界面加载失败：" + Util.Message(e), "迟日", MessageBoxButtons.OK, MessageBoxIcon.Error);
                quitting = true; Shutdown(closing: false);
            }
        }

        // ---------------------------------------------------------- 状态

        void LoadState() {
            // A missing or unparsable state file leaves state null, and the next line replaces it
            // with an empty object.
            try { state = Json.Obj(Json.Parse(File.ReadAllText(StateFile, Util.UTF8))); } catch { }
            state = state ?? new Dictionary<string, object>();
            config = Json.Obj(Json.Get(state, "config")) ?? new Dictionary<string, object>();
            try {
                string enc = Json.Str(state, "token");
                // The token is Base64 of DPAPI-protected UTF-8 bytes, scoped to the current
                // Windows user. Any decoding or decryption failure just leaves the app logged out.
                if (enc != "")
                    token = System.Text.Encoding.UTF8.GetString(ProtectedData.Unprotect(
                        Convert.FromBase64String(enc), Entropy, DataProtectionScope.CurrentUser));
            } catch { token = ""; }
        }

        /// <summary>
        /// Writes config, the protected token and, when the window exists and is not minimized, its
        /// bounds and maximized flag, then replaces state.json atomically. Errors are swallowed, so
        /// saving never interrupts the caller.
        /// </summary>
        void SaveState() {
            if (state == null) return;
            try {
                state["config"] = config;
                state["token"] = token == ""
                    ? ""
                    : Convert.ToBase64String(ProtectedData.Protect(
                        System.Text.Encoding.UTF8.GetBytes(token), Entropy, DataProtectionScope.CurrentUser));
                // A minimized window has no useful bounds, so the last saved ones are kept.
                if (main.IsHandleCreated && main.WindowState != FormWindowState.Minimized) {
                    // Stored as doubles, matching what the JSON parser produces when IntList reads
                    // them back.
                    state["bounds"] = main.SavedBounds().Select(x => (object)(double)x).ToList();
                    state["max"] = main.WindowState == FormWindowState.Maximized;
                }
                Util.WriteAtomic(StateFile, Json.Stringify(state));
            } catch { }
        }

        /// <summary>
        /// Turns a JSON array into ints, using 0 for any element that is not a number. When
        /// Json.Arr gives null, the result is null too.
        /// </summary>
        static int[] IntList(object o) {
            var l = Json.Arr(o);
            return l?.Select(x => x is double ? (int)(double)x : 0).ToArray();
        }

        // ---------------------------------------------------------- 网页 → 应用

        void Handle(Dictionary<string, object> m) {
            // Each message from the page carries a type field; types not listed here are ignored.
            switch (Json.Str(m, "type", "")) {
                case "ready":
                    // Ready gates later pushes to the page (PushUpdate, RoomPush, SavePending), so
                    // nothing is sent before the page has booted.
                    main.Ready = true;
                    var boot = new Dictionary<string, object> {
                        ["data"] = Store.LoadData(), ["diaries"] = Store.Diaries(),
                        ["rounds"] = roundLog, ["timer"] = timer.State(),
                        ["images"] = Store.Images(), ["bing"] = Bing.List(),
                        ["login"] = AutoStart,
                    };
                    main.Js("ZM.boot(" + Json.Stringify(boot) + ")");
                    // A hidden or minimized window, as after an autostart launch, tells the page
                    // it starts hidden.
                    if (!main.Visible || main.WindowState == FormWindowState.Minimized)
                        main.Js("ZM.hide()");
                    // An update found before the page was ready is delivered now.
                    PushUpdate();
                    break;
                // A message without a string text is dropped. A failed write is shown to the user
                // instead of being swallowed.
                case "saveData": { var t = Json.Get(m, "text") as string;
                    if (t != null) try { Store.SaveData(t); } catch (Exception e) { SaveFailed(e); } } break;
                case "saveDiary": { var d = Json.Get(m, "date") as string;
                    if (d != null) { var t = Json.Get(m, "text") as string;
                        if (t != null) try { Store.SaveDiary(d, t); } catch (Exception e) { SaveFailed(e); } } } break;
                case "config":
                    // The config message replaces the whole config with every field except type
                    // and nulls. A key the page leaves out therefore falls back to its default.
                    config = m.Where(kv => kv.Key != "type" && kv.Value != null)
                              .ToDictionary(kv => kv.Key, kv => kv.Value);
                    SaveState();
                    // ApplyRoom rereads roomOn and roomURL, so a changed room address takes effect
                    // immediately.
                    ApplyRoom();
                    main.SetZoom(CfgNum("uiScale", 1), CfgBool("autoScale", true));
                    break;
                case "timer": TimerAction(m); break;
                case "close": main.HideMain(); CloseHint(); break;          // 关窗口只收起到托盘
                case "minimize": main.WindowState = FormWindowState.Minimized; break;
                case "quit": Quit(); break;
                case "update":
                    if (Json.Str(m, "action", "") == "install") InstallUpdate();
                    break;
                case "drag": main.BeginDrag(); break;
                case "zoom": main.ToggleZoom(); break;
                case "fullscreen": main.ToggleFullscreen(); break;
                case "open":
                    string url = Json.Str(m, "url", "");
                    // A url takes precedence. Otherwise what picks the scenery or journal folder,
                    // and any other value opens the data folder.
                    if (url != "") { MainForm.OpenUrl(url); break; }
                    string what = Json.Str(m, "what", "");
                    OpenFolder(what == "scenery" ? Store.Scenery
                              : what == "journal" ? Store.Journal : Store.Dir);
                    break;
                case "images": main.Js("ZM.images(" + Json.Stringify(Store.Images()) + ")"); break;
                case "bing": RefreshBing(); break;
                case "export": Export(Json.Str(m, "name", ""), Json.Str(m, "text", "")); break;
                case "login": ToggleLogin(); break;
                // Always answers with an empty list.
                case "activity": main.Js("ZM.activity([])"); break;
                case "room": RoomAction(m); break;
                case "copy":
                    try {
                        string t = Json.Str(m, "text", "");
                        // An empty text clears the clipboard. Clipboard exceptions are ignored.
                        if (t == "") Clipboard.Clear();
                        else Clipboard.SetText(t);
                    } catch { }
                    break;
            }
        }

        /// <summary>
        /// The message box is owned by the window only when the window is visible; otherwise it is
        /// shown without an owner.
        /// </summary>
        void SaveFailed(Exception e) {
            MessageBox.Show(main.Visible ? main : null, Util.Message(e),
                "保存失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        /// <summary>
        /// The folder is created first so explorer always has something to open, and the path is
        /// quoted so spaces survive.
        /// </summary>
        static void OpenFolder(string path) { try { Directory.CreateDirectory(path); Process.Start("explorer.exe", "\"" + path + "\""); } catch { } }

        /// <summary>
        /// Writes to the desktop using only the file-name part of name, so any directory part is
        /// dropped. Explorer then opens with the new file selected.
        /// </summary>
        void Export(string name, string text) {
            if (name == "") return;
            try {
                string p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Path.GetFileName(name));
                File.WriteAllText(p, text, Util.UTF8);
                Process.Start("explorer.exe", "/select,\"" + p + "\"");
                main.Js("ZM.toast('已导出到桌面')");
            } catch (Exception e) { SaveFailed(e); }
        }

        /// <summary>
        /// Sends whatever Bing.Refresh returns to the page once the refresh completes.
        /// </summary>
        async void RefreshBing() {
            var list = await Bing.Refresh();
            main.Js("ZM.bing(" + Json.Stringify(list) + ")");
        }

        // ---------------------------------------------------------- 开机自启

        static bool AutoStart {
            // Autostart counts as on when a Chiri value exists under the current user's Run key. A
            // registry error reads as off.
            get {
                try { using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey)) return k?.GetValue("Chiri") != null; }
                catch { return false; }
            }
        }

        /// <summary>
        /// Flips the Run entry and then reports the actual registry state to the page, so the page
        /// stays correct even when the change failed.
        /// </summary>
        void ToggleLogin() {
            try {
                using (var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunKey)) {
                    // The launch command adds --hidden, so an autostart run stays in the tray.
                    if (AutoStart) k.DeleteValue("Chiri", false);
                    else k.SetValue("Chiri", "\"" + Application.ExecutablePath + "\" --hidden");
                }
            } catch (Exception e) { MessageBox.Show(Util.Message(e), "设置失败", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            main.Js("ZM.login(" + (AutoStart ? "true" : "false") + ")");
        }

        // ---------------------------------------------------------- 自动更新

        DateTime lastUpdateCheck = DateTime.MinValue;

        /// <summary>
        /// Activation and resume-from-sleep checks (the resume one after 5 seconds) are hooked at
        /// once. After an 8-second delay the release long-poll starts, and the 30-minute periodic
        /// check begins.
        /// </summary>
        async void UpdateLoop() {
            main.Activated += (s, e) => CheckUpdateSoon();
            // BeginInvoke runs the resume check on the window's thread, whatever thread raises the
            // power event.
            Microsoft.Win32.SystemEvents.PowerModeChanged +=
                (s, e) => { if (e.Mode == Microsoft.Win32.PowerModes.Resume) main.BeginInvoke(new Action(() => CheckUpdateSoon(5000))); };
            await Task.Delay(8000);
            ReleaseLoop();                              // 上线通知：迟日还在运行就会收到发布消息，不是每 30 分钟
            // Ends only when quitting is set. CheckUpdate catches its own exceptions, so the loop
            // keeps going.
            while (!quitting) { await CheckUpdate(); await Task.Delay(TimeSpan.FromMinutes(30)); }
        }

        /// <summary>
        /// Long-polls the site for a newer build. Each request waits for a build above known, and a
        /// higher reply raises known and triggers a full CheckUpdate.
        /// </summary>
        async void ReleaseLoop() {
            int known = 16;                             // 本版 build
            int fails = 0;
            while (!quitting) {
                var site = room.SiteBase;
                // Without a site address there is nothing to wait on, so it retries once a minute.
                if (site == "") { await Task.Delay(60000); continue; }
                try {
                    var r = Json.Obj(Json.Parse(await waitHttp.GetStringAsync($"{site}/api/version/wait?build={known}")));
                    fails = 0;
                    int b = (int)Json.Num(r, "build");
                    if (b > known) { known = b; await CheckUpdate(); }
                } catch {
                    fails++;
                    // The backoff is 3·2^fails seconds capped at 60. That gives 6, 12, 24 and 48
                    // seconds for the first four failures, then 60 from the fifth on.
                    await Task.Delay(TimeSpan.FromSeconds(Math.Min(60, 3 * Math.Pow(2, Math.Min(fails, 5)))));
                }
            }
        }

        /// <summary>
        /// Throttles event-driven checks to one per 60 seconds. CheckUpdate stamps lastUpdateCheck
        /// itself, so a recent periodic check suppresses these too.
        /// </summary>
        async void CheckUpdateSoon(int delayMs = 0) {
            if ((DateTime.UtcNow - lastUpdateCheck).TotalSeconds <= 60) return;
            lastUpdateCheck = DateTime.UtcNow;      // 先写，避免接连两个事件并发地检查两次
            if (delayMs > 0) await Task.Delay(delayMs);
            await CheckUpdate();
        }

        /// <summary>
        /// Fetches version.json with a timestamp query so each request has a fresh URL. An update
        /// is recorded only when the win entry has a build above 16 plus an installer path and a
        /// hash.
        /// </summary>
        async Task CheckUpdate() {
            var site = room.SiteBase;
            if (site == "" || updating) return;
            lastUpdateCheck = DateTime.UtcNow;
            // Relative paths are joined to the site after escaping each segment, so a name with
            // spaces becomes %20 while the slashes and a fragment's # stay; absolute URLs pass through unchanged.
            string Abs(string p) => !p.StartsWith("/") ? p : site + string.Join("/", p.Split('/').Select(Uri.EscapeDataString)).Replace("%23", "#");
            try {
                var r = Json.Obj(Json.Parse(await updHttp.GetStringAsync($"{site}/version.json?t={Util.NowMs}")));
                var win = Json.Obj(Json.Get(r, "win"));
                if (win == null) return;
                int build = (int)Json.Num(win, "build");
                string exe = Json.Str(win, "exe");
                string sha = Json.Str(win, "sha256");
                if (build <= 16 || exe == "" || sha == "") return;   // 16 = 本版 build
                // Fields from the win entry win over the top-level ones. The hash is lowercased to
                // match the hex string InstallUpdate computes.
                updateFound = new Dictionary<string, object> {
                    ["version"] = Json.Str(win, "version", Json.Str(r, "version")),
                    ["build"] = (double)build,
                    ["date"] = Json.Str(win, "date", Json.Str(r, "date")),
                    ["notes"] = Json.Str(win, "notes", Json.Str(r, "notes")),
                    ["url"] = Abs(Json.Str(r, "url", "/#install")),
                    ["exe"] = Abs(exe),
                    ["sha256"] = sha.ToLowerInvariant(),
                    ["size"] = Json.Num(win, "size"),
                    ["current"] = "0.37",
                };
                PushUpdate();
                // The balloon appears once per build, and only when the window is hidden or
                // minimized.
                if (notifiedBuild != build && (!main.Visible || main.WindowState == FormWindowState.Minimized)) {
                    notifiedBuild = build;
                    try { tray.ShowBalloonTip(8000, "迟日 " + Json.Str(updateFound, "version") + " 可以更新了",
                        "点这里查看更新内容", ToolTipIcon.Info); } catch { }
                }
            } catch { }
        }

        /// <summary>
        /// Sends only once the page is ready; the ready handler calls this again to deliver
        /// anything found earlier.
        /// </summary>
        void PushUpdate() {
            if (updateFound != null && main.Ready) main.Js("ZM.update(" + Json.Stringify(updateFound) + ")");
        }

        void UpdateError(string msg) {
            main.Js("ZM.updateState(" + Json.Stringify(new Dictionary<string, object> { ["error"] = msg }) + ")");
        }

        /// <summary>
        /// Streams the installer into a fresh temp folder while hashing it, compares the SHA-256
        /// with the published one, saves pending page data, launches the installer and quits.
        /// updating is cleared on every failure path so a later attempt can run.
        /// </summary>
        async void InstallUpdate() {
            var info = updateFound;
            if (updating || info == null) return;
            string exe = Json.Str(info, "exe");
            string want = Json.Str(info, "sha256");
            if (exe == "" || want == "") { UpdateError("更新信息不完整，可以去官网下载新版"); return; }
            updating = true;
            // A random 8-hex-digit suffix keeps repeated downloads apart. CleanUpdateLeftovers
            // later removes these folders by their prefix.
            string dir = Path.Combine(Path.GetTempPath(), "chiri-update-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            string file = Path.Combine(dir, "ChiriSetup.exe");
            string got;
            try {
                Directory.CreateDirectory(dir);
                using (var resp = await updHttp.GetAsync(exe, HttpCompletionOption.ResponseHeadersRead)) {
                    if (!resp.IsSuccessStatusCode) throw new Exception($"服务器返回 {(int)resp.StatusCode}");
                    // Falls back to the size from version.json when the server sends no
                    // Content-Length. With neither, progress stays at 0.
                    long total = resp.Content.Headers.ContentLength ?? (long)Json.Num(info, "size");
                    using (var src = await resp.Content.ReadAsStreamAsync())
                    using (var dst = File.Create(file))
                    using (var sha = SHA256.Create()) {
                        var buf = new byte[81920];
                        long n = 0; double shown = -1;
                        int k;
                        while ((k = await src.ReadAsync(buf, 0, buf.Length)) > 0) {
                            await dst.WriteAsync(buf, 0, k);
                            sha.TransformBlock(buf, 0, k, null, 0);
                            n += k;
                            // Capped at 0.99 until the hash is checked. Example: 5 MB of 10 MB
                            // gives 0.50.
                            double p = total > 0 ? Math.Min(0.99, (double)n / total) : 0;
                            // Pushes only when progress grows by at least one hundredth, so there
                            // are at most about a hundred script calls. The invariant culture
                            // keeps the decimal point a dot inside the script.
                            if (p - shown >= 0.01) { shown = p; main.Js("ZM.updateState({progress:" + p.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + "})"); }
                        }
                        sha.TransformFinalBlock(new byte[0], 0, 0);
                        // Lowercase hex, matching the lowercased sha256 stored in updateFound.
                        got = string.Concat(sha.Hash.Select(x => x.ToString("x2")));
                    }
                }
            } catch (Exception e) { updating = false; UpdateError("下载没成功：" + Util.Message(e) + "，稍后再试"); return; }
            // On a mismatch the download is deleted and the app keeps running.
            if (got != want) {
                updating = false;
                try { Directory.Delete(dir, true); } catch { }
                UpdateError("下载的安装程序和服务器公布的校验值对不上，这次先不更新");
                return;
            }
            main.Js("ZM.updateState({restarting:true})");
            // Unsaved page data is pulled and written before the installer starts, because the app
            // shuts down right after.
            await SavePending();
            try { Process.Start(new ProcessStartInfo(file, "/S /RELAUNCH") { UseShellExecute = true }); }
            catch (Exception e) { updating = false; UpdateError("没能开始安装：" + Util.Message(e)); return; }
            await Task.Delay(800);
            quitting = true; Shutdown(closing: false);
        }

        /// <summary>
        /// Deletes temp update folders older than ten minutes and leaves younger ones alone. Any
        /// folder that cannot be deleted is skipped.
        /// </summary>
        static void CleanUpdateLeftovers() {
            try {
                foreach (var d in Directory.GetDirectories(Path.GetTempPath(), "chiri-update-*"))
                    if ((DateTime.Now - Directory.GetCreationTime(d)).TotalMinutes > 10) { try { Directory.Delete(d, true); } catch { } }
            } catch { }
        }

        // ---------------------------------------------------------- 揽间

        void ApplyRoom() {
            // Remembers the old base so that switching to a different room server clears the
            // token, uid and sync marker that belonged to it.
            var old = room.Base;
            room.On = CfgBool("roomOn", false);
            room.Url = CfgStr("roomURL");
            if (old != "" && old != room.Base) { room.Token = ""; room.Uid = ""; room.Synced = ""; }
            roomBeat.Stop();
            // When the room is off or not ready, the heartbeat stays stopped and the page receives
            // an empty room status.
            if (!room.Ready) { RoomPush(null, null); return; }
            roomBeat.Start();
            RoomStatus();
        }

        /// <summary>
        /// Posts the current timer snapshot. The reply goes through RoomGot like a room fetch, so
        /// it refreshes the page as well.
        /// </summary>
        async void RoomStatus() {
            if (!room.Ready) return;
            var body = new Dictionary<string, object> {
                ["state"] = timer.Kind, ["paused"] = timer.Paused, ["endAt"] = timer.State()["endAt"],
                ["remaining"] = timer.Left, ["total"] = timer.Total, ["client"] = "win", ["up"] = timer.Up,
            };
            RoomGot(await room.Call("POST", "/api/status", body, auth: true));
        }

        async void RoomFetch() {
            if (!room.Ready) { RoomPush(null, null); return; }
            RoomGot(await room.Call("GET", "/api/room", null, auth: true));
        }

        /// <summary>
        /// Shared handling for room replies. A 401 logs out. A good reply updates the uid and the
        /// rounds-sharing consent and, the first time for this server and user, uploads the whole
        /// round log.
        /// </summary>
        void RoomGot(Room.Result r) {
            if (r.Code == 401) { RoomLoggedOut(); return; }
            if (r.Error == null && r.Data != null) {
                room.Uid = Json.Str(r.Data, "me", room.Uid);
                var consent = Json.Obj(Json.Get(Json.Obj(Json.Get(r.Data, "account")), "consent"));
                room.ShareRounds = Json.Bool(consent, "rounds");
                // Synced holds base|uid after a successful full upload, so the history is sent
                // once per server and account.
                if (room.ShareRounds && room.Synced != room.Base + "|" + room.Uid) RoomUpload(roundLog, initial: true);
            }
            RoomPush(r.Data, r.Error);
        }

        void RoomLoggedOut() {
            room.Token = ""; room.Uid = ""; room.Synced = ""; room.ShareRounds = false;
            roomBeat.Stop();
            RoomPush(null, null);
        }

        /// <summary>
        /// Sends only rounds with a string id and numeric start and end, defaulting minutes to 25
        /// and keeping sid when present. A successful initial upload sets Synced, and any success
        /// refetches the room.
        /// </summary>
        async void RoomUpload(List<object> recs, bool initial = false) {
            if (!room.Ready || !room.ShareRounds) return;       // 没同意就不传
            var rounds = new List<object>();
            foreach (var o in recs) {
                var r = Json.Obj(o);
                string rid = Json.Get(r, "id") as string;
                if (rid == null) continue;
                if (Json.Get(r, "start") is double s && Json.Get(r, "end") is double e) {
                    var entry = new Dictionary<string, object> {
                        ["rid"] = rid, ["start"] = s, ["end"] = e, ["minutes"] = Json.Get(r, "minutes") ?? 25d,
                    };
                    string sid = Json.Get(r, "sid") as string;
                    if (sid != null && sid != "") entry["sid"] = sid;
                    rounds.Add(entry);
                }
            }
            // The signature is taken before the await, so Synced names the server and user the
            // upload was made for even if they change meanwhile.
            string sig = room.Base + "|" + room.Uid;
            var res = await room.Call("POST", "/api/rounds", new Dictionary<string, object> { ["rounds"] = rounds }, auth: true);
            if (res.Error == null && initial) room.Synced = sig;
            if (res.Error == null) RoomFetch();
        }

        void RoomPush(Dictionary<string, object> snap, string err) {
            if (!main.Ready) return;
            // Address source: a manual URL first, else a built-in one, else searching.
            string src = !string.IsNullOrWhiteSpace(room.Url) ? "manual" : (room.Builtin != "" ? "builtin" : "searching");
            // host, invite, hub, hubError, lan and port are always sent with the same values here.
            var p = new Dictionary<string, object> {
                ["on"] = room.Reachable, ["loggedIn"] = room.Token != "", ["base"] = room.Base,
                ["host"] = false, ["src"] = src, ["invite"] = "",
                ["hub"] = "off", ["hubError"] = "",
                ["lan"] = "", ["port"] = 8765.0,
            };
            if (snap != null) p["room"] = snap;
            if (err != null) p["error"] = err;
            main.Js("ZM.room(" + Json.Stringify(p) + ")");
        }

        /// <summary>
        /// Handles room operations from the page. rid is echoed back in ZM.roomRes so the page can
        /// match each reply to its request.
        /// </summary>
        async void RoomAction(Dictionary<string, object> m) {
            double rid = Json.Num(m, "rid");
            switch (Json.Str(m, "op")) {
                case "get":
                    RoomFetch();
                    break;
                case "api":
                    string path = Json.Str(m, "path");
                    string method = Json.Str(m, "method", "POST");
                    // Only paths under /api/ are forwarded; any other path gets no reply at all.
                    if (!path.StartsWith("/api/")) break;
                    var body = method == "GET" ? null : Json.Obj(Json.Get(m, "body")) ?? new Dictionary<string, object>();
                    // Requests under /api/auth/code are sent without the token, and GET requests
                    // carry no body.
                    var r = await room.Call(method, path, body, auth: !path.StartsWith("/api/auth/code"));
                    var data = r.Data ?? new Dictionary<string, object>();
                    // A token in a successful reply is kept by the app, removed from what the page
                    // sees, and applied at once through ApplyRoom.
                    if (r.Error == null && Json.Get(data, "token") is string tok) {
                        room.Token = tok;
                        data.Remove("token");            // 令牌只留在本机，页面拿不到
                        ApplyRoom();
                    } else if (r.Error == null && (path == "/api/auth/logout" || path == "/api/me/delete")) {
                        RoomLoggedOut();
                    } else if (r.Code == 401 && !path.StartsWith("/api/auth/")) {
                        RoomLoggedOut();
                    }
                    if (r.Error == null && path == "/api/me/consent") {
                        var c = Json.Obj(Json.Get(Json.Obj(Json.Get(data, "account")), "consent"));
                        room.ShareRounds = Json.Bool(c, "rounds");
                        // Clearing Synced makes the next RoomGot upload the full history again if
                        // sharing is now on.
                        room.Synced = "";
                        RoomFetch();
                    }
                    var outMsg = new Dictionary<string, object> {
                        ["rid"] = rid, ["ok"] = r.Error == null, ["data"] = data, ["code"] = (double)r.Code,
                    };
                    if (r.Error != null) outMsg["error"] = r.Error;
                    main.Js("ZM.roomRes(" + Json.Stringify(outMsg) + ")");
                    break;
                case "together": {
                    // 正在专注就用剩下的时间（至少 5 分钟），否则按一个番茄钟发起
                    bool running = timer.Kind == "focus" && !timer.Paused && !timer.Up;
                    // Example: with 12 min 30 s left, 750/60 rounds up to 13 minutes. With 3
                    // minutes left, the floor of 5 applies.
                    int mins = running
                        ? Math.Max(5, (int)Math.Ceiling(timer.Left / 60.0))
                        : (int)MinutesFor("focus");
                    var created = await room.Call("POST", "/api/together", new Dictionary<string, object> { ["minutes"] = (double)mins }, auth: true);
                    if (created.Code == 401) { RoomLoggedOut(); break; }
                    var ses = Json.Obj(Json.Get(created.Data, "session"));
                    var sid = Json.Get(ses, "sid") as string;
                    if (sid == null) { RoomPush(null, created.Error ?? "发起失败"); break; }
                    // If the server hands back a session started by someone else, this client
                    // joins that session instead of starting its own.
                    if (Json.Str(ses, "by", "") != room.Uid) { RoomJoin(sid); break; }
                    if (running) { timer.Sid = sid; TimerChanged(); }   // 本来就在计时，只是挂上轮次
                    else RoomStartFocus(ses);
                    RoomFetch();
                    break;
                }
                case "join":
                    if (Json.Get(m, "sid") is string joinSid) RoomJoin(joinSid);
                    break;
            }
        }

        /// <summary>
        /// Joins a session and runs a focus timer that ends together with it; a 401 logs out and a
        /// missing session shows an error.
        /// </summary>
        async void RoomJoin(string sid) {
            var r = await room.Call("POST", "/api/join", new Dictionary<string, object> { ["sid"] = sid }, auth: true);
            if (r.Code == 401) { RoomLoggedOut(); return; }
            var ses = Json.Obj(Json.Get(r.Data, "session"));
            if (ses == null) { RoomPush(null, r.Error ?? "加入失败"); return; }
            RoomStartFocus(ses);
            RoomFetch();
        }

        /// <summary>
        /// Runs the local timer up to the session's endAt, comparing it with the local clock plus
        /// room.Skew. Example: endAt 10 minutes ahead of that corrected clock gives mins = 10.
        /// Under 1 minute, the join is refused.
        /// </summary>
        void RoomStartFocus(Dictionary<string, object> ses) {
            if (!(Json.Get(ses, "sid") is string sid) || !(Json.Get(ses, "endAt") is double endAt)) return;
            double mins = (endAt - (Util.NowMs + room.Skew)) / 60000.0;
            if (mins < 1) { RoomPush(null, "这一轮快结束了，等下一轮吧"); return; }
            // A count-up timer is finished rather than dropped, and any other running timer is
            // stopped, before the shared round begins.
            if (timer.Up) timer.FinishNow();
            if (timer.Kind != "idle") timer.Stop();
            timer.Start("focus", mins, CfgStr("taskId"), CfgStr("title"), sid, false);
        }

        // ---------------------------------------------------------- 计时器

        void TimerAction(Dictionary<string, object> m) {
            switch (Json.Str(m, "action", "")) {
                case "start":
                    string k = Json.Str(m, "kind", "focus");
                    // Minutes default to the configured length for the requested kind.
                    timer.Start(k, Json.Num(m, "minutes", MinutesFor(k)),
                        Json.Str(m, "taskId"), Json.Str(m, "title"), "", Json.Bool(m, "up"));
                    break;
                case "finish":
                    // FinishNow returns false when the round is too short to record, which the
                    // toast explains.
                    if (!timer.FinishNow()) main.Js("ZM.toast('不到 1 分钟，这一轮不记录')");
                    break;
                case "pause": timer.Pause(); break;
                case "resume": timer.Resume(); break;
                case "extend": timer.Extend(Json.Num(m, "minutes", 5)); break;
                case "stop": timer.Stop(); break;
                case "retask":                   // 计时中改绑定任务
                    if (timer.Kind != "focus") break;
                    timer.TaskId = Json.Str(m, "taskId");
                    timer.Title = Json.Str(m, "title");
                    TimerChanged();
                    break;
            }
        }

        /// <summary>
        /// Updates the tray, the page and the room status together after every timer change.
        /// </summary>
        void TimerChanged() {
            UpdateTray();
            main.Js("ZM.timer(" + Json.Stringify(timer.State()) + ")");
            RoomStatus();
        }

        /// <summary>
        /// Handles the end of any period. A finished focus round is written to disk, logged,
        /// uploaded if sharing is on and announced; then the next break kind is chosen, and the
        /// optional sound and auto-start follow.
        /// </summary>
        void TimerEnded(string k) {
            if (k == "focus") {
                var rec = new Dictionary<string, object> {
                    ["id"] = Guid.NewGuid().ToString().ToUpperInvariant(),
                    ["date"] = Util.Day(timer.StartedAt.ToLocalTime()),
                    ["start"] = (double)Util.Ms(timer.StartedAt),
                    ["end"] = (double)Util.Ms(DateTime.UtcNow),
                    ["minutes"] = timer.Total / 60.0,
                    ["taskId"] = timer.TaskId, ["title"] = timer.Title,
                };
                if (timer.Sid != "") rec["sid"] = timer.Sid;
                try { Store.AppendRound(rec); } catch (Exception e) { SaveFailed(e); }
                // The round is added to the log even when the disk write failed, so the page and
                // the menu still show it for this session.
                roundLog.Add(rec);
                RoomUpload(new List<object> { rec });
                main.Js("ZM.round(" + Json.Stringify(rec) + ")");
                // A long break follows once the streak reaches longEvery (default 4). For example,
                // a streak of 4 gives long, and 3 gives short.
                timer.Next = timer.Streak >= (int)CfgNum("longEvery", 4) ? "long" : "short";
                if (CfgBool("sound", true)) Chime("chime-focus.wav", SystemSounds.Asterisk);
                if (CfgBool("autoBreak", false)) timer.Start(timer.Next, MinutesFor(timer.Next), "", "", "", false);
            } else {
                if (CfgBool("sound", true)) Chime("chime-break.wav", SystemSounds.Exclamation);
                if (CfgBool("autoFocus", false)) timer.Start("focus", MinutesFor("focus"), CfgStr("taskId"), CfgStr("title"), "", false);
            }
            TimerChanged();
            main.Js("ZM.timerEnd('" + k + "')");
            if (CfgBool("popup", true)) main.Peek();
        }

        static SoundPlayer chime;
        /// <summary>
        /// Plays the bundled wav when it exists, otherwise the given system sound. An error while
        /// loading the file also falls back to the system sound.
        /// </summary>
        static void Chime(string file, SystemSound fallback) {
            try {
                string p = Path.Combine(MainForm.AppDir, file);
                if (File.Exists(p)) { chime = new SoundPlayer(p); chime.Play(); return; }
            } catch { }
            fallback.Play();
        }

        /// <summary>
        /// Used by Alt+Shift+J and the tray item. When idle it starts the next kind with its
        /// default length, binding the task only for focus; otherwise it toggles pause.
        /// </summary>
        void ToggleTimer() {
            if (timer.Kind == "idle") {
                string k = timer.Next;
                timer.Start(k, MinutesFor(k), k == "focus" ? CfgStr("taskId") : "", k == "focus" ? CfgStr("title") : "", "", false);
            } else if (timer.Paused) timer.Resume(); else timer.Pause();
        }

        // ---------------------------------------------------------- 系统托盘

        void BuildTray() {
            // 托盘和菜单用小号图标
            try { appIconSmall = new Icon(Path.Combine(MainForm.AppDir, "app.ico"), SystemInformation.SmallIconSize); }
            catch { appIconSmall = SystemIcons.Application; }

            // Hidden until RefreshMenu sees a found update. Clicking it only opens the window.
            updItem = new ToolStripMenuItem { Visible = false };
            updItem.Click += (s, e) => main.ShowMain();
            openItem = new ToolStripMenuItem("打开迟日") { ShortcutKeyDisplayString = "Alt+J" };
            openItem.Font = new Font(openItem.Font, FontStyle.Bold);
            openItem.Click += (s, e) => main.ShowMain();
            timerItem = new ToolStripMenuItem("开始专注") { ShortcutKeyDisplayString = "Alt+Shift+J" };
            timerItem.Click += (s, e) => ToggleTimer();
            stopItem = new ToolStripMenuItem("放弃"); stopItem.Click += (s, e) => timer.Stop();
            statItem = new ToolStripMenuItem("") { Enabled = false };
            loginItem = new ToolStripMenuItem("开机自动启动"); loginItem.Click += (s, e) => ToggleLogin();
            menu.Items.AddRange(new ToolStripItem[] {
                updItem, openItem, new ToolStripSeparator(), timerItem, stopItem,
                statItem, new ToolStripSeparator(),
                new ToolStripMenuItem("打开数据文件夹", null, (s, e) => OpenFolder(Store.Dir)),
                loginItem, new ToolStripSeparator(),
                new ToolStripMenuItem("退出迟日", null, (s, e) => Quit()),
            });
            // Texts are refreshed each time the menu opens, not on every tick.
            menu.Opening += (s, e) => RefreshMenu();

            tray.ContextMenuStrip = menu;
            tray.Icon = appIconSmall;
            tray.Text = "迟日";
            tray.MouseClick += (s, e) => { if (e.Button == MouseButtons.Left) main.ShowMain(); };
            tray.BalloonTipClicked += (s, e) => main.ShowMain();
            tray.Visible = true;
        }

        /// <summary>
        /// Sums today's rounds by matching the stored local date string. For example, two rounds of
        /// 25 minutes show 2 rounds and 50 minutes.
        /// </summary>
        void RefreshMenu() {
            updItem.Visible = updateFound != null;
            if (updateFound != null) updItem.Text = "新版本 " + Json.Str(updateFound, "version") + " 可以更新了…";
            openItem.Text = hotKeyOK[0] ? "打开迟日" : "打开迟日（Alt+J 被别的应用占用了）";
            timerItem.Text = timer.Kind == "idle" ? (timer.Next == "focus" ? "开始专注" : "开始休息") : (timer.Paused ? "继续" : "暂停");
            stopItem.Visible = timer.Kind != "idle";
            stopItem.Text = timer.Kind == "focus" ? "放弃这一轮" : "结束休息";
            string today = Util.Day(DateTime.Now);
            var todays = roundLog.Select(Json.Obj).Where(r => Json.Str(r, "date") == today).ToList();
            double sum = todays.Sum(r => Json.Num(r, "minutes"));
            statItem.Text = todays.Count == 0 ? "今天还没有专注" : $"今天 {todays.Count} 轮 · 专注 {Util.FmtMin((int)Math.Round(sum))}";
            loginItem.Checked = AutoStart;
        }

        // 托盘上画分钟数
        void UpdateTray() {
            // The tooltip shows the exact clock every second. The icon is redrawn only when the
            // signature changes: kind, pause, direction and displayed minutes.
            string sig; string tip;
            if (timer.Kind == "idle") {
                sig = "idle"; tip = "迟日";
            } else {
                int sec = timer.Up ? timer.Elapsed : timer.Left;
                string t = timer.Up ? "正计时" : timer.Kind == "focus" ? "专注" : timer.Kind == "short" ? "短休息" : "长休息";
                // Example: 3725 s shows 1:02:05, and 125 s shows 2:05.
                string clock = sec >= 3600
                    ? $"{sec / 3600}:{sec % 3600 / 60:00}:{sec % 60:00}"
                    : $"{sec / 60}:{sec % 60:00}";
                tip = "迟日 · " + (timer.Paused ? "已暂停 · " : "") + t + " " + clock;
                // A countdown rounds minutes up, so 30 seconds left still shows 1; counting up
                // rounds down.
                sig = $"{timer.Kind}|{timer.Paused}|{timer.Up}|{(timer.Up ? sec / 60 : (int)Math.Ceiling(sec / 60.0))}";
            }
            try { tray.Text = tip.Length > 63 ? tip.Substring(0, 63) : tip; } catch { }    // NotifyIcon.Text 最多 63 个字符
            if (sig == traySig) return;
            traySig = sig;
            var old = trayIconHandle;
            // The new handle is kept so it can be destroyed on the next change. The old one is
            // destroyed only after the tray has switched away from it.
            if (timer.Kind == "idle") { tray.Icon = appIconSmall; trayIconHandle = IntPtr.Zero; }
            else {
                int n = timer.Up ? timer.Elapsed / 60 : (int)Math.Ceiling(timer.Left / 60.0);
                var c = timer.Paused ? Color.FromArgb(154, 160, 170)
                    : timer.Kind == "focus" ? Color.FromArgb(255, 176, 128) : Color.FromArgb(143, 217, 184);
                // Numbers above 99 collapse to 99+ so the text fits the small icon.
                try { trayIconHandle = DrawBadge(n > 99 ? "99+" : n.ToString(), c); tray.Icon = Icon.FromHandle(trayIconHandle); }
                catch { tray.Icon = appIconSmall; trayIconHandle = IntPtr.Zero; }
            }
            if (old != IntPtr.Zero) Native.DestroyIcon(old);
        }

        /// <summary>
        /// Draws a filled circle in the given color with centred text at the small-icon size. It
        /// returns a new icon handle that the caller must destroy.
        /// </summary>
        static IntPtr DrawBadge(string text, Color c) {
            var sz = SystemInformation.SmallIconSize;        // 随 DPI 缩放
            using (var bmp = new Bitmap(sz.Width, sz.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
            using (var g = Graphics.FromImage(bmp)) {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                g.Clear(Color.Transparent);
                using (var bg = new SolidBrush(c)) g.FillEllipse(bg, 0, 0, sz.Width - 1, sz.Height - 1);
                // Font height shrinks with text length. On a 16-pixel icon that is about 10.6 px
                // for one digit, 9.3 for two and 6.4 for 99+.
                float size = sz.Height * (text.Length >= 3 ? 0.4f : text.Length == 2 ? 0.58f : 0.66f);
                using (var font = new Font("Segoe UI", size, FontStyle.Bold, GraphicsUnit.Pixel))
                using (var fmt = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                using (var fg = new SolidBrush(Color.FromArgb(36, 26, 20)))
                    g.DrawString(text, font, fg, new RectangleF(-1, 0.5f, sz.Width + 2, sz.Height), fmt);
                return bmp.GetHicon();
            }
        }

        // 叉掉只藏起来不退出；第一次说明去向
        void CloseHint() {
            // The hint is shown only once, remembered as hinted in state.json.
            if (Json.Bool(state, "hinted")) return;
            state["hinted"] = true; SaveState();
            try { tray.ShowBalloonTip(5000, "迟日在通知区域里继续运行", "按 Alt+J 或点通知区域的图标打开；要退出，在图标的右键菜单里选「退出」。", ToolTipIcon.None); } catch { }
        }

        // ---------------------------------------------------------- 全局快捷键

        void RegisterHotKeys() {
            // A failed registration is only recorded, and the tray menu label reports it.
            hotKeyOK[0] = Native.RegisterHotKey(main.Handle, 1, 0x4001u, 0x4Au);          // Alt+J（MOD_ALT | MOD_NOREPEAT）
            hotKeyOK[1] = Native.RegisterHotKey(main.Handle, 2, 0x4005u, 0x4Au);          // Alt+Shift+J（MOD_ALT | MOD_SHIFT | MOD_NOREPEAT）
        }

        // ---------------------------------------------------------- 命名事件（迟日命令）

        void ListenEvents() {
            // Named events in the session namespace let another process ask this instance to show
            // its window or quit.
            var show = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\Chiri.Show");
            var quit = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\Chiri.Quit");
            new Thread(() => {
                while (true) {
                    // The background thread blocks here. Index 0 is show and 1 is quit, and the
                    // action is marshalled to the UI thread; errors from BeginInvoke are ignored.
                    int idx = WaitHandle.WaitAny(new WaitHandle[] { show, quit });
                    try { main.BeginInvoke(new Action(idx == 0 ? (Action)main.ShowMain : Quit)); } catch { }
                }
            }) { IsBackground = true, Name = "chiri-events" }.Start();
        }

        // ---------------------------------------------------------- 退出

        async void Quit() {
            // quitting makes repeat calls do nothing and stops the update loops.
            if (quitting) return;
            quitting = true;
            await SavePending();
            Shutdown(closing: false);
        }

        /// <summary>
        /// Asks the page for unsaved data and diaries and writes them, giving up after 1.5 seconds.
        /// Does nothing when the page is not ready.
        /// </summary>
        async Task SavePending() {
            if (!main.Ready || main.Web.CoreWebView2 == null) return;
            try {
                var t = main.Web.CoreWebView2.ExecuteScriptAsync("ZM.pending()");
                if (await Task.WhenAny(t, Task.Delay(1500)) != t) return;       // 页面未响应就别拖住退出
                // ExecuteScriptAsync returns the script result as JSON text, so it is parsed
                // before fields are read.
                var p = Json.Obj(Json.Parse(t.Result));
                if (Json.Get(p, "data") is string d) Store.SaveData(d);
                var ds = Json.Obj(Json.Get(p, "diaries"));
                if (ds != null) foreach (var kv in ds) if (kv.Value is string text) Store.SaveDiary(kv.Key, text);
            } catch { }
        }

        /// <summary>
        /// Order matters. State is saved while the window still exists so its bounds are captured,
        /// and hotkeys are released from the live handle. Timers and the tray go before the form
        /// and the application loop end.
        /// </summary>
        void Shutdown(bool closing = false) {           // closing：窗口已由对方关掉
            SaveState();
            try { Native.UnregisterHotKey(main.Handle, 1); Native.UnregisterHotKey(main.Handle, 2); } catch { }
            ticker.Stop();
            roomBeat.Stop();
            // Hiding and disposing the tray removes the icon from the notification area.
            tray.Visible = false; tray.Dispose();
            if (!closing) {
                main.AllowClose();              // 绕过「叉掉只是藏起来」
                try { if (!main.IsDisposed) main.Close(); } catch { }
            }
            Application.Exit();
        }
    }
}
