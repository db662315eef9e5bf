/*
 * Checks the program end to end. Each test wipes the data folder, sometimes seeding data.json or
 * the rounds file first, and starts the program through App. It then acts by clicking page
 * elements, invoking tray menu items or sending a window message on the UI thread. Finally it
 * waits for page text, the timer's state, or files under the data folder, the state file and the
 * desktop. Whatever goes through the shell is read back from the explorer log that App's
 * environment names.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace Chiri.Tests
{
    /// <summary>What the program does, from its start, through the page in Chromium.</summary>
    public class AppTests
    {
        /// <summary>
        /// Today's diary is a Markdown file named by the date, in the diary folder under the data
        /// folder.
        /// </summary>
        static string Diary { get { return Path.Combine(App.Data, "日记", App.Today + ".md"); } }
        /// <summary>
        /// Empty while the log does not exist, so Contains checks on it just keep WaitFor polling.
        /// </summary>
        static string Log { get { return File.Exists(App.Explorer) ? File.ReadAllText(App.Explorer) : ""; } }

        [Fact]
        public void StartShowsThePageAndHiddenStartStaysInTheTray()
        {
            App.Wipe();
            using (var app = App.Start())
            {
                Assert.True(app.Ui(() => app.Main.Visible));
                Assert.Equal("准备好了", app.Text("kind"));
                // The scenery folder is made on start, even from a wiped data folder.
                Assert.True(Directory.Exists(Path.Combine(App.Data, "风景")));
            }
            using (var app = App.Start(hidden: true))
            {
                Assert.False(app.Ui(() => app.Main.Visible));
                // A hidden start still loads the page and runs its script, seen from the page's
                // clock variable evaluating to 0.
                app.WaitFor(() => app.Js("clock") == "0");
            }
        }

        [Fact]
        public void TimerIsDrivenFromThePage()
        {
            App.Wipe();
            using (var app = App.Start())
            {
                app.Set("#newTask", "写论文");
                app.Click("addTask");
                app.Click("startFocus");
                // With default settings the clock reads 24 minutes and some seconds once a
                // 25-minute round has run a moment.
                app.WaitFor(() => app.Text("kind") == "专注" && app.Text("clock").StartsWith("24:"));
                app.Click("pause");
                app.WaitFor(() => app.Text("kind") == "专注 · 已暂停");
                app.Click("extend");
                // Extending while paused adds five minutes: 25 becomes 30, so total is 1800 s and
                // the clock shows 29 minutes.
                app.WaitFor(() => (int)app.Timer()["total"] == 30 * 60 && app.Text("clock").StartsWith("29:"));
                app.Click("resume");
                // Option 1 of the task list is the task just added; the change event is what gives
                // the running round that title.
                app.Js("(s => { s.selectedIndex = 1; s.dispatchEvent(new Event('change')); })(document.getElementById('task'))");
                app.WaitFor(() => (string)app.Timer()["title"] == "写论文" && !(bool)app.Timer()["paused"]);
                app.Click("stop");
                app.WaitFor(() => (string)app.Timer()["kind"] == "idle");
                app.Click("startUp");
                app.WaitFor(() => (bool)app.Timer()["up"]);
                // A count-up round finished under a minute is dropped with a toast, so no rounds
                // file is written.
                app.Click("finish");
                app.WaitFor(() => app.Text("toast") == "不到 1 分钟，这一轮不记录");
                Assert.Equal("idle", app.Timer()["kind"]);
                Assert.False(File.Exists(Path.Combine(App.Data, "专注记录.jsonl")));
            }
        }

        [Fact]
        public void RoundEndIsRecordedAndTheLongBreakStartsWithTheWindowUp()
        {
            // focus 0.03 minutes is 1.8 s; longEvery 1 makes each round end in a long break, which
            // autoBreak starts and for which popup brings the window up.
            App.Wipe("{\"focus\":0.03,\"long\":5,\"longEvery\":1,\"autoBreak\":true,\"popup\":true,\"title\":\"读书\",\"taskId\":\"t1\"}");
            using (var app = App.Start())
            {
                // Hiding the window first is what lets its visibility at the end show the popup.
                app.Click("winClose");
                app.WaitFor(() => !app.Ui(() => app.Main.Visible));
                app.Click("startFocus");
                app.WaitFor(() => Store.Rounds().Count == 1);
                var rec = Json.Obj(Store.Rounds()[0]);
                Assert.Equal("读书", rec["title"]);
                Assert.Equal(App.Today, rec["date"]);
                // The recorded minutes are the measured length, a little over the set 0.03.
                Assert.InRange(Json.Num(rec, "minutes"), 0.03, 0.04);
                // The day's stat counts one round and shows 0 whole minutes.
                app.WaitFor(() => app.Text("todayStat") == "1 轮 · 0 分钟" && app.Text("toast") == "专注完成，歇一会儿吧");
                Assert.Equal("long", app.Timer()["kind"]);
                Assert.True(app.Ui(() => app.Main.Visible));
            }
        }

        [Fact]
        public void TrayShowsTheMinutesAndItsMenuWorks()
        {
            App.Wipe();
            using (var app = App.Start())
            {
                var tray = app.Get<NotifyIcon>("tray");
                // The tray's timer item starts a focus round when the timer is idle.
                app.Ui(() => app.Get<ToolStripMenuItem>("timerItem").PerformClick());
                app.WaitFor(() => (string)app.Timer()["kind"] == "focus");
                Assert.StartsWith("迟日 · 专注 2", app.Ui(() => tray.Text));
                // The private traySig and trayIconHandle fields show the tray icon was drawn for
                // this focus round.
                Assert.Equal("focus|False|False|25", app.Get<string>("traySig"));
                Assert.NotEqual(IntPtr.Zero, app.Get<IntPtr>("trayIconHandle"));
                // Item texts are refreshed as the menu opens, so RefreshMenu runs before they are
                // read; with the timer running, the timer item offers pause and the stat item says
                // nothing was focused today.
                app.OpenMenu();
                Assert.Equal("暂停", app.Get<ToolStripMenuItem>("timerItem").Text);
                Assert.Equal("今天还没有专注", app.Get<ToolStripMenuItem>("statItem").Text);
                app.Ui(() => app.Get<ToolStripMenuItem>("stopItem").PerformClick());
                // Stopping from the tray puts the tray text back to the bare name and the page
                // back to its ready text.
                app.WaitFor(() => app.Ui(() => tray.Text) == "迟日" && app.Text("kind") == "准备好了");
                app.Click("winClose");
                app.Ui(() => app.Get<ToolStripMenuItem>("openItem").PerformClick());
                Assert.True(app.Ui(() => app.Main.Visible));
            }
        }

        [Fact]
        public void HotkeysToggleTheTimerAndTheWindow()
        {
            App.Wipe();
            using (var app = App.Start())
            {
                var wndProc = typeof(MainForm).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance);
                // 0x0312 is WM_HOTKEY; calling WndProc through reflection on the UI thread
                // delivers it without registering a real key. The wParam is the hotkey id: 2
                // starts or pauses the timer, and 1 hides or shows the window.
                void Press(int id) => app.Ui(() => wndProc.Invoke(app.Main, new object[] { Message.Create(app.Main.Handle, 0x0312, (IntPtr)id, IntPtr.Zero) }));
                Press(2);
                app.WaitFor(() => (string)app.Timer()["kind"] == "focus");
                Press(2);
                app.WaitFor(() => (bool)app.Timer()["paused"]);
                Press(1);
                Assert.False(app.Ui(() => app.Main.Visible));
                Press(1);
                Assert.True(app.Ui(() => app.Main.Visible));
            }
        }

        [Fact]
        public void TasksAreKeptInDataJsonAndABrokenFileIsCopiedAside()
        {
            App.Wipe();
            // A truncated JSON array, which cannot be parsed.
            File.WriteAllText(Path.Combine(App.Data, "data.json"), "{\"tasks\": [");
            using (var app = App.Start())
            {
                // On start the broken file is copied aside once, under a data.损坏-*.json name.
                Assert.Single(Directory.GetFiles(App.Data, "data.损坏-*.json"));
                app.Set("#newTask", "背单词");
                app.Click("addTask");
                app.Set("#newTask", "跑步");
                app.Click("addTask");
                // The first delete button removes the first task added, leaving the second one.
                app.Js("document.querySelector('#tasks [data-del]').click()");
                app.WaitFor(() => Json.Arr(App.ReadJson(Path.Combine(App.Data, "data.json"))?["tasks"])?.Count == 1);
                Assert.Equal("跑步", Json.Str(Json.Obj(Json.Arr(App.ReadJson(Path.Combine(App.Data, "data.json"))["tasks"])[0]), "title"));
                // The day's backup under .backup holds data.json as it was found, broken text
                // included.
                Assert.Equal("{\"tasks\": [", File.ReadAllText(Path.Combine(App.Data, ".backup", "data-" + App.Today + ".json")));
            }
        }

        [Fact]
        public void DiaryIsSavedAsTypedAndOnQuit()
        {
            App.Wipe();
            using (var app = App.Start())
            {
                app.Set("#diaryText", "今天很好");
                // Each edit is saved as typed, without waiting for quit.
                app.WaitFor(() => File.Exists(Diary) && File.ReadAllText(Diary) == "今天很好");
                app.Set("#diaryText", "");
                // Clearing the text removes the day's file rather than leaving it empty.
                app.WaitFor(() => !File.Exists(Diary));
                app.Set("#diaryText", "走之前写的");
                // Text set right before Quit must be on disk once the program has ended.
                app.Quit();
                Assert.Equal("走之前写的", File.ReadAllText(Diary));
            }
        }

        [Fact]
        public void BackgroundsComeFromTheSceneryFolder()
        {
            App.Wipe();
            using (var app = App.Start())
            {
                // A 32×18 PNG lets the page's natural width prove it loaded this exact file.
                using (var bmp = new Bitmap(32, 18)) bmp.Save(Path.Combine(App.Data, "风景", "湖.png"));
                app.Click("refreshImages");
                app.WaitFor(() => app.Js("document.querySelector('#images img')?.naturalWidth") == "32");
                app.Js("document.querySelector('#images figure').click()");
                // The stored background is the image's URL on the scenery.chiri host, with the
                // file name percent-encoded as UTF-8.
                app.WaitFor(() => Json.Str(App.ReadJson(Path.Combine(App.Data, "data.json")), "bg") == "https://scenery.chiri/%E6%B9%96.png");
                Assert.Contains("scenery.chiri/%E6%B9%96.png", app.Js("document.body.style.backgroundImage"));
            }
        }

        [Fact]
        public void SettingsGoToStateJsonAndComeBackFromDataJson()
        {
            App.Wipe();
            using (var app = App.Start())
            {
                app.Set("[data-set=focus]", 40);
                app.Set("[data-set=uiScale]", 1.5);
                // Settings changed in the page land in the config object of the state file.
                app.WaitFor(() => Json.Num(Json.Obj(App.ReadJson(App.StateFile)?["config"]), "focus") == 40);
                // uiScale drives the web view's zoom factor.
                Assert.Equal(1.5, app.Ui(() => app.Main.Web.ZoomFactor));
                Assert.Equal("40:00", app.Text("clock"));
                // Waits for data.json too, since the second start has to read the settings back
                // from it.
                app.WaitFor(() => File.Exists(Path.Combine(App.Data, "data.json")));
                app.Quit();
            }
            // With the state file gone, the second start restores the config from data.json and
            // writes it to the state file again.
            File.Delete(App.StateFile);
            using (var app = App.Start())
            {
                app.WaitFor(() => Json.Num(Json.Obj(App.ReadJson(App.StateFile)?["config"]), "focus") == 40);
                Assert.Equal(1.5, app.Ui(() => app.Main.Web.ZoomFactor));
            }
        }

        [Fact]
        public void StartAtLoginWritesTheRunKey()
        {
            App.Wipe();
            using (var app = App.Start())
            {
                // Reads the program's value under the current user's Run key, or null when there
                // is none.
                string Run() { using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")) return k?.GetValue("Chiri") as string; }
                // Toggling twice, from whatever state the key starts in, leaves the registry as it
                // was found.
                bool was = Run() != null;
                app.Click("login");
                app.WaitFor(() => Run() != null != was);
                // A freshly written value ends with the quoted program path followed by --hidden.
                if (!was) Assert.EndsWith("\" --hidden", Run());
                app.Ui(() => app.Get<ToolStripMenuItem>("loginItem").PerformClick());
                // The tray item undoes the page's change, and the page's checkbox follows.
                app.WaitFor(() => Run() != null == was && app.Js("document.getElementById('login').checked") == (was ? "true" : "false"));
            }
        }

        [Fact]
        public void ExportWritesTodaysRoundsToTheDesktop()
        {
            App.Wipe();
            // One round for today whose title holds double quotes, written as JSON with escaped
            // quotes.
            File.WriteAllText(Path.Combine(App.Data, "专注记录.jsonl"), "{\"id\":\"A\",\"date\":\"" + App.Today + "\",\"start\":" + Util.NowMs
                + ",\"end\":" + Util.NowMs + ",\"minutes\":25,\"title\":\"写\\\"代码\\\"\"}\n");
            using (var app = App.Start())
            {
                app.Click("export");
                app.WaitFor(() => app.Text("toast") == "已导出到桌面");
                string file = Path.Combine(App.Home, "Desktop", "迟日-专注记录-" + App.Today + ".csv");
                var lines = File.ReadAllLines(file);
                Assert.Equal("开始,结束,分钟,任务", lines[0]);
                // Every field is quoted and quotes inside are doubled, so the title 写"代码" becomes
                // "写""代码""" at the end of the row.
                Assert.EndsWith(",\"25\",\"写\"\"代码\"\"\"", lines[1]);
                // The shell log shows explorer was asked to select the new file.
                app.WaitFor(() => Log.Contains("/select," + file));
            }
        }

        [Fact]
        public void CopyPutsTheDiaryOnTheClipboard()
        {
            App.Wipe();
            using (var app = App.Start())
            {
                app.Set("#diaryText", "抄一下");
                app.Click("copyDiary");
                // Clipboard access needs an STA thread, so the read runs on the UI thread.
                app.WaitFor(() => app.Ui(() => Clipboard.GetText()) == "抄一下");
            }
        }

        [Fact]
        public void WindowHidesToTheTrayAndRemembersItsPlace()
        {
            App.Wipe();
            using (var app = App.Start())
            {
                app.Click("winClose");
                // Closing hides the window to the tray and sets hinted in the state file.
                app.WaitFor(() => !app.Ui(() => app.Main.Visible) && Json.Bool(App.ReadJson(App.StateFile), "hinted"));
                app.Ui(() => app.Main.ShowMain());
                app.Click("winFull");
                app.WaitFor(() => app.Text("winFull") == "退出全屏");
                // Full screen covers the whole primary screen.
                Assert.Equal(Screen.PrimaryScreen.Bounds, app.Ui(() => app.Main.Bounds));
                app.Click("winFull");
                app.WaitFor(() => app.Text("winFull") == "全屏");
                // Bounds set just before quitting must come back on the next start.
                app.Ui(() => app.Main.Bounds = new Rectangle(100, 120, 900, 600));
                app.Quit();
            }
            using (var app = App.Start())
                Assert.Equal(new Rectangle(100, 120, 900, 600), app.Ui(() => app.Main.Bounds));
        }

        [Fact]
        public void LinksAndFoldersOpenInTheShell()
        {
            App.Wipe();
            using (var app = App.Start())
            {
                app.Click("openJournal");
                app.Click("openScenery");
                app.Click("openData");
                app.Js("chrome.webview.postMessage({ type: 'open', url: 'https://example.com/说明' })");
                // Path.Combine with an empty name gives the data folder itself; TrimEnd drops any
                // trailing slash so each entry can match a log line exactly.
                var want = new[] { "日记", "风景", "" }.Select(d => Path.Combine(App.Data, d).TrimEnd('/')).Concat(new[] { "https://example.com/说明" });
                // Splitting into lines means each expected entry must equal a whole line, not just
                // appear inside one.
                app.WaitFor(() => want.All(Log.Split('\n').Contains));
            }
        }
    }
}
