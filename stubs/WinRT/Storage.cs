// Stand-in for the Windows Runtime (Windows.Storage, Windows.Storage.Streams): the types that src/ uses
// (a package's folder, a media session's thumbnail stream and the reader over it) and the buffer reading
// that a Bluetooth battery read needs. This PC has no package, media session or Bluetooth device, so none of
// these folders, streams, buffers or readers is ever made.
using System;
using Windows.Foundation;

namespace Windows.Storage
{
    /// <summary>A folder of the file system, as a package reports its location.</summary>
    public sealed class StorageFolder
    {
        StorageFolder() { }

        public string Path { get; }
    }
}

namespace Windows.Storage.Streams
{
    /// <summary>A sequence of bytes handed over by the system (e.g. a GATT value).</summary>
    public interface IBuffer
    {
        uint Length { get; }
    }

    /// <summary>A stream that can be read.</summary>
    public interface IInputStream : IDisposable
    {
    }

    /// <summary>A stream with a size that can be read from any position.</summary>
    public interface IRandomAccessStream : IInputStream
    {
        ulong Size { get; }

        IInputStream GetInputStreamAt(ulong position);
    }

    /// <summary>A random-access stream that carries its content type (a thumbnail's).</summary>
    public interface IRandomAccessStreamWithContentType : IRandomAccessStream
    {
    }

    /// <summary>A reference to a stream that is opened on demand (a media session's thumbnail).</summary>
    public interface IRandomAccessStreamReference
    {
        IAsyncOperation<IRandomAccessStreamWithContentType> OpenReadAsync();
    }

    /// <summary>Reads bytes from an input stream or a buffer; with none of either on this PC, it is never made.</summary>
    public sealed class DataReader : IDisposable
    {
        public DataReader(IInputStream inputStream) { }

        /// <summary>A reader over the bytes of <paramref name="buffer"/>.</summary>
        public static DataReader FromBuffer(IBuffer buffer) { return new DataReader(null); }

        /// <summary>Loads up to <paramref name="count"/> bytes from the stream; yields how many were loaded.</summary>
        public IAsyncOperation<uint> LoadAsync(uint count) { return AsyncOperation.FromResult(0u); }

        /// <summary>Fills <paramref name="value"/> with loaded bytes.</summary>
        public void ReadBytes(byte[] value) { }

        /// <summary>Reads one loaded byte.</summary>
        public byte ReadByte() { return 0; }

        public void Dispose() { }
    }
}
