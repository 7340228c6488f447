// Stand-in for the licence / client registration service and the event snapshot API (HTTP), and for the
// tracepoint feed (gRPC over TLS with the self-signed localhost pair beside this file).
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Calnolix.GrpcApi;
using Google.Protobuf;
using Grpc.Core;
using System.Text.Json.Nodes;

namespace CalnoLixServer
{
    public static class StandIn
    {
        private static int count = 0;

        public static void Start(int httpPort, int grpcPort, string breakpointsFile, string snapshotDir)
        {
            Directory.CreateDirectory(snapshotDir);
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{httpPort}/");
            listener.Start();
            Task.Run(() => Listen(listener, snapshotDir));

            var keyPair = new KeyCertificatePair(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "localhost.crt")),
                File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "localhost.key")));
            var server = new Server
            {
                Services = { CalnoLixBreakpoints.BindService(new Feed(Path.GetFullPath(breakpointsFile))) },
                Ports = { new ServerPort("localhost", grpcPort, new SslServerCredentials(new[] { keyPair })) }
            };
            server.Start();
            Console.WriteLine($"stand-in: http://127.0.0.1:{httpPort} (licence refuses, snapshots to {snapshotDir}), grpc https://localhost:{grpcPort} (set from {breakpointsFile})");
        }

        /// <summary>
        /// A POST whose query names a breakpoint_id is a snapshot: stored and accepted. Any other POST is a
        /// client registration: stored and refused with 403, as a licence server does for this stand-in.
        /// </summary>
        private static async Task Listen(HttpListener listener, string snapshotDir)
        {
            while (true)
            {
                var context = await listener.GetContextAsync();
                string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                string breakpointId = context.Request.QueryString["breakpoint_id"];
                bool isSnapshot = !string.IsNullOrEmpty(breakpointId);
                var received = new JsonObject
                {
                    ["url"] = context.Request.Url.ToString(),
                    ["authorization"] = context.Request.Headers["Authorization"],
                    ["body"] = JsonNode.Parse(body)
                };
                string name = isSnapshot ? $"snapshot-{breakpointId}-{Interlocked.Increment(ref count)}.json" : $"registration-{Interlocked.Increment(ref count)}.json";
                File.WriteAllText(Path.Combine(snapshotDir, name), received.ToString());
                Console.WriteLine($"stand-in: POST {context.Request.Url.AbsolutePath} -> {name}, {(isSnapshot ? "accepted" : "refused (403)")}");
                if (!isSnapshot)
                    Console.WriteLine(body);
                context.Response.StatusCode = isSnapshot ? 200 : 403;
                context.Response.Close();
            }
        }

        /// <summary>
        /// Sends the set in the file when a stream opens, and the new set each time the file's text changes.
        /// </summary>
        private class Feed : CalnoLixBreakpoints.CalnoLixBreakpointsBase
        {
            private readonly string file;

            public Feed(string file)
            {
                this.file = file;
            }

            public override async Task streamBreakpoints(BreakpointConnection request, IServerStreamWriter<BreakpointResponse> responseStream, ServerCallContext context)
            {
                Console.WriteLine($"stand-in: stream opened, Authorization: {context.RequestHeaders.GetValue("authorization")}");
                string sent = null;
                while (!context.CancellationToken.IsCancellationRequested)
                {
                    string text = File.Exists(file) ? File.ReadAllText(file) : "{}";
                    if (text != sent)
                    {
                        sent = text;
                        try
                        {
                            var response = JsonParser.Default.Parse<BreakpointResponse>(text);
                            await responseStream.WriteAsync(response);
                            Console.WriteLine($"stand-in: sent {response.Breakpoints.Count} tracepoint(s)");
                        }
                        catch (Exception ex) when (ex is InvalidProtocolBufferException || ex is InvalidJsonException)
                        {
                            Console.WriteLine($"stand-in: {file} is not a BreakpointResponse: {ex.Message}");
                        }
                    }
                    await Task.Delay(300);
                }
            }
        }
    }
}
