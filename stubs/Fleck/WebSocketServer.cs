// Stands in for the Fleck WebSocket server library, which is not served. The WebSocket work is
// handed on to WebSocketSharp-netstandard.
using System;

using WebSocketSharp;
using WebSocketSharp.Server;

namespace Fleck
{
    /// <summary>
    /// A WebSocket server listening on a location such as ws://127.0.0.1:port. Start hands every new
    /// connection to the configuration before it opens.
    /// </summary>
    public class WebSocketServer : IDisposable
    {
        private readonly WebSocketSharp.Server.WebSocketServer _server;

        public WebSocketServer(string location)
        {
            _server = new WebSocketSharp.Server.WebSocketServer(location);
        }

        public void Start(Action<IWebSocketConnection> config)
        {
            _server.AddWebSocketService<Connection>("/", connection => config(connection));
            _server.Start();
        }

        public void Dispose()
        {
            _server.Stop();
        }

        /// <summary>
        /// One session of the WebSocketSharp server, passing its events to the callbacks.
        /// </summary>
        private class Connection : WebSocketBehavior, IWebSocketConnection
        {
            private Action _onOpen = () => { };
            private Action _onClose = () => { };
            private Action<string> _onMessage = message => { };

            Action IWebSocketConnection.OnOpen { get => _onOpen; set => _onOpen = value; }
            Action IWebSocketConnection.OnClose { get => _onClose; set => _onClose = value; }
            Action<string> IWebSocketConnection.OnMessage { get => _onMessage; set => _onMessage = value; }

            void IWebSocketConnection.Send(string message)
            {
                Send(message);
            }

            protected override void OnOpen()
            {
                _onOpen();
            }

            protected override void OnClose(CloseEventArgs e)
            {
                _onClose();
            }

            protected override void OnMessage(MessageEventArgs e)
            {
                if (e.IsText)
                {
                    _onMessage(e.Data);
                }
            }
        }
    }
}
