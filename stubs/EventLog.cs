// Stand-in for the Windows event log (System.Diagnostics.EventLog), compiled off Windows in place
// of the real package: each entry goes to standard error as one line with its source and type,
// then the message.
namespace System.Diagnostics;

internal enum EventLogEntryType
{
    Error = 1,
    Warning = 2,
    Information = 4
}

internal static class EventLog
{
    public static void WriteEntry(string source, string message, EventLogEntryType type)
        => Console.Error.WriteLine($"[{source}] {type}: {message}");
}
