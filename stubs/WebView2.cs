// Stand-in for the Microsoft.Web.WebView2 package, compiled instead of it when not building on
// Windows, where the Edge WebView2 runtime can't be had. It has only the members Chiri uses.
// Debian's chromium draws the page in its own app window, driven over the DevTools protocol:
// mapped host names are served from their folders, every document gets
// chrome.webview.postMessage, and the window follows the form's place and visibility.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Chiri;

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception
    {
        public WebView2RuntimeNotFoundException(string message) : base(message) { }
    }

    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string json) { WebMessageAsJson = json; }
        public string WebMessageAsJson { get; }
    }

    public class CoreWebView2Environment
    {
        internal string Browser;
        public string UserDataFolder { get; private set; }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null)
        {
            // browserExecutableFolder is ignored and the first chromium on PATH is used; the real
            // CreateAsync looks for the Edge WebView2 runtime, or uses the given folder, and
            // likewise throws WebView2RuntimeNotFoundException when none is found.
            string browser = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)
                .Select(d => Path.Combine(d, "chromium")).FirstOrDefault(File.Exists);
            if (browser == null) throw new WebView2RuntimeNotFoundException("chromium is not on PATH");
            return Task.FromResult(new CoreWebView2Environment { Browser = browser, UserDataFolder = userDataFolder });
        }
    }

    public class CoreWebView2
    {
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        readonly Control owner;
        readonly ClientWebSocket ws = new ClientWebSocket();
        readonly SemaphoreSlim sending = new SemaphoreSlim(1);
        readonly ConcurrentDictionary<int, TaskCompletionSource<Dictionary<string, object>>> waiting =
            new ConcurrentDictionary<int, TaskCompletionSource<Dictionary<string, object>>>();
        readonly ConcurrentDictionary<string, string> hosts = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        Process browser;
        string session;
        double windowId;
        int lastId;

        CoreWebView2(Control owner) { this.owner = owner; }

        internal static async Task<CoreWebView2> Start(CoreWebView2Environment env, Control owner)
        {
            var core = new CoreWebView2(owner);
            string dir = env.UserDataFolder ?? Path.Combine(Path.GetTempPath(), "chiri-webview");
            Directory.CreateDirectory(dir);
            string portFile = Path.Combine(dir, "DevToolsActivePort");
            File.Delete(portFile);
            // WebView2 offers no translation; Chromium would, for a page in another language.
            string prefs = Path.Combine(dir, "Default", "Preferences");
            Directory.CreateDirectory(Path.GetDirectoryName(prefs));
            if (!File.Exists(prefs)) File.WriteAllText(prefs, "{\"translate\":{\"enabled\":false}}");
            var b = owner.FindForm()?.Bounds ?? new Rectangle(0, 0, 1100, 720);
            string args = "--user-data-dir=\"" + dir + "\" --remote-debugging-port=0 --no-first-run --no-default-browser-check"
                + " --disable-background-networking --disable-component-update --disable-sync --disable-quic --password-store=basic"
                + (Environment.UserName == "root" ? " --no-sandbox --test-type" : "")
                + $" --window-position={b.X},{b.Y} --window-size={b.Width},{b.Height} --app=data:text/html,";
            core.browser = Process.Start(new ProcessStartInfo(env.Browser, args) { UseShellExecute = false });
            AppDomain.CurrentDomain.ProcessExit += (s, e) => core.Close();
            for (int i = 0; !File.Exists(portFile) || File.ReadAllLines(portFile).Length < 2; i++)
            {
                if (i > 300 || core.browser.HasExited) throw new Exception("chromium did not start");
                await Task.Delay(100);
            }
            var lines = File.ReadAllLines(portFile);
            await core.ws.ConnectAsync(new Uri("ws://127.0.0.1:" + lines[0] + lines[1]), CancellationToken.None);
            new Thread(core.Receive) { IsBackground = true, Name = "chiri-devtools" }.Start();

            var targets = Json.Arr(Json.Get(await core.Send("Target.getTargets"), "targetInfos"));
            string target = targets.Select(Json.Obj).Where(t => Json.Str(t, "type") == "page").Select(t => Json.Str(t, "targetId")).First();
            core.windowId = Json.Num(await core.Send("Browser.getWindowForTarget", new Dictionary<string, object> { ["targetId"] = target }), "windowId");
            core.session = Json.Str(await core.Send("Target.attachToTarget", new Dictionary<string, object> { ["targetId"] = target, ["flatten"] = true }), "sessionId");
            await core.Send("Runtime.enable");
            await core.Send("Page.enable");
            await core.Send("Runtime.addBinding", new Dictionary<string, object> { ["name"] = "chiriPost" });
            await core.Send("Page.addScriptToEvaluateOnNewDocument", new Dictionary<string, object> {
                ["source"] = "window.chrome = window.chrome || {}; chrome.webview = { postMessage: m => chiriPost(JSON.stringify(m)) };",
            });
            return core;
        }

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
            // accessKind is ignored: every mapped folder is served, and Serve adds
            // Access-Control-Allow-Origin: * to every answer, as if each mapping were Allow,
            // whereas the real Deny and DenyCors kinds limit access from other origins.
            hosts[hostName] = folderPath;
            var patterns = hosts.Keys.Select(h => (object)new Dictionary<string, object> { ["urlPattern"] = "https://" + h + "/*" }).ToList();
            _ = Send("Fetch.enable", new Dictionary<string, object> { ["patterns"] = patterns });
        }

        public void Navigate(string uri)
        {
            _ = Send("Page.navigate", new Dictionary<string, object> { ["url"] = uri });
        }

        /// <summary>The script's value as JSON text, "null" when it has none or throws.</summary>
        public async Task<string> ExecuteScriptAsync(string javaScript)
        {
            var r = await Send("Runtime.evaluate", new Dictionary<string, object> { ["expression"] = javaScript, ["returnByValue"] = true });
            if (Json.Get(r, "exceptionDetails") != null) return "null";
            return Json.Stringify(Json.Get(Json.Obj(Json.Get(r, "result")), "value"));
        }

        internal void Zoom(double factor)
        {
            // The zoom is CSS zoom on the current document's root element, so it is lost when a
            // new document loads, unlike the real ZoomFactor, which is the browser's own zoom of
            // the whole view.
            _ = ExecuteScriptAsync("document.documentElement.style.zoom = " + factor.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>Chromium's window stays where the form is, and minimized while the form can't be seen.</summary>
        internal async void Follow(Form form)
        {
            try
            {
                if (!form.Visible || form.WindowState == FormWindowState.Minimized)
                {
                    // Off the screen first, as Windows parks minimized windows: with no window
                    // manager (bare Xvfb) minimizing alone leaves the window where it was.
                    await Window(new Dictionary<string, object> { ["left"] = -32000, ["top"] = -32000 });
                    await Window(new Dictionary<string, object> { ["windowState"] = "minimized" });
                    return;
                }
                await Window(new Dictionary<string, object> { ["windowState"] = "normal" });
                var b = form.Bounds;
                await Window(new Dictionary<string, object> { ["left"] = b.X, ["top"] = b.Y, ["width"] = b.Width, ["height"] = b.Height });
            }
            catch { }
        }

        Task Window(Dictionary<string, object> bounds)
        {
            return Send("Browser.setWindowBounds", new Dictionary<string, object> { ["windowId"] = windowId, ["bounds"] = bounds });
        }

        internal void Close()
        {
            try { if (!browser.HasExited) { browser.Kill(); browser.WaitForExit(3000); } } catch { }
        }

        // ---------- DevTools protocol ----------

        async Task<Dictionary<string, object>> Send(string method, Dictionary<string, object> p = null)
        {
            int id = Interlocked.Increment(ref lastId);
            var msg = new Dictionary<string, object> { ["id"] = id, ["method"] = method, ["params"] = p ?? new Dictionary<string, object>() };
            if (session != null && !method.StartsWith("Target.") && !method.StartsWith("Browser.")) msg["sessionId"] = session;
            var tcs = new TaskCompletionSource<Dictionary<string, object>>(TaskCreationOptions.RunContinuationsAsynchronously);
            waiting[id] = tcs;
            byte[] bytes = Encoding.UTF8.GetBytes(Json.Stringify(msg));
            await sending.WaitAsync().ConfigureAwait(false);
            try { await ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false); }
            finally { sending.Release(); }
            return await tcs.Task.ConfigureAwait(false);
        }

        void Receive()
        {
            var buf = new byte[1 << 16];
            var text = new MemoryStream();
            try
            {
                while (ws.State == WebSocketState.Open)
                {
                    var r = ws.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None).Result;
                    if (r.MessageType == WebSocketMessageType.Close) break;
                    text.Write(buf, 0, r.Count);
                    if (!r.EndOfMessage) continue;
                    var m = Json.Obj(Json.Parse(Encoding.UTF8.GetString(text.ToArray())));
                    text.SetLength(0);
                    try { Dispatch(m); } catch (Exception e) { Console.Error.WriteLine("devtools: " + e.Message); }
                }
            }
            catch { }
            foreach (var t in waiting.Values) t.TrySetException(new Exception("chromium closed"));
        }

        void Dispatch(Dictionary<string, object> m)
        {
            if (Json.Get(m, "id") is double id)
            {
                if (!waiting.TryRemove((int)id, out var tcs)) return;
                var err = Json.Obj(Json.Get(m, "error"));
                if (err != null) tcs.TrySetException(new Exception(Json.Str(err, "message")));
                else tcs.TrySetResult(Json.Obj(Json.Get(m, "result")) ?? new Dictionary<string, object>());
                return;
            }
            var p = Json.Obj(Json.Get(m, "params"));
            switch (Json.Str(m, "method"))
            {
                case "Runtime.bindingCalled":
                    string payload = Json.Str(p, "payload");
                    owner.BeginInvoke(new Action(() => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(payload))));
                    break;
                case "Runtime.exceptionThrown":
                    Console.Error.WriteLine("page: " + Json.Str(Json.Obj(Json.Get(Json.Obj(Json.Get(p, "exceptionDetails")), "exception")), "description"));
                    break;
                case "Fetch.requestPaused":
                    Serve(Json.Str(p, "requestId"), new Uri(Json.Str(Json.Obj(Json.Get(p, "request")), "url")));
                    break;
            }
        }

        static readonly Dictionary<string, string> Types = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
            [".html"] = "text/html; charset=utf-8", [".js"] = "text/javascript", [".css"] = "text/css", [".json"] = "application/json",
            [".jpg"] = "image/jpeg", [".jpeg"] = "image/jpeg", [".png"] = "image/png", [".webp"] = "image/webp",
            [".gif"] = "image/gif", [".bmp"] = "image/bmp", [".svg"] = "image/svg+xml", [".wav"] = "audio/wav",
        };

        void Serve(string requestId, Uri url)
        {
            byte[] body = null;
            if (hosts.TryGetValue(url.Host, out string folder))
            {
                string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string file = Path.GetFullPath(Path.Combine(root, Uri.UnescapeDataString(url.AbsolutePath).TrimStart('/')));
                if (file.StartsWith(root) && File.Exists(file)) body = File.ReadAllBytes(file);
            }
            Types.TryGetValue(Path.GetExtension(url.AbsolutePath), out string type);
            _ = Send("Fetch.fulfillRequest", new Dictionary<string, object> {
                ["requestId"] = requestId, ["responseCode"] = body == null ? 404 : 200,
                ["responseHeaders"] = new List<object> {
                    new Dictionary<string, object> { ["name"] = "Content-Type", ["value"] = type ?? "application/octet-stream" },
                    new Dictionary<string, object> { ["name"] = "Access-Control-Allow-Origin", ["value"] = "*" },
                },
                ["body"] = Convert.ToBase64String(body ?? new byte[0]),
            });
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        double zoom = 1;
        public CoreWebView2 CoreWebView2 { get; private set; }

        public double ZoomFactor
        {
            get { return zoom; }
            set { zoom = value; CoreWebView2?.Zoom(value); }
        }

        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 != null) return;
            var core = await CoreWebView2.Start(environment ?? await CoreWebView2Environment.CreateAsync(), this);
            CoreWebView2 = core;
            var form = FindForm();
            if (form == null) return;
            EventHandler follow = (s, e) => core.Follow(form);
            form.VisibleChanged += follow;
            form.Resize += follow;
            form.Move += follow;
            follow(null, null);
        }

        protected override void Dispose(bool disposing)
        {
            CoreWebView2?.Close();
            base.Dispose(disposing);
        }
    }
}
