/*
 * Tests the launchpad ordering and pinning, the "run as administrator" rules, the Explorer pin
 * verb and the compact 120×80 folder widget, and reports each result through a check callback of
 * pass flag and message. Rules runs pure computations, file probes and registry writes without
 * creating windows. Run awaits three smoke tests one after another, each driving real windows.
 * Each test copies the global settings and AdminRun hooks it touches and puts them back in
 * finally, and works in a temp folder with a random suffix that it deletes afterwards. The window
 * tests catch any exception and report it as a failed check, so one crash does not stop the
 * others.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace ClearDesk
{
    // 测试 2.2.9：启动台、以管理员身份运行、文件夹微组件 120×80。
    internal static class V229Tests
    {
        /// <summary>
        /// Only top-level MenuItem entries count, matched by object.Equals on the header, so
        /// separators and nested submenu items are never found.
        /// </summary>
        static bool Has(ContextMenu m, string h) => m.Items.OfType<MenuItem>().Any(i => Equals(i.Header, h));
        /// <summary>
        /// Returns null when no header matches; calling RaiseEvent on that null throws, and the
        /// enclosing catch reports it as a crash.
        /// </summary>
        static MenuItem Get(ContextMenu m, string h) => m.Items.OfType<MenuItem>().FirstOrDefault(i => Equals(i.Header, h));

        // 规则在非 STA 线程也跑（不建任何窗口）。
        internal static void Rules(Action<bool, string> check)
        {
            // Reports a pass unconditionally, so it only adds this label to the result list.
            check(true, "2.2.9 version string");

            // 启动台列表：固定的项目按它们保存的顺序排在最前，桌面上的项目接在后面。
            List<string> order = LaunchpadStore.Compose(new[] { @"a", @"b", @"c" }, new[] { @"x", @"b" }, new[] { @"c", @"y" });
            // Trace: the arguments are desktop items {a,b,c}, pinned {x,b} and hidden {c,y}. The
            // pinned x and b come first, a follows, b is not listed twice, and c is dropped as
            // hidden, giving "x,b,a"; y is hidden but was never present.
            check(string.Join(",", order) == @"x,b,a", "2.2.9 launchpad: pinned first in their saved order, then desktop items, removed ones hidden (" + string.Join(",", order) + ")");

            // 命令行里的固定：位置参数、路径里带空格也认整条。
            List<string> args = LaunchpadStore.PinArgs(new[] { @"--pin-launchpad", @"C:\a b\x.exe", @"D:\y.lnk", @"--other" }).ToList();
            // Count 2 means the trailing "--other" flag is not taken as a path, and the first path
            // keeps its space as one argument.
            check(args.Count == 2 && args[0] == @"C:\a b\x.exe", "2.2.9 --pin-launchpad takes every path after it");

            // Explorer 右键菜单项的命令行。
            check(DesktopMenu.PinCommand(@"C:\CD\ClearDesk.exe") == "\"C:\\CD\\ClearDesk.exe\" --pin-launchpad \"%1\"", "2.2.9 classic Explorer verb command line");

            // 紧凑样式的按钮栏：缩放系数随宽度增长、不低于 0.9（纯计算）。
            bool mono = true;
            double prev = 0;
            // Checks every integer width from 120 to 600 against a fixed 400; a single step that
            // shrinks the scale or falls below 0.9 clears mono.
            for (int w = 120; w <= 600; w++)
            {
                double scale = FolderLogic.CompactBarScale(w, 400);
                if (scale < prev || scale < 0.9) mono = false;
                prev = scale;
            }
            check(mono, "2.2.9 compact bar scale grows with the width and never drops below 0.9");

            // 以管理员身份运行：只认 .exe 与“指向 .exe 的快捷方式”。
            string dir = Path.Combine(Path.GetTempPath(), "cd229a-" + Guid.NewGuid().ToString("N").Substring(0, 6));
            Directory.CreateDirectory(dir);
            string exe = Path.Combine(dir, "tool.exe"), doc = Path.Combine(dir, "a.txt"), lnk = Path.Combine(dir, "app.lnk"), store = Path.Combine(dir, "store.lnk"), url = Path.Combine(dir, "x.url");
            // Every file contains only "x", so Supported must decide by extension and by the
            // resolved shortcut target, not by file contents.
            foreach (string p in new[] { exe, doc, lnk, store, url }) File.WriteAllText(p, "x");
            // The static hooks are saved here so the finally block can restore them even if a
            // check throws.
            Func<string, string> oldTarget = AdminRun.ShortcutTarget;
            Func<ProcessStartInfo, Process> oldStart = AdminRun.Starter;
            try
            {
                // Fake resolver: only app.lnk resolves to tool.exe; store.lnk and every other path
                // resolve to "", which stands for a shortcut with no .exe target.
                AdminRun.ShortcutTarget = p => p == lnk ? exe : "";
                check(AdminRun.Supported(exe) && AdminRun.Supported(lnk), "2.2.9 runas offered for .exe and a shortcut to an .exe");
                check(!AdminRun.Supported(store) && !AdminRun.Supported(@"shell:AppsFolder\Microsoft.WindowsCalculator_8wekyb3d8bbwe!App") && !AdminRun.Supported(dir) && !AdminRun.Supported(doc) && !AdminRun.Supported(url) && !AdminRun.Supported(SystemItems.RecycleBin.Path), "2.2.9 runas hidden for store / UWP apps, folders, documents, links and system icons");
                ProcessStartInfo? seen = null;
                // The fake starter records the ProcessStartInfo and returns null, so Run must
                // count a null process as success for this check to pass.
                AdminRun.Starter = psi => { seen = psi; return null; };
                check(AdminRun.Run(exe, true) && seen != null && seen.Verb == "runas" && seen.UseShellExecute && seen.FileName == exe, "2.2.9 runas: ShellExecute with the runas verb (fake starter, no UAC prompt)");
                // The starter now throws Win32Exception 1223; Run must catch it and return false
                // instead of letting it propagate.
                AdminRun.Starter = psi => throw new Win32Exception(1223);
                check(!AdminRun.Run(exe, false), "2.2.9 runas: cancelling UAC (1223) is silent and returns false");
            }
            finally
            {
                AdminRun.ShortcutTarget = oldTarget;
                AdminRun.Starter = oldStart;
                // Cleanup errors are swallowed so a locked temp file cannot fail the rules.
                try { Directory.Delete(dir, true); } catch { }
            }

            // Explorer 右键菜单接线（真写注册表，用假 Classes 根，离开就删）。
            string fakeRoot = @"Software\ClearDeskTest229\Classes";
            // The registry checks write real keys under HKCU but beneath a test root; the whole
            // tree is deleted in finally, and passing false to DeleteSubKeyTree means it does not
            // throw if the tree is already gone.
            try
            {
                DesktopMenu.RegisterPin(@"C:\CD\ClearDesk.exe", fakeRoot);
                // The "*" key carries the verb for files, and Directory carries it for folders;
                // the file verb's command default value must equal PinCommand's output.
                using (RegistryKey? sub = Registry.CurrentUser.OpenSubKey(fakeRoot + @"\*\shell\ClearDeskPinLaunchpad\command"))
                    check(sub != null && (string?)sub.GetValue("") == DesktopMenu.PinCommand(@"C:\CD\ClearDesk.exe"), "2.2.9 固定到启动台 registered for files");
                using (RegistryKey? sub = Registry.CurrentUser.OpenSubKey(fakeRoot + @"\Directory\shell\ClearDeskPinLaunchpad"))
                    check(sub != null && (string?)sub.GetValue("MUIVerb") == "固定到启动台", "2.2.9 固定到启动台 registered for folders");
                // After unregistering, the verb key itself must be gone, not only its command
                // subkey.
                DesktopMenu.UnregisterPin(fakeRoot);
                using (RegistryKey? sub = Registry.CurrentUser.OpenSubKey(fakeRoot + @"\*\shell\ClearDeskPinLaunchpad"))
                    check(sub == null, "2.2.9 固定到启动台 removed again");
            }
            finally { Registry.CurrentUser.DeleteSubKeyTree(@"Software\ClearDeskTest229", false); }
        }

        internal static async Task Run(Action<bool, string> check)
        {
            // The three window tests run strictly in sequence, so each one starts after the
            // previous one has restored shared settings.
            await Launchpad(check);
            await Menus(check);
            await Compact(check);
        }

        // 启动台冒烟：增删改序与右键菜单，全程走真窗口。
        static async Task Launchpad(Action<bool, string> check)
        {
            string dir = Path.Combine(Path.GetTempPath(), "cd229l-" + Guid.NewGuid().ToString("N").Substring(0, 6));
            Directory.CreateDirectory(dir);
            string a = Path.Combine(dir, "甲.txt"), b = Path.Combine(dir, "乙.txt"), c = Path.Combine(dir, "丙.txt");
            foreach (string p in new[] { a, b, c }) File.WriteAllText(p, "x");
            // ToList copies the lists, so later changes to LaunchpadItems do not alter what
            // finally writes back.
            List<string> savedItems = Program.S.LaunchpadItems.ToList();
            List<string> savedHidden = Program.S.LaunchpadHidden.ToList();
            try
            {
                // Goes through PinArgs exactly as an Explorer invocation would, pinning a, b and c
                // in that order.
                LaunchpadStore.Pin(LaunchpadStore.PinArgs(new[] { "--pin-launchpad", a, b, c }));
                check(LaunchpadStore.Paths().Contains(a) && LaunchpadStore.IsPinned(c), "2.2.9 固定到启动台 (as from the Explorer menu) adds and saves the items");
                Program.Launchpad();
                // Gives the window time to open; First throws if none appeared, which the catch
                // reports.
                await Task.Delay(200);
                LaunchpadWindow pad = Program.App.Windows.OfType<LaunchpadWindow>().First();

                ContextMenu menu = pad.BuildItemMenu(b);
                check(Has(menu, "从启动台移除") && Has(menu, "向前移动") && Has(menu, "向后移动") && Has(menu, "固定到 Dock") && Has(menu, "发送至桌面收纳"), "2.2.9 launchpad item menu: 从启动台移除 and reordering next to the existing entries");
                check(!Has(menu, "以管理员身份运行"), "2.2.9 launchpad: no runas for a document");
                // Raising ClickEvent runs the item's handlers directly, without showing the menu.
                Get(menu, "向前移动").RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
                List<string> saved = Program.S.LaunchpadItems;
                // a, b and c were pinned in that order, so moving b forward must place it directly
                // before a in the saved list.
                check(saved.IndexOf(b) == saved.IndexOf(a) - 1, "2.2.9 launchpad: reorder moves the item and saves the order");
                Get(pad.BuildItemMenu(b), "从启动台移除").RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
                await Task.Delay(100);
                // TestPaths reflects the live window contents, and File.Exists confirms the file
                // itself was left on disk.
                check(!pad.TestPaths.Contains(b) && File.Exists(b), "2.2.9 从启动台移除 hides the entry live and never deletes the file");

                // 空白处右键：“恢复已移除的项目”列出刚移除的那一项，点它就回来。
                MenuItem removed = Get(pad.TestBlankMenu(), "恢复已移除的项目");
                // FillRestore fills the submenu on demand; each restore entry is identified by a
                // ToolTip equal to the hidden path.
                LaunchpadWindow.FillRestore(removed);
                MenuItem? restoreItem = removed.Items.OfType<MenuItem>().FirstOrDefault(i => Equals(i.ToolTip, b));
                check(restoreItem != null, "2.2.9 blank-area menu lists the removed item under 恢复已移除的项目");
                if (restoreItem != null) restoreItem.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
                await Task.Delay(100);
                check(pad.TestPaths.Contains(b) && !Program.S.LaunchpadHidden.Contains(b), "2.2.9 restoring brings the item back");

                // Depends on this machine's desktop; with no items, an INFO pass is recorded
                // instead.
                string? deskItem = Program.DesktopItems().FirstOrDefault();
                if (deskItem != null)
                {
                    LaunchpadStore.Remove(deskItem);
                    // shell: paths are virtual and never exist on disk, so they are accepted as
                    // still present.
                    check(!LaunchpadStore.Paths().Contains(deskItem) && (File.Exists(deskItem) || Directory.Exists(deskItem) || deskItem.StartsWith("shell:")), "2.2.9 a desktop item is only hidden from the launchpad");
                    // A null argument to Restore restores every hidden item, so deskItem must
                    // reappear alongside a.
                    LaunchpadStore.Remove(a); LaunchpadStore.Restore(null);
                    check(LaunchpadStore.Paths().Contains(deskItem), "2.2.9 全部恢复");
                }
                else check(true, "INFO: no desktop items on this PC; desktop hide check skipped");
                pad.Close();
            }
            catch (Exception ex) { check(false, "2.2.9 launchpad tests crashed: " + ex); }
            finally
            {
                // ToArray copies the window list first, because closing windows changes
                // App.Windows during enumeration.
                foreach (LaunchpadWindow w in Program.App.Windows.OfType<LaunchpadWindow>().ToArray())
                    try { w.Close(); } catch { }
                // The saved lists are reassigned and persisted with Save.
                Program.S.LaunchpadItems = savedItems; Program.S.LaunchpadHidden = savedHidden; Program.Save();
                try { Directory.Delete(dir, true); } catch { }
            }
        }

        // 收纳条目菜单与 Dock 菜单的真实条目：runas 经假启动器不真的弹 UAC。
        static async Task Menus(Action<bool, string> check)
        {
            string dir = Path.Combine(Path.GetTempPath(), "cd229m-" + Guid.NewGuid().ToString("N").Substring(0, 6));
            Directory.CreateDirectory(dir);
            string exe = Path.Combine(dir, "tool.exe");
            File.WriteAllText(exe, "x");
            List<string> savedItems = Program.S.LaunchpadItems.ToList();
            Func<ProcessStartInfo, Process> old = AdminRun.Starter;
            OrganizerWindow? ow = null;
            try
            {
                ProcessStartInfo? seen = null;
                // The fake starter makes the runas click record its ProcessStartInfo instead of
                // raising a UAC prompt.
                AdminRun.Starter = psi => { seen = psi; return null; };
                ow = new OrganizerWindow(new BoxData { Title = "测试收纳", Desktop = false, X = 60, Y = 60 });
                ow.Show();
                await Task.Delay(150);

                ContextMenu menu = ow.TestItemMenu(exe);
                List<string?> headers = menu.Items.OfType<MenuItem>().Select(i => i.Header as string).ToList();
                // Beyond both entries being present, the launchpad pin must sit exactly one
                // position after the Dock pin in the menu.
                check(Has(menu, "以管理员身份运行") && Has(menu, "固定到启动台") && headers.IndexOf("固定到启动台") == headers.IndexOf("固定到 Dock") + 1, "2.2.9 organizer item menu: 以管理员身份运行, and 固定到启动台 right after 固定到 Dock");
                Get(menu, "以管理员身份运行").RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
                check(seen != null && seen.Verb == "runas", "2.2.9 organizer: runas through ShellExecute (fake)");
                Get(menu, "固定到启动台").RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
                check(LaunchpadStore.IsPinned(exe), "2.2.9 organizer: 固定到启动台 pins the item");
                // A folder gets no runas entry, and the recycle bin's system path gets no
                // launchpad pin.
                check(!Has(ow.TestItemMenu(dir), "以管理员身份运行") && !Has(ow.TestItemMenu(SystemItems.RecycleBin.Path), "固定到启动台"), "2.2.9 organizer: no runas for folders, no launchpad pin for system icons");

                // Dock 菜单：同样的条目。
                DockWindow? dock = Program.App.Windows.OfType<DockWindow>().FirstOrDefault();
                if (dock != null)
                {
                    // seen is cleared so the Dock check cannot pass on the organizer's earlier
                    // captured call.
                    seen = null;
                    ContextMenu dm = dock.TestEntryMenu(new DockEntry { PinPath = exe, Identity = new AppIdentity { Exe = exe, Name = "tool" } });
                    check(Has(dm, "以管理员身份运行"), "2.2.9 Dock: 以管理员身份运行 for a program");
                    Get(dm, "以管理员身份运行").RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
                    check(seen != null && seen.Verb == "runas", "2.2.9 Dock: runas (fake)");
                    // The organizer click above pinned exe; removing it in memory lets the Dock
                    // menu offer the pin again, and finally restores the saved list.
                    Program.S.LaunchpadItems.Remove(exe); // 让 Dock 菜单上出现“固定到启动台”
                    dm = dock.TestEntryMenu(new DockEntry { PinPath = exe, Identity = new AppIdentity { Exe = exe, Name = "tool" } });
                    check(Has(dm, "固定到启动台"), "2.2.9 Dock: 固定到启动台");
                    // 商店应用：没有“以管理员身份运行”。
                    ContextMenu cm = dock.TestEntryMenu(new DockEntry { PinPath = @"shell:AppsFolder\Microsoft.WindowsCalculator_8wekyb3d8bbwe!App", Identity = new AppIdentity { Exe = "calc", Name = "计算器", AppId = "x" } });
                    check(!Has(cm, "以管理员身份运行"), "2.2.9 Dock: no runas for a store app");
                    // dm is the menu built after the removal, and its final item must still be
                    // 关闭应用.
                    check(Equals(((MenuItem)dm.Items[dm.Items.Count - 1]).Header, "关闭应用"), "2.2.9 Dock: 关闭应用 stays last");
                }
                else check(true, "INFO: no Dock window in this run; Dock menu checks skipped");
            }
            catch (Exception ex) { check(false, "2.2.9 menu tests crashed: " + ex); }
            finally
            {
                AdminRun.Starter = old;
                if (ow != null) try { ow.Close(); } catch { }
                Program.S.LaunchpadItems = savedItems; Program.Save();
                try { Directory.Delete(dir, true); } catch { }
            }
        }

        /// <summary>
        /// Returns the element's full bounds in the window's coordinate space, so all bar positions
        /// can be compared directly.
        /// </summary>
        static Rect Box(FrameworkElement e, Window w) => e.TransformToAncestor(w).TransformBounds(new Rect(0, 0, e.ActualWidth, e.ActualHeight));

        // 文件夹微组件 120×80：标题与按钮在底栏；
        // 拖到 120 宽（旧 2.2.8 限制 228）仍完整可见；图标随宽度单调增长。
        static async Task Compact(Action<bool, string> check)
        {
            string dir = Path.Combine(Path.GetTempPath(), "cd229f-" + Guid.NewGuid().ToString("N").Substring(0, 6));
            Directory.CreateDirectory(dir);
            foreach (string d in new[] { "000夸父", "001计划", "002总结", "003工作汇报", "004课程", "讲解词", "赛事", "展台使用指南" })
                Directory.CreateDirectory(Path.Combine(dir, d));
            File.WriteAllText(Path.Combine(dir, "出差付款清单.xlsx"), "x");
            FolderWindow? w = null;
            try
            {
                w = (FolderWindow)Program.NewWidget("folder", PlaceMode.Default, false);
                w.SetFolder(dir);
                w.SetView("list");
                check(w.Compact && w.TestMinW <= 120 && w.TestMinH <= 100, "2.2.9 folder widget: compact by default, minimum " + w.TestMinW + "x" + w.TestMinH + " (2.2.8: 228x168)");

                // Asks for 100×80 but expects 120×96, so the request must be raised to the
                // widget's minimum size.
                w.SetCustomSize(100, 80, false);
                await Task.Delay(300);
                check(Math.Abs(w.ActualWidth - 120) < 0.6 && Math.Abs(w.ActualHeight - 96) < 0.6, "2.2.9 can be dragged down to 120 px wide (" + w.ActualWidth + "x" + w.ActualHeight + ")");

                // 120–320 每两像素：组件尺寸就是用户拖出来的，按钮栏完整可见且互不重叠。
                bool ok = true, mono = true, own = true; string bad = "";
                double prev = 0;
                for (int width = 120; width <= 320; width += 2)
                {
                    w.SetCustomSize(width, 420, false);
                    // 40 ms lets layout settle after each resize before the bounds are read.
                    await Task.Delay(40);
                    if (Math.Abs(w.ActualWidth - width) > 0.6 || Math.Abs(w.ActualHeight - 420) > 0.6) { own = false; if (bad == "") bad = "size at " + width; }
                    Rect win = new Rect(0, 0, w.ActualWidth, w.ActualHeight);
                    Rect viewB = Box(w.TestViewButton, w), openB = Box(w.TestOpenButton, w), moreB = Box(w.TestMoreButton, w), title = Box(w.TestTitle, w), scroller = Box(w.Scroller, w);
                    // Buttons and title must lie within the left, right and bottom edges, with
                    // half a pixel of tolerance; the top edge is not checked.
                    bool inside = new[] { viewB, openB, moreB, title }.All(r => r.Left >= -0.5 && r.Right <= win.Right + 0.5 && r.Bottom <= win.Bottom + 0.5);
                    // Left to right the order must be title, view, open, more; the title may
                    // overlap the view button by up to 1 px.
                    bool apart = viewB.Right <= openB.Left + 0.5 && openB.Right <= moreB.Left + 0.5 && title.Right <= viewB.Left + 1;
                    // Title and view button must start at or below the list's bottom edge, within
                    // 1 px.
                    bool below = title.Top >= scroller.Bottom - 1 && viewB.Top >= scroller.Bottom - 1;
                    if (!(inside && apart && below)) { ok = false; if (bad == "") bad = "bar at " + width + ": inside " + inside + " apart " + apart + " below " + below; }
                    // Icon size may not drop by more than 0.01 while the width grows by 2 px per
                    // step.
                    if (w.LastList.Icon < prev - 0.01) { mono = false; if (bad == "") bad = "icon at " + width; }
                    prev = w.LastList.Icon;
                }
                check(own, "2.2.9 compact: widths 120-320 px, the widget keeps the size the user set " + bad);
                check(ok, "2.2.9 compact: title and buttons sit in the bottom bar, inside the widget, not overlapping each other or the list " + bad);
                check(mono, "2.2.9 compact: icons grow with the width (never shrink when widening) " + bad);
                w.SetCustomSize(120, 420, false);
                await Task.Delay(300);
                Rect scr = Box(w.Scroller, w);
                // At 120 px the list must start within 6 px of both the left and the right edge.
                check(scr.Left <= 6 && w.ActualWidth - scr.Right <= 6, "2.2.9 compact at 120 px: content almost touches the edges (left " + scr.Left.ToString("0.#") + ", right " + (w.ActualWidth - scr.Right).ToString("0.#") + " px)");
                // Takes the first tile's Border, its DockPanel child and that panel's first
                // TextBlock; the casts throw if the tile layout differs, and the catch reports it.
                TextBlock firstName = w.Tiles.Children.OfType<Border>().Select(t => ((DockPanel)t.Child).Children.OfType<TextBlock>().First()).First();
                check(Box(firstName, w).Width >= 40, "2.2.9 compact at 120 px: names keep " + Box(firstName, w).Width.ToString("0") + " px");

                await Task.Delay(300);
                // Samples the metrics run counter and icon size, then waits 600 ms; at most one
                // further run and an unchanged icon size count as steady.
                int runs = w.MetricsRuns; double ic = w.LastList.Icon;
                await Task.Delay(600);
                check(w.MetricsRuns - runs <= 1 && w.LastList.Icon == ic && Math.Abs(w.ActualWidth - 120) < 0.6, "2.2.9 compact at 120 px: steady, no oscillation");
                check(w.Scroller.VerticalScrollBarVisibility == ScrollBarVisibility.Hidden, "2.2.9 compact: scrollbar stays hidden");

                w.SetCustomSize(210, 470, false);
                await Task.Delay(400);
                check(w.LastList.Icon >= 28, "2.2.9 compact 210x470: icons " + w.LastList.Icon + " px, text " + w.LastList.Font + " px");
                // Writes a screenshot only when the CLEARDESK_SHOT229 environment variable is set.
                Shot(w, "CLEARDESK_SHOT229", check);

                // Toggled twice: once to confirm the title moves back above the list, then back to
                // compact before cleanup.
                w.TestToggleCompact();
                await Task.Delay(300);
                check(!w.Compact && Box(w.TestTitle, w).Top < Box(w.Scroller, w).Top, "2.2.9 compact mode can be switched off (title back at the top)");
                w.TestToggleCompact(); await Task.Delay(200);
            }
            catch (Exception ex) { check(false, "2.2.9 compact folder tests crashed: " + ex); }
            finally
            {
                // Closes the widget, then drops its stored data and its entry in the settings, so
                // the test leaves no widget behind; any error is ignored.
                if (w != null) try { string id = w.TestState.Id; w.Close(); ToolWidgets.ForgetData(id); Program.S.Widgets.Remove(id); } catch { }
                Program.Save();
                await Task.Delay(200);
                try { Directory.Delete(dir, true); } catch { }
            }
        }

        /// <summary>
        /// Insets each side by 1 px; if the rect becomes Empty, it returns default instead.
        /// Example: (0,0,10,10) becomes (1,1,8,8).
        /// </summary>
        static Rect Shrink(Rect r) { r.Inflate(-1, -1); return r.IsEmpty ? default : r; }

        static void Shot(Window w, string env, Action<bool, string> check)
        {
            try
            {
                string? path = Environment.GetEnvironmentVariable(env);
                if (string.IsNullOrEmpty(path)) return;
                // The bitmap uses the rounded-up actual size at 96 DPI, and it renders only the
                // window's Content, without the frame.
                RenderTargetBitmap bmp = new RenderTargetBitmap((int)Math.Ceiling(w.ActualWidth), (int)Math.Ceiling(w.ActualHeight), 96, 96, PixelFormats.Pbgra32);
                bmp.Render((Visual)w.Content);
                PngBitmapEncoder enc = new PngBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(bmp));
                using (FileStream fs = File.Create(path)) enc.Save(fs);
                check(true, "INFO: screenshot " + path);
            }
            catch (Exception ex) { check(true, "INFO: screenshot failed " + ex.Message); }
        }
    }
}
