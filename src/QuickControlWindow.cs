/*
 * Builds a glass widget that shows and changes the system output volume, toggles the WLAN and
 * Bluetooth radios, and swaps to a per-app mixer page inside the same window. The constructor
 * builds every control up front. Reading audio, WLAN and Bluetooth is deferred to a
 * background-priority dispatcher callback, so the window can appear before any system query runs.
 * After that, live state arrives from a one-second volume tick, a ten-second WLAN timer, network
 * status events, radio Changed events and two Bluetooth device watchers, and each feeds
 * ShowVolume, ShowWifi or ShowBluetooth. Closing the window runs Cleanup, which stops the timers
 * and watchers and disposes the system handles.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Windows.Devices.Bluetooth;
using Windows.Devices.Enumeration;
using Windows.Networking.Connectivity;

namespace ClearDesk {
  public class QuickControlWindow : GlassWindow {
    /// <summary>
    /// Stays null until the deferred load runs, so every reader checks it for null, and most also
    /// check Available, before touching it.
    /// </summary>
    OutputVolume volume;
    RadioSwitch wifi, bluetooth;
    /// <summary>
    /// Holds one watcher for classic Bluetooth and one for low-energy devices; it stays null if
    /// creating them threw.
    /// </summary>
    DeviceWatcher[] btWatchers;
    /// <summary>
    /// Holds the ids of devices currently connected and is changed only inside dispatcher
    /// callbacks; btNames keeps names after removal, and only this set decides what is counted.
    /// </summary>
    readonly HashSet<string> btConnected = new HashSet<string>();
    readonly Dictionary<string, string> btNames = new Dictionary<string, string>();

    Path speaker;
    TextBlock volumeIcon, volumePercent, deviceName;
    TextBlock wifiIcon, wifiTitle, wifiStatus;
    TextBlock btIcon, btStatus;
    Border wifiTile, btTile;
    Border fill, thumb;
    Grid bar;
    Button muteButton;
    /// <summary>
    /// Holds the WLAN snapshot from the last successful ReadWifi; bars is null when no signal bars
    /// were reported.
    /// </summary>
    bool wifiConnected;
    string ssid;
    int? bars;
    DispatcherTimer signal;
    /// <summary>
    /// Set only after the network subscription succeeds, so Cleanup unsubscribes only when there is
    /// something to remove.
    /// </summary>
    bool netHooked;
    // 详情双页：主页与混音器。
    StackPanel mainPage;
    MixerPage mixer;
    Grid pages;
    bool mixerOpen;
    /// <summary>
    /// Each page gets its own transform so the two slides animate independently; both animated and
    /// instant switches target these same instances.
    /// </summary>
    readonly TranslateTransform mainShift = new TranslateTransform(), mixerShift = new TranslateTransform();

    /// <summary>
    /// The layout is built top to bottom: volume header, volume row, radio tiles, then shortcuts,
    /// and all of it is placed into the two-page grid.
    /// </summary>
    public QuickControlWindow()
      : base(Program.Widget("quick", 20, 110, 340, 300), "\u5feb\u6377\u63a7\u5236", false) {
      // 音量：设备名（点击切换输出设备）、静音按钮 + 音量条 + 百分比。
      var head = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
      deviceName = Program.Text("\u6b63\u5728\u8bfb\u53d6\u8f93\u51fa\u8bbe\u5907\u2026", 11, "#D3DAE6");
      deviceName.TextWrapping = TextWrapping.NoWrap; deviceName.TextTrimming = TextTrimming.CharacterEllipsis;
      deviceName.VerticalAlignment = VerticalAlignment.Center; deviceName.Margin = new Thickness(10, 0, 0, 0);
      deviceName.Cursor = Cursors.Hand; deviceName.ToolTip = "\u5207\u6362\u8f93\u51fa\u8bbe\u5907";
      // Clicking the device name opens the output-device menu built by DeviceMenu.
      deviceName.MouseLeftButtonUp += DeviceClick;
      volumeIcon = Glyph("\uE767", 13); volumeIcon.Margin = new Thickness(0, 0, 6, 0);
      var volumeTitle = Program.Text("\u97f3\u91cf", 13, "#F4F6FC"); volumeTitle.FontWeight = FontWeights.SemiBold;
      volumeTitle.VerticalAlignment = VerticalAlignment.Center;
      DockPanel.SetDock(volumeIcon, Dock.Left); DockPanel.SetDock(volumeTitle, Dock.Left);
      head.Children.Add(volumeIcon); head.Children.Add(volumeTitle);
      deviceName.HorizontalAlignment = HorizontalAlignment.Right;
      head.Children.Add(deviceName);

      speaker = new Path { Stroke = Brushes.White, StrokeThickness = 1.3, StrokeLineJoin = PenLineJoin.Round,
        Width = 18, Height = 16, Stretch = Stretch.None, Data = Geometry.Parse("M2,5.5 H5 L9,2 V14 L5,10.5 H2 Z") };
      // 静音按钮与其他图标按钮相同，只是图标换成扬声器图形。
      muteButton = IconButton("\uE767", "\u9759\u97f3", ToggleMute); muteButton.Content = speaker;

      // A transparent background makes the whole 28px-tall grid hit-testable, not just the 4px
      // track drawn inside it.
      bar = new Grid { Height = 28, Background = Brushes.Transparent, Cursor = Cursors.Hand, Margin = new Thickness(10, 0, 10, 0) };
      AutomationName(bar, "\u97f3\u91cf");
      // The track is added first, so fill and thumb, added later, draw over it.
      bar.Children.Add(new Border { Height = 4, CornerRadius = new CornerRadius(2), VerticalAlignment = VerticalAlignment.Center,
        Background = new SolidColorBrush(Color.FromArgb(60, 255, 255, 255)) });
      fill = new Border { Height = 4, CornerRadius = new CornerRadius(2), VerticalAlignment = VerticalAlignment.Center,
        HorizontalAlignment = HorizontalAlignment.Left, Width = 0, Background = new SolidColorBrush(Color.FromRgb(76, 155, 255)) };
      // The thumb is 14px wide, and ShowVolume subtracts 7 from its position to centre it on the
      // level.
      thumb = new Border { Width = 14, Height = 14, CornerRadius = new CornerRadius(7), Background = Brushes.White,
        VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left };
      bar.Children.Add(fill); bar.Children.Add(thumb);
      bar.MouseLeftButtonDown += BarDown; bar.MouseMove += BarMove; bar.MouseLeftButtonUp += BarUp;
      // SizeChanged triggers a redraw because fill width and thumb position come from ActualWidth,
      // which is 0 before the first layout.
      bar.MouseWheel += BarWheel; bar.SizeChanged += BarResized;

      volumePercent = Program.Text("\u2014", 12, "#F4F6FC");
      volumePercent.Width = 40; volumePercent.TextAlignment = TextAlignment.Right; volumePercent.VerticalAlignment = VerticalAlignment.Center;
      var volumeRow = new Grid { Margin = new Thickness(0, 0, 0, 10) };
      volumeRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
      volumeRow.ColumnDefinitions.Add(new ColumnDefinition());
      volumeRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
      Grid.SetColumn(bar, 1); Grid.SetColumn(volumePercent, 2);
      volumeRow.Children.Add(muteButton); volumeRow.Children.Add(bar); volumeRow.Children.Add(volumePercent);

      // 无线电：WLAN 与蓝牙卡片，图标切换开关，文字打开设置。
      var networks = IconButton("\uE712", "\u53ef\u7528\u7f51\u7edc", OpenWifiFlyout, 13);
      wifiTile = Tile("\uE701", "WLAN", out wifiIcon, out wifiTitle, out wifiStatus, ToggleWifi, OpenWifi, networks);
      // Bluetooth discards its heading TextBlock and gets no extra button, unlike the WLAN tile.
      btTile = Tile("\uE702", "\u84dd\u7259", out btIcon, out _, out btStatus, ToggleBluetooth, OpenBluetooth, null);
      var radios = new UniformGrid3(); radios.Add(wifiTile); radios.Add(btTile);
      radios.Panel.Margin = new Thickness(0, 0, 0, 8);

      // 快捷入口：混音器与常用设置页。
      var shortcuts = new UniformGrid3();
      shortcuts.Add(ShortcutAction("\uE9E9", "\u6df7\u97f3\u5668", "\u6309\u5e94\u7528\u8c03\u8282\u97f3\u91cf", OpenMixer));
      shortcuts.Add(Shortcut("\uE7F4", "\u663e\u793a", "ms-settings:display"));
      shortcuts.Add(Shortcut("\uE713", "\u8bbe\u7f6e", "ms-settings:"));

      mainPage = new StackPanel { RenderTransform = mainShift };
      mainPage.Children.Add(head); mainPage.Children.Add(volumeRow);
      mainPage.Children.Add(radios.Panel); mainPage.Children.Add(shortcuts.Panel);
      // The mixer receives a getter instead of the volume object, because volume is still null
      // here and is assigned later by the deferred load.
      mixer = new MixerPage(() => volume, ShowVolume, CloseMixer, OpenAppVolume) { RenderTransform = mixerShift };
      pages = new Grid();
      // Both pages share the single cell of this grid; ShowMixer switches between them through
      // visibility, opacity and X offset.
      pages.Children.Add(mainPage); pages.Children.Add(mixer);
      Body.Children.Add(pages);

      // These run before the switches exist, so both views resolve to Loading and the tiles show
      // an initial state.
      ShowWifi(); ShowBluetooth();
      wifi = new RadioSwitch(Windows.Devices.Radios.RadioKind.WiFi, Dispatcher);
      wifi.Changed += ShowWifi;
      bluetooth = new RadioSwitch(Windows.Devices.Radios.RadioKind.Bluetooth, Dispatcher);
      bluetooth.Changed += ShowBluetooth;
      // Subscribing can throw; in that case netHooked stays false and only the timer refreshes
      // WLAN.
      try { NetworkInformation.NetworkStatusChanged += OnNetwork; netHooked = true; } catch (Exception ex) { Program.Log(ex); }
      signal = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
      signal.Tick += SignalTick; signal.Start();
      Closed += Cleanup;
      // 设备与无线电的读取都不阻塞窗口出现：窗口显示后再读。
      Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)(async () => {
        if (WasClosed) return;
        volume = new OutputVolume(); ShowVolume();
        ReadWifi(); WatchBluetooth();
        await wifi.Start(); await bluetooth.Start();
      }));
      // 其他程序也会改音量：每秒重读一次（窗口隐藏或折叠时跳过）。
      Tick(1000, ShowVolume);
    }

    /// <summary>
    /// The null check covers calls made before the constructor body has created pages.
    /// </summary>
    protected override void OnResponsive(double extraW, double extraH) {
      CenterBody(extraH);
      // 延展且混音器未打开时页面居中，否则充满高度。
      if (pages != null) pages.VerticalAlignment = extraH > 1 && !mixerOpen ?
        VerticalAlignment.Center : VerticalAlignment.Stretch;
    }

    static void AutomationName(UIElement e, string name) { AutomationProperties.SetName(e, name); }

    internal static TextBlock Glyph(string g, double size) {
      return new TextBlock { Text = g, FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
        FontSize = size, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center,
        HorizontalAlignment = HorizontalAlignment.Center };
    }

    // 圆角扁平按钮，悬停时降低不透明度。
    static ControlTemplate flat;
    /// <summary>
    /// One template is built once, cached in a static field and shared by every flat button.
    /// Background and Padding are bound to the templated button, so each instance keeps its own
    /// values.
    /// </summary>
    internal static ControlTemplate Flat() {
      if (flat != null) return flat;
      var t = new ControlTemplate(typeof(Button));
      var body = new FrameworkElementFactory(typeof(Border));
      body.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
      body.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background") {
        RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
      body.SetBinding(Border.PaddingProperty, new System.Windows.Data.Binding("Padding") {
        RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
      var content = new FrameworkElementFactory(typeof(ContentPresenter));
      content.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
      content.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
      body.AppendChild(content);
      t.VisualTree = body;
      var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
      hover.Setters.Add(new Setter(UIElement.OpacityProperty, 0.78));
      t.Triggers.Add(hover);
      flat = t;
      return t;
    }

    /// <summary>
    /// Handling the click stops it from bubbling to parent elements. Focusable false keeps keyboard
    /// focus away from these buttons.
    /// </summary>
    static Button IconButton(string glyph, string name, Action click, double size = 16) {
      var b = new Button { Content = Glyph(glyph, size), Template = Flat(),
        Background = new SolidColorBrush(Color.FromArgb(30, 255, 255, 255)), Width = 36, Height = 36,
        Padding = new Thickness(0), ToolTip = name, Cursor = Cursors.Hand, Focusable = false };
      AutomationName(b, name);
      b.Click += (s, e) => { click(); e.Handled = true; };
      return b;
    }

    // 图标开关 + 标题 + 实时状态；点击文字打开对应设置。
    Border Tile(string glyph, string title, out TextBlock icon, out TextBlock heading, out TextBlock status,
                Action toggle, Action open, Button extra) {
      var grid = new Grid();
      grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
      grid.ColumnDefinitions.Add(new ColumnDefinition());
      grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

      var ib = IconButton(glyph, title + " \u5f00\u5173", toggle, 17);
      // The cast relies on IconButton putting the Glyph TextBlock in as Content; Show methods
      // later change its Text and Opacity.
      icon = (TextBlock)ib.Content;
      grid.Children.Add(ib);

      // The transparent background makes the gaps between the two text lines clickable as well.
      var labels = new StackPanel { Margin = new Thickness(8, 0, 2, 0), VerticalAlignment = VerticalAlignment.Center,
        Background = Brushes.Transparent, Cursor = Cursors.Hand, ToolTip = "\u6253\u5f00" + title + "\u8bbe\u7f6e" };
      heading = Program.Text(title, 13, "#F4F6FC"); heading.FontWeight = FontWeights.SemiBold;
      status = Program.Text("\u8bfb\u53d6\u4e2d\u2026", 11, "#D3DAE6"); status.TextTrimming = TextTrimming.CharacterEllipsis;
        status.TextWrapping = TextWrapping.NoWrap; status.Margin = new Thickness(0, 2, 0, 0);
      labels.Children.Add(heading); labels.Children.Add(status);
      labels.MouseLeftButtonUp += (s, e) => { open(); e.Handled = true; };
      Grid.SetColumn(labels, 1);
      grid.Children.Add(labels);

      // 附加按钮放在卡片右缘。
      if (extra != null) {
        extra.Width = 26; extra.Height = 26; extra.Background = Brushes.Transparent;
        Grid.SetColumn(extra, 2);
        grid.Children.Add(extra);
      }
      // Every tile starts with OffBrush; ShowWifi and ShowBluetooth switch it to OnBrush while the
      // radio is on.
      return new Border { Child = grid, CornerRadius = new CornerRadius(14), Padding = new Thickness(8),
        Background = OffBrush, BorderBrush = new SolidColorBrush(Color.FromArgb(40, 255, 255, 255)), BorderThickness = new Thickness(1) };
    }

    static readonly Brush OnBrush = new SolidColorBrush(Color.FromArgb(150, 64, 140, 255));
    static readonly Brush OffBrush = new SolidColorBrush(Color.FromArgb(34, 255, 255, 255));
    // 按加入顺序等分列，列间隔 8px。
    sealed class UniformGrid3 {
      public readonly Grid Panel = new Grid();
      public void Add(UIElement e) {
        if (Panel.ColumnDefinitions.Count > 0) Panel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
        Panel.ColumnDefinitions.Add(new ColumnDefinition());
        Grid.SetColumn(e, Panel.ColumnDefinitions.Count - 1);
        Panel.Children.Add(e);
      }
    }
    /// <summary>
    /// Shortcut gets a null uri so it attaches no click handler; the tooltip is replaced and the
    /// given action is attached instead.
    /// </summary>
    Button ShortcutAction(string glyph, string name, string tip, Action action) {
      var b = Shortcut(glyph, name, null); b.ToolTip = tip;
      b.Click += (s, e) => { action(); e.Handled = true; };
      return b;
    }
    internal bool MixerOpen { get { return mixerOpen; } }
    internal MixerPage TestMixer { get { return mixer; } }
    // 详情是同一个窗口里的两页导航：主页左移淡出，混音器从右侧 36px 淡入。
    internal void ShowMixer(bool show) {
      if (mixer == null || show == mixerOpen) return;
      mixerOpen = show;
      var main = mainPage; var page = mixer;
      bool animate = IsVisible && !Program.Rendering;
      // 切换期间两页共享 pages 的同一行并充满它。
      pages.VerticalAlignment = VerticalAlignment.Stretch;
      if (show) {
        page.Visibility = Visibility.Visible; page.Start();
        if (animate) Slide(main, mainShift, 0, -36, 1, 0, () => { if (mixerOpen) main.Visibility = Visibility.Collapsed; });
        else main.Visibility = Visibility.Collapsed;
        if (animate) Slide(page, mixerShift, 36, 0, 0, 1, null);
        else { page.BeginAnimation(UIElement.OpacityProperty, null); mixerShift.BeginAnimation(TranslateTransform.XProperty, null); page.Opacity = 1; mixerShift.X = 0; }
      } else {
        page.Stop(); main.Visibility = Visibility.Visible;
        if (animate) {
          Slide(page, mixerShift, 0, 36, 1, 0, () => { if (!mixerOpen) page.Visibility = Visibility.Collapsed; });
          Slide(main, mainShift, -36, 0, 0, 1, null);
        }
        else { page.Visibility = Visibility.Collapsed; main.BeginAnimation(UIElement.OpacityProperty, null); mainShift.BeginAnimation(TranslateTransform.XProperty, null); main.Opacity = 1; mainShift.X = 0; }
        // Switching forced Stretch, so closing reapplies the responsive rule to restore centring.
        OnResponsive(ExtraWidth, ExtraHeight);
      }
    }
    // 水平位移与不透明度同步过渡 200ms。
    static void Slide(UIElement element, TranslateTransform shift, double fromX, double toX,
                      double fromOpacity, double toOpacity, Action done) {
      // The element is made visible first so a fade-in can be seen; done is attached to the
      // opacity animation, and both animations share the same 200ms ease-out.
      var ease = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut };
      var time = TimeSpan.FromMilliseconds(200);
      element.Visibility = Visibility.Visible;
      var move = new System.Windows.Media.Animation.DoubleAnimation(fromOpacity, toOpacity, new Duration(time)) { EasingFunction = ease };
      if (done != null) move.Completed += (a, b) => done();
      shift.BeginAnimation(TranslateTransform.XProperty, new System.Windows.Media.Animation.DoubleAnimation(fromX, toX, new Duration(time)) { EasingFunction = ease });
      element.BeginAnimation(UIElement.OpacityProperty, move);
    }
    // 图标 + 名称的快捷入口；给出 uri 时点击即打开。
    Button Shortcut(string glyph, string name, string uri) {
      var row = new StackPanel { Orientation = Orientation.Horizontal };
      row.Children.Add(Glyph(glyph, 13));
      var label = Program.Text(name, 11.5, "#F4F6FC"); label.Margin = new Thickness(6, 0, 0, 0);
      row.Children.Add(label);
      var b = new Button { Content = row, Template = Flat(),
        Background = new SolidColorBrush(Color.FromArgb(30, 255, 255, 255)), Height = 32,
        Padding = new Thickness(6, 0, 6, 0), Cursor = Cursors.Hand, ToolTip = "\u6253\u5f00 " + name, Focusable = false };
      AutomationName(b, name);
      if (uri != null) b.Click += (s, e) => { Open(uri); e.Handled = true; };
      return b;
    }

    /// <summary>
    /// Starts explorer.exe from the Windows folder with the flyout URI as its argument, without
    /// shell execute. On failure it logs and opens the WLAN settings page, which Open passes
    /// straight to the shell, so the two methods cannot call each other in a loop.
    /// </summary>
    internal static void OpenWifiFlyout() {
      if (Program.Rendering) return;
      try {
        Process.Start(new ProcessStartInfo(
          System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"),
          "ms-availablenetworks:") { UseShellExecute = false });
      } catch (Exception ex) { Program.Log(ex); Open("ms-settings:network-wifi"); }
    }

    /// <summary>
    /// The flyout URI is routed to OpenWifiFlyout, which runs its own Rendering check; every other
    /// URI is launched through the shell.
    /// </summary>
    internal static void Open(string uri) {
      if (uri == "ms-availablenetworks:") { OpenWifiFlyout(); return; }
      if (Program.Rendering) return;            // 离屏渲染没有桌面，不能启动任何进程
      try { Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true }); }
      catch (Exception ex) { Program.Log(ex); }
    }
    /// <summary>
    /// The level is the click's share of the bar width: on a 200px bar, x=50 gives 0.25. While the
    /// mouse is captured, x can fall outside the bar, and that value is passed to SetLevel
    /// unchanged.
    /// </summary>
    void SeekVolume(double x) {
      if (volume == null || !volume.Available || bar.ActualWidth <= 0) return;
      volume.SetLevel((float)(x / bar.ActualWidth)); ShowVolume();
    }

    // 读数只来自系统；按静音、无声、低于一半、一半以上选扬声器弧线。
    void ShowVolume() {
      // With no device, the level counts as 0 and not muted, so the glyph, fill and thumb all show
      // empty.
      bool ok = volume != null && volume.Available;
      double level = ok ? volume.Level : 0;
      bool muted = ok && volume.Muted;
      volumeIcon.Text = QuickLogic.VolumeGlyph(level, muted);
      // Muted draws a cross; a level at or below 0.001 draws no arc; below 0.5 draws one arc;
      // anything else draws two.
      speaker.Data = Geometry.Parse("M2,5.5 H5 L9,2 V14 L5,10.5 H2 Z" +
        (muted ? " M11.5,5.5 L16,10 M16,5.5 L11.5,10" :
         level <= 0.001 ? "" : level < 0.5 ? " M11.5,5.5 Q13,8 11.5,10.5" :
         " M11.5,5.5 Q13,8 11.5,10.5 M13.8,3.5 Q16.6,8 13.8,12.5"));
      volumePercent.Text = ok ? (muted ? "\u9759\u97f3" : QuickLogic.Percent(level)) : "\u2014";
      // The device text has three states: a real device name with a drop arrow, a loading message
      // while volume is null, or a no-device message when volume exists but is unavailable.
      deviceName.Text = ok ? volume.DeviceName + "  \u25be" :
        (volume == null ? "\u6b63\u5728\u8bfb\u53d6\u8f93\u51fa\u8bbe\u5907\u2026" : "\u6ca1\u6709\u53ef\u7528\u7684\u8f93\u51fa\u8bbe\u5907");
      double usable = Math.Max(0, bar.ActualWidth);
      fill.Width = usable * level;
      fill.Opacity = muted ? .35 : 1;
      // Thumb offset is level×width−7, clamped to the range 0 to width−14. On a 200px bar, 0.5
      // gives 93, 1.0 gives 186 rather than 193, and 0 gives 0 rather than −7.
      thumb.Margin = new Thickness(Math.Max(0, Math.Min(usable - 14, usable * level - 7)), 0, 0, 0);
      muteButton.Background = muted ? OnBrush : new SolidColorBrush(Color.FromArgb(30, 255, 255, 255));
      // 混音器打开时同步其主音量行。
      if (mixer != null && mixerOpen) mixer.UpdateMaster();
    }

    // 切换输出设备。
    void DeviceMenu() {
      // Each menu entry uses an Outputs pair, with the key as device id and the value as label,
      // and the current default is checked. When SetDefault returns false, a toast appears and
      // sound settings open.
      if (volume == null) return;
      var menu = new ContextMenu();
      foreach (var output in volume.Outputs()) {
        string id = output.Key;
        var entry = new MenuItem { Header = output.Value, IsChecked = id == volume.DeviceId };
        entry.Click += (a, b) => { if (!CoreAudio.SetDefault(id)) { Toast("\uE783", "无法切换，已打开声音设置"); Open("ms-settings:sound"); } };
        menu.Items.Add(entry);
      }
      // The separator is added only when at least one device entry exists; the settings item is
      // always present.
      if (menu.Items.Count > 0) menu.Items.Add(new Separator());
      var settings = new MenuItem { Header = "声音设置…" };
      settings.Click += (a, b) => Open("ms-settings:sound");
      menu.Items.Add(settings);
      menu.PlacementTarget = deviceName; menu.IsOpen = true;
    }

    /// <summary>
    /// When access is Denied, the radio privacy settings open instead of toggling. Otherwise
    /// Toggle's result is treated as an error message when it is non-null.
    /// </summary>
    async System.Threading.Tasks.Task ToggleRadio(RadioSwitch r, string name) {
      if (r == null) return;
      if (r.View == RadioView.Denied) { Open("ms-settings:privacy-radios"); Toast("\uE72E", "请允许 ClearDesk 控制无线电"); return; }
      string error = await r.Toggle();
      if (error != null) Toast("\uE783", error);
    }

    // 网络变化可能来自后台线程，切回界面线程重读。
    void OnNetwork(object sender) {
      Dispatcher.BeginInvoke((Action)ReadWifi);
    }

    /// <summary>
    /// Takes the first WLAN profile whose connectivity is not None. The SSID falls back to
    /// ProfileName when reading it throws or returns an empty name. The local named bar hides the
    /// volume-bar field inside this loop. If anything else throws, the previous snapshot is kept,
    /// but ShowWifi still runs.
    /// </summary>
    void ReadWifi() {
      try {
        bool connected = false; string name = null; int? strong = null;
        foreach (var profile in NetworkInformation.GetConnectionProfiles()) {
          if (!profile.IsWlanConnectionProfile || profile.GetNetworkConnectivityLevel() == NetworkConnectivityLevel.None) continue;
          connected = true;
          try { name = profile.WlanConnectionProfileDetails.GetConnectedSsid(); } catch { }
          if (string.IsNullOrEmpty(name)) name = profile.ProfileName;
          var bar = profile.GetSignalBars(); if (bar.HasValue) strong = bar.Value;
          break;
        }
        wifiConnected = connected; ssid = name; bars = strong;
      } catch (Exception ex) { Program.Log(ex); }
      ShowWifi();
    }

    void ShowWifi() {
      var view = wifi == null ? RadioView.Loading : wifi.View;
      // Signal bars are passed to the glyph only while connected, so a stale reading is not shown
      // after disconnecting.
      wifiIcon.Text = QuickLogic.WifiGlyph(view == RadioView.On, wifiConnected ? bars : null);
      wifiStatus.Text = QuickLogic.WifiText(view, wifiConnected, ssid, bars);
      wifiStatus.ToolTip = wifiConnected && bars != null ? ssid + " · " + QuickLogic.SignalText(bars) : wifiStatus.Text;
      wifiTile.Background = view == RadioView.On ? OnBrush : OffBrush;
      // Any view other than On dims the icon to MinScale instead of changing the glyph.
      wifiIcon.Opacity = view == RadioView.On ? 1 : MinScale;
    }

    // 监视已连接的经典蓝牙与低功耗蓝牙设备。
    void WatchBluetooth() {
      try {
        // The two selectors match connected classic devices and connected low-energy devices; one
        // watcher is created and started for each.
        string classic = BluetoothDevice.GetDeviceSelectorFromConnectionStatus(BluetoothConnectionStatus.Connected);
        string low = BluetoothLEDevice.GetDeviceSelectorFromConnectionStatus(BluetoothConnectionStatus.Connected);
        btWatchers = new[] { classic, low }.Select(sel => {
          var w = DeviceInformation.CreateWatcher(sel);
          // Watcher events are posted to the dispatcher so btConnected and btNames are only
          // changed on the UI thread.
          w.Added += (s, d) => Dispatcher.BeginInvoke((Action)(() => { btConnected.Add(d.Id); btNames[d.Id] = d.Name; ShowBluetooth(); }));
          w.Removed += (s, d) => Dispatcher.BeginInvoke((Action)(() => { btConnected.Remove(d.Id); ShowBluetooth(); }));
          // Updated has an empty handler, so name changes after a device is added are not
          // reflected.
          w.Updated += (s, d) => { };
          w.Start(); return w;
        }).ToArray();
      } catch (Exception ex) { Program.Log(ex); }
    }

    void ShowBluetooth() {
      var view = bluetooth == null ? RadioView.Loading : bluetooth.View;
      // Connected devices are counted only while the radio is on, so a stale set shows as zero
      // when it is off.
      int count = view == RadioView.On ? btConnected.Count : 0;
      btIcon.Text = "\uE702";                  // 无线电可用时固定蓝牙符号，只用明暗表达关闭
      btIcon.Opacity = view == RadioView.On ? 1 : MinScale;
      btStatus.Text = QuickLogic.BluetoothText(view, count);
      // The tooltip lists connected devices by name, falling back to the id when no name is known,
      // with duplicate names removed.
      btStatus.ToolTip = count > 0 ? string.Join("\n", btConnected.Select(id => btNames.ContainsKey(id) ? btNames[id] : id).Distinct().ToArray()) : btStatus.Text;
      btTile.Background = view == RadioView.On ? OnBrush : OffBrush;
    }

    void ToggleMute() {
      // ShowVolume still runs when no device is available, so the display stays consistent.
      if (volume != null && volume.Available) volume.SetMuted(!volume.Muted);
      ShowVolume();
    }

    void BarDown(object s, MouseButtonEventArgs e) {
      // Capturing the mouse lets BarMove keep tracking a drag after the pointer leaves the bar;
      // BarUp releases it.
      bar.CaptureMouse();
      SeekVolume(e.GetPosition(bar).X); e.Handled = true;
    }

    void BarMove(object s, MouseEventArgs e) {
      if (!bar.IsMouseCaptured) return;
      SeekVolume(e.GetPosition(bar).X); e.Handled = true;
    }

    void BarUp(object s, MouseButtonEventArgs e) { bar.ReleaseMouseCapture(); e.Handled = true; }

    void BarWheel(object s, MouseWheelEventArgs e) {
      // Each wheel event moves the level by a fixed 0.02, whatever the delta size, so one notch up
      // takes 0.50 to 0.52.
      if (volume != null && volume.Available) { volume.SetLevel(volume.Level + (e.Delta > 0 ? .02f : -.02f)); ShowVolume(); }
      e.Handled = true;
    }

    void BarResized(object s, SizeChangedEventArgs e) { ShowVolume(); }

    void DeviceClick(object s, MouseButtonEventArgs e) { DeviceMenu(); e.Handled = true; }

    async void ToggleWifi() { await ToggleRadio(wifi, "WLAN"); }

    void OpenWifi() {
      if (wifi != null && wifi.View == RadioView.Denied) { Open("ms-settings:privacy-radios"); return; }
      OpenWifiFlyout();
    }

    async void ToggleBluetooth() { await ToggleRadio(bluetooth, "蓝牙"); }

    void OpenBluetooth() {
      Open(bluetooth != null && bluetooth.View == RadioView.Denied ? "ms-settings:privacy-radios" : "ms-settings:bluetooth");
    }

    void OpenMixer() { ShowMixer(true); }

    void CloseMixer() { ShowMixer(false); }

    void OpenAppVolume() { ShowMixer(false); Open("ms-settings:apps-volume"); }

    void SignalTick(object sender, EventArgs e) {
      // The timer keeps running while the window is hidden or collapsed; the check just skips the
      // WLAN read in those states.
      if (IsVisible && !State.Collapsed) ReadWifi();
    }

    // 关闭时停止混音器、计时器、网络监听与蓝牙监视，并释放系统句柄。
    void Cleanup(object sender, EventArgs e) {
      if (mixer != null) mixer.Stop();
      if (signal != null) signal.Stop();
      if (netHooked) {
        try { NetworkInformation.NetworkStatusChanged -= OnNetwork; } catch { }
      }
      if (volume != null) volume.Dispose();
      if (wifi != null) wifi.Dispose();
      if (bluetooth != null) bluetooth.Dispose();
      if (btWatchers != null) {
        foreach (var w in btWatchers) {
          try {
            if (w.Status == DeviceWatcherStatus.Started || w.Status == DeviceWatcherStatus.EnumerationCompleted) w.Stop();
          } catch { }
        }
      }
    }

    /// <summary>
    /// These read-only accessors expose the displayed texts and the volume object for inspection
    /// from other code.
    /// </summary>
    internal string TestVolumeText { get { return volumePercent.Text; } }
    internal string TestDeviceText { get { return deviceName.Text; } }
    internal string TestWifiText { get { return wifiStatus.Text; } }
    internal string TestBluetoothText { get { return btStatus.Text; } }
    internal OutputVolume TestVolume { get { return volume; } }
  }
}
