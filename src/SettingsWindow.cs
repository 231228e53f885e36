/*
 * Builds the ClearDesk settings window entirely in code: a sidebar with a search box and seven
 * navigation buttons, a scrolling content area, and a footer holding restore, hide and apply
 * actions. BuildPages fills pages 0 to 5 once with grouped rows. Most rows hold a control whose
 * callback writes a field of the shared Settings object and then saves. The widget-management page
 * is rebuilt from WidgetManager.List whenever it is opened or changed. Render alone decides which
 * group cards appear: those of the selected page, or, while the search box has text, every group
 * that has a matching row.
 */
using Microsoft.Win32;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shell;
using System.Windows.Threading;

namespace ClearDesk
{
#pragma warning disable 612
#pragma warning disable 414
    /// <summary>设置窗口；组件管理页可重命名、定位、删除收纳格或关闭组件</summary>
    internal sealed class SettingsWindow : Window
    {
        /// <summary>
        /// Displayed in the sidebar footer, the about page and the current-version row of the
        /// update group.
        /// </summary>
        internal const string Version = "2.2.9";
        /// <summary>
        /// One sidebar entry: its title, its navigation button (Render repaints its colors), and
        /// the group cards it shows. A page's position in pages is its index everywhere else.
        /// </summary>
        private sealed class Page
        {
            public string Name;
            public Button Navigation;
            public List<Group> Groups = new List<Group>();
        }
        /// <summary>
        /// A titled card on a page. Rows is the panel inside Card, and Entries pairs each
        /// searchable row element with its text so Render can collapse rows one by one.
        /// </summary>
        private sealed class Group
        {
            public string Name;
            public Border Card;
            public StackPanel Rows;
            // 行名 + 说明，用来做设置搜索。
            public List<KeyValuePair<FrameworkElement, string>> Entries = new List<KeyValuePair<FrameworkElement, string>>();
        }
        /// <summary>
        /// Wraps content. RefreshManager reads its vertical offset before rebuilding and restores
        /// it afterwards, because Render always scrolls back to the top.
        /// </summary>
        private readonly ScrollViewer scroll;

        /// <summary>
        /// Parses a hex string such as "#1677FF" with a new BrushConverter on each call. A
        /// malformed string makes ConvertFromString throw instead of returning a brush.
        /// </summary>
        private static Brush Color(string hex)
        {
            return (Brush)new BrushConverter().ConvertFromString(hex);
        }

        /// <summary>
        /// Makes a wrapping, vertically centered TextBlock. Callers that want the color inherited
        /// from a parent clear the Foreground again afterwards, as the navigation labels do.
        /// </summary>
        private static TextBlock Label(string text, double size = 14, string color = "#273348")
        {
            return new TextBlock
            {
                Text = text,
                FontSize = size,
                Foreground = Color(color),
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center
            };
        }

        /// <summary>
        /// Runs action on every Click. Only primary buttons get the blue fill, white text and
        /// matching border; other buttons keep whatever the window resources give them.
        /// </summary>
        private static Button ActionButton(string text, Action action, bool primary = false)
        {
            var b = new Button { Content = text, HorizontalContentAlignment = HorizontalAlignment.Center };
            if (primary)
            {
                b.Background = Color("#1677FF");
                b.Foreground = Brushes.White;
                b.BorderBrush = b.Background;
            }
            b.Click += (s, e) => action();
            return b;
        }

        /// <summary>
        /// The Settings instance taken from Program.S when the window is built. The callbacks below
        /// write its fields directly and then save.
        /// </summary>
        private readonly Settings state = Program.S;
        private readonly List<Page> pages = new List<Page>();
        private readonly StackPanel content = new StackPanel();
        /// <summary>
        /// Render rewrites heading and subtitle on every call, so these initial texts only matter
        /// before the first Render.
        /// </summary>
        private readonly TextBlock heading = Label("通用", 28, "#101828");
        private readonly TextBlock subtitle = Label("让桌面保持整洁，让常用触手可及。", 13, "#7D889B");
        /// <summary>
        /// The footer status line. Most actions report their outcome here, and later messages
        /// overwrite earlier ones.
        /// </summary>
        private readonly TextBlock status = Label("设置会保存，组件调整后点击应用。", 11, "#7D889B");
        private readonly TextBox search = new TextBox();
        /// <summary>
        /// Index into pages of the page shown while the search box is empty. The navigation buttons
        /// and TestSelect set it; Render reads it.
        /// </summary>
        private int selected;
        // 组件管理是内置第七项。
        private const int ManagerPage = 6;
        /// <summary>
        /// True while a box-name TextBox has keyboard focus. The Activated handler skips
        /// RefreshManager then, because a rebuild would replace the TextBox the user is typing in.
        /// </summary>
        private bool editing;

        /// <summary>
        /// startup is the callback that turns login startup on or off, and only StartupRow uses it.
        /// The layout is built first, then BuildPages, BuildManager and Render run in that order,
        /// so Render finds every page's groups in place.
        /// </summary>
        internal SettingsWindow(Action<bool> startup)
        {
            Title = "ClearDesk · 设置";
            Icon = AppBrand.Icon;
            Width = 1080;
            // Fits the window to the work area with 32 px to spare, capped at 840. A 1040 px work
            // area gives min(840, 1008) = 840; a 700 px one gives 668. MinHeight still keeps it at
            // least 570.
            Height = Math.Min(840, SystemParameters.WorkArea.Height - 32);
            MinWidth = 840;
            MinHeight = 570;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = Color("#F7F9FC");
            Foreground = Color("#273348");
            FontFamily = new FontFamily("Microsoft YaHei UI");
            FontSize = 13;
            UseLayoutRounding = true;
            SnapsToDevicePixels = true;
            // Display formatting snaps glyphs to whole pixels. Together with UseLayoutRounding
            // above, this keeps the small captions sharp.
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
            Resources = SettingsTheme.Create();
            // Replaces the system title bar. The top 42 px act as a draggable caption, and a zero
            // glass frame hides the system frame. The caption buttons added later must opt into
            // hit testing or clicks on them would drag the window.
            WindowChrome.SetWindowChrome(this, new WindowChrome
            {
                CaptionHeight = 42,
                ResizeBorderThickness = new Thickness(6),
                GlassFrameThickness = new Thickness(0),
                CornerRadius = new CornerRadius(16),
                UseAeroCaptionButtons = false
            });

            // Column 0 is the fixed 225 px sidebar; column 1 takes the rest. The caption buttons
            // are added to column 1 last, so they are drawn above the hero text.
            var root = new Grid { Background = Background };
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(225) });
            root.ColumnDefinitions.Add(new ColumnDefinition());

            var sidebar = new Grid
            {
                Background = new LinearGradientBrush(
                    System.Windows.Media.Color.FromRgb(226, 235, 251),
                    System.Windows.Media.Color.FromRgb(241, 245, 253), 65)
            };
            // The brand and search block and the version label size to content; the navigation
            // list takes the remaining height between them.
            sidebar.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            sidebar.RowDefinitions.Add(new RowDefinition());
            sidebar.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var brand = new StackPanel { Margin = new Thickness(24, 47, 24, 24) };
            var mark = new DockPanel();
            var logo = new Image { Source = AppBrand.Icon, Width = 36, Height = 36, Margin = new Thickness(0, 0, 12, 0) };
            mark.Children.Add(logo);
            var titles = new StackPanel();
            var appName = Label("ClearDesk", 22, "#152139");
            appName.FontWeight = FontWeights.SemiBold;
            titles.Children.Add(appName);
            titles.Children.Add(Label("桌面美化", 11, "#7D889B"));
            mark.Children.Add(titles);
            brand.Children.Add(mark);
            // The icon and placeholder sit on top of the TextBox in the same Grid cell. Neither
            // takes hit tests, so clicks reach the TextBox, and the 30 px left padding keeps typed
            // text clear of the icon.
            var searchHost = new Grid { Margin = new Thickness(0, 28, 0, 0) };
            search.Height = 40; search.Padding = new Thickness(30, 8, 8, 8);
            AutomationProperties.SetName(search, "搜索设置");
            search.ToolTip = "搜索所有设置";
            searchHost.Children.Add(search);
            var icon = Label("\uE721", 13, "#8390A6"); icon.FontFamily = new FontFamily("Segoe MDL2 Assets"); icon.Margin = new Thickness(10, 0, 0, 0); icon.IsHitTestVisible = false; searchHost.Children.Add(icon);
            var placeholder = Label("搜索设置", 12, "#8C97A9"); placeholder.Margin = new Thickness(30, 0, 0, 0); placeholder.IsHitTestVisible = false; searchHost.Children.Add(placeholder);
            // The placeholder shows only while the box is empty. Every keystroke re-renders, so
            // filtering is live, and clearing the text returns to the selected page.
            search.TextChanged += (s, e) => { placeholder.Visibility = search.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed; Render(); };
            brand.Children.Add(searchHost);
            sidebar.Children.Add(brand);

            var nav = new StackPanel { Margin = new Thickness(12, 0, 12, 0) };
            // The order here defines the page indexes that the AddGroup calls use, with 6 being
            // the manager page. Both arrays are indexed by the same i, so they must stay the same
            // length.
            var pageNames = new[] { "通用", "桌面收纳", "Dock 栏", "音乐组件", "外观与材质", "关于", "组件管理" };
            var pageIcons = new[] { "\uE713", "\uE80A", "\uE7F4", "\uE8D6", "\uE790", "\uE946", "\uECA5" };
            for (int i = 0; i < pageNames.Length; i++)
            {
                // Copied per iteration because a for loop shares one i across iterations. Without
                // the copy, every click lambda would see the final value, 7.
                int index = i;
                var page = new Page { Name = pageNames[i] };
                var content = new StackPanel { Orientation = Orientation.Horizontal };
                var iconLabel = Label(pageIcons[i], 19, "#273348");
                iconLabel.FontFamily = new FontFamily("Segoe MDL2 Assets");
                // Clearing the local Foreground lets the icon and name inherit the button's
                // Foreground, which Render switches to white for the highlighted page.
                iconLabel.ClearValue(TextBlock.ForegroundProperty);
                iconLabel.Width = 33;
                var nameLabel = Label(pageNames[i], 14, "#273348");
                nameLabel.ClearValue(TextBlock.ForegroundProperty);
                content.Children.Add(iconLabel); content.Children.Add(nameLabel);
                // Selecting a page first clears the search; if there was text, that alone triggers
                // a Render through TextChanged. For the manager page the list is rebuilt before
                // the final Render, so widgets changed elsewhere show up.
                var b = ActionButton("", () => { selected = index; search.Text = ""; if (index == ManagerPage) BuildManager(); Render(); });
                b.Content = content;
                b.HorizontalContentAlignment = HorizontalAlignment.Stretch;
                b.Padding = new Thickness(16, 11, 8, 11);
                b.Margin = new Thickness(0, 2, 0, 2);
                AutomationProperties.SetName(b, pageNames[i]);
                page.Navigation = b;
                pages.Add(page);
                nav.Children.Add(b);
            }
            Grid.SetRow(nav, 1);
            sidebar.Children.Add(nav);
            var version = Label("版本 " + Version, 11, "#8C97A9");
            version.Margin = new Thickness(24, 20, 0, 22);
            Grid.SetRow(version, 2);
            sidebar.Children.Add(version);

            root.Children.Add(sidebar);

            var main = new Grid();
            main.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            main.RowDefinitions.Add(new RowDefinition());
            main.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetColumn(main, 1);
            root.Children.Add(main);
            var hero = new StackPanel { Margin = new Thickness(30, 47, 30, 22) };
            heading.FontWeight = FontWeights.SemiBold;
            hero.Children.Add(heading);
            subtitle.Margin = new Thickness(0, 6, 0, 0); hero.Children.Add(subtitle);
            main.Children.Add(hero);

            // Disabling horizontal scrolling gives the content a fixed width, which lets long
            // descriptions wrap instead of widening the page.
            scroll = new ScrollViewer
            {
                Content = content,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Padding = new Thickness(30, 0, 23, 10)
            };
            Grid.SetRow(scroll, 1);
            main.Children.Add(scroll);
            var footer = new Grid { Margin = new Thickness(30, 14, 30, 18) };
            footer.ColumnDefinitions.Add(new ColumnDefinition());
            footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // The width cap keeps long messages wrapping beside the action buttons instead of
            // pushing them off the footer.
            status.MaxWidth = 230; status.Margin = new Thickness(0, 0, 10, 0); footer.Children.Add(status);
            var actions = new StackPanel { Orientation = Orientation.Horizontal };
            // When Program.Preview is set, the system desktop is left alone and only the status
            // text changes.
            var reset = ActionButton("恢复桌面图标", () => { if (!Program.Preview) Program.Services.SetIcons(true); status.Text = Program.Preview ? "预览模式：未更改系统桌面。" : "已恢复桌面图标。"; });
            reset.Margin = new Thickness(0, 0, 8, 0); actions.Children.Add(reset);
            // Hide keeps the window instance alive; the close caption button calls Close instead.
            var minimize = ActionButton("收起到托盘", Hide);
            minimize.Margin = new Thickness(0, 0, 8, 0); actions.Children.Add(minimize);
            actions.Children.Add(ActionButton("应用设置", Apply, true));
            Grid.SetColumn(actions, 1); footer.Children.Add(actions);
            Grid.SetRow(footer, 2); main.Children.Add(footer);

            // 自定义标题栏按钮，右上角对齐。
            var caption = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top };
            // The glyph text is drawn in the icon font that Caption sets; the second argument
            // becomes both tooltip and accessible name.
            Button min = Caption("\uE921", "最小化", () => SystemCommands.MinimizeWindow(this));
            // One button toggles the state: a maximized window is restored, and any other state is
            // maximized.
            Button max = Caption("\uE922", "最大化 / 还原", () => { if (WindowState == WindowState.Maximized) SystemCommands.RestoreWindow(this); else SystemCommands.MaximizeWindow(this); });
            caption.Children.Add(min);
            caption.Children.Add(max);
            caption.Children.Add(Caption("\uE8BB", "关闭设置", Close));
            Grid.SetColumn(caption, 1);
            root.Children.Add(caption);
            Content = root;

            BuildPages(startup);
            BuildManager();
            Render();
            // 窗口重新激活时刷新正在显示的管理页；
            // 编辑名称时不刷新，避免打断输入。
            Activated += (s, e) => { if (selected == ManagerPage && search.Text.Length == 0 && !editing) RefreshManager(); };
        }

        /// <summary>
        /// Builds one title-bar glyph button at 44×36 with no padding. SetIsHitTestVisibleInChrome
        /// is what makes it clickable inside the caption area WindowChrome reserves.
        /// </summary>
        private Button Caption(string glyph, string name, Action action)
        {
            Button b = ActionButton(glyph, action);
            b.FontFamily = new FontFamily("Segoe MDL2 Assets");
            b.FontSize = 11;
            b.Width = 44;
            b.Height = 36;
            b.MinHeight = 0;
            b.Padding = new Thickness(0);
            // 按钮背景固定为透明。
            b.Background = Brushes.Transparent;
            b.BorderThickness = new Thickness(0);
            b.ToolTip = name;
            AutomationProperties.SetName(b, name);
            WindowChrome.SetIsHitTestVisibleInChrome(b, true);
            return b;
        }

        /// <summary>
        /// Saves first, then calls Program.Rebuild, then, unless Program.Preview is set,
        /// Program.Services.Apply. The status text confirms both the save and the apply.
        /// </summary>
        private void Apply()
        {
            Program.Save();
            Program.Rebuild();
            if (!Program.Preview) Program.Services.Apply();
            status.Text = "已应用，设置已保存。";
        }

        /// <summary>
        /// Runs after each Toggle, Range and Choice change. It persists immediately but does not
        /// touch the desktop widgets, which is why the message points the user to the apply button.
        /// </summary>
        private void Changed()
        {
            Program.Save();
            status.Text = "已保存，点击应用更新桌面组件。";
        }

        /// <summary>
        /// Creates a white card with a title and an empty rows panel and appends it to
        /// pages[page].Groups. Cards appear on a page in the order of their AddGroup calls; page
        /// must be a valid index into pages.
        /// </summary>
        private Group AddGroup(int page, string title)
        {
            var rows = new StackPanel();
            var card = new StackPanel();
            var heading = Label(title, 16, "#182337");
            heading.FontWeight = FontWeights.SemiBold; heading.Margin = new Thickness(0, 0, 0, 8);
            card.Children.Add(heading); card.Children.Add(rows);
            var border = new Border
            {
                Background = Brushes.White,
                BorderBrush = Color("#E0E5EE"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(13),
                Padding = new Thickness(20, 16, 20, 10),
                Margin = new Thickness(0, 0, 0, 16),
                Child = card
            };
            Group group = new Group { Name = title, Rows = rows, Card = border };
            pages[page].Groups.Add(group);
            return group;
        }

        /// <summary>
        /// Lays out one setting: title and optional description on the left, the control in an
        /// Auto-width right column. Returns the description TextBlock so callers can rewrite it
        /// later, or null when description is null or empty. For example, Row(g, title, null,
        /// button) returns null.
        /// </summary>
        private TextBlock Row(Group group, string title, string description, FrameworkElement control = null)
        {
            TextBlock hint = null;
            var grid = new Grid { Margin = new Thickness(0) };
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // The 20 px right margin separates the text from the control; with no control the text
            // runs to the edge.
            var text = new StackPanel { Margin = new Thickness(0, 8, control == null ? 0 : 20, 8), VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(Label(title, 14, "#273348"));
            if (!string.IsNullOrEmpty(description))
            {
                var desc = Label(description, 12, "#7D889B");
                desc.Margin = new Thickness(0, 4, 0, 0);
                text.Children.Add(desc);
                hint = desc;
            }
            grid.Children.Add(text);
            if (control != null) {
                control.VerticalAlignment = VerticalAlignment.Center; Grid.SetColumn(control, 1); grid.Children.Add(control);
            }
            // Only the top border line is drawn, so consecutive rows are separated by single
            // hairlines.
            Border wrapped = new Border { BorderBrush = Color("#EDF0F5"), BorderThickness = new Thickness(0, 1, 0, 0), Child = grid }; group.Rows.Children.Add(wrapped);
            // The search text is the title and description joined by a space. With a null
            // description it is the title followed by a space, which still matches on the title.
            group.Entries.Add(new KeyValuePair<FrameworkElement, string>(wrapped, title + " " + description));
            return hint;
        }

        private void StartupRow(Group group, Action<bool> startup)
        {
            // The initial tick comes from Program.Startup() at build time, not from a Settings
            // field.
            var toggle = new CheckBox { IsChecked = Program.Startup() };
            AutomationProperties.SetName(toggle, "登录后自动启动");
            // 被 Windows 禁用时，只能打开设置里的
            // “启动应用”页（ms-settings:startupapps）手动允许。
            var open = ActionButton("启动应用设置", () =>
            {
                try
                {
                    // UseShellExecute lets the shell resolve the settings URI. If the launch
                    // throws, the catch below only reports it in the footer.
                    Process.Start(new ProcessStartInfo("ms-settings:startupapps") { UseShellExecute = true });
                }
                catch
                {
                    status.Text = "无法打开 Windows 设置，请在任务管理器的“启动应用”中查看。";
                }
            });
            open.Margin = new Thickness(12, 0, 0, 0);
            AutomationProperties.SetName(open, "打开 Windows 启动应用设置");
            open.ToolTip = "ClearDesk 被 Windows 或安全软件禁用时，在这里重新打开";
            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            panel.Children.Add(toggle); panel.Children.Add(open);
            var hint = Row(group, "登录后自动启动", Program.StartupDescription(), panel);
            // The description is re-read on every activation, so it reflects changes made while
            // the window was in the background.
            Activated += (s, e) => { if (hint != null) hint.Text = Program.StartupDescription(); };
            toggle.Click += (s, e) =>
            {
                // startup receives the requested state. Program.LastStartupOk and
                // LastStartupMessage describe the outcome, so they are read only after this call.
                startup(toggle.IsChecked == true);
                // 启动项未生效时取消勾选，说明文字给出原因。
                if (toggle.IsChecked == true && !Program.LastStartupOk) toggle.IsChecked = false;
                if (hint != null) hint.Text = Program.StartupDescription();
                Changed();
                // An empty message leaves the "saved" text that Changed just wrote.
                if (Program.LastStartupMessage.Length > 0) status.Text = Program.LastStartupMessage;
            };
        }

        /// <summary>
        /// change runs before Changed, so the saved settings already hold the new value.
        /// </summary>
        private void Toggle(Group group, string title, string description, bool initial, Action<bool> change)
        {
            var toggle = new CheckBox { IsChecked = initial };
            AutomationProperties.SetName(toggle, title);
            toggle.Click += (s, e) => { change(toggle.IsChecked == true); Changed(); };
            Row(group, title, description, toggle);
        }

        /// <summary>
        /// A slider snapped to whole steps between min and max. The badge shows the value plus
        /// unit; for example, 48 with " px" shows "48 px". ValueChanged fires on each snap while
        /// dragging, so change and a save run for every step.
        /// </summary>
        private void Range(Group group, string title, string description, int min, int max, int initial, string unit, Action<int> change)
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            var slider = new Slider { Minimum = min, Maximum = max, Value = initial, TickFrequency = 1, IsSnapToTickEnabled = true, Width = 145 };
            AutomationProperties.SetName(slider, title);
            var label = Label(initial + unit, 12, "#1677FF");
            label.TextAlignment = TextAlignment.Center;
            // 数值胶囊是浅蓝底，文字用主色。
            var badge = new Border
            {
                Background = Color("#EDF4FF"),
                CornerRadius = new CornerRadius(12),
                Width = 62,
                Padding = new Thickness(4),
                Margin = new Thickness(12, 0, 0, 0),
                Child = label
            };
            // The cast truncates, but with snapping on integer bounds the value is already whole.
            slider.ValueChanged += (s, e) => { change((int)slider.Value); label.Text = (int)slider.Value + unit; Changed(); };
            panel.Children.Add(slider); panel.Children.Add(badge); Row(group, title, description, panel);
        }

        /// <summary>
        /// The SelectedIndex guard skips -1, which the ComboBox reports when nothing is selected.
        /// An initial value of -1 leaves the combo empty and calls nothing.
        /// </summary>
        private void Choice(Group group, string title, string description, string[] labels, int initial, Action<int> change)
        {
            var combo = new ComboBox { ItemsSource = labels, SelectedIndex = initial };
            AutomationProperties.SetName(combo, title);
            combo.SelectionChanged += (s, e) => { if (combo.SelectedIndex >= 0) { change(combo.SelectedIndex); Changed(); } };
            Row(group, title, description, combo);
        }

        /// <summary>
        /// Fills pages 0 to 5 once per window. Callbacks write straight into state. Those that
        /// affect live system behaviour also call Program.Services.Apply (outside preview) or a
        /// Program refresh method, so they take effect without pressing apply.
        /// </summary>
        private void BuildPages(Action<bool> startup)
        {
            // 通用
            var general = AddGroup(0, "桌面与启动");
            StartupRow(general, startup);
            // Besides saving, this toggle re-applies the services at once, unless Program.Preview
            // is set.
            Toggle(general, "双击桌面隐藏图标", "在桌面空白处双击，隐藏或显示原生图标。", state.Icons, v => { state.Icons = v; if (!Program.Preview) Program.Services.Apply(); });
            Toggle(general, "启动时隐藏原生图标", "退出 ClearDesk 时恢复。", state.HideAtStart, v => state.HideAtStart = v);
            Toggle(general, "空闲时自动隐藏", "一段时间没有操作时，自动隐藏桌面图标。", state.AutoHide, v => state.AutoHide = v);
            Toggle(general, "操作时恢复显示", "恢复被自动隐藏的图标。", state.RestoreOnInput, v => state.RestoreOnInput = v);
            // Seconds from 3 to 120; the value is stored as the whole number the slider snaps to.
            Range(general, "自动隐藏延迟", "空闲多久后隐藏图标。", 3, 120, state.IdleSeconds, " 秒", v => state.IdleSeconds = v);
            var taskbar = AddGroup(0, "任务栏与窗口");
            Toggle(taskbar, "透明任务栏", "保留任务栏图标清晰度，退出时恢复。", state.Taskbar, v => { state.Taskbar = v; if (!Program.Preview) Program.Services.Apply(); });
            // In preview mode the button does nothing, and it gives no status text either way.
            Row(taskbar, "修复透明任务栏组件", "从出厂副本（taskbar-factory.zip）重新释放 TranslucentTB 组件并显示检查结果；提示“组件文件与校验清单不一致”或透明任务栏启动失败时点这里。", ActionButton("修复并检查", () => { if (!Program.Preview) Program.RepairTaskbarComponent(); }));
            Toggle(taskbar, "允许使用未通过校验的 TranslucentTB（不推荐）", "默认关闭。只有文件夹里的 TranslucentTB.exe 版本与出厂版本相同、数字签名有效、但哈希对不上时才会放行（例如被其他工具重新打包）；改过内容的文件不会被放行。开启前请确认文件来源可信。", state.AllowUnverifiedTaskbar, v => state.AllowUnverifiedTaskbar = v);
            Toggle(taskbar, "顶部任务栏自动隐藏", "任务栏放在屏幕顶部时 Windows 不支持自动隐藏：开启后由 ClearDesk 收起任务栏、让窗口铺满屏幕；鼠标停在屏幕最上边缘即可唤出，打开开始菜单或托盘时也会显示。关闭或退出 ClearDesk 时自动恢复。", state.TopTaskbarAutoHide, v => { state.TopTaskbarAutoHide = v; if (!Program.Preview) Program.Services.Apply(); });
            Toggle(taskbar, "窗口最小化动画", "实验性 · 部分窗口可能不支持。", state.Animation, v => { state.Animation = v; if (!Program.Preview) Program.Services.Apply(); });
            Toggle(taskbar, "恢复窗口时播放动画", "从任务栏或桌面恢复窗口时播放。", state.RestoreAnimation, v => state.RestoreAnimation = v);
            Toggle(taskbar, "GPU 硬件加速渲染", "动画更顺滑，但内存占用约增加 150 MB；重启 ClearDesk 后生效。默认关闭以节省内存。", state.GpuRendering, v => state.GpuRendering = v);

            // 桌面盒子
            var boxes = AddGroup(1, "桌面收纳");
            Row(boxes, "新建收纳格", "拖入文件只添加引用，不移动原文件。", ActionButton("新建", Program.NewBox));
            // Re-enables and expands every box and raises any height below 170 to 170; for
            // example, 120 becomes 170 and 300 stays 300. It then saves and rebuilds immediately
            // instead of waiting for apply.
            Row(boxes, "重新显示桌面收纳", "恢复已关闭或折叠的收纳格。", ActionButton("恢复显示", () => { foreach (var b in state.Boxes) { b.Enabled = true; b.Collapsed = false; b.Height = Math.Max(170, b.Height); } Changed(); Program.Rebuild(); }));
            Row(boxes, "整理与查找", "拖动标题移动位置；收纳格支持搜索、网格与列表、缩放和折叠。", null);

            // Dock
            var dock = AddGroup(2, "Dock 与启动台");
            Toggle(dock, "显示 Dock 栏", "固定常用应用，查看正在运行的程序。", state.Dock, v => state.Dock = v);
            Range(dock, "图标大小", "调整 Dock 的基础图标尺寸。", 32, 72, state.DockSize, " px", v => state.DockSize = v);
            // The stored offset is a double, rounded for the slider; each slider step writes an
            // int back and moves the dock live through RefreshDockOffset.
            Range(dock, "距屏幕底部距离", "调整 Dock 与屏幕底边的距离，实时生效；自动隐藏和遮挡判断按新位置计算。", 0, 300, (int)Math.Round(state.DockOffset), " px", v => { state.DockOffset = v; Program.RefreshDockOffset(); });
            Toggle(dock, "窗口遮挡时自动隐藏", "其他应用的窗口挡住 Dock 时，Dock 向下滑出屏幕；鼠标移到屏幕底部边缘即可唤出，遮挡结束后自动回来。", state.DockAutoHide, v => { state.DockAutoHide = v; Program.RefreshDockAutoHide(); });
            Row(dock, "桌面启动台", "快速查找并打开桌面项目。", ActionButton("打开启动台", Program.Launchpad));
            // The stored per-widget record for the launchpad. The material callback edits it and
            // saves on its own.
            var launchpadState = Program.Widget("launchpad", 0, 0, 880, 520);
            // Reading maps only "frosted" to the second option, so any other stored material shows
            // as the first. Writing stores "frosted" for index 1 and "liquid" otherwise, and sets
            // MaterialSelected.
            Choice(dock, "启动台材质", "磨砂会实时模糊启动台后方的窗口和桌面；也可在启动台空白处右键切换。", new[] { "玻璃 · 实时清透", "磨砂 · 实时模糊" }, launchpadState.Material == "frosted" ? 1 : 0, i => { launchpadState.Material = i == 1 ? "frosted" : "liquid"; launchpadState.MaterialSelected = true; Program.Save(); });
            Row(dock, "使用方式", "拖动调整顺序；右键固定应用。点击运行中的应用切回它的窗口；若它已在最前面，再点一次会最小化（与任务栏一致）。", null);

            // 音乐
            var music = AddGroup(3, "音乐控制");
            Toggle(music, "显示音乐组件", "显示歌曲信息，控制播放、上一首和下一首。", state.Music, v => state.Music = v);
            string[] sources = { "auto", "qq", "netease", "kugou", "local" };
            // If Normalize returns a value not in sources, IndexOf gives -1 and the combo starts
            // with no selection. Choosing index i stores sources[i].
            Choice(music, "音乐来源", "选择后点击应用更新音乐组件。", new[] { "自动选择播放器", "QQ 音乐", "网易云音乐", "酷狗音乐", "本地音乐" }, Array.IndexOf(sources, MusicSources.Normalize(state.MusicSource)), i => state.MusicSource = sources[i]);
            Toggle(music, "显示歌词", "优先读取 QQ 音乐／网易云已加载的客户端歌词；没有缓存时向 LRCLIB 发送歌曲信息匹配。", state.MusicLyrics, v => state.MusicLyrics = v);
            Row(music, "连接播放器", "先在客户端播放歌曲。QQ 音乐、网易云音乐已实测；酷狗兼容性尚未真机验证。", null);
            Row(music, "本地播放", "在桌面音乐组件中选择本地音乐，并添加音频文件。", null);

            // 外观
            var appearance = AddGroup(4, "Dock 材质");
            var dockState = Program.Widget("dock", 0, 0, 620, 140);
            // Same material mapping as the launchpad choice. This callback does not save itself;
            // Choice's Changed call does.
            Choice(appearance, "背景材质", "图标保持清晰；磨砂实时模糊后方窗口。", new[] { "玻璃 · 实时清透", "磨砂 · 实时模糊" }, dockState.Material == "frosted" ? 1 : 0, i => { dockState.Material = i == 1 ? "frosted" : "liquid"; dockState.MaterialSelected = true; });
            // Saves and, outside preview, rebuilds the widgets immediately, so the blur mode
            // changes without pressing apply.
            Toggle(appearance, "动态壁纸实时模糊", "默认关闭。开启后“磨砂”材质的组件改为实时模糊身后的真实画面（支持 Wallpaper Engine 等动态壁纸和窗口），由系统合成器（DWM）用显卡完成，会略增加 GPU 占用；关闭时只模糊静态壁纸图片。", state.LiveDesktopBlur, v => { state.LiveDesktopBlur = v; Program.Save(); if (!Program.Preview) Program.Rebuild(); });
            Row(appearance, "组件材质", "右键各桌面组件可独立选择材质、调整大小、锁定位置、新建组件或恢复位置；悬停时拖动右下角也可缩放。", null);
            var desktopWidgets = AddGroup(4, "桌面组件");
            Toggle(desktopWidgets, "时钟", "时间与日期。", state.Clock, v => state.Clock = v);
            Toggle(desktopWidgets, "性能", "CPU、GPU、内存与网络。", state.Performance, v => state.Performance = v);
            Toggle(desktopWidgets, "日历", "查看日期。", state.Calendar, v => state.Calendar = v);
            Toggle(desktopWidgets, "黄历 / 农历", "查看农历信息。", state.Almanac, v => state.Almanac = v);
            Toggle(desktopWidgets, "天气", "自动获取所在地并显示天气。", state.Weather, v => state.Weather = v);
            Toggle(desktopWidgets, "快捷控制", "音量、WLAN、蓝牙开关与 Windows 设置快捷入口。", state.QuickControls, v => state.QuickControls = v);
            // 工具类组件统一由 ToolWidgets 列出。
            foreach (var item in ToolWidgets.Kinds)
            {
                string kind = item.Key;
                // kind is both the key into Descriptions and the argument to On and Set, so each
                // tool toggle reads and writes its own entry.
                Toggle(desktopWidgets, item.Value, ToolWidgets.Descriptions[kind], ToolWidgets.On(kind), v => ToolWidgets.Set(kind, v));
            }
            Toggle(desktopWidgets, "磁吸对齐", "拖动组件时吸附屏幕边缘、其他组件的边缘与中线及等距间隔，并显示参考线；按住 Alt 临时关闭。", state.Magnet, v => state.Magnet = v);
            // DesktopMenu.Sync runs right after the setting changes, so the desktop context menu
            // follows the toggle without apply.
            Toggle(desktopWidgets, "桌面右键新建组件", "在桌面右键菜单加入“ClearDesk 新建组件”。未安装 Windows 11 一级菜单时位于“显示更多选项”里。", state.DesktopMenu, v => { state.DesktopMenu = v; DesktopMenu.Sync(); });

            // Windows 11 一级菜单：在设置里直接启用或关闭，
            // 启用时用本机自签名证书签名并信任后注册到 Windows。
            if (ModernMenu.Available)
            {
                Toggle(desktopWidgets, "Windows 11 一级菜单显示", "已安装一级菜单时，在右键第一层显示“ClearDesk 新建组件”。", state.ModernMenu, v => { state.ModernMenu = v; DesktopMenu.Sync(); });
                var buttons = new StackPanel { Orientation = Orientation.Horizontal };
                // Declared before the lambdas so those can refer to controls created afterwards.
                // showMenuState checks for null; runMenu does not, because only button clicks call
                // it, after all three are set.
                Button enableMenu = null, disableMenu = null;
                TextBlock menuStatus = null;
                // Recomputes the status text from the installed package location and enables the
                // disable button only when a location is found. A non-empty extra message is
                // appended on a new line.
                Action<string> showMenuState = extra =>
                {
                    string location = ModernMenu.InstalledLocation();
                    if (menuStatus != null) menuStatus.Text = ModernMenu.StatusText(ModernMenu.Status(location)) + (string.IsNullOrEmpty(extra) ? "" : "\n" + extra);
                    if (disableMenu != null) disableMenu.IsEnabled = location != null;
                };
                // Both buttons are disabled while ModernMenu.Run works. Afterwards the enable
                // button always comes back, and the disable button follows the installed state. A
                // result key of 0 counts as success: the message is shown as is and the menu is
                // resynced. Any other key prefixes the message with a not-completed note.
                Func<bool, System.Threading.Tasks.Task> runMenu = async enable =>
                {
                    enableMenu.IsEnabled = disableMenu.IsEnabled = false;
                    menuStatus.Text = enable ? "正在启用…（请在弹出的管理员授权窗口中选择“是”）" : "正在关闭并卸载…";
                    var result = await ModernMenu.Run(enable, false);
                    enableMenu.IsEnabled = true;
                    showMenuState(result.Key == 0 ? result.Value : "未完成：" + result.Value);
                    if (result.Key == 0) DesktopMenu.Sync();
                };
                // Runs only after the user confirms with OK; Cancel leaves everything unchanged.
                enableMenu = ActionButton("一键启用", async () =>
                {
                    if (MessageBox.Show(this, "将在本机启用 Windows 11 桌面右键一级菜单“ClearDesk 新建组件”：\n\n"
                        + "1. 在当前用户下生成一张仅本机使用的自签名证书（私钥不可导出，不会上传或随软件分发）；\n"
                        + "2. 用它为菜单组件签名，并以当前文件夹注册到 Windows；\n"
                        + "3. 让系统信任这张证书需要管理员权限，接下来会弹出一次 UAC 授权。\n\n"
                        + "以后可随时点“关闭/卸载”移除程序包和证书。是否继续？", "启用桌面右键一级菜单", MessageBoxButton.OKCancel, MessageBoxImage.Information) == MessageBoxResult.OK)
                        await runMenu(true);
                }, true); enableMenu.Margin = new Thickness(0, 0, 8, 0); buttons.Children.Add(enableMenu);
                disableMenu = ActionButton("关闭/卸载", async () => { await runMenu(false); }); buttons.Children.Add(disableMenu);
                // Starts from the Off status text, which showMenuState(null) on the next line
                // replaces with the real state.
                menuStatus = Row(desktopWidgets, "桌面右键一级菜单", ModernMenu.StatusText(ModernMenu.State.Off), buttons);
                showMenuState(null);
            }
            // 便签
            Row(desktopWidgets, "便签", "可新建多张，自动保存；右键可换颜色或删除。", ActionButton("新建便签", () => Program.NewNote()));

            // 天气与隐私：所在地定位、联网开关、手动选择区县。
            var weatherGroup = AddGroup(4, "天气与隐私");
            // Saves and makes open weather windows refetch without relocating.
            Toggle(weatherGroup, "自动天气联网", "天气：中国大陆优先腾讯天气，备用 Open-Meteo、met.no、wttr.in，逐个回退；定位只在需要时请求。不保存 IP，仅在本机缓存最近一次天气和约 1 公里精度的位置，断网时显示上次数据。", state.WeatherOnline, v => { state.WeatherOnline = v; Program.Save(); RefreshWeather(false); });
            WeatherRows(weatherGroup);

            var updateGroup = AddGroup(5, "软件更新");
            UpdateRows(updateGroup);
            var about = AddGroup(5, "ClearDesk");
            Row(about, "清透桌面", "版本 " + Version + " · 维护者 dorvoria", null);
            Row(about, "本地配置", "配置保存在本机，无账户、广告或遥测；检查更新只会请求版本清单，不上传任何个人信息。", ActionButton("打开配置目录", () => Process.Start(new ProcessStartInfo(Program.Data) { UseShellExecute = true })));
            Row(about, "恢复与退出", "关闭所有组件，恢复桌面和任务栏。", ActionButton("退出并恢复", Program.Quit));
            Row(about, "使用提示", "关闭设置窗口后，ClearDesk 继续在托盘运行。双击托盘图标可再次打开设置。", null);
        }

        /// <summary>
        /// With relocate true, the shared WeatherService is first told the place changed. Then
        /// every open weather window not yet closed refetches with true. ToList copies the window
        /// list, so the loop does not walk the live collection.
        /// </summary>
        private static void RefreshWeather(bool relocate)
        {
            if (relocate) WeatherService.Shared.PlaceChanged();
            foreach (WeatherWindow window in Program.OpenWindows.OfType<WeatherWindow>().ToList())
                if (!window.WasClosed) window.FetchAsync(true);
        }

        /// <summary>
        /// A manual place wins when WeatherManual is set and ManualPlace() returns one; otherwise
        /// the service's current place is used. The city is bracketed after Display only when it is
        /// non-empty and different. An empty Source falls back to an "automatic" label, and
        /// IP-based places get a city-level-only note.
        /// </summary>
        private static string PlaceStatus(Settings st)
        {
            var svc = WeatherService.Shared; var _ = svc.Cached; GeoPlace place = svc.CurrentPlace;
            if (st.WeatherManual)
            {
                GeoPlace manual = st.ManualPlace();
                if (manual != null) return "当前：" + manual.Display + (manual.City.Length > 0 && manual.City != manual.Display ? "（" + manual.City + "）" : "") + " · 手动选择";
            }
            if (place == null || place.Display.Length == 0) return "当前：尚未定位（打开天气组件后自动定位）。";
            return "当前：" + place.Display + (place.City.Length > 0 && place.City != place.Display ? "（" + place.City + "）" : "") + " · " + (string.IsNullOrEmpty(place.Source) ? "自动" : place.Source) + (place.Kind == "ip" ? "，只能到城市级别" : "");
        }

        /// <summary>
        /// Adds the location toggle, current-place row, manual-search row and a collapsible results
        /// panel to g. The locals status and search shadow the window fields of the same names, so
        /// inside this method they mean the place row's description and the search button, not the
        /// footer or the sidebar box.
        /// </summary>
        private void WeatherRows(Group g)
        {
            TextBlock status = null, hint = null;
            Button search = null;
            var box = new TextBox { Width = 170, ToolTip = "输入区、县或城市名，例如 赛罕区、黄浦区" };
            AutomationProperties.SetName(box, "手动选择所在地");
            // 搜索结果区，默认收起。
            var results = new StackPanel { Margin = new Thickness(0, 0, 0, 8), Visibility = Visibility.Collapsed };
            var resultsBorder = new Border { BorderBrush = Color("#EDF0F5"), BorderThickness = new Thickness(0, 1, 0, 0), Child = results };
            Toggle(g, "使用 Windows 定位", "优先用 Windows 定位服务（Wi-Fi / GPS，比 IP 准，不受代理影响）。需要在 Windows 设置 → 隐私和安全性 → 位置 中打开定位并允许桌面应用访问；不可用时自动改用网络 IP。", state.WeatherSystemLocation, v => { state.WeatherSystemLocation = v; Program.Save(); RefreshWeather(true); });
            var relocate = ActionButton("重新定位", () => { RefreshWeather(true); status.Text = "正在重新定位并刷新天气…"; });
            AutomationProperties.SetName(relocate, "重新定位并刷新天气");
            // PlaceStatus never returns an empty string, so Row always returns a TextBlock here.
            status = Row(g, "所在地", PlaceStatus(state), relocate);
            Activated += (s, e) => { if (status != null) status.Text = PlaceStatus(state); };
            // An async lambda stored as an Action, so it behaves like async void and catches its
            // own exceptions. A blank query returns before touching the UI. Otherwise the button
            // is disabled and old results cleared until the lookup ends.
            var doSearch = new Action(async () =>
            {
                string q = box.Text.Trim();
                if (q.Length == 0) return;
                search.IsEnabled = false;
                hint.Text = "正在搜索…";
                results.Children.Clear();
                try
                {
                    var found = await PlaceLookup.SearchAsync(WeatherService.Download, q);
                    if (found.Count == 0) { hint.Text = "没有找到“" + q + "”。可换成区县全称（如 赛罕区）再试，或检查网络。"; return; }
                    hint.Text = "找到 " + found.Count + " 个结果，点击要使用的地点：";
                    foreach (GeoPlace p in found)
                    {
                        // Each result button gets its own place. A non-CN country code is appended
                        // in brackets; for example, "JP" gives "FullName（JP）", while "CN" or an
                        // empty code shows the name alone.
                        GeoPlace place = p;
                        string label = place.FullName + (place.CountryCode.Length > 0 && place.CountryCode != "CN" ? "（" + place.CountryCode + "）" : "");
                        Button pick = ActionButton(label, () => ApplyManual(place, hint, status));
                        pick.Margin = new Thickness(0, 4, 8, 0);
                        pick.HorizontalAlignment = HorizontalAlignment.Left;
                        AutomationProperties.SetName(pick, "选择 " + label);
                        results.Children.Add(pick);
                    }
                }
                catch (Exception ex) { hint.Text = "搜索失败：" + WeatherService.Reason(ex); }
                finally {
                    search.IsEnabled = true;
                    // 有结果时才显示结果区。
                    results.Visibility = results.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                }
            });
            search = ActionButton("搜索", () => doSearch()); search.Margin = new Thickness(8, 0, 0, 0);
            AutomationProperties.SetName(search, "搜索所在地");
            // Enter in the box runs the same search as the button.
            box.KeyDown += (s, e) => { if (e.Key == Key.Return) doSearch(); };
            // Turns manual mode off and relocates; the stored manual fields are kept but no longer
            // used by PlaceStatus.
            var clear = ActionButton("恢复自动", () => { state.WeatherManual = false; Program.Save(); RefreshWeather(true); hint.Text = "已恢复自动定位。"; status.Text = PlaceStatus(state); });
            clear.Margin = new Thickness(8, 0, 0, 0);
            AutomationProperties.SetName(clear, "恢复自动定位");
            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            panel.Children.Add(box); panel.Children.Add(search); panel.Children.Add(clear);
            hint = Row(g, "手动选择区县", "输入区、县或城市名（如 赛罕区、黄浦区）搜索并选择。IP 定位通常只能到城市级别，要显示准确的区县就在这里选。", panel);
            // Added after the search row so it sits directly under it. It is registered in Entries
            // so Render can hide it during searches that do not match.
            g.Rows.Children.Add(resultsBorder);
            g.Entries.Add(new KeyValuePair<FrameworkElement, string>(resultsBorder, "手动选择区县 搜索结果"));
        }

        /// <summary>
        /// Looks up the county by coordinates when the picked place has them but its district is
        /// missing or not county-level. The reverse result is adopted only when its country
        /// matches, or when the picked place has no country. Any lookup failure is swallowed and
        /// the place is saved as picked. p is a search-result object and is changed in place.
        /// </summary>
        private async void ApplyManual(GeoPlace p, TextBlock hint, TextBlock status)
        {
            hint.Text = "正在确认 " + p.FullName + " …";
            try
            {
                // 搜索结果的区县可能缺失或不是县级，按坐标反查一个县级行政区。
                if (p.HasCoords && (p.District.Length == 0 || !PlaceNames.IsCountyLevel(p.District)))
                {
                    GeoPlace rev = await PlaceLookup.ReverseAsync(WeatherService.Download, p.Lat, p.Lon);
                    if (rev.District.Length > 0 && (p.CountryCode.Length == 0 || rev.CountryCode == p.CountryCode))
                    {
                        p.District = rev.District;
                        if (rev.City.Length > 0) p.City = rev.City;
                        if (rev.Province.Length > 0) p.Province = rev.Province;
                    }
                }
            }
            catch { }
            state.WeatherManual = true;
            state.ManualProvince = p.Province;
            state.ManualCity = p.City;
            state.ManualDistrict = p.District;
            // An empty country code is stored as CN.
            state.ManualCountry = p.CountryCode.Length > 0 ? p.CountryCode : "CN";
            // Coordinates are rounded to two decimals, so 40.81234 becomes 40.81. A place without
            // coordinates stores 0 for both.
            state.ManualLat = p.HasCoords ? Math.Round(p.Lat, 2) : 0;
            state.ManualLon = p.HasCoords ? Math.Round(p.Lon, 2) : 0;
            Program.Save();
            RefreshWeather(true);
            hint.Text = "已选择 " + p.Display + "（" + p.FullName + "），天气组件会按它刷新。";
            status.Text = PlaceStatus(state);
        }

        private void UpdateRows(Group g)
        {
            TextBlock hint = null;
            Button check = null;
            // async void 事件处理器：未捕获的异常会直接终止进程，
            // 所以必须把整个检查流程包在 try/finally 里。
            check = ActionButton("检查更新", async () =>
            {
                check.IsEnabled = false;
                hint.Text = "正在检查更新…";
                try
                {
                    UpdateCheckResult result = await UpdateService.CheckAsync();
                    // An incomplete check shows the error with the previous check time and is not
                    // recorded.
                    if (!result.Completed) { hint.Text = result.Error + "（" + UpdateService.LastCheckText() + "）"; return; }
                    UpdateService.Record(result);
                    if (result.Newer)
                    {
                        hint.Text = "发现新版本 " + result.Manifest.Latest + (result.Manifest.NotifyOnly ? "（需要手动下载）。" : "，可以更新。");
                        // A newer version both updates the hint and opens the update window for
                        // the manifest.
                        UpdateWindow.ShowFor(result.Manifest, true);
                    }
                    else hint.Text = "已是最新版本（" + Version + "）。" + UpdateService.LastCheckText();
                }
                catch (Exception ex) { hint.Text = "检查更新失败：" + ex.Message; }
                finally { check.IsEnabled = true; }
            }, true);
            AutomationProperties.SetName(check, "检查更新");
            hint = Row(g, "当前版本 " + Version, UpdateService.LastCheckText(), check);
            Toggle(g, "自动检查更新", "启动后在后台检查，最多每 12 小时一次；只请求版本清单，不上传任何个人信息。关闭后只在你点“检查更新”时联网。", state.AutoUpdateCheck, v => state.AutoUpdateCheck = v);
            // 留空即默认源；有了正式域名后在这里改，不需要重新安装。
            var box = new System.Windows.Controls.TextBox { Width = 270, Text = state.UpdateSource ?? "", ToolTip = "留空使用默认更新源" };
            // Clearing the box fires TextChanged, which stores an empty source, so reset needs no
            // save of its own.
            AutomationProperties.SetName(box, "更新源"); var reset = ActionButton("恢复默认", () => box.Text = ""); reset.Margin = new Thickness(8, 0, 0, 0);
            AutomationProperties.SetName(reset, "恢复默认更新源");
            var line = new StackPanel { Orientation = Orientation.Horizontal }; line.Children.Add(box); line.Children.Add(reset);
            string hintText = "默认 " + UpdateSources.Defaults[0] + "。有了域名后在这里填 https://你的域名/ 即可，不需要重新安装；留空使用默认。";
            var sourceHint = Row(g, "更新源", hintText, line);
            // Saves on every keystroke, but only an empty value or an http(s) URL. An invalid
            // entry leaves the last valid source stored and replaces the hint with an error until
            // the text becomes valid again.
            box.TextChanged += (s, e) =>
            {
                string candidate = box.Text.Trim();
                if (candidate.Length == 0) { state.UpdateSource = ""; Program.Save(); sourceHint.Text = hintText; return; }
                if (UpdateSources.IsHttpUrl(candidate)) { state.UpdateSource = candidate; Program.Save(); sourceHint.Text = hintText; return; }
                sourceHint.Text = "地址无效：只支持 http:// 或 https:// 开头的网址。";
            };
            Row(g, "更新方式", "发现新版本后点“立即更新”：下载 → 验证签名和 SHA256 → ClearDesk 自动退出、替换文件并重新打开；失败会自动恢复旧版本。你的设置和便签保存在 %LOCALAPPDATA%\\ClearDesk，更新不会改动。", null);
        }

        /// <summary>
        /// Rebuilds content from scratch. Without a query only the selected page's groups are
        /// added. With a query every page is scanned, and a row matches when its page name, group
        /// name and entry text, joined, contain the query ignoring case. Row visibility is reset on
        /// every page, clearing what an earlier search hid.
        /// </summary>
        private void Render()
        {
            if (pages.Count == 0) return;
            string query = search.Text.Trim(); bool filtering = query.Length > 0;
            heading.Text = filtering ? "搜索结果" : pages[selected].Name;
            subtitle.Text = filtering ? "查找与“" + query + "”相关的设置。"
                : selected == 0 ? "让桌面保持整洁，让常用触手可及。"
                : selected == ManagerPage ? "在一处查看、定位和管理所有桌面组件。"
                : "按你的习惯，调整每一个细节。";
            content.Children.Clear();
            int visible = 0;
            for (int p = 0; p < pages.Count; p++)
            {
                var page = pages[p];
                bool highlighted = !filtering && p == selected;
                // While filtering, no page is highlighted, because the results can come from
                // several pages.
                page.Navigation.Background = highlighted ? Color("#3985F8") : Brushes.Transparent;
                page.Navigation.Foreground = highlighted ? Brushes.White : Color("#273348");
                page.Navigation.BorderBrush = Brushes.Transparent;
                foreach (var group in page.Groups)
                {
                    bool hasMatch = false;
                    foreach (var entry in group.Entries)
                    {
                        // For example, the query "dock" matches every row on page 2 through the
                        // page name "Dock 栏", and every row of the "Dock 材质" group on page 4
                        // through its group name.
                        bool match = !filtering || (page.Name + " " + group.Name + " " + entry.Value).IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;
                        entry.Key.Visibility = match ? Visibility.Visible : Visibility.Collapsed;
                        hasMatch |= match;
                    }
                    // A group is shown only if at least one of its rows matches, so a group with
                    // no entries never appears.
                    if ((filtering || p == selected) && hasMatch) { content.Children.Add(group.Card); visible++; }
                }
            }
            // Shown when no group qualified; it also counts toward TestCards as one child.
            if (visible == 0)
            {
                var empty = Label("没有找到相关设置，试试“图标”“音乐”或“材质”。", 14, "#7D889B");
                empty.Margin = new Thickness(0, 20, 0, 0);
                content.Children.Add(empty);
            }
            // Jumps to the top on every render; RefreshManager restores its own offset afterwards.
            if (scroll != null) scroll.ScrollToTop();
        }

        /// <summary>
        /// Picks colors from the status text: grey for the closed text, orange for the locked text,
        /// green for any other value.
        /// </summary>
        private static Border Pill(string text)
        {
            string bg = text == "已关闭" ? "#F1F3F7" : text == "已锁定" ? "#FFF4E5" : "#E8F7EE";
            string fg = text == "已关闭" ? "#6B778C" : text == "已锁定" ? "#9A4A00" : "#147A3D";
            var label = Label(text, 11.5, fg); label.TextAlignment = TextAlignment.Center;
            return new Border
            {
                Background = Color(bg),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(9, 3, 9, 3),
                MinWidth = 58,
                Margin = new Thickness(0, 0, 12, 0),
                Child = label,
                VerticalAlignment = VerticalAlignment.Center
            };
        }

        /// <summary>
        /// A compact manager-row button with its own accessible name. danger only changes the text
        /// color.
        /// </summary>
        private Button Small(string text, Action action, string name, bool danger = false)
        {
            var button = ActionButton(text, action);
            button.Margin = new Thickness(6, 0, 0, 0);
            button.MinWidth = 52;
            button.Padding = new Thickness(10, 5, 10, 5);
            if (danger) button.Foreground = Color("#C2410C");
            AutomationProperties.SetName(button, name);
            return button;
        }

        // 测试可替换确认框；正常使用时弹出系统确认。
        private bool ConfirmDelete(string text)
        {
            // The dialog's default button is No, so pressing Enter does not delete; only an
            // explicit Yes returns true.
            return TestConfirm != null
                ? TestConfirm(text)
                : MessageBox.Show(this, text, "ClearDesk · 删除组件", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes;
        }

        /// <summary>
        /// Clears only the manager page's groups and rebuilds them from a fresh WidgetManager.List
        /// snapshot: an actions group, then singleton widgets, notes and boxes. Row closures
        /// capture their entries, so the page must be rebuilt after any change to show the new
        /// state. Other pages are left untouched.
        /// </summary>
        private void BuildManager()
        {
            var manager = pages[ManagerPage];
            manager.Groups.Clear();
            var entries = WidgetManager.List();
            TestEntries = entries;
            var actions = AddGroup(ManagerPage, "组件管理");
            ContextMenu creationMenu = new ContextMenu();
            foreach (var kind in WidgetCatalog.Kinds)
            {
                string kindID = kind.Key;
                var item = new MenuItem { Header = kind.Value };
                // A new widget is created, then the page is rebuilt so it appears in the list at
                // once.
                item.Click += (s, e) => { Program.NewWidget(kindID); RefreshManager(); };
                creationMenu.Items.Add(item);
            }
            MenuTheme.Decorate(creationMenu);
            // 用 ClearDesk 自己的蓝色主按钮，Windows 窗口上可以直接看出它能点。
            Button create = new Button { Content = "新建组件", Background = Color("#1677FF"), Foreground = Brushes.White, BorderBrush = Color("#1677FF") };
            // The menu is opened on click, anchored below the button.
            create.Click += (s, e) => { creationMenu.PlacementTarget = create; creationMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom; creationMenu.IsOpen = true; };
            AutomationProperties.SetName(create, "新建组件");
            Row(actions, "关闭与删除", "“关闭”只是从桌面隐藏，内容、位置和设置都保留，可随时重新显示；“删除”会永久移除该组件及其保存的数据（便签文字、收纳格引用等），但绝不会删除你的真实文件。", create);
            // Entries whose kind is neither a singleton, "note" nor "box" are not listed in any
            // group.
            AddManagerGroup("桌面组件", entries.Where(e => WidgetManager.Singletons.Contains(e.Kind)));
            AddManagerGroup("便签", entries.Where(e => e.Kind == "note"), "还没有便签。点击上方“新建组件”→ 便签。");
            AddManagerGroup("桌面收纳", entries.Where(e => e.Kind == "box"), "还没有收纳格。");
        }

        /// <summary>
        /// The title carries the count; for example, three notes give "便签（3）". A placeholder row is
        /// added only when the list is empty and empty text is given. With no items and no empty
        /// text the group has no entries, and Render leaves it out.
        /// </summary>
        private void AddManagerGroup(string title, IEnumerable<WidgetEntry> items, string empty = null)
        {
            var list = items.ToList();
            var group = AddGroup(ManagerPage, title + "（" + list.Count + "）");
            if (list.Count == 0 && empty != null) Row(group, empty, null);
            foreach (var entry in list) ManagerRow(group, entry);
        }

        private void ManagerRow(Group g, WidgetEntry e)
        {
            var entry = e;
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var text = new StackPanel { Margin = new Thickness(0, 8, 16, 8), VerticalAlignment = VerticalAlignment.Center };
            if (e.Kind == "box")
            {
                // 收纳格名称直接点击即可改名，回车保存，Esc 还原。
                var nameBox = new TextBox
                {
                    Text = e.Name,
                    FontSize = 14,
                    MinWidth = 180,
                    MaxWidth = 320,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Padding = new Thickness(6, 3, 6, 3),
                    ToolTip = "点击即可重命名，回车保存"
                };
                AutomationProperties.SetName(nameBox, "收纳格名称");
                string original = e.Name;
                // Set on focus so that window activation does not rebuild the page while a name is
                // being edited.
                nameBox.GotKeyboardFocus += (s, ev) => { editing = true; };
                nameBox.TextChanged += (s, ev) =>
                {
                    // Renames live on each keystroke but never pushes blank text. The final rename
                    // with the extra true argument happens in commit.
                    if (!string.IsNullOrWhiteSpace(nameBox.Text)) WidgetManager.Rename(entry, nameBox.Text);
                };
                // Runs on Enter, Escape and focus loss. Enter and Escape also clear focus, which
                // fires LostKeyboardFocus and runs commit again with the same text. Blank text
                // reverts to the last committed name.
                Action commit = () =>
                {
                    editing = false;
                    if (string.IsNullOrWhiteSpace(nameBox.Text))
                    {
                        nameBox.Text = original;
                        WidgetManager.Rename(entry, original, true);
                    }
                    else
                    {
                        WidgetManager.Rename(entry, nameBox.Text, true);
                        // Takes entry.Name after the rename, so a later Escape reverts to the
                        // committed name rather than the one shown when the row was built.
                        original = entry.Name;
                        status.Text = "已重命名为“" + entry.Name + "”。";
                    }
                };
                nameBox.LostKeyboardFocus += (s, ev) => commit();
                nameBox.KeyDown += (s, k) =>
                {
                    if (k.Key == Key.Return) { commit(); Keyboard.ClearFocus(); }
                    else if (k.Key == Key.Escape) { nameBox.Text = original; commit(); Keyboard.ClearFocus(); }
                };
                text.Children.Add(nameBox);
            }
            else text.Children.Add(Label(e.Name, 14, "#273348"));
            var detail = Label(e.Detail, 12, "#7D889B");
            detail.Margin = new Thickness(0, 4, 0, 0);
            text.Children.Add(detail);
            row.Children.Add(text);
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            buttons.Children.Add(Pill(e.Status));
            // “显示/关闭”切换组件的可见性。
            buttons.Children.Add(Small(e.Visible ? "关闭" : "显示", () =>
            {
                // Flips the visibility the entry has at click time. The status text reads
                // entry.Visible after the call, so it describes the new state.
                WidgetManager.SetVisible(entry, !entry.Visible);
                status.Text = entry.Visible ? "已显示“" + entry.Name + "”。" : "已关闭“" + entry.Name + "”，可随时重新显示。";
                RefreshManager();
            }, (e.Visible ? "关闭 " : "显示 ") + e.Name));
            // Only entries that WidgetManager reports as resizable get a reset-size button.
            if (WidgetManager.CanResetSize(e)) buttons.Children.Add(Small("重置大小", () =>
            {
                WidgetManager.ResetSize(entry);
                status.Text = "已将“" + entry.Name + "”恢复为默认大小。";
                RefreshManager();
            }, "重置大小 " + e.Name));
            // Refreshes after locating so the row's status and detail reflect any change Locate
            // made.
            buttons.Children.Add(Small("定位", () => { WidgetManager.Locate(entry); RefreshManager(); }, "定位 " + e.Name));
            buttons.Children.Add(Small("删除", () =>
            {
                // Delete receives ConfirmDelete as its confirmation callback. Status and refresh
                // happen only when it reports success.
                if (WidgetManager.Delete(entry, ConfirmDelete)) { status.Text = "已删除“" + entry.Name + "”。"; RefreshManager(); }
            }, "删除 " + e.Name, true));
            Grid.SetColumn(buttons, 1); row.Children.Add(buttons);
            Border wrapped = new Border { BorderBrush = Color("#EDF0F5"), BorderThickness = new Thickness(0, 1, 0, 0), Child = row }; g.Rows.Children.Add(wrapped);
            // Manager rows are searchable by name, detail and status text.
            g.Entries.Add(new KeyValuePair<FrameworkElement, string>(wrapped, e.Name + " " + e.Detail + " " + e.Status));
        }
        // 就地重建管理页，删除或新建后立即刷新，并保留滚动位置。
        internal void RefreshManager()
        {
            // Captures the offset before Render scrolls to the top. UpdateLayout measures the new
            // content first, so the scroller knows the new height before the old offset is
            // reapplied.
            double offset = scroll != null ? scroll.VerticalOffset : 0;
            BuildManager();
            Render();
            if (scroll != null) { scroll.UpdateLayout(); scroll.ScrollToVerticalOffset(offset); }
        }

        // 自动测试：把滚动条定到最底端，验证管理页底部是否显示完整。
        internal void TestScrollEnd() { scroll.UpdateLayout(); scroll.ScrollToEnd(); scroll.UpdateLayout(); }

        /// <summary>
        /// Setting Text fires TextChanged, which renders just as typing does.
        /// </summary>
        internal void TestSearch(string text) { search.Text = text; }
        /// <summary>
        /// Unlike a navigation click, this does not rebuild the manager page before rendering.
        /// </summary>
        internal void TestSelect(int index) { selected = index; search.Text = ""; Render(); }
        /// <summary>
        /// Counts the children of content. The empty-result label also counts, so 1 can mean either
        /// one card or no results.
        /// </summary>
        internal int TestCards { get { return content.Children.Count; } }
        // 测试可替换确认对话框；正常使用时弹出系统确认。
        internal Func<string, bool> TestConfirm;
        // 最近一次管理页枚举的组件，供自动测试定位收纳格等条目使用。
        internal List<WidgetEntry> TestEntries;
    }
#pragma warning restore 612
}
