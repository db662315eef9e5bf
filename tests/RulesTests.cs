/*
 * xUnit tests for a focus timer, a file store, a JSON reader and writer and small formatting
 * helpers. The timer tests never wait: they replace the timer's clock with a field they move
 * forward by hand, then call Tick or FinishNow so the timer sees the new time. The store tests
 * point Store at a fresh temporary directory for each test and delete it in Dispose. xUnit builds
 * a new class instance per test, so no fields carry over between tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Chiri.Tests
{
    public class FocusTimerTests
    {
        /// <summary>
        /// Fake clock; tests move it forward instead of sleeping.
        /// </summary>
        DateTime now = new DateTime(2026, 12, 13, 8, 0, 0, DateTimeKind.Utc);
        readonly FocusTimer t = new FocusTimer();
        readonly List<string> ended = new List<string>();

        public FocusTimerTests()
        {
            // The lambda reads the field on every call, so later assignments to now reach the
            // timer.
            t.Now = () => now;
            // Each round that ends appends its kind here, giving the tests the order of endings.
            t.OnEnd += ended.Add;
        }

        /// <summary>
        /// Starts a round, moves the clock by its full length, then ticks so the timer sees the
        /// time is up and ends it.
        /// </summary>
        void Run(string kind, double minutes) { t.Start(kind, minutes, "", ""); now = now.AddMinutes(minutes); t.Tick(); }

        [Fact]
        public void StreakGrowsWithFocusAndLongBreakOrAnHourAwayResetIt()
        {
            Run("focus", 25);
            Run("short", 5);
            Run("focus", 25);
            Assert.Equal(2, t.Streak);
            Assert.Equal(new[] { "focus", "short", "focus" }, ended);
            // Expected to reset the streak.
            Run("long", 15);
            Assert.Equal(0, t.Streak);
            Run("focus", 25);
            // Completed focus leaves streak 1; starting again after a gap of more than an hour is
            // expected to reset it to 0.
            now = now.AddMinutes(61);
            t.Start("focus", 25, "", "");
            Assert.Equal(0, t.Streak);
        }

        [Fact]
        public void PauseFreezesTheClockAndExtendAddsTime()
        {
            t.Start("focus", 25, "t1", "写作");
            now = now.AddMinutes(10);
            t.Pause();
            now = now.AddMinutes(30);
            // Paused after 10 of 25 minutes leaves 15; the 30 paused minutes do not count.
            Assert.Equal(15 * 60, t.Left);
            t.Extend(5);
            Assert.Equal(20 * 60, t.Left);
            t.Resume();
            now = now.AddMinutes(19);
            t.Tick();
            // 20 minutes at resume minus 19 run leaves 60 seconds.
            Assert.Equal(60, t.Left);
            t.Extend(5);
            Assert.Equal(6 * 60, t.Left);
            // Each Extend adds to Total too: 25 + 5 + 5 = 35 minutes, reported in seconds.
            Assert.Equal(35 * 60, t.Total);
            // Time never ran out, so no round ended.
            Assert.Empty(ended);
        }

        [Fact]
        public void CountUpUnderAMinuteIsNotARound()
        {
            t.Start("focus", 180, "", "", up: true);
            now = now.AddSeconds(50);
            // 50 seconds of counting up is under a minute, so nothing is recorded and the timer
            // goes back to idle.
            Assert.False(t.FinishNow());
            Assert.Equal("idle", t.Kind);
            t.Start("focus", 180, "", "", up: true);
            now = now.AddSeconds(90);
            Assert.True(t.FinishNow());
            // A count-up round's Total becomes the 90 seconds that passed, not the 180-minute
            // limit.
            Assert.Equal(90, t.Total);
            Assert.Equal(new[] { "focus" }, ended);
            Assert.Equal(1, t.Streak);
        }

        [Fact]
        public void BreaksCarryNoTaskAndAbandonedLongBreakResetsStreak()
        {
            Run("focus", 25);
            // A break is given a task and up: true; the test expects both to be dropped.
            t.Start("long", 15, "t1", "写作", "s1", up: true);
            Assert.Equal("", t.Title);
            Assert.False(t.Up);
            t.Stop();
            Assert.Equal(0, t.Streak);
            // Stopping a long break early still resets the streak, and focus is suggested next.
            Assert.Equal("focus", t.Next);
        }
    }

    public class StoreTests : IDisposable
    {
        /// <summary>
        /// A unique directory per test instance keeps tests from seeing each other's files.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "chiri-store-" + Guid.NewGuid().ToString("N"));

        public StoreTests() { Store.Init(dir); Store.Ensure(); }
        public void Dispose() { Directory.Delete(dir, true); }

        [Fact]
        public void OneBackupADayAndThirtyKept()
        {
            // Thirty older backups already fill the limit.
            for (int i = 1; i <= 30; i++) File.WriteAllText(Path.Combine(Store.Backup, $"data-2026-01-{i:00}.json"), "{}");
            File.WriteAllText(Store.DataFile, "{\"v\":1}");
            // Two saves on one day: only the first backs up the previous v1 content, and the
            // oldest backup is pruned so 30 remain.
            Store.SaveData("{\"v\":2}");
            Store.SaveData("{\"v\":3}");
            var names = Directory.GetFiles(Store.Backup).Select(Path.GetFileName).OrderBy(x => x, StringComparer.Ordinal).ToList();
            Assert.Equal(30, names.Count);
            Assert.Equal("data-2026-01-02.json", names[0]);
            Assert.Equal("{\"v\":1}", File.ReadAllText(Path.Combine(Store.Backup, "data-" + Util.Day(DateTime.Now) + ".json")));
            Assert.Equal("{\"v\":3}", File.ReadAllText(Store.DataFile));
        }

        [Fact]
        public void BrokenDataIsCopiedAside()
        {
            // A truncated object and a top-level array are both rejected; each is copied aside
            // unchanged and LoadData returns null.
            foreach (string bad in new[] { "{\"tasks\": [", "[1, 2]" })
            {
                File.WriteAllText(Store.DataFile, bad);
                Assert.Null(Store.LoadData());
                Assert.Equal(bad, File.ReadAllText(Directory.GetFiles(dir, "data.损坏-*.json").Single()));
                File.Delete(Directory.GetFiles(dir, "data.损坏-*.json").Single());
            }
            // A leading byte-order mark is expected to be stripped before parsing.
            File.WriteAllText(Store.DataFile, "\uFEFF{\"bg\":\"\"}");
            Assert.Equal("{\"bg\":\"\"}", Store.LoadData().Text);
        }

        [Fact]
        public void DiaryIsOneFileADayAndEmptyTextDeletesIt()
        {
            Store.SaveDiary("2026-12-13", "晴");
            // A name that is not a plain day is expected to be ignored, as is the non-date file
            // below.
            Store.SaveDiary("../2026-12-13", "x");
            File.WriteAllText(Path.Combine(Store.Journal, "notes.md"), "别动");
            Assert.Equal("晴", Store.Diaries()["2026-12-13"]);
            Assert.Single(Store.Diaries());
            // Whitespace-only text removes the day's file.
            Store.SaveDiary("2026-12-13", "  ");
            Assert.False(File.Exists(Path.Combine(Store.Journal, "2026-12-13.md")));
        }

        [Fact]
        public void BadRoundLinesAreSkipped()
        {
            Store.AppendRound(new Dictionary<string, object> { ["id"] = "A", ["minutes"] = 25.0 });
            // A cut-off object, an array and an unterminated object: each bad line is skipped.
            File.AppendAllText(Store.RoundFile, "{\"id\": \"B\", \"minu\n[]\n{\"id\": \"D\"");
            // The newline in the title must be escaped so the record stays on one line.
            Store.AppendRound(new Dictionary<string, object> { ["id"] = "C", ["title"] = "行\n二" });
            var ids = Store.Rounds().Select(r => Json.Str(Json.Obj(r), "id")).ToList();
            Assert.Equal(new[] { "A", "C" }, ids);
        }

        [Fact]
        public void OnlyVisibleImagesAreListed()
        {
            foreach (string f in new[] { "b.JPG", "a.webp", ".hidden.png", "x.png.tmp-1234", "notes.txt" })
                File.WriteAllText(Path.Combine(Store.Scenery, f), "");
            // Only image extensions, in any case, are kept; hidden and temporary files are left
            // out, and the rest are sorted by name.
            Assert.Equal(new object[] { "a.webp", "b.JPG" }, Store.Images());
        }
    }

    public class JsonAndUtilTests
    {
        [Fact]
        public void RoundTripKeepsTypesAndPutsRawJsonInAsItIs()
        {
            var o = new Dictionary<string, object> {
                ["s"] = "引号\" 反斜杠\\ 换行\n\u2028", ["i"] = 3, ["l"] = 1797174915203L, ["d"] = 0.1,
                ["b"] = true, ["n"] = null, ["a"] = new List<object> { 1.5, "x" }, ["raw"] = new RawJson("{\"k\":[1]}"),
            };
            string text = Json.Stringify(o);
            Assert.DoesNotContain("\n", text);
            var back = Json.Obj(Json.Parse(text));
            Assert.Equal(o["s"], back["s"]);
            // Every number comes back as a double.
            Assert.Equal(3.0, back["i"]);
            Assert.Equal(1797174915203.0, back["l"]);
            Assert.Equal(0.1, back["d"]);
            Assert.Equal(true, back["b"]);
            Assert.Null(back["n"]);
            Assert.Equal(new List<object> { 1.5, "x" }, back["a"]);
            // RawJson is written unquoted, so it parses back as a nested object.
            Assert.Equal(1.0, Json.Arr(Json.Get(Json.Obj(back["raw"]), "k"))[0]);
            Assert.Equal("é", Json.Parse("\"\\u00e9\""));
        }

        [Fact]
        public void BadTextThrowsAndReadersAreNullSafe()
        {
            foreach (string bad in new[] { "", "{", "{\"a\" 1}", "[1,]", "tru", "{\"a\":1} x", "\"abc" })
                Assert.ThrowsAny<FormatException>(() => Json.Parse(bad));
            Assert.Null(Json.Get(null, "a"));
            Assert.Null(Json.Str(null, "error", null));
            // A string value is not converted; the default 7 is returned.
            Assert.Equal(7, Json.Num(new Dictionary<string, object> { ["n"] = "5" }, "n", 7));
            Assert.True(Json.Bool(null, "b", true));
        }

        [Fact]
        public void UtilFormatsTimes()
        {
            // Minutes become hours and minutes, leaving out a zero minute part.
            Assert.Equal("2 小时 5 分", Util.FmtMin(125));
            Assert.Equal("2 小时", Util.FmtMin(120));
            Assert.Equal("59 分钟", Util.FmtMin(59));
            Assert.True(Util.IsDay("2026-12-13"));
            Assert.False(Util.IsDay("2026-12-13.md"));
            // Milliseconds since the Unix epoch: one second after it gives 1000.
            Assert.Equal(1000, Util.Ms(new DateTime(1970, 1, 1, 0, 0, 1, DateTimeKind.Utc)));
            // A cancelled task maps to a timeout message.
            Assert.Equal("连接超时", Util.Message(new System.Threading.Tasks.TaskCanceledException()));
        }
    }
}
