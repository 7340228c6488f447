using System;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CalnoLix.Tests
{
    [Collection("Agent")]
    public class StartTests
    {
        [Fact]
        public void StartPostsRegistrationThatIsRefusedAndRetriedAfterBackOff()
        {
            NV.Start("start-key", "StartTest", "start-tag");

            var posts = AgentFixture.WaitForReceived("registration-*.json", 2);
            Assert.Equal(2, posts.Length);
            var first = JObject.Parse(File.ReadAllText(posts[0]));
            var body = (JObject)first["body"];
            Assert.Equal(new[] { "uid", "api_key", "instance", "network", "language", "env", "os", "product", "tag" },
                body.Properties().Select(p => p.Name));
            Assert.Equal("start-key", (string)body["api_key"]);
            Assert.Equal("start-tag", (string)body["tag"]);
            // The header is "Basic " plus base64 of "uid:api_key", where uid is the one in the
            // posted body.
            Assert.Equal("Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes(body["uid"] + ":start-key")), (string)first["authorization"]);
            // The first back-off is 1 s (attempt 1, multiplier 1.2).
            Assert.True(File.GetLastWriteTimeUtc(posts[1]) - File.GetLastWriteTimeUtc(posts[0]) >= TimeSpan.FromMilliseconds(900));
            Assert.Null(NV.SessionId);

            string log = File.ReadAllText($"{ClientSettings.Log_file_path}\\StartTest\\log_{DateTime.Now:yyyy-MM-dd}.txt");
            Assert.Contains("Failed to POST client registration document data. Status Code: Forbidden", log);
            AgentFixture.LoadSettings();
        }
    }
}
