using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ClearDesk {
    /// <summary>
    /// Checks for 2.2.3: WidgetLook (text smoothing, shadow radius) and how the dock finds,
    /// caches and retries app icons.
    /// </summary>
    internal static class V223Tests {
        // --- rules (no screen needed) -----------------------------

        internal static void Rules(Action<bool, string> check) => IconRules(check);

        // --- end to end (creates the real widgets on screen) ---

        internal static async Task Run(Action<bool, string> check) {
            // Returns control to the caller before any widget is built, so the rest of the run
            // continues as a continuation rather than synchronously inside the call.
            await Task.Yield();
            // Taskbar checks run first, then the icon checks (synchronous), then the text checks,
            // which await screen captures.
            V223TaskbarTests.Run(check);
            IconRun(check);
            await TextRun(check);
        }

        // Lays out a window, draws it into a surface of exactly window-size × factor (the size
        // WPF rasterises its content at on a monitor with these pixels per DIP) and returns it.
        internal static BitmapSource RenderAt(GlassWindow w, double dpi) {
            FrameworkElement root = (FrameworkElement)w.Content;
            root.UpdateLayout();
            // Pixels per DIP. For example, 144 dpi gives f = 1.5.
            double f = dpi / 96.0;
            // Rounds up and never goes below 1, because a zero-sized RenderTargetBitmap cannot be
            // created. For example, a 201 DIP wide window at f = 1.5 is 301.5, so 302 px.
            int pw = Math.Max(1, (int)Math.Ceiling(w.ActualWidth * f));
            int ph = Math.Max(1, (int)Math.Ceiling(w.ActualHeight * f));
            DrawingVisual vis = new DrawingVisual();
            using (DrawingContext dc = vis.RenderOpen())
                dc.DrawRectangle(new VisualBrush(root) { Stretch = Stretch.Fill }, null,
                    new Rect(0, 0, pw / f, ph / f));
            // The rectangle above is pw/f × ph/f DIP, so after the round-up the brush fills the
            // whole bitmap with no unpainted edge. For example, 302 / 1.5 is 201.33 DIP.
            RenderTargetBitmap bmp = new RenderTargetBitmap(pw, ph, dpi, dpi, PixelFormats.Pbgra32);
            bmp.Render(vis);
            return bmp;
        }

        // Of the pixels clearly brighter than their surroundings, the share that are near white
        // (>= 0.9): crisp sub-pixel text leaves many such pixels, text smoothed away leaves few.
        internal static double Crispness(BitmapSource bmp, Int32Rect area) {
            byte[] bytes = new byte[area.Width * area.Height * 4];
            new FormatConvertedBitmap(new CroppedBitmap(bmp, area), PixelFormats.Pbgra32, null, 0)
                .CopyPixels(bytes, area.Width * 4, 0);
            int lit = 0, bright = 0;
            for (int i = 0; i < area.Width * area.Height; i++) {
                // Bytes are in B, G, R, A order, so 0.114, 0.587 and 0.299 weight blue, green and
                // red. The format is premultiplied, so transparent pixels count as dark.
                double l = (bytes[i * 4] * 0.114 + bytes[i * 4 + 1] * 0.587 + bytes[i * 4 + 2] * 0.299) / 255.0;
                if (l >= 0.2) lit++;
                if (l >= 0.9) bright++;
            }
            // With fewer than 20 lit pixels the ratio means little, and with none it would divide
            // by zero, so the result is 0.
            return lit < 20 ? 0 : (double)bright / lit;
        }

        // Default area for the render checks: calendar days, middle; the clock's digits sit
        // above the middle of the surface, so it passes an explicit area.
        internal static Int32Rect TextArea(BitmapSource bmp) {
            int pw = bmp.PixelWidth, ph = bmp.PixelHeight;
            // The middle two thirds across and the middle half down. For example, 300×200 px gives
            // (50, 50, 200, 100).
            return new Int32Rect(pw / 6, ph / 4, pw * 2 / 3, ph / 2);
        }

        // CD_SHOT_DIR, when set: collect PNGs of the rendered text per widget so the
        // rendering paths can be compared by eye.
        static string ShotDir() {
            string d = Environment.GetEnvironmentVariable("CD_SHOT_DIR");
            // Returns null when the variable is unset or names a folder that does not exist, so
            // saving is skipped rather than failing.
            return !string.IsNullOrEmpty(d) && Directory.Exists(d) ? d : null;
        }
        static void SavePng(BitmapSource b, string name) {
            string d = ShotDir();
            if (d == null) return;
            PngBitmapEncoder e = new PngBitmapEncoder();
            e.Frames.Add(BitmapFrame.Create(b));
            using (FileStream s = File.Create(Path.Combine(d, name))) e.Save(s);
        }

        // --- text smoothing ---
        // The probe has no widget, so it runs without CrispText.Enabled.
        static async Task TextRun(Action<bool, string> check) {
            List<string> probeLines = await TextProbe.Measure(null);
            foreach (string line in probeLines) check(true, "text sharpness: " + line);
            string dir = ShotDir();
            if (dir != null) File.WriteAllLines(Path.Combine(dir, "text-probe.txt"), probeLines);

            await ShadowRun(check);

            // Saves the flag and restores it in the finally, so later checks see the state they
            // started with.
            bool was = CrispText.Enabled;
            CrispText.Enabled = true;       // the real app runs with looks on
            try { await ScaleRun(check); }
            finally { CrispText.Enabled = was; }
        }

        // The old dpi-keyed transform (2.2.2) against 2.2.3's, frameless, at default and scaled
        // sizes, on a solid background behind the window: first the clock, then every widget,
        // with the change in the share of solid ink of all bright text from 2.2.2 to 2.2.3.
        static async Task ScaleRun(Action<bool, string> check) {
            // --- clock, focused (keeps a fast, explicit check) ---
            GlassWindow clock = Program.NewWidget("clock", PlaceMode.Default, false);
            if (clock.TestToast != null) clock.TestToast.Opacity = 0;       // whether a toast sits on it depends on when the last one fired
            clock.SetFrameless(true);
            clock.SetTextShadow(false);
            System.Windows.Media.Color back = System.Windows.Media.Color.FromRgb(120, 120, 110);
            Dictionary<string, double> share = new Dictionary<string, double>();
            try {
                foreach (double s in new double[] { 1.0, 1.15, 1.35, 1.6 })
                    foreach (bool old in new bool[] { true, false }) {
                        // At the default size only the 2.2.3 path is measured, so there is no "1o"
                        // key.
                        if (s == 1.0 && old) continue;
                        // TestDisable = true selects the old 2.2.2 transform and false selects
                        // 2.2.3's.
                        CrispText.TestDisable = old;
                        if (s == 1.0) clock.ResetSize(false);
                        else clock.SetCustomSize(clock.DefaultWidth * s, clock.DefaultHeight * s, false);
                        // Reapplies the transform after the resize, since the transform depends on
                        // the new size.
                        clock.ApplyCrispText();
                        // Gives layout and rendering time to settle before the screen is read.
                        await Task.Delay(250);
                        TextProbe.SaveName = string.Format("screen-clock-x{0}-{1}", s, old ? "2.2.2" : "2.2.3");
                        await TextProbe.ScreenSharpness(clock, back);
                        share[s + (old ? "o" : "n")] = TextProbe.LastInk;
                        check(true, string.Format(
                            "text sharpness (screen): clock x{0:0.00} {1} solid-ink share = {2:F3}",
                            s, old ? "2.2.2" : "2.2.3", TextProbe.LastInk));
                    }
            } finally {
                // Everything the loop changed is undone here, even if a capture throws, so the
                // clock is closed at default look and size.
                CrispText.TestDisable = false;
                clock.SetFrameless(false);
                clock.SetTextShadow(true);
                clock.ResetSize(false);
                try { clock.Close(); } catch { }
            }

            // --- every widget: 2.2.2 vs 2.2.3 at scaled sizes ---
            List<double> gain = new List<double>();
            // Must be restored to true (see the finally below); the shadow check relies on the
            // digits-only area.
            TextProbe.DigitsArea = false;       // text-wide number, so the days of the week count as well
            try {
            foreach (string kind in new[] { "calendar", "todo", "countdown", "schedule", "clock" }) {
                GlassWindow w = Program.NewWidget(kind, PlaceMode.Default, false);
                // A widget kind that cannot be created is skipped, not failed.
                if (w == null) continue;
                try {
                    if (w.TestToast != null) w.TestToast.Opacity = 0;
                    w.SetFrameless(true);
                    w.SetTextShadow(false);
                    foreach (double s in new[] { 1.15, 1.35, 1.6 }) {
                        double[] v = new double[2];
                        for (int pass = 0; pass < 2; pass++) {
                            // Pass 0 measures 2.2.2 and pass 1 measures 2.2.3, so v[1] − v[0] > 0
                            // means 2.2.3 leaves more solid ink.
                            CrispText.TestDisable = pass == 0;
                            w.SetCustomSize(w.DefaultWidth * s, w.DefaultHeight * s, false);
                            w.ApplyCrispText();
                            await Task.Delay(250);
                            TextProbe.SaveName = null;          // only the clock's whole-window patches are worth saving
                            await TextProbe.ScreenSharpness(w, System.Windows.Media.Color.FromRgb(120, 120, 110));
                            v[pass] = TextProbe.LastInk;
                        }
                        check(true, string.Format("text sharpness (screen, all text): {0} x{1:0.00}  " +
                            "2.2.2 = {2:F3}  2.2.3 = {3:F3}", kind, s, v[0], v[1]));
                        gain.Add(v[1] - v[0]);
                    }
                } finally {
                    CrispText.TestDisable = false;
                    // restore look and size, then close what this run built — an endless test run
                    // would otherwise leave huge opaque windows over the desktop
                    try { w.SetFrameless(false); w.SetTextShadow(true); w.ResetSize(false); w.Close(); }
                    catch { }
                }
            }
            } finally { TextProbe.DigitsArea = true; }

            // The format always prints a sign, and zero shows as "+0.000". The "better" count
            // includes only strictly positive changes.
            if (gain.Count > 0) check(true, string.Format(
                "text sharpness (screen, all text): mean change in solid-ink share = " +
                "{0:+0.000;-0.000} over {1} cases, {2} better", gain.Average(), gain.Count,
                gain.Count(x => x > 0)));
        }

        static async Task ShadowRun(Action<bool, string> check) {
            // --- shadow radius: solid ink stays, the soft halo shrinks (clock) ---
            GlassWindow clock = Program.NewWidget("clock", PlaceMode.Default, false);
            if (clock.TestToast != null) clock.TestToast.Opacity = 0;
            clock.SetFrameless(true);
            // The current settings are 2.2.3's. They are read before the loop, used as the third
            // case, and written back in the finally.
            double oldBlur = WidgetLook.ShadowBlur, oldOp = WidgetLook.ShadowOpacity;
            System.Windows.Media.Effects.RenderingBias oldBias = WidgetLook.ShadowBias;
            System.Windows.Media.Color back = System.Windows.Media.Color.FromRgb(120, 120, 110);
            Dictionary<string, double> halo = new Dictionary<string, double>();
            Dictionary<string, double> solid = new Dictionary<string, double>();
            try {
                clock.ResetSize(false);
                TextProbe.DigitsArea = true;     // the clock's digits are too thin to judge the whole digit area
                TextProbe.SaveName = null;
                foreach (object[] c in new object[][] {
                    new object[] { "none", 0.0, 0.0, System.Windows.Media.Effects.RenderingBias.Quality },
                    new object[] { "2.2.2", 7.0, 0.60, System.Windows.Media.Effects.RenderingBias.Performance },
                    new object[] { "2.2.3", oldBlur, oldOp, oldBias }
                }) {
                    string name = (string)c[0];
                    WidgetLook.ShadowBlur = (double)c[1]; WidgetLook.ShadowOpacity = (double)c[2];
                    WidgetLook.ShadowBias = (System.Windows.Media.Effects.RenderingBias)c[3];
                    // The "none" case turns the shadow off entirely; its zero blur and opacity are
                    // not relied on.
                    clock.SetTextShadow(name != "none");
                    await Task.Delay(250);
                    TextProbe.SaveName = "screen-clock-shadow-" + name;
                    await TextProbe.ScreenSharpness(clock, back);
                    solid[name] = TextProbe.LastInk; halo[name] = TextProbe.LastHalo;
                    check(true, string.Format(
                        "text shadow (screen): clock x1.00 shadow {0}: solid-ink share {1:F3}, dark " +
                        "halo {2:F2} px²/ink px", name, solid[name], halo[name]));
                }
                // Halo is dark area per ink pixel, so a smaller value means less smear.
                check(halo["2.2.3"] < halo["2.2.2"], string.Format(
                    "text shadow: the 2.2.3 shadow smears less than 2.2.2's (halo {0:F2} < {1:F2}, " +
                    "no shadow = {2:F2})", halo["2.2.3"], halo["2.2.2"], halo["none"]));
                // The shadow must stay measurable above the no-shadow baseline, so shrinking it
                // cannot remove it.
                check(halo["2.2.3"] > halo["none"], "text shadow: the 2.2.3 shadow is still there " +
                    "(legibility on bright wallpapers)");
            } finally {
                WidgetLook.ShadowBlur = oldBlur; WidgetLook.ShadowOpacity = oldOp;
                WidgetLook.ShadowBias = oldBias;
                TextProbe.SaveName = null;
                try { clock.SetFrameless(false); clock.SetTextShadow(true); clock.Close(); } catch { }
            }
        }

        static List<TextBlock> AllText(DependencyObject root) {
            List<TextBlock> l = new List<TextBlock>();
            Walk(root, l);
            return l;
        }
        /// <summary>
        /// Depth-first over the visual tree, including the root itself. Only TextBlocks that are
        /// already in the visual tree are found.
        /// </summary>
        static void Walk(DependencyObject o, List<TextBlock> l) {
            TextBlock t = o as TextBlock;
            if (t != null) l.Add(t);
            int n = System.Windows.Media.VisualTreeHelper.GetChildrenCount(o);
            for (int i = 0; i < n; i++) Walk(System.Windows.Media.VisualTreeHelper.GetChild(o, i), l);
        }

        // A solid BGRA square, for icon-state checks.
        static BitmapSource Solid(int size, byte alpha) {
            byte[] p = new byte[size * size * 4];
            // Bytes are B = 200, G = 90, R = 30, A = alpha. Alpha 0 gives a fully transparent
            // square, which the blank-image checks use.
            for (int i = 0; i < p.Length; i += 4) { p[i] = 200; p[i + 1] = 90; p[i + 2] = 30; p[i + 3] = alpha; }
            BitmapSource b = BitmapSource.Create(size, size, 96, 96, PixelFormats.Bgra32, null, p, size * 4);
            // Frozen so the image can be shared and used off its creating thread.
            b.Freeze();
            return b;
        }

        // --- app icons: resolution from the exe, window handles, packages and shortcuts ---
        //
        // A pinned app's exe is not always where a usable icon comes from; hosted apps share
        // one host exe. These are the resolution rules.

        static void IconRules(Action<bool, string> check) {
            // --- resolution order: exe → running window → package → Start menu shortcut → generic exe ---
            Func<string, ImageSource> oldExe = AppIcons.ExeIcon, oldPkg = AppIcons.PackageIcon;
            // The hooks are static and are saved here, then restored in the finally, so fakes
            // never leak into later checks.
            Func<IntPtr, ImageSource> oldWin = AppIcons.WindowIcon; Func<AppIconRequest, ImageSource> oldLnk = AppIcons.ShortcutIcon;
            var oldGeneric = AppIcons.IsGenericExe;
            try {
                var calls = new List<string>();
                AppIcons.IsGenericExe = p => false;                           // fake icons are not the generic one
                AppIcons.ExeIcon = p => { calls.Add("exe"); return null; };
                AppIcons.PackageIcon = a => { calls.Add("pkg"); return null; };
                AppIcons.WindowIcon = w => {
                    calls.Add("win");
                    // Returns an icon only for handle 2, so the expected trace shows one "win" per
                    // window until one succeeds.
                    return (long)w == 2 ? (ImageSource)Solid(32, 255) : null;  // window 1 has nothing, window 2 has an icon
                };
                AppIcons.ShortcutIcon = r => { calls.Add("lnk"); return Solid(48, 255); };
                string src;
                AppIconRequest rq = new AppIconRequest {
                    Exe = @"C:\apps\anti.exe", AppId = "Anti.App", Name = "Anti",
                    Windows = new[] { (IntPtr)1, (IntPtr)2 }
                };
                var icon = AppIcons.Resolve(rq, out src);
                // Window handles are tried in order after the exe; the package and the shortcut
                // are never reached once a window icon is found.
                check(icon != null && calls.SequenceEqual(new[] { "exe", "win", "win" }) &&
                    src.StartsWith("window icon"),
                    "dock icons: exe icon missing → the window's own icon is used (" + src + ")");

                // no window icon either → the package, then the Start menu shortcut
                calls.Clear();
                AppIcons.WindowIcon = w => { calls.Add("win"); return null; };
                icon = AppIcons.Resolve(rq, out src);
                // Both windows are tried before the package, and the shortcut comes last.
                check(icon != null && calls.SequenceEqual(new[] { "exe", "win", "win", "pkg", "lnk" }) &&
                    src == "Start menu shortcut",
                    "dock icons: exe, window, package, then the Start menu shortcut are tried in that order");

                // shortcuts fail too → nothing: while Running, the Dock retries (see IconRun)
                calls.Clear();
                AppIcons.ShortcutIcon = r => { calls.Add("lnk"); return null; };
                icon = AppIcons.Resolve(rq, out src);
                // After every source fails, the exe is asked once more as the generic last resort,
                // so "exe" is the final call.
                check(icon == null && src == null && calls.Last() == "exe",
                    "dock icons: when every source fails the result is null (the Dock then shows a " +
                    "letter tile and retries)");

                // a transparent exe icon is no icon
                AppIcons.ExeIcon = p => Solid(256, 0);
                AppIcons.ShortcutIcon = r => Solid(48, 255);
                // A fully transparent exe icon falls through to the sources after it.
                icon = AppIcons.Resolve(rq, out src);
                check(icon != null && src == "Start menu shortcut",
                    "dock icons: a fully transparent icon is treated as a failed lookup");

                // generic application icon → the window's icon wins (the shell's generic icon
                // is the last resort, see next check)
                AppIcons.IsGenericExe = p => true;
                AppIcons.ExeIcon = p => Solid(256, 255);
                calls.Clear();
                AppIcons.WindowIcon = w => Solid(32, 255);             // the window has a real icon
                icon = AppIcons.Resolve(rq, out src);
                check(icon != null && src.StartsWith("window icon"),
                    "dock icons: the shell's generic 'application' icon does not win over the " +
                    "window's icon");

                // with no window icon either, the generic icon is still the last resort
                AppIcons.WindowIcon = w => null;
                AppIcons.ShortcutIcon = r => null;
                AppIcons.PackageIcon = a => null;
                // Every other source returns null here, so the only possible result is the generic
                // exe icon.
                icon = AppIcons.Resolve(rq, out src);
                check(icon != null && src == "exe icon (generic)",
                    "dock icons: the generic icon is still the last resort");
                // Reset before the host-exe case so it is not treated as generic.
                AppIcons.IsGenericExe = p => false;

                // ApplicationFrameHost-hosted apps: the package icon comes before any window icon
                calls.Clear();
                AppIcons.ExeIcon = p => { calls.Add("exe"); return Solid(256, 255); };
                AppIcons.PackageIcon = a => { calls.Add("pkg:" + a); return Solid(256, 255); };
                rq = new AppIconRequest {
                    Exe = @"C:\Windows\System32\ApplicationFrameHost.exe",
                    AppId = "Win.Settings!App", Name = "设置", Windows = new[] { (IntPtr)5 }
                };
                icon = AppIcons.Resolve(rq, out src);
                // For the host exe only the package is asked; neither the exe nor the window hooks
                // are called. The check also confirms that an ordinary exe is not a host.
                check(icon != null && calls.SequenceEqual(new[] { "pkg:Win.Settings!App" }) &&
                    AppIcons.IsHostExe(rq.Exe) && !AppIcons.IsHostExe(@"C:\x\chrome.exe"),
                    "dock icons: ApplicationFrameHost windows use the app's package icon, not " +
                    "the host's blank window icon");

                // hosted app whose own exe is known: the icon request uses that exe
                var det = new DockEntry { Identity = new AppIdentity {
                    Exe = rq.Exe, RealExe = @"C:\Windows\ImmersiveControlPanel\SystemSettings.exe",
                    AppId = "x", Name = "n" }, Running = new RunningApp() };
                // With RealExe set, the request uses it; without it, Exe passes through unchanged.
                check(det.IconRequest().Exe.EndsWith("SystemSettings.exe") &&
                      new DockEntry { Identity = new AppIdentity { Exe = @"C:\a.exe" },
                          Running = new RunningApp() }.IconRequest().Exe == @"C:\a.exe",
                    "dock icons: a hosted app's icon request uses the app's own exe when it is known");
            } finally {
                AppIcons.ExeIcon = oldExe; AppIcons.PackageIcon = oldPkg;
                AppIcons.WindowIcon = oldWin; AppIcons.ShortcutIcon = oldLnk;
                AppIcons.IsGenericExe = oldGeneric;
            }

            // --- the letter tile: a real image, never a failure ---
            BitmapSource letter = AppIcons.Letter("Antigravity") as BitmapSource;
            BitmapSource empty = AppIcons.Letter("") as BitmapSource;
            // The tile is 128 px and is produced even for an empty name. A square with alpha 0
            // counts as blank and an opaque one does not.
            check(letter != null && letter.PixelWidth == 128 && !AppIcons.IsBlank(letter) &&
                empty != null && !AppIcons.IsBlank(empty) &&
                AppIcons.IsBlank(Solid(64, 0)) && !AppIcons.IsBlank(Solid(64, 255)),
                "dock icons: the letter tile is a real image; blank images are detected");
        }

        static void IconRun(Action<bool, string> check) {
            // --- failed lookups are not cached: the next retry looks again ---
            var oldPost = IconCache.Post; bool oldSync = IconCache.Synchronous;
            try {
                IconCache.Reset();
                // Posts run inline, so every lookup completes before BindWith or RetryNow returns.
                IconCache.Post = a => a();                             // run synchronously for the test
                IconCache.Synchronous = true;                          // and land in the cache right away
                bool ready = false;
                int lookups = 0;
                var img = new Image();
                IconCache.BindWith(img, "test:app",
                    () => { lookups++; return ready ? Solid(64, 255) : null; }, "Antigravity");
                // The control already shows something (the letter tile) while the key stays
                // uncached, which is what keeps it on the retry list.
                bool retry = img.Source != null && !IconCache.IsCached("test:app");  // letter tile + retry entry
                check(retry && lookups == 1 && IconCache.FailedLookups == 1,
                    "dock icons: a failed lookup shows a letter tile and is not cached");
                IconCache.RetryNow();
                // The retry looked again (second lookup) and failed again, so the key is still not
                // cached.
                bool stillMissing = !IconCache.IsCached("test:app") && lookups == 2;
                ready = true;
                var letterTile = img.Source;
                IconCache.RetryNow();
                // The same Image control gets the 64 px icon in place of the tile object, after
                // exactly three lookups.
                check(stillMissing && IconCache.IsCached("test:app") && !ReferenceEquals(letterTile, img.Source) &&
                    ((BitmapSource)img.Source).PixelWidth == 64 && lookups == 3,
                    "dock icons: the retry finds the icon and replaces the tile on the same control");

                // cached icon: no more lookups
                var img2 = new Image();
                IconCache.BindWith(img2, "test:app", () => { lookups++; return null; }, "Antigravity");
                // A cached key reuses the stored image and never calls the new lookup delegate.
                check(ReferenceEquals(img2.Source, img.Source) && lookups == 3,
                    "dock icons: once found, the icon is cached");

                // two controls bound to the same key both get the icon once it is found
                IconCache.Reset();
                lookups = 0;
                ready = false;
                var old = new Image();
                IconCache.BindWith(old, "test:b", () => { lookups++; return ready ? Solid(64, 255) : null; }, "B");
                ready = true;
                var fresh = new Image();
                IconCache.BindWith(fresh, "test:b", () => { lookups++; return ready ? Solid(64, 255) : null; }, "B");
                IconCache.RetryNow();
                // The second bind already succeeds, so the count is at least 2. The retry has to
                // update the first control too.
                check(lookups >= 2 && old.Source is BitmapSource &&
                    ((BitmapSource)old.Source).PixelWidth == 64 &&
                    ((BitmapSource)fresh.Source).PixelWidth == 64,
                    "dock icons: a failed lookup is retried by the next Dock build and by the retry timer");

                // a lookup that keeps failing gives up after a few attempts (no endless polling)
                IconCache.Reset();
                lookups = 0;
                var stuck = new Image();
                IconCache.BindWith(stuck, "test:never", () => { lookups++; return null; }, "N");
                // Ten retries give only five lookups: the initial one plus four retries, after
                // which the key is dropped and the tile stays.
                for (int i = 0; i < 10; i++) IconCache.RetryNow();
                check(lookups == 5 && stuck.Source != null,
                    "dock icons: a lookup that keeps failing is retried 4 times, then left on the " +
                    "letter tile (no endless polling)");
            } finally { IconCache.Post = oldPost; IconCache.Synchronous = oldSync; IconCache.Reset(); }

            // --- UWP: the package icon and name come from the shell ---
            // A machine without the Settings package skips this check instead of failing it.
            string pfn = "windows.immersivecontrolpanel_cw5n1h2txyewy!microsoft.windows.immersivecontrolpanel";
            ImageSource uwp = ShellApps.Icon(pfn);
            string uwpName = ShellApps.DisplayName(pfn);
            // A missing package reports as passed instead of failing on machines without Settings.
            if (uwp == null)
                check(true, "dock icons: package icon lookup skipped — Settings is not registered on this system");
            else check(!AppIcons.IsBlank(uwp) && !string.IsNullOrWhiteSpace(uwpName) &&
                !uwpName.Contains("Frame Host"),
                "dock icons: the package icon and name of a UWP app come from the shell (" + uwpName + ")");

            // --- a real exe icon, and the generic-icon detection ---
            ImageSource real = Native.Icon(Path.Combine(Environment.SystemDirectory, "notepad.exe"));
            check(real != null && !AppIcons.IsBlank(real) &&
                !Native.HasGenericIcon(Path.Combine(Environment.SystemDirectory, "notepad.exe")) &&
                !Native.HasGenericIcon(Path.Combine(Path.GetTempPath(), "cd223-none.exe")),
                "dock icons: a real exe icon is found and is not mistaken for the generic one");
        }
    }
}
