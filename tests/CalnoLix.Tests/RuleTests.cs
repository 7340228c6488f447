/*
 * Exercises the rules on a single tracepoint: rate limit and fire count in CanFire, capture limits
 * read from a tracepoint's args, a forbidden line that is recorded but never patched, and the
 * no_frame type. The capture tests send a set through the Tracepoints helper, call a method in
 * Targets.cs, and read the posted snapshot back as JSON.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CalnoLix.Tests
{
    [Collection("Agent")]
    public class RuleTests
    {
        [Fact]
        public void CanFireHonoursRateLimitThenFireCount()
        {
            var limited = new Breakpoint("f.cs", 1, "rate", "ws", "snapshot").SetArgs(new Dictionary<string, string> { ["rate_limit"] = "60000" });
            int fired = 0;
            // The second call comes straight after the first, inside the 60000 rate limit, so it
            // is refused and counted once as suppressed.
            Assert.True(limited.CanFire(ref fired));
            Assert.False(limited.CanFire(ref fired));
            Assert.Equal(1, limited.SuppressedCount);

            var counted = new Breakpoint("f.cs", 1, "count", "ws", "snapshot").SetArgs(new Dictionary<string, string> { ["rate_limit"] = "1" }).SetFireCount(2);
            fired = 0;
            // With a rate limit of 1 and 5 ms sleeps, the first two calls pass; the fire count of
            // 2 alone refuses the third, and fired ends at 2.
            for (int i = 0; i < 3; i++)
            {
                System.Threading.Thread.Sleep(5);
                Assert.Equal(i < 2, counted.CanFire(ref fired));
            }
            Assert.Equal(2, fired);
        }

        [Fact]
        public void CaptureFollowsLimitsFromArgsNamesListEntriesByPositionAndStopsAtCycles()
        {
            Tracepoints.Send(Tracepoints.On("limits-1", 44, "Shapes", args: new Dictionary<string, string>
                { ["MAX_COLLECTION_SIZE"] = "4", ["MAX_STRING_LENGTH"] = "10", ["MAX_VAR_DEPTH"] = "3" }));

            new Shapes().Fill(1);

            var snapshot = Assert.Single(Tracepoints.Snapshots("limits-1", 1));
            var vars = Tracepoints.TopFrameVariables(snapshot);
            // twins holds 1, 1, 2; its children are named by position, 0, 1 and 2, so equal values
            // stay distinct.
            Assert.Equal(new[] { "0", "1", "2" }, vars["twins"]["children"].Select(c => (string)c["name"]));
            // many has 8 entries, and MAX_COLLECTION_SIZE 4 keeps 4 of them.
            Assert.Equal(4, vars["many"]["children"].Count());
            // The 50 x's are cut to MAX_STRING_LENGTH, 10.
            Assert.Equal("xxxxxxxxxx", (string)vars["text"]["value"]);
            var loopNext = vars["loop"]["children"].Single(c => (string)c["name"] == "Next");
            // loop.Next points back at loop, so the cycle's entry is given no children.
            Assert.Empty(Tracepoints.Lookup(snapshot, loopNext)["children"]);
            // The node named "deep" lies at the end of chain's Next links, past MAX_VAR_DEPTH 3,
            // so no captured value reads "deep".
            Assert.DoesNotContain(snapshot["var_lookup"].Values(), v => (string)v["value"] == "deep");
        }

        [Fact]
        public void ForbiddenLineIsKeptWithOffsetMinusOneAndNeverPatched()
        {
            Tracepoints.Send(Tracepoints.On("forbid-1", 16, "Demo"));

            new Demo().Work(2);

            Assert.Equal(-1, Patcher.PatchMap.Values.SelectMany(m => m).Single(p => p.Key.BreakpointId == "forbid-1").Value);
            Assert.Empty(PatchProcessor.GetPatchInfo(typeof(Demo).GetMethod("Work"))?.Transpilers ?? Enumerable.Empty<Patch>());
            Tracepoints.Settle();
            Assert.Empty(Tracepoints.Snapshots("forbid-1", 1, 0));
        }

        [Fact]
        public void NoFrameLeavesStackAndLocalsOutButKeepsWatches()
        {
            Tracepoints.Send(Tracepoints.On("noframe-1", 14, "Demo", type: "no_frame",
                watches: new Dictionary<string, string> { ["next"] = "a + 1" }));

            new Demo().Work(2);

            var snapshot = Assert.Single(Tracepoints.Snapshots("noframe-1", 1));
            // no_frame posts a null stacktrace but still evaluates the watch: a is 2, so a + 1
            // gives 3.
            Assert.Equal(JTokenType.Null, snapshot["stacktrace"].Type);
            var watch = snapshot["named_watches"].Single();
            Assert.Equal("3", (string)Tracepoints.Lookup(snapshot, watch["variables"][0])["value"]);
        }
    }
}
