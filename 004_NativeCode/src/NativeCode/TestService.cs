using log4net;
using Microsoft.Win32;

namespace NativeCode;

// This is a class that will be exposed to the JavaScript layer.
// It must be public, and decorate with these attributes.
[System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.AutoDual)]
[System.Runtime.InteropServices.ComVisible(true)]
public class TestService : NativeServices.ITestService
{
    /// <summary>
    /// The fixed half-second delay gives the page an awaitable call that resolves asynchronously.
    /// </summary>
    public async Task<string> TestFunction()
    {
        await Task.Delay(500);
        return "TestFunction"; 
    }

    public Task Something()
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns a fresh array on each call, so the caller may modify it.
    /// </summary>
    public int[] GetNumbers()
    {
        return new int[] { 1, 2, 3, 4, 5, 6, 7 };
    }

}
