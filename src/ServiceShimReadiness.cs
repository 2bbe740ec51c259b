using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

internal static class ServiceShimReadiness
{
    // Returns once the child is ready; throws when it exits first, when the budget passes on the
    // clock, or when the token is cancelled.
    internal static async Task WaitAsync(Task ready, Task exited, TimeSpan budget,
        Action<int> requestAdditionalTime, TimeProvider clock, CancellationToken token)
    {
        // The whole budget is asked for at once, so that the service control manager does not
        // give up on a start that is still within it.
        requestAdditionalTime((int)budget.TotalMilliseconds);
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        var expired = Task.Delay(budget, clock, deadline.Token);
        var first = await Task.WhenAny(ready, exited, expired).ConfigureAwait(false);
        deadline.Cancel();
        if (first == ready) await ready.ConfigureAwait(false);
        else if (first == exited) throw new IOException("The service child exited before it became ready.");
        else
        {
            token.ThrowIfCancellationRequested();
            throw new TimeoutException($"The service child did not become ready within {budget.TotalSeconds} seconds.");
        }
    }
}
