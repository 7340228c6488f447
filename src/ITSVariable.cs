/*
 * A named container of TSVariable items that can be added singly or as a list. Lookup is by name.
 */
using System.Collections.Generic;

namespace CalnoLix
{
    public interface ITSVariable
    {
        void AddVariable(TSVariable variable);

        void AddVariables(List<TSVariable> variables);

        TSVariable GetVariable(string name);

        List<TSVariable> GetVariables();

        string GetName();
    }
}
