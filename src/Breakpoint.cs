/*
 * Holds one breakpoint's identity, source location, condition, watches and capture limits, and
 * decides at run time whether it may fire. Identity fields are set once in a constructor. The
 * other fields are filled by chained Set methods that return this, and SetArgs also derives the
 * class name and the capture limits from the args map. CanFire applies a time-based rate limit
 * first, which records suppressed hits and the last fire time, and then an optional cap on the
 * number of fires. The copy constructor carries all of this state, counters included, into a new
 * instance.
 */
using System;
using System.Collections.Generic;

namespace CalnoLix {
    public class Breakpoint : IBreakpoint {
        private readonly string bpId;
        private readonly string wsId;
        private readonly string relPath;
        private readonly string type;
        private readonly int lineNumber;

        private string srcType = null;
        private string condition = "";
        private List<Watch> watches = new List<Watch>();
        private Dictionary<string, string> args = new Dictionary<string, string>();
        private string filename;
        private string className = null;
        /// <summary>
        /// These four capture limits keep their defaults unless SetArgs finds a non-zero integer
        /// under the matching key.
        /// </summary>
        private int maxVarDepth = 5;
        private int maxVariables = 1000;
        private int maxStrLength = 512;
        private int maxCollectionSize = 5;
        /// <summary>
        /// Measured in milliseconds, because IsRateLimitHit compares it with uptime converted to
        /// milliseconds.
        /// </summary>
        private int rateLimit = ClientSettings.Breakpoint_rate_limit;
        /// <summary>
        /// A negative value means no cap on fires, and 0 means the breakpoint never fires once past
        /// the rate limit, since firedCount &lt; 0 never holds.
        /// </summary>
        private int fireCount = -1;
        /// <summary>
        /// Advanced only by the parameterless CanFire; the ref overload counts in the caller's
        /// variable instead.
        /// </summary>
        private int firedCount = 0;
        /// <summary>
        /// Uptime in milliseconds of the last fire that passed the rate limit, starting at 0.
        /// </summary>
        private long lastFiredTime = 0;
        private int suppressedCount = 0;
        public bool IsPassed { get; set; }
        public bool IsPatched { get; set; }

        /// <summary>
        /// The watch list and args map become new containers holding the same entries, so adding or
        /// removing entries on one instance does not touch the other. IsPassed and IsPatched are
        /// not copied and start false.
        /// </summary>
        public Breakpoint(Breakpoint otherBP) {
            bpId = otherBP.bpId;
            wsId = otherBP.wsId;
            relPath = otherBP.relPath;
            type = otherBP.type;
            lineNumber = otherBP.lineNumber;
            srcType = otherBP.srcType;
            condition = otherBP.condition;
            watches = new List<Watch>(otherBP.watches);
            args = otherBP.args != null ? new Dictionary<string, string>(otherBP.args) : null;
            filename = otherBP.filename;
            className = otherBP.className;
            maxVarDepth = otherBP.maxVarDepth;
            maxVariables = otherBP.maxVariables;
            maxStrLength = otherBP.maxStrLength;
            maxCollectionSize = otherBP.maxCollectionSize;
            rateLimit = otherBP.rateLimit;
            fireCount = otherBP.fireCount;
            firedCount = otherBP.firedCount;
            lastFiredTime = otherBP.lastFiredTime;
            suppressedCount = otherBP.suppressedCount;
        }

        /// <summary>
        /// Chains to the full constructor with a null id, workspace id and type.
        /// </summary>
        public Breakpoint(string relPath, int lineNumber) : this(relPath, lineNumber, null, null, null) {
        }

        public Breakpoint(string relPath, int lineNumber, string id, string wsId, string type) {
            this.bpId = id;
            this.wsId = wsId;
            this.relPath = relPath;
            this.type = type;
            this.lineNumber = lineNumber;
        }

        //get properties

        public string BreakpointId {
            get => bpId;
        }

        public string WorkspaceId {
            get => wsId;
        }

        public string RelPath {
            get => relPath;
        }

        public string Type {
            get => type;
        }

        public int LineNumber {
            get => lineNumber;
        }

        public string SrcType {
            get => srcType;
        }

        public string Condition {
            get => condition;
        }

        public List<Watch> Watches {
            get => watches;
        }

        public Dictionary<string, string> Args {
            get => args;
        }

        /// <summary>
        /// Falls back to RelPath when SetFilename was never called or was given null.
        /// </summary>
        public string getFilename() {
            if (filename != null) {
                return filename;
            }
            return RelPath;
        }

        public string ClassName {
            get => className;
        }

        public int MaxVarDepth {
            get => maxVarDepth;
        }

        public int MaxVariables {
            get => maxVariables;
        }

        public int MaxStrLength {
            get => maxStrLength;
        }

        public int MaxCollectionSize {
            get => maxCollectionSize;
        }

        public int SuppressedCount {
            get => suppressedCount;
        }

        public int FireCount {
            get => fireCount;
        }

        public long LastFiredTime {
            get => lastFiredTime;
        }


        //set properties

        public Breakpoint SetSrcType(string srcType) {
            this.srcType = srcType;
            return this;
        }

        public Breakpoint SetCondition(string condition) {
            this.condition = condition;
            return this;
        }

        public Breakpoint SetWatches(List<Watch> watches) {
            this.watches = watches;
            return this;
        }

        /// <summary>
        /// The map is stored by reference, not copied. A null map clears args and leaves className
        /// and every limit unchanged.
        /// </summary>
        public Breakpoint SetArgs(Dictionary<string, string> args) {
            this.args = args;
            if (args != null) {
                if (args.ContainsKey("class")) {
                    var value = args["class"];
                    if (!String.IsNullOrEmpty(value)) {
                        // For "a.b.C" this gives "a.b". A value with no '.' leaves className as it
                        // was.
                        int idx = value.LastIndexOf('.');
                        if (idx >= 0) {
                            className = value.Substring(0, idx);
                        }
                    }
                }
                // Keys are matched exactly, so "max_var_depth" would not be picked up. Each limit
                // is passed its current value as the default, so it keeps that value when the key
                // is missing or invalid.
                maxVarDepth = GetIntFromArgs(args, "MAX_VAR_DEPTH", maxVarDepth);
                maxVariables = GetIntFromArgs(args, "MAX_VARIABLES", maxVariables);
                maxStrLength = GetIntFromArgs(args, "MAX_STRING_LENGTH", maxStrLength);
                maxCollectionSize = GetIntFromArgs(args, "MAX_COLLECTION_SIZE", maxCollectionSize);
                rateLimit = GetIntFromArgs(args, "rate_limit", rateLimit);
            }
            return this;
        }

        public Breakpoint SetFilename( string filename) {
            this.filename = filename;
            return this;
        }

        public Breakpoint SetFireCount(int fireCount) {
            this.fireCount = fireCount;
            return this;
        }

        public void SetSuppressedCount(int suppressedCount) {
            this.suppressedCount = suppressedCount;
        }

        public void SetLastFiredTime(long lastFiredTime) {
            this.lastFiredTime = lastFiredTime;
        }

        //utility functions below
        private int GetIntFromArgs(Dictionary<String, String> args, String property, int def) {
            // Returns def when the key is missing, its value is null or empty, it does not parse
            // as an Int32, or it parses to 0. So "0" can never set a limit to zero, while "-3"
            // gives -3 and "abc" gives def.
            int value = 0;
            bool ok = false;
            if (args.ContainsKey(property)) {
                var strValue = args[property];
                if (!String.IsNullOrEmpty(strValue)) {
                    ok = Int32.TryParse(strValue, out value);
                }
            }
            return ok && value != 0 ? value : def;
        }

        /// <summary>
        /// Returns def when args is null, the key is missing, or the stored value is null. An empty
        /// string is returned as it is.
        /// </summary>
        public string GetArg(String property, String def) {
            if (args != null && args.ContainsKey(property)) {
                var value = args[property];
                if (value != null) {
                    return value;
                }
            }
            return def;
        }

        /// <summary>
        /// Each call that returns true increments suppressedCount. Only a call that returns false
        /// moves lastFiredTime forward.
        /// </summary>
        private bool IsRateLimitHit() {
            double sec = Helpers.GetSystemUpTime();
            var now = Convert.ToInt64(sec * 1000);  // milliseconds
            // Example with rateLimit 1000 and lastFiredTime 5000: at now 5400 the gap is 400, so
            // the hit is suppressed. At now 6200 the gap is 1200, so the check passes and
            // lastFiredTime becomes 6200.
            if (now - lastFiredTime < rateLimit) {
                suppressedCount += 1;
                return true;
            }
            lastFiredTime = now;
            return false;
        }

        /// <summary>
        /// The rate check runs before the cap, so a call after the cap is used up still moves
        /// lastFiredTime. With fireCount 2, the first two calls that pass the rate limit return
        /// true and every later one returns false.
        /// </summary>
        public bool CanFire() {
            if (IsRateLimitHit()) {
                return false;
            }
            if (fireCount >= 0) {
                if (firedCount < fireCount) {
                    firedCount++;
                    return true;
                }
                return false;
            }
            return true;
        }

        // added ref param because firedCount was set as 0 every time even it got incremented
        public bool CanFire(ref int firedCount) {
            // The parameter shadows the field, so the cap is checked against the caller's counter
            // and the field firedCount stays unchanged. The rate-limit state on this instance is
            // still updated.
            if (IsRateLimitHit()) {
                return false;
            }
            if (fireCount >= 0) {
                if (firedCount < fireCount) {
                    firedCount += 1;
                    return true;
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Identifies a breakpoint in log text by its id, relative path, line and type, with no
        /// condition or watches.
        /// </summary>
        public override string ToString() {
            return String.Format("ID: {0}, RelPath: {1}, LineNo: {2}, Type: {3}", bpId, RelPath, LineNumber, Type);
        }

    }
}
