/*
 * Tests how folder-widget item sizes scale with the widget's size. Rules calls
 * FolderLogic.ListMetrics(width, height, count) and FolderLogic.TileMetrics directly and checks
 * the results against the 16–48 px icon and 12–22 px text limits, the 26 px base row, the width
 * limit and monotonic growth in height. Run opens one widget on temp folders of 7 and 150 files,
 * resizes it, and reads sizes back from the rendered rows and from LastList, LastTileIcon,
 * LastHeaderScale and Refreshes. A PNG screenshot is written when CLEARDESK_SHOT names a path, and
 * the finally block closes the widget and deletes both folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Threading.Tasks;

namespace ClearDesk
{
    static class V227Tests
    {
        // ---------------- 纯逻辑 ----------------
        internal static void Rules(Action<bool, string> check)
        {
            check(Program.Version.StartsWith("2.2."), "2.2.7 version string");

            // 高而窄、只有几项：图标和字号都该大，并且铺满高度
            var a = FolderLogic.ListMetrics(255, 470, 7);
            // Seven rows must fill 70% to 100% of 470 px, so Row × 7 lies between 329 and 470,
            // which puts Row at about 47 to 67 px.
            check(a.Icon >= 36 && a.Font >= 18 && a.Row * 7 >= 470 * 0.7 && a.Row * 7 <= 470,
                "2.2.7 list size: tall narrow widget with 7 items -> big rows that fill most of the height ("
                + a + ", " + (a.Row * 7) + " of 470)");

            // 项目很多：退回基础值和滚动
            var b = FolderLogic.ListMetrics(255, 470, 120);
            // 120 rows cannot fit, so exact base values are expected; 120 × 26 = 3120 px means the
            // list scrolls.
            check(b.Icon == 16 && b.Font == 12 && b.Row == 26,
                "2.2.7 list size: many items -> base size and scrolling (" + b + ")");

            // 很窄：行宽限制优先，名字放得下
            var c = FolderLogic.ListMetrics(140, 900, 3);
            // For 140 px width the icon must stay at or below 140 / 6 + 0.5 ≈ 23.8 px while not
            // dropping under 16.
            check(c.Icon <= 140 / 6.0 + 0.5 && c.Icon >= 16,
                "2.2.7 list size: a narrow widget is limited by its width so names keep room (" + c + ")");

            // 大窗口：到上限停
            var d = FolderLogic.ListMetrics(2000, 2000, 2);
            // A 2000 × 2000 widget with 2 items hits the upper clamps exactly.
            check(d.Icon == 48 && d.Font == 22,
                "2.2.7 list size: upper limits 48 px icon / 22 px text (" + d + ")");

            // 矮于基础尺寸：基础值保证可读，会出现滚动条
            var e = FolderLogic.ListMetrics(100, 60, 5);
            // Even though 5 base rows (5 × 26 = 130 px) exceed the 60 px height, the values do not
            // drop below the lower clamps.
            check(e.Icon == 16 && e.Font == 12,
                "2.2.7 list size: lower limits 16 px icon / 12 px text (" + e + ")");

            // 越高越大（同一类混排）
            bool mono = true; double prev = 0;
            // Width and count are held at 400 and 6 while only height rises; prev starts at 0, so
            // the first height always passes.
            foreach (int h in new[] { 200, 300, 400, 500, 700, 900 })
            {
                var z = FolderLogic.ListMetrics(400, h, 6);
                if (z.Icon < prev) mono = false;
                prev = z.Icon;
            }
            check(mono, "2.2.7 list size: taller -> never smaller");

            // 横向有余量时仍受高度限制，不会铺满
            var wide = FolderLogic.ListMetrics(1200, 250, 7);
            // Width 1200 would allow large rows, but 250 px of height must keep the icon under 30.
            check(wide.Icon < 30, "2.2.7 list size: a wide but low widget is limited by its height, not its width (" + wide + ")");

            // 图标视图：高而窄、只有几项时图标变大
            double big = FolderLogic.TileMetrics(255, 470, 7, 44);
            double many = FolderLogic.TileMetrics(255, 470, 200, 44);
            double flat = FolderLogic.TileMetrics(255, 250, 7, 44);
            // Many items must return the base 44 exactly, and the same 7 items at a lower height
            // must give smaller tiles.
            check(big > 44 && many == 44 && flat < big,
                "2.2.7 icon view: tall widget with few items -> bigger tiles; many items -> base size ("
                + big + ", " + many + ", " + flat + ")");
        }

        // ---------------- 端到端 ----------------
        static string Temp(int n)
        {
            string d = Path.Combine(Path.GetTempPath(), "cd227-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(d);
            // File names use a 1-based index, so n files are named 1 through n.
            for (int i = 0; i < n; i++) File.WriteAllText(Path.Combine(d, "文件 " + (i + 1) + ".txt"), "x");
            return d;
        }

        // 条目在窗口中的高度
        static double ScreenH(FrameworkElement e, Window w)
        {
            // Height in window coordinates, including the widget's content scaling.
            return e.TransformToAncestor(w).TransformBounds(new Rect(0, 0, e.ActualWidth, e.ActualHeight)).Height;
        }

        internal static async Task Run(Action<bool, string> check)
        {
            var dirs = new List<string>();
            FolderWindow w = null;
            try
            {
                string seven = Temp(7);
                dirs.Add(seven);
                string lots = Temp(150);
                dirs.Add(lots);
                w = (FolderWindow)Program.NewWidget("folder", PlaceMode.Default, false);
                w.SetFolder(seven);
                // A 275 × 520 widget holding seven files is the tall, narrow case from Rules.
                w.SetCustomSize(275, 520, false);
                await Task.Delay(500);

                // 行铺满高度
                var rows = w.Tiles.Children.OfType<Border>().ToList();
                double rowS = ScreenH(rows[0], w);
                double total = rows.Count * rowS;
                // Viewport height is converted to screen pixels by ContentScale; at scale 1.2 and
                // a 400 px viewport, rows must total 312 to 481 px.
                double viewport = w.Scroller.ViewportHeight * w.ContentScale;
                var icon = ((DockPanel)rows[0].Child).Children.OfType<Image>().First();
                double iconScreen = icon.Width * w.ContentScale;
                check(iconScreen >= 30 && total >= viewport * 0.65 && total <= viewport + 1,
                    "2.2.7 widget 275x520, 7 items: icon " + iconScreen.ToString("0") + " px, rows use "
                    + total.ToString("0") + " of " + viewport.ToString("0") + " px");

                // 字号跟着走（2.2.6 上限时是 13 px）
                var tb = ((DockPanel)rows[0].Child).Children.OfType<TextBlock>().First();
                // Text size on screen is FontSize × ContentScale and must reach 17 px.
                check(tb.FontSize * w.ContentScale >= 17,
                    "2.2.7 widget 275x520: text " + (tb.FontSize * w.ContentScale).ToString("0.#")
                    + " px (2.2.6: about 9-13)");

                // 标题和右上角按钮一起放大
                check(w.LastHeaderScale > 1.2,
                    "2.2.7 title and header buttons grow too (" + w.LastHeaderScale.ToString("0.00") + ")");

                // 改变大小：实时跟随
                int runs0 = w.Refreshes;
                // Shrinks the height to 260 while keeping the width.
                w.SetCustomSize(275, 260, false);
                await Task.Delay(400);
                // The first row's icon is read from the live tree after the resize.
                double small = ((DockPanel)((Border)w.Tiles.Children[0]).Child).Children.OfType<Image>().First().Width * w.ContentScale;
                // An unchanged Refreshes count shows the resize recomputed the sizes without
                // reloading the folder.
                check(small < iconScreen && w.Refreshes == runs0,
                    "2.2.7 sizes follow a resize live (" + iconScreen.ToString("0") + " -> " + small.ToString("0") + " px)");

                // 项目很多时退回基础尺寸并出现滚动条
                w.SetCustomSize(275, 520, false);
                w.SetFolder(lots);
                await Task.Delay(700);
                // With 150 files the list falls back to a 16 px icon, and a positive
                // ScrollableHeight shows content runs past the viewport.
                check(w.LastList.Icon == 16 && w.Scroller.ScrollableHeight > 0,
                    "2.2.7 150 items: base size (" + w.LastList + ") and scrolling");

                // 图标视图同样自动放大
                w.SetFolder(seven);
                // The icon view is checked on the same seven files and the same 275 × 520 size.
                w.SetView("icons");
                await Task.Delay(500);
                double tileIcon = w.LastTileIcon;
                check(tileIcon > 44, "2.2.7 icon view, tall widget with 7 items: bigger icons (" + tileIcon.ToString() + " px)");
                w.SetCustomSize(700, 260, false);
                await Task.Delay(400);
                // A wide but low size must not give bigger tiles than the tall one.
                check(w.LastTileIcon <= tileIcon, "2.2.7 icon view follows the size too (" + w.LastTileIcon.ToString() + ")");

                // 效果截图：CLEARDESK_SHOT=路径
                w.SetView("list");
                w.SetCustomSize(275, 520, false);
                await Task.Delay(500);
                try
                {
                    // The screenshot step runs only when this environment variable holds a path.
                    string shot = Environment.GetEnvironmentVariable("CLEARDESK_SHOT");
                    if (!string.IsNullOrEmpty(shot))
                    {
                        // The bitmap is rendered at 96 DPI from ActualWidth and ActualHeight
                        // rounded up, and only the window's Content is drawn.
                        var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap(
                            (int)Math.Ceiling(w.ActualWidth), (int)Math.Ceiling(w.ActualHeight),
                            96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                        bmp.Render((System.Windows.Media.Visual)w.Content);
                        var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
                        enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
                        using (var fs = File.Create(shot)) enc.Save(fs);
                        // check(true, …) records an info line without counting as a failure.
                        check(true, "INFO: screenshot " + shot);
                    }
                }
                catch (Exception e2) { check(true, "INFO: screenshot failed " + e2.Message); }
            }
            catch (Exception e) { check(false, "2.2.7 folder size tests crashed: " + e); }
            finally
            {
                // Closes the widget and removes its stored data and its registry entry; any error
                // here is ignored.
                if (w != null) try { string id = w.TestState.Id; w.Close(); ToolWidgets.ForgetData(id); Program.S.Widgets.Remove(id); } catch { }
                Program.Save();
                await Task.Delay(200);
                // Both temp folders are deleted, and each failure is ignored separately.
                foreach (var dir in dirs) try { Directory.Delete(dir, true); } catch { }
            }
        }
    }
}
