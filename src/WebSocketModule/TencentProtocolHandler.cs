using Newtonsoft.Json;

namespace DepthTransformer.WebSocketModule
{
    /// <summary>
    /// The JSON messages of the local WebSocket API. Every message names its kind in "type".
    /// </summary>
    public static class TencentProtocolHandler
    {
        public const string Query3DHotkey = "query3DHotkey";
        public const string Set3DHotkey = "set3DHotkey";
        public const string GlobalOpenStatus = "globalOpenStatus";

        /// <summary>
        /// A request from a client. Newtonsoft matches the JSON names (keyId, vkModifier, ...) to
        /// these fields without regard to case; a missing value stays 0 or null.
        /// </summary>
        public class Request
        {
            public string Type;
            public int KeyId;
            public int VkModifier;
            public int Key;
            public string Desc;
        }

        /// <summary>
        /// Reads a request; throws JsonException when the text is not a request object.
        /// </summary>
        public static Request ReadRequest(string message)
        {
            return JsonConvert.DeserializeObject<Request>(message);
        }

        /// <summary>
        /// The answer to set3DHotkey: 200 "ok", or 201 with the reason.
        /// </summary>
        public static string response_Set3DHotkey_msg(int code, string msg)
        {
            return JsonConvert.SerializeObject(new { type = Set3DHotkey, code, msg });
        }

        /// <summary>
        /// The answer to query3DHotkey, also broadcast when the hotkey is registered again.
        /// </summary>
        public static string response_Query3DHotkey_msg(int keyId, int vkModifier, int key)
        {
            return JsonConvert.SerializeObject(new { type = Query3DHotkey, keyId, vkModifier, key });
        }

        /// <summary>
        /// The broadcast when the 3D conversion switches on (1) or off (0).
        /// </summary>
        public static string globalOpen_status_msg(int status)
        {
            return JsonConvert.SerializeObject(new { type = GlobalOpenStatus, status });
        }
    }
}
