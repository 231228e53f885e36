/*
 * Shows a launcher popup above the dock with a search box over an icon grid of stored paths,
 * filtered by display name as the user types. The window closes on Escape, after an item is
 * opened, when it stays inactive, or when a click lands outside it. A global click watcher and a
 * short deactivation timer drive those last two. A shared `dismissing` flag stops those checks
 * while a dialog, an elevated launch or the closing animation is running. With the frosted
 * material, a separate backdrop object is kept aligned to the root's screen rectangle and faded in
 * step with the show and hide animations, and context menus send edits to `LaunchpadStore` and
 * `Program` settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;

namespace ClearDesk {
/// <summary>
/// The icon template is parsed from XAML on first request and the same instance is returned
/// afterwards. It draws a button as a transparent border with centred content, so only the content
/// shows.
/// </summary>
internal static class FluidUI {
    private static ControlTemplate iconTemplate;
    public static ControlTemplate IconTemplate() {
        if (iconTemplate == null) iconTemplate = (ControlTemplate)System.Windows.Markup.XamlReader.Parse(
            "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='Button'>" +
            "<Border Background='Transparent'><ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/></Border></ControlTemplate>");
        return iconTemplate;
    }
    /// <summary>
    /// Opacity and uniform scale animate together with the same ease-out over `duration`
    /// milliseconds. The origin at (0.5, 0.85) makes scaling pivot near the bottom centre, and a
    /// render transform that is not a ScaleTransform gets replaced.
    /// </summary>
    public static void Animate(UIElement element, double opacity, double scale, int duration) {
        element.RenderTransformOrigin = new System.Windows.Point(.5, .85);
        var transform = element.RenderTransform as ScaleTransform;
        if (transform == null) { transform = new ScaleTransform(1, 1); element.RenderTransform = transform; }
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        var span = TimeSpan.FromMilliseconds(duration);
        element.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(opacity, span) { EasingFunction = ease });
        transform.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(scale, span) { EasingFunction = ease });
        transform.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(scale, span) { EasingFunction = ease });
    }
}

public class LaunchpadWindow : GlassWindow {
    private TextBox search;
    private FluidGrid icons = new FluidGrid { CellMinimum = 112, RowHeight = 112, IconSize = 56 };
    private List<string> paths = new List<string>();
    /// <summary>
    /// Set while closing, while the file dialog is open and during an elevated launch, so
    /// deactivation and outside-click checks do not start a second dismissal.
    /// </summary>
    private bool dismissing;
    private OutsideClickWatcher outside;
    private DispatcherTimer deactivateTimer;
    private DockBackdrop liveBackdrop;
    internal static DateTime AnimationUntil;

    public LaunchpadWindow() : base(CreateState(), "启动台", false) {
        AnimationUntil = DateTime.UtcNow.AddMilliseconds(350);
        // The new glass pane goes in at index 0 so it sits beneath every other child of Root.
        if (Surface != null) Root.Children.Remove(Surface);
        Surface = new GlassPane(State.Material, false);
        Root.Children.Insert(0, Surface);
        Frame.BorderThickness = new Thickness(1);
        // The backdrop is first created at SourceInitialized, because UpdateBackdrop does nothing
        // until the window has a handle, and it starts hidden.
        SourceInitialized += (a, b) => UpdateBackdrop(true);
        LocationChanged += (a, b) => SyncBackdrop();
        SizeChanged += (a, b) => SyncBackdrop();
        IsVisibleChanged += (a, b) => SyncBackdrop();
        // Root starts invisible and 10 units low, and AnimatePopup(true) later brings it to
        // opacity 1 and offset 0.
        Root.Opacity = 0;
        Root.RenderTransform = new TranslateTransform(0, 10);
        Topmost = true;
        ShowActivated = true;
        Header.Visibility = Visibility.Collapsed;
        Layout.Margin = new Thickness(28, 22, 28, 20);
        Body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Body.RowDefinitions.Add(new RowDefinition());
        Body.Height = Height - 44;

        var grid = new Grid { Margin = new Thickness(30, 0, 30, 26) };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var box = new Border {
            CornerRadius = new CornerRadius(20), BorderBrush = new SolidColorBrush(Color.FromArgb(130, 255, 255, 255)),
            BorderThickness = new Thickness(1), Background = new SolidColorBrush(Color.FromArgb(30, 255, 255, 255)),
            Padding = new Thickness(14, 8, 14, 8) };
        var stack = new Grid();
        var hint = Program.Text("⌕  搜索桌面项目", 14, "#CEDAE6"); hint.IsHitTestVisible = false;
        search = new TextBox {
            BorderThickness = new Thickness(0), Background = Brushes.Transparent, Padding = new Thickness(0),
            FontSize = 14, VerticalContentAlignment = VerticalAlignment.Center };
        stack.Children.Add(hint); stack.Children.Add(search); box.Child = stack; grid.Children.Add(box);
        search.TextChanged += (a, b) => { hint.Visibility = search.Text.Length == 0 ? Visibility.Visible : Visibility.Hidden; Refresh(); };
        var add = Program.Button("＋", AddFiles);
        add.Template = FluidUI.IconTemplate(); add.FontSize = 28; add.Width = 44; add.Height = 38;
        Grid.SetColumn(add, 1); grid.Children.Add(add);
        Body.Children.Add(grid);
        Grid.SetRow(icons, 1); Body.Children.Add(icons);
        // The flag is set before the item launches, so the focus loss it causes cannot queue a
        // dismissal, and the window closes at once without the hide animation.
        icons.Open = path => { dismissing = true; Program.OpenItem(path); Close(); };
        icons.MenuFor = path => BuildItemMenu(path);
        paths = LaunchpadStore.Paths(); Refresh();
        KeyDown += (s, e) => { if (e.Key == Key.Escape) Dismiss(); };
        // After deactivation the window waits 120 ms, then dismisses only if it is still inactive
        // and the foreground window is neither this window nor one of its popups. This lets
        // context menus take focus without closing the launcher.
        deactivateTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(120) };
        deactivateTimer.Tick += (a, b) => { deactivateTimer.Stop();
            if (!dismissing && !IsActive && !OwnsPopup(Native.GetForegroundWindow())) Dismiss(); };
        Deactivated += (a, b) => { if (!Program.Rendering) deactivateTimer.Start(); };
        // Dropped files are pinned through the store, and this handler does not refresh the grid
        // itself.
        AllowDrop = true; Drop += (sender, e) => { if (e.Data.GetDataPresent(DataFormats.FileDrop)) LaunchpadStore.Pin((string[])e.Data.GetData(DataFormats.FileDrop)); };
        Loaded += async (a, b) => {
            search.Focus(); Activate();
            // The show animation is queued at Loaded priority so layout is measured first. It is
            // skipped if the window closed or began dismissing in the meantime.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, (Action)(() => {
                if (!WasClosed && !dismissing) { UpdateLayout(); icons.SettleLayout(); AnimatePopup(true); }
            }));
            if (Program.Rendering) return;
            try {
                // The watcher is built on the thread pool. If the window closed during the await,
                // it is disposed there and never stored, and a failure is only logged, leaving the
                // window without outside-click dismissal.
                var watcher = await Task.Run(() => new OutsideClickWatcher(CheckOutside));
                if (WasClosed) { await Task.Run(() => watcher.Dispose()); return; }
                outside = watcher;
            } catch (Exception e) { Program.Log(e); }
        };
        Closed += (a, b) => { if (liveBackdrop != null) { liveBackdrop.Dispose(); liveBackdrop = null; }
            deactivateTimer.Stop();
            // The field is cleared before the watcher is disposed in the background, so later code
            // never sees a disposed watcher.
            if (outside != null) { var watcher = outside; outside = null; Task.Run(() => watcher.Dispose()); } };
    }

    /// <summary>
    /// Rereads the stored paths and reapplies the current search text.
    /// </summary>
    internal void ReloadItems() { paths = LaunchpadStore.Paths(); Refresh(); }
    internal System.Collections.Generic.IList<string> TestPaths { get { return paths; } }
    internal ContextMenu BuildItemMenu(string path) {
        var m = new ContextMenu();
        // `dismissing` stays set during the elevated launch so the prompt taking focus does not
        // dismiss the window. It is reset if the launch reports failure, and the item is added
        // only when `AdminRun.Supported` allows.
        var admin = Item("以管理员身份运行", () => { dismissing = true;
            if (AdminRun.Run(path)) Close(); else dismissing = false; }); admin.Tag = "admin";
        if (AdminRun.Supported(path)) {
            m.Items.Add(admin);
            m.Items.Add(new Separator());
        }
        m.Items.Add(Item("固定到 Dock", () => { if (!Program.S.Pins.Contains(path)) { Program.S.Pins.Add(path); Program.Save(); Program.RefreshDock(); } }));
        var send = new MenuItem { Header = "发送至桌面收纳" };
        // Each box is copied into `target` so every menu entry's closure keeps its own box.
        // Disabled boxes are labelled but can still be chosen.
        foreach (var b in Program.S.Boxes) { var target = b; send.Items.Add(Item(b.Title + (b.Enabled ? "" : "（已关闭）"), () => SendItem(path, target))); }
        if (send.Items.Count > 0) send.Items.Add(new Separator());
        // A null box is passed for the entry that creates a new organizer.
        send.Items.Add(Item("新建收纳格并添加", () => SendItem(path, null)));
        m.Items.Add(send);
        m.Items.Add(new Separator());
        if (LaunchpadStore.IsPinned(path)) {
            var order = Program.S.LaunchpadItems;
            // The index match ignores case. With three pinned items and `at` = 2, only moving
            // forward is enabled; with `at` = -1 both move entries are disabled.
            int at = order.FindIndex(x => string.Equals(x, path, StringComparison.OrdinalIgnoreCase));
            var up = Item("向前移动", () => LaunchpadStore.Move(path, -1)); up.IsEnabled = at > 0; m.Items.Add(up);
            var down = Item("向后移动", () => LaunchpadStore.Move(path, 1)); down.IsEnabled = at >= 0 && at < order.Count - 1; m.Items.Add(down);
        }
        m.Items.Add(Item("从启动台移除", () => LaunchpadStore.Remove(path)));
        return m;
    }
    private void SendItem(string path, BoxData box) {
        // Any failure is shown to the user in a message box instead of being propagated.
        try { Program.SendToOrganizer(path, box); }
        catch (Exception e) { MessageBox.Show(e.Message, "未能添加到收纳"); }
    }
    /// <summary>
    /// Every material other than "frosted" is stored as "liquid", and then the backdrop is created
    /// or disposed to match.
    /// </summary>
    protected override void Material(string material) { base.Material(material == "frosted" ? "frosted" : "liquid"); UpdateBackdrop(); }
    internal void TestMaterial2(string material) { Material(material); }
    internal string CurrentMaterial { get { return State.Material; } }
    internal bool TestLiveFrost { get { return liveBackdrop != null && liveBackdrop.Enabled; } }
    internal float TestBackdropOpacity { get { return liveBackdrop != null ? liveBackdrop.TargetOpacity : -1; } }
    internal IntPtr TestBackdropHandle { get { return liveBackdrop != null ? liveBackdrop.Handle : IntPtr.Zero; } }
    private void UpdateBackdrop(bool hidden = false) {
        if (WasClosed || new System.Windows.Interop.WindowInteropHelper(this).Handle == IntPtr.Zero) return;
        if (State.Material == "frosted" && liveBackdrop == null) {
            liveBackdrop = new DockBackdrop();
            // A new backdrop appears instantly, fully shown or hidden: hidden when requested or
            // when Root is still below half opacity, for example mid-animation.
            liveBackdrop.Fade(hidden || Root.Opacity < .5 ? 0f : 1f, 0);
        }
        if (State.Material != "frosted" && liveBackdrop != null) { liveBackdrop.Dispose(); liveBackdrop = null; }
        SyncBackdrop();
    }
    private void SyncBackdrop() {
        if (liveBackdrop == null || WasClosed) return;
        IntPtr owner = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        // Without a visible, laid-out and connected root, the backdrop is told to hide with an
        // empty rectangle.
        if (!IsVisible || Root.ActualWidth < 1 || Root.ActualHeight < 1 || PresentationSource.FromVisual(Root) == null) {
            liveBackdrop.Sync(owner, Rect.Empty, 1, false);
            return;
        }
        Point p = Root.PointToScreen(new Point());
        Point q = Root.PointToScreen(new Point(Root.ActualWidth, Root.ActualHeight));
        // The scale is the ratio of screen pixels to layout units times 22/25. For example, a Root
        // 800 units wide spanning 1200 pixels gives 1.5 × 22 / 25 = 1.32.
        liveBackdrop.Sync(owner, new Rect(p, q), (q.X - p.X) / Root.ActualWidth * 22 / 25, true);
    }
    protected override ContextMenu Menu() {
        var menu = base.Menu();
        // Only the first item of the base menu, the materials submenu, is kept and relabelled,
        // plus the settings item found by its header text, and everything else is discarded.
        var mats = (MenuItem)menu.Items[0];
        ((MenuItem)mats.Items[0]).Header = "玻璃 · 实时清透";
        ((MenuItem)mats.Items[1]).Header = "磨砂 · 实时模糊";
        var settings = menu.Items.OfType<MenuItem>().FirstOrDefault(m => Equals(m.Header, "打开设置"));
        menu.Items.Clear();
        menu.Items.Add(mats);
        var add = new MenuItem { Header = "添加到启动台…", Icon = MenuTheme.Glyph("\uE710") };
        add.Click += (a, b) => AddFiles();
        menu.Items.Add(add);
        var restore = new MenuItem { Header = "恢复已移除的项目", Icon = MenuTheme.Glyph("\uE777") };
        // The restore list is rebuilt when the menu is built, when it opens and when the submenu
        // opens, so it reflects removals made since.
        restore.SubmenuOpened += (a, b) => FillRestore(restore); FillRestore(restore);
        menu.Opened += (a, b) => FillRestore(restore);
        menu.Items.Add(restore);
        if (settings != null) { menu.Items.Add(new Separator()); menu.Items.Add(settings); }
        return menu;
    }
    internal static void FillRestore(MenuItem restore) {
        restore.Items.Clear();
        var items = LaunchpadStore.Removed;
        foreach (string target in items) {
            // System items use their registered name, and others use the file name without
            // extension, falling back to the full target when that is empty.
            string name = SystemItems.IsSystem(target) ? SystemItems.NameOf(target) : Path.GetFileNameWithoutExtension(target);
            restore.Items.Add(new MenuItem { Header = string.IsNullOrEmpty(name) ? target : name, ToolTip = target });
            ((MenuItem)restore.Items[restore.Items.Count - 1]).Click += (a, b) => LaunchpadStore.Restore(target);
        }
        // A restore-all entry, which passes null, is added only when more than one item was
        // removed, and a disabled placeholder is shown when none were.
        if (items.Count > 1) {
            restore.Items.Add(new Separator());
            var all = new MenuItem { Header = "全部恢复" };
            all.Click += (a, b) => LaunchpadStore.Restore(null);
            restore.Items.Add(all);
        }
        if (items.Count == 0) restore.Items.Add(new MenuItem { Header = "（没有已移除的项目）", IsEnabled = false });
    }
    internal ContextMenu TestBlankMenu() { return ContextMenu; }
    /// <summary>
    /// A handle counts as owned if it is this window, an in-process popup whose root visual type is
    /// named PopupRoot, or a window whose parent chain reaches this window within eight steps.
    /// </summary>
    private bool OwnsPopup(IntPtr h) {
        if (h == IntPtr.Zero) return false;
        IntPtr window = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        if (h == window) return true;
        var src = System.Windows.Interop.HwndSource.FromHwnd(h);
        if (src != null && src.RootVisual != null && src.RootVisual.GetType().Name == "PopupRoot") return true;
        for (int i = 0; i < 8 && h != IntPtr.Zero; i++) { h = Native.GetParent(h); if (h == window) return true; }
        return false;
    }
    internal void CheckOutside(Native.POINT point) {
        if (dismissing || WasClosed || !IsVisible) return;
        Native.RECT b;
        if (!Native.GetWindowRect(new System.Windows.Interop.WindowInteropHelper(this).Handle, out b)) return;
        // A point inside the window rectangle is ignored, with the right and bottom edges
        // exclusive.
        if (point.X >= b.L && point.X < b.R && point.Y >= b.T && point.Y < b.B) return;
        if (!OwnsPopup(Native.WindowFromPoint(point))) Dismiss();
    }

    /// <summary>
    /// Places the popup above the dock plate, or 100 units above the work-area bottom when no dock
    /// is open. For example, with a work area from 0 to 1040 and 1920 wide, and a plate top of 980:
    /// above = 966, height = min(520, 942) = 520, width = 880, and Y = 446, with X centred on the
    /// dock and kept 16 units inside both work-area edges.
    /// </summary>
    private static BoxData CreateState() {
        var wa = SystemParameters.WorkArea;
        var dock = Program.App.Windows.OfType<DockWindow>().FirstOrDefault(w => !w.WasClosed);
        double above = dock != null ? dock.PlateTop - 14 : wa.Bottom - 100;
        // The bottom edge is held at least 180 units below the work-area top.
        above = Math.Max(wa.Top + 180, above);
        double width = Math.Min(880, wa.Width - 32), height = Math.Min(520, above - wa.Top - 24);
        double cx = dock != null ? dock.Left + dock.Width / 2 : wa.Left + wa.Width / 2;
        var state = Program.Widget("launchpad", 0, 0, width, height);
        state.X = Math.Max(wa.Left + 16, Math.Min(wa.Right - width - 16, cx - width / 2)); state.Y = above - height;
        state.Width = width; state.Height = height; state.Collapsed = false; state.Locked = true;
        if (state.Material != "frosted") state.Material = "liquid";
        return state;
    }
    private void AnimatePopup(bool show) {
        var transform = Root.RenderTransform as TranslateTransform;
        if (transform == null) { transform = new TranslateTransform(); Root.RenderTransform = transform; }
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        // Showing takes 160 ms to reach full opacity and offset 0, and hiding takes 100 ms to
        // reach opacity 0 and offset 6. The backdrop is realigned and faded over the same time.
        var time = TimeSpan.FromMilliseconds(show ? 160 : 100);
        if (liveBackdrop != null) { SyncBackdrop(); liveBackdrop.Fade(show ? 1f : 0f, (int)time.TotalMilliseconds); }
        Root.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(show ? 1 : 0, time) { EasingFunction = ease });
        transform.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(show ? 0 : 6, time) { EasingFunction = ease });
    }
    private void AddFiles() {
        // The modal dialog deactivates the window, so `dismissing` stays set until it returns.
        dismissing = true;
        var dialog = new OpenFileDialog { Title = "添加到启动台", Multiselect = true, Filter = "所有文件|*.*" };
        if (dialog.ShowDialog(this) == true) LaunchpadStore.Pin(dialog.FileNames);
        dismissing = false;
    }

    internal bool TestGridSettled { get { return icons.PositionsSettled; } }
    /// <summary>
    /// Repeated calls do nothing once dismissing has started. Close runs after 110 ms so the 100 ms
    /// hide animation can finish first.
    /// </summary>
    public void Dismiss() {
        if (dismissing || WasClosed) return;
        dismissing = true; AnimatePopup(false);
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(110) };
        timer.Tick += (a, b) => { timer.Stop(); Close(); }; timer.Start();
    }
    /// <summary>
    /// Matching is a case-insensitive substring search on the display name under the current
    /// culture. An empty search text matches every path, because IndexOf of an empty string returns
    /// 0.
    /// </summary>
    private void Refresh() { icons.SetItems(paths.Where(p => Program.DisplayName(p).IndexOf(search.Text ?? "", StringComparison.CurrentCultureIgnoreCase) >= 0), false); }
}
}
