using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NavisMCPBridge.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NavisMCPBridge.Core
{
    /// <summary>
    /// TCP server on 127.0.0.1: one JSON request a line in, one JSON response a line out.
    /// Commands run through the SynchronizationContext captured at Start (inline when there is
    /// none), since Navisworks' API may only be used from its main thread.
    /// </summary>
    public class BridgeServer
    {
        private readonly CommandDispatcher dispatcher = new CommandDispatcher();
        private readonly TcpListener listener;
        private SynchronizationContext context;

        public BridgeServer(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        /// <summary>The port listened on; the one the system chose when 0 was asked for.</summary>
        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public void Start()
        {
            context = SynchronizationContext.Current;
            listener.Start();
            Task.Run(AcceptClients);
        }

        private async Task AcceptClients()
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync();
                _ = Task.Run(() => Serve(client));
            }
        }

        private async Task Serve(TcpClient client)
        {
            var utf8 = new UTF8Encoding(false);
            using (client)
            using (var reader = new StreamReader(client.GetStream(), utf8))
            using (var writer = new StreamWriter(client.GetStream(), utf8) { AutoFlush = true, NewLine = "\n" })
            {
                string line;
                while ((line = await reader.ReadLineAsync()) != null)
                    await writer.WriteLineAsync(JsonConvert.SerializeObject(Handle(line)));
            }
        }

        /// <summary>A line that is not a JSON request gets an error response; the connection goes on.</summary>
        private McpResponse Handle(string line)
        {
            JObject request;
            try
            {
                request = JObject.Parse(line);
            }
            catch (JsonException ex)
            {
                return McpResponse.Error("", $"Invalid JSON request: {ex.Message}");
            }

            if (context == null)
                return dispatcher.Dispatch(request);

            McpResponse response = null;
            context.Send(_ => response = dispatcher.Dispatch(request), null);
            return response;
        }
    }
}
