using System;
using System.IO;

namespace dalnebex.Connect.Cli;

internal static class ServiceDirectorySecurity
{
    // The last record left when the event log is unavailable: one entry with its UTC time.
    internal static void WriteFallback(string path, string message)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.AppendAllText(path, $"{DateTime.UtcNow:O} {message}{Environment.NewLine}");
    }
}
