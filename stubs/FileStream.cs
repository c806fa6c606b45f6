// net48 stand-in for .NET 8's FileStream being IAsyncDisposable, so that `await using` compiles: the
// framework FileStream with the constructors the programs (and Polyfill's File methods) call, and a
// DisposeAsync.
extern alias corlib;

namespace System.IO;

internal class FileStream : corlib::System.IO.FileStream, IAsyncDisposable
{
    public FileStream(string path, FileMode mode, FileAccess access, FileShare share)
        : base(path, mode, access, share) { }

    public FileStream(string path, FileMode mode, FileAccess access, FileShare share, int bufferSize, bool useAsync)
        : base(path, mode, access, share, bufferSize, useAsync) { }

    public FileStream(string path, FileMode mode, FileAccess access, FileShare share, int bufferSize, FileOptions options)
        : base(path, mode, access, share, bufferSize, options) { }

    // As .NET 8: buffered writes are flushed asynchronously, then the file is closed.
    public async ValueTask DisposeAsync()
    {
        if (CanWrite) await FlushAsync().ConfigureAwait(false);
        Dispose();
    }
}
