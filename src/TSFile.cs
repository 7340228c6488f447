/*
 * Builds a versioned record from a timestamp, message, breakpoint, stack frames, named watches and
 * a variable lookup table. The Add methods create each collection on first use.
 */
using System;
using System.Collections.Generic;

namespace CalnoLix {
    public class TSFile : ITSNamedWatch, ITSBreakpoint, ITSStackTrace, ITSVarLookupItem {
        public long Ts { get; set; }
        public string Log_msg { get; set; }
        public List<TSStackFrame> Stacktrace { get; set; }
        public List<TSWatch> Named_watches { get; set; }
        public TSBreakpoint Breakpoint { get; set; }
        public Dictionary<String, TSVarLookupItem> Var_lookup { get; set; }
        /// <summary>
        /// Always 2, since the property has no setter.
        /// </summary>
        public int Version { get; } = 2;

        public void AddBreakpoint(TSBreakpoint breakpoint) {
            Breakpoint = breakpoint;
        }

        public void AddStackTrace(TSStackFrame variable) {
            if (Stacktrace == null) Stacktrace = new List<TSStackFrame>();
            Stacktrace.Add(variable);
        }

        public void AddVarLookupItem(TSVarLookupItem varLookupItem) {
            if (Var_lookup == null) Var_lookup = new Dictionary<String, TSVarLookupItem>();
            // Keyed by the item's Id as a string, which is the same value TSVarLookupItem.GetName
            // returns. A duplicate Id makes Dictionary.Add throw.
            Var_lookup.Add(varLookupItem.Id.ToString(), varLookupItem);
        }

        public void AddWatch(TSWatch watch) {
            if (Named_watches == null) Named_watches = new List<TSWatch>();
            Named_watches.Add(watch);
        }

        /// <summary>
        /// Requires at least one earlier AddVarLookupItem call, because Var_lookup starts as null.
        /// An unknown id returns null.
        /// </summary>
        public TSVarLookupItem GetLookupItemById(int id) {
            if (Var_lookup.ContainsKey(id.ToString()))
                return Var_lookup[id.ToString()];
            else
                return null;
        }
    }
}
