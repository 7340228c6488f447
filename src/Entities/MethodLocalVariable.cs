/*
 * Holds one local variable of a method: its name, slot index, type and pinned flag. The static map
 * below is shared by every instance.
 */
using System;
using System.Collections.Generic;

namespace CalnoLix.Entities
{
    public class MethodLocalVariable {

        public string Name { get; set; }

        public bool IsPinned { get; set; }

        public int Index { get; set; }

        public Type Type { get; set; }

        public string LocVarString { get; set; }

        public int HashCode { get; set; }

        /// <summary>
        /// Static, so a single map lives for the whole process, with each list stored under a
        /// string key. Entries stay until code removes them.
        /// </summary>
        public static Dictionary<string, List<MethodLocalVariable>> LocalVariables = new Dictionary<string, List<MethodLocalVariable>>();
    }

}
