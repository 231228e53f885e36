/*
 * Shows a glass desktop widget in one of two modes chosen at construction: a month grid, or a
 * single-day almanac page built from the Lunar library's solar-to-lunar conversion. The window
 * keeps one current date and one StackPanel. Every navigation action changes that date and calls
 * Render, which clears the panel and rebuilds all of its children. In month mode the arrows move
 * by a month and in almanac mode by a day, and a context-menu item resets the date to today.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace ClearDesk
{
    public class CalendarWindow : GlassWindow
    {
        /// <summary>
        /// Fixed at construction; selects both the layout Render builds and the step size of the
        /// arrow buttons.
        /// </summary>
        bool almanac;
        protected override void OnResponsive(double extraW, double extraH)
        {
            CenterBody(extraH);
        }
        DateTime date = DateTime.Today;
        StackPanel panel = new StackPanel();

        public CalendarWindow(bool isAlmanac)
            : base(Program.Widget(isAlmanac ? "almanac" : "calendar", SystemParameters.WorkArea.Right - 370, isAlmanac ? 550 : 420, 350, isAlmanac ? 350 : 350), isAlmanac ? "黄历" : "日历", false)
        {
            almanac = isAlmanac;
            Body.Children.Add(panel);
            // Inserted at index 0 so it appears above the menu items the base window already
            // added.
            ContextMenu.Items.Insert(0, Item("回到今天", delegate { date = DateTime.Today; Render(); }, false));
            Render();
        }

        /// <summary>
        /// Returns the lunar month and day plus the year's stem-branch name; any failure to convert
        /// becomes a fixed message instead of an exception.
        /// </summary>
        public static string Lunar(DateTime dt)
        {
            try
            {
                var l = new global::Lunar.Solar(dt.Year, dt.Month, dt.Day, 0, 0, 0).Lunar;
                return l.MonthInChinese + "月" + l.DayInChinese + " · " + l.YearInGanZhi + "年";
            }
            catch { return "日期超出农历支持范围"; }
        }

        void Render()
        {
            panel.Children.Clear();
            var bar = new DockPanel();
            var prev = Program.Button("‹", delegate { date = almanac ? date.AddDays(-1) : date.AddMonths(-1); Render(); });
            var next = Program.Button("›", delegate { date = almanac ? date.AddDays(1) : date.AddMonths(1); Render(); });
            DockPanel.SetDock(prev, Dock.Left); DockPanel.SetDock(next, Dock.Right);
            bar.Children.Add(prev); bar.Children.Add(next);
            var title = Program.Text(date.ToString(almanac ? "yyyy年 M月 d日" : "yyyy年 M月"), 16, "#F4F6FC");
            title.VerticalAlignment = VerticalAlignment.Center; title.TextAlignment = TextAlignment.Center;
            bar.Children.Add(title); panel.Children.Add(bar);
            if (almanac)
            {
                var l = new global::Lunar.Solar(date.Year, date.Month, date.Day, 0, 0, 0).Lunar;
                var t = Program.Text(Lunar(date), 20, "#F4F6FC"); t.Margin = new Thickness(0, 14, 0, 8); panel.Children.Add(t);
                panel.Children.Add(Program.Text(l.DayInGanZhi + "日 · " + l.DayShengXiao + " · " + l.JieQi, 13, "#BBD0E5"));
                var yi = Program.Text("宜  " + string.Join(" · ", l.DayYi), 13, "#9AE8BE"); yi.Margin = new Thickness(0, 16, 0, 10); panel.Children.Add(yi);
                panel.Children.Add(Program.Text("忌  " + string.Join(" · ", l.DayJi), 13, "#F2B5AF"));
                var note = Program.Text("传统历法参考 · lunar-csharp", 10, "#A2AAB8"); note.Margin = new Thickness(0, 18, 0, 0); panel.Children.Add(note);
                return;
            }
            // Seven rows: one header row of weekday names followed by six week rows, enough for
            // any month once it is shifted by its start offset.
            var grid = new UniformGrid { Columns = 7, Rows = 7, Margin = new Thickness(0, 12, 0, 0) };
            foreach (var w in new[] { "一", "二", "三", "四", "五", "六", "日" })
            {
                var t = Program.Text(w, 12, "#AABED1"); t.TextAlignment = TextAlignment.Center; grid.Children.Add(t);
            }
            var first = new DateTime(date.Year, date.Month, 1);
            // Converts DayOfWeek (Sunday 0) to a Monday-first column: a month starting on
            // Wednesday (3) gives offset 2, so cell 2 holds day 1, and one starting on Sunday
            // gives 6.
            int offset = ((int)first.DayOfWeek + 6) % 7;
            for (int i = 0; i < 42; i++)
            {
                // Cells before day 1 or after the month's last day get empty text, so the grid
                // always keeps 42 cells.
                int day = i - offset + 1;
                var t = Program.Text(day > 0 && day <= DateTime.DaysInMonth(date.Year, date.Month) ? day.ToString() : "", 13, "#F4F6FC");
                t.TextAlignment = TextAlignment.Center; t.Margin = new Thickness(0, 4, 0, 4);
                // Highlights today only when the viewed month is the current month.
                if (day == DateTime.Today.Day && date.Year == DateTime.Today.Year && date.Month == DateTime.Today.Month)
                {
                    t.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(130, 210, 255));
                    t.FontWeight = FontWeights.Bold;
                }
                grid.Children.Add(t);
            }
            panel.Children.Add(grid);
            // The footer uses today's date, not the date being browsed.
            panel.Children.Add(Program.Text(Lunar(DateTime.Today), 12, "#BBD0E5"));
        }
    }
}
