using System;
using System.Collections.Generic;
using System.IO;

// The child's standard output and error, and the shim's own reports, in one file that is rotated
// to PATH.1 once it grows past its size limit.
internal sealed class ServiceShimLog : IDisposable
{
    private const int KeptErrors = 20;
    private readonly object gate = new();
    private readonly string path;
    private readonly Action<Exception> onWriteFailure;
    private readonly long sizeLimit;
    private readonly Queue<string> lastErrors = new();
    private StreamWriter writer;

    internal ServiceShimLog(string path, Action<Exception> onWriteFailure, long sizeLimit = 10 * 1024 * 1024)
    {
        this.path = Path.GetFullPath(path);
        this.onWriteFailure = onWriteFailure;
        this.sizeLimit = sizeLimit;
        Directory.CreateDirectory(Path.GetDirectoryName(this.path)!);
        writer = Open(FileMode.Append);
    }

    internal string LastErrors
    {
        get { lock (gate) return string.Join(Environment.NewLine, lastErrors); }
    }

    internal void WriteLine(string text, bool isError)
    {
        lock (gate)
        {
            if (isError)
            {
                lastErrors.Enqueue(text);
                if (lastErrors.Count > KeptErrors) lastErrors.Dequeue();
            }
            writer.WriteLine($"{DateTime.UtcNow:O}{(isError ? " [stderr] " : " ")}{text}");
            if (writer.BaseStream.Length > sizeLimit) Rotate();
        }
    }

    private void Rotate()
    {
        writer.Dispose();
        Exception? failure = null;
        try { File.Move(path, path + ".1", overwrite: true); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { failure = exception; }
        // When the move fails, the current file is truncated instead.
        writer = Open(failure is null ? FileMode.Append : FileMode.Truncate);
        if (failure is not null) onWriteFailure(failure);
    }

    // Readable by others while open, so that an operator can follow it.
    private StreamWriter Open(FileMode mode)
        => new(new FileStream(path, mode, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete)) { AutoFlush = true };

    public void Dispose()
    {
        lock (gate) writer.Dispose();
    }
}
