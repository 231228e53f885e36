/*
 * Date handling for user countdown events, plus a pomodoro timer. ParseDate turns typed input into
 * a date, while stored events keep yyyy-MM-dd text that EventDate reads back. DaysLeft and Sorted
 * compute and order the remaining days. PomodoroSettings holds limits in arrays indexed 0–3 (work,
 * short break, long break, rounds) for clamping and validating. Pomodoro is a state machine the
 * caller drives with Start, Pause and a polled Tick, passing the current time, and it raises
 * PhaseFinished on every phase change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace ClearDesk
{
	public class CountdownEvent
	{
		/// <summary>
		/// Each new instance gets a fresh 32-hex-digit id without hyphens.
		/// </summary>
		public string Id = Guid.NewGuid().ToString("N");
		public string Name = "";
		public string Date = "";
		public bool Yearly;
	}

	public class CountdownData
	{
		public List<CountdownEvent> Events = new List<CountdownEvent>();
		public int WorkMinutes = 25;
		public int ShortMinutes = 5;
		public int LongMinutes = 15;
		public int LongEvery = 4;
		public int CompletedToday;
		public string CompletedDate = "";
		public bool PomodoroTab;
	}

	internal static class CountdownLogic
	{
		internal static DateTime? ParseDate(string text, DateTime today)
		{
			// Full-width slash and dash become ASCII, 年 and 月 become '-', and 日 becomes a space
			// that the final Trim removes, so Y年M月D日 becomes Y-M-D.
			string s = (text ?? "").Trim()
				.Replace('／', '/').Replace('－', '-').Replace('年', '-').Replace('月', '-').Replace('日', ' ').Trim();
			if (s.Length == 0) return null;
			// Matches "N 天后" (N days from today), with N up to four digits.
			Match rel = Regex.Match(s, @"^([0-9]{1,4})\s*天后$");
			if (rel.Success) return today.Date.AddDays(int.Parse(rel.Groups[1].Value));
			if (s == "今天") return today.Date;
			if (s == "明天") return today.Date.AddDays(1);
			if (s == "后天") return today.Date.AddDays(2);

			int y, m, d;
			Match full = Regex.Match(s, @"^([0-9]{4})[-/]([0-9]{1,2})[-/]([0-9]{1,2})$");
			if (full.Success)
			{
				y = int.Parse(full.Groups[1].Value); m = int.Parse(full.Groups[2].Value); d = int.Parse(full.Groups[3].Value);
			}
			else
			{
				Match part = Regex.Match(s, @"^([0-9]{1,2})[-/]([0-9]{1,2})$");
				if (!part.Success) return null;
				m = int.Parse(part.Groups[1].Value); d = int.Parse(part.Groups[2].Value); y = today.Year;
				// A month/day that has already passed this year moves to next year. The range
				// checks run first because DaysInMonth and the DateTime constructor throw on
				// invalid values.
				if (m >= 1 && m <= 12 && d >= 1 && d <= DateTime.DaysInMonth(y, m) && new DateTime(y, m, d) < today.Date) y++;
			}
			// The month test comes before DaysInMonth, so short-circuiting avoids an exception for
			// a month of 13.
			if (y < 1900 || y > 2200 || m < 1 || m > 12 || d < 1 || d > DateTime.DaysInMonth(y, m)) return null;
			return new DateTime(y, m, d);
		}

		internal static DateTime? EventDate(CountdownEvent e)
		{
			DateTime d;
			// Exact invariant parsing requires zero-padded text such as 2024-03-05. Anything else
			// makes the event undated.
			if (!DateTime.TryParseExact(e.Date ?? "", "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
				return null;
			return d;
		}

		/// <summary>
		/// For a non-yearly event the result is negative once its date has passed. Yearly events
		/// use this year's occurrence, or next year's if it is past, so they are never negative. A
		/// 29th of February clamps to the 28th in non-leap years.
		/// </summary>
		internal static int? DaysLeft(CountdownEvent e, DateTime today)
		{
			DateTime? target = EventDate(e);
			if (target == null) return null;
			DateTime d = target.Value;
			if (e.Yearly)
			{
				Func<int, DateTime> inYear = y => new DateTime(y, d.Month, Math.Min(d.Day, DateTime.DaysInMonth(y, d.Month)));
				d = inYear(today.Year);
				if (d < today.Date) d = inYear(today.Year + 1);
			}
			return (int)(d.Date - today.Date).TotalDays;
		}

		internal static string DaysText(int days)
		{
			if (days == 0) return "今天";
			return days > 0 ? days + " 天" : "已过 " + (-days) + " 天";
		}

		internal static List<CountdownEvent> Sorted(IEnumerable<CountdownEvent> events, DateTime today)
		{
			// Events without a valid date are dropped. Upcoming events come first, nearest first,
			// then past ones, most recent first. For example days 5, -1, 0 and -10 sort as 0, 5,
			// -1, -10.
			return events.Where(e => DaysLeft(e, today) != null)
				.OrderBy(e => DaysLeft(e, today).Value < 0 ? 1 : 0)
				.ThenBy(e => Math.Abs(DaysLeft(e, today).Value)).ToList();
		}

		internal static bool TryParseDurations(string text, out int work, out int rest, out int longRest)
		{
			work = rest = longRest = 0;
			// Accepts "work/rest" or "work/rest/long" separated by '/', ',' or '，'. A missing long
			// rest defaults to three times the rest, so "25/5" gives 25, 5, 15. The outputs are
			// set even when the range check fails.
			Match m = Regex.Match((text ?? "").Trim(), @"^([0-9]{1,3})\s*[/,，]\s*([0-9]{1,3})(?:\s*[/,，]\s*([0-9]{1,3}))?$");
			if (!m.Success) return false;
			work = int.Parse(m.Groups[1].Value);
			rest = int.Parse(m.Groups[2].Value);
			longRest = m.Groups[3].Success ? int.Parse(m.Groups[3].Value) : Math.Max(rest * 3, rest);
			return work >= 1 && work <= 180 && rest >= 1 && rest <= 60 && longRest >= 1 && longRest <= 120;
		}
	}

	internal static class PomodoroSettings
	{
		internal static readonly int[] Min = { 1, 1, 1, 2 };
		internal static readonly int[] Max = { 180, 60, 120, 12 };
		internal static readonly string[] Names = { "专注", "短休息", "长休息", "几轮后长休息" };
		internal sealed class Preset { public string Name; public int Work, Short, Long, Rounds; }
		internal static readonly Preset[] Presets =
		{
			new Preset { Name = "经典 25/5/15", Work = 25, Short = 5, Long = 15, Rounds = 4 },
			new Preset { Name = "50/10/20", Work = 50, Short = 10, Long = 20, Rounds = 4 },
			new Preset { Name = "45/15/30", Work = 45, Short = 15, Long = 30, Rounds = 3 },
			new Preset { Name = "90/20/30", Work = 90, Short = 20, Long = 30, Rounds = 2 },
		};

		/// <summary>
		/// For example Clamp(3, 20) gives 12, and Clamp(0, 0) gives 1.
		/// </summary>
		internal static int Clamp(int index, int value)
		{
			return Math.Max(Min[index], Math.Min(Max[index], value));
		}

		internal static string RangeText(int index)
		{
			return Min[index] + "–" + Max[index];
		}

		internal static bool TryParse(int index, string text, out int value, out string error)
		{
			value = 0;
			error = null;
			// NumberStyles.None rejects signs and inner spaces, and the surrounding whitespace is
			// trimmed first.
			if (!int.TryParse((text ?? "").Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out value))
			{ error = Names[index] + "请输入 " + RangeText(index) + " 的整数"; return false; }
			if (value < Min[index] || value > Max[index])
			{ error = Names[index] + "需要在 " + RangeText(index) + (index == 3 ? " 轮" : " 分钟") + "之间"; return false; }
			return true;
		}

		/// <summary>
		/// Zero or negative values fall back to the defaults, and the rest are clamped. For example
		/// WorkMinutes 500 becomes 180 and LongEvery 1 becomes 2.
		/// </summary>
		internal static void Normalize(CountdownData d)
		{
			d.WorkMinutes = d.WorkMinutes <= 0 ? 25 : Clamp(0, d.WorkMinutes);
			d.ShortMinutes = d.ShortMinutes <= 0 ? 5 : Clamp(1, d.ShortMinutes);
			d.LongMinutes = d.LongMinutes <= 0 ? 15 : Clamp(2, d.LongMinutes);
			d.LongEvery = d.LongEvery <= 0 ? 4 : Clamp(3, d.LongEvery);
		}

		internal static string Summary(int work, int shortRest, int longRest, int rounds)
		{
			return work + " / " + shortRest + " / " + longRest + " 分钟 · 每 " + rounds + " 轮长休息";
		}
	}

	internal sealed class Pomodoro
	{
		internal enum Phase { Work, ShortBreak, LongBreak }
		internal int WorkMinutes = 25, ShortMinutes = 5, LongMinutes = 15, LongEvery = 4;
		internal Phase Current;
		internal bool Running;
		internal DateTime EndsAt;
		internal TimeSpan Left;
		internal int Completed;

		internal Pomodoro() { Left = TimeSpan.FromMinutes(WorkMinutes); }

		internal TimeSpan Length(Phase p)
		{
			return TimeSpan.FromMinutes(p == Phase.Work ? WorkMinutes : p == Phase.ShortBreak ? ShortMinutes : LongMinutes);
		}

		internal void Configure(int work, int shortRest, int longRest, int longEvery)
		{
			WorkMinutes = work;
			ShortMinutes = shortRest;
			LongMinutes = longRest;
			// A minimum of 2 keeps the modulo in Finish away from zero.
			LongEvery = Math.Max(2, longEvery);
			// A running countdown keeps its EndsAt. The new lengths apply from the next phase or
			// reset.
			if (!Running) Left = Length(Current);
		}

		internal void Start(DateTime now)
		{
			if (Running) return;
			// Starting after a phase ran out restarts that phase at full length.
			if (Left <= TimeSpan.Zero) Left = Length(Current);
			EndsAt = now + Left;
			Running = true;
		}

		internal void Pause(DateTime now)
		{
			if (!Running) return;
			Left = EndsAt - now;
			if (Left < TimeSpan.Zero) Left = TimeSpan.Zero;
			Running = false;
		}

		internal void Reset()
		{
			Running = false;
			Left = Length(Current);
		}

		internal TimeSpan Remaining(DateTime now)
		{
			return Running ? (EndsAt - now > TimeSpan.Zero ? EndsAt - now : TimeSpan.Zero) : Left;
		}

		/// <summary>
		/// A skip works even when paused. Skipping work does not count toward Completed and always
		/// leads to a short break.
		/// </summary>
		internal void Skip() { Finish(false); }

		internal bool Tick(DateTime now)
		{
			if (!Running || now < EndsAt) return false;
			Finish(true);
			return true;
		}

		private void Finish(bool counts)
		{
			Phase was = Current;
			if (was == Phase.Work && counts) Completed++;
			// With LongEvery 4, the fourth, eighth and so on completed work phases lead to a long
			// break. Every break leads back to Work.
			Phase next = was == Phase.Work ? (Completed > 0 && Completed % LongEvery == 0 && counts ? Phase.LongBreak : Phase.ShortBreak) : Phase.Work;
			Current = next;
			Running = false;
			Left = Length(next);
			// Copying the handler first keeps the null check and the call on the same delegate.
			Action<Phase, Phase> h = PhaseFinished;
			if (h != null) h(was, next);
		}

		internal static string Format(TimeSpan t)
		{
			// Seconds round up, so 59.2 s shows 01:00. Minutes are not wrapped into hours, so 90
			// minutes shows 90:00.
			int seconds = (int)Math.Ceiling(Math.Max(0, t.TotalSeconds));
			return (seconds / 60).ToString("00", CultureInfo.InvariantCulture) + ":" + (seconds % 60).ToString("00", CultureInfo.InvariantCulture);
		}

		internal static string PhaseName(Phase p)
		{
			return p == Phase.Work ? "专注" : p == Phase.ShortBreak ? "短休息" : "长休息";
		}

		internal event Action<Phase, Phase> PhaseFinished;
	}
}
