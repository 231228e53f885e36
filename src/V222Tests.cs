/*
 * Checks a WPF desktop-widget program through a check(condition, message) callback. Rules runs
 * pure checks on static helpers for positions, the dock and widget look metrics. Run opens real
 * windows and works against the shared settings object Program.S, its config file and a temporary
 * ToolStore.TestRoot folder. Its live sections run in a fixed order: placement, live blur and
 * dock, look and backgrounds, multi-instance widgets, then optional screenshots. A restart is
 * simulated by round-tripping Program.S through JavaScriptSerializer, putting the copied entries
 * back and reopening the widget; short delays let layout and deferred work finish before each
 * assertion.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Effects;

namespace ClearDesk
{
    // Tests: every widget kind keeps its own place across a save/restart, widgets stay
    // reachable across monitor layouts, the 底部固定应用栏 rebuilds only when its content
    // changes and timed auto‑hide comes back delayed, the live blur window stays directly
    // behind its own widget through z‑order changes, widgets can be displayed without a
    // frame, and every widget can take a custom background picture.
    internal static class V222Tests
    {
        // Pure rules.
        internal static void Rules(Action<bool,string> check)
        {
            // The three rule groups only call static helpers and report each assertion through the
            // callback, so a failed assertion is reported rather than thrown by this code and
            // later groups still run.
            PositionRules(check);
            DockRules(check);
            LookRules(check);
        }

        /// <summary>
        /// Monitor rectangles are in the same units as the tested points; a point counts as
        /// reachable when it lies on any rectangle in the list.
        /// </summary>
        private static void PositionRules(Action<bool,string> check)
        {
            // Two monitors: a 1920×1080 primary at the origin and a 1280×1024 screen to its left
            // covering x from -1280 to 0. For example, (-900,200) lies on the left screen and
            // (10,5) sits in the primary's top corner.
            var wide = new[]{ new Rect(0,0,1920,1080), new Rect(-1280,0,1280,1024) };
            // Any widget that is fully on ANY monitor keeps its saved place — left of the
            // primary, and in the taskbar strip too.
            check(PositionGuard.Reachable(new Point(100,100), wide)
                  && PositionGuard.Reachable(new Point(-900,200), wide)
                  && PositionGuard.Reachable(new Point(10,5), wide),
                "position: widgets on any monitor (also left of the primary, also in the taskbar strip) are reachable");
            // (5000,100) is right of both screens. (100,1200) is below the primary's 1080 bottom
            // and outside the left screen's x range. A NaN coordinate must also count as
            // unreachable.
            check(!PositionGuard.Reachable(new Point(5000,100), wide)
                  && !PositionGuard.Reachable(new Point(double.NaN,0), wide)
                  && !PositionGuard.Reachable(new Point(100,1200), wide),
                "position: widgets outside every monitor are not reachable");
            // Only moves the system makes while settling are kept out of the settings.
            check(PositionGuard.IsSystemMove(false,false,true)
                  && !PositionGuard.IsSystemMove(true,false,true)
                  && !PositionGuard.IsSystemMove(false,true,true)
                  && !PositionGuard.IsSystemMove(false,false,false),
                "position: only moves the system makes while settling are kept out of the settings");
            // A move caused by a screen change is taken back to the saved place; anything
            // unusable is left alone.
            var back = PositionGuard.Reassert(new Point(400,300), new Point(700,300), wide);
            // Reassert takes the saved place, the current place and the monitors. A 300 px nudge
            // returns the saved (400,300). A 0.2 px difference returns no value, so tiny drifts
            // are not treated as moves. A saved place at x 9000, off every monitor, also returns
            // no value.
            check(back.HasValue && back.Value.X==400 && back.Value.Y==300
                  && !PositionGuard.Reassert(new Point(400,300), new Point(400.2,300), wide).HasValue
                  && !PositionGuard.Reassert(new Point(9000,300), new Point(700,300), wide).HasValue,
                "position: a nudged widget goes back to its saved place; an unusable saved place is left alone");
        }

        /// <summary>
        /// The dock checks cover the rebuild signature, which must depend on the pin list and its
        /// order, and the auto-hide delay rule.
        /// </summary>
        private static void DockRules(Action<bool,string> check)
        {
            // The two entries differ only in PinPath; the paths never have to exist, because
            // Signature is only compared, never resolved.
            var a = new DockEntry{ PinPath = @"C:\a.lnk" };
            var b = new DockEntry{ PinPath = @"C:\b.lnk" };
            // Same entries in the same order give equal signatures; reversing the order or
            // dropping an entry must change it.
            check(DockWindow.Signature(new[]{a,b}) == DockWindow.Signature(new[]{a,b})
                  && DockWindow.Signature(new[]{a,b}) != DockWindow.Signature(new[]{b,a})
                  && DockWindow.Signature(new[]{a}) != DockWindow.Signature(new[]{a,b}),
                "dock: the rebuild signature changes with the shown apps and their order only");
            // Timed auto-hide: coming back is delayed; hiding and the pointer peek are immediate.
            check(DockAutoHide.ShouldDelayShow(false,true,true,false)
                  && !DockAutoHide.ShouldDelayShow(true,true,true,false)
                  && !DockAutoHide.ShouldDelayShow(false,false,true,false)
                  && !DockAutoHide.ShouldDelayShow(false,true,true,true)
                  && !DockAutoHide.ShouldDelayShow(false,true,false,false),
                "dock: coming back from auto-hide is delayed; hiding and pointer peeks are immediate");
        }

        // ── Live ──────────────────────────────────────────────────────────────
        private static string TempDir(string name)
        {
            // The name is "cd222-", the caller's name, a dash and the first 8 hex digits of a new
            // Guid ("N" format has no hyphens), so repeated runs get separate folders.
            string d = Path.Combine(Path.GetTempPath(), "cd222-" + name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            // CreateDirectory does nothing if the folder already exists, so the call is harmless
            // either way.
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>
        /// Runs the live sections one after another; each depends on the Program.S state the
        /// earlier ones leave, such as the clock entry reset to (200,300) by PositionRun.
        /// </summary>
        internal static async Task Run(Action<bool,string> check)
        {
            // All tool data for this run lives under this temporary folder, which finally deletes.
            string root = TempDir("win");
            // The previous root is kept so finally can put it back even if a section throws.
            string oldRoot = ToolStore.TestRoot;
            ToolStore.TestRoot = root;
            // Shared with every section; sections add the windows they open and remove the ones
            // they close, so finally closes what is still open.
            var opened = new List<GlassWindow>();
            try
            {
                // Awaited in sequence on the calling thread, so no two sections touch windows or
                // Program.S at the same time.
                await PositionRun(check, opened);
                await BackdropRun(check, opened);
                await LookRun(check, opened, root);
                await MultiRun(check, opened, root);
                // Shots returns at once unless CD_SHOT_DIR names an existing folder.
                await Shots(opened);
            }
            finally
            {
                // A Close that throws is swallowed, so one broken window cannot keep the others
                // open or skip restoring the root.
                foreach (var win in opened) { try { win.Close(); } catch { } }
                // Restored before the delete, so the program is pointed back at its previous root
                // even if the folder cannot be removed.
                ToolStore.TestRoot = oldRoot;
                // Recursive delete; a failure, for example a file still held open, is ignored.
                try { Directory.Delete(root, true); } catch { }
            }
        }

        /// <summary>
        /// Returns a newly opened widget of the kind with its stored settings removed, under the id
        /// the first open assigned.
        /// </summary>
        private static GlassWindow Fresh(string kind)
        {
            // Open it properly first (so a tool widget has its instance), note its id,
            // close it, forget its settings, then open a second one.
            var first = Program.NewWidget(kind, PlaceMode.Default, apply: false);
            // ExportName is the id the widget is stored under; for multi-instance tool kinds it
            // can differ from the kind name.
            string id = first.ExportName; first.Close();
            // Tool widgets are also switched off in ToolWidgets, not only removed from
            // Program.S.Widgets.
            if (ToolWidgets.IsTool(id)) ToolWidgets.Set(id, false);
            Program.S.Widgets.Remove(id);
            // Reopened by id rather than kind, so a multi-instance kind gets the same id back
            // instead of a new numbered one.
            return Program.NewWidget(id, PlaceMode.Default, apply: true);
        }

        /// <summary>
        /// Covers placement across a save and restart, right-click placement, off-screen saved
        /// places, and moves made while displays settle.
        /// </summary>
        private static async Task PositionRun(Action<bool,string> check, List<GlassWindow> opened)
        {
            // Every widget kind: place it, save, rebuild from the saved settings — the
            // same place.
            string[] kinds = WidgetCatalog.Kinds.Select(k => k.Key)
                .Where(k => k != "note" && k != "box" && k != "music").ToArray();
            // Failures are collected so one check reports every failing kind with its actual and
            // expected place.
            var problems = new List<string>();
            // seed varies the test point per kind.
            int seed = 0;
            // Filled later from a clock window and used to convert a DIP point into device pixels.
            System.Windows.DpiScale dpi;
            Rect work;
            foreach (var kind in kinds)
            {
                var w = Fresh(kind);
                opened.Add(w);
                // Worked points: seed 0 gives (60,140); seed 1 gives x 60+53+0.5 = 113.5, y 171;
                // seed 3 gives x 60+159+0.5 = 219.5, y 233. x repeats every 5 kinds and y every 7.
                double x = 60 + (seed % 5) * 53 + 0.5 * (seed % 2), y = 140 + (seed % 7) * 31;
                seed++;
                w.PlaceAt(new Point(x, y));
                // Save writes the settings; the serializer round trip below then builds a separate
                // Settings object that shares nothing with the live one.
                Program.Save();
                var ser = new System.Web.Script.Serialization.JavaScriptSerializer();
                // Only values that survive JSON serialization reach onDisk, as they would after a
                // restart.
                var onDisk = ser.Deserialize<Settings>(ser.Serialize(Program.S));
                // Removed from opened once closed, so finally does not close it again.
                w.Close(); opened.Remove(w);
                BoxData stored;
                // A kind with no saved entry is listed as "(not saved)" and skipped, since there
                // is nothing to rebuild from.
                if (!onDisk.Widgets.TryGetValue(w.ExportName, out stored)) { problems.Add(kind + " (not saved)"); continue; }
                // The live entry is replaced by the round-tripped copy, so the reopened widget can
                // only use saved values.
                Program.S.Widgets[w.ExportName] = stored;
                var back = Program.NewWidget(w.ExportName, PlaceMode.Default, apply: true);
                opened.Add(back);
                // Both the window's Left/Top and its state's X/Y must be within 0.5 of the placed
                // point; with the half-pixel points above, a value rounded to a whole pixel still
                // passes.
                if (Math.Abs(back.Left - x) > 0.5 || Math.Abs(back.Top - y) > 0.5 || Math.Abs(back.TestState.X - x) > 0.5 || Math.Abs(back.TestState.Y - y) > 0.5)
                    problems.Add(kind + " " + back.Left + "," + back.Top + " != " + x + "," + y);
            }
            // The message lists the number of kinds tried and, on failure, every mismatch.
            check(problems.Count == 0, "position: every widget kind keeps its place across save → restart (" + kinds.Length + " kinds)" + (problems.Count > 0 ? ": " + string.Join("; ", problems) : ""));

            // Placed at the spot right-clicked, a widget is saved with that place right
            // away (not only when the widget is eventually moved) — so a right-click
            // placement of a 全局组件 survives a restart that happens before any drag.
            var dpiWin = Fresh("clock");
            // The DPI comes from a throwaway clock window, closed straight away.
            dpi = VisualTreeHelper.GetDpi(dpiWin); dpiWin.Close();
            // The work area is in device-independent units, so it is scaled by the DPI below.
            work = SystemParameters.WorkArea;
            // Records a right-click in device pixels. At 150% scaling with the work area at (0,0),
            // the point is (int)(333*1.5) = 499, (int)(222*1.5) = 333. NowMs stamps it as recent.
            WidgetPlacement.Record((int)((work.Left + 333) * dpi.DpiScaleX), (int)((work.Top + 222) * dpi.DpiScaleY), WidgetPlacement.NowMs());
            // apply: false, and no Program.Save follows, so the file read below shows whether
            // placement itself wrote the entry.
            var placed = Program.NewWidget("clock", PlaceMode.LastRightClick, apply: false);
            opened.Add(placed);
            // Reads the real config file rather than serializing Program.S, because the check is
            // about what is already on disk.
            var onDisk2 = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Settings>(File.ReadAllText(Program.Config));
            BoxData d; bool saved = onDisk2.Widgets.TryGetValue("clock", out d);
            // The saved X/Y must match the window's Left/Top within half a unit.
            check(saved && Math.Abs(d.X - placed.Left) < 0.5 && Math.Abs(d.Y - placed.Top) < 0.5,
                "position: a widget placed at the right-click spot is on disk right away (" + Math.Round(placed.Left) + "," + Math.Round(placed.Top) + ")");
            // Clears the recorded click before the next widget opens, then closes the placed
            // clock.
            WidgetPlacement.Forget(); placed.Close(); opened.Remove(placed);

            // Off-every-monitor position: shown where it fits for this session, but the
            // saved place is NOT overwritten.
            Program.S.Widgets["clock"].X = -9000; Program.S.Widgets["clock"].Y = -9000;
            // Opens the clock with its saved place at (-9000,-9000), which is off every monitor.
            var drag = Program.NewWidget("clock", PlaceMode.Default, apply: false);
            opened.Add(drag);
            // Saving now must still write -9000, because only the on-screen display was rescued.
            Program.Save();
            var onDisk3 = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Settings>(File.ReadAllText(Program.Config));
            // The window must have been moved above -500 on both axes while the file keeps -9000.
            check(drag.Left > -500 && drag.Top > -500 && onDisk3.Widgets["clock"].X == -9000 && onDisk3.Widgets["clock"].Y == -9000,
                "position: an off-screen saved position is only rescued visually; the saved place stays until the user moves the widget");
            drag.Close(); opened.Remove(drag);
            // An on-screen saved place is set so later clock windows open somewhere usable.
            Program.S.Widgets["clock"].X = 200; Program.S.Widgets["clock"].Y = 300;

            // A position change caused by the screens settling must take the widget back
            // to its saved place and leave the saved place alone: a move while "settling"
            // is reported is not recorded, the restore puts the widget back, and an
            // ordinary move a moment later is saved.
            var settleWin = Program.NewWidget("clock", PlaceMode.Default, apply: false);
            opened.Add(settleWin);
            // Lets the window finish opening before its position is read as the reference.
            await Task.Delay(100);
            double sx = settleWin.Left, sy = settleWin.Top;
            // Marks a display change as in progress before the nudge, so the move that follows
            // counts as a system move.
            settleWin.NoteSystemChange();
            settleWin.Left = sx + 160; settleWin.Top = sy + 90;   // the system nudges it
            // Short enough to land before the restore, long enough for a recording to have
            // happened.
            await Task.Delay(150);
            // The saved state must still hold the place from before the nudge.
            check(Math.Abs(settleWin.TestState.X - sx) < 0.5 && Math.Abs(settleWin.TestState.Y - sy) < 0.5,
                "position: a nudge during a display change is not written to the saved position");
            // Polls every 100 ms, up to 60 times (about 6 s), until at least one position restore
            // is counted.
            for (int i = 0; i < 60 && settleWin.PositionRestores == 0; i++) await Task.Delay(100);
            check(settleWin.PositionRestores >= 1 && Math.Abs(settleWin.Left - sx) < 0.5 && Math.Abs(settleWin.Top - sy) < 0.5,
                "position: the widget is put back where it was saved after the display change settled (" + Math.Round(settleWin.Left) + "," + Math.Round(settleWin.Top) + ")");
            // An ordinary move after the settling period, 40 and 25 units away.
            settleWin.Left = sx + 40; settleWin.Top = sy + 25;   // a normal move, long after
            await Task.Delay(100);
            // This move must reach the saved state within 100 ms.
            check(Math.Abs(settleWin.TestState.X - (sx + 40)) < 0.5 && Math.Abs(settleWin.TestState.Y - (sy + 25)) < 0.5,
                "position: a normal move is still saved");
        }

        /// <summary>
        /// Pure checks of the size and look formulas in WidgetLook.
        /// </summary>
        private static void LookRules(Action<bool,string> check)
        {
            // The content scale is the smaller size ratio, between 0.6 and 4.
            check(Math.Abs(WidgetLook.ContentScale(640, 640, 320, 320, 0.6, 4) - 2) < 1e-9
                  && Math.Abs(WidgetLook.ContentScale(320, 960, 320, 320, 0.6, 4) - 1) < 1e-9
                  && WidgetLook.ContentScale(5000, 5000, 320, 320, 0.6, 4) == 4
                  && WidgetLook.ContentScale(10, 10, 320, 320, 0.6, 4) == 0.6
                  && WidgetLook.ContentScale(0, 0, 320, 320, 0.6, 4) == 1
                  && WidgetLook.ContentScale(100, 100, 0, 0, 0.6, 4) == 1,
                "metrics: the content scale is the smaller size ratio and stays within 0.6–4");
            // Outer padding smoothly uses the extra space.
            check(WidgetLook.EdgeFactor(0, 0, 320, 320) == 1
                  && Math.Abs(WidgetLook.EdgeFactor(0, 320, 320, 320) - 1.5) < 1e-9
                  && WidgetLook.EdgeFactor(5000, 0, 320, 320) == 2
                  && WidgetLook.EdgeFactor(-50, -50, 320, 320) == 1
                  && WidgetLook.EdgeFactor(10, 10, 0, 0) == 1,
                "metrics: outer padding grows with spare room, between 1× and 2×");
            // Padding is 20 at the default shape, never above 40.
            check(WidgetLook.Pad(1.0) == 20 && WidgetLook.Pad(1.5) == 30 && WidgetLook.Pad(9) == 40 && WidgetLook.Pad(0.2) == 20,
                "metrics: padding is 20 at the default shape and never above 40");
            // Gaps between pieces grow with spare height, at most 3×.
            check(WidgetLook.Gap(10, 0, 320, 3) == 10 && Math.Abs(WidgetLook.Gap(10, 160, 320, 3) - 16) < 1e-9
                  && WidgetLook.Gap(10, 99999, 320, 3) == 30 && WidgetLook.Gap(10, -50, 320, 3) == 10,
                "metrics: gaps between blocks grow with spare height, at most 3×");
            // Background fits.
            check(WidgetLook.NormalizeFit("contain") == "contain" && WidgetLook.NormalizeFit("zzz") == "cover" && WidgetLook.NormalizeFit(null) == "cover"
                  && WidgetLook.StretchFor("stretch") == Stretch.Fill && WidgetLook.StretchFor("contain") == Stretch.Uniform && WidgetLook.StretchFor("cover") == Stretch.UniformToFill,
                "background: fit modes map to stretch modes; unknown values fall back to 'cover'");
            // Opacity: 0 is raised to 0.05, 3 is capped at 1, NaN becomes 1. Dimming: -1 becomes
            // 0, 5 is capped at 0.85, NaN becomes 0.25.
            check(WidgetLook.ClampOpacity(0) == 0.05 && WidgetLook.ClampOpacity(3) == 1 && WidgetLook.ClampOpacity(double.NaN) == 1
                  && WidgetLook.ClampDim(-1) == 0 && WidgetLook.ClampDim(5) == 0.85 && WidgetLook.ClampDim(double.NaN) == 0.25,
                "background: opacity and dimming are clamped");
        }

        /// <summary>
        /// Writes a w×h opaque PNG in Bgra32 and returns its path, so calls can be used inline.
        /// </summary>
        private static string WritePng(string path, int w, int h, byte b, byte g, byte r)
        {
            // Four bytes per pixel in B, G, R, A order.
            var pixels = new byte[w * h * 4];
            // i/4 is the pixel index and %w its column, so blue ramps across each row: in a
            // 400-wide picture, column 200 gets b + 20.
            for (int i = 0; i < pixels.Length; i += 4) { pixels[i] = (byte)(b + (i / 4 % w) * 40 / w); pixels[i + 1] = g; pixels[i + 2] = r; pixels[i + 3] = 255; }
            var enc = new PngBitmapEncoder();
            // Stride w*4 matches Bgra32 rows with no padding; 96 DPI keeps pixel and DIP sizes
            // equal.
            enc.Frames.Add(BitmapFrame.Create(BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, pixels, w * 4)));
            // The stream is disposed, so the file is complete and closed before the path is
            // returned.
            using (var fs = File.Create(path)) enc.Save(fs);
            return path;
        }

        /// <summary>
        /// Renders one element at 96 DPI, sized to its actual size rounded up.
        /// </summary>
        private static BitmapSource Render(FrameworkElement el)
        {
            // Forces layout first, so ActualWidth/ActualHeight reflect any change just made.
            el.UpdateLayout();
            // Math.Max(1, …) keeps the size at least 1×1, since a zero bitmap size is not valid.
            var rtb = new RenderTargetBitmap(Math.Max(1, (int)Math.Ceiling(el.ActualWidth)), Math.Max(1, (int)Math.Ceiling(el.ActualHeight)), 96, 96, PixelFormats.Pbgra32);
            rtb.Render(el);
            return rtb;
        }

        // Render a whole widget the way it is shown (VisualBrush of its content), sized
        // to the window.
        private static BitmapSource RenderWindow(GlassWindow w)
        {
            // The window's Content is the element that is drawn.
            var el = (FrameworkElement)w.Content;
            el.UpdateLayout();
            // Window size rounded up, at least 1 pixel each way.
            int pw = Math.Max(1, (int)Math.Ceiling(w.ActualWidth)), ph = Math.Max(1, (int)Math.Ceiling(w.ActualHeight));
            var dv = new DrawingVisual();
            using (var dc = dv.RenderOpen())
                dc.DrawRectangle(new VisualBrush(el) { Stretch = Stretch.Fill }, null, new Rect(0, 0, pw, ph));
            var rtb = new RenderTargetBitmap(pw, ph, 96, 96, PixelFormats.Pbgra32);
            rtb.Render(dv);
            return rtb;
        }

        /// <summary>
        /// Returns the alpha of one pixel; coordinates outside the bitmap are clamped to its
        /// nearest edge pixel.
        /// </summary>
        private static int AlphaAt(BitmapSource bmp, int x, int y)
        {
            var px = new byte[4];
            // A 1×1 rectangle copied into a 4-byte buffer with stride 4.
            bmp.CopyPixels(new Int32Rect(Math.Max(0, Math.Min(bmp.PixelWidth - 1, x)), Math.Max(0, Math.Min(bmp.PixelHeight - 1, y)), 1, 1), px, 4, 0);
            // Byte 3 is alpha in both Bgra32 and Pbgra32.
            return px[3];
        }

        // Painted pixels within 6 px of the edges.
        private static int RingPixels(BitmapSource bmp)
        {
            // Counts pixels in a 6-pixel border whose alpha is above 8, so near-transparent
            // antialiasing is ignored.
            int n = 0, w = bmp.PixelWidth, h = bmp.PixelHeight;
            // The whole bitmap is copied once rather than per pixel.
            var px = new byte[w * h * 4];
            bmp.CopyPixels(px, w * 4, 0);
            // For a 100×50 bitmap the ring holds at most 5000 − 88×38 = 1656 pixels.
            for (int y = 0; y < h; y++) for (int x = 0; x < w; x++)
                if ((x < 6 || y < 6 || x >= w - 6 || y >= h - 6) && px[(y * w + x) * 4 + 3] > 8) n++;
            return n;
        }

        // Alpha of the pixel at the center of the picture.
        private static int CenterAlpha(BitmapSource bmp) => AlphaAt(bmp, bmp.PixelWidth / 2, bmp.PixelHeight / 2);

        /// <summary>
        /// Covers the look menu items, frameless mode, text shadow, custom background pictures on
        /// several window types, and edge padding.
        /// </summary>
        private static async Task LookRun(Action<bool,string> check, List<GlassWindow> opened, string root)
        {
            // A clock with no stored settings; later checks read its saved entry under the id
            // "clock".
            var clock = Fresh("clock"); opened.Add(clock);
            // Collects the string headers of the top-level context menu items; items whose header
            // is not a string are skipped.
            Func<GlassWindow,string[]> heads = w => w.ContextMenu.Items.OfType<MenuItem>().Select(m => m.Header as string).Where(t => t != null).ToArray();
            // All three menu headers must be present on the clock.
            check(heads(clock).Contains("自定义背景") && heads(clock).Contains("无边框 / 透明背景") && heads(clock).Contains("文字阴影（无边框时）"),
                "look: the widget menu has 自定义背景 and 无边框 / 透明背景");

            // The same options on other widgets: performance and calendar.
            var perfm = Fresh("performance"); opened.Add(perfm);
            // A calendar with no stored settings; it is checked only for its menu here.
            var calMenu = Fresh("calendar"); opened.Add(calMenu);
            check(heads(perfm).Contains("无边框 / 透明背景") && heads(calMenu).Contains("自定义背景"),
                "look: the same options are on the other widgets (performance, calendar)");

            // ── Frameless ───────────────────────────────────────────────────────
            clock.TestMaterial("liquid"); clock.SetLocked(false);
            // Waits for the material and lock change to render before the frame is captured.
            await Task.Delay(150);
            var framedPic = Render(clock.TestFrame);
            // With the glass frame, more than 100 pixels of the outer ring are painted.
            check(RingPixels(framedPic) > 100, "frameless: with the glass frame the outer ring is painted (" + RingPixels(framedPic) + " px)");

            // Frameless is switched on, then rendering is given time to catch up.
            clock.SetFrameless(true); await Task.Delay(150);
            var framelessPic = Render(clock.TestFrame);
            // Three conditions: fewer than 1500 ring pixels, leaving room for content overhang;
            // the surface collapsed; and a zero border.
            check(RingPixels(framelessPic) < 1500 && clock.TestSurface.Visibility == Visibility.Collapsed && clock.TestFrame.BorderThickness.Left == 0,
                "frameless: no panel, no border — the outer ring holds no frame (the glass frame paints ~5900 px; only the overhang of a long weekday name such as Wednesday, ~100 px, may touch it) (" + RingPixels(framelessPic) + " px)");
            // Frameless mode puts an effect on the layout for readability.
            check(!ReferenceEquals(clock.TestLayout.Effect, null), "frameless: the content gets a soft text shadow for readability");
            // Empty areas still get the pointer (so the widget can be dragged / right-clicked).
            var hit = VisualTreeHelper.HitTest((FrameworkElement)clock.Content, new Point(6, clock.ActualHeight / 2));
            // A hit 6 px from the left edge at mid-height must find an element, so empty parts can
            // still be grabbed.
            check(hit != null, "frameless: empty areas still receive the pointer, so the widget can be dragged / right-clicked");
            // Shadow off must clear the effect completely.
            clock.SetTextShadow(false);
            check(clock.TestLayout.Effect == null, "frameless: the text shadow can be switched off");
            // Switched back on so the saved entry below has NoTextShadow false.
            clock.SetTextShadow(true);

            // Lock also works without the glass frame.
            clock.SetLocked(true);
            // Locking must not clear frameless.
            check(clock.IsLocked && clock.IsFrameless, "frameless: lock works the same");
            // Unlocked again so the saved entry is not locked.
            clock.SetLocked(false);

            // The option belongs to the widget's settings and survives a restart.
            var ser = new System.Web.Script.Serialization.JavaScriptSerializer();
            // A detached copy of the settings, as a restart would read them.
            var saved = ser.Deserialize<Settings>(ser.Serialize(Program.S));
            check(saved.Widgets["clock"].Frameless && !saved.Widgets["clock"].NoTextShadow, "frameless: the option is saved with the widget");
            // The clock is closed and dropped from opened before its entry is replaced.
            clock.Close(); opened.Remove(clock);
            // The live entry is replaced with the copy before reopening.
            Program.S.Widgets["clock"] = saved.Widgets["clock"];
            var again = Program.NewWidget("clock", PlaceMode.Default, apply: false); opened.Add(again);
            await Task.Delay(150);
            // The reopened clock must be frameless, with a ring under the same 1500-pixel limit.
            check(again.IsFrameless && RingPixels(Render(again.TestFrame)) < 1500, "frameless: restored after a restart");
            again.SetFrameless(false); await Task.Delay(100);
            // Turning frameless off must repaint the ring and show the surface again.
            check(RingPixels(Render(again.TestFrame)) > 100 && again.TestSurface.Visibility == Visibility.Visible, "frameless: switching it off brings the frame back");

            // ── Custom background picture ───────────────────────────────────────
            string pics = Path.Combine(root, "bgpics"); Directory.CreateDirectory(pics);
            // The file name uses CJK characters and a space to exercise non-ASCII paths. Arguments
            // are b, g, r, so red dominates.
            string red = WritePng(Path.Combine(pics, "中文 背景.png"), 400, 200, 30, 40, 220);
            // A 300×300 picture whose dominant channel is blue.
            string blue = WritePng(Path.Combine(pics, "blue.png"), 300, 300, 220, 60, 30);
            // The performance widget opened above carries the background checks.
            var w = perfm;
            // Frameless first, so the picture is checked without the glass panel.
            w.SetFrameless(true); await Task.Delay(100);
            // SetBackgroundFile reports success as a bool.
            check(w.SetBackgroundFile(red) && w.HasBackgroundImage, "background: a picture file (Chinese name) becomes the widget background");
            // BgImage holds a name relative to WidgetLook.Folder, not the source path.
            string rel = w.TestState.BgImage, stored = Path.Combine(WidgetLook.Folder, rel);
            // The stored copy must exist, be recognized as stored, and its name must differ from
            // the source path.
            check(File.Exists(stored) && WidgetLook.IsStored(stored) && rel != red, "background: the picture is copied into ClearDesk's data folder (" + rel + ")");
            await Task.Delay(150);
            var pic = Render(w.TestFrame);
            // Center alpha above 200 means the picture shows; alpha below 20 at (1,1) means the
            // corner is clipped round.
            check(CenterAlpha(pic) > 200 && RingPixels(pic) > 0 && AlphaAt(pic, 1, 1) < 20, "background + frameless: the picture is shown with rounded corners, without a panel (center alpha " + CenterAlpha(pic) + ")");

            // Scaling: the picture follows the widget's size.
            double w0 = w.ActualWidth;
            // 1.8 times the default size on both axes; the last argument is false.
            w.SetCustomSize(w.DefaultWidth * 1.8, w.DefaultHeight * 1.8, false);
            // Forces layout after the wait so the sizes below are current.
            await Task.Delay(150); w.UpdateLayout();
            // The root's size is the area the picture must fill.
            double rw = w.TestRoot.ActualWidth, rh = w.TestRoot.ActualHeight;
            // The window must have grown past 1.5 times its old width, and the image must match
            // the root within 1 unit.
            check(w.ActualWidth > w0 * 1.5 && Math.Abs(w.TestBackgroundImage.ActualWidth - rw) < 1 && Math.Abs(w.TestBackgroundImage.ActualHeight - rh) < 1,
                "background: the picture scales with the widget (" + Math.Round(w.TestBackgroundImage.ActualWidth) + "x" + Math.Round(w.TestBackgroundImage.ActualHeight) + " for " + Math.Round(rw) + "x" + Math.Round(rh) + ")");
            // Fit mode, opacity, dimming.
            w.SetBackgroundFit("contain");
            // Both the brush stretch and the saved fit value are checked.
            check(w.TestBackgroundBrush.Stretch == Stretch.Uniform && w.TestState.BgFit == "contain", "background: fit mode 适应");
            w.SetBackgroundFit("stretch");
            check(w.TestBackgroundBrush.Stretch == Stretch.Fill, "background: fit mode 拉伸");
            // Set back to cover, the fit the later checks assume.
            w.SetBackgroundFit("cover");
            // 0.6 dimming should give an overlay alpha of 0.6 × 255 = 153.
            w.SetBackgroundOpacity(0.4); w.SetBackgroundDim(0.6);
            // The dimming overlay is read as the second child of the image's parent panel, a
            // Border with a solid brush.
            check(Math.Abs(w.TestBackgroundImage.Opacity - 0.4) < 0.001 &&
                  ((SolidColorBrush)((Border)((Panel)w.TestBackgroundImage.Parent).Children[1]).Background).Color.A == (byte)Math.Round(153.0),
                "background: opacity and dimming apply");

            // Each widget has its own picture; the original can be deleted afterwards.
            var cal = Fresh("calendar"); opened.Add(cal);
            // The calendar gets the blue picture, a different source from the performance
            // widget's.
            cal.SetBackgroundFile(blue);
            // Two different stored names must exist side by side in the data folder.
            check(cal.TestState.BgImage != w.TestState.BgImage && File.Exists(Path.Combine(WidgetLook.Folder, w.TestState.BgImage)) && File.Exists(Path.Combine(WidgetLook.Folder, cal.TestState.BgImage)),
                "background: every widget keeps its own picture");
            // The source is deleted; the restart check below must work from the stored copy alone.
            File.Delete(red);

            // Locked, frameless + background: position, size, look and picture survive a restart.
            w.SetLocked(true);
            // A snapshot taken while locked, frameless, resized and with opacity 0.4.
            var saved2 = ser.Deserialize<Settings>(ser.Serialize(Program.S));
            w.Close(); opened.Remove(w);
            // Only the performance entry is replaced before the widget is reopened.
            Program.S.Widgets["performance"] = saved2.Widgets["performance"];
            var backW = Program.NewWidget("performance", PlaceMode.Default, apply: false); opened.Add(backW);
            // Gives the reopened widget time to load its picture.
            await Task.Delay(200);
            // CustomW above 0 comes from the 1.8× resize made before the snapshot.
            check(backW.HasBackgroundImage && backW.IsLocked && backW.IsFrameless && Math.Abs(backW.TestState.BgOpacity - 0.4) < 0.001 && backW.TestState.CustomW > 0,
                "background: restored after a restart (original file deleted, locked, own size, opacity)");
            // Choosing another picture removes the old copy from the data folder.
            string oldStored = Path.Combine(WidgetLook.Folder, backW.TestState.BgImage);
            // The restored widget is locked; it is unlocked before its picture is changed.
            backW.SetLocked(false);
            backW.SetBackgroundFile(blue);
            // The old stored copy must be gone once another picture is chosen.
            check(!File.Exists(oldStored) && backW.HasBackgroundImage, "background: choosing another picture removes the old copy");
            // Removing the background deletes the copy as well; other widgets keep theirs.
            string secondFile = Path.Combine(WidgetLook.Folder, backW.TestState.BgImage);
            // A short wait before checking the deletion.
            backW.ClearBackground(); await Task.Delay(50);
            // The state must hold an empty name, and the calendar's copy must remain.
            check(!File.Exists(secondFile) && !backW.HasBackgroundImage && backW.TestState.BgImage == "" && File.Exists(Path.Combine(WidgetLook.Folder, cal.TestState.BgImage)),
                "background: removing it deletes the copy and nothing else");

            // Dropping picture files onto a widget.
            var dropData = new System.Windows.DataObject(DataFormats.FileDrop, new[] { red, blue });
            // The red source was deleted above, so blue is the first usable file and the drop must
            // still succeed.
            check(cal.DropBackground(dropData) && cal.HasBackgroundImage, "background: dropping picture files sets the background (first usable file)");
            // A non-picture is refused and the current background stays.
            string txt = Path.Combine(pics, "note.txt"); File.WriteAllText(txt, "x");
            // The current name is kept to prove a refusal leaves it unchanged.
            string before = cal.TestState.BgImage;
            // The text file must be refused both through SetBackgroundFile and through a file
            // drop.
            check(!cal.SetBackgroundFile(txt) && cal.TestState.BgImage == before
                  && !cal.DropBackground(new System.Windows.DataObject(DataFormats.FileDrop, new[] { txt })),
                "background: a non-picture is refused and the current background stays");
            // A .png whose content does not decode must not throw and must leave the
            // current background alone.
            File.WriteAllBytes(Path.Combine(pics, "broken.png"), new byte[] { 1, 2, 3, 4, 5 });
            // The "broken.png" written above holds just five bytes, so it cannot decode as an
            // image.
            bool threw = false, setRight = false; string pastedOver = cal.TestState.BgImage;
            // Any exception is caught and recorded, so the check can require that none escaped.
            try { setRight = cal.SetBackgroundFile(Path.Combine(pics, "broken.png")); } catch { threw = true; }
            // No exception, a false result and the same stored picture are all required.
            check(!threw && !setRight && cal.TestState.BgImage == pastedOver,
                "background: a broken picture file is refused without an error and the current background stays");
            // A raw image with no file (drag from a browser) is stored as a PNG.
            var img = BitmapSource.Create(40, 30, 96, 96, PixelFormats.Bgra32, null, new byte[40 * 30 * 4], 160);
            // A 40×30 Bitmap drop with stride 40 × 4 = 160; all bytes are zero, so every pixel is
            // transparent.
            check(cal.DropBackground(new System.Windows.DataObject(DataFormats.Bitmap, img)), "background: dropped picture data (not a file) is stored as a PNG");
            // Paste: Clipboard is shared system state, so the check runs only when it can be written.
            bool clipSet = false; try { Clipboard.SetImage(BitmapSource.Create(20, 20, 96, 96, PixelFormats.Bgra32, null, new byte[20 * 20 * 4], 80)); clipSet = true; } catch { }
            // Paste is checked only when the clipboard could be written; otherwise a passing note
            // is logged.
            if (clipSet) check(cal.PasteBackground() && cal.HasBackgroundImage, "background: pasting a copied picture sets the background");
            else check(true, "background: clipboard busy here — paste check skipped");

            // Also with the glass frame together.
            cal.SetFrameless(false); await Task.Delay(100);
            // TestSurface may be null for this widget; the check accepts that or a visible
            // surface.
            check(cal.HasBackgroundImage && (cal.TestSurface == null || cal.TestSurface.Visibility == Visibility.Visible), "background: also works with the glass frame on");

            // ── Sticky notes and organizer windows ──────────────────────────────
            var note = new NoteWindow(new BoxData { Title = "n", X = 60, Y = 60 });
            // Added to opened, so sticky notes are handled as GlassWindow instances.
            note.Show(); opened.Add(note);
            // A sticky note has the background item but not the frameless one.
            check(note.SetBackgroundFile(blue) && note.HasBackgroundImage && heads(note).Contains("自定义背景") && !heads(note).Contains("无边框 / 透明背景"),
                "background: stickies take a picture too (no frameless switch for stickies)");
            var org = new OrganizerWindow(new BoxData { Title = "o", X = 80, Y = 80 });
            // Organizer windows are also GlassWindow instances and are closed in Run's finally.
            org.Show(); opened.Add(org);
            // The organizer offers both background and frameless.
            check(org.SetBackgroundFile(blue) && org.HasBackgroundImage && heads(org).Contains("无边框 / 透明背景"),
                "background: the desktop organizer takes a picture and can be frameless");

            // ── Cleanup ─────────────────────────────────────────────────────────
            WidgetLook.Prune("zzz-none", null);         // delete everything not listed

            // ── Edge padding follows the widget's own size. ─────────────────────
            var edge = Fresh("calendar"); edge.ClearBackground();
            // Waits for the cleared background to apply before measuring.
            await Task.Delay(100);
            // Reference padding at the default size.
            double basePad = edge.TestLayout.Margin.Left;
            // Only the height is tripled, so spare height should widen the padding.
            edge.SetCustomSize(edge.DefaultWidth, edge.DefaultHeight * 3, false);
            await Task.Delay(150);
            double tallPad = edge.TestLayout.Margin.Left;
            // Both axes tripled; the expected padding of 20 means the extra room goes into content
            // scale.
            edge.SetCustomSize(edge.DefaultWidth * 3, edge.DefaultHeight * 3, false);
            await Task.Delay(150);
            double bigPad = edge.TestLayout.Margin.Left;
            // Reset must bring the padding back to 20 and the content scale back to 1.
            edge.ResetSize(false);
            await Task.Delay(100);
            // Default and uniformly scaled padding must be exactly 20; tall padding must be above
            // 20 and at most 40.
            check(basePad == 20 && tallPad > 20 && tallPad <= 40 && bigPad == 20 && edge.TestLayout.Margin.Left == 20 && Math.Abs(edge.ContentScale - 1) < 0.001,
                "edges: padding is " + basePad + " by default, " + tallPad + " on a tall widget, " + bigPad + " when everything scales together, and returns to 20 after reset");

            // Another fresh calendar for the upper scale bound.
            var scaled = Fresh("calendar");
            // Four times the default on both axes reaches ContentScale's cap of 4.
            scaled.SetCustomSize(scaled.DefaultWidth * 4, scaled.DefaultHeight * 4, false);
            await Task.Delay(100);
            // Allows 0.001 for floating-point error.
            check(Math.Abs(scaled.ContentScale - 4) < 0.001, "edges: the content keeps growing up to 4× (frame and text together)");
            // Reset so the calendar returns to its default size.
            scaled.ResetSize(false);
        }

        // ── Multi‑instance containers (多开) ─────────────────────────────────
        private static GlassWindow Shown(string id)
            => Program.OpenWindows.FirstOrDefault(w => !w.WasClosed && w.ExportName == id);

        // Close every instance of a kind and forget their settings and data.
        private static void Wipe(string kind)
        {
            // Covers every listed instance id plus the bare kind name, without duplicates.
            foreach (var id in ToolWidgets.Instances(kind).Concat(new[] { kind }).Distinct().ToList())
            {
                // ToList copies the matching windows first, so closing them does not change the
                // sequence being walked.
                foreach (var w in Program.OpenWindows.Where(x => x.ExportName == id).ToList()) w.Close();
                // Switched off in ToolWidgets so the id is no longer active.
                ToolWidgets.Set(id, false);
                Program.S.Widgets.Remove(id);
                // Each instance's tool data file is ToolStore.Root/<id>.json; a failed delete is
                // ignored.
                try { File.Delete(Path.Combine(ToolStore.Root, id + ".json")); } catch { }
                try
                {
                    // Picture folders are removed only for the album kind; failures are ignored.
                    var folder = AlbumStore.FolderFor(id);
                    if (kind == "album" && Directory.Exists(folder)) Directory.Delete(folder, true);
                }
                catch { }
            }
        }

        /// <summary>
        /// Covers instance naming, migration of a single existing album, per-instance data,
        /// restart, the widget manager, deletion and number reuse.
        /// </summary>
        private static async Task MultiRun(Action<bool,string> check, List<GlassWindow> opened, string root)
        {
            // Naming: the first instance keeps the kind name, the rest have a numbered id.
            check(ToolWidgets.NumberOf("album") == 1 && ToolWidgets.NumberOf("album~3") == 3
                  && ToolWidgets.KindOf("album~3") == "album" && ToolWidgets.InstanceId("album", 1) == "album"
                  && ToolWidgets.InstanceId("album", 4) == "album~4"
                  && ToolWidgets.IsMulti("todo~2") && !ToolWidgets.IsMulti("clipboard")
                  && !ToolWidgets.IsMulti("netspeed") && ToolWidgets.IsTool("launcher~2")
                  && !ToolWidgets.IsTool("clock~2"),
                "multi-instance: instance ids (album, album~2 …) and which kinds allow several");

            // Start clean for every multi-instance kind.
            foreach (var kind in ToolWidgets.Multi) Wipe(kind);

            // A picture album that predates 多开: its pictures and settings must survive
            // unchanged as the first instance.
            string pics = Path.Combine(root, "mpics"); Directory.CreateDirectory(pics);
            // Four pictures 120, 130, 140 and 150 wide and 80 high; the blue base steps by 40.
            string[] imgs = Enumerable.Range(0, 4)
                .Select(i => WritePng(Path.Combine(pics, "m" + i + ".png"), 120 + i * 10, 80, (byte)(40 * i), 60, 200)).ToArray();
            // The single-album folder is created so a picture can be placed there directly.
            Directory.CreateDirectory(AlbumStore.Folder);
            // One picture sits directly in the single-album folder, like an album that existed
            // before multi-instance.
            string legacy = Path.Combine(AlbumStore.Folder, "legacy-0000.png");
            File.Copy(imgs[0], legacy, true);
            // Non-default settings (interval 11, shuffle on) identify the existing album after it
            // opens.
            ToolStore.Save("album", new AlbumData { IntervalSeconds = 11, Shuffle = true });

            // The first open of the kind must take the plain id "album".
            var first = Program.NewWidget("album", PlaceMode.Default, apply: false); opened.Add(first);
            await Task.Delay(150);
            var d0 = ((AlbumWindow)first).Data;
            // Interval, shuffle and the one existing picture must all be found on the first
            // instance.
            check(first.ExportName == "album" && d0.IntervalSeconds == 11 && d0.Shuffle && ((AlbumWindow)first).TestFileCount == 1,
                "multi-instance: an existing single album becomes the first instance, with its settings and pictures intact");

            // Two new albums, each starting empty with default settings, offset from the
            // first so they are never stacked exactly on top of it.
            var a2 = Program.NewWidget("album", PlaceMode.Default, apply: false); opened.Add(a2);
            // Each open is given time to finish before the next one.
            await Task.Delay(150);
            var a3w = Program.NewWidget("album", PlaceMode.Default, apply: false); opened.Add(a3w);
            await Task.Delay(150);
            // Two new ids, album~2 and album~3, as separate windows, while "album" still resolves
            // to the first window.
            check(a2.ExportName == "album~2" && a3w.ExportName == "album~3" && !ReferenceEquals(first, a2) && !ReferenceEquals(a2, a3w)
                  && ReferenceEquals(Shown("album"), first),
                "multi-instance: 新建 a second and a third album (album~2, album~3) while the first stays");
            // Titles end with their number, and album~2 must sit more than 10 units from the first
            // on at least one axis.
            check(a2.Title.EndsWith("图片相册 2") && a3w.Title.EndsWith("图片相册 3") && (Math.Abs(a2.TestState.X - first.TestState.X) > 10 || Math.Abs(a2.TestState.Y - first.TestState.Y) > 10),
                "multi-instance: the new ones are numbered and do not sit exactly on top of the first");
            var d2 = (AlbumWindow)a2; var d3 = (AlbumWindow)a3w;
            // An interval other than 11 shows the new album did not take the first one's settings.
            check(d2.TestFileCount == 0 && d3.TestFileCount == 0 && !(d2.Data.IntervalSeconds == 11), "multi-instance: a new album starts empty with default settings");

            // They are independent: pictures, settings and background belong to each
            // instance alone, and each has its own folder for them.
            d2.AddPaths(new[] { imgs[1], imgs[2] });
            // Pictures go to album~2 (two) and album~3 (one); the first keeps its one.
            d3.AddPaths(new[] { imgs[3] });
            // album~3 gets interval 5 and album~2 has fill off, giving each instance a distinct
            // setting.
            d3.SetInterval(5); d2.SetFill(false);
            // Expected picture counts are 1, 2 and 1.
            check(d2.TestFileCount == 2 && d3.TestFileCount == 1 && ((AlbumWindow)first).TestFileCount == 1,
                "multi-instance: pictures are separate per album (" + ((AlbumWindow)first).TestFileCount + "/" + d2.TestFileCount + "/" + d3.TestFileCount + ")");
            // Each extra instance has its own folder; the first instance's folder is the
            // single-album folder.
            check(Directory.GetFiles(AlbumStore.FolderFor("album~2")).Length == 2 && Directory.GetFiles(AlbumStore.FolderFor("album~3")).Length == 1
                  && AlbumStore.FolderFor("album~2") != AlbumStore.FolderFor("album~3") && AlbumStore.FolderFor("album") == AlbumStore.Folder,
                "multi-instance: every album has its own picture folder (the first keeps album-images)");
            // Loaded straight from the store: album~3 has interval 5, album keeps 11, and only
            // album~2 has fill off.
            check(ToolStore.Load<AlbumData>("album~3").IntervalSeconds == 5 && ToolStore.Load<AlbumData>("album").IntervalSeconds == 11
                  && !ToolStore.Load<AlbumData>("album~2").Fill && ToolStore.Load<AlbumData>("album").Fill,
                "multi-instance: settings are saved per album");
            a2.SetBackgroundFile(imgs[0]);
            a3w.SetBackgroundFile(imgs[1]);
            // Stored background names start with the instance id and a dash; the first instance
            // has none.
            check(a2.TestState.BgImage.StartsWith("album~2-") && a3w.TestState.BgImage.StartsWith("album~3-") && first.TestState.BgImage == "",
                "multi-instance: custom backgrounds are per instance too");
            // Written to the state directly, not through the window, so the saved value is 111,222
            // without a move.
            a2.TestState.X = 111; a2.TestState.Y = 222; a2.SetLocked(true);
            // A custom size on album~3, 1.5 times the default.
            a3w.SetCustomSize(a3w.DefaultWidth * 1.5, a3w.DefaultHeight * 1.5, false);
            Program.Save();
            var ser = new System.Web.Script.Serialization.JavaScriptSerializer();
            // A detached copy used to rebuild the widgets as a restart would.
            var onDisk = ser.Deserialize<Settings>(ser.Serialize(Program.S));
            // All three ids must be in the tool list, with album~2 locked, album~3 sized and album
            // unlocked.
            check(new[] { "album", "album~2", "album~3" }.All(onDisk.ToolWidgets.Contains)
                  && onDisk.Widgets["album~2"].Locked && onDisk.Widgets["album~3"].CustomW > 0 && !onDisk.Widgets["album"].Locked,
                "multi-instance: all instances, their lock and size are in the saved settings");

            // Rebuild from the saved settings (a restart): all three come back with their
            // own pictures and the saved position, size and background.
            foreach (var w in new[] { first, a2, a3w }) { w.Close(); opened.Remove(w); }
            // The tool list and widget entries are copied back from the snapshot before recreating
            // the windows.
            Program.S.ToolWidgets = onDisk.ToolWidgets.ToList();
            foreach (var kv in onDisk.Widgets) Program.S.Widgets[kv.Key] = kv.Value;
            var back = new List<GlassWindow>();
            // ToList takes a copy of the matching ids before the windows are created.
            foreach (var id in Program.S.ToolWidgets.Where(i => ToolWidgets.KindOf(i) == "album").ToList())
            {
                // Each instance is created through ToolWidgets.Create and registered with
                // Program.AddWindow.
                var wdg = ToolWidgets.Create(id); Program.AddWindow(wdg); back.Add(wdg); opened.Add(wdg);
            }
            // Waits for the recreated windows to load their data.
            await Task.Delay(200);
            // The ids sorted must be exactly the three, each with its own picture count or
            // interval.
            check(back.Select(w => w.ExportName).OrderBy(x => x).SequenceEqual(new[] { "album", "album~2", "album~3" })
                  && ((AlbumWindow)back.First(w => w.ExportName == "album~2")).TestFileCount == 2
                  && ((AlbumWindow)back.First(w => w.ExportName == "album~3")).Data.IntervalSeconds == 5
                  && ((AlbumWindow)back.First(w => w.ExportName == "album")).Data.IntervalSeconds == 11,
                "multi-instance: after a restart every album has its own pictures and settings");
            // Later checks use the recreated windows, not the closed ones.
            first = back.First(w => w.ExportName == "album");
            a2 = back.First(w => w.ExportName == "album~2");
            a3w = back.First(w => w.ExportName == "album~3");
            // album~2's Left must be the 111 set in its state before the save.
            check(a2.IsLocked && Math.Abs(a2.Left - 111) < 0.5 && a2.HasBackgroundImage && a3w.HasBackgroundImage
                  && a3w.TestState.CustomW > 0 && !first.IsLocked,
                "multi-instance: position, lock, size and background of each album are restored");

            // 组件管理 lists every instance as its own widget.
            var listed = WidgetManager.List().Where(e => e.Kind == "album").ToList();
            // Manager entries must be listed in instance order, with numbered names, and all
            // shown.
            check(listed.Select(e => e.Id).SequenceEqual(new[] { "album", "album~2", "album~3" })
                  && listed.Select(e => e.Name).SequenceEqual(new[] { "图片相册", "图片相册 2", "图片相册 3" }) && listed.All(e => e.Visible),
                "multi-instance: 组件管理 lists every instance");

            // Closing one without deleting leaves the others running.
            WidgetManager.SetVisible(listed[1], false);
            // Brief wait for the hidden window to close.
            await Task.Delay(50);
            // album~2 must be gone from the open windows and listed as hidden, while the other two
            // stay open.
            check(Shown("album~2") == null && Shown("album") != null && Shown("album~3") != null
                  && !WidgetManager.List().First(e => e.Id == "album~2").Visible,
                "multi-instance: closing one instance leaves the others");
            // The entry is fetched again from a fresh list before being made visible.
            WidgetManager.SetVisible(WidgetManager.List().First(e => e.Id == "album~2"), true);
            await Task.Delay(150);
            // Added to opened only if it reappeared, so a null is never added.
            var back2 = Shown("album~2"); if (back2 != null) opened.Add(back2);
            // Two pictures mean the hidden instance came back with its data rather than as a new
            // empty one.
            check(back2 != null && ((AlbumWindow)back2).TestFileCount == 2 && Shown("album~3") != null,
                "multi-instance: showing it again brings back the same pictures (no new instance)");

            // Deleting removes only that instance.
            var folder2 = AlbumStore.FolderFor("album~2");
            // Delete is called with null as its second argument.
            WidgetManager.Delete(WidgetManager.List().First(e => e.Id == "album~2"), null);
            await Task.Delay(50);
            // album~2's folder, data file, settings entry and tool flag must all be gone. The
            // other albums keep their data, and the first folder still has exactly one picture.
            check(Shown("album~2") == null && !Directory.Exists(folder2) && !File.Exists(Path.Combine(ToolStore.Root, "album~2.json"))
                  && !Program.S.Widgets.ContainsKey("album~2") && !ToolWidgets.On("album~2")
                  && ToolStore.Load<AlbumData>("album").IntervalSeconds == 11 && Directory.GetFiles(AlbumStore.FolderFor("album~3")).Length == 1
                  && Directory.GetFiles(AlbumStore.Folder).Length == 1,
                "multi-instance: deleting an extra instance removes only its own data");

            // A deleted instance's number is reused (the old one's id is free).
            var a2b = Program.NewWidget("album", PlaceMode.Default, apply: false); opened.Add(a2b);
            // With album and album~3 present, the lowest free number is 2.
            await Task.Delay(100);
            // The reused id must start with no pictures.
            check(a2b.ExportName == "album~2" && ((AlbumWindow)a2b).TestFileCount == 0, "multi-instance: the freed number is reused with an empty album");

            // The other 多开 kinds can be created twice too.
            foreach (var kind in new[] { "todo", "countdown", "schedule", "launcher" })
            {
                // The first open of a kind takes the plain name and the second takes "~2".
                var one = Program.NewWidget(kind, PlaceMode.Default, apply: false);
                var two = Program.NewWidget(kind, PlaceMode.Default, apply: false);
                opened.Add(one); opened.Add(two);
                // The two windows and their states must be separate objects, and "~2" must be in
                // the tool list.
                check(one.ExportName == kind && two.ExportName == kind + "~2" && !ReferenceEquals(one, two) && !ReferenceEquals(one.TestState, two.TestState)
                      && Program.S.ToolWidgets.Contains(kind + "~2"),
                    "multi-instance: " + kind + " can be created twice (" + one.ExportName + ", " + two.ExportName + ")");
            }

            // Each 待办 list and each 番茄钟 keeps its own items, settings and timer.
            var todoA = (TodoWindow)Shown("todo"); var todoB = (TodoWindow)Shown("todo~2");
            // One item for the first list, two for the second.
            todoA.TestAdd("买牛奶"); todoB.TestAdd("写报告"); todoB.TestAdd("开会");
            // Counts are checked both in the store and in each window's own data.
            check(ToolStore.Load<TodoData>("todo").Items.Count == 1 && ToolStore.Load<TodoData>("todo~2").Items.Count == 2
                  && todoA.Data.Items[0].Text == "买牛奶" && todoB.Data.Items[0].Text == "写报告",
                "multi-instance: each 待办 list keeps its own items");
            // The two timer windows are looked up by id.
            var cdA = (CountdownWindow)Shown("countdown"); var cdB = (CountdownWindow)Shown("countdown~2");
            // The first of the four values becomes WorkMinutes in both the store and the timer.
            cdA.SetAll(30, 6, 20, 3); cdB.SetAll(50, 10, 25, 5);
            // Each store and each timer must keep its own work minutes, 30 and 50.
            check(ToolStore.Load<CountdownData>("countdown").WorkMinutes == 30 && ToolStore.Load<CountdownData>("countdown~2").WorkMinutes == 50
                  && cdA.PomodoroTimer.WorkMinutes == 30 && cdB.PomodoroTimer.WorkMinutes == 50,
                "multi-instance: each 番茄钟 keeps its own settings and timer");

            // Closing and deleting one 待办 leaves the others.
            Shown("todo~2").Close();
            WidgetManager.Delete(WidgetManager.List().First(e => e.Id == "todo~2"), null);
            check(ToolStore.Load<TodoData>("todo").Items.Count == 1 && ToolStore.Load<TodoData>("todo~2").Items.Count == 0,
                "multi-instance: deleting 待办 2 does not touch 待办 1");

            // Singles stay singles.
            foreach (var kind in new[] { "clipboard", "netspeed", "sunair" })
            {
                // For a single-instance kind, a second open must return the same window.
                var a = Program.NewWidget(kind, PlaceMode.Default, apply: false);
                var b = Program.NewWidget(kind, PlaceMode.Default, apply: false);
                opened.Add(a);
                // Only a is added to opened, since b is the same object.
                check(ReferenceEquals(a, b) && a.ExportName == kind, "multi-instance: " + kind + " stays a single widget");
            }

            // Removes every multi-instance widget created here, with its data.
            foreach (var kind in ToolWidgets.Multi) Wipe(kind);
        }

        /// <summary>
        /// Saves PNG screenshots of chosen widget states into the CD_SHOT_DIR folder.
        /// </summary>
        private static async Task Shots(List<GlassWindow> opened)
        {
            // Yields once, so the method is asynchronous even on the early return below.
            await Task.Yield();
            string shots = Environment.GetEnvironmentVariable("CD_SHOT_DIR");
            // Without an existing folder nothing is rendered or saved.
            if (string.IsNullOrEmpty(shots) || !Directory.Exists(shots)) return;
            // Renders the whole window through RenderWindow and writes it as a PNG under the given
            // name.
            Action<GlassWindow,string> save = (el, name) => {
                if (el.TestToast != null) el.TestToast.Opacity = 0;          // never a stray toast in a shot
                var enc = new PngBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(RenderWindow(el)));
                using (var f = File.Create(Path.Combine(shots, name))) enc.Save(f);
            };

            // 番茄钟 at several sizes, on the 番茄计时 tab.
            var pomodoro = Program.NewWidget("countdown", PlaceMode.Default, apply: false); opened.Add(pomodoro);
            ((CountdownWindow)pomodoro).TestShowTab(true);
            // Width and height factors per shot, from the default 1×1 to 3.5×3.5.
            foreach (var size in new[] { new[]{ 1.0, 1.0 }, new[]{ 1.0, 2.0 }, new[]{ 2.0, 2.0 }, new[]{ 2.5, 1.0 }, new[]{ 3.5, 3.5 } })
            {
                // The last argument is false, as in the other custom-size calls.
                pomodoro.SetCustomSize(pomodoro.DefaultWidth * size[0], pomodoro.DefaultHeight * size[1], false);
                // A longer wait than elsewhere before each shot is rendered.
                await Task.Delay(250);
                // Names come from the factors, for example "pomodoro-1x2.png" or
                // "pomodoro-2.5x1.png".
                save(pomodoro, "pomodoro-" + size[0] + "x" + size[1] + ".png");
            }
            // Reset after the last shot.
            pomodoro.ResetSize(false);

            // The clock with glass, frameless and with a background picture.
            string pic = WritePng(Path.Combine(shots, "bg-sample.png"), 640, 360, 200, 120, 60);
            // The shot clock is opened with apply: false.
            var clock = Program.NewWidget("clock", PlaceMode.Default, apply: false);
            // Each state change is followed by a 200 ms wait before the shot.
            clock.TestMaterial("liquid"); await Task.Delay(200);
            save(clock, "clock-glass.png");
            clock.SetFrameless(true); await Task.Delay(200);
            save(clock, "clock-frameless.png");
            // A background picture added while frameless.
            clock.SetBackgroundFile(pic); await Task.Delay(200);
            save(clock, "clock-frameless-bg.png");
            // Frame turned back on with the picture still set.
            clock.SetFrameless(false); await Task.Delay(200);
            save(clock, "clock-glass-bg.png");
            // 1.6 × 2.4 of the default gives a tall shot.
            clock.SetCustomSize(clock.DefaultWidth * 1.6, clock.DefaultHeight * 2.4, false); await Task.Delay(200);
            save(clock, "clock-glass-bg-tall.png");
            // Background cleared and size reset after the last shot.
            clock.ClearBackground(); clock.ResetSize(false);
        }

        // ── Live blur behind a real widget window ─────────────────────────────
        // The blur window must stay directly below its own widget through z-order
        // changes; with the reordering switched off it falls out of place (the
        // reproduction).
        private static async Task BackdropRun(Action<bool,string> check, List<GlassWindow> opened)
        {
            // A clock window created directly, not through Program.NewWidget.
            var clock = new ClockWindow();
            clock.Show(); opened.Add(clock);
            // Waits for the window to show before the blur window is attached.
            await Task.Delay(200);
            // The blur helper is attached to the clock's content element.
            var live = new LiveBehind((FrameworkElement)clock.Content);
            // When the backdrop is not available, the helper is disposed and a passing note is
            // logged instead of the z-order checks.
            if (!live.Enabled) { live.Dispose(); check(true, "live blur: DWM host backdrop not available here — z-order check skipped"); return; }
            // Sync aligns the blur window before the starting position is read.
            live.Sync();  await Task.Delay(100);
            // The window handle for the native z-order calls.
            IntPtr wh = new WindowInteropHelper(clock).Handle;
            // Whether the blur window starts directly below its widget.
            bool initially = live.IsDirectlyBelowOwner;
            // Number of z-order changes after which the blur window is still directly below.
            int ok = 0;
            // In Win32 terms IntPtr.Zero is HWND_TOP, so the sequence is bottom, top, bottom,
            // not-topmost.
            var zops = new[] { new IntPtr(1) /*HWND_BOTTOM*/, IntPtr.Zero, new IntPtr(1), new IntPtr(-2) /*NOTOPMOST*/ };
            foreach (var op in zops)
            {
                // NOSIZE and NOMOVE leave size and position alone and NOACTIVATE avoids
                // activation, so only the z-order changes.
                Native.SetWindowPos(wh, op, 0, 0, 0, 0, Native.SWP_NOSIZE | Native.SWP_NOMOVE | Native.SWP_NOACTIVATE);
                // A short wait after each change before the order is checked.
                await Task.Delay(30);
                if (live.IsDirectlyBelowOwner) ok++;
            }
            int broken = 0;
            // Turns the blur window's reordering off; finally turns it back on even if a step
            // throws.
            LiveBehind.TestDisableReorder = true;
            try
            {
                // Without the reordering the blur window does not follow the widget.
                var bad = new[] { new IntPtr(1), IntPtr.Zero, new IntPtr(1) };
                // Three of the same z-order changes, this time without reordering.
                foreach (var op in bad)
                {
                    Native.SetWindowPos(wh, op, 0, 0, 0, 0, Native.SWP_NOSIZE | Native.SWP_NOMOVE | Native.SWP_NOACTIVATE);
                    await Task.Delay(30);
                    // Counts changes after which the blur window is out of place.
                    if (!live.IsDirectlyBelowOwner) broken++;
                }
            }
            finally { LiveBehind.TestDisableReorder = false; }
            // Realigns the blur window once reordering is back on.
            live.Sync();
            // The widget is moved to the bottom again with reordering active.
            Native.SetWindowPos(wh, new IntPtr(1), 0, 0, 0, 0, Native.SWP_NOSIZE | Native.SWP_NOMOVE | Native.SWP_NOACTIVATE);
            await Task.Delay(30);
            // At least one of the three changes without reordering must leave the blur window out
            // of place.
            check(broken > 0, "live blur (reproduction): without the fix the blur window falls out of place on "
                  + broken + " of 3 z-order changes — the flash on activation");
            // The blur window must start in place and stay in place through all 4 changes.
            check(initially && ok == 4, "live blur: the blur window stays directly below its widget through every z-order change (" + ok + "/4)");
            // Disposed before the dock checks.
            live.Dispose();

            // Repeated "running apps changed" notifications with the same apps must not
            // recreate the dock's buttons.
            var dock = System.Linq.Enumerable.FirstOrDefault(Program.OpenWindows.OfType<DockWindow>());
            if (dock != null)
            {
                // A full rebuild first sets the baseline that later signatures are compared with.
                dock.Rebuild();
                // Counters read before the repeated notifications.
                int before = dock.RebuildCount, skipped0 = dock.SkippedRebuilds;
                bool rebuilt = false;
                // Five notifications with unchanged apps; |= leaves rebuilt true if any call
                // returned true.
                for (int i = 0; i < 5; i++) rebuilt |= dock.RebuildIfChanged();
                // No call may rebuild, the rebuild count must stay the same, and exactly five
                // skips must be added.
                check(!rebuilt && dock.RebuildCount == before && dock.SkippedRebuilds == skipped0 + 5,
                    "dock: five 'running apps changed' notifications with the same apps cause no rebuild ("
                    + (dock.SkippedRebuilds - skipped0) + " skipped)");
            }
        }
    }
}
