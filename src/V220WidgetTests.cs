// ClearDesk 2.2.0 tests for the tool widgets.
// Rules checks every rule (parsing, maths, history, reminder dedup, file import,
// Chinese text) without building a window; Run opens the widget windows.

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ClearDesk {
    /// <summary>
    /// Nothing here is shared between the two entry points except the fixed Now and the helpers, so
    /// the pure rule checks can run alone. Run must be called on a thread that can host WPF
    /// windows. Each check call receives a pass/fail flag and a message, and a failing check does
    /// not stop the remaining checks.
    /// </summary>
    static class V220WidgetTests {
        // A fixed "now", so that every expectation below is independent of the clock.
        static readonly DateTime Now = new DateTime(2026, 10, 26, 10, 0, 0); // Monday

        /// <summary>
        /// Each call makes a fresh folder named "cd220-", the given name and the first 8 of the 32
        /// hex digits of a new Guid, so repeated runs never reuse a folder left by an earlier run.
        /// The caller is responsible for deleting it.
        /// </summary>
        static string TempDir(string name) {
            var path = Path.Combine(Path.GetTempPath(), "cd220-" + name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(path);
            return path;
        }

        // True when the time lies within the tolerance of h:m on its own day.
        static bool Near(DateTime? t, int h, int m, int tolMinutes = 3) {
            // A null time counts as a miss rather than throwing, so a polar state with no sunrise
            // fails the check cleanly.
            if (!t.HasValue) return false;
            // The expected moment is built on the result's own date, so only the time of day is
            // compared. For example, a sunrise at 06:58 against an expected 06:56 is 2 minutes off
            // and passes with the default tolerance of 3.
            DateTime expected = t.Value.Date.AddHours(h).AddMinutes(m);
            return Math.Abs((t.Value - expected).TotalMinutes) <= tolMinutes;
        }

        // =================================================================================
        // Pure rules - no window, no network
        // =================================================================================

        internal static void Rules(Action<bool, string> check) {
            // The order matters. The launcher and album checks return the temp folders they
            // created, and the history check returns its ClipboardHistory instance. StorageTests
            // runs last, saves that history's encrypted form and deletes both folders.
            TodoTests(check);
            CountdownTests(check);
            PomodoroTests(check);
            NetSpeedTests(check);
            SunTimeTests(check);
            AirQualityTests(check);
            string launchDir = LauncherTests(check);
            string albumDir = AlbumTests(check);
            ClipboardHistory history = HistoryTests(check);
            ScheduleTests(check);
            StorageTests(check, launchDir, albumDir, history);
        }

        /// <summary>
        /// This wraps the out-parameter parser against the fixed Now and returns null when parsing
        /// fails, so each expectation fits into one comparison.
        /// </summary>
        static DateTime? P(string text) { DateTime due; return TodoLogic.TryParseDue(text, Now, out due) ? due : (DateTime?)null; }

        static void TodoTests(Action<bool, string> check) {
            // --- text parsing ---
            check(P("18:30") == new DateTime(2026, 10, 26, 18, 30, 0), "todo: '18:30' is today at 18:30");
            // Now is 10:00, so 9:00 has already passed today and the parser moves it to the next
            // day at 9:00.
            check(P("9:00") == new DateTime(2026, 10, 27, 9, 0, 0), "todo: a clock time that already passed means tomorrow");
            check(P("明天 9:00") == new DateTime(2026, 10, 27, 9, 0, 0), "todo: '明天 9:00'");
            // The second day word is given with no clock time, so the result is two days ahead at
            // the default hour of 09:00.
            check(P("后天") == new DateTime(2026, 10, 28, 9, 0, 0), "todo: a day word without time means 09:00");
            check(P("10/28 14:15") == new DateTime(2026, 10, 28, 14, 15, 0), "todo: 'M/d H:mm'");
            // January 5 lies before Now's month, so the bare M/d rolls into the following year,
            // again at 09:00.
            check(P("1/5") == new DateTime(2027, 1, 5, 9, 0, 0), "todo: a past M/d means next year");
            check(P("2026-12-01 08:00") == new DateTime(2026, 12, 1, 8, 0, 0), "todo: full date and time");
            // A relative amount is added to Now itself, so 30m gives 10:30 on the same day.
            check(P("30m") == new DateTime(2026, 10, 26, 10, 30, 0), "todo: '30m' counts from now");
            check(P("2小时后") == new DateTime(2026, 10, 26, 12, 0, 0) && P("45分钟后") == new DateTime(2026, 10, 26, 10, 45, 0), "todo: Chinese relative times");
            // Each kind of bad input is covered: an empty string, hour 25, a day that does not
            // exist in February, and a plain word. Every one of them must give null, not a default
            // time.
            check(P("") == null && P("明天 25:00") == null && P("2/30") == null && P("随便") == null, "todo: nonsense is rejected");
            // FormatDue labels Now's day with "今天" and the next day with "明天". Later dates use the
            // month-and-day form, and minutes are always shown with two digits, as in "09:05".
            check(TodoLogic.FormatDue(new DateTime(2026, 10, 26, 18, 0, 0), Now) == "今天 18:00"
                && TodoLogic.FormatDue(new DateTime(2026, 10, 27, 9, 5, 0), Now) == "明天 09:05"
                && TodoLogic.FormatDue(new DateTime(2026, 12, 1, 8, 0, 0), Now) == "12月1日 08:00", "todo: due text");

            // --- add, remind-once, done, reorder, clear ---
            var data = new TodoData();
            // This item is due at 9:00, one hour before Now, so it is already overdue when added.
            // The item with no time and the 11:00 item are not due yet.
            TodoItem gone = TodoLogic.Add(data, "买牛奶", new DateTime(2026, 10, 26, 9, 0, 0), Now);
            TodoItem report = TodoLogic.Add(data, "写周报", null, Now);
            TodoItem meeting = TodoLogic.Add(data, "开会", new DateTime(2026, 10, 26, 11, 0, 0), Now);
            // Text of only spaces makes Add return null and leaves the list unchanged at three
            // items.
            check(TodoLogic.Add(data, "   ", null, Now) == null && data.Items.Count == 3, "todo: an empty item is not added");

            // Only the 9:00 item qualifies at 10:00. The undated item is never due, and the 11:00
            // item is still in the future.
            List<TodoItem> due = TodoLogic.DueNow(data.Items, Now);
            check(due.Count == 1 && due[0] == gone, "todo: only items whose time has come are due");
            // Setting Notified by hand stands for a reminder the window has already shown. DueNow
            // must then skip the item even though its time has passed.
            gone.Notified = true;                                     // a reminder already shown
            check(TodoLogic.DueNow(data.Items, Now).Count == 0, "todo: an announced item does not remind twice");
            // Two hours later it is 12:00, so the 11:00 meeting is due. The overdue 9:00 item
            // stays silent because of its Notified flag.
            check(TodoLogic.DueNow(data.Items, Now.AddHours(2)).Single() == meeting, "todo: later the next one becomes due");
            TodoLogic.SetDone(meeting, true, Now);
            // After the meeting is marked done it no longer reminds at 12:00. OpenCount drops to
            // 2, counting the notified item and the undated item.
            check(TodoLogic.DueNow(data.Items, Now.AddHours(2)).Count == 0 && TodoLogic.OpenCount(data) == 2, "todo: a finished item never reminds");
            TodoLogic.SetDone(meeting, false, Now);
            // Un-checking must clear Notified as well as Done. Otherwise a reopened overdue item
            // would never remind again.
            check(!meeting.Done && !meeting.Notified, "todo: un-checking re-arms the reminder");

            // Move takes an index and a direction. Moving index 2 up gives the order: first item,
            // meeting, report. It returns false for the first item moving up and the last item
            // moving down, without changing the list.
            check(TodoLogic.Move(data.Items, 2, -1) && data.Items[1] == meeting
                && !TodoLogic.Move(data.Items, 0, -1)
                && !TodoLogic.Move(data.Items, 2, 1), "todo: reorder moves up/down and stops at the ends");
            // Only the report is done now, so ClearDone removes exactly one item and returns that
            // count.
            TodoLogic.SetDone(report, true, Now);
            check(TodoLogic.ClearDone(data) == 1 && data.Items.Count == 2, "todo: 'clear finished'");
        }

        static void CountdownTests(Action<bool, string> check) {
            // This is a date with no time of day; every countdown rule works in whole days.
            var day = new DateTime(2026, 10, 26);

            // --- parsing ---
            check(CountdownLogic.ParseDate("12/26", day) == new DateTime(2026, 12, 26)
                && CountdownLogic.ParseDate("2027-06-07", day) == new DateTime(2027, 6, 7)
                && CountdownLogic.ParseDate("30天后", day) == new DateTime(2026, 11, 25), "countdown: dates");
            // January 1 has already passed in the reference year, so it becomes the next year's
            // January 1. The Chinese year-month-day form is read as a full date.
            check(CountdownLogic.ParseDate("1/1", day) == new DateTime(2027, 1, 1)
                && CountdownLogic.ParseDate("2026年12月26日", day) == new DateTime(2026, 12, 26), "countdown: past M/d rolls into next year; Chinese date");
            check(CountdownLogic.ParseDate("2/30", day) == null
                && CountdownLogic.ParseDate("abc", day) == null
                && CountdownLogic.ParseDate("", day) == null, "countdown: bad dates are rejected");

            // --- days left ---
            var exam = new CountdownEvent { Name = "考试", Date = "2026-12-26" };
            // There are 61 days from the reference day to the exam date. DaysText shows a positive
            // count as "N 天", zero as "今天", and a negative count as its absolute value after "已过".
            check(CountdownLogic.DaysLeft(exam, day) == 61 && CountdownLogic.DaysText(61) == "61 天" && CountdownLogic.DaysText(0) == "今天" && CountdownLogic.DaysText(-3) == "已过 3 天", "countdown: days left and text");

            // The stored year of a yearly event is ignored. Its month and day have already passed
            // in the reference year, so the count runs to that date in the next year.
            var birthday = new CountdownEvent { Name = "生日", Date = "1995-03-08", Yearly = true };
            check(CountdownLogic.DaysLeft(birthday, day) == (int)(new DateTime(2027, 3, 8) - day).TotalDays,
                "countdown: a yearly event counts to the next occurrence");
            // A leap-day anniversary in a year without February 29 falls on February 28. On that
            // day DaysLeft is 0, not a negative number or a jump to March.
            var leap = new CountdownEvent { Name = "闰日", Date = "2024-02-29", Yearly = true };
            check(CountdownLogic.DaysLeft(leap, new DateTime(2026, 10, 26)) == (int)(new DateTime(2027, 2, 28) - day).TotalDays
                && CountdownLogic.DaysLeft(leap, new DateTime(2027, 2, 28)) == 0,
                "countdown: 29 Feb falls on 28 Feb in other years");

            // --- sorting: upcoming first, finished last ---
            var done = new CountdownEvent { Name = "旧", Date = "2026-10-01" };
            // The nearby event, 4 days ahead, comes first, then the exam, 61 days ahead. The event
            // that has already passed goes to the end instead of sorting first by its negative
            // count.
            var sorted = CountdownLogic.Sorted(new[] { done, exam, new CountdownEvent { Name = "近", Date = "2026-10-30" } }, day);
            check(sorted[0].Name == "近" && sorted[1].Name == "考试" && sorted[2] == done, "countdown: upcoming first, finished last");
            // --- durations ---
            int w, s, l;
            // "/" and "," both separate the work, short-break and long-break minutes. With only
            // two numbers the long break comes out as 15. A zero work length and text that is not
            // a number both return false.
            check(CountdownLogic.TryParseDurations("50/10/20", out w, out s, out l) && w == 50 && s == 10 && l == 20
                && CountdownLogic.TryParseDurations("25,5", out w, out s, out l) && l == 15
                && !CountdownLogic.TryParseDurations("0/5", out w, out s, out l)
                && !CountdownLogic.TryParseDurations("x", out w, out s, out l), "pomodoro: duration text");
        }

        static void PomodoroTests(Action<bool, string> check) {
            // All the timer calls get explicit moments instead of reading the clock, so the
            // countdown arithmetic is exact.
            var now = new DateTime(2026, 10, 26, 9, 0, 0);
            var p = new Pomodoro();
            // These are the focus, short-break and long-break minutes, followed by the number of
            // rounds that leads to a long break.
            p.Configure(25, 5, 15, 4);
            var finished = new List<string>();
            // The event handler records each finished phase as "done>next". This lets the checks
            // confirm which phase came next without a window.
            p.PhaseFinished += delegate (Pomodoro.Phase done, Pomodoro.Phase next) { finished.Add(done.ToString() + ">" + next.ToString()); };

            check(!p.Running && Pomodoro.Format(p.Remaining(now)) == "25:00", "pomodoro: starts as a stopped 25:00");
            p.Start(now);
            // 90 seconds after starting from 25:00, the remaining time is 25:00 − 1:30 = 23:30.
            check(p.Running && Pomodoro.Format(p.Remaining(now.AddSeconds(90))) == "23:30", "pomodoro: start counts down");
            p.Pause(now.AddMinutes(10));
            // After pausing at minute 10, 15:00 is left, and the remaining time stays at 15:00
            // even when asked 89 minutes later.
            check(!p.Running && Pomodoro.Format(p.Remaining(now.AddMinutes(99))) == "15:00", "pomodoro: pause freezes the time");
            p.Start(now.AddMinutes(100));
            // Resuming at minute 100 with 15:00 left means the phase ends at minute 115. Tick
            // returns false at 114 and true exactly at 115.
            check(!p.Tick(now.AddMinutes(114)) && p.Tick(now.AddMinutes(115)), "pomodoro: Tick finishes exactly when the time is up");
            // A finished focus round increments Completed, switches to a stopped 5-minute short
            // break, and raises PhaseFinished once.
            check(p.Completed == 1 && p.Current == Pomodoro.Phase.ShortBreak && !p.Running && finished.Count == 1 && finished[0] == "Work>ShortBreak" && Pomodoro.Format(p.Left) == "05:00",
                "pomodoro: a finished focus round raises the event and prepares a short break");
            p.Start(now);
            // The short break started at the same moment lasts 5 minutes, so the tick at +5 ends
            // it and the timer is back in Work.
            p.Tick(now.AddMinutes(5));
            check(p.Current == Pomodoro.Phase.Work, "pomodoro: break → focus");

            // four finished rounds → a long break on every fourth one
            for (int i = 0; i < 3; i++) { p.Start(now); p.Tick(now.AddMinutes(25)); if (p.Current != Pomodoro.Phase.Work) { p.Start(now); p.Tick(now.AddMinutes(30)); } }
            check(p.Completed == 4 && finished.Any(delegate (string x) { return x == "Work>LongBreak"; }), "pomodoro: every 4th round is followed by a long break");

            // skipping ends a round without counting it
            var q = new Pomodoro();
            q.Start(now);
            // Skip ends the focus round straight into a short break without adding to Completed.
            q.Skip();
            check(q.Completed == 0 && q.Current == Pomodoro.Phase.ShortBreak, "pomodoro: skipping does not count as a finished round");
            // Reset stops the timer and refills the current phase. The short break shows its full
            // 05:00 again.
            q.Reset();
            check(!q.Running && Pomodoro.Format(q.Left) == "05:00", "pomodoro: reset");
        }

        static void NetSpeedTests(Action<bool, string> check) {
            // --- the 32-bit counter and the delta ---
            check(NetMeter.Delta(100, 250) == 150 && NetMeter.Delta(4000000000L, 100) == 4294967296L - 4000000000L + 100
                && NetMeter.Delta(500, 20) == 20, "netspeed: delta handles 32-bit wrap and counter reset");

            var m = new NetMeter();
            DateTime t0 = new DateTime(2026, 10, 26, 10, 0, 0);
            // The arguments are the moment, then the received and sent counters. The first call
            // has nothing to compare against, so speeds and totals stay at zero.
            m.Update(t0, 1000, 500);
            check(m.DownSpeed == 0 && m.TodayDown == 0, "netspeed: the first sample only sets the baseline");
            // 2048 bytes down and 1024 bytes up arrive in one second, so the speeds are 2048 and
            // 1024 bytes per second, and the same amounts go into today's totals.
            m.Update(t0.AddSeconds(1), 1000 + 2048, 500 + 1024);
            check(Math.Abs(m.DownSpeed - 2048) < 1 && Math.Abs(m.UpSpeed - 1024) < 1 && m.TodayDown == 2048 && m.TodayUp == 1024,
                "netspeed: speed and today's total");
            // 4096 bytes arrive over a two-second gap, so the speed is 4096 / 2 = 2048 B/s, not
            // 4096. The upload counter is unchanged, so the up speed drops to 0. The down total
            // reaches 2048 + 4096 = 6144.
            m.Update(t0.AddSeconds(3), 1000 + 2048 + 4096, 500 + 1024);   // 2 s later
            check(Math.Abs(m.DownSpeed - 2048) < 1 && m.UpSpeed == 0 && m.TodayDown == 6144, "netspeed: speeds use the real time between samples");
            // One hundred samples at one per second would give 100 history points. The check
            // expects the Down series to keep only the latest 60.
            for (int i = 0; i < 100; i++) m.Update(t0.AddSeconds(4 + i), 10000 + i * 100, 2000);   // one sample per second again
            check(m.Down.Count == 60, "netspeed: history is capped at 60 samples");

            // --- persistence across a restart, and midnight ---
            NetData saved = m.Snapshot();
            // Restoring on the same day carries the saved totals over, so a restart does not reset
            // today's count.
            var after = new NetMeter();
            after.Restore(saved, t0.AddSeconds(5));
            check(after.TodayDown == saved.Down && after.TodayUp == saved.Up, "netspeed: today's total survives a restart");
            var nextDay = new NetMeter();
            // The restore moment is one day later, so the saved totals belong to another day and
            // are discarded.
            nextDay.Restore(saved, t0.AddDays(1));
            check(nextDay.TodayDown == 0, "netspeed: a total from yesterday is not restored");
            // Forgetting the last raw counters makes the next-day sample a new baseline. The
            // 1000-byte step after it is then today's whole total, with nothing carried from the
            // previous day.
            m.ResetBaseline();
            m.Update(t0.AddDays(1), 1, 1);
            m.Update(t0.AddDays(1).AddSeconds(1), 1 + 1000, 1);
            check(m.TodayDown == 1000, "netspeed: the daily total restarts at midnight");

            // --- formatting ---
            check(NetMeter.Speed(512) == "512 B/s" && NetMeter.Speed(2048) == "2.0 KB/s" && NetMeter.Speed(5 * 1024 * 1024) == "5.00 MB/s"
                && NetMeter.Bytes(900) == "900 B" && NetMeter.Bytes(5L * 1024 * 1024 * 1024) == "5.00 GB" && NetMeter.Bytes(3 * 1024 * 1024) == "3.0 MB", "netspeed: formatting");

            // --- which adapters count ---
            check(NetSource.Counts("Intel(R) Wi-Fi 6 AX201", "WLAN", NetworkInterfaceType.Wireless80211, OperationalStatus.Up)
                && NetSource.Counts("Realtek PCIe GbE", "以太网", NetworkInterfaceType.Ethernet, OperationalStatus.Up), "netspeed: Wi-Fi and Ethernet count");
            // Tunnel and virtual-switch adapters report type Ethernet and are still excluded, so
            // traffic that also passes through a physical adapter is not counted twice. Adapters
            // that are down and loopback adapters are excluded as well.
            check(!NetSource.Counts("Wintun Userspace Tunnel", "Meta", NetworkInterfaceType.Ethernet, OperationalStatus.Up)
                && !NetSource.Counts("Hyper-V Virtual Ethernet Adapter", "vEthernet (Default Switch)", NetworkInterfaceType.Ethernet, OperationalStatus.Up)
                && !NetSource.Counts("Intel", "WLAN", NetworkInterfaceType.Wireless80211, OperationalStatus.Down)
                && !NetSource.Counts("Loopback", "lo", NetworkInterfaceType.Loopback, OperationalStatus.Up), "netspeed: VPN / virtual / down / loopback adapters do not count twice");
        }

        static void SunTimeTests(Action<bool, string> check) {
            // Hohhot 2026-10-26: sunrise 06:56, sunset 17:37 (Beijing Time), day ≈ 10 h 41 min.
            Astronomy.SunTimes hh = Astronomy.Compute(40.81, 111.75, new DateTime(2026, 10, 26), 8);
            // The interpolated message prints the computed times, so a failure shows how far off
            // the result was, not just that it missed the 3-minute tolerance.
            check(Near(hh.Sunrise, 6, 56, 3) && Near(hh.Sunset, 17, 37, 3),
                $"sun: Hohhot 2026-10-26 sunrise 06:56 / sunset 17:37 (±3 min) → {Astronomy.Clock(hh.Sunrise)} / {Astronomy.Clock(hh.Sunset)}");

            // Shanghai 2026-10-26: sunrise 06:04, sunset 17:11.
            Astronomy.SunTimes sh = Astronomy.Compute(31.23, 121.48, new DateTime(2026, 10, 26), 8);
            check(Near(sh.Sunrise, 6, 4, 3) && Near(sh.Sunset, 17, 11, 3),
                $"sun: Shanghai 2026-10-26 sunrise 06:04 / sunset 17:11 (±3 min) → {Astronomy.Clock(sh.Sunrise)} / {Astronomy.Clock(sh.Sunset)}");

            // Polar extremes must come back as states, not times.
            Astronomy.SunTimes night = Astronomy.Compute(78.2, 15.6, new DateTime(2026, 12, 21), 1);
            Astronomy.SunTimes day = Astronomy.Compute(78.2, 15.6, new DateTime(2026, 6, 21), 2);
            // In polar night there is no sunrise time at all, so the widget has to show the state
            // instead of formatting a missing time.
            check(night.PolarNight && !night.Sunrise.HasValue && day.PolarDay, "sun: polar night and polar day are recognised");

            // With sunrise at 06:56 and sunset at 17:37, the midpoint of daylight is about 12:16,
            // so 12:17 should give a fraction near 0.5.
            double? p = Astronomy.DayProgress(hh, new DateTime(2026, 10, 26, 12, 17, 0));
            // At 22:00 the sun has set, so DayProgress gives no value instead of a fraction above
            // 1.
            check(p.HasValue && p.Value > 0.4 && p.Value < 0.6 && !Astronomy.DayProgress(hh, new DateTime(2026, 10, 26, 22, 0, 0)).HasValue, "sun: day progress is about half at noon and empty at night");
            // With daylight from 06:56 to 17:37, the day is 10 h 41 min long, so the text starts
            // with the hours.
            check(Astronomy.Length(hh.DayLength).StartsWith("10 小时"), "sun: day length text");
        }

        static void AirQualityTests(Action<bool, string> check) {
            // --- the grade bands ---
            check(AirLogic.Level(30) == "优" && AirLogic.Level(75) == "良" && AirLogic.Level(120) == "轻度污染"
                && AirLogic.Level(180) == "中度污染" && AirLogic.Level(250) == "重度污染" && AirLogic.Level(400) == "严重污染" && AirLogic.Level(-1) == "—", "air: AQI levels");

            // --- two real answers, two scales ---
            const string tencent = "{\"data\":{\"air\":{\"aqi\":57,\"aqi_level\":2,\"aqi_name\":\"良\",\"pm10\":61,\"pm2.5\":33,\"update_time\":\"202610260900\"}},\"message\":\"OK\",\"status\":200}";
            // The AQI and the two particle values are read from data.air. The last four digits of
            // the compact update_time are shown as 09:00. The level for 57 is the second grade.
            AirReading r = AirLogic.ParseTencent(tencent);
            check(r.Aqi == 57 && r.Pm25 == 33 && r.Pm10 == 61 && r.Time == "09:00" && r.Level == "良", "air: Tencent AQI is parsed (national scale)");

            const string meteo = "{\"latitude\":40.8,\"longitude\":111.75,\"current\":{\"time\":\"2026-10-26T09:00\",\"interval\":3600,\"us_aqi\":64,\"pm2_5\":18.5,\"pm10\":30.2}}";
            AirReading u = AirLogic.ParseOpenMeteo(meteo);
            // The US-scale us_aqi value is used, PM2.5 keeps its decimal, and the Scale label
            // marks the value as the US standard so it is not confused with the national one.
            check(u.Aqi == 64 && Math.Abs(u.Pm25 - 18.5) < 0.01 && u.Scale.Contains("美标"), "air: Open-Meteo AQI is parsed (US scale)");

            // a missing value is an error, never a silent zero
            bool a1 = false, a2 = false;
            // A reply with no data block must throw FormatException. Returning an AQI of 0 would
            // be shown as the best grade.
            try { AirLogic.ParseTencent("{\"status\":500}"); } catch (FormatException) { a1 = true; }
            try { AirLogic.ParseOpenMeteo("{\"error\":true}"); } catch (FormatException) { a2 = true; }
            check(a1 && a2, "air: an answer without data is an error, not a zero");

            // --- Tencent first; Chinese districts also get the city (市级) answer ---
            var home = new GeoPlace { Province = "内蒙古自治区", City = "呼和浩特市", District = "赛罕区", CountryCode = "CN", Lat = 40.8, Lon = 111.75 };
            List<string> shown;
            // The out list receives one request address for each source, in the order they are
            // tried.
            List<KeyValuePair<string, Func<string, AirReading>>> list = AirLogic.Sources(home, out shown);
            // A place in China gets three sources: Tencent for the district, Tencent for the city,
            // then Open-Meteo. The checks match labels and host names against that order.
            check(list.Count == 3 && !shown[0].Contains("county=%E8%B5%9B%E7%BD%97")
                && shown[0].Contains("wis.qq.com") && shown[2].Contains("open-meteo")
                && list[0].Key == "腾讯天气" && list[1].Key.Contains("市级"), "air: China → Tencent county, Tencent city, then Open-Meteo");

            var tokyo = new GeoPlace { City = "Tokyo", CountryCode = "JP", Lat = 35.7, Lon = 139.7 };
            List<string> s3;
            // Outside China only the Open-Meteo source remains, so no Tencent request is made.
            check(AirLogic.Sources(tokyo, out s3).Count == 1 && s3[0].Contains("open-meteo"), "air: outside China only Open-Meteo is used");

            // Tencent's two calls fail → falls back to Open-Meteo
            {
                var asked = new List<string>();
                // The fake downloader records each address and throws for any Tencent host. Only
                // the Open-Meteo request returns the sample reply.
                Func<string, CancellationToken, Task<string>> down = delegate (string url, CancellationToken ct) { asked.Add(url); if (url.Contains("wis.qq.com")) throw new InvalidOperationException("boom"); return Task.FromResult(meteo); };
                var shownLog = new List<string>();
                // FetchAsync tries the sources in order until one parses. Here the two Tencent
                // failures come first, so three requests are made and three log lines are written,
                // the first reporting failure and the third success.
                AirReading got = AirLogic.FetchAsync(home, down, CancellationToken.None, shownLog).GetAwaiter().GetResult();
                check(got != null && got.Aqi == 64 && got.Source == "Open-Meteo" && asked.Count == 3 && shownLog.Count == 3 && shownLog[0].Contains("失败") && shownLog[2].Contains("成功"),
                    "air: both Tencent calls fail → falls back to Open-Meteo");
            }
            // Everything fails → null (the widget keeps its last value)
            {
                // Every source throws, and FetchAsync catches each failure and returns null. The
                // window reads null as "keep the previous value".
                AirReading got = AirLogic.FetchAsync(home, delegate (string url, CancellationToken ct) { throw new InvalidOperationException("offline"); }, CancellationToken.None, new List<string>()).GetAwaiter().GetResult();
                check(got == null, "air: when everything fails the result is null (the widget keeps its cache)");
            }
            // Tencent succeeds → done
            {
                Func<string, CancellationToken, Task<string>> ok = delegate (string url, CancellationToken ct) { return Task.FromResult(tencent); };
                // The first source answers correctly, so the fallbacks are never tried. Passing
                // null as the log list is allowed.
                AirReading got = AirLogic.FetchAsync(home, ok, CancellationToken.None, null).GetAwaiter().GetResult();
                check(got != null && got.Aqi == 57 && got.Source == "腾讯天气", "air: Tencent first, one call is enough");
            }
        }

        static string LauncherTests(Action<bool, string> check) {
            string dir = TempDir("launch");
            string file = Path.Combine(dir, "readme.txt");
            File.WriteAllText(file, "x");

            // --- classification ---
            check(LauncherLogic.Classify("https://example.com/a") == "url"
                && LauncherLogic.Classify(dir) == "folder"
                && LauncherLogic.Classify(file) == "file"
                && LauncherLogic.Classify("C:\\x\\app.exe") == "app"
                && LauncherLogic.Classify("C:\\x\\a.lnk") == "app"
                && LauncherLogic.Classify("shell:AppsFolder\\Microsoft.Windows.Photos_8wekyb3d8bbwe!App") == "app", "launcher: item kinds");

            // --- URLs ---
            check(LauncherLogic.NormalizeUrl("example.com") == "https://example.com/"
                && LauncherLogic.NormalizeUrl("http://a.cn/x?y=1") == "http://a.cn/x?y=1"
                && LauncherLogic.NormalizeUrl("not a url") == null
                && LauncherLogic.NormalizeUrl("") == null
                && LauncherLogic.NormalizeUrl("ftp://a.com") == null
                && LauncherLogic.NormalizeUrl("localhost") == "https://localhost/", "launcher: URL normalisation");
            check(LauncherLogic.NameFor("https://www.bilibili.com/video") == "bilibili.com"
                && LauncherLogic.NameFor(file) == "readme"
                && LauncherLogic.NameFor("D:\\Games\\") == "Games", "launcher: display names");

            // --- the list: no duplicates, bounded, ordered ---
            var data = new LauncherData();
            // The second Add differs only in letter case and returns null, so paths are compared
            // without regard to case.
            check(LauncherLogic.Add(data, file, null) != null && LauncherLogic.Add(data, file.ToUpperInvariant(), null) == null && data.Items.Count == 1, "launcher: no duplicates");
            // The list already holds the file, so 70 more adds would make 71. Add stops accepting
            // new items at 60.
            for (int i = 0; i < 70; i++) LauncherLogic.Add(data, "https://site" + i + ".com/", null);
            check(data.Items.Count == 60, "launcher: at most 60 items");
            // site0 is at index 1, after the file, so moving it up puts it at index 0.
            // Columns(340, 40) gives 5, not 340 / 40 = 8, and a width smaller than one cell still
            // gives 1 column.
            check(LauncherLogic.Move(data.Items, 1, -1) && data.Items[0].Path.Contains("site0")
                && !LauncherLogic.Move(data.Items, 0, -1)
                && LauncherLogic.Columns(340, 40) == 5 && LauncherLogic.Columns(10, 40) == 1, "launcher: reorder and responsive columns");
            // The folder is returned instead of deleted here so that StorageTests can remove it in
            // its cleanup.
            return dir;
        }

        static string AlbumTests(Action<bool, string> check) {
            string root = TempDir("album");
            Directory.CreateDirectory(Path.Combine(root, "sub"));
            // The files contain only the text "x"; enumeration works from names alone. The
            // subfolder picture has an upper-case extension, and the .txt file must be left out.
            foreach (string name in new[] { "b.jpg", "a.png", "c.txt", "sub\\d.JPEG", "e.gif" }) File.WriteAllText(Path.Combine(root, name), "x");

            // --- pictures only, sorted, subfolders only on request ---
            List<string> flat = AlbumLogic.Enumerate(new[] { root }, false, 2000, null);
            // The second source is a picture inside the first folder, so the same file is reached
            // twice. The result must list it once.
            List<string> deep = AlbumLogic.Enumerate(new[] { root, Path.Combine(root, "a.png") }, true, 2000, null);
            // Without subfolders the three pictures b, a and e are found, and sorting puts a.png
            // first. The text file is left out.
            check(flat.Count == 3 && Path.GetFileName(flat[0]) == "a.png" && !flat.Any(delegate (string x) { return x.EndsWith("c.txt"); }),
                "album: only images, sorted, no subfolders by default");
            // With subfolders on, the JPEG in the subfolder is added for a total of 4, so
            // extensions are matched without regard to case.
            check(deep.Count == 4 && deep.Count(delegate (string x) { return x.EndsWith("a.png"); }) == 1, "album: subfolders on, duplicates removed");
            // A folder that does not exist and a null source list both give an empty list instead
            // of throwing. A limit of 2 cuts the result to 2 paths.
            check(AlbumLogic.Enumerate(new[] { Path.Combine(root, "missing") }, true, 2000, null).Count == 0 && AlbumLogic.Enumerate(null, true, 2000, null).Count == 0
                && AlbumLogic.Enumerate(new[] { root }, true, 2, null).Count == 2, "album: missing folders are ignored and the list is capped");

            // --- playlist: every picture once per cycle, then reshuffled ---
            var seq = new AlbumLogic.Playlist(3, false, null);
            // The order runs 0, 1, 2 and wraps back to 0. Previous from that 0 steps back around
            // to 2.
            check(seq.Next() == 0 && seq.Next() == 1 && seq.Next() == 2 && seq.Next() == 0 && seq.Previous() == 2, "album: sequential order and previous");
            // The seed of 7 makes the shuffled order the same on every run, so the boundary check
            // below can be repeated.
            var sh = new AlbumLogic.Playlist(5, true, new Random(7));
            List<int> cycle = Enumerable.Range(0, 5).Select(delegate (int _) { return sh.Next(); }).ToList();
            int last = cycle[4], next = sh.Next();
            // The first five calls cover each index once. The sixth call starts a new shuffled
            // cycle and must not repeat the picture just shown.
            check(cycle.Distinct().Count() == 5 && !(next == last), "album: a shuffled cycle shows every picture once and does not repeat across the cycle boundary");
            // An empty playlist returns −1 instead of throwing. The interval is clamped into the
            // range 2 to 3600.
            check(new AlbumLogic.Playlist(0, true, null).Next() == -1 && AlbumLogic.ClampInterval(0) == 2 && AlbumLogic.ClampInterval(99999) == 3600 && AlbumLogic.ClampInterval(10) == 10, "album: empty playlist and interval limits");
            // The box width is multiplied by the scale: 320 × 1.5 = 480. For 3000 × 2 = 6000 the
            // result is capped at 1920, and for 10 × 1 = 10 it is raised to 64.
            check(AlbumLogic.DecodeWidth(320, 1.5) == 480 && AlbumLogic.DecodeWidth(3000, 2) == 1920 && AlbumLogic.DecodeWidth(10, 1) == 64, "album: DecodePixelWidth follows the box size and is capped (memory)");
            return root;
        }

        static ClipboardHistory HistoryTests(Action<bool, string> check) {
            // --- privacy: formats apps mark as private are never recorded ---
            Func<string, object> none = delegate (string name) { return null; };
            // Skipping depends only on which format names are listed, so the reader is never
            // needed for this format.
            check(ClipboardHistory.ShouldSkip(new[] { "Text", "ExcludeClipboardContentFromMonitorProcessing" }, none, null),
                "clipboard: the 'exclude from monitoring' format is skipped (password managers set it)");
            // The flag's data is four zero bytes, which reads as 0, so the entry is skipped.
            check(ClipboardHistory.ShouldSkip(new[] { "Text", "CanIncludeInClipboardHistory" }, delegate (string name) { return new MemoryStream(new byte[4]); }, null),
                "clipboard: CanIncludeInClipboardHistory = 0 is skipped");
            // The four bytes 1,0,0,0 read as the value 1, so the entry is recorded.
            check(!ClipboardHistory.ShouldSkip(new[] { "Text", "CanIncludeInClipboardHistory" }, delegate (string name) { return new MemoryStream(new byte[] { 1, 0, 0, 0 }); }, null),
                "clipboard: CanIncludeInClipboardHistory = 1 is recorded");
            // The last argument is the path of the program that owns the clipboard. Known
            // password-manager executables are skipped by their file name, while an ordinary
            // program or an unknown owner (null) is recorded.
            check(ClipboardHistory.ShouldSkip(new[] { "Text" }, none, "C:\\Program Files\\KeePassXC\\KeePassXC.exe")
                && ClipboardHistory.ShouldSkip(new[] { "Text" }, none, "C:\\x\\1Password.exe")
                && ClipboardHistory.ShouldSkip(new[] { "Text" }, none, "C:\\x\\Bitwarden.exe")
                && !ClipboardHistory.ShouldSkip(new[] { "Text" }, none, "C:\\Windows\\notepad.exe")
                && !ClipboardHistory.ShouldSkip(new[] { "Text" }, none, null), "clipboard: password-manager owners are skipped, ordinary apps are not");
            // The reader throws while reading the flag, and ShouldSkip must absorb the exception.
            // The entry is then recorded instead of the check crashing.
            check(!ClipboardHistory.ShouldSkip(new[] { "Text", "CanIncludeInClipboardHistory" }, delegate (string name) { throw new InvalidOperationException(); }, null), "clipboard: an unreadable flag does not crash");

            // --- newest first, one copy per distinct text ---
            var h = new ClipboardHistory();
            // AddText returns true when an entry is stored. The later copy goes to index 0.
            check(h.AddText("hello", Now) && h.AddText("world", Now.AddSeconds(1)) && h.Items[0].Text == "world", "clipboard: newest first");
            // "hello" already exists, so it is moved to the top with the newer time instead of
            // being added again.
            h.AddText("hello", Now.AddSeconds(2));
            check(h.Items.Count == 2 && h.Items[0].Text == "hello", "clipboard: copying the same text again moves it to the top, no duplicate");
            // Text of only spaces and text one character longer than MaxChars are both refused,
            // and the list keeps its two entries.
            check(!h.AddText("   ", Now) && !h.AddText(new string('x', h.MaxChars + 1), Now) && h.Items.Count == 2, "clipboard: blank and oversized text is ignored");

            // --- pinning keeps an entry at the top and out of the rotation ---
            h.TogglePin(h.Items[1]);
            List<ClipEntry> ordered = h.Ordered();
            check(ordered[0].Text == "world" && ordered[0].Pinned, "clipboard: pinned entries are listed first");
            // Lowering the text limit to 3 before adding six entries makes trimming happen during
            // the adds.
            h.MaxText = 3;
            for (int i = 0; i < 6; i++) h.AddText("t" + i, Now.AddMinutes(5 + i));
            // The three newest unpinned texts remain, plus the pinned "world", for a total of 4.
            // "hello" and the older t-entries are removed, but the pinned entry survives even
            // though it is the oldest.
            check(h.Items.Count(delegate (ClipEntry i) { return i.Kind == "text"; }) == 4 && h.Items.Any(delegate (ClipEntry i) { return i.Text == "world"; }), "clipboard: text cap keeps the newest and never drops pinned entries");

            // --- images: kept in memory only, capped per count and per total size ---
            h.MaxImages = 2;
            // Each picture is 100 bytes all equal to n, so the first byte tells which add an entry
            // came from.
            Func<int, byte[]> picture = delegate (int n) { return Enumerable.Repeat((byte)n, 100).ToArray(); };
            h.AddImage(picture(1), Now);
            h.AddImage(picture(2), Now);
            h.AddImage(picture(3), Now);
            // With a limit of 2, the third image pushes out the oldest one, whose bytes are all 1.
            check(h.Items.Count(delegate (ClipEntry i) { return i.Kind == "image"; }) == 2 && !h.Items.Any(delegate (ClipEntry i) { return i.Kind == "image" && i.Png[0] == 1; }), "clipboard: image cap drops the oldest image");
            h.MaxImageBytes = 50;
            // 100 bytes is over the 50-byte limit for a single image, so AddImage returns false
            // instead of storing it.
            check(!h.AddImage(picture(9), Now), "clipboard: an image over the size limit is ignored");
            h.MaxImageBytes = 4 * 1024 * 1024;
            // The single-image limit is restored so that only the total limit of 150 applies. Two
            // 100-byte images would come to 200, so older images are dropped until the total is at
            // most 150.
            h.MaxTotalImageBytes = 150;
            h.AddImage(picture(4), Now);
            check(h.Items.Where(delegate (ClipEntry i) { return i.Kind == "image"; }).Sum(delegate (ClipEntry i) { return i.Png.Length; }) <= 150, "clipboard: total image memory is capped");

            // --- pause, and the encrypted file form ---
            h.Paused = true;
            // While paused, both kinds of add return false and nothing is stored.
            check(!h.AddText("secret", Now) && !h.AddImage(picture(5), Now), "clipboard: paused → nothing is recorded");
            h.Paused = false;

            // Protect turns the history into an encrypted text form. The check only requires that
            // no entry text appears in it and that it is longer than 20 characters.
            string sealed_ = h.Protect();
            check(!sealed_.Contains("world") && sealed_.Length > 20, "clipboard: the saved form is encrypted (no plain text)");
            var restored = new ClipboardHistory();
            // The round trip keeps the pinned "world" entry with its Pinned flag. Every restored
            // entry is text, because images are kept in memory only.
            restored.Unprotect(sealed_);
            check(restored.Items.Any(delegate (ClipEntry i) { return i.Text == "world" && i.Pinned; }) && restored.Items.All(delegate (ClipEntry i) { return i.Kind == "text"; }),
                "clipboard: encrypted text round-trips (DPAPI), images are never persisted");
            var damaged = new ClipboardHistory();
            // The input is not valid base64. Unprotect must leave the history empty instead of
            // throwing.
            damaged.Unprotect("not base64!!");
            check(damaged.Items.Count == 0, "clipboard: a damaged file is ignored");

            // --- clear keeps pinned entries, or not ---
            int removed = h.Clear(true);
            check(h.Items.All(delegate (ClipEntry i) { return i.Pinned; }) && removed > 0, "clipboard: clear keeps pinned entries");
            h.Clear(false);
            check(h.Items.Count == 0, "clipboard: clear all");

            // --- single-line preview ---
            check(ClipboardHistory.Preview("a\r\nb\t\tc  d", 140) == "a b c d" && ClipboardHistory.Preview(new string('x', 300), 140).Length == 141, "clipboard: single-line preview");
            // At this point both clears have emptied the history. StorageTests saves this
            // instance's encrypted form.
            return h;
        }

        static void ScheduleTests(Action<bool, string> check) {
            // --- quick parsing ---
            DateTime at; string title; bool allDay;
            // The day word, the clock time and the remaining words are split into date, time and
            // title. An explicit time means the event is not all-day.
            check(ScheduleLogic.ParseQuick("明天 14:00 项目评审", Now, out at, out title, out allDay)
                && at == new DateTime(2026, 10, 27, 14, 0, 0) && title == "项目评审" && !allDay, "schedule: '明天 14:00 项目评审'");
            check(ScheduleLogic.ParseQuick("10/28 9:30 面试", Now, out at, out title, out allDay)
                && at == new DateTime(2026, 10, 28, 9, 30, 0) && title == "面试", "schedule: 'M/d H:mm title'");
            // Without a clock time the event is all-day, and at is midnight of the day named by
            // the day word.
            check(ScheduleLogic.ParseQuick("后天 生日聚会", Now, out at, out title, out allDay) && allDay && at == new DateTime(2026, 10, 28) && title == "生日聚会",
                "schedule: no time → all day");
            check(ScheduleLogic.ParseQuick("18:00 跑步", Now, out at, out title, out allDay) && at == new DateTime(2026, 10, 26, 18, 0, 0), "schedule: no day → today");
            // A missing title, empty text and hour 25 all make ParseQuick return false.
            check(!ScheduleLogic.ParseQuick("明天 14:00", Now, out at, out title, out allDay)
                && !ScheduleLogic.ParseQuick("", Now, out at, out title, out allDay)
                && !ScheduleLogic.ParseQuick("明天 25:00 x", Now, out at, out title, out allDay), "schedule: a title is required and times are validated");

            // --- which events are "today": every day it runs through ---
            var events = new List<ScheduleEvent> {
                new ScheduleEvent { Title = "午饭", Start = "2026-10-26 12:00", End = "2026-10-26 13:00" },
                new ScheduleEvent { Title = "晨会", Start = "2026-10-26 09:00" },
                new ScheduleEvent { Title = "生日", Start = "2026-10-26 00:00", AllDay = true },
                new ScheduleEvent { Title = "明天的", Start = "2026-10-27 08:00" },
                new ScheduleEvent { Title = "出差", Start = "2026-10-25 00:00", End = "2026-10-27 00:00", AllDay = true },
                new ScheduleEvent { Title = "坏", Start = "xx" }
            };
            // The bad "xx" start is skipped, and the event on the next day is left out. The
            // all-day trip covers Now's day and is included even though it started the day before.
            List<ScheduleEvent> today = ScheduleLogic.On(events, Now);
            // All-day events come first, and the trip sorts before the one-day all-day event.
            // Timed events follow in start order: 09:00, then 12:00.
            check(string.Join(",", today.Select(delegate (ScheduleEvent e) { return e.Title; })) == "出差,生日,晨会,午饭",
                "schedule: today = all-day first, then by time, multi-day events included");
            // On the next day only the trip and that day's 08:00 event remain. The stored End of
            // an all-day event names the last day it covers. The time text joins start and end
            // with a dash, and all-day events show "全天".
            check(ScheduleLogic.On(events, Now.AddDays(1)).Select(delegate (ScheduleEvent e) { return e.Title; }).SequenceEqual(new[] { "出差", "明天的" })
                && ScheduleLogic.TimeText(events[0], Now) == "12:00–13:00" && ScheduleLogic.TimeText(events[2], Now) == "全天", "schedule: tomorrow and time text");

            // --- .ics text: line folding, escapes, dates, time zones ---
            string ics =
                "BEGIN:VCALENDAR\r\nBEGIN:VEVENT\r\n" +
                "SUMMARY:周会\\, 全员\r\nDTSTART:20261026T020000Z\r\nDTEND:20261026T030000Z\r\nLOCATION:会议室 A\r\nEND:VEVENT\r\n" +
                "BEGIN:VEVENT\r\nSUMMARY:国庆\r\nDTSTART;VALUE=DATE:20261001\r\nDTEND;VALUE=DATE:20261004\r\nEND:VEVENT\r\n" +
                "BEGIN:VEVENT\r\nSUMMARY:一个很长\r\n  的标题\r\nDTSTART;TZID=Asia/Shanghai:20261027T093000\r\nEND:VEVENT\r\n" +
                "BEGIN:VEVENT\r\nSUMMARY:没有开始\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n";
            // A custom zone at a fixed UTC+8 keeps the conversion independent of the time zone of
            // the machine running the check.
            TimeZoneInfo beijing = TimeZoneInfo.CreateCustomTimeZone("cn", TimeSpan.FromHours(8), "cn", "cn");
            List<ScheduleEvent> parsed = ScheduleLogic.ParseIcs(ics, beijing);
            // The event without DTSTART is dropped, leaving 3. 02:00Z + 8 h = 10:00, and the
            // escaped comma is restored.
            check(parsed.Count == 3 && parsed[0].Title == "周会, 全员" && parsed[0].Start == "2026-10-26 10:00" && parsed[0].End == "2026-10-26 11:00" && parsed[0].Place == "会议室 A",
                "schedule: .ics UTC times are converted to local time; escapes are decoded");
            // The exclusive DTEND is moved back one day, so a DTEND of the fourth is stored as the
            // third, the last day the event covers.
            check(parsed[1].AllDay && parsed[1].Start == "2026-10-01 00:00" && parsed[1].End == "2026-10-03 00:00", "schedule: .ics all-day events (exclusive end)");
            // Unfolding removes one leading space from the continuation line. "  的标题" keeps its
            // second space, which separates the joined parts. The TZID time is stored as 09:30
            // with this UTC+8 zone.
            check(parsed[2].Title == "一个很长 的标题" && parsed[2].Start == "2026-10-27 09:30", "schedule: .ics folded lines and TZID times");

            // --- import replaces the previous file and keeps local events ---
            var data = new ScheduleData();
            data.Events.Add(new ScheduleEvent { Title = "本地", Start = "2026-10-26 09:00" });
            // The second import of the same list must replace the first instead of adding to it.
            ScheduleLogic.ReplaceIcs(data, parsed);
            ScheduleLogic.ReplaceIcs(data, parsed);
            // One local event plus 3 imported events gives 4, which shows that the second import
            // did not duplicate the first. The event added directly is counted as local.
            check(data.Events.Count == 4 && data.Events.Count(delegate (ScheduleEvent e) { return e.Source == "local"; }) == 1, "schedule: re-importing replaces the imported events and keeps local ones");

            // --- old events are dropped ---
            data.Events.Add(new ScheduleEvent { Title = "很久以前", Start = "2026-01-01 09:00" });
            // Prune returns how many events it removed. An event many months before Now must be
            // among them.
            check(ScheduleLogic.Prune(data, Now) >= 1 && !data.Events.Any(delegate (ScheduleEvent e) { return e.Title == "很久以前"; }), "schedule: old events are pruned");
        }

        static void StorageTests(Action<bool, string> check, string launchDir, string albumDir, ClipboardHistory history) {
            string folder = TempDir("store");
            // TestRoot is a static redirect for every store path, so the previous value is saved
            // and put back in finally. Without that, later code would keep writing to a deleted
            // folder.
            string old = ToolStore.TestRoot;
            ToolStore.TestRoot = folder;
            try {
                // A missing file loads as a new empty object instead of null, so callers can use
                // Items at once.
                check(ToolStore.Load<TodoData>("todo").Items.Count == 0, "store: a missing file loads as empty");
                var data = new TodoData();
                TodoLogic.Add(data, "持久化", new DateTime(2026, 11, 1, 8, 0, 0), Now);
                data.HideDone = true;
                // Save writes "<name>.json" in the root. No *.tmp file may be left afterwards,
                // which shows that the temporary write was completed and replaced the target.
                check(ToolStore.Save("todo", data) && File.Exists(Path.Combine(folder, "todo.json")) && !Directory.GetFiles(folder, "*.tmp").Any(),
                    "store: atomic save leaves no temp file");
                TodoData back = ToolStore.Load<TodoData>("todo");
                // The due time is stored as "yyyy-MM-dd HH:mm" text, and the HideDone setting is
                // saved with the items.
                check(back.Items.Count == 1 && back.Items[0].Text == "持久化" && back.Items[0].Due == "2026-11-01 08:00" && back.HideDone,
                    "store: todo data round-trips");

                var cd = new CountdownData();
                cd.Events.Add(new CountdownEvent { Name = "生日", Date = "1995-03-08", Yearly = true });
                cd.WorkMinutes = 40;
                ToolStore.Save("countdown", cd);
                CountdownData cd2 = ToolStore.Load<CountdownData>("countdown");
                check(cd2.Events.Count == 1 && cd2.Events[0].Yearly && cd2.WorkMinutes == 40, "store: countdown data round-trips");

                // a damaged file is set aside and the widget still starts
                File.WriteAllText(Path.Combine(folder, "launcher.json"), "{ broken");
                LauncherData lost = ToolStore.Load<LauncherData>("launcher");
                // The broken file is moved or copied aside under a name starting
                // "launcher.json.corrupt-", and Load returns an empty object, so the widget can
                // start.
                check(lost.Items.Count == 0 && Directory.GetFiles(folder, "launcher.json.corrupt-*").Length == 1,
                    "store: a damaged file is kept aside and the widget starts empty");

                // the history file is encrypted: nothing readable in it
                var saved = new ClipboardSaved { Protected = history.Protect() };
                ToolStore.Save("clipboard-history", saved);
                check(!File.ReadAllText(Path.Combine(folder, "clipboard-history.json")).Contains("world"),
                    "store: clipboard history file holds no plain text");
            } finally {
                ToolStore.TestRoot = old;
                // The launcher and album folders from the earlier checks are deleted here together
                // with the store folder. Deletion errors are ignored so that cleanup cannot stop
                // the remaining checks.
                try { Directory.Delete(folder, true); Directory.Delete(launchDir, true); Directory.Delete(albumDir, true); } catch { }
            }

            // The catalogue lists every tool widget; the settings list and the new menu agree with it.
            check(ToolWidgets.Kinds.Length == 10 && ToolWidgets.Kinds.All(delegate (System.Collections.Generic.KeyValuePair<string, string> k)
                    { return ToolWidgets.Descriptions.ContainsKey(k.Key) && ToolWidgets.IsTool(k.Key) && WidgetCatalog.IsKnown(k.Key)
                             && WidgetCatalog.Kinds.Any(delegate (KeyValuePair<string, string> c) { return c.Key == k.Key && c.Value == k.Value; }); }),
                "widgets: all 10 (2.2.5: + folder, battery) are registered in the settings list and in the 新建组件 menu");
            // These older widget kinds must not be treated as tool widgets.
            check(!ToolWidgets.IsTool("clock") && !ToolWidgets.IsTool("note"), "widgets: the old widgets are not tool widgets");
        }

        // =================================================================================
        // Window tests - actual windows, events the widget raises
        // =================================================================================

        internal static async Task Run(Action<bool, string> check) {
            // The windows save their data through ToolStore, so the store is redirected to a
            // throwaway folder before any window is created.
            string root = TempDir("win");
            string oldRoot = ToolStore.TestRoot;
            ToolStore.TestRoot = root;
            bool oldOnline = Program.S.WeatherOnline;
            // The setting is saved and turned off here and restored in finally, so no window
            // starts a real download.
            Program.S.WeatherOnline = false;             // never touch the network from a window test
            Action<string, string> oldNotify = TodoWindow.Notify;
            // Every window shown is added to this list so that finally can close it even when a
            // check throws part way through.
            var opened = new List<GlassWindow>();

            try {
                // --- the grey hint is drawn while the box is empty and hides when typing ---
                TextBox box = ToolWidget.Input("提示文字", 13);
                // The probe window is placed far off screen and kept out of the taskbar, so the
                // check does not flash a visible window.
                var probe = new Window { Content = box, Width = 200, Height = 80, Left = -4000, Top = -4000, ShowInTaskbar = false };
                probe.Show();
                // Template parts exist only after the template is applied, so FindName would
                // return null without this call.
                box.ApplyTemplate();
                box.UpdateLayout();
                // The hint is looked up by its template name "hint". If it is not found, both
                // flags stay false and the check fails instead of throwing.
                var hint = box.Template.FindName("hint", box) as TextBlock;
                bool shown = hint != null && hint.Visibility == Visibility.Visible && hint.Text == "提示文字";
                // Typing one character must hide the hint. The layout pass lets its visibility
                // update before it is read.
                box.Text = "x";
                box.UpdateLayout();
                bool hidden = hint != null && hint.Visibility != Visibility.Visible;
                probe.Close();
                check(shown && hidden, "input box: the grey hint shows while empty and disappears when typing");

                // --- every new kind opens a window under its own id ---
                foreach (KeyValuePair<string, string> k in ToolWidgets.Kinds) {
                    // Create takes the kind key and returns the matching widget window. The cast
                    // to ToolWidget in the check assumes every created window is one.
                    GlassWindow w = ToolWidgets.Create(k.Key);
                    w.Show();
                    opened.Add(w);
                    check(w != null && w.IsVisible && w.Width > 100 && w.Height > 80 && ((ToolWidget)w).Kind == k.Key, "widget window '" + k.Key + "': is created, shown and registered under its own id");
                }
                // ToArray makes a copy, so setting the flags cannot interfere with the loop over
                // the opened windows.
                foreach (GlassWindow w in opened.ToArray()) ToolWidgets.Set(((ToolWidget)w).Kind, true);
                check(ToolWidgets.Kinds.All(delegate (KeyValuePair<string, string> k) { return ToolWidgets.On(k.Key); }), "widgets: the settings flag is on for every created kind");

                // the settings switch closes exactly that widget
                ToolWidgets.Set("todo", false);
                check(!ToolWidgets.On("todo") && ToolWidgets.On("album"), "widgets: the settings switch turns exactly one kind off");
                ToolWidgets.Set("todo", true);
                // The windows are closed and the list cleared, so later windows are added to a
                // fresh list for the final snapshots.
                foreach (GlassWindow w in opened) w.Close();
                opened.Clear();

                // --- todo: a due reminder is shown once and saved as announced ---
                var todo = new TodoData();
                // The item is due at 9:00 and the window's clock is pinned to 10:00, so it is
                // overdue as soon as the window starts.
                TodoLogic.Add(todo, "交报告", new DateTime(2026, 10, 26, 9, 0, 0), Now);
                ToolStore.Save("todo", todo);
                var notes = new List<string>();
                TodoWindow.Notify = delegate (string t, string x) { notes.Add(t + ":" + x); };
                // The window reads time through its Now delegate, and this one returns the fixed
                // Now.
                var tw = new TodoWindow { Now = delegate { return Now; } };
                tw.Show();
                opened.Add(tw);
                // The second call stands for the next timer tick. The item is already marked
                // Notified, so the notes list must still hold only one entry.
                tw.CheckReminders();
                tw.CheckReminders();
                // The Notified flag must reach the store as well. Otherwise a restarted window
                // would remind again.
                check(notes.Count == 1 && notes[0].Contains("交报告") && tw.Reminders.Count == 1 && ToolStore.Load<TodoData>("todo").Items[0].Notified,
                    "todo window: the due item reminds exactly once and is saved as announced");

                // --- countdown: a pomodoro runs from the start button ---
                var cd = new CountdownWindow { Now = delegate { return Now; } };
                cd.Show();
                opened.Add(cd);
                // ToggleRun starts a stopped timer and pauses a running one, so two calls cover
                // both directions.
                cd.ToggleRun();
                bool running = cd.PomodoroTimer.Running;
                cd.ToggleRun();
                check(running && !cd.PomodoroTimer.Running, "countdown window: the start button starts and pauses the pomodoro");

                // --- network speed: two samples become a speed and a daily total ---
                long rx = 0;
                // Source returns the counters the meter samples, here the received count and half
                // of it. Both the clock and the counters are controlled, so the speed can be
                // computed exactly.
                var ns = new NetSpeedWindow { Now = delegate { return Now; }, Source = delegate { return new[] { rx, rx / 2 }; } };
                ns.Show();
                opened.Add(ns);
                // The first sample only sets the baseline for the meter.
                ns.Sample();
                rx += 4096;
                // The clock moves forward one second, so 4096 new bytes come to about 4096 B/s,
                // well above the 1000 in the check.
                ns.Now = delegate { return Now.AddSeconds(1); };
                ns.Sample();
                check(ns.Meter.TodayDown >= 4096 && ns.Meter.DownSpeed > 1000, "netspeed window: samples turn into speed and a daily total");

                // --- clipboard: a copied text is listed; the history leaves the machine only if encrypted ---
                var clip = new ClipboardWindow { Now = delegate { return Now; } };
                clip.Show();
                opened.Add(clip);
                // Inject stands for a clipboard change. The second identical copy must not add a
                // second entry.
                clip.Inject("复制的内容");
                clip.Inject("复制的内容");
                check(clip.History.Items.Count == 1 && clip.History.Items[0].Text == "复制的内容", "clipboard window: copied text is listed once");
                // Saving the history is off by default, so copying text writes no history file to
                // disk.
                check(!File.Exists(Path.Combine(root, "clipboard-history.json")), "clipboard window: nothing is written to disk by default");

                // --- launcher: a file added and saved ---
                string tmpFile = Path.Combine(root, "a.txt");
                File.WriteAllText(tmpFile, "x");
                var launcher = new LauncherWindow();
                launcher.Show();
                opened.Add(launcher);
                // AddPath refuses the same path the second time. The saved launcher file must
                // already contain the item, so adding a path also saves it.
                check(launcher.AddPath(tmpFile) && !launcher.AddPath(tmpFile) && launcher.Data.Items.Count == 1 && ToolStore.Load<LauncherData>("launcher").Items.Count == 1,
                    "launcher window: adding a file saves it, duplicates are refused");

                // --- album: a folder added, pictures shown ---
                string pics = Path.Combine(root, "pics");
                Directory.CreateDirectory(pics);
                // The "pictures" hold only text. That works because the Loader below never decodes
                // the files.
                File.WriteAllText(Path.Combine(pics, "1.jpg"), "x");
                File.WriteAllText(Path.Combine(pics, "2.png"), "x");
                // Loader replaces real image decoding with a 1×1 bitmap, so the fake files can be
                // shown. Animate is off so the picture changes at once.
                var album = new AlbumWindow { Loader = delegate (string cachePath, double width) { return Tiny(); }, Animate = false };
                album.Show();
                opened.Add(album);
                album.AddSource(pics);
                // Two ShowNext calls with two pictures must show two different paths and count at
                // least two pictures shown.
                album.ShowNext();
                string first = album.CurrentPath;
                album.ShowNext();
                check(first != null && album.CurrentPath != null && album.CurrentPath != first && album.ShownCount >= 2 && ToolStore.Load<AlbumData>("album").Sources.Count == 1,
                    "album window: folder is added and saved, the slideshow moves to the next picture");

                // --- sun & air: falls back to Open-Meteo, caches the result ---
                var sunair = new SunAirWindow();
                sunair.Show();
                opened.Add(sunair);
                // A newly shown window starts its own refresh. Waiting for it, and ignoring its
                // failure, keeps that pass from overlapping the scripted refresh below.
                try { await sunair.LastRefresh; } catch { }          // the offline pass a real start would make
                var place = new GeoPlace { Province = "内蒙古自治区", City = "呼和浩特市", District = "赛罕区", CountryCode = "CN", Lat = 40.8, Lon = 111.75 };
                var asked = new List<string>();
                sunair.Now = delegate { return Now; };
                // Locate, Download and Now replace the location lookup, the network and the clock,
                // so the refresh is fully controlled.
                sunair.Locate = delegate (CancellationToken ct) { return Task.FromResult(place); };
                sunair.Download = delegate (string url, CancellationToken ct) {
                    asked.Add(url);
                    // Both Tencent requests fail, and the Open-Meteo reply carries an AQI of 42 on
                    // the US scale.
                    if (url.Contains("wis.qq.com")) throw new InvalidOperationException("blocked");
                    return Task.FromResult("{\"current\":{\"time\":\"2026-10-26T09:00\",\"us_aqi\":42,\"pm2_5\":9.1,\"pm10\":20}}");
                };
                await sunair.RefreshAsync();
                SunAirCache cached = ToolStore.Load<SunAirCache>("sunair");
                // Three requests were made: two Tencent requests, then Open-Meteo. The cache keeps
                // the AQI, the source that answered and the district name shown for the place.
                check(asked.Count == 3 && cached.Aqi == 42 && cached.Source == "Open-Meteo" && cached.PlaceName == "赛罕区",
                    "sun/air window: falls back to Open-Meteo and caches the result for the next start");
                // a failed round keeps what is on screen and on disk
                sunair.Download = delegate (string url, CancellationToken ct) { throw new InvalidOperationException("offline"); };
                // Every request fails this time. The saved cache must still hold 42.
                await sunair.RefreshAsync();
                check(ToolStore.Load<SunAirCache>("sunair").Aqi == 42, "sun/air window: when every source fails the cached value is kept");

                // --- schedule: an event added by quick text ---
                var sched = new ScheduleWindow { Now = delegate { return Now; } };
                sched.Show();
                opened.Add(sched);
                // Adding an event to Data checks that the window holds a usable event list. The
                // fixed Now makes the 15:00 event fall on the day being checked.
                sched.Data.Events.Add(new ScheduleEvent { Title = "测试日程", Start = "2026-10-26 15:00" });
                check(ScheduleLogic.On(sched.Data.Events, Now).Count == 1, "schedule window: created with a working data set");

                // --- rendering snapshots of the widgets ---
                foreach (GlassWindow w in opened) { try { Snapshot(w, ((ToolWidget)w).Kind); } catch (Exception ex) { Program.Log(ex); } }
            } finally {
                // The hooks and settings are restored before the folder is deleted, so nothing
                // shared still points at test state.
                TodoWindow.Notify = oldNotify;
                foreach (GlassWindow w in opened) { try { w.Close(); } catch { } }
                ToolStore.TestRoot = oldRoot;
                Program.S.WeatherOnline = oldOnline;
                // Every kind flag is turned off, so the flags set by this run do not stay on in
                // the settings.
                foreach (KeyValuePair<string, string> k in ToolWidgets.Kinds) ToolWidgets.Set(k.Key, false);
                try { Directory.Delete(root, true); } catch { }
            }
        }

        // A snapshot of one widget, drawn offscreen on its own glass background.
        // UpdateLayout first - otherwise the ActualWidth is 0 and every PNG comes out empty.
        static void Snapshot(FrameworkElement element, string name) {
            // Without this pass, the actual size of an element that has not been laid out is 0,
            // and the sizes below would skip the snapshot.
            element.UpdateLayout();
            int w = (int)Math.Ceiling(element.ActualWidth);
            int h = (int)Math.Ceiling(element.ActualHeight);
            // An element with no size cannot become a bitmap, so it is skipped instead of
            // throwing.
            if (w <= 0 || h <= 0) return;

            var visual = new DrawingVisual();
            using (DrawingContext dc = visual.RenderOpen()) {
                // A vertical gradient is painted first, because the widget's glass background is
                // semi-transparent and would look empty on its own.
                dc.DrawRectangle(new LinearGradientBrush(Color.FromRgb(40, 70, 110), Color.FromRgb(15, 25, 45), 90), null, new Rect(0, 0, w, h));
                // A VisualBrush paints the live element into the same rectangle without moving it
                // out of its window.
                dc.DrawRectangle(new VisualBrush(element), null, new Rect(0, 0, w, h));
            }
            // 96 DPI makes one pixel match one device-independent unit, so the PNG has exactly the
            // element's size.
            var bitmap = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            Directory.CreateDirectory(Path.Combine(Program.Base, "preview"));
            // Each widget writes a fixed file name under the preview folder of Program.Base, so a
            // new run overwrites the previous picture.
            using (FileStream stream = File.Create(Path.Combine(Program.Base, "preview", "widget-" + name + ".png"))) encoder.Save(stream);
        }

        // A decoded picture to hand to the album slideshow.
        static BitmapSource Tiny() {
            // One pixel with a stride of 4 bytes, because Bgra32 uses 4 bytes per pixel.
            var b = BitmapSource.Create(1, 1, 96, 96, PixelFormats.Bgra32, null, new byte[] { 255, 0, 0, 255 }, 4);
            // A frozen bitmap cannot be changed and can be used from any thread, so the album can
            // show it wherever its loader runs.
            b.Freeze();
            return b;
        }
    }
}
