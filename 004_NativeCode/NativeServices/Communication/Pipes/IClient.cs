using System.Threading.Tasks;

namespace NativeServices.Communication.Pipes
{
    public interface IClient
    {
        /// <summary>Sends one request and returns the server's reply.</summary>
        Task<Response> SendToServer<T>(T payload);
    }
}
