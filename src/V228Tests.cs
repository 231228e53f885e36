/*
 * Guards the folder widget against resize feedback loops. Rules checks FolderLogic.HeaderScale for
 * monotonic growth at width 275 across heights 150 to 900, and checks that FolderLogic.Hysteresis
 * holds a small step. Run opens one widget on seven files. Sweep drags the height pixel by pixel
 * down and back up, checking that the size stays exactly as set, that icons change monotonically
 * and that no scrollbar shows. Steady checks that MetricsRuns stops rising once the widget is left
 * alone; a seeded random jitter then tests throttling, and the icon view is swept as well.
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
    static class V228Tests
    {
        // ---------------- 纯逻辑 ----------------
        internal static void Rules(Action<bool, string> check)
        {
            check(Program.Version.StartsWith("2.2."), "2.2.8 version string");

            // 头部只由窗口大小决定、随高度单调
            bool mono = true; double prev = 0;
            for (int h = 150; h <= 900; h++)
            {
                // 751 heights are sampled, and any decrease from the previous value fails the
                // check.
                double s = FolderLogic.HeaderScale(275, h);
                if (s < prev) mono = false;
                prev = s;
            }
            check(mono, "2.2.8 header scale depends on the window size only and is monotonic in height");

            // 1px 的步进、高度变化不到 3px 时不抖：保持原值
            var prevSize = new FolderLogic.ListSize { Icon = 20, Font = 13, Row = 29 };
            var step = new FolderLogic.ListSize { Icon = 21, Font = 13.5, Row = 30 };
            // The candidate is 1 px larger and the heights differ by only 1.5 px, so the previous
            // 20 px icon must be kept.
            check(FolderLogic.Hysteresis(prevSize, step, 300, 301.5).Icon == 20,
                  "2.2.8 hysteresis: a 1 px step that moves the list < 3 px keeps the size");
            // A jump to a 24 px icon is applied even when the heights differ by just 1 px.
            check(FolderLogic.Hysteresis(prevSize, new FolderLogic.ListSize { Icon = 24, Font = 15, Row = 35 }, 300, 301).Icon == 24,
                  "2.2.8 hysteresis: a real change is applied");
            // A 5 px height difference passes the 3 px threshold, so the 1 px step to 21 is
            // applied.
            check(FolderLogic.Hysteresis(prevSize, step, 300, 305).Icon == 21,
                  "2.2.8 hysteresis: >= 3 px of height applies the 1 px step");
        }

        // ---------------- 端到端：高度与宽度同步连续变化 ----------------
        static string Temp(int n)
        {
            string d = Path.Combine(Path.GetTempPath(), "cd228-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(d);
            for (int i = 0; i < n; i++) File.WriteAllText(Path.Combine(d, "文件 " + (i + 1) + ".txt"), "x");
            return d;
        }

        /// <summary>逐像素拖动一遍：大小必须等于设定值、不超过上限、不闪烁。</summary>
        static async Task Sweep(FolderWindow w, string name, int from, int to, int step,
                                Action<bool, string> check)
        {
            // MinHeight is captured first so the sweep can detect the widget changing its own
            // constraints.
            double minH0 = w.MinHeight;
            bool sizeOk = true, mono = true, barOk = true;
            string bad = "";
            // Starting at MaxValue lets the first step of the downward sweep always pass.
            double prev = double.MaxValue;
            for (int h = from; h >= to; h -= step)
            {
                w.SetCustomSize(275, h, false);
                // 45 ms per step gives layout and size recalculation time to run.
                await Task.Delay(45);
                // Actual height and stored CustomH must both equal the set height within 0.6 px,
                // and SizeToContent must stay Manual.
                if (Math.Abs(w.ActualHeight - h) > 0.6 || Math.Abs(w.TestState.CustomH - h) > 0.6
                    || w.MinHeight != minH0 || w.SizeToContent != SizeToContent.Manual)
                { sizeOk = false; if (bad == "") bad = h + ": " + w.ActualHeight.ToString("0.#"); }

                // Reads the icon size of whichever view is active.
                double icon = w.IsList ? w.LastList.Icon : w.LastTileIcon;
                // 0.01 px of tolerance absorbs rounding; only the first bad height is recorded.
                if (icon > prev + 0.01) { mono = false; if (bad == "") bad = h + ": icon " + prev + " -> " + icon; }
                prev = icon;

                // Both the requested and the computed scrollbar visibility are checked.
                if (w.Scroller.VerticalScrollBarVisibility != ScrollBarVisibility.Hidden
                    || w.Scroller.ComputedVerticalScrollBarVisibility == Visibility.Visible) barOk = false;
            }
            check(sizeOk, "2.2.8 " + name + ": 1 px steps " + from + "->" + to
                  + ", the widget never changes its own size / MinHeight / SizeToContent " + bad);
            check(mono, "2.2.8 " + name + ": shrinking never makes the icons bigger (monotonic) " + bad);
            check(barOk, "2.2.8 " + name + ": no visible scrollbar at any height");

            // 反向（放大）也单调
            prev = 0; mono = true;
            // The same heights are walked back upward, where the icon must never shrink.
            for (int h = to; h <= from; h += step)
            {
                w.SetCustomSize(275, h, false);
                await Task.Delay(45);
                double icon = w.IsList ? w.LastList.Icon : w.LastTileIcon;
                if (icon < prev - 0.01) mono = false;
                prev = icon;
            }
            check(mono, "2.2.8 " + name + ": growing never makes the icons smaller (monotonic)");
        }

        /// <summary>定高后尺寸不再变（没有自激）。</summary>
        static async Task Steady(FolderWindow w, string name, Action<bool, string> check)
        {
            // Waits for pending work to settle before taking the snapshot.
            await Task.Delay(300);
            int runs = w.MetricsRuns;
            double h = w.ActualHeight, icon = w.IsList ? w.LastList.Icon : w.LastTileIcon, hs = w.LastHeaderScale;
            await Task.Delay(600);
            // At most one recalculation is allowed in 600 ms, and the height, icon and header
            // scale must be exactly unchanged.
            check(w.MetricsRuns - runs <= 1 && w.ActualHeight == h
                  && (w.IsList ? w.LastList.Icon : w.LastTileIcon) == icon && w.LastHeaderScale == hs,
                "2.2.8 " + name + ": no oscillation when left alone ("
                + (w.MetricsRuns - runs) + " recalcs in 600 ms)");
        }

        internal static async Task Run(Action<bool, string> check)
        {
            var dirs = new List<string>();
            FolderWindow w = null;
            try
            {
                string seven = Temp(7);
                dirs.Add(seven);
                w = (FolderWindow)Program.NewWidget("folder", PlaceMode.Default, false);
                w.SetFolder(seven);
                w.SetView("list");
                w.SetCustomSize(275, 520, false);
                await Task.Delay(500);

                // 逐像素拖动
                await Sweep(w, "list view, 7 items", 420, 190, 1, check);
                // 门槛前后
                for (int h = 200; h <= 330; h += 5) { w.SetCustomSize(275, h, false); await Task.Delay(30); }
                // Steady runs after stepping from 200 to 330 in 5 px steps, around the size
                // threshold.
                await Steady(w, "list view at 330", check);
                // Steady runs at 230, 237, … 300, eleven heights in all.
                for (int h = 230; h <= 300; h += 7) { w.SetCustomSize(275, h, false); await Steady(w, "list view at " + h, check); }

                // 快速抖动结束后会收敛（节流限流）且落在最后的目标值上
                int runs0 = w.MetricsRuns;
                int moves = 0;
                // The fixed seed 7 makes the jitter sequence repeat on every run.
                var rnd = new Random(7);
                // 200 moves between 254 and 266 px, yielding only on every fourth move, imitate a
                // fast shaky drag.
                for (int i = 0; i < 200; i++) { w.SetCustomSize(275, 260 + rnd.Next(-6, 7), false); moves++; if (i % 4 == 0) await Task.Delay(4); }
                w.SetCustomSize(275, 262, false);
                await Steady(w, "list view after a jittery drag", check);
                // Fewer recalculations than half the moves, so under 100 for 200, shows
                // throttling.
                check(w.MetricsRuns - runs0 < moves / 2,
                      "2.2.8 drag: recalculation is throttled (" + (w.MetricsRuns - runs0) + " for " + moves + " moves)");
                check(Math.Abs(w.ActualHeight - 262) < 0.6,
                      "2.2.8 drag: the widget ends at the size the user dragged to (" + w.ActualHeight + ")");

                // 图标视图
                w.SetView("icons");
                w.SetCustomSize(275, 520, false);
                await Task.Delay(500);
                // The icon view is swept in 2 px steps.
                await Sweep(w, "icon view, 7 items", 420, 190, 2, check);
                // Steady runs at 230, 250, … 330 in the icon view.
                for (int h = 230; h <= 330; h += 20) { w.SetCustomSize(275, h, false); await Steady(w, "icon view at " + h, check); }

                // The list view is set again before cleanup.
                w.SetView("list");
            }
            catch (Exception e) { check(false, "2.2.8 resize-loop tests crashed: " + e); }
            finally
            {
                // Cleanup steps share one try, and any failure is ignored.
                if (w != null) try { string id = w.TestState.Id; w.Close(); ToolWidgets.ForgetData(id); Program.S.Widgets.Remove(id); } catch { }
                Program.Save();
                await Task.Delay(200);
                foreach (var dir in dirs) try { Directory.Delete(dir, true); } catch { }
            }
        }
    }
}
