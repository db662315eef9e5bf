// Stand-in for the study-room server, the update site and Bing's image archive, on 127.0.0.1.
// Usage: ChiriServer PORT FOLDER. Login codes are printed here instead of being mailed; state lives
// in memory. FOLDER holds version.json and the files beside it, and bing/ with yyyyMMdd_NAME.jpg.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Chiri;

static class Server
{
    sealed class Account { public string Uid, Email, Name; public bool Consent; }
    sealed class Fail : Exception { public int Code; public Fail(int code, string msg) : base(msg) { Code = code; } }

    static string dir;
    static readonly object gate = new object();
    static readonly Random random = new Random();
    static readonly Dictionary<string, Account> accounts = new Dictionary<string, Account>();      // email →
    static readonly Dictionary<string, string> codes = new Dictionary<string, string>();           // email → code
    static readonly Dictionary<string, string> tokens = new Dictionary<string, string>();          // token → email
    static readonly Dictionary<string, Dictionary<string, object>> status = new Dictionary<string, Dictionary<string, object>>();
    static readonly Dictionary<string, Dictionary<string, Dictionary<string, object>>> rounds = new Dictionary<string, Dictionary<string, Dictionary<string, object>>>();
    static readonly List<Dictionary<string, object>> sessions = new List<Dictionary<string, object>>();
    static int lastUid;

    static void Main(string[] args)
    {
        dir = Path.GetFullPath(args.Length > 1 ? args[1] : ".");
        var http = new HttpListener();
        http.Prefixes.Add("http://127.0.0.1:" + (args.Length > 0 ? args[0] : "8765") + "/");
        http.Start();
        Console.WriteLine("ChiriServer on " + http.Prefixes.First() + ", files from " + dir);
        while (true)
        {
            var ctx = http.GetContext();
            ThreadPool.QueueUserWorkItem(_ => Answer(ctx));
        }
    }

    static void Answer(HttpListenerContext ctx)
    {
        var res = ctx.Response;
        try
        {
            string path = ctx.Request.Url.AbsolutePath;
            if (path.StartsWith("/api/") || path == "/HPImageArchive.aspx")
            {
                Dictionary<string, object> o;
                try { o = Api(ctx.Request, path); }
                catch (Fail f) { res.StatusCode = f.Code; o = new Dictionary<string, object> { ["error"] = f.Message }; }
                o["now"] = Util.NowMs;
                Send(res, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(Json.Stringify(o)));
                return;
            }
            string file = Path.GetFullPath(Path.Combine(dir, Uri.UnescapeDataString(path).TrimStart('/')));
            if (!file.StartsWith(dir) || !File.Exists(file)) { res.StatusCode = 404; res.Close(); return; }
            Send(res, file.EndsWith(".json") ? "application/json" : "application/octet-stream", File.ReadAllBytes(file));
        }
        catch (Exception e) { Console.WriteLine(e.Message); try { res.StatusCode = 500; res.Close(); } catch { } }
    }

    static void Send(HttpListenerResponse res, string type, byte[] body)
    {
        res.ContentType = type;
        res.ContentLength64 = body.Length;
        res.OutputStream.Write(body, 0, body.Length);
        res.Close();
    }

    static Dictionary<string, object> Api(HttpListenerRequest req, string path)
    {
        var q = req.QueryString;
        if (path == "/api/version/wait") return WaitRelease(int.TryParse(q["build"], out int b) ? b : 0);
        if (path == "/HPImageArchive.aspx") return BingImages(int.TryParse(q["idx"], out int i) ? i : 0, int.TryParse(q["n"], out int n) ? n : 1);
        Dictionary<string, object> body;
        using (var r = new StreamReader(req.InputStream, Encoding.UTF8))
        {
            string text = r.ReadToEnd();
            try { body = text.Trim() == "" ? new Dictionary<string, object>() : Json.Obj(Json.Parse(text)) ?? throw new FormatException(); }
            catch (FormatException) { throw new Fail(400, "请求不是 JSON 对象"); }
        }
        lock (gate)
        {
            if (path == "/api/info") return new Dictionary<string, object> { ["name"] = "迟日自习室（本机替身）" };
            if (path == "/api/auth/code") return SendCode(Json.Str(body, "email").Trim().ToLowerInvariant());
            if (path == "/api/auth/code/verify") return Verify(Json.Str(body, "email").Trim().ToLowerInvariant(), Json.Str(body, "code").Trim());

            string auth = req.Headers["Authorization"] ?? "";
            string token = auth.StartsWith("Bearer ") ? auth.Substring(7) : "";
            if (!tokens.TryGetValue(token, out string email)) throw new Fail(401, "请先登录");
            var me = accounts[email];
            switch (path)
            {
                case "/api/auth/logout":
                    tokens.Remove(token);
                    return new Dictionary<string, object> { ["ok"] = true };
                case "/api/me/delete":
                    foreach (var t in tokens.Where(kv => kv.Value == email).Select(kv => kv.Key).ToList()) tokens.Remove(t);
                    accounts.Remove(email); status.Remove(me.Uid); rounds.Remove(me.Uid);
                    foreach (var s in sessions) ((List<object>)s["members"]).Remove(me.Uid);
                    return new Dictionary<string, object> { ["deleted"] = true };
                case "/api/me/consent":
                    me.Consent = Json.Bool(body, "rounds");
                    return new Dictionary<string, object> { ["account"] = AccountOf(me) };
                case "/api/status":
                    var st = new Dictionary<string, object>();
                    foreach (string k in new[] { "state", "paused", "endAt", "remaining", "total", "client", "up" }) st[k] = Json.Get(body, k);
                    status[me.Uid] = st;
                    return Room(me);
                case "/api/room":
                    return Room(me);
                case "/api/rounds":
                    if (!me.Consent) throw new Fail(403, "还没有同意分享专注记录");
                    if (!rounds.TryGetValue(me.Uid, out var mine)) rounds[me.Uid] = mine = new Dictionary<string, Dictionary<string, object>>();
                    int saved = 0;
                    foreach (var r in (Json.Arr(Json.Get(body, "rounds")) ?? new List<object>()).Select(Json.Obj))
                        if (Json.Get(r, "rid") is string rid && !mine.ContainsKey(rid)) { mine[rid] = r; saved++; }
                    return new Dictionary<string, object> { ["saved"] = saved };
                case "/api/together":
                    var open = sessions.FirstOrDefault(s => (long)s["endAt"] > Util.NowMs);
                    if (open == null)
                    {
                        double minutes = Math.Max(1, Json.Num(body, "minutes", 25));
                        open = new Dictionary<string, object> {
                            ["sid"] = "s" + Guid.NewGuid().ToString("N").Substring(0, 8), ["by"] = me.Uid,
                            ["endAt"] = Util.NowMs + (long)(minutes * 60000), ["members"] = new List<object> { me.Uid },
                        };
                        sessions.Add(open);
                    }
                    return new Dictionary<string, object> { ["session"] = open };
                case "/api/join":
                    var ses = sessions.FirstOrDefault(s => (string)s["sid"] == Json.Str(body, "sid") && (long)s["endAt"] > Util.NowMs);
                    if (ses == null) throw new Fail(404, "这一轮已经结束了");
                    var members = (List<object>)ses["members"];
                    if (!members.Contains(me.Uid)) members.Add(me.Uid);
                    return new Dictionary<string, object> { ["session"] = ses };
            }
            throw new Fail(404, "没有这个接口");
        }
    }

    static Dictionary<string, object> SendCode(string email)
    {
        if (!email.Contains("@")) throw new Fail(400, "邮箱地址不对");
        string code = random.Next(100000, 1000000).ToString();
        codes[email] = code;
        Console.WriteLine("验证码 " + email + " " + code);
        return new Dictionary<string, object> { ["sent"] = true };
    }

    static Dictionary<string, object> Verify(string email, string code)
    {
        if (code == "" || !codes.TryGetValue(email, out string want) || want != code) throw new Fail(400, "验证码不对");
        codes.Remove(email);
        if (!accounts.TryGetValue(email, out var a))
            accounts[email] = a = new Account { Uid = "u" + (++lastUid), Email = email, Name = email.Split('@')[0] };
        string token = Guid.NewGuid().ToString("N");
        tokens[token] = email;
        return new Dictionary<string, object> { ["token"] = token, ["account"] = AccountOf(a) };
    }

    static Dictionary<string, object> AccountOf(Account a)
    {
        return new Dictionary<string, object> {
            ["uid"] = a.Uid, ["email"] = a.Email, ["name"] = a.Name,
            ["consent"] = new Dictionary<string, object> { ["rounds"] = a.Consent },
        };
    }

    static Dictionary<string, object> Room(Account me)
    {
        long dayStart = Util.Ms(DateTime.Today.ToUniversalTime());
        var members = accounts.Values.Where(a => status.ContainsKey(a.Uid)).Select(a => {
            var m = new Dictionary<string, object>(status[a.Uid]) { ["uid"] = a.Uid, ["name"] = a.Name };
            m["today"] = rounds.TryGetValue(a.Uid, out var rs) ? rs.Values.Where(r => Json.Num(r, "end") >= dayStart).Sum(r => Json.Num(r, "minutes")) : 0;
            return (object)m;
        }).ToList();
        return new Dictionary<string, object> {
            ["me"] = me.Uid, ["account"] = AccountOf(me), ["members"] = members,
            ["sessions"] = sessions.Where(s => (long)s["endAt"] > Util.NowMs).Cast<object>().ToList(),
        };
    }

    static int PublishedBuild()
    {
        try { return (int)Json.Num(Json.Obj(Json.Get(Json.Obj(Json.Parse(File.ReadAllText(Path.Combine(dir, "version.json")))), "win")), "build"); }
        catch { return 0; }
    }

    static Dictionary<string, object> WaitRelease(int known)
    {
        // The long poll answers as soon as a newer build is published, or after about a minute.
        for (int i = 0; i < 60 && PublishedBuild() <= known; i++) Thread.Sleep(1000);
        return new Dictionary<string, object> { ["build"] = PublishedBuild() };
    }

    /// <summary>
    /// The query's format and other fields are ignored, so this stub always answers JSON built from
    /// local files, newest date first, while the public archive picks its output format by the
    /// format parameter.
    /// </summary>
    static Dictionary<string, object> BingImages(int idx, int n)
    {
        string folder = Path.Combine(dir, "bing");
        var files = Directory.Exists(folder) ? Directory.GetFiles(folder, "*.jpg").Select(Path.GetFileName) : new string[0];
        var images = files.Where(f => f.Length > 9 && f[8] == '_' && f.Take(8).All(char.IsDigit))
            .OrderByDescending(f => f, StringComparer.Ordinal).Skip(idx).Take(n)
            .Select(f => (object)new Dictionary<string, object> {
                ["startdate"] = f.Substring(0, 8), ["url"] = "/bing/" + Uri.EscapeDataString(f),
                ["title"] = Path.GetFileNameWithoutExtension(f).Substring(9), ["copyright"] = "本机替身服务器",
            }).ToList();
        return new Dictionary<string, object> { ["images"] = images };
    }
}
