/*
 * Runs one focus or break session at a time, with Kind as "idle", "focus", "short" or "long". Time
 * left is derived from the EndAt instant and the replaceable Now clock rather than counted down.
 * Pausing freezes the seconds left in Remaining and clears EndAt; resuming builds a new EndAt from
 * Remaining. A caller calls Tick repeatedly, and Tick finishes the session once Left reaches zero,
 * raising OnEnd with the kind that ended. Streak counts finished focus rounds; finishing or
 * stopping a long break resets it, and so does starting focus more than an hour after the last one
 * finished.
 */
using System;
using System.Collections.Generic;

namespace Chiri
{
    /// <summary>
    /// 一次专注会话。
    ///
    /// 倒计时靠 <b>结束时刻</b> 算，不靠自己累减 —— 切走、锁屏、UI 线程卡一下都不会走慢。
    ///
    /// Now 可以换：测试里换成假时钟来验证「暂停、续上」而不是真等 25 分钟。
    /// </summary>
    public sealed class FocusTimer
    {
        public int Streak;
        public string Kind { get; private set; } = "idle";
        public int Total { get; private set; }
        public DateTime StartedAt { get; private set; } = DateTime.UtcNow;
        public DateTime? EndAt { get; private set; }
        public int Remaining { get; private set; }
        public bool Paused { get; private set; }
        /// <summary>
        /// Only ever true for a focus session; only then does FinishNow end it early as completed.
        /// </summary>
        public bool Up { get; private set; }
        public string TaskId = "";
        public string Title = "";
        public string Sid = "";
        public string Next = "focus";
        /// <summary>
        /// Set only when a focus round finishes, not when one is stopped.
        /// </summary>
        public DateTime LastFocusEnd = DateTime.MinValue;

        /// <summary>
        /// Returns UTC; every time calculation in this class goes through it.
        /// </summary>
        public Func<DateTime> Now = () => DateTime.UtcNow;

        public event Action OnTick;
        public event Action OnChange;
        public event Action<string> OnEnd;

        /// <summary>
        /// 开始一轮。
        /// kind 就用 "focus" / "short" / "long"。
        /// </summary>
        public void Start(string k, double minutes, string taskId, string title, string sid = "", bool up = false)
        {
            // Example: last focus finished at 10:00:00, a new focus started at 11:00:01 gives 3601
            // s > 3600, so Streak restarts at 0.
            if (k == "focus" && (Now() - LastFocusEnd).TotalSeconds > 3600) Streak = 0;
            Kind = k;
            // Minutes become whole seconds, at least 1: 25 gives 1500, 0.004 gives 0.24 rounded to
            // 0 and then raised to 1.
            Total = Math.Max(1, (int)Math.Round(minutes * 60));
            Remaining = Total;
            Paused = false;
            StartedAt = Now();
            EndAt = StartedAt.AddSeconds(Total);
            // Task, title, sid and count-up apply only to focus; a break clears them.
            TaskId = k == "focus" ? (taskId ?? "") : "";
            Title = k == "focus" ? (title ?? "") : "";
            Sid = k == "focus" ? (sid ?? "") : "";
            Up = k == "focus" && up;
            if (OnChange != null) OnChange();
        }

        /// <summary>正计时手动打住：不够一分钟当没做这一轮，照常记下专注过的时长。</summary>
        public bool FinishNow()
        {
            if (Kind != "focus" || !Up) return false;
            // For a count-up session this is seconds run so far, excluding paused time, capped at
            // the preset Total.
            int secs = Elapsed;
            // Under a minute the session is stopped without finishing, so Streak and LastFocusEnd
            // stay as they were.
            if (secs < 60) { Stop(); return false; }
            // Total is overwritten with the real length so OnEnd handlers reading Total see what
            // was done.
            Total = secs;
            Finish();
            return true;
        }

        public void Pause()
        {
            if (Kind == "idle" || Paused) return;
            // Left must be read while EndAt is still set and Paused still false, since it is
            // computed from them.
            Remaining = Left;
            Paused = true;
            EndAt = null;
            if (OnChange != null) OnChange();
        }

        public void Resume()
        {
            if (Kind == "idle" || !Paused) return;
            Paused = false;
            // Example: Remaining 300 resumed at 10:00:00 gives EndAt 10:05:00.
            EndAt = Now().AddSeconds(Remaining);
            if (OnChange != null) OnChange();
        }

        /// <summary>进行中加时间。</summary>
        public void Extend(double minutes)
        {
            if (Kind == "idle") return;
            int add = (int)Math.Round(minutes * 60);
            // Running, the extra seconds move EndAt; paused, they go into Remaining and reach
            // EndAt on Resume.
            Total += add;
            if (Paused) Remaining += add;
            else EndAt = EndAt.HasValue ? EndAt.Value.AddSeconds(add) : null;
            if (OnChange != null) OnChange();
        }

        /// <summary>提前结束，不算完成一次。</summary>
        public void Stop()
        {
            if (Kind == "idle") return;
            // Stopping a break points Next back to focus, and stopping a long break also resets
            // Streak; stopping focus leaves Streak alone.
            if (Kind != "focus")
            {
                Next = "focus";
                if (Kind == "long") Streak = 0;
            }
            Kind = "idle";
            Paused = false;
            EndAt = null;
            Up = false;
            if (OnChange != null) OnChange();
        }

        public void Tick()
        {
            if (Kind == "idle" || Paused) return;
            // Finishing happens here only; nothing fires exactly at EndAt unless Tick is called.
            if (Left <= 0) { Finish(); return; }
            if (OnTick != null) OnTick();
        }

        void Finish()
        {
            // Captured before Kind is reset so OnEnd receives the kind that just ended.
            string done = Kind;
            Kind = "idle";
            Paused = false;
            EndAt = null;
            Up = false;
            if (done == "focus")
            {
                // Starts the one-hour window that Start checks before keeping the streak.
                LastFocusEnd = Now();
                Streak++;
            }
            else
            {
                if (done == "long") Streak = 0;
                Next = "focus";
            }
            if (OnEnd != null) OnEnd(done);
        }

        /// <summary>
        /// endAt is epoch milliseconds via Util.Ms, or 0 while paused or idle; remaining is
        /// computed at call time.
        /// </summary>
        public Dictionary<string, object> State()
        {
            return new Dictionary<string, object>
            {
                ["kind"] = Kind,
                ["total"] = Total,
                ["endAt"] = EndAt.HasValue ? Util.Ms(EndAt.Value) : 0,
                ["remaining"] = Left,
                ["paused"] = Paused,
                ["taskId"] = TaskId,
                ["title"] = Title,
                ["streak"] = Streak,
                ["next"] = Next,
                ["sid"] = Sid,
                ["up"] = Up,
            };
        }

        public int Left
        {
            get
            {
                if (Kind == "idle") return 0;
                if (Paused) return Remaining;
                // If EndAt is missing while running, using Now() makes the result 0.
                DateTime end = EndAt ?? Now();
                // Rounds up so a partial second still shows: 2.3 s left gives 3, 0.4 s gives 1;
                // the 1e-9 keeps a value a hair above a whole number, like 2.0000000001, at 2.
                return Math.Max(0, (int)Math.Ceiling((end - Now()).TotalSeconds - 1e-9));
            }
        }
        /// <summary>正计时做到现在；倒计时是 Total − Left。</summary>
        public int Elapsed { get { return Math.Max(0, Total - Left); } }
    }
}
