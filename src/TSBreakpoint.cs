/*
 * Property bag describing a breakpoint inside a TSFile record. Watches and args are kept as string
 * maps.
 */
using System;
using System.Collections.Generic;

namespace CalnoLix
{
    public class TSBreakpoint
    {
        public string Breakpoint_id { get; set; }
        public string Workspace_id { get; set; }
        public string Rel_path { get; set; }
        public int Line_no { get; set; }
        public string Condition { get; set; }
        public string Type { get; set; }
        public string Src_type { get; set; }
        public Dictionary<string, string> Named_watches { get; set; }
        public Dictionary<string, string> Args { get; set; }
    }
}
