/*
 * Runs an in-app regression pass once the app is up: after a short wait it either runs a narrowed
 * set chosen by the CLEARDESK_ONLY environment variable, or the full sequence covering the
 * organizer, Dock, launchpad, glass and frost materials and foreground-driven Dock visibility, and
 * then hands off to the other test classes. Every assertion, including those in the delegated
 * classes, goes through Check, which throws on failure, so the first failing check ends the run.
 * Passes collect in the shared results list. The finally block writes that list to
 * regression-test.txt and quits the app, and any failure also sets exit code 1.
 * SettingsWindowTests drives a SettingsWindow through its pages and search box, asserting by
 * walking the visual tree, and restores the settings it touched.
 */
using System;
using System.Collections.Generic;
using System.Device.Location;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Web.Script.Serialization;
using WinForms = System.Windows.Forms;
using WinPoint = System.Windows.Point;

namespace ClearDesk {
internal static class RegressionTest {
    /// <summary>
    /// Shared by Check and Start: Check adds the PASS lines and Start adds the INFO and FAIL lines,
    /// and the finally block in Start writes them all out in order.
    /// </summary>
    static readonly List<string> results = new List<string>();
    /// <summary>
    /// A failed check throws with its label as the message, so Start's catch records "FAIL: " plus
    /// the exception text, label included, and skips every later check. Other test classes receive
    /// this method as their Action&lt;bool,string&gt;.
    /// </summary>
    static void Check(bool value, string label) {
        if (!value) throw new Exception(label);
        results.Add("PASS: " + label);
    }
    /// <summary>
    /// Forces layout, then rasterises the window content at 96 DPI with sizes rounded up
    /// (ActualWidth 519.4 becomes 520 px) and writes name.png into the preview folder, replacing an
    /// older file of that name. The cast requires Content to be a FrameworkElement.
    /// </summary>
    static void Render(Window w, string name) {
        FrameworkElement root = (FrameworkElement)w.Content;
        root.UpdateLayout();
        RenderTargetBitmap b = new RenderTargetBitmap((int)Math.Ceiling(root.ActualWidth), (int)Math.Ceiling(root.ActualHeight), 96, 96, PixelFormats.Pbgra32);
        b.Render(root); PngBitmapEncoder e = new PngBitmapEncoder();
        e.Frames.Add(BitmapFrame.Create(b)); Directory.CreateDirectory(Path.Combine(Program.Base, "preview"));
        using (FileStream f = File.Create(Path.Combine(Program.Base, "preview", name + ".png"))) e.Save(f);
    }
    /// <summary>
    /// Because the method is async void, callers cannot await it or see its exceptions, so
    /// everything runs inside try/finally and the finally always records results and quits.
    /// </summary>
    public static async void Start() {
        Window foreign = null; DesktopVisibility visibility = null;
        try {
            await Task.Delay(1200);
            // Each CLEARDESK_ONLY branch returns early, but the finally block still writes results
            // and quits. The "v227" value runs the Rules of V229 down to V226 first, and only then
            // each Run in the same order.
            if (Environment.GetEnvironmentVariable("CLEARDESK_ONLY") == "v227") { V229Tests.Rules(Check); V228Tests.Rules(Check); V227Tests.Rules(Check); V226Tests.Rules(Check); await V229Tests.Run(Check); await V228Tests.Run(Check); await V227Tests.Run(Check); await V226Tests.Run(Check); return; }
            if (Environment.GetEnvironmentVariable("CLEARDESK_ONLY") == "v226") { V226Tests.Rules(Check); await V226Tests.Run(Check); return; }
            // This branch runs only Hold, with no Rules step, and stops DesktopKeeper first only
            // when CLEARDESK_NOKEEPER is "1".
            if (Environment.GetEnvironmentVariable("CLEARDESK_ONLY") == "v225desk") { if(Environment.GetEnvironmentVariable("CLEARDESK_NOKEEPER")=="1")DesktopKeeper.Stop(); await V225Tests.Hold(Check); return; }
            if (Environment.GetEnvironmentVariable("CLEARDESK_ONLY") == "v225") { V225Tests.Rules(Check); await V225Tests.Run(Check); return; }
            if (Environment.GetEnvironmentVariable("CLEARDESK_ONLY") == "v224") { V224Tests.Rules(Check); await V224Tests.Run(Check); return; }
            if (Environment.GetEnvironmentVariable("CLEARDESK_ONLY") == "v223") { V223Tests.Rules(Check); await V223Tests.Run(Check); return; }
            if (Environment.GetEnvironmentVariable("CLEARDESK_ONLY") == "v222") { V222Tests.Rules(Check); await V222Tests.Run(Check); return; }
            var organizer = Program.App.Windows.OfType<OrganizerWindow>().First();
            var dock = Program.App.Windows.OfType<DockWindow>().First();
            // The expected tile count is the desktop items plus the system desktop items,
            // deduplicated without regard to case, minus the excluded paths. For example, 5 files
            // plus 2 system entries, where one entry repeats a file in other casing and one file
            // is excluded, gives 5.
            Check(organizer.IsLoaded && organizer.TestGrid.ItemCount == Program.DesktopItems().Concat(SystemItems.OnDesktop()).Distinct(StringComparer.OrdinalIgnoreCase).Count(p => !organizer.TestState.Excluded.Contains(p)), "organizer creates successfully and shows all desktop references");
            // The count and height are taken before collapsing so that the expand check below can
            // compare against them.
            int initialCount = organizer.TestGrid.ItemCount; double initialHeight = organizer.Height;
            organizer.TestToggleCollapsed(); await Task.Delay(300);
            Check(organizer.Height < 70 && !organizer.TestGrid.IsVisible, "explicit collapse hides the grid without deleting references");
            organizer.TestToggleCollapsed(); await Task.Delay(300);
            // Expanding must bring back the pre-collapse height within 1 px and the same tile
            // count, which shows collapsing removed no references.
            Check(organizer.Height >= 170 && Math.Abs(organizer.Height - initialHeight) < 1 && organizer.TestGrid.IsVisible && organizer.TestGrid.ItemCount == initialCount, "expand restores saved height and all icons");
            var grid = organizer.TestGrid;
            // At 340x180 the content must exceed the view, so MaxOffset becomes positive. The
            // delays give the layout animation time to settle before PositionsSettled is read.
            organizer.TestResize(340, 180); await Task.Delay(800);
            int narrow = grid.Columns;
            Check(grid.PositionsSettled, "narrow layout settles");
            Check(grid.MaxOffset > 0, "short organizer overflows without ScrollViewer");
            // A deliberately huge scroll request must clamp, ending within 1 px of MaxOffset with
            // the animation stopped.
            grid.ScrollBy(100000); await Task.Delay(900);
            Check(Math.Abs(grid.Offset - grid.MaxOffset) < 1 && !grid.IsAnimating, "smooth scrolling clamps and stops at bottom");
            organizer.TestResize(720, 500); await Task.Delay(900);
            Check(grid.Columns > narrow && grid.PositionsSettled, "resize changes columns and settles tile positions");
            Check(grid.Offset <= grid.MaxOffset + .1, "resize clamps scroll offset");
            Render(organizer, "organizer-wide");
            organizer.TestResize(520, 360); await Task.Delay(700);
            Render(organizer, "organizer");
            // Reordering needs at least two pins. With A,B,C, MovePin(0,2) gives B,C,A, so the
            // config reread from disk must end with A and still hold 3 entries. Afterwards the
            // snapshot is saved back and the Dock rebuilt, so later tests see the original order.
            var pins = Program.S.Pins.ToArray();
            if (pins.Length >= 2) {
                dock.MovePin(0, pins.Length - 1);
                var persisted = new JavaScriptSerializer().Deserialize<Settings>(File.ReadAllText(Program.Config));
                Check(persisted.Pins.Last() == pins[0] && persisted.Pins.Count == pins.Length, "Dock reorder persists all references exactly once");
                Program.S.Pins = pins.ToList(); Program.Save(); dock.Rebuild();
            }
            var resolution = new List<string>();
            foreach (string path in Program.DesktopItems()) {
                // Icons load on a worker thread, and a null icon fails Check before PixelWidth is
                // read. Each size is logged as "name: WxH" into icon-resolution.txt.
                BitmapSource icon = await Task.Run(() => Native.Icon(path) as BitmapSource);
                Check(icon != null, "icon loads: " + Path.GetFileName(path));
                resolution.Add(Path.GetFileName(path) + ": " + icon.PixelWidth + "x" + icon.PixelHeight);
            }
            File.WriteAllLines(Path.Combine(Program.Base, "icon-resolution.txt"), resolution);
            Program.Launchpad(); await Task.Delay(900);
            var pad = Program.App.Windows.OfType<LaunchpadWindow>().First();
            // The launchpad's bottom edge must sit at least 10 px above the Dock plate's top.
            Check(pad.Top + pad.Height <= dock.PlateTop - 10, "launchpad stays above Dock with gap");
            double launchpadTop = pad.Top; var work = SystemParameters.WorkArea;
            Check(launchpadTop >= work.Top, "launchpad stays in work area"); Render(pad, "launchpad"); pad.Dismiss(); await Task.Delay(400);
            Check(pad.WasClosed, "launchpad dismiss animation closes window");
            Render(dock, "dock");
            // Glass should be transparent core plus material highlight, not an opaque wallpaper photo.
            var pane = new GlassPane("liquid", true) { Width = 200, Height = 100 }; pane.Measure(new Size(200,100)); pane.Arrange(new Rect(0,0,200,100));
            var gb = new RenderTargetBitmap(200,100,96,96,PixelFormats.Pbgra32); gb.Render(pane);
            // Reads the centre pixel (100,50). In Pbgra32 the bytes are B,G,R,A, so pix[3] is
            // alpha, which must fall between 1 and 127.
            byte[] pix = new byte[4]; gb.CopyPixels(new Int32Rect(100,50,1,1), pix, 4, 0);
            Check(pix[3] > 0 && pix[3] < 128, "glass center is translucent, no opaque wallpaper layer");
            // A plain WPF window acts as the other app. It is held in an outer variable so that
            // the finally block closes it if a check fails midway.
            foreign = new Window { Title = "ClearDesk regression ordinary app window", Width = 320, Height = 180, Content = new TextBlock { Text = "Foreground visibility test" } };
            foreign.Show(); foreign.Activate(); await Task.Delay(400);
            // Handles are passed straight to ApplyForeground, so each visibility decision happens
            // synchronously and can be checked right away, without waiting for real foreground
            // events.
            visibility = new DesktopVisibility(dock);
            visibility.ApplyForeground(new WindowInteropHelper(foreign).Handle);
            Check(dock.IsVisible, "Dock stays visible for ordinary foreground window");
            // Hovering at 0.5 enlarges icons first, so the next checks can show that hiding resets
            // the maximum scale to 1.
            dock.TestHover(.5); await Task.Delay(350); Check(dock.TestMaxScale > 1.1, "Dock magnification is active before visibility transition");
            foreign.WindowState = WindowState.Maximized; await Task.Delay(250);
            visibility.ApplyForeground(new WindowInteropHelper(foreign).Handle);
            Check(!dock.IsVisible, "Dock hides for work-area maximized window, including side-taskbar layout");
            Check(Math.Abs(dock.TestMaxScale-1) < .001, "hiding Dock clears magnification immediately");
            // A ForceActivate can briefly expose an empty/unknown foreground while the maximized
            // blocker is still visible. Preserving the last known decision avoids false visibility.
            visibility.ApplyForeground(IntPtr.Zero);
            Check(!dock.IsVisible, "temporary empty foreground preserves hiding while maximized blocker is still visible");
            // Minimizing the blocker and then reporting an empty foreground must bring the Dock
            // back, unlike the empty foreground seen while the blocker was still maximized.
            foreign.WindowState = WindowState.Minimized; await Task.Delay(200);
            visibility.ApplyForeground(IntPtr.Zero);
            Check(dock.IsVisible, "minimizing maximized blocker restores Dock even with empty foreground and no desktop click");
            foreign.WindowState = WindowState.Maximized; await Task.Delay(200);
            visibility.ApplyForeground(new WindowInteropHelper(foreign).Handle);
            // Hiding the maximized window and then passing an empty handle must not leave the Dock
            // hidden.
            foreign.Hide(); visibility.ApplyForeground(IntPtr.Zero);
            Check(dock.IsVisible, "hidden blocker cannot leave Dock stuck behind transient foreground");
            foreign.Show(); foreign.WindowState = WindowState.Normal; await Task.Delay(250);
            visibility.ApplyForeground(new WindowInteropHelper(foreign).Handle);
            Check(dock.IsVisible, "Dock returns after restoring maximized window");
            Check(Math.Abs(dock.TestMaxScale-1) < .001, "restored Dock does not retain enlarged icons");
            // Maximizing and then minimizing leaves a minimized window, which must not count as a
            // blocker.
            foreign.WindowState = WindowState.Maximized; foreign.WindowState = WindowState.Minimized; await Task.Delay(250);
            visibility.ApplyForeground(new WindowInteropHelper(foreign).Handle);
            Check(dock.IsVisible, "minimized maximized window does not hide Dock");
            // The window is restored natively and made borderless and non-resizable. SetWindowPos
            // then stretches it over the full bounds of the Dock's monitor, not just the work
            // area, giving the fullscreen case that differs from a maximized one.
            Native.ShowWindow(new WindowInteropHelper(foreign).Handle, Native.SW_RESTORE); await Task.Delay(100);
            foreign.WindowState = WindowState.Normal;
            foreign.WindowState = WindowState.Normal;
            foreign.WindowStyle = WindowStyle.None; foreign.ResizeMode = ResizeMode.NoResize;
            var area = WinForms.Screen.FromHandle(new WindowInteropHelper(dock).Handle).Bounds;
            Native.SetWindowPos(new WindowInteropHelper(foreign).Handle, IntPtr.Zero, area.Left, area.Top, area.Width, area.Height, 0x0014);
            await Task.Delay(250);
            visibility.ApplyForeground(new WindowInteropHelper(foreign).Handle);
            Check(!dock.IsVisible, "Dock hides for true borderless fullscreen on its monitor");
            foreign.WindowState = WindowState.Minimized; await Task.Delay(200);
            visibility.ApplyForeground(IntPtr.Zero);
            Check(dock.IsVisible, "minimizing borderless fullscreen restores Dock without foreground click");
            foreign.WindowState = WindowState.Normal;
            // Moving the window to 500x400, offset 100 px inside the monitor, means it no longer
            // covers the monitor, so the Dock must reappear.
            Native.SetWindowPos(new WindowInteropHelper(foreign).Handle, IntPtr.Zero, area.Left + 100, area.Top + 100, 500, 400, 0x0014);
            await Task.Delay(200);
            visibility.ApplyForeground(new WindowInteropHelper(foreign).Handle);
            Check(dock.IsVisible, "Dock returns after fullscreen exits");
            // Dual monitor case: a fullscreen foreign on another monitor must not hide our Dock.
            var otherMonitor = new Native.RECT { L = 1920, T = 0, R = 3840, B = 1080 };
            // The two rectangles only meet at x = 1920, so CoversMonitor must return false.
            Check(!DesktopVisibility.CoversMonitor(otherMonitor, new Native.RECT { L = 0, T = 0, R = 1920, B = 1080 }), "fullscreen on another monitor does not hide this Dock");
            foreign.Close(); foreign = null; visibility.ApplyForeground(new WindowInteropHelper(organizer).Handle);
            Check(dock.IsVisible, "Dock returns during desktop widget interaction");
            organizer.TestMaterial("frosted"); dock.TestMaterial("frosted"); await Task.Delay(300);
            Check(organizer.TestSurface.IsFrosted && dock.TestSurface.IsFrosted && dock.TestLiveFrost, "organizer uses wallpaper frost and Dock enables native live frost");
            Check(organizer.TestSurface.FrostEnabled && !dock.TestSurface.FrostEnabled, "live Dock frost does not allocate a wallpaper background over other windows");
            var saved = new JavaScriptSerializer().Deserialize<Settings>(File.ReadAllText(Program.Config));
            Check(saved.Boxes.First().Material == "frosted" && saved.Widgets["dock"].Material == "frosted", "Dock frost choice and organizer frost both persist");
            // Repeat real UI switching: every new path must own its frosted backdrop and dispose
            // it on glass again, instead of leaving an orphaned event subscription/image behind.
            for (int cycle = 0; cycle < 3; cycle++) {
                organizer.TestMaterial("liquid"); dock.TestMaterial("liquid"); await Task.Delay(60);
                // After switching to liquid no backdrop may stay subscribed. After switching back
                // to frosted exactly one may exist, because only the organizer allocates one.
                // Three cycles catch leaks that build up across switches.
                Check(FrostedBackdrop.ActiveCount == 0, "glass switch disposes frost background subscriptions cycle " + cycle);
                organizer.TestMaterial("frosted"); dock.TestMaterial("frosted"); await Task.Delay(60);
                Check(FrostedBackdrop.ActiveCount == 1, "only organizer subscribes to wallpaper changes cycle " + cycle);
            }
            // The launchpad is set to frosted, closed and reopened, then looked up again, because
            // the reopened window is a new instance.
            Program.Launchpad(); await Task.Delay(300);
            var launchpad = Program.App.Windows.OfType<LaunchpadWindow>().First();
            launchpad.TestMaterial("frosted"); launchpad.Close(); Program.Launchpad(); await Task.Delay(300);
            launchpad = Program.App.Windows.OfType<LaunchpadWindow>().First();
            Check(launchpad.TestSurface.IsFrosted && !launchpad.TestSurface.FrostEnabled && launchpad.TestLiveFrost, "launchpad frosted persists and blurs live content behind it instead of the wallpaper image");
            launchpad.TestMaterial("liquid"); launchpad.Close();
            // With every surface back on liquid, the backdrop count must drop to zero.
            organizer.TestMaterial("liquid"); dock.TestMaterial("liquid"); await Task.Delay(200);
            Check(FrostedBackdrop.ActiveCount == 0, "all temporary frost background layers released");
            var otherMonitorMaximized = new Native.RECT { L = 1920, T = 0, R = 3792, B = 1080 };
            // This rectangle starts exactly at the right edge of the Dock's monitor, so even a
            // maximized window there must not hide the Dock.
            Check(!DesktopVisibility.ShouldHide(otherMonitorMaximized, new Native.RECT { L = 0, T = 0, R = 1920, B = 1080 }, true, false), "maximized window on another monitor does not hide this Dock");
            // Same persistence check for the clock: frosted is selected, the clock is closed and a
            // fresh one opened, and the new instance must come up frosted. Switching back to
            // liquid and closing must release its backdrop.
            var clock = new ClockWindow(); clock.Show(); clock.TestMaterial("frosted"); await Task.Delay(120); clock.Close();
            clock = new ClockWindow(); clock.Show(); await Task.Delay(120);
            Check(clock.TestSurface != null && clock.TestSurface.FrostEnabled, "clock explicitly selected frosted material survives reopening");
            clock.TestMaterial("liquid"); clock.Close(); Check(FrostedBackdrop.ActiveCount == 0, "clock backdrop released on close");
            // The remaining suites run in this fixed order and share the live Dock and organizer.
            // A failure in any of them throws into the catch below and skips those after it.
            await DockBehaviorTest.Run(dock, Check);
            await DockTransitionsTest.Run(dock, Check);
            await MusicTests.Run(Check);
            await MenuThemeTests.Run(organizer, dock, Check);
            await SettingsWindowTests.Run(Check);
            await FeatureTests.Run(Check);
            await LyricsTests.Run(dock, Check);
            await V2Tests.Run(organizer, Check);
            await V203Tests.Run(dock, Check);
            await V204Tests.Run(Check);
            await V205Tests.Run(Check);
            await V206Tests.Run(Check);
            await V207Tests.Run(Check);
            await V208Tests.Run(Check);
            await V209Tests.Run(Check);
            await V210Tests.Run(Check);
            await V211Tests.Run(Check);
            await V220Tests.Run(Check);
            results.Add("INFO: visibility uses real window handles with deterministic dispatch; foreground hook registration is self-tested, interactive browser switching was not rechecked.");
            // Disposing here and nulling the field keeps the finally block from disposing it a
            // second time.
            visibility.Dispose(); visibility = null;
            // After a second of idle time, no grid or glass animation may still hold a frame
            // subscription.
            await Task.Delay(1000); Check(FluidGrid.ActiveAnimations == 0 && GlassPane.ActiveAnimations == 0, "grid and glass have no idle frame subscriptions");
        } catch (Exception ex) { results.Add("FAIL: " + ex); Environment.ExitCode = 1; }
        finally {
            // Runs only when a check failed before the normal cleanup, closing what the run
            // opened.
            if (visibility != null) visibility.Dispose(); if (foreign != null) foreign.Close();
            // Results are written on every path, including early CLEARDESK_ONLY returns and
            // failures, before the app quits.
            File.WriteAllLines(Path.Combine(Program.Base, "regression-test.txt"), results); Program.Quit();
        }
    }
}
internal static class SettingsWindowTests {
    /// <summary>
    /// Walks the visual tree depth first, yielding a matching node before its own descendants.
    /// Evaluation is lazy, so each Count, Any or Single walks the tree as it is at that moment,
    /// which is why the callers run UpdateLayout first.
    /// </summary>
    static IEnumerable<T> Children<T>(DependencyObject parent) where T: DependencyObject {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++) { DependencyObject child = VisualTreeHelper.GetChild(parent, i); if (child is T typed) yield return typed; foreach (var nested in Children<T>(child)) yield return nested; }
    }
    /// <summary>
    /// Unlike Render, this does not force layout, truncates the size instead of rounding up, and
    /// saves directly under Program.Base rather than in the preview folder.
    /// </summary>
    static void Capture(SettingsWindow window, string name) { FrameworkElement root=(FrameworkElement)window.Content; RenderTargetBitmap bitmap=new RenderTargetBitmap((int)root.ActualWidth,(int)root.ActualHeight,96,96,PixelFormats.Pbgra32); bitmap.Render(root); PngBitmapEncoder e=new PngBitmapEncoder(); e.Frames.Add(BitmapFrame.Create(bitmap)); using(FileStream f=File.Create(Path.Combine(Program.Base,name+".png")))e.Save(f); }
    internal static async Task Run(Action<bool,string> check) {
        // The three settings this test changes are saved for the finally block. The startup
        // callback throws, so any attempt to change startup during the test fails it.
        bool oldDock=Program.S.Dock; int oldSize=Program.S.DockSize; string oldSource=Program.S.MusicSource; var window=new SettingsWindow(_=>throw new Exception("Startup must not change during settings preview test"));
        try { window.Show(); await Task.Delay(180); window.UpdateLayout();
            // The default page must show 2 cards holding 11 checkboxes in total.
            check(window.TestCards==2 && Children<CheckBox>(window).Count()==11,"settings general page contains the eight original desktop and window switches plus GPU rendering, top taskbar auto-hide and (2.2.4) the unverified-TranslucentTB option"); Capture(window,"settings-general");
            // Pages 0 to 6 are selected in turn, and the &= keeps complete false once any page
            // renders without a card.
            bool complete=true; for(int i=0;i<7;i++){window.TestSelect(i);window.UpdateLayout();complete&=window.TestCards>0;Capture(window,"settings-page-"+i);} check(complete,"all seven settings categories (incl. 组件管理) render without losing their cards");
            // Search reaches beyond the selected page. Controls are found by their
            // AutomationProperties names, and the place search must offer a text box rather than a
            // drop-down.
            window.TestSearch("手动选择区县"); window.UpdateLayout(); check(Children<ComboBox>(window).Count()==0 && Children<TextBox>(window).Any(t=>AutomationProperties.GetName(t)=="手动选择所在地") && Children<Button>(window).Any(b=>AutomationProperties.GetName(b)=="搜索所在地") && Children<Button>(window).Any(b=>AutomationProperties.GetName(b)=="恢复自动定位"),"weather settings offer a county-level place search with an automatic-location reset");
            window.TestSearch("Windows 定位"); window.UpdateLayout(); check(Children<CheckBox>(window).Any(c=>AutomationProperties.GetName(c)=="使用 Windows 定位") && Children<Button>(window).Any(b=>AutomationProperties.GetName(b)=="重新定位并刷新天气"),"weather settings expose the Windows location switch and a re-locate button");
            // Choosing index 1 must write "qq" to MusicSource at once, without pressing apply.
            window.TestSearch("音乐来源"); window.UpdateLayout(); check(window.TestCards==1 && Children<ComboBox>(window).Count()==1,"search finds settings outside the selected category"); ComboBox source=Children<ComboBox>(window).Single(); source.SelectedIndex=1; check(Program.S.MusicSource=="qq","new settings music source updates existing persisted configuration");
            // Opening the drop-down makes the combo box generate item containers, so index 0 must
            // then have one.
            source.IsDropDownOpen=true; await Task.Delay(60); check(source.ItemContainerGenerator.ContainerFromIndex(0)!=null,"light themed source selector generates accessible choices"); source.IsDropDownOpen=false;
            // The click is raised by hand after IsChecked is set, because the setting changes in
            // the click handler. The checkbox is flipped relative to the saved value, so the check
            // works from either starting state.
            window.TestSelect(2); window.UpdateLayout(); CheckBox dock=Children<CheckBox>(window).Single(c=>AutomationProperties.GetName(c)=="显示 Dock 栏"); dock.IsChecked=!oldDock; dock.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); check(Program.S.Dock==!oldDock,"Dock switch retains the original configuration behavior");
            // Setting the slider to 57 and switching pages away and back must keep 57 both in
            // settings and on the rebuilt slider.
            Children<Slider>(window).Single(s=>AutomationProperties.GetName(s)=="图标大小").Value=57; window.TestSelect(0);window.TestSelect(2);window.UpdateLayout(); check(Program.S.DockSize==57 && Children<Slider>(window).Single(s=>AutomationProperties.GetName(s)=="图标大小").Value==57,"changing categories preserves the edited Dock slider value");
            // At 840x570 the page must need no horizontal scrolling (ScrollableWidth 0), and the
            // apply button must still be wider than 70 px.
            window.Width=840;window.Height=570;window.TestSelect(4);window.UpdateLayout();await Task.Delay(60);var scroller=Children<ScrollViewer>(window).First();check(scroller.ScrollableWidth==0 && Children<Button>(window).Single(b=>b.Content as string=="应用设置").ActualWidth>70,"minimum settings size keeps apply action usable without horizontal scrolling");Capture(window,"settings-compact");
            // A query that matches nothing must show the not-found message, not a blank page.
            window.TestSearch("no-such-setting-9284");window.UpdateLayout();check(Children<TextBlock>(window).Any(t=>t.Text.StartsWith("没有找到相关设置")),"empty search shows a readable recovery message");
        } finally { window.Close(); Program.S.Dock=oldDock; Program.S.DockSize=oldSize; Program.S.MusicSource=oldSource; Program.Save(); }
    }
}
}
