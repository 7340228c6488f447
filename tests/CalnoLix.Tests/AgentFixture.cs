using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalnoLix.Tests
{
    /// <summary>
    /// The agent keeps its settings, log paths and patch map in statics, so every test runs in this one
    /// collection, after the agent's settings point at a scratch folder.
    /// </summary>
    public class AgentFixture
    {
        public static readonly string WorkDir = Path.Combine(Path.GetTempPath(), "calnolix-tests-" + Guid.NewGuid().ToString("N"));

        public AgentFixture()
        {
            Directory.CreateDirectory(WorkDir);
            Environment.SetEnvironmentVariable("NV_LOG_FILE_PATH", Path.Combine(WorkDir, "logs"));
            Environment.SetEnvironmentVariable("NV_LOG_POINT_FILE_PATH", Path.Combine(WorkDir, "logPoints"));
            LoadSettings();
        }

        public static void LoadSettings()
        {
            Assert.True(ClientSettings.LoadSettings("test-key", "Tests", "test-tag"));
        }
    }

    [CollectionDefinition("Agent")]
    public class AgentCollection : ICollectionFixture<AgentFixture>
    {
    }
}
