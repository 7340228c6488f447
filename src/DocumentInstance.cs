/*
 * Settable name and start timestamp, with no logic.
 */
namespace CalnoLix
{
    public class DocumentInstance
    {
        public string Name { get; set; }
        public long Start_ts { get; set; }
    }
}
