/*
 * Carries limits and working state for building one snapshot. Limits start at 5 collection
 * entries, depth 5, 1000 variables and 512 characters, and a given breakpoint's values replace
 * them. Stack holds the objects on the current expansion path, VarMap maps value text to variable
 * ids, and VarCount counts new ids.
 */
using System.Collections.Generic;

namespace CalnoLix
{
    public class TSContext
    {
        public IBreakpoint Bp { get; set; }
        public Stack<object> Stack { get; set; } = new Stack<object>();
        public int MaxCollectionSize { get; private set; } = 5;
        public int MaxDepth { get; private set; } = 5;
        public int MaxVariables { get; private set; } = 1000;
        public int MaxStringLength { get; private set; } = 512;
        public int VarCount { get; set; } = 0;
        public Dictionary<object, int> VarMap { get; set; } = new Dictionary<object, int>();

        public TSContext(IBreakpoint breakpoint)
        {
            Bp = breakpoint;
            if (Bp != null)
            {
                MaxCollectionSize = Bp.MaxCollectionSize;
                MaxDepth = Bp.MaxVarDepth;
                MaxVariables = Bp.MaxVariables;
                MaxStringLength = Bp.MaxStrLength;
            }
        }

        /// <summary>
        /// A null argument keeps the current limit.
        /// </summary>
        public void ResetValues(int? mcs = null, int? md = null, int? mv = null, int? msl = null)
        {
            MaxCollectionSize = mcs ?? MaxCollectionSize;
            MaxDepth = md ?? MaxDepth;
            MaxVariables = mv ?? MaxVariables;
            MaxStringLength = msl ?? MaxStringLength;
        }

        /// <summary>
        /// Restores the default limits, drops the breakpoint and map, and calls Variable.ResetId;
        /// VarCount and Stack are left as they are.
        /// </summary>
        public void Clear()
        {
            Variable.ResetId();
            VarMap.Clear();
            Bp = null;
            MaxCollectionSize = 5;
            MaxDepth = 5;
            MaxVariables = 1000;
            MaxStringLength = 512;
        }
    }
}
