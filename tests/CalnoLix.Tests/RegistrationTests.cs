/*
 * Checks that a filled client registration carries the agent's settings and host facts, and that
 * its environment map is filtered and trimmed. The settings and the environment are process-wide,
 * so Dispose clears the variables this test set and reloads the fixture's settings.
 */
using System;
using System.Net;
using Xunit;

namespace CalnoLix.Tests
{
    [Collection("Agent")]
    public class RegistrationTests : IDisposable
    {
        [Fact]
        public async System.Threading.Tasks.Task DocumentHoldsClientAndFilteredEnvironment()
        {
            Environment.SetEnvironmentVariable("ORDINARY_VAR", "kept");
            Environment.SetEnvironmentVariable("MY_PASSWORD", "x");
            Environment.SetEnvironmentVariable("LONG_VAR", new string('v', 300));
            AgentFixture.LoadSettings();

            var cr = new ClientRegistration();
            await cr.FillClientRegistration();

            Assert.True(Guid.TryParse(cr.UID, out _));
            Assert.Equal("test-key", cr.Api_key);
            Assert.Equal("Tests", cr.Instance.Name);
            Assert.Equal(Dns.GetHostName(), cr.Network.Hostname);
            Assert.False(string.IsNullOrEmpty(cr.Network.Address));
            Assert.Equal("dot_net", cr.Language.Type);
            Assert.NotNull(cr.OS.Version);
            Assert.Equal("calnolix dot.net - Agent", cr.Product.Name);
            Assert.Equal("test-tag", cr.Tag);
            Assert.Equal("kept", cr.Env["ORDINARY_VAR"]);
            // Under the default filter, MY_PASSWORD is left out. The 300-character LONG_VAR
            // arrives cut to 120 characters.
            Assert.False(cr.Env.Contains("MY_PASSWORD"));
            Assert.Equal(120, ((string)cr.Env["LONG_VAR"]).Length);

            // Once NV_ENV_REGEX is set and reloaded, its pattern takes over from the default
            // filter: ORDINARY_VAR matches and is dropped, while MY_PASSWORD now passes.
            Environment.SetEnvironmentVariable("NV_ENV_REGEX", "^ORDINARY_");
            AgentFixture.LoadSettings();
            await cr.FillClientRegistration();
            Assert.False(cr.Env.Contains("ORDINARY_VAR"));
            Assert.Equal("x", cr.Env["MY_PASSWORD"]);
        }

        public void Dispose()
        {
            foreach (var name in new[] { "ORDINARY_VAR", "MY_PASSWORD", "LONG_VAR", "NV_ENV_REGEX" })
                Environment.SetEnvironmentVariable(name, null);
            AgentFixture.LoadSettings();
        }
    }
}
