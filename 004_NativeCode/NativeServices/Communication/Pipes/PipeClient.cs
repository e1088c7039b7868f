/*
 * Each call opens a connection to the pipe named at construction, writes a request line, reads one
 * reply line and passes it to the formatter. The using declaration disposes the stream whether the
 * call returns or throws.
 */
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading.Tasks;

namespace NativeServices.Communication.Pipes
{
    /// <summary>
    /// Sends each request over its own connection to a local named pipe in byte mode: one line out,
    /// one reply line back.
    /// </summary>
    public class PipeClient : IClient
    {
        private const int ConnectTimeoutMs = 2000;
        private readonly string _pipeName;
        private readonly JsonPipePayloadFormatter _formatter;

        public PipeClient(string pipeName, JsonPipePayloadFormatter formatter)
        {
            _pipeName = pipeName;
            _formatter = formatter;
        }

        public async Task<Response> SendToServer<T>(T payload)
        {
            using var pipe = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            // If no server accepts within 2000 ms, ConnectAsync throws a TimeoutException, which
            // reaches the caller.
            await pipe.ConnectAsync(ConnectTimeoutMs);
            // No byte order mark goes before the JSON, and AutoFlush sends the line before the
            // read below starts waiting.
            var writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true };
            var reader = new StreamReader(pipe, new UTF8Encoding(false));
            await writer.WriteLineAsync(_formatter.Serialize(payload));
            var line = await reader.ReadLineAsync();
            if (line == null)
            {
                throw new IOException($"Pipe '{_pipeName}' closed without a reply");
            }
            return _formatter.Deserialize(line);
        }
    }
}
