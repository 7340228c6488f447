/*
 * Defines a breakpoint: where it sits, its optional condition and watches, and limits on how much
 * variable data to capture. Implementations decide through CanFire whether it fires.
 */
using System.Collections.Generic;

namespace CalnoLix
{
    public interface IBreakpoint
    {
        string BreakpointId { get; }
        string WorkspaceId { get; }
        string RelPath { get; }
        string Type { get; }
        int LineNumber { get; }
        string SrcType { get; }
        string Condition { get; }
        List<Watch> Watches { get; }
        Dictionary<string, string> Args { get; }

        string getFilename();
        string ClassName { get; }

        int MaxVarDepth { get;  }
        int MaxVariables { get;  }
        int MaxStrLength { get;  }
        int MaxCollectionSize { get;  }
        int SuppressedCount { get; }
        void SetSuppressedCount(int suppressedCount);

        string GetArg(string property, string def = null);
        bool CanFire();
        /// <summary>
        /// The ref overload lets the caller and the check share a running fire count.
        /// </summary>
        bool CanFire(ref int firedCount);
    }
}
