/*
 * Lets a holder collect TSBreakpoint objects one at a time.
 */
namespace CalnoLix
{
    public interface ITSBreakpoint
    {
        void AddBreakpoint(TSBreakpoint breakpoint);
    }
}
