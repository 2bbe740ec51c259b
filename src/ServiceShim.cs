/*
 * Runs a child CLI process as a service: it starts the child with a private named pipe, optionally
 * copies the child's stdout and stderr into a log, waits for a one-byte readiness signal, then
 * watches the child until it exits or is stopped. StartAsync builds the pipe, the optional job,
 * the child and the drain tasks, then hands the exit task to MonitorAsync as Completion. StopAsync
 * and Dispose set the shared stopping and forcedStop flags so that MonitorAsync can tell a
 * requested stop from an unexpected exit. The cleanup helpers are guarded so they can run more
 * than once. ServiceShimStartup parses the command line and writes events, with a file fallback.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using dalnebex.Connect.Core;

/// <summary>
/// The optional parameters replace defaults when non-null: the clock, the CLI path, the drain
/// routine, the kill routine, a hook run before the final drain wait, and the job factory.
/// </summary>
internal sealed class ServiceShimRuntime(ServiceShimOptions options, Action<ServiceShimEvent, string> eventLogger,
    TimeProvider? clock = null, string? cliPath = null,
    Func<StreamReader, bool, Task>? drain = null, Action<Process>? killProcess = null,
    Action? beforeFinalOutput = null, Func<IServiceShimJob>? createJob = null) : IDisposable
{
    private readonly TimeProvider clock = clock ?? TimeProvider.System;
#pragma warning disable CA2213 // Disposed in Dispose().
    /// <summary>
    /// lifetime cancels only the readiness wait, while readers cancels the drain loops, so the two
    /// can be stopped at different times.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private readonly CancellationTokenSource readers = new();
#pragma warning restore CA2213
    private IServiceShimJob? job;
    private NamedPipeServerStream? pipe;
    private Process? child;
    private ServiceShimLog? log;
    private Task output = Task.CompletedTask;
    private Task error = Task.CompletedTask;
    /// <summary>
    /// Each flag is 0 until set to 1 through Interlocked.Exchange; the returned old value lets a
    /// transition act once across threads.
    /// </summary>
    private int stopping, forcedStop, disposed, loggingFailureReported, readersAbandoned;
    /// <summary>
    /// Starts as a completed 0 so that StopAsync and Dispose have nothing to wait on if StartAsync
    /// never succeeds.
    /// </summary>
    internal Task<int> Completion { get; private set; } = Task.FromResult(0);
    internal async Task StartAsync(Action<int> requestAdditionalTime)
    {
        // A log exists only when LogPath is set; rotation failures go to the event logger, not
        // into the log itself.
        if (options.LogPath is not null) log = new(options.LogPath, onWriteFailure: exception => WriteEvent(
            ServiceShimEvent.RotationFailed,
            $"Service {options.Name} could not rotate {options.LogPath}; the current log was truncated: {exception.Message}"));
        // Guid format "N" adds 32 hex digits, so each start gets a distinct pipe name.
        var childPipeName = options.PipePrefix + Guid.NewGuid().ToString("N");
        // One server instance only, and CurrentUserOnly limits clients to the same user account.
        pipe = new(childPipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        if (options.LogPath is not null)
        {
            // A job is created only when logging; if creation throws, the failure is reported and
            // start continues without it.
            try { job = (createJob ?? ServiceShimJob.Create)(); }
            catch (Exception exception) { ReportJobUnavailable(exception); }
        }
        child = Process.Start(options.CreateStartInfo(cliPath ?? Path.Combine(AppContext.BaseDirectory,
            "dalnebex-Connect.exe"), childPipeName)) ?? throw new IOException("The service child could not be started.");
        // If assignment fails, the job is disposed and reported, but the child keeps running.
        try { job?.Assign(child); } catch (Exception exception) { CloseJob(); ReportJobUnavailable(exception); }
        // Without a log path, output and error stay completed tasks and AbandonReaders leaves the
        // child's streams alone.
        if (options.LogPath is not null)
        {
            output = (drain ?? DrainAsync)(child.StandardOutput, false);
            error = (drain ?? DrainAsync)(child.StandardError, true);
        }
        // The exit task is created before the readiness wait so that a child dying early can end
        // that wait.
        var exited = child.WaitForExitAsync(CancellationToken.None);
        var ready = ReadyAsync(lifetime.Token);
        Exception? failure = null;
        try
        {
            try
            {
                await ServiceShimReadiness.WaitAsync(ready, exited, options.ReadinessBudget,
                    requestAdditionalTime, clock, lifetime.Token).ConfigureAwait(false);
            }
            catch (Exception exception) { failure = exception; }
            // Runs on success and failure alike to stop ReadyAsync if it is still pending; the
            // bounded wait then absorbs its cancellation or pipe error.
            lifetime.Cancel();
            try { await ready.WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false); } catch (Exception) { }
            // Rethrows with the original stack trace into the outer catch, which does the cleanup.
            if (failure is not null) ExceptionDispatchInfo.Capture(failure).Throw();
            Report(ServiceShimEvent.Started, "Service " + options.Name + " started and its child is ready.");
            Completion = MonitorAsync(exited);
            exited = null;
            ready = null;
        }
        catch (Exception exception)
        {
            // Kill, release the job, wait up to 5 seconds, then drain the remaining output so the
            // report can include log?.LastErrors.
            KillChild();
            CloseJob();
            WaitForChildExit();
            try { await DrainAfterExitAsync().ConfigureAwait(false); } catch (Exception) { }
            // A TimeoutException is reported as TimedOut; every other failure is reported as
            // StartFailed.
            Report(exception is TimeoutException ? ServiceShimEvent.TimedOut : ServiceShimEvent.StartFailed,
                $"Service {options.Name} failed to start: {exception.Message}{Environment.NewLine}{log?.LastErrors}");
            pipe?.Dispose();
            ExceptionDispatchInfo.Capture(exception).Throw();
        }
    }

    private async Task ReadyAsync(CancellationToken token)
    {
        // The child must connect and send exactly one byte of value 1; end of stream (read 0) or
        // any other byte fails start with IOException.
        var stream = pipe ?? throw new InvalidOperationException("The service pipe has not been created.");
        await stream.WaitForConnectionAsync(token).ConfigureAwait(false);
        var value = new byte[1];
        var read = await stream.ReadAsync(value, token).ConfigureAwait(false);
        if (read != 1 || value[0] is not 1) throw new IOException("The service child did not become ready.");
    }
    // Drain even if the operator's console output is unavailable. The child uses
    // redirected standard handles, so closing the console host must never make
    // dalnebex CONNECT exit just because it can no longer write to that console.
    private async Task DrainAsync(StreamReader reader, bool isError)
    {
        // The loop ends at end of stream, when ReadLineAsync returns null; cancelling readers
        // throws out of the task instead.
        while (await reader.ReadLineAsync(readers.Token).ConfigureAwait(false) is { } line)
        {
            // A failed write drops that line but keeps reading, so the child is not blocked on a
            // full pipe.
            try { log!.WriteLine(line, isError); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { ReportLoggingFailure(exception); }
        }
    }

    private async Task<int> MonitorAsync(Task exited)
    {
        var monitored = child ?? throw new InvalidOperationException("The service child has not started.");
        // Waits in 24-hour slices; a timeout only restarts the wait and does not affect the exit
        // task.
        while (true)
        {
            try { await exited.WaitAsync(TimeSpan.FromHours(24)).ConfigureAwait(false); break; }
            catch (TimeoutException) { }
        }
        CloseJob();
        await DrainAfterExitAsync().ConfigureAwait(false);
        // On a requested stop, 0 means the child exited within the grace period and 1 means it was
        // killed or its exit wait failed.
        if (Volatile.Read(ref stopping) is not 0) return Volatile.Read(ref forcedStop) is 0 ? 0 : 1;
        // Unexpected child exit reports the child's real status instead of collapsing an
        // external kill/crash to a generic failure or the child's nonzero exit to success.
        Report(ServiceShimEvent.ChildExitedUnexpectedly,
            $"Service {options.Name} child exited unexpectedly with exit code {monitored.ExitCode}.{Environment.NewLine}{log?.LastErrors}");
        // For example, exit code 0 becomes 1 and exit code 3 stays 3, so an unrequested exit is
        // never reported as success.
        return monitored.ExitCode is 0 ? 1 : monitored.ExitCode;
    }

    internal async Task<int> StopAsync()
    {
        // Set first so that MonitorAsync treats the coming exit as requested.
        Interlocked.Exchange(ref stopping, 1);
        if (child is null) return 0;
        // Cancelled once the race is decided, so the grace delay does not keep its timer.
        using var timeout = new CancellationTokenSource();
        var exited = child.WaitForExitAsync(CancellationToken.None);
        var grace = Task.Delay(options.StopGrace, clock, timeout.Token);
        // The stop byte is sent only when the child has connected; write errors are absorbed in
        // SendStopByteAsync.
        var stopByte = pipe?.IsConnected == true ? SendStopByteAsync(pipe) : Task.CompletedTask;
        // If the grace delay finishes first, the stop counts as forced and the child is killed.
        if (await Task.WhenAny(exited, grace).ConfigureAwait(false) != exited)
        {
            Interlocked.Exchange(ref forcedStop, 1);
            KillChild();
        }
        timeout.Cancel();
        CloseJob();
        try
        {
            try { await exited.WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false); }
            catch (Exception exception)
            {
                Interlocked.Exchange(ref forcedStop, 1);
                WriteEvent(ServiceShimEvent.CleanupFailed,
                    $"Service {options.Name} child exit wait failed: {exception.Message}");
            }
            try { await stopByte.WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false); } catch (Exception) { }
            // Returns MonitorAsync's exit mapping, or the initial 0 if start never succeeded; a
            // 10-second timeout or fault yields 1.
            try { return await Completion.WaitAsync(TimeSpan.FromSeconds(10)).ConfigureAwait(false); }
            catch (Exception exception)
            {
                WriteEvent(ServiceShimEvent.CleanupFailed,
                    $"Service {options.Name} completion wait failed: {exception.Message}");
                return 1;
            }
        }
        finally { AbandonReaders(); pipe?.Dispose(); }
    }

    // Wait only until readers reach EOF. If streams remain pinned by a terminated
    // grandchild, the readers are abandoned instead.
    private async Task DrainAfterExitAsync()
    {
        var drained = Task.WhenAll(output, error);
        // Timeouts are ignored; cancellation and disposal errors are expected only after the
        // readers are abandoned; any other fault is reported once as a logging failure.
        try
        {
            // The 5-second deadline is started before the hook runs and is measured on the
            // injected clock.
            var wait = drained.WaitAsync(TimeSpan.FromSeconds(5), clock);
            beforeFinalOutput?.Invoke();
            await wait.ConfigureAwait(false);
        }
        catch (TimeoutException) { }
        catch (OperationCanceledException) when (Volatile.Read(ref readersAbandoned) is not 0) { }
        catch (ObjectDisposedException) when (Volatile.Read(ref readersAbandoned) is not 0) { }
        catch (Exception exception) { ReportLoggingFailure(exception); }
        finally
        {
            // Readers still blocked after the deadline are cancelled and their streams are closed.
            AbandonReaders();
            // No awaited task may retain a faulted residual; its outcome is
            // reported explicitly above and intentionally no longer observed.
            _ = drained.ContinueWith(static task => _ = task.Exception,
                CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted |
                TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }
    }

    private void AbandonReaders()
    {
        // Only the first caller proceeds; later calls from StopAsync, DrainAfterExitAsync or
        // Dispose return at once.
        if (Interlocked.Exchange(ref readersAbandoned, 1) is not 0) return;
        readers.Cancel();
        // Streams are disposed only when drains were started for a log path; disposal errors are
        // ignored.
        if (child is null || options.LogPath is null) return;
        try { child.StandardOutput.Dispose(); }
        catch (Exception) { }
        try { child.StandardError.Dispose(); }
        catch (Exception) { }
    }

    private void ReportLoggingFailure(Exception exception)
    {
        // Only the first logging failure reaches the event log; later ones are silent.
        if (Interlocked.Exchange(ref loggingFailureReported, 1) is 0)
            WriteEvent(ServiceShimEvent.LoggingFailed,
                $"Service {options.Name} could not read or write {options.LogPath}: {exception.Message}");
    }

    /// <summary>
    /// Exchange hands the job to at most one caller, so it is disposed once even though several
    /// cleanup paths call this.
    /// </summary>
    private void CloseJob()
        => Interlocked.Exchange(ref job, null)?.Dispose();

    private void ReportJobUnavailable(Exception exception)
        => Report(ServiceShimEvent.JobUnavailable,
            "Job unavailable for service " + options.Name + "; bounded output cleanup remains active: " + exception.Message);

    private void WaitForChildExit()
    {
        try
        {
            // Blocks the calling thread for up to 5000 ms.
            if (child is not null && !child.WaitForExit(5000))
            {
                WriteEvent(ServiceShimEvent.CleanupFailed,
                    "Service " + options.Name + " child did not exit within the cleanup deadline.");
            }
        }
        catch (Exception exception)
        {
            WriteEvent(ServiceShimEvent.CleanupFailed,
                "Service " + options.Name + " child exit wait failed: " + exception.Message);
        }
    }

    private static async Task SendStopByteAsync(NamedPipeServerStream control)
    {
        // new byte[1] holds 0, which differs from the readiness value 1; errors from a closed or
        // disposed pipe are ignored.
        try { await control.WriteAsync(new byte[1]).ConfigureAwait(false); }
        catch (Exception exception) when (exception is IOException or ObjectDisposedException) { }
    }

    private void Report(ServiceShimEvent kind, string message)
    {
        // Writes to the service log first, ignoring I/O and access errors, then always to the
        // event logger.
        try { log?.WriteLine(message, false); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        WriteEvent(kind, message);
    }

    // Event-log write failure is never lethal: a logger exception must not tear down
    // the wrapper, and running on the exit path must not mask the outcome.
    // Redact the child-originated detail at this single seam.
    private void WriteEvent(ServiceShimEvent kind, string message)
    {
        // Every event passes through redaction here.
        try { eventLogger(kind, SecretRedactor.Redact(message)); }
        catch (Exception)
        {
        }
    }

    private void KillChild()
    {
        try
        {
            // Skips a child that has already exited; errors, including from HasExited, are
            // reported, and the job is released in any case.
            if (child is { HasExited: false })
            {
                if (killProcess is not null) killProcess(child);
                else child.Kill(entireProcessTree: true);
            }
        }
        catch (Exception exception) { WriteEvent(ServiceShimEvent.CleanupFailed,
            "Service " + options.Name + " could not terminate its child: " + exception.Message); }
        finally { CloseJob(); }
    }

    public void Dispose()
    {
        // Runs once. Order: mark stopping, cancel readiness, kill and wait, close the pipe and
        // readers, wait up to 5 seconds for the tasks, then dispose resources.
        if (Interlocked.Exchange(ref disposed, 1) is not 0) return;
        Interlocked.Exchange(ref stopping, 1);
        lifetime.Cancel();
        KillChild();
        CloseJob();
        WaitForChildExit();
        pipe?.Dispose();
        AbandonReaders();
        // Faulted tasks surface as AggregateException and are ignored; a timeout just returns
        // false.
        try { Task.WhenAll(output, error, Completion).Wait(TimeSpan.FromSeconds(5)); }
        catch (AggregateException) { }
        log?.Dispose();
        child?.Dispose();
        lifetime.Dispose();
        readers.Dispose();
    }
}

/// <summary>
/// Startup helpers used before a runtime exists.
/// </summary>
internal static class ServiceShimStartup
{
    // The shim holds no settings file, so the last line of defense when the event log
    // is unavailable and the command line cannot even be parsed is one well-known
    // per-machine file.
    internal static string FallbackPath => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.CommonApplicationData),
        "dalnebex-connect-service", "data", "logs", "service-shim-startup.log");

    internal static bool TryParse(string[] args, out ServiceShimOptions? options,
        Action<ServiceShimEvent, string>? eventLogger = null, string? fallbackPath = null,
        Action<string, string>? writeFallback = null)
    {
        // Only ArgumentException is handled; any other exception propagates to the caller.
        try { options = ServiceShimOptions.Parse(args); return true; }
        catch (ArgumentException exception)
        {
            options = null;
            // Redacted once, before both the event log and the fallback file receive it.
            var message = SecretRedactor.Redact("Service shim command line is invalid: " + exception.Message);
            // Best effort only: a missing event source must not hide the parse
            // failure, nor may a logger exception escape during startup.
            try { (eventLogger ?? WriteEvent)(ServiceShimEvent.StartFailed, message); }
            catch (Exception) { }
            try
            {
                // Falls back to FallbackPath when no path is given, and to
                // ServiceDirectorySecurity when no writer is injected.
                if (writeFallback is not null) writeFallback(fallbackPath ?? FallbackPath, message);
                else dalnebex.Connect.Cli.ServiceDirectorySecurity.WriteFallback(fallbackPath ?? FallbackPath, message);
            }
            catch (Exception) { }
            return false;
        }
    }

    internal static void WriteEvent(ServiceShimEvent kind, string message)
    {
        // Messages longer than 30000 characters keep only their first 30000, under the event log's
        // entry size limit.
        EventLog.WriteEntry("dalnebex CONNECT", message.Length > 30000 ? message[..30000] : message, EventType(kind));
    }

    /// <summary>
    /// Started is informational, JobUnavailable is a warning, and every other kind is an error.
    /// </summary>
    internal static EventLogEntryType EventType(ServiceShimEvent kind) => kind switch
    {
        ServiceShimEvent.Started => EventLogEntryType.Information,
        ServiceShimEvent.JobUnavailable => EventLogEntryType.Warning,
        _ => EventLogEntryType.Error
    };
}
