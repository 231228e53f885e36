/*
 * Shows a widget listing wireless devices with their battery levels. The constructor loads the
 * saved BatteryData, builds a wrap panel inside a scroller whose scroll bar is hidden, adds a
 * status line below it, and starts a five-minute timer plus a queued first scan. Refresh calls
 * Source on a worker thread. Back on the dispatcher it stores the result in Last, rebuilds the
 * rows through Render and raises low-battery balloons through Alert. Reflow fits the row widths to
 * the scroller whenever it resizes or the rows are rebuilt. The menu toggles flip a flag in data,
 * save it, and re-render or announce the change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Input;

namespace ClearDesk
{
    public class BatteryWindow : ToolWidget
    {
        BatteryData data; readonly WrapPanel list; readonly ScrollViewer scroller; readonly TextBlock status;
        /// <summary>
        /// busy stops scans from overlapping. warned holds the Keys of devices already announced,
        /// so one device does not raise a balloon on every scan.
        /// </summary>
        readonly DispatcherTimer timer; bool busy; readonly HashSet<string> warned = new();
        /// <summary>
        /// Last is the most recent scan result, Scans counts completed scans, and Source is the
        /// scan function, replaceable after construction.
        /// </summary>
        internal List<BatteryReading> Last = new(); internal int Scans; internal Func<List<BatteryReading>> Source;
        internal WrapPanel Rows => list; internal BatteryData Data => data;
        void Save() => ToolStore.Save(State.Id, data);

        public BatteryWindow() : base("battery", "设备电量", 1320, 120, 300, 230)
        {
            // data must be loaded here, before the menu is built, because the low-battery item
            // takes its initial check mark from data.LowAlert.
            data = ToolStore.Load<BatteryData>(State.Id); Source = DeviceBattery.Scan;
            list = new WrapPanel { Margin = new Thickness(0, 2, 0, 4) };
            // The scroll bar stays hidden, so wheel scrolling is done by OnWheel instead.
            scroller = Scroller(list); scroller.VerticalScrollBarVisibility = ScrollBarVisibility.Hidden;
            scroller.PreviewMouseWheel += OnWheel; scroller.SizeChanged += OnResized;
            status = Label("正在读取设备电量…", 10.5, Dim); status.Margin = new Thickness(4, 4, 4, 0);
            // status is added first and docked to the bottom, so the scroller, as the last child,
            // fills the rest of the DockPanel.
            var panel = new DockPanel(); DockPanel.SetDock(status, Dock.Bottom); panel.Children.Add(status); panel.Children.Add(scroller);
            Body.Children.Add(panel);
            AddHeaderButton(IconButton("\uE72C", "立即刷新", RefreshNow));
            AddMenuItem("显示不支持读取的设备", ToggleUnsupported);
            // low is declared before it is assigned so the lambda can capture it and re-sync the
            // check mark after the toggle.
            MenuItem low = null; low = Item("低电量提示", () => { ToggleLowAlert(); low.IsChecked = data.LowAlert; }, data.LowAlert);
            ContextMenu.Items.Insert(0, low);
            // Levels change slowly; a scan every five minutes is enough and keeps Bluetooth quiet.
            timer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(5) }; timer.Tick += OnTick; timer.Start();
            // The first scan is queued behind the caller's code, so a Source set right after construction is used.
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(Refresh));
        }

        internal void Refresh()
        {
            // A refresh that arrives while a scan is running is dropped, not queued. busy is
            // cleared only in the dispatcher continuation.
            if (busy) return; busy = true;
            // Source is copied first, so the worker runs the function that was current when
            // Refresh was called.
            var src = Source;
            // A throwing source is logged and turned into an empty list, so the continuation still
            // runs and busy is always released.
            Task.Run(() => { try { return src(); } catch (Exception ex) { Program.Log(ex); return new List<BatteryReading>(); } })
                .ContinueWith(t => Dispatcher.BeginInvoke(new Action(() => { busy = false; Scans++;
                    // A null result counts as no devices. Render and Alert run on the UI thread
                    // because they touch controls and warned.
                    Last = t.Result ?? new List<BatteryReading>(); Render(); Alert(); })));
        }

        internal void Render()
        {
            list.Children.Clear();
            // Unreadable readings get a row only when ShowUnsupported is on. Rows are rebuilt from
            // scratch each time.
            foreach (var reading in Last.Where(r => r.Readable || data.ShowUnsupported).ToList())
                list.Children.Add(Row(reading));
            int readable = Last.Count(r => r.Readable);
            // With 5 readings of which 3 are readable, this reads "3 个设备可读电量，2 个不支持 · HH:mm 更新".
            // The unsupported count is shown even while those rows are hidden.
            status.Text = Last.Count == 0 ? "没有找到无线设备"
                : readable + " 个设备可读电量" + (Last.Count > readable ? "，" + (Last.Count - readable) + " 个不支持" : "") + " · " + DateTime.Now.ToString("HH:mm") + " 更新";
            // New rows have no width yet, so Reflow must run after every rebuild.
            Reflow();
        }

        FrameworkElement Row(BatteryReading r)
        {
            var name = Label(r.Name, 12.5, Brushes.White); name.ToolTip = r.Name + "\n" + r.Source + (r.Note != null ? "\n" + r.Note : "");
            var kind = Label(r.Kind + (r.Charging == true ? " · 充电中" : ""), 10.5, Dim);
            // The text falls back from Percent to the Level string, and then to the placeholder.
            // Readable rows use the larger font.
            var pct = Label(r.Percent.HasValue ? r.Percent + "%" : r.Level ?? "不支持读取电量", r.Readable ? 15 : 11,
                r.Readable ? Brushes.White : Dim); pct.HorizontalAlignment = HorizontalAlignment.Right; pct.VerticalAlignment = VerticalAlignment.Center;
            // pct is docked right before the text stack is added, so the name and kind fill the
            // remaining width.
            var cap = new DockPanel(); DockPanel.SetDock(pct, Dock.Right); cap.Children.Add(pct);
            var text = new StackPanel(); text.Children.Add(name); text.Children.Add(kind); cap.Children.Add(text);
            var body = new StackPanel(); body.Children.Add(cap);
            // Only numeric readings get a level bar.
            if (r.Percent != null)
            {
                var track = new Border { Height = 4, CornerRadius = new CornerRadius(2), Background = Soft, Margin = new Thickness(0, 5, 0, 0) };
                var fill = new Border { Height = 4, CornerRadius = new CornerRadius(2), HorizontalAlignment = HorizontalAlignment.Left,
                    Background = r.Percent <= data.Threshold ? new SolidColorBrush(Color.FromRgb(255, 107, 107)) : new SolidColorBrush(Color.FromRgb(112, 214, 140)) };
                // The fill width follows the track's current width: a 200 px track at 35% gives a
                // 70 px fill.
                int pctValue = r.Percent.Value; track.SizeChanged += (_, _) => fill.Width = Math.Max(0, track.ActualWidth * pctValue / 100.0);
                // The Grid stacks fill over track, and the shared margin keeps their tops aligned.
                var stack = new Grid(); stack.Children.Add(track); stack.Children.Add(fill); fill.Margin = track.Margin; body.Children.Add(stack);
            }
            return new Border { Child = body, Padding = new Thickness(8, 6, 8, 7), Margin = new Thickness(2), CornerRadius = new CornerRadius(8), Background = Brushes.Transparent, Tag = r };
        }

        internal void Reflow()
        {
            // Before layout the scroller's ActualWidth is 0, so the widget width minus 30 is used,
            // with a floor of 100.
            double width = scroller.ActualWidth > 0 ? scroller.ActualWidth : Math.Max(100, ActualWidth - 30);
            // Width 450 gives 2 columns and cells of floor(225) - 4 = 221. The 4 matches the row
            // Border's 2 px margin on each side.
            int columns = Columns(width); double cell = Math.Floor(width / columns) - 4;
            foreach (FrameworkElement e in list.Children) e.Width = Math.Max(80, cell);
        }

        /// <summary>
        /// One column per full 200 px, never fewer than one: 399 gives 1 and 400 gives 2.
        /// </summary>
        internal static int Columns(double width) => Math.Max(1, (int)(width / 200));

        void Alert()
        {
            if (!data.LowAlert) return;
            foreach (var r in Last.Where(x => x.Percent.HasValue))
            {
                // A charging device is never announced, and it is not re-armed while its level is
                // low.
                if (r.Percent <= data.Threshold && r.Charging != true)
                {
                    // HashSet.Add returns false for a known key, so each device gets one balloon
                    // until it is re-armed.
                    if (warned.Add(r.Key)) Program.Balloon("设备电量低", r.Name + " 剩余 " + r.Percent + "%");
                }
                else if (r.Percent > data.Threshold + 5) warned.Remove(r.Key);
            }
        }

        protected override void OnWidgetClosed() { timer.Stop(); }
        void RefreshNow() => Refresh();
        /// <summary>
        /// One wheel notch (Delta 120) scrolls 50 px. Marking the event handled suppresses the
        /// scroller's own scrolling.
        /// </summary>
        void OnWheel(object s, MouseWheelEventArgs e) { scroller.ScrollToVerticalOffset(scroller.VerticalOffset - e.Delta / 2.4); e.Handled = true; }
        void OnResized(object? a, SizeChangedEventArgs b) => Reflow();
        /// <summary>
        /// No rescan is needed, because the filter is applied to Last in Render.
        /// </summary>
        void ToggleUnsupported() { data.ShowUnsupported = !data.ShowUnsupported; Save(); Render(); }
        /// <summary>
        /// The menu's check mark is updated by the lambda that calls this, not here.
        /// </summary>
        void ToggleLowAlert() { data.LowAlert = !data.LowAlert; Save(); Toast("\uE7E7", data.LowAlert ? "已开启低电量提示（低于 " + data.Threshold + "%）" : "已关闭低电量提示"); }
        void OnTick(object s, EventArgs e) => Refresh();
    }

}
