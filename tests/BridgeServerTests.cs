/*
 * Drives the bridge end to end over a loopback TCP socket. Each test builds a TestDocument so an
 * active document exists, starts a server, and exchanges newline-terminated JSON lines through the
 * Connection helper. Requests carry an id and a command, and each reply checked is a JSON object
 * with id, success, and message or data. The tests cover echoed ids, recovery from malformed or
 * failing requests on one connection, document summaries, and commands going through the
 * SynchronizationContext that is current when the server starts.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using NavisMCPBridge.Core;
using Newtonsoft.Json.Linq;
using Xunit;

namespace NavisMCPBridge.Tests
{
    /// <summary>Requests over TCP to the server that the add-in's Execute starts.</summary>
    public class BridgeServerTests
    {
        /// <summary>
        /// Sets NAVIS_MCP_PORT to 0 before Execute starts the add-in's server, then reads the port
        /// the static Server reports, so no test relies on a fixed port number.
        /// </summary>
        private static int StartedPort()
        {
            Environment.SetEnvironmentVariable("NAVIS_MCP_PORT", "0");
            new NavisMCPBridgeAddIn().Execute();
            return NavisMCPBridgeAddIn.Server.Port;
        }

        private sealed class Connection : IDisposable
        {
            private readonly TcpClient client;
            private readonly StreamReader reader;
            private readonly StreamWriter writer;

            public Connection(int port)
            {
                client = new TcpClient("127.0.0.1", port);
                reader = new StreamReader(client.GetStream());
                writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
            }

            /// <summary>
            /// One request, one reply. AutoFlush sends the newline-terminated line at once, and
            /// ReadLine blocks until the server answers with one line. That line must parse as a
            /// JSON object or the test throws.
            /// </summary>
            public JObject Send(string line)
            {
                writer.Write(line + "\n");
                return JObject.Parse(reader.ReadLine());
            }

            /// <summary>
            /// Disposing the client closes the network stream that both reader and writer were
            /// built on.
            /// </summary>
            public void Dispose() => client.Dispose();
        }

        [Fact]
        public void PingAnswersWithTheRequestId()
        {
            // The constructor makes this document active, which is what has_document reports.
            new TestDocument();
            using var connection = new Connection(StartedPort());

            var response = connection.Send("{\"id\":\"42\",\"command\":\"ping\"}");

            Assert.Equal("42", response.Value<string>("id"));
            Assert.True(response.Value<bool>("success"));
            Assert.True(response["data"].Value<bool>("has_document"));
        }

        [Fact]
        public void BadRequestsGetErrorsAndTheConnectionGoesOn()
        {
            new TestDocument();
            using var connection = new Connection(StartedPort());

            // All five requests share one connection. The final ping passing shows that an unknown
            // command, non-JSON text, a non-string command and a throwing command each got an
            // error reply without the connection closing.
            var unknown = connection.Send("{\"id\":\"1\",\"command\":\"fly\"}");
            var notJson = connection.Send("this is not json");
            var oddShape = connection.Send("{\"id\":\"2\",\"command\":{}}");
            // x is a string and point_b is empty, so measure_distance fails inside the command.
            // The reply still carries id 3 and a message naming the command.
            var throwing = connection.Send("{\"id\":\"3\",\"command\":\"measure_distance\",\"params\":{\"point_a\":{\"x\":\"far\"},\"point_b\":{}}}");
            var ping = connection.Send("{\"id\":\"4\",\"command\":\"ping\"}");

            Assert.Equal("1", unknown.Value<string>("id"));
            Assert.Equal("Unknown command: fly", unknown.Value<string>("message"));
            Assert.False(notJson.Value<bool>("success"));
            Assert.False(oddShape.Value<bool>("success"));
            Assert.Equal("3", throwing.Value<string>("id"));
            Assert.StartsWith("Command 'measure_distance' failed", throwing.Value<string>("message"));
            Assert.True(ping.Value<bool>("success"));
        }

        [Fact]
        public void DocInfoReportsModelsAndSelection()
        {
            var test = new TestDocument();
            test.Doc.CurrentSelection.CopyFrom(new[] { test.Slab, test.Pipe });
            using var connection = new Connection(StartedPort());

            var data = connection.Send("{\"id\":\"1\",\"command\":\"get_doc_info\"}")["data"];

            // A.nwc's item_count of 4 counts its root, Level, Slab and Column.
            Assert.Equal(2, data.Value<int>("model_count"));
            Assert.Equal("A.nwc", data["models"][0].Value<string>("root_item_display_name"));
            Assert.Equal(4, data["models"][0].Value<int>("item_count"));
            Assert.Equal(2, data.Value<int>("selected_count"));
        }

        /// <summary>
        /// Runs each callback inline on the calling thread and counts the calls, so the test sees
        /// exactly how many commands were sent through it.
        /// </summary>
        private sealed class CountingContext : SynchronizationContext
        {
            public int Sends;

            public override void Send(SendOrPostCallback callback, object state)
            {
                Sends++;
                callback(state);
            }
        }

        [Fact]
        public void CommandsRunThroughTheContextCapturedAtStart()
        {
            new TestDocument();
            var context = new CountingContext();
            // The context is current only while the server is built and started, and it is cleared
            // before any request. One Send counted for one ping therefore means the command ran
            // through the context the server captured then.
            SynchronizationContext.SetSynchronizationContext(context);
            var server = new BridgeServer(0);
            server.Start();
            SynchronizationContext.SetSynchronizationContext(null);
            using var connection = new Connection(server.Port);

            connection.Send("{\"id\":\"1\",\"command\":\"ping\"}");

            Assert.Equal(1, context.Sends);
        }
    }
}
