/*
 * Contract for a named command that maps JSON parameters to an McpResponse.
 */
using NavisMCPBridge.Models;
using Newtonsoft.Json.Linq;

namespace NavisMCPBridge.Commands
{
    public interface INavisCommand
    {
        string Name { get; }
        McpResponse Execute(JObject parameters);
    }
}
