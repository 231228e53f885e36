/*
 * Shows a small widget listing events for today and tomorrow, backed by a ScheduleData object that
 * is loaded from and saved to ToolStore under the widget's id. Text typed in the input box goes
 * through ScheduleLogic.ParseQuick in Commit, which either adds a new event or overwrites the one
 * whose Id is held in editing. Clicking a row that did not come from an .ics file puts that event
 * into edit mode. Importing an .ics file replaces earlier imported events through
 * ScheduleLogic.ReplaceIcs. Every change saves and then calls Rebuild, which redraws the whole
 * list from data, and a one-minute timer also calls Rebuild so the dimming and day labels follow
 * the clock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;

namespace ClearDesk
{
    /// <summary>当天和明天的日程小窗：快捷输入添加、点击编辑、删除，以及导入 .ics 日历。</summary>
    public class ScheduleWindow : ToolWidget
    {
        // ---------------------------------------------------------------- data

        private ScheduleData data;

        /// <summary>
        /// Pruning, quick parsing, the choice of today and tomorrow, and the dimming of past rows
        /// all read the clock through this delegate, so replacing it moves all of them together.
        /// </summary>
        internal ScheduleData Data { get { return data; } }
        /// <summary>当前时间来源（可替换）。</summary>
        internal Func<DateTime> Now = () => DateTime.Now;

        // ---------------------------------------------------------------- ui

        private readonly StackPanel list = new StackPanel();
        private readonly TextBox input = new TextBox();
        private readonly TextBlock hint = new TextBlock();

        /// <summary>正在编辑的事件 Id，null = 新增。</summary>
        private string editing;

        public ScheduleWindow() : base("schedule", "日程", 680, 120, 300, 340)
        {
            // Data has to be loaded before Prune and Rebuild run, because both read it; the
            // storage key is the base widget's State.Id.
            data = ToolStore.Load<ScheduleData>(State.Id);
            // 启动时顺手清掉早已结束的日程，文件不会越攒越大。
            if (ScheduleLogic.Prune(data, Now()) > 0) Save();
            AddMenuItem("导入 .ics 日历…", ImportIcs);
            AddMenuItem("读取 Windows 日历？", ShowWindowsCalendarHint);

            // 从下往上：提示、输入行；剩下的高度给今天和明天的列表。
            var root = new DockPanel { LastChildFill = true };
            hint.FontSize = 11; hint.Foreground = Dim; hint.TextWrapping = TextWrapping.Wrap; hint.Margin = new Thickness(2, 3, 0, 0);
            DockPanel.SetDock(hint, Dock.Bottom);
            Grid row = new Grid { Margin = new Thickness(0, 6, 0, 0) };
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Replaces the field's initial TextBox with the one built by Input, so the key
            // handler, Commit and Rebuild all work on this instance.
            input = Input("明天 14:00 项目评审，回车添加");
            input.KeyDown += InputKeyDown;
            Button add = IconButton("\uE710", "添加", AddClicked);
            add.Margin = new Thickness(2, 0, 0, 0);
            Grid.SetColumn(add, 1);
            row.Children.Add(input); row.Children.Add(add);
            DockPanel.SetDock(row, Dock.Bottom);
            // The two bottom-docked children are added before the scroller because LastChildFill
            // hands the remaining height only to the last child.
            root.Children.Add(hint); root.Children.Add(row);
            root.Children.Add(Scroller(list));
            Body.Children.Add(root);

            Rebuild();
            // 每分钟重画一次：过去的日程变暗，过了午夜"今天 / 明天"跟着换。
            Tick(60000, Rebuild);
        }

        private void Save() { ToolStore.Save(State.Id, data); }

        /// <summary>快捷解析输入并提交；解析失败时给出格式提示。</summary>
        internal bool Commit()
        {
            DateTime s, e; string title; bool allDay;
            // On failure nothing is saved and editing stays set, so the user can correct the text
            // and press Enter again.
            if (!ScheduleLogic.ParseQuick(input.Text, Now(), out s, out title, out allDay))
            {
                hint.Text = "格式：[今天|明天|10/28] [14:00] 标题，没写时间就是全天";
                return false;
            }
            if (editing != null)
            {
                // If the edited event was deleted meanwhile, FirstOrDefault gives null and the
                // edit is dropped, but edit mode still ends.
                ScheduleEvent ev = data.Events.FirstOrDefault(x => x.Id == editing);
                if (ev != null)
                {
                    ev.Title = title; ev.AllDay = allDay;
                    // Start is stored as invariant-culture text, so the saved string does not
                    // depend on the user's locale settings.
                    ev.Start = s.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);
                    ev.End = ""; ev.Source = "local";   // 编辑过就不再算导入的日程
                }
                editing = null;
            }
            else
            {
                // New titles are capped at 80 characters; for example, a 100-character title keeps
                // only its first 80.
                data.Events.Add(new ScheduleEvent { Title = title.Length > 80 ? title.Substring(0, 80) : title, AllDay = allDay,
                    Start = s.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture) });
            }
            // Clearing the box and hint here, after a successful parse, also ends any edit prompt
            // shown by a row click.
            input.Text = ""; hint.Text = "";
            Save(); Rebuild();
            return true;
        }

        private void ImportIcs()
        {
            OpenFileDialog ofd = new OpenFileDialog { Filter = "日历文件|*.ics", Title = "导入 .ics 日历" };
            if (ofd.ShowDialog() != true) return;
            try
            {
                // Any exception from reading, parsing or replacing ends up in the catch below and
                // is shown as a toast with its message.
                string text = File.ReadAllText(ofd.FileName, Encoding.UTF8);
                List<ScheduleEvent> imported = ScheduleLogic.ParseIcs(text, TimeZoneInfo.Local);
                // n is the count returned by ReplaceIcs, which the toast then reports.
                int n = ScheduleLogic.ReplaceIcs(data, imported);
                data.IcsFile = ofd.FileName;
                Save(); Rebuild();
                Toast("\uE73E", "已导入 " + n + " 个日程");
            }
            catch (Exception ex) { Toast("\uE783", "导入失败：" + ex.Message); }
        }

        private void Rebuild()
        {
            // Each call throws away all rows and their handlers and builds them again, so no row
            // ever holds stale event data.
            list.Children.Clear();
            DateTime now = Now();
            // Both days come from a single Now() reading, so today and tomorrow stay consistent
            // within one redraw.
            KeyValuePair<string, DateTime>[] days = { new KeyValuePair<string, DateTime>("今天", now.Date), new KeyValuePair<string, DateTime>("明天", now.Date.AddDays(1)) };
            foreach (var day in days)
            {
                DateTime d = day.Value;
                List<ScheduleEvent> items = ScheduleLogic.On(data.Events, d);
                // day header
                StackPanel head = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, list.Children.Count == 0 ? 0 : 10, 0, 4) };
                head.Children.Add(Label(day.Key, 13, null));
                ((TextBlock)head.Children[0]).FontWeight = FontWeights.SemiBold;
                head.Children.Add(new TextBlock { Text = "  " + d.ToString("M月d日 dddd", System.Globalization.CultureInfo.GetCultureInfo("zh-CN")), FontSize = 11, Foreground = Dim, VerticalAlignment = VerticalAlignment.Bottom });
                list.Children.Add(head);
                if (items.Count == 0)
                    list.Children.Add(new TextBlock { Text = "没有日程", FontSize = 11.5, Foreground = Dim, Margin = new Thickness(2, 0, 0, 0) });
                foreach (ScheduleEvent ev in items)
                {
                    // An event with no end uses its start as the end.
                    DateTime st = ScheduleLogic.StartOf(ev).Value, en = ScheduleLogic.EndOf(ev) ?? st;
                    // A timed event on today is dimmed once its end has passed; without an end, it
                    // is dimmed 30 minutes after it starts. For example, at 15:00 an endless event
                    // at 14:20 is dimmed because 14:20 < 14:30, while one at 14:40 is not.
                    bool past = !ev.AllDay && d.Date == now.Date && en < now && ScheduleLogic.EndOf(ev) != null || (!ev.AllDay && d.Date == now.Date && ScheduleLogic.EndOf(ev) == null && st < now.AddMinutes(-30));
                    Grid row = new Grid { Margin = new Thickness(0, 0, 0, 3), Background = Brushes.Transparent, Cursor = Cursors.Hand };
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(78) });
                    row.ColumnDefinitions.Add(new ColumnDefinition());
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    var time = new TextBlock { Text = ScheduleLogic.TimeText(ev, d), FontSize = 12, Foreground = past ? Dim : new SolidColorBrush(Color.FromRgb(143, 196, 255)), Margin = new Thickness(2, 1, 0, 0) };
                    var title = new StackPanel();
                    title.Children.Add(new TextBlock { Text = ev.Title, FontSize = 13, TextWrapping = TextWrapping.Wrap, Foreground = past ? Dim : Brushes.White });
                    if (!string.IsNullOrEmpty(ev.Place))
                        title.Children.Add(new TextBlock { Text = ev.Place, FontSize = 10.5, Foreground = Dim, TextTrimming = TextTrimming.CharacterEllipsis });
                    // The lambda captures this row's event, so delete removes exactly that object,
                    // then saves and redraws.
                    Button del = IconButton("\uE711", "删除", () => { data.Events.Remove(ev); Save(); Rebuild(); }, 10);
                    // The button is hidden through opacity rather than visibility, so the Auto
                    // column keeps its width when the pointer moves in and out.
                    del.Opacity = 0;
                    row.MouseEnter += (a, b) => del.Opacity = 1;
                    row.MouseLeave += (a, b) => del.Opacity = 0;
                    // Only events whose Source is not "ics" are editable. A click loads
                    // FormatQuick's text into the input box with the caret at the end, and the
                    // next Commit then overwrites that event.
                    row.MouseLeftButtonUp += (a, b) => { if (ev.Source != "ics") { editing = ev.Id; input.Text = ScheduleLogic.FormatQuick(ev, Now()); input.Focus(); input.CaretIndex = input.Text.Length; hint.Text = "正在编辑，回车保存，Esc 取消"; } };
                    Grid.SetColumn(title, 1); Grid.SetColumn(del, 2);
                    row.Children.Add(time); row.Children.Add(title); row.Children.Add(del);
                    list.Children.Add(row);
                }
            }
        }

        // ---------------------------------------------------------------- actions

        private void InputKeyDown(object s, KeyEventArgs e)
        {
            // Marking Enter as handled stops the TextBox from processing the key further after the
            // commit.
            if (e.Key == Key.Return) { Commit(); e.Handled = true; return; }
            if (e.Key == Key.Escape) { editing = null; input.Text = ""; hint.Text = ""; }   // 取消编辑，清空输入框
        }

        private void AddClicked() { Commit(); }

        private void ShowWindowsCalendarHint() { Toast("\uE946", "Windows 日历没有免密钥的本地读取接口，请导入 .ics"); }
    }
}
