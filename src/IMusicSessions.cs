/*
 * Disposable music-session contract: reads a snapshot by source string, and sends previous,
 * toggle, next or seek requests by key, each returning a bool.
 */
using System;
using System.Threading.Tasks;
using Windows.Media.Control;

namespace ClearDesk;

internal enum MusicCommand { Previous, Toggle, Next }

internal interface IMusicSessions : IDisposable {
    Task<MusicSnapshot> ReadAsync(string source);
    Task<bool> CommandAsync(string key, MusicCommand command);
    Task<bool> SeekAsync(string key, TimeSpan position);
}
