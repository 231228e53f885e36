using System;
using System.Collections.Generic;
using ClearDesk;
using Xunit;

namespace ClearDesk.Tests
{
    public class WidgetLogicTests
    {
        static readonly DateTime Today = new DateTime(2026, 3, 1, 10, 15, 42);

        [Fact]
        public void CountdownDatesAndDaysLeft()
        {
            Assert.Equal(new DateTime(2027, 1, 5), CountdownLogic.ParseDate("1/5", Today));
            Assert.Equal(new DateTime(2024, 3, 5), CountdownLogic.ParseDate("2024年3月5日", Today));
            Assert.Equal(Today.Date.AddDays(10), CountdownLogic.ParseDate("10天后", Today));
            Assert.Null(CountdownLogic.ParseDate("2027-2-29", Today));
            // Full-width digits from an input method are not a date, and they don't throw.
            Assert.Null(CountdownLogic.ParseDate("２０２７-1-5", Today));
            var leap = new CountdownEvent { Date = "2024-02-29", Yearly = true };
            Assert.Equal(364, CountdownLogic.DaysLeft(leap, Today));
            var past = new CountdownEvent { Date = "2026-02-27" };
            var soon = new CountdownEvent { Date = "2026-03-03" };
            var bad = new CountdownEvent { Date = "x" };
            Assert.Equal(new[] { soon, past }, CountdownLogic.Sorted(new[] { past, bad, soon }, Today));
            Assert.Equal("已过 2 天", CountdownLogic.DaysText(-2));
        }

        [Fact]
        public void PomodoroDurations()
        {
            int w, r, l;
            Assert.True(CountdownLogic.TryParseDurations("25/5", out w, out r, out l));
            Assert.Equal(15, l);
            Assert.False(CountdownLogic.TryParseDurations("200/5/10", out w, out r, out l));
            Assert.False(CountdownLogic.TryParseDurations("２５/5", out w, out r, out l));
        }

        [Fact]
        public void TodoDueTimesAndList()
        {
            DateTime due;
            Assert.True(TodoLogic.TryParseDue("2h后", Today, out due));
            Assert.Equal(new DateTime(2026, 3, 1, 12, 15, 0), due);
            Assert.False(TodoLogic.TryParseDue("", Today, out due));
            Assert.False(TodoLogic.TryParseDue("２h后", Today, out due));
            var data = new TodoData();
            var a = TodoLogic.Add(data, "pay rent", Today.AddMinutes(-5), Today);
            var b = TodoLogic.Add(data, "call", null, Today);
            Assert.Equal(new[] { a }, TodoLogic.DueNow(data.Items, Today));
            TodoLogic.SetDone(b, true, Today);
            Assert.Equal(1, TodoLogic.OpenCount(data));
            Assert.Equal(1, TodoLogic.ClearDone(data));
            Assert.False(TodoLogic.Move(data.Items, 0, -1));
        }

        [Fact]
        public void SunriseSunsetAndPolarDays()
        {
            var beijing = Astronomy.Compute(39.9, 116.4, new DateTime(2026, 6, 21), 8);
            Assert.Equal("04:4", Astronomy.Clock(beijing.Sunrise).Substring(0, 4));
            Assert.Equal("19:4", Astronomy.Clock(beijing.Sunset).Substring(0, 4));
            var north = Astronomy.Compute(78.2, 15.6, new DateTime(2026, 6, 21), 2);
            Assert.True(north.PolarDay);
            Assert.Null(north.Sunrise);
            Assert.Equal("--:--", Astronomy.Clock(null));
        }
    }
}
