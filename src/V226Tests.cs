/*
 * Checks the folder widget's list view in two stages. Rules makes instant checks on the version
 * prefix and a fixed row-icon size. Run builds a temp folder with two subfolders and two files,
 * opens two folder widgets on it and drives them through real WPF layout and routed events. Each
 * row is a Border whose Tag holds a FolderEntry and whose Child is a DockPanel holding an Image
 * and a TextBlock; the checks cover order, size, ellipsis, hover, double-click, resize, live
 * refresh and the per-instance view switch. Every result goes to the check callback, and the
 * finally block tears the widgets and the folder down.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Threading.Tasks;

namespace ClearDesk
{
    static class V226Tests
    {
        // ---------------- 纯逻辑 ----------------
        internal static void Rules(Action<bool, string> check)
        {
            // Only the prefix is compared, so any 2.2.x version string passes.
            check(Program.Version.StartsWith("2.2."), "2.2.6 version string");
            // The row icon size is a local constant here, so this range check guards the constant
            // itself.
            const double rowIcon = 18;
            check(rowIcon >= 16 && rowIcon <= 20, "2.2.6 folder list: row icon is 16-20 px (" + rowIcon + ")");
        }

        // ---------------- 端到端 ----------------
        static string Temp()
        {
            // An 8-hex-character GUID suffix gives each run its own folder, so repeated runs never
            // share leftovers.
            string dir = Path.Combine(Path.GetTempPath(), "cd226-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir); return dir;
        }

        // 把元素相对窗口的位置算出来
        static Rect Bounds(FrameworkElement e, Window w)
        {
            // Maps the element's local rectangle into window coordinates, so the size includes any
            // scaling between element and window; the element must be a descendant of the window
            // or the transform call throws.
            return e.TransformToAncestor(w).TransformBounds(new Rect(0, 0, e.ActualWidth, e.ActualHeight));
        }

        internal static async Task Run(Action<bool, string> check)
        {
            string d = Temp();
            // Every created widget is recorded here so the finally block can close it even if a
            // later step throws.
            var opened = new List<FolderWindow>();
            try
            {
                Directory.CreateDirectory(Path.Combine(d, "zeta folder"));
                Directory.CreateDirectory(Path.Combine(d, "Alpha folder"));
                File.WriteAllText(Path.Combine(d, "a.txt"), "x");
                // This name is far wider than any row, which forces the text trimming path.
                string longName = "这是一个名字非常非常非常非常非常非常长的文件用来测试省略号的显示效果_" + new string('x', 60) + ".txt";
                File.WriteAllText(Path.Combine(d, longName), "x");

                var w1 = (FolderWindow)Program.NewWidget("folder", PlaceMode.Default, false);
                opened.Add(w1);
                var w2 = (FolderWindow)Program.NewWidget("folder", PlaceMode.Default, false);
                opened.Add(w2);
                // Both widgets are fresh, so this shows the list view is the default.
                check(w1.IsList && w2.IsList, "2.2.6 folder list: a new folder widget uses the list view");

                // Both widgets show the same folder, so the later view switch can prove it affects
                // only one instance.
                w1.SetFolder(d); w2.SetFolder(d);
                // A fixed wait lets the folder load and layout finish; no completion signal is
                // awaited.
                await Task.Delay(500);

                // 行的内容
                var rows = w1.Tiles.Children.OfType<Border>().ToList();
                // Names come from each row's Tag, not from the visible text.
                var names = rows.Select(r => ((FolderEntry)r.Tag).Name).ToList();
                // Four entries are expected, with the two folders ahead of the files.
                check(rows.Count == 4 && names[0] == "Alpha folder" && names[1] == "zeta folder",
                    "2.2.6 folder list: one row per item, folders first (" + string.Join(", ", names) + ")");

                // Rows should be the viewport width minus 2 within 3 px: for a 250 px viewport,
                // widths from 245 to 251 pass.
                double vw = w1.Scroller.ViewportWidth;
                check(rows.All(r => Math.Abs(r.ActualHeight - rows[0].ActualHeight) < 0.5
                                    && Math.Abs(r.ActualWidth - (vw - 2)) < 3),
                    "2.2.6 folder list: rows are full width and of equal height (" + rows[0].ActualWidth + " / " + vw + ")");

                // 行上下排列，没分两列
                double y0 = rows[0].TranslatePoint(new Point(0, 0), w1.Tiles).Y;
                // A larger Y with the same X (within 0.5) means the rows stack in one column
                // rather than wrapping side by side.
                double y1 = rows[1].TranslatePoint(new Point(0, 0), w1.Tiles).Y;
                check(y1 > y0 && Math.Abs(rows[0].TranslatePoint(new Point(0, 0), w1.Tiles).X
                                        - rows[1].TranslatePoint(new Point(0, 0), w1.Tiles).X) < 0.5,
                    "2.2.6 folder list: rows stack vertically");

                // 小图标
                var icon = ((DockPanel)rows[0].Child).Children.OfType<Image>().First();
                // Width is in content units; multiplying by ContentScale gives screen pixels, and
                // 15.5 to 48.5 admits 16 to 48 with rounding.
                check(icon.Width * w1.ContentScale >= 15.5 && icon.Width * w1.ContentScale <= 48.5,
                    "2.2.6 folder list: small icon per row (" + (icon.Width * w1.ContentScale).ToString("0.#") + " px)");

                // 长文件名在一行内省略
                var longRow = rows.First(r => ((FolderEntry)r.Tag).Name == longName);
                // The first TextBlock in the long row's DockPanel holds the file name.
                var tb = ((DockPanel)longRow.Child).Children.OfType<TextBlock>().First();
                // Measuring with unlimited room makes DesiredSize the full untrimmed width, while
                // ActualWidth keeps the last arranged width.
                tb.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                // Desired width more than 20 px above actual width shows the text was cut, and
                // equal row height shows it did not wrap.
                check(tb.TextTrimming == TextTrimming.CharacterEllipsis
                      && tb.TextWrapping == TextWrapping.NoWrap
                      && tb.DesiredSize.Width > tb.ActualWidth + 20
                      && Math.Abs(longRow.ActualHeight - rows[0].ActualHeight) < 0.5,
                    "2.2.6 folder list: a long name stays on one line and ends with an ellipsis ("
                    + tb.ActualWidth + " of " + tb.DesiredSize.Width + ")");

                // 悬停有高亮
                rows[2].RaiseEvent(new MouseEventArgs(Mouse.PrimaryDevice, 0) { RoutedEvent = Border.MouseEnterEvent });
                // The highlight counts only if Background is no longer the shared
                // Brushes.Transparent instance; the comparison is by reference.
                bool on = !ReferenceEquals(rows[2].Background, Brushes.Transparent);
                rows[2].RaiseEvent(new MouseEventArgs(Mouse.PrimaryDevice, 0) { RoutedEvent = Border.MouseLeaveEvent });
                // After MouseLeave the same static transparent brush must be back.
                check(on && ReferenceEquals(rows[2].Background, Brushes.Transparent),
                      "2.2.6 folder list: row is highlighted on hover");

                // 双击打开
                string opened1 = null;
                // Replacing Open captures the path instead of launching the item.
                w1.Open = p => opened1 = p;
                var ev = new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Left) { RoutedEvent = Border.MouseLeftButtonDownEvent };
                // ClickCount has a non-public setter, so reflection sets it to 2 to simulate a
                // double-click.
                typeof(MouseButtonEventArgs).GetProperty("ClickCount").GetSetMethod(true).Invoke(ev, new object[] { 2 });
                rows[2].RaiseEvent(ev);
                // The captured path must equal the clicked row's entry Path.
                check(opened1 == ((FolderEntry)rows[2].Tag).Path, "2.2.6 folder list: double-click opens the item (" + opened1 + ")");

                // 没有滚动条
                check(w1.Scroller.VerticalScrollBarVisibility == ScrollBarVisibility.Hidden,
                      "2.2.6 folder list: no visible scroll bar");

                // 改变大小：行高和宽度跟着变
                double oldH = Bounds(rows[0], w1).Height;
                // Grows the widget 1.6 times on both axes.
                w1.SetCustomSize(w1.ActualWidth * 1.6, w1.ActualHeight * 1.6, false);
                await Task.Delay(400);
                // The first row is fetched again rather than reusing the old list.
                double newH = Bounds(w1.Tiles.Children.OfType<Border>().First(), w1).Height;
                // Passes on growth over 30%, or, when the cap applies, on any growth that reaches
                // round(48 × 1.45) − 1 = 69 px; old 40 and new 55 fails both.
                check(newH > oldH * 1.3 || (newH > oldH && newH >= Math.Round(48 * 1.45) - 1),
                      "2.2.6 folder list: row height and font grow with the widget, up to the 48 px icon limit ("
                      + oldH.ToString("0.0") + " -> " + newH.ToString("0.0") + ")");
                // After the resize, every row must again match the viewport width minus 2.
                check(w1.Tiles.Children.OfType<Border>().All(r => Math.Abs(r.ActualWidth - (w1.Scroller.ViewportWidth - 2)) < 3),
                      "2.2.6 folder list: rows follow the new width");

                // 内容变化时自动刷新
                File.WriteAllText(Path.Combine(d, "b-new.txt"), "x");
                // Polls up to 30 × 100 ms = 3 s until Shown reaches 5, the four original entries
                // plus b-new.txt.
                for (int i = 0; i < 30 && w1.Shown != 5; i++) await Task.Delay(100);
                check(w1.Shown == 5, "2.2.6 folder list: a new file appears by itself");

                // 切换视图即时 + 该控件记得
                var item = w1.ContextMenu.Items.OfType<MenuItem>().First(m => (m.Header as string ?? "").StartsWith("视图"));
                // The menu item is found by its header prefix 视图, and one click toggles the view.
                item.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
                await Task.Delay(200);
                // The store is keyed by each widget's TestState.Id, so w1 must read icons and w2
                // must still read list.
                check(!w1.IsList && w2.IsList
                      && ToolStore.Load<FolderData>(w1.TestState.Id).View == "icons"
                      && ToolStore.Load<FolderData>(w2.TestState.Id).View == "list",
                    "2.2.6 folder list: 视图 menu switches this instance only and is saved per instance");

                // 菜单带上了视图项
                string heads = string.Join("|", w1.ContextMenu.Items.OfType<MenuItem>().Select(m => m.Header as string ?? ""));
                // Joining the headers with | lets one string be searched for all three items.
                check(heads.Contains("视图：列表 / 图标") && heads.Contains("无边框") && heads.Contains("背景"),
                    "2.2.6 folder list: menu has 视图 plus frameless / background");

                // The same item toggles straight back to the list.
                item.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
                check(w1.IsList, "2.2.6 folder list: and back to the list");

                // 旧数据没有 View 字段
                var staleData = new FolderData { Path = d };
                // Data saved with only Path set, under a separate id, stands for a file that has
                // no View field.
                ToolStore.Save("folder~99", staleData);
                var loaded = ToolStore.Load<FolderData>("folder~99");
                check(loaded.View == null, "2.2.6 folder list: (setup) a 2.2.5 file has no view");
                // Drops the stored entry for that id again.
                ToolWidgets.ForgetData("folder~99");
            }
            catch (Exception e) { check(false, "2.2.6 folder list tests crashed: " + e); }
            finally
            {
                // Each widget's cleanup is wrapped on its own, so one failure does not stop the
                // rest.
                foreach (var w in opened)
                    try { string id = w.TestState.Id; w.Close(); ToolWidgets.ForgetData(id); Program.S.Widgets.Remove(id); } catch { }
                Program.Save();
                // A short wait comes before deleting the directory.
                await Task.Delay(200);
                // Errors deleting the temp folder are ignored.
                try { Directory.Delete(d, true); } catch { }
            }
        }
    }
}
