/*
 * Lets a holder collect TSWatch objects one at a time.
 */
namespace CalnoLix
{
    public interface ITSNamedWatch
    {
        void AddWatch(TSWatch watch);
    }
}
