// Stand-in for the Windows Runtime (Windows.Media.Control): the system media session manager and its
// sessions, as src/ uses them (music widget, --music-diag). This PC has no media session: the manager is
// there and lists none, so no session, song or cover is ever reported.
using System;
using System.Collections.Generic;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Media.Control
{
    public enum GlobalSystemMediaTransportControlsSessionPlaybackStatus
    {
        Playing = 4,
    }

    /// <summary>The system's list of media sessions, one per player that publishes one.</summary>
    public sealed class GlobalSystemMediaTransportControlsSessionManager
    {
        static readonly IReadOnlyList<GlobalSystemMediaTransportControlsSession> None = new GlobalSystemMediaTransportControlsSession[0];

        GlobalSystemMediaTransportControlsSessionManager() { }

        public static IAsyncOperation<GlobalSystemMediaTransportControlsSessionManager> RequestAsync()
        {
            return AsyncOperation.FromResult(new GlobalSystemMediaTransportControlsSessionManager());
        }

        /// <summary>The session the system treats as current; null when there is none.</summary>
        public GlobalSystemMediaTransportControlsSession GetCurrentSession() { return null; }

        public IReadOnlyList<GlobalSystemMediaTransportControlsSession> GetSessions() { return None; }
    }

    /// <summary>One player's media session. The stand-in's manager lists none, so none is ever made.</summary>
    public sealed class GlobalSystemMediaTransportControlsSession
    {
        readonly GlobalSystemMediaTransportControlsSessionPlaybackInfo playback;
        readonly GlobalSystemMediaTransportControlsSessionTimelineProperties timeline;
        readonly GlobalSystemMediaTransportControlsSessionMediaProperties media;

        internal GlobalSystemMediaTransportControlsSession(string sourceAppUserModelId,
            GlobalSystemMediaTransportControlsSessionPlaybackInfo playback,
            GlobalSystemMediaTransportControlsSessionTimelineProperties timeline,
            GlobalSystemMediaTransportControlsSessionMediaProperties media)
        {
            SourceAppUserModelId = sourceAppUserModelId;
            this.playback = playback;
            this.timeline = timeline;
            this.media = media;
        }

        public string SourceAppUserModelId { get; }

        public GlobalSystemMediaTransportControlsSessionPlaybackInfo GetPlaybackInfo() { return playback; }

        public GlobalSystemMediaTransportControlsSessionTimelineProperties GetTimelineProperties() { return timeline; }

        public IAsyncOperation<GlobalSystemMediaTransportControlsSessionMediaProperties> TryGetMediaPropertiesAsync()
        {
            return AsyncOperation.FromResult(media);
        }

        // Each command asks the player and yields whether the player took it; there is no player behind
        // a stand-in session to take one.
        public IAsyncOperation<bool> TrySkipPreviousAsync() { return AsyncOperation.FromResult(false); }

        public IAsyncOperation<bool> TrySkipNextAsync() { return AsyncOperation.FromResult(false); }

        public IAsyncOperation<bool> TryTogglePlayPauseAsync() { return AsyncOperation.FromResult(false); }

        public IAsyncOperation<bool> TryPauseAsync() { return AsyncOperation.FromResult(false); }

        public IAsyncOperation<bool> TryPlayAsync() { return AsyncOperation.FromResult(false); }

        public IAsyncOperation<bool> TryChangePlaybackPositionAsync(long requestedPlaybackPosition) { return AsyncOperation.FromResult(false); }
    }

    public sealed class GlobalSystemMediaTransportControlsSessionPlaybackInfo
    {
        internal GlobalSystemMediaTransportControlsSessionPlaybackInfo(GlobalSystemMediaTransportControlsSessionPlaybackStatus status,
            GlobalSystemMediaTransportControlsSessionPlaybackControls controls, double? playbackRate)
        {
            PlaybackStatus = status;
            Controls = controls;
            PlaybackRate = playbackRate;
        }

        public GlobalSystemMediaTransportControlsSessionPlaybackStatus PlaybackStatus { get; }

        public GlobalSystemMediaTransportControlsSessionPlaybackControls Controls { get; }

        public double? PlaybackRate { get; }
    }

    /// <summary>Which commands the player accepts now.</summary>
    public sealed class GlobalSystemMediaTransportControlsSessionPlaybackControls
    {
        internal GlobalSystemMediaTransportControlsSessionPlaybackControls(bool previous, bool next, bool playPauseToggle, bool pause, bool play, bool playbackPosition)
        {
            IsPreviousEnabled = previous;
            IsNextEnabled = next;
            IsPlayPauseToggleEnabled = playPauseToggle;
            IsPauseEnabled = pause;
            IsPlayEnabled = play;
            IsPlaybackPositionEnabled = playbackPosition;
        }

        public bool IsPreviousEnabled { get; }

        public bool IsNextEnabled { get; }

        public bool IsPlayPauseToggleEnabled { get; }

        public bool IsPauseEnabled { get; }

        public bool IsPlayEnabled { get; }

        public bool IsPlaybackPositionEnabled { get; }
    }

    public sealed class GlobalSystemMediaTransportControlsSessionTimelineProperties
    {
        internal GlobalSystemMediaTransportControlsSessionTimelineProperties(TimeSpan startTime, TimeSpan endTime, TimeSpan position, DateTimeOffset lastUpdatedTime)
        {
            StartTime = startTime;
            EndTime = endTime;
            Position = position;
            LastUpdatedTime = lastUpdatedTime;
        }

        public TimeSpan StartTime { get; }

        public TimeSpan EndTime { get; }

        public TimeSpan Position { get; }

        public DateTimeOffset LastUpdatedTime { get; }
    }

    public sealed class GlobalSystemMediaTransportControlsSessionMediaProperties
    {
        internal GlobalSystemMediaTransportControlsSessionMediaProperties(string title, string artist, string albumTitle, IRandomAccessStreamReference thumbnail)
        {
            Title = title;
            Artist = artist;
            AlbumTitle = albumTitle;
            Thumbnail = thumbnail;
        }

        public string Title { get; }

        public string Artist { get; }

        public string AlbumTitle { get; }

        public IRandomAccessStreamReference Thumbnail { get; }
    }
}
