/*
 * Runs the room server from the stubs folder as a separate mono process on a free loopback port
 * with its own temp folder. Its printed lines are read to pick up login codes, and its HTTP API is
 * called directly to act as a second member. Tests point the program's settings at that server,
 * log in through the page, and check what the server then reports. One test answers Room's calls
 * from an HttpListener to check error mapping and clock skew. Others serve an update and a set of
 * images.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace Chiri.Tests
{
    /// <summary>stubs/Server run as its own process, as the README starts it.</summary>
    sealed class Server : IDisposable
    {
        /// <summary>
        /// Passing Dir and Port back into the constructor starts a new process on the same address
        /// and folder.
        /// </summary>
        public readonly string Dir;
        public readonly int Port;
        readonly Process process;
        readonly List<string> lines = new List<string>();
        static readonly HttpClient http = new HttpClient();

        public Server(int port = 0, string dir = null)
        {
            Port = port == 0 ? FreePort() : port;
            Dir = dir ?? Path.Combine(Path.GetTempPath(), "chiri-server-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Dir);
            // mono runs ChiriServer.exe from the test output directory, given the port and the
            // folder.
            process = Process.Start(new ProcessStartInfo("mono", $"ChiriServer.exe {Port} \"{Dir}\"") {
                UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
            });
            // Output lines are collected on a reader thread; e.Data is null at end of stream and
            // is kept as an empty line.
            process.OutputDataReceived += (s, e) => { lock (lines) lines.Add(e.Data ?? ""); };
            process.BeginOutputReadLine();
            // Blocks until the start line appears, so calls made right after construction find the
            // server listening.
            Line("ChiriServer on");
        }

        public string Url { get { return "http://127.0.0.1:" + Port; } }

        public static int FreePort()
        {
            // Port 0 lets the system choose; the listener is stopped at once so the number is free
            // for the server process.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>The next line the server printed that starts so; each line is taken once.</summary>
        public string Line(string start)
        {
            // Polls 150 times at 100 ms, about 15 s. Removing the matched line means two waits for
            // the same prefix, such as two codes for one email, get two different lines.
            for (int i = 0; i < 150; i++, Thread.Sleep(100))
                lock (lines) { var l = lines.FirstOrDefault(x => x.StartsWith(start)); if (l != null) { lines.Remove(l); return l; } }
            throw new TimeoutException("the server did not print " + start);
        }

        public Dictionary<string, object> Call(string method, string path, object body = null, string token = null)
        {
            var req = new HttpRequestMessage(new HttpMethod(method), Url + path);
            if (body != null) req.Content = new StringContent(Json.Stringify(body), Encoding.UTF8, "application/json");
            if (token != null) req.Headers.Add("Authorization", "Bearer " + token);
            // Blocks on the response and parses the body as JSON whatever the status, so an error
            // reply comes back as an object with its error field.
            return Json.Obj(Json.Parse(http.SendAsync(req).Result.Content.ReadAsStringAsync().Result));
        }

        /// <summary>Another member, logged in straight through the API.</summary>
        public string LogIn(string email)
        {
            Call("POST", "/api/auth/code", new Dictionary<string, object> { ["email"] = email });
            // The code is the last space-separated word of the line the server printed for this
            // email.
            string code = Line("验证码 " + email).Split(' ').Last();
            return Json.Str(Call("POST", "/api/auth/code/verify", new Dictionary<string, object> { ["email"] = email, ["code"] = code }), "token");
        }

        /// <summary>
        /// Errors are ignored, so disposing again after the process has already exited does
        /// nothing.
        /// </summary>
        public void Dispose() { try { process.Kill(); process.WaitForExit(); } catch { } }
    }

    public class RoomTests
    {
        static void LogIn(App app, Server server, string email)
        {
            // The room check has to report a connection before the login form is used.
            app.Click("roomCheck");
            app.WaitFor(() => app.Text("roomInfo").StartsWith("连上了"));
            app.Set("#email", email);
            app.Click("sendCode");
            app.Set("#code", server.Line("验证码 " + email).Split(' ').Last());
            app.Click("verify");
            // Logged in once the member list shows the email's name before the at sign, marked as
            // self.
            app.WaitFor(() => app.Text("members").Contains(email.Split('@')[0] + "（我）"));
        }

        /// <summary>
        /// roomOn with this server's URL, and focus rounds of 0.03 minutes, 1.8 s.
        /// </summary>
        static string Settings(Server s) { return "{\"roomOn\":true,\"roomURL\":\"" + s.Url + "\",\"focus\":0.03}"; }
        /// <summary>
        /// Reads back empty after logout or a rejected token, which the tests wait on.
        /// </summary>
        static string Token() { return Json.Str(App.ReadJson(App.StateFile), "token"); }

        [Fact]
        public void LoginSharesRoundsAndLogoutOr401DropsTheToken()
        {
            using (var server = new Server())
            {
                App.Wipe(Settings(server));
                // A 25-minute round ending now, recorded for today, to be shared.
                File.WriteAllText(Path.Combine(App.Data, "专注记录.jsonl"), "{\"id\":\"R1\",\"date\":\"" + App.Today + "\",\"start\":" + (Util.NowMs - 1500000)
                    + ",\"end\":" + Util.NowMs + ",\"minutes\":25}\n");
                string other = server.LogIn("lin@example.com");
                // The today minutes the server reports for the member named me, as seen with the
                // other member's token.
                Func<double> shared = () => Json.Num(Json.Arr(server.Call("GET", "/api/room", null, other)["members"]).Select(Json.Obj).First(m => Json.Str(m, "name") == "me"), "today");
                using (var app = App.Start())
                {
                    LogIn(app, server, "me@example.com");
                    Assert.NotEqual("", Token());
                    // The token kept in the state file is not the in-memory token written out as
                    // is.
                    Assert.DoesNotContain(app.Get<string>("token"), File.ReadAllText(App.StateFile));
                    Assert.Equal("idle", Json.Str(Json.Arr(server.Call("GET", "/api/room", null, other)["members"]).Select(Json.Obj).First(m => Json.Str(m, "name") == "me"), "state"));

                    app.Click("shareRounds");
                    // Sharing uploads the seeded 25 minutes.
                    app.WaitFor(() => shared() == 25);
                    app.Click("startFocus");
                    // The 1.8 s round adds its measured minutes, slightly over 0.03, so the total
                    // passes 25.03.
                    app.WaitFor(() => shared() > 25.03);
                    string tok = app.Get<string>("token");
                    app.Click("logout");
                    app.WaitFor(() => Token() == "" && app.Js("document.getElementById('roomLogin').hidden") == "false");
                    // After logout the server refuses the old token with its login-required error.
                    Assert.Equal("请先登录", Json.Str(server.Call("GET", "/api/room", null, tok), "error"));

                    LogIn(app, server, "me@example.com");
                    // Kills the server and starts a new process on the same port and folder; after
                    // the program's next refresh against it, the stored token reads back empty.
                    server.Dispose();
                    using (new Server(server.Port, server.Dir))
                    {
                        app.Click("roomRefresh");
                        app.WaitFor(() => Token() == "");
                    }
                }
            }
        }

        [Fact]
        public void FocusTogetherStartsASharedRoundOrJoinsTheOpenOne()
        {
            using (var server = new Server())
            {
                // Focus rounds of 20 minutes instead of 0.03.
                App.Wipe(Settings(server).Replace("0.03", "20"));
                using (var app = App.Start())
                {
                    LogIn(app, server, "me@example.com");
                    app.Click("together");
                    app.WaitFor(() => (string)app.Timer()["sid"] != "");
                    string lin = server.LogIn("lin@example.com");
                    var mine = Json.Obj(Json.Arr(server.Call("GET", "/api/room", null, lin)["sessions"])[0]);
                    Assert.Equal(app.Timer()["sid"], mine["sid"]);
                    // End times on server and client agree within 3 s.
                    Assert.InRange(Json.Num(mine, "endAt") - Convert.ToDouble(app.Timer()["endAt"]), -3000, 3000);
                    Assert.InRange((int)app.Timer()["total"], 19 * 60, 20 * 60);

                    // Replacing confirm makes the deletion dialog answer yes without blocking the
                    // page.
                    app.Js("window.confirm = () => true");
                    app.Click("deleteMe");
                    app.WaitFor(() => Token() == "");
                    // After deletion the room lists no members to the other user.
                    Assert.Empty(Json.Arr(server.Call("GET", "/api/room", null, lin)["members"]));
                }
            }
            using (var server = new Server())
            {
                App.Wipe(Settings(server));
                string lin = server.LogIn("lin@example.com");
                // The other member opens a 10-minute session through the API before the program
                // starts.
                var theirs = Json.Obj(server.Call("POST", "/api/together", new Dictionary<string, object> { ["minutes"] = 10 }, lin)["session"]);
                using (var app = App.Start())
                {
                    LogIn(app, server, "me@example.com");
                    // The open session shows up as exactly one join button.
                    app.WaitFor(() => app.Js("document.querySelectorAll('[data-join]').length") == "1");
                    app.Js("document.querySelector('[data-join]').click()");
                    app.WaitFor(() => (string)app.Timer()["sid"] == (string)theirs["sid"]);
                    Assert.InRange(Json.Num(theirs, "endAt") - Convert.ToDouble(app.Timer()["endAt"]), -3000, 3000);
                    app.Click("stop");
                    // Starting together while a session is open joins it rather than opening
                    // another, so that session ends up with two members.
                    app.Click("together");
                    app.WaitFor(() => (string)app.Timer()["sid"] == (string)theirs["sid"]);
                    Assert.Equal(2, Json.Arr(Json.Obj(Json.Arr(server.Call("GET", "/api/room", null, lin)["sessions"])[0])["members"]).Count);
                }
            }
        }

        [Fact]
        public async Task RoomCallRules()
        {
            // An HttpListener on a free port answers Room's requests with the queued replies in
            // order, recording each path and Authorization header.
            var listener = new HttpListener();
            int port = Server.FreePort();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            string token = "";
            // Room reads and writes the token through these delegates; its Url has no scheme, and
            // requests still reach the listener.
            var room = new Room("", () => token, t => token = t) { Url = "127.0.0.1:" + port };
            var answers = new Queue<(int, string)>(new[] {
                (200, "{\"name\":\"x\",\"now\":" + (Util.NowMs + 60000) + "}"), (500, "{\"error\":\"服务器坏了\"}"), (502, "<html>"), (401, "{}"),
            });
            var seen = new List<string>();
            new Thread(() => {
                while (answers.Count > 0)
                {
                    var ctx = listener.GetContext();
                    seen.Add(ctx.Request.Url.AbsolutePath + " " + ctx.Request.Headers["Authorization"]);
                    var (code, body) = answers.Dequeue();
                    ctx.Response.StatusCode = code;
                    var b = Encoding.UTF8.GetBytes(body);
                    ctx.Response.OutputStream.Write(b, 0, b.Length);
                    ctx.Response.Close();
                }
            }) { IsBackground = true }.Start();

            // Before On is set, the room call fails with the setup message and sends nothing,
            // since seen records no such request.
            Assert.Equal("先在设置里填好自习室服务器地址", (await room.Call("GET", "/api/room")).Error);
            var info = await room.Call("GET", "/api/info");
            Assert.Null(info.Error);
            // The info reply puts the server clock 60 s ahead, so Skew comes out near 60000 ms.
            Assert.InRange(room.Skew, 59000, 61000);
            room.On = true;
            token = "tok";
            // A 500 with a JSON error body gives that body's message.
            Assert.Equal("服务器坏了", (await room.Call("GET", "/api/room")).Error);
            // A 502 with an HTML body gives the generic message with the status code; auth false
            // sends no Authorization header.
            Assert.Equal("自习室出错了（502）", (await room.Call("POST", "/api/auth/code", new Dictionary<string, object>(), auth: false)).Error);
            Assert.Equal(401, (await room.Call("GET", "/api/room")).Code);
            // The bearer header went with the two room calls and with neither the info call nor
            // the unauthenticated one.
            Assert.Equal(new[] { "/api/info ", "/api/room Bearer tok", "/api/auth/code ", "/api/room Bearer tok" }, seen);
            listener.Stop();
        }

        [Fact]
        public void UpdateIsFoundThenInstalledOnlyWhenItsHashMatches()
        {
            using (var server = new Server())
            {
                byte[] setup = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ChiriSetup.exe"));
                File.WriteAllBytes(Path.Combine(server.Dir, "ChiriSetup.exe"), setup);
                // The installer's SHA-256 as uppercase hex, the form version.json publishes.
                string sha = string.Concat(SHA256.Create().ComputeHash(setup).Select(b => b.ToString("X2")));
                // Writes version.json in the server folder with a build number, the installer's
                // path and size, and the given hash.
                void Publish(int build, string hash) => File.WriteAllText(Path.Combine(server.Dir, "version.json"),
                    "{\"version\":\"0." + build + "\",\"date\":\"2026-12-13\",\"notes\":\"更稳了\",\"win\":{\"build\":" + build
                    + ",\"exe\":\"/ChiriSetup.exe\",\"size\":" + setup.Length + ",\"sha256\":\"" + hash + "\"}}");
                // Earlier update folders are removed first, so the one this run makes can be
                // picked with Single.
                foreach (var d in Directory.GetDirectories(Path.GetTempPath(), "chiri-update-*")) Directory.Delete(d, true);
                App.Wipe("{\"roomURL\":\"" + server.Url + "\"}");
                using (var app = App.Start())
                {
                    // A published hash that does not match the installer.
                    Publish(17, new string('0', 64));
                    app.WaitFor(() => app.Text("updTitle").StartsWith("新版本 0.17（2026-12-13）"), 30);
                    Assert.Equal(server.Url + "/#install", Json.Parse(app.Js("document.getElementById('updLink').dataset.url")));
                    app.OpenMenu();
                    Assert.Equal("新版本 0.17 可以更新了…", app.Get<ToolStripMenuItem>("updItem").Text);
                    app.Click("updInstall");
                    // The mismatched download is refused and its temp folder removed.
                    app.WaitFor(() => app.Text("updState") == "下载的安装程序和服务器公布的校验值对不上，这次先不更新");
                    Assert.Empty(Directory.GetDirectories(Path.GetTempPath(), "chiri-update-*"));

                    Publish(18, sha);
                    app.WaitFor(() => app.Text("updTitle").StartsWith("新版本 0.18"), 30);
                    app.Click("updInstall");
                    // With the right hash the installer is run and the program ends.
                    app.WaitFor(() => app.Ended, 30);
                    string log = Path.Combine(Directory.GetDirectories(Path.GetTempPath(), "chiri-update-*").Single(), "setup.log");
                    app.WaitFor(() => File.Exists(log));
                    // setup.log records that the installer ran with the silent and relaunch flags.
                    Assert.Equal("ChiriSetup /S /RELAUNCH", File.ReadAllText(log).Trim());
                }
            }
        }

        [Fact]
        public void BingImagesAreCachedAndTwentyKept()
        {
            using (var server = new Server())
            {
                App.Wipe();
                string cache = Path.Combine(App.Data, ".cache");
                Directory.CreateDirectory(cache);
                Directory.CreateDirectory(Path.Combine(server.Dir, "bing"));
                // Fifteen cached images of 30000 bytes each, listed with their dates in bing.json.
                var old = Enumerable.Range(1, 15).Select(d => $"202610{d:00}").ToList();
                foreach (var d in old) File.WriteAllBytes(Path.Combine(cache, "bing-" + d + ".jpg"), new byte[30000]);
                File.WriteAllText(Path.Combine(cache, "bing.json"), Json.Stringify(old.Select(d => (object)new Dictionary<string, object> { ["file"] = "bing-" + d + ".jpg", ["date"] = d }).ToList()));
                // Nine offered images; the fifth is smaller, 20000 bytes.
                for (int d = 1; d <= 9; d++)
                    File.WriteAllBytes(Path.Combine(server.Dir, "bing", $"202611{d:00}_湖{d}.jpg"), new byte[d == 5 ? 20000 : 30000]);
                // CHIRI_BING points the program's daily image fetch at this server, and it stays
                // set for the rest of the process.
                Environment.SetEnvironmentVariable("CHIRI_BING", server.Url);
                using (var app = App.Start())
                {
                    app.Click("refreshBing");
                    app.WaitFor(() => app.Js("bings.length") == "20");
                    var files = Directory.GetFiles(cache, "bing-*.jpg").Select(Path.GetFileName).OrderBy(f => f).ToList();
                    Assert.Equal(20, files.Count);
                    // Twenty are kept: the two oldest cached images are gone, and neither the
                    // first offered image nor the smaller fifth one is stored.
                    Assert.Equal("bing-20261003.jpg", files[0]);
                    Assert.DoesNotContain("bing-20261105.jpg", files);
                    Assert.DoesNotContain("bing-20261101.jpg", files);
                    // The newest offered image comes first, titled by the part of its file name
                    // after the underscore.
                    Assert.Equal("湖9", app.Js("bings[0].title").Trim('"'));
                }
            }
        }
    }
}
