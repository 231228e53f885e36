/*
 * Reads a song's lyrics document asynchronously with cancellation, and invalidates one song's
 * entry.
 */
using System.Threading;
using System.Threading.Tasks;

namespace ClearDesk;

internal interface ILyricsProvider {
    Task<LyricsDocument> ReadAsync(MusicSnapshot song, CancellationToken cancellation);
    void Invalidate(MusicSnapshot song);
}
