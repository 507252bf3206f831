using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NavisMCPBridge.Models
{
    /// <summary>
    /// One reply of the bridge; serialises as {"id":…,"success":…,"message":…,"data":…}.
    /// Commands leave the id empty and the dispatcher puts the request's id on it.
    /// </summary>
    public class McpResponse
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("success")]
        public bool Success { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("data")]
        public JObject Data { get; set; }

        public static McpResponse Ok(string id, string message, JObject data = null) =>
            new McpResponse { Id = id, Success = true, Message = message, Data = data };

        public static McpResponse Error(string id, string message) =>
            new McpResponse { Id = id, Success = false, Message = message };
    }
}
