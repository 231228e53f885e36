using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace ClearDesk
{
    /// <summary>
    /// The quick controls' second page: the master volume of the default output device and one
    /// volume slider and mute button per program playing on it (its Core Audio sessions, through
    /// ISimpleAudioVolume). While shown (Start .. Stop) it reads the sessions again every second,
    /// so programs that start or stop playing come and go.
    /// </summary>
    internal sealed class MixerPage : StackPanel
    {
        readonly Func<OutputVolume> master;
        readonly Action masterChanged;
        readonly StackPanel apps = new StackPanel();
        readonly TextBlock masterName, masterPercent, empty;
        readonly Slider masterSlider;
        readonly Button masterMute;
        readonly DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        readonly List<AppRow> rows = new List<AppRow>();
        string deviceId;
        bool updating;

        /// <summary>One program on the mixer: its sessions (several for some programs) and its controls.</summary>
        sealed class AppRow
        {
            internal string Key;
            internal List<IAudioSessionControl2> Sessions = new List<IAudioSessionControl2>();
            internal Slider Slider;
            internal TextBlock Percent;
            internal Button Mute;
        }

        /// <param name="master">The window's output volume (null while it is still being read).</param>
        /// <param name="masterChanged">Called after the master row changed the level or mute, so the main page can show it.</param>
        /// <param name="back">Closes the page (back to the main page).</param>
        /// <param name="appSettings">Opens Windows' own per-app volume settings.</param>
        public MixerPage(Func<OutputVolume> master, Action masterChanged, Action back, Action appSettings)
        {
            this.master = master;
            this.masterChanged = masterChanged;
            Visibility = Visibility.Collapsed;
            timer.Tick += (s, e) => { if (IsVisible) Refresh(); };     // not while the widget is hidden or collapsed

            // 标题行：返回、标题、系统的应用音量设置。
            var head = new DockPanel { Margin = new Thickness(0, 0, 0, 8), LastChildFill = true };
            var backButton = Flat(QuickControlWindow.Glyph("\uE72B", 13), "返回", back);
            DockPanel.SetDock(backButton, Dock.Left); head.Children.Add(backButton);
            var more = Flat(Program.Text("应用音量设置", 11, "#D3DAE6"), "打开 Windows 应用音量设置", appSettings);
            DockPanel.SetDock(more, Dock.Right); head.Children.Add(more);
            var title = Program.Text("音量合成器", 13, "#F4F6FC");
            title.FontWeight = FontWeights.SemiBold; title.VerticalAlignment = VerticalAlignment.Center; title.Margin = new Thickness(6, 0, 0, 0);
            head.Children.Add(title);
            Children.Add(head);

            // 主音量行。
            masterName = Program.Text("", 11.5, "#D3DAE6");
            masterName.TextTrimming = TextTrimming.CharacterEllipsis; masterName.TextWrapping = TextWrapping.NoWrap;
            masterSlider = NewSlider();
            masterSlider.ValueChanged += (s, e) =>
            {
                var v = master();
                if (updating || v == null || !v.Available) return;
                v.SetLevel((float)e.NewValue); UpdateMaster(); masterChanged?.Invoke();
            };
            masterPercent = Program.Text("", 11, "#D3DAE6");
            masterMute = Flat(QuickControlWindow.Glyph("\uE767", 14), "静音", () =>
            {
                var v = master();
                if (v == null || !v.Available) return;
                v.SetMuted(!v.Muted); UpdateMaster(); masterChanged?.Invoke();
            });
            Children.Add(Row(QuickControlWindow.Glyph("\uE7F5", 16), masterName, masterSlider, masterPercent, masterMute));

            var line = new Border { Height = 1, Margin = new Thickness(0, 6, 0, 6), Background = new SolidColorBrush(Color.FromArgb(40, 255, 255, 255)) };
            Children.Add(line);
            empty = Program.Text("没有正在使用声音的应用", 11.5, "#D3DAE6");
            empty.Margin = new Thickness(4, 6, 0, 6);
            Children.Add(empty);
            Children.Add(apps);
        }

        // 圆角扁平按钮（主页的模板）。
        static Button Flat(UIElement content, string name, Action click)
        {
            var b = new Button { Content = content, Template = QuickControlWindow.Flat(), Background = Brushes.Transparent, Padding = new Thickness(6, 3, 6, 3),
                ToolTip = name, Cursor = Cursors.Hand, Focusable = false, VerticalAlignment = VerticalAlignment.Center };
            AutomationProperties.SetName(b, name);
            b.Click += (s, e) => { click(); e.Handled = true; };
            return b;
        }

        static Slider NewSlider()
        {
            return new Slider { Minimum = 0, Maximum = 1, SmallChange = .02, LargeChange = .1, IsMoveToPointEnabled = true,
                Focusable = false, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 2, 0, 0) };
        }

        /// <summary>Icon | name over slider | percent | mute.</summary>
        static Grid Row(UIElement icon, TextBlock name, Slider slider, TextBlock percent, Button mute)
        {
            var grid = new Grid { Margin = new Thickness(0, 3, 0, 3) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.Children.Add(icon);
            var middle = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            middle.Children.Add(name); middle.Children.Add(slider);
            Grid.SetColumn(middle, 1); grid.Children.Add(middle);
            percent.HorizontalAlignment = HorizontalAlignment.Right; percent.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(percent, 2); grid.Children.Add(percent);
            Grid.SetColumn(mute, 3); grid.Children.Add(mute);
            return grid;
        }

        public void Start()
        {
            UpdateMaster();
            Refresh();
            timer.Start();
        }

        /// <summary>Stops reading and lets go of the sessions; Start builds the page again.</summary>
        public void Stop()
        {
            timer.Stop();
            Clear();
            deviceId = null;
        }

        /// <summary>Shows the master level, mute and device as the system has them now.</summary>
        public void UpdateMaster()
        {
            var v = master();
            bool ok = v != null && v.Available;
            float level = ok ? v.Level : 0;
            bool muted = ok && v.Muted;
            updating = true;
            try { masterSlider.Value = level; }
            finally { updating = false; }
            masterSlider.IsEnabled = ok; masterMute.IsEnabled = ok;
            masterName.Text = ok ? v.DeviceName : v == null ? "正在读取输出设备…" : "没有可用的输出设备";
            masterPercent.Text = ok ? (muted ? "静音" : QuickLogic.Percent(level)) : "\u2014";
            ((TextBlock)masterMute.Content).Text = QuickLogic.VolumeGlyph(level, muted);
        }

        /// <summary>
        /// Reads the default device's sessions. The same programs as last time only get their
        /// levels refreshed (a slider being dragged is left alone); any change of programs or of
        /// device rebuilds the rows.
        /// </summary>
        void Refresh()
        {
            Dictionary<string, List<IAudioSessionControl2>> found;
            string id;
            try { found = Read(out id); }
            catch (Exception ex) { Program.Log(ex); found = new Dictionary<string, List<IAudioSessionControl2>>(); id = null; }
            if (id == deviceId && found.Keys.OrderBy(k => k).SequenceEqual(rows.Select(r => r.Key).OrderBy(k => k)))
            {
                foreach (var list in found.Values) foreach (var session in list) Marshal.ReleaseComObject(session);
                foreach (var row in rows) Show(row);
                return;
            }
            Clear();
            deviceId = id;
            // 应用按名称排列，系统声音放在最后。
            foreach (var pair in found.OrderBy(p => p.Key == "system" ? 1 : 0).ThenBy(p => Title(p.Key, p.Value[0]), StringComparer.CurrentCultureIgnoreCase))
                rows.Add(NewRow(pair.Key, pair.Value));
            empty.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>The default device's live sessions by program: a process id, or "system" for the system sounds.</summary>
        static Dictionary<string, List<IAudioSessionControl2>> Read(out string id)
        {
            var found = new Dictionary<string, List<IAudioSessionControl2>>();
            IMMDevice device;
            try { CoreAudio.Enumerator().GetDefaultAudioEndpoint(CoreAudio.Render, CoreAudio.Multimedia, out device); }
            catch (COMException) { id = null; return found; }      // no output device
            try
            {
                device.GetId(out id);
                foreach (var session in CoreAudio.Sessions(device))
                {
                    uint pid; session.GetProcessId(out pid);
                    string key = session.IsSystemSoundsSession() == 0 ? "system" : pid.ToString();
                    List<IAudioSessionControl2> list;
                    if (!found.TryGetValue(key, out list)) found[key] = list = new List<IAudioSessionControl2>();
                    list.Add(session);
                }
            }
            finally { Marshal.ReleaseComObject(device); }
            return found;
        }

        /// <summary>The session's own display name, else its process name.</summary>
        static string Title(string key, IAudioSessionControl2 session)
        {
            if (key == "system") return "系统声音";
            string name = null;
            try { session.GetDisplayName(out name); } catch (COMException) { }
            // "@%SystemRoot%\...,-202" style names are resource references, not text.
            if (!string.IsNullOrWhiteSpace(name) && !name.StartsWith("@")) return name;
            try { using (var p = Process.GetProcessById(int.Parse(key))) return p.ProcessName; }
            catch { return key; }
        }

        AppRow NewRow(string key, List<IAudioSessionControl2> sessions)
        {
            var row = new AppRow { Key = key, Sessions = sessions };
            var name = Program.Text(Title(key, sessions[0]), 11.5, "#F4F6FC");
            name.TextTrimming = TextTrimming.CharacterEllipsis; name.TextWrapping = TextWrapping.NoWrap;
            row.Slider = NewSlider();
            row.Percent = Program.Text("", 11, "#D3DAE6");
            row.Mute = Flat(QuickControlWindow.Glyph("\uE767", 14), "静音 " + name.Text, () =>
            {
                bool muted = Muted(row);
                foreach (var session in row.Sessions) Try(() => ((ISimpleAudioVolume)session).SetMute(!muted, ref OutputVolume.Context));
                Show(row);
            });
            row.Slider.ValueChanged += (s, e) =>
            {
                if (updating) return;
                foreach (var session in row.Sessions) Try(() => ((ISimpleAudioVolume)session).SetMasterVolume((float)e.NewValue, ref OutputVolume.Context));
                Show(row);
            };
            AutomationProperties.SetName(row.Slider, name.Text + " 音量");
            apps.Children.Add(Row(QuickControlWindow.Glyph(key == "system" ? "\uE7F4" : "\uE8D6", 15), name, row.Slider, row.Percent, row.Mute));
            Show(row);
            return row;
        }

        static void Try(Action call)
        {
            try { call(); }
            catch (COMException) { }                             // the session went away meanwhile
        }

        static float Level(AppRow row)
        {
            float level = 0;
            Try(() => ((ISimpleAudioVolume)row.Sessions[0]).GetMasterVolume(out level));
            return level;
        }

        static bool Muted(AppRow row)
        {
            bool muted = false;
            Try(() => ((ISimpleAudioVolume)row.Sessions[0]).GetMute(out muted));
            return muted;
        }

        /// <summary>Puts the row's level and mute on screen; a slider the user is dragging keeps its value.</summary>
        void Show(AppRow row)
        {
            float level = Level(row);
            bool muted = Muted(row);
            if (!row.Slider.IsMouseCaptureWithin)
            {
                updating = true;
                try { row.Slider.Value = level; }
                finally { updating = false; }
            }
            row.Percent.Text = muted ? "静音" : QuickLogic.Percent(level);
            ((TextBlock)row.Mute.Content).Text = QuickLogic.VolumeGlyph(level, muted);
            row.Slider.Opacity = muted ? .5 : 1;
        }

        void Clear()
        {
            foreach (var row in rows) foreach (var session in row.Sessions) Marshal.ReleaseComObject(session);
            rows.Clear();
            apps.Children.Clear();
            empty.Visibility = Visibility.Visible;
        }
    }
}
