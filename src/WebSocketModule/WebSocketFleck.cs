using Fleck;

using Newtonsoft.Json;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DepthTransformer.WebSocketModule
{
    /// <summary>
    /// The local WebSocket API on the loopback address: reads the requests of other programs on this
    /// machine, hands them to the callbacks, and answers or broadcasts.
    /// </summary>
    public class WebSocketFleck
    {
        /// <summary>
        /// Fixed port: clients and the tests connect here, and only one listener per machine can
        /// hold it.
        /// </summary>
        public const int Port = 38500;

        public delegate void Set3DHotkey_Notify_Delegate(IWebSocketConnection sock, int KeyId, int vk_Modifier, int Key, string Desc);
        public delegate void Query3DHotkey_Notify_Delegate(IWebSocketConnection sock, int KeyId);

        public Set3DHotkey_Notify_Delegate Set3DHotkey_Notify_Delegate_callback;
        public Query3DHotkey_Notify_Delegate Query3DHotkey_Notify_Delegate_callback;

        private readonly List<IWebSocketConnection> _sockets = new List<IWebSocketConnection>();
        private WebSocketServer _server;

        /// <summary>
        /// Starts listening on ws://127.0.0.1:Port; the task ends once the server listens.
        /// </summary>
        public Task Start()
        {
            return Task.Run(() =>
            {
                try
                {
                    // Bound to loopback, so only programs on this machine can connect.
                    _server = new WebSocketServer($"ws://127.0.0.1:{Port}");
                    _server.Start(socket =>
                    {
                        socket.OnOpen = () =>
                        {
                            // Fleck raises these handlers on its own threads, so every use of
                            // _sockets holds the lock.
                            lock (_sockets) _sockets.Add(socket);
                        };
                        socket.OnClose = () =>
                        {
                            lock (_sockets) _sockets.Remove(socket);
                        };
                        socket.OnMessage = message => OnMessage(socket, message);
                    });
                    WindowHelper.NLogService.WriteLog($"WebSocketFleck|listening on port {Port}");
                }
                catch (Exception ex)
                {
                    WindowHelper.NLogService.WriteLog($"WebSocketFleck|start failed: {ex.Message}");
                    // Rethrown so the task from Start faults and the caller sees why listening
                    // failed.
                    throw;
                }
            });
        }

        public void Stop()
        {
            // Calling Stop before Start, or twice, does nothing beyond setting null.
            _server?.Dispose();
            _server = null;
        }

        private void OnMessage(IWebSocketConnection socket, string message)
        {
            WindowHelper.NLogService.WriteLog($"WebSocketFleck|received: {message}");
            TencentProtocolHandler.Request request;
            try
            {
                request = TencentProtocolHandler.ReadRequest(message);
            }
            catch (JsonException ex)
            {
                WindowHelper.NLogService.WriteLog($"WebSocketFleck|unreadable message: {ex.Message}");
                return;
            }
            // A null request falls to the default branch and is only logged.
            switch (request?.Type)
            {
                case TencentProtocolHandler.Query3DHotkey:
                    // With no callback set, the request gets no answer.
                    Query3DHotkey_Notify_Delegate_callback?.Invoke(socket, request.KeyId);
                    break;
                case TencentProtocolHandler.Set3DHotkey:
                    Set3DHotkey_Notify_Delegate_callback?.Invoke(socket, request.KeyId, request.VkModifier, request.Key, request.Desc);
                    break;
                default:
                    WindowHelper.NLogService.WriteLog($"WebSocketFleck|unknown message type: {request?.Type}");
                    break;
            }
        }

        /// <summary>
        /// Sends the message to one client.
        /// </summary>
        public void Response(IWebSocketConnection sock, string msg)
        {
            sock.Send(msg);
        }

        /// <summary>
        /// Sends the message to every connected client.
        /// </summary>
        public void BroadcastMsg(string msg)
        {
            IWebSocketConnection[] sockets;
            // Snapshot under the lock, so clients opening or closing while Send runs do not alter
            // the list being iterated.
            lock (_sockets) sockets = _sockets.ToArray();
            foreach (var socket in sockets)
            {
                socket.Send(msg);
            }
        }

        /// <summary>
        /// Tells every client that the 3D conversion is on (1) or off (0).
        /// </summary>
        public void broadcast_GlobalOpen_status(int status)
        {
            BroadcastMsg(TencentProtocolHandler.globalOpen_status_msg(status));
        }
    }
}
