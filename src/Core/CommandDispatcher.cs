using System;
using System.Collections.Generic;
using System.Linq;
using NavisMCPBridge.Commands;
using NavisMCPBridge.Models;
using Newtonsoft.Json.Linq;

namespace NavisMCPBridge.Core
{
    /// <summary>
    /// Routes a request {"id":…,"command":…,"params":{…}} to the INavisCommand whose Name is the
    /// command, and puts the request's id on the response.
    /// </summary>
    public class CommandDispatcher
    {
        private readonly Dictionary<string, INavisCommand> commands;

        /// <summary>Finds every INavisCommand class of this assembly.</summary>
        public CommandDispatcher()
        {
            commands = typeof(INavisCommand).Assembly.GetTypes()
                .Where(t => t.IsClass && !t.IsAbstract && typeof(INavisCommand).IsAssignableFrom(t))
                .Select(t => (INavisCommand)Activator.CreateInstance(t))
                .ToDictionary(c => c.Name);
        }

        /// <summary>An unknown command, or one that throws, gives an error response.</summary>
        public McpResponse Dispatch(JObject request)
        {
            // Read as plain values, so an id or command of another shape is answered, not thrown.
            var id = (request["id"] as JValue)?.ToString() ?? "";
            var name = (request["command"] as JValue)?.ToString();

            McpResponse response;
            if (name == null || !commands.TryGetValue(name, out var command))
            {
                response = McpResponse.Error(id, $"Unknown command: {name}");
            }
            else
            {
                try
                {
                    response = command.Execute(request["params"] as JObject);
                }
                catch (Exception ex)
                {
                    response = McpResponse.Error(id, $"Command '{name}' failed: {ex.Message}");
                }
            }

            response.Id = id;
            return response;
        }
    }
}
