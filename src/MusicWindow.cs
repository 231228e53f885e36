/*
 * Builds a desktop music widget. It shows the track now playing, either from an external player
 * session backend or from a local MediaPlayer playlist, and it has transport buttons, a seek bar
 * and an optional lyrics panel. A 750 ms background timer calls Refresh, which reads a
 * MusicSnapshot through IMusicSessions and hands it to Render. Render redraws the controls from
 * that snapshot, or from one built from the local player, and then calls RenderLyrics. Two
 * generation counters discard async results: revision covers session reads, commands and seeks,
 * and lyricRevision covers lyric loads. The busy and commandBusy flags keep reads and control
 * requests from overlapping, and the source choice, lyrics toggle and per-track lyric files are
 * persisted through Program.S.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;

namespace ClearDesk
{
    public sealed class MusicWindow : GlassWindow
    {
        /// <summary>
        /// Supplies lyric documents for a snapshot and can drop its cached result for a track; the
        /// constructor falls back to a default LyricsProvider when none is injected.
        /// </summary>
        private readonly ILyricsProvider lyrics;
        private Border lyricsPanel;
        private MenuItem lyricMenu;
        /// <summary>
        /// Lyrics for the track identified by lyricKey; null while nothing is loaded, which makes
        /// DisplayLyrics leave the panel as it is.
        /// </summary>
        private LyricsDocument lyricDocument;
        /// <summary>
        /// The last snapshot handed to RenderLyrics, so resizes, imports and async completions can
        /// repaint against the newest position.
        /// </summary>
        private MusicSnapshot lyricView;
        /// <summary>
        /// Non-null only while a LoadLyrics call is in flight; RenderLyrics checks it to avoid
        /// starting a second load for the same key.
        /// </summary>
        private CancellationTokenSource lyricCancellation;
        /// <summary>
        /// Identifies the player session plus track whose lyrics are shown; a change starts a new
        /// load, and null forces one on the next render.
        /// </summary>
        private string lyricKey;
        /// <summary>
        /// Bumped by every CancelLyrics so a load started under an older value discards its result.
        /// </summary>
        private int lyricRevision;
        /// <summary>
        /// Earliest time another background lyric fetch may start for a track whose lyrics did not
        /// come from the player client.
        /// </summary>
        private DateTime lyricClientRetryAt;
        private readonly IMusicSessions sessions;
        /// <summary>
        /// True while the user holds or drags the seek bar; Render then leaves the bar value and
        /// elapsed text alone.
        /// </summary>
        private bool seeking;
        /// <summary>
        /// Deadline after which a pending seek target is dropped even if no sample has confirmed
        /// it.
        /// </summary>
        private DateTime seekHoldUntil;
        private readonly Button previous;
        private readonly Button toggle;
        private readonly Button next;
        /// <summary>
        /// Generation of the current source selection; bumped on source changes and on close so
        /// in-flight reads, commands and seeks ignore their results.
        /// </summary>
        private int revision;
        private bool closed;
        /// <summary>
        /// True while Refresh awaits a session read; commands and seeks wait for it to clear before
        /// sending anything.
        /// </summary>
        private bool busy;
        /// <summary>
        /// True while a command or seek request is outstanding; it suspends Refresh and disables
        /// the transport buttons.
        /// </summary>
        private bool commandBusy;
        /// <summary>
        /// Play state of the local MediaPlayer only; external sources report theirs through the
        /// snapshot.
        /// </summary>
        private bool playing;
        private string selectedSource;
        /// <summary>
        /// Set when the local player fails to open media; it disables the toggle and is shown as
        /// the status until Play opens another file.
        /// </summary>
        private string localError;
        /// <summary>
        /// Refresh does nothing before this time, which spaces out retries after a failed read or a
        /// read that returned no session key.
        /// </summary>
        private DateTime retryAfter;

        /// <summary>
        /// Header button that flips the persisted lyrics setting; its background alpha shows the
        /// current state (50 on, 20 off).
        /// </summary>
        private readonly Button lyricsButton = new Button
        {
            Content = "歌词",
            Height = 25,
            FontSize = 11,
            Padding = new Thickness(9, 2, 9, 2),
            Margin = new Thickness(0, 0, 6, 0)
        };
        private readonly TextBlock lyricCurrent = Program.Text("播放歌曲后显示歌词", 14, "#F4F6FC");
        private readonly TextBlock lyricNext = Program.Text("", 11, "#F4F6FC");
        private readonly TextBlock lyricCredit = Program.Text("", 9, "#F4F6FC");
        private readonly TextBlock lyricPlain = Program.Text("", 13, "#F4F6FC");
        private readonly ScrollViewer lyricScroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        private readonly StackPanel lyricLines = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        /// <summary>
        /// Number of upcoming lines shown under the current lyric line; OnResponsive recomputes it
        /// from the extra height available.
        /// </summary>
        private int lyricNextCount = 1;
        private readonly MediaPlayer local = new MediaPlayer();
        private readonly Button source = new Button { Height = 25, Padding = new Thickness(10, 2, 10, 2), FontSize = 11 };
        private readonly ContextMenu sourceMenu = new ContextMenu();
        private readonly TextBlock song = Program.Text("暂无播放", 15, "#F4F6FC");
        private readonly TextBlock artist = Program.Text("", 11, "#F4F6FC");
        private readonly TextBlock status = Program.Text("", 10, "#F4F6FC");
        private readonly TextBlock elapsed = Program.Text("--:--", 10, "#F4F6FC");
        private readonly TextBlock total = Program.Text("--:--", 10, "#F4F6FC");
        private readonly Image artwork = new Image { Width = 52, Height = 52, Stretch = Stretch.UniformToFill };
        private readonly TextBlock placeholder = Program.Text("♫", 28, "#F4F6FC");
        private readonly SeekBar progress = new SeekBar { Margin = new Thickness(0, 8, 0, 2), ToolTip = "点击或拖动以跳转" };
        /// <summary>
        /// Ratio of a committed seek still waiting for confirmation from the player; -1 means no
        /// seek is pending.
        /// </summary>
        private double seekTarget = -1;
        private readonly Slider volume = new Slider { Minimum = 0, Maximum = 1, Value = 0.5, Width = 110, ToolTip = "本地音乐音量" };
        private readonly StackPanel localTools = new StackPanel { Orientation = Orientation.Horizontal };
        /// <summary>
        /// Keys offered in the source menu, in menu order; "local" switches to the built-in
        /// MediaPlayer and "auto" lets the backend choose.
        /// </summary>
        private readonly string[] sources = { "auto", "qq", "netease", "kugou", "local" };
        private List<string> playlist = new List<string>();
        private MusicSnapshot snapshot = new MusicSnapshot();
        /// <summary>
        /// Index into playlist of the local track, or -1 before any file was chosen.
        /// </summary>
        private int current = -1;

        /// <summary>
        /// Internal probes read by tests; they expose layout and rendering state without changing
        /// it.
        /// </summary>
        internal int TestLyricNextLines { get { return lyricNextCount; } }
        internal double TestLyricsHeight { get { return lyricsPanel == null ? 0 : lyricsPanel.Height; } }
        /// <summary>
        /// Font multiplier chosen by the last OnResponsive call, kept for inspection.
        /// </summary>
        internal double LyricFontScale { get; private set; }
        /// <summary>
        /// Picks a font scale from the extra height and width; the result is clamped to 1–2.4.
        /// Example: room 80, extraW 0 gives min(1.5, 1.5) = 1.5; room 400, extraW 140 gives
        /// min(3.5, 420/280*1.5 = 2.25), so 2.25.
        /// </summary>
        internal static double LyricScale(double room, double extraW)
        {
            if (room < 1) return 1;
            double widthRoom = Math.Max(0, 280 + extraW);
            return Math.Max(1, Math.Min(2.4, Math.Min(1 + room / 160, widthRoom / 280 * 1.5)));
        }

        /// <summary>
        /// Grows the lyrics panel and its fonts when the window has extra room. Example with extraH
        /// 100, extraW 0: scale 1.5, panel 226, credit font min(12, 9*√1.5 ≈ 11.0), nextRoom ≈
        /// 226-20-15.4-7 = 183.6, current line max 60.8, rest ≈ 116.8, so floor(116.8 / 23.1) = 5
        /// upcoming lines.
        /// </summary>
        protected override void OnResponsive(double extraW, double extraH)
        {
            if (lyricsPanel == null) return;
            // Extra height only goes to lyrics while they are enabled; otherwise the panel keeps
            // its base 126 px sizing.
            double bonus = Program.S.MusicLyrics ? extraH : 0;
            double scale = LyricScale(bonus, extraW);
            LyricFontScale = scale;
            lyricsPanel.Height = 126 + bonus;
            lyricCurrent.FontSize = 14 * scale;
            lyricNext.FontSize = 11 * scale;
            lyricPlain.FontSize = 13 * scale;
            // The credit font grows with the square root of the scale and is capped at 12, so it
            // stays smaller than the lyric lines.
            lyricCredit.FontSize = Math.Min(12, 9 * Math.Sqrt(scale));
            // With no bonus height, the fixed caps give room for two current lines and a single
            // upcoming line.
            if (bonus < 1)
            {
                lyricCurrent.MaxHeight = 44;
                lyricNext.MaxHeight = 32;
                lyricNextCount = 1;
            }
            else
            {
                double nextRoom = 126 + bonus - 20 - lyricCredit.FontSize * 1.4 - 7; // border padding + credit row + its margin
                // Two lines of the current lyric at a 1.4 line-height factor, plus 2 px of slack.
                lyricCurrent.MaxHeight = Math.Max(44, 14 * scale * 1.4 * 2 + 2);
                double rest = Math.Max(0, nextRoom - lyricCurrent.MaxHeight - 6);
                lyricNext.MaxHeight = Math.Max(32, rest);
                // Each upcoming line is estimated at 11 * scale * 1.4 px; at least one is always
                // shown.
                lyricNextCount = Math.Max(1, (int)(rest / (11 * scale * 1.4)));
            }
            // Repaints at once so the new line count and fonts apply without waiting for the next
            // timer tick.
            if (lyricView != null) RenderLyrics(lyricView);
        }
        internal string TestLyric { get { return lyricCurrent.Text; } }
        internal bool TestLyricsVisible { get { return lyricsPanel.Visibility == Visibility.Visible; } }
        internal void TestLyrics(bool enabled) { SetLyrics(enabled); }
        internal void TestLyricsRender(MusicSnapshot value) { RenderLyrics(value); }
        /// <summary>
        /// Clears the client retry delay so a test can force the background refetch path on the
        /// next render.
        /// </summary>
        internal void TestLyricsRetry() { lyricClientRetryAt = DateTime.MinValue; RenderLyrics(lyricView); }

        /// <summary>
        /// Adds the lyrics header button, the lyrics panel (a synced two-line view and a scrollable
        /// plain view sharing the first grid row, with a credit row under them) and four context
        /// menu entries. It must run after the source button is inserted, because it places its own
        /// button at header index 1.
        /// </summary>
        private void SetupLyrics(StackPanel panel)
        {
            lyricsButton.Template = RoundedButtonTemplate(13);
            lyricsButton.ToolTip = "优先读取 QQ 音乐／网易云客户端已加载的歌词；找不到时联网匹配（LRCLIB），也可右键导入 LRC";
            System.Windows.Automation.AutomationProperties.SetName(lyricsButton, "显示或隐藏歌词");
            lyricsButton.Click += (_, __) => SetLyrics(!Program.S.MusicLyrics);
            DockPanel.SetDock(lyricsButton, Dock.Right);

            // Docked right after the source button, so it sits just to the left of it in the
            // DockPanel.
            Header.Children.Insert(1, lyricsButton);
            Grid content = new Grid();
            content.RowDefinitions.Add(new RowDefinition());
            content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            lyricCurrent.TextWrapping = TextWrapping.Wrap;
            lyricCurrent.TextAlignment = TextAlignment.Center;
            lyricCurrent.FontWeight = FontWeights.SemiBold;
            lyricCurrent.MaxHeight = 44;
            lyricNext.TextWrapping = TextWrapping.Wrap;
            lyricNext.TextAlignment = TextAlignment.Center;
            lyricNext.Opacity = 0.5;
            lyricNext.Margin = new Thickness(0, 6, 0, 0);
            lyricNext.MaxHeight = 32;
            lyricLines.Children.Add(lyricCurrent);
            lyricLines.Children.Add(lyricNext);
            content.Children.Add(lyricLines);
            lyricPlain.TextWrapping = TextWrapping.Wrap;
            lyricPlain.TextAlignment = TextAlignment.Center;
            lyricScroll.Content = lyricPlain;
            // Both lyric views share the first row; DisplayLyrics and ShowLyricStatus make exactly
            // one of them visible.
            content.Children.Add(lyricScroll);
            lyricCredit.Opacity = 0.5;
            lyricCredit.TextAlignment = TextAlignment.Center;
            lyricCredit.Margin = new Thickness(0, 7, 0, 0);
            Grid.SetRow(lyricCredit, 1);
            content.Children.Add(lyricCredit);
            lyricsPanel = new Border
            {
                Height = 126,
                Margin = new Thickness(0, 10, 0, 0),
                Padding = new Thickness(12, 10, 12, 10),
                CornerRadius = new CornerRadius(12),
                Background = new SolidColorBrush(Color.FromArgb(18, 255, 255, 255)),
                Child = content
            };
            panel.Children.Add(lyricsPanel);
            lyricMenu = Item("显示歌词", () => SetLyrics(!Program.S.MusicLyrics), false);
            lyricMenu.IsCheckable = true;
            // Inserted at positions 0–3 so these entries come before the items the base window
            // already put in the menu.
            ContextMenu.Items.Insert(0, lyricMenu);
            ContextMenu.Items.Insert(1, Item("导入当前歌曲歌词…", ImportLyrics, false));
            // After confirmation, asks NetEaseMusic to restart the client with the accessibility
            // flag; any error text it returns is shown in a message box.
            ContextMenu.Items.Insert(2, Item("以同步模式重启网易云", () =>
            {
                if (MessageBox.Show("将关闭并重新打开网易云音乐（附加 --force-renderer-accessibility），以便读取播放进度、切歌和跳转。当前播放会中断，是否继续？", "网易云同步模式", MessageBoxButton.OKCancel) != MessageBoxResult.OK)
                    return;
                string error = NetEaseMusic.RestartWithAccessibility();
                if (error != null) MessageBox.Show(error, "网易云同步模式");
            }, false));
            // Drops the provider's cached lyrics and any imported file for the track, then clears
            // lyricKey so the next Render starts a new load.
            ContextMenu.Items.Insert(3, Item("重新匹配歌词", () =>
            {
                if (lyricView != null) { lyrics.Invalidate(lyricView); Program.S.MusicLyricFiles.Remove(LyricsProvider.TrackKey(lyricView)); Program.Save(); }
                lyricKey = null; lyricDocument = null; Render();
            }, false));
        }

        /// <summary>
        /// Persists the toggle before rendering; turning lyrics off also abandons any in-flight
        /// load.
        /// </summary>
        private void SetLyrics(bool enabled)
        {
            Program.S.MusicLyrics = enabled;
            Program.Save();
            if (!enabled) CancelLyrics();
            Render();
        }

        /// <summary>
        /// Invalidates every pending load by bumping lyricRevision and cancelling its token, and
        /// forgets the current document and key.
        /// </summary>
        private void CancelLyrics()
        {
            lyricRevision++;
            if (lyricCancellation != null) { lyricCancellation.Cancel(); lyricCancellation = null; }
            lyricDocument = null;
            lyricKey = null;
        }

        /// <summary>
        /// Runs on every Render. It loads lyrics when the session or track key changes, and
        /// otherwise repaints the current document at the snapshot's position. It may also start a
        /// background refetch so client-provided lyrics can replace lyrics found by other means.
        /// </summary>
        private void RenderLyrics(MusicSnapshot view)
        {
            lyricView = view;
            bool enabled = Program.S.MusicLyrics;
            lyricsPanel.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
            lyricMenu.IsChecked = enabled;
            lyricsButton.Background = new SolidColorBrush(Color.FromArgb((byte)(enabled ? 50 : 20), 255, 255, 255));
            if (!enabled)
            {
                // A non-null key means a load happened or is running; cancelling clears it so
                // re-enabling starts from scratch.
                if (lyricKey != null) CancelLyrics();
                return;
            }
            if (string.IsNullOrWhiteSpace(view.Title))
            {
                CancelLyrics();
                ShowLyricStatus("播放歌曲后显示歌词");
                return;
            }

            // Combines the session key (or source, or selected source) with the track key. Thus
            // the same song from a different player or session also triggers a new load.
            string key = (view.Key ?? view.Source ?? selectedSource) + "\n" + LyricsProvider.TrackKey(view);
            if (key != lyricKey)
            {
                CancelLyrics();
                lyricKey = key;
                ShowLyricStatus("正在查找歌词…");
                LoadLyrics(view, key, lyricRevision);
                return;
            }
            DisplayLyrics(view);
            // Per-track manual mappings suppress automatic refetching.
            if (lyricCancellation == null && lyricDocument != null && !lyricDocument.FromClient &&
                ClientLyrics.Supports(view) && DateTime.UtcNow >= lyricClientRetryAt &&
                !Program.S.MusicLyricFiles.ContainsKey(LyricsProvider.TrackKey(view)))
                LoadLyrics(view, key, lyricRevision);
        }

        /// <summary>
        /// Uses the synced view's main line to show a message, clearing the upcoming line and
        /// credit.
        /// </summary>
        private void ShowLyricStatus(string text)
        {
            lyricLines.Visibility = Visibility.Visible;
            lyricScroll.Visibility = Visibility.Collapsed;
            lyricCurrent.Text = text;
            lyricNext.Text = "";
            lyricCredit.Text = "";
        }

        /// <summary>
        /// Loads lyrics for one key and paints them only if that key is still current. An imported
        /// file mapped to the track takes precedence and is parsed on the thread pool; otherwise
        /// the provider is asked. The generation argument is the lyricRevision at start.
        /// </summary>
        private async Task LoadLyrics(MusicSnapshot view, string key, int generation)
        {
            CancellationTokenSource cancellation = new CancellationTokenSource();
            // Set before the first await, so RenderLyrics sees a load in progress and does not
            // start another.
            lyricCancellation = cancellation;
            try
            {
                string lyricPath;
                LyricsDocument document = Program.S.MusicLyricFiles.TryGetValue(LyricsProvider.TrackKey(view), out lyricPath)
                    ? await Task.Run(() => LyricsDocument.FromFile(lyricPath), cancellation.Token)
                    : await lyrics.ReadAsync(view, cancellation.Token);
                // Stale lyrics must never be painted onto a different track.
                if (closed || generation != lyricRevision || key != lyricKey || !Program.S.MusicLyrics)
                    return;
                lyricDocument = document;
                // Paints against lyricView, the newest snapshot, rather than the one the load
                // started with, so the highlighted line matches the current position.
                DisplayLyrics(lyricView);
            }
            catch (OperationCanceledException)
            {
                // A cancellation that did not come from this method's own token is reported as a
                // timeout; cancelling through CancelLyrics bumps the revision and is ignored.
                if (!closed && generation == lyricRevision && !cancellation.IsCancellationRequested)
                {
                    lyricDocument = new LyricsDocument { Message = "歌词请求超时，可右键重试" };
                    DisplayLyrics(lyricView);
                }
            }
            catch
            {
                if (!closed && generation == lyricRevision)
                {
                    lyricDocument = new LyricsDocument { Message = "歌词暂不可用，可右键重试或导入" };
                    DisplayLyrics(lyricView);
                }
            }
            finally
            {
                // Only the load that still owns the field clears it and sets the retry time; a
                // newer load may already have replaced it.
                if (lyricCancellation == cancellation)
                {
                    lyricCancellation = null;
                    // Retry at a bounded cadence while this song stays visible, without
                    // restarting on every timer tick.
                    lyricClientRetryAt = DateTime.UtcNow.AddSeconds(15);
                }
                cancellation.Dispose();
            }
        }

        /// <summary>
        /// Paints lyricDocument in one of three ways: as a message, as scrollable plain text when
        /// there is no timeline or no duration, or as synced lines at view.Position.
        /// </summary>
        private void DisplayLyrics(MusicSnapshot view)
        {
            LyricsDocument document = lyricDocument;
            if (document == null) return;
            if (document.Message.Length > 0)
            {
                ShowLyricStatus(document.Message);
                lyricCredit.Text = document.Credit;
                return;
            }
            if (document.Lines.Count == 0 || view.Duration <= TimeSpan.Zero)
            {
                lyricLines.Visibility = Visibility.Collapsed;
                lyricScroll.Visibility = Visibility.Visible;
                // The text is reassigned only when it changes, so the repaint on each tick keeps
                // the user's scroll position.
                if (lyricPlain.Text != document.Plain)
                {
                    lyricPlain.Text = document.Plain;
                    lyricScroll.ScrollToTop();
                }
                lyricCredit.Text = document.Credit + " · " + (document.Lines.Count == 0 ? "无时间轴 · 可滚动" : "未提供播放进度 · 可滚动");
                return;
            }

            lyricLines.Visibility = Visibility.Visible;
            lyricScroll.Visibility = Visibility.Collapsed;
            // At returns the index of the line at this position, or a negative value before the
            // first timed line, which is shown as the intro marker.
            int current = document.At(view.Position);
            lyricCurrent.Text = current >= 0 ? (string.IsNullOrWhiteSpace(document.Lines[current].Text) ? "♪" : document.Lines[current].Text) : "前奏 ♪";
            List<string> next = new List<string>();
            // Collects up to lyricNextCount following lines. Blank lines are skipped except in the
            // first slot: for following lines "", "", "A" with a count of 2, it shows "" then "A".
            for (int i = current + 1; i < document.Lines.Count && next.Count < lyricNextCount; i++)
                if (!string.IsNullOrWhiteSpace(document.Lines[i].Text) || next.Count == 0)
                    next.Add(document.Lines[i].Text);
            lyricNext.Text = string.Join("\n", next);
            lyricCredit.Text = document.Credit + " · " + (view.Playing ? "同步歌词" : "已暂停");
        }

        /// <summary>
        /// Maps a user-chosen LRC or text file to the track playing when the dialog opened. The
        /// mapping is persisted and then used by LoadLyrics in preference to the provider.
        /// </summary>
        private void ImportLyrics()
        {
            if (lyricView == null || string.IsNullOrWhiteSpace(lyricView.Title))
            {
                MessageBox.Show("请先播放一首歌曲，再导入对应歌词。", "歌词");
                return;
            }
            // Track key captured before the modal dialog, so it can be compared with whatever is
            // playing after the dialog closes.
            string track = LyricsProvider.TrackKey(lyricView);
            OpenFileDialog dialog = new OpenFileDialog
            {
                Filter = "歌词文件|*.lrc;*.txt",
                Title = "选择当前歌曲对应的歌词"
            };
            if (dialog.ShowDialog(this) != true) return;
            try
            {
                LyricsDocument parsed = LyricsDocument.FromFile(dialog.FileName);
                if (string.IsNullOrWhiteSpace(parsed.Plain)) throw new IOException("文件中没有可显示的歌词。");
                // If the player changed while the file chooser was open, never attach
                // the user's lyrics to a different song's key.
                if (lyricView == null || track != LyricsProvider.TrackKey(lyricView))
                    throw new IOException("歌曲已切换，请为当前歌曲重新选择歌词。");
                // SetLyrics below calls Program.Save, which also persists this mapping.
                Program.S.MusicLyricFiles[track] = dialog.FileName;
                // CancelLyrics clears the key, so the render triggered by SetLyrics reloads
                // through the new file mapping.
                CancelLyrics(); SetLyrics(true);
            }
            catch (Exception exception) { MessageBox.Show(exception.Message, "未能导入歌词"); }
        }

        /// <summary>
        /// Simulates a drag ending at the given ratio so tests go through the real CommitSeek path.
        /// </summary>
        internal Task TestSeek(double ratio) { seeking = true; progress.Value = ratio; return CommitSeek(); }
        internal string TestTitle { get { return song.Text; } }
        internal string TestStatus { get { return status.Text; } }
        internal bool TestCanNext { get { return next.IsEnabled; } }
        internal bool TestHasCover { get { return artwork.Source != null; } }
        internal void TestSelect(string value) { SelectSource(value); }
        /// <summary>
        /// Clears the retry delay so a test refresh always reads from the backend.
        /// </summary>
        internal void TestRefresh() { retryAfter = DateTime.MinValue; Refresh(); }
        internal Task TestCommand(MusicCommand command) { return Command(command); }

        public MusicWindow() : this(new MusicSessions()) { }
        /// <summary>
        /// Builds the whole widget. It takes the session backend and an optional lyrics provider,
        /// loads the saved source, wires the controls, and starts polling once the window is
        /// loaded.
        /// </summary>
        internal MusicWindow(IMusicSessions backend, ILyricsProvider lyricProvider = null)
            : base(Program.Widget("music", 20, 430, 340, 232), "音乐", false)
        {
            sessions = backend;
            lyrics = lyricProvider ?? new LyricsProvider(null, null);
            // Settings saved before lyric imports existed may lack the map; later code indexes it
            // without null checks.
            if (Program.S.MusicLyricFiles == null) Program.S.MusicLyricFiles = new Dictionary<string, string>();
            // Inserted just before Layout so the tinted backdrop draws behind the content; it
            // ignores hit tests so clicks reach the controls.
            Root.Children.Insert(Root.Children.IndexOf(Layout), new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(82, 10, 12, 18)),
                CornerRadius = new CornerRadius(22),
                IsHitTestVisible = false
            });
            // Enforces a 320 px minimum width and stores it in the persisted window state.
            Width = State.Width = Math.Max(320, Width);
            Layout.Margin = new Thickness(18, 14, 18, 12);
            Header.Margin = new Thickness(0, 0, 0, 14);
            Heading.FontSize = 11;
            Heading.Opacity = 0.65;
            Heading.VerticalAlignment = VerticalAlignment.Center;
            StackPanel content = new StackPanel();
            selectedSource = MusicSources.Normalize(Program.S.MusicSource);
            source.Template = RoundedButtonTemplate(13);
            source.Background = new SolidColorBrush(Color.FromArgb(20, 255, 255, 255));
            source.ToolTip = "选择音乐播放器";
            System.Windows.Automation.AutomationProperties.SetName(source, "选择音乐播放器");
            sourceMenu.PlacementTarget = source;
            sourceMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            sourceMenu.MinWidth = 192;
            foreach (string item in sources)
            {
                string value = item;
                MenuItem menu = new MenuItem { Header = item == "auto" ? "自动选择播放器" : MusicSources.Name(item), Tag = item, IsCheckable = true };
                menu.Click += (_, __) => SelectSource(value);
                sourceMenu.Items.Add(menu);
            }
            // Checks the menu item whose Tag matches the current source each time the menu opens,
            // then opens it under the button.
            source.Click += (_, __) =>
            {
                foreach (MenuItem item in sourceMenu.Items) item.IsChecked = (string)item.Tag == selectedSource;
                sourceMenu.IsOpen = true;
            };
            DockPanel.SetDock(source, Dock.Right);
            Header.Children.Insert(0, source);

            Grid detail = new Grid();
            detail.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64) });
            detail.ColumnDefinitions.Add(new ColumnDefinition());
            Grid artworkFrame = new Grid
            {
                Width = 52,
                Height = 52,
                Background = new SolidColorBrush(Color.FromArgb(24, 255, 255, 255)),
                HorizontalAlignment = HorizontalAlignment.Left,
                Clip = new RectangleGeometry(new Rect(0, 0, 52, 52), 10, 10)
            };
            placeholder.HorizontalAlignment = HorizontalAlignment.Center;
            placeholder.VerticalAlignment = VerticalAlignment.Center;
            artworkFrame.Children.Add(placeholder);
            artworkFrame.Children.Add(artwork);
            detail.Children.Add(artworkFrame);
            StackPanel text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            song.TextTrimming = TextTrimming.CharacterEllipsis;
            song.FontWeight = FontWeights.SemiBold;
            artist.TextTrimming = TextTrimming.CharacterEllipsis;
            artist.Margin = new Thickness(0, 5, 0, 0);
            artist.Opacity = 0.75;
            text.Children.Add(song); text.Children.Add(artist);
            Grid.SetColumn(text, 1);
            detail.Children.Add(text);
            content.Children.Add(detail);

            content.Children.Add(progress);
            // Marks a drag before the slider moves, so Render stops overwriting the value the user
            // is setting.
            progress.PreviewMouseLeftButtonDown += (_, __) => seeking = true;
            progress.PreviewMouseLeftButtonUp += async (_, __) => await CommitSeek();
            // Commits when capture is lost without a mouse-up; the seeking check stops a second
            // commit after a normal release.
            progress.LostMouseCapture += async (_, __) => { if (seeking) await CommitSeek(); };
            // While dragging, previews the target time in the elapsed label; without a known
            // duration the label stays as it is.
            progress.ValueChanged += (_, __) =>
            {
                if (!seeking) return;
                TimeSpan duration = CurrentDuration();
                if (duration > TimeSpan.Zero)
                    elapsed.Text = MusicSources.Time(TimeSpan.FromSeconds(progress.Value * duration.TotalSeconds));
            };
            DockPanel timing = new DockPanel { Opacity = MinScale };
            total.HorizontalAlignment = HorizontalAlignment.Right;
            DockPanel.SetDock(total, Dock.Right);
            timing.Children.Add(total);
            timing.Children.Add(elapsed);
            content.Children.Add(timing);

            StackPanel controls = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 5, 0, 0)
            };
            previous = Transport("上一首", "M 2,2 L 2,18 L 5,18 L 5,2 Z M 18,2 L 6,10 L 18,18 Z", MusicCommand.Previous);
            toggle = Transport("播放", "M 5,2 L 18,10 L 5,18 Z", MusicCommand.Toggle);
            toggle.Background = new SolidColorBrush(Color.FromArgb(26, 255, 255, 255));
            next = Transport("下一首", "M 15,2 L 15,18 L 18,18 L 18,2 Z M 2,2 L 14,10 L 2,18 Z", MusicCommand.Next);
            controls.Children.Add(previous); controls.Children.Add(toggle); controls.Children.Add(next);
            content.Children.Add(controls);

            localTools.Children.Add(Program.Button("选择本地音乐", ChooseLocal));
            localTools.Children.Add(volume);
            // The slider only drives the local player; external players keep their own volume.
            volume.ValueChanged += (_, __) => local.Volume = volume.Value;
            content.Children.Add(localTools);
            status.TextWrapping = TextWrapping.Wrap; status.Opacity = .75;
            status.MaxHeight = 32;
            status.Margin = new Thickness(0, 6, 0, 0); content.Children.Add(status);

            SetupLyrics(content);

            Body.Children.Add(content);
            // Wraps to the first file after the last, so a local playlist loops.
            local.MediaEnded += (_, __) => { if (selectedSource == "local" && playlist.Count > 0) Play((current + 1) % playlist.Count); };
            // Records the failure so Render disables the toggle and shows the message; closed
            // guards against events arriving after shutdown.
            local.MediaFailed += (_, __) => { playing = false; localError = "无法播放此格式，请使用 MP3 / WAV"; if (!closed) Render(); };
            local.MediaOpened += (_, __) => { if (!closed) Render(); };
            // Background priority keeps polling below input and layout work on the dispatcher.
            Timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(750) };
            // Skips reads while the widget is hidden or collapsed.
            Timer.Tick += (_, __) => { if (IsVisible && !State.Collapsed) Refresh(); };
            Loaded += (_, __) => { Timer.Start(); Refresh(); };
            // Marks the window closed and bumps revision first, so pending async work discards its
            // results before the backend and player are released.
            Closed += (_, __) => { closed = true; revision++; CancelLyrics(); Timer.Stop(); sourceMenu.IsOpen = false; sessions.Dispose(); local.Close(); };
            Render();
        }

        /// <summary>
        /// Parses a button template with the given corner radius that binds Background and Padding
        /// and reacts to hover, press, disabled and keyboard focus. A new template is parsed on
        /// every call.
        /// </summary>
        private static ControlTemplate RoundedButtonTemplate(int radius)
        {
            return (ControlTemplate)System.Windows.Markup.XamlReader.Parse(
                "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='Button'>" +
                "<Border x:Name='Surface' CornerRadius='" + radius + "' Background='{TemplateBinding Background}' Padding='{TemplateBinding Padding}'>" +
                "<ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/></Border>" +
                "<ControlTemplate.Triggers>" +
                "<Trigger Property='IsMouseOver' Value='True'><Setter TargetName='Surface' Property='Background' Value='#26FFFFFF'/></Trigger>" +
                "<Trigger Property='IsPressed' Value='True'><Setter TargetName='Surface' Property='Opacity' Value='.55'/></Trigger>" +
                "<Trigger Property='IsEnabled' Value='False'><Setter TargetName='Surface' Property='Opacity' Value='.3'/></Trigger>" +
                "<Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='Surface' Property='Background' Value='#30FFFFFF'/></Trigger>" +
                "</ControlTemplate.Triggers></ControlTemplate>");
        }

        /// <summary>
        /// Turns SVG-style path data into a 17 px white icon that scales to fit.
        /// </summary>
        private static System.Windows.Shapes.Path Glyph(string data)
        {
            return new System.Windows.Shapes.Path { Data = Geometry.Parse(data), Width = 17, Height = 17, Fill = Brushes.White, Stretch = Stretch.Uniform };
        }

        /// <summary>
        /// Creates a round icon button that sends the given command and carries the same name as
        /// tooltip and accessibility name.
        /// </summary>
        private Button Transport(string name, string geometry, MusicCommand command)
        {
            Button button = new Button
            {
                Width = 38,
                Height = 38,
                Margin = new Thickness(10, 0, 10, 0),
                Padding = new Thickness(10),
                Background = Brushes.Transparent,
                Content = Glyph(geometry),
                ToolTip = name,
                Template = RoundedButtonTemplate(19)
            };
            System.Windows.Automation.AutomationProperties.SetName(button, name);
            button.Click += async (_, __) => await Command(command);
            return button;
        }

        /// <summary>
        /// Switches source. The choice is persisted and the revision bumped so a read in progress
        /// is ignored. The retry delay is cleared so Refresh reads at once, and the old snapshot is
        /// dropped. Leaving local mode pauses the local player; entering it does not resume
        /// playback.
        /// </summary>
        private void SelectSource(string value)
        {
            selectedSource = MusicSources.Normalize(value);
            Program.S.MusicSource = selectedSource; Program.Save();
            revision++; retryAfter = DateTime.MinValue;
            snapshot = new MusicSnapshot();
            if (selectedSource != "local")
            {
                local.Pause(); playing = false;
            }
            Render(); Refresh();
        }

        /// <summary>
        /// Polls the backend once, unless a read or command is pending or the retry delay has not
        /// passed. The result is stored only if the source generation is unchanged. In local mode
        /// it only re-renders, since the MediaPlayer is read directly.
        /// </summary>
        private async void Refresh()
        {
            if (closed) return;
            if (selectedSource == "local") { Render(); return; }
            if (busy || commandBusy || DateTime.UtcNow < retryAfter)
            {
                MusicTrace.Write("skip busy=" + busy + " cmd=" + commandBusy);
                return;
            }
            busy = true;
            int generation = revision;
            // Captures the source for the whole read, so a switch during the await cannot change
            // which backend mode was queried.
            string mode = selectedSource;
            try
            {
                MusicSnapshot read = await sessions.ReadAsync(mode);
                if (closed || generation != revision) return;
                snapshot = read;
                MusicTrace.Write("ui key=" + (read.Key != null) + " src=" + read.Source + " pos=" + read.Position + " play=" + read.Playing + " msg=" + read.Message);
                // A read without a session key means no player was found; retrying in 2 s rather
                // than on every 750 ms tick spaces out lookups.
                retryAfter = read.Key == null ? DateTime.UtcNow.AddSeconds(2) : DateTime.MinValue;
                Render();
            }
            catch
            {
                if (!closed && generation == revision)
                {
                    snapshot = new MusicSnapshot { Message = "读取失败，稍后自动重试" };
                    retryAfter = DateTime.UtcNow.AddSeconds(3);
                    Render();
                }
            }
            finally { busy = false; }
        }

        /// <summary>
        /// Sends a transport command. In local mode it steps through the playlist or toggles the
        /// player directly. Otherwise it waits for any read to finish, sends the command for the
        /// session key captured at the start, and refreshes after success.
        /// </summary>
        private async Task Command(MusicCommand command)
        {
            if (commandBusy || closed) return;
            if (selectedSource == "local")
            {
                if (playlist.Count == 0) return;
                // Steps back with wrap-around: with 3 files and current 0, (0 - 1 + 3) % 3 = 2.
                if (command == MusicCommand.Previous) Play((current - 1 + playlist.Count) % playlist.Count);
                else if (command == MusicCommand.Next) Play((current + 1) % playlist.Count);
                else { if (playing) local.Pause(); else local.Play(); playing = !playing; }
                Render();
                return;
            }

            int generation = revision;
            string targetKey = snapshot.Key;
            commandBusy = true;
            // Buttons are disabled for the duration; Render re-enables them from the snapshot once
            // commandBusy is false.
            previous.IsEnabled = toggle.IsEnabled = next.IsEnabled = false;
            bool succeeded = false;
            try
            {
                // Never overlap a read with a control request; wait briefly for a read
                // that is still finishing.
                DateTime deadline = DateTime.UtcNow.AddSeconds(10);
                while (busy && !closed && generation == revision && DateTime.UtcNow < deadline)
                    await Task.Delay(25);
                // If a read is still running after the 10 s deadline, nothing is sent and the
                // attempt is reported as not accepted.
                if (!busy && !closed && generation == revision)
                    succeeded = await sessions.CommandAsync(targetKey, command);
            }
            catch
            {
            }
            finally
            {
                commandBusy = false;
                if (!closed && generation == revision)
                {
                    if (!succeeded)
                    {
                        // Written into the current snapshot; the 3 s retry delay keeps the next
                        // read from replacing it right away.
                        snapshot.Message = "播放器未接受此操作，请检查客户端的系统媒体控制设置。";
                        retryAfter = DateTime.UtcNow.AddSeconds(3);
                    }
                    Render();
                }
            }
            // Reads again at once so the new track or play state appears without waiting for the
            // timer.
            if (succeeded && !closed && generation == revision) Refresh();
        }

        /// <summary>
        /// Duration used for seeking: the local media length once it is known (zero before the
        /// media opens), otherwise the snapshot's duration.
        /// </summary>
        private TimeSpan CurrentDuration()
        {
            return selectedSource == "local"
                ? (local.NaturalDuration.HasTimeSpan ? local.NaturalDuration.TimeSpan : TimeSpan.Zero)
                : snapshot.Duration;
        }

        /// <summary>
        /// Turns the slider position into a time and seeks there. Example: ratio 0.25 of a 200 s
        /// track gives 50 s. For external players the ratio is held as seekTarget for up to 2.5 s
        /// so the bar does not jump back before the player reports the new position.
        /// </summary>
        private async Task CommitSeek()
        {
            if (!seeking) return;
            seeking = false;
            TimeSpan duration = CurrentDuration();
            if (closed || duration <= TimeSpan.Zero) { Render(); return; }
            double ratio = Math.Max(0, Math.Min(1, progress.Value));
            TimeSpan position = TimeSpan.FromSeconds(ratio * duration.TotalSeconds);
            seekTarget = ratio;
            seekHoldUntil = DateTime.UtcNow.AddSeconds(2.5);
            // The local player seeks synchronously, so no pending target is needed.
            if (selectedSource == "local") { local.Position = position; seekTarget = -1; Render(); return; }

            bool accepted = false;
            int generation = revision;
            commandBusy = true;
            try
            {
                // Waits up to 3 s for an active read to finish, in the same way Command does.
                DateTime deadline = DateTime.UtcNow.AddSeconds(3);
                while (busy && !closed && generation == revision && DateTime.UtcNow < deadline)
                    await Task.Delay(25);
                if (!busy && !closed && generation == revision)
                    accepted = await sessions.SeekAsync(snapshot.Key, position);
            }
            catch { }
            finally { commandBusy = false; }
            if (closed || generation != revision) return;
            if (accepted)
            {
                // Stores the requested position so the next Render draws it before the player
                // confirms.
                snapshot.Position = position; Render();
            }
            else
            {
                // A refused seek drops the held target so the bar shows the real position again,
                // and the source-specific hint stays on screen for at least 3 s.
                seekTarget = -1; seekHoldUntil = DateTime.MinValue;
                snapshot.Message = snapshot.Source == "netease" && snapshot.Key != null && snapshot.Key.StartsWith("netease-ui:")
                    ? "网易云未接受跳转：请确认网易云已用同步模式打开（右键菜单），或在客户端内拖动进度条。"
                    : snapshot.Source == "qq" ? "QQ 音乐未接受跳转：请确认 QQ 音乐主窗口没有被关闭到托盘后重试。" : "播放器不支持从外部调整进度。";
                retryAfter = DateTime.UtcNow.AddSeconds(3);
                Render();
            }
        }

        /// <summary>
        /// Rebuilds every visible control from the current snapshot, or from one made from the
        /// local player, then updates the lyrics and resizes the window to fit the visible
        /// sections.
        /// </summary>
        private void Render()
        {
            // This local variable hides the MediaPlayer field, so the player is reached as
            // this.local inside this method.
            bool local = selectedSource == "local";
            MusicSnapshot view = snapshot;
            if (local)
            {
                // Local mode builds a fresh snapshot from the player each time, so position and
                // duration always come from the MediaPlayer.
                bool selected = current >= 0 && current < playlist.Count;
                TimeSpan localDuration = this.local.NaturalDuration.HasTimeSpan ? this.local.NaturalDuration.TimeSpan : TimeSpan.Zero;
                view = new MusicSnapshot
                {
                    Title = selected ? Path.GetFileNameWithoutExtension(playlist[current]) : "",
                    LocalPath = selected ? playlist[current] : null,
                    Artist = "本地音乐", Playing = playing, CanToggle = selected && string.IsNullOrEmpty(localError), CanNext = playlist.Count > 1, CanPrevious = playlist.Count > 1,
                    Position = MusicSources.ClampPosition(this.local.Position, localDuration), Duration = localDuration, Message = localError ?? (selected ? "" : "选择 MP3、WAV 等本地文件开始播放")
                };
            }
            song.Text = string.IsNullOrWhiteSpace(view.Title) ? "暂无播放" : view.Title;
            song.ToolTip = view.Title;
            artist.Text = string.IsNullOrWhiteSpace(view.Artist) ? MusicSources.Name(view.Source ?? selectedSource) : view.Artist;
            artist.ToolTip = artist.Text;
            artwork.Source = view.Cover;
            placeholder.Visibility = view.Cover == null ? Visibility.Visible : Visibility.Collapsed;
            double realRatio = view.Duration > TimeSpan.Zero ? view.Position.TotalSeconds / view.Duration.TotalSeconds : 0;
            // Example of the release test: duration 200 s, target 0.25, reported 0.245 gives 0.005
            // * 200 = 1 s, under 2 s, so the target is cleared and the real position shows.
            if (seekTarget >= 0)
            {
                // Hold the jump target until a sample reflects it or the hold expires.
                if (DateTime.UtcNow >= seekHoldUntil ||
                    Math.Abs(realRatio - seekTarget) * Math.Max(1.0, view.Duration.TotalSeconds) < 2.0)
                    seekTarget = -1;
            }
            progress.IsEnabled = view.Duration > TimeSpan.Zero && (local || view.CanSeek);
            if (!seeking)
            {
                double ratio = seekTarget >= 0 ? seekTarget : realRatio;
                progress.Value = ratio;
                elapsed.Text = view.Duration > TimeSpan.Zero ? MusicSources.Time(TimeSpan.FromSeconds(ratio * view.Duration.TotalSeconds)) : "--:--";
            }
            total.Text = view.Duration > TimeSpan.Zero ? MusicSources.Time(view.Duration) : "--:--";
            string tip = view.Playing ? "暂停" : "播放";
            // The glyph is rebuilt only when the play state flips, so the repaint on each tick
            // does not create a new icon.
            if (!Equals(toggle.ToolTip, tip))
            {
                toggle.Content = Glyph(view.Playing ? "M 3,2 L 8,2 L 8,18 L 3,18 Z M 12,2 L 17,2 L 17,18 L 12,18 Z" : "M 5,2 L 18,10 L 5,18 Z");
                toggle.ToolTip = tip;
                System.Windows.Automation.AutomationProperties.SetName(toggle, tip);
            }
            // Button states follow what the snapshot allows, but stay off while a command or seek
            // is running.
            previous.IsEnabled = view.CanPrevious && !commandBusy;
            toggle.IsEnabled = view.CanToggle && !commandBusy;
            next.IsEnabled = view.CanNext && !commandBusy;
            status.Text = view.Message;
            status.Visibility = string.IsNullOrEmpty(view.Message) ? Visibility.Collapsed : Visibility.Visible;
            localTools.Visibility = local ? Visibility.Visible : Visibility.Collapsed;
            source.Content = (selectedSource == "auto" ? "自动选择" : MusicSources.Name(selectedSource)) + "  ⌄";
            RenderLyrics(view);
            // With lyrics on and nothing playing, the lyrics panel already shows the prompt, so
            // the status line is hidden; this must happen before the height is computed below.
            if (Program.S.MusicLyrics && string.IsNullOrWhiteSpace(view.Title))
                status.Visibility = Visibility.Collapsed;
            // Base heights are 294 for local, 214 without status and 252 with it; lyrics add their
            // 126 px panel plus its 10 px top margin.
            double height = (local ? 294 : (status.Visibility == Visibility.Collapsed ? 214 : 252))
                + (Program.S.MusicLyrics ? 136 : 0);
            State.Height = height;
            // The stored height is always updated, but the window itself is resized only when not
            // collapsed.
            if (!State.Collapsed && Height != height) Height = height;
        }

        /// <summary>
        /// Replaces the playlist with the chosen files and starts the first one.
        /// </summary>
        private void ChooseLocal()
        {
            OpenFileDialog dialog = new OpenFileDialog
            {
                Filter = "音乐|*.mp3;*.wav;*.wma;*.m4a;*.aac|所有文件|*.*",
                Multiselect = true
            };
            if (dialog.ShowDialog(this) != true) return;
            playlist = dialog.FileNames.ToList();
            Play(0);
        }

        /// <summary>
        /// Opens and starts the file at index, clears any earlier local error, and reapplies the
        /// slider volume; out-of-range indexes are ignored.
        /// </summary>
        private void Play(int index)
        {
            if (index < 0 || index >= playlist.Count) return;
            current = index;
            localError = null;
            local.Open(new Uri(playlist[index]));
            local.Volume = volume.Value;
            local.Play();
            playing = true;
            Render();
        }
    }
}
