using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;

internal sealed class ServiceShimOptions
{
    internal required string Name { get; init; }
    // Null: no log file, and the child's output is not redirected.
    internal string? LogPath { get; init; }
    // Kept short: off Windows the pipe becomes a socket path, whose length is limited.
    internal string PipePrefix { get; init; } = "dalnebex-";
    internal TimeSpan ReadinessBudget { get; init; } = TimeSpan.FromSeconds(60);
    internal TimeSpan StopGrace { get; init; } = TimeSpan.FromSeconds(10);
    internal IReadOnlyList<string> ChildArguments { get; init; } = [];

    internal ProcessStartInfo CreateStartInfo(string cliPath, string pipeName)
    {
        var info = new ProcessStartInfo(cliPath)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = LogPath is not null,
            RedirectStandardError = LogPath is not null
        };
        foreach (var argument in ChildArguments) info.ArgumentList.Add(argument);
        info.ArgumentList.Add("--service-pipe");
        info.ArgumentList.Add(pipeName);
        return info;
    }

    // The shim holds no settings file: everything comes from its command line.
    internal static ServiceShimOptions Parse(string[] args)
    {
        string? name = null, logPath = null;
        TimeSpan readinessBudget = TimeSpan.FromSeconds(60), stopGrace = TimeSpan.FromSeconds(10);
        var childArguments = Array.Empty<string>();
        for (var i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--name": name = Value(args, ref i); break;
                case "--log": logPath = Value(args, ref i); break;
                case "--ready-timeout": readinessBudget = Seconds(args, ref i); break;
                case "--stop-grace": stopGrace = Seconds(args, ref i); break;
                case "--": childArguments = args[(i + 1)..]; i = args.Length; break;
                default: throw new ArgumentException($"Unknown option '{args[i]}'.");
            }
        }
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("The service name (--name NAME) is required.");
        return new()
        {
            Name = name,
            LogPath = logPath,
            ReadinessBudget = readinessBudget,
            StopGrace = stopGrace,
            ChildArguments = childArguments
        };
    }

    private static string Value(string[] args, ref int i)
        => ++i < args.Length ? args[i] : throw new ArgumentException($"The option {args[i - 1]} needs a value.");

    private static TimeSpan Seconds(string[] args, ref int i)
    {
        var value = Value(args, ref i);
        return int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var seconds) && seconds > 0
            ? TimeSpan.FromSeconds(seconds)
            : throw new ArgumentException($"The option {args[i - 1]} needs a positive number of seconds, not '{value}'.");
    }
}
