/*
 * Checks how ClientSettings.LoadSettings ranks its sources and derives URLs and ports. Config
 * builds an in-memory configuration from alternating key and value strings, with each key under
 * AppSettings. The constructor clears the NV_API_URL and NV_GRPC_URL that the fixture set, so that
 * configuration values are seen. Dispose restores those two, clears the variables the tests set,
 * and reloads the fixture's settings.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Configuration;
using Xunit;

namespace CalnoLix.Tests
{
    [Collection("Agent")]
    public class SettingsTests : IDisposable
    {
        private readonly string apiUrl = Environment.GetEnvironmentVariable("NV_API_URL");
        private readonly string grpcUrl = Environment.GetEnvironmentVariable("NV_GRPC_URL");

        public SettingsTests()
        {
            Environment.SetEnvironmentVariable("NV_API_URL", null);
            Environment.SetEnvironmentVariable("NV_GRPC_URL", null);
        }

        private static IConfiguration Config(params string[] pairs)
        {
            var values = new Dictionary<string, string>();
            // pairs must have even length; with an odd length, pairs[i + 1] throws
            // IndexOutOfRangeException.
            for (int i = 0; i < pairs.Length; i += 2)
                values["AppSettings:" + pairs[i]] = pairs[i + 1];
            return new ConfigurationBuilder().AddInMemoryCollection(values).Build();
        }

        [Fact]
        public void EnvironmentWinsOverConfigWhichWinsOverArgument()
        {
            Environment.SetEnvironmentVariable("NV_NAME", "env-name");
            var config = Config("Name", "config-name", "Api_key", "config-key", "Api_url", "http://api.test:81",
                "Event_snapshot_url", "http://snap.test", "Grpc_url", "https://feed.test:8443");

            Assert.True(ClientSettings.LoadSettings("arg-key", "arg-name", "arg-tags", config));

            // NV_NAME beats config's Name, and config's Api_key beats the argument. Tags is in
            // neither config nor the environment, so it comes from the argument.
            Assert.Equal("env-name", ClientSettings.Name);
            Assert.Equal("config-key", ClientSettings.Api_key);
            Assert.Equal("arg-tags", ClientSettings.Tags);
            // Breakpoint_rate_limit is set nowhere and takes 100.
            Assert.Equal(100, ClientSettings.Breakpoint_rate_limit);
            // The fixed paths are appended to the configured bases, and Grpc_url is split into the
            // host feed.test and the port 8443.
            Assert.Equal("http://snap.test/context/v2/eventsnapshot", ClientSettings.GetContextUrl());
            Assert.Equal("http://api.test:81/nvcr/v1/registration/client", ClientSettings.GetLicenceUrl());
            Assert.Equal("feed.test", ClientSettings.GetGRPCUrl());
            Assert.Equal(8443, ClientSettings.GetGRPCPort());
        }

        [Fact]
        public void GrpcPortIs443ForHttpsWithoutOneUnlessNvGrpcPortIsSet()
        {
            var config = Config("Grpc_url", "https://feed.test");

            ClientSettings.LoadSettings(null, null, null, config);
            // https with no port gives 443; after NV_GRPC_PORT is set and settings are reloaded,
            // that value wins instead.
            Assert.Equal(443, ClientSettings.GetGRPCPort());

            Environment.SetEnvironmentVariable("NV_GRPC_PORT", "9001");
            ClientSettings.LoadSettings(null, null, null, config);
            Assert.Equal(9001, ClientSettings.GetGRPCPort());
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("NV_NAME", null);
            Environment.SetEnvironmentVariable("NV_GRPC_PORT", null);
            Environment.SetEnvironmentVariable("NV_API_URL", apiUrl);
            Environment.SetEnvironmentVariable("NV_GRPC_URL", grpcUrl);
            AgentFixture.LoadSettings();
        }
    }
}
