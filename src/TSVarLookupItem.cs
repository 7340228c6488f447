/*
 * Describes a looked-up variable by id, type, value and hash, with child variable references. Its
 * name is its id, which matches the keys TSFile uses for lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CalnoLix {
    public class TSVarLookupItem : ITSVariable {
        public int Id { get; set; }
        public string Type { get; set; }
        public string Value { get; set; }
        public string Hash { get; set; }
        public List<TSVariable> Children { get; set; } = new List<TSVariable>();

        public void AddVariable(TSVariable variable) {
            // Children starts non-null but can be set to null through the setter, so it is
            // recreated here when needed.
            if(Children == null)
                Children = new List<TSVariable>();
            Children.Add(variable);
        }

        public void AddVariables(List<TSVariable> variables) {
            if(Children == null)
                Children = new List<TSVariable>();
            Children.AddRange(variables);
        }
        public string GetName() {
            // Id 7 gives "7", the same key form TSFile.AddVarLookupItem uses.
            return Id.ToString();
        }

        public TSVariable GetVariable(string name) {
            // Returns the first child whose name matches exactly, or null when there is none or
            // the list is null.
            return Children?.FirstOrDefault(x => x.Name == name);
        }

        public List<TSVariable> GetVariables() {
            return Children;
        }
    }

}
