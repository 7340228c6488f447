using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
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

            var demo = new Demo();
            Assert.Equal(15, demo.Work(3));
            demo.Work(1);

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
                args: new Dictionary<string, string> { ["log_msg"] = "sum is {sum}, a={a}, calls={this.calls} {nope}" }));

            new Demo().Work(2);

            var snapshot = Assert.Single(Tracepoints.Snapshots("log-1", 1));
            Assert.Equal("sum is 10, a=2, calls=1 {nope}", (string)snapshot["log_msg"]);
            string file = $"{ClientSettings.Log_point_file_path}\\Tests\\log_{DateTime.Now:yyyy-MM-dd}.txt";
            Assert.Contains("|Information|sum is 10, a=2, calls=1 {nope}|", File.ReadAllText(file));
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
        public void TracepointLeftOutOfTheSetIsRemovedAndAnEmptySetUnpatchesAll()
        {
            var work = typeof(Demo).GetMethod("Work");
            Tracepoints.Send(Tracepoints.On("gone-1", 14, "Demo"));
            new Demo().Work(2);
            Assert.Single(Tracepoints.Snapshots("gone-1", 1));
            Assert.NotEmpty(PatchProcessor.GetPatchInfo(work).Transpilers);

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
            while (!Patcher.PatchMap.Values.Any(m => m.Keys.Any(b => b.BreakpointId == "feed-1" && b.IsPatched)) && DateTime.UtcNow < until)
                Thread.Sleep(100);
            new Demo().Work(4);
            var snapshot = Assert.Single(Tracepoints.Snapshots("feed-1", 1));
            Assert.Equal("4", (string)Tracepoints.TopFrameVariables(snapshot)["a"]["value"]);
        }
    }
}
