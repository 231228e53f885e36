// Replacement for lunar-csharp (6tail's Lunar library), written from its callers in src/ (CalendarWindow.cs
// and the self-test in Program.cs): `new Lunar.Solar(y, m, d, 0, 0, 0).Lunar` and, on the result, the lunar
// month and day in Chinese, the year's and day's 干支, the day's 生肖, the solar term of the day and the
// day's 宜/忌. Each is computed:
// - lunar date: System.Globalization.ChineseLunisolarCalendar (1901-02-19 to 2101-01-28; a date outside
//   that range throws ArgumentOutOfRangeException);
// - 干支: the lunar year's place in the sexagenary cycle (the year turns at 正月初一, as lunar-csharp's
//   YearInGanZhi does); the day's from the unbroken 60-day cycle (1900-01-01 was 甲戌), changing at midnight;
// - JieQi: the solar term whose apparent solar longitude (a multiple of 15°) the sun reaches during that
//   date in China time (UTC+8), from the low-precision solar coordinates of Meeus, Astronomical
//   Algorithms, ch. 25 (about 0.01°, a quarter of an hour); empty on other days;
// - DayYi/DayJi: the day's officer of the 建除十二值 — counted from 建 on the day whose branch is the month's
//   branch, the month being the solar month that starts at each 节 (立春 opens 寅月), so the day of a 节
//   repeats the officer of the day before — mapped to the activities the almanacs (通书) list as suitable
//   and unsuitable for that officer. lunar-csharp draws its lists from a fuller table (协纪辨方书); this
//   rule gives the officer's common lists.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Lunar
{
    /// <summary>A day of the Gregorian calendar.</summary>
    public class Solar
    {
        readonly DateTime date;

        /// <summary>The day (the time of day is checked, then ignored: every member is of the whole day).</summary>
        public Solar(int year, int month, int day, int hour, int minute, int second)
        {
            date = new DateTime(year, month, day, hour, minute, second).Date;
        }

        /// <summary>The same day in the Chinese calendar; throws ArgumentOutOfRangeException outside 1901-02-19 to 2101-01-28.</summary>
        public Lunar Lunar => new Lunar(date);
    }

    /// <summary>A day of the Chinese lunisolar calendar, with its almanac values.</summary>
    public class Lunar
    {
        static readonly ChineseLunisolarCalendar Calendar = new ChineseLunisolarCalendar();
        static readonly string[] Stems = { "甲", "乙", "丙", "丁", "戊", "己", "庚", "辛", "壬", "癸" };
        static readonly string[] Branches = { "子", "丑", "寅", "卯", "辰", "巳", "午", "未", "申", "酉", "戌", "亥" };
        static readonly string[] Animals = { "鼠", "牛", "虎", "兔", "龙", "蛇", "马", "羊", "猴", "鸡", "狗", "猪" };
        static readonly string[] Months = { "正", "二", "三", "四", "五", "六", "七", "八", "九", "十", "冬", "腊" };
        static readonly string[] Days =
        {
            "初一", "初二", "初三", "初四", "初五", "初六", "初七", "初八", "初九", "初十",
            "十一", "十二", "十三", "十四", "十五", "十六", "十七", "十八", "十九", "二十",
            "廿一", "廿二", "廿三", "廿四", "廿五", "廿六", "廿七", "廿八", "廿九", "三十",
        };
        /// <summary>The 24 solar terms by apparent solar longitude: index k is the term at k × 15°.</summary>
        static readonly string[] Terms =
        {
            "春分", "清明", "谷雨", "立夏", "小满", "芒种", "夏至", "小暑", "大暑", "立秋", "处暑", "白露",
            "秋分", "寒露", "霜降", "立冬", "小雪", "大雪", "冬至", "小寒", "大寒", "立春", "雨水", "惊蛰",
        };
        /// <summary>The twelve officers (建除十二值) with what the almanacs give as suitable (宜) and unsuitable (忌).</summary>
        static readonly string[][][] Officers =
        {
            new[] { new[] { "出行", "上任", "会友", "上书", "见工" }, new[] { "动土", "开仓", "嫁娶", "纳采" } },                       // 建
            new[] { new[] { "除服", "疗病", "避邪", "拆卸", "入宅" }, new[] { "求官", "上任", "开张", "搬家", "探病" } },               // 除
            new[] { new[] { "祈福", "祭祀", "结亲", "开市", "交易" }, new[] { "服药", "求医", "栽种", "动土", "迁移" } },               // 满
            new[] { new[] { "祭祀", "修坟", "涂泥", "余事勿取" }, new[] { "移徙", "入宅", "嫁娶", "开市", "安葬" } },                  // 平
            new[] { new[] { "交易", "立券", "会友", "签约", "纳畜" }, new[] { "种植", "置业", "卖畜", "搬家", "出行" } },               // 定
            new[] { new[] { "建屋", "种植", "捕捉", "纳采", "造仓" }, new[] { "开市", "交易", "搬家", "远行" } },                       // 执
            new[] { new[] { "破土", "拆卸", "求医", "治病" }, new[] { "嫁娶", "签约", "交易", "出行", "搬家" } },                       // 破
            new[] { new[] { "祭祀", "祈福", "安床", "拆卸", "破土" }, new[] { "登山", "乘船", "出行", "嫁娶", "造葬", "迁徙" } },       // 危
            new[] { new[] { "嫁娶", "开市", "修造", "动土", "安床", "破土", "安葬", "搬迁", "交易", "求财", "出行", "立契", "竖柱", "裁种", "牧养" }, new[] { "诉讼" } }, // 成
            new[] { new[] { "祈福", "求嗣", "赴任", "嫁娶", "安床", "修造", "动土", "求学", "开市", "交易", "买卖", "立契" }, new[] { "放债", "破土", "安葬" } },     // 收
            new[] { new[] { "祭祀", "祈福", "入学", "上任", "修造", "动土", "开市", "安床", "交易", "出行", "竖柱" }, new[] { "放债", "诉讼", "安葬" } },           // 开
            new[] { new[] { "祭祀", "祈福", "筑堤", "埋池", "埋穴", "造葬", "填补", "修屋" }, new[] { "开市", "出行", "求医", "手术", "嫁娶" } },                   // 闭
        };

        internal Lunar(DateTime date)
        {
            // Noon keeps the conversion clear of the day's edges; the calendar throws outside its range.
            var noon = date.Date.AddHours(12);
            int year = Calendar.GetYear(noon), month = Calendar.GetMonth(noon), day = Calendar.GetDayOfMonth(noon);
            // The calendar numbers a leap month as the month after the one it repeats (1 to 13).
            int leap = Calendar.GetLeapMonth(year);
            bool isLeap = leap > 0 && month == leap;
            int number = leap > 0 && month >= leap ? month - 1 : month;
            MonthInChinese = (isLeap ? "闰" : "") + Months[number - 1];
            DayInChinese = Days[day - 1];
            YearInGanZhi = Cycle(Calendar.GetSexagenaryYear(noon) - 1);

            int dayIndex = (int)(((date.Date - new DateTime(1900, 1, 1)).Days % 60 + 60 + 10) % 60);
            DayInGanZhi = Cycle(dayIndex);
            int dayBranch = dayIndex % 12;
            DayShengXiao = Animals[dayBranch];

            // The day runs from 00:00 to 24:00 China time, i.e. from 16:00 UTC of the day before.
            var start = new DateTime(date.Year, date.Month, date.Day, 0, 0, 0, DateTimeKind.Utc).AddHours(-8);
            double from = SolarLongitude(start), to = SolarLongitude(start.AddDays(1));
            int term = (int)Math.Floor(to / 15);
            JieQi = Math.Floor(from / 15) != term ? Terms[term] : "";

            // The solar month in force at the day's end: 立春 (315°) opens 寅月, each 节 30° later the next.
            int monthBranch = (2 + (int)Math.Floor(((to - 315 + 360) % 360) / 30)) % 12;
            var officer = Officers[(dayBranch - monthBranch + 12) % 12];
            DayYi = new List<string>(officer[0]);
            DayJi = new List<string>(officer[1]);
        }

        /// <summary>The lunar month: 正, 二 … 冬, 腊, with 闰 before a leap month (the caller adds 月).</summary>
        public string MonthInChinese { get; }

        /// <summary>The lunar day: 初一 … 三十.</summary>
        public string DayInChinese { get; }

        /// <summary>The lunar year's stem and branch, e.g. 丙午.</summary>
        public string YearInGanZhi { get; }

        /// <summary>The day's stem and branch, e.g. 甲子.</summary>
        public string DayInGanZhi { get; }

        /// <summary>The animal of the day's branch.</summary>
        public string DayShengXiao { get; }

        /// <summary>The solar term that falls on this day (China time); empty on other days.</summary>
        public string JieQi { get; }

        /// <summary>What the day is suitable for (宜).</summary>
        public List<string> DayYi { get; }

        /// <summary>What the day is unsuitable for (忌).</summary>
        public List<string> DayJi { get; }

        static string Cycle(int index) { return Stems[index % 10] + Branches[index % 12]; }

        /// <summary>The sun's apparent ecliptic longitude in degrees [0, 360) at a UTC instant (Meeus, ch. 25).</summary>
        static double SolarLongitude(DateTime utc)
        {
            // Julian day in Terrestrial Time: about 69 s ahead of UTC in these decades.
            double jd = 2440587.5 + (utc - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalDays + 69.0 / 86400;
            double t = (jd - 2451545.0) / 36525;
            double l0 = 280.46646 + 36000.76983 * t + 0.0003032 * t * t;
            double m = Radians(357.52911 + 35999.05029 * t - 0.0001537 * t * t);
            double c = (1.914602 - 0.004817 * t - 0.000014 * t * t) * Math.Sin(m) + (0.019993 - 0.000101 * t) * Math.Sin(2 * m) + 0.000289 * Math.Sin(3 * m);
            double omega = Radians(125.04 - 1934.136 * t);
            double lambda = l0 + c - 0.00569 - 0.00478 * Math.Sin(omega);
            lambda %= 360;
            return lambda < 0 ? lambda + 360 : lambda;
        }

        static double Radians(double degrees) { return degrees * Math.PI / 180; }
    }
}
