/*
 * Drives the WebSocket server through real ClientWebSocket clients. The constructor installs query
 * and set callbacks, starts the server and waits up to 5 s for it. Each callback records its call
 * in a queue and answers only the requesting socket through Response. xUnit builds a new instance
 * for each test, and Dispose stops the server, so every test starts with a fresh server on the
 * fixed port. Every helper call carries a 5-second cancellation token, and Receive parses one
 * frame as JSON.
 */
using DepthTransformer.WebSocketModule;

using Newtonsoft.Json.Linq;

using System;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Xunit;

namespace DepthTransformer.Tests
{
    /// <summary>
    /// The local WebSocket API, started as MainWindow.OpenWebSocketServer starts it and reached by
    /// real WebSocket clients on its fixed loopback port (so the tests of this class run one by one).
    /// </summary>
    public class WebSocketTests : IDisposable
    {
        private readonly WebSocketFleck _server = new WebSocketFleck();
        /// <summary>
        /// The callbacks fill this from the server side while the test reads it; enqueue order is
        /// the call order the tests assert.
        /// </summary>
        private readonly ConcurrentQueue<string> _calls = new ConcurrentQueue<string>();

        public WebSocketTests()
        {
            _server.Query3DHotkey_Notify_Delegate_callback = (sock, keyId) =>
            {
                _calls.Enqueue($"query {keyId}");
                // The reply carries the requested keyId with modifier 0x11 and key 0x44, which the
                // test reads back from the reply.
                _server.Response(sock, TencentProtocolHandler.response_Query3DHotkey_msg(keyId, 0x11, 0x44));
            };
            _server.Set3DHotkey_Notify_Delegate_callback = (sock, keyId, vkModifier, key, desc) =>
            {
                _calls.Enqueue($"set {keyId} {vkModifier} {key} {desc}");
                _server.Response(sock, TencentProtocolHandler.response_Set3DHotkey_msg(200, "ok"));
            };
            // Start returns a task; Wait returns false after 5000 ms without completion, which
            // fails the test.
            Assert.True(_server.Start().Wait(5000));
        }

        public void Dispose()
        {
            _server.Stop();
        }

        [Fact]
        public async Task QueryIsAnsweredToItsOwnClientAndBroadcastReachesEveryClient()
        {
            using (var first = await Connect())
            using (var second = await Connect())
            {
                await Send(first, "{\"type\":\"query3DHotkey\",\"keyId\":1}");
                // The answer must arrive on the client that asked, not on the other connection.
                Assert.Equal(1, (int)(await Receive(first))["keyId"]);
                await Send(second, "{\"type\":\"query3DHotkey\",\"keyId\":2}");
                var answer = await Receive(second);
                Assert.Equal(2, (int)answer["keyId"]);
                Assert.Equal(0x11, (int)answer["vkModifier"]);
                // Each query reached the callback once, in the order the clients sent them.
                Assert.Equal(new[] { "query 1", "query 2" }, _calls);

                // Status 1 is pushed to every connected client, so each client's next frame must
                // be this broadcast.
                _server.broadcast_GlobalOpen_status(1);
                foreach (var client in new[] { first, second })
                {
                    var status = await Receive(client);
                    Assert.Equal("globalOpenStatus", (string)status["type"]);
                    Assert.Equal(1, (int)status["status"]);
                }
            }
        }

        [Fact]
        public async Task SetRequestAfterMalformedMessageReachesTheSetCallbackWithItsValues()
        {
            using (var client = await Connect())
            {
                // The truncated JSON is sent first to show that a bad message doesn't break the
                // connection or later requests.
                await Send(client, "{\"type\":\"set3DHotkey\",");
                await Send(client, "{\"type\":\"set3DHotkey\",\"keyId\":1,\"vkModifier\":17,\"key\":68,\"desc\":\"3D\"}");
                // Code 200 is the value the set callback passes to response_Set3DHotkey_msg.
                Assert.Equal(200, (int)(await Receive(client))["code"]);
                // Only one entry: the malformed message reached no callback, and the valid one
                // arrived with keyId 1, modifier 17, key 68 and "3D".
                Assert.Equal(new[] { "set 1 17 68 3D" }, _calls);
            }
        }

        private static CancellationToken Timeout()
        {
            // Each call makes a token that cancels after 5000 ms, so a hung connect, send or
            // receive throws instead of blocking the test.
            return new CancellationTokenSource(5000).Token;
        }

        private static async Task<ClientWebSocket> Connect()
        {
            var client = new ClientWebSocket();
            await client.ConnectAsync(new Uri($"ws://127.0.0.1:{WebSocketFleck.Port}"), Timeout());
            return client;
        }

        private static Task Send(ClientWebSocket client, string text)
        {
            return client.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text, true, Timeout());
        }

        private static async Task<JObject> Receive(ClientWebSocket client)
        {
            var buffer = new byte[4096];
            // A single ReceiveAsync reads one frame, so each reply must fit in the 4096-byte
            // buffer to parse whole.
            var result = await client.ReceiveAsync(new ArraySegment<byte>(buffer), Timeout());
            return JObject.Parse(Encoding.UTF8.GetString(buffer, 0, result.Count));
        }
    }
}
