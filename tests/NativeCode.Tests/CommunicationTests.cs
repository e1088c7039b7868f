/*
 * Tests the named-pipe client in CommunicationService against a one-connection server that the
 * test itself runs. Each exchange is one line of JSON holding a Type name and a Body. The tests
 * check the exact request line the client writes, and how reply type names are bound to local
 * Response classes or rejected. A server is started before each send, so the client always finds a
 * listener on the pipe.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading.Tasks;
using NativeCode;
using NativeServices.Communication;
using Xunit;

public class CommunicationTests
{
    // A one-connection server that checks the request line and answers with the given reply line.
    private static Task<string> ServeOnce(string pipeName, string replyLine) => Task.Run(() =>
    {
        // Allowing one instance in byte mode means each ServeOnce owns the pipe name until the
        // lambda returns and the server is disposed.
        using var server = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte);
        server.WaitForConnection();
        var reader = new StreamReader(server, new UTF8Encoding(false));
        // AutoFlush sends the reply as soon as WriteLine returns; without it the reply would stay
        // buffered and the client would wait. The encoding writes no byte-order mark ahead of the
        // JSON.
        var writer = new StreamWriter(server, new UTF8Encoding(false)) { AutoFlush = true };
        // ReadLine blocks until a line break arrives, so the client must end its request with one.
        var request = reader.ReadLine();
        writer.WriteLine(replyLine);
        return request;
    });

    [Fact]
    public async Task RequestLineAndRepliesAreBoundToLocalTypes()
    {
        // A fresh name per run keeps parallel or leftover servers from answering.
        var pipe = "NativeCodeTests" + Guid.NewGuid().ToString("N");
        var client = new CommunicationService(pipe);

        var served = ServeOnce(pipe, "{\"Type\":\"Jalrira.Core.Communication.Response+SuccessWithPayload\",\"Body\":{\"Payload\":\"42\"}}");
        var reply = await client.SendAsync(new SetWindowsScalingRequest { Scaling = 150 });
        // The request carries its full type name, and its properties go into Body with their JSON
        // types, so 150 appears as a number.
        Assert.Equal("{\"Type\":\"NativeServices.Communication.SetWindowsScalingRequest\",\"Body\":{\"Scaling\":150}}", await served);
        Assert.IsType<Response.SuccessWithPayload>(reply);
        Assert.Equal("42", reply.GetPayload().ToString());
        Assert.False(reply.HasError);

        // An error reply reaches Send's callback as an ErrorResponse carrying its message.
        served = ServeOnce(pipe, "{\"Type\":\"Jalrira.Core.Communication.Response+ErrorResponse\",\"Body\":{\"ErrorMessage\":\"refused\"}}");
        var callback = new TaskCompletionSource<Response>();
        client.Send(new OpenLayoutEditorRequest(), r => callback.SetResult(r));
        // The 10-second race turns a callback that never runs into a failure instead of a hang.
        Assert.Same(callback.Task, await Task.WhenAny(callback.Task, Task.Delay(10000)));
        Assert.True(callback.Task.Result.HasError);
        Assert.False(callback.Task.Result.HasPayload);
        Assert.Equal("refused", callback.Task.Result.GetErrorMessage());

        // A reply type the bindings don't name is not taken for any response.
        served = ServeOnce(pipe, "{\"Type\":\"Jalrira.Core.Communication.Response+Unknown\",\"Body\":{}}");
        // The server task is awaited only after the throw, so it finishes before the next
        // ServeOnce takes the pipe name.
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.SendAsync(new OpenLayoutEditorRequest()));
        await served;

        // Services that pass the same bindings each take them, and their replies bind.
        var bindings = new Dictionary<string, Type> { { "NativeCodeTests.Accepted", typeof(Response.SuccessResponse) } };
        // This instance is discarded, but passing the same dictionary again in the next line must
        // not throw.
        new CommunicationService(pipe, bindings);
        var bound = new CommunicationService(pipe, bindings);
        served = ServeOnce(pipe, "{\"Type\":\"NativeCodeTests.Accepted\",\"Body\":{}}");
        Assert.IsType<Response.SuccessResponse>(await bound.SendAsync(new OpenLayoutEditorRequest()));
        await served;
    }
}
