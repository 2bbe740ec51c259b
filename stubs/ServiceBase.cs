// Stand-in for the Windows service control manager (System.ServiceProcess.ServiceBase), compiled
// off Windows in place of the real package: only the members that the shim's service uses. Run
// starts the service, then stops it on SIGINT, SIGTERM or Stop().
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace System.ServiceProcess;

internal class ServiceBase
{
    private readonly TaskCompletionSource stopRequested = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public string ServiceName { get; set; } = "";

    public int ExitCode { get; set; }

    protected virtual void OnStart(string[] args) { }

    protected virtual void OnStop() { }

    public void RequestAdditionalTime(int milliseconds)
        => Console.Error.WriteLine($"Service {ServiceName} asked for {milliseconds} ms more to start.");

    public void Stop() => stopRequested.TrySetResult();

    public static void Run(ServiceBase service)
    {
        void Signal(PosixSignalContext context) { context.Cancel = true; service.Stop(); }
        using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, Signal);
        using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, Signal);
        try { service.OnStart([]); }
        catch (Exception exception)
        {
            Console.Error.WriteLine(exception.Message);
            return;
        }
        service.stopRequested.Task.Wait();
        service.OnStop();
    }
}
