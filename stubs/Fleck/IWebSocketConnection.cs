// Stands in for the Fleck WebSocket server library, which is not served: one client connection.
using System;

namespace Fleck
{
    /// <summary>
    /// One client connection: the server's configuration sets the callbacks, Send answers the client.
    /// </summary>
    public interface IWebSocketConnection
    {
        Action OnOpen { get; set; }
        Action OnClose { get; set; }
        Action<string> OnMessage { get; set; }
        void Send(string message);
    }
}
