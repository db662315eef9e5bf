/*
 * Shared helpers: a BOM-less UTF-8 encoding, Unix-millisecond timestamps, yyyy-MM-dd day strings,
 * minute formatting, a replace-in-one-step file write and readable exception messages.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Chiri
{
    public static class Util
    {
        /// <summary>
        /// false means writes emit no byte order mark.
        /// </summary>
        public static readonly UTF8Encoding UTF8 = new UTF8Encoding(false);

        public static long Ms(DateTime utc)
        {
            // Expects a UTC value; subtraction ignores Kind, so local time is offset by the zone
            // difference.
            return (long)(utc - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        }
        public static long NowMs { get { return Ms(DateTime.UtcNow); } }

        public static string Day(DateTime local)
        {
            return local.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        public static bool IsDay(string s)
        {
            // Checks shape only: "2026-13-45" passes.
            return s != null && Regex.IsMatch(s, @"^\d{4}-\d{2}-\d{2}$");
        }

        /// <summary>友好时长：125 → "2 小时 5 分"</summary>
        public static string FmtMin(int m)
        {
            if (m >= 60)
            {
                int h = m / 60, mm = m % 60;
                // Whole hours drop the minutes part: 60 gives "1 小时".
                return mm > 0 ? h + " 小时 " + mm + " 分" : h + " 小时";
            }
            return m + " 分钟";
        }

        // ---------- 文件 ----------

        public static void WriteAtomic(string path, string text)
        {
            // A random 8-hex suffix keeps concurrent writes from sharing a temp file.
            string tmp = path + ".tmp-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            File.WriteAllText(tmp, text, UTF8);
            try
            {
                // File.Replace swaps the temp over an existing file; Move is used when there is
                // none yet.
                if (File.Exists(path)) File.Replace(tmp, path, null);
                else File.Move(tmp, path);
            }
            catch (IOException)
            {
                // On IOException it copies over the target and removes the temp; other exceptions
                // propagate and leave the temp behind.
                File.Copy(tmp, path, true);
                File.Delete(tmp);
            }
        }

        /// <summary>把异常变成能看的话，超时特别点名。</summary>
        public static string Message(Exception e)
        {
            // Checked before unwrapping, since an HttpClient timeout surfaces as this exception.
            if (e is System.Threading.Tasks.TaskCanceledException) return "连接超时";
            while (e.InnerException != null) e = e.InnerException;
            return e.Message;
        }
    }
}
