using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalnoLix.Tests
{
    /// <summary>
    /// The agent keeps its settings, log paths and patch map in statics, so every test runs in this one
    /// collection, after the agent's settings point at a scratch folder and at the stand-in from stubs/.
    /// </summary>
    public class AgentFixture
    {
        public static readonly string WorkDir = Path.Combine(Path.GetTempPath(), "calnolix-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly string Received = Path.Combine(WorkDir, "received");
        public static readonly string FeedFile = Path.Combine(WorkDir, "breakpoints.json");

        public AgentFixture()
        {
            Directory.CreateDirectory(WorkDir);
            int httpPort = FreePort(), grpcPort = FreePort();
            CalnoLixServer.StandIn.Start(httpPort, grpcPort, FeedFile, Received);
            Environment.SetEnvironmentVariable("NV_API_URL", $"http://127.0.0.1:{httpPort}");
            Environment.SetEnvironmentVariable("NV_GRPC_URL", $"https://localhost:{grpcPort}");
            Environment.SetEnvironmentVariable("NV_LOG_FILE_PATH", Path.Combine(WorkDir, "logs"));
            Environment.SetEnvironmentVariable("NV_LOG_POINT_FILE_PATH", Path.Combine(WorkDir, "logPoints"));
            LoadSettings();
        }

        public static void LoadSettings()
        {
            Assert.True(ClientSettings.LoadSettings("test-key", "Tests", "test-tag"));
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// What the stand-in stored under the pattern, oldest first, once there are at least count files or
        /// the time is up.
        /// </summary>
        public static string[] WaitForReceived(string pattern, int count, int seconds = 10)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            string[] files;
            while ((files = Directory.GetFiles(Received, pattern)).Length < count && DateTime.UtcNow < until)
                Thread.Sleep(100);
            return files.OrderBy(File.GetLastWriteTimeUtc).ToArray();
        }
    }

    [CollectionDefinition("Agent")]
    public class AgentCollection : ICollectionFixture<AgentFixture>
    {
    }
}
