/*
 * Keeps a local cache of recent Bing homepage images, with an index in bing.json under
 * Store.Cache. List reads that index and returns an empty list on any read or parse failure.
 * Refresh returns the cached list unchanged in three cases: an entry for today's local date
 * already exists, another refresh is running, or the last attempt was under five minutes ago.
 * Otherwise it reads the archive feed, downloads missing images through Fetch, and rewrites the
 * index keeping the newest 20. A failed feed request yields no hits, so the previous entries carry
 * over.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Chiri
{
    /// <summary>
    /// 壁纸就是每天的必应首页：拿一次存下来，天天不一样，不用自己收藏。
    ///
    /// 没网、超时、接口忽然不像了 —— 都只是今天没得换，绝不影响本地。
    /// </summary>
    public static class Bing
    {
        /// <summary>
        /// UTC time of the last network attempt; MinValue means the first call is never held back
        /// by the five-minute wait.
        /// </summary>
        static DateTime lastTry = DateTime.MinValue;
        /// <summary>
        /// Set before the first await and cleared in the finally block, so a call arriving
        /// mid-refresh gets the cached list instead of starting a second one.
        /// </summary>
        static bool busy;

        static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };

        static string IndexFile { get { return Path.Combine(Store.Cache, "bing.json"); } }
        /// <summary>
        /// The same base is prepended to the feed path and to each image url the feed returns.
        /// </summary>
        static string Site { get { return Environment.GetEnvironmentVariable("CHIRI_BING") ?? "https://cn.bing.com"; } }

        /// <summary>本地那几张，没有就是空。</summary>
        public static List<object> List()
        {
            try { return Json.Arr(Json.Parse(File.ReadAllText(IndexFile, Util.UTF8))) ?? new List<object>(); }
            catch { return new List<object>(); }
        }

        /// <summary>能连多久是多久，超时就用本地那几张。</summary>
        public static async Task<List<object>> Refresh()
        {
            var have = List();
            string todayKey = DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            // Compares against the feed's startdate stored as "date", using today's local date in
            // the same yyyyMMdd form.
            bool fresh = have.Any(x => Json.Str(Json.Obj(x), "date", "") == todayKey);
            // Example: an attempt at 10:00:00 and another call at 10:04:00 give 240 s < 300, so
            // the cached list is returned.
            if (fresh || busy || (DateTime.UtcNow - lastTry).TotalSeconds < 300) return have;
            busy = true;
            // Recorded before the request, so a failing request also starts the five-minute wait.
            lastTry = DateTime.UtcNow;
            try
            {
                List<object> hits;
                try
                {
                    string body = await http.GetStringAsync(Site + "/HPImageArchive.aspx?format=js&idx=0&n=8&mkt=zh-CN").ConfigureAwait(false);
                    hits = Json.Arr(Json.Get(Json.Obj(Json.Parse(body)), "images")) ?? new List<object>();
                }
                catch { hits = new List<object>(); }

                // Works on a copy; the new index replaces the old one only when written at the
                // end.
                var items = have.ToList();
                foreach (var x in hits)
                {
                    var it = Json.Obj(x);
                    string date = Json.Str(it, "startdate", "");
                    string url = Json.Str(it, "url", "");
                    // The date becomes part of the file name and the sort key, so only an 8-digit
                    // date is accepted.
                    if (date == "" || url == "" || !Regex.IsMatch(date, @"^\d{8}$")) continue;
                    string file = "bing-" + date + ".jpg";
                    var entry = new Dictionary<string, object>
                    {
                        ["file"] = file, ["date"] = date,
                        ["title"] = Json.Str(it, "title", ""), ["copyright"] = Json.Str(it, "copyright", ""),
                    };
                    // Any older entry for the same day is dropped first; it comes back only if the
                    // image file exists or downloads.
                    items.RemoveAll(x2 => Json.Str(Json.Obj(x2), "date", "") == date);
                    string p = Path.Combine(Store.Cache, file);
                    bool ok = File.Exists(p);
                    // Tries the UHD variant first by swapping "_1920x1080" in the url, then the
                    // url as given.
                    if (!ok) ok = await Fetch(new[] { Site + url.Replace("_1920x1080", "_UHD"), Site + url }, p).ConfigureAwait(false);
                    if (ok) items.Add(entry);
                }

                // yyyyMMdd strings sort ordinally in date order, so this puts the newest first.
                items = items.OrderByDescending(x => Json.Str(Json.Obj(x), "date", ""), StringComparer.Ordinal).ToList();
                // Path.GetFileName keeps deletion inside Store.Cache whatever the stored name
                // holds.
                foreach (var x in items.Skip(20))
                    try { File.Delete(Path.Combine(Store.Cache, Path.GetFileName(Json.Str(Json.Obj(x), "file", "")))); } catch { }
                items = items.Take(20).ToList();
                // A failed index write is swallowed; the returned list still reflects this run.
                try { Util.WriteAtomic(IndexFile, Json.Stringify(items)); } catch { }
                return items;
            }
            finally { busy = false; }
        }

        /// <summary>
        /// Tries each url in order and writes the first acceptable response to dest; returns false
        /// if none succeeds.
        /// </summary>
        static async Task<bool> Fetch(string[] urls, string dest)
        {
            foreach (string u in urls)
            {
                try
                {
                    byte[] b = await http.GetByteArrayAsync(u).ConfigureAwait(false);
                    // A response of 20000 bytes or less is not written, and the next url is tried.
                    if (b.Length > 20000) { File.WriteAllBytes(dest, b); return true; }
                }
                catch { }
            }
            return false;
        }
    }
}
