/*
 * Describes a captured variable with optional scope, static flag and children. Ids come from one
 * static counter shared by all instances.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace CalnoLix {
    public class Variable {
        /// <summary>
        /// Shared by every Variable. After a reset, the first GenerateId returns 1.
        /// </summary>
        static int i = 0;

        public int Id { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public object Value { get; set; }
        public string Hash { get; set; }
        public List<Variable> Children { get; set; }
        public VariablesScope? Scope { get; set; }
        public bool? IsStatic { get; set; }
        public string ClassType { get; set; }

        public static int GenerateId() {
            // The increment is atomic, so concurrent callers each get a distinct id.
            return Interlocked.Increment(ref i);
        }

        public static void ResetId() {
            // A plain assignment, so the next GenerateId call returns 1.
            i = 0;
        }
    }
}
