using System;
using System.Collections.Generic;
using System.Linq;
using ClearDesk;
using Xunit;

namespace ClearDesk.Tests
{
    public class ScheduleTests
    {
        static readonly DateTime Now = new DateTime(2026, 10, 26, 10, 0, 0); // Monday

        static ScheduleEvent Ev(string title, string start, string end = "", bool allDay = false)
        {
            return new ScheduleEvent { Title = title, Start = start, End = end, AllDay = allDay };
        }

        [Fact]
        public void QuickTextGivesDayTimeAndTitle()
        {
            DateTime at; string title; bool allDay;
            Assert.True(ScheduleLogic.ParseQuick("明天 14:00 项目评审", Now, out at, out title, out allDay));
            Assert.Equal(new DateTime(2026, 10, 27, 14, 0, 0), at);
            Assert.Equal("项目评审", title);
            Assert.False(allDay);
            Assert.True(ScheduleLogic.ParseQuick("10/28 9:30 面试", Now, out at, out title, out allDay));
            Assert.Equal(new DateTime(2026, 10, 28, 9, 30, 0), at);
            Assert.True(ScheduleLogic.ParseQuick("后天 生日聚会", Now, out at, out title, out allDay));
            Assert.True(allDay);
            Assert.Equal(new DateTime(2026, 10, 28), at);
            Assert.True(ScheduleLogic.ParseQuick("18:00 跑步", Now, out at, out title, out allDay));
            Assert.Equal(new DateTime(2026, 10, 26, 18, 0, 0), at);
        }

        [Fact]
        public void QuickTextWithoutTitleOrWithImpossibleDateIsRefused()
        {
            DateTime at; string title; bool allDay;
            Assert.False(ScheduleLogic.ParseQuick("明天 14:00", Now, out at, out title, out allDay));
            Assert.False(ScheduleLogic.ParseQuick(null, Now, out at, out title, out allDay));
            Assert.False(ScheduleLogic.ParseQuick("明天 25:00 x", Now, out at, out title, out allDay));
            Assert.False(ScheduleLogic.ParseQuick("2/30 x", Now, out at, out title, out allDay));
            // Full-width digits are no date: the text stays the title of an all-day entry today.
            Assert.True(ScheduleLogic.ParseQuick("１０/28 面试", Now, out at, out title, out allDay));
            Assert.Equal("１０/28 面试", title);
            // A month/day already past this year is next year's.
            Assert.True(ScheduleLogic.ParseQuick("1/5 年会", Now, out at, out title, out allDay));
            Assert.Equal(new DateTime(2027, 1, 5), at);
        }

        [Fact]
        public void FormattedEventReadsBackUnchanged()
        {
            foreach (var e in new[] { Ev("评审", "2026-10-27 14:00"), Ev("生日", "2026-10-26 00:00", "", true),
                                      Ev("面试", "2026-12-01 09:30"), Ev("旧的", "2026-10-20 08:05") })
            {
                DateTime at; string title; bool allDay;
                Assert.True(ScheduleLogic.ParseQuick(ScheduleLogic.FormatQuick(e, Now), Now, out at, out title, out allDay));
                Assert.Equal(ScheduleLogic.StartOf(e), at);
                Assert.Equal(e.Title, title);
                Assert.Equal(e.AllDay, allDay);
            }
            Assert.Equal("明天 14:00 评审", ScheduleLogic.FormatQuick(Ev("评审", "2026-10-27 14:00"), Now));
        }

        [Fact]
        public void DayListsAllDayFirstThenByTimeWithMultiDayEvents()
        {
            var events = new List<ScheduleEvent> {
                Ev("午饭", "2026-10-26 12:00", "2026-10-26 13:00"), Ev("晨会", "2026-10-26 09:00"),
                Ev("生日", "2026-10-26 00:00", "", true), Ev("明天的", "2026-10-27 08:00"),
                Ev("出差", "2026-10-25 00:00", "2026-10-27 00:00", true), Ev("夜班", "2026-10-25 22:00", "2026-10-26 06:00"),
                Ev("坏", "xx")
            };
            Assert.Equal(new[] { "出差", "生日", "夜班", "晨会", "午饭" }, ScheduleLogic.On(events, Now).Select(e => e.Title));
            Assert.Equal(new[] { "出差", "明天的" }, ScheduleLogic.On(events, Now.AddDays(1)).Select(e => e.Title));
            Assert.Equal("12:00–13:00", ScheduleLogic.TimeText(events[0], Now));
            Assert.Equal("00:00–06:00", ScheduleLogic.TimeText(events[5], Now));
            Assert.Equal("全天", ScheduleLogic.TimeText(events[2], Now));
        }

        [Fact]
        public void IcsIsUnfoldedUnescapedAndConverted()
        {
            string ics = "BEGIN:VCALENDAR\r\nBEGIN:VEVENT\r\nSUMMARY:周会\\, 全员\r\nDTSTART:20261026T020000Z\r\nDTEND:20261026T030000Z\r\nLOCATION:会议室 A\r\nEND:VEVENT\r\n"
                + "BEGIN:VEVENT\r\nSUMMARY:国庆\r\nDTSTART;VALUE=DATE:20261001\r\nDTEND;VALUE=DATE:20261004\r\nEND:VEVENT\r\n"
                + "BEGIN:VEVENT\r\nSUMMARY:一个很长\r\n  的标题\r\nDTSTART;TZID=\"GMT+8:00 China\":20261027T093000\r\nEND:VEVENT\r\n"
                + "BEGIN:VEVENT\r\nSUMMARY:没有开始\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n";
            var zone = TimeZoneInfo.CreateCustomTimeZone("cn", TimeSpan.FromHours(8), "cn", "cn");
            List<ScheduleEvent> parsed = ScheduleLogic.ParseIcs(ics, zone);
            Assert.Equal(3, parsed.Count);
            Assert.Equal("周会, 全员", parsed[0].Title);
            Assert.Equal("2026-10-26 10:00", parsed[0].Start);
            Assert.Equal("2026-10-26 11:00", parsed[0].End);
            Assert.Equal("会议室 A", parsed[0].Place);
            Assert.True(parsed[1].AllDay);
            Assert.Equal("2026-10-03 00:00", parsed[1].End);
            Assert.Equal("一个很长 的标题", parsed[2].Title);
            Assert.Equal("2026-10-27 09:30", parsed[2].Start);
            Assert.All(parsed, e => Assert.Equal("ics", e.Source));
            Assert.Empty(ScheduleLogic.ParseIcs("BEGIN:VEVENT\r\nSUMMARY:x\r\nDTSTART:garbage\r\nEND:VEVENT", zone));
        }

        [Fact]
        public void ImportReplacesTheLastImportAndKeepsLocalEvents()
        {
            var data = new ScheduleData();
            data.Events.Add(Ev("本地", "2026-10-26 09:00"));
            var first = new List<ScheduleEvent> { Ev("a", "2026-10-26 10:00"), Ev("b", "2026-10-26 11:00") };
            Assert.Equal(2, ScheduleLogic.ReplaceIcs(data, first));
            Assert.Equal(1, ScheduleLogic.ReplaceIcs(data, new List<ScheduleEvent> { Ev("c", "2026-10-27 10:00") }));
            Assert.Equal(new[] { "本地", "c" }, data.Events.Select(e => e.Title));
            Assert.Equal("local", data.Events[0].Source);
        }

        [Fact]
        public void PruneDropsLongFinishedAndUnreadableEvents()
        {
            var data = new ScheduleData();
            data.Events.AddRange(new[] { Ev("很久以前", "2026-01-01 09:00"), Ev("长假", "2026-10-01 00:00", "2026-10-24 00:00", true),
                                         Ev("上周", "2026-10-22 09:00"), Ev("今天", "2026-10-26 09:00"), Ev("坏", "") });
            Assert.Equal(2, ScheduleLogic.Prune(data, Now));
            Assert.Equal(new[] { "长假", "上周", "今天" }, data.Events.Select(e => e.Title));
        }
    }
}
