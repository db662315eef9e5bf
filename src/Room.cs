using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace Chiri
{
    /// <summary>
    /// 自习室连线：有内置地址，也可以在设置页填手动地址（留空恢复内置）。
    /// </summary>
    public sealed class Room
    {
        public bool On;
        public readonly string Builtin;
        public string Url = "";
        public string Uid = "";
        public string Synced = "";
        public bool ShareRounds;
        /// <summary>
        /// Server clock minus local clock in milliseconds, estimated at the midpoint of the last
        /// successful request.
        /// </summary>
        public double Skew;
        private readonly Func<string> getToken;
        private readonly Action<string> setToken;

        /// <summary>
        /// A null from the getter reads as "", which is what Ready tests against.
        /// </summary>
        public string Token { get => getToken() ?? ""; set => setToken(value ?? ""); }
        public string ManualOrBuiltin
        {
            get { return !string.IsNullOrWhiteSpace(Url) ? Url : Builtin; }
        }
        public string Base
        {
            get
            {
                string s = ManualOrBuiltin.Trim().TrimEnd('/');
                if (s != "" && !s.Contains("://")) s = "http://" + s;
                return s;
            }
        }
        public string SiteBase { get { return Base; } }
        public bool Reachable { get { return On && Base != ""; } }
        public bool Ready { get { return Reachable && Token != ""; } }

        public Room(string builtin, Func<string> getToken, Action<string> setToken)
        {
            Builtin = (builtin ?? "").Trim();
            this.getToken = getToken; this.setToken = setToken;
        }

        // ---------- 调接口 ----------

        public sealed class Result
        {
            public Dictionary<string, object> Data;
            public string Error;
            public int Code;
        }

        static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        public async Task<Result> Call(string method, string path, Dictionary<string, object> body = null, bool auth = true)
        {
            // /api/info is the only path allowed while On is false, and it still needs a non-empty
            // Base.
            if (!Reachable && !(path == "/api/info" && Base != ""))
                return new Result { Error = "先在设置里填好自习室服务器地址" };
            var req = new HttpRequestMessage(new HttpMethod(method), Base + path);
            string tok = Token;
            // With auth false or no token, no Authorization header is sent.
            if (auth && tok != "") req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", tok);
            if (body != null) req.Content = new StringContent(Json.Stringify(body), Util.UTF8, "application/json");

            // Send time is taken before the request so the round trip can be halved for Skew.
            long sent = Util.NowMs;
            int code;
            string text;
            try
            {
                using (var resp = await http.SendAsync(req).ConfigureAwait(false))
                {
                    code = (int)resp.StatusCode;
                    text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                }
            }
            catch (Exception e)
            {
                // Covers timeouts too, which Util.Message reports by name.
                return new Result { Error = "连不上自习室：" + Util.Message(e) };
            }

            Dictionary<string, object> data = null;
            // A body that is not a JSON object leaves data null.
            try { data = Json.Obj(Json.Parse(text)); } catch { }
            if (code != 200)
                return new Result { Data = data, Error = Json.Str(data, "error", null) ?? string.Format("自习室出错了（{0}）", code), Code = code };

            object srv = Json.Get(data, "now");
            // Example: sent at 1000, received at 1200, server now 5100; midpoint 1100 gives Skew
            // 4000. Skipped unless "now" parsed as a number.
            if (srv is double d) Skew = d - (sent + Util.NowMs) / 2.0;
            // Data is never null on success, so callers can read it without checking.
            return new Result { Data = data ?? new Dictionary<string, object>(), Code = code };
        }
    }
}
