/*
 * Holds a named watch expression together with the variable references it produced. Lookup is by
 * exact variable name.
 */
using System.Collections.Generic;
using System.Linq;

namespace CalnoLix {
    public class TSWatch : ITSVariable {
        public string Name { get; set; }
        public string Expression { get; set; }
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
            return Name;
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
