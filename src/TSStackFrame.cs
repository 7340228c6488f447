/*
 * Describes one stack frame with its location, depth, a hidden flag and the ids and names of its
 * variables. Variable lookup is by exact name.
 */
using System.Collections.Generic;
using System.Linq;

namespace CalnoLix {
    public class TSStackFrame : ITSVariable {
        public string Classname { get; set; }
        public string File_override { get; set; }
        public string Methodname { get; set; }
        public int Linenumber { get; set; }
        public string Filename { get; set; }
        public int Depth { get; set; }
        public bool Hidden { get; set; }
        public List<TSVariable> Variables { get; set; } = new List<TSVariable>();

        public void AddVariable(TSVariable variable) {
            // The list starts non-null but can be set to null through the setter, so it is
            // recreated here when needed.
            if(Variables == null)
                Variables = new List<TSVariable>();
            Variables.Add(variable);
        }

        public void AddVariables(List<TSVariable> variables) {
            if(Variables == null)
                Variables = new List<TSVariable>();
            Variables.AddRange(variables);
        }
        public string GetName() {
            // Class "Foo" and method "Bar" give "Foo / Bar".
            return Classname + " / " + Methodname;
        }

        public TSVariable GetVariable(string name) {
            // Returns the first variable whose name matches exactly, or null when there is none or
            // the list is null.
            return Variables?.FirstOrDefault(x => x.Name == name);
        }

        public List<TSVariable> GetVariables() {
            return Variables;
        }
    }
}
