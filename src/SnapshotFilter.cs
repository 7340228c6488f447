/*
 * Three flags set per snapshot: whether to leave out stack frames, frame variables, and the
 * expansion of object children.
 */
namespace CalnoLix
{
    public class SnapshotFilter
    {
        public bool SkipStack { get; set; }
        public bool SkipVariables { get; set; }
        public bool SkipChildren { get; set; }

        public SnapshotFilter(bool skipStack, bool skipVariables, bool skipChildren)
        {
            SkipStack = skipStack;
            SkipVariables = skipVariables;
            SkipChildren = skipChildren;
        }
    }
}
