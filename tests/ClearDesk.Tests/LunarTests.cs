using System;
using Xunit;

namespace ClearDesk.Tests
{
    public class LunarTests
    {
        static Lunar.Lunar Day(int y, int m, int d) { return new Lunar.Solar(y, m, d, 0, 0, 0).Lunar; }

        [Fact]
        public void AlmanacValues()
        {
            // The self-test's reference: Lunar New Year 2026 (丙午, the year of the horse).
            var newYear = Day(2026, 2, 17);
            Assert.Equal("初一", newYear.DayInChinese);
            Assert.Equal("正", newYear.MonthInChinese);
            Assert.Equal("丙午", newYear.YearInGanZhi);
            Assert.Equal("壬戌", newYear.DayInGanZhi);
            Assert.Equal("狗", newYear.DayShengXiao);
            Assert.Equal("", newYear.JieQi);
            // 壬戌 in 寅月 is a 成 day.
            Assert.Contains("开市", newYear.DayYi);
            Assert.Equal(new[] { "诉讼" }, newYear.DayJi);

            var autumn = Day(2026, 10, 19);
            Assert.Equal("九月初十 · 丙午年", autumn.MonthInChinese + "月" + autumn.DayInChinese + " · " + autumn.YearInGanZhi + "年");
            Assert.Equal("闰二", Day(2023, 3, 22).MonthInChinese);

            // Solar terms fall on their dates (China time) and on no other.
            Assert.Equal("立春", Day(2026, 2, 4).JieQi);
            Assert.Equal("腊", Day(2026, 2, 4).MonthInChinese);
            Assert.Equal("乙巳", Day(2026, 2, 4).YearInGanZhi);
            Assert.Equal("清明", Day(2026, 4, 5).JieQi);
            Assert.Equal("冬至", Day(2026, 12, 22).JieQi);
            Assert.Equal("", Day(2026, 12, 21).JieQi);

            // Out of the convertible range, as CalendarWindow.Lunar expects.
            Assert.ThrowsAny<ArgumentException>(() => Day(1900, 1, 1));
        }
    }
}
