using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NativeServices.Communication.Pipes
{
    /// <summary>
    /// One message per line: {"Type":"&lt;full type name&gt;","Body":{...}}. A request carries its
    /// own type's full name; a reply's type name is turned into a local type through the bindings.
    /// </summary>
    public class JsonPipePayloadFormatter
    {
        private readonly IDictionary<string, Type> _bindings;

        public JsonPipePayloadFormatter(IDictionary<string, Type> bindings)
        {
            _bindings = bindings;
        }

        public string Serialize<T>(T payload)
        {
            var message = new JObject
            {
                ["Type"] = payload.GetType().FullName,
                ["Body"] = JObject.FromObject(payload)
            };
            return message.ToString(Formatting.None);
        }

        public Response Deserialize(string line)
        {
            var message = JObject.Parse(line);
            var typeName = (string)message["Type"];
            if (typeName == null || !_bindings.TryGetValue(typeName, out var type))
            {
                throw new InvalidOperationException($"No binding for reply type '{typeName}'");
            }
            var body = message["Body"] as JObject ?? new JObject();
            return (Response)body.ToObject(type);
        }
    }
}
