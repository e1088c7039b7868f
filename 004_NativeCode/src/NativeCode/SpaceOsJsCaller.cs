/*
 * Runs script through a supplied executor on the captured UI SynchronizationContext and hands the
 * result back to any calling thread through a TaskCompletionSource.
 */
using log4net;
using System;
using System.Threading.Tasks;

namespace NativeCode;

internal class SpaceOsJsCaller
{
    private readonly Func<string, Task<string>> executeScriptAsync;
    private readonly SynchronizationContext uiContext;

    public SpaceOsJsCaller(Func<string, Task<string>> executeScriptAsyncMethod, SynchronizationContext uiContext)
    {
        executeScriptAsync = executeScriptAsyncMethod;
        this.uiContext = uiContext;
    }

    public async Task<string> CallJSAsync(string script)
    {
        var tcs = new TaskCompletionSource<string>();

        // Post queues the work without blocking; the lambda is async void, so the catch is what
        // routes failures into the task.
        uiContext.Post(async _ =>
        {
            try
            {
                string result = await executeScriptAsync(script);
                tcs.SetResult(result);
            }
            catch (Exception ex)
            {
                tcs.SetException(ex);
            }
        }, null);

        return await tcs.Task;
    }
}
