/*
 * Runs self-checks and reports each outcome through the caller's check(bool, string) callback
 * instead of throwing. Rules feeds fixed inputs to pure helpers (DockClick.Decide, DockAutoHide,
 * WidgetManager text) with no UI. Run drives live windows on the UI thread and awaits short delays
 * so windows, saves and slide animations settle before each assertion. Run changes shared state
 * (notes, boxes, clock, DockAutoHide) and deletes or restores what it creates, so its steps depend
 * on order: one note is closed, rebuilt, shown, located and only then deleted. Render writes PNG
 * snapshots under Base\preview for visual inspection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using static ClearDesk.Program;

namespace ClearDesk
{
    // 2.0.3 self-tests (widget manager, 收纳格 management, display-rule settings) plus pure
    // rule checks for Dock click handling and the Dock auto-hide switch.
    static class V203Tests
    {
        /// <summary>
        /// Writes the element as name.png at 96 DPI under Base\preview, overwriting any earlier
        /// file. UpdateLayout runs first so ActualWidth and ActualHeight are current, and sizes are
        /// rounded up: an element 412.3 × 300 gives a 413 × 300 bitmap. A zero-sized element
        /// returns without writing anything, because a bitmap needs a positive pixel size.
        /// </summary>
        static void Render(FrameworkElement element, string name)
        {
            element.UpdateLayout();
            var w = (int)Math.Ceiling(element.ActualWidth);
            var h = (int)Math.Ceiling(element.ActualHeight);
            if (w <= 0 || h <= 0) return;
            var bmp = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(element);
            var png = new PngBitmapEncoder();
            png.Frames.Add(BitmapFrame.Create(bmp));
            Directory.CreateDirectory(Path.Combine(Base, "preview"));
            using (var stream = File.Create(Path.Combine(Base, "preview", name + ".png"))) png.Save(stream);
        }

        // ---- pure rule checks, no UI ----

        public static void Rules(Action<bool, string> check)
        {
            // Dock click handling: minimize only when the app is already frontmost, counting an
            // owned dialog in front as that app being active.
            IntPtr mine = new IntPtr(11), backdrop = new IntPtr(22), popup = new IntPtr(33), elsewhere = new IntPtr(44);
            // Distinct handle values: owned is the set treated as the app's windows, and backdrop
            // is passed as the window to bring forward. The last lambda maps popup to its owner
            // mine, so popup acts as a dialog owned by the app.
            IntPtr[] owned = { mine, backdrop };
            // No window is reported minimized, so across the first three cases only the foreground
            // argument changes.
            Func<IntPtr, bool> notMinimal = h => false;
            IntPtr expanded;
            check(DockClick.Decide(owned, backdrop, mine, notMinimal, h => h == popup ? mine : h, out expanded) == DockClick.Action.Minimize
                && expanded == mine, "dock click: app window that was foreground is minimized");
            // popup is not in owned, but the owner lambda resolves it to mine. The result is
            // therefore Minimize with mine as the target, just as in the first case.
            check(DockClick.Decide(owned, backdrop, popup, notMinimal, h => h == popup ? mine : h, out expanded) == DockClick.Action.Minimize && expanded == mine,
                "dock click: an owned dialog in front counts as the app being foreground");
            // elsewhere belongs to no app window, so the result is Activate, and the target is
            // backdrop rather than mine.
            check(DockClick.Decide(owned, backdrop, elsewhere, notMinimal, h => h == popup ? mine : h, out expanded) == DockClick.Action.Activate
                && expanded == backdrop, "dock click: app behind another window is brought forward (last active window)");
            // The foreground is the same as in the first case, but mine is now reported minimized.
            // The action flips to Activate on backdrop.
            check(DockClick.Decide(owned, backdrop, mine, h => h == mine, h => h == popup ? mine : h, out expanded) == DockClick.Action.Activate
                && expanded == backdrop, "dock click: minimized app is restored, not minimized again");
            // A zero handle stands for an unknown foreground. Only the action is asserted here;
            // expanded is not.
            check(DockClick.Decide(owned, backdrop, IntPtr.Zero, notMinimal, h => h == popup ? mine : h, out expanded) == DockClick.Action.Activate,
                "dock click: unknown previous foreground activates");

            // Auto-hide overlap test (pure, on explicit window rectangles).
            var dock = new Native.RECT { L = 600, T = 980, R = 1300, B = 1060 };
            // RECT holds edges, not sizes. The window covers y 300–1000 and the Dock covers y
            // 980–1060, so they share rows 980–1000 across x 1000–1300.
            check(DockAutoHide.Intersects(new Native.RECT { L = 1000, T = 300, R = 1500, B = 1000 }, dock),
                "auto-hide: a window reaching into the Dock overlaps");
            // The first rectangle's bottom, 980, equals the Dock's top, and the second's left,
            // 1300, equals the Dock's right. Shared edge coordinates therefore count as no
            // overlap.
            check(!DockAutoHide.Intersects(new Native.RECT { L = 0, T = 0, R = 1920, B = 980 }, dock)
                && !DockAutoHide.Intersects(new Native.RECT { L = 1300, T = 900, R = 1600, B = 1060 }, dock),
                "auto-hide: touching edges is not overlap");
            // Only (true, true, false) hides. Each of the other three calls flips exactly one of
            // those arguments, so every condition is shown to be needed.
            check(DockAutoHide.ShouldHide(true, true, false) && !DockAutoHide.ShouldHide(false, true, false)
                && !DockAutoHide.ShouldHide(true, false, false) && !DockAutoHide.ShouldHide(true, true, true),
                "auto-hide: hides only when enabled, overlapped and not in use by the pointer");

            // Widget manager text.
            check(WidgetManager.NotePreview("\n  第一行内容\n第二行") == "第一行内容" && WidgetManager.NotePreview("  ") == "（空白便签）"
                && WidgetManager.NotePreview(new string('字', 30)).EndsWith("…"), "manager: note preview uses the first non-empty line");
            // A false first argument gives 已关闭 whatever the second is. When the first is true, the
            // second chooses between 已锁定 and 显示中.
            check(WidgetManager.StatusText(false, true) == "已关闭" && WidgetManager.StatusText(true, true) == "已锁定"
                && WidgetManager.StatusText(true, false) == "显示中", "manager: status text");
        }

        // ---- full self-test, async on the UI thread ----

        public static async Task Run(DockWindow dock, Action<bool, string> check)
        {
            // Counts are compared per kind against S.Boxes and S.Notes, so each box and note must
            // appear exactly once, and every singleton at least once.
            var entries = WidgetManager.List();
            check(WidgetManager.Singletons.All(k => entries.Any(e => e.Kind == k)) && entries.Count(e => e.Kind == "box") == S.Boxes.Count
                && entries.Count(e => e.Kind == "note") == S.Notes.Count, "组件管理 lists every singleton, note and 收纳格");

            // ---- notes: status, close (text kept), show (text restored) ----
            var note = NewNote(PlaceMode.Default);
            // The 900 ms wait comes before the entry is listed, because the expected entry name
            // depends on the text typed here.
            note.TestBox.Text = "周五交周报\n第二行";
            await Task.Delay(900);
            // Matching on the Data reference ties the entry to this exact note. Single throws if
            // the note is listed zero times or twice.
            var noteEntry = WidgetManager.List().Single(e => e.Kind == "note" && ReferenceEquals(e.Data, note.Data));
            // Only the first line of the text appears in the name; 第二行 does not.
            check(noteEntry.Name == "便签 · 周五交周报" && noteEntry.Status == "显示中", "note entry shows first-line preview and 显示中");
            WidgetManager.SetVisible(noteEntry, false);
            await Task.Delay(100);
            // Closing keeps the data in S.Notes with Enabled set to false and the text unchanged.
            // Only the window goes away.
            check(note.WasClosed && S.Notes.Contains(noteEntry.Data) && !noteEntry.Data.Enabled && noteEntry.Data.Text.StartsWith("周五交周报"),
                "关闭 hides the note but keeps its text");

            // A closed note stays closed through rebuild (restart).
            Rebuild();
            await Task.Delay(200);
            // After Rebuild, no open NoteWindow refers to the closed note's data, so the disabled
            // flag outlives the window rebuild.
            check(!OpenWindows.OfType<NoteWindow>().Any(w => ReferenceEquals(w.Data, noteEntry.Data)), "a closed note stays hidden after rebuild/restart");

            // Pick up the Dock again after the rebuild.
            dock = OpenWindows.OfType<DockWindow>().FirstOrDefault() ?? dock;

            // The same entry object is reused after the rebuild. Window(entry) then finds the
            // newly opened NoteWindow, whose text comes back from the kept data.
            WidgetManager.SetVisible(noteEntry, true);
            await Task.Delay(200);
            var shown = WidgetManager.Window(noteEntry) as NoteWindow;
            check(shown != null && shown.IsVisible && shown.TestBox.Text.StartsWith("周五交周报"), "显示 restores the note with its text");
            var located = WidgetManager.Locate(noteEntry);
            await Task.Delay(300);
            // Locate must return the very window that SetVisible opened and leave a toast on it.
            check(ReferenceEquals(located, shown) && shown.TestToast != null, "定位 flashes the widget with a toast");

            // 删除便签 wording and cancellation.
            var confirmText = WidgetManager.ConfirmText(noteEntry);
            // The note's confirmation must quote its text, warn that it cannot be recovered
            // (无法恢复), and point to 关闭 as the alternative.
            check(confirmText.Contains("周五交周报") && confirmText.Contains("无法恢复") && confirmText.Contains("关闭"),
                "note delete confirmation names the lost text and points to 关闭");
            bool asked = false;
            // The callback receives the confirmation and answers it. Returning false makes Delete
            // return false and leaves the note in S.Notes; asked proves the prompt was actually
            // consulted.
            check(!WidgetManager.Delete(noteEntry, s => { asked = true; return false; }) && asked && S.Notes.Contains(noteEntry.Data), "cancelling delete keeps the note");
            check(WidgetManager.Delete(noteEntry, s => true) && !S.Notes.Contains(noteEntry.Data), "删除 removes the note permanently");

            // ---- 收纳格: rename refresh, referenced-file survival, persistence, context menu ----
            var tempFile = Path.Combine(Path.GetTempPath(), "cd203-" + Guid.NewGuid().ToString("N") + ".txt");
            // The GUID in the name keeps this file from clashing with existing ones. It stands for
            // a user file that the box only references.
            File.WriteAllText(tempFile, "keep me");
            NewBox();
            // The new box is taken as S.Boxes.Last(), which relies on NewBox appending it.
            var boxData = S.Boxes.Last();
            boxData.Items.Add(tempFile);
            Save();
            var boxEntry = WidgetManager.List().Single(e => e.Kind == "box" && ReferenceEquals(e.Data, boxData));
            // Detail starts with the item count, which is one here: the temp file.
            check(boxEntry.Detail.StartsWith("1 个项目"), "收纳格 entry shows its item count");
            WidgetManager.Rename(boxEntry, "工作资料", false);
            var organizer = (OrganizerWindow)WidgetManager.Window(boxEntry);
            // The open organizer's heading must change at once, without reopening the window.
            check(organizer.TestHeading.EndsWith("工作资料") && boxData.Title == "工作资料", "rename is reflected on the 收纳格 title live");
            var boxDelete = WidgetManager.ConfirmText(boxEntry);
            // The box confirmation names the count of references (1 个项目的引用) and says that
            // originals are not deleted.
            check(boxDelete.Contains("1 个项目的引用") && boxDelete.Contains("原文件和文件夹不会被删除"),
                "收纳格 delete confirmation states only references are removed");
            check(organizer.ContextMenu.Items.OfType<MenuItem>().Any(m => Equals(m.Header, "删除收纳格")), "收纳格 right-click menu offers 删除收纳格");
            WidgetManager.Delete(boxEntry, s => true);
            await Task.Delay(100);
            // After deletion the box is gone and its window is closed, yet the referenced file
            // still exists with its original contents.
            check(!S.Boxes.Contains(boxData) && organizer.WasClosed && File.Exists(tempFile) && File.ReadAllText(tempFile) == "keep me",
                "deleting a 收纳格 never touches the referenced file");
            // The test removes its own temp file, since the box deletion deliberately left it.
            File.Delete(tempFile);

            // ---- clock via 组件管理 "显示", then 删除 keeps the box resettable ----
            bool clockWas = S.Clock;
            // clockWas, read just above, records whether the clock was on, so that state can be
            // restored at the end.
            var clockEntry = WidgetManager.List().Single(e => e.Kind == "clock");
            WidgetManager.SetVisible(clockEntry, true);
            await Task.Delay(150);
            // The entry is listed again so that Visible reflects the state after showing; the
            // earlier entry was taken before it.
            clockEntry = WidgetManager.List().Single(e => e.Kind == "clock");
            check(clockEntry.Visible && WidgetManager.Window(clockEntry) != null, "显示 opens the clock");
            WidgetManager.SetVisible(clockEntry, false);
            await Task.Delay(100);
            // Closing clears S.Clock and the window, but the "clock" key stays in S.Widgets.
            check(!S.Clock && WidgetManager.Window(clockEntry) == null && S.Widgets.ContainsKey("clock"),
                "关闭 hides the clock but keeps its position");
            WidgetManager.Delete(clockEntry, s => true);
            // Delete removes the S.Widgets key, yet List still offers the clock as hidden, because
            // singletons are always listed.
            check(!S.Widgets.ContainsKey("clock") && WidgetManager.List().Any(e => e.Kind == "clock" && !e.Visible),
                "删除 resets the clock's saved data; it can be added again");
            // The clock is reopened only if it was on before the test, and Save persists that
            // restored state.
            if (clockWas) NewWidget("clock", PlaceMode.Default, false);
            Save();

            // ---- settings page: 组件管理 renders and is searchable ----
            var settings = new SettingsWindow(a => { });
            // try/finally closes the settings window and removes the sample notes even if a step
            // throws.
            try
            {
                // Adds a sample note so the manager page has a note row in its snapshot. The
                // finally block finds it again by its 示例便签 prefix.
                NewNote(PlaceMode.Default).TestBox.Text = "示例便签：给设计稿留言";
                await Task.Delay(800);
                settings.Show();
                await Task.Delay(200);
                // Page index 6 is the one rendered and asserted as 组件管理; RefreshManager and
                // UpdateLayout make its rows current before counting.
                settings.TestSelect(6);
                settings.RefreshManager();
                settings.UpdateLayout();
                check(settings.TestCards >= 4 && settings.TestEntries.Count >= 8, "组件管理 page renders its groups");
                Render((FrameworkElement)settings.Content, "settings-widget-manager");
                // Scrolls to the end so the second snapshot covers the lower part of the page.
                settings.TestScrollEnd();
                await Task.Delay(100);
                Render((FrameworkElement)settings.Content, "settings-widget-manager-2");
                // Searching 收纳 must still leave at least one card, so search reaches manager rows.
                settings.TestSearch("收纳");
                settings.UpdateLayout();
                check(settings.TestCards >= 1, "search reaches 组件管理 rows");
                // Dock 显示规则 page: reveal how auto-hide is switched on and off.
                settings.TestSearch("");
                // The search is cleared first so page 2 renders unfiltered in its snapshot.
                settings.TestSelect(2);
                settings.UpdateLayout();
                Render((FrameworkElement)settings.Content, "settings-dock-autohide");
            }
            finally
            {
                settings.Close();
                // ToArray copies the matches first, so deleting windows does not change the
                // sequence being enumerated.
                foreach (var w in OpenWindows.OfType<NoteWindow>().Where(w => w.TestBox.Text.StartsWith("示例便签")).ToArray()) w.Delete(false);
            }

            // ---- Dock 隐藏: overlap detection, hide, reveal, restore, and off ----
            dock = OpenWindows.OfType<DockWindow>().FirstOrDefault();
            // If no Dock is open, the auto-hide checks are skipped, but the default check after
            // the block still runs.
            if (dock != null)
            {
                // was saves the setting so it can be restored once the sequence ends.
                var ah = dock.TestAutoHide();
                bool was = S.DockAutoHide;
                // The app's own windows over the Dock never count as overlap.
                var probe = new Window {
                    WindowStyle = WindowStyle.None, ShowInTaskbar = false, ShowActivated = false, Title = "probe",
                    Left = dock.Left, Top = dock.ShownTop, Width = 200, Height = 80
                };
                // The probe sits at the Dock's shown position and does not take focus, because
                // ShowActivated is false.
                probe.Show();
                await Task.Delay(100);
                var own = new System.Windows.Interop.WindowInteropHelper(probe).Handle;
                // The probe covers the Dock's shown rectangle, yet CandidateOverlaps must ignore
                // it because it is the app's own window.
                check(!ah.CandidateOverlaps(own, ah.ShownRect()), "auto-hide ignores ClearDesk's own windows");
                probe.Close();

                S.DockAutoHide = true;
                // The first TestApply argument is overlap and the second is the pointer at the
                // bottom edge. Each 350 ms wait lets the slide finish before Top is read.
                ah.TestApply(true, false);
                await Task.Delay(350);
                // Hidden means the Dock's Top is at or below the primary screen height.
                check(ah.Hidden && dock.Top >= SystemParameters.PrimaryScreenHeight, "overlapped Dock slides below the screen");
                ah.TestApply(true, true); // pointer parked on the bottom edge strip
                await Task.Delay(350);
                // Revealed means Top is within one unit of ShownTop.
                check(!ah.Hidden && Math.Abs(dock.Top - dock.ShownTop) < 1, "pointer at the bottom edge reveals the Dock");
                ah.TestApply(true, false);
                await Task.Delay(350);
                // The Dock is hidden again first, so this step shows that the end of the overlap
                // alone brings it back.
                ah.TestApply(false, false); // overlap gone
                await Task.Delay(350);
                check(!ah.Hidden && Math.Abs(dock.Top - dock.ShownTop) < 1, "Dock returns when the overlap ends");
                S.DockAutoHide = false;
                ah.TestApply(true, false);
                // With the setting off, an overlap does not hide the Dock. This is checked at
                // once, with no wait.
                check(!ah.Hidden, "setting off never hides the Dock");
                S.DockAutoHide = was;
            }
            // A fresh Settings shows the default, independent of the value restored above.
            check(!new Settings().DockAutoHide, "窗口遮挡时自动隐藏 defaults to off");
        }
    }
}
