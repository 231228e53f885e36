/*
 * Reads a music player's state through the Windows system media session manager, picks one session
 * that matches a source filter, and turns it into a MusicSnapshot with track text, cover, timeline
 * and control flags. ReadAsync is the entry point: it chooses the session and issues a fresh
 * random key whenever the choice changes. CommandAsync and SeekAsync act only when the caller
 * passes back that key, or the key of the last NetEaseMusic fallback snapshot, which sends the
 * request to that reader instead. MusicSources holds stateless helpers for tags, ranking, clamping
 * and formatting, and MusicTrace appends log lines only while a marker file exists.
 */
#pragma warning disable 1591
using System;
using System.Linq;
using Windows.Storage.Streams;
using Windows.Media.Control;
using System.Windows.Media.Imaging;
using System.Threading.Tasks;

namespace ClearDesk {
    /// <summary>
    /// Text fields default to empty so callers can show them without null checks, while Key stays
    /// null on snapshots that carry only a Message.
    /// </summary>
    internal sealed class MusicSnapshot {
        public string Key, Source, LocalPath; public BitmapSource Cover;
        public bool Playing, CanPrevious, CanToggle, CanNext, CanSeek;
        public TimeSpan Position, Duration;
        public string Title = "", Artist = "", Album = "", Message = "";
    }
    internal static class MusicSources {
        /// <summary>
        /// Matches case-insensitively by substring, checking qq, then netease, then kugou. Null
        /// input is treated as empty, and an unknown app yields null, which Rank turns into -1.
        /// </summary>
        public static string Identify(string appId) {
            var s = (appId ?? "").ToLowerInvariant();
            if (s.Contains("qqmusic")) return "qq"; if (s.Contains("cloudmusic") || s.Contains("netease")) return "netease";
            return s.Contains("kugou") ? "kugou" : null;
        }
        public static string Name(string source) {
            return source == "qq" ? "QQ 音乐" : source == "netease" ? "网易云音乐" : source == "kugou" ? "酷狗音乐" : source == "local" ? "本地音乐" : "自动 · 音乐播放器";
        }
        /// <summary>
        /// Any value outside the four known tags, null included, becomes "auto".
        /// </summary>
        public static string Normalize(string source) {
            return new[] { "qq", "netease", "kugou", "local" }.Contains(source) ? source : "auto";
        }
        /// <summary>
        /// A null candidate, or a mismatch when a specific source is requested, gives -1, which
        /// excludes the session. Otherwise playing adds 4 and being the system's current session
        /// adds 2. A playing non-current session therefore scores 4 and beats a paused current one
        /// at 2, and a playing current one scores 6.
        /// </summary>
        public static int Rank(string requested, string candidate, bool playing, bool current) {
            return candidate == null || (requested != "auto" && requested != candidate) ? -1 : (playing ? 4 : 0) + (current ? 2 : 0);
        }
        /// <summary>
        /// A negative duration counts as zero. For example, 5:00 against a 3:30 duration gives
        /// 3:30, and -2 s gives 0.
        /// </summary>
        public static TimeSpan ClampPosition(TimeSpan position, TimeSpan duration) {
            return TimeSpan.FromTicks(Math.Max(0, Math.Min(position.Ticks, Math.Max(0, duration.Ticks))));
        }
        /// <summary>
        /// Gives "1:02:03" once an hour is reached and "3:07" below it; minutes are not zero-padded
        /// in the short form.
        /// </summary>
        public static string Time(TimeSpan value) { return value.TotalHours >= 1 ? value.ToString(@"h\:mm\:ss") : value.ToString(@"m\:ss"); }
    }
    /// <summary>
    /// selected and selectedKey identify the chosen session. metadataKey remembers which track the
    /// cover belongs to, and coverRetry throttles cover retries. compatibilityKey is set only while
    /// the last snapshot came from NetEaseMusic.
    /// </summary>
    internal sealed class MusicSessions : IMusicSessions, IDisposable {
        GlobalSystemMediaTransportControlsSessionManager manager;
        GlobalSystemMediaTransportControlsSession selected;
        string selectedKey, metadataKey; BitmapSource cover; DateTime coverRetry;
        /// <summary>
        /// Volatile because it is read inside Task.Run bodies on pool threads.
        /// </summary>
        volatile bool disposed;
        readonly NetEaseMusic netease = new NetEaseMusic();
        string compatibilityKey;
        /// <summary>
        /// Bounds every WinRT call at 3 seconds. A timeout throws, and the callers' catch blocks
        /// turn that into an empty result.
        /// </summary>
        static async Task<T> Await<T>(Windows.Foundation.IAsyncOperation<T> operation) {
            using (var timeout = new System.Threading.CancellationTokenSource(3000))
                return await System.WindowsRuntimeSystemExtensions.AsTask(operation, timeout.Token).ConfigureAwait(false);
        }
        public async Task<MusicSnapshot> ReadAsync(string source) {
            if (disposed) return new MusicSnapshot();
            try {
                return await Task.Run(async () => {
                // The manager is requested once and reused; the catch block clears it so a failed
                // connection is retried on the next read.
                if (manager == null) manager = await Await(GlobalSystemMediaTransportControlsSessionManager.RequestAsync());
                var current = manager.GetCurrentSession();
                var sessions = manager.GetSessions();
                // Ties are broken in favour of the session already selected, so equally ranked
                // sessions do not swap on every poll.
                var target = (from s in sessions select new { Session = s, Rank = Rank(source, s, current) } into s where s.Rank >= 0 orderby s.Rank descending, s.Session == selected descending select s.Session).FirstOrDefault();
                compatibilityKey = null;
                // Asks the NetEaseMusic reader when netease has no session, or when auto has
                // nothing or its best session is not playing. Its snapshot wins only if no session
                // matched or it reports playing. Using it clears the selection and records its key
                // so commands go to that reader.
                if ((source == "netease" && target == null) || (source == "auto" && (target == null || target.GetPlaybackInfo().PlaybackStatus != GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing))) {
                    var legacy = await netease.ReadAsync().ConfigureAwait(false); if (legacy != null && (target == null || legacy.Playing)) { selected = null; selectedKey = metadataKey = null; cover = null; compatibilityKey = legacy.Key; return legacy; }
                }
                if (disposed) return new MusicSnapshot();
                if (target == null) { selected = null; selectedKey = metadataKey = null; cover = null; return new MusicSnapshot { Message = "请打开所选音乐客户端并播放歌曲。网易云兼容模式需保留客户端窗口；其他客户端需支持系统媒体会话。" }; }
                // A new session gets a new GUID key, so commands still carrying an older key are
                // refused; the cached cover and stamp are reset too.
                if (target != selected) { selected = target; selectedKey = Guid.NewGuid().ToString("N"); metadataKey = null; cover = null; }
                var properties = await Await(target.TryGetMediaPropertiesAsync());
                var playback = target.GetPlaybackInfo();
                var timeline = target.GetTimelineProperties();
                // The cover is reloaded when this stamp changes, or when there is no cover and the
                // retry time has passed, which allows at most one retry every 5 seconds.
                var stamp = selectedKey + "\n" + properties.Title + "\n" + properties.Artist + "\n" + properties.AlbumTitle;
                if (stamp != metadataKey || (cover == null && DateTime.UtcNow >= coverRetry)) {
                    // Clearing first ensures a failed load leaves no cover from the previous
                    // track.
                    cover = null; cover = await LoadCover(properties.Thumbnail); metadataKey = stamp; coverRetry = DateTime.UtcNow.AddSeconds(5);
                }
                var controls = playback.Controls;
                // Both values are measured from StartTime, so they are offsets into the track.
                var duration = timeline.EndTime - timeline.StartTime;
                var currentPosition = timeline.Position - timeline.StartTime;
                var playingNow = playback.PlaybackStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing;
                // For example, an update 2 s old at rate 1.5 adds 3 s. A default LastUpdatedTime
                // is skipped and clock skew never subtracts; the result is clamped later.
                if (playingNow) {
                    // While playing, extrapolate the position from the time of the last timeline update.
                    if (timeline.LastUpdatedTime != default(DateTimeOffset)) currentPosition += TimeSpan.FromSeconds(Math.Max(0, (DateTimeOffset.Now - timeline.LastUpdatedTime).TotalSeconds) * (playback.PlaybackRate ?? 1));
                }
                // CanToggle mirrors the choice CommandAsync makes. CanSeek is also true for QQ
                // sessions without position control, because SeekAsync has a separate QQMusicSeek
                // path for them.
                return new MusicSnapshot {
                    Key = selectedKey, Source = MusicSources.Identify(target.SourceAppUserModelId),
                    Title = properties.Title ?? "", Artist = properties.Artist ?? "", Album = properties.AlbumTitle ?? "", Cover = cover,
                    Playing = playingNow,
                    CanPrevious = controls.IsPreviousEnabled, CanToggle = controls.IsPlayPauseToggleEnabled || (playingNow ? controls.IsPauseEnabled : controls.IsPlayEnabled), CanNext = controls.IsNextEnabled,
                    CanSeek = duration > TimeSpan.Zero && (controls.IsPlaybackPositionEnabled || MusicSources.Identify(target.SourceAppUserModelId) == "qq"), Duration = duration > TimeSpan.Zero ? duration : TimeSpan.Zero,
                    Position = MusicSources.ClampPosition(currentPosition, duration), Message = string.IsNullOrWhiteSpace(properties.Title) ? "客户端尚未提供歌曲信息" : "" };
                }).ConfigureAwait(false);
            } catch (Exception) { compatibilityKey = null;
                // After any failure the selection and manager are dropped, so the next read starts
                // over and keys handed out earlier are no longer accepted.
                selected = null; selectedKey = metadataKey = null; cover = null; manager = null;
                return new MusicSnapshot { Message = "暂时无法连接系统媒体服务，请使用 Windows 10 1809 或更新版本；稍后自动重试。" };
            }
        }
        /// <summary>
        /// A session that throws while being queried is ranked -1 and skipped.
        /// </summary>
        static int Rank(string source, GlobalSystemMediaTransportControlsSession session, GlobalSystemMediaTransportControlsSession current) {
            try {
                return MusicSources.Rank(source, MusicSources.Identify(session.SourceAppUserModelId), session.GetPlaybackInfo().PlaybackStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing, session == current);
            } catch { return -1; }
        }
        static async Task<BitmapSource> LoadCover(IRandomAccessStreamReference thumbnail) {
            if (thumbnail == null) return null;
            try {
                using (var stream = await Await(thumbnail.OpenReadAsync())) {
                    // Empty thumbnails and those over 4 MiB are rejected before reading, which
                    // also keeps the uint and int casts below in range.
                    if (stream.Size == 0 || stream.Size > 4194304) return null;
                    using (var reader = new DataReader(stream.GetInputStreamAt(0))) {
                        var length = (uint)stream.Size;
                        using (var timeout = new System.Threading.CancellationTokenSource(3000))
                            if (await System.WindowsRuntimeSystemExtensions.AsTask(reader.LoadAsync(length), timeout.Token) != length) return null;
                        var bytes = new byte[(int)length]; reader.ReadBytes(bytes);
                        using (var memory = new System.IO.MemoryStream(bytes)) {
                            // OnLoad decodes fully before the MemoryStream is disposed,
                            // DecodePixelWidth limits memory, and Freeze lets the image created on
                            // a pool thread be used on the UI thread.
                            var image = new System.Windows.Media.Imaging.BitmapImage(); image.BeginInit(); image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                            image.DecodePixelWidth = 128; image.StreamSource = memory; image.EndInit(); image.Freeze(); return image;
                        }
                    }
                }
            }
            catch { return null; }
        }
        /// <summary>
        /// The session is copied to a local so a concurrent ReadAsync changing selected cannot
        /// redirect the command. The session must also still be listed by the manager.
        /// </summary>
        public async Task<bool> CommandAsync(string key, MusicCommand command) {
            if (!disposed && key != null && key == compatibilityKey) return await netease.CommandAsync(key, command).ConfigureAwait(false);
            if (disposed || key == null || key != selectedKey || selected == null) return false;
            var target = selected;
            try {
            return await Task.Run(async () => {
            if (disposed || !manager.GetSessions().Any(s => s == target)) return false;
            var playback = target.GetPlaybackInfo();
            if (command == MusicCommand.Previous) return playback.Controls.IsPreviousEnabled && await Await(target.TrySkipPreviousAsync());
            if (command == MusicCommand.Next) return playback.Controls.IsNextEnabled && await Await(target.TrySkipNextAsync());
            // Toggle is preferred; otherwise the command pauses when playing and plays when not,
            // each only if enabled.
            return playback.Controls.IsPlayPauseToggleEnabled ? await Await(target.TryTogglePlayPauseAsync())
                : playback.PlaybackStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing ? playback.Controls.IsPauseEnabled && await Await(target.TryPauseAsync())
                : playback.Controls.IsPlayEnabled && await Await(target.TryPlayAsync());
            }).ConfigureAwait(false);
            } catch { return false; }
        }
        public async Task<bool> SeekAsync(string key, TimeSpan position) {
            // A negative position is raised to zero before either path uses it.
            if (position < TimeSpan.Zero) position = TimeSpan.Zero;
            if (!disposed && key != null && key == compatibilityKey) return await netease.SeekAsync(key, position).ConfigureAwait(false);
            if (disposed || key == null || key != selectedKey || selected == null) return false;
            var target = selected;
            try {
            return await Task.Run(async () => {
            if (disposed || !manager.GetSessions().Any(s => s == target)) return false;
            var timeline = target.GetTimelineProperties();
            if (!target.GetPlaybackInfo().Controls.IsPlaybackPositionEnabled) {
                var d = timeline.EndTime - timeline.StartTime;
                // Without position control, only QQ sessions can seek, by fraction: 90 s into a
                // 180 s track passes 0.5 to QQMusicSeek.Seek.
                return MusicSources.Identify(target.SourceAppUserModelId) == "qq" && d > TimeSpan.Zero && QQMusicSeek.Seek(position.TotalSeconds / d.TotalSeconds);
            }
            // The requested position is relative to the track start, so StartTime is added before
            // converting to ticks.
            return await Await(target.TryChangePlaybackPositionAsync((timeline.StartTime + position).Ticks));
            }).ConfigureAwait(false);
            } catch { return false; }
        }
        /// <summary>
        /// Later and in-flight calls see the flag and return an empty snapshot or false.
        /// </summary>
        public void Dispose() { disposed = true; netease.Dispose(); }
    }
    internal static class MusicTrace {
        static readonly string Dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ClearDesk");
        static DateTime checkedAt;
        static bool on;
        internal static void Write(string line) {
            try {
                // The marker file is checked at most once every 5 seconds rather than on every
                // line.
                if (DateTime.UtcNow - checkedAt > TimeSpan.FromSeconds(5)) { checkedAt = DateTime.UtcNow; on = System.IO.File.Exists(System.IO.Path.Combine(Dir, "music-trace.on")); }
                if (!on) return;
                // Once the log passes 2 MiB it is deleted and started afresh; all I/O errors are
                // swallowed so tracing never disturbs the caller.
                var p = System.IO.Path.Combine(Dir, "music-trace.txt"); if (System.IO.File.Exists(p) && new System.IO.FileInfo(p).Length > 2097152) System.IO.File.Delete(p);
                System.IO.File.AppendAllText(p, DateTime.Now.ToString("HH:mm:ss.fff") + " " + line + Environment.NewLine);
            } catch { }
        }
    }
}
#pragma warning restore 1591
