/*
 * Lays out the app folder, by default 迟日 under the user's documents folder, and does its disk
 * reads and writes: data.json, one markdown file per day in the journal folder, an append-only
 * JSON-lines round log and a listing of scenery images. Init must run first, since every path is a
 * static field it fills; Ensure then creates the folders. Reads of missing or unreadable files
 * return null or empty. data.json and diaries are written through Util.WriteAtomic, and SaveData
 * keeps one backup per day, 30 at most.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Chiri
{
    /// <summary>
    /// 数据集中在用户的「文档\迟日\」，这样卸载时不会被误删，要清空也容易。
    /// data.json 给迟日自己看；日记/ 风景/ 给你在系统里直接拿着翻、拿着复制。
    /// </summary>
    public static class Store
    {
        public const string Name = "迟日";

        public static string Dir;
        public static string Journal;
        public static string Scenery;
        public static string Cache;
        public static string Backup;
        public static string DataFile;
        public static string RoundFile;

        public static void Init(string dir = null)
        {
            // Passing dir puts everything under another root, since every other path is built from
            // Dir.
            Dir = dir ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), Name);
            Journal = Path.Combine(Dir, "日记");
            Scenery = Path.Combine(Dir, "风景");
            Cache = Path.Combine(Dir, ".cache");
            Backup = Path.Combine(Dir, ".backup");
            DataFile = Path.Combine(Dir, "data.json");
            RoundFile = Path.Combine(Dir, "专注记录.jsonl");
        }

        /// <summary>每次启动补齐目录：你可能把下面删过。</summary>
        public static void Ensure()
        {
            // CreateDirectory does nothing for a folder that already exists, so this is safe on
            // every start.
            foreach (var d in new[] { Dir, Journal, Scenery, Cache, Backup })
                Directory.CreateDirectory(d);
            // 内部目录藏起来，省得用户翻到
            foreach (var d in new[] { Cache, Backup })
                try { new DirectoryInfo(d).Attributes |= FileAttributes.Hidden; } catch { }
        }

        // ---------- data.json ----------

        /// <summary>读不出就当没有，绝不因此阻止启动。</summary>
        public static RawJson LoadData()
        {
            if (!File.Exists(DataFile)) return null;
            string text;
            // Any leading BOM character in the text is removed before parsing.
            try { text = File.ReadAllText(DataFile, Util.UTF8).TrimStart('\uFEFF'); }
            catch { return null; }
            try
            {
                // Only a top-level JSON object counts; an array or scalar falls through to the
                // damaged-copy path.
                if (Json.Obj(Json.Parse(text)) != null) return new RawJson(text);
            }
            catch { }
            // 坏了就留个副本，然后照常启动 —— 关键是不能困死在启动失败
            try { File.Copy(DataFile, Path.Combine(Dir, "data.损坏-" + (Util.NowMs / 1000) + ".json"), true); }
            catch { }
            // The copy name uses Unix seconds, so two failures within one second share a file.
            return null;
        }

        public static void SaveData(string text)
        {
            // Named by local day: the first save of each day copies the file as it was before that
            // save.
            string today = Path.Combine(Backup, "data-" + Util.Day(DateTime.Now) + ".json");
            if (File.Exists(DataFile) && !File.Exists(today))
            {
                try
                {
                    File.Copy(DataFile, today);
                    var old = Directory.GetFiles(Backup, "data-*.json")
                        .Select(f => Path.GetFileName(f))
                        .OrderBy(x => x, StringComparer.Ordinal)
                        .ToList();
                    // data-yyyy-MM-dd.json names sort ordinally by date. Example: 32 files delete
                    // the oldest 2.
                    foreach (string f in old.Take(Math.Max(0, old.Count - 30))) File.Delete(Path.Combine(Backup, f));
                }
                catch { }
            }
            // Runs even if the backup step failed.
            Util.WriteAtomic(DataFile, text);
        }

        // ---------- 日记 ----------

        /// <summary>{ "2026-07-25": "正文", ... } 只带正文，时间从文件名来</summary>
        public static Dictionary<string, object> Diaries()
        {
            var diaries = new Dictionary<string, object>(StringComparer.Ordinal);
            if (!Directory.Exists(Journal)) return diaries;
            foreach (string f in Directory.GetFiles(Journal, "*.md"))
            {
                string day = Path.GetFileNameWithoutExtension(f);
                // Only yyyy-MM-dd names are loaded; other markdown files in the folder are
                // ignored.
                if (!Util.IsDay(day)) continue;
                try { diaries[day] = File.ReadAllText(f, Util.UTF8).TrimStart('\uFEFF'); }
                catch { }
            }
            return diaries;
        }

        /// <summary>空文本 = 删除那天的日记</summary>
        public static void SaveDiary(string day, string text)
        {
            // A day not shaped like yyyy-MM-dd is ignored, so the name cannot carry a path.
            if (!Util.IsDay(day)) return;
            string path = Path.Combine(Journal, day + ".md");
            // Whitespace-only text counts as empty and deletes the file.
            if (string.IsNullOrWhiteSpace(text))
            {
                if (File.Exists(path)) File.Delete(path);
                return;
            }
            Util.WriteAtomic(path, text);
        }

        // ---------- 专注记录 ----------

        public static List<object> Rounds()
        {
            var rounds = new List<object>();
            if (!File.Exists(RoundFile)) return rounds;
            foreach (string line in File.ReadAllLines(RoundFile, Util.UTF8))
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                try
                {
                    // Lines that parse to something other than an object are skipped like
                    // unparsable ones.
                    var o = Json.Parse(line.TrimStart('\uFEFF')) as Dictionary<string, object>;
                    if (o != null) rounds.Add(o);
                }
                catch { }
            }
            return rounds;
        }

        public static void AppendRound(Dictionary<string, object> rec)
        {
            // Append only, with no temp file; a crash mid-write leaves at most one bad last line,
            // which Rounds skips and which is ended here so the new record keeps a line of its own.
            string sep = "";
            if (File.Exists(RoundFile))
                using (var fs = File.OpenRead(RoundFile))
                    if (fs.Length > 0)
                    {
                        fs.Seek(-1, SeekOrigin.End);
                        if (fs.ReadByte() != '\n') sep = "\n";
                    }
            File.AppendAllText(RoundFile, sep + Json.Stringify(rec) + "\n", Util.UTF8);
        }

        // ---------- 风景 ----------

        private static readonly HashSet<string> ImageExts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { ".jpg", ".jpeg", ".png", ".webp", ".gif", ".bmp" };

        /// <summary>
        /// Returns bare file names, leaves out dot-files, matches extensions case-insensitively and
        /// sorts ordinally.
        /// </summary>
        public static List<object> Images()
        {
            if (!Directory.Exists(Scenery)) return new List<object>();
            return Directory.GetFiles(Scenery)
                .Select(f => Path.GetFileName(f))
                .Where(f => !f.StartsWith(".") && ImageExts.Contains(Path.GetExtension(f)))
                .OrderBy(f => f, StringComparer.Ordinal)
                .Cast<object>()
                .ToList();
        }
    }
}
