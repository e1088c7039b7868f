/*
 * Sends payloads to a named-pipe server through a PipeClient whose JSON formatter maps server type
 * names to local Response types. A static binding table, shared by every instance and guarded by a
 * lock during merges, lets constructors add further mappings. Send runs a request in the
 * background, logs the outcome and hands the response to an optional callback; SendAsync returns
 * it to an awaiting caller.
 */
using log4net;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System;
using NativeServices.Communication.Pipes;
using NativeServices.Communication;

namespace NativeCode
{
    public class CommunicationService
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(CommunicationService));
        private readonly IClient _client;
        /// <summary>
        /// Keys are the sender's full type names, with "+" marking a nested type, mapped to the
        /// local types the formatter deserializes into.
        /// </summary>
        private static Dictionary<string, Type> _defaultBindings = new()
        {
            { "Jalrira.Core.Communication.Response+SuccessResponse", typeof(Response.SuccessResponse) },
            { "Jalrira.Core.Communication.Response+SuccessWithPayload", typeof(Response.SuccessWithPayload) },
            { "Jalrira.Core.Communication.Response+ErrorResponse", typeof(Response.ErrorResponse) }
        };

        private static readonly object _bindingsLock = new();

        public CommunicationService(string servicePipe, Dictionary<string, Type> serviceBindings = null)
        {
            if (serviceBindings != null)
            {
                // Bindings passed in are merged into the shared static map, so they also apply to
                // clients created later. A key already present keeps its type.
                lock (_bindingsLock)
                {
                    // Filtering out existing keys first keeps ToDictionary from throwing on a
                    // duplicate key, e.g. adding {"A", T} only when "A" is new; the map is rebuilt
                    // rather than edited in place.
                    _defaultBindings = _defaultBindings.Concat(serviceBindings.Where(x => !_defaultBindings.ContainsKey(x.Key)))
                        .ToDictionary(x => x.Key, x => x.Value);
                }
            }
            _client = new PipeClient(servicePipe, new JsonPipePayloadFormatter(_defaultBindings));
        }

        public void Send<T>(T payload, Action<Response> callback = null)
        {
            // Fire-and-forget on the thread pool: the caller never waits, the callback runs on a
            // pool thread, and on an exception it is not called at all since the error is only
            // logged.
            Task.Run(async () =>
            {
                try
                {
                    var response = await SendAsync(payload);
                    if (response.HasPayload)
                    {
                        _log.Info("Got response with payload = " + response.GetPayload());
                    }
                    else if (response.HasError)
                    {
                        _log.Warn("Got Error response = " + response.GetErrorMessage());
                    }
                    else
                    {
                        _log.Info("Got sucess response");
                    }
                    callback?.Invoke(response);
                }
                catch (Exception e)
                {
                    _log.Warn(e.Message);
                }
            });
        }

        public async Task<Response> SendAsync<T>(T payload)
        {
            // Unlike Send, failures from the pipe client propagate to the awaiting caller.
            return await _client.SendToServer(payload);
        }
    }
}
