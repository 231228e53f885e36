/*
 * Shows a single update prompt for an UpdateManifest, building the whole layout in code from the
 * manifest's version, date, size, signed flag, change list or notes, and page address. The skip
 * and later buttons hand the manifest to UpdateService and close the window. The primary button
 * either opens a release page (notify-only manifests) or runs StartInstall. StartInstall locks the
 * buttons through SetBusy and streams progress from UpdateService.InstallAsync onto the bar
 * through the dispatcher. After a successful install it quits the program. ShowFor reuses the open
 * window through a static field, and closing the window cancels any download in flight.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shell;
using Microsoft.Win32;

namespace ClearDesk {
// 发现新版本后的弹窗：展示版本与更新说明，立即更新 / 稍后提醒 / 跳过此版本 / 关闭。
internal sealed class UpdateWindow : Window {
    /// <summary>
    /// The window ShowFor hands back on later calls; the Closed handler clears it so the next call
    /// builds a fresh window.
    /// </summary>
    static UpdateWindow current;
    readonly UpdateManifest m;
    readonly TextBlock status, notes;
    readonly ProgressBar bar;
    readonly Button now, later, skip;
    /// <summary>
    /// Created anew for each install attempt; the Closing handler cancels it, so closing the window
    /// mid-download aborts InstallAsync.
    /// </summary>
    CancellationTokenSource cts;
    /// <summary>
    /// Set through SetBusy; StartInstall returns at once while it is true, so repeated clicks
    /// cannot start a second install.
    /// </summary>
    bool busy;

    // 复用已打开的窗口，避免叠出多个窗口。
    internal static UpdateWindow ShowFor(UpdateManifest manifest, bool manual) {
        // A reused window keeps the manifest it was built with, and the new manifest argument is
        // not applied. If Show or Activate throws (for example on a window that was already
        // closed), the reference is dropped and a new window is built below.
        if (current != null) {
            try { current.Show(); current.Activate(); return current; }
            catch { current = null; }
        }
        current = new UpdateWindow(manifest);
        // Clearing the static on Closed makes sure a closed window is never reused, whether it was
        // closed by the X button, skip, later or StartInstall.
        current.Closed += (a, b) => { current = null; };
        current.Show(); current.Activate();
        return current;
    }

    /// <summary>
    /// Read-only accessors to the status text, the notes text and the three action buttons, so
    /// callers can inspect the window state without walking the visual tree.
    /// </summary>
    internal string TestStatus { get { return status.Text; } }
    internal Button TestNow { get { return now; } }
    internal Button TestLater { get { return later; } }
    internal Button TestSkip { get { return skip; } }
    internal string TestNotes { get { return notes.Text; } }

    /// <summary>
    /// Parses a "#RRGGBB" string through BrushConverter, creating a new brush on every call; a
    /// malformed string throws.
    /// </summary>
    static Brush Br(string hex) { return (Brush)new BrushConverter().ConvertFromString(hex); }
    static TextBlock Label(string text, double size, string color, FontWeight? weight = null) {
        TextBlock t = new TextBlock { Text = text, FontSize = size, Foreground = Br(color), TextWrapping = TextWrapping.Wrap };
        if (weight != null) t.FontWeight = weight.Value;
        return t;
    }
    /// <summary>
    /// Converts bytes to mebibytes with one decimal, using invariant culture so the separator is
    /// always a dot: 5242880 gives "5.0 MB", and 1500000 gives "1.4 MB".
    /// </summary>
    static string Mb(long n) {
        return (n / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture) + " MB";
    }

    internal UpdateWindow(UpdateManifest manifest) {
        m = manifest;
        Title = "ClearDesk · 软件更新";
        try { Icon = AppBrand.Icon; } catch { }
        Width = 520;
        SizeToContent = SizeToContent.Height;
        // 小屏幕上更新说明可能较长：限制窗口高度，超出部分内部滚动，按钮始终可见。
        MaxHeight = Math.Max(420, System.Windows.SystemParameters.WorkArea.Height - 40);
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Br("#FFFFFF");
        Foreground = Br("#273348");
        // 使用设置页的浅色主题资源。
        FontFamily = new FontFamily("Microsoft YaHei UI");
        FontSize = 13;
        UseLayoutRounding = true;
        SnapsToDevicePixels = true;
        Resources = SettingsTheme.Create();
        // Custom chrome with a 42 px drag area, no resize border and no system caption buttons.
        // That is why a close button is added by hand further down and marked hit-testable.
        WindowChrome.SetWindowChrome(this, new WindowChrome {
            CaptionHeight = 42, ResizeBorderThickness = new Thickness(0), GlassFrameThickness = new Thickness(0),
            CornerRadius = new CornerRadius(16), UseAeroCaptionButtons = false });

        // Both the content stack and the close button go into this one-cell grid, so the close
        // button overlays the top-right corner of the content.
        Grid root = new Grid { Background = Brushes.White };
        StackPanel s = new StackPanel { Margin = new Thickness(32, 38, 32, 26) };

        // 头部
        DockPanel head = new DockPanel();
        head.Children.Add(new Image { Source = AppBrand.Icon, Width = 44, Height = 44, Margin = new Thickness(0, 0, 14, 0) });
        StackPanel titles = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        titles.Children.Add(Label("发现新版本", 22, "#101828", FontWeights.SemiBold));
        titles.Children.Add(Label("ClearDesk " + m.Latest + " 已发布", 13, "#7D889B"));
        head.Children.Add(titles);
        s.Children.Add(head);

        // 版本对比卡片
        Border card = new Border {
            Background = Br("#F5F8FC"), CornerRadius = new CornerRadius(12),
            Padding = new Thickness(16, 12, 16, 12), Margin = new Thickness(0, 20, 0, 0) };
        Grid row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition());
        StackPanel cur = new StackPanel();
        cur.Children.Add(Label("当前版本", 11.5, "#8C97A9"));
        // The current-version text is a literal string here; only the latest version comes from
        // the manifest.
        cur.Children.Add(Label("2.2.9", 18, "#273348", FontWeights.SemiBold));
        StackPanel lat = new StackPanel();
        lat.Children.Add(Label("最新版本", 11.5, "#8C97A9"));
        lat.Children.Add(Label(m.Latest, 18, "#1677FF", FontWeights.SemiBold));
        Grid.SetColumn(lat, 1);
        row.Children.Add(cur);
        row.Children.Add(lat);
        // Each fact is added only when present, and the line is omitted when the list stays empty.
        // For example, a date "D", size 0 and Signed true produce "发布于 D  ·  已通过签名验证 ✓".
        List<string> meta = new List<string>();
        if (m.Date.Length > 0) meta.Add("发布于 " + m.Date);
        if (m.Size > 0) meta.Add("大小 " + Mb(m.Size));
        if (m.Signed) meta.Add("已通过签名验证 ✓");
        StackPanel cardBody = new StackPanel();
        cardBody.Children.Add(row);
        if (meta.Count > 0) {
            TextBlock metaLabel = Label(string.Join("  ·  ", meta), 11.5, "#7D889B");
            metaLabel.Margin = new Thickness(0, 10, 0, 0);
            cardBody.Children.Add(metaLabel);
        }
        card.Child = cardBody;
        s.Children.Add(card);

        // 更新说明
        TextBlock notesTitle = Label("更新说明", 14, "#182337", FontWeights.SemiBold);
        notesTitle.Margin = new Thickness(0, 20, 0, 8);
        s.Children.Add(notesTitle);
        // The Changes list wins and is shown as bulleted lines. Otherwise NotesText is used, cut
        // to 1800 characters plus an ellipsis when longer. When both are empty, a fixed sentence
        // pointing to the release page is shown.
        string body = m.Changes.Count > 0
            ? string.Join("\n", m.Changes.Select(c => "•  " + c))
            : (m.NotesText.Length > 0 ? (m.NotesText.Length > 1800 ? m.NotesText.Substring(0, 1800) + "…" : m.NotesText) : "本次更新的详细说明请查看发布页。");
        notes = Label(body, 12.5, "#4A566B");
        notes.LineHeight = 20;
        // Capping the notes at 190 px makes long notes scroll inside this box instead of growing
        // the window past MaxHeight.
        ScrollViewer sv = new ScrollViewer {
            Content = notes, MaxHeight = 190,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Padding = new Thickness(0, 0, 8, 0) };
        s.Children.Add(new Border {
            BorderBrush = Br("#E6EAF1"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10), Padding = new Thickness(14, 10, 8, 10), Child = sv });
        // The link is built only when PageUrl is non-empty. It opens through the shell so the
        // default handler is used, and any launch failure is swallowed.
        if (!string.IsNullOrEmpty(m.PageUrl)) {
            Button page = new Button {
                Content = "查看完整发布说明", Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                Foreground = Br("#1677FF"), Padding = new Thickness(0, 6, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Left, MinHeight = 0 };
            page.Click += (a, b) => {
                try { Process.Start(new ProcessStartInfo(m.PageUrl) { UseShellExecute = true }); } catch { }
            };
            AutomationProperties.SetName(page, "查看完整发布说明"); s.Children.Add(page);
        }

        // 下载进度
        bar = new ProgressBar { Height = 6, Minimum = 0, Maximum = 100, Margin = new Thickness(0, 18, 0, 0),
            Foreground = Br("#1677FF"), Background = Br("#E6EAF1"), Visibility = Visibility.Collapsed };
        status = Label("", 12, "#7D889B");
        status.Margin = new Thickness(0, 8, 0, 0);
        status.Visibility = Visibility.Collapsed;
        s.Children.Add(bar);
        s.Children.Add(status);

        // 按钮行
        StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 22, 0, 0) };
        skip = new Button { Content = "跳过此版本", Margin = new Thickness(0, 0, 8, 0) };
        AutomationProperties.SetName(skip, "跳过此版本");
        later = new Button { Content = "稍后提醒", Margin = new Thickness(0, 0, 8, 0) };
        AutomationProperties.SetName(later, "稍后提醒");
        // The label depends on NotifyOnly, and the automation name copies whichever label was
        // chosen; StartInstall may later rename it to "重试".
        now = new Button { Content = m.NotifyOnly ? "打开下载页" : "立即更新",
            Background = Br("#1677FF"), Foreground = Brushes.White, BorderBrush = Br("#1677FF") };
        AutomationProperties.SetName(now, now.Content.ToString());
        buttons.Children.Add(skip);
        buttons.Children.Add(later);
        buttons.Children.Add(now);
        s.Children.Add(buttons);

        root.Children.Add(s);

        // 右上角关闭按钮（贯穿标题栏）
        Button closeBtn = new Button { Content = "\uE8BB", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 11,
            Width = 44, Height = 36, MinHeight = 0, Padding = new Thickness(0), Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, ToolTip = "关闭" };
        AutomationProperties.SetName(closeBtn, "关闭更新窗口");
        // Without this flag, clicks inside the 42 px caption area would be taken as window
        // dragging, and the close button could not be pressed.
        WindowChrome.SetIsHitTestVisibleInChrome(closeBtn, true);
        closeBtn.Click += (a, b) => Close();
        root.Children.Add(closeBtn);

        Content = root;
        skip.Click += (a, b) => { UpdateService.Skip(m); Close(); };
        later.Click += (a, b) => { UpdateService.Remind(m); Close(); };
        now.Click += async (a, b) => await StartInstall();
        // Cancels the current install token on any close path; before the first install cts is
        // still null and nothing happens.
        Closing += (a, b) => { if (cts != null) cts.Cancel(); };
    }

    /// <summary>
    /// The buttons toggle with the flag, but the bar and status are made visible in both
    /// directions, so an error shown after SetBusy(false) stays readable.
    /// </summary>
    void SetBusy(bool on) {
        busy = on;
        skip.IsEnabled = later.IsEnabled = !on;
        now.IsEnabled = !on;
        bar.Visibility = status.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Notify-only manifests just open a page and return. Otherwise the method downloads and
    /// installs through UpdateService. InstallAsync's result is read as null on success and as an
    /// error message otherwise, and a thrown exception is turned into its message the same way.
    /// </summary>
    internal async Task StartInstall() {
        if (busy) return;                                 // 下载中再次触发不生效
        if (m.NotifyOnly) {                               // 仅提醒：不下载安装包
            // With no PageUrl, this falls back to a fixed releases address; launch failures are
            // ignored and the window stays open.
            try { Process.Start(new ProcessStartInfo(string.IsNullOrEmpty(m.PageUrl) ? "https://updates.example/releases" : m.PageUrl) { UseShellExecute = true }); } catch { }
            return;
        }
        SetBusy(true);
        status.Foreground = Br("#7D889B");
        status.Text = "正在准备…";
        bar.Value = 0;
        cts = new CancellationTokenSource();
        string err;
        try {
            // Progress reports are posted to the UI thread with BeginInvoke. The fraction p is
            // scaled to percent and clamped: 0.456 gives 45.6 and 1.2 gives 100.
            err = await UpdateService.InstallAsync(m,
                (st, p) => Dispatcher.BeginInvoke(new Action(() => { status.Text = st; bar.Value = Math.Max(0, Math.Min(100, p * 100)); })),
                cts.Token);
        } catch (Exception ex) { err = ex.Message; }
        // On failure the buttons unlock, the message turns orange, and the primary button becomes
        // "重试"; pressing it runs StartInstall again with a new token source.
        if (err != null) {
            SetBusy(false);
            status.Foreground = Br("#C2410C");
            status.Text = err;
            now.Content = "重试";
            AutomationProperties.SetName(now, "重试");
            return;
        }
        bar.Value = 100;
        status.Text = "更新包已通过签名和完整性校验，ClearDesk 即将自动重启完成更新…";
        // The short pause leaves the success message on screen before Program.Quit ends the
        // process; the window is not closed or unlocked first.
        await Task.Delay(900);
        Program.Quit();
    }
}

}
