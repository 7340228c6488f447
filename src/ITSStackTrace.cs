/*
 * Lets a holder collect stack frames one at a time.
 */
namespace CalnoLix
{
    public interface ITSStackTrace
    {
        void AddStackTrace(TSStackFrame variable);
    }
}
