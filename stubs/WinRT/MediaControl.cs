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
        GlobalSystemMediaTransportControlsSessionManager() { }

        public static IAsyncOperation<GlobalSystemMediaTransportControlsSessionManager> RequestAsync()
        {
            return AsyncOperation.FromResult(new GlobalSystemMediaTransportControlsSessionManager());
        }

        /// <summary>The session the system treats as current; null when there is none.</summary>
        public GlobalSystemMediaTransportControlsSession GetCurrentSession() { return null; }

        public IReadOnlyList<GlobalSystemMediaTransportControlsSession> GetSessions() { return new GlobalSystemMediaTransportControlsSession[0]; }
    }

    /// <summary>One player's media session. The stand-in's manager lists none, so none is ever made.</summary>
    public sealed class GlobalSystemMediaTransportControlsSession
    {
        GlobalSystemMediaTransportControlsSession() { }

        public string SourceAppUserModelId { get; }

        public GlobalSystemMediaTransportControlsSessionPlaybackInfo GetPlaybackInfo() { return null; }

        public GlobalSystemMediaTransportControlsSessionTimelineProperties GetTimelineProperties() { return null; }

        public IAsyncOperation<GlobalSystemMediaTransportControlsSessionMediaProperties> TryGetMediaPropertiesAsync()
        {
            return AsyncOperation.FromResult<GlobalSystemMediaTransportControlsSessionMediaProperties>(null);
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

    // What a session reports. No session is ever made, so none of these is either.

    public sealed class GlobalSystemMediaTransportControlsSessionPlaybackInfo
    {
        GlobalSystemMediaTransportControlsSessionPlaybackInfo() { }

        public GlobalSystemMediaTransportControlsSessionPlaybackStatus PlaybackStatus { get; }

        public GlobalSystemMediaTransportControlsSessionPlaybackControls Controls { get; }

        public double? PlaybackRate { get; }
    }

    /// <summary>Which commands the player accepts now.</summary>
    public sealed class GlobalSystemMediaTransportControlsSessionPlaybackControls
    {
        GlobalSystemMediaTransportControlsSessionPlaybackControls() { }

        public bool IsPreviousEnabled { get; }

        public bool IsNextEnabled { get; }

        public bool IsPlayPauseToggleEnabled { get; }

        public bool IsPauseEnabled { get; }

        public bool IsPlayEnabled { get; }

        public bool IsPlaybackPositionEnabled { get; }
    }

    public sealed class GlobalSystemMediaTransportControlsSessionTimelineProperties
    {
        GlobalSystemMediaTransportControlsSessionTimelineProperties() { }

        public TimeSpan StartTime { get; }

        public TimeSpan EndTime { get; }

        public TimeSpan Position { get; }

        public DateTimeOffset LastUpdatedTime { get; }
    }

    public sealed class GlobalSystemMediaTransportControlsSessionMediaProperties
    {
        GlobalSystemMediaTransportControlsSessionMediaProperties() { }

        public string Title { get; }

        public string Artist { get; }

        public string AlbumTitle { get; }

        public IRandomAccessStreamReference Thumbnail { get; }
    }
}
