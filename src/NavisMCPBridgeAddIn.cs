using System;
using Autodesk.Navisworks.Api.Plugins;
using NavisMCPBridge.Core;

namespace NavisMCPBridge
{
    /// <summary>
    /// The add-in Navisworks calls: its first Execute starts the bridge server on the port in
    /// NAVIS_MCP_PORT (DefaultPort when that is not set); later calls leave it running.
    /// </summary>
    [Plugin("NavisMCPBridge", "NMCP", DisplayName = "MCP Bridge")]
    [AddInPlugin(AddInLocation.AddIn)]
    public class NavisMCPBridgeAddIn : AddInPlugin
    {
        public const int DefaultPort = 47100;

        /// <summary>The running server; null until Execute has run.</summary>
        public static BridgeServer Server { get; private set; }

        public override int Execute(params string[] parameters)
        {
            if (Server != null) return 0;

            var setting = Environment.GetEnvironmentVariable("NAVIS_MCP_PORT");
            var server = new BridgeServer(int.TryParse(setting, out var port) ? port : DefaultPort);
            server.Start();
            Server = server;
            return 0;
        }
    }
}
