/*
 * Plain settable record of an agent's build, version text and numeric version parts, name and
 * path, with no logic.
 */
using System;

namespace CalnoLix
{
    public class AgentMetadata
    {
        public string Build { get; set; }
        public string Version { get; set; }
        public int Micro_version { get; set; }
        public int Minor_version { get; set; }
        public int Major_version { get; set; }
        public string Name { get; set; }
        public string Path { get; set; }
    }
}
