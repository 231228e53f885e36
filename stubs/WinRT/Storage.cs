// Stand-in for the Windows Runtime (Windows.Storage, Windows.Storage.Streams): the types that src/ uses
// (a package's folder, a media session's thumbnail stream and the reader over it) and the buffer reading
// that a Bluetooth battery read needs. This PC has none of these streams or buffers: nothing here makes one.
using System;
using Windows.Foundation;

namespace Windows.Storage
{
    /// <summary>A folder of the file system, as a package reports its location.</summary>
    public sealed class StorageFolder
    {
        internal StorageFolder(string path) { Path = path; }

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

    /// <summary>
    /// Reads bytes from an input stream or a buffer. The stand-in knows no stream or buffer with bytes in
    /// it, so loading from a stream finds its end at once, nothing is ever loaded, and reading a byte
    /// throws as the Windows Runtime's reader does when it has too few loaded bytes.
    /// </summary>
    public sealed class DataReader : IDisposable
    {
        readonly IInputStream stream;
        bool disposed;

        public DataReader(IInputStream inputStream)
        {
            stream = inputStream ?? throw new ArgumentNullException(nameof(inputStream));
        }

        /// <summary>A reader over the bytes of <paramref name="buffer"/>.</summary>
        public static DataReader FromBuffer(IBuffer buffer)
        {
            if (buffer == null) throw new ArgumentNullException(nameof(buffer));
            // A buffer's bytes are reached through the system's own buffer object; the stand-in has none.
            throw new ArgumentException("Not a buffer of the Windows Runtime.", nameof(buffer));
        }

        /// <summary>Loads up to <paramref name="count"/> bytes from the stream; yields how many were loaded.</summary>
        public IAsyncOperation<uint> LoadAsync(uint count)
        {
            Check();
            // No stream of this PC has bytes to give: its end is reached with 0 bytes loaded.
            return AsyncOperation.FromResult(0u);
        }

        /// <summary>Fills <paramref name="value"/> with loaded bytes.</summary>
        public void ReadBytes(byte[] value)
        {
            if (value == null) throw new ArgumentNullException(nameof(value));
            Check();
            if (value.Length > 0) throw TooFew(value.Length);
        }

        /// <summary>Reads one loaded byte.</summary>
        public byte ReadByte()
        {
            Check();
            throw TooFew(1);
        }

        static InvalidOperationException TooFew(int asked)
        {
            return new InvalidOperationException("The reader has no loaded bytes; " + asked + " were asked for.");
        }

        void Check()
        {
            if (disposed) throw new ObjectDisposedException(nameof(DataReader));
        }

        /// <summary>Closes the reader and the stream under it.</summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            stream.Dispose();
        }
    }
}
