using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Grpc.Core;
using HarmonyLib;
using Xunit;

namespace CalnoLix.Tests
{
    [Collection("Agent")]
    public class TracepointTests
    {
        [Fact]
        public void SnapshotHoldsLocalParameterThisAndWatchWhenConditionHolds()
        {
            Tracepoints.Send(
                Tracepoints.On("snap-1", 14, "Demo", condition: "a > 1 && this.calls < 1",
                    watches: new Dictionary<string, string> { ["double"] = "sum * 2", ["who"] = "this.Label" }),
                Tracepoints.On("snap-other", 23, "Pricing"));
            int pdbFiles = Tracepoints.OpenPdbFiles();

            var demo = new Demo();
            // Work(3) gives sum = 3 * 5 = 15, so the double watch gives 30.
            Assert.Equal(15, demo.Work(3));
            demo.Work(1);
            // Each hit reads the PDB for the stack's lines and closes it again.
            Assert.True(Tracepoints.OpenPdbFiles() <= pdbFiles);

            // Only the first call meets the condition, so exactly one snapshot is posted.
            var snapshot = Assert.Single(Tracepoints.Snapshots("snap-1", 2, 3));
            var vars = Tracepoints.TopFrameVariables(snapshot);
            Assert.Equal("15", (string)vars["sum"]["value"]);
            Assert.Equal("3", (string)vars["a"]["value"]);
            var members = vars["this"]["children"].Select(c => (string)c["name"]).ToList();
            Assert.Contains("calls", members);
            Assert.Contains("Label", members);
            Assert.Equal("Demo", (string)vars["this"]["type"]);
            var watches = snapshot["named_watches"].ToDictionary(w => (string)w["name"], w => (string)Tracepoints.Lookup(snapshot, w["variables"][0])["value"]);
            Assert.Equal("30", watches["double"]);
            Assert.Equal("demo", watches["who"]);
            Assert.Equal("Work", (string)snapshot["stacktrace"][0]["methodname"]);
            Assert.Equal("snap-1", (string)snapshot["breakpoint"]["breakpoint_id"]);
        }

        [Fact]
        public void LogPointWritesFormattedLineAndPostsItWithLogMsg()
        {
            Tracepoints.Send(Tracepoints.On("log-1", 15, "Demo", type: "log_point",
                args: new Dictionary<string, string> { ["log_msg"] = "sum is {sum}, a={a}, calls={this.calls} {nope} {a}" }));

            new Demo().Work(2);

            var snapshot = Assert.Single(Tracepoints.Snapshots("log-1", 1));
            Assert.Equal("sum is 10, a=2, calls=1 {nope} 2", (string)snapshot["log_msg"]);
            // The same formatted text goes to the log-point file under the instance name at
            // Information level.
            string file = $"{ClientSettings.Log_point_file_path}\\Tests\\log_{DateTime.Now:yyyy-MM-dd}.txt";
            Assert.Contains("|Information|sum is 10, a=2, calls=1 {nope} 2|", File.ReadAllText(file));
        }

        [Fact]
        public void TracepointsSharingALineAndALaterOneInTheSameMethodAllFire()
        {
            Tracepoints.Send(Tracepoints.On("shared-a", 14, "Demo"),
                Tracepoints.On("shared-b", 14, "Demo", type: "log_point", args: new Dictionary<string, string> { ["log_msg"] = "a={a}" }),
                Tracepoints.On("shared-c", 15, "Demo"));

            new Demo().Work(2);

            Assert.Single(Tracepoints.Snapshots("shared-a", 1));
            Assert.Equal("a=2", (string)Assert.Single(Tracepoints.Snapshots("shared-b", 1))["log_msg"]);
            Assert.Single(Tracepoints.Snapshots("shared-c", 1));
        }

        [Fact]
        public void TracepointInAnOverloadedMethodReadsEachLocalFromItsSlotAndNonPublicProperties()
        {
            // LedgerTargets.cs is compiled before Targets.cs and its name ends with "Targets.cs".
            Tracepoints.Send(Tracepoints.On("ledger-1", 16, "Ledger", file: "/tests/LedgerTargets.cs"));

            Assert.Equal(7, new Ledger().Post(3));

            var snapshots = Tracepoints.Snapshots("ledger-1", 2, 3);
            Assert.NotEmpty(snapshots);
            Assert.All(snapshots, snapshot =>
            {
                var vars = Tracepoints.TopFrameVariables(snapshot);
                // word must equal "w" + step in every snapshot, which holds only if each local is
                // read from its own slot.
                Assert.Equal("w" + (string)vars["step"]["value"], (string)vars["word"]["value"]);
                Assert.Contains("Opened", vars["this"]["children"].Select(c => (string)c["name"]));
            });
        }

        [Fact]
        public void FiredOutTracepointLeavesItsMethodWorkingWhenTheHostPatchesItToo()
        {
            // With a fire count of 1, only the first Total call fires; the second comes 5 ms
            // later.
            Tracepoints.Send(Tracepoints.On("once-1", 23, "Pricing").SetFireCount(1));
            var pricing = new Pricing();
            pricing.Total(1, 2);
            Thread.Sleep(5);
            pricing.Total(1, 2);
            Assert.Single(Tracepoints.Snapshots("once-1", 2, 3));

            // A host that uses Harmony itself patches the same method later on.
            var host = new Harmony("calnolix.tests.host");
            try
            {
                host.Patch(typeof(Pricing).GetMethod("Total"), postfix: new HarmonyMethod(typeof(TracepointTests).GetMethod(nameof(HostPostfix), BindingFlags.NonPublic | BindingFlags.Static)));
                // With the host's postfix added after the tracepoint fired out, Total must still
                // return (2 + 3) * 2 = 10.
                Assert.Equal(10, pricing.Total(2, 3));
            }
            finally
            {
                // UnpatchAll with the host's id removes only the patches owned by that id, so the
                // agent's patches are not touched by this cleanup.
                host.UnpatchAll("calnolix.tests.host");
            }
        }

        private static void HostPostfix()
        {
        }

        [Fact]
        public void TracepointLeftOutOfTheSetIsRemovedAndAnEmptySetUnpatchesAll()
        {
            var work = typeof(Demo).GetMethod("Work");
            Tracepoints.Send(Tracepoints.On("gone-1", 14, "Demo"));
            new Demo().Work(2);
            Assert.Single(Tracepoints.Snapshots("gone-1", 1));
            // Installing gone-1 puts a transpiler on Work.
            Assert.NotEmpty(PatchProcessor.GetPatchInfo(work).Transpilers);

            // This new set leaves gone-1 out, so Work must be unpatched and the next Work call
            // adds no snapshot. Total, which is named in the set, keeps its transpiler.
            Tracepoints.Send(Tracepoints.On("stay-1", 23, "Pricing"));
            new Demo().Work(2);
            Tracepoints.Settle();
            Assert.Single(Tracepoints.Snapshots("gone-1", 1, 0));
            Assert.Empty(PatchProcessor.GetPatchInfo(work).Transpilers);
            var total = typeof(Pricing).GetMethod("Total");
            Assert.NotEmpty(PatchProcessor.GetPatchInfo(total).Transpilers);

            // What an empty set ends with; it must remove the agent's own patches.
            PatchHelperMethods.UnpatchAll(PatchInfo.harmony);
            Assert.Empty(PatchProcessor.GetPatchInfo(total).Transpilers);
            // An empty set must leave the patch map empty and no patched method with a transpiler.
            Tracepoints.Send();
            Assert.Empty(Patcher.PatchMap);
            Assert.All(Harmony.GetAllPatchedMethods(), m => Assert.Empty(PatchProcessor.GetPatchInfo(m).Transpilers));
        }

        [Fact]
        public void FeedStandInInstallsTracepointThatPostsSnapshot()
        {
            File.WriteAllText(AgentFixture.FeedFile, @"{""breakpoints"": [{""breakpoint_id"": ""feed-1"", ""workspace_id"": ""ws-1"",
                ""rel_path"": ""/tests/Targets.cs"", ""line_no"": 14, ""type"": ""snapshot"", ""fire_count"": -1,
                ""args"": {""namespace"": ""CalnoLix.Tests"", ""classname"": ""Demo""}}]}");

            Assert.True(new GrpcConnection("feed-session").Connect());

            var until = DateTime.UtcNow.AddSeconds(20);
            // Waits up to 20 s for feed-1 to be marked patched in any entry of the patch map.
            while (!Patcher.PatchMap.Values.Any(m => m.Keys.Any(b => b.BreakpointId == "feed-1" && b.IsPatched)) && DateTime.UtcNow < until)
                Thread.Sleep(100);
            // IsPatched is set just before Harmony patches, under this lock.
            lock (PatchInfo._lockObject) { }
            // The empty lock block returns only after any patch already holding the lock has
            // finished, so Work runs patched.
            new Demo().Work(4);
            var snapshot = Assert.Single(Tracepoints.Snapshots("feed-1", 1));
            Assert.Equal("4", (string)Tracepoints.TopFrameVariables(snapshot)["a"]["value"]);
        }

        [Fact]
        public void FeedThatFailsAStreamAndThenCancelsTheNextIsNotReopenedOverAndOver()
        {
            int opened = 0;
            // Byte-array marshallers that pass the bytes through let the test serve the service's
            // method without its message classes; the handler ignores the request.
            var bytes = Marshallers.Create<byte[]>(b => b, b => b);
            var method = new Method<byte[], byte[]>(Grpc.Core.MethodType.ServerStreaming, "CalnoLixBreakpoints", "streamBreakpoints", bytes, bytes);
            var feed = new Server
            {
                Services = { ServerServiceDefinition.CreateBuilder().AddMethod(method, (ServerStreamingServerMethod<byte[], byte[]>)((request, stream, context) => Task.FromException(
                    new RpcException(new Status(Interlocked.Increment(ref opened) == 1 ? StatusCode.Internal : StatusCode.Cancelled, "ended by the feed"))))).Build() },
                Ports = { new ServerPort("localhost", ServerPort.PickUnused, new SslServerCredentials(new[] { new KeyCertificatePair(File.ReadAllText("localhost.crt"), File.ReadAllText("localhost.key")) })) }
            };
            feed.Start();
            // Saved so that finally can restore the fixture's feed URL and reload settings for
            // later tests.
            string grpcUrl = Environment.GetEnvironmentVariable("NV_GRPC_URL");
            try
            {
                Environment.SetEnvironmentVariable("NV_GRPC_URL", $"https://localhost:{feed.Ports.First().BoundPort}");
                AgentFixture.LoadSettings();
                Assert.True(new GrpcConnection("cancel-session").Connect());

                // The failed stream is reopened once, after the 1 s back-off; the cancelled one is not.
                Thread.Sleep(4000);
                // Four seconds is enough for the 1 s back-off and a retry. Reopening after
                // Cancelled would push opened past 2.
                Assert.Equal(2, opened);
            }
            finally
            {
                Environment.SetEnvironmentVariable("NV_GRPC_URL", grpcUrl);
                AgentFixture.LoadSettings();
            }
        }
    }
}
