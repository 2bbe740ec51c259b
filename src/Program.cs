using System;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;

internal static class Program
{
    internal static int Main(string[] args)
    {
        if (!ServiceShimStartup.TryParse(args, out var options)) return 1;
        var service = new ServiceShimService(options!);
        ServiceBase.Run(service);
        return service.ExitCode;
    }
}

internal sealed class ServiceShimService : ServiceBase
{
    private readonly ServiceShimOptions options;
    private ServiceShimRuntime? runtime;
    private int stopAsked;

    internal ServiceShimService(ServiceShimOptions options)
    {
        this.options = options;
        ServiceName = options.Name;
    }

    protected override void OnStart(string[] args)
    {
        var started = new ServiceShimRuntime(options, ServiceShimStartup.WriteEvent);
        try { started.StartAsync(RequestAdditionalTime).GetAwaiter().GetResult(); }
        catch (Exception)
        {
            started.Dispose();
            ExitCode = 1;
            throw;
        }
        runtime = started;
        // The child died while no stop was asked: its outcome becomes the service's.
        _ = started.Completion.ContinueWith(completion =>
        {
            if (Volatile.Read(ref stopAsked) is not 0) return;
            ExitCode = completion.Result;
            Stop();
        }, TaskScheduler.Default);
    }

    protected override void OnStop()
    {
        Interlocked.Exchange(ref stopAsked, 1);
        if (runtime is null) return;
        ExitCode = runtime.StopAsync().GetAwaiter().GetResult();
        runtime.Dispose();
    }
}
