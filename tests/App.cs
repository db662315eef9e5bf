/*
 * Starts the program in-process the way its entry point does, then drives it three ways: scripts
 * run in the page, calls marshalled onto the form's thread, and private fields of ChiriApp read
 * through reflection. The static constructor checks HOME, puts the stubs folder first on PATH and
 * sets the explorer log path, once per run. A test calls Wipe, then Start, which queues the App to
 * the single UI thread. That thread builds ChiriApp, sets made, runs it and sets ended when Run
 * returns. Dispose asks the page to quit and waits for ended.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Chiri.Tests
{
    /// <summary>Chiri started as Program.Main starts it, with the page in Chromium, driven through the page.</summary>
    sealed class App : IDisposable
    {
        /// <summary>
        /// Every other path here is built from Home, so the static constructor's check on it guards
        /// them all.
        /// </summary>
        public static readonly string Home = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        public static readonly string Data = Path.Combine(Home, Store.Name);
        public static readonly string StateFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Chiri", "state.json");
        public static readonly string Explorer = Path.Combine(Home, "explorer.log");
        public static readonly string Today = Util.Day(DateTime.Now);
        public ChiriApp Chiri;
        public MainForm Main;
        /// <summary>
        /// made lets Start go on once ChiriApp and its form exist or their construction threw;
        /// ended is set when Run returns or construction threw, and Ended, Quit and Dispose read
        /// it.
        /// </summary>
        readonly ManualResetEventSlim made = new ManualResetEventSlim(), ended = new ManualResetEventSlim();
        bool hidden;
        Exception error;

        static App()
        {
            // HOME comes from the run settings that tests/Chiri.Tests.csproj writes; never the user's own.
            if (!Home.EndsWith("bin/home")) throw new InvalidOperationException("run the tests with dotnet test tests");
            // Four directories above the test output directory; first on PATH, a program there is
            // found before any of the same name elsewhere.
            string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            Environment.SetEnvironmentVariable("CHIRI_EXPLORER_LOG", Explorer);
            Directory.CreateDirectory(Path.Combine(Home, "Desktop"));
        }

        /// <summary>No data folder and no state.json; settings, when given, are written to data.json as the page keeps them.</summary>
        public static void Wipe(string settings = null)
        {
            // Deleting and then recreating leaves an empty data folder; File.Delete does not throw
            // on a missing file, so a first run needs no checks.
            if (Directory.Exists(Data)) Directory.Delete(Data, true);
            File.Delete(StateFile);
            File.Delete(Explorer);
            Directory.CreateDirectory(Data);
            // settings is pasted in raw, so it must be a JSON object; tasks and bg start empty.
            if (settings != null) File.WriteAllText(Path.Combine(Data, "data.json"), "{\"tasks\":[],\"bg\":\"\",\"settings\":" + settings + "}");
        }

        // Mono's WinForms posts every await continuation to the first UI thread it saw, so each
        // start of Chiri runs on this one thread, one after another.
        static readonly BlockingCollection<App> starts = new BlockingCollection<App>();
        /// <summary>
        /// Run blocks for the whole life of one ChiriApp, so the next queued App is built only
        /// after the previous one has ended.
        /// </summary>
        static readonly Thread ui = new Thread(() => {
            foreach (var app in starts.GetConsumingEnumerable())
            {
                try
                {
                    app.Chiri = new ChiriApp(app.hidden);
                    app.Main = app.Get<MainForm>("main");
                    app.made.Set();
                    app.Chiri.Run();
                }
                catch (Exception e) { app.error = e; app.made.Set(); }
                app.ended.Set();
            }
        }) { IsBackground = true };

        public static App Start(bool hidden = false)
        {
            var app = new App { hidden = hidden };
            if (!ui.IsAlive) { ui.SetApartmentState(ApartmentState.STA); ui.Start(); }
            starts.Add(app);
            app.made.Wait();
            // Up to 30 s for the form to report Ready and the page to fill todayStat; until Main
            // and the page exist the check throws and WaitFor keeps polling.
            app.WaitFor(() => app.Main.Ready && app.Text("todayStat") != "", 30);
            return app;
        }

        public T Get<T>(string field)
        {
            return (T)typeof(ChiriApp).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Chiri);
        }

        /// <summary>
        /// Control.Invoke runs the call on the form's thread and blocks until it returns.
        /// </summary>
        public T Ui<T>(Func<T> f) { return (T)Main.Invoke(f); }
        public void Ui(Action f) { Main.Invoke(f); }
        /// <summary>What the tray menu does as it opens.</summary>
        public void OpenMenu() { Ui(() => typeof(ChiriApp).GetMethod("RefreshMenu", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Chiri, null)); }
        public Dictionary<string, object> Timer() { return Ui(() => Get<FocusTimer>("timer").State()); }

        /// <summary>Runs a script in the page and gives its value as JSON text.</summary>
        public string Js(string script)
        {
            // ExecuteScriptAsync gives the value as JSON text, so a string comes back quoted; null
            // means the web view is not ready yet or the script took longer than 10 s.
            var t = Main.Web.CoreWebView2?.ExecuteScriptAsync(script);
            return t != null && t.Wait(10000) ? t.Result : null;
        }

        public string Text(string id) { return Json.Parse(Js("document.getElementById('" + id + "').textContent")) as string; }
        public void Click(string id) { Js("document.getElementById('" + id + "').click()"); }

        /// <summary>Types into a field or ticks a box, as the user would.</summary>
        public void Set(string selector, object value)
        {
            // Checkboxes take checked and other fields take value; a textarea gets an input event
            // and anything else gets change, bubbling so listeners higher in the page see it.
            Js("(el => { el[el.type === 'checkbox' ? 'checked' : 'value'] = " + Json.Stringify(value)
                + "; el.dispatchEvent(new Event(el.tagName === 'TEXTAREA' ? 'input' : 'change', { bubbles: true })); })(document.querySelector('" + selector + "'))");
        }

        public static Dictionary<string, object> ReadJson(string path)
        {
            return File.Exists(path) ? Json.Obj(Json.Parse(File.ReadAllText(path))) : null;
        }

        public void WaitFor(Func<bool> ok, int seconds = 15)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (true)
            {
                // Exceptions from ok are swallowed only before the deadline, so a check on a page
                // or file that is not there yet keeps polling; one thrown after the deadline
                // escapes as is.
                try { if (ok()) return; } catch when (DateTime.UtcNow < until) { }
                if (DateTime.UtcNow > until) throw new TimeoutException("Chiri did not get there in " + seconds + " s", error);
                Thread.Sleep(100);
            }
        }

        public bool Ended { get { return ended.IsSet; } }
        public void Quit() { Click("winQuit"); WaitFor(() => Ended); }

        public void Dispose()
        {
            // Posts the page's quit message unless the program already ended, then waits at most
            // 15 s and does not fail if it still runs.
            if (!Ended) Js("chrome.webview.postMessage({type: 'quit'})");
            ended.Wait(15000);
        }
    }
}
