using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace CalnoLix.Tests
{
    /// <summary>
    /// Builds tracepoints on Targets.cs the way GrpcConnection builds them from the feed, and reads the
    /// snapshots the stand-in received.
    /// </summary>
    public static class Tracepoints
    {
        public static Breakpoint On(string id, int line, string classname, string type = "snapshot", string condition = "",
            Dictionary<string, string> watches = null, Dictionary<string, string> args = null, string file = "/tests/Targets.cs")
        {
            var allArgs = new Dictionary<string, string> { ["namespace"] = "CalnoLix.Tests", ["classname"] = classname, ["rate_limit"] = "1" };
            foreach (var arg in args ?? new Dictionary<string, string>())
                allArgs[arg.Key] = arg.Value;
            return new Breakpoint(file, line, id, "ws-1", type).SetCondition(condition)
                .SetWatches((watches ?? new Dictionary<string, string>()).Select(w => new Watch(w.Key, w.Value)).ToList())
                .SetArgs(allArgs).SetSrcType("csharp").SetFireCount(-1).SetFilename(file);
        }

        public static void Send(params Breakpoint[] set)
        {
            BreakpointsInfo.SendBreakpointsForPatching(set.Cast<IBreakpoint>().ToList());
        }

        /// <summary>
        /// The bodies of the snapshots posted for the tracepoint, waiting until there are count of them.
        /// </summary>
        public static JObject[] Snapshots(string id, int count, int seconds = 10)
        {
            return AgentFixture.WaitForReceived($"snapshot-{id}-*.json", count, seconds)
                .Select(f => (JObject)JObject.Parse(File.ReadAllText(f))["body"]).ToArray();
        }

        /// <summary>
        /// Each variable of the top frame by name, with its lookup item (value, type, children).
        /// </summary>
        public static Dictionary<string, JObject> TopFrameVariables(JObject snapshot)
        {
            return snapshot["stacktrace"][0]["variables"].ToDictionary(v => (string)v["name"], v => Lookup(snapshot, v));
        }

        public static JObject Lookup(JObject snapshot, JToken variable)
        {
            return (JObject)snapshot["var_lookup"][(string)variable["id"]];
        }

        /// <summary>
        /// How many of the process's open files are PDBs.
        /// </summary>
        public static int OpenPdbFiles()
        {
            return Directory.GetFiles("/proc/self/fd").Count(fd =>
            {
                try { return new FileInfo(fd).LinkTarget?.EndsWith(".pdb") == true; }
                catch (IOException) { return false; }
            });
        }

        /// <summary>
        /// Gives a posted snapshot time to arrive before a test says none came.
        /// </summary>
        public static void Settle()
        {
            Thread.Sleep(1500);
        }
    }
}
