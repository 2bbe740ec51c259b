using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading.Tasks;
using dalnebex.Connect.Core;
using Xunit;

public sealed class ServiceShimTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("shim-tests-").FullName;
    private readonly ConcurrentQueue<(ServiceShimEvent Kind, string Message)> events = new();

    public void Dispose() => Directory.Delete(folder, recursive: true);

    [Fact]
    public async Task ServiceStartsTheChildLogsItsOutputAndStopsWithExitCodeZero()
    {
        var log = Path.Combine(folder, "svc.log");
        Assert.True(ServiceShimStartup.TryParse(["--name", "svc", "--log", log, "--", "--port", "5"], out var options));
        var service = new ServiceShimService(options!);
        var run = Task.Run(() => ServiceBase.Run(service));
        for (var waited = 0; !ReadShared(log).Contains("Service svc started and its child is ready.") && waited < 300; waited++)
            await Task.Delay(100);
        service.Stop();
        await run.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Equal(0, service.ExitCode);
        Assert.Contains("--port 5 --service-pipe dalnebex-", ReadShared(log));
        Assert.Contains("[stderr] stopping", ReadShared(log));
    }

    [Fact]
    public void InvalidCommandLineIsReportedRedactedAndLeavesAFallbackRecord()
    {
        var fallback = Path.Combine(folder, "data", "startup.log");
        Assert.False(ServiceShimStartup.TryParse(["--name", "svc", "--stop-grace", "password=hunter2"], out var options,
            (kind, message) => events.Enqueue((kind, message)), fallback));
        Assert.Null(options);
        var (kind, message) = Assert.Single(events);
        Assert.Equal(ServiceShimEvent.StartFailed, kind);
        Assert.Contains("password=***", message);
        Assert.DoesNotContain("hunter2", message);
        Assert.EndsWith(" " + message + Environment.NewLine, File.ReadAllText(fallback));
    }

    [Fact]
    public void ParseTakesTheChildArgumentsAfterDashesAndRejectsWhatItDoesNotKnow()
    {
        var options = ServiceShimOptions.Parse(["--name", "svc", "--ready-timeout", "2", "--", "--name", "child"]);
        Assert.Equal(TimeSpan.FromSeconds(2), options.ReadinessBudget);
        Assert.Equal(TimeSpan.FromSeconds(10), options.StopGrace);
        var start = options.CreateStartInfo("cli", "pipe");
        Assert.Equal(["--name", "child", "--service-pipe", "pipe"], start.ArgumentList);
        Assert.False(start.RedirectStandardOutput || start.RedirectStandardError);
        Assert.Throws<ArgumentException>(() => ServiceShimOptions.Parse(["--log", "x.log"]));
        Assert.Throws<ArgumentException>(() => ServiceShimOptions.Parse(["--name", "svc", "--verbose"]));
        Assert.Throws<ArgumentException>(() => ServiceShimOptions.Parse(["--name"]));
        Assert.Throws<ArgumentException>(() => ServiceShimOptions.Parse(["--name", "svc", "--stop-grace", "0"]));
    }

    [Fact]
    public async Task ChildThatExitsBeforeItIsReadyFailsTheStartWithItsRedactedErrors()
    {
        var log = Path.Combine(folder, "early.log");
        using (var runtime = Runtime(log, TimeSpan.FromSeconds(30), "echo failed token=abc >&2; exit 3"))
        {
            var exception = await Assert.ThrowsAsync<IOException>(() => runtime.StartAsync(_ => { }));
            Assert.Contains("exited before it became ready", exception.Message);
        }
        var failed = Assert.Single(events, entry => entry.Kind == ServiceShimEvent.StartFailed).Message;
        Assert.EndsWith(Environment.NewLine + "failed token=***", failed);
        Assert.Contains("[stderr] failed token=abc", File.ReadAllText(log));
    }

    [Fact]
    public async Task ChildThatNeverBecomesReadyTimesOutWithinTheBudgetAndIsKilled()
    {
        var asked = new ConcurrentQueue<int>();
        using (var runtime = Runtime(Path.Combine(folder, "slow.log"), TimeSpan.FromSeconds(1), "echo $$ >&2; exec sleep 30"))
            await Assert.ThrowsAsync<TimeoutException>(() => runtime.StartAsync(asked.Enqueue));
        Assert.Equal([1000], asked);
        var timedOut = Assert.Single(events, entry => entry.Kind == ServiceShimEvent.TimedOut).Message;
        var childId = int.Parse(timedOut.Split(Environment.NewLine).Last());
        Assert.Throws<ArgumentException>(() => Process.GetProcessById(childId));
    }

    [Fact]
    public void LogRotatesPastItsLimitAndTruncatesWhenTheMoveFails()
    {
        var failures = new ConcurrentQueue<Exception>();
        var path = Path.Combine(folder, "logs", "child.log");
        using (var log = new ServiceShimLog(path, failures.Enqueue, sizeLimit: 100))
        {
            log.WriteLine(new string('a', 120), false);
            log.WriteLine("after", false);
        }
        Assert.Contains(new string('a', 120), File.ReadAllText(path + ".1"));
        Assert.EndsWith(" after" + Environment.NewLine, File.ReadAllText(path));
        Assert.Empty(failures);

        var blocked = Path.Combine(folder, "blocked.log");
        Directory.CreateDirectory(blocked + ".1");
        using (var log = new ServiceShimLog(blocked, failures.Enqueue, sizeLimit: 100))
        {
            log.WriteLine(new string('b', 120), true);
            log.WriteLine("after", false);
        }
        Assert.Single(failures);
        Assert.EndsWith(" after" + Environment.NewLine, File.ReadAllText(blocked));
        Assert.DoesNotContain("bbb", File.ReadAllText(blocked));
    }

    [Fact]
    public void LastErrorsHoldsTheLatestTwentyStandardErrorLines()
    {
        using var log = new ServiceShimLog(Path.Combine(folder, "errors.log"), _ => { });
        Assert.Equal("", log.LastErrors);
        for (var line = 1; line <= 25; line++)
        {
            log.WriteLine("error " + line, true);
            log.WriteLine("output " + line, false);
        }
        Assert.Equal(string.Join(Environment.NewLine, Enumerable.Range(6, 20).Select(line => "error " + line)), log.LastErrors);
    }

    [Fact]
    public void RedactHidesTheValuesOfSecretsAndKeepsTheRest()
    {
        Assert.Equal("PASSWORD=*** user=bob", SecretRedactor.Redact("PASSWORD=hunter2 user=bob"));
        Assert.Equal("client_secret: ***, pwd=***;host=db", SecretRedactor.Redact("client_secret: s3, pwd=x;host=db"));
        Assert.Equal("--Api-Key *** --port 5", SecretRedactor.Redact("--Api-Key k1 --port 5"));
        Assert.Equal("Authorization: Bearer ***", SecretRedactor.Redact("Authorization: Bearer eyJ.abc"));
        Assert.Equal("the token expired at 5", SecretRedactor.Redact("the token expired at 5"));
    }

    private ServiceShimRuntime Runtime(string log, TimeSpan budget, string script) => new(
        new ServiceShimOptions { Name = "svc", LogPath = log, ReadinessBudget = budget, ChildArguments = ["-c", script] },
        (kind, message) => events.Enqueue((kind, message)), cliPath: "/bin/sh");

    private static string ReadShared(string path)
    {
        if (!File.Exists(path)) return "";
        using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
        return reader.ReadToEnd();
    }
}
